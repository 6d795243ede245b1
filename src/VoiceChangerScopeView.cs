/*
 * Draws two live plots for the voice changer, a 64-band before/after spectrum and a scrolling
 * pitch history, and turns a tap on either plot into a saved clip. The owner calls Tick
 * repeatedly. Each call reads the native core's spectrum, status and pitch track, or, with no
 * core, the managed voice changer's status, which is appended into the same slot array. It then
 * updates the text readouts and repaints only what changed. Each plot's painter fills a byte
 * buffer, and Flush copies that buffer into a WriteableBitmap that Rebuild resizes on layout
 * changes. Record works from the core and enabled flag cached by the latest Tick, saves on a
 * worker thread, and returns to the UI thread through the dispatcher queue; TogglePlayback then
 * plays the saved output.wav through NAudio.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using PribeZa.NativeBridge;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;

#nullable enable

namespace PribeZa;

/// <summary>
/// ボイスチェンジャーまわりのグラフ。上段は「スペクトル」(変える前 / 変えた後)、
/// 下段は推定した「音程」の直前 5 秒の履歴 (色は推定の確かさ)。
/// グラフを押すと、直前 5 秒の音と推定の様子を記録する。
/// </summary>
internal sealed class VoiceChangerScopeView
{
    private const double PlotHeight = 150;
    private const double PitchPlotHeight = 112;
    private const int MaxPixelWidth = 1600;
    private const int MaxPixelHeight = 600;
    /// <summary>
    /// Number of Tick calls that the last positive pitch stays on screen after the reading drops to
    /// zero while processing.
    /// </summary>
    private const int PitchHoldTicks = 6;
    /// <summary>
    /// FormatConfidence judges only the newest this-many slots of the pitch track.
    /// </summary>
    private const int ConfidenceWindowSlots = 30;

    /// <summary>
    /// Length of every pitch-slot array in this class, and the upper clamp on how many slots one
    /// managed tick may append.
    /// </summary>
    private const int TrackCapacity = 512;
    // 5 秒ぶん (48kHz で 288,000 フレーム)。
    private const int ClipCapacityFrames = 288000;

    private const string PlayLabel = "再生する";
    private const string StopLabel = "再生をとめる";
    private const string RecordHint = "グラフを押すと、直前 5 秒の音と推定の様子を記録します (調査用)";

    public Func<IReadOnlyDictionary<string, object>>? SettingsProvider { get; set; }

    public FrameworkElement Root { get; }

    private readonly Border host;
    private readonly Image image;
    private readonly Canvas labels;
    private readonly TextBlock message;
    private readonly Border offLabel;
    private readonly TextBlock pitchText;
    private readonly TextBlock statusText;
    private readonly Border pitchHost;
    private readonly Image pitchImage;
    private readonly Canvas pitchLabels;
    private readonly TextBlock recordText;
    private readonly HyperlinkButton openFolder;
    private readonly HyperlinkButton playButton;
    private readonly VoiceChangerScopePainter painter = new VoiceChangerScopePainter();
    private readonly VoiceChangerPitchPainter pitchPainter = new VoiceChangerPitchPainter();
    /// <summary>
    /// Filled in place by TryReadVoiceChangerScope on each Tick and handed to painter.Update; these
    /// arrays are never reallocated.
    /// </summary>
    private readonly float[] centerHz = new float[64];
    private readonly float[] beforeDb = new float[64];
    private readonly float[] afterDb = new float[64];
    /// <summary>
    /// Shared by the native path, which overwrites it per read, and the managed path, which scrolls
    /// it; managedSlots counts the valid entries only in the managed case.
    /// </summary>
    private readonly VoiceChangerPitchSlot[] trackSlots = new VoiceChangerPitchSlot[TrackCapacity];
    private readonly Surface spectrumSurface = new Surface();
    private readonly Surface pitchSurface = new Surface();
    private string? shownNote;
    private bool offShown;
    /// <summary>
    /// Sequence number of the spectrum frame last given to the painter; an unchanged number means
    /// the frame is skipped.
    /// </summary>
    private uint lastSequence;
    /// <summary>
    /// Starts at -1 so the first native track read always counts as new, and is set back to -1
    /// whenever the pitch history is cleared.
    /// </summary>
    private long lastTrackEnd = -1;
    private uint lastTrackEpoch;
    private float heldPitchHz;
    private int managedSlots;
    /// <summary>
    /// Environment.TickCount64 at the last managed append, used to turn elapsed milliseconds into a
    /// slot count.
    /// </summary>
    private long managedTrackMs;
    private int pitchHoldLeft;
    private string shownPitch = "";
    private string shownStatus = "";
    private bool lastEnabled;
    /// <summary>
    /// Cached by Tick because Record runs from a tap between ticks and needs the latest core and
    /// enabled state.
    /// </summary>
    private NativeAudioCoreBridge? lastCore;
    /// <summary>
    /// True from the start of a save until the UI-thread callback finishes, so repeated taps do not
    /// start overlapping saves.
    /// </summary>
    private bool recording;
    /// <summary>
    /// Most recent successful record folder; it is kept when a later attempt fails, so the folder
    /// and play buttons stay usable.
    /// </summary>
    private string? lastRecordDir;
    /// <summary>
    /// A non-null player means playback is running; TogglePlayback uses this as its on/off state.
    /// </summary>
    private WaveOutEvent? clipPlayer;
    private WaveFileReader? clipReader;

    public VoiceChangerScopeView()
    {
        image = new Image { Stretch = Stretch.Fill, IsHitTestVisible = false };
        labels = new Canvas { IsHitTestVisible = false };
        message = UiStyles.WithRole(new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(16, 0, 16, 0),
            Foreground = ChartPalette.InstrumentBrush(ChartRole.TextMuted),
            Visibility = Visibility.Collapsed,
        }, TextRole.Caption);
        offLabel = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Background = ThemeBrushes.Follow("MeterBackgroundBrush"),
            CornerRadius = UiStyles.ControlCorner,
            Padding = new Thickness(10, 3, 10, 4),
            Visibility = Visibility.Collapsed,
            Child = UiStyles.WithRole(new TextBlock
            {
                Text = "ボイスチェンジャー：オフ",
                FontWeight = FontWeights.SemiBold,
                Foreground = ChartPalette.InstrumentBrush(ChartRole.Text),
            }, TextRole.Body),
        };
        var chrome = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 4,
            IsHitTestVisible = false,
            Children = { offLabel, message },
        };
        pitchText = UiStyles.WithRole(new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 6, 10, 0),
            IsHitTestVisible = false,
        }, TextRole.Body);
        pitchText.FontFamily = AppFonts.XamlFontFamily(FontRole.Monospace);
        pitchText.Foreground = ChartPalette.InstrumentBrush(ChartRole.Text);
        host = new Border
        {
            Background = ThemeBrushes.Follow("MeterBackgroundBrush"),
            CornerRadius = UiStyles.OverlayCorner,
            Height = PlotHeight,
            Child = new Grid { Children = { image, labels, chrome, pitchText } },
        };
        // Any layout size change reallocates the bitmaps as needed and repaints both plots.
        host.SizeChanged += (_, _) => RebuildSurfaces();
        // Both plots record on tap; the tooltips below say so.
        host.Tapped += (_, _) => Record();
        ToolTipService.SetToolTip(host, "押すと直前 5 秒の音と推定の様子を記録します");

        // 凡例は 1 つの行にまとめる。それぞれのグラフの。
        var panelLegend = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
        panelLegend.Children.Add(LegendItem("変える前 (入力)", ChartRole.Series3, dashed: false));
        panelLegend.Children.Add(LegendItem("変えた後 (出力)", ChartRole.Series1, dashed: false));
        panelLegend.Children.Add(LegendItem("推定した音程", ChartRole.TextMuted, dashed: true));

        pitchImage = new Image { Stretch = Stretch.Fill, IsHitTestVisible = false };
        pitchLabels = new Canvas { IsHitTestVisible = false };
        pitchHost = new Border
        {
            Background = ThemeBrushes.Follow("MeterBackgroundBrush"),
            CornerRadius = UiStyles.OverlayCorner,
            Height = PitchPlotHeight,
            Margin = new Thickness(0, 4, 0, 0),
            Child = new Grid { Children = { pitchImage, pitchLabels } },
        };
        pitchHost.SizeChanged += (_, _) => RebuildSurfaces();
        pitchHost.Tapped += (_, _) => Record();
        ToolTipService.SetToolTip(pitchHost, "押すと直前 5 秒の音と推定の様子を記録します");

        var pitchLegend = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
        pitchLegend.Children.Add(GradientLegend("推定 確か → 怪しい"));
        pitchLegend.Children.Add(LegendItem("PSOLA で変えた", ChartRole.Series1, dashed: false));
        pitchLegend.Children.Add(LegendItem("子音として描いた", ChartRole.TextMuted, dashed: false));

        statusText = UiStyles.WithRole(new TextBlock
        {
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
        }, TextRole.Caption);
        statusText.FontFamily = AppFonts.XamlFontFamily(FontRole.Monospace);

        // 記録のしるしと、記録したフォルダを開く・鳴らすボタン。
        recordText = UiStyles.WithRole(new TextBlock
        {
            Text = RecordHint,
            Opacity = 0.75,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        }, TextRole.Caption);
        openFolder = new HyperlinkButton
        {
            Content = "フォルダを開く",
            Padding = new Thickness(4, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed,
        };
        openFolder.Click += (_, _) => OpenRecordFolder();

        playButton = new HyperlinkButton
        {
            Content = PlayLabel,
            Padding = new Thickness(4, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed,
        };
        ToolTipService.SetToolTip(playButton,
            "記録した「変えた後」の音を、この PC の既定の出力で鳴らします。ルームと配信には流れません");
        playButton.Click += (_, _) => TogglePlayback();

        var recordRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { recordText, openFolder, playButton },
        };
        var root = new StackPanel
        {
            Spacing = 4,
            Children = { host, panelLegend, pitchHost, pitchLegend, statusText, recordRow },
        };
        // Releases any playing clip when the view leaves the tree, so the audio device is not held
        // after the page closes.
        root.Unloaded += (_, _) => StopPlayback();
        Root = root;
    }

    /// <summary>
    /// Legend entry made of a 16×12 line swatch in the role's colour next to a caption; a dashed
    /// swatch uses a 2-on, 1.5-off pattern.
    /// </summary>
    private static StackPanel LegendItem(string text, ChartRole role, bool dashed)
    {
        var swatch = new Line
        {
            X1 = 0,
            Y1 = 6,
            X2 = 16,
            Y2 = 6,
            Stroke = ChartPalette.Brush(role),
            StrokeThickness = 2,
            StrokeDashArray = dashed ? new DoubleCollection { 2, 1.5 } : null,
            Width = 16,
            Height = 12,
            VerticalAlignment = VerticalAlignment.Center,
        };
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            Children =
            {
                swatch,
                UiStyles.WithRole(new TextBlock
                {
                    Text = text,
                    Opacity = 0.85,
                    VerticalAlignment = VerticalAlignment.Center,
                }, TextRole.Caption),
            },
        };
    }

    // 推定の色に合わせて 確か → 怪しい の帯になる見本片
    private static StackPanel GradientLegend(string text)
    {
        var colors = ChartPalette.Current;
        var swatch = new Rectangle
        {
            Width = 28,
            Height = 6,
            RadiusX = 2,
            RadiusY = 2,
            VerticalAlignment = VerticalAlignment.Center,
        };
        swatch.Fill = new LinearGradientBrush
        {
            StartPoint = new Windows.Foundation.Point(0, 0.5),
            EndPoint = new Windows.Foundation.Point(1, 0.5),
            GradientStops =
            {
                new GradientStop { Color = colors.Good, Offset = 0 },
                new GradientStop { Color = colors.Warn, Offset = 0.5 },
                new GradientStop { Color = colors.Bad, Offset = 1 },
            },
        };
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            Children =
            {
                swatch,
                UiStyles.WithRole(new TextBlock
                {
                    Text = text,
                    Opacity = 0.85,
                    VerticalAlignment = VerticalAlignment.Center,
                }, TextRole.Caption),
            },
        };
    }

    /// <summary>
    /// Labels are rebuilt only for a plot that is large enough to draw; both Paint calls return
    /// early on a plot that has no bitmap yet.
    /// </summary>
    private void RebuildSurfaces()
    {
        if (Rebuild(host, image, spectrumSurface))
        {
            RebuildLabels(host.ActualWidth, host.ActualHeight);
        }

        if (Rebuild(pitchHost, pitchImage, pitchSurface))
        {
            RebuildPitchLabels(pitchHost.ActualWidth, pitchHost.ActualHeight);
        }

        Paint();
        PaintPitch();
    }

    /// <summary>
    /// Returns false when the host is under 2 DIPs either way, which also covers the zero size
    /// before the first layout.
    /// </summary>
    private static bool Rebuild(Border owner, Image target, Surface s)
    {
        double w = owner.ActualWidth;
        double h = owner.ActualHeight;
        if (w < 2 || h < 2)
        {
            return false;
        }

        float scale = (float)(owner.XamlRoot?.RasterizationScale ?? 1);
        // Pixel size is DIP size times the rasterization scale, clamped; for example 800×150 DIPs
        // at scale 1.5 gives 1200×225, and 1400 DIPs wide at scale 1.5 is capped at 1600.
        int pw = Math.Clamp((int)Math.Round(w * scale), 2, MaxPixelWidth);
        int ph = Math.Clamp((int)Math.Round(h * scale), 2, MaxPixelHeight);
        // A new buffer, bitmap and stream are created only when the pixel size changes or on first
        // use; otherwise the existing surface is reused.
        if (pw != s.Width || ph != s.Height || s.Bitmap is null)
        {
            s.Width = pw;
            s.Height = ph;
            s.Scale = scale;
            // 4 bytes per pixel, matching the WriteableBitmap pixel buffer that Flush copies this
            // array into.
            s.Pixels = new byte[pw * ph * 4];
            s.Bitmap = new WriteableBitmap(pw, ph);
            s.Stream = s.Bitmap.PixelBuffer.AsStream();
            target.Source = s.Bitmap;
        }

        return true;
    }

    /// <summary>
    /// Positions come from the painter's own mapping, so the labels line up with the grid it draws;
    /// XOfHz and YOfDb return fractions of the plot size.
    /// </summary>
    private void RebuildLabels(double w, double h)
    {
        labels.Children.Clear();
        var muted = ChartPalette.InstrumentBrush(ChartRole.TextMuted);
        ReadOnlySpan<int> freqs = VoiceChangerScopePainter.GridHz;
        for (int k = 0; k < freqs.Length; k++)
        {
            int f = freqs[k];
            // On hosts narrower than 360 DIPs, only the 100, 1000 and 10000 Hz gridlines get
            // labels, to keep them from overlapping.
            if (w < 360 && f is not (100 or 1000 or 10000))
            {
                continue;
            }

            // Integer division: 1000 is shown as "1k" and 10000 as "10k".
            var tb = new TextBlock
            {
                Text = f >= 1000 ? $"{f / 1000}k" : $"{f}",
                FontSize = 11,
                Foreground = muted,
            };
            Canvas.SetLeft(tb, painter.XOfHz(f) * w + 3);
            Canvas.SetTop(tb, h - 15);
            labels.Children.Add(tb);
        }

        ReadOnlySpan<int> dbs = VoiceChangerScopePainter.GridDb;
        for (int i = 0; i < dbs.Length; i++)
        {
            int db = dbs[i];
            var tb = new TextBlock { Text = $"{db} dB", FontSize = 11, Foreground = muted };
            Canvas.SetLeft(tb, 4);
            Canvas.SetTop(tb, VoiceChangerScopePainter.YOfDb(db) * h - 14);
            labels.Children.Add(tb);
        }
    }

    /// <summary>
    /// Pitch labels map over the height minus a 6-DIP bottom strip, and the time captions at each
    /// end sit just above that strip.
    /// </summary>
    private void RebuildPitchLabels(double w, double h)
    {
        pitchLabels.Children.Clear();
        var muted = ChartPalette.InstrumentBrush(ChartRole.TextMuted);
        const double bottomReserve = 6;
        ReadOnlySpan<double> hz = VoiceChangerPitchPainter.GridHz;
        ReadOnlySpan<string> names = VoiceChangerPitchPainter.GridNames;
        for (int i = 0; i < hz.Length; i++)
        {
            var tb = new TextBlock { Text = names[i], FontSize = 11, Foreground = muted };
            Canvas.SetLeft(tb, 4);
            Canvas.SetTop(tb, VoiceChangerPitchPainter.YOfHz(hz[i]) * (h - bottomReserve) - 14);
            pitchLabels.Children.Add(tb);
        }

        var left = new TextBlock
        {
            Text = "5 秒前",
            FontSize = 11,
            Foreground = muted,
        };
        Canvas.SetLeft(left, 30);
        Canvas.SetTop(left, h - bottomReserve - 15);
        pitchLabels.Children.Add(left);

        var right = new TextBlock { Text = "今", FontSize = 11, Foreground = muted };
        Canvas.SetLeft(right, w - 18);
        Canvas.SetTop(right, h - bottomReserve - 15);
        pitchLabels.Children.Add(right);
    }

    /// <summary>
    /// Called once per refresh. It reads the state, updates the off badge and note, holds the pitch
    /// readout, refreshes the pitch track, then updates the texts and spectrum; a repaint happens
    /// only when something reports a change.
    /// </summary>
    public void Tick(NativeAudioCoreBridge? core, bool enabled, float pitchSemitones)
    {
        lastCore = core;
        lastEnabled = enabled;
        bool available = false;
        bool hasFrame = false;
        // If no core answers, sequence keeps its previous value; hasFrame stays false, so the
        // spectrum painter is still told there is no frame.
        uint sequence = lastSequence;
        VoiceChangerScopeStatus status = default;
        if (core is not null)
        {
            available = core.TryReadVoiceChangerScope(centerHz, beforeDb, afterDb, out status, out sequence, out hasFrame);
        }
        else
        {
            // With no native core, only the managed voice changer's status is available; no
            // spectrum bands are read, so the band arrays keep their last contents.
            available = TryReadManagedStatus(out status);
        }

        // The badge is touched only when its state flips: it shows when the changer is disabled
        // and hides when it is enabled.
        if (offShown == enabled)
        {
            offShown = !enabled;
            offLabel.Visibility = offShown ? Visibility.Visible : Visibility.Collapsed;
        }

        // With no core, the note depends on whether the managed status is available; with a core,
        // a note appears only when the core cannot supply the scope, and null hides the message.
        string? note = core is null
            ? available ? "ネイティブコアが無いので音程だけを出します" : "音声デバイスを開始すると出ます"
            : !available ? "このネイティブコアの版では表示できません" : null;
        if (note != shownNote)
        {
            shownNote = note;
            message.Text = note ?? "";
            message.Visibility = note is null ? Visibility.Collapsed : Visibility.Visible;
        }

        // A negative PitchHz counts as not processing, while zero means processing with no pitch
        // found.
        bool processing = enabled && available && status.PitchHz >= 0;
        // A positive pitch reloads the hold; after zero readings it survives PitchHoldTicks (6)
        // more ticks, so a pitch seen on tick 1 and zero on ticks 2 to 7 is cleared on tick 7.
        if (processing && status.PitchHz > 0)
        {
            heldPitchHz = status.PitchHz;
            pitchHoldLeft = PitchHoldTicks;
        }
        else if (pitchHoldLeft > 0)
        {
            pitchHoldLeft--;
            if (pitchHoldLeft == 0)
            {
                heldPitchHz = 0;
            }
        }

        // When processing stops, the held pitch is cleared at once rather than left to count down.
        if (!processing)
        {
            heldPitchHz = 0;
            pitchHoldLeft = 0;
        }

        // With no held pitch, the output is 0, and the painter and text both treat 0 as no pitch.
        float outHz = OutputPitchHz(heldPitchHz, pitchSemitones);
        bool dirty = painter.SetPitch(heldPitchHz, outHz);
        string confidence = "";
        // Native path: the track is repainted only when its end frame or epoch has moved, so an
        // unchanged track costs one read and no repaint.
        if (processing && core is not null && core.TryReadVoiceChangerPitchTrack(trackSlots, out VoiceChangerPitchTrackInfo track))
        {
            if (track.EndFrame != lastTrackEnd || track.Epoch != lastTrackEpoch)
            {
                lastTrackEnd = track.EndFrame;
                lastTrackEpoch = track.Epoch;
                pitchPainter.Update(trackSlots.AsSpan(0, track.Slots));
                PaintPitch();
            }

            // The confidence text needs tracker state from the core; without it, a fixed notice is
            // shown in its place.
            confidence = track.StateAvailable ? FormatConfidence(pitchPainter) : "推定 取得不可 (DLL が古い)";
        }
        else if (processing && core is null)
        {
            // Managed path: one or more slots are appended from the current status every tick, so
            // the history scrolls and is repainted on every tick.
            AppendManagedSlots(in status);
            pitchPainter.Update(trackSlots.AsSpan(0, managedSlots));
            PaintPitch();
        }
        else if (!processing && pitchPainter.Count > 0)
        {
            managedSlots = 0;
            pitchPainter.Clear();
            lastTrackEnd = -1;
            PaintPitch();
        }

        SetText(pitchText, ref shownPitch, FormatPitch(heldPitchHz, outHz));
        SetText(statusText, ref shownStatus, FormatStatus(processing, in status, confidence));
        // The spectrum is updated when no frame exists (so it can clear) or when a new frame
        // sequence arrives; a repeated sequence leaves the painter alone.
        if (!hasFrame || sequence != lastSequence)
        {
            lastSequence = sequence;
            dirty |= painter.Update(centerHz, beforeDb, afterDb, hasFrame && enabled);
        }

        if (dirty)
        {
            Paint();
        }
    }

    /// <summary>
    /// Writing Text only on change avoids redundant layout work each tick.
    /// </summary>
    private static void SetText(TextBlock block, ref string shown, string text)
    {
        if (text == shown)
        {
            return;
        }

        shown = text;
        block.Text = text;
    }

    /// <summary>
    /// Lays the managed readout into the track: one slot per 10 ms since the last tick (the native
    /// track's 500 slots over 5 s), the oldest dropping off the front, with no tracker state.
    /// </summary>
    private void AppendManagedSlots(in VoiceChangerScopeStatus status)
    {
        long now = Environment.TickCount64;
        // The first slot after an empty track adds 1; after that, elapsed ms ÷ 10, clamped to 1 to
        // 512. For example, 35 ms adds 3 slots, and a gap longer than 5.12 s adds 512 and keeps
        // nothing.
        int add = managedSlots == 0 ? 1 : (int)Math.Clamp((now - managedTrackMs) / 10, 1, trackSlots.Length);
        managedTrackMs = now;
        // With 512 valid slots and 3 added, keep is 509: slots 3 to 511 move down to 0 to 508, and
        // the new reading fills 509 to 511.
        int keep = Math.Min(managedSlots, trackSlots.Length - add);
        Array.Copy(trackSlots, managedSlots - keep, trackSlots, 0, keep);
        // Every added slot repeats the current reading, with confidence -1 and no origin, so the
        // managed track has no confidence for FormatConfidence to report.
        Array.Fill(trackSlots, new VoiceChangerPitchSlot(status.PitchHz, -1f, 0f, (byte)status.Activity,
            VoiceChangerPitchSlot.OriginNone, 0, 0), keep, add);
        managedSlots = keep + add;
    }

    /// <summary>
    /// Without the native audio core, the managed voice changer's own readout (pitch, activity,
    /// latency); levels read as none. False while it is not processing.
    /// </summary>
    internal static bool TryReadManagedStatus(out VoiceChangerScopeStatus status)
    {
        // Input and output levels are fixed at -200 dB, which FormatStatus treats as below its
        // -150 cutoff and shows as a dash.
        bool active = MicVoiceChanger.IsActive;
        status = new VoiceChangerScopeStatus(MicVoiceChanger.LastActivity, MicVoiceChanger.LastPitchHz,
            MicVoiceChanger.LatencySamples, AppSetting.Instance.asioSetting.sampleRate, -200f, -200f);
        return active;
    }

    /// <summary>
    /// Shifts by equal-tempered semitones; for example, 200 Hz at +12 gives 400 Hz and at +7 gives
    /// about 299.7 Hz. A non-positive input gives 0.
    /// </summary>
    internal static float OutputPitchHz(float inHz, float pitchSemitones)
        => inHz > 0 ? inHz * MathF.Pow(2f, pitchSemitones / 12f) : 0f;

    internal static string FormatPitch(float inHz, float outHz)
    {
        // Only the input decides whether a pitch is shown; the output name lookup's result is
        // ignored because the output is derived from a valid input.
        if (!VoiceChangerScopePainter.TryNoteName(inHz, out string? inName, out int inCents))
        {
            return "音程 —";
        }

        VoiceChangerScopePainter.TryNoteName(outHz, out string? outName, out int outCents);
        // Fixed widths keep the readout from jittering in the monospace font; cents print as +n,
        // -n or ±0.
        return $"{inHz,5:0} Hz {inName,-3}{inCents,4:+0;-0;±0}¢  →  " +
               $"{outHz,5:0} Hz {outName,-3}{outCents,4:+0;-0;±0}¢";
    }

    /// <summary>
    /// Reports the lowest confidence among the newest 30 slots, skipping negative values, so one
    /// doubtful slot in that window sets the label.
    /// </summary>
    internal static string FormatConfidence(VoiceChangerPitchPainter p)
    {
        float lowest = float.NaN;
        for (int i = Math.Max(0, p.Count - ConfidenceWindowSlots); i < p.Count; i++)
        {
            float c = p.ConfidenceAt(i);
            if (!(c < 0))
            {
                lowest = float.IsNaN(lowest) ? c : MathF.Min(lowest, c);
            }
        }

        if (float.IsNaN(lowest))
        {
            return "推定 —";
        }

        // The worst value is both judged into a label and printed to two decimals.
        return $"推定 {VoiceChangerPitchConfidence.Label(VoiceChangerPitchConfidence.Judge(lowest))} {lowest:0.00}";
    }

    internal static string FormatStatus(bool processing, in VoiceChangerScopeStatus s, string confidence = "")
    {
        if (!processing)
        {
            return "加工していません";
        }

        // Activity codes 1 and 2 have their own labels; 0 and any other code fall to the third.
        string activity = s.Activity switch
        {
            1 => "無声",
            2 => "有声",
            _ => "無音",
        };
        // Latency in ms is frames × 1000 ÷ rate; for example, 480 frames at 48000 Hz shows 10 ms.
        // A zero rate or zero frames shows a dash.
        string latency = s.SampleRate > 0 && s.LatencyFrames > 0
            ? $"遅れ {1000.0 * s.LatencyFrames / s.SampleRate:0}ms"
            : "遅れ —";
        // The output level is printed only when the input level clears -150 dB; otherwise the
        // whole level field is a dash.
        string level = s.InputRmsDb > -150
            ? $"音量 {s.InputRmsDb:0}→{(s.OutputRmsDb > -150 ? s.OutputRmsDb.ToString("0") : "—")}dB"
            : "音量 —";
        string line = "判定 " + activity;
        if (confidence.Length > 0)
        {
            line += "  " + confidence;
        }

        return $"{line}  {latency}  {level}";
    }

    /// <summary>
    /// Reads the pitch track and the audio clip synchronously on the UI thread into new arrays,
    /// then writes them to disk on the thread pool so the UI stays responsive during file work.
    /// </summary>
    private void Record()
    {
        if (recording)
        {
            return;
        }

        // Uses the state from the last Tick. The two messages separate the case where the managed
        // changer is running from the case where nothing is running at all.
        NativeAudioCoreBridge? core = lastCore;
        if (core is null || !lastEnabled)
        {
            // The managed core keeps no clip of the audio, so it has nothing to record.
            ShowRecord(core is null && lastEnabled && MicVoiceChanger.IsActive
                ? "記録はネイティブコアでだけできます (代わりの処理は音を残しません)"
                : "ボイスチェンジャーが動いている間だけ記録できます", null);
            return;
        }

        // Fresh arrays rather than trackSlots, because the background save still reads them after
        // later ticks have overwritten the shared buffer.
        var slots = new VoiceChangerPitchSlot[TrackCapacity];
        var pre = new float[ClipCapacityFrames];
        var post = new float[ClipCapacityFrames];
        if (!core.TryReadVoiceChangerPitchTrack(slots, out VoiceChangerPitchTrackInfo track)
            || !core.TryReadVoiceChangerClip(pre, post, out VoiceChangerClipInfo clip))
        {
            ShowRecord("このネイティブコアの版では記録できません", null);
            return;
        }

        // A missing rate falls back to 48000; fewer than half a second of frames (24000 at 48 kHz)
        // is refused as too little to record.
        int sampleRate = clip.SampleRate > 0 ? clip.SampleRate : 48000;
        if (clip.Frames < sampleRate / 2)
        {
            ShowRecord("記録できる音がまだたまっていません (ページを開いてから少し待ってください)", null);
            return;
        }

        // An exception from the settings callback does not stop recording; only the exception's
        // type name is saved in place of the settings.
        IReadOnlyDictionary<string, object> settings;
        try
        {
            settings = SettingsProvider?.Invoke() ?? new Dictionary<string, object>();
        }
        catch (Exception ex)
        {
            settings = new Dictionary<string, object> { ["settingsError"] = ex.GetType().Name };
        }

        // The flag is set before the worker starts, and only the dispatcher callback clears it.
        recording = true;
        StopPlayback();
        ShowRecord("記録しています…", null);
        // The timestamp and folder are taken on the UI thread before the worker runs.
        DateTime now = DateTime.Now;
        string folder = VoiceChangerClipLog.Directory(AppSetting.CurrentSettingDir);
        DispatcherQueue? queue = host.DispatcherQueue;
        Task.Run(() =>
        {
            string? dir = null;
            string? error = null;
            try
            {
                dir = VoiceChangerClipLog.Save(folder, now, pre, post, clip.Frames, in clip,
                    slots.AsSpan(0, track.Slots), in track, settings);
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }

            // The result goes back to the UI thread, because recording, the text and the buttons
            // belong to the view.
            queue?.TryEnqueue(() =>
            {
                recording = false;
                if (dir is not null)
                {
                    // The reported length is frames ÷ rate, capped at 5 s; for example, 120000
                    // frames at 48000 Hz shows 2.5 seconds.
                    double seconds = Math.Min(5, (double)clip.Frames / sampleRate);
                    ShowRecord($"記録しました: {System.IO.Path.GetFileName(dir)} ({seconds:0.0} 秒)", dir);
                    return;
                }

                ShowRecord("記録できませんでした: " + error, null);
            });
        });
    }

    private void ShowRecord(string text, string? dir)
    {
        recordText.Text = text;
        recordText.Opacity = 1;
        // A null dir keeps the earlier folder, so the open and play buttons show whenever any
        // record has succeeded.
        lastRecordDir = dir ?? lastRecordDir;
        openFolder.Visibility = lastRecordDir is not null ? Visibility.Visible : Visibility.Collapsed;
        playButton.Visibility = openFolder.Visibility;
    }

    /// <summary>
    /// Toggles: if a player exists, it is stopped; otherwise the last record's output.wav is played
    /// on the default output device.
    /// </summary>
    private void TogglePlayback()
    {
        if (clipPlayer is not null)
        {
            StopPlayback();
            return;
        }

        string? dir = lastRecordDir;
        if (dir is null)
        {
            return;
        }

        try
        {
            var reader = new WaveFileReader(System.IO.Path.Combine(dir, "output.wav"));
            var player = new WaveOutEvent { DesiredLatency = 150 };
            // The fields are set before Init and Play, so if either throws, the catch's
            // StopPlayback still disposes the reader and player.
            clipReader = reader;
            clipPlayer = player;
            DispatcherQueue? queue = host.DispatcherQueue;
            // PlaybackStopped is marshalled to the UI thread, and the reference check ignores an
            // event from a player that has already been replaced or stopped.
            player.PlaybackStopped += (_, _) =>
                queue?.TryEnqueue(() =>
                {
                    if (ReferenceEquals(clipPlayer, player))
                    {
                        StopPlayback();
                    }
                });
            player.Init(reader);
            player.Play();
            playButton.Content = StopLabel;
        }
        catch (Exception ex)
        {
            // Clears any half-opened player and resets the button label before showing the error.
            StopPlayback();
            recordText.Text = "再生できませんでした: " + ex.Message;
        }
    }

    /// <summary>
    /// Takes the objects and nulls the fields first, so a PlaybackStopped callback raised during
    /// Stop finds a different clipPlayer and does nothing.
    /// </summary>
    private void StopPlayback()
    {
        WaveOutEvent? player = clipPlayer;
        WaveFileReader? reader = clipReader;
        clipPlayer = null;
        clipReader = null;
        // Each step swallows its own exception, so a failure in Stop or Dispose still lets the
        // rest run and resets the label.
        try
        {
            player?.Stop();
        }
        catch
        {
        }

        try
        {
            player?.Dispose();
        }
        catch
        {
        }

        try
        {
            reader?.Dispose();
        }
        catch
        {
        }

        playButton.Content = PlayLabel;
    }

    private void OpenRecordFolder()
    {
        string? dir = lastRecordDir;
        if (dir is null)
        {
            return;
        }

        // The path is quoted so folders with spaces arrive as one argument; the returned process
        // is disposed right away and not waited on.
        try
        {
            using Process? process = Process.Start(new ProcessStartInfo("explorer.exe", '"' + dir + '"')
            {
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            recordText.Text = "フォルダを開けませんでした: " + ex.Message;
        }
    }

    /// <summary>
    /// Renders the spectrum into the CPU buffer with the current palette, then copies it to the
    /// bitmap; it does nothing until Rebuild has created the surface.
    /// </summary>
    private void Paint()
    {
        Surface s = spectrumSurface;
        if (s.Bitmap is null || s.Stream is null)
        {
            return;
        }

        ChartColors colors = ChartPalette.Instrument;
        var scopeColors = new VoiceChangerScopeColors(Rgb(colors.Grid), Rgb(colors.Series3), Rgb(colors.Series1));
        painter.Paint(s.Pixels, s.Width, s.Height, in scopeColors, s.Scale);
        Flush(s);
    }

    /// <summary>
    /// The same flow as Paint for the pitch plot; the confidence colours Good, Warn and Bad match
    /// the gradient legend.
    /// </summary>
    private void PaintPitch()
    {
        Surface s = pitchSurface;
        if (s.Bitmap is null || s.Stream is null)
        {
            return;
        }

        ChartColors colors = ChartPalette.Instrument;
        var pitchColors = new VoiceChangerPitchColors(
            Rgb(colors.Grid),
            Rgb(colors.Good),
            Rgb(colors.Warn),
            Rgb(colors.Bad),
            Rgb(colors.TextMuted),
            Rgb(colors.Series1),
            Rgb(colors.TextMuted));
        pitchPainter.Paint(s.Pixels, s.Width, s.Height, in pitchColors, s.Scale);
        Flush(s);
    }

    /// <summary>
    /// Rewinds the pixel stream and overwrites the whole bitmap buffer, then invalidates the bitmap
    /// so it redraws; both callers check Bitmap and Stream first.
    /// </summary>
    private static void Flush(Surface s)
    {
        s.Stream!.Seek(0, SeekOrigin.Begin);
        s.Stream.Write(s.Pixels, 0, s.Pixels.Length);
        s.Bitmap!.Invalidate();
    }

    /// <summary>
    /// Drops alpha; the painters take opaque RGB colours.
    /// </summary>
    private static NoiseSpectrumColor Rgb(Windows.UI.Color c)
    {
        return new NoiseSpectrumColor(c.R, c.G, c.B);
    }

    /// <summary>
    /// One plot's drawing target: the CPU pixel buffer the painters fill, the bitmap that displays
    /// it, the bitmap's pixel stream, and the size and scale they were built for.
    /// </summary>
    private sealed class Surface
    {
        public WriteableBitmap? Bitmap;
        public Stream? Stream;
        public int Width;
        public int Height;
        public byte[] Pixels = Array.Empty<byte>();
        public float Scale = 1f;
    }
}
