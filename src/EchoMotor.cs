/*
 * Moves an enemy body with physics on the host, following a NavMeshAgent's desired velocity, and
 * makes it fall over into a tumble when it is hit hard. Activate decides authority: the host runs
 * the physics in FixedUpdate, while other clients keep the body kinematic and only copy its
 * posture through RemotePose. KnockDown, player tumble contacts and Launch all go through
 * BeginTumble, which turns off the agent and shrinks the capsule. Once tumbleUntil passes,
 * FixedUpdate keeps calling StandUp, which either stands the body up and warps the agent back, or
 * rolls it toward clear floor through CrawlToStandingSpace. While standing, FixedUpdate steers
 * around obstacles with capsule sweeps, decides whether to crouch and turns toward the gaze point.
 */
using System.Linq;

namespace RepoEnemyMod;

using HarmonyLib;
using System;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

// Simple movement with a rotating or crouching body.
public sealed class EchoMotor : MonoBehaviour
{
    /// <summary>
    /// Accessors that read a PlayerTumble's tumbling flag by field name.
    /// </summary>
    static readonly AccessTools.FieldRef<PlayerTumble, bool> PlayerTumbling =
        AccessTools.FieldRefAccess<PlayerTumble, bool>("isTumbling");
    /// <summary>
    /// Reads whether the player's own input started that player's tumble.
    /// </summary>
    static readonly AccessTools.FieldRef<PlayerTumble, bool> PlayerInitiatedQ =
        AccessTools.FieldRefAccess<PlayerTumble, bool>("isPlayerInputTriggered");

    Rigidbody body;
    NavMeshAgent agent;
    CapsuleCollider capsule;
    EchoDoors doors;
    EchoTumbleGrab tumbleGrab;
    PhysicMaterial tumbleMaterial;
    bool authority;
    bool moving;
    bool diving;
    bool wantsCrouch;
    public bool Crouching { get; private set; }
    public string RecoveryStatus { get; private set; } = "Standing";
    public bool IsTumbling { get; private set; }
    public bool IsCarried => tumbleGrab && tumbleGrab.IsHeld;
    /// <summary>
    /// True only inside the window set by KnockDown or HoldTumble, so a tumble started only by
    /// Launch does not count as knocked down.
    /// </summary>
    public bool KnockedDown => IsTumbling && Time.time < externalTumbleUntil;
    public Vector3 Velocity => body ? body.velocity : Vector3.zero;
    public int Knockdowns { get; private set; }
    /// <summary>
    /// Set after more than 0.45 seconds of wanting to move while barely moving, counted in
    /// FixedUpdate.
    /// </summary>
    public bool Blocked => stuckTime > 0.45f;
    /// <summary>
    /// Horizontal speed only; for example a velocity of (3, -5, 4) gives 5.
    /// </summary>
    public float Speed => new Vector2(body.velocity.x, body.velocity.z).magnitude;
    float stuckTime;
    float tumbleUntil, externalTumbleUntil;
    Vector3 gaze;
    bool alignWhileIdle;
    Vector3 filteredInput;
    /// <summary>
    /// Built from layer names on every access; every sweep and overlap in this class treats these
    /// layers as solid.
    /// </summary>
    public static int SolidMask => LayerMask.GetMask([
        "Default", "StaticGrabObject", "PhysGrabObject", "PhysGrabObjectCart",
        "CartWheels", "PhysGrabObjectHinge", "Player", "PlayerOnlyCollision"
    ]);

    void Awake()
    {
        body = GetComponent<Rigidbody>();
        agent = GetComponent<NavMeshAgent>();
        capsule = GetComponentInChildren<CapsuleCollider>();
        doors = GetComponent<EchoDoors>();
        tumbleGrab = GetComponent<EchoTumbleGrab>();
        // Borrows the material of the first non-trigger collider in the "Player Tumble" resource
        // that has one, so a tumbling body slides the way a player's does; if none is found,
        // BeginTumble keeps the current material.
        var tumble = Resources.Load<GameObject>("Player Tumble");
        if (tumble)
            foreach (var collider in tumble.GetComponentsInChildren<Collider>(true))
                if (!collider.isTrigger && collider.sharedMaterial)
                {
                    tumbleMaterial = collider.sharedMaterial;
                    break;
                }
    }

