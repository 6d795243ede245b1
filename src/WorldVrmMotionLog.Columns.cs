/*
 * Writes per-frame motion data as comma-separated lines, reads it back, and looks for sudden jumps
 * in the drawn bones. Each row kind has one ordered table of named columns, and each column pairs
 * a getter with a setter. Writing (AppendHeader, AppendInput, AppendAvatar) and reading (Read
 * through Fill) both go through that table, so the two stay in step. Read finds each value by the
 * header's column name, so a column missing from an older log leaves the row's default in place.
 * FindJerks predicts each bone from the two previous frames and flags large misses. Explain names
 * likely causes, and Report groups the results per avatar with timing statistics.
 */
using System.Globalization;
using System.Numerics;
using System.Text;

namespace PribeZa;

/// <summary>
/// WorldVRM の動きのログの記録と読み取りと原因調査。
/// 1 コマ分が行（アバター行・入力行）になり、カンマ区切りで記録される:
///   H 行 … 列名（入力行とアバター行のそれぞれ）
///   M 行 … 実行の情報（名前と値、アバターごとの情報）
///   I 行 … 入力ごとのコマ（カーソル・押されているボタンなど）
///   A 行 … 表示するアバターごとのコマ（姿勢の入力と、描いた骨の位置）
/// </summary>
internal static class WorldVrmMotionLog
{
    /// <summary>
    /// Starts with '#', so Read skips this line like any other '#' line.
    /// </summary>
    public const string Magic = "# syncue-vrm-motion-log v1";

    /// <summary>
    /// Same value as the default threshold of FindJerks and Report, which Report prints as pixels.
    /// </summary>
    public const float JerkThreshold = 3f;

    /// <summary>
    /// All numbers are written and parsed with the invariant culture, so the decimal separator is
    /// always '.' and never clashes with the ',' field separator.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// The order here is the index into each avatar row's Bones array and the meaning of FindJerks'
    /// onlyBone. Columns are found by name when reading, so old logs still load after a reorder.
    /// The index-based onlyBone argument would then point at a different bone.
    /// </summary>
    public static readonly WorldVrmBone[] Bones =
        [WorldVrmBone.Hips, WorldVrmBone.Chest, WorldVrmBone.Neck, WorldVrmBone.Head,
         WorldVrmBone.LeftUpperArm, WorldVrmBone.LeftLowerArm, WorldVrmBone.LeftHand,
         WorldVrmBone.RightUpperArm, WorldVrmBone.RightLowerArm, WorldVrmBone.RightHand,
         WorldVrmBone.LeftLowerLeg, WorldVrmBone.LeftFoot, WorldVrmBone.RightLowerLeg, WorldVrmBone.RightFoot];

    /// <summary>
    /// Every value goes through a double. Get widens the field, and Set narrows it back with a
    /// cast, so (int) and (long) casts drop any fraction on reading.
    /// </summary>
    private readonly record struct Column<T>(string Name, Func<T, double> Get, Action<T, double> Set);

    /// <summary>
    /// Any nonzero value reads as true, including NaN, because NaN != 0.
    /// </summary>
    private static bool B(double v) => v != 0;
    /// <summary>
    /// Booleans are stored as 1 or 0.
    /// </summary>
    private static double D(bool v) => v ? 1 : 0;

    #region 列の並び（書く順番と読む順番が同じになることを、ここを 1 か所にして保つ）

    private static readonly Column<WorldVrmMotionInputRow>[] InputColumns = BuildInputColumns();

    private static Column<WorldVrmMotionInputRow>[] BuildInputColumns()
    {
        // Scalar input fields come first, and the per-hand columns follow.
        List<Column<WorldVrmMotionInputRow>> c =
        [
            new("frame", r => r.Frame, (r, v) => r.Frame = (long)v),
            new("tickMs", r => r.TickMs, (r, v) => r.TickMs = v),
            new("qpcMs", r => r.QpcMs, (r, v) => r.QpcMs = v),
            new("pointerX", r => r.PointerX, (r, v) => r.PointerX = (float)v),
            new("pointerY", r => r.PointerY, (r, v) => r.PointerY = (float)v),
            new("lmb", r => D(r.LeftButton), (r, v) => r.LeftButton = B(v)),
            new("rmb", r => D(r.RightButton), (r, v) => r.RightButton = B(v)),
            new("shift", r => D(r.Shift), (r, v) => r.Shift = B(v)),
            new("handDepth", r => r.HandDepth, (r, v) => r.HandDepth = (float)v),
            new("grab", r => D(r.Grab), (r, v) => r.Grab = B(v)),
            new("grabAvatar", r => r.GrabAvatar, (r, v) => r.GrabAvatar = (int)v),
            new("grabNode", r => r.GrabNode, (r, v) => r.GrabNode = (int)v),
            new("grabX", r => r.GrabPointX, (r, v) => r.GrabPointX = (float)v),
            new("grabY", r => r.GrabPointY, (r, v) => r.GrabPointY = (float)v),
            new("grabLock", r => D(r.GrabLockHead), (r, v) => r.GrabLockHead = B(v)),
        ];
        // Side 0 gets the prefix "l" and side 1 gets "r", giving names such as "lTargetX" and
        // "rTargetX".
        for (int s = 0; s < 2; s++)
        {
            // A local copy gives each lambda its own side. A for-loop variable is shared across
            // iterations, so capturing s would leave every lambda seeing 2 after the loop ends.
            int side = s;
            string p = side == 0 ? "l" : "r";
            c.Add(new(p + "Key", r => D(r.HandKey[side]), (r, v) => r.HandKey[side] = B(v)));
            c.Add(new(p + "Mode", r => r.HandMode[side], (r, v) => r.HandMode[side] = (int)v));
            c.Add(new(p + "TargetX", r => r.HandTarget[side].X, (r, v) => r.HandTarget[side].X = (float)v));
            c.Add(new(p + "TargetY", r => r.HandTarget[side].Y, (r, v) => r.HandTarget[side].Y = (float)v));
            c.Add(new(p + "TargetZ", r => r.HandTarget[side].Z, (r, v) => r.HandTarget[side].Z = (float)v));
            c.Add(new(p + "Twist", r => r.WristTwist[side], (r, v) => r.WristTwist[side] = (float)v));
            c.Add(new(p + "Bend", r => r.WristBend[side], (r, v) => r.WristBend[side] = (float)v));
            c.Add(new(p + "Swing", r => r.WristSwing[side], (r, v) => r.WristSwing[side] = (float)v));
            c.Add(new(p + "Outside", r => D(r.ReachOutside[side]), (r, v) => r.ReachOutside[side] = B(v)));
        }
        return c.ToArray();
    }

