// Stand-in for the host game's enemy core (Enemy, EnemyParent, EnemyHealth, vision, body, agent and states), written from the plug-in's calls.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

/// <summary>
/// Each EnemyParent spawns at Start and stays spawned for a random 60 to 120 s, then sets its Enemy
/// to Despawn. On the master or in singleplayer, EnemyStateDespawn turns that into parent.Despawn,
/// and the parent respawns after a random 30 to 60 s. Spawn holds the Enemy in its Spawn state for
/// 1 s before it roams, refills health and fires OnSpawn. Hurt to zero health marks the enemy dead,
/// fires its events and despawns the parent, which drops a grabbable orb when spawnValuable is set.
/// An investigate call sends the enemy to Investigate unless it is spawning, despawning or stunned.
/// Once its walk has arrived, it stands for 8 s and then roams.
/// </summary>
public enum EnemyType { Medium }

public enum EnemyState { None, Spawn, Roaming, Investigate, Stand_Investigate, PlayerFound, Stunned, Despawn }

public class Enemy : MonoBehaviour
{
    public EnemyType Type;
    public bool SightingStinger = true;
    public bool EnemyNearMusic = true;
    public Transform CenterTransform;
    public Transform KillLookAtTransform;
    public EnemyState CurrentState;
    public float FreezeTimer;
    public bool MasterClient;
    public EnemyRigidbody Rigidbody;
    float spawnTimer;

    void Awake()
    {
        Rigidbody = GetComponentInChildren<EnemyRigidbody>(true);
        MasterClient = SemiFunc.IsMasterClientOrSingleplayer();
    }

    void Update()
    {
        if (FreezeTimer > 0f) FreezeTimer -= Time.deltaTime;
        if (CurrentState == EnemyState.Spawn && (spawnTimer -= Time.deltaTime) <= 0f) CurrentState = EnemyState.Roaming;
    }

    // stand-in only: the parent's Spawn puts the enemy in its spawn state for a second
    internal void StandInSpawned()
    {
        CurrentState = EnemyState.Spawn;
        spawnTimer = 1f;
        FreezeTimer = 0f;
    }

    public void EnemyTeleported(Vector3 _teleportPosition)
    {
        transform.position = _teleportPosition;
        if (Rigidbody && Rigidbody.rb) Rigidbody.rb.position = _teleportPosition;
        var agent = GetComponent<EnemyNavMeshAgent>();
        if (agent) agent.Warp(_teleportPosition);
    }

    public bool IsStunned() => CurrentState == EnemyState.Stunned;

    public bool CheckChase() => CurrentState == EnemyState.PlayerFound;
}

public class EnemyParent : MonoBehaviour
{
    public enum Difficulty { Difficulty1, Difficulty2, Difficulty3 }

    public string enemyName;
    public Difficulty difficulty;
    public float SpawnedTimeMin = 60f, SpawnedTimeMax = 120f;
    public float DespawnedTimeMin = 30f, DespawnedTimeMax = 60f;
    public float SpawnedTimer, DespawnedTimer;
    public GameObject EnableObject;
    public bool Spawned;
    public bool SetupDone;
    public bool firstSpawnPointUsed;
    public Enemy Enemy;

    void Awake() { Enemy = GetComponentInChildren<Enemy>(true); }

    void Start()
    {
        SetupDone = true;
        Spawn();
    }

