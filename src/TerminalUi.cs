using System;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace StorageTerminal
{
    /// <summary>
    /// The extra panels added below the inventory of the terminal / a linked chest.
    /// Created lazily from <see cref="InventoryGui.Repopulate"/>, because the inventory bundle is
    /// not available while our own assets are being prepared.
    /// </summary>
    internal static class TerminalUi
    {
        private const float BarY = -24f;
        private const float FilterTop = -46f;

        private static InventoryGui _createdFor;

        private static GameObject _terminalRoot;
        private static GameObject _chestRoot;
        private static InputField _search;
        private static Text _filterButtonText;
        private static Toggle _take;
        private static Toggle _insert;
        private static Container _shownChest;

        private static ScrollRect _gridScroll;
        private static bool _blockingInput;

        /// <summary>A terminal was opened: clear the search, sync the filters, reload recipes.</summary>
        public static void OnTerminalOpened()
        {
            if (_search) _search.SetTextWithoutNotify("");

            Safe("filter sync", () => FilterPanel.Sync(FilterSettings.Load()));
            Safe("recipe loading", RecipePanel.OnTerminalOpened);
        }

        public static void Update(InventoryGui gui)
        {
            // The panels belong to one InventoryGui instance; a different one means they were
            // built for destroyed UI, so everything is rebuilt before use, and nothing runs until
            // that succeeds.
            if (_createdFor != gui)
                if (!Create(gui)) return;

            Container container = Access.CurrentContainer(gui);
            bool terminal = container && TerminalPiece.IsTerminal(container);
            bool chest = container && !terminal && LinkedChests.IsLinkable(container);

            SetActive(_terminalRoot, terminal);
            RecipePanel.SetActive(terminal);
            SetActive(_chestRoot, chest);
            if (terminal && gui.m_takeAllButton)
                SetActive(gui.m_takeAllButton.gameObject, false);

            if (_filterButtonText)
                _filterButtonText.text = FilterPanel.IsOpen ? "Filters ▲" : "Filters ▼";

            UpdateScrollTarget(gui, terminal);

            // Forgetting the chest when the checkboxes are hidden makes the next linkable chest,
            // even the same one reopened, reload its flags.
            if (!chest || !_take || !_insert)
            {
                _shownChest = null;
            }
            else if (container != _shownChest)
            {
                // Different chest: show its flags, without echoing them back to the game.
                _shownChest = container;
                _take.SetIsOnWithoutNotify(LinkFlags.CanTake(container));
                _insert.SetIsOnWithoutNotify(LinkFlags.CanInsert(container));
            }

            // Blocking only follows focus while a terminal is shown, so switching to a chest or
            // closing releases the block on the next update.
            bool focused = terminal && ((_search && _search.isFocused) || RecipePanel.IsFocused);
            // Only changes reach GUIManager.BlockInput, so the block is set and cleared exactly
            // once per focus change.
            if (focused != _blockingInput) SetInputBlock(focused);
        }

        public static void ReleaseInput()
        {
            if (_blockingInput) SetInputBlock(false);
        }

        private static void SetInputBlock(bool block)
        {
            _blockingInput = block;
            GUIManager.BlockInput(block);
        }
        /// <summary>
        /// Point the row scroll at the terminal's own grid, or drop it outside the
        /// terminal so scrolling over a linked chest behaves normally.
        /// </summary>
        private static void UpdateScrollTarget(InventoryGui gui, bool enabled)
        {
            if (!enabled)
            {
                ScrollStep.Unregister(_gridScroll);
                return;
            }

            // Registration survives between updates, so the grid is only looked up again after it
            // was dropped.
            if (ScrollStep.IsRegistered(_gridScroll)) return;  // still the right grid

            InventoryGrid grid = Access.ContainerGrid(gui);
            _gridScroll = grid && grid.m_gridRoot
                ? grid.m_gridRoot.GetComponentInParent<ScrollRect>()
                : null;

            if (!_gridScroll)
            {
                Plugin.Log.LogWarning("Terminal grid has no ScrollRect — row scrolling disabled.");
                return;
            }

            // One scroll step equals one grid row spacing, taken from m_elementSpace.
            ScrollStep.Register(_gridScroll, grid.m_elementSpace);
        }

        /// <summary>False when the inventory bundle isn't loaded yet: retried on the next Repopulate.</summary>
        private static bool Create(InventoryGui gui)
        {
            // Any missing piece means the font, localization or container panel isn't ready;
            // _createdFor stays unset so the next update tries again.
            if (!gui.m_container || GUIManager.Instance == null ||
                !GUIManager.Instance.AveriaSerifBold || Localization.instance == null)
            {
                return false;
            }

            // Set before building, so a failing sub-panel is logged by Safe rather than retried
            // every update.
            _createdFor = gui;
            _shownChest = null;
            // A fresh panel starts unblocked; input blocked by the old panel is released here.
            ReleaseInput();

            // The old scroll view is dead since its panel was just destroyed.
            ScrollStep.Unregister(_gridScroll);
            _gridScroll = null;

            // A new panel means new objects: the recipe list must go too, so its next rebuild
            // starts from zero instead of writing into destroyed UI.
            RecipePanel.Destroy();

            RectTransform panel = gui.m_container;   // sits below the grid, above the valuables
            // Each part is built in its own Safe call so one failing part still leaves the others
            // usable.
            Safe("terminal bar", () => CreateTerminalBar(panel));
            Safe("chest checkboxes", () => CreateChestFlags(panel));
            Safe("recipe panel", () => RecipePanel.Create(panel));

            // Repopulate can run while a terminal is already open: bring the new panels up to date.
            if (TerminalSession.Current != null)
                OnTerminalOpened();

            return true;
        }

        private static void CreateTerminalBar(RectTransform panel)
        {
            _terminalRoot = NewRoot("StorageTerminal_Bar", panel);
            _terminalRoot.SetActive(false);

            GUIManager gui = GUIManager.Instance;
            _search = gui
                .CreateInputField(_terminalRoot.transform, Vector2.zero, Vector2.zero,
                    new Vector2(105f, BarY), InputField.ContentType.Standard,
                    Localization.instance.Localize("$st_search"), 16, 190f, 32f)
                .GetComponent<InputField>();
            // Typing with no open session is ignored.
            _search.onValueChanged.AddListener(text => TerminalSession.Current?.SetSearch(text));

            AddSortButton("$st_sort_name", SortMode.Name, 250f);
            AddSortButton("$st_sort_type", SortMode.Type, 335f);
            AddSortButton("$st_sort_amount", SortMode.Amount, 420f);

            // Hosted by this bar so it hides whenever no terminal is open and shares
            // the BarY row.
            GameObject filterButton = gui.CreateButton("Filters ▼", _terminalRoot.transform,
                Vector2.zero, Vector2.zero, new Vector2(515f, BarY), 100f, 32f);
            filterButton.GetComponent<Button>().onClick.AddListener(FilterPanel.Toggle);
            _filterButtonText = filterButton.GetComponentInChildren<Text>(true);

            // Before layout the panel rect can still be near zero wide; 570 is used until it has a
            // real size.
            float drawerWidth = panel.rect.width > 100f ? panel.rect.width : 570f;
            FilterPanel.Create(_terminalRoot.transform, drawerWidth, FilterTop);
        }

        private static void CreateChestFlags(Transform panel)
        {
            _chestRoot = NewRoot("StorageTerminal_Flags", panel);
            _chestRoot.SetActive(false);

            // Changes are written only for the chest currently shown; with none shown the click
            // does nothing.
            _insert = AddToggle("$st_insert", 20f, value =>
            {
                if (_shownChest) LinkFlags.SetInsert(_shownChest, value);
            });
            _take = AddToggle("$st_take", 280f, value =>
            {
                if (_shownChest) LinkFlags.SetTake(_shownChest, value);
            });
        }

        private static GameObject NewRoot(string name, Transform parent)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            RectTransform rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            return go;
        }

        private static void AddSortButton(string token, SortMode mode, float x)
        {
            GameObject go = GUIManager.Instance.CreateButton(
                Localization.instance.Localize(token), _terminalRoot.transform,
                Vector2.zero, Vector2.zero, new Vector2(x, BarY), 80f, 32f);
            go.GetComponent<Button>().onClick.AddListener(() => TerminalSession.Current?.SetSort(mode));
        }

        private static Toggle AddToggle(string token, float x, Action<bool> onChanged)
        {
            GameObject go = GUIManager.Instance.CreateToggle(_chestRoot.transform, 28f, 28f);
            RectTransform rect = (RectTransform)go.transform;
            rect.anchorMin = rect.anchorMax = Vector2.zero;
            // Anchored at the bottom-left corner; the 14 offset centres the 28-wide box on x.
            rect.anchoredPosition = new Vector2(x + 14f, BarY);

            GUIManager.Instance.CreateText(
                Localization.instance.Localize(token), _chestRoot.transform, Vector2.zero, Vector2.zero,
                new Vector2(x + 140f, BarY),
                GUIManager.Instance.AveriaSerifBold, 16, GUIManager.Instance.ValheimOrange,
                true, Color.black, 220f, 30f, false);

            Toggle toggle = go.GetComponent<Toggle>();
            // The constructor-style update in Update uses SetIsOnWithoutNotify, so only user
            // clicks reach this listener.
            toggle.onValueChanged.AddListener(value => onChanged(value));
            return toggle;
        }

        private static void SetActive(GameObject go, bool active)
        {
            // Comparing activeSelf first avoids re-triggering enable and disable callbacks every
            // update.
            if (go && go.activeSelf != active) go.SetActive(active);
        }

        private static void Safe(string what, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed so a UI failure never breaks the game's
                // inventory screen.
                Plugin.Log.LogError($"UI ({what}) failed: {ex}");
            }
        }
    }
}
