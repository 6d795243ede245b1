/*
 * A picture item with fit, shape, slideshow and transition settings, a pan and zoom view, and a
 * scratch-off cover kept as a 44 by 44 grid of cells. BeginImageTransition stores the outgoing
 * image and its view, picks a concrete transition and resets the view and scratch marks for the
 * new image; TransitionProgress then reports how far that transition has run. Runtime state sends
 * the image ids, transition timing, both views and the scratch grid packed as Base64 bits, and
 * ApplyRuntimeState clamps each incoming value into range.
 */
using System;
using System.Linq;

namespace PribeZa;

internal sealed class WorldPictureItemState : WorldItemState
{
    public const int DefaultSlideSeconds = 3;
    public const int MinSlideSeconds = 1;
    public const int MaxSlideSeconds = 600;
    public const int DefaultTransitionMilliseconds = 600;
    public const int MinTransitionMilliseconds = 100;
    public const int MaxTransitionMilliseconds = 5000;
    public const int TransitionLeadMilliseconds = 120;
    /// <summary>
    /// Side length of the scratch grid, giving 1936 cells.
    /// </summary>
    public const int ScratchCells = 44;
    public const double MinZoom = 1;
    public const double MaxZoom = 8;

    public override WorldItemKind Kind => WorldItemKind.Picture;
    public override bool AllowsFreeResize => true;
    public bool KeepAspect { get; set; } = true;
    public WorldPictureFit Fit { get; set; }
    public WorldColor PadColor { get; set; } = new(255, 12, 14, 20);
    public WorldPictureShape Shape { get; set; }
    public bool ScratchEnabled { get; set; }
    public WorldColor ScratchColor { get; set; } = new(255, 154, 158, 166);
    public bool Slideshow { get; set; }
    public int SlideSeconds { get; set; } = DefaultSlideSeconds;
    public WorldVisualTransition Transition { get; set; } = WorldVisualTransition.CrossFade;
    public int TransitionMilliseconds { get; set; } = DefaultTransitionMilliseconds;
    /// <summary>
    /// The transition actually played; unlike Transition it is set to a concrete kind when
    /// Transition is Random.
    /// </summary>
    public WorldVisualTransition ActiveTransition { get; set; } = WorldVisualTransition.CrossFade;
    public string CurrentImageId { get; set; } = "";
    public string PreviousImageId { get; set; } = "";
    public double PreviousZoom { get; set; } = 1;
    public double PreviousPanX { get; set; }
    public double PreviousPanY { get; set; }
    public long TransitionStartedUnixMs { get; set; }
    public double Zoom { get; set; } = 1;
    public double PanX { get; set; }
    public double PanY { get; set; }

    /// <summary>
    /// Null means nothing is scratched; the array is allocated on the first successful scratch.
    /// </summary>
    private bool[]? scratched;
    /// <summary>
    /// Returns the live array rather than a copy, so writes through it change this item's marks.
    /// </summary>
    public bool[]? Scratched => scratched;

    /// <summary>
    /// Marks the cells within the given radius around the point (all as ratios of the picture)
    /// as scratched. Returns whether any cell changed.
    /// </summary>
    public bool Scratch(double ratioX, double ratioY, double radiusRatio)
    {
        if (!double.IsFinite(ratioX) || !double.IsFinite(ratioY)) return false;
        // Rejected points return before the grid is allocated.
        if (ratioX < 0 || ratioX > 1 || ratioY < 0 || ratioY > 1) return false;
        scratched ??= new bool[ScratchCells * ScratchCells];
        // E.g. radiusRatio 0.05 gives Round(2.2) = 2 cells; tiny radii still cover one cell.
        var radius = Math.Max(1, (int)Math.Round(radiusRatio * ScratchCells));
        // A ratio of exactly 1 maps to 44 and is clamped to the last cell, 43.
        var centerX = Math.Clamp((int)(ratioX * ScratchCells), 0, ScratchCells - 1);
        var centerY = Math.Clamp((int)(ratioY * ScratchCells), 0, ScratchCells - 1);
        var changed = false;
        for (var row = centerY - radius; row <= centerY + radius; row++)
        {
            if (row < 0 || row >= ScratchCells) continue;
            for (var column = centerX - radius; column <= centerX + radius; column++)
            {
                if (column < 0 || column >= ScratchCells) continue;
                var dx = column - centerX;
                var dy = row - centerY;
                // Keeps the marked area a disc; cells at exactly the radius are included.
                if (dx * dx + dy * dy > radius * radius) continue;
                var index = row * ScratchCells + column;
                if (!scratched[index])
                {
                    scratched[index] = true;
                    changed = true;
                }
            }
        }
        return changed;
    }

