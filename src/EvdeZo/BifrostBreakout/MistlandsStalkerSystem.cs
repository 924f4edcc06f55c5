/*
 * Stages a local-only figure in the Mistlands biome that the player glimpses at the edge of the
 * view. A repeating coroutine, or a console command, copies the Wraith prefab's visual child and
 * strips it down to mesh and animation. It places the copy near an active demister's clearing, or
 * on a ring around the player, and hands it to a MistShadowWatcher. MistlandsStalkerSystem tracks
 * the one staged watcher in _active. The watcher fades itself in, dissolves on approach, direct
 * gaze, leaving the biome or timeout, and clears _active through Finished when destroyed.
 * MistShadowRules holds the thresholds both classes share, and a Harmony prefix zeroes the timer
 * field of Odins tagged with TemplateId.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace EvdeZo.BifrostBreakout
{
    internal static class MistlandsStalkerSystem
    {
        internal const string WatcherPrefabName = "Wraith";
        internal const string FadeShaderSourcePrefab = "odin";
        internal const string TemplateId = "Bifrost_Mistlands_Odin";
        internal const string TestCommand = "bifrost_shadow_test";
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _debugLogging;
        private static ManualLogSource _log;
        /// <summary>
        /// The watcher currently staged, or null. Automatic skips while it is set, and RunTest
        /// cancels it before staging another.
        /// </summary>
        private static MistShadowWatcher _active;
        /// <summary>
        /// Keeps the console command from being registered twice if Initialize runs again.
        /// </summary>
        private static bool _commandRegistered;
        private static BaseUnityPlugin _host;
        private static Coroutine _loop;
        /// <summary>
        /// False before Initialize and after Shutdown, because the config entry is null then.
        /// </summary>
        internal static bool Enabled { get { return _enabled != null && _enabled.Value; } }

        internal static void Initialize(BaseUnityPlugin plugin, ManualLogSource log, ConfigEntry<bool> enabled, ConfigEntry<bool> debugLogging)
        {
            _enabled = enabled; _debugLogging = debugLogging; _log=log; _host=plugin;
            if (!_commandRegistered)
            {
                // The command handler passes its own terminal, so feedback is printed only for
                // manual runs; the automatic loop passes null.
                new Terminal.ConsoleCommand(TestCommand, "Stage one local Mistlands shadow watcher; close the console to start the glimpse.", args => RunTest(args.Context), true, false, false, false, false, false, null, false, false, false);
                _commandRegistered = true;
            }
            // The handle is kept so Shutdown can stop this coroutine on the same plugin that
            // started it.
            _loop = plugin.StartCoroutine(Automatic());
            if (_log != null) _log.LogInfo("Stalker ready: local Wraith silhouette, 25% per 30s in Mistlands.");
        }

        private static IEnumerator Automatic()
        {
            while (true)
            {
                // The wait comes first, so the first attempt happens 30 s after Initialize, and
                // every pass costs a full interval whether or not it spawns.
                yield return new WaitForSeconds(MistShadowRules.AttemptInterval);
                Player player = Player.m_localPlayer;
                // The roll is drawn only when every earlier check passes. MayAppear accepts rolls
                // below 25 out of [0,100), a 25% chance: 24.9 spawns, 25.0 does not.
                if (!Enabled || _active!=null || player == null || player.IsDead() || player.InInterior() || player.IsTeleporting() || Console.IsVisible() || ZNetScene.instance == null || ZoneSystem.instance == null || Heightmap.FindBiome(player.transform.position) != Heightmap.Biome.Mistlands || !MistShadowRules.MayAppear(UnityEngine.Random.Range(0f,100f))) continue;
                // An exception escaping an iterator would end the coroutine, so it is caught here
                // to keep the loop alive.
                try { RunTest(null); }
                catch (Exception e) { if (_log != null) _log.LogWarning("Stalker automatic attempt skipped safely: " + e.Message); }
            }
        }

        private static void RunTest(Terminal terminal)
        {
            Player player = Player.m_localPlayer;
            Camera camera = Camera.main;
            if (!Enabled || player == null || player.IsDead() || camera == null || ZoneSystem.instance == null || ZNetScene.instance == null || Heightmap.FindBiome(player.transform.position) != Heightmap.Biome.Mistlands)
            {
                if (terminal != null) terminal.AddString("Stalker test requires an enabled feature and a living player outdoors in Mistlands.");
                return;
            }
            // Only the prefab's "Visual" child is copied, not the prefab root. The fade shader is
            // borrowed from the first skinned renderer under the odin prefab, inactive children
            // included.
            GameObject watcherPrefab = ZNetScene.instance.GetPrefab(WatcherPrefabName);
            Transform watcherVisualRoot = watcherPrefab != null ? watcherPrefab.transform.Find("Visual") : null;
            GameObject watcher = watcherVisualRoot != null ? watcherVisualRoot.gameObject : null;
            GameObject faceSource = ZNetScene.instance.GetPrefab(FadeShaderSourcePrefab);
            Renderer faceRenderer = faceSource != null ? faceSource.GetComponentInChildren<SkinnedMeshRenderer>(true) : null;
            Shader fadeShader = faceRenderer != null && faceRenderer.sharedMaterial != null ? faceRenderer.sharedMaterial.shader : null;
            Vector3 position;
            string description;
            // TryPlace runs only when both assets were found, so the message below can tell an
            // asset failure from a placement failure.
            if (watcher == null || fadeShader == null || !TryPlace(player, camera, out position, out description))
            {
                string why = watcher == null || fadeShader == null ? "vanilla Wraith visual/fade material unavailable" : "no suitable visible candidate; try open ground with a Wisplight";
                if (terminal != null) terminal.AddString("Stalker test: " + why + ".");
                if (_debugLogging.Value && _log != null) _log.LogInfo("Stalker placement failed: " + why + ".");
                return;
            }
            if (_active != null) _active.Cancel();
            // The holder starts inactive, so the cloned components get no Awake or OnEnable before
            // they are stripped and the watcher is configured.
            GameObject holder = new GameObject("Bifrost_LocalShadowWatcher");
            holder.SetActive(false);
            try
            {
                GameObject shadow = UnityEngine.Object.Instantiate(watcher, holder.transform, false);
                shadow.name="Bifrost_MistShadowVisual";
                shadow.tag="Untagged";
                shadow.transform.localPosition = Vector3.zero;
                shadow.transform.localRotation = Quaternion.identity;
                // DestroyImmediate is used because Destroy is deferred to the end of the frame,
                // and the check below would still find the components.
                foreach (MonoBehaviour behaviour in shadow.GetComponentsInChildren<MonoBehaviour>(true)) UnityEngine.Object.DestroyImmediate(behaviour);
                foreach (Collider collider in shadow.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(collider);
                foreach (Rigidbody body in shadow.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(body);
                foreach (Animator animator in shadow.GetComponentsInChildren<Animator>(true))
                {
                    // Root motion is off so animation cannot drift the figure from its chosen
                    // spot. AlwaysAnimate keeps it animating even though it stands at the edge of
                    // the view.
                    animator.applyRootMotion=false;
                    animator.cullingMode=AnimatorCullingMode.AlwaysAnimate;
                }
                foreach (ParticleSystem particles in shadow.GetComponentsInChildren<ParticleSystem>(true)) particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                foreach (Light light in shadow.GetComponentsInChildren<Light>(true)) light.enabled=false;
                // A last check before showing anything; the throw lands in the catch below, which
                // discards the holder.
                if (shadow.GetComponentInChildren<ZNetView>(true)!=null || shadow.GetComponentInChildren<Character>(true)!=null || shadow.GetComponentInChildren<Odin>(true)!=null || shadow.GetComponentInChildren<Collider>(true)!=null) throw new InvalidOperationException("Local watcher retained a network, Character, Odin or collider component.");
                holder.transform.position = position;
                // Y is zeroed so the figure turns toward the player without tilting. TryPlace
                // keeps candidates over 9 m away and within 4 m in height, so the flat vector is
                // at least about 8 m long and never zero.
                Vector3 lookHorizontal = player.transform.position - position;
                lookHorizontal.y=0f;
                holder.transform.rotation = Quaternion.LookRotation(lookHorizontal.normalized);
                _active = holder.AddComponent<MistShadowWatcher>();
                // The staging distance sets the approach threshold: 80% of it, clamped to 8–12 m.
                _active.Configure(player, _log, Vector3.Distance(position, player.transform.position), fadeShader, _debugLogging.Value);
                // Activation starts the watcher's Update and wakes the remaining animators and
                // renderers.
                holder.SetActive(true);
                // The watcher may first be instantiated while the menu is open. Evaluate only the
                // local animation/skin once so the silhouette exists before the delayed despawn check.
                foreach (Animator animator in shadow.GetComponentsInChildren<Animator>(true)) if (animator.enabled && animator.runtimeAnimatorController!=null) animator.Update(0f);
                if (terminal != null) terminal.AddString("Stalker staged. Close console, keep your current view, and glance to its edge.");
                if (_debugLogging.Value && _log != null) _log.LogInfo("Stalker staged: " + description + ", distance=" + Vector3.Distance(position, player.transform.position).ToString("0.0") + "m, position=" + position + "; local only; timer waits for console close.");
            }
            catch (Exception e)
            {
                holder.SetActive(false);
                // Destroy is deferred, so deactivating first hides the holder at once.
                UnityEngine.Object.Destroy(holder);
                if (terminal != null) terminal.AddString("Stalker visual could not be prepared; see Bifrost log.");
                if (_log != null) _log.LogError("Stalker preparation failed: " + e);
            }
        }

        /// <summary>
        /// Tries 24 points around an anchor in the camera's horizontal direction and keeps the
        /// best-scoring one that passes terrain, screen-band and occlusion checks. It fails when no
        /// point qualifies or every accepted point has its head in mist.
        /// </summary>
        private static bool TryPlace(Player player, Camera camera, out Vector3 position, out string description)
        {
            position = Vector3.zero; description = "";
            // Prefer the nearby forest-side edge of an active clearing. Without a demister,
            // use a fixed ring around the player.
            Demister bestDemister=null;
            float bestDemisterDistance=float.PositiveInfinity;
            foreach (Demister candidate in Demister.GetDemisters())
            {
                if (candidate==null||candidate.m_forceField==null||!candidate.m_forceField.enabled||!candidate.gameObject.activeInHierarchy)continue;
                float demisterDistance=Vector3.Distance(candidate.transform.position,player.transform.position);
                // Picks the nearest enabled, active demister within 10 m of the player.
                if(demisterDistance<10f&&demisterDistance<bestDemisterDistance){bestDemister=candidate;bestDemisterDistance=demisterDistance;}
            }
            Vector3 anchor = bestDemister!=null ? bestDemister.transform.position : player.transform.position;
            // With a demister the ring sits just inside its force field: endRange 10 gives 9.25 m,
            // clamped to 4–22. Without one it is 12 m, and 10.5 m for the second half of the
            // candidates.
            float spawnRing = bestDemister!=null ? Mathf.Clamp(bestDemister.m_forceField.endRange-0.75f,4f,22f) : 12f;
            Vector3 cameraFlat = camera.transform.forward; cameraFlat.y=0f;
            // Looking nearly straight up or down leaves no usable horizontal direction, so
            // placement gives up.
            if (cameraFlat.sqrMagnitude < 0.01f) return false;
            cameraFlat.Normalize();
            float bestScore=float.NegativeInfinity;
            int visibilityMask=VisibilityMask();
            // Alternate sides of the view direction and widen the angle across candidates.
            for (int i=0;i<24;i++)
            {
                // Sides alternate and the angle widens every pair: i=0 gives -22°, i=1 +22°, i=2
                // -27°, up to i=11 at +47°. From i=12 the angles repeat on the smaller ring.
                float angle=(i % 2==0 ? -1f : 1f)*(22f+(i/2%6)*5f);
                float radius=spawnRing-(i>=12?1.5f:0f);
                Vector3 candidate=anchor + Quaternion.AngleAxis(angle,Vector3.up)*cameraFlat*radius;
                // Snaps the candidate to ground height and reports the ground normal and biome
                // there.
                ZoneSystem.instance.GetGroundData(ref candidate,out Vector3 normal,out Heightmap.Biome biome,out _,out _);
                // Rejects other biomes, slopes steeper than about 45° (normal.y < 0.7), ground
                // within 0.5 m of water level, and points more than 4 m above or below the player.
                if(biome!=Heightmap.Biome.Mistlands||normal.y<0.7f||candidate.y<=ZoneSystem.instance.m_waterLevel+0.5f||Mathf.Abs(candidate.y-player.transform.position.y)>4f)continue;
                float currentDistance=Vector3.Distance(candidate,player.transform.position);
                // Never spawn directly under the observer merely to reduce the first approach.
                if(currentDistance<=MistShadowRules.ApproachDistance(currentDistance)+1f)continue;
                // 1.6 m is the face height, also used by the watcher's gaze test.
                Vector3 face=candidate+Vector3.up*1.6f;
                Vector3 viewport=camera.WorldToViewportPoint(face);
                // Only points in front of the camera, in the left or right band of the screen,
                // outside the central 20% and the outer 12% on each side.
                if(!MistShadowRules.InSideBand(viewport.x,viewport.y,viewport.z))continue;
                // The candidate is rejected if the camera's line to the face is blocked, or if a
                // 0.3 m capsule from 0.5 m to face height overlaps scenery, so the figure is
                // neither hidden nor embedded.
                if(Physics.Linecast(camera.transform.position,face,visibilityMask,QueryTriggerInteraction.Ignore)||Physics.CheckCapsule(candidate+Vector3.up*.5f,face,.3f,visibilityMask,QueryTriggerInteraction.Ignore))continue;
                bool inMist=ParticleMist.IsInMist(face);
                // Penalize candidates whose head is inside the mist.
                float score=(inMist?-20f:0f) - Mathf.Abs(Mathf.Abs(viewport.x-0.5f)-0.25f)*10f + Mathf.Clamp(candidate.y-player.transform.position.y,0f,2f);
                if(score>bestScore)
                {
                    bestScore=score;position=candidate;
                    description=(bestDemister!=null?"clearing-edge":"no nearby demister; 10.5-12m fallback")+", headInMist="+inMist+", viewportX="+viewport.x.ToString("0.00");
                }
            }
            // Without mist a score stays at or above -1.5, and with mist it is at most -18.
            // Success therefore means at least one accepted point has its head out of the mist.
            return bestScore>-10f;
        }
        private static int VisibilityMask()
        {
            // Character layers are excluded so they do not block the line from camera to a candidate.
            int mask=Physics.DefaultRaycastLayers;
            foreach(string name in new[]{"character","character_net","character_ghost"})
            {
                int layer=LayerMask.NameToLayer(name);
                // Layer names that do not exist return -1 and are skipped.
                if(layer>=0)mask&=~(1<<layer);
            }
            return mask;
        }
        /// <summary>
        /// ReferenceEquals keeps a stale watcher being destroyed from clearing a newer one staged
        /// after it.
        /// </summary>
        internal static void Finished(MistShadowWatcher watcher) { if (ReferenceEquals(_active, watcher)) _active = null; }

        internal static void Shutdown()
        {
            // Cancel's Destroy is deferred, so _active is cleared later through OnDestroy and
            // Finished. Nulling _enabled also makes any surviving watcher cancel itself in Update.
            if (_active != null) _active.Cancel();
            if (_host != null && _loop != null) _host.StopCoroutine(_loop);
            _host=null;_loop=null;_enabled=null;_debugLogging=null;_log=null;
        }
    }

    internal static class MistShadowRules
    {
        internal const float Lifetime = 6f;
        internal const float Grace = 1f;
        internal const float GazeDwell = 0.45f;
        internal const float FadeDuration = 0.45f;
        internal const float AttemptInterval = 30f;
        internal static bool MayAppear(float roll) { return roll < 25f; }
        internal static float ApproachDistance(float initialDistance)
        {
            // 80% of the initial distance, kept between 8 and 12 metres.
            return Math.Min(12f, Math.Max(8f, initialDistance*.8f));
        }
        internal static bool InSideBand(float x,float y,float z)
        {
            // Keep the first glance outside the direct view and away from screen center.
            return z > 0f && y>0.12f && y<0.9f && ((x>0.12f && x<0.4f) || (x>0.6f && x<0.88f));
        }
        /// <summary>
        /// Leaving the biome, getting closer than the approach distance, or reaching the 6 s
        /// lifetime vanish at once. Gaze counts only after the 1 s grace and only once it has built
        /// up to 0.45 s.
        /// </summary>
        internal static bool ShouldVanish(float age, float distance, float approachDistance, float gaze, bool inMistlands)
        {
            if (!inMistlands) return true;
            if (distance < approachDistance || age >= Lifetime) return true;
            return age >= Grace && gaze >= GazeDwell;
        }
    }

    internal sealed class MistShadowWatcher : MonoBehaviour
    {
        private Player _player;
        private ManualLogSource _log;
        private float _createdAt;
        /// <summary>
        /// -1 until the console has been closed and the glimpse has started.
        /// </summary>
        private float _startedAt=-1f;
        /// <summary>
        /// -1 until the dissolve begins; afterwards it holds the time the dissolve began.
        /// </summary>
        private float _fadingAt = -1f;
        private float _gaze;
        private float _approachDistance;
        private readonly List<Material> _materials = new List<Material>();
        /// <summary>
        /// The zone system at staging time; a different instance later means the world changed.
        /// </summary>
        private ZoneSystem _world;
        private bool _debug;

        internal void Configure(Player player, ManualLogSource log, float initialDistance, Shader fadeShader, bool debug)
        {
            _player=player; _debug=debug; _log=log; _createdAt = Time.time; _world = ZoneSystem.instance;
            _approachDistance=MistShadowRules.ApproachDistance(initialDistance);
            // A throw from Configure propagates to the catch in RunTest, so an unexpected
            // shader leaves no visible figure behind. It is checked before any material is
            // copied, since OnDestroy never runs on the never-activated holder.
            if(fadeShader.name!="Standard TwoSided" && fadeShader.name!="Standard") throw new InvalidOperationException("Unverified watcher fade shader: "+fadeShader.name);
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
            {
                if(renderer is ParticleSystemRenderer) { renderer.enabled=false; continue; }
                // Reading renderer.materials gives this renderer its own material copies. They are
                // collected so opacity can be driven and so OnDestroy can destroy them.
                foreach (Material copied in renderer.materials)
                {
                    if (copied == null) continue;
                    _materials.Add(copied);
                    copied.shader=fadeShader;
                    copied.SetColor("_Color", new Color(.06f,.04f,.08f,1f));
                    copied.SetColor("_EmissionColor", Color.black);
                    copied.SetFloat("_Metallic", 0f);
                    copied.SetFloat("_Glossiness", 0f);
                    // These settings put the Standard shader into alpha blending with depth writes
                    // off and the transparent render queue, so the alpha of _Color controls
                    // visibility.
                    copied.SetFloat("_Mode", 2);
                    copied.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                    copied.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                    copied.SetInt("_ZWrite", 0);
                    copied.DisableKeyword("_ALPHATEST_ON");copied.DisableKeyword("_ALPHAPREMULTIPLY_ON");copied.EnableKeyword("_ALPHABLEND_ON");
                    copied.renderQueue = 3000;
                }
            }
            if(_materials.Count==0) throw new InvalidOperationException("Watcher has no render materials.");
            // Starts fully transparent; Update fades it in.
            SetOpacity(0f);
        }

        private void Update()
        {
            // Cancels on a disabled feature, a world change, a different or dead local player, or
            // a missing scene.
            if (!MistlandsStalkerSystem.Enabled || _world!=ZoneSystem.instance || _player==null || Player.m_localPlayer!=_player || ZNetScene.instance==null || _player.IsDead()) { Cancel(); return; }
            // The glimpse starts once the console is closed; give up if it stays open too long.
            if(_startedAt<0f)
            {
                // While the console stays open the glimpse waits, but for no longer than 30 s
                // after staging.
                if(Console.IsVisible()) { if(Time.time-_createdAt>MistShadowRules.AttemptInterval) Cancel(); return; }
                _startedAt=Time.time; if(_debug && _log!=null)_log.LogInfo("Stalker glimpse started; six-second maximum, one-second gaze grace; approach fade at "+_approachDistance.ToString("0.0")+"m.");
            }
            float age=Time.time-_startedAt;
            if (_fadingAt < 0f)
            {
                Camera camera=Camera.main; Vector3 viewport=camera!=null?camera.WorldToViewportPoint(transform.position+Vector3.up*1.6f):Vector3.zero;
                // A direct look means the face is within 0.07 of screen centre horizontally and
                // 0.22 vertically.
                bool faceGaze=viewport.z>0f && Mathf.Abs(viewport.x-.5f)<.07f && Mathf.Abs(viewport.y-.5f)<.22f;
                // Gaze must be unbroken: one frame off-centre, or any frame before the grace ends,
                // resets it to zero.
                _gaze=(age>=MistShadowRules.Grace && faceGaze) ? _gaze+Time.deltaTime : 0f;
                float distance=Vector3.Distance(_player.transform.position,transform.position);
                bool inMist=Heightmap.FindBiome(_player.transform.position)==Heightmap.Biome.Mistlands;
                if(MistShadowRules.ShouldVanish(age,distance,_approachDistance,_gaze,inMist))
                {
                    _fadingAt=Time.time;
                    if(_debug && _log!=null)_log.LogInfo("Stalker dissolving: "+(!inMist?"left Mistlands":distance<_approachDistance?"approached":_gaze>=MistShadowRules.GazeDwell?"direct gaze":"lifetime"));
                }
            }
            // The figure fades in over 0.25 s (age 0.1 gives 0.4). The dissolve starts from 1 and
            // falls over 0.45 s, so 0.225 s in gives 0.5.
            float opacity = _fadingAt < 0f ? Mathf.Clamp01(age / 0.25f) : 1f - (Time.time-_fadingAt) / MistShadowRules.FadeDuration;
            SetOpacity(Mathf.Clamp01(opacity));
            // The unclamped value is tested, so the watcher removes itself once the full dissolve
            // time has passed.
            if (opacity <= 0f && _fadingAt >= 0f) Cancel();
        }

        private void SetOpacity(float opacity)
        {
            foreach (Material material in _materials)
            {
                // Only alpha is replaced, so the tint set in Configure is kept.
                Color color = material.GetColor("_Color");
                color.a=opacity;
                material.SetColor("_Color", color);
            }
        }

        internal void Cancel()
        {
            // Deactivating hides the figure and stops Update at once, since Destroy takes effect
            // only at the end of the frame.
            gameObject.SetActive(false);
            Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // Destroys the per-renderer material copies made in Configure, then releases the slot
            // in MistlandsStalkerSystem.
            foreach (Material material in _materials) if (material != null) Destroy(material);
            MistlandsStalkerSystem.Finished(this);
        }
    }

    // Odins spawned from this template get their lifetime reset to zero.
    [HarmonyPatch(typeof(Odin), "Update")]
    internal static class MistlandsOdinLifetimePatch
    {
        /// <summary>
        /// Harmony fills the two parameters from the Odin instance's m_nview and m_ttl fields. The
        /// ref lets the prefix overwrite the timer before Update runs.
        /// </summary>
        private static void Prefix(ZNetView ___m_nview,ref float ___m_ttl)
        {
            // Only the owning client changes the timer, and only for a valid network view.
            if(___m_nview==null || !___m_nview.IsValid() || !___m_nview.IsOwner()) return;
            ZDO zdo=___m_nview.GetZDO();
            // A missing key reads as the empty default, so only Odins whose ZDO carries this
            // template id are affected.
            if(zdo!=null && zdo.GetString(NativeWorldSpawnerSystem.SpawnTemplateIdKey,"")==MistlandsStalkerSystem.TemplateId) ___m_ttl=0f;
        }
    }
}
