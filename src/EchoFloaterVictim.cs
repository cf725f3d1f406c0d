/*
 * Lets a floater's attack catch and lift Echo, simulated on the master client or in singleplayer.
 * A Harmony postfix on GetAllWithinRange scans a shared static set of enabled victims and binds
 * each unbound one within range and line of sight to that floater, knocking it down. While bound,
 * FixedUpdate mirrors the floater's state: it cancels gravity, lifting during Out and damping
 * during In. On Impact it slams the body down and arms a two-second window in which
 * OnCollisionEnter applies the floater's damage once.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RepoEnemyMod;

public sealed class EchoFloaterVictim : MonoBehaviour
{
    /// <summary>
    /// These field refs read the floater's private state, range and damage by field name.
    /// </summary>
    static readonly AccessTools.FieldRef<FloaterAttackLogic,FloaterAttackLogic.FloaterAttackState> State =
        AccessTools.FieldRefAccess<FloaterAttackLogic,FloaterAttackLogic.FloaterAttackState>("state");
    static readonly AccessTools.FieldRef<FloaterAttackLogic,float> Range = AccessTools.FieldRefAccess<FloaterAttackLogic,float>("range");
    static readonly AccessTools.FieldRef<FloaterAttackLogic,int> Damage = AccessTools.FieldRefAccess<FloaterAttackLogic,int>("damage");
    /// <summary>
    /// The set is shared across all instances and is kept in step by OnEnable and OnDisable.
    /// </summary>
    static readonly HashSet<EchoFloaterVictim> Active = new();
    FloaterAttackLogic source;
    EchoMotor motor;
    Rigidbody body;
    EnemyHealth health;
    float impactUntil;
    int impactDamage;

    void Awake()
    {
        motor = GetComponent<EchoMotor>(); body = GetComponent<Rigidbody>(); health = GetComponent<EnemyHealth>();
    }
    void OnEnable()
    {
        Active.Add(this);
    }
    void OnDisable()
    {
        // Disabling also drops the binding and any armed impact.
        Active.Remove(this); source = null; impactUntil = 0f;
    }

    void FixedUpdate()
    {
        if (!source || !SemiFunc.IsMasterClientOrSingleplayer() || body.isKinematic) return;
        Vector3 delta = body.position - source.transform.position; delta.y = 0f;
        // Binding ends when the floater is disabled or the horizontal distance passes 1.2 times
        // its range, for example 6 for a range of 5.
        if (!source.isActiveAndEnabled || delta.magnitude > Range(source) * 1.2f)
        {
            source = null; return;
        }

        FloaterAttackLogic.FloaterAttackState state = State(source);
        if (state == FloaterAttackLogic.FloaterAttackState.Impact)
        {
            // Damage is captured now because source is cleared right after.
            impactUntil = Time.time + 2f; impactDamage = Damage(source);
            motor.HoldTumble(2f); body.AddForce(Vector3.down * 30f, ForceMode.Impulse);
            source = null; return;
        }
        if (state != FloaterAttackLogic.FloaterAttackState.Out &&
            state != FloaterAttackLogic.FloaterAttackState.In) { source = null; return; }

        // Reproduce the floater's lift on the held body.
        motor.HoldTumble(2f); body.AddForce(-Physics.gravity, ForceMode.Acceleration);
        if (state == FloaterAttackLogic.FloaterAttackState.Out)
        {
            body.AddForce(Vector3.up * Time.fixedDeltaTime * 20f, ForceMode.Force);
            // Eases horizontal velocity toward zero while keeping the vertical part, by 2 times
            // the fixed timestep per step.
            body.velocity = Vector3.Lerp(body.velocity, Vector3.up * body.velocity.y, Time.fixedDeltaTime * 2f);
        }
        else
        {
            body.velocity = Vector3.Lerp(body.velocity, Vector3.zero, Time.fixedDeltaTime * 2f);
        }
    }

    void OnCollisionEnter(Collision collision)
    {
        if (Time.time >= impactUntil || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        for (int i = 0; i < collision.contactCount; i++)
        {
            // A contact normal with y above 0.4 points mostly upward, like a floor. The first such
            // contact clears the window, so damage lands once.
            if (collision.GetContact(i).normal.y > 0.4f)
            {
                impactUntil = 0f; health.Hurt(impactDamage, Vector3.down); return;
            }
        }
    }

    [HarmonyPatch(typeof(FloaterAttackLogic), "GetAllWithinRange")]
    private static class Capture
    {
        [HarmonyPostfix]
        static void Postfix(FloaterAttackLogic __instance)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            foreach (EchoFloaterVictim victim in Active)
            {
                // Victims already bound to a floater are skipped, so the first floater to capture
                // one keeps it.
                if (!victim || victim.source || !victim.isActiveAndEnabled) continue;
                Vector3 delta = victim.transform.position - __instance.transform.position; delta.y = 0f;
                if (delta.magnitude > Range(__instance)) continue;
                // Line of sight runs from the floater to one unit above the victim and is blocked
                // by Default or PhysGrabObjectHinge colliders.
                if (Physics.Linecast(__instance.transform.position, victim.transform.position + Vector3.up, LayerMask.GetMask("Default", "PhysGrabObjectHinge"), QueryTriggerInteraction.Ignore)) continue;
                victim.source = __instance; victim.motor.KnockDown(Vector3.zero, 2f);
                victim.body.velocity = Vector3.zero; victim.body.angularVelocity = Vector3.zero;
            }
        }
    }
}
