/*
 * Drives the PLC monitoring on the settings window's "Buffer" page, plus the RTMP, app-location
 * and VST3 parts of the same window. A timer tick polls each peer's delay from the audio engine
 * into a shared history, prunes it, toggles a repair notice and invalidates the latency canvas.
 * That canvas's Draw handler renders the history with colors cached by the palette refresh. The
 * waveform canvases are created when the checkbox is turned on; a throttled refresh starts native
 * capture, reads each route's snapshot into per-route slots keyed by sequence number, and tears
 * capture down when the page, engine core or checkbox changes. RTMP edits are detected by
 * comparing a signature string built from the UI against one built from the saved settings, and
 * the stream key is written to its own file rather than into the setting object.
 */
using PribeZa.NativeBridge;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using Windows.System;
using Windows.UI;
using Windows.ApplicationModel.DataTransfer;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Foundation.Collections;

namespace PribeZa;

public sealed partial class LSSS_Setting : Window
{
    private void PlcLatencyGraphTimer_Tick(object sender, object e)
    {
        // Does nothing once the window is being released, before the canvas exists, or while a
        // page other than the one tagged "Buffer" is selected.
        if (this.plcWaveformClosed || this.plcLatencyGraphCanvas is null || (this.SettingNav.SelectedItem as NavigationViewItem)?.Tag as string != "Buffer")
        {
            return;
        }
        // One timestamp is used for the whole tick, so the adds, the prune and the resolving check
        // all agree on the same current time.
        var now = Environment.TickCount64;
        var engine = AsioManager.InstanceOrNull;
        if (engine is not null && this.plcMonitorRouteNative)
        {
            // Polls peer slots 0 to 15. A slot whose query fails is skipped entirely, so its
            // history neither gains a point nor is broken on this tick.
            for (var peer = 0; peer < 16; peer++)
            {
                if (!engine.TryGetNativePeerDelay(peer, out var present, out var microseconds, out var repairing, out var repairRatio, out var burstLosses))
                {
                    continue;
                }
                // Burst losses are recorded before the presence check, so they are noted even for
                // a peer that is not reported as present.
                this.plcLatencyHistory.NoteUnrepaired(peer, now, burstLosses);
                if (present)
                {
                    // A present peer that is repairing gets a point in milliseconds, for example
                    // 2500 µs / 1000.0 = 2.5 ms. A present peer that is not repairing gets Break
                    // instead of a point.
                    if (repairing)
                    {
                        this.plcLatencyHistory.Add(peer, now, microseconds / 1000.0, repairRatio);
                    }
                    else
                    {
                        this.plcLatencyHistory.Break(peer);
                    }
                }
            }
        }
        // Prune runs even when there is no engine or the monitor route is not native, so old
        // points still age out of the history.
        this.plcLatencyHistory.Prune(now);
        // The notice needs both the switch turned on and a peer the history reports as resolving.
        // It is compared with the cached flag so Visibility is only written when the result
        // changes.
        var notice = PlcLatencyGraphRepairSwitch.IsOn && this.plcLatencyHistory.AnyResolving(now);
        if (notice != this.plcLatencyGraphNoticeShown)
        {
            this.plcLatencyGraphNoticeShown = notice;
            this.PlcLatencyGraphRepairNotice.Visibility = notice ? Visibility.Visible : Visibility.Collapsed;
        }
        this.plcLatencyGraphCanvas.Invalidate();
    }

    private void PlcLatencyGraph_Draw(CanvasControl sender, CanvasDrawEventArgs args)
    {
        // Nothing is drawn until RefreshPlcLatencyGraphPalette has cached a color set.
        if (this.plcLatencyGraphColors is not { } colors)
        {
            return;
        }
        // The renderer gets a fresh timestamp taken at draw time, not the one from the last tick.
        PlcLatencyGraphRenderer.Draw(args.DrawingSession, (float)sender.ActualWidth, (float)sender.ActualHeight,
            this.plcLatencyHistory, Environment.TickCount64, colors);
    }

