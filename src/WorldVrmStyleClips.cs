/*
 * Builds motion-style variants of four standard gestures (wave, bow, guts, banzai) and maps any
 * clip to its version for a given style. Build runs once, when the static table is first
 * initialized. It looks up each standard clip and registers hand-made variants keyed by the
 * standard's number and a style. Each variant copies the standard's number, label, duration and
 * fallback emote, then replaces or reuses its arm, body, expression and bounce tracks. Variant
 * reads that table and sends a variant back to its standard clip when the requested style has
 * none.
 */
using System.Numerics;

namespace PribeZa;

internal static class WorldVrmStyleClips
{
    /// <summary>
    /// Hand position that every arm track built in this file starts and ends on, so each gesture
    /// leaves from and returns to the same pose.
    /// </summary>
    static readonly Vector3 Rest = new(0.28f, -0.93f, 0.18f);
    /// <summary>
    /// Keyed by the standard clip's number, so a lookup works whether the clip passed in is the
    /// standard or another style's variant: Variant(wave@k, Elegant) finds (wave.Number, Elegant)
    /// and returns wave@e.
    /// </summary>
    static readonly Dictionary<(ushort Number, WorldVrmMotionStyle Style), WorldVrmClip> variants = Build();

    /// <summary>The same gesture expressed in another motion style: the style's variant,
    /// else the standard clip; a variant passed in maps back to its standard clip.</summary>
    public static WorldVrmClip Variant(WorldVrmClip clip, WorldVrmMotionStyle style) =>
        style == WorldVrmMotionStyle.Neutral
            ? clip.Number != 0 && IsVariant(clip) && WorldVrmClips.Find(clip.Number) is { } found
                ? found
                : clip
            : variants.TryGetValue((clip.Number, style), out var variant) ? variant
            : clip.Number != 0 && IsVariant(clip) && WorldVrmClips.Find(clip.Number) is { } standard
                ? standard
                : clip;

    /// <summary>
    /// Variant ids carry an '@' and a style letter, as in "wave@e"; standard ids don't, which tells
    /// the two apart without a separate flag.
    /// </summary>
    static bool IsVariant(WorldVrmClip clip) => clip.Id.Contains('@');

    /// <summary>
    /// Rotation key for a body bone, in pitch, yaw and roll order.
    /// </summary>
    static Vector3 E(float pitch, float yaw, float roll) => new(pitch, yaw, roll);
    /// <summary>
    /// Hand position key, in outward, up and forward order.
    /// </summary>
    static Vector3 V(float outward, float up, float forward) => new(outward, up, forward);

    /// <summary>
    /// Pairs a bone with its (time, rotation) keys.
    /// </summary>
    static WorldVrmBodyTrack Body(WorldVrmBone bone, params (float, Vector3)[] keys) =>
        new() { Bone = bone, Keys = keys };

    /// <summary>
    /// Ramps the expression from 0 at time 0 to weight at from, holds it until to, and fades it
    /// back to 0 at total; Hold(Happy, 1, .5f, 2.1f, 2.6f) is full from 0.5 s to 2.1 s and gone by
    /// 2.6 s.
    /// </summary>
    static WorldVrmExpressionTrack Hold(WorldVrmExpression e, float weight, float from, float to, float total) =>
        new() { Expression = e, Keys = [(0, 0), (from, weight), (to, weight), (total, 0)] };

