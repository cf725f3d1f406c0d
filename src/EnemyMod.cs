/*
 * Adds a custom enemy to the game through a BepInEx plugin and Harmony patches. EnemyMod.Awake
 * binds the config, registers the enemy, builds a persistent session object and applies every
 * patch in the assembly. The session object's Update and OnGUI then advertise this plugin's
 * version to Photon peers and run the manual spawn hotkey. At each level generation the
 * AmountSetup prefix writes the config into the Echo setup and places it in at most one difficulty
 * pool. GetEnemy, SpawnEnemy and the catalogue patches then decide whether Echo is replaced,
 * spawned or listed. EchoTumbleGrab lets players drag a tumbling Echo, with the host applying the
 * spring forces.
 */
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Realtime;
using REPOLib.Modules;
using UnityEngine;
using Random = UnityEngine.Random;

namespace RepoEnemyMod;

/// <summary>
/// Runs after every EnemyRobe.StateAttack call and passes that instance to EchoRobeAttack.Finish.
/// </summary>
[HarmonyPatch(typeof(EnemyRobe), "StateAttack")]
internal static class EchoRobeAttackRecovery
{
    static void Postfix(EnemyRobe __instance)
    {
        EchoRobeAttack.Finish(__instance);
    }
}

internal static class EchoRooms
{
    /// <summary>
    /// Probes a sphere of radius 0.2 centred 0.9 above the given feet position, on the RoomVolume
    /// layer with trigger colliders included. It maps each hit collider to its parent RoomVolume
    /// and drops colliders that have none. Distinct removes repeats, so a volume made of several
    /// colliders appears once; with no hits the result is an empty array.
    /// </summary>
    internal static RoomVolume[] At(Vector3 feet)
    {
        return Physics
            .OverlapSphere(
                feet + Vector3.up * 0.9f,
                0.2f,
                LayerMask.GetMask("RoomVolume"),
                QueryTriggerInteraction.Collide
            )
            .Select(collider => collider.GetComponentInParent<RoomVolume>())
            .Where(room => room)
            .Distinct()
            .ToArray();
    }
}


[HarmonyPatch(typeof(Enemies), "SpawnEnemy")]
internal static class EchoSpawn
{
    /// <summary>
    /// Lets the stock SpawnEnemy run for every other setup by returning true. For Echo it always
    /// returns false, so the stock method never runs and this prefix does the whole spawn.
    /// </summary>
    [HarmonyPrefix]
    static bool Prefix(
        EnemySetup enemySetup,
        Vector3 position,
        Quaternion rotation,
        bool spawnDespawned,
        ref List<EnemyParent> __result
    )
    {
        if (enemySetup != EchoFactory.Setup)
        {
            return true;
        }

        // Set before any early return, because skipping the original would otherwise leave the
        // caller a null list instead of an empty one.
        __result = [];
        // Spawns only on a generated level, only on the host or in singleplayer, and only while
        // every peer reports the same plugin version; otherwise the result stays empty.
        if (
            !GameManager.instance
            || !LevelGenerator.Instance
            || !LevelGenerator.Instance.Generated
            || !SemiFunc.RunIsLevel()
            || !SemiFunc.IsMasterClientOrSingleplayer()
            || !EchoPeers.AllReady()
        )
        {
            return false;
        }

        // The try/finally guarantees EnemiesSpawnedRemoveEnd pairs with this Start call even when
        // the spawn returns null or throws.
        RunManager.instance.EnemiesSpawnedRemoveStart();
        try
        {
            EchoPrefabCache.Restore();
            // Uses only the first spawn object and passes the active flag (the inverse of
            // spawnDespawned) and the position as instantiation data.
            var spawned = NetworkPrefabs.SpawnNetworkPrefab(
                enemySetup.spawnObjects[0],
                position,
                rotation,
                0,
                new object[] { !spawnDespawned, position }
            );
            if (!spawned)
            {
                return false;
            }
            var parent = spawned.GetComponent<EnemyParent>();
            // includeInactive true finds the controller even when its child object is inactive; it
            // receives the same position and active flag as the instantiation data.
            spawned.GetComponentInChildren<EchoController>(true).ManualPosition(position, !spawnDespawned);
            // Sets the fields by name through reflection, marking the parent as already set up and
            // as having used its first spawn point. FirstSpawnPointAdd then registers it with the
            // director.
            AccessTools.Field(typeof(EnemyParent), "SetupDone").SetValue(parent, true);
            AccessTools
                .Field(typeof(EnemyParent), "firstSpawnPointUsed")
                .SetValue(parent, true);
            spawned.GetComponentInChildren<Enemy>(true).EnemyTeleported(position);
            EnemyDirector.instance.FirstSpawnPointAdd(parent);
            __result.Add(parent);
            EnemyMod.Log.LogInfo($"Echo spawned at requested position {position}");
        }
        finally
        {
            RunManager.instance.EnemiesSpawnedRemoveEnd();
        }
        return false;
    }
}

