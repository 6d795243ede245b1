using System.Numerics;

namespace PribeZa;

/// <summary>
/// Where the avatars look: hears who speaks (each member's voice level), names the member another
/// one turns to, notes when a speaker pauses (the moment an avatar glances away), and chooses the
/// look target by the look mode: the speaker, the mouse, or the camera (null).
/// </summary>
internal sealed class WorldVrmLookSelector
{
    private const long HoldMs = 1500;        // a speaker stays looked at this long after going quiet
    private const long PauseMs = 600;        // quiet this long after speaking is a pause
    private const long CursorFreshMs = 3000; // in Auto, a mouse moved this recently is looked at

    private sealed class Voice
    {
        public long LoudAt = long.MinValue / 2;
        public bool Speaking, PauseDue;
    }

    private readonly Dictionary<string, Voice> voices = new(StringComparer.Ordinal);

    /// <summary>One member's voice level (0..1) at this time.</summary>
    public void NoteVoice(string userId, float level, long nowMs)
    {
        if (!voices.TryGetValue(userId, out var voice)) voices[userId] = voice = new Voice();
        if (level >= WorldVrmTalkGesture.SpeakingLevel)
        {
            voice.LoudAt = nowMs;
            voice.Speaking = true;
        }
        else if (voice.Speaking && nowMs - voice.LoudAt >= PauseMs)
        {
            voice.Speaking = false;
            voice.PauseDue = true;
        }
    }

    /// <summary>The other member heard speaking most lately, within the hold; null with none.</summary>
    public string? Speaker(string userId, long nowMs)
    {
        string? speaker = null;
        long latest = long.MinValue;
        foreach (var (id, voice) in voices)
        {
            if (id == userId || nowMs - voice.LoudAt > HoldMs || voice.LoudAt <= latest) continue;
            latest = voice.LoudAt;
            speaker = id;
        }
        return speaker;
    }

    /// <summary>True once when this member's speech has paused.</summary>
    public bool TryTakePause(string userId, long nowMs)
    {
        if (!voices.TryGetValue(userId, out var voice) || !voice.PauseDue) return false;
        voice.PauseDue = false;
        return true;
    }

    /// <summary>The look target for the mode. Auto: the speaker (not while music plays, when
    /// voices sing), else a mouse moved lately, else the camera.</summary>
    public static Vector2? Choose(WorldVrmLookMode mode, Vector2? speaker, (Vector2 Point, long At)? mouse, bool playbackActive, long nowMs) => mode switch
    {
        WorldVrmLookMode.Camera => null,
        WorldVrmLookMode.Cursor => mouse?.Point,
        WorldVrmLookMode.Speaker => speaker,
        _ => (playbackActive ? null : speaker) ?? (mouse is { } m && nowMs - m.At <= CursorFreshMs ? m.Point : null),
    };
}
