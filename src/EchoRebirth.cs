/*
 * Brings the Echo's EnemyParent back right after it despawns, at a navmesh point out of every
 * player's sight. The nested Recycle patch wraps Despawn: the prefix saves position and disguise
 * and limits valuable drops to two per level. The postfix adds any new drops to the budget and
 * marks the Echo pending. Update, on the host, waits for game and peer readiness and a valid
 * destination, then places the brain and invokes the private Spawn. hasLived keeps a never-spawned
 * Echo from being recycled.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace RepoEnemyMod;

public sealed class EchoRebirth : MonoBehaviour
{
    /// <summary>
    /// Level the drop count belongs to; when LevelGenerator.Instance changes, the count starts
    /// again at zero.
    /// </summary>
    static LevelGenerator budgetLevel;
    static int dropsThisLevel;
    static readonly AccessTools.FieldRef<EnemyParent, bool> Spawned = AccessTools.FieldRefAccess<EnemyParent, bool>("Spawned");
    static readonly AccessTools.FieldRef<EnemyHealth, int> Drops = AccessTools.FieldRefAccess<EnemyHealth, int>("spawnValuableCurrent");
    static readonly MethodInfo Spawn = AccessTools.Method(typeof(EnemyParent), "Spawn");
    public int Rebirths { get; private set; }
    public static int DropsThisLevel { get { ResetBudget(); return dropsThisLevel; } }
    internal static void ReceiveBudget(int count)
    { ResetBudget(); dropsThisLevel = Mathf.Clamp(Mathf.Max(dropsThisLevel, count), 0, 2); }
    static void ResetBudget()
    { if (budgetLevel == LevelGenerator.Instance) return; budgetLevel = LevelGenerator.Instance; dropsThisLevel = 0; }
    static bool Ready => GameDirector.instance && GameDirector.instance.currentState == GameDirector.gameState.Main
        && LevelGenerator.Instance && LevelGenerator.Instance.Generated && RunManager.instance && SemiFunc.RunIsLevel();

    EnemyParent parent;
    EchoController brain;
    /// <summary>
    /// pending is set after a recycled despawn until respawn; hasLived marks that the Echo has
    /// spawned since its last recycle.
    /// </summary>
    bool pending, hasLived;
    Vector3 previousPosition;
    void Awake()
    {
        parent = GetComponent<EnemyParent>();
        brain = GetComponentInChildren<EchoController>(true);
        // Requires an EchoController child carrying EnemyStateSpawn; each spawn event sets
        // hasLived.
        brain.GetComponent<EnemyStateSpawn>().OnSpawn.AddListener(() => hasLived = true);
    }
    void Update()
    {
        // Also sets hasLived by polling the spawned flag and Spawn state, not only through the
        // event.
        if (!pending && brain && brain.isActiveAndEnabled && Spawned.Invoke(parent) && brain.GetComponent<Enemy>().CurrentState == EnemyState.Spawn) hasLived = true;
        if (!pending || !Ready || !SemiFunc.IsMasterClientOrSingleplayer() || !EchoPeers.AllReady()) return;
        // Held at float.MaxValue every frame while pending.
        parent.DespawnedTimer = float.MaxValue;
        // With no valid point the Echo stays pending and the search repeats next frame.
        if (!TryDestination(previousPosition, out var destination)) return;
        pending = false;
        // The brain is placed before Spawn is invoked.
        brain.ManualPosition(destination, true); Spawn.Invoke(parent, null); Rebirths++;
        EnemyMod.Log.LogInfo($"Echo immediately reappeared elsewhere; orb budget {DropsThisLevel}/2.");
    }

    /// <summary>
    /// Tries level points in random order, skipping truck points and truck rooms. Returns the first
    /// one reachable on the navmesh by a complete path from any player. Returns false, with
    /// position left at previous, when there are no active players or no point passes.
    /// </summary>
    internal static bool TryDestination(Vector3 previous, out Vector3 position)
    {
        position = previous;
        var humans = SemiFunc.PlayerGetList().Where(p => p && p.gameObject.activeInHierarchy).ToArray();
        if (humans.Length == 0) return false;
        foreach (var point in SemiFunc.LevelPointsGetAll().Where(p => p && !p.Truck && p.Room && !p.Room.Truck).OrderBy(_ => Random.value))
        {
            // A point is rejected if it has no navmesh within .8, or lies within 8 of the old spot
            // or any player. It is also rejected if the capsule there hits solid geometry, or any
            // player has an unobstructed line to it.
            if (!NavMesh.SamplePosition(point.transform.position, out var hit, .8f, NavMesh.AllAreas) || Vector3.Distance(hit.position, previous) < 8f
                || humans.Any(p => Vector3.Distance(p.transform.position, hit.position) < 8f)
                || Physics.CheckCapsule(hit.position + Vector3.up * .4f, hit.position + Vector3.up * 1.4f, .3f, EchoMotor.SolidMask, QueryTriggerInteraction.Ignore)
                || humans.Any(p => !Physics.Linecast(p.transform.position + Vector3.up * 1.2f, hit.position + Vector3.up, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore))) continue;
            var path = new NavMeshPath();
            if (humans.Any(p => NavMesh.SamplePosition(p.transform.position, out var h, 2f, NavMesh.AllAreas) && NavMesh.CalculatePath(hit.position, h.position, NavMesh.AllAreas, path) && path.status == NavMeshPathStatus.PathComplete))
            { position = hit.position; return true; }
        }
        return false;
    }
    [HarmonyPatch(typeof(EnemyParent), nameof(EnemyParent.Despawn))] static class Recycle
    {
        /// <summary>
        /// __state of -1 tells the postfix to do nothing; otherwise it holds the drop counter
        /// before Despawn.
        /// </summary>
        static void Prefix(EnemyParent __instance, out int __state)
        {
            __state = -1; var self = __instance.GetComponent<EchoRebirth>();
            if (!self || !self.hasLived || !Spawned.Invoke(__instance) || !Ready || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            var health = self.brain.GetComponent<EnemyHealth>(); __state = Drops.Invoke(health);
            // Once two drops have happened this level, the despawn spawns no valuable.
            health.spawnValuable = DropsThisLevel < 2;
            self.previousPosition = self.brain.transform.position;
            // Saves the current disguise for after respawn.
            self.brain.PreviousDisguise = self.brain.CopiedPlayerViewId;
        }
        static void Postfix(EnemyParent __instance, int __state)
        {
            if (__state < 0) return; var self = __instance.GetComponent<EchoRebirth>();
            var health = self.brain.GetComponent<EnemyHealth>();
            // Adds the drops produced during Despawn; example: counter 0 before, 1 after, budget 1
            // becomes 2.
            ReceiveBudget(DropsThisLevel + Mathf.Max(0, Drops.Invoke(health) - __state));
            __instance.DespawnedTimer = float.MaxValue;
            self.hasLived = false; self.pending = true;
        }
    }
}
