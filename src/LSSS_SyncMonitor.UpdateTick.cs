/*
 * Drives a sync-monitor window from a timer. Each tick picks one of three modes: a network view, a
 * waveform timeline, or text only. On a reduced schedule it also rebuilds the text tables and sync
 * controls. Waveform lanes come from snapshot lists taken from the playback and broadcast mixers,
 * filtered by checkboxes and sorted. Streams get capture request flags only for lanes that are not
 * drawn natively. The flagged set is kept so those flags can be cleared when a stream drops out or
 * capture stops. Nested classes hold the state of each node and edge in the network view.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.UI;

namespace PribeZa;

public sealed partial class LSSS_SyncMonitor : Window
{
    /// <summary>
    /// Rebuilds both lane lists from scratch on each call. The native flags are stored before
    /// filtering, so AddVisibleStreams and the later UpdateWaveformCaptureTargets both work from
    /// the same mode.
    /// </summary>
    private void RefreshWaveformStreamSnapshots(SessionManager session)
    {
        asioWaveformStreams.Clear();
        wasapiWaveformStreams.Clear();

        // The pattern `?.IsChecked == true` treats a missing checkbox, or one whose IsChecked is
        // null, as unchecked.
        bool showAsio = ShowAsioWaveformCheck?.IsChecked == true;
        bool showWasapi = ShowWasapiWaveformCheck?.IsChecked == true;
        bool showLocal = ShowLocalStreamsCheck?.IsChecked == true;
        bool showMic = ShowMicStreamsCheck?.IsChecked == true;
        bool showBgm = ShowBgmStreamsCheck?.IsChecked == true;
        bool showPeer = ShowPeerStreamsCheck?.IsChecked == true;
        asioLanesNative = NativeWaveformSource.MonitorNative;
        wasapiLanesNative = NativeWaveformSource.BroadcastNative;
        NativeWaveformSource.ApplyCapture();
        UpdateManagedWaveformCapture();

        AddVisibleStreams(session.PlaybackAudioMixer, showAsio, showLocal, showMic, showBgm, showPeer, asioWaveformStreams, asioLanesNative);
        AddVisibleStreams(session.BroadcastMixer, showWasapi, showLocal, showMic, showBgm, showPeer, wasapiWaveformStreams, wasapiLanesNative);
        SortWaveformStreams(asioWaveformStreams);
        SortWaveformStreams(wasapiWaveformStreams);
    }

    private static void AddVisibleStreams(
        AudioMixer? mixer,
        bool showMixer,
        bool showLocal,
        bool showMic,
        bool showBgm,
        bool showPeer,
        List<KeyValuePair<string, AudioStream>> target,
        bool native)
    {
        // If the mixer's lane toggle is off or the mixer is null, nothing is added and the target
        // list stays empty.
        if (!showMixer || mixer is null) return;
        // In native mode, when BGM lanes are shown and BGM is playing, this makes sure a "bgm"
        // stream exists so it can show up as a lane.
        if (native && showBgm && BgmPlayer.Instance.IsPlaying)
            mixer.EnsureLocalStream("bgm");
        foreach (var pair in mixer.GetAllStreamsWithName())
        {
            // A stream is added only if it passes all four checks in turn: the kind toggles, a
            // native track existing (native mode only), not being the self peer stream, and the
            // BGM lane being meaningful.
            if (!ShouldIncludeStream(pair.Key, showLocal, showMic, showBgm, showPeer)) continue;
            if (native && !NativeWaveformSource.TryTrackOf(pair.Key, out _)) continue;
            if (IsSelfPeerStream(pair.Key)) continue;
            if (!IsBgmLaneMeaningful(pair.Key)) continue;
            target.Add(pair);
        }
    }

    private static void SortWaveformStreams(List<KeyValuePair<string, AudioStream>> streams)
    {
        streams.Sort((a, b) =>
        {
            // Sorts first by kind key, then by ordinal name. Lane order therefore does not depend
            // on the mixer's enumeration order. Ordinal comparison is case-sensitive: "Z" sorts
            // before "a".
            int kind = StreamSortKey(a.Key).CompareTo(StreamSortKey(b.Key));
            if (kind != 0) return kind;
            return string.Compare(a.Key, b.Key, StringComparison.Ordinal);
        });
    }

    /// <summary>
    /// Only lanes of a mixer that is not drawn natively need managed capture. The HashSet keeps one
    /// entry for a stream that appears in both lists.
    /// </summary>
    private void UpdateWaveformCaptureTargets()
    {
        HashSet<AudioStream> targets = new();
        if (!asioLanesNative)
            foreach (var pair in asioWaveformStreams) targets.Add(pair.Value);
        if (!wasapiLanesNative)
            foreach (var pair in wasapiWaveformStreams) targets.Add(pair.Value);
        // Event capture is requested only when both text details and waveform events are checked.
        bool eventCapture = ShowTextDetailsCheck?.IsChecked == true &&
                            ShowWaveformEventsCheck?.IsChecked == true;

        // Streams flagged on the last call but no longer targeted get both flags cleared. Without
        // this step a stream that left the display would keep capturing.
        foreach (AudioStream stream in waveformCaptureTargets)
        {
            if (targets.Contains(stream)) continue;
            stream.SyncMonitorWaveformCaptureRequested = false;
            stream.SyncMonitorEventCaptureRequested = false;
        }
        foreach (AudioStream stream in targets)
        {
            stream.SyncMonitorWaveformCaptureRequested = true;
            stream.SyncMonitorEventCaptureRequested = eventCapture;
        }

        // The new set is stored for the next diff and for ClearWaveformCaptureTargets.
        waveformCaptureTargets.Clear();
        foreach (AudioStream stream in targets) waveformCaptureTargets.Add(stream);
    }

    /// <summary>
    /// Resets the flags on every remembered stream and empties the set. A later
    /// UpdateWaveformCaptureTargets then flags the targets again from nothing.
    /// </summary>
    private void ClearWaveformCaptureTargets()
    {
        foreach (AudioStream stream in waveformCaptureTargets)
        {
            stream.SyncMonitorWaveformCaptureRequested = false;
            stream.SyncMonitorEventCaptureRequested = false;
        }
        waveformCaptureTargets.Clear();
    }

    /// <summary>
    /// Pushes the current settings into the mixers and saves them. If the room page is showing, it
    /// refreshes that page's sync delay at once.
    /// </summary>
    private static void ApplySyncMonitorRuntimeSettings()
    {
        SessionManager.Instance.ApplyAudioMixerSettings(AppSetting.Instance);
        AppSetting.Instance.Save();
        if (App.MainWindow?.CurrentPage is LSSS_Room room)
            room.RefreshSyncDelayNow();
    }

    private void UpdateTimer_Tick(object? sender, object e)
    {
        // The starting allocation count is taken before any work. The finally block records it
        // even if the tick throws.
        long allocationStartBytes = AllocationDiagnostics.GetThreadAllocatedBytes();
        using UiNoPumpWait.Scope noPumpWait = UiNoPumpWait.Enter();
        try
        {
            tickCount++;
            StatusText.Text = $"更新 {tickCount}x  @ {waveformUpdateHz}Hz";

            ApplyTextDetailVisibility();

            SessionManager session = SessionManager.Instance;
            RabbitHoleClient client = session.Client;
            AppSetting settings = AppSetting.Instance;
            // Falls back to 48000 when the mixer rate is zero or negative, so the later calls
            // always receive a positive rate.
            int sampleRate = AudioMixer.SampleRate > 0 ? AudioMixer.SampleRate : 48000;

            bool networkView = IsNetworkViewMode;
            // In network view, the canvas size and graph data are refreshed only on text-detail
            // ticks while the window is not minimized. The animation runs on every tick while the
            // window is not minimized.
            if (networkView)
            {
                if (!isWindowMinimized && ShouldUpdateTextDetails())
                {
                    UpdateNetworkCanvasSize();
                    UpdateNetworkView(session, client, settings);
                }
                if (!isWindowMinimized) AnimateNetworkView();
                StatusText.Text = $"ネットワークビュー / 更新 {tickCount}x";
            }
            else if (WaveformCaptureCheck.IsChecked == true)
            {
                // The timeline is not updated while the window is minimized or when capture is not
                // needed; only the status text changes.
                if (isWindowMinimized || !IsWaveformCaptureNeeded())
                {
                    StatusText.Text = $"波形停止 / テキスト1Hz / 更新 {tickCount}x";
                }
                else
                {
                    UpdateWaveformTimeline(session, sampleRate);
                }
            }
            else
            {
                if (ShouldUpdateTextDetails())
                {
                    UpdateWaveformTextOnly(session, sampleRate);
                }

                StatusText.Text = $"波形表示OFF / テキスト1Hz / 更新 {tickCount}x";
            }

            // This block runs on the reduced text schedule whichever display mode is active.
            if (ShouldUpdateTextDetails())
            {
                UpdateOutputSyncButtons();
                UpdateMonitorSyncModeUi();
                UpdateEchoReturnUi();
                UpdateRoleWaveformHeaders();
                UpdatePeerCorrectionTable(session, client, sampleRate);

                // The text tables are built only when details are shown. ApplyTextDetailVisibility
                // collapses their panels otherwise.
                if (ShowTextDetailsCheck.IsChecked == true)
                {
                    GlobalText.Text = BuildGlobalText(session, settings, sampleRate);
                    PeersText.Text = BuildPeersText(session, client, settings);
                    WasapiStreamsText.Text = BuildStreamTable("WASAPI", session.BroadcastMixer, sampleRate);
                    AsioStreamsText.Text = BuildStreamTable("ASIO", session.PlaybackAudioMixer, sampleRate);
                }
            }
        }
        finally
        {
            AllocationDiagnostics.Record(31,
                allocationStartBytes);
        }
    }

    /// <summary>
    /// With waveformUpdateHz = 30, this returns true on ticks 1, 31, 61 and so on, which is once
    /// per 30 ticks. A value of 0 or below gives a ratio of 1, so it returns true on every tick.
    /// Tick 1 always qualifies, so the text fills on the first tick.
    /// </summary>
    private bool ShouldUpdateTextDetails()
    {
        int ratio = Math.Max(1, waveformUpdateHz);
        return ratio == 1 || tickCount % ratio == 1;
    }

    private void ApplyTextDetailVisibility()
    {
        // One visibility value is shared by every detail panel, so they all show or hide together.
        Visibility v = ShowTextDetailsCheck?.IsChecked == true
            ? Visibility.Visible
            : Visibility.Collapsed;

        // Each element is null-checked, and any that is null is skipped.
        if (GlobalHeader is not null) GlobalHeader.Visibility = v;
        if (GlobalBorder is not null) GlobalBorder.Visibility = v;
        if (PeersHeader is not null) PeersHeader.Visibility = v;
        if (PeersBorder is not null) PeersBorder.Visibility = v;
        if (PeerCorrectionHeader is not null) PeerCorrectionHeader.Visibility = v;
        if (PeerCorrectionBorder is not null) PeerCorrectionBorder.Visibility = v;
        if (WasapiStreamsHeader is not null) WasapiStreamsHeader.Visibility = v;
        if (WasapiStreamsBorder is not null) WasapiStreamsBorder.Visibility = v;
        if (AsioStreamsHeader is not null) AsioStreamsHeader.Visibility = v;
        if (AsioStreamsBorder is not null) AsioStreamsBorder.Visibility = v;
        if (WaveformRangeText is not null) WaveformRangeText.Visibility = v;
        if (WaveformReferencePanel is not null) WaveformReferencePanel.Visibility = v;
        if (WaveformLegendPanel is not null) WaveformLegendPanel.Visibility = v;
        if (WaveformDisplayOptionsPanel is not null)
            WaveformDisplayOptionsPanel.Visibility = v;
        if (WaveformPeakControlsPanel is not null)
            WaveformPeakControlsPanel.Visibility = v;
        if (MeasurementResultText is not null)
            MeasurementResultText.Visibility = v;
        if (TestSignalHeader is not null)
            TestSignalHeader.Visibility = v;
        if (TestSignalBorder is not null)
            TestSignalBorder.Visibility = v;
        ApplyLaneDetailVisibility(v);
    }

    /// <summary>
    /// Applies the same visibility to the text labels of every ASIO and WASAPI lane, so lane
    /// details follow the same checkbox.
    /// </summary>
    private void ApplyLaneDetailVisibility(Visibility visibility)
    {
        foreach (WaveformLaneView lane in
            asioLaneViews.Values.Concat(wasapiLaneViews.Values))
        {
            lane.SyncJbufText.Visibility = visibility;
            lane.BufferSamplesText.Visibility = visibility;
            lane.LevelText.Visibility = visibility;
            lane.PeakText.Visibility = visibility;
            lane.ExpectedText.Visibility = visibility;
        }
    }

    /// <summary>
    /// Holds one network-view node: a layout position, a separate drawn position with a validity
    /// flag, a screen position, pin, drag and press state, a liveness flag, and its XAML shapes.
    /// Only the avatar parts may be null.
    /// </summary>
    private sealed class NetworkNode
    {
        public double X;
        public double Y;
        public double DrawX;
        public double DrawY;
        public bool DrawValid;
        public double ScreenX;
        public double ScreenY;
        public bool Pinned;
        public bool Dragging;
        public bool Alive;
        public double PressX;
        public double PressY;
        public bool Moved;
        public required Ellipse Circle { get; init; }
        public required TextBlock Label { get; init; }
        public required Ellipse MasterRing { get; init; }
        public Ellipse? AvatarBackground { get; init; }
        public PersonPicture? Avatar { get; init; }
        public string AvatarKey = "";
        public required TextBlock ValueText { get; init; }
        public required bool IsMic { get; init; }
        public required bool IsSelf { get; init; }
        public required string PeerName { get; init; }
    }

    /// <summary>
    /// Holds one network-view edge: its line, its label, a liveness flag, a distance, style values
    /// and tooltip text. DistMs, Style and AppliedStyle start at -1 until they are assigned.
    /// </summary>
    private sealed class NetworkEdge
    {
        public required Line Line { get; init; }
        public required TextBlock Label { get; init; }
        public bool Alive;
        public double DistMs = -1;
        public int Style = -1;
        public int AppliedStyle = -1;
        public string TooltipText = "";
    }

    // MeasurementCorrectionSuggestion stands in LSSS_SyncMonitor.WaveformTypes.cs.

    private static readonly int[] ScaleBarCandidatesMs = { 1, 2, 5, 10, 20, 50, 100, 200, 500 };
}