    /// <summary>
    /// The array order is the field order of every A line after its leading 'A'.
    /// </summary>
    private static readonly Column<WorldVrmMotionAvatarRow>[] AvatarColumns = BuildAvatarColumns();

    private static Column<WorldVrmMotionAvatarRow>[] BuildAvatarColumns()
    {
        // Input is replaced through 'with' instead of being changed in place, and two-part values
        // rebuild the vector around the other stored part. ifHas and lfHas come before the columns
        // that depend on them, because SetIdleFollow and SetLively only change a follow value that
        // already exists. A row with no clip writes -1 and reads back as null. A row with no
        // lively follow writes NaN for lfBlink. grabs is clamped to 0..4 to match the four grab
        // slots.
        List<Column<WorldVrmMotionAvatarRow>> c =
        [
            new("frame", r => r.Frame, (r, v) => r.Frame = (long)v),
            new("avatar", r => r.Avatar, (r, v) => r.Avatar = (int)v),
            new("self", r => D(r.Self), (r, v) => r.Self = B(v)),
            new("extra", r => D(r.Extra), (r, v) => r.Extra = B(v)),
            new("tickMs", r => r.TickMs, (r, v) => r.TickMs = v),
            new("qpcMs", r => r.QpcMs, (r, v) => r.QpcMs = v),
            new("renderMs", r => r.RenderMs, (r, v) => r.RenderMs = v),
            new("displayX", r => r.DisplayX, (r, v) => r.DisplayX = v),
            new("displayY", r => r.DisplayY, (r, v) => r.DisplayY = v),
            new("displayW", r => r.DisplayWidth, (r, v) => r.DisplayWidth = v),
            new("displayH", r => r.DisplayHeight, (r, v) => r.DisplayHeight = v),
            new("surfaceW", r => r.SurfaceWidth, (r, v) => r.SurfaceWidth = (int)v),
            new("surfaceH", r => r.SurfaceHeight, (r, v) => r.SurfaceHeight = (int)v),
            new("padL", r => r.PadLeft, (r, v) => r.PadLeft = (float)v),
            new("padT", r => r.PadTop, (r, v) => r.PadTop = (float)v),
            new("padR", r => r.PadRight, (r, v) => r.PadRight = (float)v),
            new("guard", r => D(r.PenetrationGuard), (r, v) => r.PenetrationGuard = B(v)),
            new("push", r => D(r.VertexPush), (r, v) => r.VertexPush = B(v)),
            new("skirtFollow", r => D(r.SkirtFollow), (r, v) => r.SkirtFollow = B(v)),

            new("time", r => r.Input.TimeSeconds, (r, v) => r.Input = r.Input with { TimeSeconds = v }),
            new("mic", r => r.Input.MicLevel, (r, v) => r.Input = r.Input with { MicLevel = (float)v }),
            new("grooving", r => D(r.Input.Grooving), (r, v) => r.Input = r.Input with { Grooving = B(v) }),
            new("seed", r => r.Input.Seed, (r, v) => r.Input = r.Input with { Seed = (int)v }),
            new("rootX", r => r.Input.RootOffset.X, (r, v) => r.Input = r.Input with { RootOffset = new((float)v, r.Input.RootOffset.Y) }),
            new("rootY", r => r.Input.RootOffset.Y, (r, v) => r.Input = r.Input with { RootOffset = new(r.Input.RootOffset.X, (float)v) }),
            new("outline", r => D(r.Input.ForceOutline), (r, v) => r.Input = r.Input with { ForceOutline = B(v) }),
            new("springs", r => D(r.Input.Springs), (r, v) => r.Input = r.Input with { Springs = B(v) }),
            new("hasLook", r => D(r.Input.HasLookTarget), (r, v) => r.Input = r.Input with { HasLookTarget = B(v) }),
            new("lookX", r => r.Input.LookTarget.X, (r, v) => r.Input = r.Input with { LookTarget = new((float)v, r.Input.LookTarget.Y) }),
            new("lookY", r => r.Input.LookTarget.Y, (r, v) => r.Input = r.Input with { LookTarget = new(r.Input.LookTarget.X, (float)v) }),
            new("framing", r => (byte)r.Input.Framing, (r, v) => r.Input = r.Input with { Framing = (WorldVrmFraming)(byte)(int)v }),
            new("reach", r => D(r.Input.Reach), (r, v) => r.Input = r.Input with { Reach = B(v) }),
            new("lookYawScale", r => r.Input.LookYawScale, (r, v) => r.Input = r.Input with { LookYawScale = (float)v }),
            new("lookPitchScale", r => r.Input.LookPitchScale, (r, v) => r.Input = r.Input with { LookPitchScale = (float)v }),
            new("bfAngleResponse", r => r.Input.BodyFollow.AngleResponse, (r, v) => r.Input = r.Input with { BodyFollow = r.Input.BodyFollow with { AngleResponse = (byte)v } }),
            new("bfAngleMax", r => r.Input.BodyFollow.AngleMax, (r, v) => r.Input = r.Input with { BodyFollow = r.Input.BodyFollow with { AngleMax = (byte)v } }),
            new("bfMoveResponse", r => r.Input.BodyFollow.MoveResponse, (r, v) => r.Input = r.Input with { BodyFollow = r.Input.BodyFollow with { MoveResponse = (byte)v } }),
            new("bfMoveMax", r => r.Input.BodyFollow.MoveMax, (r, v) => r.Input = r.Input with { BodyFollow = r.Input.BodyFollow with { MoveMax = (byte)v } }),
            new("busy", r => D(r.Input.Busy), (r, v) => r.Input = r.Input with { Busy = B(v) }),
            new("amount", r => r.Input.Amount, (r, v) => r.Input = r.Input with { Amount = (float)v }),
            new("idlePose", r => (byte)r.Input.IdlePose, (r, v) => r.Input = r.Input with { IdlePose = (WorldVrmIdlePose)(byte)(int)v }),
            new("idleSet", r => r.Input.IdleSet, (r, v) => r.Input = r.Input with { IdleSet = (ushort)v }),
            new("ifHas", r => D(r.Input.IdleFollow != null), (r, v) => r.Input = r.Input with { IdleFollow = B(v) ? r.Input.IdleFollow.GetValueOrDefault() : null }),
            new("ifPose", r => r.Input.IdleFollow is { } f ? (byte)f.Pose : 0, (r, v) => SetIdleFollow(r, f => f with { Pose = (WorldVrmIdlePose)(byte)(int)v })),
            new("ifFidget", r => r.Input.IdleFollow is { } f ? f.Fidget : -1, (r, v) => SetIdleFollow(r, f => f with { Fidget = (int)v })),
            new("ifPoseStart", r => r.Input.IdleFollow is { } f ? f.PoseStart : 0d, (r, v) => SetIdleFollow(r, f => f with { PoseStart = v })),
            new("ifFidgetStart", r => r.Input.IdleFollow is { } f ? f.FidgetStart : 0d, (r, v) => SetIdleFollow(r, f => f with { FidgetStart = v })),
            new("lfHas", r => D(r.Input.LivelyFollow != null), (r, v) => r.Input = r.Input with { LivelyFollow = B(v) ? r.Input.LivelyFollow.GetValueOrDefault() : null }),
            new("lfQuirk", r => r.Input.LivelyFollow is { } f ? (int)f.Quirk : 0, (r, v) => SetLively(r, f => f with { Quirk = (WorldVrmMotion.IdleQuirk)(int)v })),
            new("lfQuirkStart", r => r.Input.LivelyFollow is { } f ? f.QuirkStart : 0d, (r, v) => SetLively(r, f => f with { QuirkStart = v })),
            new("lfGlanceLeft", r => D(r.Input.LivelyFollow is { } f && f.GlanceLeft), (r, v) => SetLively(r, f => f with { GlanceLeft = B(v) })),
            new("lfWeight", r => r.Input.LivelyFollow is { } f ? f.WeightTarget : 0f, (r, v) => SetLively(r, f => f with { WeightTarget = (float)v })),
            new("lfBlink", r => r.Input.LivelyFollow is { } f ? f.BlinkStart : double.NaN, (r, v) => SetLively(r, f => f with { BlinkStart = v })),
            new("lfLocalBlink", r => D(r.Input.LivelyFollow is { } f && f.LocalBlink), (r, v) => SetLively(r, f => f with { LocalBlink = B(v) })),

            new("overlay", r => D(r.HasOverlay), (r, v) => r.HasOverlay = B(v)),
            new("clip", r => r.Overlay.Clip?.Number is { } n ? n : -1, (r, v) => r.Overlay.Clip = v >= 0 ? WorldVrmClips.Find((ushort)v) : null),
            new("clipTime", r => r.Overlay.ClipTime, (r, v) => r.Overlay.ClipTime = (float)v),
            new("clipWeight", r => r.Overlay.ClipWeight, (r, v) => r.Overlay.ClipWeight = (float)v),
            new("captureWeight", r => r.Overlay.CaptureWeight, (r, v) => r.Overlay.CaptureWeight = (float)v),
            new("face", r => D(r.Overlay.FaceActive), (r, v) => r.Overlay.FaceActive = B(v)),
            new("grabs", r => r.Overlay.GrabCount, (r, v) => r.Overlay.GrabCount = Math.Clamp((int)v, 0, 4)),
        ];
        // The two hand overlays use the prefixes "h0" and "h1", for example "h0Weight" and
        // "h1Weight".
        for (int s = 0; s < 2; s++)
        {
            // Copied for the same closure reason as in the input columns.
            int side = s;
            string p = side == 0 ? "h0" : "h1";
            c.Add(new(p + "Weight", r => r.Overlay.Hands[side].Weight, (r, v) => r.Overlay.Hands[side].Weight = (float)v));
            c.Add(new(p + "X", r => r.Overlay.Hands[side].Target.X, (r, v) => r.Overlay.Hands[side].Target.X = (float)v));
            c.Add(new(p + "Y", r => r.Overlay.Hands[side].Target.Y, (r, v) => r.Overlay.Hands[side].Target.Y = (float)v));
            c.Add(new(p + "Z", r => r.Overlay.Hands[side].Target.Z, (r, v) => r.Overlay.Hands[side].Target.Z = (float)v));
            c.Add(new(p + "Shape", r => (byte)r.Overlay.Hands[side].Shape, (r, v) => r.Overlay.Hands[side].Shape = (WorldVrmHandShape)(byte)(int)v));
            c.Add(new(p + "Palm", r => (byte)r.Overlay.Hands[side].Palm, (r, v) => r.Overlay.Hands[side].Palm = (WorldVrmPalm)(byte)(int)v));
            c.Add(new(p + "Twist", r => r.Overlay.Hands[side].WristTwist, (r, v) => r.Overlay.Hands[side].WristTwist = (float)v));
            c.Add(new(p + "Bend", r => r.Overlay.Hands[side].WristBend, (r, v) => r.Overlay.Hands[side].WristBend = (float)v));
            c.Add(new(p + "Swing", r => r.Overlay.Hands[side].WristSwing, (r, v) => r.Overlay.Hands[side].WristSwing = (float)v));
        }
        // Writes all four grab slots on every row, whatever GrabCount is, with names "g0Node"
        // through "g3Lock".
        for (int g = 0; g < 4; g++)
        {
            // A per-iteration copy, so each lambda indexes its own slot.
            int i = g;
            string p = $"g{i}";
            c.Add(new(p + "Node", r => r.Overlay.Grabs[i].Node, (r, v) => r.Overlay.Grabs[i].Node = (int)v));
            c.Add(new(p + "X", r => r.Overlay.Grabs[i].Position.X, (r, v) => r.Overlay.Grabs[i].Position.X = (float)v));
            c.Add(new(p + "Y", r => r.Overlay.Grabs[i].Position.Y, (r, v) => r.Overlay.Grabs[i].Position.Y = (float)v));
            c.Add(new(p + "Z", r => r.Overlay.Grabs[i].Position.Z, (r, v) => r.Overlay.Grabs[i].Position.Z = (float)v));
            c.Add(new(p + "OffsetX", r => r.Overlay.Grabs[i].Offset.X, (r, v) => r.Overlay.Grabs[i].Offset.X = (float)v));
            c.Add(new(p + "OffsetY", r => r.Overlay.Grabs[i].Offset.Y, (r, v) => r.Overlay.Grabs[i].Offset.Y = (float)v));
            c.Add(new(p + "OffsetZ", r => r.Overlay.Grabs[i].Offset.Z, (r, v) => r.Overlay.Grabs[i].Offset.Z = (float)v));
            c.Add(new(p + "Weight", r => r.Overlay.Grabs[i].Weight, (r, v) => r.Overlay.Grabs[i].Weight = (float)v));
            c.Add(new(p + "Lock", r => D(r.Overlay.Grabs[i].LockHead), (r, v) => r.Overlay.Grabs[i].LockHead = B(v)));
        }
        // Shown state is appended after the overlay and before the bone positions.
        c.AddRange(
        [
            new("shownPose", r => (byte)r.ShownPose, (r, v) => r.ShownPose = (WorldVrmIdlePose)(byte)(int)v),
            new("shownFidget", r => r.ShownFidget, (r, v) => r.ShownFidget = (int)v),
            new("shownPoseSince", r => r.ShownPoseSince, (r, v) => r.ShownPoseSince = v),
            new("shownFidgetSince", r => r.ShownFidgetSince, (r, v) => r.ShownFidgetSince = v),
            new("shownQuirk", r => (int)r.ShownQuirk, (r, v) => r.ShownQuirk = (WorldVrmMotion.IdleQuirk)(int)v),
            new("shownQuirkSince", r => r.ShownQuirkSince, (r, v) => r.ShownQuirkSince = v),
            new("shownGlanceLeft", r => D(r.ShownGlanceLeft), (r, v) => r.ShownGlanceLeft = B(v)),
            new("shownWeight", r => r.ShownWeightTarget, (r, v) => r.ShownWeightTarget = (float)v),
            new("shownBlinkSince", r => r.ShownBlinkSince, (r, v) => r.ShownBlinkSince = v),
        ]);
        // Bone positions come last, two columns per bone, in the order of Bones.
        for (int b = 0; b < Bones.Length; b++)
        {
            int i = b;
            string p = Bones[i].ToString();
            // Lowers only the first letter, so LeftUpperArm gives the columns "leftUpperArmX" and
            // "leftUpperArmY".
            p = char.ToLowerInvariant(p[0]) + p[1..];
            c.Add(new(p + "X", r => r.Bones[i].X, (r, v) => r.Bones[i].X = (float)v));
            c.Add(new(p + "Y", r => r.Bones[i].Y, (r, v) => r.Bones[i].Y = (float)v));
        }
        return c.ToArray();
    }