    /// <summary>
    /// A null grid counts as not fully scratched.
    /// </summary>
    public bool IsFullyScratched => scratched is not null && Array.TrueForAll(scratched, x => x);

    public void RevealAll()
    {
        // A fresh array, so a grid obtained earlier through Scratched is not altered.
        scratched = new bool[ScratchCells * ScratchCells];
        Array.Fill(scratched, true);
    }

    public void ResetScratch() => scratched = null;

    public static string EncodeScratch(bool[]? marks)
    {
        if (marks is null) return "";
        // Packs eight cells per byte, cell i in bit i & 7 of byte i >> 3, lowest bit first; 1936
        // cells take 242 bytes.
        var bytes = new byte[(marks.Length + 7) / 8];
        var any = false;
        for (var i = 0; i < marks.Length; i++)
            if (marks[i]) { bytes[i >> 3] |= (byte)(1 << (i & 7)); any = true; }
        // A grid with no marks encodes to an empty string, like a null grid.
        return any ? Convert.ToBase64String(bytes) : "";
    }

    public static bool[]? DecodeScratch(string? text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        byte[] bytes;
        // Malformed Base64 yields null, which clears the marks when applied.
        try { bytes = Convert.FromBase64String(text); }
        catch (FormatException) { return null; }
        var marks = new bool[ScratchCells * ScratchCells];
        // Short input leaves the remaining cells unscratched and extra bits are ignored, so the
        // result always has the full cell count.
        var n = Math.Min(marks.Length, bytes.Length * 8);
        for (var i = 0; i < n; i++) marks[i] = (bytes[i >> 3] & (1 << (i & 7))) != 0;
        return marks;
    }

    /// <summary>Releases the part of the picture chosen through the window frame (its pan and zoom).</summary>
    public void DeselectPictureWindow() => ResetView();

    public void ResetView()
    {
        Zoom = MinZoom;
        PanX = 0;
        PanY = 0;
    }

    /// <summary>
    /// Starts the transition to a new image. The outgoing view's pan/zoom is copied once,
    /// then the view and the scratch marks are reset for the incoming image.
    /// </summary>
    public void BeginImageTransition(string objectId, string previousObjectId, long startedUnixMs,
        Random? random = null)
    {
        // Ordinal comparison, so ids differing only in case count as a change.
        var changed = !string.Equals(objectId, previousObjectId, StringComparison.Ordinal);
        ActiveTransition = Transition == WorldVisualTransition.Random
            ? WorldVisualTransitions.ChooseRandom(random ?? Random.Shared)
            : Transition;
        CurrentImageId = objectId;
        // With an unchanged id no previous image is kept, so TransitionProgress reports 1 at once.
        PreviousImageId = changed ? previousObjectId : "";
        // Copied before ResetView so the outgoing image keeps its pan and zoom while it
        // transitions out.
        PreviousZoom = Zoom;
        PreviousPanX = PanX;
        PreviousPanY = PanY;
        // Zero marks no running transition, used when the image did not change or the kind is
        // None.
        TransitionStartedUnixMs = changed && ActiveTransition != WorldVisualTransition.None
            ? Math.Max(0, startedUnixMs) : 0;
        ResetView();
        ResetScratch();
    }

    /// <summary>
    /// Reports 1 (finished) when there is no transition to show; otherwise the transition's start,
    /// length and current time go to WorldVisualTransitions.Progress.
    /// </summary>
    public double TransitionProgress(long unixNowMs)
        => ActiveTransition != WorldVisualTransition.None && !string.IsNullOrEmpty(PreviousImageId)
            && !string.Equals(PreviousImageId, CurrentImageId, StringComparison.Ordinal)
            ? WorldVisualTransitions.Progress(TransitionStartedUnixMs, TransitionMilliseconds,
                unixNowMs)
            : 1;

