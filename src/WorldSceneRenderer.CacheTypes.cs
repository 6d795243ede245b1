/*
 * Defines the keys and holder objects the renderer's caches use to reuse Win2D resources between
 * frames. The keys are immutable value types with field-by-field equality and hashing, so
 * identical inputs find the same entry: dice pose and colors, a picture item and its rounded size,
 * shape parameters, and text layout settings. The holders are mutable classes that pair resources
 * such as geometries, brushes, text layouts or a dice surface with the key or parameters stored
 * beside them and a last-use stamp. A key must be equal only when the cached output may be reused,
 * so a field left out of equality would let different inputs share an entry. SetlistMotionState
 * carries animation state across frames and starts from sentinel values.
 */
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using System.Numerics;
using System.Text;

namespace PribeZa;

internal sealed partial class WorldSceneRenderer : IDisposable
{
    // DiceFaceLayout stands in WorldSceneRenderer.Dice.cs (a record struct: its equality is generated).

    private readonly struct DiceKey : IEquatable<DiceKey>
    {
        /// <summary>
        /// Identifies one cached dice rendering by shape, face, seed, animation progress, the two
        /// uint colors and the pixel size. Two keys match only when all eight fields are equal, so
        /// any change, such as ProgressMs going from 120 to 121, selects a different entry.
        /// </summary>
        public WorldDiceShape Shape { get; init; }

        public int Face { get; init; }

        public int Seed { get; init; }

        public int ProgressMs { get; init; }

        public uint Body { get; init; }

        public uint Ink { get; init; }

        public int Width { get; init; }

        public int Height { get; init; }

        /// <summary>
        /// Parameters come in the same order as Deconstruct's outputs. This lets a key be taken
        /// apart and rebuilt positionally without swapping fields of the same type, such as Face
        /// and Seed or Width and Height.
        /// </summary>
        public DiceKey(
            WorldDiceShape shape,
            int face,
            int seed,
            int progressMs,
            uint body,
            uint ink,
            int width,
            int height)
        {
            Shape = shape;
            Face = face;
            Seed = seed;
            ProgressMs = progressMs;
            Body = body;
            Ink = ink;
            Width = width;
            Height = height;
        }

        public override string ToString()
        {
            // Produces text such as DiceKey { Shape = <enum name>, Face = 3, ..., Height = 64 }.
            // PrintMembers always returns true, so the space before the closing brace is always
            // added.
            var builder = new StringBuilder();
            builder.Append("DiceKey");
            builder.Append(" { ");
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }

            builder.Append('}');
            return builder.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            // Numbers are formatted with ToString and no format provider, so the current culture
            // decides how they look. The text serves diagnostics and nothing here parses it back.
            builder.Append("Shape = ");
            builder.Append(Shape.ToString());
            builder.Append(", Face = ");
            builder.Append(Face.ToString());
            builder.Append(", Seed = ");
            builder.Append(Seed.ToString());
            builder.Append(", ProgressMs = ");
            builder.Append(ProgressMs.ToString());
            builder.Append(", Body = ");
            builder.Append(Body.ToString());
            builder.Append(", Ink = ");
            builder.Append(Ink.ToString());
            builder.Append(", Width = ");
            builder.Append(Width.ToString());
            builder.Append(", Height = ");
            builder.Append(Height.ToString());
            return true;
        }

        /// <summary>
        /// Both operators defer to Equals(DiceKey), so ==, != and dictionary lookups always agree.
        /// </summary>
        public static bool operator !=(DiceKey left, DiceKey right)
        {
            return !(left == right);
        }

        public static bool operator ==(DiceKey left, DiceKey right)
        {
            return left.Equals(right);
        }

        public override int GetHashCode()
        {
            // Each field is folded in by multiply-then-add. unchecked lets the int product wrap on
            // overflow instead of throwing, even in a checked build. The hash uses the same eight
            // fields Equals compares, so equal keys always hash equally.
            unchecked
            {
                int hash = Shape.GetHashCode();
                hash = hash * -1521134295 + Face.GetHashCode();
                hash = hash * -1521134295 + Seed.GetHashCode();
                hash = hash * -1521134295 + ProgressMs.GetHashCode();
                hash = hash * -1521134295 + Body.GetHashCode();
                hash = hash * -1521134295 + Ink.GetHashCode();
                hash = hash * -1521134295 + Width.GetHashCode();
                hash = hash * -1521134295 + Height.GetHashCode();
                return hash;
            }
        }

