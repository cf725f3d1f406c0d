using System;
using System.Collections.Generic;
using System.Linq;
using RepoEnemyMod;
using UnityEngine;
using UnityEngine.AI;
using Xunit;
using static RepoEnemyMod.Tests.PluginHost;
using Stage = RepoEnemyMod.HeadbuttCycle.Stage;

namespace RepoEnemyMod.Tests;

public class FollowAndHeadbuttTests
{
    [Fact]
    public void J7_AWatchingPlayerIsNeverAttackedWhileEchoWalksBetweenPointsNearTheGroup()
    {
        var (echo, _, watcher) = EchoWithFriend(StandInGame.RoomCenter(1) + new Vector3(-3f, 0f, 3f), rooms: 2);
        var stops = new List<Vector3>();
        Vector3 last = echo.transform.position;
        float walked = 0f, fastest = 0f, sampledAt = Time.time;
        Run(echo, watcher, towards: true, 30f, frame: () =>
        {
            Vector3 at = echo.transform.position;
            Assert.Equal(Stage.Following, echo.Behaviour);
            Assert.True(NavMesh.SamplePosition(at, out _, 0.05f, NavMesh.AllAreas), $"Echo left the walkable area at {at}");
            Assert.InRange(Vector3.Distance(at, watcher.transform.position), 0.8f, 10f);
            if (Time.time < sampledAt + 0.25f) return;
            // Every quarter second: the distance walked, the pace, and where it stood still (2 m or more from the last stop).
            float step = Vector3.Distance(at, last);
            walked += step;
            fastest = Mathf.Max(fastest, step / (Time.time - sampledAt));
            if (step < 0.01f && (stops.Count == 0 || Vector3.Distance(stops[^1], at) > 2f)) stops.Add(at);
            last = at;
            sampledAt = Time.time;
        });
        Assert.True(walked > 20f, $"walked {walked} m");
        Assert.True(stops.Count >= 4, $"{stops.Count} stops");
        Assert.InRange(fastest, 1f, 2.7f);
    }

    [Fact]
    public void J8_EchoLinesUpBehindAnUnwatchedPlayerSprintsDivesKnocksThemDownAndFlees()
    {
        var (echo, _, target) = EchoWithFriend(StandInGame.RoomCenter(1), rooms: 2);
        var stages = new List<Stage> { echo.Behaviour };
        void Record() { if (echo.Behaviour != stages[^1]) stages.Add(echo.Behaviour); }
        Run(echo, target, towards: false, 120f, () => echo.SuccessfulHeadbutts > 0, Record);
        Assert.Equal(1, echo.SuccessfulHeadbutts);
        Assert.Equal(Stage.Following, stages[0]);
        Assert.Equal(new[] { Stage.LiningUp, Stage.Sprinting, Stage.Diving }, stages.TakeLast(3));
        Assert.True(target.isTumbling);
        Vector3 struck = target.transform.position;
        Run(echo, target, towards: false, 1.3f, frame: () => Assert.True(target.isTumbling));
        Assert.True(Vector3.Distance(struck, target.transform.position) > 1f);
        Assert.Equal(100, target.playerHealth.health);
        Run(echo, target, towards: false, 5f, () => echo.Behaviour == Stage.Fleeing, Record);
        Assert.Equal(new[] { Stage.Diving, Stage.Recovering, Stage.Fleeing }, stages.TakeLast(3));

        // The player gets up and walks back; the old direct-damage headbutt, started at once by the test command
        // even while watched.
        Run(echo, target, towards: true, 15f, () => echo.Behaviour == Stage.Following && !target.isTumbling);
        target.transform.position = StandInGame.RoomCenter(1);
        EnemyMod.PlayerLikeImpact.Value = false;
        try
        {
            Assert.StartsWith("Echo headbutt test", echo.TestAttack());
            StandIn.Step();
            Assert.Equal(Stage.LiningUp, echo.Behaviour);
            Run(echo, target, towards: true, 20f, () => echo.SuccessfulHeadbutts > 1);
            Assert.Equal(2, echo.SuccessfulHeadbutts);
            Assert.Equal(100 - EnemyMod.Damage.Value, target.playerHealth.health);
        }
        finally { EnemyMod.PlayerLikeImpact.Value = true; }

        StandInGame.MakeMultiplayer(localIsMaster: false);
        Assert.Equal("Only the host can start an Echo attack test.", echo.TestAttack());
    }