    public override WorldItemConfiguration CreateConfiguration()
        => WithBorder(new WorldItemConfiguration
        {
            Fit = WorldItemRules.PictureFitStorage(Fit),
            KeepAspect = KeepAspect,
            PadColor = WorldItemSerializer.ColorText(PadColor),
            Shape = WorldItemRules.PictureShapeStorage(Shape),
            Scratch = ScratchEnabled,
            ScratchColor = WorldItemSerializer.ColorText(ScratchColor),
            Slideshow = Slideshow,
            SlideSeconds = SlideSeconds,
            Transition = WorldVisualTransitions.StorageName(Transition),
            TransitionMilliseconds = TransitionMilliseconds
        });

    public override void ApplyConfiguration(WorldItemConfiguration c)
    {
        Fit = WorldItemRules.PictureFit(c.Fit, Fit);
        KeepAspect = c.KeepAspect ?? KeepAspect;
        PadColor = WorldItemSerializer.ParseColor(c.PadColor) ?? PadColor;
        Shape = WorldItemRules.PictureShape(c.Shape, Shape);
        ScratchEnabled = c.Scratch ?? ScratchEnabled;
        ScratchColor = WorldItemSerializer.ParseColor(c.ScratchColor) ?? ScratchColor;
        Slideshow = c.Slideshow ?? Slideshow;
        // Out-of-range values are clamped, e.g. 0 becomes 1 and 1000 becomes 600.
        SlideSeconds = Math.Clamp(c.SlideSeconds ?? SlideSeconds, MinSlideSeconds, MaxSlideSeconds);
        Transition = WorldVisualTransitions.Parse(c.Transition, Transition);
        // Clamped to 100 through 5000 milliseconds.
        TransitionMilliseconds = Math.Clamp(c.TransitionMilliseconds ?? TransitionMilliseconds,
            MinTransitionMilliseconds, MaxTransitionMilliseconds);
        ApplyBorder(c);
    }

    public override WorldItemRuntimeState CreateRuntimeState()
        => new()
        {
            PictureId = CurrentImageId,
            PreviousPictureId = PreviousImageId,
            PictureTransition = WorldVisualTransitions.StorageName(ActiveTransition),
            TransitionStarted = TransitionStartedUnixMs,
            PreviousZoom = PreviousZoom,
            PreviousPanX = PreviousPanX,
            PreviousPanY = PreviousPanY,
            Zoom = Zoom,
            PanX = PanX,
            PanY = PanY,
            Scratched = EncodeScratch(scratched)
        };

    public override void ApplyRuntimeState(WorldItemRuntimeState runtime)
    {
        // Null fields keep the current value, so a partial update changes only what it carries.
        CurrentImageId = runtime.PictureId ?? CurrentImageId;
        PreviousImageId = runtime.PreviousPictureId ?? PreviousImageId;
        // An unknown or non-concrete kind falls back to the stored setting, with Random
        // replaced by a cross-fade.
        if (runtime.PictureTransition is not null)
        {
            var concreteFallback = Transition == WorldVisualTransition.Random
                ? WorldVisualTransition.CrossFade : Transition;
            var animation = WorldVisualTransitions.Parse(runtime.PictureTransition, concreteFallback);
            ActiveTransition = WorldVisualTransitions.IsConcrete(animation)
                ? animation : concreteFallback;
        }

        // Negative starts become zero, meaning no running transition.
        TransitionStartedUnixMs = Math.Max(0, runtime.TransitionStarted ?? TransitionStartedUnixMs);
        // Zoom is held between 1 and 8 and pans between -1 and 1, for both the previous and
        // current view.
        PreviousZoom = Math.Clamp(runtime.PreviousZoom ?? PreviousZoom, MinZoom, MaxZoom);
        PreviousPanX = Math.Clamp(runtime.PreviousPanX ?? PreviousPanX, -1, 1);
        PreviousPanY = Math.Clamp(runtime.PreviousPanY ?? PreviousPanY, -1, 1);
        Zoom = Math.Clamp(runtime.Zoom ?? Zoom, MinZoom, MaxZoom);
        PanX = Math.Clamp(runtime.PanX ?? PanX, -1, 1);
        PanY = Math.Clamp(runtime.PanY ?? PanY, -1, 1);
        // Null leaves the marks alone, while an empty or malformed string clears them, since
        // DecodeScratch returns null.
        if (runtime.Scratched is not null) scratched = DecodeScratch(runtime.Scratched);
    }
}
