/*
 * Holds the nested state and value types that a lyrics renderer uses for drawing each frame, its
 * shared colours, and two letter-timed effects. MvText caches the laid-out glyphs of one lyric
 * line and owns their CanvasGeometry objects, and MvScene carries the placement, timing and
 * colours of one frame. BandWipe and BounceBall read glyph positions from MvText and timing from
 * MvScene, then draw into the given session. Both use per-letter ElementStarts when IsTimed
 * reports the line as timed, and otherwise spread their hits evenly across a share of HoldOf.
 * BounceBall swaps the session transform and puts the old one back before it returns.
 */
using System;
using System.Numerics;   // System.Numerics.Matrix3x2
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Windows.Foundation;
using Windows.UI;

namespace PribeZa;

internal sealed partial class WorldMvLyricsRenderer : IDisposable
{
    sealed class BackdropFade
    {
        public double Level;        // 0 hidden .. 1 shown
        public long LastMs;
    }

    sealed class StagingLatch
    {
        public LyricsStagingMap Map;
        public int Ordinal = int.MinValue;
        public string Text = "";
    }

    sealed class NextLineFontLatch
    {
        public bool Valid;
        public bool Local;
        public LyricsStagingMap Map;
        public WorldMvLyricsCue Cue;
        public WorldMvLyricsCue AnyCue;
        public WorldMvLyricsCueHold Hold;
        public string PushedEffect;
        public string PushedFont;
        public bool Follow;
        public string SongFont;
        public string Source = "";
        public int Ordinal = int.MinValue;
        public string ItemFont = "";
        public string Family = "";
    }

    struct MvGlyph
    {
        public string Text;
        public CanvasGeometry Geometry;
        public float X;
        public float Y;
        public float Width;
        public float Height;
        public int Row;
        public int IndexInRow;
        public WorldMvLyricsCatalog.CharClass Class;
        public WorldMvLyricsCatalog.VerticalRole Vertical;
    }

    /// <summary>
    /// Immutable frame description, so a changed frame is made by building a new value, as Settled
    /// does.
    /// </summary>
    readonly struct MvScene
    {
        public float[] ElementStarts { get; init; }
        public float ElementLineSeconds { get; init; }

        public MvScene(Rect area, float spaceBelow, float originX, float originY, float blockWidth, float blockHeight,
            float fontSize, float enter, float sing, float fade, float elapsed, Color text, Color accent, Color outline,
            float outlineWidth, int seed, float beatPhase, float beatSeconds = 0f)
        {
            // The constructor resets the three init-only members, so any caller that needs them
            // must set them in an object initializer after construction.
            ElementStarts = null;
            ElementLineSeconds = 0f;
            Hold = 0f;
            Area = area;
            SpaceBelow = spaceBelow;
            OriginX = originX;
            OriginY = originY;
            BlockWidth = blockWidth;
            BlockHeight = blockHeight;
            FontSize = fontSize;
            Enter = enter;
            Sing = sing;
            Fade = fade;
            Elapsed = elapsed;
            Text = text;
            Accent = accent;
            Outline = outline;
            OutlineWidth = outlineWidth;
            Seed = seed;
            BeatPhase = beatPhase;
            BeatSeconds = beatSeconds;
        }

        public Rect Area { get; }
        public float SpaceBelow { get; }
        public float OriginX { get; }
        public float OriginY { get; }
        public float BlockWidth { get; }
        public float BlockHeight { get; }
        public float FontSize { get; }
        public float Enter { get; }
        public float Sing { get; }
        public float Fade { get; }
        public float Elapsed { get; }
        public Color Text { get; }
        public Color Accent { get; }
        public Color Outline { get; }
        public float OutlineWidth { get; }
        public int Seed { get; }
        public float BeatPhase { get; }
        public float BeatSeconds { get; }
        public float Hold { get; init; }

        /// <summary>
        /// Copies the scene with Enter forced to 1 and new fade and beat values; ElementStarts,
        /// ElementLineSeconds and Hold are carried over by the initializer because the constructor
        /// would otherwise clear them.
        /// </summary>
        public MvScene Settled(float fade, float beatPhase, float beatSeconds) =>
            new(Area, SpaceBelow, OriginX, OriginY, BlockWidth, BlockHeight, FontSize, 1f, Sing, fade, Elapsed,
                Text, Accent, Outline, OutlineWidth, Seed, beatPhase, beatSeconds)
            {
                ElementStarts = ElementStarts,
                ElementLineSeconds = ElementLineSeconds,
                Hold = Hold,
            };
    }