/// <summary>
/// Runs before every AmountSetup, so config edits take effect on the next level generation.
/// </summary>
[HarmonyPatch(typeof(EnemyDirector), "AmountSetup")]
internal static class EchoNaturalSpawnFilter
{
    /// <summary>
    /// Bound lazily by ConfigureSetup and null until its first call; EligibleNow falls back to the
    /// defaults while they are null.
    /// </summary>
    static ConfigEntry<int> minimumSpawnLevel;
    static ConfigEntry<float> naturalSpawnWeight;

    internal static void ConfigureSetup(EnemySetup setup)
    {
        var configFile = EnemyMod.NaturalSpawns.ConfigFile;
        // ??= binds each entry only once; later calls reuse the same entry and only reread its
        // current Value.
        minimumSpawnLevel ??= configFile.Bind(
            "Spawning",
            "MinimumSpawnLevel",
            EchoSpawnPolicy.DefaultMinimumLevel,
            new ConfigDescription(
                "First displayed level where Echo can be selected naturally. Applies on the next level generation.",
                new AcceptableValueRange<int>(1, int.MaxValue)
            )
        );
        naturalSpawnWeight ??= configFile.Bind(
            "Spawning",
            "NaturalSpawnWeight",
            EchoSpawnPolicy.DefaultRelativeWeight,
            new ConfigDescription(
                "Relative selection weight, not a percentage or guaranteed spawn. Previously 35. Zero disables natural Echo selection. Applies on the next level generation.",
                new AcceptableValueRange<float>(0f, 100f)
            )
        );

        // RelativeWeight clamps the weight to 0–100, and the displayed level converts to completed
        // levels; for example, MinimumSpawnLevel 2 gives levelsCompletedMin 1.
        setup.rarityPreset.chance = EchoSpawnPolicy.RelativeWeight(naturalSpawnWeight.Value);
        setup.levelsCompletedCondition = true;
        setup.levelsCompletedMin = EchoSpawnPolicy.MinimumCompletedLevels(minimumSpawnLevel.Value);
        setup.levelsCompletedMax = 0;
    }

    /// <summary>
    /// Returns false when GameManager or RunManager is absent. It can be called from the GetEnemy
    /// postfix before ConfigureSetup has bound anything, hence the null-conditional reads with
    /// default values.
    /// </summary>
    internal static bool EligibleNow()
    {
        if (!GameManager.instance || !RunManager.instance)
        {
            return false;
        }

        return EchoSpawnPolicy.Eligible(
            EnemyMod.NaturalSpawns.Value,
            EchoPeers.AllReady(),
            SemiFunc.RunIsLevel(),
            SemiFunc.IsMasterClientOrSingleplayer(),
            RunManager.instance.levelsCompleted,
            minimumSpawnLevel?.Value ?? EchoSpawnPolicy.DefaultMinimumLevel,
            naturalSpawnWeight?.Value ?? EchoSpawnPolicy.DefaultRelativeWeight
        );
    }

