// The start: the host's part and no more. The stand-in game starts, the loader loads the plug-in
// from BepInEx/plugins, the game's prefabs become available and the player spawns; then the player
// builds two chests, links them through their checkboxes, builds a terminal and opens it.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.UI;

// Starts the game and loads the plug-ins, then spawns the player and fills two chests with items.
// It ticks both terminal checkboxes on each chest, places the terminal from the hammer's build
// pieces and opens it. Finally it prints every occupied cell of the terminal's grid with its name
// and count, followed by the number of empty cells.
string baseDir = AppContext.BaseDirectory;
Game.Boot();
// The config path is set before the plug-ins load, so it is already in place while they load.
Paths.ConfigPath = Path.Combine(baseDir, "BepInEx", "config");
Chainloader.LoadPlugins(Path.Combine(baseDir, "BepInEx", "plugins"));
Game.LoadPrefabs();
Game.EnterWorld();
var player = Game.instance.SpawnPlayer(Vector3.zero);
Application.RunFrame();

var chest = ZNetScene.instance.GetPrefab("piece_chest").GetComponent<Piece>();
var first = Build(chest, new Vector3(3f, 0f, 0f), ("Wood", 40), ("Stone", 25), ("SwordIron", 1));
var second = Build(chest, new Vector3(-3f, 0f, 0f), ("Wood", 35), ("Coins", 120), ("Stone", 10));
foreach (var container in new[] { first, second })
{
    InventoryGui.instance.Show(container);
    // A frame runs between Show and the toggle search so the opened container's panel has updated
    // once.
    Application.RunFrame();
    foreach (var label in new[] { "Enable terminal insertion", "Enable terminal withdraw" })
        Selectable.FindLabelled<Toggle>(InventoryGui.instance.m_container, label).OnPointerClick(null);
    InventoryGui.instance.Hide();
}

var hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
// The terminal piece is looked up by name among the hammer's build pieces.
var terminalPiece = hammer.m_pieces.First(p => p.name == "piece_storage_terminal").GetComponent<Piece>();
var terminal = player.PlacePiece(terminalPiece, new Vector3(0f, 0f, 3f)).GetComponent<Container>();
InventoryGui.instance.Show(terminal);
Application.RunFrame();

var grid = InventoryGui.instance.m_container.GetComponentInChildren<InventoryGrid>();
Console.WriteLine($"{Localization.instance.Localize(terminal.m_name)}:");
// UpdateGui clears every tooltip and sets it only for slots holding an item, so an empty tooltip
// marks an empty cell. Items whose max stack is 1, such as SwordIron, print no count.
foreach (var cell in grid.m_elements.Where(e => e.m_tooltip != ""))
    Console.WriteLine($"  {cell.m_tooltip,-16} {cell.m_amount.text}");
Console.WriteLine($"  {grid.m_elements.Count(e => e.m_tooltip == "")} empty cells");

// Places the piece and adds each (prefab, amount) pair to its inventory. For example, ("Wood", 40)
// adds one Wood item with a stack of 40.
Container Build(Piece piece, Vector3 position, params (string Prefab, int Amount)[] items)
{
    var built = player.PlacePiece(piece, position).GetComponent<Container>();
    foreach (var (prefab, amount) in items)
    {
        var item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = amount;
        built.GetInventory().AddItem(item);
    }
    return built;
}
