/*
 * Loads the plugin through PluginHost.Fresh and checks what loading leaves behind: the config file
 * written to disk, Echo's spawn setup, and a hidden session object whose EchoRuntime counts
 * frames. The first test parses the config text by hand, so it checks the file itself rather than
 * the bound entries. The second checks that the REPOLib catalogue holds Echo exactly once.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RepoEnemyMod;
using UnityEngine;
using Xunit;

namespace RepoEnemyMod.Tests;

public class PluginLoadTests
{
    [Fact]
    public void LoadingBindsConfigRegistersEchoAndStartsTheSession()
    {
        PluginHost.Fresh();

        // Each "Key = value" line of the file, with the [Section] it stands in.
        var entries = new List<(string Section, string Key, string Value)>();
        string section = null;
        foreach (var line in File.ReadAllLines(PluginHost.ConfigPath).Select(l => l.Trim()))
        {
            // A bracketed line sets the section for the lines after it. Lines starting with "#"
            // are skipped, and an entry before any header gets a null section.
            if (line.StartsWith("["))
                section = line.Trim('[', ']');
            else if (line.Contains('=') && !line.StartsWith("#"))
                entries.Add((section, line.Split('=')[0].Trim(), line.Split('=')[1].Trim()));
        }
        // 10 + 3 + 1 = 14, so no other section may hold any entry.
        Assert.Equal(14, entries.Count);
        Assert.Equal(10, entries.Count(e => e.Section == "Behaviour"));
        Assert.Equal(3, entries.Count(e => e.Section == "Spawning"));
        Assert.Equal(1, entries.Count(e => e.Section == "Echo.Voice"));
        // Single throws if a key appears twice, so each key must be unique across all sections.
        string Value(string key) => entries.Single(e => e.Key == key).Value;
        Assert.Equal("1.6", Value("WalkSpeed"));
        Assert.Equal("15", Value("HeadbuttDamage"));
        Assert.Equal("3000", Value("CartLootMinimum"));
        Assert.Equal("2", Value("MinimumSpawnLevel"));
        Assert.Equal("70", Value("NaturalSpawnWeight"));
        Assert.Equal("true", Value("EnableVoiceReplay"));

        Assert.NotNull(EchoFactory.Setup.spawnObjects);
        Assert.Single(EchoFactory.Setup.spawnObjects);

        var session = Object.FindObjectsOfType<EchoRuntime>().Single().gameObject;
        Assert.Equal("Echo Session", session.name);
        Assert.NotEqual(HideFlags.None, session.hideFlags);
        Assert.NotNull(session.GetComponent<VoiceReplay>());
        Assert.NotNull(session.GetComponent<SoloVoiceCapture>());

        // Comparing against a snapshot makes the check independent of the static counter's
        // starting value, and each step must add exactly one.
        long before = EchoRuntime.UpdatedFrames;
        StandIn.Step();
        Assert.Equal(before + 1, EchoRuntime.UpdatedFrames);
        StandIn.Step(3);
        Assert.Equal(before + 4, EchoRuntime.UpdatedFrames);
    }

    [Fact]
    public void SpawnCatalogueListsEchoOnce()
    {
        PluginHost.Fresh();

        var all = REPOLib.Modules.Enemies.AllEnemies;

        Assert.Single(all, setup => setup == EchoFactory.Setup);
    }
}
