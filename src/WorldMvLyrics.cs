/*
 * Byte-backed enums for lyric display: the animation effect, where the chosen effect came from,
 * camera hold and entry motions, the verdict on a lyric cue, the feedback state for a cue, and the
 * effect family. Every member has an explicit value, and each enum has a member at 0, so a
 * zero-initialised field always holds a named value.
 */
namespace PribeZa;

/// <summary>
/// Values run without gaps from 0 to 107; Random is 0, so a zeroed field selects Random.
/// </summary>
internal enum WorldMvLyricsEffect : byte
{
    Random = 0,
    Fade = 1,
    KaraokeWipe = 2,
    CharPop = 3,
    Typewriter = 4,
    SlideUp = 5,
    SlideSide = 6,
    ZoomIn = 7,
    ZoomOut = 8,
    SpinIn = 9,
    Wave = 10,
    Bounce = 11,
    Glitch = 12,
    Neon = 13,
    OutlineDraw = 14,
    BlurIn = 15,
    LongShadow = 16,
    Vertical = 17,
    Mirror = 18,
    BandCut = 19,
    Spotlight = 20,
    Underline = 21,
    DropIn = 22,
    BeatPulse = 23,
    TrackingIn = 24,
    GradientSweep = 25,
    EchoTrail = 26,
    Shutter = 27,
    Scatter = 28,
    Flash = 29,
    Marquee = 30,
    Invert = 31,
    Extrude = 32,
    SizeMix = 33,
    VerticalPair = 34,
    ArcPath = 35,
    WaveRide = 36,
    FrameDraw = 37,
    ShockRing = 38,
    SpeedLines = 39,
    Shatter = 40,
    ParticleGather = 41,
    LineMorph = 42,
    FlapBoard = 43,
    NeonIgnite = 44,
    GlitchImpact = 45,
    SpeechBubble = 46,
    Marker = 47,
    ScribbleCircle = 48,
    LowerThird = 49,
    FocusBrackets = 50,
    Constellation = 51,
    HeartbeatLine = 52,
    LightPillar = 53,
    Hanging = 54,
    WindFlutter = 55,
    Jelly = 56,
    Domino = 57,
    SlotReel = 58,
    Confetti = 59,
    Sparkle = 60,
    OutlineEcho = 61,
    Ransom = 62,
    BeatChop = 63,
    PageTurn = 64,
    MaskRise = 65,
    StackRows = 66,
    SplitRule = 67,
    TateYoko = 68,
    Tanzaku = 69,
    Hanko = 70,
    Makimono = 71,
    BigCrop = 72,
    RepeatRows = 73,
    TallStretch = 74,
    Sticker = 75,
    Misprint = 76,
    Boil = 77,
    ScanReveal = 78,
    Breath = 79,
    CinemaCaption = 80,
    SingPop = 81,
    BandWipe = 82,
    BounceBall = 83,
    FollowCam = 84,
    WordSlam = 85,
    BlockReveal = 86,
    Stairs = 87,
    Rotor = 88,
    ZoomThrough = 89,
    SplitPanels = 90,
    LineRoute = 91,
    OneByOne = 92,
    Crumble = 93,
    Scream = 94,
    StrikeOut = 95,
    Afterimage = 96,
    Teardrop = 97,
    PulseStop = 98,
    Swell = 99,
    TateFlow = 100,
    LightBand = 101,
    Parallax = 102,
    MarginSet = 103,
    Petals = 104,
    InkBloom = 105,
    LetterPaper = 106,
    SnowType = 107,
}

/// <summary>
/// The Held variants sit at 5 and 6, after Live, so their numbers do not follow the members they
/// resemble (Pattern 2, Live 4).
/// </summary>
internal enum WorldMvLyricsEffectSource : byte
{
    Auto = 0,
    ItemFixed = 1,
    Pattern = 2,
    Pushed = 3,
    Live = 4,
    PatternHeld = 5,
    LiveHeld = 6,
}

/// <summary>
/// None at 0 means a zeroed setting has no hold motion.
/// </summary>
internal enum WorldMvLyricsCameraHold : byte
{
    None = 0,
    Push = 1,
    Pan = 2,
    Breathe = 3,
    Float = 4,
    Beat = 5,
    Hand = 6,
    Tick = 7,
}

/// <summary>
/// None at 0 means a zeroed setting has no entry motion.
/// </summary>
internal enum WorldMvLyricsCameraEnter : byte
{
    None = 0,
    Side = 1,
    Down = 2,
    Crash = 3,
    Pop = 4,
    Step = 5,
    Jolt = 6,
}

/// <summary>
/// Accepted is 0; each other value names a distinct outcome, such as a cue that arrived late,
/// targeted a line other than the next, or changed nothing.
/// </summary>
internal enum WorldMvLyricsCueVerdict : byte
{
    Accepted = 0,
    Cancelled = 1,
    Malformed = 2,
    NoLyrics = 3,
    Late = 4,
    NotNextLine = 5,
    UnknownEffect = 6,
    EffectNotOn = 7,
    FontNotOn = 8,
    TooFast = 9,
    Unchanged = 10,
}

/// <summary>
/// None at 0 covers the state where no cue feedback is set; Late is 4 both here and in
/// WorldMvLyricsCueVerdict.
/// </summary>
internal enum WorldMvLyricsCueFeedback : byte
{
    None = 0,
    Waiting = 1,
    Reflected = 2,
    Overridden = 3,
    Late = 4,
    NotReflected = 5,
}

/// <summary>
/// None at 0 leaves a zeroed family unset; named families run from 1 to 11.
/// </summary>
internal enum WorldMvLyricsFamily : byte
{
    None = 0,
    Editorial = 1,
    Japanese = 2,
    BigType = 3,
    Pop = 4,
    Handmade = 5,
    Digital = 6,
    Cinema = 7,
    Sync = 8,
    Dynamic = 9,
    Emotional = 10,
    Lyrical = 11,
}
