using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using Xunit;
using static RepoEnemyMod.Tests.PluginHost;
using Object = UnityEngine.Object;

namespace RepoEnemyMod.Tests;

public class KnockdownTests
{
    static void StandsOnTheFloor(EchoMotor motor)
    {
        StepUntil(() => !motor.IsTumbling, 8f);
        Assert.Equal("Standing", motor.RecoveryStatus);
        Assert.Equal(0f, motor.transform.position.y, 2);
        Assert.True(NavMesh.SamplePosition(motor.transform.position, out _, 0.5f, NavMesh.AllAreas));
    }

    [Fact]
    public void J11_QsThrownObjectsAndAFloaterKnockEchoDownAndHurtsFlashAndSound()
    {
        var (echo, _, friend) = EchoWithFriend(StandInGame.RoomCenter(1), rooms: 3);
        var motor = echo.GetComponent<EchoMotor>();
        var health = echo.GetComponent<EnemyHealth>();
        var feedback = echo.GetComponent<EchoDamageFeedback>();

        // The friend runs at Echo and presses Q 1.5 m from it: down it goes, nobody loses health.
        StandIn.RunSeconds(1f);
        var at = echo.transform.position - friend.transform.position;
        StandInGame.Run(friend, at.normalized * 5f);
        StepUntil(() => Vector3.Distance(friend.transform.position, echo.transform.position) < 1.5f, 3f);
        StandInGame.PressQ(friend);
        StepUntil(() => motor.Knockdowns > 0, 1f);
        Assert.True(motor.IsTumbling);
        StandIn.RunSeconds(1f);
        Assert.Equal(1, motor.Knockdowns);
        Assert.Equal(100, friend.playerHealth.health);
        Assert.Equal(80, health.healthCurrent);
        StandsOnTheFloor(motor);

        // A 2 kg valuable thrown at 6 m/s takes 20 health, floors Echo, flashes its copy red and plays the hurt sound.
        Vector3 chest = echo.transform.position + Vector3.up;
        var valuable = StandInGame.Throw(chest + Vector3.right, Vector3.right * -6f, 2f);
        StepUntil(() => health.healthCurrent < 80, 1f);
        StandIn.Step();
        Assert.Equal(60, health.healthCurrent);
        Assert.Equal(2, motor.Knockdowns);
        Assert.True(motor.IsTumbling);
        Assert.Equal((1, 1), (feedback.HurtFlashesPlayed, feedback.HurtSoundsPlayed));
        Assert.Equal(Color.red, echo.transform.Find("Echo").GetComponentInChildren<SkinnedMeshRenderer>().sharedMaterials[0].GetColor("_ColorOverlay"));
        // The valuable is picked up (the stand-in floor has no friction: it would slide on into Echo again).
        Object.Destroy(valuable.gameObject);
        StandsOnTheFloor(motor);

        // A floater attacking 2 m away lifts Echo, then its slam costs the floater's damage.
        var floater = StandInGame.AddMonster<EnemyFloater>(echo.transform.position + (StandInGame.RoomCenter(2) - echo.transform.position).normalized * 2f);
        StandInGame.FloaterAttack(floater);
        float highest = 0f;
        StepUntil(() => { highest = Mathf.Max(highest, echo.transform.position.y); return health.healthCurrent < 60; }, 5f);
        Assert.True(highest > 1f, $"lifted to {highest} m");
        Assert.Equal(60 - floater.GetComponentInChildren<FloaterAttackLogic>(true).damage, health.healthCurrent);
        Assert.Equal((2, 2), (feedback.HurtFlashesPlayed, feedback.HurtSoundsPlayed));
        StandsOnTheFloor(motor);
    }

