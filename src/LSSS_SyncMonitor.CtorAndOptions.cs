/*
 * Builds the sync monitor window and keeps its options, capture switches and level readouts in
 * step. The constructor loads saved options into the controls before it wires their handlers. It
 * then starts a dispatcher timer at the chosen rate, subscribes to the sync test controller and
 * runs one tick at once. Waveform capture is on only while IsWaveformCaptureNeeded holds, and
 * UpdateWaveformCaptureState is the path every option change takes to switch it. Static helpers
 * turn 16-bit sample snapshots into click peaks, dB levels and display strings. OnClosed undoes
 * the timer, capture, GC mode and subscriptions that the constructor set up.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime;
using System.Threading;
using Windows.Foundation;
using Windows.System;

namespace PribeZa;

public sealed partial class LSSS_SyncMonitor : Window
{
    /// <summary>
    /// Holds the current network canvas size. UpdateNetworkCanvasSize also uses it as the canvas's
    /// last known size when it works out how much of the panel height the other content takes.
    /// </summary>
    private double networkCanvasWidth = 908d;
    private double networkCanvasHeight = 460d;
    // syncMonitorViewMode stands in LSSS_SyncMonitor.xaml.cs.
    private string networkMasterNodeId = "";
    /// <summary>
    /// Node ids are matched ordinally, so ids that differ only in case are separate nodes.
    /// </summary>
    private readonly Dictionary<string, NetworkNode> networkNodes = new(StringComparer.Ordinal);
    private readonly Dictionary<(string FromId, string ToId), NetworkEdge> networkEdges = new();
    private readonly List<KeyValuePair<(string FromId, string ToId), PeerMeshStore.MeshLink>> meshSnapshotBuffer = new();
    private readonly Dictionary<(string FromId, string ToId), (PeerMeshStore.MeshLink Link, string DataFrom, string LinkTo)> meshPairBuffer = new();
    private readonly List<ConnectionInfo> networkPeerBuffer = new();
    private readonly List<NetworkNode> networkLayoutNodes = new();
    private readonly List<(NetworkNode From, NetworkNode To, double Confidence)> networkLayoutEdges = new();
    private readonly List<(NetworkNode A, NetworkNode B)> networkClearanceEdges = new();
    private readonly List<string> networkStaleNodeKeys = new();
    private readonly List<(string FromId, string ToId)> networkStaleEdgeKeys = new();
    /// <summary>
    /// These last-shown values start at sentinels, so the first real value compared against them
    /// counts as a change unless it equals the sentinel.
    /// </summary>
    private long lastEchoFramesShown = -1;
    private MonitorSyncMode lastShownMonitorSyncMode = (MonitorSyncMode)(-1);
    private int lastShownMonitorLeadMs = int.MinValue;
    private int lastShownMonitorLeadRawMs = int.MinValue;
    private AudioBackendKind lastMonitorHeaderKind = (AudioBackendKind)255;
    private string lastMonitorHeaderDevice = "";
    private AudioBackendKind lastBroadcastHeaderKind = (AudioBackendKind)255;
    private string lastBroadcastHeaderDevice = "";
    /// <summary>
    /// These defaults are replaced by the saved selections read in the constructor.
    /// </summary>
    private double waveformWindowMs = DefaultWaveformWindowMs;
    private int waveformUpdateHz = DefaultWaveformUpdateHz;
    private string lastPeerCorrectionTableSignature = "";
    /// <summary>
    /// Guards latestWaveformBuildRequest, which OnClosed clears under this lock.
    /// </summary>
    private readonly object waveformBuildLock = new object();
    private readonly HashSet<AudioStream> waveformCaptureTargets = new();
    private readonly List<KeyValuePair<string, AudioStream>> asioWaveformStreams = new();
    private readonly List<KeyValuePair<string, AudioStream>> wasapiWaveformStreams = new();
    private readonly Dictionary<string, MeasurementStats> measurementStats = new();
    private readonly HashSet<string> measurementSeenPeaks = new();
    private readonly Dictionary<string, WaveformLaneView> asioLaneViews = new();
    private readonly Dictionary<string, WaveformLaneView> wasapiLaneViews = new();
    private readonly Dictionary<string, (long Total, long Dropped)> streamCounterBaselines = new(StringComparer.Ordinal);
    private readonly Dictionary<string, PeerCorrectionRow> peerCorrectionRows = new(StringComparer.Ordinal);

    public LSSS_SyncMonitor()
    {
        // Must run first, because every later step reads or wires named controls.
        InitializeComponent();
        Title = "SyncMon";
        // The previous GC latency mode is stored here and restored in OnClosed.
        EnterLowLatencyGcMode();
        // Saved selections are read before the SelectionChanged and Checked handlers are attached,
        // so the code that sets control values here does not fire those handlers or save settings
        // again.
        ReadWaveformWindowSelection();
        ReadWaveformUpdateRateSelection();
        ReadWaveformCaptureSelection();
        ReadViewModeSelection();
        ReadNetworkViewOptions();
        NetworkShowMicCheck.Checked += NetworkShowMicCheck_Changed;
        NetworkShowMicCheck.Unchecked += NetworkShowMicCheck_Changed;
        WaveformReferenceCombo.SelectionChanged += WaveformReferenceCombo_SelectionChanged;
        WaveformWindowCombo.SelectionChanged += WaveformWindowCombo_SelectionChanged;
        WaveformUpdateRateCombo.SelectionChanged += WaveformUpdateRateCombo_SelectionChanged;
        ViewModeCombo.SelectionChanged += ViewModeCombo_SelectionChanged;
        WireDisplayOption(ShowTextDetailsCheck);
        WireDisplayOption(ShowAsioWaveformCheck);
        WireDisplayOption(ShowWasapiWaveformCheck);
        WireDisplayOption(ShowLocalStreamsCheck);
        WireDisplayOption(ShowMicStreamsCheck);
        WireDisplayOption(ShowBgmStreamsCheck);
        WireDisplayOption(ShowPeerStreamsCheck);
        WireDisplayOption(ShowWaveformEventsCheck);
        InitializeSyncControlButtons();
        AppSetting.Instance.uiSetting.syncMonitorWindow.AttachTo(this, 1020, 600, false);
        WindowGroup.Register(this);
        WaveformCaptureCheck.Checked += WaveformCaptureCheck_Changed;
        WaveformCaptureCheck.Unchecked += WaveformCaptureCheck_Changed;
        AppWindow.Changed += AppWindow_Changed;
        RootScrollViewer.SizeChanged += (_, _) => UpdateNetworkCanvasSize();
        // The view mode is applied before the capture state, because IsWaveformCaptureNeeded
        // returns false in network view.
        ApplyViewMode();
        UpdateWaveformCaptureState();
        // The timer must exist before ApplyUpdateTimerInterval runs, since that method does
        // nothing while updateTimer is null.
        updateTimer = new DispatcherTimer();
        ApplyUpdateTimerInterval();
        updateTimer.Tick += UpdateTimer_Tick;
        updateTimer.Start();
        SyncTestController controller = SyncTestController.Instance;
        controller.AttachDispatcher(DispatcherQueue);
        controller.OnStateChanged += OnTestStateChanged;
        // Pushes the controller's current state once, so the window does not wait for the next
        // state change to show it.
        OnTestStateChanged(controller.CurrentState, controller.CurrentMessage);
        WindowEventHooks.AddClosed(this, OnClosed);
        // Runs one update right away so data appears without waiting a full timer interval.
        UpdateTimer_Tick(null, null);
    }

    private static IReadOnlyList<WaveformPeak> DetectClickTrainPeaks(
        AudioStream.SyncMonitorWaveformSnapshot snapshot, int sr, double windowMs, PeakDetectionOptions options)
    {
        short[] buf = snapshot.Samples;
        int n = snapshot.SampleCount;
        if (n <= 0 || sr <= 0) return Array.Empty<WaveformPeak>();

        // The threshold has a floor of 16, so a zero or tiny option value cannot turn background
        // noise into clicks.
        int threshold = Math.Max(16, options.ThresholdSample);
        double indexStep = SnapshotIndexStep(snapshot);
        // Converts the minimum gap from samples to snapshot indices. For example, 480 samples with
        // an index step of 4 gives 120 indices, and the result is never below 1.
        int minGapIndices = Math.Max(1, (int)Math.Ceiling(options.MinGapSamples / indexStep));
        var raw = new List<(int idx, int abs)>();
        bool inClick = false;
        int bestIdx = -1;
        int bestAbs = 0;

        // Each run of samples at or above the threshold is one click. The click's position is its
        // loudest sample, and the strict > keeps the first sample among equal maxima.
        for (int i = 0; i < n; i++)
        {
            int abs = Math.Abs((int)buf[i]);
            if (abs >= threshold)
            {
                if (!inClick)
                {
                    inClick = true;
                    bestIdx = i;
                    bestAbs = abs;
                }
                else if (abs > bestAbs)
                {
                    bestIdx = i;
                    bestAbs = abs;
                }
            }
            else if (inClick)
            {
                raw.Add((bestIdx, bestAbs));
                inClick = false;
                bestIdx = -1;
                bestAbs = 0;
            }
        }
        // Closes a click that is still open at the end of the buffer, so a click cut off by the
        // window edge is not lost.
        if (inClick) raw.Add((bestIdx, bestAbs));

        var merged = new List<(int idx, int abs)>();
        foreach (var pk in raw)
        {
            // Peaks closer than the gap to the last kept peak collapse into one, and the louder
            // peak wins. When a later peak replaces the kept one, the next gap is measured from
            // the new position.
            if (merged.Count == 0 || pk.idx - merged[^1].idx >= minGapIndices)
                merged.Add(pk);
            else if (pk.abs > merged[^1].abs)
                merged[^1] = pk;
        }

        var result = new List<WaveformPeak>(merged.Count);
        foreach (var (idx, abs) in merged)
        {
            // Maps the index linearly onto the canvas, so index 0 lands at 0 and index n-1 lands
            // at the full width. A single-sample snapshot is drawn at the right edge.
            double x = n <= 1 ? WaveformCanvasWidth : idx * WaveformCanvasWidth / (n - 1);
            double age = SnapshotIndexAgeMs(snapshot, idx, sr);
            long frame = SnapshotIndexFrame(snapshot, idx);
            result.Add(new WaveformPeak(true, idx, frame, x, age, abs));
        }
        return result;
    }

    private static (double PeakDb, double RmsDb, bool Clipped) CalculateLevel(
        AudioStream.SyncMonitorWaveformSnapshot snapshot, int sr, double windowMs)
    {
        short[] buf = snapshot.Samples;
        // Measures only the newest windowMs of samples. For example, 48000 Hz and 50 ms give 2400
        // samples. If fewer samples exist, all of them are used, and an empty snapshot gives -inf
        // with no clipping.
        int windowSamples = Math.Max(1, (int)Math.Round(sr * windowMs / 1000.0));
        int n = snapshot.SampleCount;
        int windowCount = Math.Min(n, windowSamples);
        if (windowCount <= 0) return (double.NegativeInfinity, double.NegativeInfinity, false);
        int firstIndex = n - windowCount;

        int peakAbs = 0;
        double sumSq = 0;
        for (int i = firstIndex; i < n; i++)
        {
            short s = buf[i];
            // The sample is widened to int before Math.Abs, because Math.Abs throws on
            // short.MinValue.
            int a = Math.Abs((int)s);
            if (a > peakAbs) peakAbs = a;
            sumSq += (double)s * s;
        }

        // Levels are scaled to full scale 32768. A sample of -32768 therefore reads 0 dB, and any
        // magnitude of 32767 or more counts as clipped.
        double peak = peakAbs / 32768.0;
        double rms = Math.Sqrt(sumSq / windowCount) / 32768.0;
        double peakDb = peak > 0 ? 20.0 * Math.Log10(peak) : double.NegativeInfinity;
        double rmsDb = rms > 0 ? 20.0 * Math.Log10(rms) : double.NegativeInfinity;
        bool clipped = peakAbs >= 32767;
        return (peakDb, rmsDb, clipped);
    }

    private static string FormatDb(double db)
    {
        if (double.IsNegativeInfinity(db)) return "-inf dB";
        return db.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + " dB";
    }

    private static double SampleToDb(int sample)
    {
        if (sample <= 0) return double.NegativeInfinity;
        // For example, a sample of 16384 gives about -6.0 dB. Zero or negative input returns -inf
        // instead of calling Log10.
        return 20.0 * Math.Log10(sample / 32768.0);
    }

    private static string FormatPeakText(WaveformPeak peak, double? deltaMs)
    {
        if (!peak.Found) return "Peak - / Diff -";
        string age = peak.AgeMs.ToString("F1", System.Globalization.CultureInfo.InvariantCulture);
        string delta = deltaMs.HasValue ? FormatSignedMs(deltaMs.Value) : "-";
        // The age is shown with a leading minus to mean time before the newest sample. An age of
        // 12.34 ms with a delta of 1.5 shows "Peak -12.3 ms / Diff +1.5 ms".
        return "Peak -" + age + " ms / Diff " + delta;
    }

    private static string FormatExpectedText(double? expectedDeltaMs, double? errorMs)
    {
        string expected = expectedDeltaMs.HasValue ? FormatSignedMs(expectedDeltaMs.Value) : "-";
        string error = errorMs.HasValue ? FormatSignedMs(errorMs.Value) : "-";
        return "Exp " + expected + " / Err " + error;
    }

    private static string FormatSignedMs(double ms)
    {
        // Values under 0.05 in magnitude print as "0.0 ms". Without this, a value such as -0.04
        // would round to "-0.0". Positive values get an explicit "+", and negative values keep the
        // sign that ToString gives them.
        if (Math.Abs(ms) < 0.05) return "0.0 ms";
        string sign = ms > 0 ? "+" : "";
        return sign + ms.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + " ms";
    }

    private void OnClosed(object sender, WindowEventArgs args)
    {
        // The flag is set first so that UpdateNetworkCanvasSize, which can still be raised by size
        // events, stops early.
        isClosed = true;
        updateTimer?.Stop();
        updateTimer = null;
        ClearWaveformCaptureTargets();
        SetWaveformCaptureEnabled(false);
        // Interlocked.Exchange takes the pending frame and empties the slot in one step, so the
        // frame is disposed only once here.
        Interlocked.Exchange(ref pendingWaveformFrame, null)?.Dispose();
        lock (waveformBuildLock)
        {
            latestWaveformBuildRequest = null;
        }
        RestoreGcLatencyMode();
        AppWindow.Changed -= AppWindow_Changed;
        SyncTestController.Instance.OnStateChanged -= OnTestStateChanged;
    }

    private void EnterLowLatencyGcMode()
    {
        try
        {
            // If reading the mode throws, nothing is stored and RestoreGcLatencyMode later does
            // nothing. If only the set throws, the old mode is still restored.
            previousGcLatencyMode = GCSettings.LatencyMode;
            GCSettings.LatencyMode = GCLatencyMode.SustainedLowLatency;
        }
        catch (Exception)
        {
        }
    }

    private void RestoreGcLatencyMode()
    {
        if (!previousGcLatencyMode.HasValue) return;
        try
        {
            GCSettings.LatencyMode = previousGcLatencyMode.Value;
        }
        catch (Exception)
        {
        }
        // The stored mode is cleared so that a second call does not reapply it.
        previousGcLatencyMode = null;
    }

    private void WireDisplayOption(CheckBox checkBox)
    {
        checkBox.Checked += DisplayOption_Changed;
        checkBox.Unchecked += DisplayOption_Changed;
    }

    private void DisplayOption_Changed(object sender, RoutedEventArgs e)
    {
        ApplyTextDetailVisibility();
        // The stream snapshots are refreshed before the capture state, because
        // UpdateWaveformCaptureState and the timeline read the stream categories the checkboxes
        // just changed.
        RefreshWaveformStreamSnapshots(SessionManager.Instance);
        UpdateWaveformCaptureState();
        if (isWindowMinimized || !IsWaveformCaptureNeeded())
        {
            UpdateWaveformVisibilityOnly();
            return;
        }
        // Falls back to 48000 Hz while the mixer reports no positive sample rate.
        int sampleRate = AudioMixer.SampleRate > 0 ? AudioMixer.SampleRate : 48000;
        UpdateWaveformTimeline(SessionManager.Instance, sampleRate);
    }

    private void WaveformUpdateRateCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        int hz = ReadSelectedWaveformUpdateHz();
        // Returns early when the rate is unchanged, so selecting the same value does not retime
        // the timer or save the settings.
        if (waveformUpdateHz == hz) return;
        waveformUpdateHz = hz;
        AppSetting.Instance.uiSetting.syncMonitorUpdateHz = hz;
        ApplyUpdateTimerInterval();
        // A failed save is ignored. The new rate still holds in memory and on the timer.
        try
        {
            AppSetting.Instance.Save();
        }
        catch (Exception)
        {
        }
    }

    private void WaveformCaptureCheck_Changed(object sender, RoutedEventArgs e)
    {
        bool enabled = WaveformCaptureCheck?.IsChecked ?? false;
        AppSetting.Instance.uiSetting.syncMonitorWaveformCaptureEnabled = enabled;
        if (!enabled)
        {
            // When capture is turned off, any frame that is still pending is dropped and disposed
            // at once.
            Interlocked.Exchange(ref pendingWaveformFrame, null)?.Dispose();
        }
        UpdateWaveformCaptureState();
        try
        {
            AppSetting.Instance.Save();
        }
        catch (Exception)
        {
        }
        int sampleRate = AudioMixer.SampleRate > 0 ? AudioMixer.SampleRate : 48000;
        // The full timeline is rebuilt only when capture is on and the window is visible.
        // Otherwise only the text readouts are refreshed.
        if (enabled && !isWindowMinimized)
        {
            UpdateWaveformTimeline(SessionManager.Instance, sampleRate);
            return;
        }
        UpdateWaveformTextOnly(SessionManager.Instance, sampleRate);
    }

    private void ApplyUpdateTimerInterval()
    {
        if (updateTimer == null) return;
        // The interval is 1000 divided by the rate in ms. For example, 15 Hz gives about 66.7 ms,
        // and Math.Max keeps a zero rate from dividing by zero.
        updateTimer.Interval = TimeSpan.FromMilliseconds(1000.0 / Math.Max(1, waveformUpdateHz));
    }

    private void ReadWaveformUpdateRateSelection()
    {
        // The normalized rate is written back, so a saved value outside the allowed set is
        // replaced by the default.
        waveformUpdateHz = NormalizeWaveformUpdateHz(AppSetting.Instance.uiSetting.syncMonitorUpdateHz);
        AppSetting.Instance.uiSetting.syncMonitorUpdateHz = waveformUpdateHz;
        for (int i = 0; i < WaveformUpdateRateCombo.Items.Count; i++)
        {
            if (WaveformUpdateRateCombo.Items[i] is ComboBoxItem item
                && int.TryParse(item.Tag?.ToString(), out int hz)
                && NormalizeWaveformUpdateHz(hz) == waveformUpdateHz)
            {
                WaveformUpdateRateCombo.SelectedIndex = i;
                return;
            }
        }
        // If no item's Tag matches the rate, the last item is selected.
        WaveformUpdateRateCombo.SelectedIndex = WaveformUpdateRateCombo.Items.Count - 1;
    }

    private void ReadWaveformCaptureSelection()
    {
        WaveformCaptureCheck.IsChecked = AppSetting.Instance.uiSetting.syncMonitorWaveformCaptureEnabled;
    }

    private int ReadSelectedWaveformUpdateHz()
    {
        if (WaveformUpdateRateCombo?.SelectedItem is ComboBoxItem item
            && int.TryParse(item.Tag?.ToString(), out int hz))
        {
            return NormalizeWaveformUpdateHz(hz);
        }
        return DefaultWaveformUpdateHz;
    }

    private static int NormalizeWaveformUpdateHz(int hz)
    {
        // Only 1, 2, 5, 10, 15 and 30 Hz are accepted. Any other value, including one parsed from
        // an item Tag, becomes the default.
        return hz is 1 or 2 or 5 or 10 or 15 or 30 ? hz : DefaultWaveformUpdateHz;
    }

    private void AppWindow_Changed(AppWindow sender, AppWindowChangedEventArgs args)
    {
        if (args.DidSizeChange)
        {
            UpdateNetworkCanvasSize();
        }
        bool minimized = sender.Presenter is OverlappedPresenter presenter
            && presenter.State == OverlappedPresenterState.Minimized;
        // Capture is reevaluated only when the window moves into or out of the minimized state.
        if (isWindowMinimized == minimized) return;
        isWindowMinimized = minimized;
        UpdateWaveformCaptureState();
    }

    private void UpdateNetworkCanvasSize()
    {
        if (isClosed || NetworkCanvas == null || RootScrollViewer == null || RootPanel == null) return;
        if (!IsNetworkViewMode) return;

        double viewportHeight = RootScrollViewer.ViewportHeight;
        double viewportWidth = RootScrollViewer.ViewportWidth;
        double panelHeight = RootPanel.DesiredSize.Height > 0 ? RootPanel.DesiredSize.Height : RootPanel.ActualHeight;
        if (viewportHeight <= 0 || viewportWidth <= 0 || panelHeight <= 0) return;

        // The height of the rest of the panel is the panel height minus the current canvas height.
        // For example, a viewport of 700, a panel of 600 and a canvas of 460 give 140 for the
        // rest, so the new height is max(min, 700 - 140 - 8) = 552.
        double otherHeight = panelHeight - networkCanvasHeight;
        double newHeight = Math.Max(NetworkCanvasMinHeight, viewportHeight - otherHeight - 8.0);
        double newWidth = Math.Max(NetworkCanvasMinWidth, viewportWidth - 56.0);
        // Changes smaller than 8 pixels are ignored. This stops small layout shifts from causing a
        // relayout and redraw.
        bool heightChanged = Math.Abs(newHeight - networkCanvasHeight) >= 8.0;
        bool widthChanged = Math.Abs(newWidth - networkCanvasWidth) >= 8.0;
        if (!heightChanged && !widthChanged) return;

        if (heightChanged)
        {
            networkCanvasHeight = newHeight;
            NetworkCanvas.Height = newHeight;
        }
        if (widthChanged)
        {
            networkCanvasWidth = newWidth;
            NetworkCanvas.Width = newWidth;
            NetworkDescriptionText.MaxWidth = newWidth;
        }
        networkRenderValid = false;
        // The graph is redrawn only when a layout already exists. Otherwise the cleared
        // networkRenderValid flag leaves the drawing for later.
        if (networkLayoutNodes.Count > 0)
        {
            RenderNetworkGraph(AppSetting.Instance.sessionSetting);
        }
    }

    private bool IsWaveformCaptureNeeded()
    {
        bool anyWaveform = (ShowAsioWaveformCheck?.IsChecked ?? false)
            || (ShowWasapiWaveformCheck?.IsChecked ?? false);
        bool anyStreams = (ShowLocalStreamsCheck?.IsChecked ?? false)
            || (ShowMicStreamsCheck?.IsChecked ?? false)
            || (ShowBgmStreamsCheck?.IsChecked ?? false)
            || (ShowPeerStreamsCheck?.IsChecked ?? false);
        bool captureChecked = WaveformCaptureCheck?.IsChecked ?? false;
        // Capture needs all of these: the capture box is checked, the window is not minimized, the
        // view is not in network mode, at least one waveform lane is shown, and at least one
        // stream category is shown.
        return captureChecked && !isWindowMinimized && !IsNetworkViewMode && anyWaveform && anyStreams;
    }

    private void UpdateWaveformCaptureState()
    {
        bool needed = IsWaveformCaptureNeeded();
        if (needed)
        {
            RefreshWaveformStreamSnapshots(SessionManager.Instance);
            UpdateWaveformCaptureTargets();
        }
        else
        {
            ClearWaveformCaptureTargets();
            // When capture is not needed, the frame left in the pending slot is disposed so it
            // does not stay held.
            Interlocked.Exchange(ref pendingWaveformFrame, null)?.Dispose();
        }
        SetWaveformCaptureEnabled(needed);
    }

    private void SetWaveformCaptureEnabled(bool enabled)
    {
        // The native source and the managed flag are touched only when the state actually flips.
        if (waveformCaptureActive == enabled) return;
        waveformCaptureActive = enabled;
        NativeWaveformSource.SetWindowWanted(enabled);
        UpdateManagedWaveformCapture();
    }

    private void UpdateManagedWaveformCapture()
    {
        bool managed = false;
        if (waveformCaptureActive)
        {
            bool asioChecked = ShowAsioWaveformCheck?.IsChecked ?? false;
            // Managed capture is used when the ASIO lane is shown but not fed natively. Failing
            // that, it is used when the WASAPI lane is shown, not fed natively, and a broadcast is
            // running.
            if (asioChecked && !asioLanesNative)
            {
                managed = true;
            }
            else
            {
                bool wasapiChecked = ShowWasapiWaveformCheck?.IsChecked ?? false;
                managed = wasapiChecked && !wasapiLanesNative && AudioEngine.Instance.IsBroadcastRunning;
            }
        }
        // The static flag is written only when its value changes.
        if (AudioStream.SyncMonitorWaveformCaptureEnabled != managed)
        {
            AudioStream.SyncMonitorWaveformCaptureEnabled = managed;
        }
    }
}
