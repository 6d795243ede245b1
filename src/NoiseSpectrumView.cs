/*
 * Hosts the noise-canceller inspection plot in the UI and keeps it fed. The constructor builds a
 * bordered host holding the bitmap image, a label canvas and status notes, plus a legend below it.
 * A resize rebuilds the pixel buffer and bitmap and then repaints. Each monitoring tick reads one
 * spectrum frame from the native core and refreshes the status notes. It hands the frame to the
 * painter and repaints only when the painter asks. Paint copies the painter's bytes into the
 * bitmap's pixel stream and invalidates it.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Rectangle = Microsoft.UI.Xaml.Shapes.Rectangle;
using Windows.Storage.Streams;
using PribeZa.NativeBridge;

namespace PribeZa;

/// <summary>
/// ノイズキャンセラーの点検図。
/// <para>
/// 入力・出力・雑音推定の3本を対数周波数軸・dB軸で塗る。
/// 表示中だけ話者音声監視の周期で<see cref="Microsoft.UI.Xaml.Media.Imaging.WriteableBitmap"/>を
/// 塗り直す。塗る処理はXamlを知らない<see cref="NoiseSpectrumPainter"/>へ分けた。
/// </para>
/// </summary>
internal sealed class NoiseSpectrumView
{
    // 点検図の高さ
    private const double PlotHeight = 170d;

    /// <summary>bitmapの物理px上限。</summary>
    private const int MaxPixelWidth = 1600;
    private const int MaxPixelHeight = 600;

    private readonly Border host;
    private readonly Image image;
    private readonly Canvas labels;      // 軸の目盛り文字を置く
    private readonly TextBlock message;
    private readonly Border offLabel;
    /// <summary>
    /// The note text now shown; each tick compares against it so Text and Visibility are set only
    /// when the note changes.
    /// </summary>
    private string shownNote;
    /// <summary>
    /// True while the off badge is shown; it starts false, so the first tick with the canceller
    /// disabled shows the badge.
    /// </summary>
    private bool offShown;

    private WriteableBitmap bitmap;
    private Stream pixelStream;
    private int pixelWidth;
    private int pixelHeight;
    private byte[] pixels = Array.Empty<byte>();
    private float pixelScale = 1f;   // XamlRootのRasterizationScale。線の太さへ掛ける
    private readonly NoiseSpectrumPainter painter = new();
    private uint lastSequence;        // 最後に受け取ったsequence

    // 受取用の配列は毎周期作らず使い回す
    private readonly float[] centerHz = new float[NoiseSpectrumPainter.Bands];
    private readonly float[] inputDb = new float[NoiseSpectrumPainter.Bands];
    private readonly float[] outputDb = new float[NoiseSpectrumPainter.Bands];
    private readonly float[] noiseDb = new float[NoiseSpectrumPainter.Bands];

    public NoiseSpectrumView()
    {
        image = new Image { Stretch = Microsoft.UI.Xaml.Media.Stretch.Fill, IsHitTestVisible = false };
        labels = new Canvas { IsHitTestVisible = false };
        message = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(16, 0, 16, 0),
            Foreground = (Brush)ChartPalette.InstrumentBrush(ChartRole.TextMuted),
            Visibility = Visibility.Collapsed,
        }.WithRole(TextRole.Caption);

        // キャンセラーが無効な間だけ出す小さな印
        offLabel = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Background = ThemeBrushes.Follow("MeterBackgroundBrush"),
            CornerRadius = UiStyles.ControlCorner,
            Padding = new Thickness(10, 3, 10, 4),
            Visibility = Visibility.Collapsed,
            Child = new TextBlock { Text = "ノイズキャンセラー：オフ", FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)ChartPalette.InstrumentBrush(ChartRole.Text) }.WithRole(TextRole.Body),
        };
        var noteRow = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center, Spacing = 4,
            IsHitTestVisible = false, Children = { offLabel, message },
        };

        host = new Border
        {
            Background = ThemeBrushes.Follow("MeterBackgroundBrush"),
            CornerRadius = UiStyles.OverlayCorner,
            Height = PlotHeight,
            Child = new Grid { Children = { image, labels, noteRow } },
        };
        // Each size change recomputes the pixel size and repaints; the bitmap is kept when the
        // pixel size is unchanged.
        host.SizeChanged += (_, _) => RebuildSurface();   // 大きさが変わったら絵を作り直す

        // 凡例 - 線3本と半透明の四角1つ
        var legend = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
        // Legend roles match the colours Paint passes to the painter: TextMuted for input, Series1
        // for output, Series5 for removed, Series3 for noise.
        legend.Children.Add(LegendItem("処理前", ChartRole.TextMuted, line: true));
        legend.Children.Add(LegendItem("処理後", ChartRole.Series1, line: true));
        legend.Children.Add(LegendItem("削った分", ChartRole.Series5, line: false));
        legend.Children.Add(LegendItem("推定した雑音", ChartRole.Series3, line: true, dashed: true));
        Root = new StackPanel { Spacing = 4, Children = { host, legend } };
    }

    public FrameworkElement Root { get; }

    private static StackPanel LegendItem(string text, ChartRole role, bool line, bool dashed = false)
    {
        var brush = ChartPalette.Brush(role);
        FrameworkElement swatch = line
            ? new Line { X1 = 0, Y1 = 6, X2 = 16, Y2 = 6,
                         Stroke = brush, StrokeThickness = 2, StrokeDashArray = dashed ? new() { 2, 1.5 } : null,
                         Width = 16, Height = 12 }
            : new Rectangle { Width = 16, Height = 10, Fill = brush, Opacity = 0.6, RadiusX = 2, RadiusY = 2 };
        swatch.VerticalAlignment = VerticalAlignment.Center;
        return new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 5,
            Children =
            {
                swatch,
                new TextBlock { Text = text, Opacity = 0.85, VerticalAlignment = VerticalAlignment.Center }
                    .WithRole(TextRole.Caption),
            },
        };
    }

    private void RebuildSurface()
    {
        double viewWidth = host.ActualWidth;
        double viewHeight = host.ActualHeight;
        // Before layout the host has no size, so nothing is built and Paint does nothing until a
        // real size arrives.
        if (viewWidth < 2 || viewHeight < 2) return;

        float uiScale = (float)(host.XamlRoot?.RasterizationScale ?? 1);
        // Pixel size follows the display scale and is clamped. A 500 × 170 host at scale 1.5 gives
        // 750 × 255 pixels, while an 1800-wide host at scale 1 is held to 1600 and the image
        // stretches it.
        int widthPx = Math.Clamp((int)Math.Round(viewWidth * uiScale), 2, MaxPixelWidth);
        int heightPx = Math.Clamp((int)Math.Round(viewHeight * uiScale), 2, MaxPixelHeight);

        // The pixel array, bitmap and stream are replaced together so their sizes agree;
        // pixelScale is taken in the same pass.
        if (widthPx != pixelWidth || heightPx != pixelHeight || bitmap is null)
        {
            pixelWidth = widthPx;
            pixelHeight = heightPx;
            pixelScale = uiScale;
            pixels = new byte[widthPx * heightPx * 4]; // BGRA8 premultiplied
            bitmap = new WriteableBitmap(widthPx, heightPx);
            pixelStream = bitmap.PixelBuffer.AsStream(); // bitmapを作り直す時だけ1回
            image.Source = bitmap;
        }

        RebuildLabels(viewWidth, viewHeight);
        Paint();
    }

    /// <summary>格子線に合わせて軸の目盛り文字を置く。</summary>
    private void RebuildLabels(double w, double h)
    {
        labels.Children.Clear();
        var brush = (Brush)ChartPalette.InstrumentBrush(ChartRole.TextMuted);

        foreach (int hz in NoiseSpectrumPainter.GridHz)
        {
            // 狭い時は100・1k・10kだけ残す
            if (hz is not 100 and not 1000 and not 10000 && w < 360) continue;
            // Integer division turns 2000 into 2k and 5000 into 5k.
            var text = new TextBlock { Text = hz >= 1000 ? $"{hz / 1000}k" : $"{hz}", FontSize = 11, Foreground = brush };
            Canvas.SetLeft(text, painter.XOfHz(hz) * w + 3);
            Canvas.SetTop(text, h - 15);
            labels.Children.Add(text);
        }

        // dB軸 - 左端に置く
        foreach (int db in NoiseSpectrumPainter.GridDb)
        {
            var text = new TextBlock { Text = $"{db} dB", FontSize = 11, Foreground = brush };
            Canvas.SetLeft(text, 4);
            // Raised 14 DIP so the text sits above its line: at height 170, -20 dB goes to 17 - 14
            // = 3.
            Canvas.SetTop(text, NoiseSpectrumPainter.YOfDb(db) * h - 14);
            labels.Children.Add(text);
        }
    }

    /// <summary>話者音声監視の1周毎に呼ぶ。有効な受取で
    /// sequenceが前回と同じなら何もしない。</summary>
    public void Tick(NativeAudioCoreBridge? core, bool enabled)
    {
        // Without a core the read is skipped, valid stays false and seq keeps the last value.
        bool valid = false;
        uint seq = lastSequence;
        if (core is not null)
            valid = core.TryReadNoiseSpectrum(centerHz, inputDb, outputDb, noiseDb, out seq);

        // 有効・無効が変わった時だけオフの印を切り替える
        if (offShown == enabled)
        {
            // offShown equal to enabled means the badge disagrees with the state; flipping it
            // keeps the badge shown just while the canceller is disabled.
            offShown = !enabled;
            offLabel.Visibility = offShown ? Visibility.Visible : Visibility.Collapsed;
        }

        // The note depends only on whether a core exists; a core that returns invalid frames shows
        // no note.
        string? note = core is null ? "音声デバイスを開始すると出ます" : null;
        if (note != shownNote)
        {
            shownNote = note;
            message.Text = note ?? "";
            message.Visibility = note is null ? Visibility.Collapsed : Visibility.Visible;
        }

        // Only a valid frame with an unchanged sequence is skipped; invalid reads reach Update so
        // the curves fade toward the floor.
        if (valid && seq == lastSequence) return;   // 更新なし
        lastSequence = seq;
        // 有効でない受取もここを通し、絵を空の状態へ寄せる
        if (painter.Update(centerHz, inputDb, outputDb, noiseDb, valid))
            Paint();
    }

    private void Paint()
    {
        // Tick may call this before the first layout. Without a surface it returns without
        // painting, so the painter's painted flag is left unset.
        if (bitmap is null || pixelStream is null) return;
        var c = ChartPalette.Instrument;
        var colors = new NoiseSpectrumColors(Rgb(c.Grid), Rgb(c.TextMuted), Rgb(c.Series1), Rgb(c.Series5), Rgb(c.Series3));
        painter.Paint(pixels, pixelWidth, pixelHeight, colors, pixelScale);

        // 使い回すStreamへ先頭から書く
        pixelStream.Seek(0, SeekOrigin.Begin);
        // The seek is needed because the previous write left the shared stream at its end;
        // Invalidate then makes the bitmap show the new bytes.
        pixelStream.Write(pixels, 0, pixels.Length);
        // ピクセルを書いた後にInvalidate
        bitmap.Invalidate();
    }

    /// <summary>
    /// Alpha is dropped because the painter supplies its own alpha for each layer.
    /// </summary>
    private static NoiseSpectrumColor Rgb(Windows.UI.Color c) => new(c.R, c.G, c.B);
}