    /// <summary>
    /// Only the host simulates; clients get a kinematic body without gravity and rely on
    /// RemotePose.
    /// </summary>
    public void Activate(bool host)
    {
        authority = host;
        if (!host) body.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
        body.isKinematic = !host;
        body.useGravity = host;
    }

    // Navigation owns translation; the body owns rotation and posture.
    public void Navigate(bool enabled) => moving = enabled;

    /// <summary>
    /// Records the dive flag; when not tumbling, sizes the capsule and agent to 1.8 standing or 1.0
    /// crouching, with the center at half height so the feet stay at the transform origin.
    /// </summary>
    public void Pose(bool dive)
    {
        diving = dive;
        if (IsTumbling) return;
        capsule.height = Crouching ? 1f : 1.8f;
        capsule.center = Vector3.up * (capsule.height * 0.5f);
        agent.height = capsule.height;
        if (PlayerController.instance)
            capsule.sharedMaterial = moving
                ? PlayerController.instance.PhysicMaterialMove
                : PlayerController.instance.PhysicMaterialIdle;
    }

    /// <summary>
    /// Stores the point that FixedUpdate turns toward; alignBody lets the body turn even when idle
    /// and already within 55 degrees.
    /// </summary>
    public void Look(Vector3 point, bool alignBody = false)
    {
        gaze = point;
        alignWhileIdle = alignBody;
    }

    public void SetCrouch(bool value) => wantsCrouch = value;

    // Extends an ongoing tumble and its knockdown window.
    internal void HoldTumble(float seconds)
    {
        // Only lengthens: with 2 seconds left, a 1 second hold changes nothing because of Max.
        if (!authority || !IsTumbling) return;
        tumbleUntil = Mathf.Max(tumbleUntil, Time.time + seconds);
        externalTumbleUntil = Mathf.Max(externalTumbleUntil, Time.time + seconds);
    }

    // Replays the host's physical posture without making clients authorities.
    public void RemotePose(bool tumble, bool crouch = false)
    {
        // Tumbling overrides crouching; the sizes match BeginTumble (0.7 tall, radius 0.35,
        // centered) and StandUp (radius 0.32).
        if (authority) return;
        IsTumbling = tumble;
        Crouching = crouch && !tumble;
        capsule.height = tumble ? 0.7f : (Crouching ? 1f : 1.8f);
        capsule.radius = tumble ? 0.35f : 0.32f;
        capsule.center = tumble ? Vector3.zero : Vector3.up * (capsule.height * 0.5f);
        if (tumbleGrab) tumbleGrab.RefreshAvailability();
    }

    // Ignored while more than a second of the current knockdown remains.
    public void KnockDown(Vector3 velocity, float seconds = 3)
    {
        // With a window ending at t=10, a call at t=8.5 is ignored, while one at t=9.2 restarts a
        // fresh 3 second window and counts another knockdown.
        if (!authority || Time.time < externalTumbleUntil - 1f) return;
        Knockdowns++;
        externalTumbleUntil = Time.time + seconds;
        BeginTumble(seconds);
        // Clamps the push to 9 and adds a 1.5 upward pop, so (12, 0, 0) becomes (9, 1.5, 0).
        body.velocity = Vector3.ClampMagnitude(velocity, 9f) + Vector3.up * 1.5f;
        var flat = velocity; flat.y = 0;
        // An almost vertical push falls back to facing forward so that the spin axis is defined.
        if (flat.sqrMagnitude < 0.1f) flat = transform.forward;
        // Spins at 5 rad/s around the horizontal axis across the push, so the top tips over in the
        // push direction.
        body.angularVelocity = Vector3.Cross(Vector3.up, flat.normalized) * 5f;
        EnemyMod.Log.LogInfo("Echo knocked down by an impact.");
    }

    void OnCollisionEnter(Collision collision)
    {
        TumbleContact(collision);
    }

    void OnCollisionStay(Collision collision)
    {
        TumbleContact(collision);
    }

