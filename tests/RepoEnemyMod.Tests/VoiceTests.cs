using System;
using System.Linq;
using System.Threading;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Voice.Unity;
using RepoEnemyMod;
using UnityEngine;
using Xunit;

namespace RepoEnemyMod.Tests;

public class VoiceTests
{
    /// <summary>A tone of `seconds` (amplitude 0.3) and then `silence` seconds of quiet, mono.</summary>
    static float[] Speech(float hz, float seconds, float silence = 0.5f, int rate = 48000)
    {
        var pcm = new float[(int)(rate * (seconds + silence))];
        for (int i = 0; i < rate * seconds; i++) pcm[i] = 0.3f * MathF.Sin(2f * MathF.PI * hz * i / rate);
        return pcm;
    }

    static string Screen => string.Join(" | ", StandIn.ScreenText);

    static (EchoController Echo, AudioSource Voice) SpawnEcho()
    {
        var echo = PluginHost.PressF3();
        // Spawned on the first frame, Echo takes its disguise on the next.
        StandIn.Step();
        return (echo, echo.GetComponentInChildren<AudioSource>());
    }

    [Fact]
    public void SoloPhraseIsKeptAndEchoRepliesWithItAfterThePause()
    {
        PluginHost.Fresh();
        StandInGame.GenerateLevel(levelsCompleted: 0);
        var player = StandInGame.AddPlayer(StandInGame.RoomCenter(1), Vector3.forward);
        StandInGame.SelectMicrophone("Desk Mic", connected: false);
        StandIn.Step();
        Assert.Equal("Selected microphone unavailable. Choose a connected device in the game's audio settings.", SoloVoiceCapture.Instance.Status);
        Assert.DoesNotContain("Echo solo voice ON", Screen);

        // Connected, the device is taken at the next attempt (ten seconds on).
        StandInGame.SelectMicrophone("Desk Mic");
        StandIn.RunSeconds(10f);
        var (echo, voice) = SpawnEcho();
        Assert.Contains("Echo solo voice ON | phrases: 0 | speak then pause", Screen);

        // Secondary fire mutes: nothing said is kept; pressed again, it unmutes.
        void Toggle()
        {
            StandInGame.PressInput(InputKey.SecondaryFire);
            StandIn.Step();
        }
        void SayAndSee(int phrases, string state)
        {
            StandInGame.Speak(player, Speech(220f, 1f));
            StandIn.RunSeconds(1.5f);
            Assert.Equal(phrases, SoloVoiceCapture.Instance.PhraseCount);
            Assert.Contains($"Echo solo voice ON | phrases: {phrases} | {state}", Screen);
        }
        Toggle();
        SayAndSee(0, "muted / hold push-to-talk");
        Toggle();
        SayAndSee(1, "speak then pause");
        Assert.False(voice.isPlaying);

        // After the player's pause (measured in real milliseconds) Echo says the phrase, while it is still near.
        Thread.Sleep(1300);
        for (int frame = 0; frame < 30 && !voice.isPlaying; frame++) StandIn.Step();
        Assert.True(voice.isPlaying);
        Assert.InRange(voice.clip.length, 1f, 1.15f);
        var heard = new float[512];
        StandIn.Step(6);
        voice.GetOutputData(heard, 0);
        Assert.InRange(heard.Max(MathF.Abs), 0.25f, 0.31f);

        // In the next level TestVoice replays a phrase at once.
        StandIn.EndScene();
        StandInGame.GenerateLevel(levelsCompleted: 0);
        player = StandInGame.AddPlayer(StandInGame.RoomCenter(1), Vector3.forward);
        StandInGame.SelectMicrophone("Desk Mic");
        StandIn.RunSeconds(6f);
        (echo, voice) = SpawnEcho();
        StandInGame.Speak(player, Speech(330f, 0.8f));
        StandIn.RunSeconds(1.5f);
        Thread.Sleep(400);
        Assert.Equal("Echo is replaying your recorded voice.", echo.TestVoice());
        Assert.True(voice.isPlaying);
    }

