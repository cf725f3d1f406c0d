/*
 * Points an enemy at a world position by trying handlers in order: EchoAdditionalAttacks first,
 * then a robe through EchoRobeAttack, then a runner. The runner's private stuck-attack target is
 * written and its private UpdateState is invoked with AttackStuckPlayer. The method returns true
 * once one handler accepts. It only runs on the host or in singleplayer, and never while the enemy
 * is stunned or chasing.
 */
using HarmonyLib;
using UnityEngine;

namespace RepoEnemyMod;

static class EchoPositionAttack
{
    static readonly AccessTools.FieldRef<EnemyRunner, Vector3> RunnerPoint =
        AccessTools.FieldRefAccess<EnemyRunner, Vector3>("stuckAttackTarget");
    static readonly System.Reflection.MethodInfo RunnerState = AccessTools.Method(typeof(EnemyRunner), "UpdateState");

    internal static bool TryStart(Enemy enemy, Vector3 position)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || enemy.IsStunned() || enemy.CheckChase()) return false;
        if (EchoAdditionalAttacks.TryStart(enemy, position)) return true;
        var robe = enemy.GetComponent<EnemyRobe>();
        // A robe in a state CanInvestigate rejects does not stop the search; control falls through
        // to the runner check.
        if (robe && robe.isActiveAndEnabled && EchoEnemyReactionPolicy.CanInvestigate(robe.currentState.ToString()))
            return EchoRobeAttack.TryStart(robe, position);
        var runner = enemy.GetComponent<EnemyRunner>();
        if (runner && runner.isActiveAndEnabled && EchoEnemyReactionPolicy.CanInvestigate(runner.currentState.ToString()))
        {
            // Written before the state switch so the target is already set when AttackStuckPlayer
            // begins.
            RunnerPoint.Invoke(runner) = position;
            RunnerState.Invoke(runner, new object[] { EnemyRunner.State.AttackStuckPlayer });
            return true;
        }
        return false;
    }
}
