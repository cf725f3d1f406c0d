// Stand-in for the host game's EnemyDirector, EnemySetup and RarityPreset (picking and spawning a level's enemies), written from the plug-in's calls.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

/// <summary>
/// On the master or in singleplayer, StandInPickEnemies sets the two amounts from the curves. It
/// uses difficulty multiplier 2 when that is above zero and multiplier 1 otherwise; multiplier 1 at
/// 0.5 gives (int)1.5 = 1 for each list. It draws that many setups from the difficulty 1 and 2
/// lists, weighted by rarity chance, among setups whose levels-completed window fits. It
/// instantiates each setup's pooled prefab at a random level point outside the truck, more than a
/// metre from earlier spawns when one is free, with fresh PhotonView IDs.
/// </summary>
public class RarityPreset : ScriptableObject
{
    public float chance = 100f;
}

public class EnemySetup : ScriptableObject
{
    public List<PrefabRef> spawnObjects = new List<PrefabRef>();
    public RarityPreset rarityPreset;
    public bool levelsCompletedCondition;
    public int levelsCompletedMin;
    public int levelsCompletedMax;
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemiesDifficulty1 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty2 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty3 = new List<EnemySetup>();
    public AnimationCurve amountCurve1_1 = Curve(1f, 2f);
    public AnimationCurve amountCurve1_2 = Curve(2f, 3f);
    public AnimationCurve amountCurve2_1 = Curve(0f, 2f);
    public AnimationCurve amountCurve2_2 = Curve(2f, 4f);
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();
    int amount1, amount2;
    readonly List<Vector3> firstSpawnPoints = new List<Vector3>();
    // stand-in only: the setups the last level drew, one per slot
    public readonly List<EnemySetup> StandInDrawn = new List<EnemySetup>();

    static AnimationCurve Curve(float atZero, float atOne) => new AnimationCurve(new Keyframe(0f, atZero), new Keyframe(1f, atOne));

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AmountSetup()
    {
        float multiplier2 = SemiFunc.RunGetDifficultyMultiplier2();
        bool second = multiplier2 > 0f;
        float multiplier = second ? multiplier2 : SemiFunc.RunGetDifficultyMultiplier1();
        amount1 = Mathf.Max(0, (int)(second ? amountCurve1_2 : amountCurve1_1).Evaluate(multiplier));
        amount2 = Mathf.Max(0, (int)(second ? amountCurve2_2 : amountCurve2_1).Evaluate(multiplier));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public EnemySetup GetEnemy(List<EnemySetup> _enemyList)
    {
        int completed = RunManager.instance ? RunManager.instance.levelsCompleted : 0;
        var candidates = _enemyList.Where(s => s && (!s.levelsCompletedCondition
            || (completed >= s.levelsCompletedMin && (s.levelsCompletedMax <= 0 || completed <= s.levelsCompletedMax)))).ToList();
        float Weight(EnemySetup s) => s.rarityPreset ? Mathf.Max(0f, s.rarityPreset.chance) : 1f;
        float roll = Random.value * candidates.Sum(Weight);
        foreach (var setup in candidates)
        {
            float weight = Weight(setup);
            if (weight <= 0f) continue;
            if (roll < weight) return setup;
            roll -= weight;
        }
        return candidates.LastOrDefault(s => Weight(s) > 0f);
    }

    public void FirstSpawnPointAdd(EnemyParent _enemyParent)
    {
        if (!_enemyParent) return;
        var enemy = _enemyParent.Enemy ? _enemyParent.Enemy.transform : _enemyParent.transform;
        firstSpawnPoints.Add(enemy.position);
    }

    // stand-in only: the level generator calls this once the level is built
    internal void StandInPickEnemies()
    {
        StandInDrawn.Clear();
        firstSpawnPoints.Clear();
        enemiesSpawned.RemoveAll(p => !p);
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        AmountSetup();
        for (int i = 0; i < amount1; i++) Draw(enemiesDifficulty1);
        for (int i = 0; i < amount2; i++) Draw(enemiesDifficulty2);
    }

    void Draw(List<EnemySetup> pool)
    {
        if (pool.Count == 0) return;
        var setup = GetEnemy(pool);
        if (!setup) return;
        StandInDrawn.Add(setup);
        foreach (var entry in setup.spawnObjects ?? new List<PrefabRef>())
        {
            var prefab = PooledPrefab(entry) as GameObject;
            var point = FreePoint();
            if (!prefab || point == null) continue;
            bool wasActive = prefab.activeSelf;
            prefab.SetActive(false);
            GameObject spawned;
            try { spawned = Instantiate(prefab, point.Value, Quaternion.identity); }
            finally { prefab.SetActive(wasActive); }
            foreach (var view in spawned.GetComponentsInChildren<PhotonView>(true)) view.ViewID = PhotonView.AllocateViewId();
            spawned.SetActive(true);
            var parent = spawned.GetComponent<EnemyParent>();
            if (!parent) continue;
            parent.firstSpawnPointUsed = true;
            FirstSpawnPointAdd(parent);
            enemiesSpawned.Add(parent);
        }
    }

    static Object PooledPrefab(PrefabRef entry)
    {
        var run = RunManager.instance;
        if (entry == null || !run || string.IsNullOrEmpty(entry.ResourcePath)) return null;
        if (SemiFunc.IsMultiplayer())
            return run.multiplayerPool != null && run.multiplayerPool.ResourceCache.TryGetValue(entry.ResourcePath, out var shared) ? shared : null;
        return run.singleplayerPool != null && run.singleplayerPool.TryGetValue(entry.ResourcePath, out var local) ? local : null;
    }

    Vector3? FreePoint()
    {
        var points = SemiFunc.LevelPointsGetAll().Where(p => p && !p.Truck && (!p.Room || !p.Room.Truck)).ToList();
        if (points.Count == 0) return null;
        var free = points.Where(p => firstSpawnPoints.All(used => Vector3.Distance(used, p.transform.position) > 1f)).ToList();
        var list = free.Count > 0 ? free : points;
        return list[Random.Range(0, list.Count)].transform.position;
    }
}
