/*
 * Builds and drives a wood-panel grid of checkboxes made with Jotunn's GUIManager: one "All" cell
 * followed by one cell per ItemFilter, laid out four per row. Create must run first, because
 * Toggle, Hide and Sync all do nothing while _root is unset. User clicks go through OnAllChanged
 * or OnFilterChanged, which keep All and the specific filters mutually exclusive. Apply then saves
 * the selection and hands it to the current session. Sync writes the state from outside and sets
 * _updating, so the listeners neither re-enter nor save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace StorageTerminal
{
    // Wood-panel filter grid for the terminal. Plain uGUI toggles; the whole panel is shown
    // and hidden through Toggle/Hide.
    internal static class FilterPanel
    {
        private const int Columns = 4;
        private const float RowHeight = 30f;
        private const float Padding = 12f;

        private static GameObject _root;
        private static Toggle _all;
        private static readonly Dictionary<ItemFilter, Toggle> _toggles = new Dictionary<ItemFilter, Toggle>();
        /// <summary>
        /// Set while code changes isOn itself, because assigning isOn fires onValueChanged and
        /// would otherwise recurse or save half-updated state.
        /// </summary>
        private static bool _updating;

        public static bool IsOpen => _root && _root.activeSelf;

        public static void Toggle()
        {
            if (_root) _root.SetActive(!_root.activeSelf);
        }

        public static void Hide()
        {
            if (_root && _root.activeSelf) _root.SetActive(false);
        }

        public static void Create(Transform parent, float width, float top)
        {
            _toggles.Clear();
            var gui = GUIManager.Instance;
            // Rounds up to whole rows: with 17 filters plus All there are 18 cells, and (18 + 3) /
            // 4 gives 5 rows, so height = 5 * 30 + 24 = 174.
            int rows = (ItemFilter.All.Count + 1 + Columns - 1) / Columns;
            float height = rows * RowHeight + 24f;

            _root = gui.CreateWoodpanel(parent, Vector2.zero, Vector2.zero, Vector2.zero, width, height, false);
            _root.name = "StorageTerminal_Filters";
            var rt = (RectTransform)_root.transform;
            // A top-left pivot makes `top` place the panel's upper edge.
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(0f, top);

            // Example: with a width of 400, (400 - 24) / 4 gives 94 per column.
            float columnWidth = (width - Padding * 2f) / Columns;
            _all = AddCell(0, "All", columnWidth, height);
            _all.onValueChanged.AddListener(OnAllChanged);

            int i = 1;
            foreach (var filter in ItemFilter.All)
            {
                var toggle = AddCell(i++, filter.Label, columnWidth, height);
                var captured = filter;
                // Each listener reports the filter it was built for, so one shared handler can
                // serve every cell.
                toggle.onValueChanged.AddListener(v => OnFilterChanged(captured, v));
                _toggles[filter] = toggle;
            }
            // The panel starts hidden and only appears through Toggle.
            _root.SetActive(false);
        }

        // Reflect external changes to the selected filters.
        public static void Sync(List<ItemFilter> selected)
        {
            if (!_root) return;
            _updating = true;
            // An empty selection means "no restriction", which the panel shows as All checked.
            _all.isOn = selected.Count == 0;
            foreach (var kv in _toggles) kv.Value.isOn = selected.Contains(kv.Key);
            _updating = false;
        }

        // A labelled checkbox in cell `index`; cells fill the grid row by row, starting with All.
        private static Toggle AddCell(int index, string label, float columnWidth, float panelHeight)
        {
            var gui = GUIManager.Instance;
            int col = index % Columns;
            // Example: index 5 gives col 1, row 1.
            int row = index / Columns;
            float x = Padding + col * columnWidth;
            // Anchors are at the bottom-left corner, so y counts up from the bottom. Row 0 is
            // centred at height - 12 - 15, and each following row sits 30 lower.
            float y = panelHeight - Padding - row * RowHeight - RowHeight / 2f;

            var go = gui.CreateToggle(_root.transform, 24f, 24f);
            var box = (RectTransform)go.transform;
            box.anchorMin = box.anchorMax = Vector2.zero;
            box.anchoredPosition = new Vector2(x + Padding, y);

            // The label is centred in the width left after the checkbox, which is columnWidth -
            // RowHeight - 4.
            var text = gui.CreateText(label, _root.transform, Vector2.zero, Vector2.zero,
                new Vector2(x + RowHeight + (columnWidth - RowHeight - 4f) / 2f, y),
                gui.AveriaSerifBold, 14, gui.ValheimBeige, true, Color.black, columnWidth - RowHeight - 4f, RowHeight, false).GetComponent<Text>();
            text.alignment = TextAnchor.MiddleLeft;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            return go.GetComponent<Toggle>();
        }

        private static void OnAllChanged(bool on)
        {
            if (_updating) return;
            _updating = true;
            // Turning All on clears every specific filter. Turning it off with nothing else
            // checked switches it straight back on.
            if (on) foreach (var t in _toggles.Values) t.isOn = false;
            else if (!_toggles.Values.Any(t => t.isOn)) _all.isOn = true; // at least one filter or none
            _updating = false;
            Apply();
        }

        private static void OnFilterChanged(ItemFilter filter, bool on)
        {
            if (_updating) return;
            _updating = true;
            // Checking any specific filter unchecks All. Unchecking the last one re-checks All, so
            // the panel never ends up with nothing selected.
            if (on) _all.isOn = false;
            else if (!_toggles.Values.Any(t => t.isOn)) _all.isOn = true;
            _updating = false;
            Apply();
        }

        private static void Apply()
        {
            // All checked maps to an empty list, which FilterSettings stores as "all items".
            var selected = _all.isOn
                ? new List<ItemFilter>()
                : _toggles.Where(kv => kv.Value.isOn).Select(kv => kv.Key).ToList();
            FilterSettings.Save(selected);

            var session = TerminalSession.Current;
            session?.SetFilters(selected);
        }
    }
}
