/*
 * Pushes a hinged door with torque so it swings along the direction of travel, for the host only.
 * TryOpen is called repeatedly: it keeps a latched door for up to 2.5 s while its center of mass
 * stays within 2.5 units, otherwise drops it and waits 0.5 s before sphere-casting again. Cast
 * hits are taken nearest first, and the first hit outside this object decides: anything not a
 * usable vertical hinged door ends the search.
 */
using System.Linq;
using UnityEngine;

namespace RepoEnemyMod;

public sealed class EchoDoors : MonoBehaviour
{
    private PhysGrabHinge door;
    private HingeJoint joint;
    private Rigidbody doorBody;
    private float sign, until, retryAt;
    public int OpenAttempts { get; private set; }

    public bool TryOpen(Vector3 travel)
    {
        if (travel.sqrMagnitude < .01f || !SemiFunc.IsMasterClientOrSingleplayer()) return false;
        if (door && (!joint || !doorBody || Time.time > until || Vector3.Distance(transform.position, doorBody.worldCenterOfMass) > 2.5f))
        { door = null; retryAt = Time.time + .5f; }
        if (!door && Time.time >= retryAt)
            foreach (var h in Physics.SphereCastAll(transform.position + Vector3.up, .22f, travel.normalized, 1.5f,
                EchoMotor.SolidMask, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
            {
                if (h.collider.transform.IsChildOf(transform)) continue;
                var hinge = h.collider.GetComponentInParent<PhysGrabHinge>();
                if (!hinge) break;
                var j = hinge.GetComponent<HingeJoint>();
                var b = hinge.GetComponent<Rigidbody>();
                if (!j || !b || b.isKinematic || (b.constraints & RigidbodyConstraints.FreezeRotationY) != 0) break;
                if (Mathf.Abs(Vector3.Dot(hinge.transform.TransformDirection(j.axis), Vector3.up)) < .8f) break;
                var bounds = h.collider.bounds; if (bounds.size.y < 1.25f) break;
                var axis = hinge.transform.TransformDirection(j.axis);
                // The sign of the cross product of hinge-to-center-of-mass and travel, taken along
                // the axis, picks the rotation that swings the door away in the travel direction;
                // near zero defaults to +1.
                float side = Vector3.Dot(Vector3.Cross(b.worldCenterOfMass - hinge.transform.TransformPoint(j.anchor), travel.normalized), axis);
                sign = Mathf.Abs(side) < .01f ? 1f : Mathf.Sign(side);
                if (j.useLimits)
                {
                    if (j.limits.max - j.limits.min < 30f) break;
                    // Reverses when fewer than 30 degrees remain toward the limit: limits -90 to
                    // 90, angle 70, sign +1 gives 90 - 70 = 20, so sign becomes -1.
                    if (sign > 0 && j.limits.max - j.angle < 30f) sign = -1f;
                    else if (sign < 0 && j.angle - j.limits.min < 30f) sign = 1f;
                }
                door = hinge; joint = j; doorBody = b; until = Time.time + 2.5f; OpenAttempts++;
                break;
            }
        if (!door || !joint || !doorBody) return false;
        var axisW = door.transform.TransformDirection(joint.axis);
        float velocity = Vector3.Dot(doorBody.angularVelocity, axisW);
        // Drives angular velocity toward sign times 1.8 rad/s with gain 8, clamped to ±24: at rest
        // with sign +1 the acceleration is 14.4.
        doorBody.AddTorque(axisW * Mathf.Clamp((sign * 1.8f - velocity) * 8f, -24f, 24f), ForceMode.Acceleration);
        door.GetComponent<PhysGrabObject>()?.EnemyInteractTimeSet();
        // True while the joint angle is under 60 degrees either way; false once past it or when no
        // door is latched.
        return Mathf.Abs(joint.angle) < 60f;
    }

    /// <summary>
    /// Forgets the door and clears the retry delay, so the next TryOpen may cast at once.
    /// </summary>
    private void OnDisable() { door = null; joint = null; doorBody = null; retryAt = 0; }
}
