using System;
using System.Linq;
using RepoEnemyMod;
using UnityEngine;
using UnityEngine.AI;
using Xunit;
using Policy = RepoEnemyMod.EchoEnemyReactionPolicy;

namespace RepoEnemyMod.Tests;

public class MonsterTests
{
    /// <summary>
    /// Three rooms in a row: Echo copies the host, who then waits in the truck; a friend stands in room 1, so Echo
    /// keeps company with the friend, who watches it (no opening for a headbutt).
    /// </summary>
    static (EchoController Echo, PlayerAvatar Friend) EchoWithFriend()
    {
        var (echo, _, friend) = PluginHost.EchoWithFriend(StandInGame.RoomCenter(1) + new Vector3(-2f, 0f, 0f), rooms: 3);
        return (echo, friend);
    }

    /// <summary>Steps frames with the friend turned towards Echo until `done` or the time runs out.</summary>
    static void Run(EchoController echo, PlayerAvatar friend, float seconds, Func<bool> done = null) =>
        PluginHost.Run(echo, friend, towards: true, seconds, done);

    /// <summary>The first floor point `distance` from `from` (turning from +x in 15 degree steps) in plain view of it.</summary>
    static Vector3 SpotInSight(Vector3 from, float distance) => Enumerable.Range(0, 24)
        .Select(i => from + Quaternion.Euler(0f, 90f + i * 15f, 0f) * Vector3.forward * distance)
        .First(p => NavMesh.SamplePosition(p, out _, 0.05f, NavMesh.AllAreas)
            && !Physics.Linecast(p + Vector3.up, from + Vector3.up, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore));

    /// <summary>
    /// A monster of a kind that spawns on a ledge far off, out of Echo's sight, then stands `distance` from Echo, looking
    /// at it or away, and investigates where it stands.
    /// </summary>
    static T Monster<T>(Func<Vector3, Vector3, T> add, EchoController echo, PlayerAvatar friend, float distance, bool facing, bool investigating = true)
        where T : MonoBehaviour
    {
        StandInGame.AddWall(new Vector3(0f, -0.5f, -40f), new Vector3(4f, 1f, 4f));
        var monster = add(new Vector3(0f, 0f, -40f), (echo.transform.position - SpotInSight(echo.transform.position, distance)) * (facing ? 1f : -1f));
        Run(echo, friend, 1.1f);
        Vector3 at = SpotInSight(echo.transform.position, distance);
        monster.GetComponent<Enemy>().EnemyTeleported(at);
        if (investigating) monster.GetComponent<EnemyStateInvestigate>().Set(at, false);
        return monster;
    }

    static float Facing(Component monster, Vector3 point)
    {
        var to = point - monster.transform.position;
        to.y = 0f;
        return Vector3.Dot(monster.transform.forward, to.normalized);
    }

    static Vector3 Body(EchoController echo) => echo.GetComponentInChildren<CapsuleCollider>().bounds.center;

    static bool Hidden(Component monster, EchoController echo) => Physics.Linecast(monster.GetComponent<Enemy>().CenterTransform.position,
        Body(echo), SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore);

    [Fact]
    public void J14_AnInvestigatingMonsterThatSeesEchoWalkingIsSentToItsSpot()
    {
        var (echo, friend) = EchoWithFriend();
        var reactions = echo.GetComponent<EchoEnemyReactions>();
        var walker = Monster(StandInGame.AddMonster<EnemySlowWalker>, echo, friend, 6f, facing: true);
        Run(echo, friend, 3f, () => reactions.InvestigationCues > 0);
        Assert.Equal(1, reactions.InvestigationCues);
        Assert.Equal(0, reactions.DirectedAttacks);
        // It turns to the spot Echo stood on and walks there.
        Vector3 spot = echo.transform.position;
        float start = Vector3.Distance(walker.transform.position, spot);
        Run(echo, friend, 1f);
        Assert.True(Facing(walker, spot) > 0.95f);
        Assert.True(Vector3.Distance(walker.transform.position, spot) < start - 1f);
    }

