// Stand-in for UnityEngine's colliders (box, sphere, capsule: tested by their world-space axis-aligned bounds), written from the plug-in's calls.
namespace UnityEngine
{
    public class PhysicMaterial : Object {}

    public abstract class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public PhysicMaterial sharedMaterial;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        protected abstract Vector3 LocalCenter { get; }
        protected abstract Vector3 LocalExtents { get; }
        // The world box around the collider's local box, turned and scaled by its transform.
        public virtual Bounds bounds
        {
            get
            {
                var t = transform; var c = LocalCenter; var e = LocalExtents;
                var b = new Bounds(t.TransformPoint(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(new Bounds(t.TransformPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)), Vector3.zero));
                return b;
            }
        }
        internal bool Live => this && enabled && gameObject.activeInHierarchy;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        protected override Vector3 LocalCenter => center;
        protected override Vector3 LocalExtents => size * .5f;
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = .5f;
        protected override Vector3 LocalCenter => center;
        protected override Vector3 LocalExtents => Vector3.one * radius;
        public override Bounds bounds
        {
            get
            {
                var s = transform.lossyScale;
                float r = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
                return new Bounds(transform.TransformPoint(center), Vector3.one * (2f * r));
            }
        }
    }

    // The capsule runs along its local y axis; its world box is the box around the two end spheres, however it is turned.
    public class CapsuleCollider : Collider
    {
        /// <summary>
        /// This capsule always lies along local y, with no direction field, while Unity's
        /// CapsuleCollider can also lie along local x or z.
        /// </summary>
        public Vector3 center;
        public float radius = .5f, height = 2f;
        protected override Vector3 LocalCenter => center;
        protected override Vector3 LocalExtents => new(radius, Mathf.Max(height * .5f, radius), radius);
        public override Bounds bounds
        {
            get
            {
                var s = transform.lossyScale;
                float r = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z));
                var half = Vector3.up * Mathf.Max(0f, height * .5f - radius);
                Vector3 a = transform.TransformPoint(center + half), b = transform.TransformPoint(center - half);
                var box = new Bounds();
                box.SetMinMax(Vector3.Min(a, b) - Vector3.one * r, Vector3.Max(a, b) + Vector3.one * r);
                return box;
            }
        }
    }

    public struct JointLimits
    {
        public float min, max;
    }

    // A hinge to the world: the physics step keeps the anchor in place and turns the body only about the axis.
    public class HingeJoint : Component
    {
        public Vector3 axis = Vector3.right, anchor;
        public bool useLimits;
        public JointLimits limits;
        [System.NonSerialized] Quaternion restRotation;
        [System.NonSerialized] Vector3 worldAnchor;
        [System.NonSerialized] bool placed;
        internal Vector3 WorldAxis { get { Place(); return (restRotation * axis).normalized; } }
        internal Vector3 WorldAnchor { get { Place(); return worldAnchor; } }
        /// <summary>
        /// The rest rotation and world anchor are fixed on the first read of WorldAxis,
        /// WorldAnchor, angle or AtAngle. Unity fixes them when the joint is created, so a body
        /// turned before that first read counts here as unturned.
        /// </summary>
        void Place()
        {
            if (placed) return;
            placed = true; restRotation = transform.rotation; worldAnchor = transform.TransformPoint(anchor);
        }
        public float angle
        {
            get
            {
                Place();
                var d = transform.rotation * Quaternion.Inverse(restRotation);
                float a = 2f * Mathf.Atan2(Vector3.Dot(new Vector3(d.x, d.y, d.z), WorldAxis), d.w) * Mathf.Rad2Deg;
                return Mathf.DeltaAngle(0f, a);
            }
        }
        internal Quaternion AtAngle(float degrees) { Place(); return Quaternion.AngleAxis(degrees, WorldAxis) * restRotation; }
    }
}