    [HarmonyPrefix]
    static void Prefix(EnemyDirector __instance)
    {
        var echo = EchoFactory.Setup;
        if (!echo)
        {
            return;
        }

        ConfigureSetup(echo);

        // Both counts stay 0 when ineligible, and SelectPool ignores them in that case anyway.
        int difficulty1Slots = 0;
        int difficulty2Slots = 0;
        var eligible = EligibleNow();
        if (eligible)
        {
            float multiplier2 = SemiFunc.RunGetDifficultyMultiplier2();
            // When multiplier2 is positive, the second curve of each pair is evaluated at
            // multiplier2; otherwise the first curve is evaluated at multiplier1. The int cast
            // truncates, so a curve value of 1.8 gives 1 slot and 0.9 gives 0.
            float multiplier = multiplier2 > 0f
                ? multiplier2
                : SemiFunc.RunGetDifficultyMultiplier1();
            difficulty1Slots = (int)(multiplier2 > 0f
                ? __instance.amountCurve1_2
                : __instance.amountCurve1_1).Evaluate(multiplier);
            difficulty2Slots = (int)(multiplier2 > 0f
                ? __instance.amountCurve2_2
                : __instance.amountCurve2_1).Evaluate(multiplier);
        }

        // Clear all pools even when unavailable; disabling/eligibility changes must be reversible.
        EchoSpawnPolicy.ApplyToPools(
            echo,
            __instance.enemiesDifficulty1,
            __instance.enemiesDifficulty2,
            __instance.enemiesDifficulty3,
            EchoSpawnPolicy.SelectPool(eligible, difficulty1Slots, difficulty2Slots)
        );
    }
}

[HarmonyPatch(typeof(EnemyDirector), "GetEnemy")]
internal static class EchoQueuedSpawnFilter
{
    /// <summary>
    /// Created on first use and reused for every later substitution.
    /// </summary>
    static EnemySetup emptySlot;

    /// <summary>
    /// Eligibility is checked again at selection time because it can change after AmountSetup, for
    /// example when a peer joins without the matching version. An ineligible Echo pick becomes a
    /// setup with no spawn objects.
    /// </summary>
    [HarmonyPostfix]
    static void Postfix(ref EnemySetup __result)
    {
        if (__result != EchoFactory.Setup || EchoNaturalSpawnFilter.EligibleNow())
        {
            return;
        }

        if (!emptySlot)
        {
            emptySlot = ScriptableObject.CreateInstance<EnemySetup>();
            emptySlot.name = "Echo unavailable";
            emptySlot.spawnObjects = [];
        }
        __result = emptySlot;
    }
}

internal static class EchoPeers
{
    internal const string Key = "Echo.Version";

    /// <summary>
    /// Always true in singleplayer and false when multiplayer is not in a room. Otherwise every
    /// player in PlayerList must carry a string under Key that equals PluginVersion exactly; a
    /// missing property or a different version makes it false.
    /// </summary>
    internal static bool AllReady()
    {
        if (GameManager.Multiplayer() == false)
        {
            return true;
        }
        if (PhotonNetwork.InRoom == false)
        {
            return false;
        }
        return PhotonNetwork.PlayerList.All(player =>
            player.CustomProperties[Key] is string version && version == EnemyMod.PluginVersion
        );
    }

    /// <summary>
    /// Called every frame from RuntimeUpdate. It writes the property only when it is missing or
    /// different, so SetCustomProperties is not sent each frame. InRoom is checked first, so the
    /// local player's properties are read only inside a room.
    /// </summary>
    internal static void Advertise()
    {
        if (!GameManager.instance || !RunManager.instance || !LevelGenerator.Instance)
        {
            return;
        }
        var local = PhotonNetwork.LocalPlayer;
        if (
            PhotonNetwork.InRoom
            && (local.CustomProperties[Key] is not string version
                || version != EnemyMod.PluginVersion)
        )
        {
            local.SetCustomProperties(new Hashtable { [Key] = EnemyMod.PluginVersion });
        }
    }
}

[HarmonyPatch(typeof(Enemies), "get_AllEnemies")]
internal static class EchoSpawnCatalog
{
    [HarmonyPostfix]
    static void Postfix(ref IReadOnlyList<EnemySetup> __result)
    {
        var echo = EchoFactory.Setup;
        if (!echo)
        {
            return;
        }
        __result = EchoSpawnPolicy.WithManualSpawn(__result, echo);
    }
}

internal static class EchoSpawnPolicy
{
    internal const int DefaultMinimumLevel = 2;
    internal const float DefaultRelativeWeight = 70f;

