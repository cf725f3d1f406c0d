/*
 * A prefix on HurtCollider.EnemyHurt takes over when a player's enemy-logic hurt collider touches
 * an enemy with EchoMotor. The enemy gets KnockDown along the player's velocity, and the player
 * gets a short tumble and a push back. Every other case runs the original method.
 */
using HarmonyLib;
using UnityEngine;

namespace RepoEnemyMod;

[HarmonyPatch(typeof(HurtCollider), "EnemyHurt")]
static class EchoPlayerImpact
{
    [HarmonyPrefix] static bool Prefix(HurtCollider __instance, Enemy _enemy, ref bool __result)
    {
        var echo = _enemy ? _enemy.GetComponent<EchoMotor>() : null;
        var player = __instance.GetComponentInParent<PlayerTumble>();
        if (!echo || !player || !__instance.enemyLogic) return true;
        // Clients report no hit and skip the original, leaving the outcome to the host.
        if (!SemiFunc.IsMasterClientOrSingleplayer()) { __result = false; return false; }
        var body = player.GetComponent<Rigidbody>();
        var away = echo.transform.position - player.transform.position; away.y = 0;
        // With no rigidbody, or under 2 units of speed, the push is 5 units along the horizontal
        // player-to-enemy line.
        var dir = body ? body.velocity : away.normalized * 5f; if (dir.magnitude < 2f) dir = away.normalized * 5f;
        echo.KnockDown(dir, 3f);
        player.TumbleOverrideTime(.4f); player.TumbleForce(-away.normalized * 2f); // hit + light recoil, but no player count/HP loss.
        // Reports a hit while skipping the original method.
        __result = true; return false;
    }
}
