/*
 * Checks what starting the plugin leaves behind: the config file and its default lines, the
 * localized texts, one applied Harmony patch for each patch class, and the terminal prefab with
 * its cost. Start is given raw config text, and the values read back show the clamping of Range
 * and the parsing of the recipe string. Cost renders the prefab's resources as "name:amount" so
 * that recipes can be compared as strings.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Xunit;

namespace StorageTerminal.Tests
{
    // J1 and J2: what the loader's start leaves behind.
    public class LoadTests : GameTest
    {
        [Fact]
        public void LoaderWritesTheConfigRegistersTextsAndAppliesEveryPatch()
        {
            // Each default must be followed by a newline, so "Filters = " proves an empty value
            // rather than matching the start of a longer line.
            var cfg = File.ReadAllText(ConfigFile);
            foreach (var line in new[] { "Range = 20", "Recipe = FineWood:10,Iron:2", "DefaultTake = false", "DefaultInsert = false",
                         "EnableAllChests = false", "Sort = Name", "Filters = ", "IgnoreWeight = false" })
                Assert.Contains(line + System.Environment.NewLine, cfg);

            Assert.Equal("Storage terminal", Localization.instance.Localize("$piece_storage_terminal"));
            // Localize replaces every token in one string, so three texts are checked in a single
            // call.
            Assert.Equal("Enable terminal withdraw / No space in linked chests / You can't carry that much",
                Localization.instance.Localize("$st_take / $st_no_space / $st_too_heavy"));

            var patched = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid)).ToList();
            // Only patch classes with a class-level HarmonyPatch attribute are counted, and adding
            // or removing one means changing the 17.
            var patchClasses = typeof(Plugin).Assembly.GetTypes().Select(t => t.GetCustomAttribute<HarmonyPatch>()).Where(a => a != null).ToList();
            Assert.Equal(17, patchClasses.Count);
            // A target matches on declaring type and name, and also on exact parameter types when
            // the attribute gives them, so an overload is told apart.
            foreach (var patch in patchClasses)
                Assert.Contains(patched, m => m.DeclaringType == patch.info.declaringType && m.Name == patch.info.methodName
                    && (patch.info.argumentTypes == null || m.GetParameters().Select(p => p.ParameterType).SequenceEqual(patch.info.argumentTypes)));
        }

        [Fact]
        public void SavedValuesAreUsedAndRangeStaysWithinItsBounds()
        {
            // Range 500 is brought down to 100, and the lowered value is written back to the file.
            Start("[General]\nRange = 500\n\n[UI]\nSort = Amount\nFilters = wood,ores\n");
            Assert.Equal(100f, Entry<float>("General", "Range").Value);
            Assert.Equal(SortMode.Amount, Entry<SortMode>("UI", "Sort").Value);
            Assert.Equal("wood,ores", Entry<string>("UI", "Filters").Value);
            Assert.Contains("Range = 100", File.ReadAllText(ConfigFile));

            // 1.5 is raised to 2, the lower bound of Range.
            Start("[General]\nRange = 1.5\n");
            Assert.Equal(2f, Entry<float>("General", "Range").Value);
        }

        [Fact]
        public void HammerHoldsTheTerminalCloneWithTheDefaultCost()
        {
            var prefab = TerminalPrefab();
            var piece = prefab.GetComponent<Piece>();
            var container = prefab.GetComponent<Container>();
            Assert.Equal("$piece_storage_terminal", piece.m_name);
            Assert.Equal("$piece_storage_terminal", container.m_name);
            Assert.Equal((6, 4), (container.m_width, container.m_height));
            Assert.Equal(Piece.PieceCategory.Furniture, piece.m_category);
            Assert.NotNull(prefab.GetComponent<TerminalMarker>());
            Assert.Contains(prefab, ZNetScene.instance.m_prefabs);
            Assert.Equal("FineWood:10,Iron:2", Cost());

            // A placed copy, not only the prefab, must be recognized as a terminal.
            var placed = Terminal();
            Assert.True(TerminalPiece.IsTerminal(placed));
        }

        [Fact]
        public void RecipeEntrySetsTheCostAndMalformedEntriesAreSkipped()
        {
            // Spaces after the commas are trimmed.
            Start("[General]\nRecipe = Wood:5, Stone:3\n");
            Assert.Equal("Wood:5,Stone:3", Cost());

            // An entry without an amount, with a non-number or with zero is skipped, and when none
            // is left the default cost is used.
            var log = Console(() =>
            {
                Start("[General]\nRecipe = Stone,Iron:x,Iron:0,Wood:2\n");
                Assert.Equal("Wood:2", Cost());
                Start("[General]\nRecipe = Stone\n");
                Assert.Equal("FineWood:10,Iron:2", Cost());
            });
            // Each skipped entry gets its own warning, while the valid "Wood:2" gets none.
            foreach (var entry in new[] { "Stone", "Iron:x", "Iron:0" })
                Assert.Contains($"[Warning:Storage Terminal by Evrivia] Invalid recipe entry: '{entry}'", log);
        }

        /// <summary>
        /// Resources are joined in their stored order, so the expected strings also fix the order.
        /// </summary>
        private static string Cost()
            => string.Join(",", TerminalPrefab().GetComponent<Piece>().m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));
    }
}