    /// <summary>
    /// Applies change only when IdleFollow already has a value. Otherwise the read value is
    /// dropped, which is why ifHas is listed before the if* columns.
    /// </summary>
    private static void SetIdleFollow(WorldVrmMotionAvatarRow r, Func<WorldVrmIdleFollow, WorldVrmIdleFollow> change)
    {
        if (r.Input.IdleFollow is { } f) r.Input = r.Input with { IdleFollow = change(f) };
    }

    /// <summary>
    /// Same rule for LivelyFollow: if lfHas read 0, the lf* values are ignored.
    /// </summary>
    private static void SetLively(WorldVrmMotionAvatarRow r, Func<WorldVrmLivelyFollow, WorldVrmLivelyFollow> change)
    {
        if (r.Input.LivelyFollow is { } f) r.Input = r.Input with { LivelyFollow = change(f) };
    }

    #endregion

    #region 書く

    /// <summary>列の名前を書く。読む側は列の番号ではなく名前で列を探すので、行を変えなくても列を足せる。</summary>
    public static void AppendHeader(StringBuilder sb)
    {
        // Writes both header lines, "H,I,..." and "H,A,...", each time it is called. Read keeps
        // only the latest header of each kind.
        sb.Append("H,I");
        foreach (Column<WorldVrmMotionInputRow> c in InputColumns) sb.Append(',').Append(c.Name);
        sb.Append('\n').Append("H,A");
        foreach (Column<WorldVrmMotionAvatarRow> c in AvatarColumns) sb.Append(',').Append(c.Name);
        sb.Append('\n');
    }

