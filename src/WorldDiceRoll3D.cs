namespace PribeZa;

// The part of the 3D dice roll the dice GPU uses: its seeded random numbers.
internal static partial class WorldDiceRoll3D
{
    /// <summary>
    /// When the die first touches the table: the first of the three bounces in WorldDiceScene ends
    /// at a third of t = 0.8, about 267 ms into the roll.
    /// </summary>
    public const long FirstLandingMs = WorldDiceItemState.RollMs * 8 / 30;

    /// <summary>A repeatable number in [0, 1) for a seed and a salt.</summary>
    public static float Unit(int seed, int salt)
    {
        uint h = unchecked((uint)seed * 0x9E3779B1u ^ (uint)salt * 0x85EBCA77u);
        h ^= h >> 15; h = unchecked(h * 0x2C1B3C6Du);
        h ^= h >> 12; h = unchecked(h * 0x297A2D39u);
        h ^= h >> 15;
        return (h >> 8) / 16777216f;
    }
}
