// Stand-in for UnityEngine's Physics queries (rays and casts against collider bounds) and its simulation step, written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        /// <summary>
        /// Gives the collider's own transform, whereas Unity gives the attached rigidbody's
        /// transform when there is one.
        /// </summary>
        public Transform transform => collider ? collider.transform : null;
        public Rigidbody rigidbody => collider ? collider.attachedRigidbody : null;
    }

    public static partial class Physics
    {
        /// <summary>
        /// Fixed and read-only in this stub, whereas Unity lets code set the gravity.
        /// </summary>
        public static Vector3 gravity { get; } = new(0f, -9.81f, 0f);

        /// <summary>
        /// Colliders are tested only by their world bounds, so every shape acts as its axis-aligned
        /// box, whereas Unity tests the real sphere, capsule or mesh shape.
        /// </summary>
        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction query) =>
            Object.FindObjectsOfType<Collider>().Where(c => c.Live && (layerMask & (1 << c.gameObject.layer)) != 0
                && (!c.isTrigger || query != QueryTriggerInteraction.Ignore));

        // A ray against every box grown by the swept shape's half size (slab method). A ray that starts inside a
        // box does not hit it; a sweep that starts inside reports distance 0 with the normal against the sweep.
        static List<RaycastHit> Sweep(Vector3 origin, Vector3 direction, float maxDistance, Vector3 grow, bool sweep, int layerMask, QueryTriggerInteraction query)
        {
            var hits = new List<RaycastHit>();
            direction = direction.normalized;
            foreach (var c in Candidates(layerMask, query))
            {
                var b = c.bounds; var min = b.min - grow; var max = b.max + grow;
                float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
                var normal = Vector3.zero; bool miss = false;
                for (int i = 0; i < 3 && !miss; i++)
                {
                    if (Mathf.Abs(direction[i]) < 1e-8f) { miss = origin[i] < min[i] || origin[i] > max[i]; continue; }
                    float t1 = (min[i] - origin[i]) / direction[i], t2 = (max[i] - origin[i]) / direction[i];
                    if (t1 > t2) (t1, t2) = (t2, t1);
                    if (t1 > enter) { enter = t1; normal = Vector3.zero; normal[i] = direction[i] > 0 ? -1f : 1f; }
                    exit = Mathf.Min(exit, t2);
                    miss = enter > exit || exit < 0f;
                }
                if (miss || enter > maxDistance) continue;
                if (enter < 0f)
                {
                    // For an overlap at the start, the point is the sweep's origin, whereas Unity
                    // gives the zero vector.
                    if (sweep) hits.Add(new RaycastHit { point = origin, normal = -direction, distance = 0f, collider = c });
                    continue;
                }
                hits.Add(new RaycastHit { point = b.ClosestPoint(origin + direction * enter), normal = normal, distance = enter, collider = c });
            }
            return hits;
        }

        static bool First(List<RaycastHit> hits, out RaycastHit hit)
        {
            hit = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Count > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            First(Sweep(origin, direction, maxDistance, Vector3.zero, false, layerMask, queryTriggerInteraction), out hitInfo);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Sweep(origin, direction, maxDistance, Vector3.zero, false, layerMask, queryTriggerInteraction).ToArray();

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Sweep(start, end - start, (end - start).magnitude, Vector3.zero, false, layerMask, queryTriggerInteraction).Count > 0;

        /// <summary>
        /// Also reports a collider that the sphere overlaps at the start, at distance 0, which
        /// Unity's SphereCast leaves out.
        /// </summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            First(Sweep(origin, direction, maxDistance, Vector3.one * radius, true, layerMask, queryTriggerInteraction), out hitInfo);

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Sweep(origin, direction, maxDistance, Vector3.one * radius, true, layerMask, queryTriggerInteraction).ToArray();

        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var half = point2 - point1;
            // The capsule is swept as the axis-aligned box around it, grown by the radius, not as
            // a capsule as in Unity.
            var grow = new Vector3(Mathf.Abs(half.x), Mathf.Abs(half.y), Mathf.Abs(half.z)) * .5f + Vector3.one * radius;
            return Sweep((point1 + point2) * .5f, direction, maxDistance, grow, true, layerMask, queryTriggerInteraction).ToArray();
        }

        public static RaycastHit[] BoxCastAll(Vector3 center, Vector3 halfExtents, Vector3 direction, Quaternion orientation, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // The rotated box is swept as the axis-aligned box that holds its eight corners, so
            // orientation only enlarges it, unlike Unity's oriented box.
            var box = new Bounds(center, Vector3.zero);
            for (int i = 0; i < 8; i++)
                box.Encapsulate(new Bounds(center + orientation * new Vector3((i & 1) == 0 ? -halfExtents.x : halfExtents.x,
                    (i & 2) == 0 ? -halfExtents.y : halfExtents.y, (i & 4) == 0 ? -halfExtents.z : halfExtents.z), Vector3.zero));
            return Sweep(center, direction, maxDistance, box.extents, true, layerMask, queryTriggerInteraction).ToArray();
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Candidates(layerMask, queryTriggerInteraction).Where(c => (c.bounds.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();

        // The capsule is tested as spheres along its segment, at most half a radius apart.
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int steps = Mathf.Max(1, (int)Math.Ceiling((point1 - point0).magnitude / Mathf.Max(radius * .5f, .01f)));
            return Candidates(layerMask, queryTriggerInteraction).Where(c =>
            {
                var b = c.bounds;
                for (int i = 0; i <= steps; i++)
                {
                    var p = Vector3.Lerp(point0, point1, i / (float)steps);
                    if ((b.ClosestPoint(p) - p).sqrMagnitude <= radius * radius) return true;
                }
                return false;
            }).ToArray();
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            OverlapCapsule(start, end, radius, layerMask, queryTriggerInteraction).Length > 0;

        // How far, and along which axis, the first collider (placed at the given pose) must move to leave the second.
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            var a = colliderA.bounds; a.center += positionA - colliderA.transform.position;
            var b = colliderB.bounds; b.center += positionB - colliderB.transform.position;
            return Penetration(a, b, out direction, out distance);
        }

        internal static bool Penetration(Bounds a, Bounds b, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero; distance = float.PositiveInfinity;
            int axis = 0;
            for (int i = 0; i < 3; i++)
            {
                float overlap = Mathf.Min(a.max[i], b.max[i]) - Mathf.Max(a.min[i], b.min[i]);
                if (overlap <= 0f) { distance = 0f; return false; }
                if (overlap < distance) { distance = overlap; axis = i; }
            }
            direction[axis] = a.center[axis] >= b.center[axis] ? 1f : -1f;
            return true;
        }
    }
}
