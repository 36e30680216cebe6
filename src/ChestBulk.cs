using System.Collections.Generic;

namespace StorageTerminal
{
    // "Enable all linked chests": enables take/insert on every player-built container.
    // World chests (and ship chests, which aren't pieces) stay out; ships can't be terminal targets anyway.
    internal static class ChestBulk
    {
        private static bool _running;

        public static void TryRun()
        {
            // The config flag is the trigger; _running also stops the Value reset below from
            // re-entering through a settings-changed handler.
            if (_running || !Plugin.EnableAllChests.Value) return;
            // Needs a loaded scene, the ZDO index and a local player, who also receives the result
            // message.
            if (ZNetScene.instance == null || ZDOMan.instance == null || !Player.m_localPlayer) return;

            _running = true; // the world is usually already loaded; avoid re-running on a config re-save
            try
            {
                Run(out int enabled, out int skipped);
                Plugin.Log.LogInfo($"EnableAllChests: enabled insertion/withdraw on {enabled} player-built chests, skipped {skipped} world chests.");
                Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                    Localization.instance.Localize("$st_enabled_all", enabled.ToString()));
            }
            finally
            {
                // Reset in finally so an exception does not leave the bulk action armed to fire on
                // every spawn.
                Plugin.EnableAllChests.Value = false; // one-shot action
                _running = false;
            }
        }

        // World chests are covered cheaply: ZDOMan indexes objects per prefab, so we walk chest
        // prefabs and flag only those that have a creator.
        private static void Run(out int enabled, out int skipped)
        {
            enabled = 0;
            skipped = 0;

            var zdos = new List<ZDO>();
            foreach (var prefab in ZNetScene.instance.m_prefabs)
            {
                // Only building pieces qualify, and the terminal's own container prefab is
                // excluded.
                if (!prefab || !prefab.GetComponent<Piece>() || prefab.GetComponent<TerminalMarker>()) continue; // skip our own fake container
                var chest = prefab.GetComponent<Container>();
                if (!chest || chest.m_wagon) continue;
                zdos.Clear();
                var index = 0;
                // The call returns false until the whole index has been walked, so the empty loop
                // body runs it to completion.
                while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab.name, zdos, ref index)) { } // drive the iterative search to completion
                foreach (var zdo in zdos)
                {
                    // A creator of 0 means no player built it, so it counts as skipped rather than
                    // enabled.
                    if (zdo.GetLong(ZDOVars.s_creator) == 0L) { skipped++; continue; } // auto-generated dungeon/ruin container
                    // Written straight to the ZDO without claiming ownership, so chests that are
                    // not loaded nearby are covered too.
                    zdo.Set(LinkFlags.TakeKey, true);
                    zdo.Set(LinkFlags.InsertKey, true);
                    enabled++;
                }
            }
        }
    }
}
