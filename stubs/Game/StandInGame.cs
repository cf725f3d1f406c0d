// Stand-in for the host game's own scene setup (managers, level, players, room): what tests and the example call to build a scene.
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;

public static partial class StandInGame
{
    static GameObject avatarPrefab;
    static PhysicMaterial moveMaterial, idleMaterial;

    // The game's managers for this scene (once per scene); the scene starts offline.
    public static void Boot()
    {
        if (GameManager.instance && RunManager.instance && LevelGenerator.Instance) return;
        // Photon PUN's PhotonNetwork has no StandInLeaveRoom; in PUN, leaving a room is a request
        // to the server that finishes later through callbacks, while this stub call is made as a
        // plain step before the managers are rebuilt.
        PhotonNetwork.StandInLeaveRoom();
        UnityEngine.AI.NavMesh.ClearWalkableAreas();
        Cursor.lockState = CursorLockMode.None;
        SemiFunc.StandInHeld.Clear();
        SemiFunc.StandInPressedFrame.Clear();
        RegisterPrefabs();
        var game = new GameObject("Game Managers");
        game.AddComponent<GameManager>();
        game.AddComponent<RunManager>();
        game.AddComponent<GameDirector>();
        game.AddComponent<EnemyDirector>();
        game.AddComponent<LevelGenerator>();
        game.AddComponent<AudioManager>();
        game.AddComponent<DataDirector>();
        game.AddComponent<SessionManager>();
        game.AddComponent<GameplayManager>();
        game.AddComponent<MetaManager>().cosmeticAssets.AddRange(cosmeticAssets);
        game.AddComponent<ProgressionManager>();
        game.AddComponent<Materials>();
        game.AddComponent<HUDCanvas>();
        game.AddComponent<CameraUtils>();
        var ui = new GameObject("World Space UI");
        ui.AddComponent<WorldSpaceUIParent>().playerNamePrefab = namePrefab;
    }

    static GameObject namePrefab;

    // A level of `rooms` 10 x 10 m rooms in a row along +z joined by doorways (room 0, at the origin, is the
    // truck). The generator starts on the next frame, builds it, then the enemy director picks its enemies.
    public static LevelGenerator GenerateLevel(int levelsCompleted = 1, int rooms = 4, bool gameplayLevel = true)
    {
        Boot();
        RunManager.instance.levelsCompleted = levelsCompleted;
        RunManager.instance.levelIsGameplay = gameplayLevel;
        var generator = LevelGenerator.Instance;
        generator.Request(rooms);
        if (!generator.Generated) StandIn.Step();
        return generator;
    }

    public static Vector3 RoomCenter(int room) => LevelGenerator.RoomCenter(room);

    // A solid wall (or any box) on the "Default" layer.
    public static GameObject AddWall(Vector3 center, Vector3 size)
    {
        Boot();
        return LevelGenerator.Instance.AddBox("Wall", center, size);
    }

    // Joins a room (offline until then); players added as remote ones join it with their own avatars.
    public static Room MakeMultiplayer(bool localIsMaster = true)
    {
        // Photon PUN has no StandInJoinRoom; its JoinRoom only sends a request and the room is
        // known later, in the OnJoinedRoom callback, whereas this stub returns the room at once,
        // so the avatars can be handed to the local player on the next line.
        var room = PhotonNetwork.StandInJoinRoom(localIsMaster);
        foreach (var avatar in PlayerAvatar.All.Where(a => a && a.standInLocal)) Own(avatar.gameObject, PhotonNetwork.LocalPlayer);
        return room;
    }

