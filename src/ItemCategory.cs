/*
 * Maps an item to an integer category code. Equipment, consumable, fish and trophy types get fixed
 * codes below 100, and every other item type goes through keyword tests into the material codes
 * 100 to 108. The keyword tests run in a fixed order and the first match wins, so moving a test
 * changes which group an item lands in. ItemFilter compares these codes against ranges, so the
 * numeric layout matters: all material groups must stay at or above MaterialBase.
 */
using UnityEngine;

namespace StorageTerminal
{
    // Vanilla m_itemType doesn't split materials (wood, ore, hides all share ItemType.Material),
    // so items outside the equipment/consumable types are sorted by name into the material groups below.
    // Ranges let a filter cover a whole group (e.g. MaterialBase..max = all materials).
    internal static class ItemCategory
    {
        public const int Weapons = 10;
        public const int Ammo = 20;
        public const int Armor = 30;
        public const int Tools = 40;
        public const int Food = 50;
        public const int Fish = 55;
        public const int Trophies = 90;

        public const int MaterialBase = 100;
        /// <summary>
        /// Wood deliberately equals MaterialBase, so the lowest material group is the start of the
        /// "all materials" range.
        /// </summary>
        public const int Wood = 100;
        public const int Hides = 101;
        public const int Ores = 102;
        public const int Metals = 103;
        public const int Stone = 104;
        public const int Valuables = 105;
        public const int Plants = 106;
        public const int CreatureDrops = 107;
        public const int OtherMaterials = 108;

        public static int Get(ItemDrop.ItemData item)
        {
            // Only the item type decides the non-material codes; the names are looked at only in
            // the default branch.
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemDrop.ItemData.ItemType.Torch:
                    return Weapons;
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    return Ammo;
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Hands:
                case ItemDrop.ItemData.ItemType.Trinket:
                    return Armor;
                case ItemDrop.ItemData.ItemType.Tool:
                    return Tools;
                case ItemDrop.ItemData.ItemType.Consumable:
                    return Food;
                case ItemDrop.ItemData.ItemType.Fish:
                    return Fish;
                case ItemDrop.ItemData.ItemType.Trophy:
                    return Trophies;
                default:
                    return MaterialGroup(item);
            }
        }

        private static int MaterialGroup(ItemDrop.ItemData item)
        {
            // The id is the drop prefab name, a space, then the shared name, all lowercased.
            // Without a drop prefab the id starts with the space, so the "tin " prefix test cannot
            // match.
            string id = ((item.m_dropPrefab ? item.m_dropPrefab.name : "") + " " + item.m_shared.m_name).ToLowerInvariant();
            // Wood and hide keywords are tested before ores, so an item matching both lands in the
            // earlier group.
            if (Has(id, "wood", "roundlog", "bark")) return Wood;
            if (Has(id, "leather", "hide", "pelt", "scale", "chitin", "carapace")) return Hides;
            if (Has(id, "ore", "scrap") && !Has(id, "core")) return Ores;  // raw ores and scrap; a "core" only looks like one
            // Any item that reaches this line with a positive value counts as Valuables, even if
            // it also carries a metal, stone or plant keyword, because those tests come later.
            if (item.m_shared.m_value > 0) return Valuables;           // gems, coins, ...
            if (IsMetal(id)) return Metals;
            if (Has(id, "stone", "flint", "obsidian", "grausten", "marble", "crystal", "coal", "tar", "resin")) return Stone;
            if (Has(id, "seed", "flax", "barley", "linen", "thistle", "dandelion",
                "mushroom", "carrot", "turnip", "onion", "berr", "sap", "fiddlehead", "jotunpuff", "magecap", "vineberry")) return Plants;
            if (Has(id, "feather", "bone", "tooth", "fang", "claw", "horn", "antler", "eye", "heart", "entrails",
                "ichor", "bile", "ooze", "guck", "wisp", "core", "head")) return CreatureDrops;
            return OtherMaterials;
        }

        // "tin ", not "tin", so names merely containing it don't count as metal.
        private static bool IsMetal(string id)
        {
            // Example: a prefab named "Tin" gives an id beginning "tin ", which matches here.
            return Has(id, "copper", "bronze", "iron", "silver", "blackmetal", "flametal", "nails") || id.StartsWith("tin ");
        }

        private static bool Has(string id, params string[] parts)
        {
            // Plain substring tests, case-sensitive; they work only because MaterialGroup
            // lowercases the id first.
            foreach (var p in parts) if (id.Contains(p)) return true;
            return false;
        }
    }
}
