// Stand-in for the Jotunn library (namespaces Jotunn, Jotunn.Utils, Jotunn.Configs, Jotunn.Entities,
// Jotunn.Managers): the UI factory, the vanilla-prefabs event, custom pieces and texts. Written from
// the plug-in's calls; no copy of Jotunn.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn
{
    /// <summary>
    /// Imitates Jotunn's prefab, piece, localization and GUI helpers with immediate effects: pieces
    /// are cloned from game prefabs under a hidden holder object and pushed straight into a piece
    /// table, and the GUI calls build bare Unity objects styled only by font, colour and size.
    /// </summary>
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";

        internal static readonly ManualLogSource Logger = new ManualLogSource("Jotunn");
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, EveryoneMustHaveMod }

    public enum VersionStrictness { None, Minor }

    // A single-player world has no peers to compare versions with.
    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        /// <summary>
        /// Both arguments are dropped in this stub, while in Jotunn the attribute sets whether and
        /// how strictly mod versions are checked between server and clients.
        /// </summary>
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { }
    }
}

namespace Jotunn.Configs
{
    public static class PieceTables
    {
        public const string Hammer = "_HammerPieceTable";
    }

    public static class PieceCategories
    {
        public const string Furniture = "Furniture";
    }

    public class RequirementConfig
    {
        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        public string Item { get; set; }
        public int Amount { get; set; }
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }
    }

    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];

        // Requirement items are game prefabs by name; an unknown one is left out with a warning.
        internal void Apply(Piece piece)
        {
            if (Name != null) piece.m_name = Name;
            if (Description != null) piece.m_description = Description;
            // An unknown category name makes Enum.Parse throw here, whereas Jotunn accepts a name
            // outside the game's categories as a custom category.
            if (Category != null) piece.m_category = (Piece.PieceCategory)Enum.Parse(typeof(Piece.PieceCategory), Category);
            var resources = new List<Piece.Requirement>();
            foreach (var r in Requirements)
            {
                var item = ObjectDB.instance.GetItemPrefab(r.Item);
                if (!item) Main.Logger.LogWarning($"Requirement item '{r.Item}' of {piece.name} not found, left out");
                else resources.Add(new Piece.Requirement { m_resItem = item.GetComponent<ItemDrop>(), m_amount = r.Amount, m_amountPerLevel = r.AmountPerLevel, m_recover = r.Recover });
            }
            piece.m_resources = resources.ToArray();
        }
    }
}

namespace Jotunn.Entities
{
    public class CustomLocalization
    {
        // Only English reaches the stand-in game, whose other languages fall back to it.
        public void AddTranslation(ref string language, Dictionary<string, string> localization)
        {
            if (language != "English" || Localization.instance == null) return;
            foreach (var kv in localization) Localization.instance.AddWord(kv.Key, kv.Value);
        }
    }

    public class CustomPiece
    {
        // A clone of the game's `baseName` prefab, kept out of the world until placed.
        public CustomPiece(string name, string baseName, PieceConfig pieceConfig)
        {
            var basePrefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(baseName) : null;
            if (!basePrefab)
            {
                Main.Logger.LogWarning($"Base prefab '{baseName}' of {name} not found");
                return;
            }
            PiecePrefab = Managers.PrefabManager.CreateClonedPrefab(name, basePrefab);
            Piece = PiecePrefab.GetComponent<Piece>();
            PieceTable = pieceConfig.PieceTable;
            pieceConfig.Apply(Piece);
        }

        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private static GameObject _holder;

        public static event Action OnVanillaPrefabsAvailable;

        internal static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        internal static GameObject CreateClonedPrefab(string name, GameObject basePrefab)
        {
            if (!_holder)
            {
                _holder = new GameObject("JotunnPrefabs");
                _holder.SetActive(false);
            }
            var clone = UnityEngine.Object.Instantiate(basePrefab, _holder.transform);
            clone.name = name;
            return clone;
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        // Into the named piece table and the scene's prefabs.
        public void AddPiece(CustomPiece customPiece)
        {
            // Registers at once and needs ObjectDB.instance and ZNetScene.instance to exist now,
            // unlike Jotunn, which holds added pieces and registers them once the game's object
            // database is ready.
            var table = ObjectDB.instance.m_items.Select(i => i.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces)
                .FirstOrDefault(t => t && t.name == customPiece.PieceTable);
            if (!table)
            {
                Main.Logger.LogWarning($"Piece table '{customPiece.PieceTable}' not found");
                return;
            }
            table.m_pieces.Add(customPiece.PiecePrefab);
            ZNetScene.instance.m_prefabs.Add(customPiece.PiecePrefab);
        }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();

        public CustomLocalization GetLocalization() => new CustomLocalization();
    }

    public class GUIManager
    {
        private static GUIManager _instance;
        private static GameObject _customGuiFront;

        public static GUIManager Instance => _instance ?? (_instance = new GUIManager());

