/*
 * Writes EchoFactory.Prefab into RunManager's private singleplayer pool and multiplayer resource
 * cache, under each spawn object's resource path. The patches call this after RunManager.Awake and
 * LevelGenerator.Start and before EnemyDirector.Awake, so the entries are present again each time
 * one of those runs.
 */
using HarmonyLib;
using UnityEngine;

namespace RepoEnemyMod;

public static class EchoPrefabCache
{ // Game cache can be cleared by RunManager.Awake; restore exactly our one prefab, respecting online pool.
 static readonly AccessTools.FieldRef<RunManager, System.Collections.Generic.Dictionary<string, Object>> Single =
  AccessTools.FieldRefAccess<RunManager, System.Collections.Generic.Dictionary<string, Object>>("singleplayerPool");
 static readonly AccessTools.FieldRef<RunManager, MultiplayerPool> Multi =
  AccessTools.FieldRefAccess<RunManager, MultiplayerPool>("multiplayerPool");
 public static void Restore()
 {
    var run = RunManager.instance;
    // Does nothing while the run manager, prefab, setup or its spawn list is missing.
    if (!run || !EchoFactory.Prefab || !EchoFactory.Setup || EchoFactory.Setup.spawnObjects == null) return;
    foreach (var entry in EchoFactory.Setup.spawnObjects)
    {
        // The indexer overwrites any entry already stored under the path.
        Single.Invoke(run)[entry.ResourcePath] = EchoFactory.Prefab;
        Multi.Invoke(run).ResourceCache[entry.ResourcePath] = EchoFactory.Prefab;
    }
 }
}

[HarmonyPatch(typeof(RunManager), "Awake")]
static class EchoRunCachePatch
{
    /// <summary>
    /// Priority.First runs this ahead of other postfixes on the same method.
    /// </summary>
    [HarmonyPostfix, HarmonyPriority(Priority.First)] static void Postfix() => EchoPrefabCache.Restore();
}

[HarmonyPatch(typeof(EnemyDirector), "Awake")]
static class EchoDirectorCachePatch
{
    [HarmonyPrefix] static void Prefix() => EchoPrefabCache.Restore();
}

[HarmonyPatch(typeof(LevelGenerator), "Start")]
static class EchoLevelCachePatch
{
    [HarmonyPostfix, HarmonyPriority(Priority.First)] static void Postfix() => EchoPrefabCache.Restore();
}
