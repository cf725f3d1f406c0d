// Stand-in for the host game's SemiFunc helpers, InputKey and springs, written from the plug-in's calls.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

public enum InputKey { SecondaryFire, PushToTalk }

[System.Serializable]
public class SpringQuaternion
{
    public float speed = 15f, damping = 0.5f;
    [System.NonSerialized] internal Quaternion current;
    [System.NonSerialized] internal bool started;
}

[System.Serializable]
public class SpringFloat
{
    public float speed = 15f, damping = 0.5f;
    [System.NonSerialized] internal float current;
    [System.NonSerialized] internal bool started;
}

public static class SemiFunc
{
    public enum CosmeticType { None }

    public static bool IsMultiplayer() => GameManager.Multiplayer();
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;
    // Offline every call is local; in a room only the master's messages count.
    public static bool MasterOnlyRPC(PhotonMessageInfo info) => !IsMultiplayer() || (info.Sender != null && info.Sender.IsMasterClient);
    public static bool MasterAndOwnerOnlyRPC(PhotonMessageInfo info, PhotonView photonView) =>
        !IsMultiplayer() || (info.Sender != null && (info.Sender.IsMasterClient || (photonView && info.Sender == photonView.Owner)));

    // A run is in a level once a gameplay level has been generated (not a shop or lobby).
    public static bool RunIsLevel() => RunManager.instance && RunManager.instance.levelIsGameplay && LevelGenerator.Instance && LevelGenerator.Instance.Generated;
    // Difficulty rules of the stand-in: multiplier 1 ramps from 0 to 1 over the first ten completed
    // levels, multiplier 2 over the next ten (0 until ten levels are done).
    public static float RunGetDifficultyMultiplier1() => RunManager.instance ? Mathf.Clamp01(RunManager.instance.levelsCompleted / 10f) : 0f;
    public static float RunGetDifficultyMultiplier2() => RunManager.instance ? Mathf.Clamp01((RunManager.instance.levelsCompleted - 10) / 10f) : 0f;

    public static List<PlayerAvatar> PlayerGetList() => PlayerAvatar.All.Where(p => p && p.isActiveAndEnabled).ToList();
    public static PlayerAvatar PlayerGetLocal() => PlayerGetList().FirstOrDefault(p => p.photonView && p.photonView.IsMine);
    public static List<LevelPoint> LevelPointsGetAll() => Object.FindObjectsOfType<LevelPoint>().ToList();

    // Level geometry and doors block sight.
    public static LayerMask LayerMaskGetVisionObstruct() => LayerMask.GetMask("Default", "PhysGrabObjectHinge");

    public static bool NoTextInputsActive() => !StandInTextInput;
    internal static bool StandInTextInput; // stand-in only: a chat or text field has focus
    public static bool InputDown(InputKey key) => StandInPressedFrame.TryGetValue(key, out var frame) && frame == Time.frameCount;
    public static bool InputHold(InputKey key) => StandInHeld.Contains(key);
    internal static readonly Dictionary<InputKey, int> StandInPressedFrame = new(); // stand-in only: frame a key goes down
    internal static readonly HashSet<InputKey> StandInHeld = new(); // stand-in only: keys the host holds

    // Natural enemy spawn: the level point (outside the truck) farthest from every player.
    public static bool EnemySpawn(Enemy enemy)
    {
        var players = PlayerGetList();
        var point = LevelPointsGetAll().Where(p => !p.Truck && (!p.Room || !p.Room.Truck))
            .OrderByDescending(p => players.Count == 0 ? 0f : players.Min(pl => Vector3.Distance(pl.transform.position, p.transform.position)))
            .FirstOrDefault();
        if (!point || !enemy) return false;
        enemy.EnemyTeleported(point.transform.position);
        return true;
    }

    public static Quaternion SpringQuaternionGet(SpringQuaternion attributes, Quaternion targetRotation, float deltaTime = -1f)
    {
        if (deltaTime < 0f) deltaTime = Time.deltaTime;
        if (!attributes.started) { attributes.current = targetRotation; attributes.started = true; }
        attributes.current = Quaternion.Slerp(attributes.current, targetRotation, Mathf.Clamp01(attributes.speed * deltaTime));
        return attributes.current;
    }

    public static float SpringFloatGet(SpringFloat attributes, float targetFloat, float deltaTime = -1f)
    {
        if (deltaTime < 0f) deltaTime = Time.deltaTime;
        if (!attributes.started) { attributes.current = targetFloat; attributes.started = true; }
        attributes.current = Mathf.Lerp(attributes.current, targetFloat, Mathf.Clamp01(attributes.speed * deltaTime));
        return attributes.current;
    }

    // Canvas position: the point in the main camera's view, scaled to a 1920-wide canvas at unit depth.
    public static Vector2 UIWorldToCanvasPosition(Vector3 worldPosition)
    {
        var camera = Camera.main;
        if (!camera) return default;
        var local = camera.transform.InverseTransformPoint(worldPosition);
        return local.z > 0.01f ? new Vector2(local.x / local.z * 960f, local.y / local.z * 960f) : default;
    }
}