    /// <summary>
    /// Owns the geometry of every glyph in Glyphs, which is released only through Dispose.
    /// </summary>
    sealed class MvText : IDisposable
    {
        public WorldMvLyricsElementTiming TimingFrom;
        public int TimingOrdinal;
        public float TimingLineSeconds;
        public float[] ElementStarts;
        public double AreaWidth;
        public double AreaHeight;
        public float FontSize;
        public int RowCount;
        public float RowHeight;
        public float BlockWidth;
        public float BlockHeight;
        public double FirstSeenSeconds;
        public long TouchedMs;
        public double RequestedWidth;
        public double RequestedHeight;
        public long RequestedAtMs;
        public MvText Previous;
        public WorldMvLyricsEffect LastEffect;
        public float LastFade;
        public int LastSeed;
        public MvText MorphFrom;
        public int[] MorphSource;
        public bool[] MorphGone;
        public float[] ParticlePoints;
        public int[] ParticleOffsets;
        public double VerticalAreaWidth;
        public double VerticalAreaHeight;
        public float VerticalCell;
        public int[] VerticalStarts;
        public MvScene LastScene;
        public bool HasLastScene;
        public int[] RowStarts;
        public int[] StripStarts;
        public string Text = "";
        public string FontKey = "";
        public MvGlyph[] Glyphs = Array.Empty<MvGlyph>();
        public readonly int[][] PhraseCache = new int[5][];
        public int KeyStart = -1;
        public int KeyEnd = -1;
        public float InkBottom = float.NaN;

        /// <summary>
        /// Disposes each glyph geometry and then swaps in an empty array, so a second call finds
        /// nothing left to dispose; Previous is only unlinked, not disposed.
        /// </summary>
        public void Dispose()
        {
            var glyphs = Glyphs;
            for (int i = 0; i < glyphs.Length; i++)
                glyphs[i].Geometry?.Dispose();
            Glyphs = Array.Empty<MvGlyph>();
            Previous = null;
        }
    }

    readonly record struct MvOverlay(float Scale, float Rotation, float OffsetX, float OffsetY, float Opacity)
    {
        /// <summary>
        /// Opacity is left out of this check, so an overlay that only fades still counts as
        /// identity.
        /// </summary>
        public bool IsIdentity => Scale == 1f && Rotation == 0f && OffsetX == 0f && OffsetY == 0f;

        public static readonly MvOverlay None = new(1f, 0f, 0f, 0f, 1f);
    }

    static readonly Color FlapBoardColor = Color.FromArgb(255, 38, 42, 54);
    static readonly Color FlapSeamColor = Color.FromArgb(255, 16, 16, 22);
    static readonly Color FlapCyclingColor = Color.FromArgb(255, 154, 163, 184);
    static readonly Color NeonTubeColor = Color.FromArgb(255, 58, 63, 85);
    static readonly Color NeonLitColor = Color.FromArgb(255, 216, 246, 255);
    static readonly Color GlitchRed = Color.FromArgb(255, 255, 42, 109);
    static readonly Color GlitchCyan = Color.FromArgb(255, 34, 230, 255);

