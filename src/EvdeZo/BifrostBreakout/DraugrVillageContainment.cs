using UnityEngine;

namespace EvdeZo.BifrostBreakout;

internal sealed class DraugrVillageContainment : MonoBehaviour
{
    // Small inset keeps the player immediately inside the countdown radius instead of
    // bouncing them off a zero-width barrier on the same client frame.
    const float ArmMargin = 1f;
    /// <summary>
    /// Snapping to radius minus 0.75 keeps the player inside, so the check on the next frame does
    /// not fire again.
    /// </summary>
    const float BoundaryInset = 0.75f;
    const float TeleportEscapeMargin = 5f;
    string _token;
    float _radius;
    bool _armed;

    internal void Configure(string token, float radius)
    {
        _token = token;
        _radius = radius;
    }

    void FixedUpdate()
    {
        if (string.IsNullOrEmpty(_token) || _radius <= 0f) return;
        var player = Player.m_localPlayer;
        if (player == null || player.IsDead())
        {
            _armed = false;
            return;
        }
        Vector3 position = player.transform.position;
        Vector3 horizontal = position - transform.position;
        horizontal.y = 0f;
        float distance = horizontal.magnitude;
        // Stays unarmed until the player is at least 1m inside, so a player arriving from outside
        // is never pulled in.
        if (!_armed)
        {
            if (distance <= _radius - ArmMargin) _armed = true;
            return;
        }
        if (distance <= _radius) return;
        // A large jump may land outside the Village. Re-arm instead of dragging an
        // arbitrarily distant character back across the world.
        if (distance > _radius + TeleportEscapeMargin)
        {
            _armed = false;
            return;
        }
        // A player standing on the centre has no direction, so forward is used to avoid
        // normalizing a zero vector.
        Vector3 outward = horizontal.sqrMagnitude > 0.001f ? horizontal.normalized : Vector3.forward;
        Vector3 inside = transform.position + outward * (_radius - BoundaryInset);
        // Preserve vertical position so the player is snapped back only horizontally.
        inside.y = position.y;
        player.transform.position = inside;
        // Remove only the outward part of the velocity; inward and tangential motion stays intact.
        Vector3 velocity = player.GetVelocity();
        float outwardSpeed = Vector3.Dot(velocity, outward);
        if (outwardSpeed > 0f) player.SetVelocity(velocity - outward * outwardSpeed);
    }
}