    [Fact]
    public void J8_WithAPitTwoMetresFromThePlayerTheRunUpAimsThemIntoIt()
    {
        var (echo, _, target) = EchoWithFriend(StandInGame.RoomCenter(1), rooms: 2);
        StandInGame.AddPit(StandInGame.RoomCenter(1) + new Vector3(3.25f, 0f, 0f), new Vector2(2.5f, 8f));
        // Watched, Echo takes no opening of its own; the test command starts the cycle.
        Run(echo, target, towards: true, 6f);
        echo.TestAttack();
        StandIn.Step();
        Assert.Equal(Stage.LiningUp, echo.Behaviour);
        Assert.Equal(1, echo.HazardRunUps);
        Run(echo, target, towards: false, 10f, () => target.transform.position.y < -2f);
        Assert.Equal(1, echo.SuccessfulHeadbutts);
        Assert.True(target.transform.position.y < -2f, $"player at {target.transform.position}");
    }

    [Fact]
    public void J9_TheCopiedPlayerSeeingEchoInTheSameRoomSendsItFleeing()
    {
        PluginHost.Fresh();
        StandInGame.GenerateLevel(levelsCompleted: 0);
        var player = StandInGame.AddPlayer(StandInGame.RoomCenter(1), Vector3.forward);
        var echo = PressF3();
        float spawned = Time.time;
        // Echo roams off into the next room: past the 2 s grace, the copied player watching from another room
        // does not send it away.
        Run(echo, player, towards: true, 10f, () => echo.transform.position.z > 16f && Time.time > spawned + 2.5f);
        Assert.True(echo.transform.position.z > 16f);
        Assert.Equal(Stage.Following, echo.Behaviour);

        // The player walks into Echo's room, 2 m away in plain view: a glimpse is not enough, half a second is.
        Vector3 at = echo.transform.position;
        player.transform.position = at + (StandInGame.RoomCenter(2) - at).normalized * 2f;
        StandIn.RunSeconds(0.15f);
        Assert.Equal(Stage.Following, echo.Behaviour);
        StandIn.RunSeconds(0.35f);
        Assert.Equal(Stage.Fleeing, echo.Behaviour);
    }

    [Fact]
    public void HeadbuttCycleRules()
    {
        var cycle = new HeadbuttCycle(5f);
        bool Step(float dt, bool unsuspecting = true, bool linedUp = false, bool diveRange = false, bool contact = false,
            bool blocked = false, bool stunned = false, bool ready = true) =>
            cycle.Step(dt, unsuspecting, linedUp, diveRange, contact, blocked, stunned, ready);

        // The friendly wait runs out, but only an unsuspecting target starts the line-up.
        Step(4f);
        Step(2f, unsuspecting: false);
        Assert.Equal(Stage.Following, cycle.Current);
        Step(0f);
        Assert.Equal(Stage.LiningUp, cycle.Current);
        // The 0.65 s telegraph must be unbroken.
        Step(0.5f, linedUp: true);
        Step(0.1f);
        Step(0.5f, linedUp: true);
        Assert.Equal(Stage.LiningUp, cycle.Current);
        Step(0.2f, linedUp: true);
        Assert.Equal(Stage.Sprinting, cycle.Current);
        // The dive waits for 0.3 s of sprint; contact strikes once.
        Step(0.2f, diveRange: true);
        Assert.Equal(Stage.Sprinting, cycle.Current);
        Step(0.2f, diveRange: true);
        Assert.Equal(Stage.Diving, cycle.Current);
        Assert.True(Step(0.1f, contact: true));
        Assert.False(Step(0.1f, contact: true));
        // Recovery is held while the body still tumbles, then 8 s of flight and a 25 s friendly wait.
        Step(1f);
        Step(1f, ready: false);
        Assert.Equal((Stage.Recovering, HeadbuttCycle.RecoverySeconds), (cycle.Current, cycle.Remaining));
        Step(0.6f);
        Step(float.NaN);
        Step(-3f);
        Assert.Equal((Stage.Fleeing, 8f), (cycle.Current, cycle.Remaining));
        Step(8f);
        Assert.Equal((Stage.Following, 25f), (cycle.Current, cycle.Remaining));

        // A blocked or timed-out line-up waits 3 s; a blocked or long sprint flees; a stun before the sprint waits 8 s,
        // from the sprint on it recovers without a hit.
        cycle.Reset(0f);
        Step(0f);
        Step(0.1f, blocked: true);
        Assert.Equal((Stage.Following, 3f), (cycle.Current, cycle.Remaining));
        Step(3f);
        Step(9f);
        Assert.Equal((Stage.Following, 3f), (cycle.Current, cycle.Remaining));
        Step(3f);
        Step(1f, linedUp: true);
        Step(1.8f);
        Assert.Equal(Stage.Fleeing, cycle.Current);
        cycle.Reset(0f);
        Step(0f);
        Step(0.1f, stunned: true);
        Assert.Equal((Stage.Following, 8f), (cycle.Current, cycle.Remaining));
        cycle.Reset(0f);
        Step(0f);
        Step(1f, linedUp: true);
        Step(0.4f, diveRange: true);
        Assert.False(Step(0.1f, contact: true, stunned: true));
        Assert.Equal(Stage.Recovering, cycle.Current);
    }