    static Dictionary<(ushort, WorldVrmMotionStyle), WorldVrmClip> Build()
    {
        var map = new Dictionary<(ushort, WorldVrmMotionStyle), WorldVrmClip>();
        // Writing by index means a second clip with the same number and style would replace the
        // first rather than throw.
        void add(WorldVrmMotionStyle style, WorldVrmClip clip) => map[(clip.Number, style)] = clip;
        // The standard clips supply the numbers the variants are keyed by, plus their shared
        // labels, durations and fallback emotes.
        var wave = WorldVrmClips.Find("wave");
        var bow = WorldVrmClips.Find("bow");
        var guts = WorldVrmClips.Find("guts");
        var banzai = WorldVrmClips.Find("banzai");

        // Keeps the standard wave's duration, so the arm and head keys, which end at 2.6 s, must
        // fit inside it.
        add(WorldVrmMotionStyle.Elegant, new WorldVrmClip
        {
            Id = "wave@e", Number = wave.Number, Label = wave.Label,
            Duration = wave.Duration, FallbackEmote = wave.FallbackEmote,
            Arms = [
                // The other hand rests at chest height, palm to the body.
                new()
                {
                    // The hand rises to the chest by 0.5 s, stays there until 2.1 s, and is back
                    // at rest at 2.6 s, matching the Happy hold's timing.
                    Keys = [(0, Rest), (.5f, V(.02f, -.5f, .42f)), (2.1f, V(.02f, -.5f, .42f)), (2.6f, Rest)],
                    PalmToBody = true,
                },
                new()
                {
                    Keys =
                    [
                        (0, Rest), (.45f, V(.30f, .12f, .36f)), (.65f, V(.40f, .15f, .34f)),
                        (.90f, V(.26f, .18f, .36f)), (1.15f, V(.40f, .15f, .34f)),
                        (1.40f, V(.26f, .18f, .36f)), (1.65f, V(.40f, .15f, .34f)),
                        (1.90f, V(.32f, .15f, .36f)), (2.6f, Rest),
                    ],
                    Shapes = [(0, WorldVrmHandShape.RelaxedOpen)],
                    PalmToCamera = true,
                },
            ],
            Body = [Body(WorldVrmBone.Head, (0, E(0, 0, 0)),
                (.6f, E(2, 4, 9)), (2f, E(2, 4, 9)), (2.6f, E(0, 0, 0)))],
            Expressions = [Hold(WorldVrmExpression.Happy, 1, .5f, 2.1f, 2.6f)],
        });

        // A null entry in Arms leaves that arm without a track in this variant.
        add(WorldVrmMotionStyle.Cool, new WorldVrmClip
        {
            Id = "wave@k", Number = wave.Number, Label = wave.Label,
            Duration = wave.Duration, FallbackEmote = wave.FallbackEmote,
            // Only the right hand waves, in a wide, high arc.
            Arms =
            [
                null,
                new()
                {
                    Keys =
                    [
                        (0, Rest), (.40f, V(.55f, .62f, .22f)), (.65f, V(.85f, .45f, .18f)),
                        (.90f, V(.35f, .75f, .22f)), (1.15f, V(.85f, .45f, .18f)),
                        (1.40f, V(.35f, .75f, .22f)), (1.65f, V(.85f, .45f, .18f)),
                        (1.90f, V(.60f, .60f, .20f)), (2.6f, Rest),
                    ],
                    Shapes = [(0, WorldVrmHandShape.RelaxedOpen)],
                    PalmToCamera = true,
                },
            ],
            Body =
            [
                // Upper chest and head lean back and turn a little while she waves.
                Body(WorldVrmBone.UpperChest, (0, E(0, 0, 0)), (.5f, E(-3, 5, 0)), (2f, E(-3, 5, 0)), (2.6f, E(0, 0, 0))),
                Body(WorldVrmBone.Head, (0, E(0, 0, 0)), (.6f, E(-3, 3, 0)), (2f, E(-3, 3, 0)), (2.6f, E(0, 0, 0))),
            ],
            Expressions = [Hold(WorldVrmExpression.HappyMouth, .5f, .5f, 2.1f, 2.6f)],
        });

        // Cute waves with both hands, tilts the head and bounces a little.
        add(WorldVrmMotionStyle.Cute, new WorldVrmClip
        {
            Id = "wave@c", Number = wave.Number, Label = wave.Label,
            Duration = wave.Duration, FallbackEmote = wave.FallbackEmote,
            Arms = [CuteWave(.10f), CuteWave(.0f)],
            Body = [Body(WorldVrmBone.Head, (0, E(0, 0, 0)),
                (.5f, E(3, 0, 12)), (2f, E(3, 0, 12)), (2.6f, E(0, 0, 0)))],
            Expressions = [Hold(WorldVrmExpression.Happy, 1, .4f, 2.1f, 2.6f)],
            Bounce = [(0, 0), (.4f, 0), (.6f, .02f), (.8f, 0), (1f, .02f), (1.2f, 0), (1.4f, .02f), (1.6f, 0), (2.6f, 0)],
        });
        // The bend is spread mostly over spine (18) and chest (12), with neck and head adding 2
        // and 3. Every bone is upright again at 2.2 s and stays still until 2.6 s.
        add(WorldVrmMotionStyle.Cool, new WorldVrmClip
        {
            Id = "bow@k", Number = bow.Number, Label = bow.Label,
            Duration = bow.Duration, FallbackEmote = bow.FallbackEmote,
            Body =
            [
                // The torso bends; neck and head add only a little to it.
                Body(WorldVrmBone.Spine, (0, E(0, 0, 0)), (.6f, E(18, 0, 0)), (1.5f, E(18, 0, 0)), (2.2f, E(0, 0, 0)), (2.6f, E(0, 0, 0))),
                Body(WorldVrmBone.Chest, (0, E(0, 0, 0)), (.6f, E(12, 0, 0)), (1.5f, E(12, 0, 0)), (2.2f, E(0, 0, 0)), (2.6f, E(0, 0, 0))),
                Body(WorldVrmBone.Neck, (0, E(0, 0, 0)), (.6f, E(2, 0, 0)), (1.5f, E(2, 0, 0)), (2.2f, E(0, 0, 0)), (2.6f, E(0, 0, 0))),
                Body(WorldVrmBone.Head, (0, E(0, 0, 0)), (.6f, E(3, 0, 0)), (1.5f, E(3, 0, 0)), (2.2f, E(0, 0, 0)), (2.6f, E(0, 0, 0))),
            ],
            // Both hands held flat against the flanks through the bow.
            Arms =
            [
                new()
                {
                    // Both arms use identical keys. They reach the flanks at 0.5 s and stay there
                    // until 1.7 s, slightly after the torso is bent and before it is straight
                    // again.
                    Keys = [(0, Rest), (.5f, V(.12f, -.96f, .10f)), (1.7f, V(.12f, -.96f, .10f)), (2.4f, Rest)],
                    PalmToBody = true,
                },
                new()
                {
                    Keys = [(0, Rest), (.5f, V(.12f, -.96f, .10f)), (1.7f, V(.12f, -.96f, .10f)), (2.4f, Rest)],
                    PalmToBody = true,
                },
            ],
        });
        // A new list, so appending the upper-chest roll doesn't change the standard bow's own body
        // array; the roll starts only at 1.5 s, when the torso starts back up.
        var bowBodyCute = new List<WorldVrmBodyTrack>(bow.Body)
        {
            // On the way up the upper chest rolls a little to one side.
            Body(WorldVrmBone.UpperChest, (0, E(0, 0, 0)), (1.5f, E(0, 0, 0)), (1.9f, E(0, 0, 6)), (2.6f, E(0, 0, 0))),
        };
        // Only the body gets the extra roll and the face a mouth smile; the arms are the standard
        // bow's.
        add(WorldVrmMotionStyle.Cute, new WorldVrmClip
        {
            Id = "bow@c", Number = bow.Number, Label = bow.Label,
            Duration = bow.Duration, FallbackEmote = bow.FallbackEmote,
            Body = bowBodyCute.ToArray(), Arms = bow.Arms,
            // A smile, mouth only, as she comes up.
            Expressions = [Hold(WorldVrmExpression.HappyMouth, .6f, 1.5f, 2.2f, 2.6f)],
        });
        // Arms, shoulders and head all reach their pose at 0.5 s, hold until 1.45 s and are back
        // by 1.9 s, where the expression and bounce also end.
        add(WorldVrmMotionStyle.Cute, new WorldVrmClip
        {
            Id = "guts@c", Number = guts.Number, Label = guts.Label,
            Duration = guts.Duration, FallbackEmote = guts.FallbackEmote,
            // Both fists come up near the chin.
            Arms = [CuteFist(right: false), CuteFist(right: true)],
            // Shoulders hunch up and the head tilts.
            Body =
            [
                Body(WorldVrmBone.LeftShoulder, (0, E(0, 0, 0)), (.5f, E(0, 0, 8)), (1.45f, E(0, 0, 8)), (1.9f, E(0, 0, 0))),
                Body(WorldVrmBone.RightShoulder, (0, E(0, 0, 0)), (.5f, E(0, 0, -8)), (1.45f, E(0, 0, -8)), (1.9f, E(0, 0, 0))),
                Body(WorldVrmBone.Head, (0, E(0, 0, 0)), (.5f, E(4, 0, -8)), (1.45f, E(4, 0, -8)), (1.9f, E(0, 0, 0))),
            ],
            Expressions = [Hold(WorldVrmExpression.Happy, 1, .4f, 1.5f, 1.9f)],
            Bounce = [(0, 0), (.35f, .035f), (.6f, 0), (1.9f, 0)],
        });
        // The cute banzai is the standard one with a hop.
        add(WorldVrmMotionStyle.Cute, new WorldVrmClip
        {
            Id = "banzai@c", Number = banzai.Number, Label = banzai.Label,
            Duration = banzai.Duration, FallbackEmote = banzai.FallbackEmote,
            Arms = banzai.Arms, Body = banzai.Body, Expressions = banzai.Expressions,
            Bounce = [(0, 0), (.25f, .05f), (.5f, 0), (2.4f, 0)],
        });

        // The phase shifts only the seven inner keys, so it must stay between -0.15 and 0.25 to
        // keep times ordered. With 0.10, the first hand swings at 0.65, 0.85, … 1.85 s, still
        // before the fixed 2 s key, while the second swings at 0.55 … 1.75 s.
        WorldVrmArmTrack CuteWave(float phase) => new()
        {
            // A quick side-to-side wave; the phase offsets the two hands.
            Keys =
            [
                (0, Rest), (.40f, V(.12f, .02f, .40f)), (.55f + phase, V(.20f, .04f, .38f)),
                (.75f + phase, V(.10f, .06f, .40f)), (.95f + phase, V(.20f, .04f, .38f)),
                (1.15f + phase, V(.10f, .06f, .40f)), (1.35f + phase, V(.20f, .04f, .38f)),
                (1.55f + phase, V(.10f, .06f, .40f)), (1.75f + phase, V(.20f, .04f, .38f)),
                (2f, V(.14f, .04f, .40f)), (2.6f, Rest),
            ],
            Shapes = [(0, WorldVrmHandShape.RelaxedOpen)],
            PalmToCamera = true,
            // The hand is drawn toward her cheek while the wave is held.
            Anchor = WorldVrmHandAnchor.Cheek,
            AnchorKeys = [(0, 0), (.4f, 1), (2, 1), (2.6f, 0)],
            AnchorOffset = new(.16f, -.04f, .08f),
            AnchorBase = new(.15f, .04f, .39f),
            Contact = WorldVrmHandTouch.Palm,
            FingerAim = new(.10f, 1, .05f), PalmAim = new(0, 0, 1),
        };
        // The anchor weight rises and falls on the same times as the arm keys (0.5 s, 1.45 s, 1.9
        // s), so the fist is pulled to the chin only while it is held.
        WorldVrmArmTrack CuteFist(bool right) => new()
        {
            // The fist rises in front of her and is held there.
            Keys =
            [
                (0, Rest), (.30f, V(.10f, -.40f, .45f)), (.50f, V(.06f, -.30f, .40f)),
                (1.45f, V(.06f, -.30f, .40f)), (1.9f, Rest),
            ],
            Shapes = [(0, WorldVrmHandShape.Fist)],
            // While held, the fist is drawn toward her chin.
            Anchor = WorldVrmHandAnchor.Chin,
            AnchorKeys = [(0, 0), (.5f, 1), (1.45f, 1), (1.9f, 0)],
            AnchorOffset = new(.05f, -.06f, .03f),
            AnchorBase = new(.06f, -.30f, .40f),
            Contact = WorldVrmHandTouch.Palm,
            FingerAim = new(-.35f, .85f, .40f), PalmAim = new(-.4f, .2f, -.9f),
        };
        // Seven entries: wave in Elegant, Cool and Cute, bow in Cool and Cute, and guts and banzai
        // in Cute only.
        return map;
    }
}
