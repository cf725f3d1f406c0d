/*
 * Spawns Echo through REPOLib when the host presses F3, on reachable open floor a few metres in
 * front of the local player. Update must run every frame for GetKeyDown to register; it applies a
 * one-second cooldown, then checks level, host, peer and player conditions in order and asks
 * TryPosition for a spawn point. The enemy is created facing the player. Every outcome goes
 * through Show, which keeps one message for five seconds and logs it, and Draw paints that message
 * during OnGUI.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace RepoEnemyMod;

/// <summary>
/// Host-only F3 key that spawns Echo on clear floor near the local player.
/// </summary>
internal static class EchoManualSpawnHotkey
{
    internal const KeyCode SpawnKey = KeyCode.F3;
    /// <summary>
    /// Reads PlayerAvatar's non-public isDisabled field through a Harmony field reference that is
    /// built once.
    /// </summary>
    private static readonly AccessTools.FieldRef<PlayerAvatar, bool> Disabled =
        AccessTools.FieldRefAccess<PlayerAvatar, bool>("isDisabled");
    /// <summary>
    /// Deadline in unscaled time, so the cooldown still runs out when the time scale is changed.
    /// </summary>
    private static float nextAttempt;
    private static float messageUntil;
    private static string message = "";
    internal static void Update()
    {
        if (!Input.GetKeyDown(SpawnKey) || Time.unscaledTime < nextAttempt) return;
        // Presses are ignored while text is being typed or while the cursor is free, as it is in
        // menus.
        if (!SemiFunc.NoTextInputsActive() || Cursor.lockState != CursorLockMode.Locked) return;
        // The cooldown starts before any check, so failed presses are also limited to one per
        // second.
        nextAttempt = Time.unscaledTime + 1f;
        try
        {
            // Unity's bool conversion also treats destroyed singletons as missing.
            if (!GameManager.instance || !RunManager.instance || !GameDirector.instance
                || !EnemyDirector.instance || !LevelGenerator.Instance || !LevelGenerator.Instance.Generated
                || !SemiFunc.RunIsLevel() || GameDirector.instance.currentState != GameDirector.gameState.Main)
            { Show("F3: enter a generated gameplay level first."); return; }
            if (!SemiFunc.IsMasterClientOrSingleplayer()) { Show("F3: only the host can spawn Echo."); return; }
            if (!EchoPeers.AllReady()) { Show("F3: every player needs Echo 0.11.1."); return; }
            PlayerAvatar player = SemiFunc.PlayerGetLocal();
            // A player who exists but is disabled is rejected as well.
            if (!player || Disabled(player)) { Show("F3: you need a living player in the level."); return; }
            if (!TryPosition(player, out Vector3 position))
            { Show("F3: no clear floor nearby. Move into a larger space and try again."); return; }

            // The facing is flattened to yaw only. TryPosition keeps the spawn at least 2.3 m away
            // with at most 1.2 m of height difference, so the horizontal gap is at least about
            // 1.96 m and never zero.
            Vector3 sight = player.transform.position - position;
            sight.y = 0f;
            var spawned = REPOLib.Modules.Enemies.SpawnEnemy(EchoFactory.Setup, position,
                Quaternion.LookRotation(sight.normalized), false);
            // A null result and an empty list both count as failure.
            Show(spawned != null && spawned.Count > 0
                ? "Echo spawned nearby (F3)."
                : "Echo could not spawn. Check matching versions and LogOutput.log.");
        }
        catch (Exception e)
        {
            // The full exception goes to the log, and the player sees only a short hint.
            EnemyMod.Log.LogError("F3 Echo spawn failed: " + e);
            Show("Echo could not spawn. See BepInEx/LogOutput.log.");
        }
    }
    /// <summary>
    /// Snaps the player onto the navmesh within 2 m, then tries 4 m, 3 m and 5 m rings. For each
    /// ring it tries directions from straight ahead outward to straight behind. The first candidate
    /// that passes every check is returned.
    /// </summary>
    private static bool TryPosition(PlayerAvatar player, out Vector3 position)
    {
        position = default;
        if (!NavMesh.SamplePosition(player.transform.position, out NavMeshHit local, 2f, NavMesh.AllAreas))
            return false;
        // The camera's view direction is used when there is one, otherwise the body's forward
        // direction.
        Vector3 look = player.localCamera ? player.localCamera.transform.forward : player.transform.forward;
        look.y = 0f;
        // When the player looks almost straight up or down, the flattened vector is shorter than
        // 0.1 and falls back to the body's forward direction.
        if (look.sqrMagnitude < 0.01f) look = player.transform.forward;
        look.y = 0f;
        look.Normalize();
        // A single path object is reused for every candidate.
        NavMeshPath path = new NavMeshPath();
        // Enemies are included so a spawn never overlaps an existing enemy.
        int blockers = EchoMotor.SolidMask | LayerMask.GetMask("Enemy");
        int sightBlockers = LayerMask.GetMask(
            "Default", "StaticGrabObject", "PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge");
        foreach (float distance in new[] { 4f, 3f, 5f })
            foreach (float angle in new[] { 0f, 45f, -45f, 90f, -90f, 135f, -135f, 180f })
            {
                // Positive angles turn clockwise seen from above, so 45 at 4 m is a point 4 m
                // away, 45° to the right of the view.
                Vector3 wanted = local.position + Quaternion.Euler(0f, angle, 0f) * look * distance;
                if (!NavMesh.SamplePosition(wanted, out NavMeshHit ground, 0.7f, NavMesh.AllAreas)) continue;
                // Rejects candidates on another floor (more than 1.2 m higher or lower) and
                // candidates closer than 2.3 m.
                if (Mathf.Abs(ground.position.y - local.position.y) > 1.2f
                    || Vector3.Distance(ground.position, local.position) < 2.3f) continue;
                // Requires a complete navmesh path from the player, so the point is in the same
                // walkable region.
                if (!NavMesh.CalculatePath(local.position, ground.position, NavMesh.AllAreas, path)
                    || path.status != NavMeshPathStatus.PathComplete) continue;
                // An upright capsule from 0.4 m to 1.45 m with a radius of 0.35 m must be free of
                // solids.
                if (Physics.CheckCapsule(ground.position + Vector3.up * .4f,
                        ground.position + Vector3.up * 1.45f, .35f, blockers, QueryTriggerInteraction.Ignore)) continue;
                // At 1 m height there must be a clear line from the player's point to the
                // candidate, so the spawn is in view.
                if (Physics.Linecast(local.position + Vector3.up, ground.position + Vector3.up,
                        sightBlockers, QueryTriggerInteraction.Ignore)) continue;
                position = ground.position;
                return true;
            }
        return false;
    }
    private static void Show(string text)
    {
        // A new message replaces any earlier one and restarts the five-second display.
        message = text;
        messageUntil = Time.unscaledTime + 5f;
        EnemyMod.Log.LogInfo(text);
    }
    internal static void Draw()
    {
        if (Time.unscaledTime >= messageUntil) return;
        // Box placed 20 px from the left and 105 px from the bottom. Its width is 850 px, or the
        // screen width minus 40 when that is less (a 600 px screen gives 560).
        GUI.Box(new Rect(20f, Screen.height - 105f,
                Mathf.Min(850, Screen.width - 40), 44f), message);
    }
}
