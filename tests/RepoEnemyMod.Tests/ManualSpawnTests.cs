/*
 * Checks the manual Echo spawn bound to F3. The first test presses once in a level with no
 * completed levels and expects exactly one EchoController on the floor, 2.3 to 5 units from the
 * player and facing them. It then expects a repeat press inside the cooldown to add nothing and
 * the confirmation line to stay on screen for about five seconds. The second test goes through
 * each refusal in turn and ends the scene between cases, so each starts from a newly generated
 * level. It checks that every refusal shows its own line and that a client that is not master
 * spawns nothing.
 */
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using RepoEnemyMod;
using UnityEngine;
using Xunit;
using static RepoEnemyMod.Tests.PluginHost;

namespace RepoEnemyMod.Tests;

public class ManualSpawnTests
{
    /// <summary>
    /// Matches only a whole line of the text drawn in the last frame's OnGUI, because StandIn
    /// clears that list before every OnGUI pass, so a partial line never matches.
    /// </summary>
    static bool Shows(string text) => StandIn.ScreenText.Contains(text);

    [Fact]
    public void F3SpawnsOneEchoNearTheHostFacingThem()
    {
        PluginHost.Fresh();
        // The first level is below Echo's natural minimum, so only F3 can bring one.
        StandInGame.GenerateLevel(levelsCompleted: 0);
        var player = StandInGame.AddPlayer(StandInGame.RoomCenter(1), Vector3.forward);

        PressF3();

        var echo = Object.FindObjectsOfType<EchoController>().Single();
        Vector3 offset = echo.transform.position - player.transform.position;
        // Height is dropped, so only the horizontal distance from the player is held to the 2.3 to
        // 5 unit ring.
        Assert.InRange(new Vector3(offset.x, 0f, offset.z).magnitude, 2.3f, 5f);
        Assert.InRange(echo.transform.position.y, -0.05f, 0.05f);
        // A dot product above 0.95 keeps Echo's forward within about 18 degrees of the direction
        // back to the player.
        Assert.True(Vector3.Dot(echo.transform.forward, -offset.normalized) > 0.95f);
        Assert.True(Shows("Echo spawned nearby (F3)."));

        // A second press within the cooldown does nothing.
        StandIn.PressKey(KeyCode.F3);
        StandIn.Step();
        Assert.Single(Object.FindObjectsOfType<EchoController>());

        // Brackets how long the message is shown: it is still there after 288 more frames (4.8 s
        // at 60 frames per second). After 18 further frames (0.3 s) it is gone.
        StandIn.RunSeconds(4.8f);
        Assert.True(Shows("Echo spawned nearby (F3)."));
        StandIn.RunSeconds(0.3f);
        Assert.False(Shows("Echo spawned nearby (F3)."));
    }

    [Fact]
    public void F3RefusesWithItsOwnMessageForEachCase()
    {
        PluginHost.Fresh();
        StandInGame.GenerateLevel(gameplayLevel: false);
        StandInGame.AddPlayer(StandInGame.RoomCenter(1), Vector3.forward);
        PressF3();
        Assert.True(Shows("F3: enter a generated gameplay level first."));

        StandIn.EndScene();
        StandInGame.GenerateLevel(levelsCompleted: 0);
        PressF3();
        Assert.True(Shows("F3: you need a living player in the level."));
        var player = StandInGame.AddPlayer(StandInGame.RoomCenter(1), Vector3.forward);
        Vector3 at = player.transform.position;
        // Four thin walls 1.5 units away on each side box the player into a space about 3 units
        // across, so no open floor lies out at the spawn ring.
        StandInGame.AddWall(at + new Vector3(1.5f, 1.5f, 0f), new Vector3(0.2f, 3f, 3.2f));
        StandInGame.AddWall(at + new Vector3(-1.5f, 1.5f, 0f), new Vector3(0.2f, 3f, 3.2f));
        StandInGame.AddWall(at + new Vector3(0f, 1.5f, 1.5f), new Vector3(3.2f, 3f, 0.2f));
        StandInGame.AddWall(at + new Vector3(0f, 1.5f, -1.5f), new Vector3(3.2f, 3f, 0.2f));
        PressF3();
        Assert.True(Shows("F3: no clear floor nearby. Move into a larger space and try again."));

        StandIn.EndScene();
        StandInGame.GenerateLevel(levelsCompleted: 0);
        StandInGame.AddPlayer(StandInGame.RoomCenter(1), Vector3.forward);
        StandInGame.MakeMultiplayer();
        var remote = StandInGame.AddPlayer(StandInGame.RoomCenter(2), Vector3.forward, local: false);
        PressF3();
        Assert.True(Shows("F3: every player needs Echo 0.11.1."));
        // Publishing the matching version under EchoPeers.Key is what turns the refusal into a
        // spawn on the next press.
        remote.photonView.Owner.SetCustomProperties(new Hashtable { [EchoPeers.Key] = EnemyMod.PluginVersion });
        PressF3();
        Assert.True(Shows("Echo spawned nearby (F3)."));

        StandIn.EndScene();
        StandInGame.GenerateLevel(levelsCompleted: 0);
        // Here the local player is a client and not the master, so the press must be refused and
        // no Echo may exist afterwards.
        StandInGame.MakeMultiplayer(localIsMaster: false);
        StandInGame.AddPlayer(StandInGame.RoomCenter(1), Vector3.forward);
        PressF3();
        Assert.True(Shows("F3: only the host can spawn Echo."));
        Assert.Empty(Object.FindObjectsOfType<EchoController>());
    }
}
