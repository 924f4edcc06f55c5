/*
 * Runs a one-time, server-side collapse of a Sky Leviathan encounter and records each stage as a
 * world global key, so the result survives reloads. TryBegin marks the encounter as started and
 * adds it to the in-memory active set. It then launches CollapseSequence, which destroys the
 * leviathan, plays the Trollstav staff effects and applies a radial damage blast. After timed
 * waits the sequence spawns copper rocks, removes the support and drops Elder Bark. Each stage
 * checks and sets its own key, so RecoverIfNeeded can replay only the unfinished stages when no
 * sequence is running. The altar encounter also honours fixed legacy world keys.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace EvdeZo.BifrostBreakout
{
    internal static class SkyLeviathanCollapseSystem
    {
        /// <summary>
        /// Fixed world keys that are checked only as fallbacks for the altar encounter token, in
        /// HasStarted and HasState. Every other encounter relies only on the per-token keys built
        /// by StateKey.
        /// </summary>
        internal const string CollapseStartedWorldKey = "bifrost_sky_leviathan_collapse_started";
        internal const string CopperCreatedWorldKey = "bifrost_sky_leviathan_copper_created";
        internal const string SupportRemovedWorldKey = "bifrost_sky_leviathan_support_removed";
        internal const string BarkCreatedWorldKey = "bifrost_sky_leviathan_bark_created";
        internal const string CollapseCompletedWorldKey = "bifrost_sky_leviathan_collapse_completed";
        /// <summary>
        /// ZDO bool markers written on spawned rocks and bark. Together with EncounterKey, they tie
        /// each object to the encounter that produced it.
        /// </summary>
        internal const string CopperRockMarkerKey = "Bifrost.SkyLeviathanCopperRock";
        internal const string BarkMarkerKey = "Bifrost.SkyLeviathanBark";
        internal const string CopperRockPrefabName = "MineRock_Copper";
        internal const string BarkPrefabName = "ElderBark";
        /// <summary>
        /// Reward totals: 5 copper rocks, and 4 stacks of 10, giving the 40 Elder Bark reported in
        /// the completion log.
        /// </summary>
        internal const int CopperRockCount = 5;
        internal const int BarkStackCount = 4;
        internal const int BarkPerStack = 10;
        /// <summary>
        /// Copper appears at max(6, meteor delay) seconds after the start, and support removal
        /// follows 24 s later. That makes 30 s in total whenever the meteor delay is 6 s or less.
        /// </summary>
        internal const float CopperDelaySeconds = 6f;
        internal const float SupportDelaySeconds = 24f;
        internal const float MeteorBlastRadius = 42f;
        internal const float MeteorBlastDamage = 10000f;
        /// <summary>
        /// SpawnCopperRocks reads indices 1 through CopperRockCount. CopperRockCount must therefore
        /// stay at 6 or below, or the loop indexes past the end of this array.
        /// </summary>
        private static readonly Vector3[] ImpactOffsets =
        {
            new Vector3(0f, 0f, 0f),
            new Vector3(7f, 0f, 2f),
            new Vector3(-6f, 0f, 4f),
            new Vector3(4f, 0f, -7f),
            new Vector3(-8f, 0f, -5f),
            new Vector3(12f, 0f, -1f),
            new Vector3(-12f, 0f, 1f)
        };

        /// <summary>
        /// Tokens whose CollapseSequence is running in this process. The set is not persisted, and
        /// RecoverIfNeeded consults it so it does not replay stages a live sequence is still
        /// performing.
        /// </summary>
        private static readonly HashSet<string> ActiveSequences = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Clears only the in-memory set; the global keys stay. After this, any encounter that
        /// started but did not finish becomes eligible for RecoverIfNeeded.
        /// </summary>
        internal static void ResetRuntimeState()
        {
            ActiveSequences.Clear();
        }

        internal static bool IsSequenceActive(string encounterToken)
        {
            return !string.IsNullOrEmpty(encounterToken) && ActiveSequences.Contains(encounterToken);
        }

        /// <summary>
        /// Builds the per-encounter global key with colons replaced by underscores. For example,
        /// token "a:b" with suffix "copper_created" gives "bifrost_skygrave_a_b_copper_created".
        /// The token must be non-null, because Replace is called on it.
        /// </summary>
        private static string StateKey(string encounterToken, string suffix)
        {
            return "bifrost_skygrave_" + encounterToken.Replace(':', '_') + "_" + suffix;
        }

        /// <summary>
        /// Returns false when there is no ZoneSystem or no token. Otherwise it returns true if the
        /// per-token started key is set, or, for the altar token only, if the legacy world key is
        /// set.
        /// </summary>
        internal static bool HasStarted(string encounterToken)
        {
            if (ZoneSystem.instance == null || string.IsNullOrEmpty(encounterToken))
            {
                return false;
            }

            if (ZoneSystem.instance.GetGlobalKey(StateKey(encounterToken, "collapse_started")))
            {
                return true;
            }

            // Preserve the first published collapse for already-discovered worlds.
            return encounterToken == SkyLeviathanPrototypeSystem.AltarEncounterToken && ZoneSystem.instance.GetGlobalKey(CollapseStartedWorldKey);
        }

        /// <summary>
        /// Only the server that owns the leviathan's view can start a collapse. When the ZDO has no
        /// EncounterKey, the token defaults to the altar token. The support anchor falls back to
        /// the ground under the leviathan. The started key and the active entry are written before
        /// the coroutine launches, so a repeat call for the same token returns at the HasStarted
        /// check.
        /// </summary>
        internal static void TryBegin(GameObject leviathan, ZNetView view, ZDO zdo, ManualLogSource log)
        {
            if (leviathan == null || view == null || zdo == null || ZNet.instance == null ||
                !ZNet.instance.IsServer() || !view.IsOwner() || ZoneSystem.instance == null ||
                ZNetScene.instance == null)
            {
                return;
            }

            string encounterToken = zdo.GetString(SkyLeviathanPrototypeSystem.EncounterKey, SkyLeviathanPrototypeSystem.AltarEncounterToken);
            if (HasStarted(encounterToken))
            {
                return;
            }

            Vector3 origin = leviathan.transform.position;
            Vector3 supportAnchor = zdo.GetVec3(SkyLeviathanPrototypeSystem.EncounterAnchorKey, GroundBelow(origin));
            ZoneSystem.instance.SetGlobalKey(StateKey(encounterToken, "collapse_started"));
            ActiveSequences.Add(encounterToken);
            log?.LogWarning("Skygrave " + encounterToken + " destructive collapse started at " + Format(origin) + ".");
            SkyLeviathanPrototypeSystem.StartServerRoutine(CollapseSequence(leviathan, view, encounterToken, supportAnchor, origin, log));
        }

        /// <summary>
        /// Restores the final state of a collapse that has started but has no running sequence in
        /// this process. Each stage runs only if its key is missing, and the stage methods re-check
        /// their keys themselves. The completed key is set at the end.
        /// </summary>
        internal static IEnumerator RecoverIfNeeded(string encounterToken, Vector3 supportPosition, Vector3 leviathanPosition, ManualLogSource log)
        {
            if (!HasStarted(encounterToken) || IsSequenceActive(encounterToken))
            {
                yield break;
            }

            SkyLeviathanPrototypeSystem.RemoveCollapsedLeviathan(encounterToken);
            if (!HasState(encounterToken, "copper_created", CopperCreatedWorldKey))
            {
                SpawnCopperRocks(encounterToken, leviathanPosition, log);
            }

            // Splits the work across two frames: copper spawning happens before this yield, and
            // support removal and bark after it.
            yield return null;

            if (!HasState(encounterToken, "support_removed", SupportRemovedWorldKey))
            {
                RemoveSupport(encounterToken, supportPosition, log);
            }

            if (!HasState(encounterToken, "bark_created", BarkCreatedWorldKey))
            {
                SpawnBark(encounterToken, supportPosition, log);
            }

            SetState(encounterToken, "collapse_completed");
            log?.LogInfo("Recovered the persistent final state of collapsed Skygrave " + encounterToken + ".");
        }

        /// <summary>
        /// Runs the timed collapse. The try/finally removes the token from ActiveSequences once the
        /// steps finish or one of them throws, which lets recovery take over later.
        /// </summary>
        private static IEnumerator CollapseSequence(GameObject leviathan, ZNetView view, string encounterToken, Vector3 supportPosition, Vector3 origin, ManualLogSource log)
        {
            try
            {
                Vector3 impactCenter = GroundBelow(origin);
                float meteorDelay = BeginTrollstavEffects(impactCenter, log);
                if (view != null && view.IsValid())
                {
                    if (!view.IsOwner())
                    {
                        // Ownership is claimed first so that this peer owns the view when it
                        // destroys the leviathan through ZNetScene.
                        view.ClaimOwnership();
                    }

                    ZNetScene.instance.Destroy(leviathan);
                }

                // Superimpose the Leviathan's existing visible Trollstav/Tick presentation over
                // its gameplay radius, but never instantiate Troll_Summoned or its native AOE.
                if (meteorDelay > 0f)
                {
                    yield return new WaitForSeconds(meteorDelay);
                }

                CompleteTrollstavEffects(impactCenter, log);
                ApplyMeteorBlast(impactCenter, log);
                // Only the remainder of the 6-second copper delay is waited here. With a meteor
                // delay of 2 s, the wait is 4 s more; with a meteor delay of 8 s, there is no
                // extra wait.
                float copperDelay = Mathf.Max(0f, CopperDelaySeconds - meteorDelay);
                if (copperDelay > 0f)
                {
                    yield return new WaitForSeconds(copperDelay);
                }

                SpawnCopperRocks(encounterToken, origin, log);
                yield return new WaitForSeconds(SupportDelaySeconds);

                RemoveSupport(encounterToken, supportPosition, log);
                SpawnBark(encounterToken, supportPosition, log);

                SetState(encounterToken, "collapse_completed");
                log?.LogWarning("Skygrave " + encounterToken + " collapse completed: the island became " +
                    CopperRockCount + " mineable copper rocks and the infested-tree support became " +
                    (BarkStackCount * BarkPerStack) + " Elder Bark.");
            }
            finally
            {
                ActiveSequences.Remove(encounterToken);
            }
        }

        internal static bool IsCompleted(string encounterToken)
        {
            return HasState(encounterToken, "collapse_completed", CollapseCompletedWorldKey);
        }

        /// <summary>
        /// The legacy key is consulted only for the altar token, and a null or empty legacyKey
        /// disables that fallback. Without a ZoneSystem, every state reads as unset.
        /// </summary>
        private static bool HasState(string encounterToken, string suffix, string legacyKey)
        {
            if (ZoneSystem.instance == null)
            {
                return false;
            }

            if (ZoneSystem.instance.GetGlobalKey(StateKey(encounterToken, suffix)))
            {
                return true;
            }

            return encounterToken == SkyLeviathanPrototypeSystem.AltarEncounterToken && !string.IsNullOrEmpty(legacyKey) &&
                ZoneSystem.instance.GetGlobalKey(legacyKey);
        }

        /// <summary>
        /// Assumes ZoneSystem.instance is non-null.
        /// </summary>
        private static void SetState(string encounterToken, string suffix)
        {
            ZoneSystem.instance.SetGlobalKey(StateKey(encounterToken, suffix));
        }

        /// <summary>
        /// Plays the staff ability's pre-spawn effects at the impact point and returns its spawn
        /// delay, clamped to zero or more. When the ability cannot be resolved, it returns 0, so
        /// the blast follows immediately.
        /// </summary>
        private static float BeginTrollstavEffects(Vector3 impactCenter, ManualLogSource log)
        {
            SpawnAbility ability = GetTrollstavAbility();
            if (ability == null)
            {
                log?.LogWarning("Sky Leviathan meteor blast could not resolve the vanilla Trollstav effect chain; deterministic radial destruction will still occur immediately.");
                return 0f;
            }

            ability.m_preSpawnEffects.Create(impactCenter, Quaternion.identity, null, 1f);
            log?.LogWarning("Sky Leviathan opened a vanilla Trollstav pre-impact effect over its " + MeteorBlastRadius.ToString("0") + "m destruction footprint; no troll will be summoned.");
            return Mathf.Max(0f, ability.m_preSpawnDelay);
        }

        private static void CompleteTrollstavEffects(Vector3 impactCenter, ManualLogSource log)
        {
            SpawnAbility ability = GetTrollstavAbility();
            if (ability == null)
            {
                return;
            }

            ability.m_spawnEffects.Create(impactCenter, Quaternion.identity, null, 1f);
            log?.LogInfo("Sky Leviathan played the vanilla Trollstav impact effect without instantiating Troll_Summoned or its native AOE.");
        }

        /// <summary>
        /// Follows the chain: StaffRedTroll item prefab, then ItemDrop, then shared attack, then
        /// projectile, then SpawnAbility. A missing link at any step returns null.
        /// </summary>
        private static SpawnAbility GetTrollstavAbility()
        {
            GameObject staffPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("StaffRedTroll") : null;
            ItemDrop staffItem = staffPrefab != null ? staffPrefab.GetComponent<ItemDrop>() : null;
            Attack staffAttack = staffItem != null ? staffItem.m_itemData.m_shared.m_attack : null;
            GameObject attackProjectile = staffAttack != null ? staffAttack.m_attackProjectile : null;
            return attackProjectile != null ? attackProjectile.GetComponent<SpawnAbility>() : null;
        }

        /// <summary>
        /// Queries all layers, including triggers. A colliding object counts as a target only if it
        /// has an IDestructible in its parents. Protected support colliders are counted but not
        /// hit.
        /// </summary>
        private static void ApplyMeteorBlast(Vector3 center, ManualLogSource log)
        {
            Collider[] colliders = Physics.OverlapSphere(center, MeteorBlastRadius, ~0, QueryTriggerInteraction.Collide);
            HashSet<long> damaged = new HashSet<long>();
            int initialized = 0;
            int protectedColliders = 0;
            foreach (Collider collider in colliders)
            {
                if (collider == null || IsProtectedSupport(collider))
                {
                    if (collider != null)
                    {
                        protectedColliders++;
                    }

                    continue;
                }

                Component component = collider.GetComponentInParent(typeof(IDestructible));

                IDestructible destructible = component as IDestructible;
                if (component == null || destructible == null)
                {
                    continue;
                }

                bool isPartialRock = component is MineRock || component is MineRock5;
                // The upper 32 bits hold the component ID. For MineRock and MineRock5, the
                // collider ID is XORed into the low bits, so each rock part is hit separately. For
                // anything else, the low bits are 0, so one destructible is hit once. Example:
                // component 5 with collider 9 gives (5<<32)^9 = 21474836489.
                long key = ((long)component.GetInstanceID() << 32) ^ (uint)(isPartialRock ? collider.GetInstanceID() : 0);
                if (!damaged.Add(key))
                {
                    continue;
                }

                Vector3 point = collider.ClosestPoint(center);
                Vector3 direction = point - center;
                // When the center lies on or inside the collider, the closest point equals the
                // center. Using up as the direction avoids normalizing a zero vector.
                if (direction.sqrMagnitude < 0.01f)
                {
                    direction = Vector3.up;
                }

                HitData hit = new HitData();
                hit.m_point = point;
                hit.m_dir = direction.normalized;
                hit.m_hitCollider = collider;
                hit.m_damage.m_blunt = MeteorBlastDamage;
                hit.m_damage.m_chop = MeteorBlastDamage;
                hit.m_damage.m_pickaxe = MeteorBlastDamage;
                hit.m_pushForce = 150f;
                hit.m_toolTier = 4;
                hit.m_hitType = HitData.HitType.Catapult;

                // An exception from one target is logged and the loop continues. Only successful
                // Damage calls are counted.
                try
                {
                    destructible.Damage(hit);
                    initialized++;
                }
                catch (Exception error)
                {
                    log?.LogWarning("Sky Leviathan meteor blast skipped one " + component.GetType().Name + ": " + error.Message);
                }
            }

            log?.LogWarning("Sky Leviathan meteor blast applied " + initialized + " destructive hit(s) within " + MeteorBlastRadius.ToString("0") + "m; preserved " + protectedColliders + " marked support collider(s).");
        }

        /// <summary>
        /// Checks every ZNetView on the collider and its parents, including inactive ones. The
        /// collider is protected if any valid ZDO has SupportPartKey set, or has MarkerKey set
        /// together with a RoleKey equal to RootRole.
        /// </summary>
        private static bool IsProtectedSupport(Collider collider)
        {
            foreach (ZNetView view in collider.GetComponentsInParent<ZNetView>(true))
            {
                ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                if (zdo == null)
                {
                    continue;
                }

                if (zdo.GetBool(SkyLeviathanPrototypeSystem.SupportPartKey, false) ||
                    (zdo.GetBool(SkyLeviathanPrototypeSystem.MarkerKey, false) &&
                     string.Equals(zdo.GetString(SkyLeviathanPrototypeSystem.RoleKey, string.Empty), SkyLeviathanPrototypeSystem.RootRole, StringComparison.Ordinal)))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Places each rock on the ground under its offset with a random yaw. An instance without a
        /// valid ZDO is destroyed and not counted. The copper_created key is set only when all 5
        /// rocks exist; otherwise the stage stays open for recovery.
        /// </summary>
        private static void SpawnCopperRocks(string encounterToken, Vector3 origin, ManualLogSource log)
        {
            if (HasState(encounterToken, "copper_created", CopperCreatedWorldKey))
            {
                return;
            }

            GameObject prefab = ZNetScene.instance.GetPrefab(CopperRockPrefabName);
            if (prefab == null)
            {
                log?.LogError("Sky Leviathan collapse could not find " + CopperRockPrefabName + "; copper reward remains pending for reload recovery.");
                return;
            }

            int created = 0;
            for (int i = 0; i < CopperRockCount; i++)
            {
                Vector3 impactPoint = origin + ImpactOffsets[i + 1];

                Vector3 position = GroundBelow(impactPoint);
                GameObject instance = UnityEngine.Object.Instantiate(prefab, position, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                ZNetView view = instance.GetComponent<ZNetView>();
                ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                if (zdo == null)
                {
                    UnityEngine.Object.Destroy(instance);
                    continue;
                }

                zdo.Set(CopperRockMarkerKey, true);
                zdo.Set(SkyLeviathanPrototypeSystem.EncounterKey, encounterToken);
                created++;
            }

            if (created == CopperRockCount)
            {
                SetState(encounterToken, "copper_created");
            }

            log?.LogInfo("Skygrave " + encounterToken + " impact field created " + created + "/" + CopperRockCount + " persistent vanilla " + CopperRockPrefabName + " nodes.");
        }

        /// <summary>
        /// The key is set whatever the removal count, including zero.
        /// </summary>
        private static void RemoveSupport(string encounterToken, Vector3 supportPosition, ManualLogSource log)
        {
            if (HasState(encounterToken, "support_removed", SupportRemovedWorldKey))
            {
                return;
            }

            int removed = SkyLeviathanPrototypeSystem.RemoveCollapsedSupport(encounterToken);
            SetState(encounterToken, "support_removed");
            log?.LogInfo("Skygrave " + encounterToken + " infested-tree support collapsed after the full 30-second delay; removed " + removed + " marked carrier/part object(s) near " + Format(supportPosition) + ".");
        }

        /// <summary>
        /// Places four stacks on a 2 m circle around the support, 1.5 m above the ground, at 0, 90,
        /// 180 and 270 degrees. For example, i = 1 gives an angle of π/2 and an offset of (0, 0,
        /// 2). The bark_created key is set only when all 4 stacks are created.
        /// </summary>
        private static void SpawnBark(string encounterToken, Vector3 supportPosition, ManualLogSource log)
        {
            if (HasState(encounterToken, "bark_created", BarkCreatedWorldKey))
            {
                return;
            }

            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(BarkPrefabName) : null;
            if (prefab == null)
            {
                log?.LogError("Sky Leviathan collapse could not find vanilla " + BarkPrefabName + "; bark reward remains pending for reload recovery.");
                return;
            }

            int created = 0;
            for (int i = 0; i < BarkStackCount; i++)
            {
                float angle = i * Mathf.PI * 2f / BarkStackCount;
                Vector3 position = GroundBelow(supportPosition + new Vector3(Mathf.Cos(angle) * 2f, 0f, Mathf.Sin(angle) * 2f)) + Vector3.up * 1.5f;
                GameObject instance = UnityEngine.Object.Instantiate(prefab, position, UnityEngine.Random.rotation);
                ItemDrop item = instance.GetComponent<ItemDrop>();
                ZNetView view = instance.GetComponent<ZNetView>();
                ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                if (item == null || zdo == null)
                {
                    UnityEngine.Object.Destroy(instance);
                    continue;
                }

                item.SetStack(BarkPerStack);
                zdo.Set(BarkMarkerKey, true);
                zdo.Set(SkyLeviathanPrototypeSystem.EncounterKey, encounterToken);
                created++;
            }

            if (created == BarkStackCount)
            {
                SetState(encounterToken, "bark_created");
            }

            log?.LogInfo("Skygrave " + encounterToken + " support yielded " + created + " stack(s) of " + BarkPerStack + " vanilla Elder Bark.");
        }

        /// <summary>
        /// Sets y to the ground height plus 0.15. When no height is available, the point is
        /// returned unchanged.
        /// </summary>
        private static Vector3 GroundBelow(Vector3 point)
        {
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(point, out float height))
            {
                point.y = height + 0.15f;
            }

            return point;
        }

        /// <summary>
        /// Uses one decimal place per axis; for example, (12.34, 5, -0.06) becomes "(12.3, 5.0,
        /// -0.1)".
        /// </summary>
        private static string Format(Vector3 value)
        {
            return "(" + value.x.ToString("0.0") + ", " + value.y.ToString("0.0") + ", " + value.z.ToString("0.0") + ")";
        }
    }
}
