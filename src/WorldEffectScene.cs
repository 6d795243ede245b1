using Windows.Foundation;
using Windows.UI;

namespace PribeZa;

/// <summary>
/// One instant of a World MV effect as its painters read it: the area, the timeline position T
/// (in beats when synced, SecondsPerT seconds each), the beat pulse, gain, amount and size, the
/// palette, the four band levels (negative = no data), the effect's own parameters P0..P4, the
/// pause/resume and shot marks, and the sprite source. A copy may change Gain or BloomPass
/// without touching the caller's scene.
/// </summary>
internal record struct WorldEffectScene(
    Rect Rect,
    double T,
    float SecondsPerT,
    float Pulse,
    float Gain,
    float Amount,
    float Sz,
    bool Synced,
    bool Rainbow,
    bool OwnPalette,
    uint Seed,
    Color C0,
    Color C1,
    Color C2,
    float Band0,
    float Band1,
    float Band2,
    float Band3,
    float P0,
    float P1,
    float P2,
    float P3,
    float P4,
    double PauseT,
    double ResumeT,
    WorldEffectSpriteSource? Sprites,
    double ShotT)
{
    /// <summary>Set while the bloom source is drawn, so effects can skip parts that should not glow.</summary>
    public bool BloomPass { get; set; }

    public float X => (float)Rect.X;
    public float Y => (float)Rect.Y;
    public float W => (float)Rect.Width;
    public float H => (float)Rect.Height;
    public float Right => X + W;
    public float Bottom => Y + H;
    public float CX => X + W / 2f;
    public float CY => Y + H / 2f;

    /// <summary>Length unit: the short side against a 1080 px stage, so effects keep their look at any size.</summary>
    public float U => MathF.Max(0.05f, MathF.Min(W, H) / 1080f);

    /// <summary>The area against a full 1920 x 1080 stage; particle counts grow with its root.</summary>
    public float AreaFactor => MathF.Max(0.01f, W * H / (1920f * 1080f));
}