    /// <summary>
    /// Checks membership by reference and returns the same list when Echo is already present.
    /// Otherwise it returns a new list holding a copy of the catalogue with Echo appended, and the
    /// input is not modified; an empty catalogue yields a one-item list.
    /// </summary>
    internal static IReadOnlyList<T> WithManualSpawn<T>(IReadOnlyList<T> catalogue, T echo)
        where T : class
    {
        for (int index = 0; index < catalogue.Count; index++)
        {
            if (object.ReferenceEquals(catalogue[index], echo))
            {
                return catalogue;
            }
        }

        var augmented = new List<T>(catalogue.Count + 1);
        for (int index = 0; index < catalogue.Count; index++)
        {
            augmented.Add(catalogue[index]);
        }
        augmented.Add(echo);
        return augmented;
    }

    /// <summary>
    /// Converts a 1-based displayed level to a count of completed levels, treating anything below 1
    /// as 1: 2 gives 1, while 1, 0 or -3 all give 0.
    /// </summary>
    internal static int MinimumCompletedLevels(int displayedLevel)
    {
        return Math.Max(1, displayedLevel) - 1;
    }

    /// <summary>
    /// NaN or infinity falls back to 70; any other value is clamped to 0–100, so -5 gives 0 and 250
    /// gives 100.
    /// </summary>
    internal static float RelativeWeight(float configuredWeight)
    {
        if (float.IsNaN(configuredWeight) || float.IsInfinity(configuredWeight))
        {
            return DefaultRelativeWeight;
        }
        return Math.Max(0f, Math.Min(100f, configuredWeight));
    }

    internal static bool Eligible(
        bool enabled,
        bool allPeersReady,
        bool isLevel,
        bool isHost,
        int levelsCompleted,
        int minimumDisplayedLevel,
        float relativeWeight
    )
    {
        // Every condition must hold, and a clamped weight of 0 disables selection. With minimum
        // displayed level 2, levelsCompleted 0 fails and 1 passes.
        return enabled
            && allPeersReady
            && isLevel
            && isHost
            && levelsCompleted >= 0
            && levelsCompleted >= MinimumCompletedLevels(minimumDisplayedLevel)
            && RelativeWeight(relativeWeight) > 0f;
    }

    /// <summary>
    /// Prefers the difficulty-2 pool whenever it has slots and falls back to difficulty 1. With no
    /// slots in either pool Echo is absent for that level; for example, 2 and 0 slots give
    /// Difficulty1.
    /// </summary>
    internal static Pool SelectPool(
        bool eligible,
        int difficulty1Slots,
        int difficulty2Slots
    )
    {
        if (!eligible)
        {
            return Pool.None;
        }
        if (difficulty2Slots > 0)
        {
            return Pool.Difficulty2;
        }
        if (difficulty1Slots > 0)
        {
            return Pool.Difficulty1;
        }
        return Pool.None;
    }

    /// <summary>
    /// First removes every reference-equal copy from all three pools, so repeated calls never
    /// duplicate Echo and an earlier choice is undone. Then it adds one copy to the selected pool.
    /// A null echo throws before any list changes.
    /// </summary>
    internal static void ApplyToPools<T>(
        T echo,
        List<T> difficulty1,
        List<T> difficulty2,
        List<T> difficulty3,
        Pool selectedPool
    )
        where T : class
    {
        if (echo == null)
        {
            throw new ArgumentNullException(nameof(echo));
                }
        difficulty1.RemoveAll(candidate => ReferenceEquals(candidate, echo));
        difficulty2.RemoveAll(candidate => ReferenceEquals(candidate, echo));
        difficulty3.RemoveAll(candidate => ReferenceEquals(candidate, echo));
        if (selectedPool == Pool.Difficulty1)
        {
            difficulty1.Add(echo);
        }
        else if (selectedPool == Pool.Difficulty2)
        {
            difficulty2.Add(echo);
        }
    }

    /// <summary>
    /// Has no difficulty-3 member, so ApplyToPools only ever clears that pool.
    /// </summary>
    internal enum Pool
    {
        None,
        Difficulty1,
        Difficulty2,
    }
}

