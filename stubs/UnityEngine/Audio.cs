// Stand-in for UnityEngine's audio (clips that hold samples, sources that play them in simulated time, the listener, and a stand-in microphone device), written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object {}
}

namespace UnityEngine
{
    public enum AudioRolloffMode { Linear }

    public class AudioClip : Object
    {
        float[] data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        // Reads and writes wrap around the end of the clip.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (this.data.Length == 0) return false;
            for (int i = 0; i < data.Length; i++) this.data[(offsetSamples * channels + i) % this.data.Length] = data[i];
            return true;
        }
        public bool GetData(float[] data, int offsetSamples)
        {
            if (this.data.Length == 0) return false;
            for (int i = 0; i < data.Length; i++) data[i] = this.data[(offsetSamples * channels + i) % this.data.Length];
            return true;
        }
        internal float Sample(long frame, int channel) => frame >= 0 && frame < samples ? data[frame * channels + Math.Min(channel, channels - 1)] : 0f;
    }

    public class AudioListener : Behaviour
    {
        public static bool pause;
        public static float volume = 1f;
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, pitch = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f, reverbZoneMix = 1f;
        /// <summary>
        /// playOnAwake is only stored: nothing plays when the source wakes in this stub, unlike
        /// Unity, which starts the clip on Awake when it is set.
        /// </summary>
        public bool loop, mute, playOnAwake = true;
        public AudioRolloffMode rolloffMode;
        public AudioMixerGroup outputAudioMixerGroup;
        // What is sounding: the clip, the time it started, its pitch and volume scale; main is the one Play started.
        [NonSerialized] readonly List<(AudioClip clip, float start, float pitch, float scale, bool loop, bool main)> voices = new();

        static bool Sounding((AudioClip clip, float start, float pitch, float scale, bool loop, bool main) v) =>
            v.clip && (v.loop || (Time.time - v.start) * v.pitch < v.clip.length);
        public bool isPlaying
        {
            get { voices.RemoveAll(v => !Sounding(v)); return isActiveAndEnabled && voices.Count > 0; }
        }
        /// <summary>
        /// Pitch and loop are captured when Play or PlayOneShot starts a voice, so later changes to
        /// them leave that voice as it was, unlike Unity, where a new pitch or loop setting affects
        /// the sound already playing.
        /// </summary>
        public void Play()
        {
            voices.RemoveAll(v => v.main || !Sounding(v));
            if (clip) voices.Add((clip, Time.time, pitch, 1f, loop, true));
        }
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (clip) voices.Add((clip, Time.time, pitch, volumeScale, false, false));
        }
        public void Stop() => voices.Clear();

        // The latest samples.Length frames of what is sounding, mixed at the source's volume.
        public void GetOutputData(float[] samples, int channel)
        {
            Array.Clear(samples, 0, samples.Length);
            if (!isPlaying || mute) return;
            foreach (var v in voices)
            {
                long now = (long)((Time.time - v.start) * v.pitch * v.clip.frequency);
                for (int i = 0; i < samples.Length; i++)
                {
                    long frame = now - samples.Length + i;
                    if (v.loop && v.clip.samples > 0) frame = ((frame % v.clip.samples) + v.clip.samples) % v.clip.samples;
                    samples[i] += v.clip.Sample(frame, channel) * volume * v.scale;
                }
            }
        }
    }

    // A stand-in capture device: the host names the devices and feeds what they hear; a recording writes
    // into its clip as simulated time advances (silence when nothing was fed).
    public static class Microphone
    {
        public static List<string> StandInDevices = new(); // stand-in only: the device names
        static readonly Queue<float> heard = new();
        static readonly Dictionary<string, (AudioClip clip, float start, long written, bool loop)> recordings = new();

        public static string[] devices => StandInDevices.ToArray();

        // stand-in only: appends samples to what the device hears
        public static void Feed(float[] samples) { foreach (var s in samples) heard.Enqueue(s); }

        static string Key(string deviceName) => string.IsNullOrEmpty(deviceName) ? StandInDevices.FirstOrDefault() ?? "" : deviceName;

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            if (!StandInDevices.Contains(Key(deviceName))) return null;
            var clip = AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false);
            recordings[Key(deviceName)] = (clip, Time.time, 0, loop);
            return clip;
        }

        public static bool IsRecording(string deviceName) { Advance(Key(deviceName)); return recordings.ContainsKey(Key(deviceName)); }

        public static int GetPosition(string deviceName)
        {
            var key = Key(deviceName);
            Advance(key);
            return recordings.TryGetValue(key, out var r) ? (int)(r.written % r.clip.samples) : 0;
        }

        public static void End(string deviceName) => recordings.Remove(Key(deviceName));

        static void Advance(string key)
        {
            if (!recordings.TryGetValue(key, out var r)) return;
            if (!r.clip) { recordings.Remove(key); return; }
            long target = (long)((Time.time - r.start) * r.clip.frequency);
            if (!r.loop) target = Math.Min(target, r.clip.samples);
            var one = new float[1];
            for (; r.written < target; r.written++)
            {
                one[0] = heard.Count > 0 ? heard.Dequeue() : 0f;
                r.clip.SetData(one, (int)(r.written % r.clip.samples));
            }
            if (!r.loop && r.written >= r.clip.samples) recordings.Remove(key);
            else recordings[key] = r;
        }
    }
}
