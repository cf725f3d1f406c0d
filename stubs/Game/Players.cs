// Stand-in for the host game's player classes (avatar, visuals, health, tumble, controller, voice, face, arms, flashlight), written from the plug-in's calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    internal static readonly List<PlayerAvatar> All = new(); // stand-in only: avatars in join order
    internal bool standInLocal; // stand-in only: the avatar of this client's player
    public PhotonView photonView;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public PlayerHealth playerHealth;
    public PhysGrabber physGrabber;
    public PlayerTumble tumble;
    public RoomVolumeCheck RoomVolumeCheck;
    public PlayerLocalCamera localCamera;
    public Sound landSound = new();
    public string playerName = "";
    public bool isDisabled, isTumbling, isCrouching;
    public Vector3 rbVelocityRaw;
    internal Vector3 standInRun; // stand-in only: the velocity the host's input runs this player at
    Vector3 lastPosition;
    bool measured;

    void Awake() => All.Add(this);
    void OnDestroy() => All.Remove(this);

    // A standing player runs at the host's input; the velocity is measured from the avatar's motion each physics
    // step (the tumble body's while tumbling).
    void FixedUpdate()
    {
        if (!isTumbling && !isDisabled) transform.position += standInRun * Time.fixedDeltaTime;
        var position = transform.position;
        rbVelocityRaw = isTumbling && tumble ? tumble.Velocity : measured ? (position - lastPosition) / Time.fixedDeltaTime : Vector3.zero;
        lastPosition = position;
        measured = true;
    }

    // An impulse on the avatar's own body: kinematic while standing (the host moves a stand-in player) and carried by
    // the tumble body while tumbling, so only the tumble's own force moves a knocked-down player.
    public void ForceImpulse(Vector3 force)
    {
        var body = GetComponent<Rigidbody>();
        if (body) body.AddForce(force, ForceMode.Impulse);
    }

    internal int healedOthers; // stand-in only
    public void HealedOther() => healedOthers++;

    internal void PlayerDeath()
    {
        isDisabled = true;
        if (tumble && isTumbling) tumble.TumbleSet(false, false);
        gameObject.SetActive(false);
    }
}

// The local view (camera) of a player; its forward is where the player looks.
public class PlayerLocalCamera : MonoBehaviour
{
    public Transform GetOverrideTransform() => transform;
}

public class PlayerAvatarVisuals : MonoBehaviour
{
    public enum Pose { Standing, Crouching, Crawling }
    public PlayerCosmetics playerCosmetics;
    public GameObject meshParent, animBotRoot;
    public Transform headUpTransform, headLookAtTransform, headSideTransform, leanTransform, tiltTransform, legTwistTransform;
    public Transform bodyTopUpTransform, bodyTopSideTransform, headBottomFlatTransform, bodyTopFlatTransform;
    public SpringQuaternion bodySpring = new(), leanSpring = new(), tiltSpring = new(), lookSideSpring = new(), legTwistSpring = new();
    public SpringFloat lookUpSpring = new();
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;
    public Sound hurtOther = new();
    PlayerAvatar avatar;

    void Awake() => avatar = GetComponent<PlayerAvatar>();

    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex = -1, bool hurtByHeal = false)
    {
        if (damage <= 0 || health <= 0) return;
        health = Mathf.Max(0, health - damage);
        if (health == 0 && avatar) avatar.PlayerDeath();
    }
}