    static readonly Color White = Color.FromArgb(255, 255, 255, 255);
    static readonly Color Black = Color.FromArgb(255, 0, 0, 0);
    static readonly Color DarkInk = Color.FromArgb(255, 21, 23, 31);
    static readonly Color PanelColor = Color.FromArgb(255, 14, 17, 24);
    static readonly Color RecColor = Color.FromArgb(255, 255, 59, 59);
    static readonly Color PinkColor = Color.FromArgb(255, 255, 95, 162);
    static readonly Color YellowColor = Color.FromArgb(255, 255, 216, 79);
    static readonly Color GreenColor = Color.FromArgb(255, 124, 242, 155);
    static readonly Color PaperColor = Color.FromArgb(255, 244, 239, 230);
    static readonly Color DarkPaperColor = Color.FromArgb(255, 28, 31, 42);
    static readonly Color ReelColor = Color.FromArgb(255, 201, 209, 227);
    /// <summary>
    /// the heartbeat trace, as x,height pairs across the line.
    /// </summary>
    static readonly float[] HeartbeatShape =
    {
        -.50f,0,  -.32f,0,  -.26f,.1f,  -.20f,0,  -.08f,0,  -.04f,-.18f,
        .02f,1,   .08f,-.42f, .14f,0,  .26f,.16f, .38f,0, .50f,0,
    };
    static readonly Color MisprintPink = Color.FromArgb(255, 255, 79, 154);

    /// <summary>
    /// band_wipe: per row, a band grows along the sung letters; the letters under it are
    /// drawn again in the lyric's ink, clipped to the band, with a bar at its leading edge.
    /// </summary>
    void BandWipe(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        var gl = t.Glyphs;
        int g = gl.Length;
        float fs = s.FontSize;
        float rh = t.RowHeight;
        // Ramps from 0 to 1 over the first 0.2 s of the line.
        float enter = EaseOut(s.Elapsed / 0.2f);

        Color ink = InkOf(s);

        const float hitPause = 0.16f;
        float hold = HoldOf(s);
        bool timed = IsTimed(s, g);
        // Time a letter's share of the band takes to grow; untimed lines spread the letters over
        // 80% of the hold, e.g. hold 2 s and 10 letters give 2 × 0.8 / 10 = 0.16 s, with a 0.01 s
        // floor.
        float stepGap = timed ? hitPause : MathF.Max(0.01f, hold * 0.8f / g);
        // Width of the bar at the band's leading edge: 3% of the font size, never under 3 px.
        float edge = MathF.Max(3f, fs * 0.03f);

        int[] rows = RowsOf(t);
        // rows lists the first glyph index of each row plus one end marker, so row r runs from
        // rows[r] to rows[r + 1] - 1 and an empty row is skipped.
        for (int r = 0; r + 1 < rows.Length; r++)
        {
            int first = rows[r];
            int last = rows[r + 1] - 1;
            if (last < first) continue;

            // The band starts 0.14 em left of the row's first letter, so it pads the ink on the
            // left.
            float left = s.OriginX + gl[first].X - fs * 0.14f;
            float top = s.OriginY + r * rh + rh * 0.07f;
            float height = rh * 0.86f;

            // the band's right edge: as far as the last letter that has started
            float right = left;
            // Each started letter overwrites right, so the highest-index started letter sets the
            // edge; in the untimed case letter 5 of 10 with hold 2 s starts at 0.1 + 2 × 0.8 × 5 /
            // 10 = 0.9 s, and the last letter also adds up to 0.14 em of padding.
            for (int ei = first; ei <= last; ei++)
            {
                float age = s.Elapsed - (timed ? s.ElementStarts[ei] : 0.1f + hold * 0.8f * ei / g);
                if (age < 0) continue;
                float p = Clamp01(age / stepGap);
                right = s.OriginX + gl[ei].X + gl[ei].Width * p + (ei == last ? fs * 0.14f * p : 0f);
            }

            // Base pass: every letter is drawn dimmed at 75% with a thinner outline, whether or
            // not the band has reached it.
            for (int ei = first; ei <= last; ei++)
            {
                var gh = gl[ei];
                DrawGlyphAt(d, gh, s, CenterX(s, gh), CenterY(s, gh),
                    1, 1, 0, 0.75f * enter * s.Fade, s.Text, s.OutlineWidth * 0.6f);
            }

            // Nothing has started on this row, so there is no band to draw.
            if (right <= left + 0.5f) continue;

            // The accent band is painted over the dimmed letters, then the edge bar, then the
            // letters again in ink; this order keeps the inked letters on top.
            FillRound(d, left, top, right - left, height, fs * 0.1f, Alpha(s.Accent, s.Fade));
            FillRect(d, right - edge, top - fs * 0.04f, edge, height + fs * 0.08f, Alpha(s.Text, s.Fade));

            // The clip reaches 0.2 em above and below the band so tall letters are not cut
            // vertically; only the band's horizontal reach limits the inked copy.
            using (clipper.Begin(d, new Rect(left, top - fs * 0.2f, right - left, height + fs * 0.4f)))
            {
                for (int ei = first; ei <= last; ei++)
                {
                    var gh = gl[ei];
                    DrawGlyphAt(d, gh, s, CenterX(s, gh), CenterY(s, gh), 1, 1, 0, s.Fade, ink, 0);
                }
            }
        }
    }

