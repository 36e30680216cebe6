/*
 * Adds a buildable storage terminal and runs the session that shows and edits the combined
 * contents of nearby linked chests. TerminalPiece clones the vanilla chest into a hammer piece
 * once vanilla prefabs exist, tags it with TerminalMarker, and builds its cost from a recipe
 * string. Opening a terminal makes TerminalSession swap the container's inventory for a virtual
 * one holding merged stacks from the chests found by LinkedChests.Find. Edits made in that view
 * are diffed against the last build and written back to the real chests, and anything that does
 * not fit goes back to the player. At most one session is held in Current at a time.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using PieceConfig = Jotunn.Configs.PieceConfig;

namespace StorageTerminal
{
    /// <summary>Merkitsee kontin terminaaliksi.</summary>
    internal sealed class TerminalMarker : MonoBehaviour { }

    /// <summary>
    /// Registration is split in two steps: Register stores the recipe, and AddPiece builds the
    /// piece later, once vanilla prefabs can be cloned.
    /// </summary>
    internal static class TerminalPiece
    {
        public const string PrefabName = "piece_storage_terminal";
        private const string BasePrefab = "piece_chest";

        /// <summary>
        /// Holds the raw recipe string between Register and the prefab event.
        /// </summary>
        private static string _recipe;

        public static void Register(string recipe)
        {
            _recipe = recipe;
            // Piecejen kloonaus vaatii vanilja-prefabit — vasta VanillaAvailable:ssa
            PrefabManager.OnVanillaPrefabsAvailable += AddPiece;
        }

        /// <summary>
        /// A container counts as a terminal only if its prefab carried the marker component added
        /// in AddPiece.
        /// </summary>
        public static bool IsTerminal(Container container)
            => container && container.GetComponent<TerminalMarker>();

        private static void AddPiece()
        {
            // Unsubscribes first so the piece is added only once, even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= AddPiece;

            var config = new PieceConfig
            {
                Name = "$piece_storage_terminal",
                Description = "$piece_storage_terminal_desc",
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Furniture,
                Requirements = ParseRecipe(_recipe)
            };

            var piece = new CustomPiece(PrefabName, BasePrefab, config);
            // A missing base prefab leaves the clone empty, in which case no piece is registered.
            if (piece.PiecePrefab == null)
            {
                Plugin.Log.LogError($"Could not clone '{BasePrefab}' — the terminal will not be available.");
                return;
            }

            // Kontille oma nimi arkun nimen sijaan
            if (piece.PiecePrefab.GetComponent<Container>() is Container c)
                c.m_name = config.Name;

            // Merkki, josta terminaali tunnistetaan
            piece.PiecePrefab.AddComponent<TerminalMarker>();

            // The marker and the container name are set on the prefab before registration, so
            // every built terminal carries them.
            PieceManager.Instance.AddPiece(piece);
        }

        /// "FineWood:10,Iron:2" — jos yhtään kelvollista riviä ei ole, käytetään oletusreseptiä
        private static RequirementConfig[] ParseRecipe(string recipe)
        {
            var reqs = new List<RequirementConfig>();
            // A null recipe becomes an empty string, which yields one blank part, no warning, and
            // then the default recipe.
            foreach (var part in (recipe ?? "").Split(','))
            {
                var kv = part.Split(':');
                // For example, "FineWood:10" gives one requirement. "Iron:0", "Iron" or "Iron:x"
                // are rejected because they need exactly one colon and a positive whole amount.
                if (kv.Length == 2 && int.TryParse(kv[1].Trim(), out var amount) && amount > 0)
                {
                    reqs.Add(new RequirementConfig(kv[0].Trim(), amount, 0, true));
                }
                else if (part.Trim().Length > 0)
                {
                    // Blank parts, such as the one left by a trailing comma, are skipped silently.
                    Plugin.Log.LogWarning($"Invalid recipe entry: '{part}'");
                }
            }
            // This default applies only when no entry was valid, so one good entry replaces the
            // whole default.
            if (reqs.Count == 0)
            {
                reqs.Add(new RequirementConfig("FineWood", 10, 0, true));
                reqs.Add(new RequirementConfig("Iron", 2, 0, true));
            }
            return reqs.ToArray();
        }
    }

    /// <summary>
    /// Avoin istunto: terminaali-kontin näkymä näyttää lähialueen
    /// arkkujen yhdistetyn sisällön, ja näkymän muutokset viedään
    /// takaisin oikeisiin arkkuihin.
    /// </summary>
    internal sealed class TerminalSession
    {
        const int Columns = 8; // GUI.m_gridWidth

        /// <summary>
        /// The single open session. Open replaces it, while Close and Tick clear it.
        /// </summary>
        public static TerminalSession Current { get; private set; }

        public Container Terminal => _terminal;
        /// <summary>
        /// Compares by reference, so only the exact virtual inventory of the current session counts
        /// as the view.
        /// </summary>
        public static bool IsView(Inventory inv) => inv != null && Current != null && inv == Current._virtual;

        readonly Container _terminal;
        readonly Inventory _original;
        readonly Inventory _virtual;
        /// <summary>
        /// Maps each view clone to the chest items it stands for. It is rebuilt on every Rebuild,
        /// so view items from an older build no longer resolve.
        /// </summary>
        readonly Dictionary<ItemDrop.ItemData, Entry> _entries = new Dictionary<ItemDrop.ItemData, Entry>();
        /// <summary>
        /// Set while Rebuild fills the view, so its own change events are not taken as player
        /// edits.
        /// </summary>
        bool _rebuilding;
        /// <summary>
        /// The player changed the view, and ApplyDiff must write that back before the next rebuild.
        /// </summary>
        bool _dirty;
        /// <summary>
        /// The chests changed through direct calls, so only a rebuild is needed.
        /// </summary>
        bool _needsRebuild;
        string _search = "";
        List<ItemFilter> _filters = new List<ItemFilter>();

        private TerminalSession(Container terminal)
        {
            _terminal = terminal;
            _original = Access.ContainerInventory(terminal);
            // Starts one row high, and Rebuild resizes it. The background is copied from the
            // original inventory when there is one.
            _virtual = new Inventory("$piece_storage_terminal", _original?.GetBkg(), Columns, 1);
            _virtual.m_onChanged += () => { if (!_rebuilding) _dirty = true; };
        }

        public static void Open(Container terminal)
        {
            // Closing the previous session first writes back its edits and restores its
            // container's inventory before a new swap.
            Current?.Close();
            var session = new TerminalSession(terminal);
            session._filters = FilterSettings.Load();
            // From here on, the game reads and edits the virtual inventory as if it were the
            // terminal's own.
            Access.ContainerInventory(terminal) = session._virtual;
            Current = session;
            session.Rebuild();
        }

        public void Close()
        {
            // A session that has already been replaced does nothing, so the container's current
            // inventory is not overwritten with a stale one.
            if (Current != this) return;
            // Pending edits are applied while the view is still attached, and before the original
            // inventory is put back.
            if (_dirty && _terminal) ApplyDiff();
            if (_terminal) Access.ContainerInventory(_terminal) = _original;
            Current = null;
        }

        public void SetSearch(string search)
        {
            _search = search ?? "";
            Refresh();
        }

        public void SetFilters(List<ItemFilter> filters)
        {
            _filters = filters ?? new List<ItemFilter>();
            Refresh();
        }

        public void SetSort(SortMode mode)
        {
            Plugin.Sort.Value = mode; // tallennetaan yli istuntojen
            Refresh();
        }

        /// <summary>Päivittää näkymän, kun mitään ei raahata —
        /// raahauksen ajaksi ei sisältöä vaihdeta alta.</summary>
        public void Tick(InventoryGui gui)
        {
            // The terminal was destroyed, so the session is dropped without writing back, because
            // there is no container to restore.
            if (!_terminal)
            {
                Current = null;
                return;
            }
            if ((_dirty || _needsRebuild) && Access.DragItem(gui) == null)
                Refresh();
        }

        void Refresh()
        {
            // Writing pending edits first matters, because Rebuild replaces the view and would
            // otherwise discard what the player moved in or out.
            if (_dirty) ApplyDiff();
            Rebuild();
        }

        /// <summary>Siirtää näkymän pinosta määrän kohdeinventaarioon;
        /// palauttaa siirretyt.</summary>
        public int TakeTo(ItemDrop.ItemData view, int amount, Inventory target, Vector2i? pos)
        {
            // Only items from the current build can be taken; anything else moves nothing.
            if (view == null || !_entries.TryGetValue(view, out var entry)) return 0;
            int maxStack = Math.Max(1, view.m_shared.m_maxStackSize);
            // Capped by the requested amount, the merged total and one stack. For example, asking
            // for 100 wood with 70 available and a stack size of 50 gives 50.
            amount = Math.Min(Math.Min(amount, entry.Total), maxStack);
            if (amount <= 0) return 0;

            // Unstackable items clone their real chest item, so the copy keeps that item's own
            // data; stackables clone the merged view.
            var stack = (maxStack == 1 ? entry.Sources[0].Value : view).Clone();
            stack.m_stack = amount;
            stack.m_equipped = false;

            // With a target slot, placing there is tried first. Whatever is left then tops up
            // matching stacks, and then empty slots.
            if (pos.HasValue) Access.AddItemAt(target, stack, stack.m_stack, pos.Value);
            if (stack.m_stack > 0 && !FillStacks(target, stack)) FillEmptySlots(target, stack);

            // The placement helpers reduce stack.m_stack as they place items, so the difference is
            // what actually reached the target.
            int moved = amount - stack.m_stack;
            if (moved > 0) RemoveFromSources(entry, moved);
            // The chests are changed directly, so the view is only rebuilt on the next Tick or
            // Refresh.
            _needsRebuild = true;
            return moved;
        }

        /// <summary>Vie inventaariosta arkkuihin ne pinottavat tavarat, joita
        /// arkuissa on jo ennestään; palauttaa viedyt.</summary>
        public int StackAllFrom(Inventory from)
        {
            var existing = new HashSet<string>();
            // Item names come from insertable chests, so only kinds already stored there are
            // moved.
            foreach (var c in LinkedChests.Find(_terminal.transform.position, LinkFlags.CanInsert))
                foreach (var item in Access.ContainerInventory(c).GetAllItems())
                    existing.Add(item.m_shared.m_name);

            int moved = 0;
            // A copied list is used because StoreFrom removes items from the same inventory during
            // the loop.
            foreach (var item in from.GetAllItems().ToList())
            {
                // Equipped and unstackable items are skipped; each kept item is offered with its
                // whole stack.
                if (item.m_shared.m_maxStackSize > 1 && !item.m_equipped
                    && existing.Contains(item.m_shared.m_name))
                    moved += StoreFrom(from, item, item.m_stack);
            }
            return moved;
        }

        /// <summary>Nimetyn tavaran yhteismäärä terminaaliin liitetyissä arkuissa.</summary>
        public int CountAvailable(string name)
        {
            int n = 0;
            // Counts only chests that allow taking, and sums stacks across all qualities and
            // variants with this name.
            foreach (var c in LinkedChests.Find(_terminal.transform.position, LinkFlags.CanTake))
                foreach (var item in Access.ContainerInventory(c).GetAllItems())
                    if (item.m_shared.m_name == name) n += item.m_stack;
            return n;
        }

        /// <summary>
        /// Ottaa liitetyistä arkuista enintään amount kappaletta nimettyä tavaraa,
        /// pienin pino ensin — täydet arkkupinot säästyvät.
        /// Palauttaa otetut palat.
        /// </summary>
        public int TakeResource(string name, int amount, Inventory target)
        {
            var chests = LinkedChests.Find(_terminal.transform.position, LinkFlags.CanTake);
            var piles = new List<KeyValuePair<Inventory, ItemDrop.ItemData>>();
            foreach (var c in chests)
            {
                var inv = Access.ContainerInventory(c);
                foreach (var it in inv.GetAllItems())
                    if (it.m_shared.m_name == name)
                        piles.Add(new KeyValuePair<Inventory, ItemDrop.ItemData>(inv, it));
            }
            // Sorted ascending by stack size, so a pile of 3 is used before a pile of 40.
            piles.Sort((a, b) => a.Value.m_stack.CompareTo(b.Value.m_stack));
            int remaining = amount, taken = 0;
            foreach (var pile in piles)
            {
                if (remaining <= 0) break;
                var stack = pile.Value.Clone();
                stack.m_equipped = false;
                // Each pass offers at most what is still needed, and never more than this pile
                // holds.
                stack.m_stack = Math.Min(remaining, pile.Value.m_stack);
                int take = stack.m_stack;
                if (!FillStacks(target, stack)) FillEmptySlots(target, stack);
                int moved = take - stack.m_stack;
                // Only the amount that fit is removed from the real chest pile.
                if (moved > 0) pile.Key.RemoveItem(pile.Value, moved);
                remaining -= moved;
                taken += moved;
                if (stack.m_stack > 0) break; // laukku täynnä
            }
            _needsRebuild = true;
            return taken;
        }

        private void Rebuild()
        {
            _rebuilding = true;
            try
            {
                var chests = LinkedChests.Find(_terminal.transform.position, LinkFlags.CanTake);
                int emptySlots = 0;
                // Free chest slots are added as empty view cells, so the player has room to drop
                // new items into the view.
                foreach (var c in chests) emptySlots += Access.ContainerInventory(c).GetEmptySlots();

                // Pinottavat yhdistetään nimen, laadun, maailmantason ja variantin mukaan.
                var groups = new Dictionary<string, Entry>();
                var positions = new List<Entry>();
                foreach (var c in chests)
                {
                    var inv = Access.ContainerInventory(c);
                    foreach (var item in inv.GetAllItems())
                    {
                        Entry match;
                        if (item.m_shared.m_maxStackSize > 1)
                        {
                            // Quality, world level and variant keep otherwise equal items in
                            // separate entries.
                            var key = item.m_shared.m_name + "|" + item.m_quality + "|" + item.m_worldLevel + "|" + item.m_variant;
                            if (!groups.TryGetValue(key, out match))
                            {
                                match = new Entry();
                                groups[key] = match;
                                positions.Add(match);
                            }
                        }
                        else
                        {
                            // Each unstackable item gets its own entry, so it shows as a separate
                            // cell.
                            match = new Entry();
                            positions.Add(match);
                        }
                        match.Sources.Add(new KeyValuePair<Container, ItemDrop.ItemData>(c, item));
                        match.Total += item.m_stack;
                    }
                }

                // An entry is kept if any selected filter accepts the category of its first source
                // item.
                if (_filters.Count > 0)
                    positions = positions.Where(e => {
                        int cat = ItemCategory.Get(e.Sources[0].Value);
                        return _filters.Any(f => f.Matches(cat));
                    }).ToList();

                if (_search.Length > 0)
                {
                    // Both the search text and the names are normalized, so the match ignores case
                    // and accents.
                    var needle = Normalize(_search);
                    positions = positions
                        .Where(e => Normalize(DisplayName(e.Sources[0].Value)).Contains(needle))
                        .ToList();
                }

                Sort(positions, Plugin.Sort.Value);

                int total = positions.Count + emptySlots;
                // Rows are rounded up. For example, 13 entries plus 4 empty slots give 17 cells,
                // and (17+7)/8 gives 3 rows.
                _virtual.SetHeight(Math.Max(1, (total + Columns - 1) / Columns));

                var list = Access.Items(_virtual);
                // The view list is replaced directly instead of through add and remove calls.
                list.Clear();
                _entries.Clear();
                for (int i = 0; i < positions.Count; i++)
                {
                    var entry = positions[i];
                    // Each cell is a clone carrying the merged total. Editing a cell therefore
                    // never touches a chest item until ApplyDiff compares it.
                    var item = entry.Sources[0].Value.Clone();
                    item.m_stack = entry.Total;
                    item.m_equipped = false;
                    // Cells fill row by row; index 9 lands at column 1, row 1.
                    item.m_gridPos = new Vector2i(i % Columns, i / Columns);
                    entry.View = item;
                    list.Add(item);
                    // Keyed by the clone, so ApplyDiff can find which entry a surviving view item
                    // came from.
                    _entries[item] = entry;
                }
                Access.Changed(_virtual);
            }
            finally
            {
                // Cleared even if building fails, so later changes are still tracked and a failed
                // build is not retried every tick.
                _rebuilding = false;
                _dirty = false;
                _needsRebuild = false;
            }
        }

        /// <summary>
        /// Järjestys nimen (kulttuurin mukaan, kirjainkoosta välittämättä),
        /// määrän tai tyypin mukaan.
        /// </summary>
        private static void Sort(List<Entry> entries, SortMode mode)
        {
            Comparison<Entry> byName = (a, b) =>
            {
                var left = a.Sources[0].Value;
                var right = b.Sources[0].Value;
                int c = string.Compare(DisplayName(left), DisplayName(right), StringComparison.CurrentCultureIgnoreCase);
                if (c != 0) return c;
                // Within the same name, the higher quality comes first, and then the larger total.
                c = right.m_quality.CompareTo(left.m_quality); // korkeampi laatu ensin
                return c == 0 ? b.Total.CompareTo(a.Total) : c;
            };
            switch (mode)
            {
                case SortMode.Type:
                    // Each entry's category is computed once, instead of on every comparison.
                    var groups = entries.ToDictionary(e => e, e => ItemCategory.Get(e.Sources[0].Value));
                    entries.Sort((a, b) =>
                    {
                        int c = groups[a].CompareTo(groups[b]);
                        return c == 0 ? byName(a, b) : c;
                    });
                    break;
                case SortMode.Amount:
                    entries.Sort((a, b) => {
                        int c = b.Total.CompareTo(a.Total);
                        return c == 0 ? byName(a, b) : c;
                    });
                    break;
                default:
                    entries.Sort(byName);
                    break;
            }
        }

        /// <summary>Lokalisoitu nimi, tai raakanimi jos lokalisointia ei ole.</summary>
        internal static string DisplayName(ItemDrop.ItemData item)
        {
            // Without a localization instance, the raw item name is used for display, sorting and
            // search.
            return Localization.instance == null ? item.m_shared.m_name : Localization.instance.Localize(item.m_shared.m_name);
        }

        /// <summary>Hakuteksti pienaakkosin ilman diakriittejä.</summary>
        internal static string Normalize(string s)
        {
            var sb = new System.Text.StringBuilder(s.Length);
            // Decomposition splits characters such as "ä" into "a" plus a combining mark. The mark
            // is then dropped, so "ä" and "a" match.
            var normalized = s.Normalize(System.Text.NormalizationForm.FormD);
            for (int i = 0; i < normalized.Length; i++)
            {
                char c = normalized[i];
                if (char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                    sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }

        /// <summary>Vertaa näkymää rakennettuun: näkymästä puuttuvat poistetaan
        /// arkuista, lisätyt viedään arkkuihin ja se, mikä ei mahdu, palautetaan
        /// pelaajalle.</summary>
        private void ApplyDiff()
        {
            var current = Access.Items(_virtual);
            // Membership is by reference, so a view item the player removed or moved out counts as
            // gone.
            var present = new HashSet<ItemDrop.ItemData>(current);
            var toStore = new List<KeyValuePair<ItemDrop.ItemData, int>>();

            foreach (var entry in _entries.Values)
            {
                // A view item still present shows its current stack; a removed one counts as zero.
                int shown = present.Contains(entry.View) ? entry.View.m_stack : 0;
                // For example, a total of 50 shown as 30 removes 20 from the chests, while 60
                // shown stores 10 more.
                int consumed = entry.Total - shown;
                if (consumed > 0)
                    RemoveFromSources(entry, consumed);
                else if (consumed < 0)
                    toStore.Add(new KeyValuePair<ItemDrop.ItemData, int>(entry.View, -consumed));
            }

            // Items with no entry were placed into the view by the player, and the whole stack is
            // stored.
            foreach (var item in current)
                if (!_entries.ContainsKey(item))
                    toStore.Add(new KeyValuePair<ItemDrop.ItemData, int>(item, item.m_stack));

            foreach (var pair in toStore)
            {
                int stored = Store(pair.Key, pair.Value);
                // Whatever no linked chest could take is given back to the player.
                if (stored < pair.Value) ReturnToPlayer(pair.Key, pair.Value - stored);
            }

            _dirty = false;
            // A rebuild is still needed so the view matches the chests again.
            _needsRebuild = true;
        }

        private static void RemoveFromSources(Entry entry, int amount)
        {
            // Smallest sources are used first, so fuller chest stacks are kept.
            foreach (var source in entry.Sources.OrderBy(s => s.Value.m_stack))
            {
                if (amount <= 0) break;
                var inv = source.Key ? Access.ContainerInventory(source.Key) : null;
                // Skips chests destroyed since the build, and items no longer in their chest.
                if (inv == null || !inv.ContainsItem(source.Value)) continue;

                int removed = Math.Min(amount, source.Value.m_stack);
                inv.RemoveItem(source.Value, removed);
                amount -= removed;
            }
            // A leftover means the chests changed after the view was built, so fewer items were
            // removed than the view showed.
            if (amount > 0)
                Plugin.Log.LogWarning(
                    $"Could not remove {amount}x {entry.View?.m_shared.m_name} — the source changed.");
        }

        /// <summary>Vie tavaran inventaariosta liitettyihin arkkuihin;
        /// palauttaa viedyt.</summary>
        public int StoreFrom(Inventory from, ItemDrop.ItemData item, int amount)
        {
            if (from == null || item == null) return 0;
            // Never more than the item holds. A zero or negative amount stores nothing and shows
            // no message.
            amount = Math.Min(amount, item.m_stack);
            if (amount <= 0) return 0;

            int stored = Store(item, amount);
            // Only the stored part leaves the source inventory; the rest stays there.
            if (stored > 0) from.RemoveItem(item, stored);
            if (stored < amount)
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "$st_no_space");
            _needsRebuild = true;
            return stored;
        }

        private int Store(ItemDrop.ItemData template, int amount)
        {
            // A clone carries the amount, so the template item is left unchanged while the helpers
            // use up carrier.m_stack.
            var carrier = template.Clone();
            carrier.m_stack = amount;
            carrier.m_equipped = false;

            // Ensin olemassa oleviin pinoihin, sitten arkkuihin, joissa samaa
            // on jo, ja lopuksi mihin tahansa arkkuun.
            var targets = LinkedChests.Find(_terminal.transform.position, LinkFlags.CanInsert)
                .Select(c => Access.ContainerInventory(c))
                .ToList();

            // Each stage stops at the first inventory that takes the full amount; a later stage
            // gets only what earlier stages left.
            if (!targets.Any(inv => FillStacks(inv, carrier))
                && !targets.Where(inv => Contains(inv, carrier)).Any(inv => FillEmptySlots(inv, carrier)))
                targets.Any(inv => FillEmptySlots(inv, carrier));

            // The result is the amount placed, derived from what is left on the carrier.
            return amount - carrier.m_stack;
        }

        /// <summary>
        /// Compares name, quality and world level only; variant is not part of the check.
        /// </summary>
        private static bool Matches(ItemDrop.ItemData a, ItemDrop.ItemData b)
            => a.m_shared.m_name == b.m_shared.m_name
            && a.m_quality == b.m_quality
            && a.m_worldLevel == b.m_worldLevel;

        private static bool Contains(Inventory inv, ItemDrop.ItemData carrier)
            => inv.GetAllItems().Any(i => Matches(i, carrier));

        private static bool FillStacks(Inventory inv, ItemDrop.ItemData carrier)
        {
            // Unstackable items cannot top up stacks, so they always go to empty slots.
            if (carrier.m_shared.m_maxStackSize <= 1) return false;
            foreach (var existing in inv.GetAllItems().ToList())
            {
                // Full stacks and non-matching items are skipped.
                if (!Matches(existing, carrier) || existing.m_stack >= existing.m_shared.m_maxStackSize) continue;
                Access.AddItemAt(inv, carrier, carrier.m_stack, existing.m_gridPos);
                // True only once the carrier is fully used up; a partial top-up returns false.
                if (carrier.m_stack <= 0) return true;
            }
            return false;
        }

        private static bool FillEmptySlots(Inventory inv, ItemDrop.ItemData carrier)
        {
            while (carrier.m_stack > 0)
            {
                var pos = Access.FindEmptySlot(inv);
                // A negative x from FindEmptySlot marks a full inventory.
                if (pos.x < 0) return false;
                // Each empty slot gets at most one stack's worth. For example, 120 with a stack
                // size of 50 fills slots with 50, 50 and 20.
                int stack = Math.Min(carrier.m_stack, Math.Max(1, carrier.m_shared.m_maxStackSize));
                if (!Access.AddItemAt(inv, carrier, stack, pos)) return false;
            }
            return true;
        }

        private static void ReturnToPlayer(ItemDrop.ItemData template, int amount)
        {
            var player = Player.m_localPlayer;
            // Without a local player, the leftover is not placed anywhere.
            if (!player) return;
            player.Message(MessageHud.MessageType.Center, "$st_no_space");

            var carrier = template.Clone();
            carrier.m_stack = amount;
            carrier.m_equipped = false;

            var inv = player.GetInventory();
            // Existing stacks are tried first, then empty slots. Only what still does not fit is
            // dropped.
            if (FillStacks(inv, carrier) || FillEmptySlots(inv, carrier)) return;

            // Laukku täynnä: loput pudotetaan maahan pelaajan eteen.
            var t = player.transform;
            int step = Math.Max(1, carrier.m_shared.m_maxStackSize);
            while (carrier.m_stack > 0)
            {
                int n = Math.Min(carrier.m_stack, step);
                // Drops piles of at most one stack size, one unit in front of the player and one
                // unit up.
                ItemDrop.DropItem(carrier, n, t.position + t.forward + Vector3.up, t.rotation);
                carrier.m_stack -= n;
            }
        }

        private sealed class Entry
        {
            /// <summary>
            /// The clone shown in the view for this entry.
            /// </summary>
            public ItemDrop.ItemData View;
            /// <summary>
            /// Sum of all source stacks at build time, which ApplyDiff compares against the view.
            /// </summary>
            public int Total;
            /// <summary>
            /// Each real item paired with its chest. Index 0 supplies the name, category and
            /// template for the entry.
            /// </summary>
            public readonly List<KeyValuePair<Container, ItemDrop.ItemData>> Sources
                = new List<KeyValuePair<Container, ItemDrop.ItemData>>();
        }
    }
}
