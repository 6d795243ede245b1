namespace PribeZa;

internal static class WorldVrmMotionStyles
{
    /// <summary>A style byte from the wire or the settings; one this build does not know is Neutral.</summary>
    public static WorldVrmMotionStyle FromWire(byte value)
        => Enum.IsDefined((WorldVrmMotionStyle)value) ? (WorldVrmMotionStyle)value : WorldVrmMotionStyle.Neutral;
}
