using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace EvdeZo.BifrostBreakout
{
    /// <summary>
    /// An exterior gate of a Charred fortress. It is known to the sortie system while it lives,
    /// keeps its fortress token, open flag, close time and sortie phase in its ZDO, and opens or
    /// closes the door the gate piece holds.
    /// </summary>
    internal sealed class FortressGateRuntime : MonoBehaviour
    {
        private static readonly MethodInfo SetDoorState =
            AccessTools.Method(typeof(Door), "SetState", new Type[] { typeof(int) });
        private ZNetView _view;

        private ZDO Zdo => _view != null && _view.IsValid() ? _view.GetZDO() : null;
        internal bool IsOpen => Zdo != null && Zdo.GetBool(FortressSortieSystem.GateOpenMarkerKey, false);
        // The close time is kept in whole milliseconds of world time.
        internal double CloseAt => Zdo != null ? Zdo.GetLong(FortressSortieSystem.GateCloseTimeKey, 0L) / 1000d : 0d;
        internal int SortiePhase => Zdo != null ? Zdo.GetInt(FortressSortieSystem.GatePhaseKey, 0) : 0;

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            FortressSortieSystem.RegisterGate(this);
        }

        private void OnDestroy() => FortressSortieSystem.UnregisterGate(this);

        internal void SetFortressState(string token, bool open, double closeAt, int phase)
        {
            if (!Claim())
                return;
            Zdo.Set(FortressSortieSystem.GateFortressMarkerKey, token);
            SetSortiePhase(phase);
            SetOpen(open, closeAt);
        }

        internal void SetOpen(bool open, double closeAt)
        {
            if (!Claim())
                return;
            Zdo.Set(FortressSortieSystem.GateOpenMarkerKey, open);
            Zdo.Set(FortressSortieSystem.GateCloseTimeKey, (long)Math.Ceiling(closeAt * 1000d));
            foreach (Door door in GetComponentsInChildren<Door>(true))
                SetDoorState?.Invoke(door, new object[] { open ? 1 : 0 });
        }

        internal void SetSortiePhase(int phase)
        {
            if (Claim())
                Zdo.Set(FortressSortieSystem.GatePhaseKey, phase);
        }

        private bool Claim()
        {
            if (Zdo == null)
                return false;
            if (!_view.IsOwner())
                _view.ClaimOwnership();
            return true;
        }
    }

    /// <summary>A fortress ward: it keeps its fortress token and is known to the sortie system while it lives.</summary>
    internal sealed class FortressWardRuntime : MonoBehaviour
    {
        internal string FortressToken { get; private set; }

        internal void Initialize(string token)
        {
            FortressToken = token;
            FortressSortieSystem.RegisterWard(this);
        }

        private void OnDestroy() => FortressSortieSystem.UnregisterWard(this);
    }
}
