// Stand-in for UnityEngine's Rigidbody, Collision and the physics step (forces, gravity, drag, constraints, hinges, push-out from solid colliders), written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode { Force, Acceleration, Impulse }
    public enum RigidbodyConstraints { None = 0, FreezeRotationY = 32, FreezeRotation = 112 }
    public enum RigidbodyInterpolation { None, Interpolate }
    public enum CollisionDetectionMode { Discrete, ContinuousDynamic, ContinuousSpeculative }

    public class Rigidbody : Component
    {
        public Vector3 velocity, angularVelocity;
        public float mass = 1f, drag, angularDrag = .05f;
        public bool isKinematic, useGravity = true;
        public RigidbodyConstraints constraints;
        public RigidbodyInterpolation interpolation;
        public CollisionDetectionMode collisionDetectionMode;
        [NonSerialized] Vector3 acceleration, velocityChange, angularAcceleration, angularVelocityChange;
        [NonSerialized] Quaternion? pendingRotation;

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        internal IEnumerable<Collider> Colliders => GetComponentsInChildren<Collider>().Where(c => c.Live && !c.isTrigger && c.attachedRigidbody == this);
        public Vector3 worldCenterOfMass
        {
            get
            {
                // Taken as the centre of the combined collider bounds, whereas Unity derives it
                // from the colliders' shapes.
                Bounds? all = null;
                foreach (var c in Colliders) { var b = c.bounds; if (all is Bounds a) { a.Encapsulate(b); all = a; } else all = b; }
                return all?.center ?? transform.position;
            }
        }
        public Vector3 GetPointVelocity(Vector3 worldPoint) => velocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass);

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (mode == ForceMode.Force) acceleration += force / mass;
            else if (mode == ForceMode.Acceleration) acceleration += force;
            else velocityChange += force / mass;
        }
        // Turning inertia is taken as the mass.
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (mode == ForceMode.Force) angularAcceleration += torque / mass;
            else if (mode == ForceMode.Acceleration) angularAcceleration += torque;
            else angularVelocityChange += torque / mass;
        }
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
        }
        public void MoveRotation(Quaternion rot) => pendingRotation = rot;
        /// <summary>
        /// Bodies never sleep in this stub, so there is nothing to wake; Unity wakes a sleeping
        /// body.
        /// </summary>
        public void WakeUp() {}

        internal bool Dynamic => !isKinematic && !GetComponent<HingeJoint>();

        internal void Integrate(float dt)
        {
            if (pendingRotation is Quaternion r) rotation = r;
            pendingRotation = null;
            if (!isKinematic)
            {
                var v = velocity + acceleration * dt + velocityChange;
                if (useGravity) v += Physics.gravity * dt;
                var w = angularVelocity + angularAcceleration * dt + angularVelocityChange;
                v *= Mathf.Max(0f, 1f - drag * dt);
                w = Vector3.ClampMagnitude(w * Mathf.Max(0f, 1f - angularDrag * dt), 7f);
                int c = (int)constraints;
                if ((c & 2) != 0) v.x = 0; if ((c & 4) != 0) v.y = 0; if ((c & 8) != 0) v.z = 0;
                if ((c & 16) != 0) w.x = 0; if ((c & 32) != 0) w.y = 0; if ((c & 64) != 0) w.z = 0;
                var joint = GetComponent<HingeJoint>();
                if (joint)
                {
                    var axis = joint.WorldAxis;
                    float speed = Vector3.Dot(w, axis), angle = joint.angle + speed * dt * Mathf.Rad2Deg;
                    if (joint.useLimits && (angle < joint.limits.min || angle > joint.limits.max))
                    { angle = Mathf.Clamp(angle, joint.limits.min, joint.limits.max); speed = 0f; }
                    w = axis * speed; v = Vector3.zero;
                    rotation = joint.AtAngle(angle);
                    position = joint.WorldAnchor - rotation * Vector3.Scale(joint.anchor, transform.lossyScale);
                }
                else
                {
                    position += v * dt;
                    if (w.sqrMagnitude > 1e-12f) rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w) * rotation;
                }
                velocity = v; angularVelocity = w;
            }
            acceleration = velocityChange = angularAcceleration = angularVelocityChange = Vector3.zero;
        }
    }

    public struct ContactPoint
    {
        public Vector3 point, normal;
    }

    public class Collision
    {
        internal ContactPoint contact;
        public Collider collider { get; internal set; }
        public Rigidbody rigidbody => collider.attachedRigidbody;
        /// <summary>
        /// Always the collider's object, and likewise its transform below, whereas Unity gives the
        /// rigidbody's object and transform when the collider has one.
        /// </summary>
        public GameObject gameObject => collider.gameObject;
        public Transform transform => collider.transform;
        public Vector3 relativeVelocity { get; internal set; }
        /// <summary>
        /// Always one contact, and GetContact ignores its index, whereas Unity reports every
        /// contact point and checks the index.
        /// </summary>
        public int contactCount => 1;
        public ContactPoint GetContact(int index) => contact;
    }

    public static partial class Physics
    {
        static HashSet<(int, int)> touching = new();
        // Grab-only layers are there for grab rays: their colliders take part in no contact.
        static readonly int grabOnly = LayerMask.GetMask("StaticGrabObject");
        static bool Solid(Collider c) => c.Live && !c.isTrigger && (grabOnly & (1 << c.gameObject.layer)) == 0;

        // stand-in only: one physics step, called by the frame loop after FixedUpdate
        internal static void StandInStep(float deltaTime)
        {
            var bodies = Object.FindObjectsOfType<Rigidbody>();
            foreach (var body in bodies) body.Integrate(deltaTime);
            var solids = Object.FindObjectsOfType<Collider>().Where(Solid).ToArray();
            var now = new HashSet<(int, int)>();
            var messages = new List<(GameObject, string, Collision)>();
            // A body with a hinge is never moved by contact here, though in Unity a jointed body
            // still collides.
            foreach (var body in bodies.Where(b => b && b.Dynamic))
                foreach (var own in body.Colliders.Where(Solid).ToArray())
                    foreach (var other in solids)
                    {
                        var otherBody = other.attachedRigidbody;
                        if (otherBody == body || other.transform.IsChildOf(body.transform)) continue;
                        int a = own.GetInstanceID(), b = other.GetInstanceID();
                        var key = a < b ? (a, b) : (b, a);
                        if (now.Contains(key)) continue;
                        var ba = own.bounds; var bb = other.bounds;
                        float depth = float.PositiveInfinity; int axis = 0;
                        for (int i = 0; i < 3; i++)
                        {
                            float overlap = Mathf.Min(ba.max[i], bb.max[i]) - Mathf.Max(ba.min[i], bb.min[i]);
                            if (overlap < depth) { depth = overlap; axis = i; }
                        }
                        // A pair already in contact stays so within 2 cm, so resting bodies do not flicker.
                        if (depth < (touching.Contains(key) ? -.02f : -.002f)) continue;
                        now.Add(key);
                        var n = Vector3.zero; n[axis] = ba.center[axis] >= bb.center[axis] ? 1f : -1f;
                        var point = Vector3.zero;
                        for (int i = 0; i < 3; i++) point[i] = (Mathf.Max(ba.min[i], bb.min[i]) + Mathf.Min(ba.max[i], bb.max[i])) * .5f;
                        var otherVelocity = otherBody ? otherBody.velocity : Vector3.zero;
                        var relative = body.velocity - otherVelocity;
                        bool bothMove = otherBody && otherBody.Dynamic;
                        float share = bothMove ? otherBody.mass / (body.mass + otherBody.mass) : 1f;
                        // Push-out and the velocity change act only along the chosen axis, with no
                        // friction or bounce, whereas Unity applies material friction and
                        // bounciness.
                        if (depth > 0f)
                        {
                            body.position += n * (depth * share);
                            if (bothMove) otherBody.position -= n * (depth * (1f - share));
                        }
                        float va = Vector3.Dot(body.velocity, n), vb = Vector3.Dot(otherVelocity, n);
                        if (bothMove && va - vb < 0f)
                        {
                            float common = (body.mass * va + otherBody.mass * vb) / (body.mass + otherBody.mass);
                            body.velocity += n * (common - va); otherBody.velocity += n * (common - vb);
                        }
                        else if (!bothMove && va < 0f) body.velocity -= n * va;
                        string message = touching.Contains(key) ? "OnCollisionStay" : "OnCollisionEnter";
                        messages.Add((body.gameObject, message, new Collision { collider = other, relativeVelocity = -relative, contact = new ContactPoint { point = point, normal = n } }));
                        messages.Add((otherBody ? otherBody.gameObject : other.gameObject, message,
                            new Collision { collider = own, relativeVelocity = relative, contact = new ContactPoint { point = point, normal = -n } }));
                    }
            // Pairs that stop touching simply drop out of the set, and no OnCollisionExit is ever
            // sent, unlike Unity.
            touching = now;
            foreach (var (target, message, collision) in messages)
                if (target) StandIn.Send(target, message, collision);
        }
    }
}
