// Stand-in for the game's items and inventories (global namespace): items with shared data, grid
// inventories with stacking rules, containers that save to their ZDO, and the player. Written from
// the plug-in's calls; no copy of the game's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Imitates the game's items, inventories, containers and player in a reduced form: an Inventory
/// keeps items on a grid, tops up matching stacks before using empty slots, and reports each change
/// through m_onChanged, which a Container answers by writing its inventory to its ZDO unless it is
/// loading.
/// </summary>
public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    // Puts `amount` of the item on the ground as its own drop.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        return drop;
    }

    public class ItemData
    {
        public enum ItemType
        {
            Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Legs, Hands, Trophy,
            TwoHandedWeapon, Torch, Shoulder, Utility, Tool, Fish, TwoHandedWeaponLeft, AmmoNonEquipable, Trinket
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        public Sprite GetIcon() => m_shared.m_icons.Length == 0 ? null : m_shared.m_icons[Math.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)];

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public Sprite[] m_icons = new Sprite[0];
            public PieceTable m_buildPieces;
        }
    }
}

public class Inventory
{
    private readonly Sprite m_bkg;
    private readonly int m_width;
    private int m_height;
    private List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public Sprite GetBkg() => m_bkg;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public void SetHeight(int height) => m_height = height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public float GetTotalWeight() => m_inventory.Sum(i => i.m_shared.m_weight * i.m_stack);
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    // Items of that name (and quality, unless -1); with matchWorldLevel only those of this world's level.
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
        => m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality) && (!matchWorldLevel || i.m_worldLevel == 0))
            .Sum(i => i.m_stack);

    // Host: a copy of the item goes in, topping up stacks first; true when all of it fits.
    public bool AddItem(ItemDrop.ItemData item)
    {
        var carrier = item.Clone();
        return Fill(carrier) == item.m_stack;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed(true, false);
        return true;
    }

    // Places up to `amount` of the item at the slot: tops up a matching stack there or fills the
    // empty slot, lowering item.m_stack by what it placed; true when all of `amount` went in.
    private bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool emptyOnly)
    {
        amount = Math.Min(amount, item.m_stack);
        if (amount <= 0 || x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        var at = GetItemAt(x, y);
        int placed;
        if (at == null)
        {
            var copy = item.Clone();
            copy.m_stack = placed = amount;
            copy.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(copy);
        }
        else
        {
            if (emptyOnly || !Stacks(at, item)) return false;
            placed = Math.Min(amount, at.m_shared.m_maxStackSize - at.m_stack);
            if (placed <= 0) return false;
            at.m_stack += placed;
        }
        item.m_stack -= placed;
        Changed(true, false);
        return placed == amount;
    }

    private static bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b)
        => a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel && a.m_shared.m_maxStackSize > 1;

    // Row by row from the top, or from the bottom row up; (-1, -1) when full.
    private Vector2i FindEmptySlot(bool topFirst)
    {
        for (int i = 0; i < m_height; i++)
        {
            int y = topFirst ? i : m_height - 1 - i;
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        return new Vector2i(-1, -1);
    }

    // Moves what fits of the carrier in: matching stacks first, then empty slots. Returns the amount.
    private int Fill(ItemDrop.ItemData carrier)
    {
        int start = carrier.m_stack;
        foreach (var at in m_inventory.Where(i => Stacks(i, carrier)).ToList())
            AddItem(carrier, carrier.m_stack, at.m_gridPos.x, at.m_gridPos.y, false);
        for (var slot = FindEmptySlot(true); carrier.m_stack > 0 && slot.x >= 0; slot = FindEmptySlot(true))
            AddItem(carrier, Math.Min(carrier.m_stack, Math.Max(1, carrier.m_shared.m_maxStackSize)), slot.x, slot.y, true);
        return start - carrier.m_stack;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        int moved = Fill(item.Clone());
        if (moved > 0) fromInventory.RemoveItem(item, moved);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        var carrier = item.Clone();
        bool all = AddItem(carrier, amount, x, y, false);
        int moved = item.m_stack - carrier.m_stack;
        if (moved > 0) fromInventory.RemoveItem(item, moved);
        return all;
    }

    // Every unequipped stackable of the other inventory that this one already holds comes over.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int StackAll(Inventory fromInventory)
    {
        int moved = 0;
        foreach (var item in fromInventory.GetAllItems().ToList())
        {
            if (item.m_equipped || item.m_shared.m_maxStackSize <= 1 || !m_inventory.Any(i => Stacks(i, item))) continue;
            int before = item.m_stack;
            MoveItemToThis(fromInventory, item);
            moved += before - item.m_stack;
        }
        return moved;
    }

    private void Changed(bool recalculate, bool loading) => m_onChanged?.Invoke();

    /// <summary>
    /// Writes each item as comma-separated text joined by semicolons and leaves out items with no
    /// drop prefab, whereas the game's Inventory.Save writes into a binary ZPackage that Container
    /// stores as base64.
    /// </summary>
    internal string Save()
        => string.Join(";", m_inventory.Where(i => i.m_dropPrefab).Select(i => string.Join(",", i.m_dropPrefab.name, i.m_stack, i.m_quality,
            i.m_variant, i.m_worldLevel, i.m_durability.ToString(CultureInfo.InvariantCulture), i.m_gridPos.x, i.m_gridPos.y)));

    internal void Load(string data)
    {
        m_inventory.Clear();
        foreach (var f in data.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(s => s.Split(',')))
        {
            var prefab = ObjectDB.instance.GetItemPrefab(f[0]);
            if (!prefab) continue;
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = int.Parse(f[1]);
            item.m_quality = int.Parse(f[2]);
            item.m_variant = int.Parse(f[3]);
            item.m_worldLevel = int.Parse(f[4]);
            item.m_durability = float.Parse(f[5], CultureInfo.InvariantCulture);
            item.m_gridPos = new Vector2i(int.Parse(f[6]), int.Parse(f[7]));
            m_inventory.Add(item);
        }
        Changed(true, true);
    }
}

