/*
 * Holds the settings of a shape item and converts them to and from the stored configuration.
 * CreateConfiguration writes every setting, with enums as fixed snake_case words and colors
 * through WorldItemSerializer, stamps ShapeVersion 2 and lets the base class add the border.
 * ApplyConfiguration reads the same fields back, keeping the current value for any field that is
 * missing, unrecognized or not finite, clamping radii, thicknesses and ratios and bringing angles
 * into [0, 360). Configurations lacking ShapeVersion or LinePattern are mapped onto the current
 * fields by extra rules.
 */
namespace PribeZa;

internal sealed class WorldShapeItemState : WorldItemState
{
    public override WorldItemKind Kind => WorldItemKind.Shape;
    public override bool AllowsFreeResize => true;
    public WorldShapeKind Shape { get; set; }
    /// <summary>
    /// These initial values are also what ApplyConfiguration keeps on a new shape when a field is
    /// absent, because every read falls back to the current property.
    /// </summary>
    public float CornerRadius { get; set; } = 24f;
    public float TrapezoidTopRatio { get; set; } = 0.64f;
    public float TrapezoidBottomRatio { get; set; } = 1f;
    public float ParallelogramEdgeRatio { get; set; } = 0.82f;
    public WorldShapeParallelEdges ParallelogramParallelEdges { get; set; }
    public WorldShapeSlantDirection ParallelogramSlantDirection { get; set; }
    public float TriangleApexRatio { get; set; } = 0.5f;
    public WorldShapeTriangleDirection TriangleDirection { get; set; }
    public float LineThickness { get; set; } = 8f;
    public WorldShapeLinePattern LinePattern { get; set; }
    public float LineAngle { get; set; }
    public bool FillEnabled { get; set; } = true;
    public WorldColor FillColor { get; set; } = new(0xCC, 0x28, 0x78, 0xD0);
    public WorldShapeGradientKind Gradient { get; set; }
    public WorldColor GradientColor { get; set; } = new(0xCC, 0x62, 0xD9, 0xF5);
    public float GradientAngle { get; set; }
    /// <summary>
    /// Clamp limits applied by ApplyConfiguration; the property setters do not enforce them, so
    /// direct assignment can exceed them.
    /// </summary>
    public const float MaxCornerRadius = 540f;
    public const float MinLineThickness = 1f;
    public const float MaxLineThickness = 64f;

    public override WorldItemConfiguration CreateConfiguration()
    {
        // ShapeVersion 2 makes ApplyConfiguration skip the rectangle-to-rounded conversion on
        // reload, and because LinePattern is always written, the stored pattern wins over
        // LineAngle when read back.
        return WithBorder(new WorldItemConfiguration
        {
            ShapeVersion = 2,
            Shape = ShapeStorage(Shape),
            FillEnabled = FillEnabled,
            Fill = WorldItemSerializer.ColorText(FillColor),
            CornerRadius = CornerRadius,
            TrapezoidTopRatio = TrapezoidTopRatio,
            TrapezoidBottomRatio = TrapezoidBottomRatio,
            ParallelogramEdgeRatio = ParallelogramEdgeRatio,
            ParallelogramParallelEdges = ParallelEdgesStorage(ParallelogramParallelEdges),
            ParallelogramSlantDirection = SlantDirectionStorage(ParallelogramSlantDirection),
            TriangleApexRatio = TriangleApexRatio,
            TriangleDirection = TriangleDirectionStorage(TriangleDirection),
            LineThickness = LineThickness,
            LinePattern = LinePatternStorage(LinePattern),
            LineAngle = LineAngle,
            Gradient = GradientStorage(Gradient),
            GradientColor = WorldItemSerializer.ColorText(GradientColor),
            GradientAngle = GradientAngle
        });
    }