    [Fact]
    public void RoomRemembersConsentingSpeakersAndTheCueReplaysTheCopiedPlayer()
    {
        PluginHost.Fresh();
        StandInGame.GenerateLevel(levelsCompleted: 0);
        var local = StandInGame.AddPlayer(StandInGame.RoomCenter(1), Vector3.forward);
        StandInGame.MakeMultiplayer();
        var rita = StandInGame.AddPlayer(StandInGame.RoomCenter(1) + Vector3.right * 2f, Vector3.forward, local: false, name: "Rita");
        rita.photonView.Owner.SetCustomProperties(new Hashtable { [EchoPeers.Key] = EnemyMod.PluginVersion });
        var (echo, voice) = SpawnEcho();
        // Quinn joins after Echo took its disguise and has replay turned off.
        var quinn = StandInGame.AddPlayer(StandInGame.RoomCenter(1) + Vector3.right * -2f, Vector3.forward, local: false, name: "Quinn");
        quinn.photonView.Owner.SetCustomProperties(new Hashtable { [EchoPeers.Key] = EnemyMod.PluginVersion, [VoiceReplay.ConsentProperty] = false });
        int Chat(PlayerAvatar player) => StandInGame.JoinVoiceChat(player).GetComponent<PhotonView>().ViewID;
        int localChat = Chat(local), ritaChat = Chat(rita), quinnChat = Chat(quinn);
        StandIn.RunSeconds(1.1f);
        Assert.Equal(true, PhotonNetwork.LocalPlayer.CustomProperties[VoiceReplay.ConsentProperty]);

        StandInGame.Speak(local, Speech(220f, 0.6f));
        StandInGame.Speak(rita, Speech(300f, 1f));
        StandInGame.Speak(rita, Speech(400f, 1.2f));
        StandInGame.Speak(quinn, Speech(500f, 1f));
        var replay = VoiceReplay.Instance;
        Assert.EndsWith("Completed segments: 1.", replay.GetStatus(localChat));
        Assert.EndsWith("Completed segments: 2.", replay.GetStatus(ritaChat));
        Assert.Equal("This speaker has replay disabled or does not have the matching Echo version. Completed segments: 0.", replay.GetStatus(quinnChat));

        // Once nobody is talking (real milliseconds), Rita's phrase plays on Echo's voice source.
        Thread.Sleep(400);
        Assert.True(replay.TryPlay(ritaChat, voice));
        Assert.True(voice.isPlaying);
        Assert.InRange(voice.clip.length, 1f, 1.35f);
        StandIn.RunSeconds(1.5f);
        Assert.False(voice.isPlaying);

        // The host's cue plays the copied player's own phrase.
        echo.GetComponent<PhotonView>().RPC("EchoVoiceCue", RpcTarget.All, echo.CopiedPlayerViewId);
        Assert.True(voice.isPlaying);
        if (echo.CopiedPlayerViewId == local.photonView.ViewID) Assert.InRange(voice.clip.length, 0.6f, 0.75f);
        else Assert.InRange(voice.clip.length, 1f, 1.35f);
    }

    /// <summary>Pushes 20 ms frames at 16 kHz (a tone, or quiet at amplitude 0) from t on, renewing the gate with
    /// `gate` each frame (null: not renewed).</summary>
    static void Say(VoiceCaptureBuffer bank, ref int t, float seconds, float amplitude = 0.3f, bool? gate = true)
    {
        var frame = new float[320];
        for (int i = 0; i < frame.Length; i++) frame[i] = amplitude * MathF.Sin(i * 0.2f);
        for (int n = 0; n < Math.Round(seconds * 50); n++, t += 20)
        {
            if (gate is bool open) bank.SetGate(open, t);
            bank.PushAt(frame, false, t);
        }
    }