public class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Public }

    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public Vagon m_wagon;
    private Inventory m_inventory;
    private ZNetView m_nview;
    private Piece m_piece;
    private bool m_loading;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponentInParent<Piece>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
    }

    public Inventory GetInventory() => m_inventory;

    private void OnContainerChanged()
    {
        if (!m_loading) Save();
    }

    // A private container opens for its builder only.
    private bool CheckAccess(long playerID) => m_privacy != PrivacySetting.Private || (m_piece && m_piece.GetCreator() == playerID);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string text = m_name + (m_inventory.NrOfItems() == 0 ? " ( $piece_container_empty )" : "") + "\n[E] $piece_container_open";
        return Localization.instance.Localize(text);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Save()
    {
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_items, m_inventory.Save());
    }

    // The inventory becomes what the ZDO holds, empty when nothing was saved.
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void Load()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        m_loading = true;
        m_inventory.Load(m_nview.GetZDO().GetString(ZDOVars.s_items));
        m_loading = false;
    }
}

public class Humanoid : MonoBehaviour
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);

    public Inventory GetInventory() => m_inventory;

    // Leaves `amount` of the item on the ground in front.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        amount = Math.Min(amount, item?.m_stack ?? 0);
        if (amount <= 0) return false;
        ItemDrop.DropItem(item, amount, transform.position + transform.forward + Vector3.up, transform.rotation);
        inventory.RemoveItem(item, amount);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public float m_maxCarryWeight = 300f;
    public HashSet<string> m_knownRecipes = new HashSet<string>();

    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
    public float GetMaxCarryWeight() => m_maxCarryWeight;
    public long GetPlayerID() => Game.instance.GetPlayerProfile().GetPlayerID();

    public void Message(MessageHud.MessageType type, string msg) => MessageHud.instance.ShowMessage(type, Localization.instance.Localize(msg));

    /// <summary>
    /// Empty in this stub, so spawning sets nothing up, unlike the game's Player.OnSpawned, which
    /// runs the player's start-up work.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void OnSpawned()
    {
    }

    // Host: the player builds the piece at `position`; it is theirs.
    public GameObject PlacePiece(Piece piece, Vector3 position)
    {
        var placed = Instantiate(piece.gameObject, position, Quaternion.identity);
        placed.GetComponent<Piece>().SetCreator(GetPlayerID());
        return placed;
    }
}
