/*
 * A TumbleSet prefix opens a short contact window when a player starts a self-initiated tumble at
 * speed, and closes it otherwise. EchoQContactWindow holds that window, and Matches tests whether
 * a victim lies ahead while it is open. A HitEnemy prefix stops a tumbling player hitting an enemy
 * that carries EchoController. EchoPlayerMotion drives mapped avatar transforms with copies of a
 * reference avatar's springs. Head and torso follow a look point, lean and legs follow velocity,
 * and the mouth follows speech loudness. Footstep impulses fire by distance covered.
 */
using HarmonyLib;
using UnityEngine;

namespace RepoEnemyMod;

[HarmonyPatch(typeof(PlayerTumble), "HitEnemy")]
static class EchoNoEnemySelfDamage
{ // HitEnemy bypasses the specific HurtCollider.EnemyHurt override and damages/shocks the victim itself.
 static readonly AccessTools.FieldRef<HurtCollider, Enemy> Victim = AccessTools.FieldRefAccess<HurtCollider, Enemy>("onImpactEnemyEnemy");
 /// <summary>
 /// HitEnemy is skipped only when the hurt collider's onImpactEnemyEnemy exists and has
 /// EchoController; a missing collider or victim lets the original run.
 /// </summary>
 [HarmonyPrefix] static bool Prefix(PlayerTumble __instance) => !__instance.hurtCollider || !Victim
  .Invoke(__instance.hurtCollider) || !Victim.Invoke(__instance.hurtCollider).GetComponent<EchoController>();
}

public sealed class EchoQContactWindow : MonoBehaviour
{
    /// <summary>
    /// Horizontal unit direction of the recorded movement.
    /// </summary>
    Vector3 direction;
    /// <summary>
    /// Time.time until which Matches can succeed; -1 marks a closed window.
    /// </summary>
    float until = -1f;
    public void Record(Vector3 velocity)
    {
        velocity.y = 0; direction = velocity.normalized;
        // Example: velocity (3,5,4) flattens to (3,0,4) with magnitude 5, at least 4, so the
        // window stays open 0.4 s; slower movement closes it.
        until = velocity.magnitude >= 4f ? Time.time + .4f : -1f;
    }
    public bool Matches(Vector3 toVictim, float relativeSpeed)
    {
        toVictim.y = 0;
        // A dot above .5 means the victim is within 60 degrees of the recorded direction. Example:
        // direction (1,0,0) and victim offset (1,0,1) give about .707, a match. A near-zero offset
        // is rejected before normalizing.
        return Time.time < until && relativeSpeed >= 1.2f && toVictim.sqrMagnitude > .001f && Vector3.Dot(direction, toVictim.normalized) > .5f;
    }
    /// <summary>
    /// Closes the window so later Matches calls fail until Record opens it again.
    /// </summary>
    public void Consume() => until = -1f;
}

[HarmonyPatch(typeof(PlayerTumble), "TumbleSet")]
static class EchoRememberRunningQ
{
    /// <summary>
    /// Reads PlayerAvatar's private rbVelocityRaw as the speed source for the window.
    /// </summary>
    static readonly AccessTools.FieldRef<PlayerAvatar, Vector3> Velocity = AccessTools.FieldRefAccess<PlayerAvatar, Vector3>("rbVelocityRaw");
    static void Prefix(PlayerTumble __instance, bool _isTumbling, bool _playerInput)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        var contact = __instance.GetComponent<EchoQContactWindow>();
        // Ending a tumble, or one not caused by player input, closes any open window instead of
        // recording.
        if (!_isTumbling || !_playerInput) { if (contact) contact.Consume(); return; }
        var avatar = __instance.playerAvatar;
        if (!avatar) return;
        // The window component is added lazily on the first player-driven tumble.
        if (!contact) contact = __instance.gameObject.AddComponent<EchoQContactWindow>();
        contact.Record(Velocity.Invoke(avatar));
    }
}