    public override void ApplyConfiguration(WorldItemConfiguration configuration)
    {
        // The shape is parsed first because the version check below inspects the parsed result.
        Shape = ParseShape(configuration.Shape, Shape);
        // Without a ShapeVersion, a rectangle whose stored CornerRadius is above 0 becomes
        // RoundedRectangle; the test uses the raw stored radius before the clamp below, so a
        // radius of 0 or a missing one keeps a plain Rectangle.
        if (configuration.ShapeVersion == null && Shape == WorldShapeKind.Rectangle &&
            configuration.CornerRadius is > 0)
        {
            Shape = WorldShapeKind.RoundedRectangle;
        }
        FillEnabled = configuration.FillEnabled ?? FillEnabled;
        FillColor = WorldItemSerializer.ParseColor(configuration.Fill) ?? FillColor;
        // A missing radius keeps the current one, and any value is clamped to 0..540, so 600
        // becomes 540.
        CornerRadius = Math.Clamp(configuration.CornerRadius ?? CornerRadius, 0f, MaxCornerRadius);
        // Trapezoid and parallelogram ratios are kept in 0.01..1 and the apex ratio below in 0..1;
        // for example 1.5 becomes 1, and 0 becomes 0.01 here.
        TrapezoidTopRatio = SafeRatio(configuration.TrapezoidTopRatio, TrapezoidTopRatio, 0.01f);
        TrapezoidBottomRatio = SafeRatio(configuration.TrapezoidBottomRatio, TrapezoidBottomRatio, 0.01f);
        ParallelogramEdgeRatio = SafeRatio(configuration.ParallelogramEdgeRatio, ParallelogramEdgeRatio, 0.01f);
        ParallelogramParallelEdges = ParseParallelEdges(configuration.ParallelogramParallelEdges,
            ParallelogramParallelEdges);
        ParallelogramSlantDirection = ParseSlantDirection(configuration.ParallelogramSlantDirection,
            ParallelogramSlantDirection);
        TriangleApexRatio = SafeRatio(configuration.TriangleApexRatio, TriangleApexRatio, 0f);
        TriangleDirection = ParseTriangleDirection(configuration.TriangleDirection, TriangleDirection);
        // Thickness is clamped to 1..64, so a stored 0 becomes 1.
        LineThickness = Math.Clamp(configuration.LineThickness ?? LineThickness, MinLineThickness,
            MaxLineThickness);
        // LineAngle must be assigned first, because the legacy branch below reads the property
        // rather than the configuration value.
        LineAngle = NormalizeAngle(configuration.LineAngle ?? LineAngle);
        // A stored pattern is parsed when present, and a configuration with neither pattern nor
        // angle also goes through the parser and keeps the current pattern. Only an angle without
        // a pattern derives the pattern from the angle, so 45 gives TopLeftToBottomRight.
        LinePattern = configuration.LinePattern != null || configuration.LineAngle == null
            ? ParseLinePattern(configuration.LinePattern, LinePattern)
            : LegacyLinePattern(LineAngle);
        Gradient = ParseGradient(configuration.Gradient, Gradient);
        GradientColor = WorldItemSerializer.ParseColor(configuration.GradientColor) ?? GradientColor;
        GradientAngle = NormalizeAngle(configuration.GradientAngle ?? GradientAngle);
        ApplyBorder(configuration);
    }

    /// <summary>
    /// These words must match ParseShape exactly for a save and load to round-trip; an enum value
    /// without a case is written as rectangle.
    /// </summary>
    internal static string ShapeStorage(WorldShapeKind shape)
    {
        return shape switch
        {
            WorldShapeKind.Rectangle => "rectangle",
            WorldShapeKind.RoundedRectangle => "rounded_rectangle",
            WorldShapeKind.Ellipse => "ellipse",
            WorldShapeKind.Trapezoid => "trapezoid",
            WorldShapeKind.Parallelogram => "parallelogram",
            WorldShapeKind.Triangle => "triangle",
            WorldShapeKind.Line => "line",
            _ => "rectangle"
        };
    }

    /// <summary>
    /// Matching is exact and case-sensitive; null, empty or unknown text returns the fallback,
    /// which ApplyConfiguration passes as the current value.
    /// </summary>
    internal static WorldShapeKind ParseShape(string value, WorldShapeKind fallback)
    {
        return value switch
        {
            "rectangle" => WorldShapeKind.Rectangle,
            "rounded_rectangle" => WorldShapeKind.RoundedRectangle,
            "ellipse" => WorldShapeKind.Ellipse,
            "trapezoid" => WorldShapeKind.Trapezoid,
            "parallelogram" => WorldShapeKind.Parallelogram,
            "triangle" => WorldShapeKind.Triangle,
            "line" => WorldShapeKind.Line,
            _ => fallback
        };
    }

    /// <summary>
    /// None and any unlisted value are written as none.
    /// </summary>
    internal static string GradientStorage(WorldShapeGradientKind gradient)
    {
        return gradient switch
        {
            WorldShapeGradientKind.Linear => "linear",
            WorldShapeGradientKind.Radial => "radial",
            _ => "none"
        };
    }

    internal static WorldShapeGradientKind ParseGradient(string value, WorldShapeGradientKind fallback)
    {
        return value switch
        {
            "none" => WorldShapeGradientKind.None,
            "linear" => WorldShapeGradientKind.Linear,
            "radial" => WorldShapeGradientKind.Radial,
            _ => fallback
        };
    }

    /// <summary>
    /// Any value other than LeftRight is written as top_bottom.
    /// </summary>
    internal static string ParallelEdgesStorage(WorldShapeParallelEdges value)
    {
        return value == WorldShapeParallelEdges.LeftRight ? "left_right" : "top_bottom";
    }

