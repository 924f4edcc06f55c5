// Stand-in for the game's content: the one table of placeholder prefabs, items and locations that
// the mod names. Each is a blank GameObject with just the components the mod reads; nothing here is
// the game's art or data.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class GameContent
{
    /// <summary>A blank prefab asset (never awake, never found in the scene).</summary>
    public static GameObject Prefab(string name, params Type[] components)
    {
        using (EngineLoop.AssetScope())
            return new GameObject(name, components);
    }

    /// <summary>A blank child of <paramref name="parent"/>, created as part of the same asset.</summary>
    public static GameObject Child(GameObject parent, string name, params Type[] components)
    {
        using (EngineLoop.AssetScope())
        {
            var child = new GameObject(name, components);
            child.transform.SetParent(parent.transform, false);
            return child;
        }
    }

    private static Material Tinted(string name) => new Material((Shader)null) { name = name, color = Color.white };

    private static GameObject Particles(GameObject parent, string name)
    {
        GameObject child = Child(parent, name, typeof(ParticleSystem), typeof(MeshRenderer));
        Material material = Tinted(name);
        material.SetColor("_TintColor", new Color(1f, 0.3f, 0.1f, 0.8f));
        child.GetComponent<Renderer>().sharedMaterials = new[] { material };
        ParticleSystem.ColorOverLifetimeModule fade = child.GetComponent<ParticleSystem>().colorOverLifetime;
        fade.enabled = true;
        return child;
    }

    /// <summary>A creature: network view first (its ZDO exists before the creature awakes), then the character.</summary>
    public static GameObject Creature(string name, Type character, params GameObject[] defaultItems)
    {
        // The game's creature prefabs carry more components than these, among them a Rigidbody
        // that its Character reads in Awake. Here a creature gets only a network view, the
        // character, its AI and a collider.
        GameObject creature = Prefab(name, typeof(ZNetView), character, typeof(MonsterAI), typeof(CapsuleCollider));
        creature.layer = LayerMask.NameToLayer("character");
        creature.GetComponent<CapsuleCollider>().center = Vector3.up;
        creature.GetComponent<Character>().m_name = "$enemy_" + name.ToLowerInvariant();
        if (creature.GetComponent<Humanoid>() is Humanoid humanoid)
            humanoid.m_defaultItems = defaultItems;
        return creature;
    }

    /// <summary>A creature's attack, kept as an item whose drop prefab names the attack.</summary>
    private static GameObject AttackItem(string name, Attack.AttackType type)
    {
        GameObject item = Prefab(name, typeof(ItemDrop));
        item.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackType = type;
        return item;
    }

    private static readonly List<GameObject> s_attackItems = new List<GameObject>();

    private static GameObject[] Attacks(params (string name, Attack.AttackType type)[] attacks)
    {
        var items = new List<GameObject>();
        foreach ((string name, Attack.AttackType type) in attacks)
        {
            GameObject item = AttackItem(name, type);
            s_attackItems.Add(item);
            items.Add(item);
        }

        return items.ToArray();
    }

    public static List<GameObject> Prefabs()
    {
        var prefabs = new List<GameObject>();
        prefabs.Add(Prefab("LocationProxy", typeof(ZNetView), typeof(LocationProxy)));
        const Attack.AttackType vertical = Attack.AttackType.Vertical, area = Attack.AttackType.Area;
        s_attackItems.Clear();
        prefabs.Add(Creature("Troll", typeof(Humanoid), Attacks(("troll_groundslam", vertical), ("troll_log_swing_v", vertical))));
        prefabs.Add(Creature("Troll_Summoned", typeof(Humanoid), Attacks(("troll_summoned_groundslam", vertical), ("troll_summoned_log_swing_v", vertical))));
        prefabs.Add(Creature("GoblinBrute", typeof(Humanoid), Attacks(("GoblinBrute_RageAttack", vertical))));
        prefabs.Add(Creature("Lox", typeof(Humanoid), Attacks(("lox_stomp", area))));
        prefabs.Add(Creature("SeekerBrute", typeof(Humanoid), Attacks(("SeekerBrute_groundslam", area))));
        prefabs.Add(Creature("Abomination", typeof(Humanoid), Attacks(("Abomination_attack3", area))));
        prefabs.AddRange(s_attackItems);

        // Creatures that the world spawner and the warbands name; their attacks aren't read.
        foreach (string name in new[]
        {
            "Greydwarf", "Greydwarf_Shaman", "Greydwarf_Elite", "Skeleton", "Draugr", "Draugr_Elite", "Blob", "BlobTar", "Surtling",
            "Wolf", "Ulv", "Bat", "Charred_Twitcher", "Charred_Melee", "Bjorn", "Unbjorn", "Goblin", "GoblinShaman", "Deathsquito",
            "StoneGolem", "Seeker", "Asksvin", "Gjall", "Morgen", "Morgen_NonSleeping", "Dverger", "DvergerMageFire", "DvergerMageIce",
            "DvergerMageSupport", "Fenring", "Fenring_Cultist", "Ghost", "Hatchling", "Volture"
        })
            prefabs.Add(Creature(name, typeof(Humanoid)));
        foreach (string name in new[] { "Skeleton", "Draugr", "Draugr_Elite", "Wraith", "Ghost", "Abomination" })
            prefabs.Find(p => p.name == name)?.GetComponent<Character>().SetFaction(Character.Faction.Undead);
        foreach (string name in new[] { "Charred_Archer", "Charred_Mage", "Charred_Melee_Dyrnwyn" })
            prefabs.Add(Creature(name, typeof(Humanoid)));
        foreach (string name in new[] { "Surtling", "Charred_Twitcher", "Charred_Melee", "Morgen", "Morgen_NonSleeping", "Asksvin", "Charred_Archer", "Charred_Mage", "Charred_Melee_Dyrnwyn" })
            prefabs.Find(p => p.name == name).GetComponent<Character>().SetFaction(Character.Faction.Demon);
        foreach (string name in new[] { "Skeleton", "Goblin" })
            prefabs.Find(p => p.name == name).GetComponent<Humanoid>().m_randomWeapon = new[] { Prefab(name + "_default_weapon", typeof(ItemDrop)) };
        foreach (string name in new[] { "skeleton_bow", "skeleton_sword", "GoblinSpear", "GoblinSword", "GoblinClub", "GoblinTorch" })
            prefabs.Add(Prefab(name, typeof(ItemDrop)));

        prefabs.Find(p => p.name == "Troll_Summoned").AddComponent<ZSyncAnimation>();
        prefabs.Add(Creature("SeekerBrood", typeof(Humanoid)));
        prefabs.Add(Creature("BlobElite", typeof(Character)));
        prefabs.Add(Prefab("MineRock_Copper", typeof(ZNetView), typeof(MineRock5), typeof(BoxCollider)));

        // The sea Leviathan: a body with egg-sac barnacles that are the hit areas of its rock.
        GameObject leviathan = Prefab("Leviathan", typeof(ZNetView), typeof(Leviathan), typeof(ZSyncTransform));
        GameObject hull = Child(leviathan, "body", typeof(MeshRenderer), typeof(BoxCollider));
        hull.GetComponent<BoxCollider>().size = new Vector3(12f, 6f, 30f);
        hull.GetComponent<Renderer>().sharedMaterials = new[] { Tinted("leviathan_skin") };
        GameObject rock = Child(leviathan, "rock", typeof(MineRock), typeof(HoverText));
        rock.transform.localPosition = new Vector3(0f, 3f, 0f);
        Material barnacle = Tinted("leviathan_barnacle");
        for (int i = 0; i < 16; i++)
        {
            GameObject sac = Child(rock, "barnacle" + i, typeof(BoxCollider), typeof(MeshRenderer));
            sac.transform.localPosition = new Vector3((i % 4 - 1.5f) * 2.5f, 0.5f, (i / 4 - 1.5f) * 6f);
            sac.GetComponent<Renderer>().sharedMaterials = new[] { barnacle };
        }

        leviathan.GetComponent<Leviathan>().m_reactionEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Prefab("fx_leviathan_reaction") } };
        prefabs.Add(leviathan);

        // A ward: its protected area, the player-base area it casts and the ring drawn around it.
        GameObject ward = Prefab("dverger_guardstone", typeof(ZNetView), typeof(PrivateArea), typeof(WearNTear), typeof(BoxCollider));
        ward.layer = LayerMask.NameToLayer("piece");
        Child(ward, "PlayerBase", typeof(EffectArea));
        ward.GetComponent<PrivateArea>().m_areaMarker = Child(ward, "AreaMarker", typeof(CircleProjector)).GetComponent<CircleProjector>();
        Child(ward, "model", typeof(MeshRenderer)).GetComponent<Renderer>().sharedMaterials = new[] { Tinted("guardstone") };
        prefabs.Add(ward);
        prefabs.Add(Prefab("altar", typeof(ZNetView), typeof(WearNTear), typeof(BoxCollider)));
        prefabs.Add(Prefab("CastleKit_groundtorch_green", typeof(ZNetView), typeof(WearNTear)));
        GameObject mist = Prefab("MistArea", typeof(Mister));
        GameObject emitter = Particles(mist, "MistEmitter");
        emitter.AddComponent<MistEmitter>().m_psystem = emitter.GetComponent<ParticleSystem>();
        prefabs.Add(mist);
        GameObject gate = Prefab("Ashlands_Fortress_Gate_Door", typeof(ZNetView), typeof(WearNTear), typeof(Door), typeof(BoxCollider));
        gate.GetComponent<BoxCollider>().size = new Vector3(6f, 8f, 1f);
        prefabs.Add(gate);
        prefabs.Add(Prefab("wood_door", typeof(ZNetView), typeof(WearNTear), typeof(Door)));
        prefabs.Add(Prefab("Spawner_Draugr", typeof(ZNetView), typeof(CreatureSpawner), typeof(Destructible)));
        prefabs.Find(p => p.name == "Spawner_Draugr").GetComponent<CreatureSpawner>().m_creaturePrefab = prefabs.Find(p => p.name == "Draugr");
        s_prefabs = prefabs;
        GameObject egg = Prefab("SeekerEgg", typeof(ZNetView), typeof(Destructible), typeof(EggHatch), typeof(SphereCollider));
        egg.GetComponent<EggHatch>().m_spawnPrefab = prefabs.Find(p => p.name == "SeekerBrood");
        prefabs.Add(egg);
        prefabs.Add(Creature("TentaRoot_wild", typeof(Character)));
        prefabs.Add(Prefab("Spawner_GreydwarfNest", typeof(ZNetView), typeof(SpawnArea), typeof(Destructible)));
        GameObject karve = Prefab("Karve", typeof(ZNetView), typeof(Ship), typeof(BoxCollider));
        karve.layer = LayerMask.NameToLayer("vehicle");
        karve.GetComponent<BoxCollider>().size = new Vector3(3f, 1f, 8f);
        Child(karve, "piece_chest", typeof(Container));
        prefabs.Add(karve);

        GameObject serpent = Creature("Serpent", typeof(Character));
        serpent.GetComponent<Character>().m_defeatSetGlobalKey = "defeated_serpent";
        serpent.GetComponent<MonsterAI>().m_avoidLand = true;
        prefabs.Add(serpent);
        prefabs.Add(Creature("BonemawSerpent", typeof(Character)));
        prefabs[prefabs.Count - 1].GetComponent<MonsterAI>().m_avoidLand = true;

        GameObject wraith = Creature("Wraith", typeof(Humanoid));
        GameObject visual = Child(wraith, "Visual", typeof(SkinnedMeshRenderer), typeof(Animator), typeof(CapsuleCollider), typeof(Light));
        visual.GetComponent<Renderer>().sharedMaterials = new[] { Tinted("wraith") };
        Particles(visual, "wraith_trail");
        prefabs.Add(wraith);

        GameObject odin = Prefab("odin", typeof(ZNetView), typeof(Odin));
        GameObject body = Child(odin, "Body", typeof(SkinnedMeshRenderer));
        body.GetComponent<Renderer>().sharedMaterials = new[] { new Material(Shader.Find("Standard")) { name = "odin", color = Color.white } };
        prefabs.Add(odin);
        GameObject demister = Prefab("dverger_demister_large", typeof(ZNetView), typeof(WearNTear));
        GameObject field = Child(demister, "demister_ball", typeof(Demister), typeof(ParticleSystemForceField), typeof(SphereCollider));
        field.GetComponent<ParticleSystemForceField>().endRange = 20f;
        Particles(field, "mist_particles");
        prefabs.Add(demister);
        return prefabs;
    }

    public static List<GameObject> Items()
    {
        var items = new List<GameObject>();
        GameObject preSpawn = Prefab("fx_prespawn_summon", typeof(AudioSource));
        Particles(preSpawn, "Fire Vortex");
        Particles(preSpawn, "Magic Swirls");
        Child(preSpawn, "Attractor", typeof(ParticleSystemForceField));
        Child(preSpawn, "Sparks", typeof(ParticleSystem));
        GameObject projectile = Prefab("staff_summon_projectile", typeof(SpawnAbility));
        SpawnAbility ability = projectile.GetComponent<SpawnAbility>();
        ability.m_preSpawnEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = preSpawn } };
        ability.m_spawnEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Prefab("fx_summon_impact") } };
        ability.m_spawnPrefab = new[] { ZNetScene.instance.GetPrefab("Troll_Summoned") };
        ability.m_aoePrefab = Prefab("aoe_summon_impact", typeof(Aoe));
        ability.m_wakeUpAnimation = true;
        GameObject staff = Prefab("StaffRedTroll", typeof(ItemDrop));
        staff.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackProjectile = projectile;
        items.Add(staff);

        GameObject dig = Prefab("digg_v3", typeof(TerrainOp));
        dig.GetComponent<TerrainOp>().m_spawnOnPlaced = Prefab("digg_stone_pickup");
        GameObject pickaxe = Prefab("PickaxeAntler", typeof(ItemDrop));
        pickaxe.GetComponent<ItemDrop>().m_itemData.m_shared.m_spawnOnHitTerrain = dig;
        items.Add(pickaxe);
        foreach (string name in new[] { "Coins", "Amber", "AmberPearl", "Ruby", "SilverNecklace" })
            items.Add(Prefab(name, typeof(ItemDrop)));
        items.Add(Prefab("ElderBark", typeof(ZNetView), typeof(ItemDrop)));
        return items;
    }

    /// <summary>Registers an asset under an id in the runtime manifest and returns a soft reference to it.</summary>
    public static SoftReferenceableAssets.SoftReference<GameObject> Asset(string id, GameObject asset)
    {
        SoftReferenceableAssets.AssetID.TryParse(id, out SoftReferenceableAssets.AssetID assetId);
        SoftReferenceableAssets.Runtime.Register(assetId, asset);
        return new SoftReferenceableAssets.SoftReference<GameObject>(assetId);
    }

    /// <summary>A location prefab: a root with a Location component, its id made from its name.</summary>
    private static SoftReferenceableAssets.SoftReference<GameObject> LocationAsset(string name, out GameObject root)
    {
        root = Prefab(name, typeof(Location));
        return Asset(((uint)name.GetStableHashCode()).ToString("x8").PadLeft(32, '0'), root);
    }

    private static ZoneSystem.ZoneLocation Location(string prefabName, Heightmap.Biome biome, int quantity, string group = "", float minDistanceFromSimilar = 0f) =>
        new ZoneSystem.ZoneLocation
        {
            m_name = prefabName,
            m_prefabName = prefabName,
            m_prefab = LocationAsset(prefabName, out _),
            m_biome = biome,
            m_quantity = quantity,
            m_group = group,
            m_minDistanceFromSimilar = minDistanceFromSimilar,
            m_minAltitude = 0f
        };

    /// <summary>A tar pit: a location whose root holds a pool of tar.</summary>
    private static ZoneSystem.ZoneLocation TarPit(string name)
    {
        ZoneSystem.ZoneLocation location = Location(name, Heightmap.Biome.Plains, 10, "TarPits", 256f);
        GameObject root = location.m_prefab.Asset;
        Child(root, "TarLiquid", typeof(LiquidVolume));
        return location;
    }

    /// <summary>The world's start: placed once at the centre, its map icon always shown.</summary>
    private static ZoneSystem.ZoneLocation StartTemple()
    {
        ZoneSystem.ZoneLocation location = Location("StartTemple", Heightmap.Biome.Meadows, 1);
        location.m_prioritized = true;
        location.m_iconAlways = true;
        location.m_maxDistance = 100f;
        return location;
    }

    /// <summary>An infested tree: a trunk, and a guck sack growing on it as a network part.</summary>
    private static ZoneSystem.ZoneLocation InfestedTree()
    {
        ZoneSystem.ZoneLocation location = Location("InfestedTree01", Heightmap.Biome.Swamp, 10);
        GameObject root = location.m_prefab.Asset;
        GameObject trunk = Child(root, "trunk", typeof(MeshRenderer), typeof(BoxCollider));
        trunk.GetComponent<BoxCollider>().size = new Vector3(3f, 12f, 3f);
        trunk.transform.localPosition = new Vector3(0f, 6f, 0f);
        Child(root, "GuckSack", typeof(ZNetView), typeof(Destructible)).transform.localPosition = new Vector3(1f, 8f, 0f);
        return location;
    }

    private static List<GameObject> s_prefabs = new List<GameObject>();

    /// <summary>A network part of a location: a copy of a prefab placed under the location's root.</summary>
    private static GameObject Part(GameObject root, string prefab, Vector3 localPosition)
    {
        using (EngineLoop.AssetScope())
        {
            GameObject part = UnityEngine.Object.Instantiate(s_prefabs.Find(p => p.name == prefab), root.transform, false);
            part.name = prefab;
            part.transform.localPosition = localPosition;
            return part;
        }
    }

    /// <summary>A Draugr village: a great hall (a room with its door) and Draugr spawners around it.</summary>
    private static ZoneSystem.ZoneLocation Village(string name)
    {
        ZoneSystem.ZoneLocation location = Location(name, Heightmap.Biome.Meadows, 4, "Villages", 300f);
        GameObject root = location.m_prefab.Asset;
        GameObject hall = Child(root, "MeadowsVillage_GreatHall", typeof(Room), typeof(BoxCollider));
        hall.GetComponent<BoxCollider>().size = new Vector3(16f, 8f, 12f);
        hall.GetComponent<BoxCollider>().center = new Vector3(0f, 4f, 0f);
        Part(hall, "wood_door", new Vector3(0f, 0f, 6.5f));
        foreach (Vector3 spot in new[] { new Vector3(-14f, 0f, 10f), new Vector3(14f, 0f, 10f), new Vector3(0f, 0f, -14f) })
            Part(root, "Spawner_Draugr", spot);
        return location;
    }

    /// <summary>A Charred fortress: two exterior gates, a commander on its central tower and defenders inside.</summary>
    private static ZoneSystem.ZoneLocation Fortress()
    {
        ZoneSystem.ZoneLocation location = Location("CharredFortress", Heightmap.Biome.AshLands, 4, "Fortresses", 400f);
        GameObject root = location.m_prefab.Asset;
        Part(root, "Ashlands_Fortress_Gate_Door", new Vector3(0f, 0f, 19f));
        Part(root, "Ashlands_Fortress_Gate_Door", new Vector3(0f, 0f, -19f));
        Part(root, "Charred_Mage", new Vector3(0f, 10f, 0f));
        for (int i = 0; i < 9; i++)
            Part(root, i % 3 == 0 ? "Charred_Archer" : "Charred_Melee", new Vector3(-12f + 3f * i, 0f, i % 2 == 0 ? 6f : -6f));
        return location;
    }

    /// <summary>A Mistlands excavation, its asset under the id the mod names: rocks and a Seeker spawner.</summary>
    private static ZoneSystem.ZoneLocation Excavation()
    {
        ZoneSystem.ZoneLocation location = Location("Mistlands_Excavation3", Heightmap.Biome.Mistlands, 10);
        GameObject root = location.m_prefab.Asset;
        Child(root, "excavation_rocks", typeof(MeshRenderer), typeof(BoxCollider));
        Child(root, "Spawner_Seeker", typeof(CreatureSpawner));
        location.m_prefab = Asset("e5a6d8645bd77e34983f1d5364e02562", root);
        return location;
    }

    public static List<ZoneSystem.ZoneLocation> Locations()
    {
        // A soft-referenced asset that the mod names by id: a blank placeholder location.
        Asset("1034e885deadae74a8ebf7dff36cdb80", Prefab("placeholder_location", typeof(Location)));
        return new List<ZoneSystem.ZoneLocation>
        {
        Excavation(),
        TarPit("TarPit1"),
        TarPit("TarPit2"),
        TarPit("TarPit3"),
        Location("Mistlands_GuardTower1_new", Heightmap.Biome.Mistlands, 10, "Mistlands_GuardTowers", 128f),
        Location("Mistlands_GuardTower2_new", Heightmap.Biome.Mistlands, 10, "Mistlands_GuardTowers", 128f),
        Location("Mistlands_GuardTower3_new", Heightmap.Biome.Mistlands, 10, "Mistlands_GuardTowers", 128f),
        Village("WoodVillage1"),
        Village("WoodVillage2"),
        Fortress(),
        StartTemple(),
        InfestedTree(),
        };
    }
}
