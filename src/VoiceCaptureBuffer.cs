/*
 * Records audio pushed while a gate is open, splits it into utterances by chunk energy, and keeps
 * finished utterances as mono phrases that callers can copy back out. Producers call the Push
 * methods, readers call Count, CanCopy, TryCopy and TryGetActivity, and all of them share one lock
 * over the slot arrays. A producer never waits: if the lock is busy, its chunk is dropped and the
 * next accepted chunk restarts the utterance. Pushes are accepted only while SetGate(true, now)
 * has been renewed within the last 250 ms. Stored phrases go first into a four-slot ring;
 * displaced ones may move into twelve history slots chosen by reservoir sampling, and all phrases
 * expire after the retention time.
 */
using System;
using System.Threading;

namespace RepoEnemyMod;

internal sealed class VoiceCaptureBuffer : IDisposable
{
    /// <summary>
    /// Each slot holds rate * 3 mono samples, e.g. 144000 floats at 48000 Hz, so one stored phrase
    /// is at most 3 s long.
    /// </summary>
    internal const int MaxSeconds = 3;
    /// <summary>
    /// 480000 ms is 8 minutes; stored phrases older than this are wiped, and the history sampling
    /// round restarts after this span.
    /// </summary>
    internal const int RetentionMilliseconds = 480_000;
    /// <summary>
    /// Slots 0 to 3 form the recent ring, slots 4 to 15 hold history, and index 16 is the work
    /// slot.
    /// </summary>
    internal const int PhraseCapacity = 16;
    /// <summary>
    /// A phrase that has been played is offered again only after 45 s have passed since its last
    /// play.
    /// </summary>
    internal const int RepeatMilliseconds = 45_000;
    internal const int RecentCapacity = 4;
    private const int HistoryCapacity = 12;
    private const int Work = PhraseCapacity;
    private const int SlotCount = Work + 1;
    private const int GateLeaseMilliseconds = 250;
    /// <summary>
    /// A gap of at least this long between pushes ends the pending utterance.
    /// </summary>
    private const int IdleMilliseconds = 350;
    /// <summary>
    /// Shared by every instance and advanced with Interlocked, so speech ids are unique across
    /// buffers; 0 means no id yet.
    /// </summary>
    private static long nextSpeechId;
    private readonly object sync = new();
    private readonly int rate;
    private readonly int channels;
    /// <summary>
    /// The arrays below are parallel and indexed by slot; a length of 0 marks an empty slot.
    /// </summary>
    private readonly float[][] slots = new float[SlotCount][];
    private readonly int[] lengths = new int[SlotCount];
    private readonly int[] timestamps = new int[SlotCount];
    private readonly ulong[] fingerprints = new ulong[SlotCount];
    private readonly int[] plays = new int[SlotCount];
    private readonly int[] playedAt = new int[SlotCount];
    private readonly long[] phraseIds = new long[SlotCount];
    // Slot PhraseCapacity receives live audio.
    private int recent;
    // Algorithm R history count.
    private int historySeen;
    private int reservoirEpoch;
    private bool hasEpoch;
    /// <summary>
    /// Xorshift state; it must stay nonzero, because a zero state would stay zero forever.
    /// </summary>
    private uint randomState;
    private int used;
    /// <summary>
    /// Counts samples from voiced chunks in the current work segment; Finish saves the segment only
    /// if this reaches 300 ms.
    /// </summary>
    private int voiced;
    private int trailingSilence;
    private int utteranceVoiced;
    private bool inUtterance;
    /// <summary>
    /// Set once the current utterance has been stored or dropped as a duplicate; later audio of the
    /// same utterance is not recorded.
    /// </summary>
    private bool savedUtterance;
    private int lastFrame;
    private int lastGate;   // A local callback keeps capture open for at most 250 ms.
    /// <summary>
    /// Phrase id of the last copy, used by TryCopy to avoid handing out the same phrase twice in a
    /// row.
    /// </summary>
    private long lastReadId;
    private long speechId;
    private int lastSpeech;
    private bool hasSpeech;
    // A non-blocking producer race invalidates the next frame.
    private int discontinuity;
    private bool gate;
    private bool disposed;
    private int streamGeneration;