sealed class EchoPlayerMotion
{
    /// <summary>
    /// Transforms found by passing the live avatar's bones through map; any may be null and each
    /// use is guarded.
    /// </summary>
    readonly Transform lean, tilt, legs, headUp, headSide, torsoUp, torsoSide, mouth;
    /// <summary>
    /// Copied from the reference avatar so spring state advanced here is kept apart from the
    /// reference's own springs.
    /// </summary>
    readonly SpringQuaternion bodySpring, leanSpring, tiltSpring, sideSpring, legSpring;
    readonly SpringFloat upSpring;
    readonly Materials.MaterialTrigger floor = new();
    /// <summary>
    /// Buffer for 128 output samples, reused on every call to avoid allocation.
    /// </summary>
    readonly float[] voiceSamples = new float[128];
    public bool Turning { get; private set; }
    Vector3 previousLean, tiltTarget;
    float tiltTime, previousYaw, stepDistance;
    bool sprinting;
    internal EchoPlayerMotion(PlayerAvatarVisuals live, PlayerAvatarVisuals reference,
        System.Func<Transform, Transform> map)
    {
        lean = map(live.leanTransform); tilt = map(live.tiltTransform); legs = map(live.legTwistTransform);
        headUp = map(live.headUpTransform); headSide = map(live.headSideTransform);
        torsoUp = map(live.bodyTopUpTransform); torsoSide = map(live.bodyTopSideTransform);
        // Mouth stays null when there is no talk animation or it has no objectToRotate.
        var talk = live.GetComponent<PlayerAvatarTalkAnimation>(); mouth = talk && talk.objectToRotate ? map(talk.objectToRotate.transform) : null;
        bodySpring = DeepCopy(reference.bodySpring); leanSpring = DeepCopy(reference.leanSpring); tiltSpring = DeepCopy(reference.tiltSpring);
        sideSpring = DeepCopy(reference.lookSideSpring); legSpring = DeepCopy(reference.legTwistSpring); upSpring = DeepCopy(reference.lookUpSpring);
    }
    /// <summary>
    /// Null yields a new default instance; otherwise a JSON round trip copies only fields
    /// JsonUtility serializes.
    /// </summary>
    internal static T DeepCopy<T>(T value) where T : new() => value == null ? new T() : JsonUtility.FromJson<T>(JsonUtility.ToJson(value));

