/*
 * Makes Echo, on the host, track the nearest non-player threat that can see it, pick navmesh cover
 * where walls block that threat's view, and make noise that draws monsters to its position. Tick
 * is given the player and a permission flag. It rescans threats every 0.4 s, replans cover at most
 * once a second, detects stalled movement, and publishes Destination, Move, Crouch and Quiet for
 * other code to follow. PickCover ranks points through EchoTacticsPolicy. A bait emits noise via
 * EchoEnemyReactions and broadcasts a stomp clip index through EchoController; PlayNoise plays a
 * clip by index. A voice bait begun by BeginVoiceBait is ended by Update or Tick.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AI;

namespace RepoEnemyMod;

/// <summary>
/// Host-authoritative tactics against non-player threats. Nearby enemies are
/// remembered for a while, Echo plans hidden cover from them, and it can bait
/// them with the copied player's voice or a fallback stomp sound.
/// </summary>
public sealed class EchoMonsterTactics : MonoBehaviour
{
    /// <summary>
    /// The tracked enemy; it stays tracked until rememberedUntil after it leaves sight.
    /// </summary>
    private Enemy threat;
    private EchoController brain;
    private EchoMotor motor;
    private NavMeshAgent agent;
    private AudioSource noiseSource;
    private AudioClip[] clips = Array.Empty<AudioClip>();
    /// <summary>
    /// View id of the avatar whose voice is the current bait. -1 means no voice bait, and the id is
    /// compared with the controller's copied player.
    /// </summary>
    private int baitAvatar = -1;
    /// <summary>
    /// These are Time.time deadlines. After OnEnable resets them to 0, each one is due on the first
    /// Tick.
    /// </summary>
    private float scanAt, coverAt, rememberedUntil, hideUntil, noiseAt, retryAt;
    /// <summary>
    /// progressAt and progressPosition detect stalls, and failedUntil with failedCover blocks a
    /// stuck cover point for 8 s.
    /// </summary>
    private float progressAt, failedUntil, baitVoiceUntil;
    private bool controlling, hasCover;
    private Vector3 progressPosition, failedCover;

    public Vector3 Destination { get; private set; }
    public bool Move { get; private set; }
    public bool Crouch { get; private set; }
    /// <summary>
    /// On the host this follows Tick; on other clients it is set only through RemoteQuiet.
    /// </summary>
    public bool Quiet => controlling;
    /// <summary>
    /// Both conditions must hold: the hold window is still open and the controller reports its
    /// voice playing.
    /// </summary>
    public bool VoiceBaitPlaying => Time.time < baitVoiceUntil && brain && brain.VoicePlaying;
    public int VoiceBaits { get; private set; }
    public int Baits { get; private set; }
    public int AttractedMonsters { get; private set; }
    public int CoverPlans { get; private set; }
    public int NoiseSounds { get; private set; }
    public Vector3 LastNoisePosition { get; private set; }

    /// <summary>
    /// Layers that count as blocking a monster's line of sight.
    /// </summary>
    private static int WallMask => LayerMask.GetMask("Default", "PhysGrabObjectHinge");

    internal void BeginVoiceBait(int avatar, float clipSeconds, float hostSeconds)
    {
        baitAvatar = avatar;
        baitVoiceUntil = Time.time + EchoTacticsPolicy.VoiceHold(clipSeconds, hostSeconds);
        VoiceBaits++;
    }

    private void EndVoiceBait()
    {
        // Does nothing without an active bait, so ordinary voice playback is not stopped.
        if (baitAvatar < 0) return;
        baitAvatar = -1;
        baitVoiceUntil = 0f;
        if (brain) brain.StopEchoVoice();
    }

    private void Update()
    {
        // Ends the bait when the voice is over, the controller is disabled, the copied player
        // changed, or Echo is tumbling.
        if (baitAvatar >= 0 && (!VoiceBaitPlaying || !brain.isActiveAndEnabled
            || brain.CopiedPlayerViewId != baitAvatar || motor.IsTumbling)) EndVoiceBait();
    }

    internal void RemoteQuiet(bool value)
    { if (!SemiFunc.IsMasterClientOrSingleplayer()) controlling = value; }

    private void Awake()
    {
        brain = GetComponent<EchoController>();
        motor = GetComponent<EchoMotor>();
        agent = GetComponent<NavMeshAgent>();
    }
    private void OnEnable()
    {
        scanAt = coverAt = rememberedUntil = hideUntil = retryAt =
            progressAt = failedUntil = 0f;
        // The first noise bait is delayed 8 s after enabling.
        noiseAt = Time.time + 8f;
        controlling = hasCover = false;
        threat = null;
    }
    private void OnDisable()
    {
        EndVoiceBait();
        Move = Crouch = controlling = hasCover = false;
        threat = null;
        if (noiseSource) noiseSource.Stop();
    }

    /// <summary>
    /// Uses the enemy's centre transform, or 1 m above its root when there is none.
    /// </summary>
    private Vector3 Eye(Enemy e) => e.CenterTransform
        ? e.CenterTransform.position : e.transform.position + Vector3.up;
    private bool Hidden(Vector3 feet, Enemy e)
        => Physics.Linecast(Eye(e), feet + Vector3.up * .7f, WallMask, QueryTriggerInteraction.Ignore);

    public bool Tick(PlayerAvatar player, bool allowed)
    {
        if (!brain) brain = GetComponent<EchoController>();
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !allowed || !agent.enabled || !agent.isOnNavMesh)
        { EndVoiceBait(); Move = Crouch = controlling = false; return false; }

        if (Time.time >= scanAt)
        {
            scanAt = Time.time + .4f;
            // Only threats within 16 m that can currently see Echo are candidates, and the closest
            // one wins.
            Enemy nearest = EchoEnemyReactions.LiveThreats().Where(
                    e => Vector3.Distance(e.transform.position, transform.position) < 16f
                        && !Hidden(transform.position, e))
                .OrderBy(e => Vector3.Distance(e.transform.position, transform.position))
                .FirstOrDefault();
            // Changing targets drops the current cover so that cover is replanned at once.
            if (nearest) { if (threat != nearest) { hasCover = false; coverAt = 0f; }
                threat = nearest; rememberedUntil = Time.time + 10f; }
            else if (!threat || Time.time > rememberedUntil
                || !EchoEnemyReactions.IsLiveThreat(threat)) { threat = null; hasCover = false; }
        }
        if (!threat) { EndVoiceBait(); Move = Crouch = controlling = false; return false; }

        float threatDistance = Vector3.Distance(threat.transform.position, transform.position);
        // A threat within 4 m cuts any voice bait short.
        if (threatDistance < 4f) EndVoiceBait();
        // Checks every 1.5 s. Moving less than 0.3 m blocks that destination for 8 s and forces a
        // replan; progressAt of 0 skips the first check.
        if (controlling && Move && Time.time >= progressAt)
        {
            if (progressAt > 0f && Vector3.Distance(progressPosition, transform.position) < .3f)
            { failedCover = Destination; failedUntil = Time.time + 8f; hasCover = false; coverAt = 0f; }
            progressPosition = transform.position;
            progressAt = Time.time + 1.5f;
        }
        // Replans at most once per second, when there is no cover, the motor is blocked, or the
        // destination can now be seen.
        if (Time.time >= coverAt && (!hasCover || motor.Blocked || !Hidden(Destination, threat)))
        {
            coverAt = Time.time + 1f;
            // hasCover takes PickCover's result. On failure, Destination keeps its old value but
            // is no longer used.
            if (hasCover = PickCover(threat, out var cover))
            { Destination = cover; CoverPlans++; progressPosition = transform.position; progressAt = Time.time + 1.5f; }
        }

        float playerDistance = Vector3.Distance(player.transform.position, transform.position);
        // True when no wall lies between Echo and the player at 1 m height.
        bool playerSafe = !Physics.Linecast(transform.position + Vector3.up,
            player.transform.position + Vector3.up, WallMask, QueryTriggerInteraction.Ignore);
        // retryAt throttles only the attempts that are made. EnsureClips loads the stomp clips
        // lazily, and baiting is skipped without them.
        if (Time.time >= retryAt && EchoTacticsPolicy.Bait(Time.time >= noiseAt,
                hasCover, playerSafe, playerDistance, threatDistance) && EnsureClips())
        {
            retryAt = Time.time + 1f;
            int count = EchoEnemyReactions.EmitBaitNoise(transform.position, EchoTacticsPolicy.NoiseRadius);
            if (count > 0)
            {
                LastNoisePosition = transform.position;
                Baits++; AttractedMonsters += count;
                // A random clip index is broadcast so every client can play the same stomp.
                brain.BroadcastBaitSound(UnityEngine.Random.Range(0, clips.Length));
                // The next noise comes after the policy cooldown plus 0–6 s at random.
                noiseAt = Time.time + EchoTacticsPolicy.NoiseCooldown + UnityEngine.Random.Range(0f, 6f);
                // Echo keeps control for 10 s after a bait, even when the threat is farther than
                // 11 m.
                hideUntil = Time.time + 10f;
                EnemyMod.Log.LogInfo(string.Format(
                    "Echo used {0} as bait; {1} monster(s) investigating the sound position.",
                    VoiceBaitPlaying ? "the copied player's remembered voice" : "a fallback stomp", count));
            }
        }
        if (!hasCover || (threatDistance > 11f && Time.time >= hideUntil))
        { Move = Crouch = controlling = false; return false; }
        // Counts as hidden within 0.55 m of the destination while still out of the threat's sight.
        bool hidden = Vector3.Distance(transform.position, Destination) < .55f
            && Hidden(transform.position, threat);
        controlling = true;
        // During a voice bait Echo neither moves nor crouches; otherwise it moves until hidden,
        // then crouches.
        Move = !VoiceBaitPlaying && !hidden;
        Crouch = !VoiceBaitPlaying && hidden;
        return true;
    }

    /// <summary>
    /// Tests up to 64 of the nearest non-truck level points within 14 m, then 36 ring points at 3,
    /// 6 and 9 m spaced 30° apart. Returns false, with Echo's own position as the destination, when
    /// no point passes.
    /// </summary>
    internal bool PickCover(Enemy source, out Vector3 destination)
    {
        destination = transform.position;
        float best = float.NegativeInfinity;
        Vector3 candidate = transform.position;
        void Test(Vector3 wanted)
        {
            // A candidate must lie within 0.6 m of the navmesh and be hidden from the source.
            if (!NavMesh.SamplePosition(wanted, out NavMeshHit ground, .6f, NavMesh.AllAreas)
                || !Hidden(ground.position, source)) return;
            if (Time.time < failedUntil && Vector3.Distance(ground.position, failedCover) < 1.2f) return;
            NavMeshPath path = new NavMeshPath();
            if (!agent.CalculatePath(ground.position, path) || path.status != NavMeshPathStatus.PathComplete
                || path.corners.Length < 2) return;
            float length = 0f, nearestToThreat = float.PositiveInfinity;
            // Sums the path length and finds the path's closest approach to the threat. For a
            // segment from (0,0,0) to (4,0,0) with the threat at (1,0,2), t is 4/16 = 0.25, the
            // nearest point is (1,0,0), and the distance is 2.
            for (int i = 1; i < path.corners.Length; i++)
            {
                Vector3 a = path.corners[i - 1], b = path.corners[i] - a;
                length += b.magnitude;
                // Near-zero segments use their start point, which avoids dividing by almost zero.
                float t = b.sqrMagnitude < .001f ? 0f
                    : Mathf.Clamp01(Vector3.Dot(source.transform.position - a, b) / b.sqrMagnitude);
                nearestToThreat = Mathf.Min(nearestToThreat,
                    Vector3.Distance(source.transform.position, a + b * t));
            }
            float score = EchoTacticsPolicy.CoverScore(true, length,
                Vector3.Distance(ground.position, source.transform.position), nearestToThreat);
            // The capsule test (0.35–0.75 m, radius 0.3) runs only for a score that beats the
            // best, which skips physics work for worse points.
            if (score <= best || Physics.CheckCapsule(ground.position + Vector3.up * .35f,
                    ground.position + Vector3.up * .75f, .3f, EchoMotor.SolidMask, QueryTriggerInteraction.Ignore)) return;
            best = score; candidate = ground.position;
        }
        foreach (LevelPoint p in SemiFunc.LevelPointsGetAll()
            .Where(p => p && !p.Truck && (!p.Room || !p.Room.Truck)
                && Vector3.Distance(p.transform.position, transform.position) < 14f)
            .OrderBy(p => Vector3.Distance(p.transform.position, transform.position)).Take(64))
            Test(p.transform.position);
        foreach (float radius in new[] { 3f, 6f, 9f })
            for (int i = 0; i < 12; i++) Test(transform.position + Quaternion.Euler(0f, i * 30f, 0f) * Vector3.forward * radius);
        destination = candidate;
        return !float.IsNegativeInfinity(best);
    }

    private bool EnsureClips()
    {
        // Cached after the first success; an empty result is retried on the next call.
        if (clips.Length > 0) return true;
        var source = Resources.Load<GameObject>("PlayerAvatar");
        var avatar = source ? source.GetComponentInChildren<PlayerAvatar>(true) : null;
        // Reuses the non-null landing sounds of the PlayerAvatar prefab from Resources.
        clips = avatar?.landSound?.Sounds?.Where(c => c).ToArray() ?? Array.Empty<AudioClip>();
        return clips.Length > 0;
    }

    internal void PlayNoise(int clipIndex)
    {
        // A received index that is out of range is ignored.
        if (!isActiveAndEnabled || !EnsureClips() || clipIndex < 0 || clipIndex >= clips.Length
            || !AudioManager.instance) return;
        // Created once as a child so it follows Echo: a 3D source with linear rolloff from 1.5 m
        // to 14 m.
        if (!noiseSource)
        {
            var child = new GameObject("Echo Bait Stomp");
            child.transform.SetParent(transform, false);
            noiseSource = child.AddComponent<AudioSource>();
            noiseSource.playOnAwake = false;
            noiseSource.spatialBlend = 1f;
            noiseSource.dopplerLevel = 0f;
            noiseSource.rolloffMode = AudioRolloffMode.Linear;
            noiseSource.minDistance = 1.5f;
            noiseSource.maxDistance = 14f;
        }
        noiseSource.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;
        noiseSource.volume = 1f;
        noiseSource.pitch = .9f;
        // PlayOneShot lets repeated stomps overlap instead of cutting each other off.
        noiseSource.PlayOneShot(clips[clipIndex]);
        NoiseSounds++;
    }
}
