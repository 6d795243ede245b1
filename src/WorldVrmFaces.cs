namespace PribeZa;

/// <summary>
/// The gallery's faces and the VRM 1.0 expressions that show them.
/// </summary>
internal static class WorldVrmFaces
{
    /// <summary>The face for a 0-8 number key, or null outside that range.</summary>
    public static WorldVrmFace? ForNumberKey(int number) => number is >= 0 and <= 8 ? (WorldVrmFace)number : null;

    /// <summary>The expression a face drives; faces without one give null.</summary>
    public static WorldVrmExpression? Expression(WorldVrmFace face) => face switch
    {
        WorldVrmFace.Happy => WorldVrmExpression.Happy,
        WorldVrmFace.Angry => WorldVrmExpression.Angry,
        WorldVrmFace.Sad => WorldVrmExpression.Sad,
        WorldVrmFace.Relaxed => WorldVrmExpression.Relaxed,
        WorldVrmFace.Surprised => WorldVrmExpression.Surprised,
        WorldVrmFace.WinkRight => WorldVrmExpression.BlinkRight,
        WorldVrmFace.WinkLeft => WorldVrmExpression.BlinkLeft,
        WorldVrmFace.EyesClosed => WorldVrmExpression.Blink,
        _ => null,
    };
}
