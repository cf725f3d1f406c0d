using System;
using RepoEnemyMod;
using UnityEngine;
using Xunit;
using static RepoEnemyMod.Tests.PluginHost;
using Stage = RepoEnemyMod.CartMischiefCycle.Stage;

namespace RepoEnemyMod.Tests;

public class CartTheftTests
{
    [Fact]
    public void J10_EchoHelpsWithAnUnattendedLoadedCartThenStealsItUntilAPlayerGrabsIt()
    {
        // The copied host waits in a closet in the truck; a friend keeps an eye on Echo in room 1.
        var (echo, host, friend) = EchoWithFriend(StandInGame.RoomCenter(1) + new Vector3(-3f, 0f, -3f), rooms: 2);
        var theft = echo.GetComponent<EchoCartTheft>();
        var beam = echo.GetComponent<EchoCartBeam>();
        host.transform.rotation = Quaternion.LookRotation(-Vector3.forward);
        StandInGame.AddWall(new Vector3(3.5f, 1.5f, -3f), new Vector3(3f, 3f, 0.2f));
        StandInGame.AddWall(new Vector3(2f, 1.5f, -4f), new Vector3(0.2f, 3f, 2f));
        Assert.Equal("No reachable loaded, unattended cart nearby. Put valuables in a cart outside the truck.", theft.TestStart());

        // A loaded cart by the west wall of room 1, its handle towards the middle. Switched off, the mischief does not
        // start past the first chance (25-40 s after Echo appeared).
        var cart = StandInGame.AddCart(StandInGame.RoomCenter(1) + new Vector3(-2.5f, 0f, 1f), -Vector3.right);
        for (int i = 0; i < 3; i++) StandInGame.AddValuable(cart, 1200);
        EnemyMod.CartSabotage.Value = false;
        try { Run(echo, friend, towards: true, 42f, () => theft.Stage != Stage.Idle); }
        finally { EnemyMod.CartSabotage.Value = true; }
        Assert.Equal(Stage.Idle, theft.Stage);

        // Once Echo sets off for the cart, nobody watches.
        Run(echo, friend, towards: true, 60f, () => theft.Stage != Stage.Idle);
        Run(echo, friend, towards: false, 15f, () => theft.Stage != Stage.Approaching);
        Assert.Equal(Stage.Helping, theft.Stage);
        Assert.True(beam.Visible);
        Run(echo, friend, towards: false, 10f, () => theft.TheftStarts > 0, () => Assert.True(beam.Visible));
        Assert.Equal((1, Stage.Stealing), (theft.TheftStarts, theft.Stage));
        Vector3 from = cart.transform.position;
        Run(echo, friend, towards: false, 5f, () => Vector3.Distance(from, cart.transform.position) > 2f,
            () => Assert.True(theft.Stage == Stage.Stealing && cart.cartActive));
        Assert.True(Vector3.Distance(from, cart.transform.position) > 2f, $"cart moved from {from} to {cart.transform.position}");

        // The friend catches up beside the cart and grabs its handle: Echo lets go, and at once lines up to attack them
        // although they watch it.
        Vector3 spot = cart.transform.position + cart.transform.right * 2f;
        friend.transform.SetPositionAndRotation(spot, Quaternion.LookRotation(Vector3.Scale(echo.transform.position - spot, new Vector3(1f, 0f, 1f))));
        friend.physGrabber.StandInGrab(cart.GetComponent<PhysGrabObject>(), cart.cartGrabPoint.position);
        StandIn.Step();
        Assert.Equal(Stage.Idle, theft.Stage);
        Assert.False(beam.Visible);
        Run(echo, friend, towards: true, 0.5f, () => echo.Behaviour == HeadbuttCycle.Stage.LiningUp);
        Assert.Equal(HeadbuttCycle.Stage.LiningUp, echo.Behaviour);
    }

