/*
 * Declares WorldSceneRenderer's nested helper types. TextLayoutDescriptor gets field-by-field
 * equality and hashing, so descriptors with identical settings compare and hash alike and can
 * serve as dictionary keys. The rest are mutable holders for per-item rendering data: a voice
 * graph render target with its size and usage bookkeeping, per-avatar VRM loading and pose state,
 * cached chat lines, and commenter layout measurements.
 */
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using System.Numerics;
using Windows.Foundation;
using Windows.UI;

namespace PribeZa;

internal sealed partial class WorldSceneRenderer : IDisposable
{
    private readonly partial struct TextLayoutDescriptor : IEquatable<TextLayoutDescriptor>
    {
        public static bool operator ==(TextLayoutDescriptor left, TextLayoutDescriptor right) { return left.Equals(right); }
        // != stands in WorldSceneRenderer.CacheTypes.cs.

        public override int GetHashCode()
        {
            // Combines every field that Equals compares by multiplying and adding; overflow wraps
            // silently, and null strings hash to 0 through the default comparer.
            int hash = EqualityComparer<string>.Default.GetHashCode(Value);
            hash = hash * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Font);
            hash = hash * -1521134295 + EqualityComparer<string>.Default.GetHashCode(ResolvedFontSpec);
            hash = hash * -1521134295 + FontSize.GetHashCode();
            hash = hash * -1521134295 + EqualityComparer<WorldItemFontWeight>.Default.GetHashCode(Weight);
            hash = hash * -1521134295 + EqualityComparer<WorldItemFontStyle>.Default.GetHashCode(Style);
            hash = hash * -1521134295 + Wrapping.GetHashCode();
            hash = hash * -1521134295 + HorizontalAlignment.GetHashCode();
            hash = hash * -1521134295 + VerticalAlignment.GetHashCode();
            hash = hash * -1521134295 + Width.GetHashCode();
            hash = hash * -1521134295 + Height.GetHashCode();
            hash = hash * -1521134295 + FitMode.GetHashCode();
            return hash;
        }

        public override bool Equals(object obj)
        {
            return obj is TextLayoutDescriptor other && Equals(other);
        }

        public bool Equals(TextLayoutDescriptor other)
        {
            // Strings compare ordinally, and float.Equals treats NaN as equal to NaN where ==
            // would not, which keeps equality consistent with the hash.
            return string.Equals(Value, other.Value)
                && string.Equals(Font, other.Font)
                && string.Equals(ResolvedFontSpec, other.ResolvedFontSpec)
                && FontSize.Equals(other.FontSize)
                && EqualityComparer<WorldItemFontWeight>.Default.Equals(Weight, other.Weight)
                && EqualityComparer<WorldItemFontStyle>.Default.Equals(Style, other.Style)
                && Wrapping == other.Wrapping
                && HorizontalAlignment == other.HorizontalAlignment
                && VerticalAlignment == other.VerticalAlignment
                && Width.Equals(other.Width)
                && Height.Equals(other.Height)
                && FitMode == other.FitMode;
        }

        /// <summary>
        /// The out parameters follow the field order, so positional deconstruction yields the same
        /// sequence that Equals and GetHashCode walk.
        /// </summary>
        public void Deconstruct(
            out string value,
            out string font,
            out string resolvedFontSpec,
            out float fontSize,
            out WorldItemFontWeight weight,
            out WorldItemFontStyle style,
            out CanvasWordWrapping wrapping,
            out CanvasHorizontalAlignment horizontalAlignment,
            out CanvasVerticalAlignment verticalAlignment,
            out float width,
            out float height,
            out TextLayoutFitMode fitMode)
        {
            value = Value;
            font = Font;
            resolvedFontSpec = ResolvedFontSpec;
            fontSize = FontSize;
            weight = Weight;
            style = Style;
            wrapping = Wrapping;
            horizontalAlignment = HorizontalAlignment;
            verticalAlignment = VerticalAlignment;
            width = Width;
            height = Height;
            fitMode = FitMode;
        }
    }

    /// <summary>
    /// Opacity starts fully visible at 1.
    /// </summary>
    private sealed class TurnLabelFade { public bool Hidden; public long UpdatedMs; public float Opacity = 1f; }

    /// <summary>
    /// Owns the render target; Dispose releases it and nulls the field, so a second Dispose does
    /// nothing.
    /// </summary>
    private sealed class VoiceGraphSurface : IDisposable
    {
        public CanvasRenderTarget Bitmap;
        public int Key;
        public bool HasKey;
        public double RenderedWidth;
        public double RenderedHeight;
        public double PendingWidth;
        public double PendingHeight;
        public long PendingSinceMs;
        public long LastUsedFrame;
        public void Dispose()
        {
            Bitmap?.Dispose();
            Bitmap = null;
        }
    }

    private sealed class VrmSlot
    {
        /// <summary>
        /// required forces every slot to be created with its path set in the initializer.
        /// </summary>
        public required string Path;
        public Task<WorldVrmAsset> Loading;
        public WorldVrmAsset Asset;
        public WorldVrmInstance Instance;
        public long UsedAtMs;
        public bool RenderedThisFrame;
        public long ReportedAtMs;
        public double DisplayX;
        public double DisplayY;
        public double DisplayWidth;
        public double DisplayHeight;
        public bool Reach;
        public bool Prepared;
        public WorldVrmPoseInput PendingInput;
        public int PendingDisplayWidth;
        public int PendingDisplayHeight;
        public int PendingWidth;
        public int PendingHeight;
        public bool PendingMoving;
        /// <summary>
        /// DrawFailure holds a caught exception, while Error holds message text that starts empty.
        /// </summary>
        public Exception DrawFailure;
        public string Error = "";
        /// <summary>
        /// Readonly, so each slot keeps one overlay instance for its whole life.
        /// </summary>
        public readonly WorldVrmMotionOverlay Overlay = new();
    }

    private sealed class YouTubeChatLines
    {
        public YouTubeChatSnapshot Snapshot;
        /// <summary>
        /// Starts at -1, below any non-negative revision number.
        /// </summary>
        public int Revision = -1;
        public readonly List<(YouTubeChatMessage Message, string Name, string Key, string Badges)> Lines = [];
    }

    private sealed class YouTubeCommentersFit
    {
        public IReadOnlyList<YouTubeCommenter> Commenters;
        public double BoxWidth;
        public double BoxHeight;
        public int FontKey;
        /// <summary>
        /// -1 before anything is measured; Scale starts at 1, meaning no scaling.
        /// </summary>
        public int Measured = -1;
        public double Scale = 1;
        /// <summary>
        /// Widths, IsMeasured and Placements are separate lists.
        /// </summary>
        public readonly List<double> Widths = [];
        public readonly List<bool> IsMeasured = [];
        public readonly List<WorldYouTubeCommentersLayout.Placement> Placements = [];
    }

    /// <summary>
    /// Stored as a byte; None is the default value.
    /// </summary>
    private enum TextLayoutFitMode : byte { None, SingleLine, Wrapped, Trimmed }
}
