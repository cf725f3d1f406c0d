// Stand-in for the host game's stock monster controllers (robe, bowtie, slow walker, tumbler, beamer, runner, floater, hunter), written from the plug-in's calls.
using System.Runtime.CompilerServices;
using UnityEngine;

// stand-in only: what the stock controllers share (authority, investigate hook, attack area, facing)
static class StockEnemy
{
    internal static bool Active(MonoBehaviour controller, out Enemy enemy)
    {
        enemy = controller.GetComponent<Enemy>();
        return enemy && enemy.MasterClient && enemy.CurrentState is not (EnemyState.Spawn or EnemyState.Despawn or EnemyState.Stunned or EnemyState.None);
    }

    // The investigate event's listener (the controller, set in the prefab): an idle, roaming or investigating
    // monster turns to the point and walks there; an attacking one ignores it.
    internal static bool Investigate(MonoBehaviour controller, System.Enum state, ref Quaternion rotationTarget)
    {
        var investigate = controller.GetComponent<EnemyStateInvestigate>();
        if (state.ToString() is not ("Idle" or "Roam" or "Investigate") || !investigate || !Active(controller, out _)) return false;
        rotationTarget = Face(controller, investigate.StandInPosition, rotationTarget);
        var agent = controller.GetComponent<EnemyNavMeshAgent>();
        if (agent) agent.StandInWalkTo(investigate.StandInPosition);
        return true;
    }

    // Any state but investigating stops the walk.
    internal static void Enter(MonoBehaviour controller, bool investigating)
    {
        var agent = controller.GetComponent<EnemyNavMeshAgent>();
        if (agent && !investigating) agent.ResetPath();
    }

    internal static void Attack(MonoBehaviour controller, bool on)
    {
        var hurt = controller.GetComponentInChildren<HurtCollider>(true);
        if (hurt && hurt.gameObject.activeSelf != on) hurt.gameObject.SetActive(on);
    }

    internal static Quaternion Face(MonoBehaviour controller, Vector3 point, Quaternion current)
    {
        var direction = point - controller.transform.position;
        direction.y = 0f;
        return direction.sqrMagnitude > 0.01f ? Quaternion.LookRotation(direction) : current;
    }

    // A charge at a stored point: faces it, strikes in its last second, and reports when it is over.
    internal static bool Charge(MonoBehaviour controller, bool charging, Vector3 point, ref Quaternion rotationTarget, ref float stateTimer)
    {
        bool over = false;
        if (charging)
        {
            rotationTarget = Face(controller, point, rotationTarget);
            over = (stateTimer -= Time.deltaTime) <= 0f;
        }
        Attack(controller, charging && !over && stateTimer < 1f);
        controller.transform.rotation = Quaternion.RotateTowards(controller.transform.rotation, rotationTarget, 360f * Time.deltaTime);
        return over;
    }
}

public class EnemyRobe : MonoBehaviour
{
    public enum State { Idle, Roam, Investigate, ChargeV3, AttackV3 }
    public State currentState;
    public Quaternion rotationTarget = Quaternion.identity;
    public Vector3 stuckAttackTarget;
    public SpringQuaternion rotationSpring = new SpringQuaternion();
    float stateTimer, strikeTimer;

    void Awake() { rotationTarget = transform.rotation; }

    void OnInvestigate() { if (StockEnemy.Investigate(this, currentState, ref rotationTarget)) UpdateState(State.Investigate); }

    void Update()
    {
        if (!StockEnemy.Active(this, out _)) return;
        stateTimer -= Time.deltaTime;
        strikeTimer -= Time.deltaTime;
        if (currentState is State.ChargeV3 or State.AttackV3) StateAttack();
        StockEnemy.Attack(this, strikeTimer > 0f);
        RotationLogic();
    }

    void UpdateState(State _state) { StockEnemy.Enter(this, _state == State.Investigate); currentState = _state; stateTimer = 1f; }