    internal VoiceCaptureBuffer(int samplingRate, int channelCount)
        : this(samplingRate, channelCount, unchecked((uint)(Environment.TickCount ^ unchecked((int)0x9E3779B9u)))) { }

    internal VoiceCaptureBuffer(int samplingRate, int channelCount, uint seed)
    {
        if (!Supports(samplingRate, channelCount)) throw new ArgumentOutOfRangeException(nameof(samplingRate));
        rate = samplingRate;
        channels = channelCount;
        randomState = seed == 0 ? 1u : seed;
        // All 17 buffers are allocated up front, e.g. 17 * 144000 floats at 48000 Hz, so pushing
        // never allocates.
        for (int i = 0; i < SlotCount; i++) slots[i] = new float[rate * MaxSeconds];
    }

    internal int StorageSampleCapacity => SlotCount * rate * MaxSeconds;
    internal int SamplingRate => rate;
    internal int Channels => channels;
    internal static bool Supports(int samplingRate, int channelCount) => samplingRate is 8000 or 12000 or 16000 or 24000 or 48000 && channelCount is 1 or 2;
    /// <summary>
    /// The unsigned difference survives TickCount wraparound: now = int.MinValue + 10 and then =
    /// int.MaxValue - 9 give an age of 20.
    /// </summary>
    internal static uint Age(int now, int then) => unchecked((uint)(now - then));
    /// <summary>
    /// Closing an open gate finishes the utterance as of the last accepted push, so audio spoken
    /// before the close can still be stored. Every call renews the lease timestamp.
    /// </summary>
    internal void SetGate(bool allow, int now)
    {
        lock (sync)
        {
            if (disposed) return;
            if (gate && !allow) Finish(lastFrame, true);
            gate = allow;
            lastGate = now;
            ServiceLocked(now);
        }
    }

    /// <summary>
    /// Discards the utterance in progress and the speech activity without storing anything; phrases
    /// already stored stay.
    /// </summary>
    internal void SuppressFeedback(int now)
    {
        lock (sync)
        {
            if (disposed) return;
            gate = false;
            lastGate = now;
            ResetWork(true);
            ExpireLocked(now);
        }
    }

    /// <summary>
    /// Callers pass the returned generation to PushFromStream; chunks tagged with an older
    /// generation are ignored. The gate is left closed until SetGate opens it.
    /// </summary>
    internal int RestartStream()
    {
        lock (sync)
        {
            gate = false;
            ResetWork(true);
            return ++streamGeneration;
        }
    }

    internal void Push(float[] samples, bool endOfStream) => PushCore(samples, null, endOfStream, Environment.TickCount);
    internal void Push(short[] samples) => PushCore(null, samples, false, Environment.TickCount);

    internal void PushAt(float[] samples, bool endOfStream, int now) => PushCore(samples, null, endOfStream, now);
    internal void PushFromStream(float[] samples, bool endOfStream, int generation) => PushCore(samples, null, endOfStream, Environment.TickCount, generation);
    internal void PushFromStream(short[] samples, int generation) => PushCore(null, samples, false, Environment.TickCount, generation);

