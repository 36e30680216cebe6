/*
 * Stores two per-container booleans, take and insert, in the container's ZDO under fixed keys.
 * Reads return false whenever the container, its ZNetView or the view's validity is missing.
 * Writes silently do nothing in the same cases.
 */
namespace StorageTerminal
{
    // Per-container opt-in, persisted in the container's ZDO.
    internal static class LinkFlags
    {
        public const string TakeKey = "storageterminal_withdraw";
        public const string InsertKey = "storageterminal_insert";

        public static bool CanTake(Container c) { return Get(c, TakeKey); }
        public static bool CanInsert(Container c) { return Get(c, InsertKey); }
        public static void SetTake(Container c, bool value) { Set(c, TakeKey, value); }
        public static void SetInsert(Container c, bool value) { Set(c, InsertKey, value); }

        private static bool Get(Container c, string key)
        {
            var zn = c ? c.GetComponent<ZNetView>() : null;
            return zn && zn.IsValid() && zn.GetZDO().GetBool(key);
        }

        private static void Set(Container c, string key, bool value)
        {
            var zn = c ? c.GetComponent<ZNetView>() : null;
            if (!zn || !zn.IsValid()) return;
            // Ownership is claimed before the ZDO is written, so the write is made from the owning
            // client.
            if (!zn.IsOwner()) zn.ClaimOwnership();
            zn.GetZDO().Set(key, value);
        }
    }
}
