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

    public static List<GameObject> Prefabs()
    {
        var prefabs = new List<GameObject>();
        GameObject demister = Prefab("dverger_demister_large");
        GameObject field = Child(demister, "demister_ball", typeof(Demister), typeof(ParticleSystemForceField), typeof(SphereCollider));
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
        projectile.GetComponent<SpawnAbility>().m_preSpawnEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = preSpawn } };
        GameObject staff = Prefab("StaffRedTroll", typeof(ItemDrop));
        staff.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackProjectile = projectile;
        items.Add(staff);
        return items;
    }

    private static ZoneSystem.ZoneLocation Location(string prefabName, Heightmap.Biome biome, int quantity, string group = "", float minDistanceFromSimilar = 0f) =>
        new ZoneSystem.ZoneLocation
        {
            m_name = prefabName,
            m_prefabName = prefabName,
            m_biome = biome,
            m_quantity = quantity,
            m_group = group,
            m_minDistanceFromSimilar = minDistanceFromSimilar,
            m_minAltitude = 0f
        };

    public static List<ZoneSystem.ZoneLocation> Locations() => new List<ZoneSystem.ZoneLocation>
    {
        Location("Mistlands_GuardTower1_new", Heightmap.Biome.Mistlands, 10, "Mistlands_GuardTowers", 128f),
        Location("Mistlands_GuardTower2_new", Heightmap.Biome.Mistlands, 10, "Mistlands_GuardTowers", 128f),
        Location("Mistlands_GuardTower3_new", Heightmap.Biome.Mistlands, 10, "Mistlands_GuardTowers", 128f),
        Location("WoodVillage1", Heightmap.Biome.Meadows, 4, "Villages", 300f),
        Location("WoodVillage2", Heightmap.Biome.Meadows, 4, "Villages", 300f),
    };
}