internal static class EchoTacticsPolicy
{
    internal const float NoiseRadius = 14f;
    internal const float NoiseCooldown = 22f;
    /// <summary>
    /// Returns the smallest of the clip length, the host time and 3. Non-finite or non-positive
    /// inputs give 0; a 5.2 s clip gives 3 and a 1.2 s clip gives 1.2.
    /// </summary>
    internal static float VoiceHold(
        float clipSeconds,
        float hostSeconds = 3f
    )
    {
        return Finite(clipSeconds)
            && Finite(hostSeconds)
            && clipSeconds > 0f
            && hostSeconds > 0f
            ? Math.Min(3f, Math.Min(clipSeconds, hostSeconds))
            : 0f;
    }

    internal static bool Opportunity(
        bool ready,
        bool free,
        bool watched,
        bool clear,
        bool fallenVictim,
        float distance
    )
    {
        // The distance window is inclusive: 2.4 and 6.5 pass, 6.6 fails.
        return ready
            && free
            && !watched
            && clear
            && !fallenVictim
            && distance >= 2.4f
            && distance <= 6.5f;
    }

    internal static bool Bait(
        bool ready,
        bool cover,
        bool playerVisible,
        float playerDistance,
        float monsterDistance
    )
    {
        // The player must be within 1.4–5 and the monster within 6 to NoiseRadius (14), both
        // inclusive.
        return ready
            && cover
            && playerVisible
            && playerDistance >= 1.4f
            && playerDistance <= 5f
            && monsterDistance >= 6f
            && monsterDistance <= NoiseRadius;
    }

    /// <summary>
    /// Shorter routes score higher, and monster distance adds at most 4.8 because it is capped at
    /// 12 × 0.4. A route of 10 with the monster at 8 gives 30 − 10 + 3.2 = 23.2. Any failed check
    /// gives negative infinity, so that candidate loses every comparison.
    /// </summary>
    internal static float CoverScore(
        bool hidden,
        float routeLength,
        float monsterDistance,
        float closestPass
    )
    {
        return hidden
            && Finite(routeLength)
            && Finite(monsterDistance)
            && Finite(closestPass)
            && routeLength >= 1f
            && routeLength <= 20f
            && monsterDistance >= 4f
            && closestPass >= 2.3f
            ? 30f - routeLength + Math.Min(monsterDistance, 12f) * 0.4f
            : float.NegativeInfinity;
    }

    static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}

/// <summary>
/// Makes the Echo body grabbable while it tumbles. Availability drives a grab collider each frame,
/// and on the host FixedUpdate turns each valid holder's pull into forces on the Rigidbody.
/// </summary>
public sealed class EchoTumbleGrab : MonoBehaviour
{
    /// <summary>
    /// Read and write access to the grabber's static grab object; EchoStaticGrabLink assigns it and
    /// ValidHolder and ReleaseAll compare it.
    /// </summary>
    internal static readonly AccessTools.FieldRef<
        PhysGrabber,
        StaticGrabObject
    > Grabbed = AccessTools.FieldRefAccess<PhysGrabber, StaticGrabObject>(
        "grabbedStaticGrabObject"
    );
    static readonly AccessTools.FieldRef<EnemyHealth, bool> Dead =
        AccessTools.FieldRefAccess<EnemyHealth, bool>("dead");
    static readonly AccessTools.FieldRef<PlayerAvatar, bool> Disabled =
        AccessTools.FieldRefAccess<PlayerAvatar, bool>("isDisabled");
    EchoMotor motor;
    EnemyHealth health;
    Rigidbody body;
    StaticGrabObject grab;
    SphereCollider surface;
    bool wasHeld;

    public bool Available =>
        isActiveAndEnabled
        && motor
        && motor.IsTumbling
        && !Dead(health);

    public bool IsHeld =>
        Available && grab.playerGrabbing.Any(ValidHolder);

    /// <summary>
    /// Counts transitions from not held to held. It only advances where FixedUpdate runs past its
    /// host check.
    /// </summary>
    public int GripStarts { get; private set; }

    void Awake()
    {
        motor = GetComponent<EchoMotor>();
        health = GetComponent<EnemyHealth>();
        body = GetComponent<Rigidbody>();
        grab = GetComponent<StaticGrabObject>();
        // Requires a child named "Echo Tumble Grab" carrying a SphereCollider.
        surface = transform.Find("Echo Tumble Grab").GetComponent<SphereCollider>();
    }