    /// <summary>
    /// Line breaks become spaces so the value stays on one line. Commas are left as they are, and
    /// Read rejoins every field after the name with commas. An avatar entry is expected as "avatar"
    /// with the value "number,self,label,animation".
    /// </summary>
    public static void AppendMeta(StringBuilder sb, string name, string value)
        => sb.Append("M,").Append(name).Append(',').Append(value.Replace('\n', ' ').Replace('\r', ' ')).Append('\n');

    public static void AppendInput(StringBuilder sb, WorldVrmMotionInputRow row)
    {
        // Each value adds its own leading comma, so the fields line up with the header's names one
        // for one.
        sb.Append('I');
        foreach (Column<WorldVrmMotionInputRow> c in InputColumns) AppendValue(sb, c.Get(row));
        sb.Append('\n');
    }

    public static void AppendAvatar(StringBuilder sb, WorldVrmMotionAvatarRow row)
    {
        sb.Append('A');
        foreach (Column<WorldVrmMotionAvatarRow> c in AvatarColumns) AppendValue(sb, c.Get(row));
        sb.Append('\n');
    }

    /// <summary>整数はそのまま、小数は小数点以下 5 桁までで書く。</summary>
    private static void AppendValue(StringBuilder sb, double value)
    {
        // The separator is written before each value, which matches the header where each name is
        // also preceded by a comma.
        sb.Append(',');
        // NaN is written literally, and Read's TryParse accepts it back. Whole values below 1e15
        // in magnitude are written as integers, so 42.0 becomes "42". Other values keep at most
        // five decimals, so 0.123456 becomes "0.12346".
        if (double.IsNaN(value)) sb.Append("NaN");
        else if (value == Math.Floor(value) && Math.Abs(value) < 1e15) sb.Append(Inv, $"{(long)value}");
        else sb.Append(Inv, $"{value:0.#####}");
    }

