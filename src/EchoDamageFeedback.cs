/*
 * Turns drops in an enemy's health into a red flash and a 3D hurt sound. A Harmony patch around
 * EnemyHealth.Hurt reports each host-side hit, a patch on OnSpawn clears tracking, LateUpdate
 * polls health every frame to catch other changes, and AfterReplicatedHealth serves clients
 * receiving synced health. Every path ends in Observe, which asks the shared
 * EchoDamageFeedbackState whether health fell since the last seen value and only then flashes and
 * plays sound. Clients ignore polling until their first replicated value sets a baseline.
 */
using HarmonyLib;
using System.Linq;
using UnityEngine;

namespace RepoEnemyMod;

[DisallowMultipleComponent]
[DefaultExecutionOrder(200)]
public sealed class EchoDamageFeedback : MonoBehaviour
{
    /// <summary>
    /// Reads the private healthCurrent field directly; both patches and the polling path use it.
    /// </summary>
    private static readonly AccessTools.FieldRef<EnemyHealth, int> HP =
        AccessTools.FieldRefAccess<EnemyHealth, int>("healthCurrent");

    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    private static class ActualDamage
    {
        /// <summary>
        /// Harmony passes the health captured before Hurt runs to Postfix through __state.
        /// </summary>
        private static void Prefix(EnemyHealth __instance, out int __state) { __state = HP(__instance); }
        private static void Postfix(EnemyHealth __instance, int __state)
        {
            var feedback = __instance.GetComponent<EchoDamageFeedback>();
            // Enemies without this component are skipped, so the patch affects only echo enemies.
            if (feedback)
                feedback.AfterActualDamage(__state, HP(__instance));
        }
    }

    [HarmonyPatch(typeof(EnemyHealth), "OnSpawn")]
    private static class SpawnReset
    {
        private static void Postfix(EnemyHealth __instance)
        {
            var feedback = __instance.GetComponent<EchoDamageFeedback>();
            if (feedback) feedback.ResetForSpawn();
        }
    }

    /// <summary>
    /// Holds the last seen health and the revision count shared by the hurt, poll and replication
    /// paths.
    /// </summary>
    private readonly EchoDamageFeedbackState state = new();
    private EnemyHealth health;
    private EchoAppearance appearance;
    private AudioSource hurtSource;
    private Sound hurtTemplate;
    private AudioClip[] clips = System.Array.Empty<AudioClip>();
    /// <summary>
    /// remoteBaselineReceived gates client polling; unavailableReported limits the missing-clip
    /// warning to once per component.
    /// </summary>
    private bool remoteBaselineReceived, unavailableReported;

    public long DamageRevisions => state.Revision;
    public int HurtSoundsPlayed { get; private set; }
    public int HurtFlashesPlayed { get; private set; }

    private static bool Authority => GameManager.instance && SemiFunc.IsMasterClientOrSingleplayer();

    private void Awake()
    {
        health = GetComponent<EnemyHealth>();
        // Disables itself when no EnemyHealth sits on the same object, or when any parent, active
        // or not, is a PlayerAvatar.
        if (!health || GetComponentInParent<PlayerAvatar>(true)) enabled = false;
    }

    private void OnEnable() { ResetForSpawn(); }

    internal void ResetForSpawn()
    {
        state.Reset();
        remoteBaselineReceived = false;
        // Only the authority takes current health as the baseline now; clients wait for
        // AfterReplicatedHealth so a stale local value is not compared against.
        if (health && Authority) state.Rebase(HP(health));
        StopOwnedSound();
    }

    private void OnDisable()
    {
        state.Reset();
        remoteBaselineReceived = false;
        StopOwnedSound();
    }

    private void OnDestroy()
    {
        StopOwnedSound();
        // Removes the child object that PlayHurt creates for the sound.
        if (hurtSource) Object.Destroy(hurtSource.gameObject);
        hurtSource = null; hurtTemplate = null; clips = System.Array.Empty<AudioClip>();
    }

