/*
 * Runs a disguised, player-copying enemy whose AI executes only on the host or in single player.
 * Clients just apply the values that OnPhotonSerializeView receives. Each host frame, Update works
 * through priority branches: spawn handling, navmesh re-entry, being held by a health grab,
 * monster-cover tactics, cart mischief, and finally the headbutt cycle. When the cycle changes
 * stage, EnterState sets up that stage: picking a run-up, charging, launching a dive, or planning
 * an escape. Voice replay of the copied player and bait sounds go through host-checked RPCs, so
 * everyone hears the same cue.
 */
using HarmonyLib;
using Photon.Pun;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace RepoEnemyMod;

public sealed class EchoController : MonoBehaviour, IPunObservable {
    /// <summary>
    /// These accessors read and write private fields of the game's player, enemy and health types
    /// by field name. That is how tumbling, disabled, dead and crouch state are read, and how the
    /// master flag and current health are written.
    /// </summary>
    static readonly AccessTools.FieldRef<PlayerAvatar, bool> VictimTumbling = AccessTools.FieldRefAccess<PlayerAvatar, bool>("isTumbling");
    static readonly AccessTools.FieldRef<PlayerAvatar, bool> Disabled = AccessTools.FieldRefAccess<PlayerAvatar, bool>("isDisabled");
    static readonly AccessTools.FieldRef<EnemyHealth, bool> Dead = AccessTools.FieldRefAccess<EnemyHealth, bool>("dead");
    /// <summary>
    /// Update writes this every frame, so the Enemy component knows whether this instance is the
    /// authoritative one.
    /// </summary>
    static readonly AccessTools.FieldRef<Enemy, bool> Master = AccessTools.FieldRefAccess<Enemy, bool>("MasterClient");
    static readonly AccessTools.FieldRef<PlayerAvatar, PlayerTumble> Tumble = AccessTools.FieldRefAccess<PlayerAvatar, PlayerTumble>("tumble");
    static readonly AccessTools.FieldRef<PlayerAvatar, bool> PlayerCrouching = AccessTools.FieldRefAccess<PlayerAvatar, bool>("isCrouching");
    /// <summary>
    /// The host reads current health to replicate it, and clients write the received value back
    /// through this accessor.
    /// </summary>
    static readonly AccessTools.FieldRef<EnemyHealth, int> CurrentHP = AccessTools.FieldRefAccess<EnemyHealth, int>("healthCurrent");
    /// <summary>
    /// The casual policy decides what Echo does while Following (keeping company or inspecting).
    /// The encounter policy decides when the copied original has noticed Echo long enough to count
    /// as recognition.
    /// </summary>
    readonly EchoBehaviourPolicy casual = new();
    readonly EchoOriginalEncounterPolicy originalEncounter = new();
    /// <summary>
    /// disguiseId is the view ID of the copied player, with -1 meaning none. builtId is the
    /// disguise whose appearance was last built, and UpdateAppearance rebuilds whenever the two
    /// differ.
    /// </summary>
    int disguiseId = -1;
    int builtId = -1;
    /// <summary>
    /// Passed to DisguiseSelection.ChooseAfterRebirth, which factors in the disguise used before a
    /// rebirth when picking the next one.
    /// </summary>
    internal int PreviousDisguise = -1;
    /// <summary>
    /// Cart view ID received from the host. CartGripping treats any value of 0 or more as gripping,
    /// while CartGripPoint only looks up ids above 0.
    /// </summary>
    int remoteCartId = -1;
    public int OpportunisticSetups { get; private set; }
    public int CommittedHeadbutts { get; private set; }
    /// <summary>
    /// Schedules the first surprise-opportunity scan at half a friendly delay, kept between 4 and 8
    /// seconds. For example, a delay of 10 gives 5 s, and a delay of 20 gives 10, which is clamped
    /// to 8. It also clears the scan, line-up and ambush timers.
    /// </summary>
    void ResetCombatOpportunity() {
        opportunityAt = Time.time + Mathf.Clamp(FriendlyDelay() * 0.5f, 4f, 8f);
        opportunityScanAt = lineUpScanAt = ambushUntil = 0;
        preparedOpportunity = false;
    }
    /// <summary>
    /// Lets Echo start a headbutt from where it already stands. It does nothing until both the scan
    /// throttle and the opportunity cooldown have passed, and only acts while Echo is free and
    /// Following. It picks the nearest valid player that the tactics policy accepts.
    /// </summary>
    void TryOpportunity(bool stunned) {
        if (Time.time < opportunityScanAt || Time.time < opportunityAt || stunned || motor.IsTumbling || healthGrab.IsHeld || cartTheft.IsHolding || cycle.Current != HeadbuttCycle.Stage.Following) return;
        // Scans at most four times a second, even when no player qualifies.
        opportunityScanAt = Time.time + 0.25f;
        // The policy gets whether the player is within 0.8 m in height, whether they are watching,
        // whether the line is clear, whether they are tumbling, and their planar distance.
        PlayerAvatar pick = SemiFunc.PlayerGetList().Where(Valid)
            .Where(p => EchoTacticsPolicy.Opportunity(true, Mathf.Abs(p.transform.position.y - transform.position.y) < 0.8f,
                IsWatching(p), motor.Clear(transform.position, p.transform.position, p), VictimTumbling(p),
                PlanarDistance(transform.position, p.transform.position)))
            .OrderBy(p => PlanarDistance(transform.position, p.transform.position)).FirstOrDefault();
        if (!pick) return;
        target = pick;
        chooseAt = Time.time + 4;
        // Clearing the sample time makes UpdateGaze store a fresh position for the new target
        // before it computes any velocity.
        targetVelocity = Vector3.zero; movementSampleAt = 0f;
        // The line-up point is Echo's current position, and preparedOpportunity tells EnterState
        // to skip its run-up search.
        lineUpPoint = transform.position;
        runUpVictimPosition = pick.transform.position;
        preparedOpportunity = true;
        dangerousRunUp = false;
        // For 2.6 s this ambush window keeps stalking allowed against the copied original and
        // stops CheckOriginalEncounter from counting exposure.
        ambushUntil = Time.time + 2.6f;
        opportunityAt = Time.time + FriendlyDelay();
        // Restarts the headbutt cycle with a zero argument, the same call TestAttack uses to begin
        // an attack.
        cycle.Reset(0);
        OpportunisticSetups++;
        EnemyMod.Log.LogInfo("Echo takes a clear surprise-headbutt opportunity from its current position.");
    }
    /// <summary>
    /// Keeps an attack plan current. During LiningUp it re-checks every 0.3 s, and if the victim
    /// has moved more than 1.1 m from the planned position, it either attacks from where Echo
    /// stands or picks a new run-up. If neither works, it resets the cycle with 2.
    /// </summary>
    void RefreshAttackPlan(PlayerAvatar player) {
        if (cycle.Current == HeadbuttCycle.Stage.LiningUp && Time.time >= lineUpScanAt) {
            lineUpScanAt = Time.time + 0.3f;
            if (PlanarDistance(runUpVictimPosition, player.transform.position) > 1.1f) {
                float playerDistance = PlanarDistance(transform.position, player.transform.position);
                // Unlike TryPickRunUp, this standing-position check does not test whether the
                // player is watching.
                if (playerDistance >= 2.4f && playerDistance <= 6.5f && motor.Clear(transform.position, player.transform.position, player)) {
                    lineUpPoint = transform.position;
                    dangerousRunUp = false;
                }
                else if (!TryPickRunUp(player)) {
                    cycle.Reset(2);
                    return;
                }
                // Remembers where the victim stood when this plan was made, so the next 1.1 m
                // drift test compares against it.
                runUpVictimPosition = player.transform.position;
            }
        }
        // For the first 0.45 s of a sprint, the charge point follows the player plus a lead of 18%
        // of their velocity, capped at 0.9 m. For example, 4 m/s gives a 0.72 m lead, and 6 m/s
        // would give 1.08 m, capped to 0.9. The point is then snapped to the navmesh within 0.5 m.
        if (cycle.Current == HeadbuttCycle.Stage.Sprinting && Time.time - sprintStartedAt < 0.45f) {
            Vector3 slip = Vector3.ClampMagnitude(targetVelocity * 0.18f, 0.9f);
            if (NavMesh.SamplePosition(player.transform.position + slip, out var point, 0.5f, NavMesh.AllAreas)
                && motor.Clear(transform.position, point.position, player)) chargePoint = point.position;
        }
    }
    /// <summary>
    /// Picks where to stand before sprinting. It first accepts Echo's own spot if it is 2.4–6.5 m
    /// away, unwatched and clear. Otherwise it probes 18 spots behind the player (three distances
    /// times six angles) and keeps the one with the shortest full navmesh path from Echo.
    /// </summary>
    bool TryPickRunUp(PlayerAvatar player) {
        float playerDistance = PlanarDistance(transform.position, player.transform.position);
        if (playerDistance >= 2.4f && playerDistance <= 6.5f && !IsWatching(player)
            && motor.Clear(transform.position, player.transform.position, player)) {
            lineUpPoint = transform.position;
            return true;
        }
        float shortest = float.PositiveInfinity;
        bool found = false;
        foreach (float distance in new[] { 3.2f, 4.2f, 2.7f })
            foreach (float veer in new[] { 0f, 45f * side, -45f * side, 80f * side, -80f * side, 135f * side }) {
                // The negative facing points behind the player's view, so the run-up lies where
                // they are least likely to look.
                Vector3 direction = Quaternion.Euler(0, veer, 0) * -Facing(player);
                // Each candidate must be reachable, at least 2.4 m from the player, and have a
                // clear line to them.
                if (!PickReachable(player.transform.position + direction * distance, out var point) || PlanarDistance(point, player.transform.position) < 2.4f
                    || !motor.Clear(point, player.transform.position, player)) continue;
                NavMeshPath measured = new NavMeshPath();
                if (!agent.CalculatePath(point, measured) || measured.status != NavMeshPathStatus.PathComplete) continue;
                float length = 0;
                // Path length is the sum of the distances between consecutive path corners, which
                // is walking distance rather than straight-line distance.
                for (int c = 1; c < measured.corners.Length; c++) length += Vector3.Distance(measured.corners[c - 1], measured.corners[c]);
                if (length >= shortest) continue;
                shortest = length; lineUpPoint = point; found = true;
            }
        return found;
    }
    public int HazardRunUps { get; private set; }
    /// <summary>
    /// On the host this comes from the cart component. On clients it comes from the replicated cart
    /// ID.
    /// </summary>
    public bool CartGripping => Authority ? cartTheft.IsHolding : remoteCartId >= 0;
    public Vector3 CartGripPoint {
        get {
            if (Authority) return cartTheft.GrabPoint;
            // If the cart view cannot be found or has no grab point, clients fall back to the grip
            // position the host sent.
            PhotonView cart = remoteCartId > 0 ? PhotonView.Find(remoteCartId) : null;
            PhysGrabCart body = cart ? cart.GetComponent<PhysGrabCart>() : null;
            return body && body.cartGrabPoint ? body.cartGrabPoint.position : remoteGripPoint;
        }
    }
    public bool IsCrouching => Authority ? motor.Crouching : remoteCrouch;
    public int Expression => expression;
    /// <summary>
    /// True on the host or in single player. Only then does the AI run, while other clients mirror
    /// what they receive.
    /// </summary>
    bool Authority => SemiFunc.IsMasterClientOrSingleplayer();
    public HeadbuttCycle.Stage Behaviour => Authority ? cycle.Current : remoteStage;
    public int SuccessfulHeadbutts { get; private set; }
    public int CopiedPlayerViewId => disguiseId;

