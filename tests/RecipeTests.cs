/*
 * Tests the recipe panel beside an open terminal: which recipes it lists and how rows are labeled,
 * its search, and selecting a recipe and an amount. The material tiles show "need/in chests", and
 * Take either pulls what the player lacks or refuses with a message. The helpers find the panel by
 * name under the front GUI and read its rows, labels and tiles, and a frame passes after each
 * selection or amount change so the panel can update.
 */
using System.IO;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace StorageTerminal.Tests
{
    // J14: the recipe panel beside an open terminal.
    public class RecipeTests : GameTest
    {
        private static Transform Panel => GUIManager.CustomGUIFront.transform.Find("StorageTerminal_Recipes");

        private static Button[] Rows() => Panel.GetComponentInChildren<ScrollRect>().content.GetComponentsInChildren<Button>();

        private static string[] Labels() => Rows().Select(r => r.GetComponentInChildren<Text>().text).ToArray();

        // Each material tile: its name and "need/in chests".
        private static string[] Tiles()
            => Panel.Find("TilesViewport").Find("Tiles").OfType<Transform>().Select(t => string.Join(" ", t.GetComponentsInChildren<Text>().Select(x => x.text))).ToArray();

        /// <summary>
        /// Clicks the first row whose label starts with the name and a space.
        /// </summary>
        private static void Select(string name)
        {
            Rows().First(r => r.GetComponentInChildren<Text>().text.StartsWith(name + " ")).OnPointerClick(null);
            Frame();
        }

        /// <summary>
        /// The amount field is the panel's only integer field.
        /// </summary>
        private static void Amount(string text)
        {
            Panel.GetComponentsInChildren<InputField>().Single(f => f.contentType == InputField.ContentType.IntegerNumber).text = text;
            Frame();
        }

        /// <summary>
        /// The list holds 16 rows, runs from Bed to Workbench, and leaves out the helmet, cooked
        /// food and forge recipes.
        /// </summary>
        [Fact]
        public void PanelListsSearchesAndTakesWhatThePlayerLacks()
        {
            var terminal = Terminal();
            var big = Linked(3f, ("Wood", 30), ("Feathers", 1));
            var small = Linked(-3f, ("Wood", 5), ("Feathers", 4));
            Fill(Player.GetInventory(), ("Feathers", 1));
            Open(terminal);

            var labels = Labels();
            Assert.Equal(16, labels.Length);
            Assert.Equal("Bed  <color=#a0a0a0>(build)</color>", labels[0]);
            Assert.Equal(TextAnchor.MiddleLeft, Rows()[0].GetComponentInChildren<Text>().alignment);
            Assert.Equal("Workbench  <color=#a0a0a0>(build)</color>", labels[15]);
            Assert.Contains("Hammer  <color=#a0a0a0>(craft)</color>", labels);
            Assert.Contains("Iron sword  <color=#a0a0a0>(forge)</color>", labels);
            Assert.DoesNotContain(labels, l => l.StartsWith("Leather helmet") || l.StartsWith("Cooked") || l.StartsWith("Forge"));

            Type("Search recipe...", "ARROW");
            Assert.Equal(new[] { "Wood arrow ×20  <color=#a0a0a0>(workbench)</color>" }, Labels());
            Select("Wood arrow");
            // Three wood arrows per craft need 8 wood and 2 feathers, against 35 wood and 5
            // feathers in the chests.
            Assert.Equal(new[] { "Wood 8/35", "Feathers 2/5" }, Tiles());
            Amount("4");
            // Four crafts need 8 feathers, more than the 5 in chests plus the 1 carried, so the
            // need is shown in red.
            Assert.Equal("Feathers <color=#ff6060>8/5</color>", Tiles()[1]);
            Amount("3");
            // Six feathers are covered by 5 in chests and 1 carried, so no red appears.
            Assert.Equal(new[] { "Wood 24/35", "Feathers 6/5" }, Tiles());

            Click("Take");
            Assert.Equal("Materials taken", Message);
            Assert.Equal((24, 6), (Carried("Wood"), Carried("Feathers")));
            // Wood comes from the small chest first: 5 from it and 19 from the big one, leaving 30
            // - 19 = 11; all 5 feathers are taken, which with the 1 carried makes 6.
            Assert.Equal((11, 0, 0, 0), (Count(big, "Wood"), Count(small, "Wood"), Count(big, "Feathers"), Count(small, "Feathers")));
            Assert.Equal(new[] { "Wood 24/11", "Feathers 6/0" }, Tiles());
        }

        /// <summary>
        /// At 3 wood and 2 stone per hammer, 40 hammers need 120 wood and 80 stone.
        /// </summary>
        [Fact]
        public void TakeRefusesWhatItCannotDoAndTheAmountStaysWithinBounds()
        {
            var terminal = Terminal();
            Linked(3f, ("Wood", 50), ("Wood", 50), ("Wood", 50), ("Wood", 50), ("Stone", 50), ("Stone", 50), ("Stone", 50));
            Open(terminal);
            Select("Hammer");

            Amount("40");
            Click("Take");
            Assert.Equal(("You can't carry that much", 0), (Message, Carried("Wood")));
            Click("Ignore carry weight");
            Assert.Contains("IgnoreWeight = true", File.ReadAllText(ConfigFile));
            Click("Take");
            Assert.Equal(("Materials taken", 120, 80), (Message, Carried("Wood"), Carried("Stone")));
            Click("Take");
            Assert.Equal("You already have everything", Message);

            // A hundred hammers need 300 wood, and only 120 carried plus 80 in chests exist.
            Amount("100");
            Click("Take");
            Assert.Equal("Not enough materials: Wood", Message);
            Fill(Player.GetInventory(), Enumerable.Repeat(("Resin", 50), 26).ToArray());
            // Fifty-five hammers are covered, but the resin fills the inventory, so nothing is
            // taken.
            Amount("55");
            Click("Take");
            Assert.Equal(("Not enough room in inventory", 120), (Message, Carried("Wood")));

            // An empty, zero or minus amount counts as 1 hammer, and 5000 stops at 999, which
            // gives 999 × 3 = 2997.
            foreach (var (typed, need) in new[] { ("", "3/80"), ("0", "3/80"), ("-", "3/80"), ("5000", "<color=#ff6060>2997/80</color>") })
            {
                Amount(typed);
                Assert.Equal("Wood " + need, Tiles()[0]);
            }
        }
    }
}
