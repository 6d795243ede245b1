namespace PribeZa;

/// <summary>
/// How a motion style shapes the idle body: head tilt and hip sway scales, arms tucked in
/// (degrees), elbow bend (degrees), groove bounce depth (body heights) and the feet's stance
/// width (a fraction of body height, added to the rest stance). Blended between styles.
/// </summary>
internal readonly record struct WorldVrmStyleShape(
    float HeadTilt, float ArmTuck, float ElbowBend, float HipSway, float Bounce, float StanceWidth, float ToeOut = 0f)
{
    public static WorldVrmStyleShape For(WorldVrmMotionStyle style) => style switch
    {
        WorldVrmMotionStyle.Elegant => new(1.2f, 4f, 18f, 1.3f, 0.012f, -0.02f),
        WorldVrmMotionStyle.Cool => new(0.6f, -2f, 8f, 0.7f, 0.015f, 0.06f),
        WorldVrmMotionStyle.Cute => new(1.6f, 6f, 20f, 1.2f, 0.03f, -0.03f),
        _ => new(1f, 0f, 12f, 1f, 0.02f, 0f),
    };

    public static WorldVrmStyleShape Lerp(in WorldVrmStyleShape a, in WorldVrmStyleShape b, float t) => new(
        a.HeadTilt + (b.HeadTilt - a.HeadTilt) * t,
        a.ArmTuck + (b.ArmTuck - a.ArmTuck) * t,
        a.ElbowBend + (b.ElbowBend - a.ElbowBend) * t,
        a.HipSway + (b.HipSway - a.HipSway) * t,
        a.Bounce + (b.Bounce - a.Bounce) * t,
        a.StanceWidth + (b.StanceWidth - a.StanceWidth) * t,
        a.ToeOut + (b.ToeOut - a.ToeOut) * t);
}