    [Fact]
    public void BehaviourPolicyRules()
    {
        var policy = new EchoBehaviourPolicy();
        // Arriving starts a 1.5 s inspection; while the company cooldown runs a companion is ignored.
        Assert.True(policy.Step(1f, true, true, false));
        Assert.Equal(EchoBehaviourPolicy.Intent.Inspecting, policy.Current);
        Assert.False(policy.Step(1f, true, false, false));
        Assert.True(policy.Step(1f, true, false, false));
        Assert.Equal((EchoBehaviourPolicy.Intent.Roaming, 18f), (policy.Current, policy.Remaining));
        // After it, a companion near at the end of a roam gets 3 s of company, which ends when they leave.
        Assert.False(policy.Step(15f, false, false, false));
        Assert.True(policy.Step(3f, true, false, false));
        Assert.Equal((EchoBehaviourPolicy.Intent.Company, 3f), (policy.Current, policy.Remaining));
        Assert.False(policy.Step(1f, true, false, false));
        Assert.True(policy.Step(0.5f, false, false, false));
        Assert.Equal((EchoBehaviourPolicy.Intent.Roaming, 18f), (policy.Current, policy.Remaining));
        // A failed route restarts the roam; bad frame times count as zero.
        policy.Step(5f, false, false, false);
        Assert.True(policy.Step(0f, false, false, true));
        policy.Step(float.NaN, false, false, false);
        policy.Step(-2f, false, false, false);
        Assert.Equal(18f, policy.Remaining);

        Assert.Equal(10f, EchoBehaviourPolicy.FriendlyDelay(18f, 0.5f, 2f));
        Assert.Equal(8f, EchoBehaviourPolicy.FriendlyDelay(10f, 0.5f, 2f));
        Assert.Equal(8f, EchoBehaviourPolicy.FriendlyDelay(-5f, 1f, -3f));

        Assert.False(EchoBehaviourPolicy.NeedsEscapeReplan(true, false, false, false, true, 0.5f));
        Assert.True(EchoBehaviourPolicy.NeedsEscapeReplan(true, false, false, false, true, 0.2f));
        Assert.False(EchoBehaviourPolicy.NeedsEscapeReplan(true, false, false, false, false, 0f));
        Assert.True(EchoBehaviourPolicy.NeedsEscapeReplan(false, false, false, false, false, 1f));
        Assert.True(EchoBehaviourPolicy.NeedsEscapeReplan(true, true, false, false, false, 1f));
        Assert.True(EchoBehaviourPolicy.NeedsEscapeReplan(true, false, true, false, false, 1f));
        Assert.True(EchoBehaviourPolicy.NeedsEscapeReplan(true, false, false, true, false, 1f));

        // Escape spots: farther from the threat and more directly away is better; a failed one costs 12.
        Assert.Equal(float.NegativeInfinity, EchoBehaviourPolicy.EscapeScore(0.5f, 9f, 1f, false));
        Assert.Equal(6.9f, EchoBehaviourPolicy.EscapeScore(3f, 4f, 1f, false), 4);
        Assert.Equal(5.8f - 12f, EchoBehaviourPolicy.EscapeScore(10f, 4f, 0f, true), 4);

        // Routes: a room exit outranks any route inside; a route passing the threat is refused; hidden spots and
        // clearance add, failed routes cost.
        Assert.Equal(float.NegativeInfinity, EchoBehaviourPolicy.RouteScore(0.5f, 2f, 3f, 2f, 1f, false, 1f, false));
        Assert.Equal(23.5f, EchoBehaviourPolicy.RouteScore(10f, 2f, 8f, 2f, 1f, false, 1f, false), 4);
        Assert.Equal(23.5f + 7f + 1f - 18f, EchoBehaviourPolicy.RouteScore(10f, 2f, 8f, 2f, 1f, true, 5f, true), 4);
        Assert.Equal(float.NegativeInfinity, EchoBehaviourPolicy.RouteScore(10f, 3f, 8f, 1.5f, 1f, false, 1f, false));
        Assert.Equal(971f, EchoBehaviourPolicy.RouteScore(10f, 2f, 8f, 2f, 1f, false, 1f, false, exitsRoom: true), 4);
        Assert.Equal(1000f - 30f + 12f + 2f - 2f - 500f, EchoBehaviourPolicy.RouteScore(10f, 3f, 8f, 0.5f, 0f, true, 3f, true, exitsRoom: true), 4);
    }

