// Stand-in for Photon Voice (recorder, local voice with processors, speaker with its remote voice stream, PhotonVoiceView) carrying PCM that the host feeds, written from the plug-in's calls.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Photon.Voice
{
    public class VoiceInfo
    {
        public int SamplingRate { get; }
        public int Channels { get; }
        public object UserData { get; }

        internal VoiceInfo(int samplingRate, int channels, object userData) { SamplingRate = samplingRate; Channels = channels; UserData = userData; }
    }

    public interface IProcessor<T>
    {
        T[] Process(T[] buf);
    }

    public class FrameOut<T>
    {
        public T[] Buf { get; }
        public bool EndOfStream { get; }

        internal FrameOut(T[] buf, bool endOfStream) { Buf = buf; EndOfStream = endOfStream; }
    }

    public class LocalVoice
    {
        public VoiceInfo Info { get; }
        public bool TransmitEnabled { get; set; } = true;

        internal LocalVoice(VoiceInfo info) => Info = info;
        internal virtual void Close() {}
    }

    public class LocalVoiceAudio<T> : LocalVoice
    {
        readonly List<IProcessor<T>> processors = new();

        internal LocalVoiceAudio(VoiceInfo info) : base(info) {}

        public void AddPostProcessor(params IProcessor<T>[] processors) => this.processors.AddRange(processors);
        public void RemoveProcessor(IProcessor<T> processor) => processors.Remove(processor);

        // Each captured frame runs through the processors in order; a processor returning null drops it.
        internal void Push(T[] frame)
        {
            foreach (var processor in processors.ToArray())
                if ((frame = processor.Process(frame)) == null) return;
        }

        internal override void Close()
        {
            foreach (var processor in processors.ToArray()) (processor as IDisposable)?.Dispose();
            processors.Clear();
        }
    }
}

namespace Photon.Voice.Unity
{
    public class Recorder : MonoBehaviour
    {
        public enum InputSourceType { Microphone, AudioClip }

        public InputSourceType SourceType = InputSourceType.Microphone;
        LocalVoice voice;
        bool transmitEnabled = true;

        public bool RecordingEnabled => voice != null;
        internal LocalVoice StandInVoice => voice; // stand-in only: the voice this recorder started

        public bool TransmitEnabled
        {
            get => transmitEnabled;
            set { transmitEnabled = value; if (voice != null) voice.TransmitEnabled = value; }
        }

        // stand-in only: starts the recorder's local voice (float or short PCM).
        public LocalVoice StandInStartRecording(int samplingRate = 48000, int channels = 1, bool shortSamples = false, object userData = null)
        {
            StandInStopRecording();
            var info = new VoiceInfo(samplingRate, channels, userData);
            voice = shortSamples ? new LocalVoiceAudio<short>(info) : new LocalVoiceAudio<float>(info);
            voice.TransmitEnabled = transmitEnabled;
            return voice;
        }

        // stand-in only: stops recording; the voice's processors are disposed.
        public void StandInStopRecording()
        {
            voice?.Close();
            voice = null;
        }

        // stand-in only: the microphone captured these samples; they go through the local voice's processors.
        public void StandInFeed(float[] pcm)
        {
            if (!isActiveAndEnabled) return;
            if (voice is LocalVoiceAudio<float> floats) floats.Push((float[])pcm.Clone());
            else if (voice is LocalVoiceAudio<short> shorts)
                shorts.Push(Array.ConvertAll(pcm, s => (short)Math.Clamp(Math.Round(s * 32767.0), -32768, 32767)));
        }

        void OnDestroy() => StandInStopRecording();
    }

    public class RemoteVoiceLink
    {
        public VoiceInfo VoiceInfo { get; }
        public event Action<FrameOut<float>> FloatFrameDecoded;
        public event Action RemoteVoiceRemoved;

        internal RemoteVoiceLink(VoiceInfo info) => VoiceInfo = info;

        // stand-in only: a decoded frame of the remote speaker's voice arrives.
        public void StandInFeed(float[] pcm, bool endOfStream = false) => FloatFrameDecoded?.Invoke(new FrameOut<float>((float[])pcm.Clone(), endOfStream));

        internal void Remove() => RemoteVoiceRemoved?.Invoke();
    }

    public class Speaker : MonoBehaviour
    {
        AudioClip stream;
        int writeFrame;

        public RemoteVoiceLink RemoteVoice { get; private set; }

        // stand-in only: links a remote voice stream (userData: the remote voice-chat view id); the speaker's
        // AudioSource then plays a looping one-second stream clip that the decoded frames are written into.
        public RemoteVoiceLink StandInLink(int samplingRate, int channels, object userData)
        {
            StandInUnlink();
            RemoteVoice = new RemoteVoiceLink(new VoiceInfo(samplingRate, channels, userData));
            RemoteVoice.FloatFrameDecoded += Play;
            var source = GetComponent<AudioSource>();
            if (source)
            {
                stream = AudioClip.Create("Speaker stream", samplingRate, channels, samplingRate, true);
                writeFrame = 0;
                source.clip = stream;
                source.loop = true;
                source.Play();
            }
            return RemoteVoice;
        }

        // stand-in only: the remote voice ends.
        public void StandInUnlink()
        {
            var link = RemoteVoice;
            if (link == null) return;
            RemoteVoice = null;
            link.FloatFrameDecoded -= Play;
            var source = GetComponent<AudioSource>();
            if (source && stream && source.clip == stream) { source.Stop(); source.clip = null; }
            stream = null;
            link.Remove();
        }

        void Play(FrameOut<float> frame)
        {
            if (!stream) return;
            stream.SetData(frame.Buf, writeFrame);
            writeFrame = (writeFrame + frame.Buf.Length / stream.channels) % stream.samples;
        }

        void OnDestroy() => StandInUnlink();
    }
}

namespace Photon.Voice.PUN
{
    public class PhotonVoiceView : MonoBehaviour
    {
        public Photon.Voice.Unity.Recorder RecorderInUse;
        public Photon.Voice.Unity.Speaker SpeakerInUse;
    }
}
