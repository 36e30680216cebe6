// Stand-in for the game's world (global namespace, as the plug-in uses it): start-up and the world's
// life, prefabs, networked objects and their ZDOs, pieces, recipes, texts and messages. A
// single-player world, written from the plug-in's calls; no copy of the game's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;

public class Game : MonoBehaviour
{
    public static Game instance;

    private readonly PlayerProfile m_playerProfile = new PlayerProfile(12345L);

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    // Host: the game starts, with its texts, event system, message HUD and inventory screen.
    public static void Boot()
    {
        Localization.instance = new Localization();
        ZDOMan.instance = null;
        new GameObject("EventSystem", typeof(EventSystem), typeof(InputSystemUIInputModule));
        MessageHud.instance = new GameObject("MessageHud").AddComponent<MessageHud>();
        InventoryGui.Create();
    }

    // Host: the game's own prefabs exist; Jotunn announces them.
    public static void LoadPrefabs()
    {
        StockContent.Build();
        PrefabManager.RaiseVanillaPrefabsAvailable();
    }

    // Host: a new world loads; its objects come before the player does.
    public static void EnterWorld()
    {
        ZDOMan.instance = new ZDOMan();
        instance = new GameObject("_GameMain").AddComponent<Game>();
    }

    // Host: the local player spawns at `spawnPoint`.
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        var player = new GameObject("Player").AddComponent<Player>();
        player.transform.position = spawnPoint;
        player.m_knownRecipes.UnionWith(StockContent.KnownRecipes);
        Player.m_localPlayer = player;
        player.OnSpawned();
        return player;
    }
}

public class PlayerProfile
{
    private readonly long m_playerID;

    public PlayerProfile(long playerID) { m_playerID = playerID; }

    public long GetPlayerID() => m_playerID;
}

public struct Vector2i
{
    public int x, y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

public class Localization
{
    public static Localization instance;

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>(StockContent.English);

    public void AddWord(string key, string text) => m_translations[key] = text;

    // Every known $token in the text is replaced; unknown ones stay as they are.
    public string Localize(string text)
        => Regex.Replace(text ?? "", @"\$(\w+)", m => m_translations.TryGetValue(m.Groups[1].Value, out var t) ? t : m.Value);

    // Then $1, $2, ... take the arguments.
    public string Localize(string text, params string[] words)
    {
        text = Localize(text);
        for (int i = 0; i < words.Length; i++) text = text.Replace("$" + (i + 1), words[i]);
        return text;
    }
}

public class MessageHud : MonoBehaviour
{
    /// <summary>
    /// Only this one type exists here; the game's MessageHud also has others, such as TopLeft.
    /// </summary>
    public enum MessageType { Center }

    public static MessageHud instance;

    public string LastMessage { get; private set; }

    /// <summary>
    /// Nothing appears on screen in this stub: the text goes to the console and to LastMessage.
    /// </summary>
    public void ShowMessage(MessageType type, string text)
    {
        LastMessage = text;
        Console.WriteLine($"[MessageHud {type}] {text}");
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p && p.name == name);
}

public static class ZDOVars
{
    /// <summary>
    /// Plain names here; the game's ZDOVars hold the names' stable hash codes as ints.
    /// </summary>
    public static readonly string s_creator = "creator";
    public static readonly string s_items = "items";
}

public class ZDO
{
    internal readonly string m_prefab;
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
    private long m_owner;

    internal ZDO(string prefab, long owner)
    {
        m_prefab = prefab;
        m_owner = owner;
    }


    /// <summary>
    /// All types share one map in this stub, so reading a name stored as another type throws
    /// InvalidCastException; the game keeps each type's values apart.
    /// </summary>
    public bool GetBool(string name, bool defaultValue = false) => m_values.TryGetValue(name, out var v) ? (bool)v : defaultValue;
    public long GetLong(string name, long defaultValue = 0L) => m_values.TryGetValue(name, out var v) ? (long)v : defaultValue;
    public string GetString(string name, string defaultValue = "") => m_values.TryGetValue(name, out var v) ? (string)v : defaultValue;
    public void Set(string name, bool value) => m_values[name] = value;
    public void Set(string name, long value) => m_values[name] = value;
    public void Set(string name, string value) => m_values[name] = value;
    public bool IsOwner() => ZDOMan.instance != null && m_owner == ZDOMan.instance.GetSessionID();
    public void SetOwner(long uid) => m_owner = uid;
}

public class ZDOMan
{
    // ZDOs walked per call of the iterative walk.
    private const int WalkStep = 4;

    public static ZDOMan instance;

    private readonly List<ZDO> m_objects = new List<ZDO>();

    /// <summary>
    /// Always 1 here, where the game's ZDOMan generates a session id.
    /// </summary>
    public long GetSessionID() => 1L;

    internal ZDO CreateNewZDO(string prefab)
    {
        var zdo = new ZDO(prefab, GetSessionID());
        m_objects.Add(zdo);
        return zdo;
    }

    // Walks the next few ZDOs, loaded or not, adding those of the prefab; true once all are walked.
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        for (int n = 0; n < WalkStep && index < m_objects.Count; n++, index++)
            if (m_objects[index].m_prefab == prefab) zdos.Add(m_objects[index]);
        return index >= m_objects.Count;
    }
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake()
    {
        if (ZDOMan.instance != null) m_zdo = ZDOMan.instance.CreateNewZDO(gameObject.name.Replace("(Clone)", ""));
    }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();

    public void ClaimOwnership() => m_zdo?.SetOwner(ZDOMan.instance.GetSessionID());
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, Building, Furniture }

    private static readonly List<Piece> _allPieces = new List<Piece>();

    public string m_name = "";
    public string m_description = "";
    public bool m_enabled = true;
    public PieceCategory m_category;
    public Requirement[] m_resources = new Requirement[0];
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        _allPieces.Add(this);
    }

    private void OnDestroy() => _allPieces.Remove(this);

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
        => pieces.AddRange(_allPieces.Where(piece => piece && Vector3.Distance(piece.transform.position, p) <= radius));

    // The player who placed the piece, kept in its ZDO.
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void SetCreator(long uid) => m_nview.GetZDO().Set(ZDOVars.s_creator, uid);

    public long GetCreator() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator) : 0L;

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        // Level 1 is the build or craft; higher levels are upgrades.
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class Recipe : UnityEngine.Object
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    /// <summary>
    /// A linear search of m_items, so an item added later is found at once; the game looks names up
    /// by hash in a table it builds from m_items.
    /// </summary>
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);
}

public class Ship : MonoBehaviour { }

public class Vagon : MonoBehaviour { }