    // A player standing at position and looking along facing: the local one (with controller and camera), or a
    // remote player who joins the room (made multiplayer if needed) and owns the avatar.
    public static PlayerAvatar AddPlayer(Vector3 position, Vector3 facing, bool local = true, string name = null)
    {
        Boot();
        facing.y = 0f;
        var copy = Object.Instantiate(avatarPrefab, position, facing.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(facing) : Quaternion.identity);
        var avatar = copy.GetComponent<PlayerAvatar>();
        Player owner;
        if (local)
        {
            owner = PhotonNetwork.LocalPlayer;
            avatar.standInLocal = true;
            var controller = copy.AddComponent<PlayerController>();
            controller.playerAvatar = copy;
            controller.PhysicMaterialMove = moveMaterial;
            controller.PhysicMaterialIdle = idleMaterial;
            var view = avatar.localCamera.gameObject;
            view.tag = "MainCamera";
            view.AddComponent<Camera>();
            view.AddComponent<AudioListener>();
        }
        else
        {
            if (!PhotonNetwork.InRoom) MakeMultiplayer();
            // In Photon PUN a remote player only appears when another client joins the room; this
            // stub creates one locally by nickname and returns it at once, ready to own the
            // avatar.
            owner = PhotonNetwork.StandInAddRemotePlayer(name ?? "Player " + (PhotonNetwork.PlayerList.Length + 1));
        }
        if (PhotonNetwork.InRoom) Own(copy, owner);
        avatar.playerName = name ?? owner.NickName;
        copy.name = "PlayerAvatar - " + avatar.playerName;
        copy.SetActive(true);
        return avatar;
    }

    // The local player presses a game input (down on the next frame) or holds/releases it.
    public static void PressInput(InputKey key) => SemiFunc.StandInPressedFrame[key] = Time.frameCount + 1;
    public static void HoldInput(InputKey key, bool held)
    {
        if (held) SemiFunc.StandInHeld.Add(key); else SemiFunc.StandInHeld.Remove(key);
    }

    static void Own(GameObject avatar, Player owner)
    {
        foreach (var view in avatar.GetComponentsInChildren<PhotonView>(true)) view.StandInSetOwner(owner);
    }

    static Transform Part(Transform parent, string name, Vector3 localPosition, bool active = true)
    {
        var part = new GameObject(name).transform;
        part.gameObject.layer = parent.gameObject.layer;
        part.SetParent(parent, false);
        part.localPosition = localPosition;
        part.gameObject.SetActive(active);
        return part;
    }