    private void RefreshPlcLatencyGraphPalette()
    {
        if (this.plcLatencyGraphCanvas is null)
        {
            return;
        }
        var colors = ChartPalette.Current;
        // Takes a snapshot of the current palette into an immutable color set; the six series
        // colors are passed in a fixed order.
        this.plcLatencyGraphColors = new PlcLatencyGraphColors(colors.Background, colors.Grid, colors.Axis,
            colors.Text, colors.TextMuted,
            [colors.Series1, colors.Series2, colors.Series3, colors.Series4, colors.Series5, colors.Series6],
            colors.Bad);
        this.PlcLatencyGraphRepairText.Foreground = ChartPalette.Brush(ChartRole.Bad);
        // Clearing the cached legend key forces RefreshPlcLatencyGraphText to rebuild the legend
        // runs, whose brushes still come from the old palette.
        this.plcLatencyGraphLegendKey = "";
        this.plcLatencyGraphCanvas.Invalidate();
    }

    private void RefreshPlcLatencyGraphText()
    {
        if (this.plcLatencyGraphCanvas is null || this.PlcLatencyGraphStatus is null)
        {
            return;
        }
        this.SyncPlcLatencyGraphRepairSwitch();
        var client = SessionManager.Instance.Client;
        var series = this.plcLatencyHistory.All;
        var identity = new StringBuilder();
        foreach (var item in series)
        {
            // The default label is the one-based member number, so peer 0 shows as "メンバー 1". It is
            // replaced by the nickname when the client can resolve one.
            var name = $"メンバー {item.Peer + 1}";
            if (client is not null && client.TryGetNativePeerKey(item.Peer, out var displayNickname))
            {
                name = displayNickname;
            }
            this.plcLatencyHistory.SetLabel(item.Peer, name);
            // The key joins each peer index and label with separator control characters. Any
            // change to the set of peers, their order or a name therefore produces a different key
            // and a legend rebuild.
            identity.Append(item.Peer).Append('\u001f').Append(name).Append('\u001e');
        }
        var identityKey = identity.ToString();
        if (identityKey != this.plcLatencyGraphLegendKey)
        {
            this.plcLatencyGraphLegendKey = identityKey;
            this.PlcLatencyGraphLegend.Inlines.Clear();
            // Legend entries are only built when there are two or more series. Colors cycle
            // through PlcLatencyGraphRoles by index modulo its length, so a seventh series reuses
            // the first role when there are six roles.
            for (var index = 0; series.Count > 1 && index < series.Count; index++)
            {
                this.PlcLatencyGraphLegend.Inlines.Add(new Run
                {
                    Text = $"━ {series[index].Label}\u3000",
                    Foreground = ChartPalette.Brush(PlcLatencyGraphRoles[index % PlcLatencyGraphRoles.Length]),
                });
            }
            this.PlcLatencyGraphLegend.Visibility = series.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        }

        // The status stays empty while the history has data for the current time, which clears any
        // earlier message.
        var status = "";
        if (!this.plcMonitorRouteNative)
        {
            status = "停止中、またはネイティブ処理の対象外です。";
        }
        else if (!this.plcLatencyHistory.TryMax(Environment.TickCount64, out _, out _))
        {
            // Stops at the first connection that is not the local one; with no client the flag
            // stays false.
            var hasOtherMembers = false;
            if (client is not null)
            {
                foreach (var connection in client.GetConnectionSnapshot())
                {
                    if (!connection.IsMe)
                    {
                        hasOtherMembers = true;
                        break;
                    }
                }
            }
            // Passes null values together with the series count and the presence of other members,
            // and FormatStatus picks the message from those.
            status = PlcLatencyHistory.FormatStatus(null, null, series.Count, hasOtherMembers);
        }
        // The text is written only when it differs, to avoid needless UI updates on every refresh.
        if (this.PlcLatencyGraphStatus.Text != status)
        {
            this.PlcLatencyGraphStatus.Text = status;
        }
    }

    private void PlcWaveformCheck_Changed(object sender, RoutedEventArgs e)
    {
        // Ignores changes while the panel has not been created yet and after the window has
        // started releasing.
        if (this.PlcWaveformPanel is null || this.plcWaveformClosed)
        {
            return;
        }
        var enabled = this.PlcWaveformCheck.IsChecked == true;
        this.PlcWaveformPanel.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
        if (enabled)
        {
            // Both canvases and the palette subscription are created together on the first enable.
            // RemovePlcWaveformCanvases undoes all three, so turning the checkbox off and on again
            // recreates them.
            if (this.plcMonitorWaveformCanvas is null)
            {
                this.plcMonitorWaveformCanvas = CreatePlcWaveformCanvas("モニターのPLC補正波形");
                this.plcBroadcastWaveformCanvas = CreatePlcWaveformCanvas("配信・録音のPLC補正波形");
                this.PlcMonitorWaveformHost.Content = this.plcMonitorWaveformCanvas;
                this.PlcBroadcastWaveformHost.Content = this.plcBroadcastWaveformCanvas;
                ChartPalette.Changed += this.RefreshPlcWaveformPalette;
                this.RefreshPlcWaveformPalette();
            }
            // Resets the rate gate and then refreshes right away, so the panel is filled as soon
            // as it is shown.
            this.plcWaveformUpdateGate.Reset();
            this.RefreshPlcWaveform();
        }
        else
        {
            // Capture is stopped before the canvases are removed, which also drops the stored
            // displays.
            this.StopPlcWaveformCapture();
            this.RemovePlcWaveformCanvases();
        }
    }

