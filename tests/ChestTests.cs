/*
 * Checks the two per-chest link flags stored on each chest's ZDO. The withdraw and insertion
 * checkboxes in a container window show and write only the opened chest's flags, and they are not
 * usable for the terminal, the Cart or the Karve. Newly built chests take the configured defaults.
 * The EnableAllChests setting flags every chest the player placed, leaves other containers alone
 * and then turns itself off.
 */
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace StorageTerminal.Tests
{
    // J3 to J5: the chests' own opt-in flags.
    public class ChestTests : GameTest
    {
        private const string Withdraw = "Enable terminal withdraw";
        private const string Insert = "Enable terminal insertion";

        /// <summary>
        /// The tuple order is (withdraw, insert), because the Withdraw checkbox writes TakeKey, as
        /// the first assertions show.
        /// </summary>
        private static (bool, bool) Flags(Container c) => (Flag(c, LinkFlags.TakeKey), Flag(c, LinkFlags.InsertKey));

        [Fact]
        public void CheckboxesShowAndWriteEachChestsOwnFlags()
        {
            var first = Build("piece_chest", 2f);
            var second = Build("piece_chest_wood", -2f);
            Open(first);
            Assert.False(Control<Toggle>(Withdraw).isOn);
            Click(Withdraw);
            Assert.Equal((true, false), Flags(first));

            Open(second);
            Assert.False(Control<Toggle>(Withdraw).isOn);
            Click(Insert);
            Assert.Equal((false, true), Flags(second));

            InventoryGui.instance.Hide();
            Open(first);
            Assert.Equal((true, false), (Control<Toggle>(Withdraw).isOn, Control<Toggle>(Insert).isOn));

            // Each of these opens a container window, yet neither checkbox may be both active and
            // enabled there.
            foreach (var other in new[] { Terminal(), Build("Cart", 5f), Build("Karve", 9f) })
            {
                Open(other);
                Assert.False(Control<Toggle>(Withdraw).isActiveAndEnabled || Control<Toggle>(Insert).isActiveAndEnabled);
            }
        }

        [Fact]
        public void BuiltChestsStartWithTheDefaultFlags()
        {
            Assert.Equal((false, false), Flags(Build("piece_chest", 2f)));

            Start("[Chests]\nDefaultTake = true\n");
            Assert.Equal((true, false), Flags(Build("piece_chest", 2f)));

            Start("[Chests]\nDefaultInsert = true\nDefaultTake = true\n");
            Assert.Equal((true, true), Flags(Build("piece_chest_wood", 2f)));
            Assert.Equal((false, false), Flags(Build("Cart", 4f)));
            Assert.Equal((false, false), Flags(Terminal()));
            // Here the ZNetView is looked up from the container upward, not on the container
            // itself as Flag does.
            Assert.False(Build("Karve", 8f).GetComponentInParent<ZNetView>().GetZDO().GetBool(LinkFlags.InsertKey));
        }

        [Fact]
        public void EnableAllChestsFlagsEveryChestThePlayerBuilt()
        {
            var near = Build("piece_chest", 3f);
            var far = Build("piece_chest_wood", 900f);
            // This chest is instantiated directly rather than placed by the player, so it counts
            // as a world chest and must stay unflagged.
            var unbuilt = Object.Instantiate(Prefab("piece_chest"), new Vector3(6f, 0f, 0f), Quaternion.identity).GetComponent<Container>();
            var terminal = Terminal();
            var cart = Build("Cart", 8f);

            // Setting the entry runs the pass at once, and its console output is captured so the
            // skipped count can be checked.
            var log = Console(() => Entry<bool>("Chests", "EnableAllChests").Value = true);
            Assert.Equal((true, true), Flags(near));
            Assert.Equal((true, true), Flags(far));
            Assert.Equal((false, false), Flags(unbuilt));
            Assert.Equal((false, false), Flags(terminal));
            Assert.Equal((false, false), Flags(cart));
            Assert.Equal("Terminal enabled on 2 chests", Message);
            Assert.Contains("skipped 1 world chests", log);
            // After one run the setting switches itself back off, both in memory and in the saved
            // file.
            Assert.False(Entry<bool>("Chests", "EnableAllChests").Value);
            Assert.Contains("EnableAllChests = false", File.ReadAllText(ConfigFile));
        }

        [Fact]
        public void EnableAllChestsSavedBeforeAWorldRunsWhenThePlayerSpawns()
        {
            // There is no world yet, so the saved setting has no player to act on and waits for
            // the spawn below.
            Start("[Chests]\nEnableAllChests = true\n", false);
            Game.EnterWorld();
            var chest = Object.Instantiate(Prefab("piece_chest"), new Vector3(3f, 0f, 0f), Quaternion.identity).GetComponent<Container>();
            // Recording the player's ID as creator is what makes this instantiated chest count as
            // one the player built.
            chest.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_creator, Game.instance.GetPlayerProfile().GetPlayerID());
            Assert.True(Entry<bool>("Chests", "EnableAllChests").Value);

            Game.instance.SpawnPlayer(Vector3.zero);
            Assert.Equal((true, true), Flags(chest));
            Assert.Equal("Terminal enabled on 1 chests", Message);
            Assert.False(Entry<bool>("Chests", "EnableAllChests").Value);
        }
    }
}