    #endregion

    #region 読む

    /// <summary>ログの中身。</summary>
    internal sealed class Log
    {
        /// <summary>
        /// Name to value. A later M line with the same name overwrites the earlier one.
        /// </summary>
        public readonly Dictionary<string, string> Meta = new();
        /// <summary>
        /// Avatar number to the self flag, label and animation taken from "M,avatar,..." lines.
        /// </summary>
        public readonly Dictionary<int, (bool Self, string Label, string Animation)> Avatars = new();
        /// <summary>
        /// Input rows in file order.
        /// </summary>
        public readonly List<WorldVrmMotionInputRow> Inputs = new();
        /// <summary>
        /// Avatar rows grouped by the avatar number read from each row, in file order within each
        /// group.
        /// </summary>
        public readonly Dictionary<int, List<WorldVrmMotionAvatarRow>> Rows = new();
    }

    /// <summary>ログを読む。</summary>
    public static Log Read(string path)
    {
        Log log = new();
        Dictionary<string, int>? inputIndex = null, avatarIndex = null;
        // Streams the file line by line instead of loading it whole.
        foreach (string line in File.ReadLines(path))
        {
            // Blank lines and '#' lines are skipped, which includes the Magic line.
            if (line.Length == 0 || line[0] == '#') continue;
            // A plain split with no quoting, so no field can hold a comma except trailing text
            // that is rejoined later.
            string[] f = line.Split(',');
            switch (f[0])
            {
                case "M" when f.Length >= 3:
                    // "M,avatar,3,1,Bob,Walk" stores Avatars[3] = (true, "Bob", "Walk"), and self
                    // is true only for exactly "1". An avatar line with fewer than six fields or a
                    // number that is not an integer falls through to Meta["avatar"].
                    if (f[1] == "avatar" && f.Length >= 6 && int.TryParse(f[2], out int number))
                        log.Avatars[number] = (f[3] == "1", f[4], string.Join(',', f.Skip(5)));
                    else log.Meta[f[1]] = string.Join(',', f.Skip(2));
                    break;
                case "H":
                    var index = new Dictionary<string, int>();
                    // Header names begin at field 2 but map to i - 1 because data lines have one
                    // prefix field fewer. In "H,I,frame,tickMs", frame maps to 1, and in
                    // "I,120,5000.5" field 1 holds the frame. A repeated name keeps its last
                    // position.
                    for (int i = 2; i < f.Length; i++) index[f[i]] = i - 1;
                    if (f.Length > 1 && f[1] == "I") inputIndex = index;
                    else if (f.Length > 1 && f[1] == "A") avatarIndex = index;
                    break;
                case "I" when inputIndex != null:
                    var input = new WorldVrmMotionInputRow();
                    // Values for columns this header does not name keep the constructor defaults.
                    Fill(input, InputColumns, inputIndex, f);
                    log.Inputs.Add(input);
                    break;
                case "A" when avatarIndex != null:
                    var avatar = new WorldVrmMotionAvatarRow();
                    // Defaults for columns an older log lacks: the overlay is cleared first, then
                    // only the named columns overwrite it.
                    avatar.Overlay.Clear();
                    // Bones start as NaN, so a bone with no columns is skipped by FindJerks'
                    // finiteness check instead of being read as the origin.
                    for (int i = 0; i < avatar.Bones.Length; i++) avatar.Bones[i] = new(float.NaN);
                    // The baseline Input for columns the header lacks. These arguments are
                    // positional, so they have to follow the constructor's parameter order.
                    avatar.Input = new(0, 0f, false, 0, default(Vector2), false, true, false, default(Vector2),
                        WorldVrmFraming.BustUp, false, 1f, 1f, default(AvatarBodyFollow), false, 1f, null,
                        WorldVrmIdlePose.Classic, 0, null, null, default(WorldVrmMotionStyle), float.NaN, false, null,
                        false, true, default(WorldVrmLocomotionInput));
                    Fill(avatar, AvatarColumns, avatarIndex, f);
                    // Creates the avatar's list the first time its number appears.
                    if (!log.Rows.TryGetValue(avatar.Avatar, out List<WorldVrmMotionAvatarRow>? list))
                        log.Rows[avatar.Avatar] = list = new();
                    list.Add(avatar);
                    break;
            }
        }
        return log;
    }