    // Its attack on the stuck spot, keeping the facing it had: a second's charge, a half-second strike, a second's
    // recovery, then it charges again.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void StateAttack()
    {
        if (stateTimer > 0f) return;
        if (currentState == State.AttackV3) UpdateState(State.ChargeV3);
        else
        {
            UpdateState(State.AttackV3);
            strikeTimer = 0.5f;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void RotationLogic() { transform.rotation = SemiFunc.SpringQuaternionGet(rotationSpring, rotationTarget, -1f); }
}

public class EnemyBowtie : MonoBehaviour
{
    public enum State { Idle, Roam, Investigate, Sighted, Anticipation, Shoot }
    public State currentState;
    public Quaternion horizontalRotationTarget = Quaternion.identity;
    public Quaternion verticalRotationTarget = Quaternion.identity;
    public SpringQuaternion horizontalRotationSpring = new SpringQuaternion();
    public SpringQuaternion verticalRotationSpring = new SpringQuaternion();
    public Transform verticalRotationTransform;
    float stateTimer;

    void Awake()
    {
        horizontalRotationTarget = transform.rotation;
        if (!verticalRotationTransform)
        {
            verticalRotationTransform = new GameObject("Vertical Rotation").transform;
            verticalRotationTransform.SetParent(transform, false);
        }
    }

    void OnInvestigate() { if (StockEnemy.Investigate(this, currentState, ref horizontalRotationTarget)) UpdateState(State.Investigate); }

    void Update()
    {
        if (!StockEnemy.Active(this, out _)) return;
        if ((stateTimer -= Time.deltaTime) <= 0f)
        {
            if (currentState == State.Sighted) UpdateState(State.Anticipation);
            else if (currentState == State.Anticipation) UpdateState(State.Shoot);
            else if (currentState == State.Shoot) UpdateState(State.Idle);
        }
        StockEnemy.Attack(this, currentState == State.Shoot);
        HorizontalRotationLogic();
        VerticalRotationLogic();
    }

    void UpdateState(State _state) { StockEnemy.Enter(this, _state == State.Investigate); currentState = _state; stateTimer = 1f; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void HorizontalRotationLogic() { transform.rotation = SemiFunc.SpringQuaternionGet(horizontalRotationSpring, horizontalRotationTarget); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void VerticalRotationLogic() { verticalRotationTransform.localRotation = SemiFunc.SpringQuaternionGet(verticalRotationSpring, verticalRotationTarget); }
}

public class EnemySlowWalker : MonoBehaviour
{
    public enum State { Idle, Roam, Investigate, Melee }
    public State currentState;
    public Quaternion rotationTarget = Quaternion.identity;
    public SpringQuaternion horizontalRotationSpring = new SpringQuaternion();
    float stateTimer;

    void Awake()
    {
        rotationTarget = transform.rotation;
    }

    void OnInvestigate() { if (StockEnemy.Investigate(this, currentState, ref rotationTarget)) UpdateState(State.Investigate); }

    void Update()
    {
        if (!StockEnemy.Active(this, out _)) return;
        if ((stateTimer -= Time.deltaTime) <= 0f && currentState == State.Melee) UpdateState(State.Idle);
        StockEnemy.Attack(this, currentState == State.Melee && stateTimer < 1f);
        RotationLogic();
    }

    void UpdateState(State _state) { StockEnemy.Enter(this, _state == State.Investigate); currentState = _state; stateTimer = 2f; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void RotationLogic() { transform.rotation = SemiFunc.SpringQuaternionGet(horizontalRotationSpring, rotationTarget); }
}

public class EnemyTumbler : MonoBehaviour
{
    public enum State { Idle, Roam, Investigate, Tell, Tumble }
    public State currentState;
    public Quaternion mainMeshTargetRotation = Quaternion.identity;
    public SpringQuaternion mainMeshSpring = new SpringQuaternion();
    public bool stateImpulse;
    public float stateTimer;

    void Awake()
    {
        mainMeshTargetRotation = transform.rotation;
    }

    void OnInvestigate() { if (StockEnemy.Investigate(this, currentState, ref mainMeshTargetRotation)) UpdateState(State.Investigate); }

    void Update()
    {
        if (!StockEnemy.Active(this, out _)) return;
        if (currentState == State.Tell && (stateTimer -= Time.deltaTime) <= 0f) UpdateState(State.Tumble);
        if (currentState == State.Tumble) StateTumble();
        StockEnemy.Attack(this, currentState == State.Tumble);
        RotationLogic();
    }

    void UpdateState(State _state) { StockEnemy.Enter(this, _state == State.Investigate); currentState = _state; stateTimer = 1f; stateImpulse = true; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void StateTumble()
    {
        if (stateImpulse)
        {
            stateImpulse = false;
            stateTimer = 1f;
            var body = GetComponent<Enemy>().Rigidbody;
            if (body && body.rb) body.rb.AddForce((transform.forward + Vector3.up).normalized * 20f, ForceMode.Impulse);
        }
        if ((stateTimer -= Time.deltaTime) <= 0f) UpdateState(State.Idle);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void RotationLogic() { transform.rotation = SemiFunc.SpringQuaternionGet(mainMeshSpring, mainMeshTargetRotation); }
}

public class EnemyBeamer : MonoBehaviour
{
    public enum State { Idle, Roam, Investigate, Melee }
    public State currentState;
    public Vector3 meleeTarget;
    public bool meleePlayer;
    Quaternion rotationTarget = Quaternion.identity;
    float stateTimer;

    void Awake()
    {
        rotationTarget = transform.rotation;
    }

    void OnInvestigate() { if (StockEnemy.Investigate(this, currentState, ref rotationTarget)) UpdateState(State.Investigate); }

    void Update()
    {
        if (StockEnemy.Active(this, out _) && StockEnemy.Charge(this, currentState == State.Melee, meleeTarget, ref rotationTarget, ref stateTimer))
            UpdateState(State.Idle);
    }

    void UpdateState(State _state) { StockEnemy.Enter(this, _state == State.Investigate); currentState = _state; stateTimer = 2f; }
}

public class EnemyRunner : MonoBehaviour
{
    public enum State { Idle, Roam, Investigate, AttackStuckPlayer }
    public State currentState;
    public Vector3 stuckAttackTarget;
    Quaternion rotationTarget = Quaternion.identity;
    float stateTimer;

    void Awake()
    {
        rotationTarget = transform.rotation;
    }

    void OnInvestigate() { if (StockEnemy.Investigate(this, currentState, ref rotationTarget)) UpdateState(State.Investigate); }

    void Update()
    {
        if (StockEnemy.Active(this, out _) && StockEnemy.Charge(this, currentState == State.AttackStuckPlayer, stuckAttackTarget, ref rotationTarget, ref stateTimer))
            UpdateState(State.Idle);
    }

    void UpdateState(State _state) { StockEnemy.Enter(this, _state == State.Investigate); currentState = _state; stateTimer = 2f; }
}

public class EnemyFloater : MonoBehaviour
{
    public enum State { Idle, Roam, Investigate, Attack }
    public State currentState;
    FloaterAttackLogic attack;

    void Awake()
    {
        attack = GetComponentInChildren<FloaterAttackLogic>(true);
        if (attack) attack.enabled = false;
    }

    void OnInvestigate()
    {
        var facing = transform.rotation;
        if (StockEnemy.Investigate(this, currentState, ref facing)) UpdateState(State.Investigate);
    }

    void Update()
    {
        if (!StockEnemy.Active(this, out _)) return;
        if (currentState == State.Attack && (!attack || !attack.enabled)) UpdateState(State.Idle);
    }

    void UpdateState(State _state)
    {
        StockEnemy.Enter(this, _state == State.Investigate);
        currentState = _state;
        if (attack) attack.enabled = _state == State.Attack;
    }
}

public class EnemyHunter : MonoBehaviour {}
