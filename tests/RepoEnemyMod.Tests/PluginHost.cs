using System.IO;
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
        Object.DontDestroyOnLoad(manager);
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
}
