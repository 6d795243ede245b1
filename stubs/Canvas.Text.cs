// Stand-in for Win2D (Microsoft.Graphics.Canvas.Text), which no registry here serves.
// Text is not shaped: a layout measures with a plain estimate (wide characters one em, others about half an em).
using System.Numerics;
using Windows.Foundation;
using Windows.UI;
using Windows.UI.Text;

namespace Microsoft.Graphics.Canvas.Text;

public enum CanvasHorizontalAlignment { Left, Right, Center, Justified }
public enum CanvasVerticalAlignment { Top, Bottom, Center }
public enum CanvasWordWrapping { Wrap, NoWrap, EmergencyBreak, WholeWord, Character }
public enum CanvasTextTrimmingGranularity { None, Character, Word }
public enum CanvasTrimmingSign { None, Ellipsis }
public enum CanvasTextDirection { LeftToRightThenTopToBottom, RightToLeftThenTopToBottom }
[Flags] public enum CanvasDrawTextOptions { Default = 0, NoPixelSnap = 1, Clip = 2, EnableColorFont = 4 }
public enum CanvasTypographyFeatureName : uint
{
    None = 0,
    StandardLigatures = 0x6167696c,      // 'liga'
    ContextualLigatures = 0x67696c63,    // 'clig'
    DiscretionaryLigatures = 0x67696c64, // 'dlig'
    HistoricalLigatures = 0x67696c68,    // 'hlig'
}

public class CanvasTextFormat : IDisposable
{
    public string FontFamily { get; set; } = "Segoe UI";
    public float FontSize { get; set; } = 20f;
    public FontWeight FontWeight { get; set; } = new() { Weight = 400 };
    public FontStyle FontStyle { get; set; }
    public FontStretch FontStretch { get; set; } = FontStretch.Normal;
    public CanvasHorizontalAlignment HorizontalAlignment { get; set; }
    public CanvasVerticalAlignment VerticalAlignment { get; set; }
    public CanvasWordWrapping WordWrapping { get; set; }
    public CanvasTextDirection Direction { get; set; }
    public CanvasDrawTextOptions Options { get; set; }
    public CanvasTextTrimmingGranularity TrimmingGranularity { get; set; }
    public CanvasTrimmingSign TrimmingSign { get; set; }
    public float LineSpacing { get; set; } = -1f;
    public string LocaleName { get; set; } = "";
    public void Dispose() { }
}

public sealed class CanvasTypography : IDisposable
{
    readonly List<CanvasTypographyFeature> features = new();
    public void AddFeature(CanvasTypographyFeatureName name, uint parameter) => features.Add(new() { Name = name, Parameter = parameter });
    public CanvasTypographyFeature[] GetFeatures() => features.ToArray();
    public void Dispose() { }
}

public struct CanvasTypographyFeature
{
    public CanvasTypographyFeatureName Name;
    public uint Parameter;
}

public struct CanvasTextLayoutRegion
{
    public int CharacterIndex;
    public int CharacterCount;
    public Rect LayoutBounds;
    public Rect SelectionBounds;
}

public struct CanvasLineMetrics
{
    public int CharacterCount;
    public float Height;
    public float Baseline;
}

/// <summary>Lays text out by estimate: lines break at '\n' and, when wrapping, at the requested width.</summary>
public class CanvasTextLayout : IDisposable
{
    readonly string text;
    readonly CanvasTextFormat format;

    public CanvasTextLayout(ICanvasResourceCreator creator, string text, CanvasTextFormat format, float requestedWidth, float requestedHeight)
    {
        this.text = text ?? "";
        this.format = format;
        RequestedSize = new Size(requestedWidth, requestedHeight);
        HorizontalAlignment = format.HorizontalAlignment;
        VerticalAlignment = format.VerticalAlignment;
        WordWrapping = format.WordWrapping;
        TrimmingGranularity = format.TrimmingGranularity;
        TrimmingSign = format.TrimmingSign;
        Options = format.Options;
    }

    public Size RequestedSize { get; set; }
    public CanvasHorizontalAlignment HorizontalAlignment { get; set; }
    public CanvasVerticalAlignment VerticalAlignment { get; set; }
    public CanvasWordWrapping WordWrapping { get; set; }
    public CanvasTextTrimmingGranularity TrimmingGranularity { get; set; }
    public CanvasTrimmingSign TrimmingSign { get; set; }
    public CanvasDrawTextOptions Options { get; set; }
    public float DefaultFontSize => format.FontSize;

