// Stand-in for the host game's managers, directors, UI roots, sounds and materials, written from the plug-in's calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;

public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    void Awake() => instance = this;
    public static bool Multiplayer() => PhotonNetwork.InRoom;
}

public class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Main }
    public static GameDirector instance;
    public gameState currentState = gameState.Load;
    void Awake() => instance = this;
}

public class MultiplayerPool
{
    public Dictionary<string, GameObject> ResourceCache = new();
}

public class PrefabRef
{
    public string ResourcePath { get; set; }
    public GameObject Prefab { get; set; }
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public int levelsCompleted;
    internal bool levelIsGameplay = true; // stand-in only: false for a shop or lobby level
    internal int enemiesSpawnedRemoveDepth;
    public Dictionary<string, Object> singleplayerPool = new();
    public MultiplayerPool multiplayerPool = new();

    // The run starts with empty prefab pools.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        instance = this;
        singleplayerPool = new Dictionary<string, Object>();
        multiplayerPool = new MultiplayerPool();
    }

    public void EnemiesSpawnedRemoveStart() => enemiesSpawnedRemoveDepth++;
    public void EnemiesSpawnedRemoveEnd() => enemiesSpawnedRemoveDepth = Mathf.Max(0, enemiesSpawnedRemoveDepth - 1);
}

public class SessionManager : MonoBehaviour
{
    public static SessionManager instance;
    public string micDeviceCurrent = "";
    void Awake() => instance = this;
}

public class DataDirector : MonoBehaviour
{
    public enum Setting { Voice }
    public static DataDirector instance;
    public bool toggleMute;
    internal readonly Dictionary<Setting, int> settings = new() { [Setting.Voice] = 100 };
    void Awake() => instance = this;
    public int SettingValueFetch(Setting setting) => settings.TryGetValue(setting, out var value) ? value : 0;
}

public class AudioManager : MonoBehaviour
{
    public static AudioManager instance;
    public bool pushToTalk;
    public AudioMixerGroup MicrophoneSoundGroup;
    public AudioMixerGroup SoundMasterGroup;
    void Awake()
    {
        instance = this;
        if (!MicrophoneSoundGroup) MicrophoneSoundGroup = new AudioMixerGroup { name = "Microphone" };
        if (!SoundMasterGroup) SoundMasterGroup = new AudioMixerGroup { name = "Sound Master" };
    }
}

public class GameplayManager : MonoBehaviour
{
    public static GameplayManager instance;
    public bool playerNames = true;
    void Awake() => instance = this;
}

public class MetaManager : MonoBehaviour
{
    public static MetaManager instance;
    public List<CosmeticAsset> cosmeticAssets = new();
    void Awake() => instance = this;
}

public class ProgressionManager : MonoBehaviour
{
    public static ProgressionManager instance;
    public float roundPointsSupport;
    void Awake() => instance = this;
}

public class WorldSpaceUIParent : MonoBehaviour
{
    public static WorldSpaceUIParent instance;
    public GameObject playerNamePrefab;
    void Awake() => instance = this;
}

public class WorldSpaceUIPlayerName : MonoBehaviour
{
    public TextMeshProUGUI text;
}

public class HUDCanvas : MonoBehaviour
{
    public static HUDCanvas instance;
    void Awake() => instance = this;
}

public class SpectateCamera : MonoBehaviour
{
    public static SpectateCamera instance;
    void Awake() => instance = this;
}

public class CameraUtils : MonoBehaviour
{
    public static CameraUtils Instance;
    void Awake() => Instance = this;
}

public class Map : MonoBehaviour
{
    public static Map Instance;
    public bool Active;
    void Awake() => Instance = this;
}

[System.Serializable]
public class Sound
{
    public AudioClip[] Sounds = new AudioClip[0];
    public float Volume = 0.5f, VolumeRandom, Pitch = 1f, PitchRandom, ReverbMix = 1f;
}

public class Materials : MonoBehaviour
{
    public enum SoundType { Light, Heavy }
    public enum HostType { OtherPlayer }
    public class MaterialTrigger { }
    public static Materials Instance;
    internal int impulses; // stand-in only: footstep and impact sounds played
    void Awake() => Instance = this;
    public void Impulse(Vector3 origin, Vector3 direction, SoundType soundType, bool footstep, bool footstepParticles, MaterialTrigger materialTrigger, HostType hostType) => impulses++;
}
