/*
 * Serves as the mod's BepInEx entry point and runs once, in Awake. It binds every setting into
 * static ConfigEntry fields that other classes read directly. It then registers texts and the
 * terminal build piece, and only after that applies every Harmony patch in the assembly. The order
 * matters: the logger is set before anything can log, and the config is bound before the piece
 * registration reads the recipe. OnDestroy removes the patches again.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn;
using Jotunn.Utils;

namespace StorageTerminal
{
    [BepInPlugin(Guid, ModName, Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    internal sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "evrivia.storageterminal";
        public const string ModName = "Storage Terminal by Evrivia";
        public const string Version = "1.0.1";

        /// <summary>
        /// Shared logger for the whole mod; other classes such as RecipePanel log through it, so it
        /// is assigned first in Awake.
        /// </summary>
        internal static ManualLogSource Log;
        internal static ConfigEntry<float> Range;
        internal static ConfigEntry<string> Recipe;
        internal static ConfigEntry<bool> DefaultTake;
        internal static ConfigEntry<bool> DefaultInsert;
        internal static ConfigEntry<bool> EnableAllChests;
        internal static ConfigEntry<SortMode> Sort;
        internal static ConfigEntry<string> Filters;
        internal static ConfigEntry<bool> IgnoreWeight;

        private Harmony _harmony;

        private void Awake()
        {
            Log = Logger;

            // The AcceptableValueRange constrains the configured radius to 2..100 meters.
            Range = Config.Bind("General", "Range", 20f,
                new ConfigDescription("Terminal range in meters — chests within this radius are linked.",
                    new AcceptableValueRange<float>(2f, 100f)));
            Recipe = Config.Bind("General", "Recipe", "FineWood:10,Iron:2",
                "Terminal build cost: Prefab:Amount, comma separated. Takes effect after a game restart.");

            DefaultTake = Config.Bind("Chests", "DefaultTake", false,
                "Newly built chests have terminal withdraw enabled.");
            DefaultInsert = Config.Bind("Chests", "DefaultInsert", false,
                "Newly built chests have terminal insertion enabled.");
            EnableAllChests = Config.Bind("Chests", "EnableAllChests", false,
                "Action: set to true to enable insertion and withdraw on every player-built chest in the " +
                "current world. Resets itself to false afterwards. If no world is loaded, it runs after " +
                "you enter one.");
            // The handler is subscribed only after Bind, so the value loaded from the config file
            // at startup does not trigger a bulk run; only later changes call ChestBulk.TryRun.
            EnableAllChests.SettingChanged += (_, __) => ChestBulk.TryRun();

            Sort = Config.Bind("UI", "Sort", SortMode.Name, "Last selected sort order in the terminal.");
            Filters = Config.Bind("UI", "Filters", "", "Last selected terminal filters (comma separated ids, empty = All).");
            IgnoreWeight = Config.Bind("UI", "IgnoreWeight", false,
                "Recipe panel: Take also moves materials beyond the carry weight limit (checkbox in the panel).");

            Texts.Register();
            // Recipe.Value is read only here, at startup, which is why a changed cost needs a game
            // restart.
            TerminalPiece.Register(Recipe.Value);

            _harmony = new Harmony(Guid);
            // Patches are applied last, after texts and the piece are registered, using Guid as
            // the Harmony id.
            _harmony.PatchAll(typeof(Plugin).Assembly);
        }

        private void OnDestroy()
        {
            // The null-conditional covers the case where Awake failed before the Harmony instance
            // was created.
            _harmony?.UnpatchSelf();
        }
    }
}