    [Fact]
    public void CartMischiefCycleRules()
    {
        var cycle = new CartMischiefCycle();
        // An approach gives up after 12 s.
        cycle.Begin();
        cycle.Step(11.9f, true, true, false);
        Assert.Equal(Stage.Approaching, cycle.Current);
        cycle.Step(0.2f, true, true, false);
        Assert.Equal(Stage.Idle, cycle.Current);

        // 3 s of help, then an unwatched loaded cart is readied for 1.2 s and stolen, for 12 s at most.
        cycle.Hold();
        cycle.Step(2.9f, true, true, false);
        Assert.Equal(Stage.Helping, cycle.Current);
        cycle.Step(0.1f, false, true, false);
        cycle.Step(0.1f, true, false, false);
        Assert.Equal(Stage.Helping, cycle.Current);
        cycle.Step(0.1f, true, true, false);
        Assert.Equal((Stage.Readying, 1.2f), (cycle.Current, cycle.Remaining));
        cycle.Step(1.2f, true, true, false);
        Assert.Equal((Stage.Stealing, 12f), (cycle.Current, cycle.Remaining));
        cycle.Step(11.9f, true, false, false);
        Assert.Equal(Stage.Stealing, cycle.Current);
        cycle.Step(0.2f, true, false, false);
        Assert.Equal(Stage.Idle, cycle.Current);

        // Watched, the theft still comes after 8 s of holding; being watched or emptied while readying goes back to
        // 2 s of help, keeping the time held.
        cycle.Hold();
        cycle.Step(3f, true, true, false);
        cycle.Step(0.5f, true, false, false);
        Assert.Equal((Stage.Helping, 2f), (cycle.Current, cycle.Remaining));
        cycle.Step(2f, true, false, false);
        cycle.Step(2f, true, false, false);
        Assert.Equal(Stage.Helping, cycle.Current);
        cycle.Step(0.6f, true, false, false);
        Assert.Equal(Stage.Readying, cycle.Current);
        cycle.Step(0.5f, false, false, false);
        Assert.Equal((Stage.Helping, 2f), (cycle.Current, cycle.Remaining));
        // An emptied cart ends a theft; an interruption ends any stage; bad frame times count as zero.
        cycle.Steal();
        cycle.Step(float.NaN, true, true, false);
        cycle.Step(-5f, true, true, false);
        Assert.Equal((Stage.Stealing, 12f), (cycle.Current, cycle.Remaining));
        cycle.Step(0.1f, false, true, false);
        Assert.Equal(Stage.Idle, cycle.Current);
        foreach (Action start in new Action[] { cycle.Begin, cycle.Hold, cycle.Steal })
        {
            start();
            cycle.Step(0f, true, true, true);
            Assert.Equal((Stage.Idle, 0f), (cycle.Current, cycle.Remaining));
        }
    }

