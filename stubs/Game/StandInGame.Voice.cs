// Stand-in for the host game's own scene setup (voice part): the microphone chosen in the audio settings, players joining voice chat, and what they say.
using System;
using Photon.Pun;
using Photon.Voice.PUN;
using Photon.Voice.Unity;
using UnityEngine;

public static partial class StandInGame
{
    // The game's audio settings select this capture device; one that is not connected is missing from the device list.
    public static void SelectMicrophone(string device, bool connected = true)
    {
        Boot();
        SessionManager.instance.micDeviceCurrent = device;
        Microphone.StandInDevices.Remove(device);
        if (connected) Microphone.StandInDevices.Add(device);
    }

    // The player's voice chat joins the room's voice: the local player's recorder starts on the microphone, a
    // remote player's speaker links the decoded stream that carries the voice chat's view id.
    public static PlayerVoiceChat JoinVoiceChat(PlayerAvatar avatar, int samplingRate = 48000, int channels = 1)
    {
        var chat = avatar.GetComponentInChildren<PlayerVoiceChat>(true);
        var go = chat.gameObject;
        var voiceView = go.GetComponent<PhotonVoiceView>();
        if (!voiceView) voiceView = go.AddComponent<PhotonVoiceView>();
        var view = go.GetComponent<PhotonView>();
        if (view.IsMine)
        {
            voiceView.RecorderInUse = go.GetComponent<Recorder>();
            if (!voiceView.RecorderInUse) voiceView.RecorderInUse = go.AddComponent<Recorder>();
            voiceView.RecorderInUse.StandInStartRecording(samplingRate, channels);
        }
        else
        {
            voiceView.SpeakerInUse = go.GetComponent<Speaker>();
            if (!voiceView.SpeakerInUse) voiceView.SpeakerInUse = go.AddComponent<Speaker>();
            voiceView.SpeakerInUse.StandInLink(samplingRate, channels, view.ViewID);
        }
        return chat;
    }

    // The player says pcm (the stream's format, interleaved): through voice chat once joined, in 20 ms frames (the
    // local recorder's captured frames, or the remote speaker's decoded ones), else into the selected microphone.
    public static void Speak(PlayerAvatar avatar, float[] pcm)
    {
        var voiceView = avatar.GetComponentInChildren<PhotonVoiceView>(true);
        var recorder = voiceView && voiceView.RecorderInUse && voiceView.RecorderInUse.RecordingEnabled ? voiceView.RecorderInUse : null;
        var remote = voiceView && voiceView.SpeakerInUse ? voiceView.SpeakerInUse.RemoteVoice : null;
        if (!recorder && remote == null)
        {
            if (!avatar.photonView.IsMine) throw new InvalidOperationException("A remote player speaks only through voice chat: call JoinVoiceChat first.");
            Microphone.Feed(pcm);
            return;
        }
        var info = recorder ? recorder.StandInVoice.Info : remote.VoiceInfo;
        int length = info.SamplingRate / 50 * info.Channels;
        for (int at = 0; at < pcm.Length; at += length)
        {
            var frame = pcm.AsSpan(at, Math.Min(length, pcm.Length - at)).ToArray();
            if (recorder) recorder.StandInFeed(frame); else remote.StandInFeed(frame);
        }
    }
}