    [Fact]
    public void J14_AMonsterWithinReachAttacksEchosSpotAndTurnsToIt()
    {
        foreach (var add in new Func<Vector3, Vector3, MonoBehaviour>[] { StandInGame.AddMonster<EnemyRobe>, StandInGame.AddMonster<EnemySlowWalker>,
            StandInGame.AddMonster<EnemyBowtie>, StandInGame.AddMonster<EnemyTumbler>, StandInGame.AddMonster<EnemyBeamer>,
            StandInGame.AddMonster<EnemyRunner>, StandInGame.AddMonster<EnemyFloater> })
        {
            var (echo, friend) = EchoWithFriend();
            var reactions = echo.GetComponent<EchoEnemyReactions>();
            var monster = Monster(add, echo, friend, 2.5f, facing: false);
            Run(echo, friend, 2f, () => reactions.DirectedAttacks > 0);
            Assert.Equal(1, reactions.DirectedAttacks);
            Vector3 spot = Body(echo);
            Run(echo, friend, 0.5f);
            // The floater's attack takes no point.
            if (monster is EnemyFloater floater) Assert.Equal(EnemyFloater.State.Attack, floater.currentState);
            else Assert.True(Facing(monster, spot) > 0.95f, $"{monster.GetType().Name} faces {Facing(monster, spot)}");
            if (monster is EnemyTumbler tumbler)
            {
                // The tumbler's leap at the spot arcs steeply: it rises faster than it travels.
                var leap = tumbler.GetComponent<Enemy>().Rigidbody.rb;
                Run(echo, friend, 1.5f, () => leap.velocity.y > 1f);
                Assert.True(leap.velocity.y > new Vector3(leap.velocity.x, 0f, leap.velocity.z).magnitude, $"leap {leap.velocity}");
            }
            if (monster is not EnemyRobe robe) continue;
            // The robe keeps facing the spot through its charge and strike, then goes back to Idle and stays there.
            Assert.Equal(EnemyRobe.State.ChargeV3, robe.currentState);
            Run(echo, friend, 1f, () =>
            {
                Assert.True(Facing(robe, spot) > 0.95f);
                return robe.currentState == EnemyRobe.State.Idle;
            });
            Run(echo, friend, 2f);
            Assert.Equal(EnemyRobe.State.Idle, robe.currentState);
            Assert.True(Facing(robe, spot) > 0.95f);
        }
    }

    [Fact]
    public void J14_ALiveMonsterAttackOverlappingEchoHurtsItOncePerCooldown()
    {
        var (echo, friend) = EchoWithFriend();
        var reactions = echo.GetComponent<EchoEnemyReactions>();
        var health = echo.GetComponent<EnemyHealth>();
        int full = health.healthCurrent;
        var walker = Monster(StandInGame.AddMonster<EnemySlowWalker>, echo, friend, 2.5f, facing: true);
        // Its strike (a second long, 30 damage every half second) reaches across the room, wherever the hit throws Echo.
        var strike = walker.GetComponentInChildren<HurtCollider>(true);
        strike.GetComponent<BoxCollider>().size = new Vector3(20f, 3f, 20f);
        strike.playerDamageCooldown = 0.5f;
        Run(echo, friend, 2f, () => walker.currentState == EnemySlowWalker.State.Melee);
        Run(echo, friend, 2.5f, () => walker.currentState != EnemySlowWalker.State.Melee);
        Assert.Equal(2, reactions.SupplementalHits);
        Assert.Equal(full - 60, health.healthCurrent);
    }

    [Fact]
    public void J14_EchoMakesForASpotHiddenFromAMonsterInSight()
    {
        var (echo, friend) = EchoWithFriend();
        var tactics = echo.GetComponent<EchoMonsterTactics>();
        Run(echo, friend, 1f);
        var walker = Monster(StandInGame.AddMonster<EnemySlowWalker>, echo, friend, 10f, facing: true, investigating: false);
        Assert.False(Hidden(walker, echo));
        // It plans a spot out of the monster's sight and sets off for it (it stops steering there once 11 m from the
        // monster, so whether it arrives depends on where the spot lies).
        Run(echo, friend, 1f, () => tactics.CoverPlans > 0);
        Vector3 cover = tactics.Destination;
        Assert.True(Physics.Linecast(walker.GetComponent<Enemy>().CenterTransform.position, cover + Vector3.up * 0.7f,
            SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore));
        float start = Vector3.Distance(echo.transform.position, cover);
        Run(echo, friend, 1f);
        Assert.True(Vector3.Distance(echo.transform.position, cover) < start - 1f);
    }

    [Fact]
    public void J14_WithTheFriendNearEchoBaitsAMonsterWithAStomp()
    {
        var (echo, friend) = EchoWithFriend();
        var tactics = echo.GetComponent<EchoMonsterTactics>();
        // The first bait waits 8 s from the spawn; then a monster stands investigating 10 m from Echo, looking away, and
        // the friend steps up to 3 m from Echo.
        Run(echo, friend, 7f);
        var walker = Monster(StandInGame.AddMonster<EnemySlowWalker>, echo, friend, 10f, facing: false);
        friend.transform.position = SpotInSight(echo.transform.position, 3f);
        Run(echo, friend, 1f, () => tactics.Baits > 0);
        Assert.Equal(1, tactics.Baits);
        Assert.Equal(1, tactics.AttractedMonsters);
        Assert.Equal(1, tactics.NoiseSounds);
        // The monster, which looked away from Echo, turns round to the sound.
        Assert.True(Facing(walker, tactics.LastNoisePosition) < 0f);
        Run(echo, friend, 0.5f);
        Assert.True(Facing(walker, tactics.LastNoisePosition) > 0.95f);
    }

