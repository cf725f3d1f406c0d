/*
 * Makes a robe enemy charge and face a given point. TryStart stores a focus point with a 6-second
 * deadline, writes the robe's private stuck-attack target and switches it to ChargeV3 through the
 * private UpdateState. The RotationLogic prefix calls Rotate, which replaces the robe's turning
 * while the focus lasts. Finish sends a focused robe in AttackV3 back to Idle.
 */
using HarmonyLib;
using UnityEngine;

namespace RepoEnemyMod;

static class EchoRobeAttack
{
    sealed class Focus { internal Vector3 Point; internal float Until; }
    /// <summary>
    /// A weak-keyed table, so a focus entry does not keep its robe alive.
    /// </summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<EnemyRobe, Focus> Focuses = new();
    static readonly AccessTools.FieldRef<EnemyRobe, Vector3> AttackPoint =
        AccessTools.FieldRefAccess<EnemyRobe, Vector3>("stuckAttackTarget");
    static readonly AccessTools.FieldRef<EnemyRobe, Quaternion> Rotation =
        AccessTools.FieldRefAccess<EnemyRobe, Quaternion>("rotationTarget");
    static readonly System.Reflection.MethodInfo SetState =
        AccessTools.Method(typeof(EnemyRobe), "UpdateState");

    internal static bool TryStart(EnemyRobe robe, Vector3 position)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !robe || !robe.isActiveAndEnabled
            || !EchoEnemyReactionPolicy.CanInvestigate(robe.currentState.ToString())) return false;
        // An existing focus is reused, with its point and deadline refreshed.
        var focus = Focuses.GetValue(robe, _ => new Focus());
        focus.Point = position; focus.Until = Time.time + 6f;
        AttackPoint.Invoke(robe) = position;
        SetState.Invoke(robe, new object[] { EnemyRobe.State.ChargeV3 });
        return true;
    }
    internal static bool Rotate(EnemyRobe robe)
    {
        // Returning true lets the original RotationLogic run.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !Focuses.TryGetValue(robe, out var focus)) return true;
        // When the policy drops the focus, the entry is removed and normal rotation resumes at
        // once.
        if (!EchoEnemyReactionPolicy.KeepRobeFocus(robe.currentState.ToString(), Time.time, focus.Until)) { Focuses.Remove(robe); return true; }
        var direction = focus.Point - robe.transform.position; direction.y = 0;
        // Under 0.1 units away the previous target is kept, which avoids LookRotation on a
        // near-zero vector.
        if (direction.sqrMagnitude > .01f) Rotation.Invoke(robe) = Quaternion.LookRotation(direction);
        robe.transform.rotation = SemiFunc.SpringQuaternionGet(robe.rotationSpring, Rotation.Invoke(robe), -1f);
        // Returning false skips the original RotationLogic.
        return false;
    }
    internal static void Finish(EnemyRobe robe)
    {
        // Acts only on a robe that has a focus and is currently in AttackV3.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !Focuses.TryGetValue(robe, out _) || robe.currentState != EnemyRobe.State.AttackV3) return;
        Focuses.Remove(robe); SetState.Invoke(robe, new object[] { EnemyRobe.State.Idle });
    }
}

[HarmonyPatch(typeof(EnemyRobe), "RotationLogic")]
static class EchoRobeAttackRotation
{
    static bool Prefix(EnemyRobe __instance) => EchoRobeAttack.Rotate(__instance);
}
