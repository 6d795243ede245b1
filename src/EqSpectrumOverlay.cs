/*
 * Keeps a transparent bitmap, sized to the chart it sits on, that the before and after EQ curves
 * are painted into, and a small legend for those curves. Resize creates the pixel buffer, the
 * bitmap and its stream whenever the pixel size changes, then repaints. Tick reads new band levels
 * from the native core and hands them to the painter for smoothing, and repaints only when the
 * painter asks for it. Paint does nothing until Resize has created the bitmap, so Resize must run
 * at least once before anything shows. The painter owns the smoothed levels, and this class owns
 * the pixel memory the painter draws into.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using PribeZa.NativeBridge;

namespace PribeZa;

/// <summary>主音量の EQ グラフの前後比較を、前からある棒グラフの内側に重ねる層。
/// この詳しいグラフは棒グラフと入れ換えるのではなく重ねる。
/// 新しく色のきまりを作らず、前の周波数グラフの色を共用する。</summary>
internal sealed class EqSpectrumOverlay
{
    private readonly double minHz;
    private readonly double maxHz;
    private readonly EqSpectrumPainter painter = new();
    /// <summary>
    /// Scratch arrays that the native core fills on each read. The painter copies and smooths what
    /// is in them, so their contents between ticks mean nothing.
    /// </summary>
    private readonly float[] centerHz = new float[EqSpectrumPainter.Bands];
    private readonly float[] preDb = new float[EqSpectrumPainter.Bands];
    private readonly float[] postDb = new float[EqSpectrumPainter.Bands];

    /// <summary>
    /// Caps on the bitmap's pixel size. With Stretch.Fill the image still covers a larger chart,
    /// only at lower resolution.
    /// </summary>
    private const int MaxPixelWidth = 1600;
    private const int MaxPixelHeight = 600;

    private WriteableBitmap? bitmap;
    private Stream? pixelStream;
    private byte[] pixels = Array.Empty<byte>();
    private int pixelWidth;
    private int pixelHeight;
    private float pixelScale = 1f;
    /// <summary>
    /// Sequence number of the last reading that was accepted. Tick uses it to skip readings that
    /// have not changed.
    /// </summary>
    private uint lastSequence;

    public Image Image { get; }
    /// <summary>このグラフが何を示すかの案内。描画先の棒グラフ図とは無関係に、どこにでも置ける。</summary>
    public FrameworkElement Legend { get; }

    public EqSpectrumOverlay(double minHz, double maxHz)
    {
        this.minHz = minHz;
        this.maxHz = maxHz;
        // Stretch.Fill scales the bitmap to whatever size layout gives the image. With hit testing
        // off, pointer input reaches the chart underneath.
        Image = new Image { Stretch = Stretch.Fill, IsHitTestVisible = false };

        StackPanel legend = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 14,
        };
        // The line key stands for the before curve and the faded rectangle for the filled after
        // area, matching how the painter draws them.
        legend.Children.Add(LegendItem("EQ の前", ChartRole.TextMuted, line: true));
        legend.Children.Add(LegendItem("EQ の後", ChartRole.Series6, line: false));
        legend.Children.Add(UiStyles.WithRole(
            new TextBlock { Text = "今のマイクの音", Opacity = 0.6, VerticalAlignment = VerticalAlignment.Center },
            TextRole.Caption));
        Legend = legend;
    }

    private static StackPanel LegendItem(string text, ChartRole role, bool line)
    {
        Brush brush = ChartPalette.Brush(role);
        FrameworkElement key = line
            ? new Microsoft.UI.Xaml.Shapes.Line
            {
                X1 = 0,
                Y1 = 6,
                X2 = 16,
                Y2 = 6,
                Stroke = brush,
                StrokeThickness = 1.5,
                Width = 16,
                Height = 12,
            }
            : new Microsoft.UI.Xaml.Shapes.Rectangle
            {
                Width = 16,
                Height = 10,
                Fill = brush,
                Opacity = 0.45,
                RadiusX = 2,
                RadiusY = 2,
            };
        key.VerticalAlignment = VerticalAlignment.Center;

        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            Children =
            {
                key,
                UiStyles.WithRole(new TextBlock { Text = text, Opacity = 0.85, VerticalAlignment = VerticalAlignment.Center }, TextRole.Caption),
            },
        };
    }

    public void Resize(double w, double h, double rasterScale)
    {
        if (w < 2 || h < 2)
        {
            return;
        }
        float scale = (float)rasterScale;
        // Example: w 400 and h 120 at scale 1.5 give 600 by 180 pixels and a 432,000-byte buffer.
        // A 2000-wide request at scale 1 is clamped to 1600.
        int pw = Math.Clamp((int)Math.Round(w * scale), 2, MaxPixelWidth);
        int ph = Math.Clamp((int)Math.Round(h * scale), 2, MaxPixelHeight);
        // The buffer, bitmap and stream are replaced together, so pixelWidth and pixelHeight
        // always describe the pixels array that Paint writes out. The recorded scale changes only
        // here.
        if (pw != pixelWidth || ph != pixelHeight || bitmap is null)
        {
            pixelWidth = pw;
            pixelHeight = ph;
            pixelScale = scale;
            pixels = new byte[pw * ph * 4];
            bitmap = new WriteableBitmap(pw, ph);
            pixelStream = bitmap.PixelBuffer.AsStream();
            Image.Source = bitmap;
        }
        // Repaints even when the size is unchanged, so a layout pass redraws the overlay without
        // needing a new reading.
        Paint();
    }

    /// 前後の音は計測の流れから届く。通し番号が変わらない間は描き直さない。
    /// 画面の大きさが変わったときの描き直しは Resize が受け持つ。
    public void Tick(NativeAudioCoreBridge? core)
    {
        bool valid = false;
        // Starting from lastSequence means a failed or missing read leaves the stored sequence as
        // it was.
        uint sequence = lastSequence;
        if (core is not null)
        {
            valid = core.TryReadMicEqSpectrum(centerHz, preDb, postDb, out sequence);
        }
        // Only a valid reading with an unchanged sequence is skipped. An invalid reading still
        // goes to the painter, so the curves keep falling toward the floor.
        if (valid && sequence == lastSequence)
        {
            return;
        }
        lastSequence = sequence;
        if (painter.Update(centerHz, preDb, postDb, valid))
        {
            Paint();
        }
    }

    private void Paint()
    {
        if (bitmap is null || pixelStream is null)
        {
            return;
        }

        // Colors are read from the palette on every paint, so a palette change shows on the next
        // repaint.
        ChartColors colors = ChartPalette.Instrument;
        EqSpectrumColors rgb = new(Rgb(colors.TextMuted), Rgb(colors.Series6));
        painter.Paint(pixels, pixelWidth, pixelHeight, rgb, pixelScale, minHz, maxHz);

        // The whole buffer is written from the start of the bitmap's pixel stream. Invalidate then
        // makes the image show the new pixels.
        pixelStream.Seek(0, SeekOrigin.Begin);
        pixelStream.Write(pixels, 0, pixels.Length);
        bitmap.Invalidate();
    }

    private static EqSpectrumColor Rgb(Windows.UI.Color c)
    {
        return new EqSpectrumColor(c.R, c.G, c.B);
    }
}