    private void PushCore(float[] floats, short[] shorts, bool endOfStream, int now, int? generation = null)
    {
                // If another thread holds the lock, the chunk is dropped and the flag is set, so
                // the next accepted chunk discards the partial utterance instead of joining audio
                // across a gap.
                if (!Monitor.TryEnter(sync)) { Interlocked.Exchange(ref discontinuity, 1); return; }
        try
        {
            if (disposed || generation is { } expected && expected != streamGeneration) return;
            // A closed gate discards partial audio but keeps speech activity; an expired lease
            // also clears the activity.
            if (!gate) { ResetWork(false); return; }
            if (Age(now, lastGate) > GateLeaseMilliseconds) { ResetWork(true); return; }
            if (Interlocked.Exchange(ref discontinuity, 0) != 0) ResetWork(true);
            // Flushes an utterance left open by a pause of at least 350 ms before the new chunk is
            // counted.
            if (inUtterance && Age(now, lastFrame) >= IdleMilliseconds) Finish(lastFrame, true);
            int count = floats is not null ? floats.Length : shorts is not null ? shorts.Length : 0;
            // Each chunk must contain whole frames and last at most 200 ms, e.g. 19200 samples for
            // stereo at 48000 Hz; a null array counts as 0 samples.
            if (count % channels != 0 || count > rate * channels / 5) { ResetWork(true); return; }
            int frames = count / channels;
            double energy = 0;
            for (int frame = 0; frame < frames; frame++){ float sample = Mono(floats, shorts, frame); energy += sample * sample; }
            // The mean square of the mono samples is compared, so the threshold is an RMS of
            // 0.012.
            bool voicedFrames = frames > 0 && energy / frames >= 0.000144d;   // Current voice-activity RMS floor.
            if (voicedFrames)
            {
                if (!inUtterance){ inUtterance = true; utteranceVoiced = 0; savedUtterance = false; speechId = 0; }
                utteranceVoiced = Math.Min(rate, utteranceVoiced + frames);
                // Activity is reported only after 120 ms of voice, e.g. 1920 samples at 16000 Hz;
                // the id is drawn once per utterance.
                if (utteranceVoiced >= rate * 12 / 100) { if (speechId == 0) speechId = Interlocked.Increment(ref nextSpeechId); lastSpeech = now; hasSpeech = true; }
            }
            if (inUtterance)
            {
                // Voicing is decided per chunk, so each sample adds to either voiced or
                // trailingSilence. An utterance ends after 300 ms of silence, e.g. 4800 samples at
                // 16000 Hz, and the rest of the chunk is skipped.
                for (int frame = 0; frame < frames; frame++)
                {
                    if (!savedUtterance) slots[Work][used++] = Mono(floats, shorts, frame);
                    if (voicedFrames) { if (!savedUtterance) voiced++; trailingSilence = 0; }
                    else trailingSilence++;
                    if (trailingSilence >= rate * 3 / 10) { Finish(now, true); break; }
                    // A full 3 s buffer is finished without ending the utterance. If too little
                    // voice was heard, the buffer is cleared and recording continues from empty.
                    if (!savedUtterance && used == slots[Work].Length) Finish(now, false);
                }
            }

            lastFrame = now;
            if (endOfStream) Finish(now, true);
        }
        finally { Monitor.Exit(sync); }
    }

    private float Mono(float[] floats, short[] shorts, int frame)
    {
        float total = 0;
        for (int channel = 0; channel < channels; channel++)
        {
            int index = frame * channels + channel;
            // Short samples are scaled by 1/32768, so -32768 maps to -1.
            float sample = floats is not null ? floats[index] : shorts![index] / 32768f;
            if (float.IsNaN(sample) || float.IsInfinity(sample)) sample = 0;
            total += Math.Max(-1f, Math.Min(1f, sample));
    }
        return total / channels;
    }

    /// <summary>
    /// Stores the work buffer if it is not yet saved and holds at least 300 ms of voiced samples.
    /// Otherwise it discards the samples.
    /// </summary>
    private void Finish(int now, bool endUtterance)
    {
        if (!savedUtterance && voiced >= rate * 3 / 10)
        {
            // Keeps at most 80 ms of trailing silence: at 16000 Hz with used 20000 and
            // trailingSilence 4800, 3520 samples are cut and length is 16480.
            int length = used - Math.Max(0, trailingSilence - rate * 8 / 100);
            ulong key = Fingerprint(slots[Work], length);
            // Expiry runs before the duplicate check, so an expired copy does not block storing
            // the same audio again.
            ExpireLocked(now);
            bool duplicate = false;
            for (int i = 0; i < Work; i++) if (lengths[i] == length && fingerprints[i] == key) { duplicate = true; break; }
            if (!duplicate)
            {
                // PromoteRecent moves the ring slot's occupant out. Swapping with Work then hands
                // the filled buffer to the ring without copying, and the displaced buffer becomes
                // the new work buffer, which is wiped.
                PromoteRecent(now);
                SwapSlots(recent, Work);
                lengths[recent] = length; timestamps[recent] = now; fingerprints[recent] = key;
                phraseIds[recent] = speechId;
                plays[recent] = playedAt[recent] = 0; recent = (recent + 1) % RecentCapacity; Wipe(Work);
            }
            else if (used > 0) Array.Clear(slots[Work], 0, used);
            savedUtterance = true;
        }
        else if (used > 0) Array.Clear(slots[Work], 0, used);
        used = voiced = trailingSilence = 0;
        if (endUtterance) { inUtterance = savedUtterance = false; utteranceVoiced = 0; }
    }