    Enemy enemy; EnemyParent parent; EnemyHealth health; NavMeshAgent agent;
    EchoMotor motor; PhotonView view; EchoAppearance appearance;
    AudioSource voiceSource; EchoHealthGrab healthGrab; EchoCartTheft cartTheft; EchoMonsterTactics monsterTactics;
    HeadbuttCycle cycle;
    /// <summary>
    /// These timers are absolute Time.time deadlines. Setting one to 0 makes its action due on the
    /// next check.
    /// </summary>
    float chooseAt, navigateAt, appearanceAt, encounterCheckAt, encounterSampleAt, avoidOriginalUntil;
    /// <summary>
    /// The remote fields hold what the host publishes each frame, and on clients they hold what was
    /// received.
    /// </summary>
    float casualAt, remoteSpeed, remotePhase, opportunityAt, opportunityScanAt, ambushUntil;
    float lineUpScanAt, sprintStartedAt;
    /// <summary>
    /// dangerousRunUp marks a run-up aimed at pushing the victim toward a hazard.
    /// preparedOpportunity marks a line-up already chosen by TryOpportunity.
    /// </summary>
    bool dangerousRunUp, preparedOpportunity;
    /// <summary>
    /// plannedVictim is the victim's position when a hazard run-up was chosen. Update aborts the
    /// plan if the victim drifts more than 1 m from it.
    /// </summary>
    Vector3 runUpVictimPosition, plannedVictim, remoteGripPoint;
    LevelPoint lastInspectionPoint;
    RoomVolume lastInspectionRoom;
    /// <summary>
    /// side is ±1 and mirrors every sideways offset. It is random per instance and flips after each
    /// fallback inspection point.
    /// </summary>
    PlayerAvatar target; float side = 1;
    HeadbuttCycle.Stage remoteStage; Quaternion remoteRotation;
    Vector3 casualPoint, lineUpPoint, chargePoint, fleePoint;
    bool hasCasualPoint, hasFleePoint, hasFailedEscapePoint;
    /// <summary>
    /// Escape progress is measured from escapeProgressPosition over 1.4 s windows.
    /// failedEscapePoint lets route scoring take into account a flee target that recently failed.
    /// </summary>
    Vector3 escapeProgressPosition, failedEscapePoint;
    float escapeRetryAt, escapeProgressAt;
    /// <summary>
    /// A seed of 0 means no appearance has been chosen yet. ChoosePlayer assigns a nonzero seed,
    /// which is replicated so clients build the same look.
    /// </summary>
    int appearanceSeed;
    Vector3 manualPosition, lookPoint, previousTargetPosition, targetVelocity, remoteVelocity;
    float lookAt, forceAttackUntil, movementSampleAt;
    bool remoteTumble, remoteCrouch; float gestureAt, crouchUntil; int expression;
    bool spawnPending, manualSpawn;
    /// <summary>
    /// Caches sibling and parent components, adds the appearance, nameplate and cart-beam
    /// components, and subscribes to death and spawn events. A manual spawn position is taken only
    /// when the parent's instantiation data is exactly a bool followed by a Vector3.
    /// </summary>
    void Awake() {
        enemy = GetComponent<Enemy>(); parent = GetComponentInParent<EnemyParent>();
        health = GetComponent<EnemyHealth>(); agent = GetComponent<NavMeshAgent>();
        motor = GetComponent<EchoMotor>(); view = GetComponent<PhotonView>();
        voiceSource = GetComponentInChildren<AudioSource>();
        healthGrab = GetComponentInChildren<EchoHealthGrab>();
        cartTheft = GetComponent<EchoCartTheft>();
        monsterTactics = GetComponent<EchoMonsterTactics>();
        // Routes Echo's voice through the same mixer group used for microphone audio when an audio
        // manager exists.
        if (AudioManager.instance) voiceSource.outputAudioMixerGroup = AudioManager.instance.MicrophoneSoundGroup;
        appearance = gameObject.AddComponent<EchoAppearance>();
        gameObject.AddComponent<EchoNameplate>();
        gameObject.AddComponent<EchoCartBeam>();
        cycle = new HeadbuttCycle(FriendlyDelay());
        remoteRotation = transform.rotation;
        side = Random.value > 0.5f ? 1 : -1;
        object[] data = parent.GetComponent<PhotonView>().InstantiationData;
        if (data is { Length: 2 } && data[0] is bool manual && data[1] is Vector3 point) ManualPosition(point, manual);
        health.onDeath.AddListener(OnDeath);
        GetComponent<EnemyStateSpawn>().OnSpawn.AddListener(OnSpawn);
    }
    /// <summary>
    /// Combines the configured attack delay and interval scale with a random 0–15 s jitter, so each
    /// call can return a different delay.
    /// </summary>
    float FriendlyDelay() => EchoBehaviourPolicy.FriendlyDelay(EnemyMod.AttackDelay.Value,
        EnemyMod.AttackIntervalScale.Value, Random.Range(0f, 15f));
    /// <summary>
    /// Clears per-life state every time the object is enabled. disguiseId returns to -1 so a
    /// disguise is chosen again, while PreviousDisguise is kept for that choice. spawnPending makes
    /// Update wait for the Spawn state.
    /// </summary>
    void OnEnable() {
        spawnPending = true;
        chooseAt = appearanceAt = navigateAt = casualAt = 0; hasCasualPoint = false;
        lookAt = 0; movementSampleAt = 0; forceAttackUntil = 0; hasFleePoint = hasFailedEscapePoint = false;
        escapeRetryAt = escapeProgressAt = 0; dangerousRunUp = false;
        target = null; targetVelocity = Vector3.zero; lastInspectionPoint = null; lastInspectionRoom = null;
        casual.Reset(); disguiseId = builtId = -1; originalEncounter.Reset(Time.time);
        encounterSampleAt = Time.time;
        encounterCheckAt = 0; avoidOriginalUntil = 0; appearanceSeed = 0;
        gestureAt = Time.time + Random.Range(2f, 5f); crouchUntil = 0; expression = 0; remoteCrouch = false;
        ResetCombatOpportunity();
    }
    /// <summary>
    /// A new spawn restarts both the spawn wait and the headbutt delay.
    /// </summary>
    void OnSpawn() { spawnPending = true; cycle.Reset(FriendlyDelay()); }
    /// <summary>
    /// Lets go of any cart, turns off navigation and stops both voice playback services, so nothing
    /// keeps playing from a disabled Echo.
    /// </summary>
    void OnDisable() { if (cartTheft) cartTheft.Release("interrupted or finished"); if (agent) agent.enabled = false;
        if (voiceSource && VoiceReplay.Instance) VoiceReplay.Instance.StopPlayback(voiceSource);
        if (voiceSource && SoloVoiceCapture.Instance) SoloVoiceCapture.Instance.StopPlayback(voiceSource); }
    /// <summary>
    /// Only the host despawns, and clients follow the host's despawn.
    /// </summary>
    void OnDeath() { if (Authority) parent.Despawn(); }
    /// <summary>
    /// The position is used at the next spawn, and manual decides whether Update teleports there
    /// instead of using normal spawn placement.
    /// </summary>
    public void ManualPosition(Vector3 position, bool manual) { manualPosition = position; manualSpawn = manual; }
    void Update() {
        bool authority = Authority;
        Master(enemy) = authority;
        // Clients run no navigation. They apply the replicated pose, silence the voice when
        // tactics want quiet (unless a voice bait is playing), and animate from the received
        // values.
        if (!authority) { motor.Activate(false); agent.enabled = false; motor.RemotePose(remoteTumble, remoteCrouch);
            if (monsterTactics.Quiet && !monsterTactics.VoiceBaitPlaying) StopEchoVoice();
            // Using deltaTime × 12 as the blend amount closes about 20% of the remaining angle per
            // frame at 60 fps, which eases toward the host's rotation.
            transform.rotation = Quaternion.Slerp(transform.rotation, remoteRotation, Time.deltaTime * 12);
            UpdateAppearance(remoteSpeed, remoteStage, remotePhase); return; }
        if (Dead(health)) { Stop(); return; }
        if (enemy.CurrentState == EnemyState.Despawn) { parent.Despawn(); return; }
        // ChoosePlayer runs before the spawn gate, so a disguise and seed exist and the appearance
        // can be built while Echo waits to spawn.
        ChoosePlayer();
        if (spawnPending) {
            UpdateAppearance(0f, HeadbuttCycle.Stage.Following, 0f);
            if (enemy.CurrentState != EnemyState.Spawn) return;
            spawnPending = false; agent.enabled = false;
            // A manual spawn teleports to the stored point. Otherwise the game's spawn placement
            // is used, and if it fails, spawnPending stays set and placement is retried next
            // frame.
            if (manualSpawn) { manualSpawn = false; enemy.EnemyTeleported(manualPosition); }
            else if (!SemiFunc.EnemySpawn(enemy)) { spawnPending = true; return; }
            // Syncs the rigidbody with the moved transform and restarts the attack delay and
            // encounter clocks from the actual spawn time.
            GetComponent<Rigidbody>().position = transform.position; cycle.Reset(FriendlyDelay());
            originalEncounter.Reset(Time.time);
            encounterSampleAt = Time.time;
        }
        // Re-enters the navmesh after tumbling or spawning by sampling within 3 units and warping
        // there. With no navmesh nearby, the rest of the AI is skipped for this frame.
        if (!agent.enabled && !motor.IsTumbling) {
            if (!NavMesh.SamplePosition(transform.position, out var entry, 3, NavMesh.AllAreas)) return;
            agent.enabled = true; agent.Warp(entry.position);
        }
        motor.Activate(true);
        motor.Synchronize();
        // With no navmesh or no valid target, Echo stops, drops any cart, and stops accumulating
        // exposure to the original.
        if ((!motor.IsTumbling && !agent.isOnNavMesh) || !Valid(target)) {
            originalEncounter.SuspendExposure();
            cartTheft.Release("interrupted or finished");
            Stop();
            return;
        }
        if (enemy.CurrentState == EnemyState.Spawn) {
            Stop();
            UpdateAppearance(0f, HeadbuttCycle.Stage.Following, 0f);
            return;
        }
        PlayerAvatar player = target;
        // While a health grab holds Echo upright, it freezes, looks straight ahead, and reports a
        // calm Following stage to clients.
        if (healthGrab.IsHeld && !motor.IsTumbling) {
            originalEncounter.SuspendExposure();
            cartTheft.Release("interrupted or finished");
            Stop();
            lookPoint = transform.position + transform.forward * 5 + Vector3.up;
            motor.Look(lookPoint);
            remoteSpeed = motor.Speed; remoteVelocity = motor.Velocity;
            remoteStage = HeadbuttCycle.Stage.Following; remoteTumble = false; remotePhase = 0f;
            UpdateAppearance(motor.Speed, HeadbuttCycle.Stage.Following, 0f);
            return;
        }
        // Stunned, frozen, knocked down or carried all count as disabled, and this flag gates most
        // of the branches below.
        bool disabled = enemy.IsStunned() || enemy.FreezeTimer > 0 || motor.KnockedDown || motor.IsCarried;
        UpdateGestures(player, disabled);
        UpdateGaze(player);
        // TryOpportunity can replace the target, which is why player is refreshed from target
        // afterwards.
        TryOpportunity(disabled);
        if (Valid(target)) player = target;
        // Monster-cover tactics take over only when Echo is free and Following or LiningUp. While
        // they run, they cancel any prepared opportunity and ambush, drop the cart, abandon a
        // line-up, and use expression 3.
        if (monsterTactics.Tick(player, !disabled && !motor.IsTumbling && !healthGrab.IsHeld
            && (cycle.Current == HeadbuttCycle.Stage.Following || cycle.Current == HeadbuttCycle.Stage.LiningUp))) {
            preparedOpportunity = false; ambushUntil = 0; cartTheft.Release("monster cover");
            originalEncounter.SuspendExposure();
            if (cycle.Current == HeadbuttCycle.Stage.LiningUp) cycle.Reset(2);
            motor.SetCrouch(monsterTactics.Crouch);
            expression = 3;
            if (monsterTactics.Move) Go(monsterTactics.Destination, 2.7f, 0.15f); else Stop();
            if (!monsterTactics.VoiceBaitPlaying) StopEchoVoice();
            remoteSpeed = motor.Speed; remoteVelocity = motor.Velocity;
            remoteTumble = false; remoteStage = HeadbuttCycle.Stage.Following; remotePhase = 0;
            UpdateAppearance(remoteSpeed, remoteStage, 0); return;
        }
        // CheckOriginalEncounter may retarget to the original and start a flee, so player is
        // refreshed again afterwards.
        CheckOriginalEncounter(disabled);
        if (Valid(target)) player = target;
        RefreshAttackPlan(player);
        // Gaze is applied again because the target may have changed above. Velocity sampling
        // inside UpdateGaze is time-gated, so this mostly re-aims the look.
        UpdateGaze(player);
        // The cart branch may start only while Following and outside a forced attack, and it is
        // told to break off when Echo is disabled, tumbling or fleeing. While it returns true it
        // owns movement, and the headbutt cycle is re-seeded with 8 on each of those frames.
        if (cartTheft.Tick(player, targetVelocity,
            cycle.Current == HeadbuttCycle.Stage.Following && Time.time >= forceAttackUntil, disabled || motor.IsTumbling || cycle.Current == HeadbuttCycle.Stage.Fleeing)) {
            cycle.Reset(8);
            // A pace of 0 or less means stand still. Otherwise Echo re-paths to the cart
            // destination at most every 0.2 s.
            if (cartTheft.Pace <= 0) { Stop(); navigateAt = 0; }
            else if (Time.time >= navigateAt) { navigateAt = Time.time + 0.2f; Go(cartTheft.Destination, cartTheft.Pace, 0.45f); }
            lookPoint = cartTheft.LookAt; motor.Look(lookPoint, cartTheft.Stage != CartMischiefCycle.Stage.Readying);
            motor.Pose(false);
            remoteSpeed = motor.Speed; remoteVelocity = motor.Velocity;
            remoteStage = HeadbuttCycle.Stage.Following; remotePhase = 0; remoteTumble = false;
            UpdateAppearance(remoteSpeed, remoteStage, 0);
            if (!disabled && !motor.IsTumbling && PlanarDistance(transform.position, player.transform.position) < 10 &&
                (cartTheft.Stage == CartMischiefCycle.Stage.Helping || cartTheft.Stage == CartMischiefCycle.Stage.Approaching))
                TryCausalVoiceReply();
            return;
        }
        // A player handed back by the cart logic as retaliation becomes the target. The attack is
        // forced for 15 s, and chooseAt blocks ChoosePlayer from switching for 3 s.
        PlayerAvatar retaliation = cartTheft.TakeRetaliation();
        if (Valid(retaliation) && !disabled && !motor.IsTumbling) {
            player = target = retaliation; cycle.Reset(0);
            forceAttackUntil = Time.time + 15; chooseAt = Time.time + 3;
        }
        if (Valid(target)) player = target;
        // A hazard run-up is abandoned if the victim has moved more than 1 m from the planned
        // position, or if the push from the line-up point through them no longer scores above 0.
        if (dangerousRunUp && cycle.Current == HeadbuttCycle.Stage.LiningUp) {
            float drift = PlanarDistance(plannedVictim, player.transform.position);
            EchoHazards.Push ground = EchoHazards.Evaluate(player.transform.position,
                player.transform.position - lineUpPoint, 3.25f);
            if (drift > 1f || ground.Score <= 0) { cycle.Reset(1); dangerousRunUp = false; }
        }
        float distance = PlanarDistance(transform.position, player.transform.position);
        // Stalking needs the player unwatching (or a forced attack) and within 12 m. The copied
        // original is only stalked after the avoidance window ends or during an ambush.
        bool stalking = (!IsWatching(player) || Time.time < forceAttackUntil)
            && distance < 12f && (player.photonView.ViewID != disguiseId || Time.time >= avoidOriginalUntil || Time.time < ambushUntil);
        // Ready means Echo is within 0.9 m of its line-up point, the player is 2.2–7 m away, and
        // the line to them is clear.
        bool ready = PlanarDistance(transform.position, lineUpPoint) < 0.9f && distance >= 2.2f
            && distance < 7f && motor.Clear(transform.position, player.transform.position, player);
        var before = cycle.Current;
        // Step also gets whether the player is close and Echo is fast (under 2.3 m and over 2.7
        // m/s), whether contact is possible, whether Echo is blocked (ignored while diving),
        // whether it is disabled, and whether it is upright. It returns true when a hit should
        // land.
        bool commit = cycle.Step(Time.deltaTime, stalking, ready, distance < 2.3f && motor.Speed > 2.7f,
            CanContact(player), motor.Blocked && before != HeadbuttCycle.Stage.Diving,
            disabled, !motor.IsTumbling);
        // before is captured after CheckOriginalEncounter, so only transitions made by Step are
        // handled here.
        if (cycle.Current != before) EnterState(before);
        if (commit) Headbutt(player);
        motor.Pose(cycle.Current == HeadbuttCycle.Stage.Diving);
        if (!disabled && !motor.IsTumbling && cycle.Current == HeadbuttCycle.Stage.Following) {
            bool reachedCasualPoint = hasCasualPoint && PlanarDistance(transform.position, casualPoint) < 0.7f;
            // Company is only wanted within 8 m and with a player other than the original while it
            // is being avoided. When the policy changes intent, the casual point is cleared so
            // FollowCasually picks a new one.
            if (casual.Step(Time.deltaTime, distance < 8f && player.photonView.ViewID != disguiseId &&
                Time.time >= avoidOriginalUntil, reachedCasualPoint,
                hasCasualPoint && motor.Blocked && Time.time >= casualAt)) {
                hasCasualPoint = false; casualAt = lookAt = 0;
            }
        }
        // Echo stands still when disabled, recovering, or tumbling outside a dive. A dive moves by
        // launch rather than pathing, and other stages re-path every 0.2 s.
        if (disabled || cycle.Current == HeadbuttCycle.Stage.Recovering ||
            (motor.IsTumbling && cycle.Current != HeadbuttCycle.Stage.Diving)) Stop();
        else if (cycle.Current != HeadbuttCycle.Stage.Diving && Time.time >= navigateAt) {
            navigateAt = Time.time + 0.2f;
            switch (cycle.Current) {
                case HeadbuttCycle.Stage.Following: FollowCasually(player, distance); break;
                case HeadbuttCycle.Stage.LiningUp: Go(lineUpPoint, EnemyMod.WalkingSpeed, 0.4f); break;
                case HeadbuttCycle.Stage.Sprinting: Go(chargePoint, EnemyMod.SprintSpeed.Value, 0.1f); break;
                case HeadbuttCycle.Stage.Fleeing: FollowEscape(player); break;
            }
        }
        remoteSpeed = motor.Speed; remoteStage = cycle.Current; remoteVelocity = motor.Velocity; remoteTumble = motor.IsTumbling;
        // The phase is how far through the dive or recovery Echo is, from 0 to 1. For example,
        // half the duration remaining gives 0.5, and every other stage sends 0.
        remotePhase = cycle.Current == HeadbuttCycle.Stage.Diving ? 1 - cycle.Remaining / HeadbuttCycle.DiveSeconds
            : cycle.Current == HeadbuttCycle.Stage.Recovering ? 1 - cycle.Remaining / HeadbuttCycle.RecoverySeconds : 0;
        UpdateAppearance(remoteSpeed, remoteStage, remotePhase);
        // Echo voices a reply only while calmly Following within 10 m of its target.
        if (!disabled && !motor.IsTumbling && cycle.Current == HeadbuttCycle.Stage.Following && distance < 10f)
            TryCausalVoiceReply();
    }
    /// <summary>
    /// Sets up the stage the cycle has just entered. Zeroing navigateAt makes the new stage's
    /// destination be issued on the next navigation step.
    /// </summary>
    void EnterState(HeadbuttCycle.Stage previous) {
        navigateAt = 0;
        if (cycle.Current == HeadbuttCycle.Stage.LiningUp) {
            Vector3 approach = Facing(target);
            dangerousRunUp = false;
            // A prepared opportunity already has its line-up, so both the normal search and the
            // hazard search are skipped.
            bool runUpIsReady = preparedOpportunity;
            bool foundRunUp = runUpIsReady || TryPickRunUp(target);
            preparedOpportunity = false;
            runUpVictimPosition = target.transform.position;
            // When hazard ambushes are enabled, it tries 16 push directions 22.5° apart. Each
            // direction with a positive hazard score gets a run-up point 3.5 m behind the victim,
            // which must be reachable, at least 2.5 m away and clear. This overrides the normal
            // run-up.
            if (EnemyMod.HazardAmbushes.Value && !runUpIsReady) {
                float best = 0f;
                for (int c = 0; c < 16; c++) {
                    Vector3 pushDirection = Quaternion.Euler(0, c * 22.5f, 0) * approach;
                    EchoHazards.Push point = EchoHazards.Evaluate(target.transform.position, pushDirection, 3.25f);
                    if (point.Score <= 0 || !PickReachable(
                            target.transform.position - pushDirection * (3.25f + 0.25f), out var runUp)
                        || PlanarDistance(runUp, target.transform.position) < 2.5f || !motor.Clear(runUp, target.transform.position, target))
                        continue;
                    // Nearer run-ups win small ties at 0.01 per metre. For example, a score of 0.8
                    // at 10 m becomes 0.7 and loses to 0.75 at 2 m, which becomes 0.73.
                    float score = point.Score - PlanarDistance(runUp, transform.position) * 0.01f;
                    if (score <= best) continue;
                    best = score; lineUpPoint = runUp; foundRunUp = dangerousRunUp = true;
                }
                if (dangerousRunUp) {
                    plannedVictim = target.transform.position;
                    HazardRunUps++;
                    EnemyMod.Log.LogInfo("Echo picked a headbutt run-up towards a measured drop/pit.");
                }
            }
            // With no usable run-up, the cycle is reset with 3 instead of lining up.
            if (!foundRunUp) { cycle.Reset(3); EnemyMod.Log.LogDebug("Echo: waiting for space for a run-up."); }
        } else if (cycle.Current == HeadbuttCycle.Stage.Sprinting) {
            // The sprint start time opens RefreshAttackPlan's 0.45 s retargeting window, and the
            // next surprise opportunity is pushed a full friendly delay away.
            sprintStartedAt = Time.time;
            CommittedHeadbutts++; opportunityAt = Time.time + FriendlyDelay();
            chargePoint = target.transform.position;
        } else if (cycle.Current == HeadbuttCycle.Stage.Diving) {
            // The dive direction is flattened so the launch is horizontal, and the agent is
            // stopped so it does not fight the launch.
            Vector3 direction = chargePoint - transform.position; direction.y = 0;
            Stop(); motor.Pose(true); motor.Launch(direction);
        } else if (cycle.Current == HeadbuttCycle.Stage.Fleeing) {
            // Clearing the flee point forces FollowEscape to plan at once, and progress is first
            // judged after 1.4 s.
            hasFleePoint = false; escapeRetryAt = 0; escapeProgressPosition = transform.position;
            escapeProgressAt = Time.time + 1.4f;
        } else if (cycle.Current == HeadbuttCycle.Stage.Following) {
            hasCasualPoint = false; casualAt = 0; casual.Reset();
            // After a flee, the next attack waits an extra 4 s on top of a fresh friendly delay.
            if (previous == HeadbuttCycle.Stage.Fleeing) cycle.Reset(FriendlyDelay() + 4);
        }
        EnemyMod.Log.LogInfo($"Echo behaviour: {previous} -> {cycle.Current}.");
    }
    /// <summary>
    /// Every 4–8 s, it picks a random expression from 0 to 6, and a free, Following Echo has a 35%
    /// chance to crouch for 2–4 s. Sprinting and diving force expression 1, and fleeing or being
    /// stunned forces 5.
    /// </summary>
    void UpdateGestures(PlayerAvatar player, bool stunned) {
        bool autonomous = cycle.Current == HeadbuttCycle.Stage.Following && !stunned && !CartGripping && !motor.IsTumbling;
        if (Time.time >= gestureAt) {
            gestureAt = Time.time + Random.Range(4f, 8f); expression = Random.Range(0, 7);
            if (autonomous && Random.value < 0.35f) crouchUntil = Time.time + Random.Range(2f, 4f);
        }
        if (cycle.Current == HeadbuttCycle.Stage.Sprinting || cycle.Current == HeadbuttCycle.Stage.Diving) expression = 1;
        else if (cycle.Current == HeadbuttCycle.Stage.Fleeing || stunned) expression = 5;
        // && binds tighter than ||, so Echo crouches only when free, and then either on its timer
        // or when the player crouches within 7 m.
        motor.SetCrouch(autonomous && (Time.time < crouchUntil || PlayerCrouching(player) && PlanarDistance(transform.position, player.transform.position) < 7f));
    }
    /// <summary>
    /// Moves Echo while Following. Within 3.5 m it backs off to a point 5 m from the player on its
    /// own side. While inspecting it stands. In company it flanks the player, and otherwise it
    /// walks to an inspection point.
    /// </summary>
    void FollowCasually(PlayerAvatar player, float distance) {
        if (distance < 3.5f) {
            Vector3 away = transform.position - player.transform.position; away.y = 0;
            // Standing almost on the player gives no usable away direction, so Echo's right is
            // used instead.
            if (away.sqrMagnitude < 0.1f) away = transform.right;
            if (PickReachable(player.transform.position + away.normalized * 5f, out casualPoint)) {
                hasCasualPoint = true; casualAt = Time.time + 0.5f; Go(casualPoint, EnemyMod.WalkingSpeed, 0.5f);
            } else Stop(); return;
        }
        if (casual.Current == EchoBehaviourPolicy.Intent.Inspecting) { Stop(); return; }
        bool company = casual.Current == EchoBehaviourPolicy.Intent.Company;
        bool moving = company && targetVelocity.magnitude > 0.45f;
        if (Time.time >= casualAt && (company || !hasCasualPoint)) {
            // Company points are re-picked every 1 s while the player moves and every 2 s
            // otherwise. Non-company points are only re-picked once the previous one is cleared.
            casualAt = Time.time + (moving ? 1.0f : 2.0f);
            if (!company) hasCasualPoint = PickInspectionPoint(player, out casualPoint);
            else if (moving || !hasCasualPoint) {
                Vector3 direction = moving ? targetVelocity.normalized : Facing(player);
                float longitudinal = moving ? 1.3f : Random.Range(-1f, 2f);
                // The point sits behind the player along their motion (1.3 m) or a random -1 to 2
                // m along their facing, then 2.2–3.5 m sideways. For example, with the player
                // heading +z and side = 1, the offset is -1.3 on z and +2.2–3.5 on x.
                hasCasualPoint = PickReachable(player.transform.position
                    - direction * longitudinal + Vector3.Cross(Vector3.up, direction) * side * Random.Range(2.2f, 3.5f), out casualPoint);
                if (!hasCasualPoint) {
                    // If the flank point is unreachable, Echo tries 2.7 m from the player toward
                    // wherever it already stands.
                    Vector3 companionSide = transform.position - player.transform.position; companionSide.y = 0;
                    hasCasualPoint = PickReachable(player.transform.position + companionSide.normalized * 2.7f, out casualPoint);
                }
            }
        }
        if (hasCasualPoint && PlanarDistance(transform.position, casualPoint) >= 0.65f) {
            // When moving with the player, Echo matches their speed, clamped between walking speed
            // and 2.6.
            float pace = moving ? Mathf.Clamp(targetVelocity.magnitude, EnemyMod.WalkingSpeed, 2.6f) : EnemyMod.WalkingSpeed;
            Go(casualPoint, pace, 0.5f);
        } else Stop();
    }
    /// <summary>
    /// Picks somewhere to wander to. It takes up to 48 level points 4–24 m away, outside the truck,
    /// not the last one used, and at least 5 m from the player, then scores them. If none
    /// qualifies, it falls back to a ring of probes around Echo.
    /// </summary>
    bool PickInspectionPoint(PlayerAvatar player, out Vector3 point) {
        point = transform.position;
        if (LevelGenerator.Instance) {
            IEnumerable<LevelPoint> candidates = SemiFunc.LevelPointsGetAll()
                .Where(p => p && p != lastInspectionPoint && !p.Truck && (!p.Room || !p.Room.Truck))
                .Where(p => PlanarDistance(transform.position, p.transform.position) is >= 4f and <= 24f)
                .OrderBy(p => PlanarDistance(transform.position, p.transform.position)).Take(48);
            float best = float.NegativeInfinity; LevelPoint chosen = null;
            foreach (LevelPoint p in candidates) {
                if (PlanarDistance(p.transform.position, player.transform.position) < 5) continue;
                if (!PickReachable(p.transform.position, out Vector3 sample)) continue;
                float distance = PlanarDistance(transform.position, sample);
                if (distance < 1.5f) continue;
                bool offCurrentRoute = p.Room && player.RoomVolumeCheck && !player.RoomVolumeCheck.CurrentRooms.Contains(p.Room);
                // The score is random 0–2, plus 3 for a new room and plus 5 for a room the player
                // is not in, minus 0.2 per metre away from 11 m. For example, a new off-route room
                // at 11 m scores 8–10, while a familiar room at 4 m scores -1.4 to 0.6.
                float score = Random.value * 2 + (p.Room != lastInspectionRoom ? 3 : 0)
                              + (offCurrentRoute ? 5 : 0) - Mathf.Abs(distance - 11) * 0.2f;
                if (score <= best) continue;
                best = score; point = sample; chosen = p;
            }
            if (chosen) { lastInspectionPoint = chosen; lastInspectionRoom = chosen.Room; return true; }
        }
        // The fallback probes 10, 7, 4 and 2 m in eight directions 45° apart, offset by 60° and
        // mirrored by side. The first acceptable point wins and flips side, so the next fallback
        // turns the other way.
        foreach (float distance in new[] { 10f, 7f, 4f, 2f })
            for (int c = 0; c < 8; c++) {
                Vector3 direction = Quaternion.Euler(0, (c * 45 + 60) * side, 0) * transform.forward;
                if (!PickReachable(transform.position + direction * distance, out Vector3 sample)
                    || PlanarDistance(transform.position, sample) <= 1.5f || PlanarDistance(sample, player.transform.position) <= 4f) continue;
                point = sample; side = -side; return true;
            }
        return false;
    }
    /// <summary>
    /// Every 0.25 s, target velocity is estimated as displacement divided by 0.25. For example, 1 m
    /// moved gives 4 m/s. A jump of over 2.5 m (squared 6.25) reads as 0, speed is capped at 7, and
    /// after a reset the first sample only stores the position.
    /// </summary>
    void UpdateGaze(PlayerAvatar player) {
        if (Time.time >= movementSampleAt) {
            if (movementSampleAt > 0)
                 { Vector3 observedVelocity = player.transform.position - previousTargetPosition;
                     targetVelocity = observedVelocity.sqrMagnitude <= 6.25f ? Vector3.ClampMagnitude(observedVelocity / 0.25f, 7f) : Vector3.zero; }
            targetVelocity.y = 0f;
            previousTargetPosition = player.transform.position;
            movementSampleAt = Time.time + 0.25f;
        }
        // While lining up or sprinting, Echo stares at head height. Otherwise it picks a new
        // glance every 1.2–3 s.
        if (cycle.Current == HeadbuttCycle.Stage.Sprinting || cycle.Current == HeadbuttCycle.Stage.LiningUp) lookPoint = player.transform.position + Vector3.up * 1.3f;
        else if (Time.time >= lookAt) {
            lookAt = Time.time + Random.Range(1.2f, 3.0f);
            Vector3 forward = motor.Speed > 0.2f ? motor.Velocity.normalized : transform.forward;
            if (cycle.Current == HeadbuttCycle.Stage.Following && casual.Current == EchoBehaviourPolicy.Intent.Company && Random.value < 0.5f) lookPoint = player.transform.position + Vector3.up * 1.4f;
            else if (cycle.Current == HeadbuttCycle.Stage.Following && casual.Current == EchoBehaviourPolicy.Intent.Inspecting)
                lookPoint = transform.position + Quaternion.Euler(0, Random.Range(-100f, 100f), 0) * transform.forward * 5f + Vector3.up * Random.Range(0.8f, 2f);
            else lookPoint = transform.position + Quaternion.Euler(0, Random.Range(-45f, 45f), 0) * forward * 6f + Vector3.up * Random.Range(0.7f, 2.4f);
        }
        motor.Look(lookPoint);
    }
    /// <summary>
    /// Re-evaluates the target every 5 s, or at once if the target became invalid. It switches only
    /// while Following, and only when the nearest player is over 3 m closer than the current
    /// target, or when the target is the avoided original and someone else is available. It then
    /// updates the disguise.
    /// </summary>
    void ChoosePlayer() {
        if (appearanceSeed == 0) appearanceSeed = Random.Range(1, int.MaxValue);
        if (Time.time < chooseAt && Valid(target)) return;
        chooseAt = Time.time + 5;
        var players = SemiFunc.PlayerGetList().Where(Valid).ToArray();
        var candidates = Time.time < avoidOriginalUntil ? players.Where(p => p.photonView.ViewID != disguiseId).ToArray() : players;
        // If the original is the only valid player, the full list is used, so a target still
        // exists.
        var nearest = (candidates.Length > 0 ? candidates : players).OrderBy(p => (p.transform.position - transform.position).sqrMagnitude).FirstOrDefault();
        if (!Valid(target) || (cycle.Current == HeadbuttCycle.Stage.Following && nearest &&
            ((Time.time < avoidOriginalUntil && target.photonView.ViewID == disguiseId && nearest.photonView.ViewID != disguiseId) ||
            PlanarDistance(nearest.transform.position, transform.position) + 3 < PlanarDistance(target.transform.position, transform.position)))) {
            target = nearest; movementSampleAt = 0; targetVelocity = Vector3.zero;
        }
        int before = disguiseId;
        // DisguiseSelection is given every valid player's view ID, the current and previous
        // disguise, and a random index picker. Any change restarts the encounter policy.
        disguiseId = DisguiseSelection.ChooseAfterRebirth(players.Select(p => p.photonView.ViewID).ToArray(),
            disguiseId, PreviousDisguise, count => Random.Range(0, count));
        if (disguiseId != before) originalEncounter.Reset(Time.time);
    }
    /// <summary>
    /// Keeps a flee moving. It replans when the policy asks, at most every 0.75 s. A flee point
    /// abandoned while blocked, on a bad path, or after moving under 0.3 m in a stalled window is
    /// remembered as failed.
    /// </summary>
    void FollowEscape(PlayerAvatar player) {
        bool stalled = Time.time >= escapeProgressAt;
        bool pathBad = agent.isPathStale || (!agent.pathPending && agent.pathStatus != NavMeshPathStatus.PathComplete);
        bool arrived = hasFleePoint && PlanarDistance(transform.position, fleePoint) < 0.8f;
        float movedDistance = PlanarDistance(transform.position, escapeProgressPosition);
        bool needsReplan = EchoBehaviourPolicy.NeedsEscapeReplan(hasFleePoint, arrived,
            motor.Blocked, pathBad, stalled, movedDistance);
        // Each 1.4 s window resets the progress reference, so movedDistance always measures the
        // latest window.
        if (stalled) { escapeProgressPosition = transform.position; escapeProgressAt = Time.time + 1.4f; }
        if (needsReplan && Time.time >= escapeRetryAt) {
            if (hasFleePoint && !arrived && (motor.Blocked || pathBad || (stalled && movedDistance < 0.3f))) {
                failedEscapePoint = fleePoint; hasFailedEscapePoint = true;
            }
            PickEscape(player); escapeRetryAt = Time.time + 0.75f;
            escapeProgressPosition = transform.position; escapeProgressAt = Time.time + 1.4f;
        }
        if (hasFleePoint) Go(fleePoint, EnemyMod.SprintSpeed.Value, 0.35f);
        else Stop();
    }
    /// <summary>
    /// Chooses a flee destination from up to 160 level points within 60 m, plus 60 ring probes
    /// (five radii times 12 directions 30° apart) around the direction away from the player. Each
    /// probe is scored through its full navmesh path, and the best score wins.
    /// </summary>
    void PickEscape(PlayerAvatar player) {
        hasFleePoint = false;
        if (motor.IsTumbling || !agent.enabled || !agent.isOnNavMesh) return;
        Vector3 away = transform.position - player.transform.position; away.y = 0;
        if (away.sqrMagnitude < 0.1f) away = -Facing(player);
        float best = float.NegativeInfinity;
        RoomVolume[] startRooms = EchoRooms.At(transform.position);
        if (LevelGenerator.Instance)
            foreach (LevelPoint point in SemiFunc.LevelPointsGetAll()
                .Where(p => p && !p.Truck && (!p.Room || !p.Room.Truck))
                .Where(p => PlanarDistance(transform.position, p.transform.position) < 60)
                .OrderBy(p => PlanarDistance(transform.position, p.transform.position)).Take(160))
                Test(point.transform.position);
        foreach (float radius in new[] { 16f, 10f, 6f, 3f, 1.5f })
            for (int c = 0; c < 12; c++) {
                Vector3 direction = Quaternion.Euler(0, c * 30, 0) * away.normalized;
                Vector3 wanted = transform.position + direction * radius;
                Test(wanted);
            }
        // Local scorer that closes over player, away, startRooms and best. Each improving
        // candidate overwrites fleePoint.
        void Test(Vector3 wanted) {
            if (!PickReachable(wanted, out Vector3 point)) return;
            NavMeshPath path = new NavMeshPath();
            if (!agent.CalculatePath(point, path) || path.status != NavMeshPathStatus.PathComplete || path.corners.Length < 2) return;
            float length = 0, nearPlayer = PlanarDistance(transform.position, player.transform.position);
            for (int c = 1; c < path.corners.Length; c++) {
                Vector3 first = path.corners[c - 1], second = path.corners[c];
                first.y = second.y = 0;
                Vector3 hunter = player.transform.position;
                hunter.y = 0;
                Vector3 segment = second - first;
                length += segment.magnitude;
                // The player is projected onto each path segment, clamped to its ends, to get the
                // closest approach. For example, on a segment from (0,0) to (10,0) with the player
                // at (5,2), along = 0.5 and the distance is 2.
                float along = segment.sqrMagnitude > 0.001f
                    ? Mathf.Clamp01(Vector3.Dot(hunter - first, segment) / segment.sqrMagnitude)
                    : 0f;
                nearPlayer = Mathf.Min(nearPlayer, Vector3.Distance(hunter, first + segment * along));
            }
            Vector3 firstStep = path.corners[1] - transform.position; firstStep.y = 0;
            // Here the line test runs from the current target, not only from the original, to the
            // candidate point.
            bool ownRoomBlind = !OriginalLineClear(player, point);
            // A route counts as leaving the start room only when both ends have known rooms and
            // share none.
            bool crossesStartRoom = startRooms.Length > 0 && EchoRooms.At(point).Length > 0
                && !EchoOriginalEncounterPolicy.SharesRoom(startRooms, EchoRooms.At(point));
            // The distance to the nearest navmesh edge tells RouteScore how much open space
            // surrounds the candidate.
            NavMesh.FindClosestEdge(point, out NavMeshHit edge, NavMesh.AllAreas);
            float score = EchoBehaviourPolicy.RouteScore(length,
                PlanarDistance(transform.position, player.transform.position),
                PlanarDistance(point, player.transform.position), nearPlayer,
                Vector3.Dot(firstStep.normalized, away.normalized), ownRoomBlind, edge.distance,
                hasFailedEscapePoint && PlanarDistance(point, failedEscapePoint) < 2,
                crossesStartRoom);
            // A first step that is blocked within 0.8 m costs 10 points, steering Echo away from
            // routes it cannot begin.
            if (!motor.Clear(transform.position, transform.position + firstStep.normalized * Mathf.Min(0.8f, firstStep.magnitude), null))
                score -= 10;
            if (score <= best) return;
            best = score; fleePoint = point; hasFleePoint = true;
        }
    }
    /// <summary>
    /// Accepts a point only if the navmesh has a spot within 1.5 m and a complete path leads there.
    /// On failure, point stays at Echo's own position.
    /// </summary>
    bool PickReachable(Vector3 wanted, out Vector3 point) {
        point = transform.position;
        if (!agent.enabled || !agent.isOnNavMesh || !NavMesh.SamplePosition(wanted, out var sample, 1.5f, NavMesh.AllAreas)) return false;
        NavMeshPath path = new NavMeshPath();
        if (!agent.CalculatePath(sample.position, path) || path.status != NavMeshPathStatus.PathComplete) return false;
        point = sample.position; return true;
    }
    /// <summary>
    /// Tracks whether the copied original sees Echo. It runs every 0.2 s and caps the elapsed time
    /// at 0.25 s, so long frame gaps do not over-count exposure. Seeing requires a shared room and
    /// an unobstructed line.
    /// </summary>
    void CheckOriginalEncounter(bool stunned) {
        if (Time.time < encounterCheckAt) return;
        float elapsed = Mathf.Min(0.25f,
            Mathf.Max(0, Time.time - encounterSampleAt));
        encounterSampleAt = Time.time;
        encounterCheckAt = Time.time + 0.2f;
        PlayerAvatar[] players = SemiFunc.PlayerGetList().Where(Valid).ToArray();
        PlayerAvatar original = players.FirstOrDefault(p => p.photonView.ViewID == disguiseId);
        bool sees = original && SharesOriginalRoom(original) && OriginalLineClear(original, transform.position);
        // If Echo is already fleeing the original and less than 1 s of fleeing remains, being seen
        // extends the escape by 3.
        if (sees && cycle.Current == HeadbuttCycle.Stage.Fleeing && Time.time < avoidOriginalUntil
            && cycle.Remaining < 1) cycle.Escape(3);
        bool canDeclare = !stunned && !motor.IsTumbling && !healthGrab.IsHeld && cartTheft.Stage != CartMischiefCycle.Stage.Stealing
            && (cycle.Current == HeadbuttCycle.Stage.Following || cycle.Current == HeadbuttCycle.Stage.LiningUp) && Time.time >= forceAttackUntil;
        // While an ambush on an unwatching original is running, exposure is paused rather than
        // counted.
        if (original && target == original && Time.time < ambushUntil && !IsWatching(original)) {
            originalEncounter.SuspendExposure();
            return;
        }
        // Observe returns true once recognition is declared. Echo then targets the original,
        // avoids them for 24 s, and either escapes with the cart or drops it and flees.
        if (!originalEncounter.Observe(Time.time, elapsed, canDeclare, sees, players.Length)) return;
        target = original; chooseAt = Time.time + 8; movementSampleAt = 0; targetVelocity = Vector3.zero;
        avoidOriginalUntil = Time.time + 24;
        if (cartTheft.EscapeWithCart(original)) return;
        cartTheft.Release("copied original spotted");
        // EnterState is called here because Update's transition check captures the stage after
        // this method, so that check would not see this change.
        var previous = cycle.Current; cycle.Escape(HeadbuttCycle.FleeSeconds); EnterState(previous);
        EnemyMod.Log.LogInfo("Echo recognized by the copied original in the same room: brief retreat; disguise retained.");
    }
    bool SharesOriginalRoom(PlayerAvatar original) {
        if (!original.RoomVolumeCheck) return false;
        RoomVolume[] echo = EchoRooms.At(transform.position);
        return EchoOriginalEncounterPolicy.SharesRoom(echo, original.RoomVolumeCheck.CurrentRooms);
    }
    /// <summary>
    /// Casts from the original's eye height (1.25 m) to the point at 1.1 m. Hits on Echo, on the
    /// original, or on any player's controller or tumble body do not count as blocking.
    /// </summary>
    bool OriginalLineClear(PlayerAvatar original, Vector3 point) {
        Vector3 eye = original.transform.position + Vector3.up * 1.25f;
        Vector3 echo = point + Vector3.up * 1.1f;
        Vector3 path = echo - eye;
        return !Physics.RaycastAll(eye, path.normalized, path.magnitude, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore)
            .Any(h => !h.transform.IsChildOf(transform) && !h.transform.IsChildOf(original.transform)
                && !h.collider.GetComponentInParent<PlayerController>() && !h.collider.GetComponentInParent<PlayerTumble>());
    }
    /// <summary>
    /// Does nothing while tumbling. If the destination is rejected, Echo stops rather than keeping
    /// an old path.
    /// </summary>
    void Go(Vector3 point, float speed, float stopping) {
        if (motor.IsTumbling) return;
        agent.speed = speed; agent.acceleration = 18; agent.stoppingDistance = stopping;
        agent.isStopped = false;
        if (!agent.SetDestination(point)) { Stop(); return; }
        motor.Navigate(true);
    }
    /// <summary>
    /// The agent is only stopped when it is enabled and on a navmesh, because Unity rejects
    /// isStopped on an agent that is not placed on one.
    /// </summary>
    void Stop() { if (agent.enabled && agent.isOnNavMesh) agent.isStopped = true; motor.Halt(); }
    static bool Valid(PlayerAvatar p) => p && p.gameObject.activeInHierarchy && p.photonView && !Disabled(p);
    static float PlanarDistance(Vector3 a, Vector3 b) { a.y = b.y = 0; return Vector3.Distance(a, b); }
    /// <summary>
    /// Uses the head's forward direction, or the camera override for the local player, flattened to
    /// the ground. If that is nearly vertical, the body's forward is used instead.
    /// </summary>
    static Vector3 Facing(PlayerAvatar p) {
        Vector3 direction = p.playerAvatarVisuals ? p.playerAvatarVisuals.headUpTransform.forward : p.transform.forward;
        if (p == SemiFunc.PlayerGetLocal() && p.localCamera) direction = p.localCamera.GetOverrideTransform().forward;
        direction.y = 0; return direction.sqrMagnitude > 0.01f ? direction.normalized : p.transform.forward;
    }
    bool IsWatching(PlayerAvatar p) => PlayerWatching(p, transform.position);
    /// <summary>
    /// A player watches a point within 15 m (225 squared) and within about 69.5° of their facing
    /// (dot 0.35). The linecast from their head to 1 m above the point must not hit the Default or
    /// PhysGrabObjectHinge layers.
    /// </summary>
    internal bool PlayerWatching(PlayerAvatar p, Vector3 point) {
        Vector3 toMonster = point - p.transform.position; toMonster.y = 0;
        if (toMonster.sqrMagnitude > 225 || Vector3.Dot(Facing(p), toMonster.normalized) < 0.35f) return false;
        return !Physics.Linecast(p.playerAvatarVisuals ? p.playerAvatarVisuals.headLookAtTransform.position : p.transform.position + Vector3.up * 1.3f, point + Vector3.up,
            LayerMask.GetMask("Default", "PhysGrabObjectHinge"), QueryTriggerInteraction.Ignore);
    }
    /// <summary>
    /// Contact needs the player within 1.3 m vertically and 1.2 m on the ground, not behind the
    /// charge direction (dot above -0.1), and a clear line.
    /// </summary>
    bool CanContact(PlayerAvatar player) {
        Vector3 toPlayer = player.transform.position - transform.position;
        if (Mathf.Abs(toPlayer.y) > 1.3f) return false;
        toPlayer.y = 0;
        Vector3 rush = chargePoint - transform.position; rush.y = 0;
        return toPlayer.sqrMagnitude < 1.2f * 1.2f && Vector3.Dot(rush.normalized, toPlayer.normalized) > -0.1f
               && motor.Clear(transform.position, player.transform.position, player);
    }
    /// <summary>
    /// Damages the player unless player-like impact is configured. It then tumbles them for 1.4 s
    /// with a push of 7 horizontally and 2 upward, spin about the horizontal axis across the hit,
    /// and the same impulse applied to the avatar.
    /// </summary>
    void Headbutt(PlayerAvatar player) {
        SuccessfulHeadbutts++;
        Vector3 direction = player.transform.position - transform.position; direction.y = 0;
        if (!EnemyMod.PlayerLikeImpact.Value) player.playerHealth.HurtOther(EnemyMod.Damage.Value, transform.position, true);
        PlayerTumble tumble = Tumble(player);
        if (tumble) { tumble.TumbleRequest(true, false);tumble.TumbleOverrideTime(1.4f);tumble.TumbleForce(direction.normalized * 7 + Vector3.up * 2);tumble.TumbleTorque(Vector3.Cross(Vector3.up, direction.normalized) * 4); }
        player.ForceImpulse(direction.normalized * 7 + Vector3.up * 2);
        EnemyMod.Log.LogInfo("Echo sprint-Q headbutt hit; escaping after recovery.");
    }
    /// <summary>
    /// Tries to build the disguise at most once a second until it succeeds for the current
    /// disguise. It then feeds the appearance motion, gaze, voice, health fraction, cart grip and
    /// gesture, using the host's live values or the replicated ones.
    /// </summary>
    void UpdateAppearance(float speed, HeadbuttCycle.Stage stage, float phase) {
        if (disguiseId >= 0 && builtId != disguiseId && Time.time >= appearanceAt) {
            appearanceAt = Time.time + 1;
            var source = SemiFunc.PlayerGetList().FirstOrDefault(p => p && p.photonView && p.photonView.ViewID == disguiseId);
            if (source && appearanceSeed != 0 && appearance.Build(source, appearanceSeed)) {
                builtId = disguiseId;
                EnemyMod.Log.LogInfo($"Echo copied avatar {disguiseId}; head tell slot={appearance.CosmeticSlot}: {appearance.CosmeticDifference}.");
            }
        }
        appearance.Tick(speed, 0f);
        appearance.SetMotion(stage, phase, voiceSource.isPlaying);
        appearance.SetPlayerState(Authority ? motor.Velocity : remoteVelocity, lookPoint,
            Authority ? motor.IsTumbling : remoteTumble, voiceSource, (float)CurrentHP(health) / health.health);
        appearance.SetGrab(CartGripping, CartGripPoint); appearance.SetGesture(IsCrouching, expression);
    }
    /// <summary>
    /// In single player it asks the local capture service to schedule a reply and then plays the
    /// cue directly. In multiplayer it resolves the copied player's voice speaker, schedules a
    /// reply, and sends the cue RPC to everyone, including the host.
    /// </summary>
    void TryCausalVoiceReply() {
        if (!voiceSource || voiceSource.isPlaying || monsterTactics.Quiet) return;
        if (!SemiFunc.IsMultiplayer()) {
            SoloVoiceCapture solo = SoloVoiceCapture.Instance;
            if (solo && solo.TryScheduleReply(out _))
                EchoVoiceCue(disguiseId);
            return;
        }
        VoiceReplay replay = VoiceReplay.Instance;
        PlayerAvatar source = SemiFunc.PlayerGetList().FirstOrDefault(p => Valid(p) && p.photonView.ViewID == disguiseId);
        if (source && replay && replay.TryResolveSpeakerViewId(source.photonView, out int speaker)
            && replay.TryScheduleReply(speaker, out _))
            view.RPC("EchoVoiceCue", RpcTarget.All, disguiseId);
    }
    internal bool VoicePlaying => voiceSource && voiceSource.isPlaying;
    /// <summary>
    /// Stops playback through both voice services, because either one may own the current clip.
    /// </summary>
    internal void StopEchoVoice() {
        if (!voiceSource || !voiceSource.isPlaying) return;
        if (VoiceReplay.Instance) VoiceReplay.Instance.StopPlayback(voiceSource);
        if (SoloVoiceCapture.Instance) SoloVoiceCapture.Instance.StopPlayback(voiceSource);
    }
    /// <summary>
    /// Writes and reads 16 values in the same fixed order, so both sides must change together. The
    /// reader consumes every value before validating, which keeps the stream aligned even when a
    /// packet is dropped for coming from a non-master sender or carrying a stage outside 0..5.
    /// </summary>
    public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info) {
        if (stream.IsWriting) {
            stream.SendNext(disguiseId); stream.SendNext(appearanceSeed); stream.SendNext(transform.rotation); stream.SendNext(remoteSpeed);
            stream.SendNext((int)remoteStage); stream.SendNext(remotePhase); stream.SendNext(remoteVelocity); stream.SendNext(remoteTumble);
            stream.SendNext(lookPoint); stream.SendNext(CurrentHP(health)); stream.SendNext(cartTheft.CartViewId);
            stream.SendNext(cartTheft.GrabPoint);
            stream.SendNext(EchoRebirth.DropsThisLevel);
            stream.SendNext(motor.Crouching); stream.SendNext(expression);
            stream.SendNext(monsterTactics.Quiet);
        } else {
            int newId = (int)stream.ReceiveNext(), newAppearance = (int)stream.ReceiveNext();
            Quaternion r = (Quaternion)stream.ReceiveNext(); float s = (float)stream.ReceiveNext();
            int st = (int)stream.ReceiveNext(); float ph = (float)stream.ReceiveNext();
            Vector3 velocity = (Vector3)stream.ReceiveNext(); bool tumble = (bool)stream.ReceiveNext();
            Vector3 look = (Vector3)stream.ReceiveNext();
            int hp = (int)stream.ReceiveNext();
            int cart = (int)stream.ReceiveNext(); Vector3 grip = (Vector3)stream.ReceiveNext();
            int budget = (int)stream.ReceiveNext();
            bool crouch = (bool)stream.ReceiveNext(); int gesture = (int)stream.ReceiveNext();
            bool quiet = (bool)stream.ReceiveNext();
            if (!SemiFunc.MasterOnlyRPC(info) || st < 0 || st > 5) return;
            // A new seed invalidates the built appearance, so it is rebuilt with the host's look.
            if (appearanceSeed != newAppearance) builtId = -1;
            appearanceSeed = newAppearance; disguiseId = newId; remoteRotation = r; remoteSpeed = s;
            remoteStage = (HeadbuttCycle.Stage)st; remotePhase = ph; remoteVelocity = velocity;
            remoteTumble = tumble; lookPoint = look;
            // Received health is clamped to the range from 0 to the maximum before it is written
            // and damage feedback is refreshed.
            CurrentHP(health) = Mathf.Clamp(hp, 0, health.health); GetComponent<EchoDamageFeedback>()?.AfterReplicatedHealth();
            // The drop budget received from the host is passed on to EchoRebirth.
            remoteCartId = cart; remoteGripPoint = grip; EchoRebirth.ReceiveBudget(budget);
            remoteCrouch = crouch; expression = Mathf.Clamp(gesture, 0, 6);
            monsterTactics.RemoteQuiet(quiet);
        }
    }
    [PunRPC]
    public void EchoBaitSound(int clipIndex, PhotonMessageInfo info = default) {
        if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(info)) return;
        if (isActiveAndEnabled) monsterTactics.PlayNoise(clipIndex);
    }
    /// <summary>
    /// Prefers replaying the copied player's voice as bait with a 3 s hold, and tells other clients
    /// to try the same clip length. If the voice cannot play, everyone hears the numbered noise
    /// clip instead.
    /// </summary>
    internal void BroadcastBaitSound(int clipIndex) {
        if (!Authority) return;
        if (TryPlayBaitVoice(disguiseId, 3f)) {
            if (SemiFunc.IsMultiplayer())
                view.RPC("EchoBaitVoice", RpcTarget.Others, disguiseId, clipIndex, voiceSource.clip.length);
        }
        else if (SemiFunc.IsMultiplayer())
            view.RPC("EchoBaitSound", RpcTarget.All, clipIndex);
        else EchoBaitSound(clipIndex);
    }
    /// <summary>
    /// Plays the copied player's captured voice only when Echo is active, silent and still
    /// disguised as that avatar, and only if the hold time is positive. On success it hands the
    /// clip length and hold to the tactics component.
    /// </summary>
    bool TryPlayBaitVoice(int avatarViewId, float hostSeconds) {
        if (!isActiveAndEnabled || !voiceSource || VoicePlaying || avatarViewId != disguiseId
            || EchoTacticsPolicy.VoiceHold(hostSeconds) <= 0) return false;
        bool played = false;
        if (!SemiFunc.IsMultiplayer()) {
            var local = SemiFunc.PlayerGetLocal();
            if (local && local.photonView.ViewID == avatarViewId && SoloVoiceCapture.Instance)
                played = SoloVoiceCapture.Instance.TryPlay(voiceSource);
        } else {
            var source = SemiFunc.PlayerGetList().FirstOrDefault(p => Valid(p) && p.photonView.ViewID == avatarViewId);
            VoiceReplay replay = VoiceReplay.Instance;
            if (source && replay && replay.TryResolveSpeakerViewId(source.photonView, out int speaker))
                played = replay.TryPlay(speaker, voiceSource);
        }
        if (!played || !voiceSource.clip) return false;
        monsterTactics.BeginVoiceBait(avatarViewId, voiceSource.clip.length, hostSeconds);
        return true;
    }
    [PunRPC]
    public void EchoBaitVoice(int avatarViewId, int fallbackClipIndex, float seconds,
        PhotonMessageInfo info = default) {
        if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(info)) return;
        if (!isActiveAndEnabled || EchoTacticsPolicy.VoiceHold(seconds) <= 0) return;
        if (!TryPlayBaitVoice(avatarViewId, seconds)) monsterTactics.PlayNoise(fallbackClipIndex);
    }
    [PunRPC]
    public void EchoVoiceCue(int avatarViewId, PhotonMessageInfo info = default) {
        if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(info)) return;
        if (!voiceSource || !isActiveAndEnabled || monsterTactics.Quiet) return;
        if (!SemiFunc.IsMultiplayer()) {
            if (SoloVoiceCapture.Instance)
                SoloVoiceCapture.Instance.TryPlay(voiceSource);
            return;
        }
        VoiceReplay replay = VoiceReplay.Instance;
        var source = SemiFunc.PlayerGetList()
            .FirstOrDefault(p => p && p.photonView && p.photonView.ViewID == avatarViewId);
        if (source && replay && replay.TryResolveSpeakerViewId(source.photonView, out int speaker))
            replay.TryPlay(speaker, voiceSource);
        else EnemyMod.Log.LogDebug("Echo is waiting for the copied player's voice-chat stream.");
    }
    /// <summary>
    /// Host-only debug entry point. It drops the cart, restarts the cycle with no delay, and forces
    /// attacks for 20 s, so watching players do not block it.
    /// </summary>
    public string TestAttack() {
        if (!Authority) return "Only the host can start an Echo attack test.";
        if (motor.IsTumbling) return "Echo is knocked down; let him get up first.";
        cartTheft.Release("interrupted or finished");
        cycle.Reset(0); forceAttackUntil = Time.time + 20;
        return "Echo headbutt test: he will find a run-up, sprint, Q and flee. This test ignores whether you are watching.";
    }
    /// <summary>
    /// In multiplayer the host broadcasts a cue. In single player the local recording is replayed,
    /// or the capture service's status text is returned.
    /// </summary>
    public string TestVoice() {
        if (SemiFunc.IsMultiplayer()) {
            if (!Authority) return "Only the host can request this voice cue.";
            view.RPC("EchoVoiceCue", RpcTarget.All, disguiseId);
            return "Voice cue sent. The copied player must speak via voice chat, then pause. Replay is automatic unless disabled.";
        }
        SoloVoiceCapture solo = SoloVoiceCapture.Instance;
        if (!solo) return "Echo voice service unavailable.";
        return solo.TryPlay(voiceSource) ? "Echo is replaying your recorded voice." : solo.PlaybackStatus;
    }
    /// <summary>
    /// Removes the parent from the director's spawned list, so the destroyed enemy is not kept
    /// there.
    /// </summary>
    void OnDestroy() {
        if (EnemyDirector.instance && parent) EnemyDirector.instance.enemiesSpawned.Remove(parent);
    }
}
