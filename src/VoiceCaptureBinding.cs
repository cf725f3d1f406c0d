/*
 * Connects a Photon Voice stream, either a remote voice link or the local voice, to a
 * VoiceCaptureBuffer so its PCM samples are copied into that buffer. Remote streams feed it
 * through FloatFrameDecoded events. Local streams feed it through a float or short post-processor
 * inserted into the voice pipeline, which returns each buffer unchanged. Each binding takes a
 * generation number from RestartStream and passes it with every push. Dispose frees the buffer,
 * while DetachPreservingMemory keeps it for a later binding with the same format.
 */
using System;
using System.Reflection;
using Photon.Voice;
using Photon.Voice.Unity;

namespace RepoEnemyMod;

internal sealed class VoiceCaptureBinding : IDisposable
{
    /// <summary>
    /// Reflection handle to Recorder's private "voice" field; if the field is absent it is null,
    /// CanReadRecorder is false and ReadExistingVoice returns null.
    /// </summary>
    private static readonly FieldInfo RecorderVoice = typeof(Recorder).GetField("voice",
        BindingFlags.Instance | BindingFlags.NonPublic);

    private readonly RemoteVoiceLink remote;
    private readonly LocalVoice local;
    private readonly FloatTap floatTap;
    private readonly ShortTap shortTap;
    private readonly int generation;
    /// <summary>
    /// These 0/1 flags are written with Interlocked and read with Volatile, so a write on one
    /// thread is seen by callbacks running on another.
    /// </summary>
    private int stopped;
    private int detached;

    internal VoiceCaptureBuffer Buffer { get; }

    /// <summary>
    /// Returns whichever stream the binding was built for, preferring the remote link when it is
    /// set.
    /// </summary>
    internal object Stream => (object)remote ?? local;

    internal bool Stopped => System.Threading.Volatile.Read(ref stopped) != 0;

    internal static LocalVoice ReadExistingVoice(Recorder recorder)
    {
        return RecorderVoice?.GetValue(recorder) as LocalVoice;
    }

    internal static bool CanReadRecorder => RecorderVoice != null;

    internal VoiceCaptureBinding(RemoteVoiceLink stream, VoiceCaptureBuffer remembered = null)
    {
        remote = stream;
        // A remembered buffer is reused only if its rate and channel count match; otherwise
        // GetBuffer throws.
        Buffer = GetBuffer(remembered, stream.VoiceInfo.SamplingRate, stream.VoiceInfo.Channels);
        generation = Buffer.RestartStream();
        stream.FloatFrameDecoded += OnRemoteFrame;
        stream.RemoteVoiceRemoved += OnRemoved;
    }

    internal VoiceCaptureBinding(LocalVoice voice, VoiceCaptureBuffer remembered = null)
    {
        local = voice;
        Buffer = GetBuffer(remembered, voice.Info.SamplingRate, voice.Info.Channels);
        generation = Buffer.RestartStream();
        if (voice is LocalVoiceAudio<float> floatVoice)
        {
            floatTap = new FloatTap(this, voice);
            floatVoice.AddPostProcessor(floatTap);
            return;
        }
        if (voice is LocalVoiceAudio<short> shortVoice)
        {
            shortTap = new ShortTap(this, voice);
            shortVoice.AddPostProcessor(shortTap);
            return;
        }
        // On an unsupported sample type, only a buffer created here is disposed; a remembered one
        // stays with the caller.
        if (remembered == null) Buffer.Dispose();
        throw new ArgumentException("Echo requires a float or short PCM local voice.", nameof(voice));
    }

    private void OnRemoteFrame(FrameOut<float> frame)
    {
        // The decoder's end-of-stream flag is passed through with the samples.
        if (!Stopped) Buffer.PushFromStream(frame.Buf, frame.EndOfStream, generation);
    }

    private void OnRemoved()
    {
        System.Threading.Interlocked.Exchange(ref stopped, 1);
    }

    private static VoiceCaptureBuffer GetBuffer(VoiceCaptureBuffer remembered, int rate, int channels)
    {
        if (remembered == null) return new VoiceCaptureBuffer(rate, channels);
        if (remembered.SamplingRate != rate || remembered.Channels != channels)
            throw new ArgumentException("A changed PCM format needs a new voice bank.", nameof(remembered));
        return remembered;
    }

    internal void DetachPreservingMemory()
    {
        Detach(false);
    }

    public void Dispose()
    {
        Detach(true);
    }

    private void Detach(bool clearMemory)
    {
        // Stopped is set before the once-only check, so pushes halt even on a repeated call, while
        // the detached exchange lets the teardown run only once.
        System.Threading.Interlocked.Exchange(ref stopped, 1);
        if (System.Threading.Interlocked.Exchange(ref detached, 1) != 0) return;
        if (clearMemory) Buffer.Dispose();
        else Buffer.RestartStream();
        if (remote != null)
        {
            remote.FloatFrameDecoded -= OnRemoteFrame;
            remote.RemoteVoiceRemoved -= OnRemoved;
        }
        if (local is LocalVoiceAudio<float> floatVoice && floatTap != null)
            floatVoice.RemoveProcessor(floatTap);
        if (local is LocalVoiceAudio<short> shortVoice && shortTap != null)
            shortVoice.RemoveProcessor(shortTap);
    }

    private sealed class FloatTap : IProcessor<float>, IDisposable
    {
        private readonly VoiceCaptureBinding binding;
        private readonly LocalVoice voice;

        internal FloatTap(VoiceCaptureBinding binding, LocalVoice voice)
        {
            this.binding = binding;
            this.voice = voice;
        }

        /// <summary>
        /// Returns the same array so the voice pipeline continues; samples are copied only while
        /// the binding is running and the voice is transmitting.
        /// </summary>
        public float[] Process(float[] buf)
        {
            if (!binding.Stopped && voice.TransmitEnabled)
                binding.Buffer.PushFromStream(buf, false, binding.generation);
            return buf;
        }

        /// <summary>
        /// Disposing the tap only marks the binding stopped; it does not unhook anything.
        /// </summary>
        public void Dispose()
        {
            binding.OnRemoved();
        }
    }

    private sealed class ShortTap : IProcessor<short>, IDisposable
    {
        private readonly VoiceCaptureBinding binding;
        private readonly LocalVoice voice;

        internal ShortTap(VoiceCaptureBinding binding, LocalVoice voice)
        {
            this.binding = binding;
            this.voice = voice;
        }

        /// <summary>
        /// Short samples are pushed in the same way as floats, but without an end-of-stream flag.
        /// </summary>
        public short[] Process(short[] buf)
        {
            if (!binding.Stopped && voice.TransmitEnabled)
                binding.Buffer.PushFromStream(buf, binding.generation);
            return buf;
        }

        public void Dispose()
        {
            binding.OnRemoved();
        }
    }
}