    internal static WorldShapeParallelEdges ParseParallelEdges(string value,
        WorldShapeParallelEdges fallback)
    {
        return value switch
        {
            "top_bottom" => WorldShapeParallelEdges.TopBottom,
            "left_right" => WorldShapeParallelEdges.LeftRight,
            _ => fallback
        };
    }

    /// <summary>
    /// Any value other than Negative is written as positive.
    /// </summary>
    internal static string SlantDirectionStorage(WorldShapeSlantDirection value)
    {
        return value == WorldShapeSlantDirection.Negative ? "negative" : "positive";
    }

    internal static WorldShapeSlantDirection ParseSlantDirection(string value,
        WorldShapeSlantDirection fallback)
    {
        return value switch
        {
            "positive" => WorldShapeSlantDirection.Positive,
            "negative" => WorldShapeSlantDirection.Negative,
            _ => fallback
        };
    }

    /// <summary>
    /// Up and any unlisted value are written as up.
    /// </summary>
    internal static string TriangleDirectionStorage(WorldShapeTriangleDirection value)
    {
        return value switch
        {
            WorldShapeTriangleDirection.Down => "down",
            WorldShapeTriangleDirection.Left => "left",
            WorldShapeTriangleDirection.Right => "right",
            _ => "up"
        };
    }

    internal static WorldShapeTriangleDirection ParseTriangleDirection(string value,
        WorldShapeTriangleDirection fallback)
    {
        return value switch
        {
            "up" => WorldShapeTriangleDirection.Up,
            "down" => WorldShapeTriangleDirection.Down,
            "left" => WorldShapeTriangleDirection.Left,
            "right" => WorldShapeTriangleDirection.Right,
            _ => fallback
        };
    }

    /// <summary>
    /// Top and any unlisted value are written as top.
    /// </summary>
    internal static string LinePatternStorage(WorldShapeLinePattern value)
    {
        return value switch
        {
            WorldShapeLinePattern.Bottom => "bottom",
            WorldShapeLinePattern.Right => "right",
            WorldShapeLinePattern.Left => "left",
            WorldShapeLinePattern.TopLeftToBottomRight => "top_left_bottom_right",
            WorldShapeLinePattern.BottomLeftToTopRight => "bottom_left_top_right",
            _ => "top"
        };
    }

    internal static WorldShapeLinePattern ParseLinePattern(string value,
        WorldShapeLinePattern fallback)
    {
        return value switch
        {
            "top" => WorldShapeLinePattern.Top,
            "bottom" => WorldShapeLinePattern.Bottom,
            "right" => WorldShapeLinePattern.Right,
            "left" => WorldShapeLinePattern.Left,
            "top_left_bottom_right" => WorldShapeLinePattern.TopLeftToBottomRight,
            "bottom_left_top_right" => WorldShapeLinePattern.BottomLeftToTopRight,
            _ => fallback
        };
    }

    /// <summary>
    /// Folds the angle into a half turn so opposite directions share a pattern, then buckets it
    /// into 45-degree sectors: below 22.5 or from 157.5 gives Top, below 67.5 the top-left to
    /// bottom-right diagonal, below 112.5 Left, and the rest the other diagonal. For example 270
    /// folds to 90 and gives Left. Bottom and Right are never produced.
    /// </summary>
    private static WorldShapeLinePattern LegacyLinePattern(float angle)
    {
        angle = NormalizeAngle(angle) % 180f;
        if (angle < 22.5f || angle >= 157.5f) return WorldShapeLinePattern.Top;
        if (angle < 67.5f) return WorldShapeLinePattern.TopLeftToBottomRight;
        if (angle < 112.5f) return WorldShapeLinePattern.Left;
        return WorldShapeLinePattern.BottomLeftToTopRight;
    }

    /// <summary>
    /// The value, or the fallback when absent, is clamped to minimum..1; a NaN or infinite value
    /// returns the fallback without clamping.
    /// </summary>
    private static float SafeRatio(float? value, float fallback, float minimum)
    {
        var result = value ?? fallback;
        if (!float.IsFinite(result)) return fallback;
        return Math.Clamp(result, minimum, 1f);
    }

    private static float NormalizeAngle(float value)
    {
        // NaN and infinities become 0 instead of spreading into later arithmetic.
        if (!float.IsFinite(value)) return 0f;
        // The C# remainder keeps the sign of the dividend, so -30 stays -30 and the next line adds
        // 360 to give 330; 720 gives 0 and 370 gives 10.
        value %= 360f;
        return value < 0f ? value + 360f : value;
    }
}