    /// <summary>
    /// A holder is valid only if its avatar is enabled, it is grabbing, its static grab object and
    /// grabbed transform are this one, and its avatar is within max(2 × grabRange, 10) of the body.
    /// For example, grabRange 4 allows 10 and grabRange 6 allows 12.
    /// </summary>
    bool ValidHolder(PhysGrabber holder) =>
        holder
        && holder.playerAvatar
        && !Disabled(holder.playerAvatar)
        && holder.grabbed
        && Grabbed(holder) == grab
        && holder.grabbedObjectTransform == transform
        && Vector3.Distance(
            holder.playerAvatar.transform.position,
            body.position
        ) <= Mathf.Max(holder.grabRange * 2f, 10f);

    /// <summary>
    /// Keeps the grab collider enabled only while available and forcibly releases everyone
    /// otherwise; Update calls this every frame.
    /// </summary>
    internal void RefreshAvailability()
    {
        surface.enabled = Available;
        if (!Available)
        {
            ReleaseAll();
        }
    }

    void Update()
    {
        RefreshAvailability();
    }

    void FixedUpdate()
    {
        // Forces are applied only by the host and are skipped while the body is kinematic, because
        // Unity ignores forces on kinematic bodies.
        if (!Available
            || !SemiFunc.IsMasterClientOrSingleplayer()
            || body.isKinematic)
        {
            return;
        }
        // Takes at most 8 distinct valid holders per physics step.
        var holders = grab.playerGrabbing.Where(ValidHolder).Distinct().Take(8).ToArray();
        bool held = holders.Length > 0;
        if (held && !wasHeld)
        {
            GripStarts++;
        }
        wasHeld = held;
        foreach (var holder in holders)
        {
            // A holder with forces disabled still counts as holding for GripStarts but contributes
            // no force.
            if (holder.physGrabForcesDisabledTimer > 0f)
            {
                continue;
            }
            var grabPoint = holder.physGrabPoint.position;
            var pullerPoint = holder.physGrabPointPullerPosition;
            // Skips non-finite points, a grab point more than 1.5 from the body centre, and a
            // puller point outside the same reach limit used by ValidHolder.
            if (!Finite(grabPoint) || !Finite(pullerPoint)
                || Vector3.Distance(grabPoint, body.position) > 1.5f
                || Vector3.Distance(
                    pullerPoint,
                    holder.playerAvatar.transform.position) > Mathf.Max(holder.grabRange * 2f, 10f))
            {
                continue;
            }
            float maxForce = Mathf.Clamp(holder.forceMax, 0f, 50f);
            // Builds a spring toward the puller point: the offset is scaled by 10 and clamped to
            // forceMax (capped at 50), multiplied by springConstant, minus point velocity times
            // dampingConstant, then clamped again.
            var force = Vector3.ClampMagnitude(
                Vector3.ClampMagnitude(
                    (pullerPoint - grabPoint) * 10f,
                    maxForce
                ) * holder.springConstant - body.GetPointVelocity(grabPoint) * holder.dampingConstant,
                maxForce
            );
            float grabStrength = Mathf.Clamp(holder.grabStrength, 1f, 10f);
            // Scales by 2 / mass (mass floored at 0.1), grabStrength (1–10) and forceConstant
            // (0–10). Very close points then fade linearly, so a separation of 0.05 halves the
            // force and 0.1 or more leaves it whole.
            force *= 2f / Mathf.Max(body.mass, 0.1f) * grabStrength * Mathf.Clamp(holder.forceConstant, 0f, 10f);
            force *= Mathf.Clamp01(Vector3.Distance(pullerPoint, grabPoint) * 10f);
            body.AddForceAtPosition(
                Vector3.ClampMagnitude(force, 80f),
                grabPoint,
                ForceMode.Acceleration
            );
            // Spin damping is added once per holder, so two holders damp rotation twice as hard.
            body.AddTorque(-body.angularVelocity * 1.5f, ForceMode.Acceleration);
        }
    }