    [Fact]
    public void CaptureBufferKeepsWholePhrasesOnceAndGuardsRepeats()
    {
        var bank = new VoiceCaptureBuffer(16000, 1, 7);
        int t = 1000;
        // Under 0.3 s of speech is no phrase; 0.5 s then 0.3 s of quiet is one, trimmed to 80 ms of quiet.
        Say(bank, ref t, 0.2f); Say(bank, ref t, 0.4f, 0f);
        Assert.Equal(0, bank.Count(t));
        Say(bank, ref t, 0.5f);
        Assert.True(bank.TryGetActivity(t, 9, out var talking) && talking.Speaking);
        Say(bank, ref t, 0.4f, 0f);
        Assert.False(bank.TryGetActivity(t, 9, out talking) && talking.Speaking);
        Assert.Equal(1, bank.Count(t));
        // The same words again are not kept twice.
        Say(bank, ref t, 0.5f); Say(bank, ref t, 0.4f, 0f);
        Assert.Equal(1, bank.Count(t));
        Assert.True(bank.TryCopy(t, out var copy, out int rate));
        Assert.Equal((16000, 9280), (rate, copy.Length));
        Assert.Equal(0f, copy[0]);
        // A played phrase waits 45 s; a kept one lasts eight minutes.
        Assert.False(bank.CanCopy(t + 44_000));
        Assert.True(bank.CanCopy(t + 45_000));
        Assert.Equal(0, bank.Count(t + 480_000));

        // A closed gate keeps nothing, nor does an open one 250 ms after its last renewal.
        bank = new VoiceCaptureBuffer(16000, 1, 7);
        Say(bank, ref t, 0.5f, gate: false); Say(bank, ref t, 0.4f, 0f, false);
        bank.SetGate(true, t);
        t += 260;
        Say(bank, ref t, 0.5f, gate: null); Say(bank, ref t, 0.4f, 0f, null);
        Assert.Equal(0, bank.Count(t));
        // Closing the gate (push-to-talk let go) ends a phrase; one is at most three seconds long.
        Say(bank, ref t, 0.5f);
        bank.SetGate(false, t);
        Say(bank, ref t, 4f, 0.25f); Say(bank, ref t, 0.4f, 0f);
        Assert.Equal(2, bank.Count(t));
        Assert.True(bank.TryCopy(t, out var first, out _));
        Assert.True(bank.TryCopy(t, out var second, out _));
        Assert.Equal(new[] { 8000, 48000 }, new[] { first.Length, second.Length }.Order());
        Assert.Throws<ArgumentOutOfRangeException>(() => new VoiceCaptureBuffer(44100, 1));
    }

    [Fact]
    public void ReplyTimingWaitsForTheGapAndCooldownAndAnswersEachSpeechOnce()
    {
        var timing = new VoiceReplyTiming();
        var heard = new VoiceSpeechActivity[2];
        bool Reply(int now, int count = 1, bool phrase = true, bool playing = false) =>
            timing.TryConsume(5, heard, count, now, phrase, playing, out _);
        // The copied speaker (5): nothing while talking, then 1.25 s after the speech ends.
        heard[0] = new VoiceSpeechActivity(5, 1, 10_000, true);
        Assert.False(Reply(11_300));
        heard[0] = new VoiceSpeechActivity(5, 1, 10_000, false);
        Assert.False(Reply(11_200));
        Assert.False(Reply(11_300, phrase: false));
        Assert.False(Reply(11_300, playing: true));
        Assert.False(Reply(11_300, count: 3));
        Assert.True(timing.TryConsume(5, heard, 1, 11_300, true, false, out var cue));
        Assert.Equal((5, 5, 1300, false), (cue.ReplaySpeakerViewId, cue.HeardSpeakerViewId, cue.QuietMilliseconds, cue.FromAnotherSpeaker));
        // Another speaker wins over fresher copied speech after 0.65 s, once the 9 s cooldown is over.
        heard[0] = new VoiceSpeechActivity(5, 3, 19_500, false);
        heard[1] = new VoiceSpeechActivity(7, 2, 19_000, false);
        Assert.False(Reply(19_650, 2));
        Assert.True(timing.TryConsume(5, heard, 2, 20_300, true, false, out cue));
        Assert.Equal((7, true), (cue.HeardSpeakerViewId, cue.FromAnotherSpeaker));
        // The same speech is answered once; speech over 4 s old starts nothing.
        heard[1] = new VoiceSpeechActivity(7, 2, 29_500, false);
        Assert.False(Reply(30_300, 2));
        heard[1] = new VoiceSpeechActivity(7, 4, 30_000, false);
        Assert.False(Reply(34_100, 2));
        // The copied speaker waits 25 s after the last reply.
        heard[0] = new VoiceSpeechActivity(5, 5, 44_000, false);
        Assert.False(Reply(45_250));
        Assert.True(Reply(45_300));
        // Another speaker's own quiet counts, however fresh the copied speaker's speech is.
        heard[0] = new VoiceSpeechActivity(5, 6, 60_000, false);
        heard[1] = new VoiceSpeechActivity(7, 7, 59_600, false);
        Assert.True(timing.TryConsume(5, heard, 2, 60_300, true, false, out cue));
        Assert.Equal((7, 700), (cue.HeardSpeakerViewId, cue.QuietMilliseconds));

        // A shorter suppression never cuts a longer one short.
        timing.Reset();
        timing.SuppressFeedback(0, 3500);
        timing.SuppressFeedback(1000, 500);
        Assert.True(timing.FeedbackBlocked(3400));
        Assert.False(timing.FeedbackBlocked(3500));
    }

