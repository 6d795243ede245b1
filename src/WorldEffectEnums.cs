/*
 * Enums that choose a visual effect, its parameter kinds, category, blending and colour source,
 * plus the die shapes. Every member has an explicit value, so the stored numbers stay the same if
 * members are reordered.
 */
namespace PribeZa;

/// <summary>
/// Values run without gaps from 0 to 87 and fit in a byte; any number above 87 names no member.
/// </summary>
internal enum WorldEffectKind : byte
{
    Twinkle = 0,
    GlitterShower = 1,
    StarBurst = 2,
    Bokeh = 3,
    DiamondDust = 4,
    Halo = 5,
    LensFlare = 6,
    SparkleTrail = 7,
    HeartFloat = 8,
    Prism = 9,
    Confetti = 10,
    Embers = 11,
    Fireworks = 12,
    Bubbles = 13,
    Fireflies = 14,
    Fountain = 15,
    Vortex = 16,
    Shockwave = 17,
    Warp = 18,
    Petals = 19,
    SpeedLines = 20,
    Notes = 21,
    NeonGrid = 22,
    DigitalRain = 23,
    Circuit = 24,
    HexGrid = 25,
    Glitch = 26,
    Hud = 27,
    DataStream = 28,
    LaserScan = 29,
    WireTunnel = 30,
    Equalizer = 31,
    Radar = 32,
    Kaleidoscope = 33,
    Strobe = 34,
    PulseRings = 35,
    SpinShapes = 36,
    Stripes = 37,
    Checker = 38,
    Sunburst = 39,
    LaserShow = 40,
    Moire = 41,
    ZoomBoxes = 42,
    Lissajous = 43,
    ColorWash = 44,
    StarrySky = 45,
    ShootingStars = 46,
    MilkyWay = 47,
    Constellation = 48,
    Moon = 49,
    Aurora = 50,
    StarDrift = 51,
    Galaxy = 52,
    SunRays = 53,
    Lanterns = 54,
    Rain = 55,
    Downpour = 56,
    Snow = 57,
    Blizzard = 58,
    Thunder = 59,
    Clouds = 60,
    Fog = 61,
    Rainbow = 62,
    Leaves = 63,
    Feathers = 64,
    Meteor = 65,
    Explosions = 66,
    MirrorBall = 67,
    Tarai = 68,
    Sea = 69,
    VjTunnel = 70,
    Waveform = 71,
    SpectrumRing = 72,
    Candy = 73,
    Ribbons = 74,
    Penlights = 75,
    ShapePop = 76,
    LineSweep = 77,
    DotWave = 78,
    ArcRings = 79,
    ShapeBurst = 80,
    Squiggles = 81,
    TileFlip = 82,
    Orbits = 83,
    GeoFloat = 84,
    WireSolids = 85,
    Plexus = 86,
    Formation = 87,
}

internal enum WorldEffectParameterKind : byte
{
    Number = 0,
    Toggle = 1,
    Choice = 2,
}

/// <summary>
/// Unlike the others here this enum is int-backed, and D100Sphere, D10Tens and D10Ones are shapes
/// separate from D10.
/// </summary>
internal enum WorldDiceShape
{
    D4 = 0,
    D6 = 1,
    D8 = 2,
    D10 = 3,
    D12 = 4,
    D20 = 5,
    D100Sphere = 6,
    D10Tens = 7,
    D10Ones = 8,
    Coin = 9,
}

internal enum WorldEffectCategory : byte
{
    Sparkle = 0,
    Particle = 1,
    Cyber = 2,
    Vj = 3,
    Sky = 4,
    Weather = 5,
}

internal enum WorldEffectBlend : byte
{
    Normal = 0,
    Additive = 1,
}

/// <summary>
/// Effect is 0, so a zero-initialised field selects Effect.
/// </summary>
internal enum WorldEffectColorMode : byte
{
    Effect = 0,
    Mood = 1,
    Fixed = 2,
    Rainbow = 3,
}