    private void PlcBroadcastWaveformToggle_Click(object sender, RoutedEventArgs e)
    {
        // The new state is the opposite of the body's current visibility. The arrow mark and the
        // accessible name follow it.
        var expanded = this.PlcBroadcastWaveformBody.Visibility != Visibility.Visible;
        this.PlcBroadcastWaveformBody.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
        this.PlcBroadcastWaveformToggleMark.Text = expanded ? "▲" : "▼";
        AutomationProperties.SetName(this.PlcBroadcastWaveformToggle, expanded
            ? "配信・録音の波形を閉じる"
            : "配信・録音の波形を開く");
        if (expanded)
        {
            // Redraws on reopen so the body shows the current broadcast waveform.
            this.plcBroadcastWaveformCanvas?.Invalidate();
        }
    }

    private CanvasControl CreatePlcWaveformCanvas(string name)
    {
        // Fixed height of 156, with the width stretched to the host.
        var canvas = new CanvasControl
        {
            Height = 156,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        AutomationProperties.SetName(canvas, name);
        canvas.Draw += this.PlcWaveform_Draw;
        return canvas;
    }

    private void RefreshPlcWaveformPalette()
    {
        // Each legend brush is taken from a palette role, then both canvases are redrawn with the
        // new colors.
        this.PlcWaveformReceivedLegend.Foreground = ChartPalette.Brush(ChartRole.Series1);
        this.PlcWaveformRepairLegend.Foreground = ChartPalette.Brush(ChartRole.Series3);
        this.PlcWaveformRecoveryLegend.Foreground = ChartPalette.Brush(ChartRole.Series2);
        this.PlcWaveformMissingLegend.Foreground = ChartPalette.Brush(ChartRole.Bad);
        this.plcMonitorWaveformCanvas?.Invalidate();
        this.plcBroadcastWaveformCanvas?.Invalidate();
    }

    private void RefreshPlcWaveform()
    {
        // A null or unchecked checkbox counts as disabled.
        if (this.plcWaveformClosed || this.PlcWaveformCheck?.IsChecked != true)
        {
            return;
        }
        // Leaving the Buffer page turns native capture off rather than leaving it running in the
        // background.
        if ((this.SettingNav.SelectedItem as NavigationViewItem)?.Tag as string != "Buffer")
        {
            this.StopPlcWaveformCapture();
            return;
        }
        // Throttled: most calls return here until the gate allows another poll.
        if (!this.plcWaveformUpdateGate.TryPoll(Environment.TickCount64))
        {
            return;
        }

        var core = AsioManager.InstanceOrNull?.NativeCore;
        // When the engine's core object is replaced or goes away, capture is stopped on the old
        // core and the capture flag is reset, so capture is started again on the new core.
        if (!ReferenceEquals(core, this.plcWaveformCore))
        {
            this.StopPlcWaveformCapture();
            this.plcWaveformCore = core;
        }
        if (core is null)
        {
            this.ClearPlcWaveform(0, "音声エンジンの起動を待っています。");
            this.ClearPlcWaveform(1, "音声エンジンの起動を待っています。");
            return;
        }
        // If the core refuses capture, the flag stays false, so the next refresh tries to enable
        // it again.
        if (!this.plcWaveformCaptureStarted)
        {
            this.plcWaveformCaptureStarted = core.SetPlcWaveformCapture(true);
            if (!this.plcWaveformCaptureStarted)
            {
                this.ClearPlcWaveform(0, "この音声エンジンではグラフ表示を利用できません。");
                this.ClearPlcWaveform(1, "この音声エンジンではグラフ表示を利用できません。");
                return;
            }
        }

        var engine = AudioEngine.Instance;
        // Route 0 is the monitor and route 1 is broadcast/recording. The broadcast route also
        // requires the native broadcast mixer to be in use.
        engine.GetTelemetryRoutes(out var monitorRoute, out _, out var broadcastRoute, out _);
        this.ReadPlcWaveform(core, 0, monitorRoute == AudioRoute.Native);
        this.ReadPlcWaveform(core, 1, broadcastRoute == AudioRoute.Native && engine.UsingNativeBroadcastMixer);
    }

    private void ReadPlcWaveform(NativeAudioCoreBridge core, int route, bool native)
    {
        if (!native)
        {
            this.ClearPlcWaveform(route, "停止中、またはネイティブPLCの対象外です。");
            return;
        }
        // A failed read keeps the previous display and status unchanged.
        if (!core.TryReadPlcWaveform(route, this.plcWaveformScratch, out var rawInfo))
        {
            return;
        }
        // Sequence 0 or an empty count means no gap with waveform on both sides has been captured
        // yet, so the route is cleared with a waiting message.
        if (rawInfo.Seq == 0 || rawInfo.Count <= 0)
        {
            this.ClearPlcWaveform(route, "前後の波形がそろった音声欠落を待っています。");
            return;
        }
        // The same sequence as last time means the snapshot is unchanged, so the rebuild and
        // redraw are skipped.
        if (rawInfo.Seq == this.plcWaveformSequences[route])
        {
            return;
        }
        // A snapshot that claims more points than the scratch buffer holds, or that belongs to the
        // other route, is dropped.
        if (rawInfo.Count > this.plcWaveformScratch.Length || rawInfo.Route != route)
        {
            return;
        }

        // The bins are copied out of the shared scratch buffer, because the next read for either
        // route overwrites it.
        var bins = new PlcWaveformBin[rawInfo.Count];
        for (var index = 0; index < bins.Length; index++)
        {
            var point = this.plcWaveformScratch[index];
            bins[index] = new PlcWaveformBin(point.MinLeft, point.MaxLeft, point.MinRight, point.MaxRight, point.Flags);
        }

        var display = new PlcWaveformDisplay(rawInfo.StartFrame, rawInfo.EndFrame, rawInfo.RepairStartFrame,
            rawInfo.RepairEndFrame, rawInfo.SampleRate, rawInfo.BinFrames, bins);
        // An invalid display is dropped, and the previous display and sequence stay in place.
        if (!display.IsValid)
        {
            return;
        }
        // The display and its sequence are stored together, and only after validation, so a bad
        // snapshot can be retried next time.
        this.plcWaveforms[route] = display;
        this.plcWaveformSequences[route] = rawInfo.Seq;
        var sender = $"メンバー {rawInfo.Peer + 1}";
        var client = SessionManager.Instance.Client;
        if (client is not null && client.TryGetNativePeerKey(rawInfo.Peer, out var nickname))
        {
            sender = nickname;
        }
        // The gap length is shown with up to three decimals, for example 20.833 ms, then whether
        // it was repaired and the local time of the update.
        this.WaveformStatus(route).Text = $"{sender} · 欠落区間 {display.RepairMilliseconds:0.###} ms ({(display.Repaired ? "補正済み" : "補正なし")}) · 最終更新 {DateTime.Now:HH:mm:ss}";
        this.WaveformCanvas(route)?.Invalidate();
    }

    /// <summary>
    /// Route 0 maps to the monitor controls and any other value maps to the broadcast controls.
    /// </summary>
    private TextBlock WaveformStatus(int route)
        => route == 0 ? this.PlcMonitorWaveformStatus : this.PlcBroadcastWaveformStatus;

    private CanvasControl? WaveformCanvas(int route)
        => route == 0 ? this.plcMonitorWaveformCanvas : this.plcBroadcastWaveformCanvas;

    private void ClearPlcWaveform(int route, string status)
    {
        if (this.WaveformStatus(route).Text != status)
        {
            this.WaveformStatus(route).Text = status;
        }
        // When there is no stored display there is nothing to drop or redraw, so only the status
        // text is updated.
        if (this.plcWaveforms[route] is null)
        {
            return;
        }
        this.plcWaveforms[route] = null;
        this.plcWaveformSequences[route] = 0;
        this.WaveformCanvas(route)?.Invalidate();
    }

    private void StopPlcWaveformCapture()
    {
        // Capture is only turned off on the core if this code turned it on. The fields are reset
        // either way.
        if (this.plcWaveformCaptureStarted)
        {
            this.plcWaveformCore?.SetPlcWaveformCapture(false);
        }
        this.plcWaveformCaptureStarted = false;
        this.plcWaveformCore = null;
        // Clears both route slots and their sequences, so the next snapshot is accepted even if it
        // carries the old sequence number.
        for (var route = 0; route < 2; route++)
        {
            this.plcWaveforms[route] = null;
            this.plcWaveformSequences[route] = 0;
        }
        this.plcMonitorWaveformCanvas?.Invalidate();
        this.plcBroadcastWaveformCanvas?.Invalidate();
    }

    private void RemovePlcWaveformCanvases()
    {
        // Unsubscribes from the palette and detaches the Draw handlers before removing the
        // canvases and emptying their hosts.
        ChartPalette.Changed -= this.RefreshPlcWaveformPalette;
        foreach (var canvas in new[] { this.plcMonitorWaveformCanvas, this.plcBroadcastWaveformCanvas })
        {
            if (canvas is null)
            {
                continue;
            }
            canvas.Draw -= this.PlcWaveform_Draw;
            canvas.RemoveFromVisualTree();
        }
        if (this.PlcMonitorWaveformHost is not null)
        {
            this.PlcMonitorWaveformHost.Content = null;
        }
        if (this.PlcBroadcastWaveformHost is not null)
        {
            this.PlcBroadcastWaveformHost.Content = null;
        }
        this.plcMonitorWaveformCanvas = this.plcBroadcastWaveformCanvas = null;
    }

    private void ReleasePlcWaveform()
    {
        // The closed flag is set first so the tick, checkbox and refresh handlers return early
        // during and after teardown.
        this.plcWaveformClosed = true;
        this.StopPlcWaveformCapture();
        this.RemovePlcWaveformCanvases();
        this.StopPlcLatencyGraph();
    }

    // 送出経路を ComboBox の index にする (LSSS_Setting.xaml の item 順と一致させる):
    //   0=WASAPI 1=ASIO 2=RTMP 3=OBS
    private static int BroadcastBackendIndex(string backend) => AudioEngine.BroadcastBackendKindOf(backend) switch
    {
        AudioBackendKind.Asio => 1,
        AudioBackendKind.Rtmp => 2,
        AudioBackendKind.Obs => 3,
        _ => 0,
    };

    // 送出経路の名前を既定の表記にそろえる
    private static string NormalizedBroadcastBackend(string backend) => AudioEngine.BroadcastBackendKindOf(backend) switch
    {
        AudioBackendKind.Asio => "ASIO",
        AudioBackendKind.Rtmp => "RTMP",
        AudioBackendKind.Obs => "OBS",
        _ => "WASAPI",
    };

    // ---- RTMP ------------------------------------------------------------
    // 画面を開いた時に RTMP の設定 (サービス・URL・ビットレート・黒画面・自動送出) を復元する。
    // ストリームキー欄は空にしておく。
    private void LoadRtmpSettings()
    {
        var rtmp = this.appSetting.broadcastAudioSetting.Rtmp;
        // The service is normalized once and used both to select the combo item and to resolve the
        // black-video default.
        var service = RtmpDestinationPolicy.NormalizeService(rtmp.service);
        SelectTag(this.RtmpServiceComboBox, service);
        this.RtmpUrlBox.Text = rtmp.url ?? "";
        // The normalized bitrate is matched against the combo items' tag strings, for example
        // "192000".
        SelectTag(this.RtmpBitrateComboBox, RtmpDestinationPolicy.NormalizeAacBitrate(rtmp.aacBitrate).ToString());
        this.RtmpBlackVideoCheck.IsChecked = RtmpDestinationPolicy.ResolveBlackVideo(service, rtmp.blackVideo);
        this.RtmpAutoPublishCheck.IsChecked = rtmp.autoPublish;
        // The key box starts empty; the saved key lives in the key file, which the hint describes.
        this.RtmpKeyBox.Password = "";
        this.RefreshRtmpKeyHint();
        // The snapshot is taken after the fields are restored, so RtmpPendingChanged reports no
        // change right after loading.
        this.snapRtmpSignature = this.SavedRtmpSignature();
        this.UpdateRtmpValidation();
    }

    private static void SelectTag(ComboBox combo, string tag)
    {
        foreach (var item in combo.Items)
        {
            // Tags are matched case-insensitively. With no match the first item is selected, or -1
            // if the combo is empty.
            if (item is ComboBoxItem cbi && string.Equals(cbi.Tag as string, tag, StringComparison.OrdinalIgnoreCase))
            {
                combo.SelectedItem = cbi;
                return;
            }
        }
        combo.SelectedIndex = combo.Items.Count > 0 ? 0 : -1;
    }

    private string SelectedRtmpService()
        => RtmpDestinationPolicy.NormalizeService((this.RtmpServiceComboBox.SelectedItem as ComboBoxItem)?.Tag as string);

    /// <summary>
    /// A missing or unparsable tag falls back to 192_000.
    /// </summary>
    private int SelectedRtmpBitrate()
        => int.TryParse((this.RtmpBitrateComboBox.SelectedItem as ComboBoxItem)?.Tag as string, out var bps)
            ? RtmpDestinationPolicy.NormalizeAacBitrate(bps)
            : 192_000;

    private string UiRtmpSignature()
        => $"{this.SelectedRtmpService()}|{this.RtmpUrlBox.Text.Trim()}|{this.SelectedRtmpBitrate()}|{this.RtmpBlackVideoCheck.IsChecked == true}";

    private string SavedRtmpSignature()
    {
        var rtmp = this.appSetting.broadcastAudioSetting.Rtmp;
        var service = RtmpDestinationPolicy.NormalizeService(rtmp.service);
        // Built from the saved values in the same order and form, with a null URL treated as
        // empty.
        return $"{service}|{(rtmp.url ?? "").Trim()}|{RtmpDestinationPolicy.NormalizeAacBitrate(rtmp.aacBitrate)}|{RtmpDestinationPolicy.ResolveBlackVideo(service, rtmp.blackVideo)}";
    }

    // RTMP の設定が保存時から変わっているか (ストリームキーは保存時に空なので常に新規入力扱い)。
    // OBS WebSocket はオーディオ送出経路本体ではないが、このボタンの変更通知に含める。
    private bool RtmpPendingChanged()
        => this.UiRtmpSignature() != this.snapRtmpSignature || this.RtmpKeyBox.Password.Length > 0 || this.ObsPendingChanged();

    // 未保存の設定に印を付ける
    private void MarkRtmpPending()
    {
        var rtmp = this.appSetting.broadcastAudioSetting.Rtmp;
        // Only service, URL and bitrate get a per-control mark; black video and the key are not
        // marked here.
        Mark(this.RtmpServiceComboBox, this.SelectedRtmpService() != RtmpDestinationPolicy.NormalizeService(rtmp.service));
        Mark(this.RtmpUrlBox, this.RtmpUrlBox.Text.Trim() != (rtmp.url ?? "").Trim());
        Mark(this.RtmpBitrateComboBox, this.SelectedRtmpBitrate() != RtmpDestinationPolicy.NormalizeAacBitrate(rtmp.aacBitrate));
    }

    private void RefreshRtmpKeyHint()
    {
        var hint = RtmpKeyFile.DefaultKeyHint(out _);
        this.RtmpKeyHintText.Text = hint;
    }

    // RTMP の設定を保存し、入力済みのストリームキーがあればファイルへ保存する。
    private void SaveRtmpSettings()
    {
        var rtmp = this.appSetting.broadcastAudioSetting.Rtmp;
        // The old signature is taken before anything is written, so the change check below
        // compares the state before and after the save.
        var oldRtmpSignature = this.SavedRtmpSignature();
        var service = this.SelectedRtmpService();
        rtmp.service = service;
        rtmp.url = this.RtmpUrlBox.Text.Trim();
        rtmp.aacBitrate = this.SelectedRtmpBitrate();
        var blackVideo = this.RtmpBlackVideoCheck.IsChecked == true;
        // Black video is stored as null when it equals the service default, and as an explicit
        // value otherwise.
        rtmp.blackVideo = blackVideo == RtmpDestinationPolicy.DefaultBlackVideo(service) ? null : blackVideo;
        var keyChanged = false;
        var key = this.RtmpKeyBox.Password.Trim();
        // 空欄や不正な入力は保存しない (保存済みのキーを壊さないため)。
        if (key.Length > 0 && RtmpDestinationPolicy.ValidateKey(key) is null && RtmpKeyFile.SaveDefault(key))
        {
            // The key box is cleared only after the key file was written. A rejected key stays in
            // the box and still counts as a pending change.
            keyChanged = true;
            AppLog.Info("Setting", "[RTMP] ストリームキーを保存しました (" + RtmpDestinationPolicy.Describe(service, rtmp.url) + ")");
            this.RtmpKeyBox.Password = "";
        }
        // The last save counts as a change if any saved field changed or a new key was written.
        this.rtmpChangedOnLastSave = oldRtmpSignature != this.SavedRtmpSignature() || keyChanged;
        this.RefreshRtmpKeyHint();
    }

    private void SnapshotRtmpSettings()
    {
        // Taking the snapshot also covers the OBS settings, matching RtmpPendingChanged, which
        // includes them.
        this.snapRtmpSignature = this.SavedRtmpSignature();
        this.SnapshotObsSettings();
    }

    private void UpdateRtmpValidation()
    {
        string? error = null;
        // Validation only applies when RTMP is the selected backend. The checks run in order
        // (sample rate, URL, typed key, key file present) and the first failure wins.
        if (this.GetSelectedBroadcastBackend() == "RTMP")
        {
            var sampleRate = this.appSetting.asioSetting.sampleRate;
            if (!RtmpDestinationPolicy.IsSupportedSampleRate(sampleRate))
            {
                error = RtmpDestinationPolicy.UnsupportedSampleRateMessage(sampleRate);
            }
            else if (!RtmpDestinationPolicy.TryParseUrl(this.RtmpUrlBox.Text, out _, out var reason))
            {
                error = reason;
            }
            else if (this.RtmpKeyBox.Password.Length > 0)
            {
                error = RtmpDestinationPolicy.ValidateKey(this.RtmpKeyBox.Password.Trim());
            }
            else if (!File.Exists(RtmpKeyFile.DefaultPath))
            {
                error = "ストリームキーが未設定です";
            }
        }
        // With no error the text is cleared and hidden.
        this.RtmpValidationText.Text = error ?? "";
        this.RtmpValidationText.Visibility = error is null ? Visibility.Collapsed : Visibility.Visible;
        // 視聴 URL のコピーは topaz (TopazChat は RTMP URL と視聴 URL が別) のときだけ
        this.RtmpCopyViewUrlButton.Visibility = this.SelectedRtmpService() == "topaz" ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnRtmpSettingEdited()
    {
        // Edits raised while settings are being loaded are ignored, so loading does not trigger
        // validation or the restart and apply updates.
        if (this.isLoading)
        {
            return;
        }
        this.UpdateRtmpValidation();
        this.UpdateRestartNotice();
        this.UpdateApplyButtonState();
    }

    private void RtmpServiceComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (this.isLoading)
        {
            return;
        }
        var service = this.SelectedRtmpService();
        var url = this.RtmpUrlBox.Text.Trim();
        // The URL is only replaced when it is empty or one of the two listed ingest URLs, so a
        // custom URL survives a service change.
        if (url.Length == 0 || url == "rtmp://topaz.chat/live" || url == "rtmp://ingest.vrcdn.live/live")
        {
            this.RtmpUrlBox.Text = RtmpDestinationPolicy.DefaultUrl(service);
        }
        // Every service change resets black video to that service's default.
        this.RtmpBlackVideoCheck.IsChecked = RtmpDestinationPolicy.DefaultBlackVideo(service);
        this.OnRtmpSettingEdited();
    }

    private void RtmpSettingTextChanged(object sender, TextChangedEventArgs e) => this.OnRtmpSettingEdited();

    private void RtmpBlackVideoCheck_Click(object sender, RoutedEventArgs e) => this.OnRtmpSettingEdited();

    // 貼られた内容からキーを抜き出して欄に入れ直し、URL もそこから決め直す。
    private bool rtmpFixingKey;

    private void RtmpKeyBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        // Setting Password below raises this event again, and the flag makes that nested call
        // return early.
        if (this.rtmpFixingKey)
        {
            return;
        }
        // When the pasted text can be fixed, the key box gets only the key and the URL box is
        // updated only if a URL was derived.
        if (RtmpDestinationPolicy.TryFixPastedKey(this.RtmpKeyBox.Password, this.RtmpUrlBox.Text, out var key, out var url))
        {
            this.rtmpFixingKey = true;
            try
            {
                this.RtmpKeyBox.Password = key;
                if (url is not null)
                {
                    this.RtmpUrlBox.Text = url;
                }
            }
            finally
            {
                this.rtmpFixingKey = false;
            }
        }
        this.OnRtmpSettingEdited();
    }