public class PlayerTumble : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public HurtCollider hurtCollider;
    public bool isTumbling, isPlayerInputTriggered;
    Collider avatarCollider;
    Rigidbody body;
    Collider shape;
    Vector3 restPosition;
    float overrideUntil, standAfter;

    internal Vector3 Velocity => body ? body.velocity : Vector3.zero;

    void Awake()
    {
        body = GetComponent<Rigidbody>();
        shape = GetComponent<Collider>();
        restPosition = transform.localPosition;
        if (playerAvatar) avatarCollider = playerAvatar.GetComponent<Collider>();
        if (hurtCollider) hurtCollider.onImpactEnemy.AddListener(HitEnemy);
        Apply();
    }

    public void TumbleRequest(bool _isTumbling, bool _playerInput)
    {
        if (_isTumbling != isTumbling || (_isTumbling && _playerInput != isPlayerInputTriggered)) TumbleSet(_isTumbling, _playerInput);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TumbleSet(bool _isTumbling, bool _playerInput)
    {
        var velocity = playerAvatar ? playerAvatar.rbVelocityRaw : Vector3.zero;
        isTumbling = _isTumbling;
        isPlayerInputTriggered = _isTumbling && _playerInput;
        if (playerAvatar) playerAvatar.isTumbling = _isTumbling;
        standAfter = Time.time + 1f;
        Apply();
        if (isTumbling && body) body.velocity = velocity;
    }

    // Tumbling hands the body to this object's rigidbody; standing puts the avatar's capsule back.
    void Apply()
    {
        if (!isTumbling) { transform.localPosition = restPosition; transform.localRotation = Quaternion.identity; }
        if (body) { body.isKinematic = !isTumbling; body.useGravity = isTumbling; if (!isTumbling) { body.velocity = Vector3.zero; body.angularVelocity = Vector3.zero; } }
        if (shape) shape.enabled = isTumbling;
        if (avatarCollider) avatarCollider.enabled = !isTumbling;
        if (hurtCollider) hurtCollider.gameObject.SetActive(isTumbling && isPlayerInputTriggered);
    }

    public void TumbleOverrideTime(float time) => overrideUntil = Mathf.Max(overrideUntil, Time.time + time);
    public void TumbleForce(Vector3 force) { if (isTumbling && body) body.AddForce(force, ForceMode.Impulse); }
    public void TumbleTorque(Vector3 torque) { if (isTumbling && body) body.AddTorque(torque, ForceMode.Impulse); }

    // A hit by the tumbling player's hurt collider damages the enemy it recorded.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HitEnemy()
    {
        var enemy = hurtCollider ? hurtCollider.onImpactEnemyEnemy : null;
        var health = enemy ? enemy.GetComponent<EnemyHealth>() : null;
        if (health) health.Hurt(10, enemy.transform.position - transform.position);
    }

    // While tumbling the avatar follows this body; it stands up once the override is over and the body has settled.
    void FixedUpdate()
    {
        if (!isTumbling || !playerAvatar) return;
        var at = transform.position;
        playerAvatar.transform.position = at - playerAvatar.transform.rotation * restPosition;
        transform.position = at;
        if (Time.time >= overrideUntil && Time.time >= standAfter && body && body.velocity.magnitude < 0.3f) TumbleSet(false, false);
    }
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public GameObject playerAvatar;
    public PhysicMaterial PhysicMaterialMove, PhysicMaterialIdle;
    void Awake() => instance = this;
}

public class PlayerVoiceChat : MonoBehaviour { }

[System.Serializable]
public class ExpressionSettings
{
    [System.Serializable]
    public class EyeSettings
    {
        public float upperLidClosedPercent, lowerLidClosedPercent, upperLidAngle, lowerLidAngle, pupilSize = 1f, pupilOffsetRotationX, pupilOffsetRotationY;
    }
    public EyeSettings leftEye = new(), rightEye = new();
}

public class PlayerExpression : MonoBehaviour
{
    public GameObject eyelidLeft, eyelidRight;
    public Transform leftUpperEyelidRotationX, rightUpperEyelidRotationX, leftLowerEyelidRotationX, rightLowerEyelidRotationX;
    public Transform leftUpperEyeLidRotationZ, rightUpperEyelidRotationZ, leftLowerEyelidRotationZ, rightLowerEyelidRotationZ;
    public Transform eyelidLeftScale, eyelidRightScale, pupilLeftScale, pupilRightScale, pupilLeftRotationOffset, pupilRightRotationOffset;
    public List<ExpressionSettings> expressions = new();
}

public class PlayerAvatarRightArm : MonoBehaviour
{
    public Transform rightArmTransform, grabberTransformTarget;
    public Vector3 basePose, grabberPose;
}

public class PlayerAvatarLeftArm : MonoBehaviour
{
    public Transform leftArmTransform;
    public Vector3 basePose, flashlightPose;
    public FlashlightController flashlightController;
}

public class PlayerAvatarTalkAnimation : MonoBehaviour
{
    public GameObject objectToRotate;
}

public class PlayerHealthGrab : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public AnimationCurve hideCurve;
}

public class FlashlightController : MonoBehaviour
{
    public Transform FollowTransformClient;
    public MeshRenderer mesh;
    public Light spotlight;
}
