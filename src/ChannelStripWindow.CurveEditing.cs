/*
 * Draws and edits the channel strip's response graphs, sizes the window, and builds the
 * plugin-insert page. The limiter graph maps input dB to output dB on a centred square. GetLimPlot
 * sizes that square, RebuildLimiterGrid and RedrawLimiterCurve draw it, and the compressor and
 * limiter live dots are placed with the same mappings. The EQ curve's handles read and write band
 * frequency and gain on Strip() through GetHandleValue and SetHandleValue: a press sets dragBand,
 * each move applies the change live, and the release commits once. The plugin page binds its
 * controls to the insert settings chosen by PluginPoint and listens to PluginInsertService.Changed
 * until the window closes.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using WinRT.Interop;

namespace PribeZa;

public sealed partial class ChannelStripWindow : Window
{
    // コンプの検出値を曲線上の点で示す。無音・オフ時は隠す。
    private void UpdateCompLiveDot(float detectorDb)
    {
        // The dot is hidden at or below the graph floor and whenever the compressor is off, so no
        // point is shown for silence or a bypassed stage.
        if (detectorDb <= CompGraphMinDb || !Strip().compEnabled)
        {
            compLiveDot.Visibility = Visibility.Collapsed;
            return;
        }
        // GetCompPlot reports whether there is room to draw; with no usable plot area the dot
        // stays hidden instead of being placed on a degenerate square.
        if (!GetCompPlot(out var x0, out var y0, out var size))
        {
            compLiveDot.Visibility = Visibility.Collapsed;
            return;
        }
        compLiveDot.Visibility = Visibility.Visible;
        // Both coordinates subtract half the dot's size so the dot's centre, not its top-left
        // corner, sits on the (input, output) point of the curve.
        Canvas.SetLeft(compLiveDot, CompDbToX(detectorDb, x0, size) - compLiveDot.Width * 0.5);
        Canvas.SetTop(compLiveDot, CompDbToY(CompOutputDb(detectorDb), y0, size) - compLiveDot.Height * 0.5);
    }

    // ===== 一般リミッター (LIM) の静的曲線 =====
    //
    // 入力 dB が横軸、処理後の出力 dB が縦軸。ON では出力は min(入力, 天井)、
    // OFF では素通しの線をうっすら表示する。上側の点線は天井。
    // 48 dB 幅の窓で描く。

    private bool GetLimPlot(out double x0, out double y0, out double size)
    {
        // The plot is a square of side min(width, height) minus PageSidePadding, centred in
        // limHost. For example, a 300 × 200 host with a padding of 20 gives size 180, x0 60 and y0
        // 10. The method returns false when size is 1 px or less, and every caller then skips
        // drawing.
        double aw = limHost.ActualWidth, ah = limHost.ActualHeight;
        size = Math.Min(aw, ah) - PageSidePadding;
        x0 = (aw - size) * 0.5;
        y0 = (ah - size) * 0.5;
        return size > 1.0;
    }

    /// <summary>
    /// Input dB is clamped into the graph range and scaled by a fixed 48 dB span, so LimGraphMinDb
    /// lands on x0 and a value 48 dB above it lands on x0 + size.
    /// </summary>
    private static double LimDbToX(double db, double x0, double size)
        => x0 + (Math.Clamp(db, LimGraphMinDb, LimGraphMaxDb) - LimGraphMinDb)
                / 48.0 * size;

    /// <summary>
    /// Uses the same scale as the X axis but flipped, because screen Y grows downward:
    /// LimGraphMinDb maps to the bottom edge y0 + size, and 48 dB above it maps to y0. Sharing the
    /// scale keeps the pass-through line at 45 degrees.
    /// </summary>
    private static double LimDbToY(double db, double y0, double size)
        => y0 + (1.0 - (Math.Clamp(db, LimGraphMinDb, LimGraphMaxDb) - LimGraphMinDb)
                 / 48.0) * size;

    // 処理後の出力 dB (リミッター = 天井で頭打ち、OFF = 素通し)
    private double LimOutputDb(double inDb)
    {
        var s = Strip();
        if (!s.limiterEnabled) return inDb;   // OFF → 対角線 (素通し)
        // The ceiling is clamped to −12…0 dB before use. With a ceiling of −3, an input of −10
        // passes as −10 and an input of −1 comes out as −3; a stored ceiling of −20 acts as −12.
        return Math.Min(inDb, Math.Clamp(s.limiterCeilingDb, -12f, 0f));
    }

    private void RebuildLimiterGrid()
    {
        // The canvas is emptied first because the grid is rebuilt on every curve redraw; without
        // this, lines and labels would pile up. If the plot is too small, the canvas is simply
        // left empty.
        limGridCanvas.Children.Clear();
        if (!GetLimPlot(out var x0, out var y0, out var size)) return;
        // 外枠
        limGridCanvas.Children.Add(new Rectangle
        {
            Width = size, Height = size,
            Stroke = CurveGridBrush, StrokeThickness = 1,
            Margin = new Thickness(x0, y0, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
        });
        // −24 / −12 / 0 dB の補助線と入力目盛。
        double[] refs = [-24, -12, 0];
        // Each reference level draws a vertical line at its input position, a horizontal line at
        // its output position, and a label under the frame just right of the vertical line.
        for (int i = 0; i < refs.Length; i++)
        {
            double db = refs[i];
            double gx = LimDbToX(db, x0, size);
            double gy = LimDbToY(db, y0, size);
            limGridCanvas.Children.Add(new Line
            {
                X1 = gx, X2 = gx, Y1 = y0, Y2 = y0 + size,
                Stroke = CurveGridBrush, StrokeThickness = 1,
            });
            limGridCanvas.Children.Add(new Line
            {
                X1 = x0, X2 = x0 + size, Y1 = gy, Y2 = gy,
                Stroke = CurveGridBrush, StrokeThickness = 1,
            });

            // 下側の入力目盛: 横軸の dB値をそのまま読む
            var label = new TextBlock
            {
                Text = $"{db:0}", FontSize = 11, Foreground = CurveLabelBrush,
            };
            Canvas.SetLeft(label, gx + 2);
            Canvas.SetTop(label, y0 + size + 1);
            limGridCanvas.Children.Add(label);
        }
        // 素通し線 (対角) は常に薄く
        limGridCanvas.Children.Add(new Line
        {
            X1 = x0, Y1 = y0 + size, X2 = x0 + size, Y2 = y0,
            Stroke = CurveZeroBrush, StrokeThickness = 1,
            StrokeDashArray = new DoubleCollection { 3, 3 },
        });
        // 天井 (リミッター ON のとき) は点線
        var s = Strip();
        // The ceiling line uses the same −12…0 dB clamp as LimOutputDb, so it lines up with the
        // flat part of the curve.
        if (s.limiterEnabled)
        {
            double cy = LimDbToY(Math.Clamp(s.limiterCeilingDb, -12f, 0f), y0, size);
            limGridCanvas.Children.Add(new Line
            {
                X1 = x0, X2 = x0 + size, Y1 = cy, Y2 = cy,
                Stroke = LimCeilingBrush, StrokeThickness = 1,
                StrokeDashArray = new DoubleCollection { 2, 2 },
            });
        }
    }

    private void RedrawLimiterCurve()
    {
        if (!GetLimPlot(out var x0, out var y0, out var size)) return;
        var pts = new PointCollection();
        // t steps by 1/79, so the sample at i = 79 lands 48 dB above LimGraphMinDb. Each sample
        // pairs an input X with the mapped output Y, which bends the line where it meets the
        // ceiling.
        for (int i = 0; i < LimCurvePointCount; i++)
        {
            double t = i / 79.0;
            double inDb = LimGraphMinDb + 48.0 * t;
            pts.Add(new Windows.Foundation.Point(LimDbToX(inDb, x0, size),
                                                 LimDbToY(LimOutputDb(inDb), y0, size)));
        }
        limCurveLine.Points = pts;
        // When the limiter is off, LimOutputDb returns its input, so the faded line lies on the
        // dashed pass-through diagonal.
        limCurveLine.Opacity = Strip().limiterEnabled ? 1 : 0.35;   // OFF はうっすら
        // The grid is rebuilt after the curve because the ceiling line depends on the current
        // setting.
        RebuildLimiterGrid();   // 天井線の位置を更新
    }

    // 入力の点: 横位置は入力の検出値、縦位置は処理後の値。
    // 天井より下なら対角線上にあり、超えたぶんだけ天井で止まる。
    // 無音・オフ時は隠す。
    private void UpdateLimiterLiveDot(float inputDb)
    {
        // Code after this block runs only when GetLimPlot was reached and returned true, which is
        // what lets x0, y0 and size be used below. Any failing test hides the dot.
        if (inputDb <= LimGraphMinDb || !Strip().limiterEnabled || !GetLimPlot(out var x0, out var y0, out var size))
        {
            limLiveDot.Visibility = Visibility.Collapsed;
            return;
        }
        limLiveDot.Visibility = Visibility.Visible;
        Canvas.SetLeft(limLiveDot, LimDbToX(inputDb, x0, size) - limLiveDot.Width * 0.5);
        Canvas.SetTop(limLiveDot, LimDbToY(LimOutputDb(inputDb), y0, size) - limLiveDot.Height * 0.5);
    }

    // インタラクティブ EQ 曲線ハンドル座標に使う ch の値
    // band: 0=HPF 1=Low 2=Mid1 3=Mid2 4=High
    private void GetHandleValue(int band, out double hz, out double db)
    {
        var s = Strip();
        switch (band)
        {
            // A non-positive HPF frequency is reported as 0, meaning off. The HPF handle carries
            // no gain, so its Y is always the 0 dB line.
            case 0: hz = s.hpfHz > 0 ? s.hpfHz : 0; db = 0; break;   // HPF は周波数 = X のみ
            case 1: hz = s.lowFreqHz; db = s.lowGainDb; break;
            case 2: hz = s.mid1FreqHz; db = s.mid1GainDb; break;
            case 3: hz = s.mid2FreqHz; db = s.mid2GainDb; break;
            // The default branch serves band 4, the high band.
            default: hz = s.highFreqHz; db = s.highGainDb; break;
        }
    }

    private void SetHandleValue(int band, double hz, double db)
    {
        var s = Strip();
        // Frequency limits come per band from HandleMinHz and HandleMaxHz, indexed by band. A drag
        // past either gain bound stops the value there while the pointer keeps moving.
        hz = Math.Clamp(hz, HandleMinHz[band], HandleMaxHz[band]);
        // The gain bounds are ±12 dB, not the curve's ±CurveMaxDb.
        db = Math.Clamp(db, -12.0, 12d);
        switch (band)
        {
            // The HPF band takes only the frequency; the db argument is ignored.
            case 0: s.hpfHz = (float)hz; break;
            case 1: s.lowFreqHz = (float)hz; s.lowGainDb = (float)db; break;
            case 2: s.mid1FreqHz = (float)hz; s.mid1GainDb = (float)db; break;
            case 3: s.mid2FreqHz = (float)hz; s.mid2GainDb = (float)db; break;
            default: s.highFreqHz = (float)hz; s.highGainDb = (float)db; break;
        }
    }

    /// <summary>
    /// Handles are placed with the same HzToX and DbToY mappings that FindNearestHandle uses for
    /// hit testing, so a visible handle is found exactly where it is drawn.
    /// </summary>
    private void UpdateHandlePositions(double w, double h)
    {
        var s = Strip();
        for (int i = 0; i < curveHandles.Length; i++)
        {
            var el = curveHandles[i];
            // EQ が無効なら全部、HPF が 0 なら HPF のハンドルを隠す。
            // 隠したハンドルは押したときの受付(FindNearestHandle)にも乗らない。
            bool visible = s.eqEnabled && (i != 0 || s.hpfHz > 0);
            el.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            if (!visible) continue;

            GetHandleValue(i, out var hz, out var db);
            Canvas.SetLeft(el, HzToX(hz, w) - el.Width * 0.5);
            Canvas.SetTop(el, DbToY(db, h) - el.Height * 0.5);
        }
    }

    /// <summary>
    /// Returns the index of the visible handle whose centre is closest to pt, or −1 if none is
    /// strictly within maxDist pixels. Ties keep the lower index, because only a strictly smaller
    /// distance replaces the best.
    /// </summary>
    private int FindNearestHandle(Windows.Foundation.Point pt, double w, double h, double maxDist = 18.0)
    {
        int bestIdx = -1;
        double best = maxDist;
        for (int i = 0; i < curveHandles.Length; i++)
        {
            // Visibility is whatever UpdateHandlePositions last set, so hidden handles cannot be
            // picked.
            if (curveHandles[i].Visibility != Visibility.Visible) continue;
            GetHandleValue(i, out var hz, out var db);
            double dx = HzToX(hz, w) - pt.X, dy = DbToY(db, h) - pt.Y;
            double d = Math.Sqrt(dx * dx + dy * dy);
            if (d < best) { best = d; bestIdx = i; }
        }
        return bestIdx;
    }

    private void OnCurveWheelChanged(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        e.Handled = true;   // 曲線上でのホイールはページスクロールに奪わせない
        double w = curveHost.ActualWidth, h = curveHost.ActualHeight;
        if (w <= 1 || h <= 1) return;
        var s = Strip();
        if (!s.eqEnabled) return;
        var pt = e.GetCurrentPoint(curveHost);
        // During a drag, the wheel acts on the dragged band. Otherwise it picks the nearest
        // handle, with a wider 24 px reach than the 18 px default used for pressing.
        int band = dragBand >= 0 ? dragBand : FindNearestHandle(pt.Position, w, h, maxDist: 24.0);
        if (band != 2 && band != 3) return;   // Q があるのは Mid だけ
        // Each notch multiplies or divides Q by 1.12, clamped to 0.3…8. For example, Q 1.0 becomes
        // 1.12, then 1.2544 on the next notch up.
        double factor = pt.Properties.MouseWheelDelta > 0 ? 1.12 : 1 / 1.12;
        if (band == 2) s.mid1Q = (float)Math.Clamp(s.mid1Q * factor, 0.3f, 8.0);
        else s.mid2Q = (float)Math.Clamp(s.mid2Q * factor, 0.3f, 8.0);
        // Unlike a drag, every wheel step is committed at once, after the sound and the controls
        // are updated.
        ApplyLive();
        RefreshControlsFromSettings();
        Commit();
    }

    private void OnCurvePointerPressed(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        double w = curveHost.ActualWidth, h = curveHost.ActualHeight;
        if (w <= 1 || h <= 1) return;
        // EQ 無効時はハンドルが隠れているので押しても反応させない
        if (!Strip().eqEnabled) return;
        // Pressing away from every handle does nothing, and the event is left unhandled.
        int idx = FindNearestHandle(e.GetCurrentPoint(curveHost).Position, w, h);
        if (idx < 0) return;
        // Setting dragBand and capturing the pointer routes later move and release events here,
        // even if the pointer leaves the curve host.
        dragBand = idx;
        curveHost.CapturePointer(e.Pointer);
        e.Handled = true;
    }

    private void OnCurvePointerMoved(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (dragBand < 0) return;
        double w = curveHost.ActualWidth, h = curveHost.ActualHeight;
        if (w <= 1 || h <= 1) return;
        var pt = e.GetCurrentPoint(curveHost).Position;
        // The pointer position is converted straight back to Hz and dB, then clamped by
        // SetHandleValue. The change is applied live and the controls are refreshed, but nothing
        // is committed until release.
        SetHandleValue(dragBand, XToHz(pt.X, w), YToDb(pt.Y, h));
        ApplyLive();
        RefreshControlsFromSettings();
        e.Handled = true;
    }

    private void OnCurvePointerReleased(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (dragBand < 0) return;
        curveHost.ReleasePointerCapture(e.Pointer);
        EndCurveDrag();
        e.Handled = true;
    }

    private void EndCurveDrag()
    {
        // The method returns early when no drag is active, so a second call does not commit again.
        if (dragBand < 0) return;
        dragBand = -1;
        Commit();
    }

    // 編集中の値を音に反映して曲線を描き直す。ハンドル操作などの共通入口
    private void ApplyLive()
    {
        // Pushes the edited strip to the audio path that owns it (the master strips, the local
        // ones, or the named peer), then redraws so the curve matches the settings.
        if (isMaster)
            ChannelStripSettings.ApplyMasterStrips(AppSetting.Instance);
        else if (isAnySelf)
            ChannelStripSettings.ApplySelf(AppSetting.Instance);
        else
            ChannelStripSettings.ApplyToPeer(peerName);
        RedrawCurve();
    }

    private static double DbToY(double db, double height)
    {
        // Gain is clamped to −15…CurveMaxDb. 0 dB sits at the vertical centre and CurveMaxDb sits
        // 8 px below the top. For a height of 200, a gain of CurveMaxDb/2 gives 100 − 0.5 × 92 =
        // 54.
        double clamped = Math.Clamp(db, -15.0, CurveMaxDb);
        // 上端 8px 程度のマージン
        return (height * 0.5) - (clamped / CurveMaxDb) * ((height * 0.5) - 8);
    }
    private static double HzToX(double hz, double width)
    {
        // The axis is logarithmic: t counts how many powers of SliderUnits hz lies above
        // CurveMinHz. CurveMinHz maps to the left edge and CurveMinHz × SliderUnits to the right
        // edge. A frequency of 0 gives negative infinity, which clamps to x = 0.
        double t = Math.Log(hz / CurveMinHz) / Math.Log(SliderUnits);
        return Math.Clamp(t, 0, 1) * width;
    }
    /// <summary>
    /// This is the inverse of HzToX; a non-positive width returns CurveMinHz.
    /// </summary>
    private static double XToHz(double x, double width) => CurveMinHz * Math.Pow(SliderUnits, width > 0 ? Math.Clamp(x / width, 0, 1) : 0);
    private static double YToDb(double y, double height)
    {
        double center = height * 0.5;
        double maxExtent = center - 8;
        // This is the inverse of DbToY with the same 8 px margin. When the height is 16 px or less
        // there is no range to map, so 0 dB is returned.
        if (maxExtent <= 0) return 0;
        double rawDb = ((center - y) / maxExtent) * CurveMaxDb;
        return Math.Clamp(rawDb, -15.0, CurveMaxDb);
    }

    private static TextBlock CreateSectionHeader(string text) => new()
    {
        Text = text,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 8, 0, 2),
    };

    /// <summary>
    /// Resizes in DIPs through WindowDpi, then moves the window only when a position is given. Any
    /// exception is swallowed, so failures are silent.
    /// </summary>
    private void ResizeAndMoveWindow(int width, int height, Windows.Graphics.PointInt32? position)
    {
        try
        {
            var appWindow = GetAppWindow();
            WindowDpi.ResizeDips(appWindow, width, height);
            if (position != null) appWindow.Move(position.Value);
        }
        catch { }
    }

    // 最小サイズ (440 × 560 DIP) を DPI に合わせて設定する。
    private void ApplyMinimumWindowSize()
    {
        try
        {
            if (GetAppWindow().Presenter is not OverlappedPresenter presenter) return;
            double scale = WindowDpi.ScaleFor(GetAppWindow());
            // Minimum sizes are set in physical pixels, so the DIP values are multiplied by the
            // DPI scale and truncated; at scale 1.5 this gives 660 × 840. Only an
            // OverlappedPresenter is changed.
            presenter.PreferredMinimumWidth = (int)(440.0 * scale);
            presenter.PreferredMinimumHeight = (int)(560.0 * scale);
        }
        catch { }
    }

    private void MoveWindow(Windows.Graphics.PointInt32 position)
    {
        try { GetAppWindow().Move(position); } catch { }
    }

    /// <summary>
    /// Goes from the native window handle to a WindowId and then to the AppWindow. It is resolved
    /// again on every call rather than stored.
    /// </summary>
    private AppWindow GetAppWindow()
        => AppWindow.GetFromWindowId(Win32Interop.GetWindowIdFromWindow(WindowNative.GetWindowHandle(this)));

    // ===== プラグイン挿入 =====
    //
    // 自分のチャンネル(self) と 3 つのマスターに差し込み、ピアには差さない。
    // 場所ごとの設定は PluginInsertService が返す。

    private bool HasPluginInsert => isSelf || isMaster;

    /// <summary>
    /// 0 covers the self channel and any target that is not one of the three masters. Pip, Pi and
    /// both note texts are keyed by this number.
    /// </summary>
    private int PluginPoint => target switch
    {
        StripTarget.MonitorMaster => 1,
        StripTarget.SendMaster => 2,
        StripTarget.BroadcastMaster => 3,
        _ => 0,
    };

    private PluginHost.PluginInsertPoint Pip => PluginHost.PluginInsertService.For(PluginPoint);

    /// <summary>
    /// The setting is looked up fresh on every call, so the handlers always write into the current
    /// entry for this point.
    /// </summary>
    private AppSetting.SessionSetting.PluginInsertSetting Pi()
        => PluginHost.PluginInsertService.SettingOf(AppSetting.Instance.sessionSetting, PluginPoint);

    private StackPanel BuildPluginInsertPage()
    {
        pluginSwitch = new ToggleSwitch { OnContent = "有効", OffContent = "オフ", IsOn = Pi().enabled };
        pluginSwitch.Toggled += (_, _) =>
        {
            // While isApplying is set, toggle and combo changes are neither written back nor
            // committed.
            if (isApplying) return;
            Pi().enabled = pluginSwitch.IsOn;
            CommitPluginInsert();
        };
        ToolTipService.SetToolTip(pluginSwitch, PluginPoint == 0
            ? "手持ちの VST3 プラグインを自分のマイクに掛けます。モニター / 相手に届く音 / 配信・録音 のすべてに同じ音が乗ります。"
            : "手持ちの VST3 プラグインを" + PluginHost.PluginInsertService.PointName(PluginPoint) + "の全体 (声・BGM・相手の声を混ぜた後) に掛けます。");

        pluginFailCombo = new ComboBox { Header = "プラグインが止まったとき", HorizontalAlignment = HorizontalAlignment.Stretch };
        pluginFailCombo.Items.Add("原音のまま通す (素通し)");
        pluginFailCombo.Items.Add("無音にする");
        // Any stored fail policy other than 1 is shown, and saved back, as 0.
        pluginFailCombo.SelectedIndex = Pi().failPolicy == 1 ? 1 : 0;
        pluginFailCombo.SelectionChanged += (_, _) =>
        {
            if (isApplying) return;
            Pi().failPolicy = pluginFailCombo.SelectedIndex == 1 ? 1 : 0;
            CommitPluginInsert();
        };
        ToolTipService.SetToolTip(pluginFailCombo,
            "プラグインが落ちた・時間内に返らない・読み込み中のときの音です。他社のボイスチェンジャーを身元を隠すために使うなら「無音にする」を選んでください (生の声を一瞬も流しません)。");

        pluginLatencyText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        pluginStatusText = new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = 0.72 }
            .WithRole(TextRole.Caption);
        pluginSlotList = new StackPanel { Spacing = 6 };

        var pluginAddButton = new Button { Content = "プラグインを追加…" };
        pluginAddButton.Click += (_, _) =>
        {
            if (pluginAddPanel == null) return;
            // The button toggles the panel. On opening, it refreshes the candidate list and starts
            // an unforced scan only when the scanner's cache is empty.
            bool open = pluginAddPanel.Visibility != Visibility.Visible;
            pluginAddPanel.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            if (open)
            {
                RefreshPluginCandidates();
                if (!PluginHost.Vst3Scanner.Cached().Any()) StartPluginScan(force: false);
            }
        };

        pluginFilterBox = new TextBox { PlaceholderText = "名前・メーカーで絞り込む" };
        pluginFilterBox.TextChanged += (_, _) => RefreshPluginCandidates();

        pluginCandidateList = new ListView { Height = 240, SelectionMode = ListViewSelectionMode.None, IsItemClickEnabled = true };
        pluginCandidateList.ItemClick += (_, e) =>
        {
            // Candidate items are elements whose Tag carries the scanner entry; clicks on anything
            // else are ignored.
            if (e.ClickedItem is FrameworkElement fe && fe.Tag is PluginHost.Vst3Scanner.Entry entry)
                AddPlugin(entry);
        };
        pluginScanText = new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = 0.72 }
            .WithRole(TextRole.Caption);
        pluginRescanButton = new Button { Content = "一覧を作り直す" };
        pluginRescanButton.Click += (_, _) => StartPluginScan(force: true);
        ToolTipService.SetToolTip(pluginRescanButton,
            "C:\\Program Files\\Common Files\\VST3 のプラグインを 1 本ずつ別のプロセスで開いて一覧にします。落ちる・固まるプラグインは外します。");

        pluginAddPanel = new StackPanel
        {
            Spacing = 6, Visibility = Visibility.Collapsed,
            Children = { pluginFilterBox, pluginCandidateList, pluginScanText, pluginRescanButton },
        };

        // The handler is kept in a field so the Closed hook can unsubscribe the same delegate. It
        // queues its work on this window's dispatcher, clearing pluginRenderedKey before
        // refreshing the status.
        pluginChangedHandler = () => DispatcherQueue.TryEnqueue(() =>
        {
            pluginRenderedKey = "";
            RefreshPluginInsertStatus();
        });
        PluginHost.PluginInsertService.Changed += pluginChangedHandler;
        // On close, the subscription is removed and any running scan is cancelled.
        WindowEventHooks.AddClosed(this, () =>
        {
            if (pluginChangedHandler != null) PluginHost.PluginInsertService.Changed -= pluginChangedHandler;
            pluginChangedHandler = null;
            pluginScanCts?.Cancel();
        });

        // The status is drawn once while the page is built; later updates arrive through the
        // Changed handler.
        RefreshPluginInsertStatus();

        return CreatePage(pluginSwitch, pluginLatencyText, pluginSlotList, pluginAddButton, pluginAddPanel,
            pluginFailCombo, pluginStatusText,
            CreateNote(PluginPlacementNote()
                + "プラグインは SyncueSong とは別のプロセスで動くので、落ちたり固まったりしても通話は止まりません。"),
            CreateDetails(
                CreateNote(PluginLatencyNote()
                    + "合計が 5ms を超えると注意、20ms を超えるとデュエットには向きません。この遅れは SYNC の整列には自動で足しません (ボイスチェンジャーと同じ扱いです)。"),
                CreateNote("プラグインの設定は、エディターで動かすと数秒後にこの PC に保存されます。相手や他の PC には送りません。VST2 のプラグインは使えません (Steinberg のライセンスにより、新しく配布できないため)。"),
                CreateNote(PluginExtraNote())));
    }

    /// <summary>
    /// Picks the placement text for each insert point; 0 and any unmatched value describe the self
    /// channel's position.
    /// </summary>
    private string PluginPlacementNote() => PluginPoint switch
    {
        1 => "手持ちの VST3 プラグイン (64bit) を、上から順に掛けます。自分に聞こえる音の全体に、出力Fx の後 (リミッターの前) で掛かります。相手と配信には届きません。",
        2 => "手持ちの VST3 プラグイン (64bit) を、上から順に掛けます。相手に届く音の全体 (声と BGM を混ぜた後) に、出力Fx の後で掛かります。",
        3 => "手持ちの VST3 プラグイン (64bit) を、上から順に掛けます。配信・録音の音の全体に、出力Fx の後 (リミッターの前) で掛かります。",
        _ => "手持ちの VST3 プラグイン (64bit) を、上から順に掛けます。ボイスチェンジャーの後・EQ の前に入ります。",
    };

    /// <summary>
    /// Uses the same keying as PluginPlacementNote, with the default describing the self channel.
    /// </summary>
    private string PluginLatencyNote() => PluginPoint switch
    {
        1 => "遅延のあるプラグインは、自分に聞こえる音 (自分の声・BGM・相手の声) をその分遅らせます。",
        2 => "遅延のあるプラグインは、相手に届く音 (声と BGM) をその分遅らせます。",
        3 => "遅延のあるプラグインは、配信・録音の音をその分遅らせます (映像とずれることがあります)。",
        _ => "遅延のあるプラグインは、相手に届く声と自分に聞こえる声をその分遅らせます。",
    };
}
