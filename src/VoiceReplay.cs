/*
 * Keeps short in-memory recordings of each voice-chat speaker in the current Photon room and plays
 * a remembered phrase through a caller-supplied AudioSource. LateUpdate drives Refresh every
 * frame, and every public method calls it first, so room, consent, speaker and playback state is
 * current before any decision. Refresh follows the room, publishes the local consent flag as a
 * player custom property, prunes stale speakers, rediscovers voice chats and the listener once per
 * second, rebinds capture streams and expires finished playbacks. Starting a replay or scheduling
 * a reply calls SuppressFeedback on every speaker's bank. Initialize must run before replay counts
 * as enabled.
 */
using BepInEx.Configuration;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice;
using Photon.Voice.PUN;
using Photon.Voice.Unity;
using System;
using System.Collections.Generic;
using UnityEngine;
namespace RepoEnemyMod;
/// <summary>
/// Pure boolean rules, kept apart from Unity state so each decision depends only on its arguments.
/// </summary>
internal static class VoiceReplayPolicy
{
    /// <summary>
    /// True when the property peers can see, or the last accepted publish, differs from the wanted
    /// value. With advertised null, lastPublished false and desired false, null != false makes this
    /// true, so false is still published once when no property exists yet.
    /// </summary>
    internal static bool NeedsPublication(bool? advertised, bool lastPublished, bool desired)
        => advertised != desired || lastPublished != desired;
    /// <summary>
    /// True only when all four hold; an empty or null device name alone makes it false.
    /// </summary>
    internal static bool SoloSessionReady(
        bool replayActive,
        bool generatedSoloLevel,
        bool hasPlayer,
        string selectedDevice)
        => replayActive && generatedSoloLevel && hasPlayer && !string.IsNullOrEmpty(selectedDevice);
    /// <summary>
    /// Capture needs no replay running, no pause, no mute and mic volume on. Push-to-talk adds the
    /// held key: pushToTalk true with held false gives false, while pushToTalk false ignores held.
    /// </summary>
    internal static bool SoloCaptureAllowed(
        bool replaying,
        bool paused,
        bool muted,
        bool micVolumeOn,
        bool pushToTalk,
        bool held)
        => !replaying && !paused && !muted && micVolumeOn && (!pushToTalk || held);
    /// <summary>
    /// A session gate of false vetoes everything; null or true falls through. The local speaker
    /// depends only on ownEnabled. A remote speaker needs a matching version and an advertisement
    /// that is not false, so matching version with advertised null still gives true.
    /// </summary>
    internal static bool CanRemember(
        bool mine,
        bool ownEnabled,
        bool matchingVersion,
        bool? advertised,
        bool? sessionGate)
        => sessionGate != false && (mine ? ownEnabled : (matchingVersion && advertised != false));
}
/// <summary>
/// Result of TryScheduleReply, built only through the internal constructor. FromAnotherSpeaker is
/// true when the speaker to replay differs from the speaker just heard.
/// </summary>
public readonly struct VoiceReplyCue
{
    public int ReplaySpeakerViewId { get; }
    public int HeardSpeakerViewId { get; }
    public int QuietMilliseconds { get; }
    public bool FromAnotherSpeaker => ReplaySpeakerViewId != HeardSpeakerViewId;
    internal VoiceReplyCue(int replaySpeaker, int heardSpeaker, int quietMilliseconds)
    {
        ReplaySpeakerViewId = replaySpeaker;
        HeardSpeakerViewId = heardSpeaker;
        QuietMilliseconds = quietMilliseconds;
    }
}
/// <summary>
/// One speaker's speech snapshot, filled by the bank's TryGetActivity and read by reply timing and
/// by TryPlay's Speaking check.
/// </summary>
internal readonly struct VoiceSpeechActivity
{
    internal int SpeakerViewId { get; }
    internal long Sequence { get; }
    internal int LastSpeechAt { get; }
    internal bool Speaking { get; }
    internal VoiceSpeechActivity(int speakerViewId, long sequence, int lastSpeechAt, bool speaking)
    {
        SpeakerViewId = speakerViewId;
        Sequence = sequence;
        LastSpeechAt = lastSpeechAt;
        Speaking = speaking;
    }
}
/// <summary>
/// Automatic session replay service for Photon voice chat speech. Retains PCM in
/// RAM only, never writes replay audio or clip files, and never uploads captured speech through Photon.
/// </summary>
[DisallowMultipleComponent, DefaultExecutionOrder(10000)]
public sealed class VoiceReplay : MonoBehaviour
{
    /// <summary>
    /// Set by the first Awake and cleared in OnDestroy; every public method rejects calls while it
    /// points elsewhere.
    /// </summary>
    public static VoiceReplay? Instance { get; private set; }
    /// <summary>
    /// Player custom-property key holding this client's bool consent, written by PublishConsent and
    /// read for every owner by HasSpeakerConsent; peers using another key read null.
    /// </summary>
    public const string ConsentProperty = "Echo.VoiceReplay.Enabled.v2";
    /// <summary>
    /// Caps the speakers list, which RegisterInternal enforces, and sizes heardActivity, so
    /// GatherActivity's one entry per speaker always fits.
    /// </summary>
    public const int MaxSpeakers = 8;
    /// <summary>
    /// Caps both live playbacks and clips created within one frame.
    /// </summary>
    public const int MaxSimultaneousReplays = 4;
    /// <summary>
    /// Stays null until Initialize, and ReplayEnabled reads it with ?. so replay counts as disabled
    /// until then.
    /// </summary>
    private ConfigEntry<bool> enableVoiceReplay = null!;
    private Action<string>? report;
    private Room? room;
    private AudioListener? listener;
    private int mainThread;
    /// <summary>
    /// Values from the previous Refresh, so a change of either flag is reported and resets the
    /// timers once.
    /// </summary>
    private bool previouslyEnabled;
    private bool previouslyOwnConsent;
    /// <summary>
    /// Updated only when SetCustomProperties accepts the call, so a rejected publish is retried
    /// after the two-second delay.
    /// </summary>
    private bool lastPublishedConsent;
    /// <summary>
    /// Unscaled time before which PublishConsent does nothing; setting it to 0 forces an immediate
    /// attempt.
    /// </summary>
    private float nextConsentAttempt;
    private float nextDiscovery;
    private float nextFailureReport;
    private int clipsCreatedThisFrame;
    private readonly List<SpeakerMemory> speakers = new(MaxSpeakers);
    private readonly List<Playback> playbacks = new(MaxSimultaneousReplays);
    private readonly VoiceReplyTiming replyTiming = new();
    /// <summary>
    /// Scratch buffer reused every call; only the first count entries returned by GatherActivity
    /// are meaningful.
    /// </summary>
    private readonly VoiceSpeechActivity[] heardActivity = new VoiceSpeechActivity[MaxSpeakers];
    /// <summary>
    /// Starting at -1 makes the first TryPlay reset clipsCreatedThisFrame, since frameCount is
    /// never -1.
    /// </summary>
    private int clipCreationFrame = -1;
    public bool ReplayEnabled => isActiveAndEnabled && (enableVoiceReplay?.Value ?? false);
    /// <summary>
    /// The local speaker's consent follows the same config flag and component state.
    /// </summary>
    public bool OwnReplayEnabled => ReplayEnabled;
    private void Awake()
    {
        // The main thread is recorded before the duplicate check, so a rejected duplicate still
        // knows it.
        mainThread = System.Threading.Thread.CurrentThread.ManagedThreadId;
        // A duplicate disables itself and leaves Instance on the first component; its OnDisable
        // then returns early because Instance is not it.
        if (Instance != null && Instance != this) { enabled = false; Debug.LogWarning("Echo: only one VoiceReplay service may be active per client."); return; }
        Instance = this;
    }
    /// <summary>
    /// Binds the config entry with default true; report is assigned first so the startup message
    /// reaches the caller's sink.
    /// </summary>
    public void Initialize(ConfigFile config, Action<string>? diagnosticSink = null)
    {
        RequireMainThread();
        if (Instance != this) throw new InvalidOperationException("Use VoiceReplay.Instance; duplicate service rejected.");
        if (config is null) throw new ArgumentNullException(nameof(config));
        report = diagnosticSink;
        enableVoiceReplay = config.Bind(
            "Echo.Voice",
            "EnableVoiceReplay",
            true,
            "Automatically replay short voice-chat phrases in this session. RAM only, no audio files or clip uploads. Solo uses the selected game microphone in generated levels; mute/PTT still apply.");
        Report($"Voice replay {(enableVoiceReplay.Value ? "enabled" : "disabled (EnableVoiceReplay=false)")}; own replay={OwnReplayEnabled}. Automatic session voice replay; no permission prompt or activation key. Muting and push-to-talk remain respected.");
    }
    public bool RegisterSpeaker(PlayerVoiceChat voiceChat)
    {
        RequireMainThread();
        // False while Refresh fails (disabled, outside a run, no room) or when RegisterInternal
        // rejects the chat.
        return Refresh() && RegisterInternal(voiceChat);
    }
    /// <summary>
    /// Session-only override fed to CanRemember: false forgets the bank at once through
    /// RefreshSpeaker, true or null lets the normal rules decide.
    /// </summary>
    public bool SetSpeakerConsent(int speakerViewId, bool? optedIn)
    {
        RequireMainThread();
        if (!Refresh()) return false;
        SpeakerMemory? memory = Find(speakerViewId);
        if (memory is null) return false;
        memory.ConsentOverride = optedIn;
        RefreshSpeaker(memory);
        return true;
    }
    public bool SetSpeakerAudible(int speakerViewId, bool audible)
    {
        RequireMainThread();
        if (!Refresh()) return false;
        SpeakerMemory? memory = Find(speakerViewId);
        if (memory is null) return false;
        // False closes the bank's gate on this and later refreshes through SetGate(false); it also
        // changes the remote status text.
        memory.AudibleOverride = audible;
        RefreshSpeaker(memory);
        return true;
    }
    /// <summary>
    /// Matches by owning player rather than view id, so an avatar view resolves to that player's
    /// voice-chat viewID; the first matching entry wins.
    /// </summary>
    public bool TryResolveSpeakerViewId(PhotonView? playerOrVoiceView, out int speakerViewId)
    {
        RequireMainThread();
        speakerViewId = 0;
        if (!Refresh() || playerOrVoiceView == null || playerOrVoiceView.Owner == null) return false;
        foreach (SpeakerMemory memory in speakers)
        {
            if (memory.Owner == playerOrVoiceView.Owner)
            {
                speakerViewId = memory.ViewId;
                return true;
            }
        }
        return false;
    }
    public string GetStatus(int speakerViewId)
    {
        RequireMainThread();
        if (!Refresh()) return DisabledReason();
        SpeakerMemory? memory = Find(speakerViewId);
        if (memory is null) return "Voice chat not registered yet (or the eight-speaker limit is reached). Use the voice-chat viewID, not avatar viewID.";
        int count = memory.Bank?.Count(Environment.TickCount) ?? 0;
        return $"{memory.Status} Completed segments: {count}.";
    }
    /// <summary>
    /// Only the master client schedules. It declines while any playback runs or the timing reports
    /// a feedback window, then lets reply timing decide from the gathered activity, whether the
    /// target bank can copy, and whether playback is active.
    /// </summary>
    public bool TryScheduleReply(int clonedSpeakerViewId, out VoiceReplyCue cue)
    {
        RequireMainThread();
        cue = default;
        if (!Refresh() || !PhotonNetwork.IsMasterClient) return false;
        int now = Environment.TickCount;
        SpeakerMemory? cloned = Find(clonedSpeakerViewId);
        if (cloned?.Bank == null || CaptureFeedbackBlocked(now)) return false;
        int heardCount = GatherActivity(now);
        if (!replyTiming.TryConsume(
            clonedSpeakerViewId,
            heardActivity, heardCount, now, cloned.Bank.CanCopy(now), playbacks.Count != 0,
            out cue))
        {
            return false;
        }
        // On success every bank suppresses feedback from now on and the activity snapshots are
        // cleared.
        SuppressAllCapture(now);
        return true;
    }
    /// <summary>
    /// Packs snapshots contiguously from index 0; speakers without a bank or with no activity are
    /// skipped, so the count is at most speakers.Count.
    /// </summary>
    private int GatherActivity(int now)
    {
        int count = 0;
        foreach (SpeakerMemory memory in speakers)
        {
            if (memory.Bank != null && memory.Bank.TryGetActivity(now, memory.ViewId, out VoiceSpeechActivity activity))
            {
                heardActivity[count++] = activity;
            }
        }
        return count;
    }
    /// <summary>
    /// Blocked while any replay is live or the timing still reports a feedback window.
    /// </summary>
    private bool CaptureFeedbackBlocked(int now)
        => playbacks.Count != 0 || replyTiming.FeedbackBlocked(now);
    private void SuppressAllCapture(int now)
    {
        foreach (SpeakerMemory memory in speakers) memory.Bank?.SuppressFeedback(now);
        Array.Clear(heardActivity, 0, heardActivity.Length);
    }
    /// <summary>
    /// Convenience overload that drops the failure reason.
    /// </summary>
    public bool TryPlay(int speakerViewId, AudioSource positionalSource)
        => TryPlay(speakerViewId, positionalSource, out _);
    /// <summary>
    /// Runs checks from cheapest to costliest, each failing with a reason: registration, bank, a
    /// dedicated idle and audible source, listener state, the concurrency and per-frame caps, then
    /// no permitted speaker currently talking. Only then does it copy a phrase and build a mono
    /// clip.
    /// </summary>
    public bool TryPlay(int speakerViewId, AudioSource positionalSource, out string reason)
    {
        RequireMainThread();
        if (!Refresh()) return Fail(DisabledReason(), out reason);
        SpeakerMemory? memory = Find(speakerViewId);
        if (memory is null) return Fail($"No registered voice-chat viewID {speakerViewId}; resolve the player's voice-chat ID first.", out reason);
        if (memory.Bank is null) return Fail(memory.Status, out reason);
        if (positionalSource == null || !positionalSource.isActiveAndEnabled || positionalSource.mute || positionalSource.volume <= 0f) return Fail("Replay AudioSource is missing, disabled, or muted.", out reason);
        // Sources on the voice-chat, Speaker or Recorder objects are refused so the live voice
        // path is never taken over.
        if (positionalSource.GetComponent<PlayerVoiceChat>() || positionalSource.GetComponent<Speaker>() || positionalSource.GetComponent<Recorder>()) return Fail("Use a dedicated enemy AudioSource; the live voice-chat source cannot be used for replay.", out reason);
        if (positionalSource.clip || positionalSource.isPlaying) return Fail("Replay AudioSource is busy or already owns a clip; use a dedicated idle source.", out reason);
        if (AudioListener.pause || AudioListener.volume <= 0f) return Fail("The audio listener is paused or muted.", out reason);
        if (listener == null || !listener.isActiveAndEnabled) return Fail("No active AudioListener is available for positional replay.", out reason);
        // Per-frame counter: the first call in frame 120 resets it to 0, four clips in that frame
        // block a fifth, and frame 121 resets it again.
        if (clipCreationFrame != Time.frameCount) { clipCreationFrame = Time.frameCount; clipsCreatedThisFrame = 0; }
        if (playbacks.Count >= MaxSimultaneousReplays || clipsCreatedThisFrame >= MaxSimultaneousReplays) return Fail("Echo's four-playback/per-frame creation limit is reached.", out reason);
        int now = Environment.TickCount;
        int heardCount = GatherActivity(now);
        for (int i = 0; i < heardCount; i++)
        {
            if (heardActivity[i].Speaking) return Fail("A permitted live speaker is still talking; wait for a gap.", out reason);
        }
        // The copied samples are cleared in finally whether the clip succeeds or not, so this
        // method keeps no copy of the speech.
        if (!memory.Bank.TryCopy(now, out float[] samples, out int rate))
            return Fail($"{memory.Status} No eligible phrase: speak audibly for at least 0.3 seconds, then pause. Memory lasts eight minutes in this session; the same phrase waits at least 45 seconds before reuse.", out reason);
        AudioClip? clip = null;
        try
        {
            // Counted before creation, so a failed creation still uses up one of the frame's
            // slots.
            clipsCreatedThisFrame++;
            // One channel and the bank's rate, so the samples are taken as mono at that rate.
            clip = AudioClip.Create("Echo session voice", samples.Length, 1, rate, false);
            if (clip == null || !clip.SetData(samples, 0))
            {
                if (clip) Destroy(clip);
                return Fail("Unity could not create the replay clip.", out reason);
            }
            // Fully 3D, no looping, pitch 1 and no doppler keep the playback length equal to
            // samples divided by rate.
            positionalSource.spatialBlend = 1f;
            positionalSource.loop = false;
            positionalSource.playOnAwake = false;
            positionalSource.pitch = 1f;
            positionalSource.dopplerLevel = 0f;
            positionalSource.clip = clip;
            // Timing and suppression are updated before Play, so capture is already held back when
            // the replay becomes audible.
            replyTiming.PlaybackStarted(now);
            SuppressAllCapture(now);
            positionalSource.Play();
            // Deadline is clip length plus one second: 24000 samples at 48000 Hz gives 0.5 s + 1
            // s, so Refresh releases it 1.5 s after start at the latest.
            playbacks.Add(new Playback(speakerViewId, positionalSource, clip, Time.unscaledTime + samples.Length / (float)rate + 1f));
            reason = string.Empty;
            return true;
        }
        catch (Exception exception)
        {
            // Stops and detaches the source only if it still holds this clip, then destroys the
            // clip so none is left behind.
            if (clip)
            {
                if (positionalSource && positionalSource.clip == clip) { positionalSource.Stop(); positionalSource.clip = null; }
                Destroy(clip);
            }
            return Fail($"Unity replay failed: {exception.GetType().Name}: {exception.Message}", out reason);
        }
        finally { Array.Clear(samples, 0, samples.Length); }
    }
    /// <summary>
    /// Walks backwards because ReleasePlayback removes the entry at the index.
    /// </summary>
    public void StopPlayback(AudioSource source)
    {
        RequireMainThread();
        for (int i = playbacks.Count - 1; i >= 0; i--) if (playbacks[i].Source == source) ReleasePlayback(i);
    }
    /// <summary>
    /// Drops every speaker and bank; zeroing nextDiscovery makes the next Refresh rediscover voice
    /// chats at once.
    /// </summary>
    public void ClearSession() { RequireMainThread(); ReleaseAll(); nextDiscovery = 0f; }
    private void LateUpdate() => Refresh();
    private bool Refresh()
    {
        if (Instance != this || !isActiveAndEnabled) return false;
        // A run counts as active only when GameManager, RunManager and LevelGenerator all exist.
        bool inRun = GameManager.instance && RunManager.instance && LevelGenerator.Instance;
        if (!inRun)
        {
            // Outside a run, banks survive only when replay stays enabled and the same room is
            // still current; otherwise everything is released.
            if (!ReplayEnabled || (room != null && (!PhotonNetwork.InRoom || room != PhotonNetwork.CurrentRoom))) { ReleaseAll(); room = null; return false; }
            foreach (SpeakerMemory memory in speakers)
            {
                // While loading, a speaker whose view, owner, room membership or consent no longer
                // holds is forgotten; the rest are suspended with their banks kept.
                if (!memory.View || memory.View.Owner != memory.Owner || memory.Owner.IsInactive ||
                    room == null || room.GetPlayer(memory.Owner.ActorNumber) != memory.Owner ||
                    !HasSpeakerConsent(memory)) Forget(memory);
                else Suspend(memory, "Voice stream paused while the level loads; session bank retained.");
                memory.Bank?.Count(Environment.TickCount);
            }
            return false;
        }
        Room? currentRoom = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom : null;
        // Joining, leaving or switching rooms releases all memory from the old room and forces
        // discovery and a consent publish.
        if (room != currentRoom) { ReleaseAll(); room = currentRoom; nextDiscovery = nextConsentAttempt = 0f; }
        bool enabled = ReplayEnabled;
        bool ownConsent = OwnReplayEnabled;
        // Only transitions act here; turning replay off releases everything immediately rather
        // than waiting for speakers to expire.
        if (enabled != previouslyEnabled || ownConsent != previouslyOwnConsent)
        {
            if (!enabled) ReleaseAll();
            nextDiscovery = nextConsentAttempt = 0f;
            Report($"EnableVoiceReplay={enabled}; own replay={ownConsent}.");
            previouslyEnabled = enabled;
            previouslyOwnConsent = ownConsent;
        }
        // Called every frame; NeedsPublication and the two-second timer keep property writes rare.
        PublishConsent(ownConsent);
        if (!enabled || room == null) return false;
        // Backwards so RemoveAt does not skip entries. A destroyed chat or view, a changed view id
        // or owner, an inactive owner or one gone from the room drops the speaker and its bank.
        for (int i = speakers.Count - 1; i >= 0; i--)
        {
            SpeakerMemory memory = speakers[i];
            if (memory.Chat == null || memory.View == null || memory.View.ViewID != memory.ViewId ||
                memory.View.Owner != memory.Owner || memory.Owner.IsInactive ||
                room.GetPlayer(memory.Owner.ActorNumber) != memory.Owner)
            {
                Forget(memory);
                speakers.RemoveAt(i);
            }
        }
        // Scene-wide searches are limited to once per unscaled second; the first active listener
        // found becomes the reference for positional checks.
        if (Time.unscaledTime >= nextDiscovery)
        {
            nextDiscovery = Time.unscaledTime + 1f;
            foreach (PlayerVoiceChat chat in FindObjectsOfType<PlayerVoiceChat>()) RegisterInternal(chat);
            listener = null;
            foreach (AudioListener candidate in FindObjectsOfType<AudioListener>())
                if (candidate.isActiveAndEnabled) { listener = candidate; break; }
        }
        foreach (SpeakerMemory memory in speakers) RefreshSpeaker(memory);
        // A playback ends when its source is destroyed, no longer holds this clip, has stopped, or
        // its deadline has passed.
        for (int i = playbacks.Count - 1; i >= 0; i--)
        {
            Playback playback = playbacks[i];
            if (!playback.Source || playback.Source.clip != playback.Clip || !playback.Source.isPlaying || Time.unscaledTime >= playback.Deadline)
                ReleasePlayback(i);
        }
        // Suppression is reapplied every frame for as long as feedback stays blocked.
        if (CaptureFeedbackBlocked(Environment.TickCount)) SuppressAllCapture(Environment.TickCount);
        return true;
    }
    /// <summary>
    /// An existing entry returns true only for the same chat; another chat reusing the view id is
    /// refused. New entries need a positive view id, an active owner in the current room and a free
    /// slot.
    /// </summary>
    private bool RegisterInternal(PlayerVoiceChat chat)
    {
        if (!chat) return false;
        PhotonView view = chat.GetComponent<PhotonView>();
        if (!view || view.ViewID <= 0 || view.Owner == null || view.Owner.IsInactive ||
            room == null || room.GetPlayer(view.Owner.ActorNumber) != view.Owner) return false;
        SpeakerMemory? existing = Find(view.ViewID);
        if (existing is not null) return existing.Chat == chat;
        if (speakers.Count >= MaxSpeakers) return false;
        speakers.Add(new SpeakerMemory(chat, view));
        return true;
    }
    private void RefreshSpeaker(SpeakerMemory memory)
    {
        // Own capture needs both local ownership and IsMine; HasSpeakerConsent checks ownership
        // alone.
        bool ownSource = memory.Owner == PhotonNetwork.LocalPlayer && memory.View.IsMine;
        if (!HasSpeakerConsent(memory))
        {
            Forget(memory);
            memory.Status = ownSource ? "Voice replay is disabled or the session is not ready." : "This speaker has replay disabled or does not have the matching Echo version.";
            return;
        }
        if (!memory.Chat.isActiveAndEnabled) { Suspend(memory, "PlayerVoiceChat is disabled."); return; }
        PhotonVoiceView? voiceView = memory.Chat.GetComponent<PhotonVoiceView>();
        object? stream;
        VoiceInfo info;
        bool listeningEnabled;
        // The local side reads only the game's running microphone recorder and its float or short
        // voice; listening follows whether the recorder and voice are transmitting.
        if (ownSource)
        {
            Recorder? recorder = voiceView ? voiceView.RecorderInUse : null;
            if (!recorder) recorder = memory.Chat.GetComponent<Recorder>();
            if (recorder == null || !recorder.isActiveAndEnabled || !recorder.RecordingEnabled || recorder.SourceType != Recorder.InputSourceType.Microphone)
            {
                Suspend(memory, "Waiting for the game's existing microphone recorder; Echo never starts one.");
                return;
            }
            if (!VoiceCaptureBinding.CanReadRecorder)
            {
                Suspend(memory, "Recorder.voice is unavailable in this game version; own capture is unsupported. Remote capture still works.");
                return;
            }
            LocalVoice? voice = VoiceCaptureBinding.ReadExistingVoice(recorder);
            if (voice == null || voice is not LocalVoiceAudio<float> && voice is not LocalVoiceAudio<short>)
            {
                Suspend(memory, "Waiting for an existing float/short microphone voice from the game.");
                return;
            }
            stream = voice; info = voice.Info; listeningEnabled = recorder.TransmitEnabled && voice.TransmitEnabled;
        }
        else
        {
            Speaker? speaker = voiceView ? voiceView.SpeakerInUse : null;
            if (!speaker) speaker = memory.Chat.GetComponent<Speaker>();
            if (speaker == null || !speaker.isActiveAndEnabled || speaker.RemoteVoice == null)
            {
                Suspend(memory, "Waiting for Photon Speaker.RemoteVoice to link; no decoded speech has arrived yet.");
                return;
            }
            RemoteVoiceLink remote = speaker.RemoteVoice;
            // The remote voice's UserData must be the same int viewID, so decoded audio is never
            // stored under another speaker.
            if (!(remote.VoiceInfo.UserData is int remoteViewId) || remoteViewId != memory.ViewId)
            {
                Suspend(memory, "Remote voice identity does not match this voice-chat viewID.");
                return;
            }
            // A remote speaker is remembered only while its live source is audible at the
            // listener.
            stream = remote; info = remote.VoiceInfo; listeningEnabled = IsAudible(speaker.GetComponent<AudioSource>());
        }
        if (!VoiceCaptureBuffer.Supports(info.SamplingRate, info.Channels))
        {
            Suspend(memory, "Unsupported PCM format; supported rates are 8/12/16/24/48 kHz, mono/stereo.");
            return;
        }
        // Rebinds when there is no binding, it has stopped, or the stream object changed. The bank
        // survives the rebind unless its format differs: a 48000 Hz bank meeting a 24000 Hz stream
        // is forgotten, so the binding receives null and Binding.Buffer becomes a fresh bank.
        if (memory.Binding == null || memory.Binding.Stopped || memory.Binding.Stream != stream)
        {
            DetachStream(memory);
            if (memory.Bank != null && (memory.Bank.SamplingRate != info.SamplingRate || memory.Bank.Channels != info.Channels)) Forget(memory);
            memory.Binding = ownSource
                ? new VoiceCaptureBinding((LocalVoice)stream!, memory.Bank)
                : new VoiceCaptureBinding((RemoteVoiceLink)stream!, memory.Bank);
            memory.Bank = memory.Binding.Buffer;
        }
        int now = Environment.TickCount;
        // While feedback is blocked the bank is suppressed instead of having its gate updated.
        if (CaptureFeedbackBlocked(now)) memory.Bank!.SuppressFeedback(now);
        else memory.Bank!.SetGate(listeningEnabled && memory.AudibleOverride, now);
        memory.Status = ownSource
            ? (listeningEnabled
                ? "Existing recorder hook ready; remembering transmitted microphone phrases."
                : "Existing recorder hook ready; push-to-talk/transmission is off.")
            : (listeningEnabled && memory.AudibleOverride
                ? "Remote decoded hook ready; remembering audible microphone phrases."
                : "Remote decoded hook ready; source is currently inaudible or the controller's audibility gate is closed.");
    }
    private bool HasSpeakerConsent(SpeakerMemory memory)
    {
        bool ownSource = memory.Owner == PhotonNetwork.LocalPlayer;
        bool ownEnabled = OwnReplayEnabled;
        // The version check compares the owner's advertised string under EchoPeers.Key with
        // PluginVersion; a missing or non-string value counts as no match.
        string? advertisement = memory.Owner.CustomProperties[EchoPeers.Key] as string;
        return VoiceReplayPolicy.CanRemember(
            ownSource, ownEnabled, advertisement != null && advertisement == EnemyMod.PluginVersion,
            memory.Owner.CustomProperties[ConsentProperty] as bool?, memory.ConsentOverride);
    }
    /// <summary>
    /// Inaudible when muted, at volume 0.001 or less, not playing, the listener is paused, muted or
    /// missing, or a 3D source is beyond maxDistance: with maxDistance 20 at distance 25, 625 &gt;
    /// 400 gives false. Sources with spatialBlend 0.01 or less skip the distance test.
    /// </summary>
    private bool IsAudible(AudioSource? source)
    {
        if (source == null || !source.isActiveAndEnabled || source.mute || source.volume <= 0.001f || !source.isPlaying ||
            AudioListener.pause || AudioListener.volume <= 0f || listener == null || !listener.isActiveAndEnabled) return false;
        if (source.spatialBlend > 0.01f && (source.transform.position - listener.transform.position).sqrMagnitude > source.maxDistance * source.maxDistance) return false;
        return true;
    }
    private void PublishConsent(bool consent)
    {
        Player local = PhotonNetwork.LocalPlayer;
        if (local == null || !VoiceReplayPolicy.NeedsPublication(local.CustomProperties[ConsentProperty] as bool?, lastPublishedConsent, consent) || Time.unscaledTime < nextConsentAttempt) return;
        // The timer advances before the call, so a rejected publish waits two seconds before the
        // next try.
        nextConsentAttempt = Time.unscaledTime + 2f;
        if (local.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { [ConsentProperty] = consent })) lastPublishedConsent = consent;
    }
    /// <summary>
    /// Stops capture but keeps the bank, so remembered phrases survive a pause in the stream.
    /// </summary>
    private void Suspend(SpeakerMemory memory, string status)
    {
        DetachStream(memory); memory.Bank?.Count(Environment.TickCount); memory.Status = status;
    }
    /// <summary>
    /// The bank stays and suppresses feedback, so the next binding continues the same memory.
    /// </summary>
    private void DetachStream(SpeakerMemory memory)
    {
        memory.Binding?.DetachPreservingMemory();
        memory.Binding = null;
        memory.Bank?.SuppressFeedback(Environment.TickCount);
    }
    private SpeakerMemory? Find(int viewId)
    {
        foreach (SpeakerMemory memory in speakers) if (memory.ViewId == viewId) return memory;
        return null;
    }
    /// <summary>
    /// Disposes binding and bank and stops this speaker's playbacks; the list entry itself stays
    /// until Refresh or ReleaseAll removes it.
    /// </summary>
    private void Forget(SpeakerMemory memory)
    {
        memory.Binding?.Dispose(); memory.Binding = null;
        memory.Bank?.Dispose(); memory.Bank = null;
        for (int i = playbacks.Count - 1; i >= 0; i--) if (playbacks[i].ViewId == memory.ViewId) ReleasePlayback(i);
    }
    /// <summary>
    /// The source is stopped and cleared only if it still holds this clip, so a caller's later clip
    /// is not touched. Every release adds the feedback tail and suppresses capture.
    /// </summary>
    private void ReleasePlayback(int index)
    {
        Playback playback = playbacks[index];
        if (playback.Source && playback.Source.clip == playback.Clip) { playback.Source.Stop(); playback.Source.clip = null; }
        if (playback.Clip) Destroy(playback.Clip);
        playbacks.RemoveAt(index);
        replyTiming.SuppressFeedback(Environment.TickCount, VoiceReplyTiming.FeedbackTailMilliseconds);
        SuppressAllCapture(Environment.TickCount);
    }
    /// <summary>
    /// Banks are disposed before playbacks are released, and timing and activity are reset last so
    /// no old window outlives the session.
    /// </summary>
    private void ReleaseAll()
    {
        foreach (SpeakerMemory memory in speakers) Forget(memory);
        speakers.Clear();
        for (int i = playbacks.Count - 1; i >= 0; i--) ReleasePlayback(i);
        replyTiming.Reset();
        Array.Clear(heardActivity, 0, heardActivity.Length);
    }
    /// <summary>
    /// Reasons are checked in order: component disabled, Initialize not called, no room while
    /// enabled, then the config flag off.
    /// </summary>
    private string DisabledReason()
        => !isActiveAndEnabled? "Echo's VoiceReplay component is disabled."
        : enableVoiceReplay == null ? "VoiceReplay.Initialize(config, diagnosticSink) has not been called."
        : enableVoiceReplay.Value ? "No current Photon room; Echo only remembers voice from the current session."
        : "Voice replay is off: set [Echo.Voice] EnableVoiceReplay=true.";
    /// <summary>
    /// The reason is always returned to the caller; only the diagnostic report is limited to one
    /// every two seconds.
    /// </summary>
    private bool Fail(string message, out string reason)
    {
        reason = message;
        if (Time.unscaledTime >= nextFailureReport) { nextFailureReport = Time.unscaledTime + 2f; Report($"Replay unavailable: {message}"); }
        return false;
    }
    private void Report(string message)
    {
        if (report != null) report("Echo: " + message);
        else Debug.Log("Echo: " + message);
    }
    /// <summary>
    /// Compares with the thread id captured in Awake and throws off that thread.
    /// </summary>
    private void RequireMainThread()
    {
        if (System.Threading.Thread.CurrentThread.ManagedThreadId != mainThread)
            throw new InvalidOperationException("Echo VoiceReplay public methods require Unity's main thread.");
    }
    /// <summary>
    /// Identity fields are fixed at registration, so Refresh can detect a changed view id or owner
    /// by comparing against the live view.
    /// </summary>
    private sealed class SpeakerMemory
    {
        internal readonly PlayerVoiceChat Chat;
        internal readonly PhotonView View;
        internal readonly Player Owner;
        internal readonly int ViewId;
        internal bool? ConsentOverride;
        internal VoiceCaptureBinding? Binding;
        internal VoiceCaptureBuffer? Bank;
        /// <summary>
        /// Defaults to audible; only SetSpeakerAudible changes it.
        /// </summary>
        internal bool AudibleOverride = true;
        internal string Status = "Waiting for a voice stream.";
        internal SpeakerMemory(PlayerVoiceChat chat, PhotonView view)
        { Chat = chat; View = view; Owner = view.Owner!; ViewId = view.ViewID; }
    }
    /// <summary>
    /// Deadline is in Time.unscaledTime seconds, matching the check in Refresh.
    /// </summary>
    private sealed class Playback
    {
        internal readonly int ViewId; internal readonly AudioSource Source; internal readonly AudioClip Clip; internal readonly float Deadline;
        internal Playback(int viewId, AudioSource source, AudioClip clip, float deadline)
        { ViewId = viewId; Source = source; Clip = clip; Deadline = deadline; }
    }
    private void OnDisable()
    {
        if (Instance != this) return;
        // Zeroing the timer lets false be published at once before all memory and playbacks are
        // released.
        nextConsentAttempt = 0f; PublishConsent(false); ReleaseAll();
        if (SoloVoiceCapture.Instance) SoloVoiceCapture.Instance.StopCapture();
        room = null;
    }
    private void OnDestroy()
    {
        // Only the registered instance tears down shared state and clears Instance, leaving a
        // later Awake free to register.
        if (Instance != this) return; ReleaseAll(); report = null; listener = null; Instance = null;
    }
}
