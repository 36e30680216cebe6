/*
 * Tests moving items through an open terminal: clicks between the terminal grid and the player
 * grid, the stack-all button, items added straight to the terminal's inventory, and a stack
 * dropped outside. Every case waits a frame and then compares counts in the chests, in the
 * player's inventory and on the ground. Dropped collects the stack sizes of loose items on the
 * ground.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace StorageTerminal.Tests
{
    // J10 to J13: moving items between the terminal grid, the player and the ground.
    public class MoveTests : GameTest
    {
        private static InventoryGrid PlayerGrid => InventoryGui.instance.m_playerGrid;

        /// <summary>
        /// Taking empties the smaller chest first and keeps an item's quality and durability.
        /// </summary>
        [Fact]
        public void TakingMovesOneStackFromTheSmallestPilesFirst()
        {
            var terminal = Terminal();
            var big = Linked(3f, ("Wood", 50), ("Wood", 50));
            var small = Linked(-3f, ("Wood", 12));
            var sword = Item("SwordIron");
            sword.m_quality = 3;
            sword.m_durability = 42f;
            big.GetInventory().AddItem(sword);
            Open(terminal);

            ContainerGrid.Click(Cell("Wood"));
            PlayerGrid.Click(new Vector2i(2, 1));
            Frame();
            Assert.Equal(50, Player.GetInventory().GetItemAt(2, 1).m_stack);
            // Taking 50 empties the 12 in the small chest and takes 38 from the big one, leaving
            // 100 - 38 = 62.
            Assert.Equal((0, 62), (Count(small, "Wood"), Count(big, "Wood")));
            Assert.Contains("Wood 62", Cells());

            ContainerGrid.Click(Cell("Wood"), true);
            Frame();
            // The second take of a stack comes from the big chest: 62 - 50 = 12, and 50 + 50 = 100
            // carried.
            Assert.Equal((100, 12), (Carried("Wood"), Count(big, "Wood")));

            ContainerGrid.Click(Cell("Iron sword"), true);
            Frame();
            var taken = Player.GetInventory().GetAllItems().Single(i => i.m_shared.m_maxStackSize == 1);
            Assert.Equal((3, 42f), (taken.m_quality, taken.m_durability));
            Assert.Equal(0, Count(big, "SwordIron"));

            // Picking up a stack and putting it into another terminal cell changes no count.
            ContainerGrid.Click(Cell("Wood"));
            ContainerGrid.Click(new Vector2i(5, 2));
            Frame();
            Assert.Equal((100, 12), (Carried("Wood"), Count(big, "Wood")));
        }

        /// <summary>
        /// Sixty wood is stored: 5 tops up the partial stack to 50, and the other 55 go to the
        /// chest that already holds wood, not to the empty one.
        /// </summary>
        [Fact]
        public void StoringTopsUpStacksThenChestsHoldingTheItemThenAnyChest()
        {
            var terminal = Terminal();
            var partial = Link(Build("piece_chest_wood", 2f, Enumerable.Repeat(("Stone", 50), 9).Prepend(("Wood", 45)).ToArray()));
            var empty = Link(Build("piece_chest_wood", 4f));
            var holder = Link(Build("piece_chest_wood", 6f, ("Wood", 50)));
            Fill(Player.GetInventory(), ("Wood", 50), ("Wood", 10));
            Open(terminal);

            PlayerGrid.Click(new Vector2i(0, 0));
            ContainerGrid.Click(new Vector2i(7, 0));
            PlayerGrid.Click(new Vector2i(1, 0), true);
            Frame();
            Assert.Equal((50, 0, 105, 0), (Count(partial, "Wood"), Count(empty, "Wood"), Count(holder, "Wood"), Carried("Wood")));

            Start();
            terminal = Terminal();
            // This chest holds 490 stone and takes only 10 of the 30 carried, so 20 stay with the
            // player and the no-space message is shown.
            var nearlyFull = Link(Build("piece_chest_wood", 2f, Enumerable.Repeat(("Stone", 50), 9).Append(("Stone", 40)).ToArray()));
            Fill(Player.GetInventory(), ("Stone", 30));
            Open(terminal);
            PlayerGrid.Click(new Vector2i(0, 0), true);
            Frame();
            Assert.Equal((500, 20), (Count(nearlyFull, "Stone"), Carried("Stone")));
            Assert.Equal("No space in linked chests", Message);
        }

        /// <summary>
        /// Only wood is stored: resin is not in the chest, the equipped stone stays, and so does
        /// the carried sword although the chest holds one.
        /// </summary>
        [Fact]
        public void StackAllStoresOnlyWhatTheChestsAlreadyHold()
        {
            var terminal = Terminal();
            var chest = Linked(3f, ("Wood", 10), ("Stone", 10), ("SwordIron", 1));
            Fill(Player.GetInventory(), ("Wood", 30), ("Resin", 20), ("Stone", 5), ("SwordIron", 1));
            Player.GetInventory().GetAllItems().First(i => i.m_shared.m_name == "$item_stone").m_equipped = true;
            Open(terminal);

            InventoryGui.instance.m_stackAllButton.OnPointerClick(null);
            Frame();
            Assert.Equal((0, 20, 5, 1), (Carried("Wood"), Carried("Resin"), Carried("Stone"), Carried("SwordIron")));
            Assert.Equal(40, Count(chest, "Wood"));
        }

        /// <summary>
        /// Adding to the terminal's inventory sends items to the chests; when they are full, the
        /// items go to the player and then to the ground.
        /// </summary>
        [Fact]
        public void GamePathsOnTheTerminalGridReachTheChests()
        {
            var terminal = Terminal();
            var chest = Link(Build("piece_chest_wood", 3f, Enumerable.Repeat(("Stone", 50), 7).Concat(new[] { ("Wood", 50), ("Wood", 50), ("Wood", 12) }).ToArray()));
            Open(terminal);

            terminal.GetInventory().AddItem(Item("Feathers", 30));
            Frame();
            Assert.Equal((30, 0), (Carried("Feathers"), Count(chest, "Feathers")));
            Assert.Equal("No space in linked chests", Message);

            Fill(Player.GetInventory(), Enumerable.Repeat(("Stone", 50), 31).ToArray());
            // Twenty feathers top up the carried 30 to 50, and the other 100 land on the ground as
            // stacks of 20, 30 and 50.
            terminal.GetInventory().AddItem(Item("Feathers", 120));
            Frame();
            Assert.Equal(50, Carried("Feathers"));
            Assert.Equal(new[] { 20, 30, 50 }, Dropped("$item_feathers"));

            // A stack dropped outside the window comes out of the chest: 112 - 50 = 62.
            ContainerGrid.Click(Cell("Wood"));
            InventoryGui.instance.OnDropOutside();
            Frame();
            Assert.Equal(new[] { 50 }, Dropped("$item_wood"));
            Assert.Equal(62, Count(chest, "Wood"));
        }

        /// <summary>
        /// Sizes are sorted so the check does not depend on the order in which drops spawn.
        /// </summary>
        private static int[] Dropped(string name)
            => Object.FindObjectsOfType<ItemDrop>().Select(d => d.m_itemData).Where(i => i.m_shared.m_name == name).Select(i => i.m_stack).OrderBy(n => n).ToArray();
    }
}