    static MeshRenderer Mesh(Transform part, Material material)
    {
        part.gameObject.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = part.name };
        var renderer = part.gameObject.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        return renderer;
    }

    static Material Material(string name, params string[] properties)
    {
        // Unity's Material has no public parameterless constructor and needs a shader or another
        // material to copy; in this stub a material is made from its name alone, and each listed
        // property is set to zero.
        var material = new Material { name = name };
        foreach (var property in properties) material.SetFloat(property, 0f);
        return material;
    }

    static Sound SilentSound(string name) => new() { Sounds = new[] { AudioClip.Create(name, 4410, 1, 44100, false) } };

    // The prefabs the game ships as resources: the player avatar (with its tumble), the name label and a few head cosmetics.
    static void RegisterPrefabs()
    {
        if (avatarPrefab) return;
        moveMaterial = new PhysicMaterial { name = "Player Move" };
        idleMaterial = new PhysicMaterial { name = "Player Idle" };
        int player = LayerMask.NameToLayer("Player");

        var root = new GameObject("PlayerAvatar") { layer = player };
        root.SetActive(false);
        var t = root.transform;
        var avatar = root.AddComponent<PlayerAvatar>();
        avatar.photonView = root.AddComponent<PhotonView>();
        var body = root.AddComponent<Rigidbody>();
        body.isKinematic = true;
        body.useGravity = false;
        body.constraints = RigidbodyConstraints.FreezeRotation;
        var capsule = root.AddComponent<CapsuleCollider>();
        capsule.center = new Vector3(0f, 0.9f, 0f);
        capsule.height = 1.8f;
        capsule.radius = 0.3f;
        avatar.playerHealth = root.AddComponent<PlayerHealth>();
        avatar.playerHealth.hurtOther = SilentSound("Player Hurt Other");
        avatar.landSound = SilentSound("Player Land");
        avatar.RoomVolumeCheck = root.AddComponent<RoomVolumeCheck>();
        avatar.localCamera = Part(t, "Local Camera", new Vector3(0f, 1.5f, 0f)).gameObject.AddComponent<PlayerLocalCamera>();

        var grabber = avatar.physGrabber = root.AddComponent<PhysGrabber>();
        grabber.playerAvatar = avatar;
        grabber.physGrabPoint = Part(t, "Phys Grab Point", Vector3.zero);
        var beam = Part(t, "Phys Grab Beam", Vector3.zero).gameObject.AddComponent<PhysGrabBeam>();
        beam.lineRenderer = beam.gameObject.AddComponent<LineRenderer>();
        beam.lineRenderer.sharedMaterial = Material("Phys Grab Beam");
        beam.lineRenderer.enabled = false;

        // Visuals: mesh root > lean > tilt > legs / body top > arms, health bar, head (face, cosmetic slots).
        var visualsObject = Part(t, "Player Visuals", Vector3.zero);
        visualsObject.gameObject.layer = LayerMask.NameToLayer("PlayerVisuals");
        var visuals = avatar.playerAvatarVisuals = visualsObject.gameObject.AddComponent<PlayerAvatarVisuals>();
        // Unity's RuntimeAnimatorController has no public layerCount, and Unity builds controllers
        // as assets rather than with new; this stub creates one directly and sets its number of
        // layers.
        visualsObject.gameObject.AddComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController { name = "Player Avatar Controller", layerCount = 3 };
        var skin = Material("Player Avatar - Body", "_ColorOverlay", "_ColorOverlayAmount");
        var meshRoot = Part(visualsObject, "ANIM BOT", Vector3.zero);
        visuals.meshParent = meshRoot.gameObject;
        visuals.leanTransform = Part(meshRoot, "Lean", Vector3.zero);
        visuals.tiltTransform = Part(visuals.leanTransform, "Tilt", Vector3.zero);
        visuals.legTwistTransform = Part(visuals.tiltTransform, "Leg Twist", Vector3.zero);
        Mesh(Part(visuals.legTwistTransform, "Legs", new Vector3(0f, 0.45f, 0f)), skin);
        visuals.bodyTopUpTransform = Part(visuals.tiltTransform, "Body Top Up", new Vector3(0f, 0.9f, 0f));
        visuals.bodyTopSideTransform = Part(visuals.bodyTopUpTransform, "Body Top Side", Vector3.zero);
        var top = visuals.bodyTopSideTransform;
        // The body is skinned to the tilt, body-top and head bones.
        var bodySkin = Part(meshRoot, "Body", Vector3.zero).gameObject.AddComponent<SkinnedMeshRenderer>();
        bodySkin.sharedMesh = new Mesh { name = "Body" };
        bodySkin.sharedMaterial = skin;
        bodySkin.rootBone = visuals.tiltTransform;
        bodySkin.localBounds = new Bounds(new Vector3(0f, 0.9f, 0f), new Vector3(0.7f, 1.8f, 0.5f));
        visuals.bodyTopFlatTransform = Part(top, "Body Top Flat", new Vector3(0f, 0.3f, 0f), false);
        var healthHide = Part(top, "Health Hide", new Vector3(0f, 0.25f, 0.2f));
        var healthMaterial = Material("Player Avatar - Health", "_OffsetX", "_AlbedoColor", "_EmissionColor");
        Mesh(Part(healthHide, "Health", Vector3.zero), healthMaterial);
        Part(healthHide, "Health Grab Target", Vector3.zero);
        var rightArm = visualsObject.gameObject.AddComponent<PlayerAvatarRightArm>();
        rightArm.rightArmTransform = Part(top, "Arm Right", new Vector3(0.3f, 0.35f, 0f));
        Mesh(Part(rightArm.rightArmTransform, "Arm Right Mesh", new Vector3(0f, -0.25f, 0f)), skin);
        rightArm.grabberTransformTarget = Part(rightArm.rightArmTransform, "Grab Target", new Vector3(0f, -0.5f, 0f));
        rightArm.grabberPose = new Vector3(-80f, 0f, 0f);
        var leftArm = visualsObject.gameObject.AddComponent<PlayerAvatarLeftArm>();
        leftArm.leftArmTransform = Part(top, "Arm Left", new Vector3(-0.3f, 0.35f, 0f));
        Mesh(Part(leftArm.leftArmTransform, "Arm Left Mesh", new Vector3(0f, -0.25f, 0f)), skin);
        leftArm.flashlightPose = new Vector3(-60f, 0f, 0f);
        var head = visuals.headUpTransform = Part(top, "Head Up", new Vector3(0f, 0.5f, 0f));
        visuals.headSideTransform = Part(head, "Head Side", Vector3.zero);
        bodySkin.bones = new[] { visuals.tiltTransform, visuals.bodyTopUpTransform, top, head, visuals.headSideTransform };
        var face = visuals.headSideTransform;
        Mesh(Part(face, "Head", new Vector3(0f, 0.15f, 0f)), skin);
        visuals.headBottomFlatTransform = Part(face, "Head Bottom Flat", Vector3.zero, false);
        visuals.headLookAtTransform = Part(face, "Head Look At", new Vector3(0f, 0.1f, 0.15f));
        visualsObject.gameObject.AddComponent<PlayerAvatarTalkAnimation>().objectToRotate = Part(face, "Mouth", new Vector3(0f, 0.05f, 0.15f)).gameObject;

        var expression = visualsObject.gameObject.AddComponent<PlayerExpression>();
        foreach (var side in new[] { "Left", "Right" })
        {
            var eye = Part(face, "Eye " + side, new Vector3(side == "Left" ? -0.08f : 0.08f, 0.15f, 0.15f));
            var lid = Part(eye, "Eyelid " + side, Vector3.zero, false);
            Mesh(Part(lid, "Eyelid Mesh", Vector3.zero), skin);
            var pupil = Part(eye, "Pupil " + side, Vector3.zero);
            Mesh(Part(pupil, "Pupil Mesh", Vector3.zero), skin);
            Transform X(string n) => Part(lid, n + " X", Vector3.zero);
            Transform Z(string n) => Part(lid, n + " Z", Vector3.zero);
            if (side == "Left")
            {
                expression.eyelidLeft = lid.gameObject; expression.eyelidLeftScale = lid;
                expression.leftUpperEyelidRotationX = X("Upper"); expression.leftLowerEyelidRotationX = X("Lower");
                expression.leftUpperEyeLidRotationZ = Z("Upper"); expression.leftLowerEyelidRotationZ = Z("Lower");
                expression.pupilLeftScale = pupil; expression.pupilLeftRotationOffset = eye;
            }
            else
            {
                expression.eyelidRight = lid.gameObject; expression.eyelidRightScale = lid;
                expression.rightUpperEyelidRotationX = X("Upper"); expression.rightLowerEyelidRotationX = X("Lower");
                expression.rightUpperEyelidRotationZ = Z("Upper"); expression.rightLowerEyelidRotationZ = Z("Lower");
                expression.pupilRightScale = pupil; expression.pupilRightRotationOffset = eye;
            }
        }
        for (int i = 0; i < 7; i++)
        {
            var preset = new ExpressionSettings();
            foreach (var eye in new[] { preset.leftEye, preset.rightEye })
            {
                eye.upperLidClosedPercent = eye.upperLidAngle = i * 5f;
                eye.lowerLidClosedPercent = eye.lowerLidAngle = i * 2f;
                eye.pupilSize = 1f + i * 0.05f;
            }
            expression.expressions.Add(preset);
        }

        var cosmetics = visuals.playerCosmetics = visualsObject.gameObject.AddComponent<PlayerCosmetics>();
        foreach (var (slot, name, at) in new[] { (0, "Hat", new Vector3(0f, 0.35f, 0f)), (18, "Eyewear", new Vector3(0f, 0.15f, 0.17f)), (32, "Face Bottom", new Vector3(0f, 0f, 0.17f)) })
            cosmetics.cosmeticParents.Add(new PlayerCosmetics.CosmeticParent { cosmeticType = (SemiFunc.CosmeticType)slot, parent = Part(face, "Cosmetic Parent " + name, at), resetTransform = true });

        var flashlight = Part(t, "Flashlight", new Vector3(-0.3f, 1f, 0.3f)).gameObject.AddComponent<FlashlightController>();
        flashlight.FollowTransformClient = Part(leftArm.leftArmTransform, "Flashlight Follow", new Vector3(0f, -0.5f, 0.1f));
        flashlight.mesh = Mesh(Part(flashlight.transform, "Flashlight Mesh", Vector3.zero), Material("Flashlight"));
        flashlight.spotlight = Part(flashlight.transform, "Spotlight", new Vector3(0f, 0f, 0.15f)).gameObject.AddComponent<Light>();
        flashlight.spotlight.type = LightType.Spot;
        leftArm.flashlightController = flashlight;

        var healthGrab = Part(t, "Health Grab", new Vector3(0f, 1.35f, 0.2f)).gameObject.AddComponent<PlayerHealthGrab>();
        healthGrab.playerAvatar = avatar;
        healthGrab.hideCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f));

        // The tumble: its own body and ball collider (off while standing) and a hurt collider for a player's Q.
        var tumbleObject = Part(t, "Player Tumble", new Vector3(0f, 0.45f, 0f));
        var tumble = avatar.tumble = tumbleObject.gameObject.AddComponent<PlayerTumble>();
        tumble.playerAvatar = avatar;
        var tumbleBody = tumbleObject.gameObject.AddComponent<Rigidbody>();
        tumbleBody.isKinematic = true;
        tumbleBody.drag = tumbleBody.angularDrag = 1f;
        var ball = tumbleObject.gameObject.AddComponent<SphereCollider>();
        ball.radius = 0.45f;
        ball.sharedMaterial = new PhysicMaterial { name = "Player Tumble" };
        var hurtObject = Part(tumbleObject, "Hurt Collider", Vector3.zero, false);
        var hurtBox = hurtObject.gameObject.AddComponent<BoxCollider>();
        hurtBox.size = new Vector3(1.2f, 1.2f, 1.2f);
        hurtBox.isTrigger = true;
        tumble.hurtCollider = hurtObject.gameObject.AddComponent<HurtCollider>();
        tumble.hurtCollider.playerLogic = false;
        tumble.hurtCollider.enemyLogic = true;

        var voice = Part(t, "Voice Chat", new Vector3(0f, 1.5f, 0f)).gameObject;
        voice.AddComponent<PhotonView>();
        voice.AddComponent<AudioSource>();
        voice.AddComponent<PlayerVoiceChat>();

        avatarPrefab = root;
        // Unity's Resources class has no Register; in Unity only assets placed in a Resources
        // folder at build time can be loaded by path. Here the prefab built at runtime is added
        // under that path.
        Resources.Register("PlayerAvatar", root);
        Resources.Register("Player Tumble", tumbleObject.gameObject);

        namePrefab = new GameObject("Player Name", typeof(RectTransform));
        namePrefab.SetActive(false);
        namePrefab.AddComponent<WorldSpaceUIPlayerName>().text = namePrefab.AddComponent<TextMeshProUGUI>();
        namePrefab.SetActive(true);
        StandIn.MakeAsset(namePrefab);

        RegisterCosmetics();
    }
}
