/*
 * Pure rules for how echo enemies notice others and when an attack needs supplemental damage, plus
 * a small cooldown timer. Most float inputs pass through Finite, so NaN or infinity makes those
 * checks fail.
 */
using System;

namespace RepoEnemyMod;

internal static class EchoEnemyReactionPolicy
{
    internal const float ScanInterval = .25f;
    internal const float CueCooldown = 1.5f;
    internal const float MaximumSightRange = 18f;
    internal const float MovementNoiseRange = 9f;
    internal const float VoiceNoiseRange = 12f;

    internal static float NoticeRange(bool visible, float hearingRange, bool movingOrSpeaking)
    {
        // When unseen, hearing range applies only if the target moves or speaks, floored at 2.5:
        // hearing 9 while moving gives 9, still gives 2.5; visible always gives 18.
        if (!visible) return Math.Max(2.5f, movingOrSpeaking ? hearingRange : 0f);
        return MaximumSightRange;
    }

    /// <summary>
    /// Exact, case-sensitive matches on state names.
    /// </summary>
    internal static bool CanInvestigate(string state) => state is "Idle" or "Roam" or "Roaming" or "Investigate" or "InvestigateWalk";

    internal static bool KeepRobeFocus(string state, float now, float until)
        => state is "ChargeV3" or "AttackV3" && Finite(now) && Finite(until) && now < until;

    internal static bool CanNotice(bool host, bool live, bool selfOrEcho, bool busyWithPlayer, bool receptiveState, bool lineOfSight, float distance, float range)
        => host && live && !selfOrEcho && !busyWithPlayer && receptiveState && lineOfSight && Finite(distance) && Finite(range) && distance >= 0f && range > 0f && distance <= range;

    internal static bool NativeDamagePathEnabled(bool enemyLogic, bool hasEnemyRigidbody, float enemyCooldown, float physCooldown, float playerCooldown)
        => enemyLogic && (hasEnemyRigidbody ? enemyCooldown > 0f : enemyCooldown > 0f || physCooldown > 0f || playerCooldown > 0f);

    /// <summary>
    /// True when the native path is off or would neither kill nor damage, yet the attack would
    /// kill, damage or tumble, and a positive finite cooldown is given.
    /// </summary>
    internal static bool NeedsAttackSupplement(bool host, bool liveAttack, bool echoVictim, bool selfOrEcho, bool playerLogic, bool detectionOnly, bool nativeDamagePath, bool nativeEnemyKill, int nativeEnemyDamage, bool playerKill, int playerDamage, float tumbleTime, float cooldown)
        => host && liveAttack && echoVictim && !selfOrEcho && playerLogic && !detectionOnly
           && (!nativeDamagePath || (!nativeEnemyKill && nativeEnemyDamage <= 0))
           && (playerKill || playerDamage > 0 || (Finite(tumbleTime) && tumbleTime > 0f)) && Finite(cooldown) && cooldown > 0f;

    internal static int Damage(bool kill, int playerDamage, int currentHealth)
        => currentHealth <= 0 ? 0 : kill ? currentHealth : Math.Max(0, Math.Min(playerDamage, currentHealth));

    internal static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

    internal sealed class Cooldown
    {
        /// <summary>
        /// Starts at negative infinity, so the first Ready with a finite time is true.
        /// </summary>
        private float until = float.NegativeInfinity;

        internal bool Ready(float now) => Finite(now) && now >= until;

        internal bool TryUse(float now, float duration)
        {
            // A rejected call keeps the previous deadline; now + duration must also stay finite.
            if (!Ready(now) || !Finite(duration) || duration <= 0f || !Finite(now + duration)) return false;
            until = now + duration;
            return true;
        }
    }
}
