using System.Collections.Generic;
using System.Linq;

namespace StorageTerminal
{
    // Filters persist across sessions in one config entry rather than being stamped onto every
    // chest. Empty = all items.
    internal static class FilterSettings
    {
        public static List<ItemFilter> Load()
        {
            // A null setting or stray spaces load as no filters; unknown ids are ignored because
            // only ids present in All are matched.
            var ids = new HashSet<string>((Plugin.Filters.Value ?? "")
                .Split(',').Select(s => s.Trim()));
            // The result follows the order of All, not the order stored in the config.
            return ItemFilter.All.Where(f => ids.Contains(f.Id)).ToList();
        }

        public static void Save(IEnumerable<ItemFilter> filters)
        {
            // Stored as ids, not labels, so renaming a label keeps saved selections.
            Plugin.Filters.Value = string.Join(",", filters.Select(f => f.Id));
        }
    }
}