    /// <summary>
    /// Runs on both enter and stay, so a contact that began slowly still counts once a contact
    /// window matches. Host only; ignores players that are not tumbling and does nothing while
    /// already knocked down.
    /// </summary>
    void TumbleContact(Collision collision)
    {
        if (!authority) return;
        var player = collision.collider.GetComponentInParent<PlayerTumble>();
        if (!player || !PlayerTumbling(player) || KnockedDown) return;
        // Counts when a player-started tumble has an active hurt collider that has enemyLogic set.
        bool hitbox = PlayerInitiatedQ(player) && player.hurtCollider
                      && player.hurtCollider.gameObject.activeInHierarchy
                      && player.hurtCollider.enemyLogic;
        // A player-triggered tumble may also count through its contact window.
        var qWindow = player.GetComponent<EchoQContactWindow>();
        bool qReaction = PlayerInitiatedQ(player) && qWindow
                         && qWindow.Matches(body.position - player.transform.position,
                             collision.relativeVelocity.magnitude);
        // A forceful body collision floors it; useful Q hitboxes do too.
        if (collision.relativeVelocity.magnitude < 2.5f && !hitbox && !qReaction) return;
        // While diving, only tumbles started by the player's input can floor it.
        if (diving && !PlayerInitiatedQ(player)) return;
        var away = body.position - player.transform.position; away.y = 0;
        // When the player is nearly straight above or overlapping, the pushing direction comes
        // from the reversed first contact normal instead.
        if (away.sqrMagnitude < 0.01f) away = -collision.GetContact(0).normal;
        // Consumes the window so that one player tumble triggers it once.
        if (qWindow) qWindow.Consume();
        // Push speed is at least 4: a relative speed of 3 gives 4, while 12 gives 12, which
        // KnockDown then clamps to 9.
        KnockDown(away.normalized * Mathf.Max(4, collision.relativeVelocity.magnitude), 3);
    }

    /// <summary>
    /// Handles both a fresh fall and a tumble that is already running. Only a fresh fall lifts the
    /// body 0.65, so the capsule, now centered on the origin, does not start inside the floor.
    /// </summary>
    void BeginTumble(float duration)
    {
        bool wasStanding = !IsTumbling;
        var lifted = body.position + (wasStanding ? Vector3.up * 0.65f : Vector3.zero);
        var cart = GetComponent<EchoCartTheft>();
        // Any cart being held is let go first.
        if (cart) cart.Release("interrupted or finished");
        // The agent stays off until StandUp warps it back, so it cannot pull against the physics.
        agent.enabled = false;
        if (tumbleMaterial) capsule.sharedMaterial = tumbleMaterial;
        if (!IsTumbling)
        {
            capsule.height = 0.7f;
            capsule.radius = 0.35f;
            capsule.center = Vector3.zero;
            // Unfreezing rotation lets the angular velocity actually tip the body.
            body.constraints = RigidbodyConstraints.None;
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        }
        IsTumbling = true;
        Crouching = wantsCrouch = false;
        moving = false;
        stuckTime = 0;
        filteredInput = Vector3.zero;
        if (tumbleGrab) tumbleGrab.RefreshAvailability();
        if (wasStanding)
        {
            transform.position = lifted;
            body.position = lifted;
        }
        RecoveryStatus = "Tumbling";
        // Max keeps a later end time that was already set.
        tumbleUntil = Mathf.Max(tumbleUntil, Time.time + duration);
    }

