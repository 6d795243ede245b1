/*
 * Drives the sync monitor window's controls and diagnostic text. The toggles, lane sliders and
 * reference picks write into the shared `AppSetting.Instance.sessionSetting`, save when something
 * changed, and then ask the current room page to re-read its sync delay. The header and warning
 * helpers compare against the previous text or state before touching a control. The text builders
 * turn session, client and mixer statistics into fixed-width tables; the stream table keeps
 * per-stream counter baselines in `streamCounterBaselines`, so its Underrun and Lost columns show
 * growth since the previous call. The test buttons wrap `SyncTestController`, and the timeline
 * update applies one pending waveform frame and queues the next build.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using NAudio.Wave;
using WinRT;

namespace PribeZa;

public sealed partial class LSSS_SyncMonitor : global::Microsoft.UI.Xaml.Window, global::Microsoft.UI.Xaml.Markup.IComponentConnector
{
    /// <summary>
    /// The isAsio flag picks which session flag is compared. Saving and the room refresh happen
    /// only on a real change, but the button styles are always refreshed. For example, with
    /// asioSyncDelay already true and enabled true, nothing is saved and only
    /// UpdateOutputSyncButtons runs.
    /// </summary>
    private void SetOutputSyncEnabled(bool isAsio, bool enabled)
    {
        var session = AppSetting.Instance.sessionSetting;
        var changed = false;
        if (isAsio && session.asioSyncDelay != enabled)
        {
            session.asioSyncDelay = enabled;
            changed = true;
        }
        if (!isAsio && session.wasapiSyncDelay != enabled)
        {
            session.wasapiSyncDelay = enabled;
            changed = true;
        }
        if (changed)
        {
            AppSetting.Instance.Save();
            RefreshRoomSyncDelay();
        }
        UpdateOutputSyncButtons();
    }

    /// <summary>
    /// Maps the chosen lane to a reference mode. Local or mic streams become self-mic; these are
    /// tested before BGM, so a name matching both is treated as mic. BGM streams become self-BGM,
    /// and any other name becomes a peer reference with that name stored. Picking a lane also turns
    /// off auto BGM reference and turns on the sync feature.
    /// </summary>
    private static void ApplyLaneSyncReference(string mixerName, string streamName)
    {
        var session = AppSetting.Instance.sessionSetting;
        var changed = false;
        string mode;
        if (IsLocalStream(streamName) || IsMicStream(streamName))
        {
            mode = SyncRefModeSelfMic;
        }
        else if (IsBgmStream(streamName))
        {
            mode = SyncRefModeSelfBgm;
        }
        else
        {
            // The peer name is written only in this branch. In the self modes the old peer name
            // stays stored, but SyncLegacyTargetFromReferenceSetting ignores it unless the mode is
            // peer.
            mode = SyncRefModePeer;
            if (session.syncReferencePeerName != streamName)
            {
                session.syncReferencePeerName = streamName;
                changed = true;
            }
        }
        if (session.syncReferenceMode != mode)
        {
            session.syncReferenceMode = mode;
            changed = true;
        }
        if (session.syncAutoBgmReference)
        {
            session.syncAutoBgmReference = false;
            changed = true;
        }
        if (!session.syncFeatureEnabled)
        {
            session.syncFeatureEnabled = true;
            changed = true;
        }
        // レーンを起こしたモニターは、その系の遅延計算も起こす。
        var isAsio = string.Equals(mixerName, "ASIO", StringComparison.Ordinal);
        // A mixer name other than exactly "ASIO" (ordinal, so case-sensitive) is treated as the
        // broadcast side and turns on the WASAPI delay flag instead.
        if (isAsio && !session.asioSyncDelay)
        {
            session.asioSyncDelay = true;
            changed = true;
        }
        if (!isAsio && !session.wasapiSyncDelay)
        {
            session.wasapiSyncDelay = true;
            changed = true;
        }
        // Each write above only sets changed, so the settings are saved at most once per call.
        if (changed)
        {
            AppSetting.Instance.Save();
        }
        // These two run even when nothing changed, so the session target name and the room page
        // are brought back in line with the stored settings each time.
        SyncLegacyTargetFromReferenceSetting();
        RefreshRoomSyncDelay();
    }

    /// <summary>
    /// These are "no sync" buttons, so each is highlighted when that output's delay is off, the
    /// inverse of the flag.
    /// </summary>
    private void UpdateOutputSyncButtons()
    {
        var session = AppSetting.Instance.sessionSetting;
        SetButtonActive(AsioNoSyncButton, !session.asioSyncDelay);
        SetButtonActive(WasapiNoSyncButton, !session.wasapiSyncDelay);
    }

    /// <summary>
    /// The last kind and device text are cached in fields. The header controls are rewritten only
    /// when either differs, so repeated calls with an unchanged engine leave the TextBlocks
    /// untouched.
    /// </summary>
    private void UpdateRoleWaveformHeaders()
    {
        var setting = AppSetting.Instance;
        var engine = AudioEngine.Instance;

        var monitorKind = engine.MonitorBackendKind;
        var monitorDevice = AudioRoleUiText.MonitorDeviceName(setting, monitorKind);
        // The native suffix is added before the comparison below, so switching to the native
        // WASAPI path counts as a change even on the same device.
        if (monitorKind == AudioBackendKind.Wasapi && engine.IsMonitorNativeWasapi)
        {
            monitorDevice += " / ネイティブ";
        }
        if (monitorKind != lastMonitorHeaderKind
            || !string.Equals(monitorDevice, lastMonitorHeaderDevice, StringComparison.Ordinal))
        {
            lastMonitorHeaderKind = monitorKind;
            lastMonitorHeaderDevice = monitorDevice;
            ApplyRoleHeader(AsioWaveformHeader, AsioWaveformDeviceText, "モニター", monitorKind, monitorDevice);
        }

        var broadcastKind = engine.BroadcastBackendKind;
        var broadcastDevice = AudioRoleUiText.BroadcastDeviceName(setting, broadcastKind);
        // The native broadcast mixer check wins over native ASIO output, so at most one suffix is
        // appended.
        if (engine.UsingNativeBroadcastMixer)
        {
            broadcastDevice += " / ネイティブ配信 (波形は観測用の複製)";
        }
        else if (engine.IsBroadcastNativeAsio)
        {
            broadcastDevice += " / ネイティブ ASIO 出力";
        }
        if (broadcastKind != lastBroadcastHeaderKind
            || !string.Equals(broadcastDevice, lastBroadcastHeaderDevice, StringComparison.Ordinal))
        {
            lastBroadcastHeaderKind = broadcastKind;
            lastBroadcastHeaderDevice = broadcastDevice;
            ApplyRoleHeader(WasapiWaveformHeader, WasapiWaveformDeviceText, "配信・録音", broadcastKind, broadcastDevice);
        }
    }

    /// <summary>
    /// Builds the header as the role plus the backend label in parentheses. An empty device label
    /// collapses the second line and clears its tooltip instead of leaving an empty row.
    /// </summary>
    private static void ApplyRoleHeader(
        Microsoft.UI.Xaml.Controls.TextBlock header,
        Microsoft.UI.Xaml.Controls.TextBlock deviceLine,
        string roleLabel,
        AudioBackendKind kind,
        string deviceName)
    {
        header.Text = roleLabel + " (" + AudioRoleUiText.BackendKindLabel(kind) + ")";
        var label = AudioRoleUiText.DeviceLabel(kind, deviceName);
        deviceLine.Text = label;
        deviceLine.Visibility = label.Length > 0
            ? Microsoft.UI.Xaml.Visibility.Visible
            : Microsoft.UI.Xaml.Visibility.Collapsed;
        Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(deviceLine, label.Length > 0 ? label : null);
    }

    /// <summary>
    /// Any mixer name other than an exact "ASIO" gets the broadcast/recording label.
    /// </summary>
    private static string MixerRoleLabel(string mixerName)
    {
        return string.Equals(mixerName, "ASIO", StringComparison.Ordinal) ? "モニター" : "配信・録音";
    }

    /// <summary>
    /// Active uses the app's AccentButtonStyle resource; inactive sets a null style so the default
    /// applies. The style is assigned only when the reference differs, which avoids needless
    /// restyling.
    /// </summary>
    private static void SetButtonActive(global::Microsoft.UI.Xaml.Controls.Button button, bool active)
    {
        var desired = active ? Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"] as Microsoft.UI.Xaml.Style : null;
        var current = button.Style;
        if (!ReferenceEquals(current, desired)) button.Style = desired;
    }

    /// <summary>
    /// The warning appears only when all five hold: the lane is on the ASIO mixer, output sync is
    /// on, the lane's stored correction is nonzero, the monitor sync mode resolves to Full, and the
    /// lane is the sync reference.
    /// </summary>
    private static void UpdateCorrWarn(
        WaveformLaneView view,
        WaveformLaneModel model,
        AppSetting.SessionSetting s,
        bool outputSyncOn)
    {
        var corr = s.GetPeerDelayCorrectionMs(model.StreamName);
        var show = string.Equals(model.MixerName, "ASIO", StringComparison.Ordinal)
            && outputSyncOn
            && corr != 0
            && s.ResolvedMonitorSyncMode() == MonitorSyncMode.Full
            && IsSyncReferenceLane(model, s);
        var vis = show ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        // Visibility is written only when it differs, and the method returns before building text
        // when the warning is hidden.
        if (view.CorrWarnText.Visibility != vis) view.CorrWarnText.Visibility = vis;
        if (!show) return;
        // Fullモニターでは基準ピアの補正は基準だけでなく全ストリームを動かす。
        // 「自分の歌唱位置が狂う」理由を短く、正しく書く。
        var msg = corr < 0
            ? $"⚠ 基準への補正: モニター全体が +{-corr} ms 深くなります"
            : $"⚠ 基準への補正: 合図が {corr} ms 遅れ、歌唱位置もずれます";
        // Text is compared first so an unchanged message does not reassign the control.
        if (!string.Equals(view.CorrWarnText.Text, msg, StringComparison.Ordinal)) view.CorrWarnText.Text = msg;
        SetToolTipIfChanged(view.CorrWarnText,
            "モニターでは基準ピアを遅延 0 に固定しています (合図を遅らせると自分の歌唱位置が動くため)。\n"
            + "そこへ補正を入れると基準だけが動くのではなく、正規化で他の全ストリームが持ち上がります。\n"
            + "基準を動かす意図がなければ 0 に戻してください (スライダーをダブルクリック)。\n"
            + "配信・録音側では基準も他と同じように整列するため、補正はそのまま相対位置として効きます。");
    }

    /// <summary>
    /// Lanes without a peer name ignore the slider. The value is clamped to -100..100 and rounded,
    /// so 37.6 stores 38 and 150 stores 100. An unchanged value returns before the session is
    /// written or the runtime settings are reapplied.
    /// </summary>
    private static void ApplyLaneCorrSlider(WaveformLaneView view, double newValue)
    {
        if (string.IsNullOrEmpty(view.LanePeerName)) return;
        var v = (int)Math.Round(Math.Clamp(newValue, -100, 100));
        var session = AppSetting.Instance.sessionSetting;
        if (session.GetPeerDelayCorrectionMs(view.LanePeerName) == v) return;
        session.SetPeerDelayCorrectionMs(view.LanePeerName, v);
        view.CorrValueText.Text = FormatCorrValue(v);
        ApplySyncMonitorRuntimeSettings();
    }

    /// <summary>
    /// The mic offset is clamped between 0 and the default waveform window length and rounded. It
    /// uses RequestSave rather than an immediate Save, then refreshes the room's sync delay.
    /// </summary>
    private static void ApplyLaneMicSlider(WaveformLaneView view, double newValue)
    {
        var v = (int)Math.Round(Math.Clamp(newValue, 0, DefaultWaveformWindowMs));
        var session = AppSetting.Instance.sessionSetting;
        if (session.micOffsetMs == v) return;
        session.micOffsetMs = v;
        AppSetting.RequestSave();
        view.MicValueText.Text = $"{v} ms";
        RefreshRoomSyncDelay();
    }

    /// <summary>
    /// The custom format gives an explicit sign: 5 becomes "+5 ms", -3 becomes "-3 ms" and 0
    /// becomes "0 ms".
    /// </summary>
    private static string FormatCorrValue(int v)
    {
        return $"{v:+0;-0;0} ms";
    }

    /// <summary>
    /// Needs the button's XamlRoot to host a dialog and returns silently without it. When the
    /// engine cannot measure, an explanatory dialog is shown instead, and any failure showing it is
    /// swallowed.
    /// </summary>
    private static async Task MeasureMicOffsetFromLaneAsync(global::Microsoft.UI.Xaml.Controls.Button sourceButton)
    {
        var root = sourceButton.XamlRoot;
        if (root is null) return;
        if (!AudioEngine.Instance.CanMeasureMicLatency)
        {
            try
            {
                var info = new global::Microsoft.UI.Xaml.Controls.ContentDialog
                {
                    XamlRoot = root,
                    Title = "計測できません",
                    Content = "オーディオ入出力が起動していません。設定でモニター音声 (ASIO/WASAPI/VST) を有効にしてからやり直してください。",
                    CloseButtonText = "OK"
                };
                _ = await DialogHost.ShowAsync(info);
            }
            catch { }
            return;
        }
        try
        {
            var dlg = new LSSS_MicLatencyDialog
            {
                XamlRoot = root
            };
            var result = await DialogHost.ShowAsync(dlg);
            // The offset is stored only when the user confirms and the dialog produced a
            // non-negative value, after MicLatencyPolicy clamping. Cancelling or an exception
            // leaves the setting unchanged.
            if (result == global::Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary && dlg.MeasuredMs >= 0)
            {
                AppSetting.Instance.sessionSetting.micOffsetMs = MicLatencyPolicy.Clamp(dlg.MeasuredMs);
                AppSetting.Instance.Save();
                RefreshRoomSyncDelay();
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// SyncTargetName carries the peer name only in peer mode with a non-blank name; every other
    /// case sets it to null.
    /// </summary>
    private static void SyncLegacyTargetFromReferenceSetting()
    {
        var session = AppSetting.Instance.sessionSetting;
        SessionManager.Instance.SyncTargetName = session.syncReferenceMode == SyncRefModePeer
            && !string.IsNullOrWhiteSpace(session.syncReferencePeerName)
            ? session.syncReferencePeerName
            : null;
    }

    /// <summary>
    /// Does nothing unless the main window's current page is the room page.
    /// </summary>
    private static void RefreshRoomMonitorAlign()
    {
        if (App.MainWindow?.CurrentPage is LSSS_Room r) r.RefreshMonitorAlignTarget();
    }

    /// <summary>
    /// Same page check. The room's sync feature UI, current delay and mic offset UI are refreshed
    /// in that order.
    /// </summary>
    private static void RefreshRoomSyncDelay()
    {
        if (App.MainWindow?.CurrentPage is LSSS_Room r)
        {
            r.RefreshSyncFeatureUi();
            r.RefreshSyncDelayNow();
            r.SyncMicOffsetUiFromSetting();
        }
    }

    private void TestStart_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        try
        {
            // A missing selection or tag falls back to "ClickTrain", and only the exact tag
            // "Silence" selects silence.
            var typeTag = (TestSignalCombo.SelectedItem as Microsoft.UI.Xaml.Controls.ComboBoxItem)?.Tag as string ?? "ClickTrain";
            var type = typeTag == "Silence" ? TestSignalInjector.SignalType.Silence : TestSignalInjector.SignalType.ClickTrain;
            // A non-positive mixer rate falls back to 48000.
            var sr = AudioMixer.SampleRate > 0 ? AudioMixer.SampleRate : 48000;
            var periodMs = TestPeriodBox.Value;
            // A NaN or non-positive period falls back to 200 ms.
            if (double.IsNaN(periodMs) || periodMs <= 0) periodMs = 200;
            // The period in milliseconds is converted to samples with a floor of 1; 200 ms at
            // 48000 Hz gives 9600 samples.
            var periodSamples = Math.Max(1, (int)Math.Round(periodMs * sr / 1000.0));
            // The pulse count is rounded and kept at 1 or more.
            var count = (int)Math.Max(1, Math.Round(TestCountBox.Value));
            var amp = TestAmpBox.Value;
            // A NaN amplitude becomes 0.7 before the clamp to 0..1.
            if (double.IsNaN(amp)) amp = 0.7;
            amp = Math.Clamp(amp, 0.0, 1.0);

            var parms = new SyncTestController.TestParams
            {
                Type = type,
                PeriodSamples = periodSamples,
                TotalPulses = count,
                Amplitude = amp,
                TailMs = 2000,
                InjectBgm = TestInjectBgmCheck.IsChecked == true
            };

            bool started;
            // Armed mode calls StartArmed instead of starting the signal at once. Either call
            // returns false when a test is already in progress.
            if (TestArmForPeerCheck.IsChecked == true)
            {
                started = SyncTestController.Instance.StartArmed(parms);
            }
            else
            {
                started = SyncTestController.Instance.Start(parms);
            }
            if (!started)
            {
                TestStateText.Text = "Cannot start: another test is in progress.";
            }
        }
        catch (Exception ex)
        {
            TestStateText.Text = "Start failed: " + ex.Message;
        }
    }

    private void TestStop_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        SyncTestController.Instance.Stop();
    }

    /// <summary>
    /// Opens only an existing folder from the last result. The path is quoted so spaces survive as
    /// one explorer argument.
    /// </summary>
    private void TestOpenFolder_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        var folder = SyncTestController.Instance.LastResult?.SessionFolder;
        if (string.IsNullOrEmpty(folder) || !System.IO.Directory.Exists(folder)) return;
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            TestStateText.Text = "Open folder failed: " + ex.Message;
        }
    }

    private void OnTestStateChanged(SyncTestController.State state, string message)
    {
        // These four states count as a running test: start and the option checkboxes are disabled,
        // and stop is enabled.
        var busy = state == SyncTestController.State.ArmedListening
                   || state == SyncTestController.State.Running
                   || state == SyncTestController.State.Tailing
                   || state == SyncTestController.State.Analyzing;
        TestStartButton.IsEnabled = !busy;
        TestStopButton.IsEnabled = busy;
        TestArmForPeerCheck.IsEnabled = !busy;
        TestInjectBgmCheck.IsEnabled = !busy;

        var res = SyncTestController.Instance.LastResult;
        TestOpenFolderButton.IsEnabled = res != null && !string.IsNullOrEmpty(res.SessionFolder);

        // With no current parameters the total shows 0. The pulse counter appears only while
        // Running or Tailing.
        var total = SyncTestController.Instance.CurrentParams?.TotalPulses ?? 0;
        var emitted = TestSignalInjector.PulsesEmitted;
        var sb = new System.Text.StringBuilder();
        sb.Append($"State: {state}");
        if (state == SyncTestController.State.Running || state == SyncTestController.State.Tailing)
        {
            sb.Append($"   Pulses: {emitted}/{total}");
        }
        sb.Append("\n");
        sb.Append(message);
        TestStateText.Text = sb.ToString();

        // Done with an analysis shows its summary. Done without an analysis falls through and
        // clears the text, since Done is neither Idle nor Failed.
        if (state == SyncTestController.State.Done && res?.Analysis != null)
        {
            TestResultText.Text = res.Analysis.FormatSummary();
        }
        else if (state != SyncTestController.State.Idle && state != SyncTestController.State.Failed)
        {
            // Idle/Failed keep the previous result text so the user can still read it.
            TestResultText.Text = "";
        }
    }

    /// <summary>
    /// The base delays are held in samples and shown with their millisecond value from MsString at
    /// rate sr. Fixed field widths keep the columns aligned, and the last line is appended without
    /// a newline.
    /// </summary>
    private static string BuildGlobalText(SessionManager session, AppSetting appSetting, int sr)
    {
        var sb = new System.Text.StringBuilder();
        var s = appSetting.sessionSetting;
        var wasapiBase = session.CurrentSyncDelaySamples;
        var asioBase = session.CurrentAsioDelaySamples;
        var buf = appSetting.wasapiSetting.bufferMs;
        sb.AppendLine($"SYNC reference: {GetSyncReferenceShort(s)}");
        sb.AppendLine($"Broadcast sync: {FormatOnOff(s.wasapiSyncDelay),7}  base {wasapiBase,7} spl ({MsString(wasapiBase, sr),9})");
        sb.AppendLine($"Monitor sync  : {FormatOnOff(s.asioSyncDelay),7}  base {asioBase,7} spl ({MsString(asioBase, sr),9})");
        sb.AppendLine($"self micOffset: {s.micOffsetMs,7} ms                  (speaker -> air -> mic loopback)");
        sb.AppendLine($"Broadcast buf : {buf,7} ms                  (driver buffer, separate concept)");

        // A missing client replaces both send and receive rows with a single placeholder line.
        var client = session.Client;
        sb.AppendLine();
        sb.AppendLine("--- send/recv pipeline (drop=自PC詰まり / ネットロスは peers の txL% を参照) ---");
        sb.AppendLine($"capture drop  : {DropStat(session.CaptureSendDropCount, session.LastCaptureSendDropAgeMs),-22} queue {session.CaptureSendQueueDepth,4}   (capture->serialize)");
        if (client != null)
        {
            sb.AppendLine($"send drop     : {DropStat(client.SendDropCount, client.LastSendDropAgeMs),-22} queue {client.SendQueueDepth,4}   (serialize->UDP)");
            sb.Append($"recv drop     : {DropStat(client.RecvDropCount, client.LastRecvDropAgeMs),-22} queue {client.RecvQueueDepth,4}   (unknownPeer {client.RecvUnknownPeerDropCount}, serverBin {client.RecvServerBinaryDropCount})");
        }
        else
        {
            sb.Append("send/recv drop: (no client)");
        }
        return sb.ToString();
    }

    /// <summary>
    /// A count of zero or less prints "0". With an age, under 60 s prints seconds and otherwise
    /// minutes: 45000 ms with count 3 gives "3 (45s ago)", and 90500 ms gives "2m ago". Without an
    /// age only the count is shown.
    /// </summary>
    private static string DropStat(int count, long? lastAgeMs)
    {
        if (count <= 0) return "0";
        if (lastAgeMs is { } age)
        {
            var sec = age / 1000.0;
            var ago = sec < 60 ? sec.ToString("F0", CultureInfo.InvariantCulture) + "s ago" : (sec / 60.0).ToString("F0", CultureInfo.InvariantCulture) + "m ago";
            return $"{count} ({ago})";
        }
        return count.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Writes a header and a 158-character rule. Without a client only the header is returned. The
    /// local connection is skipped, and each peer row begins with its own newline.
    /// </summary>
    private static string BuildPeersText(SessionManager session, RabbitHoleClient client, AppSetting appSetting)
    {
        var sb = new System.Text.StringBuilder();
        var s = appSetting.sessionSetting;
        sb.AppendLine($"{"Name",-12} {"ProbeRtt",9} {"Fwd",8} {"Bwd",8} {"Net",8} {"txU%(now)",12} {"txL%(now)",12} {"rxU%(now)",12} {"rxL%(now)",12} {"MicOff",6} {"AutoW",8} {"AutoA",8} {"Manual",8} {"Drift",8} REF");
        sb.Append(new string('-', 158));
        if (client == null) return sb.ToString();
        var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var conns = client.GetConnections();
        var any = false;
        foreach (var ci in conns)
        {
            if (ci.IsMe) continue;
            any = true;
            sb.AppendLine();
            var isRef = IsReferencePeer(s, ci.UserName);
            // A probe RTT of 0 or less prints a dash. The split latency columns print dashes
            // unless the connection has split latency.
            var rttStr = ci.ProbeRttMs > 0 ? ci.ProbeRttMs.ToString("F1", CultureInfo.InvariantCulture) + "ms" : "    -   ";
            var fwdStr = ci.HasSplitLatency ? ci.ForwardLatencyMs.ToString("F1", CultureInfo.InvariantCulture) + "ms" : "   -  ";
            var bwdStr = ci.HasSplitLatency ? ci.BackwardLatencyMs.ToString("F1", CultureInfo.InvariantCulture) + "ms" : "   -  ";
            var netStr = ci.HasSplitLatency ? ci.NetRttMs.ToString("F1", CultureInfo.InvariantCulture) + "ms" : "   -  ";
            // Rates are aggregated over a 10000 ms window ending at nowMs. The tx columns use the
            // remote-reported snapshot and the rx columns use the local one.
            var remote = ci.GetRemoteRate(nowMs, 10_000);
            var local = ci.GetLocalRate(nowMs, 10_000);
            var latestRemote = ci.GetRemoteLatestRate();
            var latestLocal = ci.GetLocalLatestRate();
            var txU = RateWithLatest(remote, latestRemote, r => r.UnderrunRate);
            var txL = RateWithLatest(remote, latestRemote, r => r.SeqSkipRate);
            var rxU = RateWithLatest(local, latestLocal, r => r.UnderrunRate);
            var rxL = RateWithLatest(local, latestLocal, r => r.SeqSkipRate);
            var corr = s.GetPeerDelayCorrectionMs(ci.UserName);
            var autoWasapi = "-";
            var autoAsio = "-";
            var residual = "-";
            // The auto and residual columns stay "-" for peers missing from the current delay
            // info.
            if (session.CurrentSyncPeerDelayInfo.TryGetValue(ci.UserName, out var pd))
            {
                autoWasapi = FormatSignedMsOrDash(pd.WasapiAutoExtraMs);
                autoAsio = FormatSignedMsOrDash(pd.AsioAutoExtraMs);
                residual = FormatMsOrDash(pd.AsioResidualMs);
            }
            // A nonzero manual correction gets an explicit sign, so 7 prints "+7ms" and -4 prints
            // "-4ms".
            var manualStr = corr == 0 ? "0ms" : $"{corr:+#;-#}ms";
            sb.Append($"{Truncate(ci.UserName, 12),-12} {rttStr,9} {fwdStr,8} {bwdStr,8} {netStr,8} {txU,12} {txL,12} {rxU,12} {rxL,12} {ci.MicOffsetMs + "ms",6} {autoWasapi,8} {autoAsio,8} {manualStr,8} {residual,8} {(isRef ? "  *" : "   ")}");
        }

        if (!any) sb.Append("\n(no peers)");

        // The mesh section is added only when the snapshot has entries. Each key pairs reporter
        // and target, and ages use Environment.TickCount64 rather than the wall clock used above.
        var reports = new List<KeyValuePair<(string, string), PeerMeshStore.MeshLink>>();
        session.PeerMeshStore.FillSnapshot(reports);
        if (reports.Count > 0)
        {
            var meshTickNow = Environment.TickCount64;
            sb.AppendLine();
            sb.AppendLine();
            sb.AppendLine("Mesh reports (reporter→target: ピア視点の計測値)");
            sb.Append($"{"Reporter",-12} {"Target",-12} {"Ping",7} {"ProbeRtt",9} {"Net",7} {"Fwd",7} {"Bwd",7} {"Age",7}");
            foreach (var item in reports)
            {
                var l = item.Value;
                sb.AppendLine();
                var meshAgeStr = (l.MeasurementAgeMs(meshTickNow) / 1000.0).ToString("F1", CultureInfo.InvariantCulture) + "s";
                sb.Append($"{Truncate(item.Key.Item1, 12),-12} {Truncate(item.Key.Item2, 12),-12} {MeshMsString(l.PingMs),7} {MeshMsString(l.ProbeRttMs),9} {MeshMsString(l.NetRttMs),7} {MeshMsString(l.ForwardMs),7} {MeshMsString(l.BackwardMs),7} {meshAgeStr,7}");
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// A negative value prints "-" in place of a measurement.
    /// </summary>
    private static string MeshMsString(int ms)
    {
        return ms < 0 ? "-" : ms.ToString() + "ms";
    }

    /// <summary>
    /// An invalid aggregate prints a padded dash. Otherwise both fractions become percentages with
    /// two decimals, so 0.0123 and 0.05 give "1.23(5.00)", and an invalid latest shows "(-)".
    /// </summary>
    private static string RateWithLatest(
        ConnectionInfo.RemoteRateSnapshot aggregate,
        ConnectionInfo.RemoteRateSnapshot latest,
        Func<ConnectionInfo.RemoteRateSnapshot, double> selector)
    {
        if (!aggregate.Valid) return "     -     ";
        var current = (selector(aggregate) * 100.0).ToString("F2", CultureInfo.InvariantCulture);
        var now = latest.Valid
            ? (selector(latest) * 100.0).ToString("F2", CultureInfo.InvariantCulture)
            : "-";
        return current + "(" + now + ")";
    }

    /// <summary>
    /// On a native lane, streams without a track mapping are skipped. The managed buffer counters
    /// are zeroed and then filled from native diagnostics where available.
    /// </summary>
    private string BuildStreamTable(string mixerName, AudioMixer? mixer, int sr)
    {
        if (mixer == null) return "(no mixer)";
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"{"Stream",-18} {"Sync",10} {"JBuf",10} {"Total",10} {"BuffSize",10} {"Underrun",8} {"Lost",6} {"Mode",-14}");
        sb.Append(new string('-', 94));
        var any = false;
        var liveKeys = new HashSet<string>(StringComparer.Ordinal);
        var isAsioLane = string.Equals(mixerName, "ASIO", StringComparison.Ordinal);
        var nativeLane = NativeWaveformSource.IsNativeMixer(isAsioLane);
        var asioManager = AsioManager.InstanceOrNull;
        foreach (var kv in mixer.GetAllStreamsWithName())
        {
            int track = -1;
            if (nativeLane && !NativeWaveformSource.TryTrackOf(kv.Key, out track)) continue;
            any = true;
            sb.AppendLine();
            var s = kv.Value;
            var counterKey = mixerName + ":" + kv.Key;
            liveKeys.Add(counterKey);
            var sync = s.DelaySamples;
            var jitter = s.JitterBufferSamples;
            var avail = s.GetAllSampleCount();
            var underrun = s.UnderrunCount;
            var seqSkip = s.SeqSkipCount;
            string? nativeMode = null;
            if (nativeLane)
            {
                jitter = 0;
                avail = 0;
                underrun = 0;
                seqSkip = 0;
                nativeMode = "Native";
                // Only tracks from 3 upward have a non-negative peer index and are looked up in
                // the native diagnostics.
                var peerIndex = track - 3;
                if (peerIndex >= 0 && asioManager != null)
                {
                    if (asioManager.TryGetNativePeerDiagnostics(peerIndex, out var diag))
                    {
                        seqSkip = diag.SeqSkip;
                        if (isAsioLane)
                        {
                            jitter = diag.EffectiveTargetFrames;
                            avail = diag.RingFillFrames;
                            underrun = diag.UnderrunEvents;
                            nativeMode = $"Native({diag.EffectiveTargetFrames})";
                        }
                    }
                    // Broadcast diagnostics replace the buffer values only on the non-ASIO lane.
                    // The sequence skip count from the peer diagnostics applies to both lanes.
                    if (!isAsioLane && asioManager.TryGetNativeBroadcastPeerDiagnostics(peerIndex, out var rx))
                    {
                        jitter = rx.TargetQueueFrames;
                        avail = rx.RingFillFrames;
                        underrun = rx.UnderrunBlocks;
                        nativeMode = $"Native({rx.TargetQueueFrames})";
                    }
                }
            }
            // Total is the sync delay plus the jitter buffer, both in samples.
            var total = sync + jitter;
            long deltaUnderrun = 0;
            long deltaLost = 0;
            // Underrun and Lost show growth since the previous table for this stream. They are
            // clamped at 0 if a counter went backwards, and show 0 on first sight. A baseline of
            // 10 with 13 now shows 3.
            if (streamCounterBaselines.TryGetValue(counterKey, out var previous))
            {
                deltaUnderrun = Math.Max(0, underrun - previous.Item1);
                deltaLost = Math.Max(0, seqSkip - previous.Item2);
            }
            streamCounterBaselines[counterKey] = (underrun, seqSkip);
            // A native label wins; otherwise an adaptive stream shows its target samples and a
            // fixed one shows "Static".
            var mode = nativeMode ?? (s.AdaptiveJitter ? $"Adapt({s.AdaptiveTargetSamples})" : "Static");
            sb.Append($"{Truncate(DisplayStreamName(kv.Key), 18),-18} {MsString(sync, sr),10} {MsString(jitter, sr),10} {MsString(total, sr),10} {MsString(avail, sr),10} {deltaUnderrun,8} {deltaLost,6} {Truncate(mode, 14),-14}");
        }
        if (!any) sb.Append("\n(no streams)");
        // After the loop, baselines for this mixer whose streams were not seen this time are
        // removed. The prefix keeps the other mixer's baselines untouched.
        var keyPrefix = mixerName + ":";
        foreach (var staleKey in streamCounterBaselines.Keys.Where(key => key.StartsWith(keyPrefix, StringComparison.Ordinal) && !liveKeys.Contains(key)).ToList())
        {
            streamCounterBaselines.Remove(staleKey);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Converts samples to milliseconds at rate sr; 480 samples at 48000 Hz gives "10.0 ms". An sr
    /// of zero does not throw, because the division is in double.
    /// </summary>
    private static string MsString(int samples, int sr)
    {
        var ms = samples * 1000.0 / sr;
        return ms.ToString("F1", CultureInfo.InvariantCulture) + " ms";
    }

    /// <summary>
    /// Null or empty input gives an empty string; longer text is cut to max characters.
    /// </summary>
    private static string Truncate(string s, int max)
    {
        if (string.IsNullOrEmpty(s)) return "";
        return s.Length <= max ? s : s.Substring(0, max);
    }

    /// <summary>
    /// The allocated-bytes counter is read before the work and recorded in the finally block, so
    /// every exit path is measured. With waveform capture off, only the text path runs.
    /// </summary>
    private void UpdateWaveformTimeline(SessionManager session, int sr)
    {
        var memoryStart = AllocationDiagnostics.GetThreadAllocatedBytes();
        try
        {
            var showTextDetails = ShowTextDetailsCheck.IsChecked == true;
            var showAsio = ShowAsioWaveformCheck.IsChecked == true;
            var showWasapi = ShowWasapiWaveformCheck.IsChecked == true;
            var captureCapabilityEnabled = WaveformCaptureCheck?.IsChecked == true;
            if (!captureCapabilityEnabled)
            {
                UpdateWaveformTextOnly(session, sr);
                StatusText.Text = $"波形表示OFF / テキスト 1Hz / 更新 {tickCount}x";
                return;
            }
            // Stream snapshots and capture targets are rebuilt only when the text details are due.
            if (ShouldUpdateTextDetails())
            {
                RefreshWaveformStreamSnapshots(session);
                UpdateWaveformCaptureTargets();
            }
            StatusText.Text = $"波形 {waveformUpdateHz}Hz / テキスト 1Hz / 更新 {tickCount}x";

            var peakOptions = ReadPeakDetectionOptions(sr);
            WaveformRangeText.Text = $"直近 {waveformWindowMs:0} ms。ピーク検出 {PeakModeLabel(peakOptions.Mode)}、閾値 {SampleToDb(peakOptions.ThresholdSample):F1} dBFS。";

            // Peak events are drawn only when the text details are also shown.
            var showPeaks = showTextDetails && ShowWaveformEventsCheck.IsChecked == true;
            // The pending frame is taken and cleared atomically, so each built frame is applied
            // once. It is disposed even if applying it throws.
            var pendingFrame = Interlocked.Exchange(ref pendingWaveformFrame, null);
            if (pendingFrame != null)
            {
                try
                {
                    ApplyWaveformFrame(pendingFrame, session, showAsio, showWasapi, showPeaks, showTextDetails, drawWaveform: true);
                }
                finally
                {
                    pendingFrame.Dispose();
                }
            }
            else
            {
                // With no new frame, only lane visibility follows the checkboxes.
                ApplyWaveformVisibility(showAsio, showWasapi);
            }

            // The next build is queued every tick. Analysis is requested when text details are
            // shown or a measurement is active.
            QueueWaveformBuild(
                sr,
                waveformWindowMs,
                peakOptions,
                showAsio,
                showWasapi,
                needAnalysis: showTextDetails || measurementActive,
                includeEvents: showPeaks);
        }
        finally
        {
            AllocationDiagnostics.Record(AllocationDiagnostics.SyncMonitorWaveformTimeline, memoryStart);
        }
    }
}