    /// <summary>
    /// Expects one call per frame and a root with a parent, whose rotation and yaw it follows.
    /// </summary>
    internal void Apply(Transform root, Vector3 velocity, Vector3 lookPoint, bool tumble,
        bool sprint, AudioSource speech, float dt)
    {
        // A non-positive dt returns before any state changes, leaving previousYaw untouched.
        if (dt <= 0) return;
        float turn = Mathf.DeltaAngle(previousYaw, root.parent.eulerAngles.y); previousYaw = root.parent.eulerAngles.y;
        Turning = Mathf.Abs(turn) > .5f;
        // While tumbling, yaw is still tracked so turning stays current, but stride resets and no
        // bones move.
        if (tumble) { stepDistance = 0f; return; }
        root.rotation = SemiFunc.SpringQuaternionGet(bodySpring, root.parent.rotation, dt);
        var local = root.InverseTransformDirection(velocity); local.y = 0;
        // Look direction from a point 1.4 above the root, in root space.
        var aim = root.InverseTransformDirection(lookPoint - (root.position + Vector3.up * 1.4f));
        float yaw = aim.sqrMagnitude > .01f ? Mathf.Clamp(Mathf.Atan2(aim.x, aim.z) * Mathf.Rad2Deg, -70f, 70f) : 0f;
        // The negated angle makes a lower look point positive: aim (0,-1,1) gives -45, so pitch
        // 45, then clamped to -60..65.
        float pitch = aim.sqrMagnitude > .01f ? Mathf.Clamp(-Mathf.Atan2(aim.y, new Vector2(aim.x, aim.z).magnitude) * Mathf.Rad2Deg, -60f, 65f) : 0f;
        float up = SemiFunc.SpringFloatGet(upSpring, pitch, dt);
        // Head takes half the spring pitch and torso a quarter.
        if (headUp) headUp.localRotation = Quaternion.Euler(up * .5f, 0f, 0f);
        if (torsoUp) torsoUp.localRotation = Quaternion.Euler(up * .25f, 0f, 0f);
        // Turning adds five times this frame's yaw change; example: yaw 20, turn 4 gives 40,
        // clamped to ±100, halved to 20 degrees. The torso then takes half of that rotation.
        var ySource = SemiFunc.SpringQuaternionGet(sideSpring, Quaternion.Euler(0f, Mathf.Clamp(yaw + turn * 5f, -100f, 100f) * .5f, 0f), dt);
        if (headSide) headSide.localRotation = ySource;
        if (torsoSide) torsoSide.localRotation = Quaternion.Slerp(Quaternion.identity, ySource, .5f);
        var direction = local.normalized;
        // Moving straight ahead, local (0,0,2) becomes direction (0,0,1) and target (3,0,0): 3
        // degrees forward about x. Sideways motion leans about z. Below .1 speed there is no lean.
        var target = new Vector3(local.magnitude > .1f ? direction.z * 3f : 0f, 0f, local.magnitude > .1f ? -direction.x * 3f : 0f);
        // On a sprint change the tilt gets a burst for 0.25 s: triple the movement lean when
        // starting, or twice the previous frame's full lean when stopping.
        if (sprinting != sprint) { tiltTarget = sprint ? target * 3f : previousLean * 2f; tiltTime = .25f; sprinting = sprint; }
        target += new Vector3(pitch * .05f, 0f, yaw * .03f);
        if (lean) lean.localRotation = SemiFunc.SpringQuaternionGet(leanSpring, Quaternion.Euler(target), dt);
        if (tilt) tilt.localRotation = SemiFunc.SpringQuaternionGet(tiltSpring, Quaternion.Euler(tiltTarget), dt);
        if ((tiltTime -= dt) <= 0) tiltTarget = Vector3.zero;
        // Legs use speed 10 and damping .7 while moving, or 15 and .5 at rest.
        previousLean = target; legSpring.speed = local.magnitude > .1f ? 10 : 15; legSpring.damping = local.magnitude > .1f ? .7f : .5f;
        if (legs) legs.localRotation = SemiFunc.SpringQuaternionGet(legSpring, local.magnitude > .1f ? Quaternion.LookRotation(direction) : Quaternion.identity, dt);
        if (mouth)
        {
            float level = 0f;
            // RMS loudness of the playing speech; a level of 0.25 or more opens the mouth fully to
            // -45 degrees.
            if (speech && speech.isPlaying) { speech.GetOutputData(voiceSamples, 0); foreach (float value in voiceSamples) level += value * value; level = Mathf.Sqrt(level / voiceSamples.Length); }
            mouth.localRotation = Quaternion.Euler(-45f * Mathf.Clamp01(level * 4f), 0f, 0f);
        }
        // Example: walking at 2 units/s with dt 0.5 adds 1.0, past the .85 stride, so one impulse
        // fires and .15 carries over; sprint strides are 1.65.
        stepDistance += local.magnitude * dt; float step = sprint ? 1.65f : .85f;
        if (stepDistance >= step)
        {
            stepDistance %= step;
            // Without materials or a generated level the stride is still used up, but no sound
            // plays.
            if (Materials.Instance && LevelGenerator.Instance && LevelGenerator.Instance.Generated)
                Materials.Instance.Impulse(root.position, Vector3.down, sprint ? Materials.SoundType.Heavy : Materials.SoundType.Light, true, true, floor, Materials.HostType.OtherPlayer);
        }
        // Standing still clears the stride, so the next step needs a full stride length.
        if (local.magnitude < .1f) stepDistance = 0f;
    }
}