    /// <summary>
    /// Each way out that fails pushes tumbleUntil a little ahead so that FixedUpdate retries: 0.8 s
    /// while carried, 0.1 s while not grounded, 0.3 s through CrawlToStandingSpace.
    /// </summary>
    void StandUp()
    {
        if (IsCarried)
        {
            tumbleUntil = Time.time + 0.8f;
            return;
        }
        // Standing up needs firm ground below and no upward motion.
        var grounded = false;
        // Short downward sphere cast against the body's own colliders excluded; a normal with y
        // above 0.5 means a slope under 60 degrees.
        foreach (var hit in Physics.SphereCastAll(body.position + Vector3.up * 0.02f,
                     0.25f, Vector3.down, 0.22f, SolidMask, QueryTriggerInteraction.Ignore))
            if (!hit.collider.transform.IsChildOf(transform) && hit.normal.y > 0.5f) grounded = true;
        if (!grounded || body.velocity.y > 0.5f)
        {
            tumbleUntil = Time.time + 0.1f;
            return;
        }
        // Anywhere Echo could walk from here is suitable for recovery.
        if (!NavMesh.SamplePosition(body.position, out var floor, 1.5f, NavMesh.AllAreas))
        {
            CrawlToStandingSpace();
            return;
        }
        // Keep projected height, but restore current horizontal position.
        var restored = new Vector3(body.position.x, floor.position.y, body.position.z);
        if (!StandingSpace(restored) ||
            Vector2.Distance(new Vector2(restored.x, restored.z),
                new Vector2(floor.position.x, floor.position.z)) > 0.2f)
        {
            CrawlToStandingSpace();
            return;
        }
        // Upright again, keeping only the yaw.
        body.rotation = Quaternion.Euler(0f, body.rotation.eulerAngles.y, 0f);
        body.position = restored;
        body.velocity = Vector3.zero;
        body.angularVelocity = Vector3.zero;
        // Rotation is frozen again because standing turns go through MoveRotation.
        body.constraints = RigidbodyConstraints.FreezeRotation;
        body.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
        IsTumbling = diving = false;
        // Restore the standing radius.
        capsule.radius = 0.32f;
        // Called after IsTumbling is cleared, and Crouching is still false from BeginTumble, so
        // the capsule and agent return to standing height.
        Pose(false);
        if (tumbleGrab) tumbleGrab.RefreshAvailability();
        agent.enabled = true;
        // Warp puts the re-enabled agent at the recovered position.
        agent.Warp(restored);
        RecoveryStatus = "Standing";
    }

    /// <summary>
    /// Checks a capsule of radius 0.3 spanning about 0.1 to 1.75 above the feet, ignoring the
    /// body's own colliders.
    /// </summary>
    bool StandingSpace(Vector3 feet) =>
        !Physics.OverlapCapsule(feet + Vector3.up * 0.4f, feet + Vector3.up * 1.45f,
            0.3f, SolidMask, QueryTriggerInteraction.Ignore)
            .Any(c => !c.transform.IsChildOf(transform));

    // Searches for a nearby floor with a clear standing capsule. Rolling is
    // attempted only when a found destination is reachable.
    void CrawlToStandingSpace()
    {
        // Sets a retry time first, so StandUp is tried again 0.3 s later whether or not a roll
        // starts.
        tumbleUntil = Time.time + 0.3f;
        RecoveryStatus = "Finding room to stand";
        // Four rings times 12 headings 30 degrees apart give 48 candidates, nearest ring first.
        foreach (var radius in new[] { 0.6f, 1.2f, 2f, 3f })
            for (int i = 0; i < 12; i++)
            {
                var direction = Quaternion.Euler(0f, i * 30f, 0f) * Vector3.forward;
                // Candidate floor plus 0.35 (the tumble capsule's half height) must lie within
                // 0.55 vertically of the body's center.
                if (!NavMesh.SamplePosition(body.position + direction * radius,
                        out var candidate, 0.6f, NavMesh.AllAreas) ||
                    Mathf.Abs(candidate.position.y + 0.35f - body.position.y) > 0.55f ||
                    !StandingSpace(candidate.position)) continue;
                var path = candidate.position + Vector3.up * 0.35f - body.position;
                if (path.sqrMagnitude < 0.01f) continue;
                bool reachable = true;
                // Sweeps a sphere the size of the standing radius toward the spot; any foreign hit
                // rejects it.
                foreach (var hit in Physics.SphereCastAll(
                             body.position + Vector3.up * 0.03f, 0.31f, path.normalized,
                             path.magnitude, SolidMask, QueryTriggerInteraction.Ignore))
                    if (!hit.collider.transform.IsChildOf(transform))
                    { reachable = false; break; }
                if (!reachable) continue;
                var velocity = path; velocity.y = 0;
                // Rolls at 1.2 m/s horizontally, keeping the current vertical speed, with a gentle
                // 2 rad/s spin. If no candidate passes, nothing is pushed.
                body.velocity = velocity.normalized * 1.2f + Vector3.up * body.velocity.y;
                body.angularVelocity = Vector3.Cross(Vector3.up, velocity.normalized) * 2f;
                RecoveryStatus = "Rolling to clear standing space";
                return;
            }
    }

