/*
 * Builds and drives a wooden panel that lists the local player's known crafting recipes and build
 * pieces, and pulls missing materials from the current terminal session into the player's
 * inventory. Create builds the widgets once and tears down a half-built panel on failure.
 * OnTerminalOpened rebuilds the entry list with Collect, resets the inputs and fills the list, and
 * typing in the search field refilters it through FillList. Clicking a row calls Select, which
 * builds one tile per material and shows need against chest stock through UpdateAmounts; the
 * amount field reruns UpdateAmounts, and the Take button runs TakeMaterials. All state lives in
 * static fields that Destroy clears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace StorageTerminal
{
    /// <summary>
    /// Recipe panel: shows every known recipe and build piece of the player and withdraws
    /// the materials for the chosen amount of crafts from nearby terminal chests.
    /// </summary>
    internal static class RecipePanel
    {
        private const float Width = 720f;
        private const float Height = 460f;
        /// <summary>
        /// Width of each of the two columns: recipe list on the left, title and material tiles on
        /// the right.
        /// </summary>
        private const float Column = 330f;
        /// <summary>
        /// FillList stops after this many matches, so an empty or short search builds at most 150
        /// row buttons.
        /// </summary>
        private const int MaxRows = 150;
        private const float RowHeight = 28f;
        /// <summary>
        /// RowHeight plus RowSpacing (28 + 2 = 30) is also the scroll step registered for the list.
        /// </summary>
        private const float RowSpacing = 2f;
        // Material tiles — icon, name, amount/available.
        private const float TileWidth = 78f;
        private const float TileHeight = 86f;
        private const float TileSpacing = 6f;
        private const int TilesPerRow = 4;
        private const int TileRowsVisible = 3;

        /// <summary>
        /// Null until Create runs; SetActive and OnTerminalOpened return early while it is missing.
        /// </summary>
        private static GameObject _root;
        private static InputField _search;
        private static InputField _amount;
        private static Toggle _ignoreWeight;
        private static RectTransform _list;      // scrollable recipe rows
        private static ScrollRect _listScroll;
        private static RectTransform _tiles;
        private static ScrollRect _tilesScroll;

        /// <summary>
        /// One list entry, built from either a crafting recipe or a build piece.
        /// </summary>
        private sealed class Craftable
        {
            public string Name;
            /// <summary>
            /// Normalized localized name; FillList compares it against the filter, which is
            /// normalized the same way.
            /// </summary>
            public string Search;
            public string Where;       // human readable station/hammer name
            /// <summary>
            /// Items produced per craft, at least 1; a value above 1 is shown as "×n" in the row
            /// and the title.
            /// </summary>
            public int Output;
            /// <summary>
            /// Only requirements with a non-null item remain, so the tile and amount code can
            /// dereference m_resItem.
            /// </summary>
            public Piece.Requirement[] Resources;
        }

        private sealed class Tile
        {
            public Piece.Requirement Requirement;
            public Text Amount;        // "need/available", updated live
        }

        /// <summary>
        /// Holds one entry per tile child of _tiles; Select clears both together so they stay in
        /// step.
        /// </summary>
        private static readonly List<Tile> _tileViews = new List<Tile>();
        private static Text _title;
        /// <summary>
        /// Null means nothing is chosen; UpdateAmounts and TakeMaterials then do nothing.
        /// </summary>
        private static Craftable _selected;
        /// <summary>
        /// Replaced by a fresh Collect each time the terminal opens, so newly learned recipes show
        /// up.
        /// </summary>
        private static List<Craftable> _all = new List<Craftable>();

        // True while the user is typing in the search / amount field, so the terminal's raw
        // key polling must not fire its shortcuts (P, arrows) for those keystrokes.
        public static bool IsFocused => (_search && _search.isFocused) || (_amount && _amount.isFocused);

        /// <summary>
        /// Destroys the panel and drops the selection and tile list; the scroll rects are
        /// unregistered from ScrollStep before their references are cleared.
        /// </summary>
        public static void Destroy()
        {
            if (_root) UnityEngine.Object.Destroy(_root);
            _root = null;
            _selected = null;
            _tileViews.Clear();
            ScrollStep.Unregister(_listScroll);
            ScrollStep.Unregister(_tilesScroll);
            _listScroll = null;
            _tilesScroll = null;
        }

        public static void SetActive(bool active)
        {
            // A no-op before Create, and the state is only touched when it actually changes.
            if (_root && _root.activeSelf != active) _root.SetActive(active);
        }

        /// <summary>Called each time the terminal opens: refresh the list, reset search and amount.</summary>
        public static void OnTerminalOpened()
        {
            if (!_root) return;
            _all = Collect();
            // The WithoutNotify setters keep the resets from firing FillList or UpdateAmounts; the
            // list is filled explicitly below instead.
            _search.SetTextWithoutNotify("");
            _amount.SetTextWithoutNotify("1");
            // The toggle is reloaded from the config without calling its listener, so nothing is
            // written back.
            _ignoreWeight.SetIsOnWithoutNotify(Plugin.IgnoreWeight.Value);
            FillList("");
            // Clears old tiles and shows the "select a recipe" prompt as the title.
            Select(null);
        }

        public static void Create(Transform fallbackParent)
        {
            try
            {
                Build(fallbackParent);
            }
            catch
            {
                // Drop the half-built panel before passing the failure on.
                Destroy();
                // A bare throw rethrows the original exception with its stack trace.
                throw;
            }
        }

        private static void Build(Transform fallbackParent)
        {
            var gui = GUIManager.Instance;
            // Parent to Valheim's GUI canvas so it shares its scale and z-order.
            Transform parent = GUIManager.CustomGUIFront ? GUIManager.CustomGUIFront.transform : fallbackParent;
            // Anchored and pivoted at the top center with a -10 offset, so the panel hangs 10 px
            // below the top of its parent; it stays hidden until SetActive(true).
            _root = gui.CreateWoodpanel(parent, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                Vector2.zero, Width, Height, false);
            _root.name = "StorageTerminal_Recipes";
            var rootRt = (RectTransform)_root.transform;
            rootRt.pivot = new Vector2(0.5f, 1f);
            rootRt.anchoredPosition = new Vector2(0f, -10f);
            _root.SetActive(false);

            var t = _root.transform;
            var topCenter = new Vector2(0.5f, 1f);
            var bottomCenter = new Vector2(0.5f, 0f);
            // Column centers: leftX = -360 + 165 + 15 = -180 and rightX = 360 - 165 - 15 = 180, so
            // each 330 px column keeps 15 px from the panel edge and the columns have a 30 px gap.
            float leftX = -Width / 2f + Column / 2f + 15f;
            float rightX = Width / 2f - Column / 2f - 15f;

            gui.CreateText(Localization.instance.Localize("$st_recipes"), t, topCenter, topCenter,
                new Vector2(0f, -22f), gui.AveriaSerifBold, 20, gui.ValheimOrange, true,
                Color.black, 300f, 30f, false).GetComponent<Text>().alignment = TextAnchor.MiddleCenter;

            _search = gui.CreateInputField(t, topCenter, topCenter, new Vector2(leftX, -55f),
                InputField.ContentType.Standard, Localization.instance.Localize("$st_recipe_search"),
                16, Column, 30f).GetComponent<InputField>();
            // Every keystroke rebuilds the list from _all with the new filter.
            _search.onValueChanged.AddListener(FillList);

            var scroll = gui.CreateScrollView(t, false, true, 8f, 5f,
                gui.ValheimScrollbarHandleColorBlock, new Color(0f, 0f, 0f, 0.35f), Column, 360f);
            var sRt = (RectTransform)scroll.transform;
            sRt.anchorMin = sRt.anchorMax = topCenter;
            sRt.pivot = new Vector2(0.5f, 1f);
            sRt.anchoredPosition = new Vector2(leftX, -78f);
            var sr = scroll.GetComponentInChildren<ScrollRect>(true);
            // A missing ScrollRect or content makes Build throw, and Create then removes the
            // partial panel.
            if (!sr || !sr.content)
                throw new InvalidOperationException("ScrollView without ScrollRect.content");
            _listScroll = sr;
            ScrollStep.Register(sr, RowHeight + RowSpacing);
            _list = sr.content;

            // The layout group and size fitter are reused if the scroll view's content already has
            // them, and added otherwise.
            var layout = _list.GetComponent<VerticalLayoutGroup>();
            if (!layout) layout = _list.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.childControlHeight = true;
            layout.childControlWidth = true;
            layout.childForceExpandHeight = false;
            layout.childForceExpandWidth = true;
            layout.spacing = RowSpacing;
            layout.padding = new RectOffset(4, 14, 4, 4);
            var fitter = _list.GetComponent<ContentSizeFitter>();
            if (!fitter) fitter = _list.gameObject.AddComponent<ContentSizeFitter>();
            // PreferredSize lets the content grow with the number of rows, so the scroll range
            // follows the list length.
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            _title = gui.CreateText("", t, topCenter, topCenter, new Vector2(rightX, -55f),
                gui.AveriaSerifBold, 17, gui.ValheimOrange, true, Color.black, Column, 30f, false)
                .GetComponent<Text>();
            _title.alignment = TextAnchor.MiddleLeft;

            // Material tiles — a grid that scrolls once more tiles are needed than fit.
            BuildTilesArea(t, rightX);

            // Toggle: Take may exceed the carry weight limit.
            var ignoreWeight = gui.CreateToggle(t, 26f, 26f);
            var iwRt = (RectTransform)ignoreWeight.transform;
            iwRt.anchorMin = iwRt.anchorMax = bottomCenter;
            // iwX = 180 - 165 = 15 is the left edge of the right column; the 26 px toggle centered
            // at 15 + 13 = 28 lines up with that edge.
            float iwX = rightX - Column / 2f;
            iwRt.anchoredPosition = new Vector2(iwX + 13f, 72f);
            _ignoreWeight = ignoreWeight.GetComponent<Toggle>();
            // Each click writes the config at once; TakeMaterials reads Plugin.IgnoreWeight.Value,
            // not the toggle.
            _ignoreWeight.onValueChanged.AddListener(v => Plugin.IgnoreWeight.Value = v);
            gui.CreateText(Localization.instance.Localize("$st_ignore_weight"), t,
                bottomCenter, bottomCenter, new Vector2(iwX + 140f, 72f),
                gui.AveriaSerifBold, 15, gui.ValheimOrange, true, Color.black, 220f, RowHeight, false);

            // How many times the recipe is crafted: scales both the cost tiles and the take.
            gui.CreateText(Localization.instance.Localize("$st_amount"), t, bottomCenter, bottomCenter,
                new Vector2(iwX + 40f, 32f), gui.AveriaSerifBold, 16, gui.ValheimOrange, true,
                Color.black, 80f, 30f, false);
            _amount = gui.CreateInputField(t, bottomCenter, bottomCenter, new Vector2(iwX + 115f, 32f),
                InputField.ContentType.IntegerNumber, "1", 16, 70f, 30f).GetComponent<InputField>();
            // Set before the listener is attached, so it does not trigger UpdateAmounts.
            _amount.text = "1";
            _amount.onValueChanged.AddListener(_ => UpdateAmounts());

            gui.CreateButton(Localization.instance.Localize("$st_take_button"), t,
                bottomCenter, bottomCenter, new Vector2(rightX + Column / 2f - 65f, 32f), 130f, 34f)
                .GetComponent<Button>().onClick.AddListener(TakeMaterials);
        }

        /// <summary>
        /// Material tiles: every tile keeps its own size, the grid scrolls vertically
        /// once the tiles need more room than the viewport has.
        /// </summary>
        private static void BuildTilesArea(Transform parent, float centerX)
        {
            // The sizes fit exactly: 4 tiles × 78 + 3 gaps × 6 = 330 px (the column width), and 3
            // rows × 86 + 2 × 6 = 270 px (the viewport height), so up to 12 tiles show before the
            // grid scrolls.
            var topCenter = new Vector2(0.5f, 1f);
            var viewport = new GameObject("TilesViewport", typeof(RectTransform),
                typeof(RectMask2D), typeof(Image));
            var vRt = (RectTransform)viewport.transform;
            vRt.SetParent(parent, false);
            vRt.anchorMin = vRt.anchorMax = topCenter;
            vRt.pivot = new Vector2(0.5f, 1f);
            vRt.sizeDelta = new Vector2(Column, 270f);
            vRt.anchoredPosition = new Vector2(centerX, -78f);
            viewport.GetComponent<Image>().color = Color.clear;

            var content = new GameObject("Tiles", typeof(RectTransform));
            _tiles = (RectTransform)content.transform;
            _tiles.SetParent(vRt, false);
            // Stretched across the viewport's top edge with a zero sizeDelta, the content takes
            // the viewport's width, while the fitter sets its height from the grid rows.
            _tiles.anchorMin = new Vector2(0f, 1f);
            _tiles.anchorMax = new Vector2(1f, 1f);
            _tiles.pivot = new Vector2(0.5f, 1f);
            _tiles.sizeDelta = Vector2.zero;
            var grid = content.AddComponent<GridLayoutGroup>();
            grid.cellSize = new Vector2(TileWidth, TileHeight);
            grid.spacing = new Vector2(TileSpacing, TileSpacing);
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = TilesPerRow;
            var fitter = content.AddComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            _tilesScroll = viewport.AddComponent<ScrollRect>();
            _tilesScroll.horizontal = false;
            _tilesScroll.vertical = true;
            // Clamped movement stops the grid from being dragged past its first or last row.
            _tilesScroll.movementType = ScrollRect.MovementType.Clamped;
            _tilesScroll.viewport = vRt;
            _tilesScroll.content = _tiles;
            // The step is one tile row: 86 + 6 = 92 px.
            ScrollStep.Register(_tilesScroll, TileHeight + TileSpacing);
        }

        /// <summary>All enabled recipes and buildable pieces the local player knows.</summary>
        private static List<Craftable> Collect()
        {
            // Returns an empty list when there is no local player or no ObjectDB yet.
            var list = new List<Craftable>();
            var player = Player.m_localPlayer;
            if (!player || ObjectDB.instance == null) return list;
            // Keys are prefixed "R" for recipes and "P" for pieces, so a recipe and a piece with
            // the same name are both kept, while repeats within one kind keep only the first.
            var seen = new HashSet<string>();
            // Every known recipe, whatever crafts it — the vanilla build menu only shows
            // build pieces and so misses most of them.
            foreach (var recipe in ObjectDB.instance.m_recipes)
            {
                if (!recipe || !recipe.m_enabled || !recipe.m_item || recipe.m_resources == null
                    || recipe.m_resources.Length == 0) continue;
                var shared = recipe.m_item.m_itemData.m_shared;
                // Knowledge is checked before seen.Add, so an unknown entry never claims the name.
                if (!player.IsRecipeKnown(shared.m_name) || !seen.Add("R" + shared.m_name)) continue;
                list.Add(Make(shared.m_name, StationTag(recipe.m_craftingStation), recipe.m_amount, recipe.m_resources));
            }
            // Build pieces of every item that carries a piece table (hammer, hoe, cultivator, ...).
            foreach (var item in ObjectDB.instance.m_items)
            {
                // Items without an ItemDrop or without a piece table are skipped.
                var drop = item ? item.GetComponent<ItemDrop>() : null;
                var table = drop ? drop.m_itemData.m_shared.m_buildPieces : null;
                if (!table) continue;
                foreach (var prefab in table.m_pieces)
                {
                    var piece = prefab ? prefab.GetComponent<Piece>() : null;
                    if (!piece || !piece.m_enabled || piece.m_resources == null || piece.m_resources.Length == 0
                        || !player.IsRecipeKnown(piece.m_name) || !seen.Add("P" + piece.m_name)) continue;
                    // Pieces always produce 1 and are tagged "build".
                    list.Add(Make(piece.m_name, "build", 1, piece.m_resources));
                }
            }
            // Alphabetical by name.
            list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
            Plugin.Log.LogDebug("Recipes: " + list.Count + " known.");
            return list;
        }

        /// <summary>Where a recipe is crafted — short name of its crafting station, "craft" for
        /// recipes without a station.</summary>
        private static string StationTag(CraftingStation station)
        {
            // Known station tokens map to fixed short names; any other station falls back to its
            // localized name in lower case, and no station at all gives "craft".
            if (!station) return "craft";
            switch (station.m_name)
            {
                case "$piece_workbench": return "workbench";
                case "$piece_forge": return "forge";
                case "$piece_cauldron": return "cauldron";
                case "$piece_stonecutter": return "stonecutter";
                case "$piece_artisanstation": return "artisan";
                case "$piece_blackforge": return "black forge";
                case "$piece_magetable": return "galdr";
                case "$piece_preptable": return "prep table";
                case "$piece_meadcauldron": return "mead ketill";
                default: return Localization.instance.Localize(station.m_name).ToLowerInvariant();
            }
        }

        /// <summary>
        /// Localizes the token for display and searching; an output of 0 or below becomes 1.
        /// </summary>
        private static Craftable Make(string token, string where, int output, Piece.Requirement[] resources)
        {
            string name = Localization.instance.Localize(token);
            return new Craftable {
                Name = name,
                Search = TerminalSession.Normalize(name),
                Where = where,
                Output = Math.Max(1, output),
                Resources = resources
                    .Where(r => r != null && r.m_resItem).ToArray()
            };
        }

        private static void FillList(string filter)
        {
            if (!_list) return;
            // Every old row is destroyed before the new rows are added.
            foreach (Transform child in _list) UnityEngine.Object.Destroy(child.gameObject);
            // A null filter counts as empty, and an empty needle matches every entry.
            string needle = TerminalSession.Normalize(filter ?? "");
            // The entries are already sorted, so the first 150 matches are taken in alphabetical
            // order.
            foreach (var c in _all.Where(c => needle.Length == 0 || c.Search.Contains(needle)).Take(MaxRows))
            {
                // For example "Arrow ×20  (workbench)"; the grey station tag relies on the rich
                // text enabled below.
                string label = (c.Output > 1 ? $"{c.Name} ×{c.Output}" : c.Name) + $"  <color=#a0a0a0>({c.Where})</color>";
                var row = GUIManager.Instance.CreateButton(label, _list, Vector2.zero, Vector2.zero,
                    Vector2.zero, Column - 30f, RowHeight);
                var text = row.GetComponentInChildren<Text>(true);
                if (text)
                {
                    text.supportRichText = true;
                    text.fontSize = 15;
                    text.alignment = TextAnchor.MiddleLeft;
                    var rt = text.rectTransform;
                    rt.anchorMin = Vector2.zero;
                    rt.anchorMax = Vector2.one;
                    rt.offsetMin = new Vector2(10f, 0f);
                    rt.offsetMax = new Vector2(-6f, 0f);
                }
                // The LayoutElement makes the vertical layout group give every row exactly 28 px.
                var layout = row.AddComponent<LayoutElement>();
                layout.preferredHeight = RowHeight;
                layout.minHeight = RowHeight;
                var captured = c;
                row.GetComponent<Button>().onClick.AddListener(() => Select(captured));
            }
        }

        /// <summary>
        /// Replaces all tiles with one per material of the new selection; null only shows the
        /// prompt.
        /// </summary>
        private static void Select(Craftable craftable)
        {
            _selected = craftable;
            foreach (Transform c in _tiles) UnityEngine.Object.Destroy(c.gameObject);
            _tileViews.Clear();
            if (craftable == null)
            {
                _title.text = Localization.instance.Localize("$st_select_recipe");
                return;
            }
            _title.text = craftable.Output > 1 ? $"{craftable.Name} ×{craftable.Output}" : craftable.Name;
            foreach (var req in craftable.Resources)
                _tileViews.Add(CreateTile(req));
            // Start at the top so the first materials are in view.
            if (_tilesScroll) _tilesScroll.verticalNormalizedPosition = 1f;
            // The tiles are filled at once instead of waiting for an amount change.
            UpdateAmounts();
        }

        /// <summary>One material tile: icon on top (actual item sprite), name and need/available below.</summary>
        private static Tile CreateTile(Piece.Requirement req)
        {
            var gui = GUIManager.Instance;
            var tile = new GameObject("Tile", typeof(RectTransform), typeof(Image));
            // Parented to _tiles so the grid places it and sets its 78 × 86 size.
            tile.transform.SetParent(_tiles, false);
            tile.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.45f);

            // Item icon, top centered.
            var iconGo = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            var icRt = (RectTransform)iconGo.transform;
            icRt.SetParent(tile.transform, false);
            var top = new Vector2(0.5f, 1f);
            icRt.anchorMin = top;
            icRt.anchorMax = top;
            icRt.pivot = new Vector2(0.5f, 1f);
            icRt.sizeDelta = new Vector2(40f, 40f);
            icRt.anchoredPosition = new Vector2(0f, -4f);
            var icon = iconGo.GetComponent<Image>();
            icon.sprite = req.m_resItem.m_itemData.GetIcon();
            icon.preserveAspect = true;

            string name = Localization.instance.Localize(req.m_resItem.m_itemData.m_shared.m_name);
            // The name sits 30 px above the tile bottom and the amount 12 px above it, under the
            // 40 px icon.
            var nameText = gui.CreateText(name, tile.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                new Vector2(0f, 30f), gui.AveriaSerif, 11, gui.ValheimBeige, true, Color.black,
                TileWidth - 4f, 16f, false).GetComponent<Text>();
            nameText.alignment = TextAnchor.MiddleCenter;
            nameText.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Best fit shrinks long names from 11 down to 8 pt so they stay inside the tile.
            nameText.resizeTextForBestFit = true;
            nameText.resizeTextMinSize = 8;
            nameText.resizeTextMaxSize = 11;

            var amount = gui.CreateText("", tile.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                new Vector2(0f, 12f), gui.AveriaSerifBold, 13, gui.ValheimBeige, true, Color.black,
                TileWidth - 4f, 18f, false).GetComponent<Text>();
            amount.alignment = TextAnchor.MiddleCenter;
            amount.supportRichText = true;
            // Keeps the requirement and its amount text so UpdateAmounts can refresh them later.
            return new Tile { Requirement = req, Amount = amount };
        }

        /// <summary>Refreshes every tile: needed/available in chests — red while short.</summary>
        private static void UpdateAmounts()
        {
            if (_selected == null) return;
            var session = TerminalSession.Current;
            var inventory = Player.m_localPlayer ? Player.m_localPlayer.GetInventory() : null;
            int crafts = Crafts();
            foreach (var tile in _tileViews)
            {
                string name = tile.Requirement.m_resItem.m_itemData.m_shared.m_name;
                int need = Need(tile.Requirement, crafts);
                // Without a session the chests count as 0, so the tiles show short unless the
                // inventory covers the need.
                int inChests = session != null ? session.CountAvailable(name) : 0;
                int onPlayer = inventory != null ? inventory.CountItems(name, -1, true) : 0;
                // "Enough" adds what the player carries, but the text shows only the chest stock:
                // needing 10 with 4 in chests and 6 carried shows "10/4" in the normal color.
                bool enough = inChests + onPlayer >= need;
                tile.Amount.text = enough ? $"{need}/{inChests}" : $"<color=#ff6060>{need}/{inChests}</color>";
            }
        }

        /// <summary>The typed amount, 1..999.</summary>
        private static int Crafts()
        {
            // Text that does not parse gives 1, including an empty field or a number too large for
            // int; other values are clamped: "0" or "-3" give 1, "5000" gives 999.
            if (!int.TryParse(_amount ? _amount.text : "1", out int n)) return 1;
            return Mathf.Clamp(n, 1, 999);
        }

        /// <summary>Total of one material for <paramref name="crafts"/> crafts, using the
        /// level 1 amount of the requirement.</summary>
        private static int Need(Piece.Requirement req, int crafts)
        {
            if (!req.m_resItem) return 0;
            // Only the level-1 amount is used: 2 per craft × 5 crafts = 10.
            return req.GetAmount(1) * crafts;
        }

        /// <summary>
        /// Moves only what the inventory lacks, and only after every check passes; a single failed
        /// check moves nothing.
        /// </summary>
        private static void TakeMaterials()
        {
            var session = TerminalSession.Current;
            var player = Player.m_localPlayer;
            if (session == null || !player || _selected == null) return;
            var inventory = player.GetInventory();

            int crafts = Crafts();
            var missing = new List<KeyValuePair<ItemDrop.ItemData.SharedData, int>>();
            foreach (var req in _selected.Resources)
            {
                int need = Need(req, crafts);
                if (need <= 0) continue;
                var shared = req.m_resItem.m_itemData.m_shared;
                // Items already carried reduce the take: needing 10 while carrying 4 takes 6, and
                // carrying 10 or more skips the material.
                int miss = need - inventory.CountItems(shared.m_name, -1, true);
                if (miss > 0)
                    missing.Add(new KeyValuePair<ItemDrop.ItemData.SharedData, int>(shared, miss));
            }

            if (missing.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, "$st_nothing_needed");
                return;
            }
            // Finds the first material whose chest stock is below the missing amount; when none is
            // short, FirstOrDefault returns a default pair whose Key is null.
            var shortage = missing.FirstOrDefault(m => session.CountAvailable(m.Key.m_name) < m.Value);
            if (shortage.Key != null)
            {
                // The whole "$st_missing: name" string goes through Localize together.
                player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$st_missing: " + shortage.Key.m_name));
                return;
            }
            // Withdrawing to the player needs room in the inventory (stackable items reuse
            // partial stacks) and, unless ignored, must stay within the carry weight limit.
            int slotsNeeded = 0;
            float weight = 0f;
            foreach (var m in missing)
            {
                // Clamped to at least 1 so the slot division below never divides by zero.
                int maxStack = Math.Max(1, m.Key.m_maxStackSize);
                // Room is the free space left in partial stacks of the same item: with max 50 and
                // stacks of 30 and 50, room is 20.
                int room = inventory.GetAllItems()
                    .Where(i => i.m_shared.m_name == m.Key.m_name && i.m_stack < maxStack)
                    .Sum(i => maxStack - i.m_stack);
                int left = m.Value - room;
                // Partial stacks are filled first; only what is left over needs fresh slots.
                if (left > 0) slotsNeeded += (left + maxStack - 1) / maxStack;
                // The weight counts the full amount taken, item weight times amount.
                weight += m.Key.m_weight * m.Value;
            }
            if (slotsNeeded > inventory.GetEmptySlots())
            {
                player.Message(MessageHud.MessageType.Center, "$st_no_room");
                return;
            }
            // The weight check is skipped entirely while the ignore-weight toggle is on.
            if (!Plugin.IgnoreWeight.Value && inventory.GetTotalWeight() + weight > player.GetMaxCarryWeight())
            {
                player.Message(MessageHud.MessageType.Center, "$st_too_heavy");
                return;
            }
            // Withdrawals only start after the shortage, room and weight checks have all passed.
            foreach (var m in missing)
                session.TakeResource(m.Key.m_name, m.Value, inventory);
            player.Message(MessageHud.MessageType.Center, "$st_taken");
            // Refreshes the tiles so the chest counts reflect what was just taken.
            UpdateAmounts();
        }
    }
}