    private void StopOwnedSound()
    {
        if (!hurtSource) return;
        hurtSource.Stop();
        hurtSource.clip = null;
    }

    private void LateUpdate()
    {
        if (!health || !GameManager.instance || (!Authority && !remoteBaselineReceived)) return;
        Observe(HP(health));
    }

    internal void AfterActualDamage(int before, int after)
    {
        // Only a real drop from positive health counts. Rebasing to the pre-hit value makes one
        // hit give exactly one revision: state at 10, Hurt takes 10 to 7, Observe(7) fires, and
        // the next LateUpdate sees 7 again and does nothing.
        if (!isActiveAndEnabled || !Authority || before <= 0 || after < 0 || after >= before) return;
        state.Rebase(before);
        Observe(after);
    }

    internal void AfterReplicatedHealth()
    {
        if (!isActiveAndEnabled || !health) return;
        int replicated = HP(health);
        // The first replicated value only sets the baseline, so joining mid-fight causes no flash.
        if (!remoteBaselineReceived) { state.Rebase(replicated); remoteBaselineReceived = true; return; }
        Observe(replicated);
    }

    private void Observe(int current)
    {
        if (!state.Observe(current)) return;
        // The appearance component is looked up lazily and cached once found.
        if (!appearance) appearance = GetComponent<EchoAppearance>();
        if (appearance)
        {
            appearance.Flash(Color.red);
            HurtFlashesPlayed++;
        }
        PlayHurt();
    }

    private void PlayHurt()
    {
        var manager = AudioManager.instance;
        if (!manager || !manager.SoundMasterGroup) return;
        // Loads the player's hurtOther sound from the PlayerAvatar resource prefab, dropping null
        // clips; while no clips are found the load is retried on each hurt.
        if (hurtTemplate == null || clips.Length == 0)
        {
            var avatarPrefab = Resources.Load<GameObject>("PlayerAvatar");
            var player = avatarPrefab ? avatarPrefab.GetComponentInChildren<PlayerHealth>(true) : null;
            hurtTemplate = player ? player.hurtOther : null;
            clips = hurtTemplate?.Sounds?.Where(c => c).ToArray() ?? System.Array.Empty<AudioClip>();
            if (clips.Length == 0)
            {
                if (!unavailableReported) Debug.LogWarning("[Echo] Stock player hurt clips unavailable; damage flash remains active.");
                unavailableReported = true; return;
            }
        }
        if (!hurtSource)
        {
            var child = new GameObject("Echo Damage SFX");
            child.transform.SetParent(transform, false);
            // The sound source sits 1.2 units above the enemy, fully 3D, fading linearly from 1.5
            // to 16 units.
            child.transform.localPosition = Vector3.up * 1.2f;
            hurtSource = child.AddComponent<AudioSource>();
            hurtSource.playOnAwake = false; hurtSource.loop = false; hurtSource.spatialBlend = 1f;
            hurtSource.dopplerLevel = 0f; hurtSource.rolloffMode = AudioRolloffMode.Linear;
            hurtSource.minDistance = 1.5f; hurtSource.maxDistance = 16f; hurtSource.volume = 1f;
        }
        hurtSource.outputAudioMixerGroup = manager.SoundMasterGroup;
        // Pitch is randomized around the template and clamped; Pitch 1 with PitchRandom 0.2 gives
        // 0.8 to 1.2.
        hurtSource.pitch = Mathf.Clamp(hurtTemplate.Pitch + Random.Range(-hurtTemplate.PitchRandom, hurtTemplate.PitchRandom), .1f, 3f);
        hurtSource.reverbZoneMix = Mathf.Clamp01(hurtTemplate.ReverbMix);
        float volume = Mathf.Clamp01(hurtTemplate.Volume + Random.Range(-hurtTemplate.VolumeRandom, hurtTemplate.VolumeRandom));
        // The integer Random.Range excludes its upper bound, so the index stays within the clips.
        hurtSource.PlayOneShot(clips[Random.Range(0, clips.Length)], volume);
        HurtSoundsPlayed++;
    }
}
