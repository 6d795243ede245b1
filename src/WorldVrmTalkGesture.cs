using System.Numerics;

namespace PribeZa;

/// <summary>
/// What a viewer sees of the person they watch: whether she is standing in the
/// talk posture, and the rhythm of her last beat. Carrying the beat's own timing
/// rather than "currently gesturing" keeps the sync's interpolation from blending
/// into an arm's-length snapshot mid-beat - each viewer animates her locally.
/// </summary>
internal readonly record struct WorldVrmTalkFollow(bool Posture, bool LeftHand, double BeatStart, bool Mic = false);

/// <summary>The talk posture's simulation: while she speaks, and for a moment
/// after her last word, she holds the talk posture, mixed in by a weight that
/// eases in and out. A sharp rise of her mic level over its slower average is a
/// beat (a short arm gesture of 0.45 s). The hand is chosen once per
/// episode.</summary>
internal sealed class WorldVrmTalkGesture
{
    /// <summary>
    /// Time constants, in seconds, of the posture's exponential approach: it rises faster (0.35 s)
    /// than it falls (0.5 s).
    /// </summary>
    const float RiseTau = .35f, FallTau = .5f;
    /// <summary>
    /// The posture stays up 0.9 s after the last loud frame; detected beats are at least 0.5 s
    /// apart.
    /// </summary>
    const double HoldAfterSpeech = .9, MinBeatGap = .5;
    public const float SpeakingLevel = .12f;

    readonly Random random;
    float posture, fast, slow;
    /// <summary>
    /// NaN marks "no frame yet", so the first Step returns a zero dt and nothing moves on the first
    /// call.
    /// </summary>
    double time = double.NaN, lastSpeechAt = double.NegativeInfinity, lastBeatAt = double.NegativeInfinity;
    double speechStart = double.NegativeInfinity;
    public double BeatStart { get; private set; } = double.NegativeInfinity;
    /// <summary>The share of detected beats that play a gesture.</summary>
    internal double BeatChance { get; set; } = .75;
    /// <summary>30 percent of talk episodes pick the left hand (20 with the mic) - viewer-local by design.</summary>
    public bool LeftHand { get; private set; }
    public bool PostureOn { get; private set; }
    public bool MicMode { get; private set; }

    /// <summary>
    /// The seed is mixed with a constant so this generator's sequence differs from another Random
    /// built from the same seed.
    /// </summary>
    public WorldVrmTalkGesture(int seed) => random = new(seed ^ 0x7A1C6E57);

    /// <summary>Smoothstep of the posture: the visible mix and body weight (0..1).</summary>
    public float Weight => posture * posture * (3 - 2 * posture);

    /// <summary>True while anything is visible; the caller stops updating when false.</summary>
    public bool Active => posture > .001f;

    public void Update(double now, float mic, bool blocked, bool singing = false, bool micAllowed = false)
    {
        float dt = Step(now);
        bool speaking = mic > SpeakingLevel;
        // A loud frame after more than 0.4 s of quiet starts a new episode: both levels jump to
        // the current mic so the onset itself never looks like a rise, and speechStart starts the
        // 0.5 s wait before any beat.
        if (mic > SpeakingLevel && now - lastSpeechAt > .4)
        {
            speechStart = now;
            fast = slow = mic;
        }
        if (speaking) lastSpeechAt = now;

        bool show = !blocked && now - lastSpeechAt <= HoldAfterSpeech;
        // Everything moves out first; the next stance begins from rest, never from a cut.
        bool wantMic = singing && micAllowed;
        // Mic mode switches only at rest; otherwise the posture is hidden so it fades out first
        // and the new stance rises from zero.
        if (show && wantMic != MicMode)
        {
            if (posture < .05f) MicMode = wantMic;
            else show = false;
        }
        // The hand is drawn only when a posture starts from near rest, so it never swaps during an
        // episode.
        if (show && !PostureOn && posture < .05f)
            LeftHand = random.NextDouble() < (MicMode ? .2 : .3);
        PostureOn = show;
        Approach(dt);

        // A beat fires when the fast level rises well above its slow average;
        // the mic pose never beats.
        fast += (mic - fast) * (1 - MathF.Exp(-dt / .04f));
        slow += (mic - slow) * (1 - MathF.Exp(-dt / .5f));
        // A beat needs a settled posture, 0.5 s of speech, and fast above both 0.30 and slow*1.3 +
        // 0.03. With slow at 0.2, fast must exceed 0.29 and 0.30, so 0.30 decides.
        if (dt > 0 && PostureOn && !MicMode && posture > .6f && now - speechStart >= .5
            && fast > .30f && fast > slow * 1.3f + .03f && now - lastBeatAt >= MinBeatGap)
        {
            // The gap counts from every detected beat, even one the chance below skips, so skipped
            // beats still space out the played ones.
            lastBeatAt = now;
            if (random.NextDouble() < BeatChance) BeatStart = now;
        }
    }

    /// <summary>Lockstep with the host: the same posture, hand, mic mode and beat;
    /// the hand and mic mode change only while the posture is down.</summary>
    public void Follow(double now, in WorldVrmTalkFollow follow)
    {
        float dt = Step(now);
        // Hand and mic mode are copied only near rest, matching the host, which changes them only
        // there.
        if (posture < .05f)
        {
            LeftHand = follow.LeftHand;
            MicMode = follow.Mic;
        }
        PostureOn = follow.Posture;
        Approach(dt);
        // Future beats are ignored, and one within 0.1 s of the current BeatStart counts as the
        // same beat, so repeated snapshots don't restart it.
        if (!MicMode && double.IsFinite(follow.BeatStart) && follow.BeatStart <= now
            && Math.Abs(follow.BeatStart - BeatStart) > .1)
            BeatStart = follow.BeatStart;
    }

    float Step(double now)
    {
        // A backward clock gives 0; a long stall is capped at 0.25 s so the posture and levels
        // never jump in one step.
        var dt = double.IsNaN(time) ? 0f : (float)Math.Clamp(now - time, 0.0, .25);
        time = now;
        return dt;
    }

    void Approach(float dt)
    {
        if (dt <= 0) return;   // elapsed nothing: the posture holds still between frames
        float goal = PostureOn ? 1 : 0;
        posture += (goal - posture) * (1 - MathF.Exp(-dt / (PostureOn ? RiseTau : FallTau)));
        // Snaps to exactly zero so Active turns false and updates can stop.
        if (!PostureOn && posture < .001f) posture = 0;
    }

    /// <summary>The clip to play and its local time: the mic hold, else the
    /// current beat, else the held posture.</summary>
    public WorldVrmClip Clip(WorldVrmMotionStyle style, out float clipTime)
    {
        // Elegant and Cute share one set of clips; the mic hold depends only on the hand.
        int s = style switch
        {
            WorldVrmMotionStyle.Elegant or WorldVrmMotionStyle.Cute => 0,
            WorldVrmMotionStyle.Cool => 2,
            _ => 1,
        }, a = LeftHand ? 0 : 1;
        // The mic hold is a static pose, so its clip time is always 0.
        if (MicMode)
        {
            clipTime = 0;
            return WorldVrmTalkClips.MicHold[a];
        }
        // With no beat yet BeatStart is negative infinity, t is positive infinity and the beat
        // branch is skipped.
        double t = time - BeatStart;
        if (t >= 0 && t < .45f)
        {
            clipTime = (float)t;
            return WorldVrmTalkClips.Beat[s, a];
        }
        clipTime = 0;
        return WorldVrmTalkClips.Posture[s, a];
    }
}
