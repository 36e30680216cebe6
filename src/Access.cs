/*
 * Binds private game methods and fields by name through Harmony's AccessTools into typed delegates
 * and field refs, resolved once when the static class is first initialized. The method delegates
 * are open instance delegates, so the target object is their first parameter. The public wrappers
 * pin the trailing flags the game signatures require, so callers pass only the meaningful
 * arguments. The field refs let other classes read and write the container's inventory, its item
 * list, and the inventory GUI's current container, drag item and container grid.
 */
using System;
using HarmonyLib;

namespace StorageTerminal
{
    // Small reflection/compat layer so we call game methods by their real names and signatures.
    // AccessTools resolves each target once at type initialization.
    internal static class Access
    {
        /// <summary>
        /// Takes the container and a player id and returns the game's own access decision for that
        /// player.
        /// </summary>
        private static readonly Func<Container, long, bool> checkAccess =
            AccessTools.MethodDelegate<Func<Container, long, bool>>(
                AccessTools.Method(typeof(Container), "CheckAccess", new[] { typeof(long) }));

        /// <summary>
        /// Binds the AddItem overload that takes item, amount, x, y and a bool; AddItemAt always
        /// passes false for the bool.
        /// </summary>
        private static readonly Func<Inventory, ItemDrop.ItemData, int, int, int, bool, bool> addItemAt =
            AccessTools.MethodDelegate<Func<Inventory, ItemDrop.ItemData, int, int, int, bool, bool>>(
                AccessTools.Method(typeof(Inventory), "AddItem",
                    new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) }));

        private static readonly Func<Inventory, bool, Vector2i> findEmptySlot =
            AccessTools.MethodDelegate<Func<Inventory, bool, Vector2i>>(
                AccessTools.Method(typeof(Inventory), "FindEmptySlot", new[] { typeof(bool) }));


        /// <summary>
        /// Changed is always invoked with (true, false) through the wrapper below.
        /// </summary>
        private static readonly Action<Inventory, bool, bool> changed =
            AccessTools.MethodDelegate<Action<Inventory, bool, bool>>(
                AccessTools.Method(typeof(Inventory), "Changed", new[] { typeof(bool), typeof(bool) }));

        // Public field refs, so other classes don't each redeclare them.
        public static readonly AccessTools.FieldRef<Container, Inventory> ContainerInventory =
            AccessTools.FieldRefAccess<Container, Inventory>("m_inventory");
        /// <summary>
        /// On Inventory, m_inventory is the item list, not another Inventory, unlike the Container
        /// field of the same name above.
        /// </summary>
        public static readonly AccessTools.FieldRef<Inventory, System.Collections.Generic.List<ItemDrop.ItemData>> Items =
            AccessTools.FieldRefAccess<Inventory, System.Collections.Generic.List<ItemDrop.ItemData>>("m_inventory");
        public static readonly AccessTools.FieldRef<InventoryGui, Container> CurrentContainer =
            AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
        public static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem =
            AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
        public static readonly AccessTools.FieldRef<InventoryGui, InventoryGrid> ContainerGrid =
            AccessTools.FieldRefAccess<InventoryGui, InventoryGrid>("m_containerGrid");

        /// <summary>
        /// The game's GetElement takes x, y and the grid width separately; the GetElement wrapper
        /// below unpacks a Vector2i into them.
        /// </summary>
        private static readonly Func<InventoryGrid, int, int, int, InventoryElement> getElement =
            AccessTools.MethodDelegate<Func<InventoryGrid, int, int, int, InventoryElement>>(
                AccessTools.Method(typeof(InventoryGrid), "GetElement",
                    new[] { typeof(int), typeof(int), typeof(int) }));

        public static bool CheckAccess(Container c, long playerId) { return checkAccess(c, playerId); }
        public static InventoryElement GetElement(InventoryGrid grid, Vector2i pos, int width) { return getElement(grid, pos.x, pos.y, width); }
        public static bool AddItemAt(Inventory inv, ItemDrop.ItemData item, int amount, Vector2i pos) { return addItemAt(inv, item, amount, pos.x, pos.y, false); }
        public static Vector2i FindEmptySlot(Inventory inv) { return findEmptySlot(inv, false); }
        public static void Changed(Inventory inv) { changed(inv, true, false); }
    }
}