    /// <summary>
    /// Starts a 2.5 s tumble without a knockdown window, thrown at the configured sprint speed with
    /// a 1.8 upward lift.
    /// </summary>
    public void Launch(Vector3 direction)
    {
        if (!authority) return;
        BeginTumble(2.5f);
        body.rotation = Quaternion.LookRotation(direction.normalized);
        body.velocity = direction.normalized * EnemyMod.SprintSpeed.Value + Vector3.up * 1.8f;
        body.angularVelocity = Vector3.Cross(Vector3.up, direction.normalized) * 5f;
    }

    public void Halt()
    {
        moving = false;
        // Player movement mode keeps its own velocity; otherwise horizontal
        // motion stops while falling continues.
        if (!EnemyMod.PlayerMovement && body && !body.isKinematic && !IsTumbling)
            body.velocity = new Vector3(0f, body.velocity.y, 0f);
    }

    /// <summary>
    /// Keeps the agent's simulated position on the body while it stands on the navmesh on the host.
    /// </summary>
    public void Synchronize()
    {
        if (authority && !IsTumbling && agent.enabled && agent.isOnNavMesh)
            agent.nextPosition = body.position;
    }

    void FixedUpdate()
    {
        // Tumbling returns early every step, so none of the standing logic runs until StandUp
        // succeeds.
        if (!authority || body.isKinematic) return;
        // Once impact ends, only carrying postpones the standing decision.
        if (IsTumbling)
        {
            if (IsCarried)
            {
                tumbleUntil = Mathf.Max(tumbleUntil, Time.time + 0.8f);
                RecoveryStatus = "Carried";
            }
            else if (Time.time >= tumbleUntil) StandUp();
            return;
        }
        // While diving, velocity and facing are left alone.
        if (diving) return;
        if (PlayerController.instance)
            capsule.sharedMaterial = moving
                ? PlayerController.instance.PhysicMaterialMove
                : PlayerController.instance.PhysicMaterialIdle;
        var target = moving && agent.enabled && agent.isOnNavMesh
            ? agent.desiredVelocity : Vector3.zero;
        target.y = 0;
        // Only bend down when standing height is actually blocked ahead.
        bool lowCeiling = target.sqrMagnitude > 0.01f &&
            !ClearHeight(transform.position, transform.position + target.normalized * 0.85f,
                null, 1.8f) &&
            ClearHeight(transform.position, transform.position + target.normalized * 0.85f,
                null, 1f);
        // Once crouched, it stays crouched until StandingSpace finds room above.
        Crouching = wantsCrouch || lowCeiling || (Crouching && !StandingSpace(transform.position));
        Pose(false);
        // Crouched speed is capped at 1.
        if (Crouching) target = Vector3.ClampMagnitude(target, 1f);
        // Step aside once, then let path repair choose a legal route.
        if (doors && doors.TryOpen(target)) { target = Vector3.zero; stuckTime = 0; } // One step, re-plan
        // Counts as stuck while the wanted speed is above about 0.55 (squared 0.3) and the real
        // speed is under 0.2.
        stuckTime = target.sqrMagnitude > 0.3f && Speed < 0.2f ? stuckTime + Time.fixedDeltaTime : 0;
        if (target.sqrMagnitude > 0.01f && !Clear(transform.position,
            transform.position + target.normalized * 0.7f, null))
        {
            // Steer locally around an obstacle instead of pushing into it.
            bool assisted = false;
            var cart = GetComponent<EchoCartTheft>();
            // Tries 55 degrees either side, then 95, and each must be clear of physics and navmesh
            // edges 0.85 ahead; holding a cart skips steering.
            foreach (var angle in new[] { 55f, -55f, 95f, -95f })
            {
                if (cart && cart.IsHolding) break;
                var turned = Quaternion.Euler(0, angle, 0) * target.normalized;
                if (Clear(transform.position, transform.position + turned * 0.85f, null)
                    && !NavMesh.Raycast(transform.position, transform.position + turned * 0.85f,
                        out _, NavMesh.AllAreas))
                {
                    target = turned * Mathf.Min(target.magnitude, 1.8f);
                    assisted = true;
                    break;
                }
            }
            // With no clear heading it stops instead of pushing into the obstacle.
            if (!assisted) target = Vector3.zero;
        }
        // Gradual speed response avoids boxing against directly blocked walls.
        filteredInput = Vector3.Lerp(filteredInput, target, 10f * Time.fixedDeltaTime);
        // Player movement mode eases toward the filtered input; otherwise the
        // velocity accelerates toward the target at a fixed rate.
        var move = EnemyMod.PlayerMovement
            ? Vector3.Lerp(new Vector3(body.velocity.x, 0, body.velocity.z), filteredInput,
                10f * Time.fixedDeltaTime)
            : Vector3.MoveTowards(new Vector3(body.velocity.x, 0, body.velocity.z),
                target, 18f * Time.fixedDeltaTime);
        // Snaps residual drift under 0.05 m/s to zero when not navigating.
        if (!moving && move.sqrMagnitude < 0.0025f) { move = Vector3.zero; filteredInput = Vector3.zero; }
        body.velocity = new Vector3(move.x, body.velocity.y, move.z);
        // Gaze direction is measured from head height and flattened.
        var face = gaze - (body.position + Vector3.up * 1.4f); face.y = 0;
        if (move.sqrMagnitude > 0.04f && (Speed > 2.8f || face.sqrMagnitude < 0.01f))
            face = move;
        // Face the movement when running fast or when there is nothing to look at.
        if (face.sqrMagnitude > 0.01f && (alignWhileIdle || move.sqrMagnitude > 0.04f
            || Vector3.Angle(transform.forward, face) > 55f))
            body.MoveRotation(Quaternion.RotateTowards(body.rotation,
                Quaternion.LookRotation(face), 240 * Time.fixedDeltaTime));
    }