        // The canvas that custom windows go on.
        public static GameObject CustomGUIFront
        {
            get
            {
                if (!_customGuiFront)
                {
                    _customGuiFront = new GameObject("CustomGUIFront", typeof(RectTransform));
                    ((RectTransform)_customGuiFront.transform).sizeDelta = new Vector2(1920f, 1080f);
                }
                return _customGuiFront;
            }
        }

        // What the game reads before it takes keys and mouse for itself.
        public static bool InputBlocked { get; private set; }

        public static void BlockInput(bool block) => InputBlocked = block;

        public Font AveriaSerif { get; } = new Font("AveriaSerifLibre-Regular");
        public Font AveriaSerifBold { get; } = new Font("AveriaSerifLibre-Bold");
        public Color ValheimOrange { get; } = new Color(1f, 0.63f, 0.24f);
        public Color ValheimBeige { get; } = new Color(1f, 0.89f, 0.72f);
        public ColorBlock ValheimScrollbarHandleColorBlock { get; } = new ColorBlock { normalColor = new Color(0.8f, 0.55f, 0.2f), colorMultiplier = 1f };

        private static GameObject NewUi(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, params Type[] components)
        {
            var go = new GameObject(name, new[] { typeof(RectTransform) }.Concat(components).ToArray());
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.anchoredPosition = position;
            rt.sizeDelta = new Vector2(width, height);
            return go;
        }

        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width = 0f, float height = 0f, bool draggable = true)
            => NewUi("Woodpanel", parent, anchorMin, anchorMax, position, width, height, typeof(Image));

        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            // outline and outlineColor are ignored here; Jotunn adds an outline to the text when
            // outline is true.
            var go = NewUi("Text", parent, anchorMin, anchorMax, position, width, height, typeof(Text));
            var t = go.GetComponent<Text>();
            t.text = text;
            t.font = font;
            t.fontSize = fontSize;
            t.color = color;
            if (addContentSizeFitter) go.AddComponent<ContentSizeFitter>();
            return go;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width = 0f, float height = 0f)
        {
            var go = NewUi("Button", parent, anchorMin, anchorMax, position, width, height, typeof(Image), typeof(Button));
            CreateText(text, go.transform, Vector2.zero, Vector2.one, Vector2.zero, AveriaSerifBold, 16, ValheimOrange, true, Color.black, 0f, 0f, false)
                .GetComponent<Text>().alignment = TextAnchor.MiddleCenter;
            return go;
        }

        public GameObject CreateToggle(Transform parent, float width, float height)
        {
            var go = NewUi("Toggle", parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, width, height, typeof(Image), typeof(Toggle));
            NewUi("Checkmark", go.transform, Vector2.zero, Vector2.one, Vector2.zero, 0f, 0f, typeof(Image));
            return go;
        }

        public GameObject CreateInputField(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, InputField.ContentType contentType, string placeholderText, int fontSize, float width = 0f, float height = 0f)
        {
            var go = NewUi("InputField", parent, anchorMin, anchorMax, position, width, height, typeof(Image), typeof(InputField));
            var field = go.GetComponent<InputField>();
            field.contentType = contentType;
            field.placeholder = CreateText(placeholderText, go.transform, Vector2.zero, Vector2.one, Vector2.zero, AveriaSerif, fontSize, Color.white, false, Color.black, 0f, 0f, false).GetComponent<Text>();
            field.textComponent = CreateText("", go.transform, Vector2.zero, Vector2.one, Vector2.zero, AveriaSerif, fontSize, Color.white, false, Color.black, 0f, 0f, false).GetComponent<Text>();
            return go;
        }

        // A scroll view with a viewport and a top-anchored content object.
        public GameObject CreateScrollView(Transform parent, bool showHorizontalScrollbar, bool showVerticalScrollbar, float handleSize, float handleDistanceToBorder, ColorBlock handleColors, Color slidingAreaBackgroundColor, float width, float height)
        {
            var center = new Vector2(0.5f, 0.5f);
            // No scrollbars are built and the handle and sliding-area arguments go unused, whereas
            // Jotunn's scroll view creates the scrollbars those arguments style.
            var go = NewUi("Scroll View", parent, center, center, Vector2.zero, width, height, typeof(Image), typeof(ScrollRect));
            var viewport = NewUi("Viewport", go.transform, Vector2.zero, Vector2.one, Vector2.zero, 0f, 0f, typeof(RectMask2D));
            var content = NewUi("Content", viewport.transform, new Vector2(0f, 1f), Vector2.one, Vector2.zero, 0f, 0f);
            ((RectTransform)content.transform).pivot = new Vector2(0.5f, 1f);
            var scroll = go.GetComponent<ScrollRect>();
            scroll.viewport = (RectTransform)viewport.transform;
            scroll.content = (RectTransform)content.transform;
            scroll.horizontal = showHorizontalScrollbar;
            scroll.vertical = showVerticalScrollbar;
            return go;
        }
    }
}
