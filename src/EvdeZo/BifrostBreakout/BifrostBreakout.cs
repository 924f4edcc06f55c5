/*
 * Adds two features. MountainStrongholdSystem copies three existing guard-tower location entries
 * in the zone system's location list, retunes them for the Mountain biome under one shared group
 * and separation, and adds them to the list. MistTornadoSystem runs a coroutine on a host
 * behaviour that checks the game every 2 seconds. While the local player is in the Mistlands, it
 * keeps at most one short-lived local effect alive. The effect is built from a staff's pre-spawn
 * vortex plus a copied demister force field and tinted blue. MistTornadoLocalVisual components on
 * each effect destroy it when its time runs out or the player leaves the biome, and free its
 * material copies.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection.Emit;
using UnityEngine;

namespace EvdeZo.BifrostBreakout
{
    internal static class MountainStrongholdSystem
    {
        private const string OutpostGroup = "Calmenix_Mountain_DvergrOutposts";
        /// <summary>
        /// Clone names are this prefix plus a 1-based index, e.g. "..._1" to "..._3". The duplicate
        /// check in RegisterMountainOutposts looks for this prefix, so it must not match any other
        /// location name.
        /// </summary>
        private const string OutpostNamePrefix = "Calmenix_Mountain_DvergrOutpost_";
        private const float MinimumAltitude = 20f;
        /// <summary>
        /// Also serves as the upper bound when the separation setting is clamped.
        /// </summary>
        private const float MaximumAltitude = 1000f;

        /// <summary>
        /// The array order sets each clone's suffix number. A name that is not found is skipped
        /// with a warning, but its number is not reused.
        /// </summary>
        private static readonly string[] SourceLocationNames =
        {
            "Mistlands_GuardTower1_new",
            "Mistlands_GuardTower2_new",
            "Mistlands_GuardTower3_new"
        };

        private static ManualLogSource _log;
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<int> _quantityPerVariant;
        private static ConfigEntry<float> _minimumSeparation;

        /// <summary>
        /// Must run before RegisterMountainOutposts, which returns immediately while _enabled is
        /// still null.
        /// </summary>
        internal static void Initialize(
            ManualLogSource log,
            ConfigEntry<bool> enabled,
            ConfigEntry<int> quantityPerVariant,
            ConfigEntry<float> minimumSeparation)
        {
            _log = log;
            _enabled = enabled;
            _quantityPerVariant = quantityPerVariant;
            _minimumSeparation = minimumSeparation;
        }

        /// <summary>
        /// After this, RegisterMountainOutposts does nothing because _enabled is null.
        /// </summary>
        internal static void Shutdown()
        {
            _log = null;
            _enabled = null;
            _quantityPerVariant = null;
            _minimumSeparation = null;
        }

        /// <summary>
        /// Does nothing when the feature is disabled or when any prefixed entry already exists.
        /// Otherwise it clones each source entry that is found and appends the clone to
        /// zoneSystem.m_locations.
        /// </summary>
        internal static void RegisterMountainOutposts(ZoneSystem zoneSystem)
        {
            if (zoneSystem == null || _enabled == null || !_enabled.Value)
            {
                return;
            }

            try
            {
                // Never add the same entries again if registration runs repeatedly.
                if (zoneSystem.m_locations.Exists(location =>
                    location != null && location.m_name != null && location.m_name.StartsWith(OutpostNamePrefix, StringComparison.Ordinal)))
                {
                    return;
                }

                // Settings are forced into safe ranges. For example, quantity 0 becomes 1 and 900
                // becomes 500; separation 50 becomes 128 and 5000 becomes 1000.
                int quantity = Mathf.Clamp(_quantityPerVariant.Value, 1, 500);
                float separation = Mathf.Clamp(_minimumSeparation.Value, 128f, MaximumAltitude);
                int registered = 0;

                for (int index = 0; index < SourceLocationNames.Length; index++)
                {
                    string sourceName = SourceLocationNames[index];
                    ZoneSystem.ZoneLocation source = FindLocationByPrefabName(zoneSystem.m_locations, sourceName);
                    if (source == null)
                    {
                        if (_log != null)
                        {
                            _log.LogWarning("Mountain Dvergr outpost source location was not found: " + sourceName);
                        }
                        continue;
                    }

                    // The copy leaves the source entry unchanged; the following assignments
                    // replace its placement rules.
                    ZoneSystem.ZoneLocation clone = source.Clone();
                    clone.m_name = OutpostNamePrefix + (index + 1);
                    clone.m_enable = true;
                    clone.m_biome = Heightmap.Biome.Mountain;
                    clone.m_biomeArea = Heightmap.BiomeArea.Everything;
                    clone.m_quantity = quantity;
                    clone.m_prioritized = true;
                    clone.m_centerFirst = false;
                    clone.m_unique = false;
                    clone.m_group = OutpostGroup;
                    clone.m_minDistanceFromSimilar = separation;
                    clone.m_groupMax = string.Empty;
                    clone.m_maxDistanceFromSimilar = 0f;
                    clone.m_inForest = false;
                    clone.m_minDistance = 0f;
                    clone.m_maxDistance = 0f;
                    clone.m_minDistanceFromCenter = 0f;
                    clone.m_maxDistanceFromCenter = 0f;
                    clone.m_minAltitude = MinimumAltitude;
                    clone.m_maxAltitude = MaximumAltitude;

                    zoneSystem.m_locations.Add(clone);
                    registered++;

                    if (_log != null)
                    {
                        _log.LogInfo("Registered Mountain Dvergr outpost " + sourceName
                            + " (quantity " + quantity + ", shared minimum separation "
                            + separation.ToString("0") + "m).");
                    }
                }

                if (_log != null)
                {
                    _log.LogInfo("Mountain Dvergr strongholds registered " + registered + "/"
                        + SourceLocationNames.Length + " vanilla guard-tower variants. Existing worlds require location regeneration or a new world for placement.");
                }
            }
            catch (Exception exception)
            {
                if (_log != null)
                {
                    _log.LogError("Mountain Dvergr outpost registration failed safely: " + exception);
                }
            }
        }

        /// <summary>
        /// Returns the first non-null entry whose prefab name matches exactly (ordinal,
        /// case-sensitive), or null when there is none.
        /// </summary>
        private static ZoneSystem.ZoneLocation FindLocationByPrefabName(List<ZoneSystem.ZoneLocation> locations, string prefabName)
        {
            return locations.Find(location =>
                location != null && string.Equals(location.m_prefabName, prefabName, StringComparison.Ordinal));
        }
    }

    internal static class MistTornadoSystem
    {
        /// <summary>
        /// Roots made by Create. Tick stops spawning while one is still alive.
        /// </summary>
        private static readonly List<GameObject> Active = new List<GameObject>();
        /// <summary>
        /// Only RGB is applied to materials; each material keeps its own alpha.
        /// </summary>
        private static readonly Color Blue = new Color(.35f, .7f, 1f, 1f);
        private static MonoBehaviour _host;
        private static ManualLogSource _log;
        /// <summary>
        /// Kept so Shutdown can stop the loop.
        /// </summary>
        private static Coroutine _loop;
        /// <summary>
        /// The world seen on the last tick. When it changes, live effects are cleared and the info
        /// log is allowed again.
        /// </summary>
        private static ZoneSystem _world;
        /// <summary>
        /// The earliest Time.time for the next spawn. Clear resets it to 0.
        /// </summary>
        private static float _next;
        private static bool _reported;

        internal static void Initialize(MonoBehaviour host, ManualLogSource log)
        {
            _host = host;
            _log = log;
            _loop = host.StartCoroutine(Run());
        }

        internal static void Shutdown()
        {
            if (_host != null && _loop != null)
            {
                _host.StopCoroutine(_loop);
            }
            _loop = null;
            Clear();
            _world = null;
        }

        /// <summary>
        /// Waits 2 s before every tick. Each tick's exception is caught, so one failure does not
        /// end the loop; this needs _log to be set.
        /// </summary>
        private static IEnumerator Run()
        {
            while (true)
            {
                yield return new WaitForSeconds(2f);
                try { Tick(); } catch (Exception exception) { _log.LogWarning("Mist tornado skipped: " + exception.Message); }
            }
        }

        /// <summary>
        /// Clears everything whenever the player is missing, dead, indoors, teleporting, or outside
        /// the Mistlands. Otherwise it spawns one effect when the cooldown and the one-effect cap
        /// allow.
        /// </summary>
        private static void Tick()
        {
            Player player = Player.m_localPlayer;
            ZoneSystem world = ZoneSystem.instance;
            if (player == null || player.IsDead() || player.InInterior() || player.IsTeleporting()
                || world == null || WorldGenerator.instance == null
                || WorldGenerator.instance.GetBiome(player.transform.position) != Heightmap.Biome.Mistlands)
            {
                Clear();
                return;
            }
            if (_world != world) { Clear(); _world = world; _reported = false; }
            // Destroyed Unity objects compare equal to null, so roots that removed themselves drop
            // out here.
            Active.RemoveAll(root => root == null);
            // Example: a spawn at t=100 sets _next to 108. The root destroys itself near t=106,
            // and the first tick at or after 108 may spawn again.
            if (Time.time < _next || Active.Count >= 1) { return; }
            // The cooldown is set before the ground search, so a failed search also waits 8 s.
            _next = Time.time + 8f;
            Vector3 point;
            if (!FindGround(player.transform.position, world, out point)) { return; }
            GameObject prefab = GetSwirlSource();
            if (prefab == null) { return; }
            Create(point, prefab, world);
            if (!_reported) { _log.LogInfo("Breathing Mist active: native attractor, one brief effect at a time; no ground damage."); _reported = true; }
        }

        /// <summary>
        /// Tries up to 8 random points in a ring 22–40 m from the player. A point is accepted if
        /// its zone is loaded, it is in the Mistlands, and its ground is at least 0.5 above water
        /// level; the result is lifted 0.2 above the ground.
        /// </summary>
        private static bool FindGround(Vector3 center, ZoneSystem world, out Vector3 point)
        {
            point = Vector3.zero;
            for (int leg = 0; leg < 8; leg++)
            {
                float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                float distance = UnityEngine.Random.Range(22f, 40f);
                Vector3 probe = center + new Vector3(Mathf.Cos(angle) * distance, 0f, Mathf.Sin(angle) * distance);
                float ground;
                if (!world.IsZoneLoaded(probe) || WorldGenerator.instance.GetBiome(probe) != Heightmap.Biome.Mistlands
                    || !world.GetGroundHeight(probe, out ground) || ground < world.m_waterLevel + .5f) { continue; }
                point = new Vector3(probe.x, ground + .2f, probe.z);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Follows item prefab, then ItemDrop, then attack projectile, then SpawnAbility, and
        /// returns null at the first missing link.
        /// </summary>
        private static SpawnAbility GetAbility()
        {
            GameObject spell = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("StaffRedTroll") : null;
            ItemDrop item = spell != null ? spell.GetComponent<ItemDrop>() : null;
            GameObject attack = item != null ? item.m_itemData.m_shared.m_attack.m_attackProjectile : null;
            return attack != null ? attack.GetComponent<SpawnAbility>() : null;
        }
        /// <summary>
        /// Returns the first enabled pre-spawn prefab that has the three children Create keeps,
        /// with a ParticleSystemForceField on "Attractor".
        /// </summary>
        private static GameObject GetSwirlSource()
        {
            SpawnAbility ability = GetAbility();
            if (ability == null || ability.m_preSpawnEffects == null || ability.m_preSpawnEffects.m_effectPrefabs == null) { return null; }
            foreach (EffectList.EffectData data in ability.m_preSpawnEffects.m_effectPrefabs)
            {
                if (!data.m_enabled || data.m_prefab == null || data.m_prefab.transform.Find("Fire Vortex") == null
                    || data.m_prefab.transform.Find("Magic Swirls") == null || data.m_prefab.transform.Find("Attractor") == null
                    || data.m_prefab.transform.Find("Attractor").GetComponent<ParticleSystemForceField>() == null) { continue; }
                return data.m_prefab;
            }
            return null;
        }

        private static void Create(Vector3 point, GameObject prefab, ZoneSystem world)
        {
            GameObject root = new GameObject("Bifrost_MistTornadoLocal");
            // The root stays inactive during assembly, so copied parts do not run before they are
            // stripped and recolored. Everything is switched on together at the end.
            root.SetActive(false);
            root.transform.position = point;
            try
            {
                GameObject visual = UnityEngine.Object.Instantiate(prefab, root.transform, false);
                // Places the vortex 30 m above the ground point.
                visual.transform.localPosition = new Vector3(0f, 30f, 0f);
                visual.transform.localRotation = Quaternion.identity;
                List<GameObject> remove = new List<GameObject>();
                foreach (Transform child in visual.transform)
                {
                    if (child.name != "Fire Vortex" && child.name != "Magic Swirls" && child.name != "Attractor") { remove.Add(child.gameObject); }
                }
                // Children are collected first because destroying them while looping over the
                // transform would change the enumeration.
                foreach (GameObject child in remove) { UnityEngine.Object.DestroyImmediate(child); }
                // Copied behaviours, colliders and rigidbodies are removed, so the visual is only
                // particles and renderers. Audio is muted, not removed.
                foreach (MonoBehaviour script in visual.GetComponentsInChildren<MonoBehaviour>(true)) { UnityEngine.Object.DestroyImmediate(script); }
                foreach (Collider collider in visual.GetComponentsInChildren<Collider>(true)) { UnityEngine.Object.DestroyImmediate(collider); }
                foreach (Rigidbody rigidbody in visual.GetComponentsInChildren<Rigidbody>(true)) { UnityEngine.Object.DestroyImmediate(rigidbody); }
                foreach (AudioSource source in visual.GetComponentsInChildren<AudioSource>(true)) { source.enabled = false; }
                // There are two timers: the root lives 6 s, and the visual child removes itself
                // sooner. For example, a pre-spawn delay of 2 gives 1.7 s, and 0.6 gives the 0.5
                // floor.
                MistTornadoLocalVisual owner = root.AddComponent<MistTornadoLocalVisual>();
                owner.Configure(world, 6f);
                float delay = Mathf.Max(.5f, GetAbility().m_preSpawnDelay - .3f);
                visual.AddComponent<MistTornadoLocalVisual>().Configure(world, delay);
                foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true))
                {
                    // Reading renderer.materials makes per-renderer material instances. The root
                    // owns them so its OnDestroy frees them.
                    foreach (Material material in renderer.materials)
                    {
                        owner.Own(material);
                        foreach (string property in new[] { "_Color", "_TintColor", "_EmissionColor", "_EmisColor" })
                        {
                            if (material.HasProperty(property)) { Color original = material.GetColor(property); material.SetColor(property, new Color(Blue.r, Blue.g, Blue.b, original.a)); }
                        }
                    }
                }
                foreach (ParticleSystem particles in visual.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystem.MainModule main = particles.main;
                    main.startColor = Blue;
                    ParticleSystem.ColorOverLifetimeModule fade = particles.colorOverLifetime;
                    if (fade.enabled)
                    {
                        Gradient gradient = new Gradient();
                        // Particles fade from white to blue at 30% to half-strength blue at the
                        // end, with alpha going from 1 to 0.
                        gradient.SetKeys(
                            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Blue, .3f), new GradientColorKey(Blue * .5f, 1f) },
                            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
                        fade.color = gradient;
                    }
                }
                GameObject demisterPrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("dverger_demister_large") : null;
                Demister native = demisterPrefab != null ? demisterPrefab.GetComponentInChildren<Demister>(true) : null;
                // The catch below destroys the partly built root, and Run logs the message as a
                // warning.
                if (native == null) { throw new InvalidOperationException("native demister unavailable"); }
                GameObject force = UnityEngine.Object.Instantiate(native.gameObject, root.transform, false);
                force.transform.localPosition = Vector3.zero;
                force.transform.localScale = Vector3.one;
                foreach (MonoBehaviour script in force.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    // Only Demister scripts are kept from the copied force-field object.
                    if (!(script is Demister)) { UnityEngine.Object.DestroyImmediate(script); }
                }
                foreach (Collider collider in force.GetComponentsInChildren<Collider>(true)) { UnityEngine.Object.DestroyImmediate(collider); }
                foreach (Renderer renderer in force.GetComponentsInChildren<Renderer>(true)) { renderer.enabled = false; }
                foreach (ParticleSystem particles in force.GetComponentsInChildren<ParticleSystem>(true)) { particles.Stop(true, UnityEngine.ParticleSystemStopBehavior.StopEmittingAndClear); }
                // Sets the copied demister's delay to zero and each force field's outer range to
                // 14.
                foreach (Demister demister in force.GetComponentsInChildren<Demister>(true)) { demister.m_disableForcefieldDelay = 0f; }
                foreach (ParticleSystemForceField field in force.GetComponentsInChildren<ParticleSystemForceField>(true))
                {
                    field.enabled = true;
                    field.endRange = 14f;
                }
                // Added before activation, so the next Tick counts it against the cap.
                Active.Add(root);
                root.SetActive(true);
                visual.SetActive(true);
                force.SetActive(true);
                foreach (ParticleSystem particles in visual.GetComponentsInChildren<ParticleSystem>(true)) { particles.Play(); }
            }
            catch
            {
                root.SetActive(false);
                UnityEngine.Object.Destroy(root);
                throw;
            }
        }

        /// <summary>
        /// Resetting _next lets the next eligible tick spawn right away.
        /// </summary>
        private static void Clear()
        {
            foreach (GameObject root in Active)
            {
                if (root == null) { continue; }
                root.SetActive(false);
                UnityEngine.Object.Destroy(root);
            }
            Active.Clear();
            _next = 0f;
        }
    }

    /// <summary>
    /// Attached twice per effect: to the root with a 6 s lifetime and material ownership, and to
    /// the visual child with a shorter lifetime.
    /// </summary>
    internal sealed class MistTornadoLocalVisual : MonoBehaviour
    {
        private readonly List<Material> _materials = new List<Material>();
        private ZoneSystem _world;
        private float _expires;

        /// <summary>
        /// Until this runs, _expires is 0, so the first Update destroys the object.
        /// </summary>
        internal void Configure(ZoneSystem world, float lifetime) { _world = world; _expires = Time.time + lifetime; }
        internal void Own(Material material) { _materials.Add(material); }
        /// <summary>
        /// Keeps the object while time remains, the world is unchanged, and the local player is
        /// alive in the Mistlands. Otherwise it deactivates and destroys the object on this frame.
        /// </summary>
        private void Update()
        {
            Player player = Player.m_localPlayer;
            if (Time.time < _expires && _world == ZoneSystem.instance && player != null && !player.IsDead()
                && WorldGenerator.instance != null && WorldGenerator.instance.GetBiome(player.transform.position) == Heightmap.Biome.Mistlands) { return; }
            gameObject.SetActive(false);
            UnityEngine.Object.Destroy(gameObject);
        }
        /// <summary>
        /// Frees the material instances passed to Own; only the root's component receives any.
        /// </summary>
        private void OnDestroy()
        {
            foreach (Material material in _materials) { if (material != null) { UnityEngine.Object.Destroy(material); } }
        }
    }
}
