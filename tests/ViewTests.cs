/*
 * Tests what the terminal grid shows: which chests count, how stacks merge and how labels shorten,
 * the search, the sort buttons and the filter drawer, and that sort and filter choices survive a
 * reopen through the config file. After closing, the terminal's own inventory and saved items are
 * empty. A theory then checks ItemCategory.Get on item data built from a prefab name, a token and
 * a value.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace StorageTerminal.Tests
{
    // J6 to J9: the terminal's grid, its search, sort buttons and filter drawer.
    public class ViewTests : GameTest
    {
        /// <summary>
        /// Stacks of one item add up across chests, items of differing quality stay in separate
        /// cells, and the far chest, the unlinked one and the private one of another creator are
        /// left out.
        /// </summary>
        [Fact]
        public void TerminalShowsWhatLinkedChestsInRangeHold()
        {
            var terminal = Terminal();
            var sword = Item("SwordIron");
            sword.m_quality = 3;
            var near = Linked(3f, ("Wood", 50), ("Wood", 20), ("Stone", 30), ("SwordIron", 1));
            near.GetInventory().AddItem(sword);
            // Sixteen stacks of 999 coins make 15984, shown as "15k"; wood adds up to 50 + 20 + 15
            // = 85.
            var coins = Enumerable.Repeat(("Coins", 999), 16).Append(("Wood", 15)).ToArray();
            Linked(-3f, coins);
            Linked(40f, ("Iron", 9));
            Build("piece_chest", 5f, ("Feathers", 9)).GetComponent<ZNetView>().GetZDO().Set(LinkFlags.InsertKey, true);
            var foreign = Linked(-5f, ("Perch", 2));
            foreign.m_privacy = Container.PrivacySetting.Private;
            foreign.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_creator, 999L);

            Open(terminal);

            Assert.Equal(new[] { "Coins 15k", "Iron sword", "Iron sword", "Stone 30", "Wood 85" }, Cells());
            Assert.Equal(3, ContainerGrid.GetInventory().GetAllItems().First(i => i.m_shared.m_maxStackSize == 1).m_quality);
            // 5 entries and 19 + 7 free slots fill 4 rows of 8.
            Assert.Equal(32, ContainerGrid.m_elements.Count);
            Assert.False(InventoryGui.instance.m_takeAllButton.gameObject.activeSelf);

            // After closing, the terminal holds nothing, still shows no "Empty" in its hover text,
            // and saves an empty item string.
            InventoryGui.instance.Hide();
            Assert.Equal(0, terminal.GetInventory().NrOfItems());
            Assert.Equal(6, terminal.GetInventory().GetWidth());
            Assert.DoesNotContain("Empty", terminal.GetHoverText());
            Assert.Contains("( Empty )", Build("piece_chest", 7f).GetHoverText());
            Assert.Equal("", terminal.GetComponent<ZNetView>().GetZDO().GetString(ZDOVars.s_items));
        }

        /// <summary>
        /// "wöod" and "WOOD" find the same three items, and "jotunn" finds "Jötunn puffs".
        /// </summary>
        [Fact]
        public void SearchMatchesNamesWithoutCaseOrAccents()
        {
            var terminal = Terminal();
            Linked(3f, ("Wood", 5), ("FineWood", 5), ("Stone", 5), ("Jotunpuffs", 5), ("ArrowWood", 5));
            Open(terminal);

            Type("Search...", "WOOD");
            Assert.Equal(new[] { "Fine wood 5", "Wood 5", "Wood arrow 5" }, Cells());
            Type("Search...", "wöod");
            Assert.Equal(3, Cells().Count);
            Type("Search...", "jotunn");
            Assert.Equal(new[] { "Jötunn puffs 5" }, Cells());
            Type("Search...", "");
            Assert.Equal(5, Cells().Count);

            Type("Search...", "stone");
            InventoryGui.instance.Hide();
            Open(terminal);
            // The search text is cleared when the terminal is reopened.
            Assert.Equal("", Control<InputField>("Search...").text);
            Assert.Equal(5, Cells().Count);
        }

        /// <summary>
        /// Amount sorts from the largest count down, and the choice is written to the config file
        /// and used again on reopening.
        /// </summary>
        [Fact]
        public void SortButtonsOrderTheGridAndTheChoiceIsKept()
        {
            var terminal = Terminal();
            Linked(3f, ("Wood", 5), ("Stone", 40), ("Coins", 3), ("SwordIron", 1), ("ArrowWood", 20), ("DeerHide", 10), ("CookedDeerMeat", 2));
            Open(terminal);

            Click("Type");
            Assert.Equal(new[] { "Iron sword", "Wood arrow 20", "Cooked deer meat 2", "Wood 5", "Deer hide 10", "Stone 40", "Coins 3" }, Cells());
            Click("A-Z");
            Assert.Equal(new[] { "Coins 3", "Cooked deer meat 2", "Deer hide 10", "Iron sword", "Stone 40", "Wood 5", "Wood arrow 20" }, Cells());
            Click("Amount");
            var byAmount = new[] { "Stone 40", "Wood arrow 20", "Deer hide 10", "Wood 5", "Coins 3", "Cooked deer meat 2", "Iron sword" };
            Assert.Equal(byAmount, Cells());
            Assert.Contains("Sort = Amount", File.ReadAllText(ConfigFile));

            InventoryGui.instance.Hide();
            Open(terminal);
            Assert.Equal(byAmount, Cells());
        }

        /// <summary>
        /// Group toggles show the union of their groups; clearing the last one or choosing All
        /// brings back every item.
        /// </summary>
        [Fact]
        public void FilterDrawerTogglesFollowTheirRulesAndAreKept()
        {
            var terminal = Terminal();
            Linked(3f, ("Wood", 5), ("FineWood", 5), ("Stone", 5), ("Iron", 5), ("CopperOre", 5), ("SwordIron", 1));
            Open(terminal);
            // Inactive children are included because the drawer is closed at first.
            var drawer = InventoryGui.instance.m_container.GetComponentsInChildren<Transform>(true).First(t => t.name == "StorageTerminal_Filters");

            Click("Filters ▼");
            Assert.True(drawer.gameObject.activeSelf);
            Assert.NotNull(Control<Button>("Filters ▲"));
            Assert.True(Control<Toggle>("All").isOn);
            Assert.Equal(18, drawer.GetComponentsInChildren<Toggle>().Length);

            Click("Wood");
            Assert.False(Control<Toggle>("All").isOn);
            Assert.Equal(new[] { "Fine wood 5", "Wood 5" }, Cells());
            Click("Weapons");
            Assert.Equal(new[] { "Fine wood 5", "Iron sword", "Wood 5" }, Cells());
            Click("Wood");
            Click("Weapons");
            Assert.True(Control<Toggle>("All").isOn);
            Assert.Equal(6, Cells().Count);

            Click("Ores");
            Click("All");
            Assert.False(Control<Toggle>("Ores").isOn);
            Assert.Equal(6, Cells().Count);

            Click("Metals");
            Click("Stone & minerals");
            // The saved order is stone then metals, unlike the order of the clicks.
            Assert.Contains("Filters = stone,metals", File.ReadAllText(ConfigFile));
            InventoryGui.instance.Hide();
            Open(terminal);
            Assert.True(Control<Toggle>("Metals").isOn);
            Assert.False(Control<Toggle>("All").isOn);
            Assert.Equal(new[] { "Iron 5", "Stone 5" }, Cells());
        }

        // The material groups are told apart by prefab and token, the first match winning.
        [Theory]
        [InlineData("RoundLog", "$item_roundlog", 0, ItemCategory.Wood)]
        [InlineData("LeatherScraps", "$item_leatherscraps", 0, ItemCategory.Hides)]
        [InlineData("BronzeScrap", "$item_bronzescrap", 0, ItemCategory.Ores)]
        [InlineData("Amber", "$item_amber", 5, ItemCategory.Valuables)]
        [InlineData("Tin", "$item_tin", 0, ItemCategory.Metals)]
        [InlineData("Iron", "$item_iron", 0, ItemCategory.Metals)]
        [InlineData("Resin", "$item_resin", 0, ItemCategory.Stone)]
        [InlineData("Jotunpuffs", "$item_jotunpuffs", 0, ItemCategory.Plants)]
        [InlineData("BoneFragments", "$item_bonefragments", 0, ItemCategory.CreatureDrops)]
        [InlineData("Ectoplasm", "$item_ectoplasm", 0, ItemCategory.OtherMaterials)]
        [InlineData(null, "$item_trollhide", 0, ItemCategory.Hides)]
        public void MaterialGroupsComeFromTheName(string prefab, string token, int value, int expected)
        {
            // A new GameObject named after the prefab fills m_dropPrefab; the null row leaves it
            // unset, so only the token can decide.
            var item = new ItemDrop.ItemData { m_dropPrefab = prefab == null ? null : new GameObject(prefab) };
            item.m_shared.m_name = token;
            item.m_shared.m_value = value;
            Assert.Equal(expected, ItemCategory.Get(item));
        }
    }
}