    [Fact]
    public void EnemyReactionPolicyRules()
    {
        // Sight reaches 18 m; unseen, only a moving or speaking Echo is heard, never nearer than 2.5 m.
        Assert.Equal(18f, Policy.NoticeRange(true, 0f, false));
        Assert.Equal(9f, Policy.NoticeRange(false, 9f, true));
        Assert.Equal(2.5f, Policy.NoticeRange(false, 1f, true));
        Assert.Equal(2.5f, Policy.NoticeRange(false, 12f, false));

        foreach (var state in new[] { "Idle", "Roam", "Roaming", "Investigate", "InvestigateWalk" }) Assert.True(Policy.CanInvestigate(state));
        foreach (var state in new[] { "ChargeV3", "Melee", "Attack", "" }) Assert.False(Policy.CanInvestigate(state));

        // The robe's focus holds in its charge and strike until the time runs out.
        Assert.True(Policy.KeepRobeFocus("ChargeV3", 1f, 2f));
        Assert.True(Policy.KeepRobeFocus("AttackV3", 1f, 2f));
        Assert.False(Policy.KeepRobeFocus("AttackV3", 2f, 2f));
        Assert.False(Policy.KeepRobeFocus("Idle", 1f, 2f));
        Assert.False(Policy.KeepRobeFocus("ChargeV3", float.NaN, 2f));
        Assert.False(Policy.KeepRobeFocus("ChargeV3", 1f, float.PositiveInfinity));

        Assert.True(Policy.CanNotice(true, true, false, false, true, true, 18f, 18f));
        Assert.False(Policy.CanNotice(true, true, false, false, true, true, 18.1f, 18f));
        Assert.False(Policy.CanNotice(false, true, false, false, true, true, 1f, 18f));
        Assert.False(Policy.CanNotice(true, true, false, true, true, true, 1f, 18f));
        Assert.False(Policy.CanNotice(true, true, false, false, true, false, 1f, 18f));
        Assert.False(Policy.CanNotice(true, true, false, false, true, true, float.NaN, 18f));

        // With an enemy rigidbody only the enemy cooldown opens the stock damage path.
        Assert.False(Policy.NativeDamagePathEnabled(true, true, 0f, 1f, 1f));
        Assert.True(Policy.NativeDamagePathEnabled(true, false, 0f, 0f, 1f));
        Assert.False(Policy.NativeDamagePathEnabled(false, false, 1f, 1f, 1f));

        // A supplement only where the stock path does no enemy harm and the attack does something.
        bool Needs(bool nativePath = false, int nativeDamage = 0, bool detectionOnly = false, int playerDamage = 30, float tumble = 0f, float cooldown = 1f) =>
            Policy.NeedsAttackSupplement(true, true, true, false, true, detectionOnly, nativePath, false, nativeDamage, false, playerDamage, tumble, cooldown);
        Assert.True(Needs());
        Assert.True(Needs(nativePath: true));
        Assert.False(Needs(nativePath: true, nativeDamage: 10));
        Assert.False(Needs(detectionOnly: true));
        Assert.False(Needs(playerDamage: 0));
        Assert.True(Needs(playerDamage: 0, tumble: 1f));
        Assert.False(Needs(cooldown: 0f));
        Assert.False(Needs(cooldown: float.PositiveInfinity));

        Assert.Equal(20, Policy.Damage(false, 30, 20));
        Assert.Equal(55, Policy.Damage(true, 5, 55));
        Assert.Equal(0, Policy.Damage(false, -5, 50));
        Assert.Equal(0, Policy.Damage(true, 30, 0));

        var cooldown = new Policy.Cooldown();
        Assert.True(cooldown.TryUse(1f, 0.5f));
        Assert.False(cooldown.TryUse(1.4f, 0.5f));
        Assert.True(cooldown.Ready(1.5f));
        Assert.False(cooldown.TryUse(1.5f, float.NaN));
        Assert.False(cooldown.TryUse(float.MaxValue, float.MaxValue));
        Assert.True(cooldown.TryUse(1.5f, 0.5f));
    }
}