    /// <summary>行へ値を書く。列が無い（古い記録の新しい列）なら、その値は読み込まない。</summary>
    private static void Fill<T>(T row, Column<T>[] columns, Dictionary<string, int> index, string[] parts)
    {
        // Columns are filled in declared order, which the follow-value columns depend on. A column
        // is skipped when the header does not name it, the line is too short, or the field does
        // not parse, for example an empty field.
        foreach (Column<T> c in columns)
            if (index.TryGetValue(c.Name, out int i) && i < parts.Length
                && double.TryParse(parts[i], NumberStyles.Float, Inv, out double v))
                c.Set(row, v);
    }

    #endregion

    #region 原因調査

    /// <summary>カクつき 1 回分。</summary>
    internal readonly record struct Jerk(
        int Index, long Frame, double QpcMs, WorldVrmBone Bone, float Miss, string Cause, string Context);

    /// <summary>
    /// 骨ごとに前の 2 コマから等速で延ばした位置と実際の位置の外れを見て、外れが閾値以上のコマを返す。
    /// 余分な描画の行は外して調べる。
    /// </summary>
    public static List<Jerk> FindJerks(
        IReadOnlyList<WorldVrmMotionAvatarRow> allRows, IReadOnlyList<WorldVrmMotionInputRow>? inputs,
        float threshold = 3f, int onlyBone = -1)
    {
        List<Jerk> jerks = new();
        // Input rows keyed by frame for Explain. If a frame appears twice, the later row wins.
        Dictionary<long, WorldVrmMotionInputRow> at = new();
        if (inputs != null) foreach (WorldVrmMotionInputRow r in inputs) at[r.Frame] = r;
        // Rows from extra draws within the same frame are left out of the prediction so they do
        // not break the frame sequence.
        List<WorldVrmMotionAvatarRow> rows = allRows.Where(r => !r.Extra).ToList();
        // Frames that had extra draws, kept only to tag causes later.
        HashSet<long> extraFrames = new(allRows.Where(r => r.Extra).Select(r => r.Frame));
        double median = MedianDt(rows);
        // Starts at 2 because each prediction needs the two previous rows. Index i is a position
        // in the filtered list, not in allRows.
        for (int i = 2; i < rows.Count; i++)
        {
            WorldVrmMotionAvatarRow a = rows[i - 2], b = rows[i - 1], c = rows[i];
            // Frames more than one apart mean unrecorded frames in between, so no velocity is
            // assumed across them.
            if (c.Frame - b.Frame > 1 || b.Frame - a.Frame > 1) continue; // 記録しなかった間は連続とみなさない
            double d1 = b.QpcMs - a.QpcMs, d2 = c.QpcMs - b.QpcMs;
            // Both time steps must be positive because d2 / d1 scales the velocity.
            if (d1 <= 0 || d2 <= 0) continue;
            float worst = 0;
            int worstBone = -1;
            for (int b2 = 0; b2 < Bones.Length; b2++)
            {
                // onlyBone is an index into Bones. A negative value checks every bone.
                if (onlyBone >= 0 && b2 != onlyBone) continue;
                Vector2 p0 = a.Bones[b2], p1 = b.Bones[b2], p2 = c.Bones[b2];
                // Bones holding NaN, which is the default when their columns are missing, are
                // skipped.
                if (!float.IsFinite(p0.X) || !float.IsFinite(p1.X) || !float.IsFinite(p2.X)) continue;
                // Constant-velocity prediction scaled by the time ratio. With p0=(100,0),
                // p1=(110,0), d1=16 and d2=32, the prediction is (130,0). An actual (131,0) misses
                // by 1, which is below the default 3.
                Vector2 predicted = p1 + (p1 - p0) * (float)(d2 / d1);
                float miss = Vector2.Distance(p2, predicted);
                // Only the worst bone is kept, so each frame gives at most one Jerk.
                if (miss > worst) { worst = miss; worstBone = b2; }
            }
            // A miss exactly equal to the threshold still counts.
            if (worstBone < 0 || worst < threshold) continue;
            (string cause, string context) = Explain(a, b, c, d1, d2, median, at);
            // Only frames a and b are checked for extra draws, and their tag goes in front of the
            // causes Explain returned.
            if (extraFrames.Contains(a.Frame) || extraFrames.Contains(b.Frame)) cause = "余分な描画・" + cause;
            jerks.Add(new(i, c.Frame, c.QpcMs, Bones[worstBone], worst, cause, context));
        }
        return jerks;
    }

