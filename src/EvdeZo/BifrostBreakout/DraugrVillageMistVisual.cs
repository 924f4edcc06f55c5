/*
 * Spawns a purely local mist effect for a village token by cloning a shared, once-verified mist
 * prefab under this object and resizing it to the ritual's radius and height. Every two seconds it
 * checks whether the token's mist has expired, then removes the clone and, on the owning client
 * only, the networked object.
 */
using HarmonyLib;
using UnityEngine;

namespace EvdeZo.BifrostBreakout;

internal sealed class DraugrVillageMistVisual : MonoBehaviour
{
    static GameObject _verifiedSource;
    static bool _sourceChecked;
    static bool _missingLogged;
    string _token;
    GameObject _visual;
    float _nextCheck;
    internal static string VerifiedSourceName =>
        _verifiedSource != null ? _verifiedSource.name : "none";

    internal static bool HasVerifiedSource()
    {
        if (!_sourceChecked || _verifiedSource == null)
        {
            _sourceChecked = true;
            // The search runs again whenever the cache is null, so a missing prefab is looked up
            // on each call, while the static flag below limits the warning to one per session.
            _verifiedSource = DraugrVillageRitualSystem.FindVerifiedMistSource();
        }
        if (_verifiedSource == null && !_missingLogged)
        {
            _missingLogged = true;
            Debug.LogWarning("Bifrost Breakout: none of MistArea, MistArea_small, or MistArea_edge was a safe runtime prefab with Mister, configured MistEmitter particles, and no ZNetView. The Village will continue without optional mist dressing.");
        }
        return _verifiedSource != null;
    }

    internal void Configure(string token)
    {
        _token = token;
        EnsureVisual();
    }

    void Update()
    {
        // Checks are throttled to once every two seconds.
        if (Time.time < _nextCheck) return;
        _nextCheck = Time.time + 2f;
        if (string.IsNullOrEmpty(_token)) return;
        if (DraugrVillageRitualSystem.MistExpired(_token))
        {
            if (_visual != null) Destroy(_visual);
            _visual = null;
            var newView = GetComponent<ZNetView>();
            // Only the owner may destroy the networked object; other clients just drop their local
            // visual.
            if (newView != null && newView.IsValid() && newView.IsOwner() && ZNetScene.instance != null)
                ZNetScene.instance.Destroy(gameObject);
            return;
        }
        EnsureVisual();
    }

    void EnsureVisual()
    {
        if (_visual != null || !HasVerifiedSource()) return;
        // Parenting the clone makes it follow this object and be destroyed along with it.
        _visual = Instantiate(_verifiedSource, transform.position, Quaternion.identity, transform);
        _visual.name = "Bifrost_DraugrVillageTemporaryMist";
        foreach (var mister in _visual.GetComponentsInChildren<Mister>(true))
        {
            mister.m_radius = DraugrVillageRitualSystem.MistRadius;
            mister.m_height = DraugrVillageRitualSystem.MistHeight;
        }
        foreach (var emitter in _visual.GetComponentsInChildren<MistEmitter>(true))
        {
            emitter.m_totalRadius = DraugrVillageRitualSystem.MistRadius;
            emitter.SetEmit(true);
        }
        Debug.Log("Bifrost Breakout: Draugr village " + _token + " activated local temporary mist from verified vanilla prefab " + VerifiedSourceName + " (68m radius, 32m height).");
    }
}
