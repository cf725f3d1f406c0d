/*
 * Runs a six-stage timed state machine that the caller advances once per frame through Step,
 * passing a delta time and perception flags. Each stage counts Remaining down and moves on when it
 * times out or a flag allows. The normal path is Following, LiningUp, Sprinting, Diving,
 * Recovering, Fleeing, and then back to Following. Step returns true at most once per dive.
 */
namespace RepoEnemyMod;
using System;

/// <summary>Pure timing cycle for the sprint/stun/escape loop.</summary>
public sealed class HeadbuttCycle
{
    /// <summary>
    /// Declaration order matters, because Step treats every stage from Sprinting onward as
    /// committed by using a &gt;= comparison.
    /// </summary>
    public enum Stage { Following, LiningUp, Sprinting, Diving, Recovering, Fleeing }
    public Stage Current { get; private set; }
    public float Remaining { get; private set; }
    public const float DiveSeconds = .75f, RecoverySeconds = .55f, FleeSeconds = 8, TelegraphSeconds = .65f, MinimumSprintSeconds = .3f;
    /// <summary>
    /// prepared counts unbroken seconds spent lined up, sprinted counts seconds in the current
    /// sprint, and hit blocks a second contact report within one dive.
    /// </summary>
    private float prepared, sprinted; private bool hit;
    public HeadbuttCycle(float friendlySeconds) { Reset(friendlySeconds); }
    public void Reset(float friendlySeconds) { Current = Stage.Following; Remaining = Math.Max(0, friendlySeconds); hit = false; prepared = sprinted = 0; }
    public void Escape(float seconds = FleeSeconds) { Current = Stage.Fleeing; Remaining = Math.Max(0, seconds); }
    /// <summary>Returns true once when contact is made during a dive.</summary>
    public bool Step(float dt, bool unsuspecting, bool linedUp, bool diveRange, bool contact, bool blocked, bool stunned, bool movementReady = true)
    {
        // NaN, infinite or negative deltas become 0, so the timers never run backwards.
        dt = float.IsNaN(dt) || float.IsInfinity(dt) ? 0 : Math.Max(0, dt);
        if (stunned) {
            // A stun after committing skips straight to Recovering, with hit preset. A stun before
            // that restarts Following with an 8-second wait.
            if (Current >= Stage.Sprinting) { Current = Stage.Recovering; Remaining = RecoverySeconds; hit = true; }
            else Reset(8);
            return false;
        }
        // While movement is not ready, the Recovering and Fleeing timers stay frozen.
        if (!movementReady && Current is Stage.Recovering or Stage.Fleeing) return false;
        Remaining -= dt;
        // Losing alignment zeroes the count. At 0.1 s per frame, the count first reaches 0.65 on
        // the seventh frame (0.7).
        if (Current == Stage.LiningUp) prepared = linedUp ? prepared + dt : 0;
        if (Current == Stage.Sprinting) sprinted += dt;
        switch (Current) {
        case Stage.Following: if (Remaining <= 0 && unsuspecting) { Current = Stage.LiningUp; Remaining = 9; prepared = 0; } break;
        case Stage.LiningUp:
            if (blocked || Remaining <= 0) Reset(3);
            else if (linedUp && unsuspecting && prepared >= TelegraphSeconds) { Current = Stage.Sprinting; Remaining = 1.7f; sprinted = 0; }
            break;
        case Stage.Sprinting:
            if (blocked || Remaining <= 0) Escape();
            else if (diveRange && sprinted >= MinimumSprintSeconds) { Current = Stage.Diving; Remaining = DiveSeconds; hit = false; }
            break;
        case Stage.Diving:
            if (Remaining <= 0 || blocked) { Current = Stage.Recovering; Remaining = RecoverySeconds; }
            else if (contact && !hit) { hit = true; return true; }
            break;
        case Stage.Recovering: if (Remaining <= 0) Escape(FleeSeconds); break;
        // Ends the loop with a 25-second wait in Following.
        case Stage.Fleeing: if (Remaining <= 0) Reset(25); break;
        }
        return false;
    }
}