    static bool Finite(Vector3 v) =>
        !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z)
        && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);

    /// <summary>
    /// Releases the local player's grabber first, even when it is not listed in playerGrabbing,
    /// then every listed holder still pointing at this object. It iterates a copy so that changes
    /// to the list during ReleaseObject cannot break the loop. Clearing the list and flags, and
    /// resetting wasHeld, makes the next grip count as a new start.
    /// </summary>
    void ReleaseAll()
    {
        var local = PlayerController.instance ? SemiFunc.PlayerGetLocal() : null;
        if (local && local.physGrabber && Grabbed(local.physGrabber) == grab)
        {
            local.physGrabber.ReleaseObject(-1, 0.1f);
        }
        foreach (var holder in grab.playerGrabbing.ToArray())
        {
            if (holder && Grabbed(holder) == grab)
            {
                holder.ReleaseObject(-1, 0.1f);
            }
        }
        grab.playerGrabbing.Clear();
        grab.grabbed = false;
        wasHeld = false;
    }

    void OnDisable()
    {
        // Each reference is checked before use, so disabling works even when Awake's lookups found
        // nothing.
        if (surface)
        {
            surface.enabled = false;
        }
        if (grab)
        {
            ReleaseAll();
        }
    }
}

[HarmonyPatch(typeof(StaticGrabObject), "GrabLinkRPC")]
internal static class EchoStaticGrabLink
{
    /// <summary>
    /// Acts only on objects carrying EchoTumbleGrab or EchoHealthGrab. It links the grabber to this
    /// object only when the RPC passes MasterAndOwnerOnlyRPC for the player's view and that
    /// grabber's grabbed transform is this collider transform.
    /// </summary>
    static void Postfix(
        StaticGrabObject __instance,
        int playerPhotonID,
        PhotonMessageInfo _info
    )
    {
        if (!__instance.GetComponent<EchoTumbleGrab>()
            && !__instance.GetComponent<EchoHealthGrab>())
        {
            return;
        }
        var view = PhotonView.Find(playerPhotonID);
        var holder = view ? view.GetComponent<PhysGrabber>() : null;
        if (!holder || !SemiFunc.MasterAndOwnerOnlyRPC(_info, view)
            || holder.grabbedObjectTransform != __instance.colliderTransform)
        {
            return;
        }
        EchoTumbleGrab.Grabbed(holder) = __instance;
    }
}

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInDependency("REPOLib", "4.2.0")]
public sealed class EnemyMod : BaseUnityPlugin
{
    public const string PluginGuid = "modauthor.repoenemymod";
    public const string PluginName = "Echo";
    /// <summary>
    /// EchoPeers compares this exact string across players, so peers with any other value block
    /// spawning.
    /// </summary>
    public const string PluginVersion = "0.11.1";

    internal static ManualLogSource Log;
    internal static ConfigEntry<float> WalkSpeed;
    internal static ConfigEntry<float> AttackDelay;
    internal static ConfigEntry<float> SprintSpeed;
    internal static ConfigEntry<int> Damage;
    internal static ConfigEntry<bool> NaturalSpawns;
    internal static ConfigEntry<bool> PlayerLikeImpact;
    internal static ConfigEntry<float> AttackIntervalScale;
    internal static ConfigEntry<bool> HazardAmbushes;
    internal static ConfigEntry<bool> CartSabotage;
    internal static ConfigEntry<int> CartLootMinimum;
    static ConfigEntry<bool> playerLikeMovement;

    internal static bool PlayerMovement => playerLikeMovement.Value;
    /// <summary>
    /// Uses 2 when player-like movement is on and the configured WalkSpeed otherwise.
    /// </summary>
    internal static float WalkingSpeed => playerLikeMovement.Value ? 2f : WalkSpeed.Value;

