/*
 * Stand-in for the Unity engine's physics queries. Colliders are spheres or axis-aligned boxes
 * (a box ignores its rotation), every object sits on the default layer, and casts sweep spheres
 * through them. A plain replacement, not the engine's physics.
 */
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Answers Unity's raycast, capsule-cast, sphere-cast and overlap queries by scanning every
    /// enabled collider on active objects, with each collider solving its own sweep or overlap.
    /// Hits are then filtered by distance and sorted nearest first. The layer mask only chooses
    /// between all colliders and none, and the trigger argument is ignored.
    /// </summary>
    public enum QueryTriggerInteraction { Ignore }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask mask) => mask.value;
    }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
        /// <summary>
        /// Unity gives the transform of the attached rigidbody when there is one; this stub always
        /// gives the collider's own transform.
        /// </summary>
        public Transform transform => collider ? collider.transform : null;
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public Vector3 center { get; set; }

        internal Vector3 WorldCenter => transform.TransformPoint(center);

        /// <summary>Distance at which a sphere of the given radius moving from origin along direction first touches; 0 when it starts touching.</summary>
        internal abstract float? Sweep(Vector3 origin, Vector3 direction, float radius);
        internal abstract bool Overlaps(Vector3 point, float radius);
    }

    public sealed class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;

        private float WorldRadius => radius * MaxScale(transform.lossyScale);

        internal static float MaxScale(Vector3 scale) => Mathf.Max(System.MathF.Abs(scale.x), Mathf.Max(System.MathF.Abs(scale.y), System.MathF.Abs(scale.z)));

        internal override bool Overlaps(Vector3 point, float radius) => (point - WorldCenter).magnitude <= WorldRadius + radius;

        internal override float? Sweep(Vector3 origin, Vector3 direction, float radius)
        {
            var reach = WorldRadius + radius;
            var offset = origin - WorldCenter;
            var c = offset.sqrMagnitude - reach * reach;
            if (c <= 0f) return 0f;
            var b = Vector3.Dot(offset, direction);
            var discriminant = b * b - c;
            if (b > 0f || discriminant < 0f) return null;
            return -b - System.MathF.Sqrt(discriminant);
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;

        private Vector3 HalfSize => Vector3.Scale(size, transform.lossyScale) * 0.5f;

        internal override bool Overlaps(Vector3 point, float radius)
        {
            Vector3 centre = WorldCenter, half = HalfSize;
            var closest = new Vector3(
                Mathf.Max(centre.x - half.x, Mathf.Min(point.x, centre.x + half.x)),
                Mathf.Max(centre.y - half.y, Mathf.Min(point.y, centre.y + half.y)),
                Mathf.Max(centre.z - half.z, Mathf.Min(point.z, centre.z + half.z)));
            return (closest - point).sqrMagnitude <= radius * radius;
        }

        internal override float? Sweep(Vector3 origin, Vector3 direction, float radius)
        {
            // The box grown by the radius on every side, tested with the slab method.
            Vector3 centre = WorldCenter, half = HalfSize + Vector3.one * radius;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            float[] o = { origin.x - centre.x, origin.y - centre.y, origin.z - centre.z };
            float[] d = { direction.x, direction.y, direction.z };
            float[] h = { half.x, half.y, half.z };
            for (var i = 0; i < 3; i++)
            {
                if (System.MathF.Abs(d[i]) < 1e-8f)
                {
                    if (System.MathF.Abs(o[i]) > h[i]) return null;
                    continue;
                }
                var t1 = (-h[i] - o[i]) / d[i];
                var t2 = (h[i] - o[i]) / d[i];
                enter = Mathf.Max(enter, Mathf.Min(t1, t2));
                exit = Mathf.Min(exit, Mathf.Max(t1, t2));
            }
            if (enter > exit || exit < 0f) return null;
            return Mathf.Max(0f, enter);
        }
    }

    public static class Physics
    {
        private static Collider[] Colliders(int layerMask) =>
            (layerMask & 1) == 0 ? new Collider[0] : Engine.Objects.Where(item => item.activeInHierarchy).SelectMany(item => item.GetComponents<Collider>()).Where(item => item.enabled).ToArray();

        /// <summary>Hits along the path, nearest first; startsInside keeps colliders touched at the start with distance 0.</summary>
        private static RaycastHit[] Cast(Collider[] colliders, Vector3 origin, float radius, Vector3 direction, float maxDistance, bool startsInside)
        {
            direction = direction.normalized;
            return colliders
                .Select(collider => (collider, distance: collider.Sweep(origin, direction, radius)))
                .Where(hit => hit.distance is float distance && distance <= maxDistance && (startsInside || distance > 0f))
                .Select(hit => new RaycastHit { collider = hit.collider, distance = hit.distance.Value, point = origin + direction * hit.distance.Value })
                .OrderBy(hit => hit.distance).ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = Cast(Colliders(layerMask), origin, 0f, direction, maxDistance, false).FirstOrDefault();
            return hitInfo.collider;
        }

        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // The capsule is swept as five spheres along its axis.
            var colliders = Colliders(layerMask);
            for (var i = 0; i <= 4; i++)
                if (Cast(colliders, Vector3.Lerp(point1, point2, i / 4f), radius, direction, maxDistance, false).Length > 0) return true;
            return false;
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var count = 0;
            foreach (var collider in Colliders(layerMask))
                if (count < results.Length && collider.Overlaps(position, radius)) results[count++] = collider;
            return count;
        }

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // Hits come back sorted nearest first here, while Unity leaves the order of
            // non-allocating results undefined.
            var hits = Cast(Colliders(layerMask), origin, radius, direction, maxDistance, true);
            var count = System.Math.Min(hits.Length, results.Length);
            System.Array.Copy(hits, results, count);
            return count;
        }
    }
}