    /// <summary>
    /// bounce_ball: a ball hops from hit to hit along the line - one hit per letter when the
    /// line is timed, one per phrase otherwise - and each letter squashes as it is struck.
    /// </summary>
    void BounceBall(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        var gl = t.Glyphs;
        int g = gl.Length;
        float fs = s.FontSize;
        float rh = t.RowHeight;
        (float left, float top, float w, float h) vp = AreaOf(s);
        float areaLeft = vp.left, areaTop = vp.top, areaW = vp.w, areaH = vp.h;

        float enter = EaseOut(s.Elapsed / 0.2f);

        Color ball = Blend(s.Text, s.Outline, 0.5f);

        float hold = HoldOf(s);
        int[] positions = PhrasesOf(t, 4);
        bool timed = IsTimed(s, g);
        // Number of hits: one per glyph when timed, one per phrase otherwise.
        int n = timed ? g : positions.Length;       // one hit per letter, or per phrase

        // the last hit that has already been struck
        int fromIdx = -1;
        // Scans every hit and keeps the last that is due, which relies on hit times rising with
        // the index; -1 means the first hit has not come yet.
        for (int q = 0; q < n; q++) if (s.Elapsed >= HitTime(s, timed, positions.Length, hold, q)) fromIdx = q;

        var xf = d.Transform;
        // Scales the block to at most 80% of the area height, never enlarging it, e.g. area 300
        // and block 400 give 0.6; the result is anchored at the area's bottom centre.
        d.Transform = FitAround(areaLeft + areaW / 2f, areaTop + areaH, MathF.Min(1f, areaH * 0.8f / s.BlockHeight)) * xf;

        for (int q = 0; q < positions.Length; q++)
        for (int ei = positions[q], ln = PhraseEnd(positions, q, g); ei <= ln; ei++)
        {
            var gh = gl[ei];
            // Untimed letters within a phrase are struck 0.03 s apart, starting at the phrase's
            // hit time.
            float strike = timed ? s.ElementStarts[ei] : HitTime(s, false, positions.Length, hold, q) + (ei - positions[q]) * 0.03f;
            float age = s.Elapsed - strike;
            if (age < 0)
                DrawGlyphAt(d, gh, s, CenterX(s, gh), CenterY(s, gh),
                    1, 1, 0, 0.70f * enter * s.Fade, ball, s.OutlineWidth * 0.6f);
            else
            {
                // a damped squash once the letter is struck
                float sq = 1f - 0.16f * MathF.Exp(-9f * age) * MathF.Cos(age * 20f);
                // The squash pivots on a point 0.42 em below the letter's centre, so its base
                // stays put while its top drops; width grows by half the lost height, e.g. sq 0.84
                // gives 1.08 wide.
                float dy = CenterY(s, gh) + fs * 0.42f;
                DrawGlyphAt(d, gh, s, CenterX(s, gh), dy - fs * 0.42f * sq,
                    1f + (1f - sq) * 0.5f, sq, 0,
                    s.Fade, Land(s, age, 0.14f, s.Text), -1);
            }
        }

        // the ball: in from the side before the first hit, a hop from each hit to the
        // next, and off to the side after the last one.
        const float throwT = 0.5f;

        float sx, sy;
        bool visible = true;
        if (fromIdx < 0)
        {
            var (handX, handY) = HitPoint(t, s, timed, positions, 0);
            // Progress toward the first hit; the 0.05 s floor avoids dividing by zero when that
            // hit is due at once.
            float prog = Clamp01(s.Elapsed / MathF.Max(0.05f, HitTime(s, timed, positions.Length, hold, 0)));
            sx = handX - fs * 0.9f * (1f - prog);
            sy = handY - MathF.Sin(prog * MathF.PI) * fs * 0.3f - (1f - prog) * fs * 0.1f;
        }
        else
        {
            var (ax, ay) = HitPoint(t, s, timed, positions, fromIdx);
            float fromAt = HitTime(s, timed, positions.Length, hold, fromIdx);
            float p = s.Elapsed - fromAt;
            if (fromIdx + 1 < n)
            {
                var (nx, ny) = HitPoint(t, s, timed, positions, fromIdx + 1);
                // Fraction of the way between two hits; the arc height is 0.16 em plus 12% of the
                // horizontal gap, capped at 0.42 em, e.g. font 100 and gap 150 give 16 + 18 = 34.
                float util = Clamp01(p / MathF.Max(0.05f, HitTime(s, timed, positions.Length, hold, fromIdx + 1) - fromAt));
                (sx, sy) = (ax + (nx - ax) * util,
                            ay + (ny - ay) * util - MathF.Sin(util * MathF.PI) * MathF.Min(fs * 0.42f, fs * 0.16f + MathF.Abs(nx - ax) * 0.12f));
            }
            else
            {
                // the line is over: the ball hops off
                float utilLeave = Clamp01(p / throwT);
                // After the last hit the ball flies 0.9 em to the right over throwT and is hidden
                // once that flight ends.
                sx = ax + fs * 0.9f * utilLeave; sy = ay - MathF.Sin(utilLeave * MathF.PI) * fs * 0.3f;
                visible = utilLeave < 1f;
            }
        }

        if (visible)
        {
            // The ball's radius is 0.085 em and its centre sits one radius above the path point,
            // so it rests on the point; a small highlight is offset up and to the left.
            float q = fs * 0.085f;
            FillDisc(d, sx, sy - q, q, Alpha(s.Accent, s.Fade));
            FillDisc(d, sx - q * 0.3f, sy - q * 1.3f, q * 0.3f, Alpha(s.Text, 0.8f * s.Fade));
        }

        // Restores the caller's transform, which every draw since the swap has been using.
        d.Transform = xf;
    }

