// Stand-in for the game's stock content (global namespace): a few items of every kind the jobs
// sort and filter, the hammer and its piece table, chests, a cart, a ship with cargo, crafting
// stations and recipes, with their English names. Made up for the stand-in; no copy of the game's data.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Type = ItemDrop.ItemData.ItemType;

internal static class StockContent
{
    private static readonly (string Prefab, string Token, string English, Type Type, int Stack, float Weight, int Value)[] _items =
    {
        ("Wood", "$item_wood", "Wood", Type.Material, 50, 2f, 0),
        ("FineWood", "$item_finewood", "Fine wood", Type.Material, 50, 2f, 0),
        ("RoundLog", "$item_roundlog", "Core wood", Type.Material, 50, 2f, 0),
        ("Stone", "$item_stone", "Stone", Type.Material, 50, 2f, 0),
        ("Resin", "$item_resin", "Resin", Type.Material, 50, 0.3f, 0),
        ("CopperOre", "$item_copperore", "Copper ore", Type.Material, 30, 10f, 0),
        ("IronScrap", "$item_ironscrap", "Scrap iron", Type.Material, 30, 10f, 0),
        ("Iron", "$item_iron", "Iron", Type.Material, 30, 1f, 0),
        ("Coins", "$item_coins", "Coins", Type.Material, 999, 0.01f, 1),
        ("DeerHide", "$item_deerhide", "Deer hide", Type.Material, 50, 1f, 0),
        ("LeatherScraps", "$item_leatherscraps", "Leather scraps", Type.Material, 50, 0.5f, 0),
        ("CarrotSeeds", "$item_carrotseeds", "Carrot seeds", Type.Material, 100, 0.1f, 0),
        ("Jotunpuffs", "$item_jotunpuffs", "Jötunn puffs", Type.Material, 50, 0.1f, 0),
        ("Feathers", "$item_feathers", "Feathers", Type.Material, 50, 0.1f, 0),
        ("BoneFragments", "$item_bonefragments", "Bone fragments", Type.Material, 50, 0.5f, 0),
        ("Ectoplasm", "$item_ectoplasm", "Ectoplasm", Type.Material, 50, 0.5f, 0),
        ("CookedDeerMeat", "$item_cookeddeermeat", "Cooked deer meat", Type.Consumable, 20, 1f, 0),
        ("Perch", "$animal_perch", "Perch", Type.Fish, 10, 1f, 0),
        ("TrophyDeer", "$item_trophy_deer", "Deer trophy", Type.Trophy, 20, 2f, 0),
        ("ArrowWood", "$item_arrow_wood", "Wood arrow", Type.Ammo, 100, 0.1f, 0),
        ("HelmetLeather", "$item_helmet_leather", "Leather helmet", Type.Helmet, 1, 1f, 0),
        ("SwordIron", "$item_sword_iron", "Iron sword", Type.OneHandedWeapon, 1, 1.5f, 0),
        ("Hammer", "$item_hammer", "Hammer", Type.Tool, 1, 2f, 0),
    };

    /// <summary>
    /// English only, keyed by each token without its leading $, which is how Localization.Localize
    /// looks words up; the game loads its texts for each language.
    /// </summary>
    internal static readonly Dictionary<string, string> English = _items.ToDictionary(i => i.Token.Substring(1), i => i.English)
        .Concat(new Dictionary<string, string>
        {
            { "piece_workbench", "Workbench" }, { "piece_forge", "Forge" }, { "piece_chest_wood", "Wood chest" },
            { "piece_chest", "Reinforced chest" }, { "tool_cart", "Cart" }, { "ship_karve", "Karve" },
            { "ship_karve_cargo", "Cargo hold" }, { "piece_woodwall", "Wood wall" }, { "piece_woodfloor", "Wood floor" },
            { "piece_wooddoor", "Wood door" }, { "piece_woodstair", "Wood stair" }, { "piece_woodroof", "Wood roof" },
            { "piece_stonewall", "Stone wall" }, { "piece_stonefloor", "Stone floor" }, { "piece_firepit", "Campfire" }, { "piece_bed", "Bed" }, { "piece_container_empty", "Empty" }, { "piece_container_open", "Open" },
        }).ToDictionary(kv => kv.Key, kv => kv.Value);

    internal static readonly string[] KnownRecipes =
    {
        "$item_hammer", "$item_arrow_wood", "$item_sword_iron", "$item_cookeddeermeat",
        "$piece_workbench", "$piece_chest_wood", "$piece_chest", "$tool_cart", "$piece_woodwall", "$piece_woodfloor",
        "$piece_wooddoor", "$piece_woodstair", "$piece_woodroof", "$piece_stonewall", "$piece_stonefloor", "$piece_firepit", "$piece_bed",
    };

    // Plain building pieces: prefab, name token and material.
    private static readonly (string Prefab, string Token, string Material)[] _buildings =
    {
        ("wood_wall", "$piece_woodwall", "Wood"), ("wood_floor", "$piece_woodfloor", "Wood"), ("wood_door", "$piece_wooddoor", "Wood"),
        ("wood_stair", "$piece_woodstair", "Wood"), ("wood_roof", "$piece_woodroof", "Wood"), ("stone_wall_1x1", "$piece_stonewall", "Stone"),
        ("stone_floor_2x2", "$piece_stonefloor", "Stone"), ("fire_pit", "$piece_firepit", "Stone"), ("bed", "$piece_bed", "Wood"),
    };