    [Fact]
    public void OriginalEncounterPolicyRules()
    {
        object a = new(), b = new();
        Assert.True(EchoOriginalEncounterPolicy.SharesRoom(new[] { a }, new[] { b, a }));
        Assert.False(EchoOriginalEncounterPolicy.SharesRoom(new[] { a }, new[] { b }));
        Assert.False(EchoOriginalEncounterPolicy.SharesRoom(null, new[] { a }));

        var policy = new EchoOriginalEncounterPolicy();
        policy.Reset(0f);
        // Sight in the 2 s grace counts nothing; 0.4 s of sight after it is an encounter; the next waits 8 s.
        Assert.False(policy.Observe(1.9f, 0.2f, true, true, 1));
        Assert.False(policy.Observe(2.1f, 0.2f, true, true, 1));
        Assert.True(policy.Observe(2.3f, 0.2f, true, true, 1));
        Assert.False(policy.Observe(2.5f, 0.2f, true, true, 1));
        Assert.False(policy.Observe(10.2f, 0.2f, true, true, 1));
        // Losing sight after an encounter keeps the next one at least 2 s away.
        Assert.False(policy.Observe(10.3f, 0.2f, true, false, 1));
        Assert.False(policy.Observe(12.2f, 0.2f, true, true, 1));
        Assert.False(policy.Observe(12.4f, 0.2f, true, true, 1));
        Assert.True(policy.Observe(12.6f, 0.2f, true, true, 1));

        // Broken sight, an ineligible moment, a suspension or no players restart the count; a bad frame time adds nothing.
        foreach (Action<EchoOriginalEncounterPolicy> interrupt in new Action<EchoOriginalEncounterPolicy>[]
        {
            p => p.Observe(3.2f, 0.2f, true, false, 1), p => p.Observe(3.2f, 0.2f, false, true, 1),
            p => p.SuspendExposure(), p => p.Observe(3.2f, 0.2f, true, true, 0),
        })
        {
            policy.Reset(0f);
            Assert.False(policy.Observe(3f, 0.2f, true, true, 1));
            interrupt(policy);
            Assert.False(policy.Observe(3.4f, 0.25f, true, true, 1));
        }
        // Two 0.2 s samples of a float clock can read 0.20000005 + 0.1999998 s: that is the 0.4 s.
        policy.Reset(0f);
        Assert.False(policy.Observe(3f, float.NaN, true, true, 1));
        Assert.False(policy.Observe(3.2f, 0.20000005f, true, true, 1));
        Assert.True(policy.Observe(3.4f, 0.1999998f, true, true, 1));
    }

