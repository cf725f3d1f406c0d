/*
 * Checks how AmountSetup places Echo in EnemyDirector's three difficulty pools. Echo must be added
 * once: to difficulty 2 when that curve gives slots, otherwise to difficulty 1. It must be removed
 * from every pool when natural spawns are off, the weight is zero, too few levels are completed,
 * or a room player advertises another version. Further tests check the prefab mappings in both
 * resource pools and EchoSpawnPolicy's rules directly.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using Photon.Pun;
using RepoEnemyMod;
using UnityEngine;
using Xunit;

namespace RepoEnemyMod.Tests;

public class SpawningTests
{
    static EnemyDirector Director => EnemyDirector.instance;

    /// <summary>
    /// Counts every match in all three pools, so a duplicate inside one pool also counts. A result
    /// of 1 means one pool, holding Echo once.
    /// </summary>
    static int PoolsHoldingEcho()
    {
        int count = 0;
        foreach (var pool in new[] { Director.enemiesDifficulty1, Director.enemiesDifficulty2, Director.enemiesDifficulty3 })
            count += pool.FindAll(setup => setup == EchoFactory.Setup).Count;
        return count;
    }

    /// <summary>
    /// Binding the same section and key returns the entry the plugin already bound, so setting
    /// Value here changes the live weight.
    /// </summary>
    static ConfigEntry<float> Weight() => EnemyMod.NaturalSpawns.ConfigFile.Bind("Spawning", "NaturalSpawnWeight", 70f,
        new ConfigDescription("", new AcceptableValueRange<float>(0f, 100f)));

    [Fact]
    public void EchoJoinsOnePoolFromTheSecondLevelAndCanBeDrawn()
    {
        PluginHost.Fresh();
        // Five completed levels give the difficulty-2 curve slots; one completed level does not.
        foreach (int completed in new[] { 1, 5 })
        {
            StandIn.EndScene();
            StandInGame.GenerateLevel(levelsCompleted: completed);
            Director.AmountSetup();

            // The curve's value at the run's difficulty multiplier is truncated to int, and
            // anything above zero counts as having difficulty-2 slots.
            bool secondHasSlots = (int)Director.amountCurve2_1.Evaluate(SemiFunc.RunGetDifficultyMultiplier1()) > 0;
            var expected = secondHasSlots ? Director.enemiesDifficulty2 : Director.enemiesDifficulty1;
            Assert.Equal(completed == 5, secondHasSlots);
            Assert.Equal(1, PoolsHoldingEcho());
            Assert.Contains(EchoFactory.Setup, expected);
            Assert.DoesNotContain(EchoFactory.Setup, Director.enemiesDifficulty3);
            // Drawing from the chosen pool must return Echo's setup object itself.
            Assert.Same(EchoFactory.Setup, Director.GetEnemy(expected));
        }
    }

    [Fact]
    public void IneligibleLevelsAndSettingsTakeEchoOutOfEveryPool()
    {
        PluginHost.Fresh();
        StandInGame.GenerateLevel(levelsCompleted: 2);
        Director.AmountSetup();
        // A second AmountSetup must not add Echo again.
        Director.AmountSetup();
        Assert.Equal(1, PoolsHoldingEcho());
        // This list is built while Echo is eligible, so the draws below show what an earlier
        // queued slot yields after Echo becomes ineligible.
        var queued = new List<EnemySetup> { EchoFactory.Setup };
        try
        {
            EnemyMod.NaturalSpawns.Value = false;
            Director.AmountSetup();
            Assert.Equal(0, PoolsHoldingEcho());
            // A slot queued while Echo was eligible now yields the empty placeholder.
            var drawn = Director.GetEnemy(queued);
            Assert.Equal("Echo unavailable", drawn.name);
            Assert.Empty(drawn.spawnObjects);
            EnemyMod.NaturalSpawns.Value = true;

            Weight().Value = 0f;
            Director.AmountSetup();
            Assert.Equal(0, PoolsHoldingEcho());
            Weight().Value = 70f;

            // With no completed level, the minimum spawn level of 2 is not reached, since it needs
            // one completed level.
            RunManager.instance.levelsCompleted = 0;
            Director.AmountSetup();
            Assert.Equal(0, PoolsHoldingEcho());
            RunManager.instance.levelsCompleted = 2;
            Director.AmountSetup();
            Assert.Equal(1, PoolsHoldingEcho());
            Assert.Same(EchoFactory.Setup, Director.GetEnemy(queued));
        }
        finally
        {
            // Config values are shared across tests, so the defaults are restored even when an
            // assertion fails.
            EnemyMod.NaturalSpawns.Value = true;
            Weight().Value = 70f;
        }
    }

    [Fact]
    public void RunDirectorAndLevelStartsRestoreBothPrefabPools()
    {
        PluginHost.Fresh();
        // This resource path is the key that both pools must map to the prefab.
        string path = EchoFactory.Setup.spawnObjects[0].ResourcePath;
        void AssertMapped()
        {
            Assert.Same(EchoFactory.Prefab, RunManager.instance.singleplayerPool[path]);
            Assert.Same(EchoFactory.Prefab, RunManager.instance.multiplayerPool.ResourceCache[path]);
        }
        void Clear()
        {
            RunManager.instance.singleplayerPool.Clear();
            RunManager.instance.multiplayerPool.ResourceCache.Clear();
        }

        StandInGame.Boot();
        AssertMapped();
        Clear();
        // Creating another director must, by itself, restore the mappings.
        new GameObject("Second director").AddComponent<EnemyDirector>();
        AssertMapped();
        Clear();
        StandInGame.GenerateLevel();
        AssertMapped();
    }

    [Fact]
    public void RoomPlayersMustAdvertiseTheSameVersion()
    {
        PluginHost.Fresh();
        StandInGame.GenerateLevel(levelsCompleted: 2);
        StandInGame.MakeMultiplayer();
        StandIn.Step();
        // One step after going multiplayer, the local player must advertise PluginVersion under
        // EchoPeers.Key.
        Assert.Equal(EnemyMod.PluginVersion, PhotonNetwork.LocalPlayer.CustomProperties[EchoPeers.Key]);
        Director.AmountSetup();
        Assert.Equal(1, PoolsHoldingEcho());

        // A remote player with no advertised version is enough to take Echo out of every pool.
        var remote = PhotonNetwork.StandInAddRemotePlayer("Remote");
        Director.AmountSetup();
        Assert.Equal(0, PoolsHoldingEcho());

        remote.SetCustomProperties(new Hashtable { [EchoPeers.Key] = "0.10.0" });
        Director.AmountSetup();
        Assert.Equal(0, PoolsHoldingEcho());

        remote.SetCustomProperties(new Hashtable { [EchoPeers.Key] = EnemyMod.PluginVersion });
        Director.AmountSetup();
        Assert.Equal(1, PoolsHoldingEcho());
    }

    [Fact]
    public void SpawnPolicyRules()
    {
        // Weights are clamped to 0..100 and a non-finite one falls back to the default.
        Assert.Equal(0f, EchoSpawnPolicy.RelativeWeight(-5f));
        Assert.Equal(100f, EchoSpawnPolicy.RelativeWeight(250f));
        Assert.Equal(35f, EchoSpawnPolicy.RelativeWeight(35f));
        Assert.Equal(70f, EchoSpawnPolicy.RelativeWeight(float.NaN));
        Assert.Equal(70f, EchoSpawnPolicy.RelativeWeight(float.PositiveInfinity));

        // Displayed levels become completed levels, never below zero.
        Assert.Equal(1, EchoSpawnPolicy.MinimumCompletedLevels(2));
        Assert.Equal(0, EchoSpawnPolicy.MinimumCompletedLevels(1));
        Assert.Equal(0, EchoSpawnPolicy.MinimumCompletedLevels(-3));
        // With a minimum level of 2, one completed level qualifies and zero does not. With a
        // minimum of 1, a completed count of -1 still fails against 0.
        Assert.False(EchoSpawnPolicy.Eligible(true, true, true, true, 0, 2, 70f));
        Assert.True(EchoSpawnPolicy.Eligible(true, true, true, true, 1, 2, 70f));
        Assert.False(EchoSpawnPolicy.Eligible(true, true, true, true, -1, 1, 70f));

        // Difficulty 2 wins whenever it has a slot; nothing is chosen when ineligible or slotless.
        Assert.Equal(EchoSpawnPolicy.Pool.Difficulty2, EchoSpawnPolicy.SelectPool(true, 3, 1));
        Assert.Equal(EchoSpawnPolicy.Pool.Difficulty1, EchoSpawnPolicy.SelectPool(true, 2, 0));
        Assert.Equal(EchoSpawnPolicy.Pool.None, EchoSpawnPolicy.SelectPool(true, 0, 0));
        Assert.Equal(EchoSpawnPolicy.Pool.None, EchoSpawnPolicy.SelectPool(false, 2, 2));
    }
}
