/*
 * On the host or in singleplayer, collisions from moving physics objects become damage on the
 * sibling EnemyHealth, scaled by the object's mass and its speed before impact. Awake caches the
 * health and motor components. OnCollisionEnter filters out unsuitable objects and reads the
 * pre-impact velocity through a private field reference. It then applies a per-object cooldown,
 * hurts, counts the hit, and may call the motor's KnockDown. OnDisable empties the cooldown table.
 */
using HarmonyLib;
using UnityEngine;

namespace RepoEnemyMod;

public sealed class EchoObjectDamage : MonoBehaviour
{
    /// <summary>
    /// Reads the detector's private previousPreviousVelocityRaw, which serves here as the object's
    /// velocity before the collision altered it.
    /// </summary>
    static readonly AccessTools.FieldRef<PhysGrabObjectImpactDetector, Vector3> BeforeImpact =
        AccessTools.FieldRefAccess<PhysGrabObjectImpactDetector, Vector3>("previousPreviousVelocityRaw");
    /// <summary>
    /// Object instance ID mapped to the Time.time until which that object cannot deal damage again.
    /// </summary>
    readonly System.Collections.Generic.Dictionary<int, float> cooldowns = new();
    EnemyHealth health;
    EchoMotor motor;
    public int ObjectHits { get; private set; }

    void Awake() { health = GetComponent<EnemyHealth>(); motor = GetComponent<EchoMotor>(); }
    void OnCollisionEnter(Collision collision)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !health.objectHurt) return;
        var grab = collision.collider.GetComponentInParent<PhysGrabObject>();
        if (!grab || grab.GetComponent<PlayerTumble>() || grab.GetComponent<EnemyRigidbody>() || grab.GetComponent<PhysGrabCart>()) return;
        if (grab.GetComponent<PhysGrabHinge>() && grab.GetComponent<HingeJoint>()) return;
        var body = grab.GetComponent<Rigidbody>(); var impact = grab.GetComponent<PhysGrabObjectImpactDetector>();
        if (!body || body.isKinematic || !impact) return;
        foreach (var hurt in grab.GetComponentsInChildren<HurtCollider>())
            if (hurt.isActiveAndEnabled && hurt.enemyLogic) return; // melee/attack damage is deliberately unchanged.
        var before = BeforeImpact.Invoke(impact);
        // Both the stored velocity and the collision's relative velocity must reach 2.5, so slow
        // nudges are ignored.
        if (before.magnitude < 2.5f || collision.relativeVelocity.magnitude < 2.5f) return;
        int id = grab.GetInstanceID();
        if (cooldowns.TryGetValue(id, out float until) && Time.time < until) return;
        // Past 64 entries the whole table is cleared rather than pruned, which also ends any
        // running cooldowns early.
        if (cooldowns.Count > 64) cooldowns.Clear();
        cooldowns[id] = Time.time + 0.75f;
        // Speed tiers: 4 gives 1, 6 gives 2, 9 gives 3.
        int intent = before.magnitude >= 8f ? 3 : before.magnitude >= 5f ? 2 : 1;
        // Example: mass 2, intent 2, multiplier 1 gives 5*2*2*1 = 20; results are clamped to
        // 1..80.
        int dmg = Mathf.Clamp(Mathf.RoundToInt(5f * body.mass * intent * health.objectHurtMultiplier), 1, 80);
        health.Hurt(dmg, before.normalized);
        ObjectHits++;
        // Knock strength is mass*intent clamped to 3..7, so mass 0.5 at intent 2 yields 1, raised
        // to 3; mass 0.5 at intent 1 skips the call.
        if (body.mass >= 1f || intent >= 2) motor.KnockDown(before.normalized * Mathf.Clamp(body.mass * intent, 3f, 7f), 2f);
        EnemyMod.Log.LogInfo($"Echo hit by moving object: {dmg} HP.");
    }
    void OnDisable() => cooldowns.Clear();
}