    void Awake()
    {
        Log = Logger;
        WalkSpeed = Config.Bind(
            "Behaviour",
            "WalkSpeed",
            1.6f,
            new ConfigDescription(
                "Relaxed walking speed.",
                new AcceptableValueRange<float>(0.5f, 3f)
            )
        );
        SprintSpeed = Config.Bind(
            "Behaviour",
            "SprintSpeed",
            5f,
            new ConfigDescription(
                "Run-up and escape speed.",
                new AcceptableValueRange<float>(3.5f, 7f)
            )
        );
        AttackDelay = Config.Bind(
            "Behaviour",
            "FriendlySeconds",
            18f,
            new ConfigDescription(
                "Follow innocently before approaching for a headbutt.",
                new AcceptableValueRange<float>(5f, 90f)
            )
        );
        AttackIntervalScale = Config.Bind(
            "Behaviour",
            "AttackIntervalScale",
            0.5f,
            new ConfigDescription(
                "Scales the friendly wait and random delay. 0.5 tries twice as often as 0.4.0; existing FriendlySeconds is preserved.",
                new AcceptableValueRange<float>(0.25f, 2f)
            )
        );
        Damage = Config.Bind(
            "Behaviour",
            "HeadbuttDamage",
            15,
            new ConfigDescription(
                "Damage per successful headbutt.",
                new AcceptableValueRange<int>(1, 100)
            )
        );
        PlayerLikeImpact = Config.Bind(
            "Behaviour",
            "PlayerLikeHeadbutt",
            true,
            "Use teammate-like knockdown and impulse without the old direct HP penalty. HeadbuttDamage is only used when false."
        );
        playerLikeMovement = Config.Bind(
            "Behaviour",
            "PlayerLikeMovement",
            true,
            "Match the stock player's 2m/s walk and movement smoothing. Disable to use the legacy WalkSpeed override."
        );
        HazardAmbushes = Config.Bind(
            "Behaviour",
            "HazardAmbushes",
            true,
            "Prefer run-ups that knock victims towards measured drops/death pits. Walls and ordinary steps are not hazards."
        );
        CartSabotage = Config.Bind(
            "Behaviour",
            "CartSabotage",
            true,
            "Occasionally help with a loaded unattended cart, then steal it when nobody watches. Players can interrupt with a grab or Q."
        );
        CartLootMinimum = Config.Bind(
            "Behaviour",
            "CartLootMinimum",
            3000,
            new ConfigDescription(
                "Prefer carts at or above this haul. Any cart containing valuables can still be stolen.",
                new AcceptableValueRange<int>(1, 50000)
            )
        );
        // Bound before PatchAll; EchoNaturalSpawnFilter reads its ConfigFile to bind the other
        // spawning entries.
        NaturalSpawns = Config.Bind(
            "Spawning",
            "NaturalSpawns",
            true,
            "Include Echo in normal enemy selection from MinimumSpawnLevel with NaturalSpawnWeight. Applies on the next level generation."
        );
        EchoFactory.Register();
        // Hidden and marked DontDestroyOnLoad so it survives scene loads. It carries the voice
        // components and EchoRuntime, whose Update and OnGUI call RuntimeUpdate and RuntimeGUI.
        var voiceHost = new GameObject("Echo Session") { hideFlags = HideFlags.HideAndDontSave };
        DontDestroyOnLoad(voiceHost);
        var voice = voiceHost.AddComponent<VoiceReplay>();
        voiceHost.AddComponent<SoloVoiceCapture>();
        voice.Initialize(Config, message => Log.LogInfo(message));
        voiceHost.AddComponent<EchoRuntime>();
        // Applies every HarmonyPatch class in this assembly, including all the patches above.
        new Harmony(PluginGuid).PatchAll(typeof(EnemyMod).Assembly);
        Logger.LogInfo(
            $"{PluginName} {PluginVersion} registered for natural enemy selection. F3 manually spawns one Echo (host, generated levels). Voice replay is automatic; no activation/voice-toggle hotkey. Reapers are unchanged."
        );
    }

    internal static void RuntimeUpdate()
    {
        // Runs every frame: republishes the version if needed, then polls the manual spawn hotkey.
        EchoPeers.Advertise();
        EchoManualSpawnHotkey.Update();
    }

    internal static void RuntimeGUI()
    {
        EchoManualSpawnHotkey.Draw();
        // While capturing, shows the capture status in an 820 × 32 box 20 px from the left and 50
        // px above the bottom edge.
        if (SoloVoiceCapture.Instance && SoloVoiceCapture.Instance.Capturing)
        {
            GUI.Box(
                new Rect(20f, Screen.height - 50f, 820f, 32f),
                SoloVoiceCapture.Instance.Status
            );
        }
    }
}

public sealed class EchoRuntime : MonoBehaviour
{
    /// <summary>
    /// Counts Update calls of this component since load.
    /// </summary>
    public static long UpdatedFrames { get; private set; }

    void Update()
    {
        UpdatedFrames++;
        EnemyMod.RuntimeUpdate();
    }

    void OnGUI()
    {
        EnemyMod.RuntimeGUI();
    }
}
