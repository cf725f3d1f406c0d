/*
 * Builds a render-only copy of a player avatar under this component and keeps it posed each frame.
 * Build clones the source's visible transforms, renderers and materials into an inactive "Echo"
 * root, picks one head accessory to swap in or remove using a seed from both network view ids, and
 * adds an Animator using the controller from the "PlayerAvatar" resource prefab. Callers pass
 * state in through Tick, SetMotion, SetPlayerState, SetGesture, SetGrab and Flash. LateUpdate then
 * runs ApplyPose, which re-syncs bones, drives the animator and arms, evaluates cosmetic
 * conditions, and copies material and property-block state. Cleanup undoes everything and runs
 * before each Build, on any Build failure and on destroy.
 */
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using RepoEnemyMod;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
namespace RepoEnemyMod;
/// <summary>
/// The very high execution order makes this LateUpdate run after scripts with the default order, so
/// source transforms are read after those scripts have posed them for the frame.
/// </summary>
[DisallowMultipleComponent, DefaultExecutionOrder(10000)]
public sealed class EchoAppearance : MonoBehaviour
{
    /// <summary>
    /// Harmony field accessors read private fields of the game's cosmetic types without reflection
    /// on each call. Build refuses to copy while the flag read here is set on an in-scene source.
    /// </summary>
    private static readonly AccessTools.FieldRef<PlayerCosmetics, bool> CosmeticsPending = AccessTools.FieldRefAccess<PlayerCosmetics, bool>("firstSetup");
    private static readonly AccessTools.FieldRef<PlayerCosmetics, List<Cosmetic>> Equipped = AccessTools.FieldRefAccess<PlayerCosmetics, List<Cosmetic>>("cosmeticEquipped");
    private static readonly AccessTools.FieldRef<PlayerCosmetics, int[]> EquippedColors = AccessTools.FieldRefAccess<PlayerCosmetics, int[]>("colorsEquipped");
    /// <summary>
    /// These two accessors give each equipped cosmetic's asset and slot definition, whose custom
    /// condition lists feed Matches and CacheOwnPoseConditions.
    /// </summary>
    private static readonly AccessTools.FieldRef<Cosmetic, CosmeticAsset> Definition = AccessTools.FieldRefAccess<Cosmetic, CosmeticAsset>("cosmeticAsset");
    private static readonly AccessTools.FieldRef<Cosmetic, CosmeticTypeAsset> SlotDefinition = AccessTools.FieldRefAccess<Cosmetic, CosmeticTypeAsset>("cosmeticTypeAsset");
    /// <summary>
    /// Fallback accessory options as (slot number, resource path) pairs. SelectAccessory loads
    /// these only when the meta manager yields no eligible head accessory at all.
    /// </summary>
    private static readonly DisguiseSelection.CosmeticOption[] TellCatalogue =
    {
        new(0, "cosmetics/Cosmetic - Hat - Cap"),
        new(0, "cosmetics/Cosmetic - Hat - Beanie"),
        new(0, "cosmetics/Cosmetic - Hat - Beret"),
        new(18, "cosmetics/Cosmetic - Eyewear - Square Glasses"),
        new(18, "cosmetics/Cosmetic - Eyewear - Monocle"),
        new(18, "cosmetics/Cosmetic - Eyewear - Shades"),
        new(32, "cosmetics/Cosmetic - Face Bottom - Moustache Thin"),
        new(32, "cosmetics/Cosmetic - Face Bottom - Moustache Huge"),
        new(32, "cosmetics/Cosmetic - Face Bottom - Clown nose")
    };
    /// <summary>
    /// The catalogue's resource paths in catalogue order, wrapped read-only so callers cannot
    /// change the array.
    /// </summary>
    public static IReadOnlyList<string> CosmeticResourcePaths { get; } = Array.AsReadOnly(TellCatalogue.Select(c => c.Resource).ToArray());
    /// <summary>
    /// Set only when a replacement accessory is chosen. A removal fallback leaves it empty while
    /// still setting CosmeticSlot.
    /// </summary>
    public string CosmeticResourcePath { get; private set; } = "";
    /// <summary>
    /// Slot of the changed accessory, or -1 when nothing was changed. OwnOutfit casts it to the
    /// game's cosmetic type.
    /// </summary>
    public int CosmeticSlot { get; private set; } = -1;
    // source bone -> cloned bone
    private readonly Dictionary<Transform, Transform> transforms = new();
    /// <summary>
    /// Every transform made by CopyTransform, paired with its source. ApplyPose re-copies their
    /// local values each frame.
    /// </summary>
    private readonly List<BoneCopy> bones = new();
    /// <summary>
    /// Rest poses taken from the reference prefab for bones whose relative path exists there. They
    /// are applied after the bone sync, so matched bones start each frame from the prefab pose
    /// before the animator runs.
    /// </summary>
    private readonly List<RestPose> locomotionPoses = new();
    /// <summary>
    /// Poses of the replacement accessory's copied transforms, frozen after
    /// ApplyAccessoryConditions resolved them. They are reapplied each frame so the bone sync from
    /// the prefab cannot undo them.
    /// </summary>
    private readonly List<RestPose> accessoryPoses = new();
    private readonly Dictionary<Transform, bool> accessoryActive = new();
    private readonly List<RendererCopy> renderers = new();
    // source material -> clone, shared by every renderer with the same input.
    private readonly Dictionary<Material, Material> materials = new();
    /// <summary>
    /// Renderers under this object that are not part of the copy or of a player, mapped to their
    /// original forceRenderingOff. Cleanup restores these values.
    /// </summary>
    private readonly Dictionary<Renderer, bool> hostRenderers = new();
    /// <summary>
    /// Reused buffers so CopyRendererProperties allocates nothing per frame. The block is created
    /// lazily on first use.
    /// </summary>
    private readonly List<Material> materialSlots = new();
    private MaterialPropertyBlock propertyBlock;
    private GameObject visualRoot;
    private Transform sourceVisuals;
    private Transform sourceMeshRoot;
    private Transform head;
    private Transform healthHide;
    /// <summary>
    /// Hide curve from the reference health grab. The lerp value runs from 0 (shown) to 1 (hidden).
    /// </summary>
    private AnimationCurve healthHideCurve;
    private float healthHideLerp;
    public Transform HealthGrabTarget { get; private set; }
    public EchoFlashlight Flashlight { get; private set; }
    public Transform NameAnchor { get; private set; }
    private float healthFraction = 1;
    /// <summary>
    /// True only while the health-hide copy exists, is active in the hierarchy, and is fully shown,
    /// meaning the lerp is at most .001.
    /// </summary>
    public bool HealthGrabVisible => healthHide && healthHide.gameObject.activeInHierarchy && healthHideLerp <= .001f;
    /// <summary>
    /// World scale of the source visuals, which the echo root reproduces through a local scale
    /// ratio.
    /// </summary>
    private Vector3 avatarScale = Vector3.one;
    private Color flashColor;
    private float flashUntil;
    private float speed;
    private Animator animator;
    private bool animatorBound;
    private Transform rightArm;
    private Transform leftArm;
    private Vector3 baseArmPose;
    private Vector3 grabArmPose;
    private bool warnedCosmeticFallback;
    /// <summary>
    /// A nonzero seed replaces the echo's own view id in the cosmetic choice, so the same seed
    /// picks the same option.
    /// </summary>
    private int variantSeed;
    private Vector3 gripPoint;
    private bool gripping; private float gripPose;
    private Vector3 baseLeftArmPose;
    private Vector3 flashlightArmPose;
    private bool flashlightVisible;
    public Transform GripOrigin { get; private set; }
    private HeadbuttCycle.Stage motion;
    private float motionPhase;
    private bool talking;
    private bool wasSprinting;
    private bool wasDown;
    private EchoPlayerMotion playerMotion;
    private Vector3 velocity;
    private Vector3 lookPoint;
    private bool fallen;
    private AudioSource speech;
    private EchoFace face;
    private bool crouching;
    private int expression;
    /// <summary>
    /// One closure per copied cosmetic hide, switch or offset condition. Each is called every frame
    /// with the current stance.
    /// </summary>
    private readonly List<Action<PlayerAvatarVisuals.Pose>> poseConditions = new();
    private bool forceFlatHead;
    private bool forceFlatBody;
    private Transform ownFlatHead;
    private Transform ownFlatBody;
    /// <summary>
    /// Root of the chosen replacement prefab. CopyTransform and IsExcluded accept nodes under it as
    /// well as under the source visuals.
    /// </summary>
    private Transform replacementSource;
    private Transform removedCosmetic;
    private readonly List<Transform> removedCosmeticMeshes = new();
    public string CosmeticDifference { get; private set; } = "";
    public int CosmeticChanges { get; private set; }
    public bool HasPlayerAnimator => animator && animator.runtimeAnimatorController;
    /// <summary>
    /// Returns false, leaving everything cleaned up, when the source is missing, when this
    /// component sits under a player, or when the two hierarchies overlap. On success the copy
    /// exists, is posed once, and is active only if this component is active and enabled.
    /// </summary>
    public bool Build(PlayerAvatar source, int cosmeticSeed = 0)
    {
        // Cleanup runs first, so a repeated Build discards the previous copy and state before
        // anything new is recorded.
        Cleanup();
        variantSeed = cosmeticSeed;
        if (!source || !source.playerAvatarVisuals || GetComponentInParent<PlayerAvatar>(true) || GetComponentInParent<PlayerAvatarVisuals>(true) || source.transform.IsChildOf(transform) || transform.IsChildOf(source.transform)) return false;
        var visuals = source.playerAvatarVisuals;
        var cosmetics = visuals.playerCosmetics;
        var scene = source.gameObject.scene;
        // Only in-scene sources are checked. The copy is refused while cosmetics are still pending
        // or the colour array is missing, empty or holds a negative value, because copying then
        // would capture an unfinished outfit. Prefab sources have an invalid scene and skip this
        // check.
        if (scene.IsValid() && cosmetics && (CosmeticsPending(cosmetics) || EquippedColors(cosmetics) == null || EquippedColors(cosmetics).Length == 0 || EquippedColors(cosmetics).Any(c => c < 0)))
            return false;
        sourceVisuals = visuals.transform;
        // The mesh root is the first that exists of meshParent, then animBotRoot, then the visuals
        // transform itself.
        sourceMeshRoot = visuals.meshParent ? visuals.meshParent.transform : visuals.animBotRoot ? visuals.animBotRoot.transform : sourceVisuals;
        if (!Within(sourceMeshRoot, sourceVisuals) || sourceVisuals.IsChildOf(transform) || transform.IsChildOf(sourceVisuals))
        {
            Cleanup(); return false;
        }
        try
        {
            // The root is created inactive so nothing renders or animates while it is only half
            // built.
            visualRoot = new("Echo");
            visualRoot.SetActive(false);
            visualRoot.transform.SetParent(transform, false);
            var layer = LayerMask.NameToLayer("PlayerVisuals");
            // The layer falls back to 0 when no layer named "PlayerVisuals" exists.
            visualRoot.layer = layer >= 0 ? layer : 0; avatarScale = sourceVisuals.lossyScale;
            // Mapping the source visuals to the echo root ends CopyTransform's walk up the parents
            // here. Every copy therefore mirrors its path below the visuals.
            transforms.Add(sourceVisuals, visualRoot.transform);
            // This must run before the renderer loop. It fills removedCosmetic and
            // removedCosmeticMeshes, which IsExcluded uses to skip the removed accessory's
            // renderers.
            var accessory = SelectAccessory(source);
            // Only visible meshes are our responsibility; gameplay components remain native.
            foreach (var sourceRenderer in sourceMeshRoot.GetComponentsInChildren<Renderer>(true))
            {
                // Excluded nodes include UI, cameras, gameplay objects by name and the removed
                // accessory.
                if (IsExcluded(sourceRenderer.transform)) continue;
                Mesh mesh = null;
                // A skinned renderer is dropped whole if its root bone or any bone is excluded.
                // Copying it would otherwise pull in excluded transforms.
                if (sourceRenderer is SkinnedMeshRenderer skin) { mesh = skin.sharedMesh; if (!ValidSkin(skin)) continue; }
                else if (sourceRenderer is MeshRenderer) { var filter = sourceRenderer.GetComponent<MeshFilter>(); if (filter) mesh = filter.sharedMesh; }
                if (mesh) CopyRenderer(sourceRenderer, mesh, sourceRenderer.sharedMaterials);
            }
            // An empty copy is a failure, because there would be nothing to show.
            if (renderers.Count == 0) { Cleanup(); return false; }
            if (accessory != null)
            {
                // The tuple holds the prefab, the slot's attach parent, and the equipped items
                // other than the replaced one.
                var prefab = accessory.Item1; var parent = accessory.Item2; var asset = prefab.GetComponent<Cosmetic>();
                replacementSource = prefab.transform;
                // This transform stands in for the prefab root under the copied attach point. If
                // the parent does not reset transforms, it keeps the prefab's local offset;
                // otherwise it stays at identity.
                var sync = new GameObject(prefab.name).transform;
                sync.gameObject.layer = visualRoot.layer;
                sync.SetParent(CopyTransform(parent.parent), false);
                if (!parent.resetTransform) { sync.localPosition = prefab.transform.localPosition; sync.localRotation = prefab.transform.localRotation; sync.localScale = prefab.transform.localScale; }
                // The prefab root is mapped here, so CopyTransform builds the prefab's children
                // under this transform rather than under the visuals.
                transforms.Add(replacementSource, sync);
                if (!asset) throw new InvalidOperationException("Replacement has no cosmetic definition.");
                // Only the mesh parents' MeshRenderers are copied, with duplicates removed because
                // mesh parents may overlap.
                foreach (var renderer in asset.meshParents.SelectMany(p => p.GetComponentsInChildren<MeshRenderer>(true)).Distinct())
                {
                    var mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh;
                    if (mesh) CopyRenderer(renderer, mesh, renderer.sharedMaterials);
                }
                ApplyAccessoryConditions(asset, accessory.Item3);
                // Example: no item in the slot and a prefab named "Cosmetic - Hat - Cap" gives
                // "empty <slot type> -> Cosmetic - Hat - Cap".
                CosmeticDifference = (removedCosmetic ? removedCosmetic.name : "empty " + parent.cosmeticType) + " -> " + prefab.name;
                CosmeticChanges = 1;
            }
            // The head is found only if it was already copied as part of a renderer's hierarchy.
            // NameAnchor, in contrast, is copied outright, and CopyTransform throws if it lies
            // outside the visuals, which fails the whole Build.
            head = FindCopy(visuals.headUpTransform);
            if (visuals.headLookAtTransform) NameAnchor = CopyTransform(visuals.headLookAtTransform);
            // Found by name among the copied sources, so it exists only if some renderer's
            // hierarchy included it.
            healthHide = transforms.FirstOrDefault(pair => pair.Key.name == "Health Hide").Value;
            var healthGrab = visuals.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "Health Grab Target");
            if (healthGrab) HealthGrabTarget = CopyTransform(healthGrab);

            // The rest-pose cache is rebuilt later because arms, the flashlight hand and the face
            // add more copies, and each rebuild clears the list first.
            CacheLocomotionPoses();
            foreach (var pose in locomotionPoses) pose.Apply();
            // The resource prefab serves as the reference for the animator, the arm poses, the
            // flashlight, the face and the hide curve.
            var playerPrefab = Resources.Load<GameObject>("PlayerAvatar");
            var referenceVisuals = playerPrefab ? playerPrefab.GetComponentInChildren<PlayerAvatarVisuals>(true) : null;
            var referenceGrab = playerPrefab ? playerPrefab.GetComponentInChildren<PlayerHealthGrab>(true) : null;
            if (referenceGrab) healthHideCurve = referenceGrab.hideCurve;
            var referenceAnimator = referenceVisuals ? referenceVisuals.GetComponent<Animator>() : null;
            // Throwing here is caught below, which cleans up, logs a warning and returns false.
            if (!referenceAnimator || !referenceAnimator.runtimeAnimatorController) throw new InvalidOperationException("The game's player animation controller is unavailable.");
            animator = visualRoot.AddComponent<Animator>();
            // The animator stays disabled so it advances only through ApplyPose's explicit Update
            // calls. It fires no events, applies no root motion and never culls.
            animator.enabled = false; animator.fireEvents = false; animator.applyRootMotion = false; animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            animator.runtimeAnimatorController = referenceAnimator.runtimeAnimatorController;
            animator.avatar = referenceAnimator.avatar;
            var sourceRight = visuals.GetComponent<PlayerAvatarRightArm>();
            var referenceRight = referenceVisuals ? referenceVisuals.GetComponent<PlayerAvatarRightArm>() : null;
            // The arm transforms come from the source, but their base and grab Euler poses come
            // from the reference prefab.
            if (sourceRight && referenceRight)
            {
                rightArm = FindCopy(sourceRight.rightArmTransform);
                baseArmPose = referenceRight.basePose; grabArmPose = referenceRight.grabberPose;
                // The Within check keeps CopyTransform from throwing on a grabber target outside
                // the visuals. The grip origin falls back to the copied right arm.
                if (sourceRight.grabberTransformTarget && Within(sourceRight.grabberTransformTarget, sourceVisuals)) GripOrigin = CopyTransform(sourceRight.grabberTransformTarget);
                if (!GripOrigin) GripOrigin = rightArm;
            }
            var sourceLeft = visuals.GetComponent<PlayerAvatarLeftArm>();
            var referenceLeft = referenceVisuals ? referenceVisuals.GetComponent<PlayerAvatarLeftArm>() : null;
            if (sourceLeft && referenceLeft)
            {
                leftArm = FindCopy(sourceLeft.leftArmTransform);
                baseLeftArmPose = referenceLeft.basePose;
                flashlightArmPose = referenceLeft.flashlightPose;
                var referenceFlashlight = referenceLeft.flashlightController; var sourceFlashlight = sourceLeft.flashlightController;
                // A flashlight copy is made only when both controllers exist and the source follow
                // transform lies inside the visuals.
                if (referenceFlashlight && sourceFlashlight && sourceFlashlight.FollowTransformClient && Within(sourceFlashlight.FollowTransformClient, sourceVisuals))
                {
                    var followHand = CopyTransform(sourceFlashlight.FollowTransformClient);
                    CacheLocomotionPoses();
                    locomotionPoses.Add(new(followHand, referenceFlashlight.FollowTransformClient));
                    Flashlight = EchoFlashlight.Create(visualRoot.transform, followHand, referenceFlashlight);
                }
            }
            // FindCopy maps source transforms to their copies and returns null for anything not
            // copied.
            playerMotion = new(visuals, referenceVisuals, FindCopy);
            var sourceExpression = visuals.GetComponent<PlayerExpression>();
            var referenceExpression = referenceVisuals ? referenceVisuals.GetComponent<PlayerExpression>() : null;
            if (sourceExpression && referenceExpression)
            {
                // The face may copy new transforms, but only non-excluded ones. Excluded ones
                // resolve to null.
                face = new(sourceExpression, referenceExpression, t => t && !IsExcluded(t) ? CopyTransform(t) : null);
            }
            CacheOwnPoseConditions(visuals, cosmetics);

            // This last rebuild covers every transform copied so far.
            CacheLocomotionPoses();
            // GetComponentsInChildren includes this object, so host renderers placed alongside or
            // under it are recorded here with their original flag.
            foreach (var renderer in GetComponentsInChildren<Renderer>(true))
                if (renderer is not LineRenderer && !renderer.transform.IsChildOf(visualRoot.transform) && !IsPlayerRenderer(renderer))
                    hostRenderers.Add(renderer, renderer.forceRenderingOff);
            // A zero-delta pose sets the copy's initial state before it becomes visible.
            ApplyPose(0); visualRoot.SetActive(isActiveAndEnabled);
            // Rebind works only when active. When it is inactive, ApplyPose performs the rebind
            // the first time the root is active.
            if (visualRoot.activeInHierarchy) { animator.Rebind(); animator.Update(0); }
            animatorBound = visualRoot.activeInHierarchy;
            return true;
        }
        catch (Exception exception)
        {
            Cleanup();
            Debug.LogWarning("Echo appearance could not be built: " + exception.Message, this);
            return false;
        }
    }
    public void Tick(float movementSpeed, float headbuttPhase)
    {
        // A non-finite speed becomes 0. Otherwise the magnitude is clamped to 0..20, so -25 gives
        // 20.
        speed = IsFinite(movementSpeed) ? Mathf.Clamp(Mathf.Abs(movementSpeed), 0, 20) : 0;
    }
    public void SetMotion(HeadbuttCycle.Stage stage, float phase, bool speaking)
    {
        motion = stage;
        motionPhase = Mathf.Clamp01(phase);
        talking = speaking;
    }
    public void SetPlayerState(Vector3 worldVelocity, Vector3 gaze, bool tumbling, AudioSource audio, float hp)
    {
        velocity = worldVelocity;
        lookPoint = gaze;
        fallen = tumbling;
        speech = audio;
        // Health is kept as a 0..1 fraction, used both for the health bar and for flashlight
        // visibility.
        healthFraction = Mathf.Clamp01(hp);
    }
    public void SetGesture(bool crouch, int faceIndex)
    {
        crouching = crouch;
        // The expression index is clamped to 0..6, so 9 gives 6 and -1 gives 0.
        expression = Mathf.Clamp(faceIndex, 0, 6);
    }
    public void SetGrab(bool active, Vector3 point)
    {
        gripping = active;
        gripPoint = point;
    }
    public void Flash(Color color)
    {
        flashColor = color;
        // The flash window is .4 s from now. DisguiseSelection.FlashAmount turns the remaining
        // time into the overlay amount.
        flashUntil = Time.time + .4f;
    }
    private void LateUpdate()
    {
        if (visualRoot)
        {
            // The step is capped at .1 s, so a long frame cannot jump lerps or animation too far.
            ApplyPose(Mathf.Min(Time.deltaTime, .1f));
        }
    }
    /// <summary>
    /// The order matters. Bones are synced from the source, matched bones are reset to prefab rest
    /// poses, accessory poses are frozen, and then the animator runs and arm rotations overwrite
    /// its result. Condition closures, materials, property blocks and host hiding follow.
    /// </summary>
    private void ApplyPose(float deltaTime)
    {
        if (!visualRoot) return;
        var owner = visualRoot.transform;
        // The mesh root is passed so its copy is kept active no matter what state was captured.
        foreach (var bone in bones) bone.Apply(sourceMeshRoot);
        foreach (var pose in locomotionPoses) pose.Apply();
        foreach (var pose in accessoryPoses) pose.Apply();
        foreach (var active in accessoryActive)
            if (active.Key) active.Key.gameObject.SetActive(active.Value);
        if (healthHide)
        {
            // Falling or diving moves the lerp toward hidden at 5 per second, and recovery moves
            // it back at 2 per second. From 0 with a .1 s step, the lerp reaches .5 and is fully
            // hidden after .2 s, when the object deactivates.
            var down = fallen || motion == HeadbuttCycle.Stage.Diving;
            healthHideLerp = Mathf.MoveTowards(healthHideLerp, down ? 1 : 0, deltaTime * (down ? 5 : 2));
            healthHide.gameObject.SetActive(healthHideLerp < 1);
            // The Y scale comes from the reference curve when one exists, otherwise 1 - lerp.
            healthHide.localScale = new(1, healthHideCurve != null ? healthHideCurve.Evaluate(healthHideLerp) : 1 - healthHideLerp, 1);
        }
        if (sourceVisuals) avatarScale = sourceVisuals.lossyScale;
        var parentScale = transform.lossyScale;
        // The local scale divides the avatar's world scale by this object's world scale, so the
        // copy matches the source. Example: avatar 1 and parent 2 give .5. A parent axis near zero
        // gives 1.
        owner.localScale = new(ScaleRatio(avatarScale.x, parentScale.x), ScaleRatio(avatarScale.y, parentScale.y), ScaleRatio(avatarScale.z, parentScale.z));
        owner.localPosition = Vector3.zero; owner.localRotation = Quaternion.identity;
        if (animator && owner.gameObject.activeInHierarchy)
        {
            // This rebinds once after the root first becomes active, for example when Build ran
            // while inactive.
            if (!animatorBound) { animator.Rebind(); animatorBound = true; }
            var down = fallen || motion == HeadbuttCycle.Stage.Diving;
            flashlightVisible = Flashlight != null && DisguiseSelection.ShowFlashlight(
                GameDirector.instance && GameDirector.instance.currentState == GameDirector.gameState.Main && LevelGenerator.Instance && LevelGenerator.Instance.Generated,
                RunManager.instance && SemiFunc.RunIsLevel(), fallen, down, healthFraction);
            // Sprinting needs a speed above 2.8 and neither being down nor crouching. Moving needs
            // a speed above .12.
            var sprint = speed > 2.8f && !down && !crouching;
            animator.SetBool("Moving", speed > .12f);
            // Layers 1 and 2 are weighted fully on only when an equipped cosmetic forces a flat
            // head or flat body. They are left untouched when the controller lacks them.
            if (animator.layerCount > 1) animator.SetLayerWeight(1, forceFlatHead ? 1 : 0);
            if (animator.layerCount > 2) animator.SetLayerWeight(2, forceFlatBody ? 1 : 0);
            animator.SetBool("Sprinting", sprint && !down);
            animator.SetBool("Tumbling", down);
            animator.SetBool("TumblingMove", down && speed > 1);
            animator.SetBool("Crouching", down || crouching);
            animator.SetBool("Crawling", down);
            animator.SetBool("Grabbing", gripping && !down);
            animator.SetBool("Turning", !down && speed < .12f && playerMotion?.Turning == true);
            // The impulse triggers fire only on the frame the state starts, tracked by the
            // previous-frame flags.
            if (sprint && !wasSprinting) animator.SetTrigger("SprintingImpulse");
            if (down && !wasDown) animator.SetTrigger("TumblingImpulse");
            wasSprinting = sprint;
            wasDown = down;
            // While down, speed 1 gives max(.5, .5) = .5. While sprinting, speed 4 gives .8 and 10
            // clamps to 1.5. Any other state plays at 1.
            animator.speed = down ? Mathf.Clamp(speed * .5f, .5f, 1.25f) : sprint ? Mathf.Clamp(speed / 5, .7f, 1.5f) : 1;
            animator.Update(deltaTime);
            // The grip blend moves 4 per second, so a full change takes .25 s.
            gripPose = Mathf.MoveTowards(gripPose, gripping && !down ? 1 : 0, deltaTime * 4);
            // This is set after animator.Update, so it overrides the animated arm.
            if (rightArm) rightArm.localRotation = Quaternion.Slerp(Quaternion.Euler(baseArmPose), Quaternion.Euler(grabArmPose), gripPose);
            if (leftArm)
            {
                // The arm follows the gaze pitch only while the flashlight is shown.
                var target = flashlightVisible ? flashlightArmPose : baseLeftArmPose;
                // The gaze vector runs from a point 1.4 units along the owner's up axis to the
                // look point, expressed in the owner's local space.
                var local = owner.InverseTransformDirection(lookPoint - (owner.position + owner.up * 1.4f));
                var pitch = local.sqrMagnitude > .01f && IsFinite(local.x) && IsFinite(local.y) && IsFinite(local.z)
                    ? Mathf.Clamp(-Mathf.Atan2(local.y, new Vector2(local.x, local.z).magnitude) * Mathf.Rad2Deg, -60, 65) : 0;
                if (flashlightVisible) target.y -= pitch * .5f;
                leftArm.localEulerAngles = target;
            }
            // This comes after the reset to zero above, so a fallen copy sits .5 local units
            // lower.
            if (fallen) owner.localPosition = Vector3.down * .5f;
            playerMotion?.Apply(owner, velocity, lookPoint, down, sprint, speech, deltaTime);
        }
        // Diving counts as crawling, matching the down state used for the animator.
        var stance = fallen || motion == HeadbuttCycle.Stage.Diving ? PlayerAvatarVisuals.Pose.Crawling : crouching ? PlayerAvatarVisuals.Pose.Crouching : PlayerAvatarVisuals.Pose.Standing;
        foreach (var condition in poseConditions) condition(stance);
        face?.Apply(expression, deltaTime);
        Flashlight?.Tick(flashlightVisible && owner.gameObject.activeInHierarchy, lookPoint, deltaTime);
        foreach (var material in materials)
        {
            if (material.Key && material.Value)
            {
                // Each clone re-copies all properties from its source material every frame. The
                // overlay and health writes below come after so the copy does not erase them.
                material.Value.CopyPropertiesFromMaterial(material.Key);
                if (material.Value.HasProperty("_ColorOverlayAmount"))
                {
                    material.Value.SetFloat("_ColorOverlayAmount", DisguiseSelection.FlashAmount(flashUntil, Time.time));
                    if (Time.time < flashUntil) material.Value.SetColor("_ColorOverlay", flashColor);
                }
                // Reproduce the game's avatar health bar write.
                if (Contains(material.Key.name, "Player Avatar - Health"))
                {
                    // Full health gives -.5. Otherwise the offset lerps from .98 at 0 health to 0
                    // at full, so .5 health gives .49.
                    material.Value.SetFloat("_OffsetX", healthFraction >= 1 ? -.5f : Mathf.Lerp(.98f, 0, healthFraction));
                    var color = Color.Lerp(Color.red, Color.green, healthFraction);
                    material.Value.SetColor("_AlbedoColor", color);
                    // The emission takes the bar colour but keeps its existing alpha.
                    if (material.Value.HasProperty("_EmissionColor")) { color.a = material.Value.GetColor("_EmissionColor").a; material.Value.SetColor("_EmissionColor", color); }
                }
            }
        }
        // Property blocks are copied per renderer after the materials, so per-renderer overrides
        // apply on top.
        foreach (var copy in renderers) CopyRendererProperties(copy);
        // Keep the host's own renderers hidden while the copy is shown.
        foreach (var host in hostRenderers)
            if (host.Key && !IsPlayerRenderer(host.Key)) host.Key.forceRenderingOff = true;
    }

    /// <summary>
    /// Pairs each copied bone with the reference prefab transform that has the same relative path
    /// under its visuals root. Bones without a match get no rest pose. Each call clears the list
    /// and loads the resource again.
    /// </summary>
    private void CacheLocomotionPoses()
    {
        locomotionPoses.Clear();
        var referenceBones = new Dictionary<string, Transform>(StringComparer.Ordinal);
        var referenceAvatar = Resources.Load<GameObject>("PlayerAvatar");
        var referenceVisuals = referenceAvatar ? referenceAvatar.GetComponentInChildren<PlayerAvatarVisuals>(true) : null;
        if (referenceVisuals) foreach (var node in referenceVisuals.GetComponentsInChildren<Transform>(true))
                referenceBones[RelativePath(node, referenceVisuals.transform)] = node;
        foreach (var bone in bones)
            if (referenceBones.TryGetValue(RelativePath(bone.Source, sourceVisuals), out var reference)) locomotionPoses.Add(new(bone.Target, reference));
    }

    /// <summary>
    /// Recreates the source's hide, switch and offset conditions for the copy, judged by the copy's
    /// own outfit rather than the player's. That outfit is the equipped items without the removed
    /// one, plus the replacement's conditions and slot.
    /// </summary>
    private void CacheOwnPoseConditions(PlayerAvatarVisuals visuals, PlayerCosmetics cosmetics)
    {
        // The removed accessory is filtered out, so its custom conditions no longer count toward
        // the copy's outfit.
        var equipped = cosmetics
            ? (Equipped(cosmetics) ?? new List<Cosmetic>()).Where(c => c && c.transform != removedCosmetic).ToArray()
            : Array.Empty<Cosmetic>();
        var customs = new HashSet<CosmeticCustomCondition.Type>();
        foreach (var item in equipped)
        {
            var asset = Definition(item);
            var slot = SlotDefinition(item);
            if (asset && asset.customTypeList != null) customs.UnionWith(asset.customTypeList);
            if (slot && slot.customTypeList != null) customs.UnionWith(slot.customTypeList);
            foreach (var condition in item.GetComponentsInChildren<CosmeticCustomCondition>(true))
                if (condition.types != null) customs.UnionWith(condition.types);
        }
        // The replacement's own custom conditions apply as well.
        if (replacementSource)
            foreach (var condition in replacementSource.GetComponentsInChildren<CosmeticCustomCondition>(true))
                if (condition.types != null) customs.UnionWith(condition.types);
        // Collected from all remaining items and the replacement. ApplyPose turns these into
        // animator layer weights.
        forceFlatHead = customs.Contains(CosmeticCustomCondition.Type.AlwaysFlatHead);
        forceFlatBody = customs.Contains(CosmeticCustomCondition.Type.AlwaysFlatBody);
        ownFlatHead = FindCopy(visuals.headBottomFlatTransform);
        ownFlatBody = FindCopy(visuals.bodyTopFlatTransform);
        // True when an equipped item matches the listed types, assets or custom types, when any
        // listed custom type was collected above, or when the replacement occupies one of the
        // listed slots.
        bool OwnOutfit(List<SemiFunc.CosmeticType> types, List<CosmeticCustomCondition.Type> custom, List<CosmeticAsset> assets)
        {
            if (!Matches(equipped, types, custom, assets) && (custom == null || !custom.Any(customs.Contains)) && !(replacementSource && types?.Contains((SemiFunc.CosmeticType)CosmeticSlot) == true)) return false;
            return true;
        }
        // The flat head and body state is read at call time, so these checks inside the closures
        // follow the copies' current active state each frame.
        bool OwnFlatScalp(List<CosmeticCustomCondition.Type> custom) =>
            custom != null && ((custom.Contains(CosmeticCustomCondition.Type.HideFlatHeadUsingBody) && ownFlatBody && ownFlatBody.gameObject.activeInHierarchy)
                || (custom.Contains(CosmeticCustomCondition.Type.HideFlatHeadUsingHead) && ownFlatHead && ownFlatHead.gameObject.activeInHierarchy));
        foreach (var original in visuals.GetComponentsInChildren<CosmeticHideCondition>(true))
        {
            // Conditions on transforms that were not copied are skipped.
            if (!transforms.TryGetValue(original.transform, out var copy)) continue;
            var hiddenByOutfit = OwnOutfit(original.cosmeticTypeList, original.customList, original.cosmeticList);
            var poses = original.playerPosesList?.ToArray() ?? Array.Empty<PlayerAvatarVisuals.Pose>();
            // The outfit match is fixed at build time, while the scalp and pose checks run each
            // frame. Zero scale hides the copy.
            poseConditions.Add(pose => copy.localScale = hiddenByOutfit || OwnFlatScalp(original.customList) || poses.Contains(pose) ? Vector3.zero : Vector3.one);
        }
        foreach (var original in visuals.GetComponentsInChildren<CosmeticSwitchCondition>(true))
            foreach (var setup in original.setups)
            {
                // Setups whose active and inactive targets were both left uncopied are skipped.
                var on = setup.transformActive ? FindCopy(setup.transformActive) : null;
                var off = setup.transformInactive ? FindCopy(setup.transformInactive) : null;
                if (!on && !off) continue;
                var outfit = OwnOutfit(setup.cosmeticTypes, setup.customTypes, setup.cosmetics);
                var poses = setup.playerPoses?.ToArray() ?? Array.Empty<PlayerAvatarVisuals.Pose>();
                poseConditions.Add(pose =>
                {
                    var active = outfit || OwnFlatScalp(setup.customTypes) || poses.Contains(pose);
                    if (on) on.gameObject.SetActive(active);
                    if (off) off.gameObject.SetActive(!active);
                });
            }
        bool OwnOffset(CosmeticOffsetCondition.Offset o) => OwnOutfit(o.cosmeticTypes, o.customTypes, o.cosmetics);
        foreach (var original in visuals.GetComponentsInChildren<CosmeticOffsetCondition>(true))
        {
            if (!transforms.TryGetValue(original.transform, out var copy)) continue;
            // For in-scene sources the defaults are read by reflection from the condition's
            // private fields, on every Build. Prefab sources use the transform's current local
            // values instead.
            var scene = original.gameObject.scene.IsValid();
            var defaultPosition = scene ? (Vector3)AccessTools.Field(typeof(CosmeticOffsetCondition), "positionDefault").GetValue(original) : original.transform.localPosition;
            var defaultRotation = scene ? (Vector3)AccessTools.Field(typeof(CosmeticOffsetCondition), "rotationDefault").GetValue(original) : original.transform.localEulerAngles;
            var defaultScale = scene ? (Vector3)AccessTools.Field(typeof(CosmeticOffsetCondition), "scaleDefault").GetValue(original) : original.transform.localScale;
            var entries = original.offsets.ToArray();
            // Outfit matches are evaluated once. Per frame, the first entry matching by outfit,
            // flat scalp or current pose wins, and no match restores the defaults.
            var staticMatches = entries.Select(OwnOffset).ToArray();
            poseConditions.Add(pose =>
            {
                CosmeticOffsetCondition.Offset selected = null;
                for (int i = 0; i < entries.Length; i++)
                    if (staticMatches[i] || OwnFlatScalp(entries[i].customTypes) || entries[i].playerPoses?.Contains(pose) == true)
                    { selected = entries[i]; break; }
                copy.localPosition = selected?.position ?? defaultPosition;
                copy.localRotation = Quaternion.Euler(selected?.rotation ?? defaultRotation);
                copy.localScale = selected?.scale ?? defaultScale;
            });
        }
    }

    /// <summary>
    /// Returns the replacement prefab, its attach parent and the other equipped items, or null when
    /// nothing is swapped in. Either way it records CosmeticDifference, and on removal it also
    /// records the removed item, its meshes and its slot.
    /// </summary>
    private Tuple<GameObject, PlayerCosmetics.CosmeticParent, Cosmetic[]> SelectAccessory(PlayerAvatar source)
    {
        var visuals = source.playerAvatarVisuals;
        var cosmetics = visuals.playerCosmetics;
        // Without attachment data no tell is possible, so the copy keeps the player's exact outfit
        // and a warning is logged.
        if (!cosmetics || cosmetics.cosmeticParents == null)
        {
            CosmeticDifference = "unchanged (cosmetic attachments unavailable)";
            WarnCosmeticFallback(); return null;
        }
        var equipped = (Equipped(cosmetics) ?? new List<Cosmetic>()).Where(c => c).ToArray();
        // The player's current outfit, as options, is given to the chooser so it can avoid or
        // compare against what is already worn.
        var actual = equipped.Select(c => new DisguiseSelection.CosmeticOption((int)c.type, CosmeticResource(c))).ToArray();
        var candidates = new Dictionary<DisguiseSelection.CosmeticOption, GameObject>();
        // The cosmetics available to a player are catalogued in the game's meta manager;
        // the prefab resource path identifies the option.
        Dictionary<DisguiseSelection.CosmeticOption, GameObject> eligible = new();
        if (MetaManager.instance)
            foreach (var asset in MetaManager.instance.cosmeticAssets)
            {
                // Only head accessory slots with a non-empty resource path and a loadable prefab
                // are eligible. A repeated key keeps the last prefab.
                if (!asset || !DisguiseSelection.HeadAccessorySlot((int)asset.type) || asset.prefab == null) continue;
                var resource = asset.prefab.ResourcePath;
                if (string.IsNullOrEmpty(resource)) continue;
                var prefab = asset.prefab.Prefab;
                if (prefab) eligible[new((int)asset.type, resource)] = prefab;
            }
        // The catalogue is used only when the meta manager produced nothing, including when it is
        // absent.
        if (eligible.Count == 0)
            foreach (var option in TellCatalogue)
            {
                var prefab = Resources.Load<GameObject>(option.Resource);
                if (prefab) eligible[option] = prefab;
            }
        foreach (var option in eligible)
        {
            var slot = option.Key;
            var parent = cosmetics.cosmeticParents.FirstOrDefault(p => (int)p.cosmeticType == slot.Slot);
            // The slot must have an attach parent inside the source visuals so CopyTransform can
            // reach it.
            if (parent == null || !Within(parent.parent, sourceVisuals)) continue;
            // Switch-setup cosmetics replace/create their own renderer; do not clone that setup.
            if (parent.baseMeshParents?.Count > 0 || parent.baseMeshes?.Count > 0) continue;
            var prefab = option.Value;
            var definition = prefab ? prefab.GetComponent<Cosmetic>() : null;
            // Every mesh parent must lie inside the prefab, or CopyTransform would throw on it.
            if (!definition || definition.meshParents == null || definition.meshParents.Count == 0 || definition.meshParents.Any(p => !Within(p, definition.transform))) continue;
            // Skip accessories without any mesh to show.
            if (!definition.meshParents.Any(p => p.GetComponentsInChildren<MeshFilter>(true).Any(f => f.sharedMesh)))
                continue;
            // Prefabs are skipped when a condition cannot be held fixed: any switch setup, hides
            // that depend on pose or fire for the other worn items, and offsets that depend on
            // pose.
            var others = equipped.Where(c => (int)c.type != slot.Slot).ToArray();
            if (definition.GetComponentsInChildren<CosmeticSwitchCondition>(true).Length > 0) continue;
            if (definition.GetComponentsInChildren<CosmeticHideCondition>(true).Any(h => h.playerPosesList?.Count > 0 || Matches(others, h.cosmeticTypeList, h.customList, h.cosmeticList))) continue;
            if (definition.GetComponentsInChildren<CosmeticOffsetCondition>(true).Any(c => c.offsets.Any(o => o.playerPoses?.Count > 0))) continue;
            candidates.Add(slot, prefab);
        }
        // Seed the choice from both network identities so one disguise stays consistent.
        var network = GetComponentInParent<PhotonView>();
        var sourceViewId = source.photonView ? source.photonView.ViewID : 0;
        var fakeViewId = network ? network.ViewID : 0;
        // In a multiplayer scene both view ids must already be positive. Otherwise Build fails
        // through the catch and can be retried later.
        if (source.gameObject.scene.IsValid() && SemiFunc.IsMultiplayer() && (sourceViewId <= 0 || fakeViewId <= 0))
            throw new InvalidOperationException("Echo/player network identities are not assigned yet.");
        // Without a PhotonView the instance id stands in as the seed, and a nonzero variant seed
        // overrides both.
        if (fakeViewId == 0) fakeViewId = GetInstanceID();
        if (variantSeed != 0) fakeViewId = variantSeed;
        var choice = DisguiseSelection.ChooseCosmetic(candidates.Keys.ToArray(), actual, sourceViewId, fakeViewId);
        if (choice == null)
        {
            // When no replacement fits, one removable head accessory may be taken off instead,
            // chosen with the same seeds.
            var removable = equipped.Where(c => SafeRemoval(c, cosmetics)).ToArray();
            var removal = DisguiseSelection.ChooseRemoval(
                removable.Select(c => new DisguiseSelection.CosmeticOption((int)c.type, CosmeticResource(c))).ToArray(),
                actual, sourceViewId, fakeViewId);
            if (removal != null)
            {
                // The chooser returns an option built from a removable item, so its slot
                // identifies that item.
                var removedItem = removable.Single(c => (int)c.type == removal.Value.Slot);
                removedCosmetic = removedItem.transform; removedCosmeticMeshes.AddRange(removedItem.meshParents);
                CosmeticSlot = removal.Value.Slot;
                CosmeticChanges = 1;
                CosmeticDifference = removedItem.name + " -> none (safe removal fallback)";
            }
            else CosmeticDifference = "unchanged (no safe cosmetic difference available)";
            // Both fallback outcomes log a warning and return null, so no replacement is copied.
            WarnCosmeticFallback(); return null;
        }
        var chosen = choice.Value;
        // The item already worn in the chosen slot, if any, is hidden from the copy and excluded
        // from the other-items list.
        var removed = equipped.SingleOrDefault(c => (int)c.type == chosen.Slot);
        removedCosmetic = removed ? removed.transform : null;
        if (removed) removedCosmeticMeshes.AddRange(removed.meshParents);
        CosmeticResourcePath = chosen.Resource;
        CosmeticSlot = chosen.Slot;
        return Tuple.Create(candidates[chosen], cosmetics.cosmeticParents.First(p => (int)p.cosmeticType == chosen.Slot), equipped.Where(c => c != removed).ToArray());
    }
    /// <summary>
    /// Prefers the asset's prefab resource path. Without an asset or prefab, the path is derived
    /// from the object's name by DisguiseSelection.
    /// </summary>
    internal static string CosmeticResource(Cosmetic c) => Definition(c) && Definition(c).prefab != null ? Definition(c).prefab.ResourcePath : DisguiseSelection.CosmeticResource(c.name);

    /// <summary>
    /// An item is safely removable only in a head accessory slot that has a slot asset without a
    /// mesh switch and a parent without base meshes. The item must sit strictly below the mesh
    /// root, hold exactly one Cosmetic, own all its mesh parents, and have at least one real mesh.
    /// </summary>
    private bool SafeRemoval(Cosmetic item, PlayerCosmetics cosmetics)
    {
        if (!DisguiseSelection.HeadAccessorySlot((int)item.type)) return false;
        var asset = SlotDefinition(item);
        var parent = cosmetics.cosmeticParents.FirstOrDefault(p => p.cosmeticType == item.type);
        if (!asset || asset.meshSwitch || parent == null) return false;
        if (parent.baseMeshes?.Count > 0 || parent.baseMeshParents?.Count > 0 || !Within(item.transform, sourceMeshRoot) ||
            item.transform == sourceMeshRoot || item.GetComponentsInChildren<Cosmetic>(true).Length != 1 ||
            item.meshParents == null || item.meshParents.Count == 0 || !item.meshParents.All(p => Within(p, item.transform))) return false;
        return item.meshParents.Any(p => p.GetComponentsInChildren<MeshFilter>(true).Any(f => f.sharedMesh));
    }

    private void WarnCosmeticFallback()
    {
        // The flag is not reset by Cleanup, so each component warns at most once in its lifetime.
        if (warnedCosmeticFallback) return;
        warnedCosmeticFallback = true;
        Debug.LogWarning("Echo cosmetic tell fallback: " + CosmeticDifference + ". Player appearance remains visible.", this);
    }

    /// <summary>
    /// True when any equipped item's type is in the type list, its asset is in the asset list, or
    /// its asset's or slot's custom types overlap the custom list. Null lists are ignored and an
    /// empty array gives false.
    /// </summary>
    private static bool Matches(Cosmetic[] equipped, List<SemiFunc.CosmeticType> types, List<CosmeticCustomCondition.Type> custom, List<CosmeticAsset> assets)
    {
        foreach (var item in equipped)
        {
            var asset = Definition(item);
            var slot = SlotDefinition(item);
            if (types?.Contains(item.type) == true || (asset && assets?.Contains(asset) == true)) return true;
            if (custom != null && ((asset && asset.customTypeList != null && asset.customTypeList.Any(custom.Contains)) || (slot && slot.customTypeList != null && slot.customTypeList.Any(custom.Contains)))) return true;
        }
        return false;
    }

    /// <summary>
    /// Offsets, blocked states and active states of the replacement are settled once against the
    /// other equipped items and then frozen.
    /// </summary>
    private void ApplyAccessoryConditions(Cosmetic asset, Cosmetic[] equipped)
    {
        foreach (var original in asset.GetComponentsInChildren<CosmeticOffsetCondition>(true))
        {
            if (!transforms.TryGetValue(original.transform, out var copy)) continue;
            CosmeticOffsetCondition.Offset current = null;
            foreach (var candidate in original.offsets)
            {
                // The last entry whose slot list holds an equipped item's type wins. An entry
                // matched only through Matches is taken only while nothing has been chosen yet.
                if (equipped.Any(c => candidate.cosmeticTypes.Contains(c.type))) current = candidate;
                if (current == null && Matches(equipped, candidate.cosmeticTypes, candidate.customTypes, candidate.cosmetics)) current = candidate;
            }
            if (current != null) { copy.localPosition = current.position; copy.localRotation = Quaternion.Euler(current.rotation); copy.localScale = current.scale; }
        }
        // Blocked markers show the unblocked copy and hide the blocked copy, provided those
        // transforms were copied.
        foreach (var blocked in asset.GetComponentsInChildren<CosmeticBlocked>(true))
        {
            if (blocked.transformUnblocked && transforms.TryGetValue(blocked.transformUnblocked, out var unblocked)) unblocked.gameObject.SetActive(true);
            if (blocked.transformBlocked && transforms.TryGetValue(blocked.transformBlocked, out var hidden)) hidden.gameObject.SetActive(false);
        }
        // Hold the replacement's copied transforms in their resolved pose and active state.
        foreach (var copied in transforms.Where(p => Within(p.Key, replacementSource)))
        {
            var transform = copied.Value;
            // Passing the copy as its own reference captures its resolved pose now. Reapplying it
            // each frame undoes the bone sync from the unchanging prefab.
            accessoryPoses.Add(new(transform, transform));
            accessoryActive[transform] = transform.gameObject.activeSelf;
        }
    }

    /// <summary>
    /// Builds a path from just below the root down to the node. Each segment adds the count of
    /// earlier same-named siblings, so the third "Eye" under "Body" becomes "Body#0/Eye#2". The
    /// root itself maps to an empty string.
    /// </summary>
    private static string RelativePath(Transform node, Transform root)
    {
        string Segment(Transform current)
        {
            // Unity sibling names can repeat; include the index among same-named siblings.
            int index = 0;
            if (current.parent)
                for (int i = 0; i < current.GetSiblingIndex(); i++)
                    if (current.parent.GetChild(i).name == current.name) ++index;
            return current.name + "#" + index;
        }
        if (node == root) return "";
        var path = Segment(node);
        while (node.parent && node.parent != root) { node = node.parent; path = Segment(node) + "/" + path; }
        return path;
    }

    /// <summary>
    /// Copies the renderer's transform chain, bones and root bone, then adds a matching renderer.
    /// Each source material is cloned once and shared by every renderer using it. Null material
    /// slots stay null.
    /// </summary>
    private void CopyRenderer(Renderer source, Mesh mesh, Material[] sourceMaterials)
    {
        var copiedTransform = CopyTransform(source.transform);
        Renderer target;
        if (source is SkinnedMeshRenderer skinned)
        {
            var skin = copiedTransform.gameObject.AddComponent<SkinnedMeshRenderer>();
            var sourceBones = skinned.bones;
            var copiedBones = new Transform[sourceBones.Length];
            for (int i = 0; i < sourceBones.Length; i++)
                copiedBones[i] = sourceBones[i] ? CopyTransform(sourceBones[i]) : null;
            skin.sharedMesh = mesh;
            skin.bones = copiedBones;
            skin.rootBone = skinned.rootBone ? CopyTransform(skinned.rootBone) : null;
            skin.localBounds = skinned.localBounds;
            skin.quality = skinned.quality;
            // Skinned bounds are updated even when offscreen, because the animated copy can move
            // away from the source's captured bounds.
            skin.updateWhenOffscreen = true;
            target = skin;
        }
        else
        {
            copiedTransform.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            target = copiedTransform.gameObject.AddComponent<MeshRenderer>();
        }
        var materialsForTarget = new Material[sourceMaterials.Length];
        for (int i = 0; i < sourceMaterials.Length; i++)
        {
            var material = sourceMaterials[i];
            if (!material) continue;
            if (!materials.TryGetValue(material, out var cloned))
            {
                cloned = new Material(material);
                materials.Add(material, cloned);
                cloned.name = "Echo - " + material.name;
            }
            materialsForTarget[i] = cloned;
        }
        target.sharedMaterials = materialsForTarget;
        target.receiveShadows = source.receiveShadows;
        target.lightProbeUsage = source.lightProbeUsage;
        target.reflectionProbeUsage = source.reflectionProbeUsage;
        // The probe anchor is copied only when it is not excluded, otherwise it is cleared.
        target.probeAnchor = source.probeAnchor && !IsExcluded(source.probeAnchor) ? CopyTransform(source.probeAnchor) : null;
        target.sortingLayerID = source.sortingLayerID;
        target.sortingOrder = source.sortingOrder;
        target.enabled = true;
        target.forceRenderingOff = false;
        // Two-sided shadows are kept. Every other mode, including Off and ShadowsOnly, becomes On.
        target.shadowCastingMode = source.shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.TwoSided ? UnityEngine.Rendering.ShadowCastingMode.TwoSided : UnityEngine.Rendering.ShadowCastingMode.On;
        // The material count is recorded at build time and bounds the per-slot block copy later.
        renderers.Add(new(source, target, mesh, sourceMaterials.Length));
    }

    /// <summary>
    /// Copies the renderer-wide block and then each slot's block, adding the flash overlay. Slots
    /// past the source's current material count get no source block, and an empty block clears the
    /// slot with null.
    /// </summary>
    private void CopyRendererProperties(RendererCopy copy)
    {
        if (!copy.Source || !copy.Target) return;
        if (propertyBlock == null) propertyBlock = new();
        // Clearing first matters because GetPropertyBlock fills the reused block.
        propertyBlock.Clear(); copy.Source.GetPropertyBlock(propertyBlock);
        ApplyFlashBlock(propertyBlock);
        copy.Target.SetPropertyBlock(propertyBlock);
        materialSlots.Clear(); copy.Source.GetSharedMaterials(materialSlots);
        for (int i = 0; i < copy.MaterialCount; i++)
        {
            propertyBlock.Clear();
            if (i < materialSlots.Count) copy.Source.GetPropertyBlock(propertyBlock, i);
            if (!propertyBlock.isEmpty) ApplyFlashBlock(propertyBlock);
            copy.Target.SetPropertyBlock(propertyBlock.isEmpty ? null : propertyBlock, i);
        }
        // Blend shape weights are copied only while the source still uses the mesh captured at
        // build time, so the indices refer to the same shapes.
        if (copy.Source is SkinnedMeshRenderer sourceSkin && copy.Target is SkinnedMeshRenderer targetSkin
            && sourceSkin.sharedMesh == copy.SourceMesh && targetSkin.sharedMesh)
            for (int i = 0; i < targetSkin.sharedMesh.blendShapeCount; i++)
                targetSkin.SetBlendShapeWeight(i, sourceSkin.GetBlendShapeWeight(i));
    }
    private void ApplyFlashBlock(MaterialPropertyBlock block)
    { block.SetFloat("_ColorOverlayAmount", DisguiseSelection.FlashAmount(flashUntil, Time.time)); block.SetColor("_ColorOverlay", flashColor); }

    /// <summary>
    /// Returns the existing copy, or copies the parent chain first and then the node, so hierarchy
    /// and local values match. Each new copy is also registered as a bone for per-frame syncing.
    /// </summary>
    private Transform CopyTransform(Transform source)
    {
        if (transforms.TryGetValue(source, out var existing)) return existing;
        // Bones never leave the owned renderer roots. The player body, local camera, HUD,
        // grabber, flashlight and every other gameplay/audio object remain belonging to PlayerAvatar.
        if (!Within(source, sourceVisuals) && !Within(source, replacementSource))
            throw new InvalidOperationException("A renderer references a bone outside the player visuals.");
        var parent = CopyTransform(source.parent);
        var go = new GameObject(source.name) { layer = visualRoot.layer };
        var copy = go.transform; copy.SetParent(parent, false);
        copy.localPosition = source.localPosition; copy.localRotation = source.localRotation; copy.localScale = source.localScale;
        // The build-time active state is copied. BoneCopy keeps that state afterwards.
        go.SetActive(source.gameObject.activeSelf);
        transforms.Add(source, copy);
        bones.Add(new(source, copy));
        return copy;
    }
    private Transform FindCopy(Transform source) => source && transforms.TryGetValue(source, out var copy) ? copy : null;
    /// <summary>
    /// A skinned renderer is valid only when neither its root bone nor any non-null bone is
    /// excluded.
    /// </summary>
    private bool ValidSkin(SkinnedMeshRenderer skin)
    {
        if (skin.rootBone && IsExcluded(skin.rootBone)) return false;
        foreach (var bone in skin.bones) if (bone && IsExcluded(bone)) return false;
        return true;
    }
    /// <summary>
    /// A node is excluded when it lies under the removed accessory or its meshes, or outside both
    /// copy roots. It is also excluded when it or any ancestor below the visuals is a
    /// RectTransform, has a Camera or PlayerAvatar, or has a name containing an excluded part.
    /// </summary>
    private bool IsExcluded(Transform node)
    {
        if (removedCosmetic && Within(node, removedCosmetic)) return true;
        if (removedCosmeticMeshes.Any(root => Within(node, root))) return true;
        if (!Within(node, sourceVisuals) && !Within(node, replacementSource)) return true;
        for (var current = node; current && current != sourceVisuals; current = current.parent)
        {
            // HUD/nameplates may sit below the avatar; never treat UI, cameras or
            // player roots as avatar meshes.
            if (current is RectTransform || current.GetComponent<Camera>() || current.GetComponent<PlayerAvatar>()) return true;
            // Guard by node name as well as by component.
            foreach (var part in ExcludedNames)
                if (Contains(current.name, part)) return true;
        }
        return false;
    }
    /// <summary>
    /// Matched as case-insensitive substrings, so "Flashlight Mesh" is excluded and "equip" also
    /// matches "Equipment".
    /// </summary>
    private static readonly string[] ExcludedNames =
    {
        "grabber", "phys grab", "physgrab", "flashlight", "map tool", "maptool", "local shadow", "camera",
        "hud", "canvas", "world space ui", "nameplate", "name tag", "nametag", "inventory", "handheld", "held item",
        "helditem", "equip", "particle", "effect", "beam", "trail", "reaper"
    };
    private static bool Contains(string value, string part) => value.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
    /// <summary>
    /// A renderer belongs to a player if any ancestor, itself included, has a PlayerAvatar or
    /// PlayerAvatarVisuals. Such renderers are never hidden or restored here.
    /// </summary>
    private static bool IsPlayerRenderer(Renderer renderer)
    { return renderer.GetComponentInParent<PlayerAvatar>(true) || renderer.GetComponentInParent<PlayerAvatarVisuals>(true); }
    private static bool Within(Transform node, Transform root) => node && root && (node == root || node.IsChildOf(root));
    private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    /// <summary>
    /// A parent axis with magnitude .0001 or less gives 1, which avoids a division by near zero.
    /// </summary>
    private static float ScaleRatio(float desired, float parent) => Mathf.Abs(parent) > .0001f ? desired / parent : 1;
    private void OnEnable() { if (visualRoot) visualRoot.SetActive(true); }
    /// <summary>
    /// Disabling hides the flashlight and the root, but keeps every copy for the next enable.
    /// </summary>
    private void OnDisable() { Flashlight?.Hide(); if (visualRoot) visualRoot.SetActive(false); }
    private void OnDestroy() { Cleanup(); }
    /// <summary>
    /// Restores host renderers, destroys the echo root with all copies, the animator and renderers,
    /// and destroys the cloned materials. It then resets all pose and tell state. The variant seed
    /// and the warning flag are kept.
    /// </summary>
    public void Cleanup()
    {
        Flashlight?.Dispose(); Flashlight = null; flashlightVisible = false;
        foreach (var host in hostRenderers)
            if (host.Key && !IsPlayerRenderer(host.Key)) host.Key.forceRenderingOff = host.Value;
        hostRenderers.Clear();
        if (visualRoot) { visualRoot.SetActive(false); Release(visualRoot); }
        foreach (var material in materials.Values) Release(material);
        materials.Clear(); transforms.Clear(); bones.Clear(); locomotionPoses.Clear(); accessoryPoses.Clear(); accessoryActive.Clear(); renderers.Clear(); materialSlots.Clear(); propertyBlock = null;
        visualRoot = null; sourceVisuals = sourceMeshRoot = head = healthHide = null; healthHideCurve = null; healthHideLerp = 0; HealthGrabTarget = null; flashUntil = 0; NameAnchor = null; GripOrigin = null; gripPose = 0; gripping = false; animator = null; wasSprinting = wasDown = talking = false; rightArm = leftArm = null; playerMotion = null; removedCosmetic = replacementSource = null; CosmeticDifference = ""; face = null; poseConditions.Clear(); crouching = false; expression = 0; ownFlatBody = ownFlatHead = null; forceFlatHead = forceFlatBody = false; CosmeticResourcePath = ""; CosmeticSlot = -1; CosmeticChanges = 0; removedCosmeticMeshes.Clear(); fallen = false; velocity = lookPoint = Vector3.zero; speech = null; avatarScale = Vector3.one; speed = 0;
    }
    private static void Release(UnityEngine.Object owned)
    {
        if (!owned) return;
        // Destroy is deferred until the end of the frame in play mode. Outside play mode the
        // object is destroyed immediately.
        if (Application.isPlaying) UnityEngine.Object.Destroy(owned);
        else UnityEngine.Object.DestroyImmediate(owned);
    }

    /// <summary>
    /// Mirrors one source transform onto its copy. The source's local values are read only while it
    /// keeps its original parent; after reparenting or destruction the last values are held. The
    /// active state stays as captured at build time, except for the mesh root, which is kept
    /// active.
    /// </summary>
    private sealed class BoneCopy
    {
        public readonly Transform Source; public readonly Transform Target; public readonly Transform SourceParent;
        private Vector3 position; private Quaternion rotation; private Vector3 scale; private readonly bool active;
        public BoneCopy(Transform source, Transform target)
        { Source = source; Target = target; SourceParent = source.parent; position = source.localPosition; rotation = source.localRotation; scale = source.localScale; active = source.gameObject.activeSelf; }
        public void Apply(Transform meshRoot)
        {
            if (Source && Source.parent == SourceParent) { position = Source.localPosition; rotation = Source.localRotation; scale = Source.localScale; }
            var state = Source == meshRoot || active;
            if (Target.gameObject.activeSelf != state) Target.gameObject.SetActive(state);
            Target.localPosition = position; Target.localRotation = rotation; Target.localScale = scale;
        }
    }
    /// <summary>
    /// Links a source renderer to its copy, with the mesh and material count captured at build
    /// time.
    /// </summary>
    private sealed class RendererCopy
    {
        public readonly Renderer Source, Target; public readonly Mesh SourceMesh; public readonly int MaterialCount;
        public RendererCopy(Renderer source, Renderer target, Mesh mesh, int materialCount)
        { Source = source; Target = target; SourceMesh = mesh; MaterialCount = materialCount; }
    }
    /// <summary>
    /// Captures a reference transform's local pose once and writes it onto the target on each
    /// Apply.
    /// </summary>
    private sealed class RestPose
    {
        private readonly Transform target; private readonly Vector3 position; private readonly Quaternion rotation; private readonly Vector3 scale;
        public RestPose(Transform target, Transform reference)
        { this.target = target; position = reference.localPosition; rotation = reference.localRotation; scale = reference.localScale; }
        public void Apply() { target.localPosition = position; target.localRotation = rotation; target.localScale = scale; }
    }
}
