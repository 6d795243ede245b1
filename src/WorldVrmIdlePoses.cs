/*
 * Holds the idle stances and fidgets as clip data and packs a member's chosen subset into one
 * uint. WorldVrmIdlePlayer reads it: NormalizeSet cleans a published set, Pick draws a stance
 * through PoseBit, and a fidget is drawn by index through FidgetBit. Static initializers run in
 * text order, so SelectablePoses and Fidgets must stay above DefaultSet, which reads both.
 * SetToText and SetFromText carry the same set through the settings file as names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace PribeZa;

/// <summary>
/// The idle stances and the short fidgets an idling avatar plays, and the set of them a member
/// allows. A set is one uint: bit n for stance n (WorldVrmIdlePose value, under bit 15), bit 15
/// marks a set that was chosen (an unmarked set means the default), bits 16.. the fidgets.
/// </summary>
internal static class WorldVrmIdlePoses
{
    /// <summary>
    /// With this bit clear, NormalizeSet swaps in DefaultSet, so a zero set means the default, not
    /// an empty one.
    /// </summary>
    public const uint ChosenBit = 0x8000u;

    /// <summary>The stances a member can tick, in checkbox order.</summary>
    public static readonly WorldVrmIdlePose[] SelectablePoses =
        Enum.GetValues<WorldVrmIdlePose>().Where(IsShownPose).ToArray();

    /// <summary>
    /// Start and end point of the stretch arms, given through V as outward, up, forward.
    /// </summary>
    private static readonly Vector3 Rest = V(0.28f, -0.93f, 0.18f);
    /// <summary>
    /// Serves OnHip both as the hand's key and as its anchor base.
    /// </summary>
    private static readonly Vector3 HipKey = V(0.16f, -0.64f, -0.04f);

    /// <summary>The fidgets, played once now and then; the index is the fidget number on the wire.</summary>
    public static readonly WorldVrmClip[] Fidgets =
    [
        new()
        {
            // Key times end at Duration, so the arms and blink are back at rest when
            // WorldVrmIdlePlayer.Advance drops the fidget as its age reaches Duration. Its up
            // value of 0.75 makes it the only fidget here that RaisesArms reports.
            Id = "stretch", Number = 0, Label = "伸び", Duration = 3.2f,
            Arms =
            [
                new() { Keys = [(0, Rest), (1f, V(0.08f, 0.75f, 0.05f)), (2.2f, V(0.08f, 0.75f, 0.05f)), (3.2f, Rest)], Shapes = [(0, WorldVrmHandShape.Open)] },
                new() { Keys = [(0, Rest), (1f, V(0.08f, 0.75f, 0.05f)), (2.2f, V(0.08f, 0.75f, 0.05f)), (3.2f, Rest)], Shapes = [(0, WorldVrmHandShape.Open)] },
            ],
            Body = [Track(WorldVrmBone.UpperChest, (0, E(0, 0, 0)), (1f, E(-8, 0, 0)), (2.2f, E(-8, 0, 0)), (3.2f, E(0, 0, 0)))],
            Expressions = [Expr(WorldVrmExpression.Blink, (0, 0), (1f, 0.8f), (2.2f, 0.8f), (3.2f, 0))],
        },
        new()
        {
            Id = "neck_roll", Number = 0, Label = "首を回す", Duration = 2.4f,
            Body = [Track(WorldVrmBone.Head, (0, E(0, 0, 0)), (0.6f, E(8, 0, 10)), (1.2f, E(10, 0, 0)), (1.8f, E(8, 0, -10)), (2.4f, E(0, 0, 0)))],
        },
        new()
        {
            Id = "look_around", Number = 0, Label = "見回す", Duration = 3f,
            Body =
            [
                Track(WorldVrmBone.Neck, (0, E(0, 0, 0)), (0.7f, E(0, 20, 0)), (1.4f, E(0, 20, 0)), (2.1f, E(0, -18, 0)), (3f, E(0, 0, 0))),
                Track(WorldVrmBone.Head, (0, E(0, 0, 0)), (0.7f, E(0, 12, 0)), (1.4f, E(0, 12, 0)), (2.1f, E(0, -10, 0)), (3f, E(0, 0, 0))),
            ],
        },
        new()
        {
            Id = "shrug", Number = 0, Label = "肩をすくめる", Duration = 1.6f,
            Body =
            [
                Track(WorldVrmBone.LeftShoulder, (0, E(0, 0, 0)), (0.4f, E(0, 0, 10)), (0.9f, E(0, 0, 10)), (1.6f, E(0, 0, 0))),
                Track(WorldVrmBone.RightShoulder, (0, E(0, 0, 0)), (0.4f, E(0, 0, -10)), (0.9f, E(0, 0, -10)), (1.6f, E(0, 0, 0))),
            ],
        },
        new()
        {
            Id = "sway", Number = 0, Label = "体を揺らす", Duration = 4f,
            Body =
            [
                Track(WorldVrmBone.Hips, (0, E(0, 0, 0)), (1f, E(0, 0, 4)), (3f, E(0, 0, -4)), (4f, E(0, 0, 0))),
                Track(WorldVrmBone.Head, (0, E(0, 0, 0)), (1f, E(0, 0, -3)), (3f, E(0, 0, 3)), (4f, E(0, 0, 0))),
            ],
        },
    ];

    /// <summary>
    /// Holds only the stances BuildStances lists; Classic has no entry, so Clip gives null for it.
    /// </summary>
    private static readonly Dictionary<WorldVrmIdlePose, WorldVrmClip> stances = BuildStances();

    /// <summary>Every stance and every fidget, chosen.</summary>
    public static uint DefaultSet { get; } =
        SelectablePoses.Aggregate(ChosenBit, (set, pose) => set | PoseBit(pose)) | AllFidgetBits;

    /// <summary>
    /// Five fidgets give (1 &lt;&lt; 5) - 1 = 0x1F, shifted to 0x1F0000.
    /// </summary>
    private static uint AllFidgetBits => (uint)((1 << Fidgets.Length) - 1) << 16;

    /// <summary>
    /// Auto, Selected and undefined values give 0, so they can never be stored in a set.
    /// </summary>
    public static uint PoseBit(WorldVrmIdlePose pose) => IsShownPose(pose) ? 1u << (int)pose : 0u;

    /// <summary>
    /// The unsigned compare also turns away negative numbers; fidget 2 gives 1 &lt;&lt; 18, out of
    /// range gives 0.
    /// </summary>
    public static uint FidgetBit(int fidget) => (uint)fidget < (uint)Fidgets.Length ? 1u << (16 + fidget) : 0u;

    /// <summary>A stance that is drawn (not one of the two ways of choosing one).</summary>
    public static bool IsShownPose(WorldVrmIdlePose pose)
        => pose != WorldVrmIdlePose.Auto && pose != WorldVrmIdlePose.Selected && Enum.IsDefined(pose);

    /// <summary>An unchosen set becomes the default; unknown bits are dropped.</summary>
    public static uint NormalizeSet(uint set)
    {
        // An unmarked set is replaced whole, whatever other bits it carries.
        if ((set & ChosenBit) == 0) return DefaultSet;
        uint known = ChosenBit | AllFidgetBits;
        // The mask is rebuilt from SelectablePoses, so only bits of shown stances survive.
        foreach (var pose in SelectablePoses) known |= PoseBit(pose);
        // A chosen set may end up with no stance bits; Pick then falls back to Classic and no
        // fidget can start.
        return set & known;
    }

    /// <summary>The stance's clip; Classic (the plain stance) has none.</summary>
    public static WorldVrmClip? Clip(WorldVrmIdlePose pose) => stances.GetValueOrDefault(pose);

    /// <summary>The fidget lifts the hands above the shoulders (other arm work waits for it).</summary>
    public static bool RaisesArms(WorldVrmClip? fidget)
        => fidget != null && fidget.Arms.Any(a => a != null && a.Keys.Any(k => k.Value.Y > 0f));

    /// <summary>The set as text for the settings file: stance and fidget names, comma separated.</summary>
    public static string SetToText(uint set)
    {
        // Normalizing first means an unmarked set is written out as every name.
        set = NormalizeSet(set);
        var names = new List<string>();
        foreach (var pose in SelectablePoses) if ((set & PoseBit(pose)) != 0) names.Add(pose.ToString());
        for (int i = 0; i < Fidgets.Length; i++) if ((set & FidgetBit(i)) != 0) names.Add(Fidgets[i].Id);
        // Marks a chosen set with nothing ticked, so the text never comes out empty, which would
        // read back as the default set.
        return names.Count == 0 ? "none" : string.Join(",", names);
    }

    /// <summary>Reads SetToText's form back; empty text is the default set.</summary>
    public static uint SetFromText(string? text)
    {
        // Blank text stands for an unset entry and gives the default set.
        if (string.IsNullOrWhiteSpace(text)) return DefaultSet;
        // Starting from ChosenBit keeps an empty or unknown list as a chosen set rather than the
        // default one.
        uint set = ChosenBit;
        // A word matching no pose name and no fidget id adds nothing, so "none" reads back as
        // ChosenBit alone unless a pose carries that name.
        foreach (var raw in text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Case is ignored; a name parsing to Auto or Selected adds no bit, since PoseBit gives
            // 0 for them.
            if (Enum.TryParse<WorldVrmIdlePose>(raw, true, out var pose)) set |= PoseBit(pose);
            // A word is tested against both pose names and fidget ids, so one word may set a bit
            // of each kind.
            int fidget = Array.FindIndex(Fidgets, f => string.Equals(f.Id, raw, StringComparison.OrdinalIgnoreCase));
            if (fidget >= 0) set |= FidgetBit(fidget);
        }
        return set;
    }

    /// <summary>
    /// The text shown for each pose; any value not listed falls back to its enum name.
    /// </summary>
    public static string Label(WorldVrmIdlePose pose) => pose switch
    {
        WorldVrmIdlePose.Auto => "おまかせ",
        WorldVrmIdlePose.Selected => "選んだものから",
        WorldVrmIdlePose.Classic => "ふつう",
        WorldVrmIdlePose.HandsFront => "手を前で重ねる",
        WorldVrmIdlePose.HandsBehind => "手を後ろで組む",
        WorldVrmIdlePose.HandOnHip => "片手を腰に",
        WorldVrmIdlePose.ArmsCrossed => "腕を組む",
        WorldVrmIdlePose.HoldArm => "腕を押さえる",
        WorldVrmIdlePose.Relaxed => "力を抜く",
        WorldVrmIdlePose.CoverMouth => "口元に手",
        WorldVrmIdlePose.LeanForward => "前かがみ",
        WorldVrmIdlePose.ToeStand => "つま先立ち",
        WorldVrmIdlePose.HandsOnHips => "両手を腰に",
        WorldVrmIdlePose.HandsClasped => "手を組む",
        _ => pose.ToString(),
    };

    /// <summary>
    /// Each stance is a single held key, so the clip's Duration of 1 only serves the sampler.
    /// </summary>
    private static Dictionary<WorldVrmIdlePose, WorldVrmClip> BuildStances()
    {
        // The Id is "idle_" plus the lowercased pose name, which is later parsed back into the
        // key. A null arm is stored as is; AddIdleArmBusy then counts that arm as free.
        WorldVrmClip Stance(WorldVrmIdlePose pose, WorldVrmArmTrack? left, WorldVrmArmTrack? right, params WorldVrmBodyTrack[] body)
            => new() { Id = "idle_" + pose.ToString().ToLowerInvariant(), Number = 0, Label = Label(pose), Duration = 1f, Arms = [left!, right!], Body = body };
        // One key and one hand shape at time 0 hold the hand still at that point.
        WorldVrmArmTrack Hold(Vector3 at, WorldVrmHandShape shape = WorldVrmHandShape.Relaxed, bool palmToBody = true)
            => new() { Keys = [(0, at)], Shapes = [(0, shape)], PalmToBody = palmToBody };
        // The hand is pinned to the waist at full anchor weight from time 0, with the palm as the
        // touching side.
        WorldVrmArmTrack OnHip() => new()
        {
            Keys = [(0, HipKey)], Anchor = WorldVrmHandAnchor.Waist, AnchorBase = HipKey, AnchorOffset = new Vector3(0.03f, 0, 0),
            AnchorTouch = WorldVrmHandTouch.Palm, AnchorKeys = [(0, 1f)], Contact = WorldVrmHandTouch.Palm,
            FingerAim = new Vector3(-0.1f, -0.55f, 0.85f), PalmAim = new Vector3(-1, 0, 0),
        };
        // HandOnHip and HoldArm pose one arm only; Relaxed moves no arm, only head and hips.
        var list = new[]
        {
            Stance(WorldVrmIdlePose.HandsFront, Hold(V(0.02f, -0.80f, 0.24f)), Hold(V(0.02f, -0.78f, 0.25f))),
            Stance(WorldVrmIdlePose.HandsBehind, Hold(V(0.04f, -0.86f, -0.16f)), Hold(V(0.04f, -0.86f, -0.16f))),
            Stance(WorldVrmIdlePose.HandOnHip, null, OnHip(), Track(WorldVrmBone.Hips, (0, E(0, 0, -3)))),
            Stance(WorldVrmIdlePose.ArmsCrossed, Hold(V(-0.14f, -0.52f, 0.26f), WorldVrmHandShape.Fist), Hold(V(-0.14f, -0.48f, 0.28f), WorldVrmHandShape.Fist)),
            Stance(WorldVrmIdlePose.HoldArm, Hold(V(-0.16f, -0.70f, 0.16f)), null),
            Stance(WorldVrmIdlePose.Relaxed, null, null, Track(WorldVrmBone.Head, (0, E(2, 0, 4))), Track(WorldVrmBone.Hips, (0, E(0, 0, 3)))),
            Stance(WorldVrmIdlePose.CoverMouth, null, Hold(V(0.02f, 0.10f, 0.24f), WorldVrmHandShape.Relaxed, false), Track(WorldVrmBone.Head, (0, E(4, 0, 3)))),
            Stance(WorldVrmIdlePose.LeanForward, Hold(V(0.04f, -0.70f, 0.30f)), Hold(V(0.04f, -0.70f, 0.30f)),
                Track(WorldVrmBone.Spine, (0, E(8, 0, 0))), Track(WorldVrmBone.Head, (0, E(-6, 0, 0)))),
            Stance(WorldVrmIdlePose.ToeStand, Hold(V(0.04f, -0.86f, -0.14f)), Hold(V(0.04f, -0.86f, -0.14f)),
                Track(WorldVrmBone.LeftFoot, (0, E(0, 0, -12))), Track(WorldVrmBone.RightFoot, (0, E(0, 0, -12)))),
            Stance(WorldVrmIdlePose.HandsOnHips, OnHip(), OnHip()),
            Stance(WorldVrmIdlePose.HandsClasped, Hold(V(0.01f, -0.70f, 0.22f), WorldVrmHandShape.Fist), Hold(V(0.01f, -0.70f, 0.22f), WorldVrmHandShape.Fist)),
        };
        // Keyed by pose; a second clip for the same pose would replace the first.
        var map = new Dictionary<WorldVrmIdlePose, WorldVrmClip>();
        // Cutting off "idle_" and parsing ignoring case gives back the pose the Stance helper was
        // called with.
        foreach (var clip in list)
            map[Enum.Parse<WorldVrmIdlePose>(clip.Id["idle_".Length..], true)] = clip;
        return map;
    }

    private static Vector3 V(float outward, float up, float forward) => new(outward, up, forward);
    /// <summary>
    /// Body rotations are given as pitch, yaw, roll.
    /// </summary>
    private static Vector3 E(float pitch, float yaw, float roll) => new(pitch, yaw, roll);
    /// <summary>
    /// The tuples become the bone's keys in the order given.
    /// </summary>
    private static WorldVrmBodyTrack Track(WorldVrmBone bone, params (float T, Vector3 Rotation)[] keys) => new() { Bone = bone, Keys = keys };
    private static WorldVrmExpressionTrack Expr(WorldVrmExpression e, params (float T, float Amount)[] keys) => new() { Expression = e, Keys = keys };
}
