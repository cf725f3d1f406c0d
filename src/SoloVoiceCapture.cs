/*
 * Records the local player's microphone into an in-memory phrase buffer during single-player
 * generated levels, and plays remembered phrases back through an AudioSource it is given. Update
 * does the work each frame: it cleans up finished playback and decides whether a solo session is
 * ready. It also starts or retries the microphone, watches for a stalled device, and copies new
 * samples from Unity's looping microphone clip into VoiceCaptureBuffer in 20 ms chunks. Capture is
 * gated by mute, push-to-talk, paused audio and feedback suppression, so replayed audio is not
 * recorded again. Callers use TryScheduleReply for timing cues and TryPlay or StopPlayback to
 * manage temporary clips. StopCapture discards stored phrases, while StopInput(true) keeps them
 * across device restarts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RepoEnemyMod;

/// <summary>
/// The high execution order makes Update run after scripts with the default order in the same
/// frame.
/// </summary>
[DefaultExecutionOrder(10000)]
public sealed class SoloVoiceCapture : MonoBehaviour
{
    /// <summary>
    /// Set in Awake, and cleared in OnDestroy only while it still points to this component.
    /// </summary>
    public static SoloVoiceCapture Instance { get; private set; }

    /// <summary>
    /// Unity's object-to-bool conversion makes this false both when no clip exists and after the
    /// clip has been destroyed.
    /// </summary>
    public bool Capturing => (bool)microphoneClip;

    /// <summary>
    /// Zero when no buffer exists, for example before the first start or after StopCapture.
    /// </summary>
    public int PhraseCount => buffer?.Count(Environment.TickCount) ?? 0;

    private AudioClip microphoneClip;

    /// <summary>
    /// Survives StopInput(true), so phrases outlive device restarts; only StopCapture or a change
    /// in sample format disposes it.
    /// </summary>
    private VoiceCaptureBuffer buffer;

    /// <summary>
    /// Holds one 20 ms chunk of interleaved samples and is reset to empty whenever input stops.
    /// </summary>
    private float[] frame = Array.Empty<float>();

    private string device;

    /// <summary>
    /// Read cursor in sample frames inside the looping clip; it advances in whole chunks and wraps
    /// at clip.samples.
    /// </summary>
    private int readPosition;

    /// <summary>
    /// Last microphone write position seen; -1 makes the first valid reading count as progress.
    /// </summary>
    private int previousMicPosition = -1;

    private float startedAt;

    /// <summary>
    /// True only after this component called Microphone.Start itself, so StopInput never ends a
    /// device it did not open.
    /// </summary>
    private bool ownsMicrophone;

    /// <summary>
    /// Earliest unscaled time for the next start attempt; zero allows an immediate retry.
    /// </summary>
    private float nextAttempt;

    private bool soloMuted;

    /// <summary>
    /// Maps each AudioSource to the temporary clip created for it, so that clip can be destroyed
    /// when playback ends.
    /// </summary>
    private readonly Dictionary<AudioSource, AudioClip> playing = new();

    private readonly VoiceReplyTiming replyTiming = new();

    /// <summary>
    /// Harmony field references read private game fields by name: the chosen microphone, the mute
    /// toggle and the push-to-talk mode.
    /// </summary>
    private static readonly HarmonyLib.AccessTools.FieldRef<SessionManager, string> MicDevice =
        HarmonyLib.AccessTools.FieldRefAccess<SessionManager, string>("micDeviceCurrent");

    private static readonly HarmonyLib.AccessTools.FieldRef<DataDirector, bool> Muted =
        HarmonyLib.AccessTools.FieldRefAccess<DataDirector, bool>("toggleMute");

    private static readonly HarmonyLib.AccessTools.FieldRef<AudioManager, bool> PushToTalk =
        HarmonyLib.AccessTools.FieldRefAccess<AudioManager, bool>("pushToTalk");

    /// <summary>
    /// A single-element array reused on every TryScheduleReply call and cleared once a cue is
    /// scheduled.
    /// </summary>
    private readonly VoiceSpeechActivity[] heardActivity = new VoiceSpeechActivity[1];

    public string PlaybackStatus { get; private set; } = "Waiting for solo voice. Speak normally, then pause.";

    public string Status { get; private set; } = "Solo voice starts automatically in a generated level (RAM only).";

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// A device must be chosen, connected and not already recording before Unity is asked to start
    /// it; each outcome is stored in Status and also returned.
    /// </summary>
    private string StartCapture()
    {
        var session = SessionManager.instance;
        device = session ? MicDevice(session) : null;
        if (string.IsNullOrEmpty(device))
            return Status = "No microphone selected in the game's audio settings.";
        if (!Microphone.devices.Contains(device))
            return Status = "Selected microphone unavailable. Choose a connected device in the game's audio settings.";
        if (Microphone.IsRecording(device))
            return Status = "Selected microphone is already in use by Unity; Echo did not take it over.";
        try
        {
            // Requests a looping two-second clip at 48 kHz; the frequency and channel count
            // actually used are read back from the clip below.
            microphoneClip = Microphone.Start(device, true, 2, 48000);
            // Assigned before the null check, so a failed start never leaves ownsMicrophone true.
            ownsMicrophone = microphoneClip;
            if (!microphoneClip)
                throw new InvalidOperationException("Microphone returned no stream.");
            if (buffer != null)
            {
                // A kept buffer is reused only if its rate and channel count match the new clip;
                // otherwise it is disposed and rebuilt, losing its phrases.
                if (buffer.SamplingRate != microphoneClip.frequency || buffer.Channels != microphoneClip.channels)
                {
                    buffer.Dispose();
                    buffer = null;
                }
            }
            if (buffer == null)
                buffer = new VoiceCaptureBuffer(microphoneClip.frequency, microphoneClip.channels);
            buffer.RestartStream();
            // Dividing the frequency by 50 gives 20 ms of frames; at 48000 Hz that is 960 floats
            // for mono and 1920 for stereo.
            frame = new float[microphoneClip.frequency / 50 * microphoneClip.channels];
            readPosition = 0;
            previousMicPosition = -1;
            startedAt = Time.unscaledTime;
            return Status = "Echo solo voice ON (RAM only). Speak, then pause. Mute/PTT apply.";
        }
        catch (Exception ex)
        {
            StopInput(true);
            return Status = "Solo microphone unavailable: " + ex.Message;
        }
    }

    private void Update()
    {
        // Iterates over a snapshot of the keys because StopPlayback removes entries from the
        // dictionary.
        foreach (var source in playing.Keys.ToArray())
            if (!source || !source.isPlaying)
                StopPlayback(source);

        // Counts as a level only in single-player, during a run in a level, after the level has
        // finished generating.
        bool level = GameManager.instance && RunManager.instance && !SemiFunc.IsMultiplayer()
            && SemiFunc.RunIsLevel() && LevelGenerator.Instance && LevelGenerator.Instance.Generated;
        if (level && SemiFunc.NoTextInputsActive() && SemiFunc.InputDown(InputKey.SecondaryFire))
            soloMuted = !soloMuted;
        if (!level) soloMuted = false;

        var session = SessionManager.instance;
        string desired = session ? MicDevice(session) : null;
        var player = SemiFunc.PlayerGetLocal();
        var director = DataDirector.instance;
        var audio = AudioManager.instance;
        bool ready = VoiceReplayPolicy.SoloSessionReady(
            VoiceReplay.Instance && VoiceReplay.Instance.OwnReplayEnabled,
            level, level && player && director && audio, desired);
        if (!ready)
        {
            // Leaving the ready state tears everything down, including stored phrases, not just
            // the device.
            if (Capturing || buffer != null || playing.Count > 0) StopCapture();
            return;
        }

        buffer?.Count(Environment.TickCount);
        if (Capturing && device != desired)
        {
            // The selected microphone changed; switch immediately instead of
            // waiting for the retry timer to expire.
            StopInput(true);
            nextAttempt = 0f;
        }
        if (!Capturing)
        {
            if (Time.unscaledTime < nextAttempt) return;
            // Failed starts are retried at most once every 10 seconds.
            nextAttempt = Time.unscaledTime + 10f;
            StartCapture();
            if (!Capturing) return;
        }

        int position = Microphone.GetPosition(device);
        if (position >= 0 && position != previousMicPosition)
        {
            previousMicPosition = position;
            startedAt = Time.unscaledTime;
        }
        // If the write position has not moved for 5 seconds, the device is treated as stalled:
        // input stops with memory kept, and the next attempt waits 10 seconds.
        if (Time.unscaledTime - startedAt > 5f)
        {
            StopInput(true);
            nextAttempt = Time.unscaledTime + 10f;
            Status = "No microphone samples received. Check microphone/device permission manually.";
            return;
        }
        if (position < 0) return;

        var clip = microphoneClip;
        int framesPerChunk = frame.Length / clip.channels;
        // Distance from the read cursor to the write position around the ring; with a 96000-frame
        // clip, position 100 and readPosition 95000 give (100 - 95000 + 96000) % 96000 = 1100.
        int available = (position - readPosition + clip.samples) % clip.samples;
        int now = Environment.TickCount;
        // Any active playback, or the reply timer's feedback window, blocks capture so the replay
        // is not recorded back.
        bool feedbackBlocked = playing.Count > 0 || replyTiming.FeedbackBlocked(now);
        bool allow = VoiceReplayPolicy.SoloCaptureAllowed(
            feedbackBlocked, AudioListener.pause || AudioListener.volume <= 0f,
            soloMuted || Muted(director), director.SettingValueFetch(DataDirector.Setting.Voice) > 0,
            PushToTalk(audio), SemiFunc.InputHold(InputKey.PushToTalk));
        if (feedbackBlocked) buffer.SuppressFeedback(now); else buffer.SetGate(allow, now);
        Status = "Echo solo voice ON | phrases: " + buffer.Count(Environment.TickCount)
            + " | " + (allow ? "speak then pause" : playing.Count > 0 ? "replaying (capture paused)"
                : "muted / hold push-to-talk");
        // When capture is not allowed, or more than a quarter second is pending (12000 frames at
        // 48 kHz), the cursor jumps to the write position and the backlog is dropped.
        if (!allow || available > clip.frequency / 4)
        {
            readPosition = position;
            return;
        }
        // Only whole 20 ms chunks are read; a remainder waits for a later frame, because
        // readPosition moves only in steps of framesPerChunk.
        for (; available >= framesPerChunk; available -= framesPerChunk)
        {
            if (!clip.GetData(frame, readPosition))
            {
                StopInput(true);
                Status = "Microphone sample read failed; capture stopped.";
                return;
            }
            buffer.Push(frame, false);
            readPosition = (readPosition + framesPerChunk) % clip.samples;
        }
    }

    public bool TryScheduleReply(out VoiceReplyCue cue)
    {
        cue = default;
        // Returns false without touching the reply timer when capture, replay or audio output is
        // off.
        if (!Capturing || buffer == null || !VoiceReplay.Instance || !VoiceReplay.Instance.OwnReplayEnabled
            || AudioListener.pause || AudioListener.volume <= 0f)
            return false;
        int now = Environment.TickCount;
        // The one activity sample is passed as a one-slot array with a count of 0 or 1.
        int heardCount = buffer.TryGetActivity(now, 0, out var speech) ? 1 : 0;
        heardActivity[0] = speech;
        bool scheduled = replyTiming.TryConsume(0, heardActivity, heardCount, now,
            buffer.CanCopy(now), playing.Count > 0, out cue);
        if (!scheduled) return false;
        buffer.SuppressFeedback(now);
        Array.Clear(heardActivity, 0, heardActivity.Length);
        return true;
    }

    public bool TryPlay(AudioSource source)
    {
        if (!VoiceReplay.Instance || !VoiceReplay.Instance.OwnReplayEnabled
            || AudioListener.pause || AudioListener.volume <= 0f)
        {
            PlaybackStatus = "Voice replay is disabled or audio is paused/muted.";
            return false;
        }
        if (!Capturing || buffer == null)
        {
            PlaybackStatus = "Solo voice unavailable. Check microphone and EnableVoiceReplay; capture starts automatically in a generated level.";
            return false;
        }
        // A source is refused if it is already playing, already holds a clip, or if four sources
        // are already playing.
        if (!source || source.isPlaying || source.clip || playing.Count >= 4)
        {
            PlaybackStatus = "Echo is already speaking or his audio source is unavailable.";
            return false;
        }
        int time = Environment.TickCount;
        if (buffer.TryGetActivity(time, 0, out var speech) && speech.Speaking)
        {
            PlaybackStatus = "Waiting for the player's speech to pause.";
            return false;
        }
        // If TryCopy fails, no clip is created and no cleanup is needed.
        if (!buffer.TryCopy(time, out var samples, out int rate))
        {
            PlaybackStatus = "No eligible phrase yet. Speak, then pause; phrases last eight minutes in this session, with a 45-second repeat guard.";
            return false;
        }
        try
        {
            // Builds a mono clip at the rate returned by TryCopy; if SetData fails, the clip is
            // destroyed and nothing is added to playing.
            var clip = AudioClip.Create("Echo solo session phrase", samples.Length, 1, rate, false);
            if (!clip.SetData(samples, 0))
            {
                Destroy(clip);
                return false;
            }
            source.clip = clip;
            source.pitch = 1f;
            source.dopplerLevel = 0f;
            source.spatialBlend = 1f;
            source.loop = false;
            source.volume = 1f;
            // Registered before Play, so Update and StopPlayback can always find and destroy the
            // clip.
            playing[source] = clip;
            replyTiming.PlaybackStarted(time);
            buffer.SuppressFeedback(time);
            source.Play();
            PlaybackStatus = "Playing a recorded phrase from this session.";
            EnemyMod.Log.LogInfo("Echo replayed the cloned solo player's recorded phrase.");
            return true;
        }
        finally
        {
            // The copied samples are zeroed whether or not a clip was built.
            Array.Clear(samples, 0, samples.Length);
        }
    }

    /// <summary>
    /// Ignores sources this component did not start. It stops and clears a source only while the
    /// source still holds the clip made here, then extends feedback suppression in both the reply
    /// timer and the buffer.
    /// </summary>
    public void StopPlayback(AudioSource source)
    {
        if (!playing.TryGetValue(source, out var clip)) return;
        if (source && source.clip == clip)
        {
            source.Stop();
            source.clip = null;
        }
        if (clip) Destroy(clip);
        playing.Remove(source);
        replyTiming.SuppressFeedback(Environment.TickCount, VoiceReplyTiming.FeedbackTailMilliseconds);
        buffer?.SuppressFeedback(Environment.TickCount);
    }

    public void StopCapture()
    {
        // StopInput(false) disposes the buffer, so every remembered phrase is lost, and reply
        // timing and heard activity are reset as well.
        StopInput(false);
        replyTiming.Reset();
        Array.Clear(heardActivity, 0, heardActivity.Length);
        Status = "Solo voice stopped; remembered phrases cleared.";
    }

    private void StopInput(bool preserveMemory)
    {
        if (ownsMicrophone) Microphone.End(device);
        ownsMicrophone = false;
        if (microphoneClip) Destroy(microphoneClip);
        microphoneClip = null;
        // With preserveMemory, stored phrases stay and only the stream restarts; otherwise the
        // buffer is disposed and dropped.
        if (preserveMemory) buffer?.RestartStream();
        else { buffer?.Dispose(); buffer = null; }
        Array.Clear(frame, 0, frame.Length);
        frame = Array.Empty<float>();
        // Ending input also ends all playback and destroys its clips.
        foreach (var source in playing.Keys.ToArray()) StopPlayback(source);
    }

    private void OnDisable()
    {
        StopCapture();
    }

    private void OnDestroy()
    {
        StopCapture();
        if (Instance == this) Instance = null;
    }
}
