using System.Numerics;

namespace PribeZa;

/// <summary>One hand's placed or streamed target, as WorldVrmMotionHub fills it for a render.</summary>
internal sealed class WorldVrmArmTarget
{
    public float Weight;
    public Vector3 Target;
    public WorldVrmHandShape Shape;
    public WorldVrmPalm Palm;
    public float WristTwist, WristBend, WristSwing;

    public void Clear()
    {
        Weight = 0f;
        Target = default;
        Shape = WorldVrmHandShape.Relaxed;
        Palm = WorldVrmPalm.Free;
        WristTwist = WristBend = WristSwing = 0f;
    }
}

/// <summary>
/// Everything the motion hub lays over one avatar's own idle for one render: the playing clip,
/// both hands, grabs on the body, the captured (VMC) body and face, and the chosen expression.
/// Filled again each frame by WorldVrmMotionHub.Fill after Clear.
/// </summary>
internal sealed class WorldVrmMotionOverlay
{
    public const int MaxGrabs = 4;
    private static readonly int BoneCount = Enum.GetValues<WorldVrmBone>().Length;
    private static readonly int ExpressionCount = Enum.GetValues<WorldVrmExpression>().Length;

    public readonly WorldVrmArmTarget[] Hands = [new(), new()];
    public readonly WorldVrmGrab[] Grabs = new WorldVrmGrab[MaxGrabs];
    public int GrabCount;

    public WorldVrmClip? Clip;
    public float ClipTime;
    public float ClipWeight;

    /// <summary>Expression weights chosen on the face panel, indexed by WorldVrmExpression.</summary>
    public readonly float[] FaceExpressions = new float[ExpressionCount];
    public bool FaceActive;
    /// <summary>The chosen face wins over the clip's own expressions.</summary>
    public bool FaceOverClip;
    public float TurnDegrees;

    public float CaptureWeight;
    public readonly Quaternion[] CaptureRotations = new Quaternion[BoneCount];
    public readonly bool[] CaptureHasBone = new bool[BoneCount];
    /// <summary>Curl 0..1 of the ten fingers, left thumb first; NaN where none was captured.</summary>
    public readonly float[] CaptureFingerCurl = new float[10];
    public readonly float[] CaptureExpressions = new float[ExpressionCount];
    public readonly bool[] CaptureHasExpression = new bool[ExpressionCount];
    public bool CaptureHasEyes;
    public float CaptureEyeYaw, CaptureEyePitch;

    /// <summary>A clip, a hand, a grab or the captured body is moving the avatar (its idle waits).</summary>
    public bool MovesBody =>
        GrabCount > 0 || (Clip != null && ClipWeight > 0f) || Hands[0].Weight > 0f || Hands[1].Weight > 0f || CaptureWeight > 0f;

    /// <summary>True when anything here would move the avatar.</summary>
    public bool Any =>
        GrabCount > 0 || (Clip != null && ClipWeight > 0f) || Hands[0].Weight > 0f || Hands[1].Weight > 0f ||
        CaptureWeight > 0f || FaceActive || TurnDegrees != 0f;

    public void Clear()
    {
        foreach (var hand in Hands) hand.Clear();
        Array.Clear(Grabs);
        GrabCount = 0;
        Clip = null;
        ClipTime = ClipWeight = 0f;
        Array.Clear(FaceExpressions);
        FaceActive = FaceOverClip = false;
        TurnDegrees = 0f;
        CaptureWeight = 0f;
        Array.Fill(CaptureRotations, Quaternion.Identity);
        Array.Clear(CaptureHasBone);
        Array.Fill(CaptureFingerCurl, float.NaN);
        Array.Clear(CaptureExpressions);
        Array.Clear(CaptureHasExpression);
        CaptureHasEyes = false;
        CaptureEyeYaw = CaptureEyePitch = 0f;
    }
}

/// <summary>Another member's idle pose and fidget as last heard, with the times (seconds) they began.</summary>
internal readonly record struct WorldVrmIdleFollow(WorldVrmIdlePose Pose, int Fidget, double PoseStart, double FidgetStart);

/// <summary>
/// Another member's lively idle as last heard: the quirk in progress and when it began, the glance
/// side, the weight shift and the last blink (seconds). LocalBlink: the state went stale, so this
/// side blinks on its own.
/// </summary>
internal readonly record struct WorldVrmLivelyFollow
{
    public WorldVrmLivelyFollow(WorldVrmMotion.IdleQuirk quirk, double quirkStart, bool glanceLeft, float weightTarget, double blinkStart, bool held)
    {
        Quirk = quirk;
        QuirkStart = quirkStart;
        GlanceLeft = glanceLeft;
        WeightTarget = weightTarget;
        BlinkStart = blinkStart;
        LocalBlink = held;
    }

    public WorldVrmMotion.IdleQuirk Quirk { get; init; }
    public double QuirkStart { get; init; }
    public bool GlanceLeft { get; init; }
    public float WeightTarget { get; init; }
    public double BlinkStart { get; init; }
    public bool LocalBlink { get; init; }
}
