/*
 * Harmony patches that connect a terminal session to the inventory GUI. Showing a terminal
 * container opens a session; CloseContainer and Hide close it and release input; the Update
 * postfix drives the session and UI each frame. Item moves between the session's view inventory
 * and any other inventory are caught in prefixes and rerouted to StoreFrom, TakeTo or
 * StackAllFrom. Returning false from those prefixes skips the vanilla method, with __result
 * standing in for its return value. Other patches keep the terminal's own container from saving or
 * loading contents, apply default link flags to newly built chests, and trigger the bulk-enable
 * step when the local player spawns.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace StorageTerminal
{
    // --- Session lifetime ---------------------------------------------------

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
    internal static class InventoryGuiShowPatch
    {
        private static void Prefix(Container container)
        {
            // Exceptions are caught here so that a failure to open the session does not also stop
            // the vanilla Show.
            try
            {
                // A session left open by some path that bypassed Hide/Close must not survive into a new one.
                var current = TerminalSession.Current;
                // This must run before the open check below, which requires Current to be null.
                if (current != null && current.Terminal != container) current.Close();

                // Reopening the terminal that is already current leaves its session alone.
                if (container && TerminalPiece.IsTerminal(container) && TerminalSession.Current == null)
                {
                    TerminalSession.Open(container);
                    TerminalUi.OnTerminalOpened();
                }
            }
            catch (Exception ex) { Plugin.Log.LogError($"Opening the terminal failed: {ex}"); }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "CloseContainer")]
    internal static class InventoryGuiCloseContainerPatch
    {
        private static void Prefix()
        {
            TerminalSession.Current?.Close();
            // Input is released even when there was no session to close.
            TerminalUi.ReleaseInput();
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
    internal static class InventoryGuiHidePatch
    {
        private static void Prefix()
        {
            TerminalSession.Current?.Close();
            TerminalUi.ReleaseInput();
        }
    }

    // --- Per-frame ----------------------------------------------------------

    [HarmonyPatch(typeof(InventoryGui), "Update")]
    internal static class InventoryGuiUpdatePatch
    {
        private static bool _errorLogged;
        private static void Postfix(InventoryGui __instance)
        {
            try
            {
                TerminalSession.Current?.Tick(__instance);
                TerminalUi.Update(__instance);
            }
            catch (Exception ex)
            {
                if (!_errorLogged) Plugin.Log.LogError($"InventoryGui.Update: {ex}");
                // The flag is never reset, so only the first failure in a game run is logged.
                _errorLogged = true; // one log line, not one per frame
            }
        }
    }

    // --- Redirect the grid --------------------------------------------------

    // Virtual items carry summed stacks larger than one real stack; cap dragged/dropped amounts to a single stack.
    [HarmonyPatch(typeof(InventoryGui), "SetupDragItem")]
    internal static class InventoryGuiSetupDragPatch
    {
        private static void Prefix(ItemDrop.ItemData item, Inventory inventory, ref int amount)
        {
            // Example: dragging a virtual stack of 350 with a max stack size of 50 drags 50.
            // Math.Max(1, ...) keeps the cap at least 1.
            if (item != null && TerminalSession.IsView(inventory)) amount = Math.Min(amount, Math.Max(1, item.m_shared.m_maxStackSize));
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DropItem))]
    internal static class HumanoidDropItemPatch
    {
        private static void Prefix(Inventory inventory, ItemDrop.ItemData item, ref int amount)
        {
            // The same cap applies when dropping from the view onto the ground.
            if (item != null && TerminalSession.IsView(inventory)) amount = Math.Min(amount, Math.Max(1, item.m_shared.m_maxStackSize));
        }
    }

    // Dragging between the terminal view and another grid stores into or takes from linked chests.
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem))]
    internal static class InventoryGridDropItemPatch
    {
        private static bool Prefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item,
            int amount, Vector2i pos, ref bool __result)
        {
            var session = TerminalSession.Current;
            if (session == null) return true;

            var toInv = __instance.GetInventory();
            bool touchesView = TerminalSession.IsView(toInv);
            bool fromView = TerminalSession.IsView(fromInventory);
            // Drops that involve the view on neither side run vanilla unchanged.
            if (!touchesView && !fromView) return true;

            if (touchesView && fromView)
                __result = false; // reorder inside the terminal: the view has no order
            else if (touchesView)
                __result = session.StoreFrom(fromInventory, item, amount) > 0;
            else
                __result = session.TakeTo(item, amount, toInv, pos) > 0;
            // Vanilla DropItem is always skipped once the view is involved; success means the
            // session moved more than zero items.
            return false;
        }
    }

    // Ctrl-click / shift-click quick moves.
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis),
        new[] { typeof(Inventory), typeof(ItemDrop.ItemData) })]
    internal static class InventoryQuickMovePatch
    {
        private static bool Prefix(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item)
        {
            var session = TerminalSession.Current;
            if (session == null || item == null) return true;
            bool toView = TerminalSession.IsView(__instance), fromView = TerminalSession.IsView(fromInventory);
            // Returning true runs vanilla when neither side is the view. Returning false when both
            // are makes terminal-to-terminal moves do nothing.
            if (toView == fromView) return !toView;        // unrelated inventories, or terminal→terminal
            if (toView) session.StoreFrom(fromInventory, item, item.m_stack);
            else session.TakeTo(item, item.m_stack, __instance, null);
            return false;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis),
        new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) })]
    internal static class InventoryMoveToPosPatch
    {
        private static bool Prefix(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item,
            int amount, int x, int y, ref bool __result)
        {
            var session = TerminalSession.Current;
            if (session == null || item == null) return true;
            bool toView = TerminalSession.IsView(__instance), fromView = TerminalSession.IsView(fromInventory);
            // Same routing as the drag patch, but here the explicit x, y becomes the target slot.
            if (!toView && !fromView) return true;
            if (toView && fromView) __result = false;                                       // in-terminal reorder: meaningless
            else if (toView) __result = session.StoreFrom(fromInventory, item, amount) > 0;
            else __result = session.TakeTo(item, amount, __instance, new Vector2i(x, y)) > 0;
            return false;
        }
    }

    // "X" stack-all button.
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.StackAll))]
    internal static class InventoryStackAllPatch
    {
        private static bool Prefix(Inventory __instance, Inventory fromInventory, ref int __result)
        {
            if (!TerminalSession.IsView(__instance)) return true;
            // The session's count replaces vanilla's result for the view.
            __result = TerminalSession.Current.StackAllFrom(fromInventory);
            return false;
        }
    }

    // Virtual counts are shortened (k/M) so they fit the stack label.
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui))]
    internal static class InventoryGridUpdateGuiPatch
    {
        private static void Postfix(InventoryGrid __instance)
        {
            var inv = __instance.GetInventory();
            if (!TerminalSession.IsView(inv)) return;   // not our virtual inventory
            int width = inv.GetWidth();
            foreach (var item in inv.GetAllItems())
            {
                // Only items with a max stack size above 1 get their amount label rewritten.
                if (item.m_shared.m_maxStackSize <= 1) continue;
                var element = Access.GetElement(__instance, item.m_gridPos, width);
                if (element != null && element.m_amount) element.m_amount.text = Format(item.m_stack);
            }
        }

        private static string Format(int n)
        {
            // Integer division truncates: 12,345 shows "12k" and 2,500,000 shows "2M"; anything
            // below 10,000 is shown in full.
            if (n < 10000) return n.ToString();
            if (n < 1000000) return (n / 1000) + "k";
            return (n / 1000000) + "M";
        }
    }

    // --- The terminal's own container keeps no contents ----------------------

    [HarmonyPatch(typeof(Container), "Save")]
    internal static class ContainerSavePatch
    {
        /// <summary>
        /// Returning false skips the vanilla Save and Load for terminals, so their own inventory is
        /// never written or restored.
        /// </summary>
        private static bool Prefix(Container __instance) { return !TerminalPiece.IsTerminal(__instance); }
    }

    [HarmonyPatch(typeof(Container), "Load")]
    internal static class ContainerLoadPatch
    {
        private static bool Prefix(Container __instance) { return !TerminalPiece.IsTerminal(__instance); }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
    internal static class ContainerHoverPatch
    {
        private static void Postfix(Container __instance, ref string __result)
        {
            if (!TerminalPiece.IsTerminal(__instance) || Localization.instance == null) return;
            // Removes the localized "empty" marker from the terminal's hover text.
            __result = __result.Replace(Localization.instance.Localize(" ( $piece_container_empty )"), "");
        }
    }

    // --- Link defaults --------------------------------------------------------

    // Newly built chests take the configured default take/insert flags.
    [HarmonyPatch(typeof(Piece), "SetCreator")]
    internal static class PieceSetCreatorPatch
    {
        private static void Postfix(Piece __instance)
        {
            var container = __instance.GetComponent<Container>();
            // Carts, terminals, ship cargo and containers without a valid network view or
            // inventory get no defaults.
            if (!LinkedChests.IsLinkable(container)) return;
            if (Plugin.DefaultTake.Value) LinkFlags.SetTake(container, true);
            if (Plugin.DefaultInsert.Value) LinkFlags.SetInsert(container, true);
        }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class PlayerOnSpawnedPatch
    {
        private static void Postfix(Player __instance)
        {
            // Only the local player's spawn triggers the bulk step.
            if (__instance == Player.m_localPlayer) ChestBulk.TryRun();
        }
    }
}