        public override bool Equals(object? obj)
        {
            // For a boxed comparison, a null or non-DiceKey argument yields false before the typed
            // overload runs.
            return obj is DiceKey other && Equals(other);
        }

        public bool Equals(DiceKey other)
        {
            // Plain == is exact for the int, uint and enum fields and allows no tolerance, so
            // sizes of 64x64 and 64x65 are different keys.
            return Shape == other.Shape &&
                   Face == other.Face &&
                   Seed == other.Seed &&
                   ProgressMs == other.ProgressMs &&
                   Body == other.Body &&
                   Ink == other.Ink &&
                   Width == other.Width &&
                   Height == other.Height;
        }

        /// <summary>
        /// Allows var (shape, face, seed, progressMs, body, ink, width, height) = key; the outputs
        /// follow the constructor's parameter order.
        /// </summary>
        public void Deconstruct(
            out WorldDiceShape shape,
            out int face,
            out int seed,
            out int progressMs,
            out uint body,
            out uint ink,
            out int width,
            out int height)
        {
            shape = Shape;
            face = Face;
            seed = Seed;
            progressMs = ProgressMs;
            body = Body;
            ink = Ink;
            width = Width;
            height = Height;
        }
    }

    /// <summary>
    /// Mutable holder for one dice surface and the key it was stored under. Because Key is a
    /// struct, a new slot holds an all-default value, and that value alone cannot show that nothing
    /// was stored; HasKey is the flag kept beside it for that purpose.
    /// </summary>
    private sealed class DiceSlot
    {
        public WorldDiceSurface? Surface;

        public DiceKey Key;
        public bool HasKey;
        /// <summary>
        /// UsedAtMs, Spill, TopSpill and Failed are not part of DiceKey. A slot whose key matches
        /// can therefore still differ in these values, and anything that must force a different
        /// surface has to be placed in the key instead.
        /// </summary>
        public long UsedAtMs;
        public float Spill;
        public double TopSpill;
        public bool Failed;
    }

    /// <summary>
    /// Holds the roulette geometries together with the Cells count and Radius stored beside them
    /// and a last-use frame stamp. Wedge and Needle are nullable, so a fresh instance holds no
    /// geometry until one is assigned.
    /// </summary>
    private sealed class RouletteResources
    {
        public int Cells;
        public float Radius;
        public CanvasGeometry? Wedge;
        public CanvasGeometry? Needle;
        public long LastUsedFrame;
    }

    private sealed class SetlistMotionState
    {
        /// <summary>
        /// Count and Anchor start at -1, which cannot collide with a zero-based index or a
        /// non-negative count.
        /// </summary>
        public int Count = -1;
        public string Current = "";
        public long CurrentSinceMs;
        public int Anchor = -1;
        public bool Tour;
        public long AnchorChangedMs;
        /// <summary>
        /// Both offsets start as NaN. NaN compares unequal to every value, itself included, so code
        /// that checks whether an offset has been set must use double.IsNaN rather than ==.
        /// </summary>
        public double FromOffset = double.NaN;
        public double ShownOffset = double.NaN;
    }

    /// <summary>
    /// Keys a picture item's shape by id, shape kind and size. Unlike the other keys, it uses plain
    /// readonly fields and defines no == or != operators, so comparisons go through Equals.
    /// </summary>
    private readonly struct ShapeKey : IEquatable<ShapeKey>
    {
        public readonly string ItemId;

        public readonly WorldPictureShape Shape;

        public readonly int Width;

        public readonly int Height;

        public ShapeKey(string itemId, WorldPictureShape shape, double width, double height)
        {
            ItemId = itemId;
            Shape = shape;
            // Sizes are rounded to whole units, so small fractional changes reuse the same entry:
            // 99.6 and 100.4 both give 100. Math.Round sends midpoints to the even neighbor, so
            // 100.5 gives 100 and 101.5 gives 102.
            Width = (int)Math.Round(width);
            Height = (int)Math.Round(height);
        }

        public bool Equals(ShapeKey other)
        {
            // The int fields are checked first because they are cheap. ItemId is then compared
            // ordinally, character by character, so ids that differ only in case make distinct
            // keys.
            return Shape == other.Shape &&
                   Width == other.Width &&
                   Height == other.Height &&
                   string.Equals(ItemId, other.ItemId, StringComparison.Ordinal);
        }

        public override bool Equals(object? obj)
        {
            return obj is ShapeKey other && Equals(other);
        }

        public override int GetHashCode()
        {
            // Hashes the same four values that Equals compares, with Shape cast to int before
            // combining.
            return HashCode.Combine(ItemId, (int)Shape, Width, Height);
        }
    }

    /// <summary>
    /// Cached picture geometry together with the origin it was built at and a last-use frame stamp.
    /// Because Geometry is required, every object initializer must set it, and construction cannot
    /// skip it.
    /// </summary>
    private sealed class CachedShape
    {
        public required CanvasGeometry Geometry;

        public double OriginX;

        public double OriginY;

        public long LastUsedFrame;
    }

    /// <summary>
    /// Identifies one shape geometry by kind, position, size and every kind-specific parameter. All
    /// thirteen fields take part in equality whatever the kind. Changing any one of them, such as
    /// TriangleApexRatio from 0.5 to 0.6, gives a new key.
    /// </summary>
    private readonly struct ShapeItemGeometryKey : IEquatable<ShapeItemGeometryKey>
    {
        public WorldShapeKind Shape { get; init; }

        public float X { get; init; }

        public float Y { get; init; }

        public float Width { get; init; }

        public float Height { get; init; }

        public float CornerRadius { get; init; }

        public float TrapezoidTopRatio { get; init; }

        public float TrapezoidBottomRatio { get; init; }

        public float ParallelogramEdgeRatio { get; init; }

        public WorldShapeParallelEdges ParallelogramParallelEdges { get; init; }

        public WorldShapeSlantDirection ParallelogramSlantDirection { get; init; }

        public float TriangleApexRatio { get; init; }

        public WorldShapeTriangleDirection TriangleDirection { get; init; }

        /// <summary>
        /// Parameters follow the same positional order as Deconstruct's outputs.
        /// </summary>
        public ShapeItemGeometryKey(
            WorldShapeKind shape,
            float x,
            float y,
            float width,
            float height,
            float cornerRadius,
            float trapezoidTopRatio,
            float trapezoidBottomRatio,
            float parallelogramEdgeRatio,
            WorldShapeParallelEdges parallelogramParallelEdges,
            WorldShapeSlantDirection parallelogramSlantDirection,
            float triangleApexRatio,
            WorldShapeTriangleDirection triangleDirection)
        {
            Shape = shape;
            X = x;
            Y = y;
            Width = width;
            Height = height;
            CornerRadius = cornerRadius;
            TrapezoidTopRatio = trapezoidTopRatio;
            TrapezoidBottomRatio = trapezoidBottomRatio;
            ParallelogramEdgeRatio = parallelogramEdgeRatio;
            ParallelogramParallelEdges = parallelogramParallelEdges;
            ParallelogramSlantDirection = parallelogramSlantDirection;
            TriangleApexRatio = triangleApexRatio;
            TriangleDirection = triangleDirection;
        }

        public override string ToString()
        {
            // Builds text in the form ShapeItemGeometryKey { Shape = ..., X = ..., ...,
            // TriangleDirection = ... } with a trailing space, because PrintMembers always returns
            // true.
            var builder = new StringBuilder();
            builder.Append("ShapeItemGeometryKey");
            builder.Append(" { ");
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }

            builder.Append('}');
            return builder.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            // Float values are formatted with the current culture, so a ratio of 1.5 may appear as
            // 1,5 in some cultures.
            builder.Append("Shape = ");
            builder.Append(Shape.ToString());
            builder.Append(", X = ");
            builder.Append(X.ToString());
            builder.Append(", Y = ");
            builder.Append(Y.ToString());
            builder.Append(", Width = ");
            builder.Append(Width.ToString());
            builder.Append(", Height = ");
            builder.Append(Height.ToString());
            builder.Append(", CornerRadius = ");
            builder.Append(CornerRadius.ToString());
            builder.Append(", TrapezoidTopRatio = ");
            builder.Append(TrapezoidTopRatio.ToString());
            builder.Append(", TrapezoidBottomRatio = ");
            builder.Append(TrapezoidBottomRatio.ToString());
            builder.Append(", ParallelogramEdgeRatio = ");
            builder.Append(ParallelogramEdgeRatio.ToString());
            builder.Append(", ParallelogramParallelEdges = ");
            builder.Append(ParallelogramParallelEdges.ToString());
            builder.Append(", ParallelogramSlantDirection = ");
            builder.Append(ParallelogramSlantDirection.ToString());
            builder.Append(", TriangleApexRatio = ");
            builder.Append(TriangleApexRatio.ToString());
            builder.Append(", TriangleDirection = ");
            builder.Append(TriangleDirection.ToString());
            return true;
        }

        /// <summary>
        /// Both operators defer to Equals(ShapeItemGeometryKey), so operator and dictionary
        /// comparisons always agree.
        /// </summary>
        public static bool operator !=(ShapeItemGeometryKey left, ShapeItemGeometryKey right)
        {
            return !(left == right);
        }

        public static bool operator ==(ShapeItemGeometryKey left, ShapeItemGeometryKey right)
        {
            return left.Equals(right);
        }

        public override int GetHashCode()
        {
            // The hash folds the same thirteen fields that Equals compares. unchecked lets the
            // multiply wrap on overflow instead of throwing.
            unchecked
            {
                int hash = Shape.GetHashCode();
                hash = hash * -1521134295 + X.GetHashCode();
                hash = hash * -1521134295 + Y.GetHashCode();
                hash = hash * -1521134295 + Width.GetHashCode();
                hash = hash * -1521134295 + Height.GetHashCode();
                hash = hash * -1521134295 + CornerRadius.GetHashCode();
                hash = hash * -1521134295 + TrapezoidTopRatio.GetHashCode();
                hash = hash * -1521134295 + TrapezoidBottomRatio.GetHashCode();
                hash = hash * -1521134295 + ParallelogramEdgeRatio.GetHashCode();
                hash = hash * -1521134295 + ParallelogramParallelEdges.GetHashCode();
                hash = hash * -1521134295 + ParallelogramSlantDirection.GetHashCode();
                hash = hash * -1521134295 + TriangleApexRatio.GetHashCode();
                hash = hash * -1521134295 + TriangleDirection.GetHashCode();
                return hash;
            }
        }

        public override bool Equals(object? obj)
        {
            return obj is ShapeItemGeometryKey other && Equals(other);
        }

        public bool Equals(ShapeItemGeometryKey other)
        {
            // Float fields use float.Equals rather than ==. Equals treats NaN as equal to NaN, so
            // a key that holds NaN still matches itself and can be found in a dictionary, which ==
            // would not allow. No tolerance applies, so 10.0 and 10.0001 are different keys.
            return Shape == other.Shape &&
                   X.Equals(other.X) &&
                   Y.Equals(other.Y) &&
                   Width.Equals(other.Width) &&
                   Height.Equals(other.Height) &&
                   CornerRadius.Equals(other.CornerRadius) &&
                   TrapezoidTopRatio.Equals(other.TrapezoidTopRatio) &&
                   TrapezoidBottomRatio.Equals(other.TrapezoidBottomRatio) &&
                   ParallelogramEdgeRatio.Equals(other.ParallelogramEdgeRatio) &&
                   ParallelogramParallelEdges == other.ParallelogramParallelEdges &&
                   ParallelogramSlantDirection == other.ParallelogramSlantDirection &&
                   TriangleApexRatio.Equals(other.TriangleApexRatio) &&
                   TriangleDirection == other.TriangleDirection;
        }

        /// <summary>
        /// Lets callers deconstruct the key into thirteen variables in constructor order.
        /// </summary>
        public void Deconstruct(
            out WorldShapeKind shape,
            out float x,
            out float y,
            out float width,
            out float height,
            out float cornerRadius,
            out float trapezoidTopRatio,
            out float trapezoidBottomRatio,
            out float parallelogramEdgeRatio,
            out WorldShapeParallelEdges parallelogramParallelEdges,
            out WorldShapeSlantDirection parallelogramSlantDirection,
            out float triangleApexRatio,
            out WorldShapeTriangleDirection triangleDirection)
        {
            shape = Shape;
            x = X;
            y = Y;
            width = Width;
            height = Height;
            cornerRadius = CornerRadius;
            trapezoidTopRatio = TrapezoidTopRatio;
            trapezoidBottomRatio = TrapezoidBottomRatio;
            parallelogramEdgeRatio = ParallelogramEdgeRatio;
            parallelogramParallelEdges = ParallelogramParallelEdges;
            parallelogramSlantDirection = ParallelogramSlantDirection;
            triangleApexRatio = TriangleApexRatio;
            triangleDirection = TriangleDirection;
        }
    }

    /// <summary>
    /// Mutable holder that pairs a geometry with the GeometryKey stored beside it. It also keeps up
    /// to two gradient brushes, the colors and endpoints stored beside them, and a last-use frame
    /// stamp. It defines no Dispose, so the Win2D geometry and brushes it references are released
    /// only by code that disposes them directly.
    /// </summary>
    private sealed class ShapeItemResources
    {
        public ShapeItemGeometryKey GeometryKey;

        public CanvasGeometry? Geometry;

        public CanvasLinearGradientBrush? LinearBrush;

        public CanvasRadialGradientBrush? RadialBrush;

        public WorldColor BrushFrom;

        public WorldColor BrushTo;

        public Vector2 BrushA;

        public Vector2 BrushB;

        public long LastUsedFrame;
    }

    /// <summary>
    /// Pairs a Win2D text layout with the descriptor it was stored under. Descriptor and Layout are
    /// get-only and fixed at construction, while LastUsedFrame is settable, so a cache hit can
    /// refresh the stamp without replacing the entry.
    /// </summary>
    private sealed class CachedTextLayout
    {
        public CachedTextLayout(TextLayoutDescriptor descriptor, CanvasTextLayout layout, long lastUsedFrame)
        {
            Descriptor = descriptor;
            Layout = layout;
            LastUsedFrame = lastUsedFrame;
        }

        public TextLayoutDescriptor Descriptor { get; }

        public CanvasTextLayout Layout { get; }

        public long LastUsedFrame { get; set; }
    }

    private readonly partial struct TextLayoutDescriptor : IEquatable<TextLayoutDescriptor>
    {
        /// <summary>
        /// Describes one text layout request: the text, the font name and resolved font spec, size,
        /// weight, style, wrapping, both alignments, the box size and the fit mode.
        /// </summary>
        public string Value { get; init; }

        public string Font { get; init; }

        public string ResolvedFontSpec { get; init; }

        public float FontSize { get; init; }

        public WorldItemFontWeight Weight { get; init; }

        public WorldItemFontStyle Style { get; init; }

        public CanvasWordWrapping Wrapping { get; init; }

        public CanvasHorizontalAlignment HorizontalAlignment { get; init; }

        public CanvasVerticalAlignment VerticalAlignment { get; init; }

        public float Width { get; init; }

        public float Height { get; init; }

        public TextLayoutFitMode FitMode { get; init; }

        /// <summary>
        /// Parameters are assigned in declaration order, one property each, with no validation or
        /// normalization, so a float size such as 12.5 is kept as is.
        /// </summary>
        public TextLayoutDescriptor(
            string value,
            string font,
            string resolvedFontSpec,
            float fontSize,
            WorldItemFontWeight weight,
            WorldItemFontStyle style,
            CanvasWordWrapping wrapping,
            CanvasHorizontalAlignment horizontalAlignment,
            CanvasVerticalAlignment verticalAlignment,
            float width,
            float height,
            TextLayoutFitMode fitMode)
        {
            Value = value;
            Font = font;
            ResolvedFontSpec = resolvedFontSpec;
            FontSize = fontSize;
            Weight = weight;
            Style = style;
            Wrapping = wrapping;
            HorizontalAlignment = horizontalAlignment;
            VerticalAlignment = verticalAlignment;
            Width = width;
            Height = height;
            FitMode = fitMode;
        }

        public override string ToString()
        {
            // Produces TextLayoutDescriptor { Value = ..., ..., FitMode = ... }, with a trailing
            // space before the brace because PrintMembers always returns true.
            var builder = new StringBuilder();
            builder.Append("TextLayoutDescriptor");
            builder.Append(" { ");
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }

            builder.Append('}');
            return builder.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            // Strings are appended directly. StringBuilder.Append adds nothing for a null string,
            // so a null Value prints as "Value = " with nothing after it instead of throwing.
            builder.Append("Value = ");
            builder.Append(Value);
            builder.Append(", Font = ");
            builder.Append(Font);
            builder.Append(", ResolvedFontSpec = ");
            builder.Append(ResolvedFontSpec);
            builder.Append(", FontSize = ");
            builder.Append(FontSize.ToString());
            builder.Append(", Weight = ");
            builder.Append(Weight.ToString());
            builder.Append(", Style = ");
            builder.Append(Style.ToString());
            builder.Append(", Wrapping = ");
            builder.Append(Wrapping.ToString());
            builder.Append(", HorizontalAlignment = ");
            builder.Append(HorizontalAlignment.ToString());
            builder.Append(", VerticalAlignment = ");
            builder.Append(VerticalAlignment.ToString());
            builder.Append(", Width = ");
            builder.Append(Width.ToString());
            builder.Append(", Height = ");
            builder.Append(Height.ToString());
            builder.Append(", FitMode = ");
            builder.Append(FitMode.ToString());
            return true;
        }

        /// <summary>
        /// Returns the negation of ==, so the two operators always give opposite answers for the
        /// same pair.
        /// </summary>
        public static bool operator !=(TextLayoutDescriptor left, TextLayoutDescriptor right)
        {
            return !(left == right);
        }
    }
}
