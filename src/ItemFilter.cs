/*
 * Defines the fixed set of item filters, each an inclusive range over ItemCategory codes. The
 * panel and the config both work through this list. An item matches a filter when its category
 * code lies inside that filter's range.
 */
using System.Collections.Generic;

namespace StorageTerminal
{
    // A filter toggle: an item matches if its category falls inside the filter's [min, max]
    // range. Category filters are single-value ranges; the all-materials filter spans the whole group.
    internal sealed class ItemFilter
    {
        /// <summary>
        /// This order is the panel's display order and the order Load returns saved filters in.
        /// </summary>
        public static readonly IReadOnlyList<ItemFilter> All = new[]
        {
            new ItemFilter("materials", "Materials (all)", ItemCategory.MaterialBase, int.MaxValue),
            new ItemFilter("wood", "Wood", ItemCategory.Wood),
            new ItemFilter("stone", "Stone & minerals", ItemCategory.Stone),
            new ItemFilter("ores", "Ores", ItemCategory.Ores),
            new ItemFilter("metals", "Metals", ItemCategory.Metals),
            new ItemFilter("hides", "Hides & leather", ItemCategory.Hides),
            new ItemFilter("plants", "Plants & seeds", ItemCategory.Plants),
            new ItemFilter("drops", "Creature drops", ItemCategory.CreatureDrops),
            new ItemFilter("valuables", "Valuables", ItemCategory.Valuables),
            new ItemFilter("food", "Food & potions", ItemCategory.Food),
            new ItemFilter("ammo", "Ammo", ItemCategory.Ammo),
            new ItemFilter("weapons", "Weapons", ItemCategory.Weapons),
            new ItemFilter("armor", "Armor", ItemCategory.Armor),
            new ItemFilter("tools", "Tools", ItemCategory.Tools),
            new ItemFilter("fish", "Fish", ItemCategory.Fish),
            new ItemFilter("trophies", "Trophies", ItemCategory.Trophies),
            new ItemFilter("othermaterials", "Other materials", ItemCategory.OtherMaterials),
        };

        /// <summary>
        /// Id is the string saved in the config; Label is the text shown beside the checkbox.
        /// </summary>
        public readonly string Id;
        public readonly string Label;

        private readonly int _min;
        private readonly int _max;

        /// <summary>
        /// A single category becomes a range with min equal to max, so Wood, for example, matches
        /// only 100.
        /// </summary>
        private ItemFilter(string id, string label, int category) : this(id, label, category, category) { }

        private ItemFilter(string id, string label, int min, int max)
        {
            Id = id;
            Label = label;
            _min = min;
            _max = max;
        }

        /// <summary>
        /// Example: the materials filter [100, MaxValue] matches Stone (104), while the Food filter
        /// [50, 50] does not match Fish (55).
        /// </summary>
        public bool Matches(int category) { return category >= _min && category <= _max; }
    }
}
