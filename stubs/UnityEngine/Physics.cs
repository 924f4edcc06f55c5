// Stand-in for the Unity engine's physics: queries on collider bounds (axis-aligned, from the
// collider's size and the transform's scale) and on the ground surface that the game registers.
// There is no simulation beyond what the mod reads; a Rigidbody doesn't move by itself.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct Bounds
    {
        public Vector3 center;
        public Vector3 extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size => extents * 2f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public Vector3 ClosestPoint(Vector3 point) => Vector3.Max(min, Vector3.Min(max, point));

        public void Encapsulate(Vector3 point)
        {
            Vector3 lo = Vector3.Min(min, point), hi = Vector3.Max(max, point);
            center = (lo + hi) * 0.5f;
            extents = (hi - lo) * 0.5f;
        }

        public void Encapsulate(Bounds bounds)
        {
            Encapsulate(bounds.min);
            Encapsulate(bounds.max);
        }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public Vector3 center;
        protected virtual Vector3 LocalSize => Vector3.one;

        /// <summary>
        /// Unity gives a world-space box that also encloses a rotated collider; this one ignores
        /// rotation and takes only the local size times the absolute lossy scale, and the
        /// registered ground gets a fixed box 1E+05 units on each side.
        /// </summary>
        public Bounds bounds
        {
            get
            {
                if (ReferenceEquals(this, Physics.s_groundCollider))
                    return new Bounds(transform.position, new Vector3(1E+05f, 1E+05f, 1E+05f));
                Vector3 scale = transform.lossyScale;
                return new Bounds(transform.TransformPoint(center), Vector3.Scale(LocalSize, new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z))));
            }
        }

        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
    }

    public class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one;
        protected override Vector3 LocalSize => size;
    }

    public class SphereCollider : Collider
    {
        public float radius = 0.5f;
        /// <summary>
        /// Unity scales a sphere's radius by the largest axis of the scale; here each axis scales
        /// on its own, so a non-uniform scale gives a stretched box.
        /// </summary>
        protected override Vector3 LocalSize => Vector3.one * radius * 2f;
    }

    public class CapsuleCollider : Collider
    {
        public float radius = 0.5f;
        public float height = 2f;
        protected override Vector3 LocalSize => new Vector3(radius * 2f, height, radius * 2f);
    }

    /// <summary>
    /// No mesh is read: a MeshCollider keeps the base unit box.
    /// </summary>
    public class MeshCollider : Collider { }

    public struct LayerMask
    {
        private static readonly string[] s_names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece", "terrain",
            "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_ghost", "hitbox",
            "character_noenv", "vehicle", "", "", "", "character_net", "Default_small", "viewblock", "WaterVolume", "", "", "", ""
        };

        public int value;
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(s_names, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < s_names.Length ? s_names[layer] : "";

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer >= 0)
                    mask |= 1 << layer;
            }

            return mask;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        /// <summary>The ground: a collider that stands for it and its height at (x, z); set by the game.</summary>
        internal static Collider s_groundCollider;
        internal static Func<float, float, float> s_groundHeight;

        /// <summary>The ground's normal at (x, z), from its heights one metre apart.</summary>
        internal static Vector3 GroundNormal(float x, float z)
        {
            float h = s_groundHeight(x, z);
            return new Vector3(h - s_groundHeight(x + 1f, z), 1f, h - s_groundHeight(x, z + 1f)).normalized;
        }

        internal static void SetGround(Collider collider, Func<float, float, float> height)
        {
            s_groundCollider = collider;
            s_groundHeight = height;
        }

        /// <summary>
        /// Empty, unlike Unity, which pushes transform changes into the physics scene; queries here
        /// read transforms on every call.
        /// </summary>
        public static void SyncTransforms() { }

        /// <summary>Where a body at the point comes to rest: the ground or the top of a collider under it.</summary>
        internal static float SupportHeight(Vector3 p, Rigidbody body)
        {
            float floor = s_groundHeight != null ? s_groundHeight(p.x, p.z) : float.NegativeInfinity;
            foreach (Collider c in Colliders(AllLayers, QueryTriggerInteraction.Ignore))
            {
                if (c.GetComponentInParent<Rigidbody>() == body)
                    continue;
                Bounds b = c.bounds;
                if (p.x >= b.min.x && p.x <= b.max.x && p.z >= b.min.z && p.z <= b.max.z && b.max.y <= p.y + 0.05f)
                    floor = Mathf.Max(floor, b.max.y);
            }

            return floor;
        }

        internal static void Simulate(float dt)
        {
            foreach (Rigidbody body in Object.FindObjectsByType<Rigidbody>(FindObjectsSortMode.None))
                body.Simulate(dt);
        }

        private static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction query) =>
            Object.FindObjectsByType<Collider>(FindObjectsSortMode.None).Where(c =>
                c.enabled && !ReferenceEquals(c, s_groundCollider) && (layerMask & (1 << c.gameObject.layer)) != 0 &&
                !(c.isTrigger && query == QueryTriggerInteraction.Ignore));

        private static bool GroundInMask(int layerMask) =>
            s_groundCollider != null && s_groundHeight != null && s_groundCollider.gameObject != null && (layerMask & (1 << s_groundCollider.gameObject.layer)) != 0;

        /// <summary>
        /// An origin inside the box hits at distance 0, whereas Unity's raycasts skip colliders
        /// that contain the origin.
        /// </summary>
        private static bool RayBox(Vector3 origin, Vector3 dir, Bounds b, float maxDistance, out float distance)
        {
            float tMin = 0f, tMax = maxDistance;
            distance = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(dir[i]) < 1E-08f)
                {
                    if (origin[i] < b.min[i] || origin[i] > b.max[i])
                        return false;
                    continue;
                }

                float t1 = (b.min[i] - origin[i]) / dir[i], t2 = (b.max[i] - origin[i]) / dir[i];
                tMin = Mathf.Max(tMin, Mathf.Min(t1, t2));
                tMax = Mathf.Min(tMax, Mathf.Max(t1, t2));
                if (tMin > tMax)
                    return false;
            }

            distance = tMin;
            return true;
        }

        private static bool RayGround(Vector3 origin, Vector3 dir, float maxDistance, out float distance)
        {
            distance = 0f;
            float step = 0.1f;
            float previous = origin.y - s_groundHeight(origin.x, origin.z);
            if (previous < 0f)
                return false;
            for (float t = step; t <= maxDistance + step * 0.5f; t += step)
            {
                float d = Mathf.Min(t, maxDistance);
                Vector3 p = origin + dir * d;
                float above = p.y - s_groundHeight(p.x, p.z);
                if (above <= 0f)
                {
                    distance = d - step * (above / (above - previous));
                    return true;
                }

                previous = above;
            }

            return false;
        }

        /// <summary>
        /// Unlike Unity, an infinite range is cut to 10000 units, box hits report the reversed ray
        /// direction as their normal, and the ground is found by stepping 0.1 units along the ray,
        /// with no hit when the origin is below it.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 dir = direction.normalized;
            float range = float.IsInfinity(maxDistance) ? 10000f : maxDistance;
            var hits = new List<RaycastHit>();
            foreach (Collider c in Colliders(layerMask, queryTriggerInteraction))
                if (RayBox(origin, dir, c.bounds, range, out float d))
                    hits.Add(new RaycastHit { collider = c, point = origin + dir * d, normal = -dir, distance = d });
            if (GroundInMask(layerMask) && RayGround(origin, dir, range, out float g))
            {
                Vector3 point = origin + dir * g;
                hits.Add(new RaycastHit { collider = s_groundCollider, point = point, normal = GroundNormal(point.x, point.z), distance = g });
            }
            return hits.ToArray();
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] hits = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            int count = Math.Min(hits.Length, results.Length);
            Array.Copy(hits, results, count);
            return count;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RaycastAll(start, end - start, Vector3.Distance(start, end), layerMask, queryTriggerInteraction).Length > 0;

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var found = Colliders(layerMask, queryTriggerInteraction).Where(c => Vector3.Distance(c.bounds.ClosestPoint(position), position) <= radius).ToList();
            if (GroundInMask(layerMask) && s_groundHeight(position.x, position.z) >= position.y - radius)
                found.Add(s_groundCollider);
            return found.ToArray();
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;

        /// <summary>
        /// Unity tests the capsule exactly; this checks spheres spaced at most one radius, or 0.1
        /// if the radius is smaller, apart along the segment.
        /// </summary>
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int steps = Math.Max(1, Mathf.CeilToInt(Vector3.Distance(start, end) / Mathf.Max(radius, 0.1f)));
            for (int i = 0; i <= steps; i++)
                if (CheckSphere(Vector3.Lerp(start, end, i / (float)steps), radius, layerMask, queryTriggerInteraction))
                    return true;
            return false;
        }
    }
}