    /// <summary>
    /// Untimed hits are spread over 75% of the hold after a 0.15 s lead-in, e.g. hold 4 s with 4
    /// phrases gives 0.15, 0.9, 1.65 and 2.4 s; Math.Max keeps a zero phrase count from dividing by
    /// zero.
    /// </summary>
    static float HitTime(in MvScene s, bool timed, int phraseCount, float hold, int index)
        => timed ? s.ElementStarts[index] : 0.15f + hold * 0.75f * index / Math.Max(1, phraseCount);

    /// <summary>
    /// where the ball lands for a hit: the mean centre of the hit's letters, just below the
    /// top of their row.
    /// </summary>
    static (float x, float y) HitPoint(MvText t, in MvScene s, bool timed, int[] phrases, int index)
    {
        // A timed hit covers just its own glyph; an untimed one covers the whole phrase.
        int first = timed ? index : phrases[index];
        int last = timed ? index : PhraseEnd(phrases, index, t.Glyphs.Length);
        float sum = 0f;
        for (int i = first; i <= last; i++)
            sum += CenterX(s, t.Glyphs[i]);
        // The height is taken from the first glyph's Y, 10% of a row height down from it.
        return (sum / (last - first + 1), s.OriginY + t.Glyphs[first].Y + t.RowHeight * 0.1f);
    }
}
