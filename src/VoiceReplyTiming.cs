/*
 * Decides whether a voice reply cue may fire now, based on recent speech activity, and records
 * each cue so that later replies respect cooldowns. TryConsume picks the freshest recent speech,
 * preferring speakers other than the cloned one. It then checks the required silence gap and the
 * cooldown since the last cue. On success it calls PlaybackStarted, which also opens a
 * feedback-suppression window through SuppressFeedback. Reset clears all state.
 */
using System;

namespace RepoEnemyMod;

/// <summary>Tracks cue expiry, per-speaker reply gaps, cooldowns and feedback suppression.</summary>
internal sealed class VoiceReplyTiming
{
    internal const int OtherSpeakerGapMilliseconds = 650;
    internal const int SameSpeakerGapMilliseconds = 1250;
    internal const int OtherSpeakerCooldownMilliseconds = 9000;
    internal const int SameSpeakerCooldownMilliseconds = 25000;
    internal const int CueExpiryMilliseconds = 4000;
    internal const int FeedbackTailMilliseconds = 500;
    internal const int CueFeedbackMilliseconds = 3500;

    private bool hasCue;
    private bool hasFeedback;
    private int lastCueAt;
    private int feedbackAt;
    private int feedbackDuration;
    private long consumedSequence;

    internal bool FeedbackBlocked(int now)
    {
        // Feedback is blocked only while the time since the last suppression is shorter than the
        // stored duration.
        return hasFeedback && VoiceCaptureBuffer.Age(now, feedbackAt) < feedbackDuration;
    }

    internal void SuppressFeedback(int now, int milliseconds)
    {
        // An active window is never shortened: if a 3500 ms window began 1000 ms ago, 2500 ms
        // remain, so a new 500 ms request keeps 2500. The Min clamp keeps the cast to int in
        // range.
        int remaining = hasFeedback
            ? Math.Max(0, feedbackDuration - (int)Math.Min(int.MaxValue,
                VoiceCaptureBuffer.Age(now, feedbackAt)))
            : 0;
        feedbackDuration = Math.Max(remaining, milliseconds);
        feedbackAt = now;
        hasFeedback = true;
    }

    internal void PlaybackStarted(int now)
    {
        lastCueAt = now;
        hasCue = true;
        SuppressFeedback(now, CueFeedbackMilliseconds);
    }

    internal bool TryConsume(
        int clonedSpeaker,
        VoiceSpeechActivity[] activities,
        int count,
        int now,
        bool phraseAvailable,
        bool playbackActive,
        out VoiceReplyCue cue)
    {
        cue = new VoiceReplyCue();
        // A negative count, or one larger than the array, is rejected before any indexing.
        if (!phraseAvailable || playbackActive || FeedbackBlocked(now) ||
            count < 0 || count > activities.Length) return false;

        VoiceSpeechActivity selected = new VoiceSpeechActivity();
        VoiceSpeechActivity otherSelected = new VoiceSpeechActivity();
        // uint.MaxValue means no candidate has been found yet.
        uint selectedAge = uint.MaxValue;
        uint otherAge = uint.MaxValue;
        bool hasSelected = false;
        for (int index = 0; index < count; index++)
        {
            VoiceSpeechActivity activity = activities[index];
            uint age = VoiceCaptureBuffer.Age(now, activity.LastSpeechAt);
            // Sequence 0 marks an unused record, and speech older than 4000 ms is stale.
            if (activity.Sequence == 0 || age > CueExpiryMilliseconds) continue;
            // A speaker is still talking: no reply yet.
            if (activity.Speaking) return false;
            // On equal age, a speaker other than the cloned one wins.
            if (age < selectedAge ||
                (age == selectedAge && activity.SpeakerViewId != clonedSpeaker))
            {
                selected = activity;
                selectedAge = age;
                hasSelected = true;
            }
            // The other-speaker gate picks the freshest *other* speaker, kept
            // separately: a newer same-speaker speech can never mask another
            // speaker's gap.
            if (activity.SpeakerViewId != clonedSpeaker && age < otherAge)
            {
                otherSelected = activity;
                otherAge = age;
            }
        }
        // Any fresh other speaker overrides the selection, so the same-speaker rules apply only
        // when the cloned speaker alone spoke recently.
        if (otherAge != uint.MaxValue) { selected = otherSelected; selectedAge = otherAge; }
        // Each speech sequence can trigger at most one reply.
        if (!hasSelected || selected.Sequence == consumedSequence) return false;

        bool otherSpeaker = selected.SpeakerViewId != clonedSpeaker;
        int requiredGap = otherSpeaker ? OtherSpeakerGapMilliseconds : SameSpeakerGapMilliseconds;
        int requiredCooldown = otherSpeaker
            ? OtherSpeakerCooldownMilliseconds
            : SameSpeakerCooldownMilliseconds;
        // For example, another speaker's speech 700 ms ago passes the 650 ms gap, but the cue
        // still fails if the last cue was under 9000 ms ago.
        if (selectedAge < requiredGap ||
            (hasCue && VoiceCaptureBuffer.Age(now, lastCueAt) < requiredCooldown)) return false;

        consumedSequence = selected.Sequence;
        PlaybackStarted(now);
        cue = new VoiceReplyCue(clonedSpeaker, selected.SpeakerViewId, (int)selectedAge);
        return true;
    }

    internal void Reset()
    {
        hasCue = hasFeedback = false;
        lastCueAt = feedbackAt = feedbackDuration = 0;
        consumedSequence = 0;
    }
}