    [Fact]
    public void TacticsPolicyRules()
    {
        Assert.Equal(3f, EchoTacticsPolicy.VoiceHold(5f));
        Assert.Equal(2f, EchoTacticsPolicy.VoiceHold(2f, 2.5f));
        Assert.Equal(1f, EchoTacticsPolicy.VoiceHold(5f, 1f));
        Assert.Equal(0f, EchoTacticsPolicy.VoiceHold(float.NaN));
        Assert.Equal(0f, EchoTacticsPolicy.VoiceHold(2f, 0f));

        Assert.True(EchoTacticsPolicy.Opportunity(true, true, false, true, false, 4f));
        Assert.False(EchoTacticsPolicy.Opportunity(true, true, true, true, false, 4f));
        Assert.False(EchoTacticsPolicy.Opportunity(true, true, false, false, false, 4f));
        Assert.False(EchoTacticsPolicy.Opportunity(true, true, false, true, true, 4f));
        Assert.False(EchoTacticsPolicy.Opportunity(true, false, false, true, false, 4f));
        Assert.False(EchoTacticsPolicy.Opportunity(true, true, false, true, false, 2.3f));
        Assert.False(EchoTacticsPolicy.Opportunity(true, true, false, true, false, 6.6f));

        Assert.True(EchoTacticsPolicy.Bait(true, true, true, 3f, 10f));
        Assert.False(EchoTacticsPolicy.Bait(true, true, false, 3f, 10f));
        Assert.False(EchoTacticsPolicy.Bait(true, true, true, 1f, 10f));
        Assert.False(EchoTacticsPolicy.Bait(true, true, true, 3f, 5f));
        Assert.False(EchoTacticsPolicy.Bait(true, true, true, 3f, 15f));

        Assert.Equal(24.8f, EchoTacticsPolicy.CoverScore(true, 10f, 20f, 3f), 4);
        foreach (var (hidden, route, monster, pass) in new[] { (false, 10f, 20f, 3f), (true, 0.5f, 20f, 3f), (true, 25f, 20f, 3f), (true, 10f, 3f, 3f), (true, 10f, 20f, 2f), (true, float.NaN, 20f, 3f) })
            Assert.Equal(float.NegativeInfinity, EchoTacticsPolicy.CoverScore(hidden, route, monster, pass));
    }

    [Fact]
    public void HazardsScoreDropsAndPitsButNotStepsOrWalledOffDrops()
    {
        PluginHost.Fresh();
        StandInGame.GenerateLevel(levelsCompleted: 0, rooms: 2);
        Vector3 feet = StandInGame.RoomCenter(1);
        StandInGame.AddPit(feet + new Vector3(3.25f, 0f, 0f), new Vector2(2.5f, 4f), depth: 3f, deadly: false);
        StandInGame.AddPit(feet + new Vector3(-3.25f, 0f, 0f), new Vector2(2.5f, 4f), depth: 3f);
        StandInGame.AddPit(feet + new Vector3(0f, 0f, -3f), new Vector2(2f, 1.5f), depth: 1f, deadly: false);

        // The first open sample is 2.6 m out: a 3 m drop scores 1.5, a death pit 3, weighed by 1.4 - 0.15 per metre.
        var drop = EchoHazards.Evaluate(feet, Vector3.right);
        Assert.Equal(1.5f * (1.4f - 2.6f * 0.15f), drop.Score, 3);
        Assert.Equal(1.95f, drop.Edge.x - feet.x, 3);
        Assert.Equal(3f * (1.4f - 2.6f * 0.15f), EchoHazards.Evaluate(feet, -Vector3.right).Score, 3);
        // A 1 m step, open floor, a drop out of reach and feet off the ground score nothing.
        Assert.Equal(0f, EchoHazards.Evaluate(feet, -Vector3.forward).Score);
        Assert.Equal(0f, EchoHazards.Evaluate(feet, Vector3.forward).Score);
        Assert.Equal(0f, EchoHazards.Evaluate(feet, Vector3.right, 2f).Score);
        Assert.Equal(0f, EchoHazards.Evaluate(feet + Vector3.up, Vector3.right).Score);
        // A wall before the drop stops the push.
        StandInGame.AddWall(feet + new Vector3(1f, 1.5f, 0f), new Vector3(0.2f, 3f, 4f));
        Assert.Equal(0f, EchoHazards.Evaluate(feet, Vector3.right).Score);
    }
}