    [Fact]
    public void ReplayPolicyGates()
    {
        // Remote speakers need the matching version and no "false" advertised; the session override vetoes only when false.
        Assert.True(VoiceReplayPolicy.CanRemember(false, false, true, null, null));
        Assert.False(VoiceReplayPolicy.CanRemember(false, true, true, false, true));
        Assert.False(VoiceReplayPolicy.CanRemember(false, true, false, true, null));
        Assert.True(VoiceReplayPolicy.CanRemember(true, true, false, false, null));
        Assert.False(VoiceReplayPolicy.CanRemember(true, false, true, true, true));
        Assert.False(VoiceReplayPolicy.CanRemember(true, true, true, true, false));
        // Solo capture: push-to-talk needs the key held; mute, pause, replay or zero voice volume stop it.
        Assert.True(VoiceReplayPolicy.SoloCaptureAllowed(false, false, false, true, false, false));
        Assert.True(VoiceReplayPolicy.SoloCaptureAllowed(false, false, false, true, true, true));
        Assert.False(VoiceReplayPolicy.SoloCaptureAllowed(false, false, false, true, true, false));
        Assert.False(VoiceReplayPolicy.SoloCaptureAllowed(false, false, true, true, false, false));
        Assert.False(VoiceReplayPolicy.SoloCaptureAllowed(false, false, false, false, false, false));
        Assert.False(VoiceReplayPolicy.SoloCaptureAllowed(false, true, false, true, false, false));
        Assert.False(VoiceReplayPolicy.SoloCaptureAllowed(true, false, false, true, false, false));
        Assert.False(VoiceReplayPolicy.SoloSessionReady(true, true, true, ""));
        Assert.True(VoiceReplayPolicy.SoloSessionReady(true, true, true, "Mic"));
        // Consent is published again until the room shows what was last sent.
        Assert.True(VoiceReplayPolicy.NeedsPublication(null, true, true));
        Assert.True(VoiceReplayPolicy.NeedsPublication(true, false, true));
        Assert.False(VoiceReplayPolicy.NeedsPublication(false, false, false));
    }

    [Fact]
    public void CaptureBindingTapsStreamsUntilTheyEnd()
    {
        PluginHost.Fresh();
        void Feed(Action<float[]> send, VoiceCaptureBuffer bank, float hz = 300f)
        {
            var phrase = Speech(hz, 0.5f, 0.4f, 16000);
            bank.SetGate(true, Environment.TickCount);
            for (int at = 0; at < phrase.Length; at += 320) send(phrase[at..(at + 320)]);
        }
        int Count(VoiceCaptureBinding binding) => binding.Buffer.Count(Environment.TickCount);
        // A remote stream: decoded frames are kept until the stream is removed.
        var speaker = new GameObject("Speaker").AddComponent<Speaker>();
        var link = speaker.StandInLink(16000, 1, 42);
        var remote = new VoiceCaptureBinding(link);
        Assert.Same(link, remote.Stream);
        Feed(f => link.StandInFeed(f), remote.Buffer);
        Assert.Equal(1, Count(remote));
        speaker.StandInUnlink();
        Assert.True(remote.Stopped);
        Feed(f => link.StandInFeed(f), remote.Buffer, 400f);
        Assert.Equal(1, Count(remote));
        // Detached, the memory stays for the next stream of the same format; disposed, it is gone.
        remote.DetachPreservingMemory();
        var next = speaker.StandInLink(16000, 1, 42);
        var again = new VoiceCaptureBinding(next, remote.Buffer);
        Feed(f => next.StandInFeed(f), again.Buffer, 400f);
        Assert.Equal(2, Count(again));
        Assert.Throws<ArgumentException>(() => new VoiceCaptureBinding(speaker.StandInLink(48000, 1, 42), again.Buffer));
        again.Dispose();
        Assert.Equal(0, Count(again));

        // The game's recorder: its own voice is tapped while it transmits, float or short samples alike.
        var recorder = new GameObject("Recorder").AddComponent<Recorder>();
        foreach (bool shorts in new[] { false, true })
        {
            recorder.StandInStartRecording(16000, 1, shorts);
            var local = new VoiceCaptureBinding(VoiceCaptureBinding.ReadExistingVoice(recorder));
            recorder.TransmitEnabled = false;
            Feed(recorder.StandInFeed, local.Buffer);
            Assert.Equal(0, Count(local));
            recorder.TransmitEnabled = true;
            Feed(recorder.StandInFeed, local.Buffer);
            Assert.Equal(1, Count(local));
            recorder.StandInStopRecording();
            Assert.True(local.Stopped);
        }
    }
}
