using System;
using System.IO;
using System.Linq;
using ExitGames.Client.Photon;
using RepoEnemyMod;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RepoEnemyMod.Tests;

/// <summary>
/// Loads the plug-in once per test run, the way BepInEx does, and gives each test a fresh scene.
/// </summary>
internal static class PluginHost
{
    internal const string ConfigPath = "BepInEx/config/modauthor.repoenemymod.cfg";
    static EnemyMod plugin;

    internal static EnemyMod Load()
    {
        if (plugin)
        {
            return plugin;
        }
        // The first load writes the file anew, so every entry starts at its default.
        if (File.Exists(ConfigPath))
        {
            File.Delete(ConfigPath);
        }
        var manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        plugin = manager.AddComponent<EnemyMod>();
        return plugin;
    }

    /// <summary>
    /// Loads the plug-in, ends whatever scene the previous test left and reseeds the engine's random numbers, so a
    /// test plays the same way whichever tests ran before it.
    /// </summary>
    internal static EnemyMod Fresh()
    {
        var loaded = Load();
        StandIn.EndScene();
        StandIn.Seed(1);
        return loaded;
    }

    /// <summary>The host presses F3 once the one-second cooldown of an earlier press has passed; the Echo it brought, if any.</summary>
    internal static EchoController PressF3()
    {
        StandIn.RunSeconds(1.1f);
        StandIn.PressKey(KeyCode.F3);
        StandIn.Step();
        return UnityEngine.Object.FindObjectsOfType<EchoController>().SingleOrDefault();
    }

    /// <summary>
    /// `rooms` rooms with the host alone in room 1: F3 brings Echo, which copies the host. The host then waits in the
    /// truck (out of Echo's rooms, so its sight never counts) and a friend joins at `friendAt`.
    /// </summary>
    internal static (EchoController Echo, PlayerAvatar Host, PlayerAvatar Friend) EchoWithFriend(Vector3 friendAt, int rooms)
    {
        Fresh();
        StandInGame.GenerateLevel(levelsCompleted: 0, rooms: rooms);
        StandInGame.MakeMultiplayer();
        var host = StandInGame.AddPlayer(StandInGame.RoomCenter(1), Vector3.forward);
        var echo = PressF3();
        StandIn.Step();
        Assert.Equal(host.photonView.ViewID, echo.CopiedPlayerViewId);
        host.transform.position = new Vector3(4f, 0f, -4f);
        var friend = StandInGame.AddPlayer(friendAt, Vector3.forward, local: false, name: "Friend");
        friend.photonView.Owner.SetCustomProperties(new Hashtable { [EchoPeers.Key] = EnemyMod.PluginVersion });
        return (echo, host, friend);
    }

    /// <summary>Steps frames with the player turned towards (or away from) Echo until `done` or the time runs out.</summary>
    internal static void Run(EchoController echo, PlayerAvatar player, bool towards, float seconds, Func<bool> done = null, Action frame = null)
    {
        for (float end = Time.time + seconds; Time.time < end && (done == null || !done());)
        {
            var look = echo.transform.position - player.transform.position;
            look.y = 0f;
            if (look.sqrMagnitude > 0.01f) player.transform.rotation = Quaternion.LookRotation(towards ? look : -look);
            StandIn.Step();
            frame?.Invoke();
        }
    }

    /// <summary>Steps frames until `done` or the time runs out; whether it is done.</summary>
    internal static bool StepUntil(Func<bool> done, float seconds)
    {
        for (float end = Time.time + seconds; Time.time < end && !done();) StandIn.Step();
        return done();
    }
}
