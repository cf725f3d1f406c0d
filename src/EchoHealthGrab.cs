/*
 * Lets players give their health to Echo by holding a small grab hitbox that follows a target on
 * Echo's appearance. Each LateUpdate moves to that target and enables the hitbox only while the
 * target is visible and Echo is neither tumbling nor dead; otherwise all grabbers are released. On
 * the master client or in singleplayer, each full second of holding by grabbers within 3.5
 * triggers a transfer. Each such holder with more than 10 health loses 10 and heals Echo by up to
 * 10.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace RepoEnemyMod;

/// <summary>
/// Execution order 100 runs this after scripts at the default order, so it follows any movement of
/// the target made earlier in the frame.
/// </summary>
[DefaultExecutionOrder(100)]
public sealed class EchoHealthGrab : MonoBehaviour
{
    static readonly AccessTools.FieldRef<EnemyHealth,int> HP = AccessTools.FieldRefAccess<EnemyHealth,int>("healthCurrent");
    static readonly AccessTools.FieldRef<EnemyHealth,bool> Dead = AccessTools.FieldRefAccess<EnemyHealth,bool>("dead");
    static readonly AccessTools.FieldRef<PhysGrabber,StaticGrabObject> Grabbed =
        AccessTools.FieldRefAccess<PhysGrabber,StaticGrabObject>("grabbedStaticGrabObject");
    static readonly AccessTools.FieldRef<PlayerHealth,int> DonorHP = AccessTools.FieldRefAccess<PlayerHealth,int>("health");
    EnemyHealth health;
    EchoMotor motor;
    EchoAppearance appearance;
    StaticGrabObject grab;
    BoxCollider hitbox;
    float heldFor;
    public int Transfers { get; private set; }
    public bool IsHeld => grab && grab.playerGrabbing.Count > 0 && hitbox.enabled;

    void Awake()
    {
        health = GetComponentInParent<EnemyHealth>();
        motor = GetComponentInParent<EchoMotor>();
        grab = GetComponent<StaticGrabObject>();
        hitbox = GetComponent<BoxCollider>();
    }

    void LateUpdate()
    {
        // The appearance is looked up on each LateUpdate until one is found, then cached.
        if (!appearance) appearance = health.GetComponent<EchoAppearance>();
        Transform target = appearance ? appearance.HealthGrabTarget : null;
        bool available = target && appearance.HealthGrabVisible && !motor.IsTumbling && !Dead(health);
        if (target) transform.SetPositionAndRotation(target.position, target.rotation);
        hitbox.enabled = available;

        if (!available) { Release(); return; }
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        PhysGrabber[] holders = grab.playerGrabbing.Where(p =>
            p && p.playerAvatar && p.grabbed && Grabbed(p) == grab &&
            Vector3.Distance(p.playerAvatar.transform.position, transform.position) <= 3.5f).ToArray();
        // The hold timer restarts whenever no valid holder remains.
        if (holders.Length == 0) { heldFor = 0f; return; }

        heldFor += Time.deltaTime;
        if (heldFor < 1f) return;
        // Time beyond one second is discarded, so each transfer needs a fresh full second.
        heldFor = 0f;
        foreach (PhysGrabber grabber in holders)
        {
            PlayerAvatar donor = grabber.playerAvatar;
            // With Echo at 75 of 80, it heals 5 but the donor still loses 10.
            if (HP(health) < health.health && DonorHP(donor.playerHealth) > 10)
            {
                health.Heal(Mathf.Min(10, health.health - HP(health)));
                donor.playerHealth.HurtOther(10, Vector3.zero, false, -1, true);
                donor.HealedOther(); Transfers++;
                // Support points are added only when the donor is the local player.
                if (donor == SemiFunc.PlayerGetLocal() && ProgressionManager.instance)
                    ProgressionManager.instance.roundPointsSupport += 10f;
            }
        }
    }

    void Release()
    {
        heldFor = 0f;
        PlayerAvatar local = PlayerController.instance ? SemiFunc.PlayerGetLocal() : null;
        // The local grabber is released first, then every listed grabber still holding this grab,
        // then the list is cleared.
        if (local && local.physGrabber && Grabbed(local.physGrabber) == grab)
            local.physGrabber.ReleaseObject(-1, 0.1f);
        foreach (PhysGrabber grabber in grab.playerGrabbing.ToArray())
            if (grabber && Grabbed(grabber) == grab) grabber.ReleaseObject(-1, 0.1f);
        grab.playerGrabbing.Clear(); grab.grabbed = false;
    }

    void OnDisable()
    {
        if (hitbox) hitbox.enabled = false;
        // Drop any grabbers still holding this grab.
        if (grab) Release();
    }
}