    /// <summary>
    /// History slots are first filled in order. When all are full, the nth phrase promoted in this
    /// round takes a random slot with probability 12/n; otherwise the displaced recent phrase is
    /// discarded.
    /// </summary>
    private void PromoteRecent(int now)
    {
        if (lengths[recent] == 0) return;
        if (!hasEpoch || Age(now, reservoirEpoch) >= RetentionMilliseconds)
        {
            historySeen = 0; reservoirEpoch = now; hasEpoch = true;
        }

        historySeen = Math.Min(int.MaxValue - 1, historySeen + 1);
        int destination = -1;
        for (int i = RecentCapacity; i < PhraseCapacity; i++) if (lengths[i] == 0) { destination = i; break; }
        if (destination < 0)
        {
            int candidate = Next(Math.Max(HistoryCapacity, historySeen));
            if (candidate < HistoryCapacity) destination = RecentCapacity + candidate;
        }

        if (destination >= 0) SwapSlots(recent, destination);
    }

    /// <summary>
    /// Samples are swapped by reference together with every metadata array, so the arrays stay
    /// aligned and no audio is copied.
    /// </summary>
    private void SwapSlots(int a, int b)
    {
        (slots[a], slots[b]) = (slots[b], slots[a]);
        (lengths[a], lengths[b]) = (lengths[b], lengths[a]); (timestamps[a], timestamps[b]) = (timestamps[b], timestamps[a]);
        (fingerprints[a], fingerprints[b]) = (fingerprints[b], fingerprints[a]); (plays[a], plays[b]) = (plays[b], plays[a]); (playedAt[a], playedAt[b]) = (playedAt[b], playedAt[a]);
        (phraseIds[a], phraseIds[b]) = (phraseIds[b], phraseIds[a]);
    }

    /// <summary>
    /// FNV-1a 64-bit over the samples quantized to 16-bit integers. A duplicate requires both an
    /// equal length and an equal hash.
    /// </summary>
    private static ulong Fingerprint(float[] samples, int length)
    {
        ulong hash = 14695981039346656037UL;
        for (int i = 0; i < length; i++)
            hash = unchecked((hash ^ (uint)(int)(samples[i] * 32767f)) * 1099511628211UL);
        return hash;
    }

    private int Next(int bound)
    {
        // Xorshift32 with shifts 13, 17 and 5, reduced modulo bound; every caller passes a bound
        // of at least 1.
        randomState ^= randomState << 13; randomState ^= randomState >> 17; randomState ^= randomState << 5; return (int)(randomState % (uint)bound);
    }

    private void ResetWork(bool clearActivity)
    {
        if (used > 0) Array.Clear(slots[Work], 0, used);
        used = voiced = trailingSilence = utteranceVoiced = 0;
        inUtterance = savedUtterance = false;
        // Clearing activity makes TryGetActivity return false until new speech reaches 120 ms.
        if (clearActivity) { hasSpeech = false; speechId = 0; }
    }

    private void Wipe(int i)
    {
        Array.Clear(slots[i], 0, slots[i].Length); lengths[i] = timestamps[i] = plays[i] = playedAt[i] = 0; fingerprints[i] = 0; phraseIds[i] = 0;
    }

