/*
 * Checks that a client's copy of Echo takes state only from the room's master. The test first runs
 * Echo as master and captures two serialized snapshots: one while Echo is hurt and following
 * crouching players, one while it lines up an attack. It then hands the master role to the other
 * player, spawns a network copy in place of the host's Echo and feeds it those snapshots and a
 * bait RPC from both players. Only the master's data changes the copy's disguise, cosmetic,
 * crouch, health, stage, expression and bait sounds. Health from the stream is capped at 80, and
 * the copy's position stays where it was.
 */
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using RepoEnemyMod;
using UnityEngine;
using Xunit;

namespace RepoEnemyMod.Tests;

public class NetworkSyncTests
{
    [Fact]
    public void ClientEchoTakesOnlyTheMastersStreamAndBait()
    {
        PluginHost.Fresh();
        StandInGame.GenerateLevel(levelsCompleted: 0);
        var local = StandInGame.AddPlayer(StandInGame.RoomCenter(1), Vector3.forward);
        var other = StandInGame.AddPlayer(StandInGame.RoomCenter(2), Vector3.forward, local: false, name: "Host");
        other.photonView.Owner.SetCustomProperties(new Hashtable { [EchoPeers.Key] = EnemyMod.PluginVersion });

        // The master's part first: its Echo, hurt, follows the crouching players, then lines up an attack.
        StandIn.PressKey(KeyCode.F3);
        // PressKey only queues F3 for the next frame's KeysDown, so the press acts during these
        // stepped frames and not at once.
        StandIn.Step(2);
        var hostEcho = Object.FindObjectsOfType<EchoController>().Single();
        local.isCrouching = other.isCrouching = true;
        // Brings health from 80 down to 65, the value the copy must show once the master's stream
        // is applied.
        hostEcho.GetComponent<EnemyHealth>().Hurt(15, Vector3.forward);
        Assert.True(PluginHost.StepUntil(() => hostEcho.IsCrouching && hostEcho.Behaviour == HeadbuttCycle.Stage.Following, 30f));
        var hostView = hostEcho.GetComponent<PhotonView>();
        // The snapshot taken in this state is replayed on the client copy below.
        object[] following = hostView.StandInSerialize();
        var (disguise, tell) = (hostEcho.CopiedPlayerViewId, hostEcho.GetComponent<EchoAppearance>().CosmeticResourcePath);
        local.isCrouching = other.isCrouching = false;
        hostEcho.TestAttack();
        Assert.True(PluginHost.StepUntil(() => hostEcho.Behaviour != HeadbuttCycle.Stage.Following && hostEcho.Expression != 0 && !hostEcho.IsCrouching, 30f));
        var (stage, expression) = (hostEcho.Behaviour, hostEcho.Expression);
        object[] attacking = hostView.StandInSerialize();

        // The other player becomes the master; this client gets its own copy of Echo.
        StandInGame.HandMasterTo(other.photonView.Owner);
        var hostRoot = hostEcho.transform.parent.gameObject;
        var copy = StandInGame.ReceiveNetworkSpawn(EchoFactory.Setup.spawnObjects[0], hostRoot);
        Object.Destroy(hostRoot);
        StandIn.Step();
        var echo = copy.GetComponentInChildren<EchoController>();
        var view = echo.GetComponent<PhotonView>();
        var health = echo.GetComponent<EnemyHealth>();
        Vector3 at = echo.transform.position;

        // A stream or bait from a player who is not the master changes nothing.
        view.StandInDeserialize(following, local.photonView.Owner);
        StandIn.Step();
        Assert.Equal(-1, echo.CopiedPlayerViewId);
        Assert.False(echo.IsCrouching);
        Assert.Equal(80, health.healthCurrent);

        view.StandInDeserialize(following, other.photonView.Owner);
        StandIn.RunSeconds(1.5f);
        Assert.Equal(disguise, echo.CopiedPlayerViewId);
        Assert.Equal(tell, echo.GetComponent<EchoAppearance>().CosmeticResourcePath);
        Assert.True(echo.GetComponent<EchoMotor>().Crouching);
        Assert.Equal(65, health.healthCurrent);
        Assert.Equal(at, echo.transform.position);

        // The copy then goes from 65 to the capped 80, which shows the streamed health is applied
        // but held to the maximum.
        attacking[9] = 500; // the health entry, past Echo's maximum of 80
        view.StandInDeserialize(attacking, other.photonView.Owner);
        StandIn.Step();
        Assert.Equal(stage, echo.Behaviour);
        Assert.Equal(expression, echo.Expression);
        Assert.False(echo.GetComponent<EchoMotor>().Crouching);
        Assert.Equal(80, health.healthCurrent);
        Assert.Equal(at, echo.transform.position);

        var tactics = echo.GetComponent<EchoMonsterTactics>();
        // The bait RPC counts a noise sound only when it comes from the master; the same call from
        // the local player leaves the count at 0.
        view.StandInReceiveRpc(local.photonView.Owner, "EchoBaitSound", 0);
        Assert.Equal(0, tactics.NoiseSounds);
        view.StandInReceiveRpc(other.photonView.Owner, "EchoBaitSound", 0);
        Assert.Equal(1, tactics.NoiseSounds);
        Assert.True(echo.transform.Find("Echo Bait Stomp").GetComponent<AudioSource>().isPlaying);
    }
}
