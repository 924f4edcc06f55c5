/*
 * Turns a leviathan object into an infestation encounter whose barnacles act as destructible egg
 * sacs, spawn Oozers and, once enough are destroyed, set off a collapse. Initialize runs once,
 * relabels and tints the sacs, then starts two coroutines: a periodic Oozer spawner and a one-shot
 * check that recovers sacs already destroyed. A Harmony postfix on MineRock.RPC_Hide sends each
 * sac hide to OnSacDestroyed. Progress is kept in the view's ZDO as a bit mask plus a count, and
 * writes happen only on a server that also owns the view. Arming plays a warning three times
 * before SkyLeviathanCollapseSystem.TryBegin is called.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace EvdeZo.BifrostBreakout
{
    internal sealed class SkyLeviathanInfestationController : MonoBehaviour
    {
        private ZNetView _view;
        private ManualLogSource _log;
        /// <summary>
        /// Barnacle renderers found once in Initialize; the spawner reuses this list and skips
        /// hidden entries, so destroyed sacs drop out of the spawn pool.
        /// </summary>
        private List<Renderer> _barnacles;
        private MineRock _mineRock;
        /// <summary>
        /// Cached ZDO that holds the destroyed-sac mask and count, the armed flag and the encounter
        /// token.
        /// </summary>
        private ZDO _zdo;
        private bool _initialized;
        /// <summary>
        /// Set while WarningSequence runs, so ArmCollapse and the recovery path cannot start a
        /// second warning.
        /// </summary>
        private bool _warningRunning;

        /// <summary>
        /// Repeated calls return at once, so the coroutines are started only once for each
        /// component.
        /// </summary>
        internal void Initialize(ZNetView view, ManualLogSource log)
        {
            if (_initialized) return;
            _initialized = true; _view = view; _log = log; _zdo = view.GetZDO();
            var leviathan = GetComponent<Leviathan>();
            // Falls back to any child MineRock, inactive ones included, when no Leviathan
            // component is present; the recovery coroutine reads its hit areas.
            _mineRock = leviathan != null ? leviathan.m_mineRock : GetComponentInChildren<MineRock>(true);
            int hoverLabels = ApplyEggSacHoverLabels();
            _barnacles = SkyLeviathanInfestation.FindBarnacleRenderers(gameObject);
            TintBarnacles();
            _log?.LogInfo("Skygrave infestation configured " + _barnacles.Count +
                " red barnacle renderer(s); one-at-a-time Oozer checks every 75s while a player is within 60m, with at most three detached Oozers nearby; " +
                "barnacle hover name is 'Egg Sac', collapse trigger arms after twelve destroyed sacs; updated " + hoverLabels + " MineRock/MineRock5/HoverText label source(s).");
            StartCoroutine(SpawnOozers());
            StartCoroutine(ReconcileDestroyedSacs());
        }

        /// <summary>
        /// Includes inactive children. The return value counts components renamed, not distinct
        /// sacs, and is only logged.
        /// </summary>
        private int ApplyEggSacHoverLabels()
        {
            int updated = 0;
            var rocks = GetComponentsInChildren<MineRock>(true);
            for (int i = 0; i < rocks.Length; i++)
                if (rocks[i] != null) { rocks[i].m_name = SkyLeviathanInfestation.SacDisplayName; updated++; }
            var mineRock5s = GetComponentsInChildren<MineRock5>(true);
            for (int i = 0; i < mineRock5s.Length; i++)
                if (mineRock5s[i] != null) { mineRock5s[i].m_name = SkyLeviathanInfestation.SacDisplayName; updated++; }
            var hoverTexts = GetComponentsInChildren<HoverText>(true);
            for (int i = 0; i < hoverTexts.Length; i++)
                if (hoverTexts[i] != null) { hoverTexts[i].m_text = SkyLeviathanInfestation.SacDisplayName; updated++; }
            return updated;
        }

        /// <summary>
        /// Called on every peer that runs the hide RPC, but only the owning server records
        /// progress, and nothing more is counted once the collapse is armed.
        /// </summary>
        internal void OnSacDestroyed(int areaIndex)
        {
            if (!ServerOwnsEncounter() || _zdo.GetBool(SkyLeviathanInfestation.CollapseArmedKey, false)) return;
            // Indexes 0 to 30 use the mask so that a repeated hide of the same area is ignored,
            // and the shift stays below the sign bit. Other indexes skip this check and always add
            // to the count.
            if (areaIndex >= 0 && areaIndex < 31)
            {
                int bit = 1 << areaIndex;
                int mask = _zdo.GetInt(SkyLeviathanInfestation.SacDestroyedMaskKey, 0);
                if ((mask & bit) != 0) return;
                _zdo.Set(SkyLeviathanInfestation.SacDestroyedMaskKey, mask | bit);
            }

            int count = _zdo.GetInt(SkyLeviathanInfestation.SacDestroyedCountKey, 0) + 1;
            _zdo.Set(SkyLeviathanInfestation.SacDestroyedCountKey, count);
            _log?.LogInfo("Sky Leviathan Egg Sac " + areaIndex + " destroyed (" + count + "/" +
                SkyLeviathanInfestation.CollapseSacThreshold + ").");
            // Every destroyed sac after the threshold also calls ArmCollapse, which returns early
            // while the warning runs.
            if (count >= SkyLeviathanInfestation.CollapseSacThreshold) ArmCollapse();
        }

        private IEnumerator ReconcileDestroyedSacs()
        {
            // Waits two frames so the MineRock can apply its saved hidden areas before the
            // colliders are read.
            yield return null; yield return null;
            if (!ServerOwnsEncounter() || _mineRock == null) yield break;

            int counted = 0, mask = 0;
            // m_hitAreas is private, so it is read by reflection; a null or non-array result skips
            // the scan.
            var hitAreas = AccessTools.Field(typeof(MineRock), "m_hitAreas").GetValue(_mineRock) as Collider[];
            if (hitAreas != null)
                for (int i = 0; i < hitAreas.Length; i++)
                {
                    // A collider that is missing, disabled or inactive counts as a destroyed sac.
                    if (hitAreas[i] != null && hitAreas[i].enabled && hitAreas[i].gameObject.activeInHierarchy) continue;
                    counted++;
                    if (i < 31) mask |= 1 << i;
                }

            int existingMask = _zdo.GetInt(SkyLeviathanInfestation.SacDestroyedMaskKey, 0);
            // Merging with OR only ever adds bits, so sacs recorded by OnSacDestroyed stay
            // recorded.
            if ((mask | existingMask) != existingMask) _zdo.Set(SkyLeviathanInfestation.SacDestroyedMaskKey, mask | existingMask);
            int existingCount = _zdo.GetInt(SkyLeviathanInfestation.SacDestroyedCountKey, 0);
            // The count only rises. For example, a stored 5 with 7 hidden colliders becomes 7,
            // while a stored 9 with 7 hidden stays 9.
            if (counted > existingCount)
            {
                existingCount = counted;
                _zdo.Set(SkyLeviathanInfestation.SacDestroyedCountKey, existingCount);
                _log?.LogInfo("Recovered " + existingCount + " destroyed Sky Leviathan Egg Sac(s) from MineRock state.");
            }

            // ZDOs with no token fall back to the altar token, and TrySpawnOozer uses the same
            // fallback.
            string encounter = _zdo.GetString(SkyLeviathanPrototypeSystem.EncounterKey, SkyLeviathanPrototypeSystem.AltarEncounterToken);
            if (existingCount >= SkyLeviathanInfestation.CollapseSacThreshold && !SkyLeviathanCollapseSystem.HasStarted(encounter))
            {
                // Either arms the collapse now or, if the ZDO is already armed but no warning runs
                // in this session, restarts the warning so the collapse still begins.
                if (!_zdo.GetBool(SkyLeviathanInfestation.CollapseArmedKey, false))
                    ArmCollapse();
                else if (!_warningRunning)
                {
                    _warningRunning = true;
                    _log?.LogWarning("Resuming the armed Sky Leviathan warning from the previous trigger-only build.");
                    StartCoroutine(WarningSequence());
                }
            }
        }

        private void ArmCollapse()
        {
            // The armed flag is written before the coroutine starts, so OnSacDestroyed stops
            // counting at once.
            if (!ServerOwnsEncounter() || _warningRunning) return;
            _zdo.Set(SkyLeviathanInfestation.CollapseArmedKey, true);
            _warningRunning = true;
            _log?.LogWarning("Sky Leviathan collapse ARMED after twelve destroyed Egg Sacs. Playing the native warning before destructive conversion.");
            StartCoroutine(WarningSequence());
        }

        private IEnumerator WarningSequence()
        {
            // Three pulses spaced 3 seconds apart, about 9 seconds in total before the collapse
            // starts.
            for (int pulse = 0; pulse < 3; pulse++) { PlayNativeWarning(); yield return new WaitForSeconds(3f); }
            // Cleared before TryBegin so that a later recovery check is not blocked.
            _warningRunning = false;
            _log?.LogWarning("Sky Leviathan collapse warning completed; releasing the falling impact rocks.");
            SkyLeviathanCollapseSystem.TryBegin(gameObject, _view, _zdo, _log);
        }

        private void PlayNativeWarning()
        {
            var leviathan = GetComponent<Leviathan>();
            if (leviathan == null) return;
            // Plays the leviathan's own reaction effects at its position, and then the shake
            // animation trigger if a ZSyncAnimation is present.
            leviathan.m_reactionEffects.Create(transform.position, transform.rotation, null, 1f, -1, default(ZDOID));
            var sync = GetComponent<ZSyncAnimation>();
            if (sync != null) sync.SetTrigger("shake");
        }

        /// <summary>
        /// Needs both view ownership and server status; a client that owns the view still returns
        /// false.
        /// </summary>
        private bool ServerOwnsEncounter()
        {
            return _view != null && _view.IsValid() && _view.IsOwner() && _zdo != null &&
                ZNet.instance != null && ZNet.instance.IsServer();
        }

        private void TintBarnacles()
        {
            Color tint = new Color(0.62f, 0.055f, 0.035f, 1f);
            Color emission = new Color(0.24f, 0.012f, 0.006f, 1f);
            for (int i = 0; i < _barnacles.Count; i++)
            {
                Renderer renderer = _barnacles[i];
                if (renderer == null) continue;
                // Renderer.materials gives per-renderer material instances, so the tint does not
                // change the shared materials.
                Material[] mats = renderer.materials;
                for (int m = 0; m < mats.Length; m++)
                {
                    Material mat = mats[m];
                    // Only materials whose name contains "barnacle" in any letter case are tinted,
                    // and each color property is set only if the shader has it.
                    if (mat == null || mat.name.IndexOf("barnacle", System.StringComparison.OrdinalIgnoreCase) < 0) continue;
                    if (mat.HasProperty("_Color")) mat.SetColor("_Color", tint);
                    if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", tint);
                    if (mat.HasProperty("_EmissionColor"))
                    {
                        mat.EnableKeyword("_EMISSION"); mat.SetColor("_EmissionColor", emission);
                    }
                }
            }
        }

        private IEnumerator SpawnOozers()
        {
            // Initial delay lets the boss finish setup.
            yield return new WaitForSeconds(6f);
            // The first attempt happens 6 seconds plus OozerAttemptSeconds after Initialize, and
            // later attempts follow every OozerAttemptSeconds.
            while (this != null && gameObject != null)
            {
                yield return new WaitForSeconds(SkyLeviathanInfestation.OozerAttemptSeconds);
                TrySpawnOozer();
            }
        }

        private void TrySpawnOozer()
        {
            if (_view == null || !_view.IsValid() || !_view.IsOwner() || ZNet.instance == null ||
                !ZNet.instance.IsServer() || ZNetScene.instance == null || !HasNearbyPlayer()) return;
            string encounter = _zdo.GetString(SkyLeviathanPrototypeSystem.EncounterKey, SkyLeviathanPrototypeSystem.AltarEncounterToken);
            CountOozers(encounter, out int onTop, out int detached);
            // A spawn needs no marked Oozer on top of the boss and fewer detached ones than
            // DetachedOozerCap.
            if (onTop >= 1 || detached >= SkyLeviathanInfestation.DetachedOozerCap) return;

            // Collect only renderers that are still active. This lets each destroyed sac permanently
            // reduce the spawn pool, so the boss cannot trickle Oozers out forever.
            List<Renderer> activeBarnacles = new List<Renderer>();
            for (int i = 0; i < _barnacles.Count; i++)
            {
                Renderer renderer = _barnacles[i];
                if (renderer != null && renderer.enabled && renderer.gameObject.activeInHierarchy)
                    activeBarnacles.Add(renderer);
            }
            if (activeBarnacles.Count == 0) return;

            Renderer anchor = activeBarnacles[Random.Range(0, activeBarnacles.Count)];
            var prefab = ZNetScene.instance.GetPrefab(SkyLeviathanInfestation.OozerPrefabName);
            if (prefab == null) return;
            // Puts the spawn 0.8 units above the top of the chosen barnacle's bounds, with a
            // random facing.
            var position = anchor.bounds.center + Vector3.up * (anchor.bounds.extents.y + 0.8f);
            var clone = Instantiate(prefab, position, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            var cloneView = clone.GetComponent<ZNetView>();
            var character = clone.GetComponent<Character>();
            // A clone without a valid networked ZDO or a Character cannot be marked for counting,
            // so it is destroyed.
            if (cloneView == null || !cloneView.IsValid() || cloneView.GetZDO() == null || character == null)
            { Destroy(clone); return; }
            // The marker and encounter token let CountOozers find Oozers from this encounter only.
            cloneView.GetZDO().Set(SkyLeviathanInfestation.OozerMarkerKey, true);
            cloneView.GetZDO().Set(SkyLeviathanPrototypeSystem.EncounterKey, encounter);
            character.SetLevel(1);
            _log?.LogInfo("Skygrave " + encounter + " spawned one unstarred Oozer from its Egg Sacs.");
        }

        private bool HasNearbyPlayer()
        {
            // Uses squared distances and compares against distance squared, which avoids a square
            // root.
            float distance = SkyLeviathanInfestation.PlayerTriggerDistance;
            var players = Player.GetAllPlayers();
            for (int i = 0; i < players.Count; i++)
            {
                Player player = players[i];
                if (player != null && !player.IsDead() &&
                    (player.transform.position - transform.position).sqrMagnitude <= distance * distance) return true;
            }
            return false;
        }

        private void CountOozers(string encounterToken, out int onTop, out int detached)
        {
            onTop = 0;
            detached = 0;
            float radiusSqr = SkyLeviathanInfestation.OozerCapRadius * SkyLeviathanInfestation.OozerCapRadius;
            var characters = Character.GetAllCharacters();
            for (int i = 0; i < characters.Count; i++)
            {
                var character = characters[i];
                if (character == null || character.IsDead()) continue;
                var characterView = character.GetComponent<ZNetView>();
                var zdo = characterView != null && characterView.IsValid() ? characterView.GetZDO() : null;
                if (zdo == null || !zdo.GetBool(SkyLeviathanInfestation.OozerMarkerKey, false) ||
                    !string.Equals(zdo.GetString(SkyLeviathanPrototypeSystem.EncounterKey, string.Empty),
                    encounterToken, System.StringComparison.Ordinal)) continue;
                // Oozers beyond OozerCapRadius count toward neither limit.
                if ((character.transform.position - transform.position).sqrMagnitude > radiusSqr) continue;

                Vector3 horizontal = character.transform.position - transform.position;
                horizontal.y = 0f;
                // On top means no more than 6 units below the boss origin and within 35 units
                // horizontally, since 35 squared is 1225. An Oozer 20 units away and 2 below is on
                // top, while one 40 units away horizontally is detached.
                bool isOnTop = character.transform.position.y >= transform.position.y - 6f &&
                    horizontal.sqrMagnitude <= 1225f;
                if (isOnTop) onTop++;
                else detached++;
            }
        }
    }

    /// <summary>
    /// Patches the RPC that hides a single MineRock area; its index argument is the area index
    /// passed on.
    /// </summary>
    [HarmonyPatch(typeof(MineRock), "RPC_Hide")]
    internal static class SkyLeviathanEggSacDestroyedPatch
    {
        [HarmonyPostfix]
        private static void Postfix(MineRock __instance, int index)
        {
            if (__instance == null) return;
            // Searches from the MineRock up its parents, so only sacs under a controller report a
            // hit.
            var controller = __instance.GetComponentInParent<SkyLeviathanInfestationController>();
            if (controller != null) controller.OnSacDestroyed(index);
        }
    }
}
