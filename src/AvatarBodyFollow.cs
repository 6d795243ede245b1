namespace PribeZa;

/// <summary>
/// How movement baked into motion capture is translated onto your avatar - same knobs on both
/// ends. Response: how fast the body leans into a turn, 0 none - 100 instant. The rest are
/// capped at what the motion naturally has in it: Max angle 0 - 45deg of the captured turn
/// lean, Max move 0 - 15m translation travel - with the same 0 / instant / raw semantics.
/// The defaults are deliberately far below the caps.
/// </summary>
public readonly record struct AvatarBodyFollow(
    byte AngleResponse,
    byte AngleMax,
    byte MoveResponse,
    byte MoveMax)
{
    // response percent
    public const byte MaxResponse = 100;
    // degrees
    public const byte MaxAngle = 45;
    // meters
    public const byte MaxMove = 15;

    // 25 - 10 - 25 - 3: angle response, angle max, move response, move max.
    public static readonly AvatarBodyFollow Default = new(25, 10, 25, 3);

    /// <summary>Creates from raw wire bytes, clamped to the ranges above (the wire is otherwise untrusted).</summary>
    public static AvatarBodyFollow Clamped(int angleResponse, int angleMax, int moveResponse, int moveMax)
        => new(
            (byte)Math.Clamp(angleResponse, 0, MaxResponse),
            (byte)Math.Clamp(angleMax, 0, MaxAngle),
            (byte)Math.Clamp(moveResponse, 0, MaxResponse),
            (byte)Math.Clamp(moveMax, 0, MaxMove));

    /// <summary>Past the default max on either section - for avatar UIs to mark.</summary>
    public bool LargerThanDefault => AngleMax > Default.AngleMax || MoveMax > Default.MoveMax;
}