    /// <summary>
    /// Only stored slots 0 to 15 expire, measured from the time each phrase was stored.
    /// </summary>
    private void ExpireLocked(int now) { for (int i = 0; i < Work; i++) if (lengths[i] > 0 && Age(now, timestamps[i]) >= RetentionMilliseconds) Wipe(i); }

    /// <summary>
    /// Readers call this so that idle utterances close and old phrases expire even when no audio
    /// arrives.
    /// </summary>
    private void ServiceLocked(int now)
    {
        if (inUtterance && Age(now, lastFrame) >= IdleMilliseconds) Finish(lastFrame, true);
        ExpireLocked(now);
    }

    internal bool TryGetActivity(int now, int speakerViewId, out VoiceSpeechActivity activity)
    {
        lock (sync)
        {
            activity = default;
            // Activity is reported for 4 s after the last qualifying speech. Because speechId
            // resets when an utterance starts, a new utterance below 120 ms reports id 0.
            if (disposed || !hasSpeech || Age(now, lastSpeech) > 4000u) return false;
            // Speaking requires an open gate with a fresh lease and qualifying speech within the
            // last 350 ms.
            bool speaking = gate && Age(now, lastGate) <= GateLeaseMilliseconds && Age(now, lastSpeech) < IdleMilliseconds;
            activity = new VoiceSpeechActivity(speakerViewId, speechId, lastSpeech, speaking);
            return true;
        }
    }

    internal int Count(int now)
    {
        lock (sync)
        {
            if (disposed) return 0;
            ServiceLocked(now);
            int count = 0;
            for (int i = 0; i < Work; i++) if (lengths[i] > 0) count++;
            return count;
        }
    }

    internal bool CanCopy(int now)
    {
        lock (sync)
        {
            if (disposed) return false;
            ServiceLocked(now);
            for (int i = 0; i < Work; i++)
                if (Eligible(i, now)) return true;
            return false;
        }
    }

    private bool Eligible(int i, int now) => lengths[i] > 0 && (plays[i] == 0 || Age(now, playedAt[i]) >= RepeatMilliseconds);

    internal bool TryCopy(int now, out float[] samples, out int samplingRate)
    {
        lock (sync)
        {
            samples = Array.Empty<float>();
            samplingRate = rate;
            if (disposed) return false;
            ServiceLocked(now);
            int best = -1, bestPlays = int.MaxValue, ties = 0;
            bool fresh = false;
            // The last-read phrase is skipped only when some other eligible phrase exists, so a
            // single phrase can still be returned again.
            for (int i = 0; i < Work; i++) if (Eligible(i, now) && phraseIds[i] != lastReadId) { fresh = true; break; }
            for (int i = 0; i < Work; i++)
            {
                if (!Eligible(i, now) || fresh && phraseIds[i] == lastReadId) continue;
                if (plays[i] < bestPlays) { best = i; bestPlays = plays[i]; ties = 1; }
                else if (plays[i] == bestPlays && Next(++ties) == 0) best = i;
            }
            if (best < 0) return false;
            samples = new float[lengths[best]];
            Array.Copy(slots[best], samples, samples.Length);
            lastReadId = phraseIds[best]; plays[best] = Math.Min(int.MaxValue - 1, plays[best] + 1); playedAt[best] = now;
            // Fades in and out over 5 ms, e.g. 240 samples at 48000 Hz, capped at half the phrase;
            // the first and last samples become 0.
            int ramp = Math.Min(rate / 200, samples.Length / 2);
            for (int i = 0; i < ramp; i++) { float amount = (float)i / ramp; samples[i] *= amount; samples[^(i + 1)] *= amount; }
            return true;
        }
    }

    public void Dispose()
    {
        lock (sync)
        {
            if (disposed) return; disposed = true; gate = false; ResetWork(true);
            // Wiped buffers are replaced by empty arrays, and every later call returns early.
            for (int i = 0; i < SlotCount; i++) { Wipe(i); slots[i] = Array.Empty<float>(); }
            lastReadId = 0;
        }
    }
}
