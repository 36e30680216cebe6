/*
 * Holds the harness that every test derives from. The constructor boots the game, loads the
 * plug-in against a temporary config file and spawns a player. The helpers place pieces, open
 * container windows, find and click controls by their label and read the grid, the last message
 * and the console output. Each UI action is followed by Frame, so behaviours' Update has run
 * before a test asserts. Tests run one at a time because the game and the config file are shared
 * static state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StorageTerminal.Tests
{
    // The host's part, as in the example: the game starts, the loader loads the plug-in, the
    // prefabs arrive, a world loads and the player spawns. Every test starts the game anew.
    [Collection("game")]
    public abstract class GameTest
    {
        protected static readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "storageterminal-tests");
        /// <summary>
        /// This is the plug-in's config file inside ConfigDir. Tests write it before a start and
        /// read it back to check what was saved.
        /// </summary>
        protected static readonly string ConfigFile = Path.Combine(ConfigDir, "evrivia.storageterminal.cfg");
        protected Player Player;

        protected GameTest() { Start(); }

        // `cfg` is saved in the .cfg before the start; without a world the player has not spawned.
        protected void Start(string cfg = null, bool world = true)
        {
            // Destroys every object left from the previous start, running OnDestroy on each,
            // before the game boots again.
            Application.Quit();
            Directory.CreateDirectory(ConfigDir);
            // The file is deleted first, so a start without cfg runs on the plug-in's defaults.
            File.Delete(ConfigFile);
            if (cfg != null) File.WriteAllText(ConfigFile, cfg);
            Game.Boot();
            // ConfigPath is set before the plug-ins load, so the plug-in's config is bound to the
            // file in ConfigDir.
            Paths.ConfigPath = ConfigDir;
            Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins"));
            Game.LoadPrefabs();
            // On this path Player is not reassigned, so it still refers to the object from the
            // previous start.
            if (!world) return;
            Game.EnterWorld();
            Player = Game.instance.SpawnPlayer(Vector3.zero);
            Frame();
        }

        protected static ConfigEntry<T> Entry<T>(string section, string key)
        {
            // If the entry does not exist, TryGetEntry leaves entry null and the caller gets null.
            Chainloader.PluginInfos[Plugin.Guid].Instance.Config.TryGetEntry<T>(section, key, out var entry);
            return entry;
        }

        // Two frames: within one, the grid is drawn before the terminal refreshes its view.
        protected static void Frame()
        {
            Application.RunFrame();
            Application.RunFrame();
        }

        protected static ItemDrop.ItemData Item(string prefab, int amount = 1)
        {
            // The item data is cloned, so setting the stack does not change the item data held by
            // the prefab.
            var item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = amount;
            return item;
        }

        protected static void Fill(Inventory inventory, params (string Prefab, int Amount)[] items)
        {
            foreach (var (prefab, amount) in items) inventory.AddItem(Item(prefab, amount));
        }

        protected static GameObject Prefab(string name) => ZNetScene.instance.GetPrefab(name);

        protected Container Build(string prefab, float x, params (string, int)[] items)
        {
            var container = Player.PlacePiece(Prefab(prefab).GetComponent<Piece>(), new Vector3(x, 0f, 0f)).GetComponentInChildren<Container>();
            Fill(container.GetInventory(), items);
            return container;
        }

        protected static bool Flag(Container c, string key) => c.GetComponent<ZNetView>().GetZDO().GetBool(key);

        // Withdraw and insertion enabled.
        protected static Container Link(Container chest)
        {
            chest.GetComponent<ZNetView>().GetZDO().Set(LinkFlags.TakeKey, true);
            chest.GetComponent<ZNetView>().GetZDO().Set(LinkFlags.InsertKey, true);
            return chest;
        }

        protected Container Linked(float x, params (string, int)[] items) => Link(Build("piece_chest", x, items));

        /// <summary>
        /// The terminal is found among the Hammer's build pieces by name, so it is present only
        /// after the plug-in has added it there; otherwise the result is null.
        /// </summary>
        protected static GameObject TerminalPrefab()
            => ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces
                .FirstOrDefault(p => p.name == TerminalPiece.PrefabName);

        protected Container Terminal() => Player.PlacePiece(TerminalPrefab().GetComponent<Piece>(), new Vector3(0f, 0f, 2f)).GetComponent<Container>();

        protected static void Open(Container container)
        {
            InventoryGui.instance.Show(container);
            Frame();
        }

        /// <summary>
        /// includeInactive is true, so the grid is found even while the container panel is hidden.
        /// </summary>
        protected static InventoryGrid ContainerGrid => InventoryGui.instance.m_container.GetComponentInChildren<InventoryGrid>(true);

        // The terminal grid as the player sees it: each filled cell's name and count.
        protected static List<string> Cells()
            => ContainerGrid.m_elements.Where(e => e.m_tooltip != "").Select(e => (e.m_tooltip + " " + e.m_amount.text).Trim()).ToList();

        protected static Vector2i Cell(string name) => ContainerGrid.m_elements.First(e => e.m_tooltip == name).m_pos;

        protected static T Control<T>(string label) where T : Selectable
            => Selectable.FindLabelled<T>(InventoryGui.instance.transform, label) ?? Selectable.FindLabelled<T>(GUIManager.CustomGUIFront.transform, label);

        protected static void Click(string label)
        {
            var control = Control<Selectable>(label);
            // The click is sent without event data, and any control that is not a Toggle is
            // treated as a Button.
            if (control is Toggle toggle) toggle.OnPointerClick(null);
            else ((Button)control).OnPointerClick(null);
            Frame();
        }

        protected static void Type(string placeholder, string text)
        {
            Control<InputField>(placeholder).text = text;
            Frame();
        }

        protected static string Message => MessageHud.instance.LastMessage;

        // What the loader's and the game's logs print to the console while `action` runs.
        protected static string Console(Action action)
        {
            var log = new StringWriter();
            var console = System.Console.Out;
            System.Console.SetOut(log);
            try
            {
                action();
            }
            finally
            {
                // Console.Out is restored in finally, so an action that throws does not leave the
                // output captured.
                System.Console.SetOut(console);
            }
            return log.ToString();
        }

        /// <summary>
        /// Items are counted by their shared name, which Item reads from the prefab, and not by the
        /// prefab name itself.
        /// </summary>
        protected static int Count(Container c, string prefab) => c.GetInventory().CountItems(Item(prefab).m_shared.m_name);

        protected int Carried(string prefab) => Player.GetInventory().CountItems(Item(prefab).m_shared.m_name);
    }
}