    [Fact]
    public void CartTheftMotionRules()
    {
        // Overrides refresh once expired or while the live value is not above the held one; bad values never.
        Assert.True(CartTheftMotion.CanRefreshOverride(0f, 9f, 4f));
        Assert.True(CartTheftMotion.CanRefreshOverride(0.05f, 4f, 4f));
        Assert.False(CartTheftMotion.CanRefreshOverride(0.05f, 9f, 4f));
        Assert.False(CartTheftMotion.CanRefreshOverride(float.NaN, 1f, 4f));
        Assert.False(CartTheftMotion.CanRefreshOverride(0f, 1f, -1f));

        // Echo leads at full speed up to 3.2 m ahead of the cart, slowing to a stop at 3.8 m.
        Assert.Equal(4.5f, CartTheftMotion.LeaderPace(3.2f), 4);
        Assert.Equal(2.25f, CartTheftMotion.LeaderPace(3.5f), 4);
        Assert.Equal(0f, CartTheftMotion.LeaderPace(3.9f));
        Assert.Equal(0f, CartTheftMotion.LeaderPace(-1f));
        Assert.Equal(0f, CartTheftMotion.LeaderPace(float.NaN));

        // The wanted velocity is 3 x the error plus the leader's, capped at the lower limit; the push steers to it
        // (5 x the difference plus half of it), capped at 8.
        Assert.Equal((1.65f, 0f), Round(CartTheftMotion.Acceleration(0.1f, 0f, 0f, 0f, 0f, 0f, 10f)));
        Assert.Equal((0f, 1f), Round(CartTheftMotion.Acceleration(0f, 0f, 0f, 2f, 0f, 2f, 10f)));
        Assert.Equal((0f, -4f), Round(CartTheftMotion.Acceleration(0f, 5f, 0f, 0f, 0f, 3f, 2f)));
        Assert.Equal((8f, 0f), Round(CartTheftMotion.Acceleration(10f, 0f, 0f, 0f, 0f, 0f, 10f)));
        Assert.Equal((0f, 0f), CartTheftMotion.Acceleration(1f, 0f, 0f, 0f, 0f, 0f, -1f));
        Assert.Equal((0f, 0f), CartTheftMotion.Acceleration(1f, float.PositiveInfinity, 0f, 0f, 0f, 0f, 4f));
    }

    static (float, float) Round((float X, float Z) a) => ((float)Math.Round(a.X, 4), (float)Math.Round(a.Z, 4));

    [Fact]
    public void CartTheftProgressRules()
    {
        var progress = new CartTheftProgress();
        // Gains of 0.15 m or less are jitter: 2.5 s without a real gain gives up.
        progress.Begin(10f);
        Assert.False(progress.ShouldRelease(1.5f, 9.9f, false));
        Assert.False(progress.ShouldRelease(0.9f, 9.8f, false));
        Assert.False(progress.ShouldRelease(2.4f, 9.7f, false));
        Assert.True(progress.ShouldRelease(0.2f, 9.7f, false));
        // 1.25 s blocked in a row gives up, however the distance shrinks; a free step restarts the count.
        progress.Begin(10f);
        Assert.False(progress.ShouldRelease(1f, 9f, true));
        Assert.False(progress.ShouldRelease(0.1f, 8f, false));
        Assert.False(progress.ShouldRelease(1.2f, 7f, true));
        Assert.True(progress.ShouldRelease(0.1f, 6f, true));
        // Nonsense lets go at once.
        foreach (var (dt, remaining) in new[] { (float.NaN, 5f), (-0.1f, 5f), (0.1f, float.PositiveInfinity), (0.1f, -1f) })
        {
            progress.Begin(10f);
            Assert.True(progress.ShouldRelease(dt, remaining, false));
        }
    }

    [Fact]
    public void CartApproachPathRules()
    {
        const float No = float.PositiveInfinity;
        // From 0 to 1: straight (10) or round a corner through 3 then 2 (3 + 2 + 1); NaN and negative lengths are no edges.
        var edges = new float[,]
        {
            { 0f, 10f, -1f, 3f },
            { 10f, 0f, 1f, No },
            { float.NaN, 1f, 0f, 2f },
            { 3f, No, 2f, 0f },
        };
        Assert.Equal(new[] { 3, 2, 1 }, CartApproachPath.Find(edges));
        edges[0, 1] = 5f;
        Assert.Equal(new[] { 1 }, CartApproachPath.Find(edges));
        // No way into the goal.
        Assert.Null(CartApproachPath.Find(new float[,] { { 0f, No, 1f }, { 1f, 0f, No }, { No, No, 0f } }));
        Assert.Null(CartApproachPath.Find(new float[,] { { 0f, float.NaN }, { 1f, 0f } }));
        Assert.Throws<ArgumentException>(() => CartApproachPath.Find(new float[1, 1]));
        Assert.Throws<ArgumentException>(() => CartApproachPath.Find(new float[2, 3]));
    }
}