    /// <summary>
    /// Sweeps at the current posture's height.
    /// </summary>
    public bool Clear(Vector3 from, Vector3 to, PlayerAvatar allowedPlayer) =>
        ClearHeight(from, to, allowedPlayer, Crouching ? 1f : 1.8f);

    // Sweeps a capsule of the given height along the flat path.
    bool ClearHeight(Vector3 from, Vector3 to, PlayerAvatar allowedPlayer, float height)
    {
        // Only horizontal distance counts; a path under 0.1 is treated as clear.
        var path = to - from; path.y = 0;
        if (path.sqrMagnitude < 0.01f) return true;
        // Capsule of radius 0.28 with ends 0.35 from the bottom and top; for a height of 1.8 it
        // covers about 0.07 to 1.73.
        foreach (var hit in Physics.CapsuleCastAll(
                     from + Vector3.up * 0.35f, from + Vector3.up * (height - 0.35f),
                     0.28f, path.normalized, path.magnitude, SolidMask,
                     QueryTriggerInteraction.Ignore))
        {
            var collider = hit.collider;
            if (collider.transform.IsChildOf(transform)) continue;
            // Ignore any collider belonging to the player this route exists to reach.
            if (allowedPlayer &&
                collider.GetComponentInParent<PlayerAvatar>() == allowedPlayer)
                continue;
            var controller = collider.GetComponentInParent<PlayerController>();
            if (allowedPlayer && controller && controller.playerAvatar &&
                controller.playerAvatar.GetComponentInChildren<PlayerAvatar>(true) ==
                    allowedPlayer) continue;
            var health = collider.GetComponentInParent<PlayerHealthGrab>();
            if (allowedPlayer && health && health.playerAvatar == allowedPlayer)
                continue;
            var tumble = collider.GetComponentInParent<PlayerTumble>();
            if (allowedPlayer && tumble && tumble.playerAvatar == allowedPlayer)
                continue;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Leaves the body kinematic and without authority, with standing sizes; Activate has to run
    /// again before it simulates.
    /// </summary>
    void OnDisable()
    {
        if (body)
        {
            if (!body.isKinematic) body.velocity = Vector3.zero;
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            body.isKinematic = true;
        }
        authority = moving = diving = wantsCrouch = Crouching = false;
        stuckTime = 0;
        IsTumbling = false;
        tumbleUntil = externalTumbleUntil = 0;
        filteredInput = Vector3.zero;
        if (body) body.constraints = RigidbodyConstraints.FreezeRotation;
        if (capsule)
        {
            capsule.radius = 0.32f;
            // Pose runs after the flags are cleared, so the capsule goes back to standing height.
            Pose(false);
        }
    }
}
