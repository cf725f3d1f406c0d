// Stand-in for the host game's HurtCollider and FloaterAttackLogic (attack areas that hurt what they touch), written from the plug-in's calls.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;

public class HurtCollider : MonoBehaviour
{
    public enum HitType { Player, PhysObject, Enemy }

    public bool playerLogic = true;
    public bool playerKill;
    public int playerDamage;
    public float playerDamageCooldown = 0.25f;
    public float playerTumbleTime;
    public float playerTumbleForce;
    public float playerHitForce;
    public bool enemyLogic;
    public bool enemyKill;
    public int enemyDamage;
    public float enemyDamageCooldown = 0.25f;
    public float physDamageCooldown = 0.25f;
    public bool deathPit;
    public bool detectionOnly;
    public Enemy enemyHost;
    public bool hasCustomRaycastPosition;
    public Vector3 customRaycastPosition;
    public Enemy onImpactEnemyEnemy;
    // stand-in only: raised after an enemy was hit (the tumbling player's HitEnemy listens here)
    public UnityEvent onImpactEnemy = new UnityEvent();
    readonly Dictionary<int, float> cooldowns = new Dictionary<int, float>();

    void Awake() { if (!enemyHost) enemyHost = GetComponentInParent<Enemy>(); }

    void OnEnable()
    {
        cooldowns.Clear();
        StartCoroutine(ColliderCheck());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    IEnumerator ColliderCheck()
    {
        while (isActiveAndEnabled)
        {
            var own = GetComponent<Collider>();
            if (own && own.enabled && !detectionOnly)
            {
                var bounds = own.bounds;
                var touched = new HashSet<Enemy>();
                // Only enemies are looked for and hurt in this loop, so the player and
                // physics-object fields have no effect in this stub, while the game's HurtCollider
                // also hurts the players and physics objects it touches.
                foreach (var other in Physics.OverlapSphere(bounds.center, bounds.extents.magnitude, -1, QueryTriggerInteraction.Collide))
                {
                    if (!other || other == own || !bounds.Intersects(other.bounds)) continue;
                    var enemy = other.GetComponentInParent<Enemy>();
                    if (!enemy || enemy == enemyHost || transform.IsChildOf(enemy.transform) || !touched.Add(enemy)) continue;
                    if (!enemyLogic || !CanHit(enemy.gameObject, false, other.bounds.center, HitType.Enemy)) continue;
                    if (!EnemyHurt(enemy)) continue;
                    onImpactEnemyEnemy = enemy;
                    onImpactEnemy?.Invoke();
                }
            }
            yield return null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    bool CanHit(GameObject hitObject, bool raycast, Vector3 hitPosition, HitType hitType)
    {
        if (!hitObject) return false;
        int id = hitObject.GetInstanceID();
        if (cooldowns.TryGetValue(id, out float until) && Time.time < until) return false;
        if (raycast && Physics.Linecast(transform.position, hitPosition, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore)) return false;
        cooldowns[id] = Time.time + (hitType == HitType.Enemy ? enemyDamageCooldown : hitType == HitType.Player ? playerDamageCooldown : physDamageCooldown);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    bool EnemyHurt(Enemy _enemy)
    {
        if (!_enemy || _enemy == enemyHost) return false;
        var health = _enemy.GetComponent<EnemyHealth>();
        if (!health || health.dead) return false;
        if (enemyKill) health.Hurt(health.healthCurrent, _enemy.transform.position - transform.position);
        else if (enemyDamage > 0) health.Hurt(enemyDamage, _enemy.transform.position - transform.position);
        return true;
    }
}

public class FloaterAttackLogic : MonoBehaviour
{
    public enum FloaterAttackState { In, Out, Impact }

    public FloaterAttackState state;
    public float range = 4f;
    public int damage = 30;
    // stand-in only: the players the last range check caught
    internal readonly List<PlayerAvatar> StandInCaught = new List<PlayerAvatar>();
    float stateTimer;

    void OnEnable()
    {
        state = FloaterAttackState.In;
        stateTimer = 1f;
    }

    void Update()
    {
        stateTimer -= Time.deltaTime;
        if (state != FloaterAttackState.Impact) GetAllWithinRange();
        if (stateTimer > 0f) return;
        if (state == FloaterAttackState.In) { state = FloaterAttackState.Out; stateTimer = 2f; }
        else if (state == FloaterAttackState.Out) { state = FloaterAttackState.Impact; stateTimer = 0.2f; }
        else enabled = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void GetAllWithinRange()
    {
        // This stub only lists the players within range on the flat plane and never moves or
        // damages them, so damage goes unused, while the game's floater attack does hurt the
        // players it catches.
        StandInCaught.Clear();
        foreach (var player in SemiFunc.PlayerGetList())
        {
            if (!player) continue;
            var delta = player.transform.position - transform.position;
            delta.y = 0f;
            if (delta.magnitude <= range) StandInCaught.Add(player);
        }
    }
}