    private static Transform _holder;

    // Prefabs sit under an inactive object, so they never wake up; instances are their copies.
    internal static void Build()
    {
        _holder = new GameObject("_Prefabs").transform;
        _holder.gameObject.SetActive(false);
        ObjectDB.instance = new GameObject("_ObjectDB").AddComponent<ObjectDB>();
        ZNetScene.instance = new GameObject("_ZNetScene").AddComponent<ZNetScene>();

        foreach (var i in _items)
        {
            var go = Prefab(i.Prefab);
            var shared = new ItemDrop.ItemData.SharedData
            {
                m_name = i.Token, m_itemType = i.Type, m_maxStackSize = i.Stack, m_weight = i.Weight, m_value = i.Value,
                m_maxQuality = i.Stack == 1 ? 4 : 1, m_icons = new[] { new Sprite(i.Prefab) },
            };
            go.AddComponent<ItemDrop>().m_itemData = new ItemDrop.ItemData { m_shared = shared, m_dropPrefab = go };
            ObjectDB.instance.m_items.Add(go);
        }
        var table = Prefab(Jotunn.Configs.PieceTables.Hammer).AddComponent<PieceTable>();
        Item("Hammer").m_itemData.m_shared.m_buildPieces = table;

        var workbench = NewPiece("piece_workbench", "$piece_workbench", Piece.PieceCategory.Crafting, ("Wood", 10));
        workbench.gameObject.AddComponent<CraftingStation>().m_name = "$piece_workbench";
        var forge = NewPiece("piece_forge", "$piece_forge", Piece.PieceCategory.Crafting, ("Stone", 4), ("Wood", 4));
        forge.gameObject.AddComponent<CraftingStation>().m_name = "$piece_forge";
        Chest(NewPiece("piece_chest_wood", "$piece_chest_wood", Piece.PieceCategory.Furniture, ("Wood", 10)), "$piece_chest_wood", 5, 2);
        Chest(NewPiece("piece_chest", "$piece_chest", Piece.PieceCategory.Furniture, ("FineWood", 10), ("Iron", 2)), "$piece_chest", 6, 4);
        var cart = NewPiece("Cart", "$tool_cart", Piece.PieceCategory.Misc, ("Wood", 20));
        Chest(cart, "$tool_cart", 6, 3).m_wagon = cart.gameObject.AddComponent<Vagon>();
        var karve = NewPiece("Karve", "$ship_karve", Piece.PieceCategory.Misc, ("Wood", 30));
        karve.gameObject.AddComponent<Ship>();
        var cargo = new GameObject("piece_chest_cargo");
        cargo.transform.SetParent(karve.transform, false);
        Chest(cargo, "$ship_karve_cargo", 2, 2);
        foreach (var piece in new[] { workbench, forge, ZNetScene.instance.GetPrefab("piece_chest_wood").GetComponent<Piece>(),
                     ZNetScene.instance.GetPrefab("piece_chest").GetComponent<Piece>(), cart, karve })
            table.m_pieces.Add(piece.gameObject);
        foreach (var b in _buildings)
            table.m_pieces.Add(NewPiece(b.Prefab, b.Token, Piece.PieceCategory.Building, (b.Material, 2)).gameObject);

        NewRecipe("Hammer", 1, null, ("Wood", 3), ("Stone", 2));
        NewRecipe("ArrowWood", 20, workbench, ("Wood", 8), ("Feathers", 2));
        NewRecipe("SwordIron", 1, forge, ("Iron", 20), ("Wood", 2), ("LeatherScraps", 3));
        NewRecipe("HelmetLeather", 1, workbench, ("DeerHide", 6));
        NewRecipe("CookedDeerMeat", 1, null, ("Wood", 1)).m_enabled = false;
        ZNetScene.instance.m_prefabs.AddRange(ObjectDB.instance.m_items);
    }

    private static GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(_holder, false);
        return go;
    }

    private static ItemDrop Item(string prefab) => ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>();

    private static Piece.Requirement[] Requirements((string Item, int Amount)[] resources)
        => resources.Select(r => new Piece.Requirement { m_resItem = Item(r.Item), m_amount = r.Amount }).ToArray();

    private static Piece NewPiece(string prefab, string token, Piece.PieceCategory category, params (string, int)[] resources)
    {
        var go = Prefab(prefab);
        go.AddComponent<ZNetView>();
        var piece = go.AddComponent<Piece>();
        piece.m_name = token;
        piece.m_category = category;
        piece.m_resources = Requirements(resources);
        ZNetScene.instance.m_prefabs.Add(go);
        return piece;
    }

    private static Container Chest(Component on, string token, int width, int height) => Chest(on.gameObject, token, width, height);

    private static Container Chest(GameObject on, string token, int width, int height)
    {
        var container = on.AddComponent<Container>();
        container.m_name = token;
        container.m_width = width;
        container.m_height = height;
        return container;
    }

    private static Recipe NewRecipe(string item, int amount, Piece station, params (string, int)[] resources)
    {
        var recipe = new Recipe
        {
            name = "Recipe_" + item, m_item = Item(item), m_amount = amount, m_resources = Requirements(resources),
            m_craftingStation = station ? station.GetComponent<CraftingStation>() : null,
        };
        ObjectDB.instance.m_recipes.Add(recipe);
        return recipe;
    }
}
