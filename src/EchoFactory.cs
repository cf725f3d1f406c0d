/*
 * Builds the Echo enemy prefab once and registers it with REPOLib. Register creates a hidden,
 * inactive, persistent storage object and builds the prefab hierarchy under it with BuildTemplate.
 * It then creates an EnemySetup with a rarity preset and lets EchoNaturalSpawnFilter configure it.
 * Setup and prefab are wrapped in an EnemyContent and registered, the result is checked, and
 * EchoPrefabCache.Restore runs last. BuildTemplate assembles a root with the enemy parent and a
 * networked body carrying the game's enemy state components, physics, navigation, two grab
 * hitboxes, head audio and the Echo behaviours.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using Photon.Pun;
using REPOLib.Objects.Sdk;
using REPOLib.Modules;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

namespace RepoEnemyMod;

public static class EchoFactory
{
    /// <summary>
    /// Inactive parent for the template, so the prefab's components do not wake while it sits in
    /// memory.
    /// </summary>
    static GameObject storage;
    public static EnemySetup Setup { get; private set; }
    public static GameObject Prefab { get; private set; }

    public static void Register()
    {
        // Unity's bool conversion treats a destroyed prefab as missing, so Register builds again
        // only when Prefab is null or destroyed.
        if (Prefab) return;

        // Keep the template inactive and protected from scene cleanup.
        storage = new GameObject("Echo Prefab Storage") { hideFlags = HideFlags.HideAndDontSave };
        // Storage is deactivated before BuildTemplate because BuildTemplate throws if its storage
        // is active in the hierarchy.
        storage.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(storage);
        Prefab = BuildTemplate(storage.transform);
        Setup = ScriptableObject.CreateInstance<EnemySetup>();
        Setup.name = "Enemy - Echo";
        Setup.rarityPreset = ScriptableObject.CreateInstance<RarityPreset>();
        Setup.rarityPreset.name = "Echo rarity";
        // The spawn filter configures the setup before registration, so registration sees its
        // settings.
        EchoNaturalSpawnFilter.ConfigureSetup(Setup);

        EnemyContent content = ScriptableObject.CreateInstance<EnemyContent>();
        content.name = "Echo";
        // REPOLib persists enemies through this nonpublic content field.
        AccessTools.Field(typeof(EnemyContent), "_setup").SetValue(content, Setup);
        content.SpawnObjects.Add(Prefab);
        Enemies.RegisterEnemy(content);
        // Registration must have filled in exactly one spawn object.
        if (Setup.spawnObjects == null || Setup.spawnObjects.Count != 1)
        {
            // Prefab is already assigned at this point, so a later Register call returns at the
            // guard rather than retrying.
            throw new InvalidOperationException("REPOLib did not register Echo.");
        }
        // Restore runs only after the spawn-object check has passed.
        EchoPrefabCache.Restore();
    }

    /// <summary>
    /// The storage transform must be inactive in the hierarchy, otherwise this throws
    /// ArgumentException. The returned root is active itself but stays inactive in the hierarchy
    /// under that storage.
    /// </summary>
    public static GameObject BuildTemplate(Transform inactiveStorage)
    {
        if (inactiveStorage.gameObject.activeInHierarchy) throw new ArgumentException("Template storage must be inactive.");

        GameObject root = new GameObject("Echo");
        // Build the complete prefab while it is inactive.
        root.SetActive(false);
        root.transform.SetParent(inactiveStorage, false);
        // The parent view observes only EnemyParent and sends only when its data changes.
        PhotonView parentView = root.AddComponent<PhotonView>();
        EnemyParent parent = root.AddComponent<EnemyParent>();
        parent.enemyName = "Echo";
        parent.difficulty = EnemyParent.Difficulty.Difficulty2;
        // Spawned and despawned time ranges are 120 to 180 and 45 to 75, each written with minimum
        // before maximum.
        parent.SpawnedTimeMin = 120f;
        parent.SpawnedTimeMax = 180f;
        parent.DespawnedTimeMin = 45f;
        parent.DespawnedTimeMax = 75f;
        parentView.ObservedComponents = new List<Component> { parent };
        parentView.Synchronization = ViewSynchronization.UnreliableOnChange;

        GameObject body = new GameObject("Echo Body");
        body.transform.SetParent(root.transform, false);
        body.layer = LayerMask.NameToLayer("Enemy");
        body.tag = "Enemy";
        // EnemyParent is pointed at this body as the object it toggles.
        parent.EnableObject = body;
        PhotonView bodyView = body.AddComponent<PhotonView>();
        Enemy gameEnemy = body.AddComponent<Enemy>();
        gameEnemy.Type = EnemyType.Medium;
        gameEnemy.SightingStinger = false;
        gameEnemy.EnemyNearMusic = false;
        Transform head = new GameObject("Head").transform;
        head.SetParent(body.transform, false);
        // The head sits 1.35 above the body origin and serves as centre, kill look-at point and
        // audio source.
        head.localPosition = Vector3.up * 1.35f;
        gameEnemy.CenterTransform = head;
        gameEnemy.KillLookAtTransform = head;
        EnemyStateSpawn spawn = body.AddComponent<EnemyStateSpawn>();
        // Every UnityEvent on the stock components gets an empty instance here instead of being
        // left unset.
        spawn.OnSpawn = new UnityEvent();
        EnemyStateDespawn despawn = body.AddComponent<EnemyStateDespawn>();
        despawn.ChaseDespawn = false;
        despawn.StuckDespawn = false;
        despawn.OnDespawn = new UnityEvent();
        EnemyStateStunned stunned = body.AddComponent<EnemyStateStunned>();
        stunned.onStunnedStart = new UnityEvent();
        stunned.onStunnedEnd = new UnityEvent();
        EnemyHealth health = body.AddComponent<EnemyHealth>();
        health.health = 80;
        health.objectHurt = true;
        health.onHurt = new UnityEvent();
        health.onDeath = new UnityEvent();
        health.onDeathStart = new UnityEvent();
        health.onObjectHurt = new UnityEvent();
        // Health is 80, and spawnValuable is turned on for this enemy.
        health.spawnValuable = true;
        GameObject collision = new GameObject("Echo Collision");
        collision.transform.SetParent(body.transform, false);
        collision.layer = LayerMask.NameToLayer("Player");
        collision.tag = "Enemy";
        CapsuleCollider capsule = collision.AddComponent<CapsuleCollider>();
        // With centre 0.9 and height 1.8, the capsule spans from the body origin up to 1.8, with a
        // 0.32 radius.
        capsule.center = new Vector3(0f, 0.9f, 0f);
        capsule.height = 1.8f;
        capsule.radius = 0.32f;
        Rigidbody rb = body.AddComponent<Rigidbody>();
        rb.mass = 2f;
        rb.angularDrag = 1f;
        // The body rigidbody starts kinematic with rotation frozen, so physics does not move or
        // spin it until it becomes non-kinematic.
        rb.isKinematic = true;
        rb.constraints = RigidbodyConstraints.FreezeRotation;
        rb.interpolation = RigidbodyInterpolation.Interpolate;
        rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
        NavMeshAgent agent = body.AddComponent<NavMeshAgent>();
        agent.enabled = false; // native navigation is valid only on the master client
        agent.radius = 0.3f;
        agent.height = 1.7f;
        agent.baseOffset = 0f;
        agent.speed = 1.6f;
        agent.acceleration = 5f;
        agent.angularSpeed = 240f;
        agent.stoppingDistance = 0.35f;
        agent.autoTraverseOffMeshLink = false;
        // With updatePosition and updateRotation off, the agent does not write the body's
        // transform itself.
        agent.updatePosition = false;
        agent.updateRotation = false;
        body.AddComponent<EchoMotor>();
        body.AddComponent<EchoDoors>();
        body.AddComponent<EchoObjectDamage>();
        body.AddComponent<EchoCartTheft>();
        GameObject tumbleGrab = new GameObject("Echo Tumble Grab");
        tumbleGrab.transform.SetParent(body.transform, false);
        tumbleGrab.layer = LayerMask.NameToLayer("StaticGrabObject");
        tumbleGrab.tag = "Phys Grab Object";
        SphereCollider tumbleHitbox = tumbleGrab.AddComponent<SphereCollider>();
        tumbleHitbox.radius = 0.37f;
        // The tumble hitbox starts disabled, and the body's StaticGrabObject uses the body
        // transform as its collider transform.
        tumbleHitbox.enabled = false;
        StaticGrabObject grab = body.AddComponent<StaticGrabObject>();
        grab.colliderTransform = body.transform;
        body.AddComponent<EchoTumbleGrab>();
        GameObject healthGrab = new GameObject("Echo Health Grab");
        healthGrab.transform.SetParent(body.transform, false);
        healthGrab.layer = LayerMask.NameToLayer("StaticGrabObject");
        healthGrab.tag = "Phys Grab Object";
        // The health grab has its own PhotonView with synchronization off and a kinematic
        // rigidbody without gravity.
        PhotonView healthGrabView = healthGrab.AddComponent<PhotonView>();
        healthGrabView.Synchronization = ViewSynchronization.Off;
        Rigidbody healthRigidbody = healthGrab.AddComponent<Rigidbody>();
        healthRigidbody.isKinematic = true;
        healthRigidbody.useGravity = false;
        BoxCollider hitbox = healthGrab.AddComponent<BoxCollider>();
        hitbox.size = new Vector3(0.3523f, 0.1102f, 0.1162f);
        // This box starts disabled. EchoHealthGrab enables it only while its grab target is
        // available.
        hitbox.enabled = false;
        StaticGrabObject healthStaticGrab = healthGrab.AddComponent<StaticGrabObject>();
        healthStaticGrab.colliderTransform = healthGrab.transform;
        healthGrab.AddComponent<EchoHealthGrab>();

        // Audio originates from the head
        var audio = head.gameObject.AddComponent<AudioSource>();
        audio.playOnAwake = false;
        audio.spatialBlend = 1f;
        audio.minDistance = 1.5f;
        audio.maxDistance = 16f;
        audio.rolloffMode = AudioRolloffMode.Linear;
        body.AddComponent<EchoDamageFeedback>();
        body.AddComponent<EchoEnemyReactions>();
        body.AddComponent<EchoFloaterVictim>();
        EchoController controller = body.AddComponent<EchoController>();
        body.AddComponent<EchoMonsterTactics>();
        root.AddComponent<EchoRebirth>();
        // The body view observes both the Enemy and the EchoController and sends only on change.
        bodyView.ObservedComponents = new List<Component> { gameEnemy, controller };
        bodyView.Synchronization = ViewSynchronization.UnreliableOnChange;
        // Activating the root keeps it inactive in the hierarchy because its storage parent is
        // inactive, so its components do not wake yet.
        root.SetActive(true);

        return root;
    }
}