    /// <summary>
    /// Uses only adjacent, non-extra rows one frame apart whose time increased.
    /// </summary>
    private static double MedianDt(IReadOnlyList<WorldVrmMotionAvatarRow> rows)
    {
        List<double> dt = new();
        for (int i = 1; i < rows.Count; i++)
            if (!rows[i].Extra && !rows[i - 1].Extra && rows[i].Frame - rows[i - 1].Frame == 1
                && rows[i].QpcMs > rows[i - 1].QpcMs)
                dt.Add(rows[i].QpcMs - rows[i - 1].QpcMs);
        // When no pair qualifies, the fallback is 16.7.
        if (dt.Count == 0) return 16.7;
        dt.Sort();
        // For an even count this takes the upper middle: [15,16,17,18] gives index 2, which is 17.
        return dt[dt.Count / 2];
    }

    /// <summary>このコマ幅の列で何が変わっていたか。いくつも当てはまるなら全部を返す。</summary>
    private static (string Cause, string Context) Explain(
        WorldVrmMotionAvatarRow a, WorldVrmMotionAvatarRow b, WorldVrmMotionAvatarRow c,
        double dt1, double dt2, double medianDt, Dictionary<long, WorldVrmMotionInputRow> inputs)
    {
        List<string> causes = new();
        // Tick steps are the pose clock's advance. A gap of more than 4 ms from the real QPC step
        // counts as a clock-step cause.
        double u1 = b.TickMs - a.TickMs, u2 = c.TickMs - b.TickMs;
        if (Math.Abs(u1 - dt1) > 4 || Math.Abs(u2 - dt2) > 4) causes.Add("時刻の刻み");
        // Either interval above 1.8 times the median counts as a dropped frame. With a median of
        // 16.7 the limit is 30.06 ms.
        if (dt2 > medianDt * 1.8 || dt1 > medianDt * 1.8) causes.Add("コマ落ち");
        float inputJump = 0;
        // The pointer jump is measured only when all three frames have input rows, using the same
        // time-scaled prediction as for the bones.
        if (inputs.TryGetValue(a.Frame, out WorldVrmMotionInputRow ia) && inputs.TryGetValue(b.Frame, out WorldVrmMotionInputRow ib)
            && inputs.TryGetValue(c.Frame, out WorldVrmMotionInputRow ic))
        {
            Vector2 p0 = new(ia.PointerX, ia.PointerY), p1 = new(ib.PointerX, ib.PointerY);
            inputJump = Vector2.Distance(new(ic.PointerX, ic.PointerY), p1 + (p1 - p0) * (float)(dt2 / dt1));
        }
        float handJump = 0, grabJump = 0;
        for (int h = 0; h < 2; h++)
        {
            // A hand is skipped only when its weight is zero or less at both a and c, so a hand
            // fading in or out is still measured.
            if (a.Overlay.Hands[h].Weight <= 0 && c.Overlay.Hands[h].Weight <= 0) continue;
            Vector3 p0 = a.Overlay.Hands[h].Target, p1 = b.Overlay.Hands[h].Target, p2 = c.Overlay.Hands[h].Target;
            handJump = Math.Max(handJump, Vector3.Distance(p2, p1 + (p1 - p0) * (float)(dt2 / dt1)));
        }
        // Only the first grab slot is checked, and only when all three frames hold at least one
        // grab.
        if (a.Overlay.GrabCount > 0 && b.Overlay.GrabCount > 0 && c.Overlay.GrabCount > 0)
        {
            Vector3 p0 = a.Overlay.Grabs[0].Position, p1 = b.Overlay.Grabs[0].Position, p2 = c.Overlay.Grabs[0].Position;
            grabJump = Vector3.Distance(p2, p1 + (p1 - p0) * (float)(dt2 / dt1));
        }
        // Pointer misses are compared in pointer units, and hand and grab misses in overlay-target
        // units. The grab miss is printed times 100 as centimeters.
        if (inputJump > 3 || handJump > 0.04f || grabJump > 0.02f) causes.Add("入力の跳び");
        // Any change in padding or surface width between b and c counts as a surface re-layout.
        if (b.PadLeft != c.PadLeft || b.PadTop != c.PadTop || b.PadRight != c.PadRight || b.SurfaceWidth != c.SurfaceWidth)
            causes.Add("面の広げ直し");
        // A layer entering or leaving is inferred from a weight change above 0.2 or a grab-count
        // change between b and c.
        if (Math.Abs(c.Overlay.ClipWeight - b.Overlay.ClipWeight) > 0.2f || b.Overlay.GrabCount != c.Overlay.GrabCount
            || Math.Abs(c.Overlay.Hands[0].Weight - b.Overlay.Hands[0].Weight) > 0.2f
            || Math.Abs(c.Overlay.Hands[1].Weight - b.Overlay.Hands[1].Weight) > 0.2f)
            causes.Add("層の出入り");
        // With no other match, the jump is put down to the pose calculation itself.
        if (causes.Count == 0) causes.Add("姿勢の計算");
        StringBuilder sb = new();
        sb.Append(Inv, $"本当の間隔 {dt1:F1}/{dt2:F1}ms・姿勢の時刻の進み {u1:F0}/{u2:F0}ms・描画 {c.RenderMs:F2}ms");
        // Input details come from frame c only.
        if (inputs.TryGetValue(c.Frame, out WorldVrmMotionInputRow cr))
        {
            sb.Append(Inv, $"・マウス ({cr.PointerX:F0},{cr.PointerY:F0}) 外れ {inputJump:F1}");
            if (cr.LeftButton) sb.Append("・左ボタン");
            if (cr.RightButton) sb.Append("・右ボタン");
            if (cr.Shift) sb.Append("・Shift");
            if (cr.HandKey[0] || cr.HandKey[1]) sb.Append($"・手のキー {(cr.HandKey[0] ? "左" : "")}{(cr.HandKey[1] ? "右" : "")}");
            if (cr.Grab) sb.Append(Inv, $"・掴み 節 {cr.GrabNode}{(cr.GrabLockHead ? " 頭の向きを保つ" : "")}");
        }
        if (handJump > 0) sb.Append(Inv, $"・手の目標の外れ {handJump:F3}");
        if (c.Overlay.GrabCount > 0) sb.Append(Inv, $"・掴む先の外れ {grabJump * 100:F1}cm 重み {c.Overlay.Grabs[0].Weight:F2}");
        if (c.Overlay.Clip != null) sb.Append(Inv, $"・エモート {c.Overlay.Clip.Id} {c.Overlay.ClipWeight:F2}");
        if (c.ShownFidget >= 0) sb.Append(Inv, $"・小さな動き {c.ShownFidget}");
        if (c.ShownQuirk != WorldVrmMotion.IdleQuirk.None) sb.Append(Inv, $"・気まぐれ {c.ShownQuirk}");
        // Several causes are joined into one string, and Report groups by that whole string, so
        // each combination counts as its own group.
        return (string.Join("・", causes), sb.ToString());
    }

