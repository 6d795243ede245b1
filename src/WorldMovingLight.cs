/*
 * Frequency band and mounting position choices for a moving light.
 */
namespace PribeZa;

internal enum WorldMovingLightBand : byte
{
    Low = 0,
    MidLow = 1,
    MidHigh = 2,
    High = 3,
    Full = 4,
}

internal enum WorldMovingLightMount : byte
{
    Top = 0,
    Bottom = 1,
    Both = 2,
    Front = 3,
}