    void Update()
    {
        if (!SetupDone) return;
        if (Spawned)
        {
            if ((SpawnedTimer -= Time.deltaTime) <= 0f && Enemy && Enemy.CurrentState != EnemyState.Despawn)
                Enemy.CurrentState = EnemyState.Despawn;
        }
        else if ((DespawnedTimer -= Time.deltaTime) <= 0f) Spawn();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Spawn()
    {
        if (Spawned) return;
        Spawned = true;
        SpawnedTimer = Random.Range(SpawnedTimeMin, SpawnedTimeMax);
        if (EnableObject) EnableObject.SetActive(true);
        if (!Enemy) return;
        Enemy.StandInSpawned();
        var health = Enemy.GetComponent<EnemyHealth>();
        if (health) health.OnSpawn();
        var spawn = Enemy.GetComponent<EnemyStateSpawn>();
        if (spawn) spawn.OnSpawn?.Invoke();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Despawn()
    {
        if (!Spawned) return;
        Spawned = false;
        DespawnedTimer = Random.Range(DespawnedTimeMin, DespawnedTimeMax);
        if (Enemy)
        {
            var health = Enemy.GetComponent<EnemyHealth>();
            if (health && health.dead && health.spawnValuable)
            {
                health.spawnValuableCurrent++;
                DropOrb(Enemy.CenterTransform ? Enemy.CenterTransform.position : Enemy.transform.position);
            }
            Enemy.CurrentState = EnemyState.Despawn;
        }
        if (EnableObject) EnableObject.SetActive(false);
    }

    // A killed enemy leaves a valuable orb where it died: a small grabbable ball that falls to the floor.
    static void DropOrb(Vector3 position)
    {
        var orb = new GameObject("Enemy Valuable") { layer = LayerMask.NameToLayer("PhysGrabObject") };
        orb.transform.position = position;
        orb.AddComponent<SphereCollider>().radius = 0.2f;
        orb.AddComponent<Rigidbody>().mass = 0.5f;
        orb.AddComponent<PhysGrabObject>();
    }
}

public class EnemyHealth : MonoBehaviour
{
    public int health = 100;
    public int healthCurrent;
    public bool dead;
    public bool deadImpulse;
    public bool spawnValuable = true;
    public int spawnValuableCurrent;
    public bool objectHurt = true;
    public float objectHurtMultiplier = 1f;
    public UnityEvent onHurt = new UnityEvent();
    public UnityEvent onDeathStart = new UnityEvent();
    public UnityEvent onDeath = new UnityEvent();
    public UnityEvent onObjectHurt = new UnityEvent();
    // stand-in only: the colour of the last flash
    internal Color StandInFlashColor;

    void Awake() { healthCurrent = health; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawn()
    {
        healthCurrent = health;
        dead = deadImpulse = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int _damage, Vector3 _hurtDirection)
    {
        if (dead || _damage <= 0) return;
        healthCurrent = Mathf.Max(0, healthCurrent - _damage);
        onHurt?.Invoke();
        MaterialColorFlash(Color.red);
        if (healthCurrent > 0) return;
        deadImpulse = true;
        onDeathStart?.Invoke();
        dead = true;
        onDeath?.Invoke();
        var parent = GetComponentInParent<EnemyParent>();
        if (parent && SemiFunc.IsMasterClientOrSingleplayer()) parent.Despawn();
    }

    public void Heal(int _healAmount)
    {
        if (dead || _healAmount <= 0) return;
        healthCurrent = Mathf.Min(health, healthCurrent + _healAmount);
        MaterialColorFlash(Color.green);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MaterialColorFlash(Color color) { StandInFlashColor = color; }
}

public class EnemyVision : MonoBehaviour
{
    public Transform VisionTransform;
    public float VisionDistance = 15f;
    public float VisionDistanceClose = 3.5f;
    public float VisionDotStanding = 0.4f;
    public float DisableTimer;

    void Awake() { if (!VisionTransform) VisionTransform = transform; }
    void Update() { if (DisableTimer > 0f) DisableTimer -= Time.deltaTime; }
}

public class EnemyRigidbody : MonoBehaviour
{
    public Rigidbody rb;
    void Awake() { if (!rb) rb = GetComponent<Rigidbody>(); }
}

public class EnemyNavMeshAgent : MonoBehaviour
{
    NavMeshAgent agent;
    Rigidbody body;
    Vector3? walkTo;
    // stand-in only: the walk reached its point
    internal bool StandInArrived;

    void Awake() { agent = GetComponent<NavMeshAgent>(); body = GetComponent<Rigidbody>(); }

    // stand-in only: the enemy walks at 1.5 m/s along the walkable area to a point, stopping within a metre of it
    internal void StandInWalkTo(Vector3 point)
    {
        walkTo = point;
        StandInArrived = false;
    }

    void FixedUpdate()
    {
        if (!body) return;
        if (walkTo is not Vector3 goal)
        {
            // Off a walk, an enemy on its feet stays where its agent holds it (a push does not slide it away).
            if (Physics.Raycast(transform.position + Vector3.up * 0.1f, Vector3.down, out _, 0.2f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
                body.velocity = new Vector3(0f, body.velocity.y, 0f);
            return;
        }
        var here = transform.position;
        var next = goal;
        var path = new NavMeshPath();
        if (NavMesh.CalculatePath(here, goal, NavMesh.AllAreas, path))
            foreach (var corner in path.corners)
                if (new Vector3(corner.x - here.x, 0f, corner.z - here.z).magnitude > 0.05f) { next = corner; break; }
        var flat = new Vector3(goal.x - here.x, 0f, goal.z - here.z);
        if (flat.magnitude < 1f) { ResetPath(); StandInArrived = true; return; }
        var step = new Vector3(next.x - here.x, 0f, next.z - here.z).normalized * 1.5f;
        body.velocity = new Vector3(step.x, body.velocity.y, step.z);
    }

    public void Warp(Vector3 _position)
    {
        if (agent && agent.enabled) agent.Warp(_position);
        else transform.position = _position;
    }

    public void ResetPath()
    {
        if (agent && agent.enabled && agent.isOnNavMesh) agent.ResetPath();
        if (walkTo == null || !body) return;
        walkTo = null;
        body.velocity = new Vector3(0f, body.velocity.y, 0f);
    }
}

public class EnemyStateSpawn : MonoBehaviour
{
    public UnityEvent OnSpawn = new UnityEvent();
}

public class EnemyStateDespawn : MonoBehaviour
{
    public bool ChaseDespawn = true;
    public bool StuckDespawn = true;
    public UnityEvent OnDespawn = new UnityEvent();
    Enemy enemy;

    void Awake() { enemy = GetComponent<Enemy>(); }

    void Update()
    {
        if (!enemy || enemy.CurrentState != EnemyState.Despawn || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        var parent = GetComponentInParent<EnemyParent>();
        if (!parent || !parent.Spawned) return;
        OnDespawn?.Invoke();
        parent.Despawn();
    }
}

public class EnemyStateStunned : MonoBehaviour
{
    public UnityEvent onStunnedStart = new UnityEvent();
    public UnityEvent onStunnedEnd = new UnityEvent();
}

public class EnemyStateInvestigate : MonoBehaviour
{
    public float rangeMultiplier = 1f;
    public bool OnlyEvent;
    public UnityEvent onInvestigateTriggered = new UnityEvent();
    // stand-in only: the last point this enemy was sent to
    internal Vector3 StandInPosition;
    Enemy enemy;
    EnemyNavMeshAgent agent;
    float lookTimer;

    void Awake()
    {
        enemy = GetComponent<Enemy>();
        agent = GetComponent<EnemyNavMeshAgent>();
    }

    // An enemy that reached the point stands there looking for 8 s, then roams again.
    void Update()
    {
        if (!enemy || !enemy.MasterClient) return;
        if (enemy.CurrentState == EnemyState.Investigate && agent && agent.StandInArrived)
        {
            enemy.CurrentState = EnemyState.Stand_Investigate;
            lookTimer = 8f;
        }
        else if (enemy.CurrentState == EnemyState.Stand_Investigate && (lookTimer -= Time.deltaTime) <= 0f) enemy.CurrentState = EnemyState.Roaming;
    }

    public void Set(Vector3 _position, bool _pathfindOnly) => SetRPC(_position, _pathfindOnly, default);

    [PunRPC]
    public void SetRPC(Vector3 _position, bool _pathfindOnly, PhotonMessageInfo _info)
    {
        StandInPosition = _position;
        var enemy = GetComponent<Enemy>();
        if (!OnlyEvent && enemy && enemy.CurrentState is not (EnemyState.Spawn or EnemyState.Despawn or EnemyState.Stunned))
            enemy.CurrentState = EnemyState.Investigate;
        onInvestigateTriggered?.Invoke();
    }
}