    /// <summary>記録からの報告。外れが大きい点を順に並べ、原因ごとの集計をつける。</summary>
    public static string Report(Log log, int top = 30, float threshold = 3f)
    {
        StringBuilder sb = new();
        // Meta entries come first, in dictionary order.
        foreach ((string k, string v) in log.Meta) sb.Append(k).Append(": ").Append(v).Append('\n');
        sb.Append(Inv, $"操作のコマ {log.Inputs.Count}\n");
        // Avatars are reported in ascending number order.
        foreach ((int number, List<WorldVrmMotionAvatarRow> rows) in log.Rows.OrderBy(p => p.Key))
        {
            // An avatar with no M line gets the default tuple, so Self is false and the label and
            // animation print as empty.
            log.Avatars.TryGetValue(number, out (bool Self, string Label, string Animation) who);
            // The span runs from the first row to the last, including extra draws, and is zero
            // with fewer than two rows.
            double seconds = rows.Count > 1 ? (rows[^1].QpcMs - rows[0].QpcMs) / 1000 : 0;
            sb.Append(Inv, $"\n== アバター {number}{(who.Self ? " (自分)" : "")} '{who.Animation}' {rows.Count} コマ・{seconds:F1} 秒\n");
            AppendTiming(sb, rows);
            // Every avatar is checked against the same input rows, matched by frame.
            List<Jerk> jerks = FindJerks(rows, log.Inputs, threshold);
            sb.Append(Inv, $"カクつき ({threshold:F0}px 以上) {jerks.Count} 回");
            // Cause groups are listed from most to least frequent.
            foreach (IGrouping<string, Jerk> g in jerks.GroupBy(j => j.Cause).OrderByDescending(g => g.Count()))
                sb.Append(Inv, $" / {g.Key} {g.Count()}");
            sb.Append('\n');
            double start = rows.Count > 0 ? rows[0].QpcMs : 0;
            // Lists up to top jerks, largest miss first, with times in seconds since the avatar's
            // first row.
            foreach (Jerk j in jerks.OrderByDescending(j => j.Miss).Take(top))
                sb.Append(Inv, $"  {(j.QpcMs - start) / 1000:F2}s コマ {j.Frame} {j.Bone} {j.Miss:F1}px [{j.Cause}] {j.Context}\n");
        }
        return sb.ToString();
    }

    private static void AppendTiming(StringBuilder sb, IReadOnlyList<WorldVrmMotionAvatarRow> allRows)
    {
        List<double> realDt = new();
        int gapped = 0, stalled = 0, measured = 0;
        // Extra draws are only counted here, then left out of the interval statistics.
        int extra = allRows.Count(r => r.Extra);
        List<WorldVrmMotionAvatarRow> rows = allRows.Where(r => !r.Extra).ToList();
        for (int i = 1; i < rows.Count; i++)
        {
            // Unlike MedianDt, pairs whose time did not increase are still included.
            if (rows[i].Frame - rows[i - 1].Frame != 1) continue;
            double dt = rows[i].QpcMs - rows[i - 1].QpcMs;
            double uDt = rows[i].TickMs - rows[i - 1].TickMs;
            realDt.Add(dt);
            measured++;
            // The same 4 ms rule as Explain. A tick step of zero or less also counts as a stall.
            if (Math.Abs(uDt - dt) > 4) gapped++;
            if (uDt <= 0) stalled++;
        }
        // Writes nothing when no consecutive pair exists, which also keeps the indexing below from
        // running on an empty list.
        if (measured == 0) return;
        realDt.Sort();
        // Percentiles are picked by index from the sorted list. With 20 values the median is index
        // 10 and the 95% value is index 19, which is the maximum.
        sb.Append(Inv, $"コマの間隔 中央 {realDt[realDt.Count / 2]:F1}ms・95% {realDt[(int)(realDt.Count * 0.95)]:F1}ms・最大 {realDt[^1]:F1}ms / ");
        sb.Append(Inv, $"姿勢の時刻の進みが本当の経過と 4ms 以上ずれたコマ {gapped} ({gapped * 100.0 / measured:F0}%)・進まなかったコマ {stalled}・同じコマの余分な描画 {extra}\n");
    }

    #endregion
}