    private void RtmpAutoPublishCheck_Click(object sender, RoutedEventArgs e)
    {
        if (this.isLoading)
        {
            return;
        }
        // Auto-publish is saved immediately through RequestSave, outside the pending and apply
        // flow used by the other RTMP fields.
        this.appSetting.broadcastAudioSetting.Rtmp.autoPublish = this.RtmpAutoPublishCheck.IsChecked == true;
        AppSetting.RequestSave();
    }

    // ---- 自分の視聴 URL (TopazChat) ----------------------------------------
    // URL とストリームキーから視聴 URL を作り、クリップボードへコピーする。
    private void RtmpCopyViewUrlButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Uses the typed key first and falls back to the saved key file when the box is empty.
            var key = this.RtmpKeyBox.Password.Trim();
            if (key.Length == 0)
            {
                key = RtmpKeyFile.LoadDefaultString();
            }
            var url = RtmpDestinationPolicy.ViewUrl(this.SelectedRtmpService(), this.RtmpUrlBox.Text, key);
            // ViewUrl returning null shows a message in the validation line instead of copying
            // anything.
            if (url is null)
            {
                this.RtmpValidationText.Text = "視聴 URL を作れません (TopazChat の URL とストリームキーを入れてください)";
                this.RtmpValidationText.Visibility = Visibility.Visible;
                return;
            }
            var data = new DataPackage();
            data.SetText(url);
            Clipboard.SetContent(data);
            this.RtmpCopyViewUrlButton.Content = "コピーしました";
        }
        catch (Exception ex)
        {
            // Clipboard or key-file failures are only logged; the button text is not changed.
            AppLog.Warn("Setting", "[RTMP] 視聴 URL のコピーに失敗", ex);
        }
    }

    // ---- アプリの場所と更新 -------------------------------------------------
    // 今どこから動いているのか、インストーラーで入れた場所かどうかを画面に出す。
    private void RefreshAppLocationUi()
    {
        if (this.AppExePathBox is null)
        {
            return;
        }
        // A null process path becomes empty, which never matches the install root.
        var exePath = Environment.ProcessPath ?? "";
        this.AppExePathBox.Text = exePath;
        // インストーラーの既定の入れ先 (%LOCALAPPDATA%\Programs\SyncueSong)
        var installRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "SyncueSong");
        // The prefix test is case-insensitive, matching Windows path comparison.
        var viaInstaller = exePath.StartsWith(installRoot, StringComparison.OrdinalIgnoreCase);
        this.AppInstallKindText.Text = viaInstaller
            ? "インストーラー (MSI) で入れた場所から動いています。アップデートはアプリ内から行えます。"
            : "インストーラーの場所ではありません (zip を展開したものなど)。アプリ内アップデートはインストーラーで入れた場合のみ動きます。";
    }

    // ---- VST3 プラグイン ----------------------------------------------------
    private void RefreshVst3Ui()
    {
        if (this.Vst3StatusText is null)
        {
            return;
        }
        this.UpdateVstInstallHints(this.GetSelectedAudioInputMode());
        // Without a bundled payload the machine-wide install button is disabled and no per-scope
        // status is shown.
        if (!Vst3Installer.PayloadAvailable)
        {
            this.Vst3StatusText.Text = "このインストールには VST3 が同梱されていません。";
            this.Vst3InstallMachineButton.IsEnabled = false;
            return;
        }
        var user = Vst3Installer.UserInstalled;
        var machine = Vst3Installer.MachineInstalled;
        var text = user ? "自分だけ: 入っています" : "自分だけ: 入っていません";
        if (machine)
        {
            // A machine-wide copy is further split into current or outdated.
            text += Vst3Installer.MachineCopyIsCurrent() ? " / すべてのユーザー用: 入っています (最新)" : " / すべてのユーザー用: 入っていますが古いままです";
        }
        else
        {
            text += " / すべてのユーザー用: 入っていません";
        }
        this.Vst3StatusText.Text = text;
        this.Vst3InstallMachineButton.Content = machine ? "すべてのユーザー用を更新する" : "すべてのユーザー用にも入れる";
        // The button stays disabled while a VST3 operation is running.
        this.Vst3InstallMachineButton.IsEnabled = !this.vst3OperationRunning;
    }
}