    [Fact]
    public void J12_AFriendCarriesTumblingEchoAndHoldingItsHealthPointGivesItTenHealth()
    {
        var (echo, _, friend) = EchoWithFriend(StandInGame.RoomCenter(1), rooms: 3);
        var motor = echo.GetComponent<EchoMotor>();
        var health = echo.GetComponent<EnemyHealth>();
        var carry = echo.GetComponent<EchoTumbleGrab>();
        var healthPoint = echo.GetComponentInChildren<EchoHealthGrab>();
        StandIn.RunSeconds(1f);

        // A valuable dropped on its head floors Echo where it stands; the friend grabs it 2 m away and backs off.
        var valuable = StandInGame.Throw(echo.transform.position + Vector3.up * 2.3f, Vector3.down * 6f, 2f);
        StepUntil(() => motor.IsTumbling, 1f);
        Object.Destroy(valuable.gameObject);
        Vector3 lying = echo.transform.position, away = friend.transform.position - lying;
        away = new Vector3(away.x, 0f, away.z).normalized;
        friend.transform.position = new Vector3(lying.x, 0f, lying.z) + away * 2f;
        Assert.True(StandInGame.Grab(friend, lying));
        StandInGame.Run(friend, away * 2f);
        StandIn.RunSeconds(1f);
        StandInGame.Run(friend, Vector3.zero);
        Assert.Equal(1, carry.GripStarts);
        Assert.Equal("Carried", motor.RecoveryStatus);
        Assert.True(Vector3.Distance(lying, echo.transform.position) > 1.2f);
        friend.physGrabber.ReleaseObject(-1, 0f);

        // Up again, the friend grabs its health point from 1.5 m in front: after a second 10 health moves across.
        StepUntil(() => !motor.IsTumbling, 8f);
        StepUntil(() =>
        {
            friend.transform.position = echo.transform.position + echo.transform.forward * 1.5f;
            return StandInGame.Grab(friend, echo.GetComponent<EchoAppearance>().HealthGrabTarget.position) && healthPoint.IsHeld;
        }, 2f);
        Assert.True(healthPoint.IsHeld);
        StandIn.RunSeconds(1.05f);
        Assert.Equal(1, healthPoint.Transfers);
        Assert.Equal((70, 90), (health.healthCurrent, friend.playerHealth.health));

        // A holder left with 10 health gives nothing.
        friend.playerHealth.health = 10;
        StandIn.RunSeconds(1.5f);
        Assert.True(healthPoint.IsHeld);
        Assert.Equal(1, healthPoint.Transfers);
        Assert.Equal((70, 10), (health.healthCurrent, friend.playerHealth.health));
    }

    [Fact]
    public void J13_EchoSwingsOpenAClosedDoorInItsWayAndPasses()
    {
        var (echo, _, friend) = EchoWithFriend(StandInGame.RoomCenter(2), rooms: 3);
        var door = StandInGame.AddDoor(1).GetComponent<HingeJoint>();
        Assert.True(echo.transform.position.z < 15f);
        // Echo follows the friend, who watches it, into the next room through the doorway the door closes.
        float widest = 0f;
        StepUntil(() =>
        {
            friend.transform.rotation = Quaternion.LookRotation(Vector3.Scale(echo.transform.position - friend.transform.position, new Vector3(1f, 0f, 1f)));
            widest = Mathf.Max(widest, Mathf.Abs(door.angle));
            return echo.transform.position.z > 16f;
        }, 30f);
        Assert.True(echo.transform.position.z > 16f);
        Assert.True(echo.GetComponent<EchoDoors>().OpenAttempts >= 1);
        Assert.True(widest > 60f, $"door opened to {widest} degrees");
    }

    [Fact]
    public void DamageFeedbackStateRules()
    {
        var state = new EchoDamageFeedbackState();
        // The first reading is the baseline; only a reading below the last one counts.
        Assert.False(state.Observe(80));
        Assert.True(state.Observe(60));
        Assert.False(state.Observe(60));
        Assert.False(state.Observe(70));
        Assert.True(state.Observe(69));
        // A negative reading is ignored and keeps the baseline.
        Assert.False(state.Observe(-1));
        Assert.True(state.Observe(50));
        Assert.Equal(3, state.Revision);
        // After a reset, or a rebase to a negative value, the next reading is a new baseline.
        state.Reset();
        Assert.False(state.Observe(10));
        state.Rebase(-5);
        Assert.False(state.Observe(5));
        state.Rebase(30);
        Assert.True(state.Observe(20));
        Assert.Equal(4, state.Revision);
    }

    [Fact]
    public void QContactWindowRules()
    {
        PluginHost.Fresh();
        var window = new GameObject("Player Tumble").AddComponent<EchoQContactWindow>();
        // A Q at 4 m/s or more (heights ignored) opens 0.4 s for a victim within 60 degrees ahead, met at 1.2 m/s.
        window.Record(new Vector3(0f, 3f, 4f));
        Assert.True(window.Matches(new Vector3(1f, 5f, 1f), 1.2f));
        Assert.False(window.Matches(new Vector3(1f, 0f, 0.5f), 5f));
        Assert.False(window.Matches(Vector3.forward, 1.1f));
        Assert.False(window.Matches(Vector3.up, 5f));
        StandIn.RunSeconds(0.35f);
        Assert.True(window.Matches(Vector3.forward, 2f));
        StandIn.RunSeconds(0.07f);
        Assert.False(window.Matches(Vector3.forward, 2f));
        // A slower Q opens nothing; a new Q replaces the window; Consume closes it.
        window.Record(new Vector3(0f, 0f, 3.9f));
        Assert.False(window.Matches(Vector3.forward, 2f));
        window.Record(Vector3.right * 6f);
        Assert.False(window.Matches(Vector3.forward, 2f));
        Assert.True(window.Matches(Vector3.right, 2f));
        window.Consume();
        Assert.False(window.Matches(Vector3.right, 2f));
    }
}
