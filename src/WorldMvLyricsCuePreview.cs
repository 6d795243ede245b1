using System.Numerics;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Text;
using Windows.Foundation;

namespace PribeZa;

/// <summary>
/// The moving preview of the cue palette: the next line drawn once with the chosen (or planned)
/// effect and font, in the item's look, by the same renderer as the thumbnails. With no line it
/// shows Message; Tag names what is shown ("選んだもの", "予定", ...).
/// </summary>
internal sealed class WorldMvLyricsCuePreview : IDisposable
{
    private readonly WorldMvLyricsRenderer renderer = new();
    private WorldMvLyricsItemState look = new() { ItemId = "mv-cue-preview-look" };
    private string lookKey = "";
    private CanvasTextFormat? labelFormat;
    private long startMs;
    private double available;

    public string LabelFontSpec { get; set; } = "Yu Gothic UI";
    public float LabelFontSize { get; set; } = 12;
    public WorldMvLyricsThumbnailPalette Palette { get; set; } = WorldMvLyricsThumbnailPalette.Default;
    public string Message { get; set; } = "";
    public string Tag { get; set; } = "";
    public string Text { get; private set; } = "";
    public WorldMvLyricsEffect Effect { get; private set; } = WorldMvLyricsEffect.Fade;
    public string? FontFamily { get; private set; }
    public int FrameCount { get; private set; }
    public int TextBuildCount => renderer.PreviewBuildCount;

    /// <summary>Seconds the effect takes to settle on this line; the preview moves until then.</summary>
    private float SettleSeconds => WorldMvLyricsCatalog.RequiredSeconds(Effect, WorldMvLyricsCatalog.CountCharacters(Text)) + 0.3f;

    public bool IsAnimating => Text.Length > 0 && (Environment.TickCount64 - startMs) / 1000f < SettleSeconds;

    /// <summary>Takes the item's colours and fonts (not its motion); true when they changed.</summary>
    public bool SetLook(WorldMvLyricsItemState item)
    {
        var next = WorldMvLyricsThumbnailSheet.LookKeyOf(item);
        if (string.Equals(next, lookKey, StringComparison.Ordinal)) return false;
        lookKey = next;
        look = (WorldMvLyricsItemState)item.Clone();
        look.Effect = WorldMvLyricsEffect.Random;
        look.DynamicInOut = false;
        look.BeatReact = false;
        look.ShowNextLyrics = false;
        renderer.ForgetPreviews();
        return true;
    }

    /// <summary>Sets what to show; true when it changed (the effect then plays again from its start).</summary>
    public bool Set(string text, WorldMvLyricsEffect effect, string? fontFamily, double availableSeconds, long nowMs)
    {
        text ??= "";
        if (text == Text && effect == Effect && fontFamily == FontFamily && availableSeconds == available) return false;
        Text = text;
        Effect = effect;
        FontFamily = fontFamily;
        available = availableSeconds;
        startMs = nowMs;
        return true;
    }

    public void DeviceChanged() => renderer.ForgetPreviews();

    public void Draw(CanvasDrawingSession target, CanvasDevice device, Rect rect, long nowMs)
    {
        FrameCount++;
        target.FillRectangle(rect, Palette.Stage);
        labelFormat ??= new CanvasTextFormat { FontFamily = LabelFontSpec, FontSize = LabelFontSize, WordWrapping = CanvasWordWrapping.NoWrap };
        if (Text.Length == 0)
        {
            labelFormat.HorizontalAlignment = CanvasHorizontalAlignment.Center;
            labelFormat.VerticalAlignment = CanvasVerticalAlignment.Center;
            target.DrawText(Message, rect, Palette.Note, labelFormat);
            return;
        }
        // Drawn on the thumbnails' virtual stage height and scaled to the canvas, so sizes match the cards.
        float scale = (float)(rect.Height / WorldMvLyricsThumbnailSheet.VirtualHeight);
        if (scale <= 0) return;
        float elapsed = Math.Min((nowMs - startMs) / 1000f, SettleSeconds);
        var transform = target.Transform;
        target.Transform = Matrix3x2.CreateScale(scale) * Matrix3x2.CreateTranslation((float)rect.X, (float)rect.Y) * transform;
        try
        {
            renderer.DrawPreview(target, device, look, FontFamily, Text, Effect,
                new Rect(0, 0, rect.Width / scale, WorldMvLyricsThumbnailSheet.VirtualHeight), elapsed, available, 0f, 0f, nowMs);
        }
        finally
        {
            target.Transform = transform;
        }
        if (Tag.Length > 0)
        {
            labelFormat.HorizontalAlignment = CanvasHorizontalAlignment.Left;
            labelFormat.VerticalAlignment = CanvasVerticalAlignment.Top;
            target.DrawText(Tag, new Rect(rect.X + 6, rect.Y + 4, Math.Max(0, rect.Width - 12), LabelFontSize * 1.6), Palette.Label, labelFormat);
        }
    }

    public void Dispose()
    {
        renderer.Dispose();
        labelFormat?.Dispose();
        labelFormat = null;
    }
}
