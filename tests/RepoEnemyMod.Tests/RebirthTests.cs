/*
 * Drives Echo through repeated deaths on a generated level and checks where EchoRebirth puts it
 * back. The new spot must be near a non-truck level point, at least 8 m on the ground plane from
 * its old spot and from every active player, and out of their sight. After each rebirth, Echo must
 * copy a different player. TryDestination is also called directly to show when no spot qualifies.
 */
using System.Linq;
using ExitGames.Client.Photon;
using RepoEnemyMod;
using UnityEngine;
using Xunit;

namespace RepoEnemyMod.Tests;

public class RebirthTests
{
    /// <summary>
    /// Ignores height, so (0, 5, 0) and (3, 0, 4) are 5 apart.
    /// </summary>
    static float Planar(Vector3 a, Vector3 b) => Vector3.Distance(new Vector3(a.x, 0f, a.z), new Vector3(b.x, 0f, b.z));

    /// <summary>
    /// Casts from 1.5 above the player's position to 1 above the point against vision-obstructing
    /// layers, ignoring triggers. An unobstructed line counts as in sight.
    /// </summary>
    static bool InSight(PlayerAvatar player, Vector3 point) => !Physics.Linecast(player.transform.position + Vector3.up * 1.5f,
        point + Vector3.up, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore);

    /// <summary>A level of rooms in a row with the host in room 1 and a guest (running Echo too) in guestRoom.</summary>
    static (PlayerAvatar Host, PlayerAvatar Guest) TwoPlayers(int rooms, int guestRoom)
    {
        PluginHost.Fresh();
        StandInGame.GenerateLevel(levelsCompleted: 0, rooms: rooms);
        var host = StandInGame.AddPlayer(StandInGame.RoomCenter(1), Vector3.forward);
        var guest = StandInGame.AddPlayer(StandInGame.RoomCenter(guestRoom), -Vector3.forward, local: false);
        // Gives the guest the same advertised version as the host, which the spawning tests show
        // Echo needs from every room player.
        guest.photonView.Owner.SetCustomProperties(new Hashtable { [EchoPeers.Key] = EnemyMod.PluginVersion });
        return (host, guest);
    }

    [Fact]
    public void KilledEchoComesBackFarOutOfSightAsTheOtherPlayerWithTwoOrbsAtMost()
    {
        var (host, guest) = TwoPlayers(6, 4);
        StandIn.RunSeconds(1.1f);
        StandIn.PressKey(KeyCode.F3);
        StandIn.Step();
        var echo = Object.FindObjectsOfType<EchoController>().Single();
        var rebirth = echo.GetComponentInParent<EchoRebirth>();
        StandIn.RunSeconds(2f);

        for (int death = 1; death <= 3; death++)
        {
            Vector3 old = echo.transform.position;
            int disguise = echo.CopiedPlayerViewId;
            Assert.True(disguise > 0);
            echo.GetComponent<EnemyHealth>().Hurt(1000, Vector3.forward);
            Assert.False(echo.isActiveAndEnabled);
            // Three steps must be enough for the rebirth to finish and re-enable Echo.
            StandIn.Step(3);

            Assert.True(echo.isActiveAndEnabled);
            Assert.Equal(death, rebirth.Rebirths);
            Vector3 at = echo.transform.position;
            Assert.Contains(SemiFunc.LevelPointsGetAll(), p => !p.Truck && Planar(p.transform.position, at) < 0.8f);
            Assert.True(Planar(old, at) >= 8f);
            foreach (var player in new[] { host, guest })
            {
                Assert.True(Planar(player.transform.position, at) >= 8f);
                Assert.False(InSight(player, at));
            }
            StandIn.RunSeconds(1f);
            // With only two players, the new disguise must be the other one.
            Assert.NotEqual(disguise, echo.CopiedPlayerViewId);
            Assert.Contains(echo.CopiedPlayerViewId, new[] { host.photonView.ViewID, guest.photonView.ViewID });
            StandIn.RunSeconds(1f);
        }
        // Three deaths leave only two dropped objects, so the third death drops none.
        Assert.Equal(2, Object.FindObjectsOfType<PhysGrabObject>().Length);
        Assert.Equal(2, EchoRebirth.DropsThisLevel);
    }

    [Fact]
    public void TryDestinationRules()
    {
        var (host, guest) = TwoPlayers(3, 2);
        Vector3 previous = StandInGame.RoomCenter(0);

        // Every point outside the truck is within 8 m of one of the two players.
        Assert.False(EchoRebirth.TryDestination(previous, out var position));
        // On failure, the out position is the previous spot, unchanged.
        Assert.Equal(previous, position);

        // With the second player gone, a point in the far room out of the host's sight qualifies...
        guest.gameObject.SetActive(false);
        Assert.True(EchoRebirth.TryDestination(previous, out position));
        Assert.True(Planar(position, host.transform.position) >= 8f);
        Assert.False(InSight(host, position));

        // ...but none that lies within 8 m of the old spot.
        Assert.False(EchoRebirth.TryDestination(StandInGame.RoomCenter(2), out position));
    }
}
