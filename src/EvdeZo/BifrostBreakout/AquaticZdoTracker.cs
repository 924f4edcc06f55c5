/*
 * Keeps a set of ZDO ids for objects of the given prefabs that carry a boolean ownership marker,
 * so they can be found later without a world scan. After Reset, RecoverStep is called repeatedly
 * to rebuild the set from ZDOMan prefab scans, finishing one prefab per completed scan. Track and
 * Untrack adjust the set as objects appear or leave, ResolveTracked turns ids into live ZDOs while
 * dropping stale ones, and Destroy removes an object.
 */
using System;
using System.Collections.Generic;

namespace EvdeZo.BifrostBreakout {
    internal sealed class AquaticZdoTracker {
        private readonly string[] _prefabNames;
        private readonly int _ownershipMarkerKey;
        /// <summary>
        /// This is the recovery cursor. The sector index is passed by ref so a partial scan resumes
        /// where it stopped.
        /// </summary>
        private int _recoveryPrefabIndex;
        private int _recoverySectorIndex;
        private bool _recoveryComplete;
        private readonly HashSet<ZDOID> _trackedIds = new HashSet<ZDOID>();
        private readonly List<ZDO> _recoveryBuffer = new List<ZDO>();
        /// <summary>
        /// Stale ids are buffered here because removing from the HashSet while iterating it would
        /// throw.
        /// </summary>
        private readonly List<ZDOID> _staleIds = new List<ZDOID>();

        internal AquaticZdoTracker(int ownershipMarkerKey, params string[] prefabNames) {
            if (prefabNames == null || prefabNames.Length == 0) {
                throw new ArgumentException("At least one aquatic prefab name is required.", "prefabNames");
            }
            _ownershipMarkerKey = ownershipMarkerKey;
            _prefabNames = prefabNames;
        }

        internal bool RecoveryComplete {
            get { return _recoveryComplete; }
        }

        internal void Reset() {
            _trackedIds.Clear();
            _recoveryBuffer.Clear();
            _recoveryPrefabIndex = 0;
            _recoverySectorIndex = 0;
            _recoveryComplete = false;
        }

        /// <summary>
        /// Returns true only after every prefab has been scanned. A false result leaves the cursor
        /// in place, so the next call continues the same scan. recovered counts only newly added
        /// ids.
        /// </summary>
        internal bool RecoverStep(out int recovered) {
            recovered = 0;
            if (_recoveryComplete) { return true; }
            if (ZDOMan.instance == null) { return false; }

            if (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(
                    _prefabNames[_recoveryPrefabIndex], _recoveryBuffer, ref _recoverySectorIndex)) {
                return false;
            }

            for (int i = 0; i < _recoveryBuffer.Count; i++) {
                ZDO zdo = _recoveryBuffer[i];
                // A false Add means the id was already tracked, for example through Track, so it
                // is not counted again.
                if (zdo == null || !zdo.GetBool(_ownershipMarkerKey) || !_trackedIds.Add(zdo.m_uid)) { continue; }
                recovered++;
            }

            _recoveryBuffer.Clear();
            // Moves on to the next prefab from sector 0. With two prefab names, the second
            // completed scan sets the index to 2 and marks recovery complete.
            _recoverySectorIndex = 0;
            _recoveryPrefabIndex++;
            _recoveryComplete = _recoveryPrefabIndex >= _prefabNames.Length;
            return _recoveryComplete;
        }

        internal void Track(ZDO zdo) {
            if (zdo != null && zdo.GetBool(_ownershipMarkerKey)) { _trackedIds.Add(zdo.m_uid); }
        }

        internal void Untrack(ZDO zdo) {
            if (zdo != null) { _trackedIds.Remove(zdo.m_uid); }
        }

        internal void ResolveTracked(List<ZDO> result) {
            result.Clear();
            _staleIds.Clear();
            ZDOMan manager = ZDOMan.instance;
            if (manager == null) { return; }

            foreach (ZDOID id in _trackedIds) {
                ZDO zdo = manager.GetZDO(id);
                // The ZDO is gone or has lost the marker, so its id is stale.
                if (zdo == null || !zdo.GetBool(_ownershipMarkerKey)) {
                    _staleIds.Add(id);
                    continue;
                }
                result.Add(zdo);
            }

            for (int i = 0; i < _staleIds.Count; i++) { _trackedIds.Remove(_staleIds[i]); }
        }

        /// <summary>
        /// Returns true only when a live instance was destroyed through the scene. Ownership is
        /// claimed first so the destroy runs as owner. With no instance, the bare ZDO is destroyed
        /// and the method returns false.
        /// </summary>
        internal bool Destroy(ZDO zdo) {
            if (zdo == null) { return false; }
            Untrack(zdo);
            ZNetView view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
            if (view != null && view.IsValid()) {
                if (!view.IsOwner()) { view.ClaimOwnership(); }
                ZNetScene.instance.Destroy(view.gameObject);
                return true;
            }
            if (ZDOMan.instance != null) { ZDOMan.instance.DestroyZDO(zdo); }
            return false;
        }
    }
}