    float LineHeight => format.FontSize * 1.33f;

    static float Advance(char c, float size) => c > 0x2E80 ? size : size * 0.55f;

    // Width of each laid-out line.
    List<float> Lines()
    {
        var lines = new List<float>();
        float wrapAt = WordWrapping == CanvasWordWrapping.NoWrap ? float.MaxValue : (float)RequestedSize.Width;
        foreach (var line in text.Split('\n'))
        {
            float w = 0;
            foreach (var c in line)
            {
                float a = Advance(c, format.FontSize);
                // Any character can start a new line, even mid-word, whatever wrapping mode other
                // than NoWrap is set; Win2D's Wrap breaks at word boundaries.
                if (w > 0 && w + a > wrapAt) { lines.Add(w); w = 0; }
                w += a;
            }
            lines.Add(w);
        }
        return lines;
    }

    public int LineCount => Lines().Count;

    public Rect LayoutBounds
    {
        get
        {
            var lines = Lines();
            float width = lines.Max();
            float height = lines.Count * LineHeight;
            float x = HorizontalAlignment switch
            {
                CanvasHorizontalAlignment.Center => ((float)RequestedSize.Width - width) / 2,
                CanvasHorizontalAlignment.Right => (float)RequestedSize.Width - width,
                _ => 0,
            };
            float y = VerticalAlignment switch
            {
                CanvasVerticalAlignment.Center => ((float)RequestedSize.Height - height) / 2,
                CanvasVerticalAlignment.Bottom => (float)RequestedSize.Height - height,
                _ => 0,
            };
            if (float.IsInfinity(x) || x > 1e30f) x = 0;
            if (float.IsInfinity(y) || y > 1e30f) y = 0;
            return new Rect(x, y, width, height);
        }
    }

    /// <summary>
    /// Both return LayoutBounds here; in Win2D trailing spaces widen the first one, and draw bounds
    /// follow the glyph ink, which can extend past the layout box.
    /// </summary>
    public Rect LayoutBoundsIncludingTrailingWhitespace => LayoutBounds;
    public Rect DrawBounds => LayoutBounds;

    public CanvasLineMetrics[] LineMetrics
        => Lines().Select(_ => new CanvasLineMetrics { Height = LineHeight, Baseline = format.FontSize }).ToArray();

    /// <summary>
    /// These per-range formatting calls are ignored, so the estimate uses one font size for the
    /// whole text; Win2D applies them, and they change the measured size.
    /// </summary>
    public void SetColor(int characterIndex, int characterCount, Color color) { }
    public void SetFontSize(int characterIndex, int characterCount, float fontSize) { }
    public void SetFontWeight(int characterIndex, int characterCount, FontWeight fontWeight) { }
    public void SetFontFamily(int characterIndex, int characterCount, string fontFamily) { }
    public void SetTypography(int characterIndex, int characterCount, CanvasTypography typography) { }
    public void SetCharacterSpacing(int characterIndex, int characterCount, float leading, float trailing, float minimumAdvance) { }

    public Vector2 GetCaretPosition(int characterIndex, bool trailingSideOfCharacter)
    {
        float x = 0;
        // The caret sums advances along the whole string with y fixed at 0, so line breaks,
        // wrapping and alignment are ignored; Win2D places the caret on its actual line and
        // position.
        for (int i = 0; i < Math.Min(characterIndex + (trailingSideOfCharacter ? 1 : 0), text.Length); i++)
            x += Advance(text[i], format.FontSize);
        return new Vector2(x, 0);
    }

    // One region on the first line, from the caret before the first character to after the last.
    public CanvasTextLayoutRegion[] GetCharacterRegions(int characterIndex, int characterCount)
    {
        if (characterCount <= 0 || characterIndex >= text.Length) return Array.Empty<CanvasTextLayoutRegion>();
        float x0 = GetCaretPosition(characterIndex, false).X;
        float x1 = GetCaretPosition(characterIndex + characterCount - 1, true).X;
        var bounds = new Rect(LayoutBounds.X + x0, LayoutBounds.Y, x1 - x0, LineHeight);
        return new[] { new CanvasTextLayoutRegion { CharacterIndex = characterIndex, CharacterCount = characterCount, LayoutBounds = bounds, SelectionBounds = bounds } };
    }

    public void Dispose() { }
}
