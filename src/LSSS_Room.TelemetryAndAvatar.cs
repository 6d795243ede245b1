/*
 * Telemetry sampling, telemetry flushing, and avatar and world networking for the room page.
 * TelemetryRoomTick is the periodic entry point. It runs AudioQualityTick, which feeds the audio
 * quality, buffer estimate, stall and buffer auto windows with the same Stopwatch-measured dt.
 * FlushAudioQuality sends whatever those windows hold, either periodically or on leave. Figure
 * (portrait) changes travel as serialized AudioPacket frames behind a one-byte prefix, with timed
 * resends. The selfFigureOverride field lets late joiners receive the current figure.
 * BuildAvatarMembers and WorldConnectionKey use the same key rule: the UserId, or "name:" plus the
 * name when the UserId is empty.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Windows.Graphics;

namespace PribeZa
{
    public sealed partial class LSSS_Room
    {
        /// <summary>
        /// Reads session.Client on every access rather than caching it, so each call sees whatever
        /// client the session currently holds.
        /// </summary>
        private RabbitHoleClient client => session.Client;

        /// <summary>同期の基準 (自分の BGM / 相手) を 設定に書き込み、同期機能を手動モードにして表示を更新する。
        /// 録音中などで 適用できない時は 理由だけを表示する。</summary>
        private void SyncPurposeApply_Click(object sender, RoutedEventArgs e)
        {
            // Index 1 of the choice means the local BGM is the reference, and any other index
            // means a peer. The peer only counts as present when a non-self member has exactly
            // that name.
            bool selfBgm = SyncPurposeChoice.SelectedIndex == 1;
            string peer = SyncPurposePeer.SelectedItem as string;
            bool recording = PlaybackRecorder.Instance.IsRecording || MultiTrackRecorder.Instance.IsRecording;
            bool peerPresent = Members.Any(m => !m.IsSelf && m.Name == peer);
            string blockReason = SyncPurposeGuide.BlockReason(recording, selfBgm, peer, peerPresent);
            // A non-null reason, such as recording being active, leaves every setting untouched
            // and only shows the reason.
            if (blockReason != null)
            {
                SyncPurposeCurrent.Text = blockReason;
                return;
            }
            var sync = appSetting.sessionSetting;
            // In SelfBgm mode the stored peer name is cleared to an empty string, so a stale peer
            // is never kept alongside it.
            sync.syncReferenceMode = selfBgm ? "SelfBgm" : "Peer";
            sync.syncReferencePeerName = selfBgm ? "" : peer;
            // WASAPI delay sync is always enabled on apply, while ASIO delay sync follows the
            // monitor checkbox. A null or unchecked box turns it off.
            sync.wasapiSyncDelay = true;
            sync.asioSyncDelay = SyncPurposeMonitor.IsChecked == true;
            // The mode is switched before the save, so the persisted settings include Manual mode.
            // The three refreshes then redraw from the saved values.
            SetSyncFeatureMode(SyncFeatureMode.Manual);
            appSetting.Save();
            RefreshSyncFeatureUi();
            RefreshSyncDelayNow();
            RefreshSyncPurpose();
        }

        private void AudioStallTick(double dt, AudioRoute monitorRoute)
        {
            var native = AsioManager.InstanceOrNull;
            long now = Environment.TickCount64;
            audioStallWindow.BeginTick();
            foreach (var conn in client.GetConnections())
            {
                if (conn.IsMe)
                    continue;
                // Native per-peer counters are preferred whenever the native core knows the peer.
                // In that case the managed stat path below is skipped through continue.
                if (native != null && client.TryGetNativePeerIndex(conn.UserName, out int peerIndex) &&
                    native.TryGetNativePeerCounters(peerIndex, out long rxC, out long unC, out long skC))
                {
                    // For native peers the id passed is 1000 plus the native index, so index 3 is
                    // reported as 1003. The received-packet count comes from the native counters.
                    audioStallWindow.ObservePeer(conn, true, 1000 + peerIndex, rxC,
                        conn.PeerVoiceIntentionallyOff(now));
                    continue;
                }
                // Without a native index, the latest managed local stat is used. When none exists,
                // the peer is still observed, with have=false, id -1 and 0 packets.
                bool have = conn.TryGetLatestLocalStat(out var l, out int peerId);
                audioStallWindow.ObservePeer(conn, have, have ? peerId : -1, have ? l.RxPackets : 0,
                    conn.PeerVoiceIntentionallyOff(now));
            }
            // Device callback counts are only trusted when the native route actually serves the monitor.
            bool deviceSample = false;
            long deviceCallbacks = 0;
            // When the monitor is on any other route, deviceSample stays false and the window gets
            // a sample marked as absent rather than a zero count.
            if (monitorRoute == AudioRoute.Native)
            {
                var core = native?.NativeCore;
                if (core != null &&
                    core.TryGetDiagnostics(out var diag))
                {
                    deviceSample = true;
                    deviceCallbacks = (long)diag.CallbackCount;
                }
            }
            audioStallWindow.ObserveDevice(deviceSample, deviceCallbacks);
            audioStallWindow.EndTick(dt);
        }

        private void BufferAutoTelemetryTick(double dt)
        {
            // Advance(dt) gates sampling to the window's own interval. Ticks that don't reach it
            // return before touching the native engine.
            if (!bufferAutoWindow.Advance(dt)) return;
            var native = AsioManager.InstanceOrNull;
            if (native == null) return;
            bufferAutoWindow.BeginSample();
            // Native peer slots 0 to 15 are probed. Slots that report nothing are simply skipped.
            for (int i = 0; i < 16; i++)
            {
                if (native.TryGetNativePeerAuto(i, out var peerSample))
                    bufferAutoWindow.Add(i, in peerSample);
            }
            bufferAutoWindow.EndSample();
        }

        private void BufferEstimateTick(double dt)
        {
            // adaptive/filled summary for every native peer ring.
            if (!bufferEstimateWindow.Advance(dt)) return;
            var native = AsioManager.InstanceOrNull;
            if (native == null) return;
            // One four-element buffer on the stack is reused for every peer. Each successful
            // TryGet call overwrites it before Add reads it.
            Span<double> fills = stackalloc double[4];
            for (int i = 0; i < 16; i++)
            {
                if (!native.TryGetNativePeerBufferEstimate(i, fills, out double adaptiveMs, out double filledMs))
                    continue;
                bufferEstimateWindow.Add(i, adaptiveMs, filledMs, fills);
            }
        }

        /// <summary>音質計測: 各リモートの 受信パケット数 / アンダーラン / シーケンス飛び と 監視・配信の経路 を 窓に溜め、
        /// 窓が AudioQualityWindowSec に達したら 送る。</summary>
        private void AudioQualityTick()
        {
            long nowTicks = Stopwatch.GetTimestamp();
            // The first tick after entering, or after a leave flush, only restarts all four
            // windows and records the baseline. No dt exists yet, so nothing is observed.
            if (!audioQualityStarted)
            {
                audioQualityWindow.Restart(ReadAudioDeviceCounters());
                bufferEstimateWindow.Restart();
                audioStallWindow.Restart();
                bufferAutoWindow.Restart();
                audioQualityStarted = true;
                audioQualityLastTick = nowTicks;
                return;
            }
            // 経過時間は Stopwatch で測る。
            double dt = (nowTicks - audioQualityLastTick) / (double)Stopwatch.Frequency;
            audioQualityLastTick = nowTicks;
            audioQualityWindow.BeginTick();
            foreach (var conn in client.GetConnections())
            {
                if (conn.IsMe) continue;
                bool hasL = conn.TryGetLatestLocalStat(out var l, out int lPeerId);
                bool hasR = conn.TryGetLatestRemoteStat(out var r);
                // Local and remote stats are observed even when missing, with the has flags
                // telling the window which values are real, along with the probe round-trip time.
                audioQualityWindow.ObservePeer(conn, hasL, lPeerId, l.RxPackets, l.Underrun, l.SeqSkip,
                    hasR, r.RxPackets, r.Underrun, r.SeqSkip, conn.ProbeRttMs);
            }
            AudioEngine.Instance.GetTelemetryRoutes(out AudioRoute mon, out string monRoute,
                out AudioRoute bc, out string bcRoute);
            // The monitor and broadcast routes are captured once per tick. The monitor route is
            // then handed to AudioStallTick so device counts follow the same route.
            audioQualityWindow.ObserveRoutes(mon, monRoute, bc, bcRoute,
                ManagedPeerDemand.LightActive);
            audioQualityWindow.EndTick(dt);

            // The sub-windows get the same dt as the quality window, so their durations stay
            // aligned for the flush.
            BufferEstimateTick(dt);
            AudioStallTick(dt, mon);
            BufferAutoTelemetryTick(dt);

            // 5 分 一回が 上限。
            if (audioQualityWindow.ElapsedSec >= AudioQualityWindowSec)
                FlushAudioQuality("periodic");
        }
        /// <summary>audio_quality を 溜まっている窓ぶん 一回 送信し 窓を 切り替える (periodic / leave)。</summary>
        private void FlushAudioQuality(string where)
        {
            // A flush before the first tick, or a second leave flush, does nothing. A leave flush
            // clears the started flag, so the next tick restarts every window from a fresh
            // baseline.
            if (!audioQualityStarted) return;
            if (where == "leave") audioQualityStarted = false;
            var app = appSetting;
            // Empty backend and preset strings are sent as null rather than as empty values.
            string backend = string.IsNullOrEmpty(app.monitorAudioSetting.backend) ? null : app.monitorAudioSetting.backend;
            string preset = string.IsNullOrEmpty(app.sessionSetting.bufferPreset) ? null : app.sessionSetting.bufferPreset;
            if (bufferEstimateWindow.TryTake(out var bufferEstimates))
            {
                // A non-positive configured sample rate falls back to 48000. Example: a jitter
                // buffer of 480 samples at 48000 Hz gives a presetMs of 10.
                int sampleRate = app.asioSetting.sampleRate > 0 ? app.asioSetting.sampleRate : 48000;
                double presetMs = app.sessionSetting.jitterBufferSize * 1000.0 / sampleRate;
                Telemetry.TrackBufferEstimate(in bufferEstimates, where, backend, preset, presetMs);
            }
            if (bufferAutoWindow.TryTake(out var bufferAuto))
            {
                bool auto = app.sessionSetting.IsBufferAuto;
                // When the buffer is not in auto mode, the extra milliseconds value is sent as NaN
                // instead of a clamped number.
                double extraMs = auto ? BufferAutoPolicy.ClampExtraMs(app.sessionSetting.bufferAutoExtraMs) : double.NaN;
                Telemetry.TrackBufferAuto(in bufferAuto, where, backend, preset, extraMs);
            }
            if (audioStallWindow.TryTake(out var stalls))
                Telemetry.TrackAudioStall(in stalls, where, backend);
            // FX and VST usage are tracked on every flush, even when no window had data.
            Telemetry.TrackFxUsage(app, where);
            Telemetry.TrackVstPlugins(app, where);
            // The audio quality event is sent last, and only when the window yields data. Earlier
            // events in this method are not affected by this early return.
            if (!audioQualityWindow.TryTakeWindow(ReadAudioDeviceCounters(), out var q))
                return;
            Telemetry.TrackAudioQuality(in q,
                where, backend, preset, app.sessionSetting.underrunRepair ? "on" : "off");
        }

        /// <summary>room_leave の起点を 今 に合わせる。</summary>
        private void ResetRoomLeaveTelemetry()
        {
            // Resetting also arms the enter layout record, which TelemetryRoomTick sends on its
            // next pass.
            roomEnteredTimestamp = Stopwatch.GetTimestamp();
            roomLeaveRecorded = false;
            windowLayoutEnterPending = true;
        }

        /// <summary>通話終了の記録 (room_leave)。既に送っていれば 何もしない。</summary>
        private void RecordRoomLeave(string via, string code = null)
        {
            // A leave is recorded at most once per reset, and never once teardown has started.
            if (roomLeaveRecorded || roomTeardownStarted) return;
            roomLeaveRecorded = true;
            // The leave layout is recorded before the room_leave event.
            RecordWindowLayout("leave");
            try
            {
                // A zero timestamp means the start was never set, so the duration is sent as NaN.
                double sec = roomEnteredTimestamp > 0
                    ? Stopwatch.GetElapsedTime(roomEnteredTimestamp).TotalSeconds : double.NaN;
                Telemetry.TrackRoomLeave(via, code, session.CloudRoom.IsReconnecting, sec);
            }
            catch (Exception ex) { AppLog.Warn("Room", "room leave telemetry failed", ex); }
        }

        /// <summary>ウィンドウ配置の記録 (room_layout)。enter (入室直後) と leave (離脱時)。最小化中は記録しない。</summary>
        private void RecordWindowLayout(string where)
        {
            try
            {
                var window = App.MainWindow;
                var appWindow = window?.AppWindow;
                if (appWindow == null) return;
                var presenter = appWindow.Presenter as OverlappedPresenter;
                // A minimized window returns before the pending flag is cleared, so the enter
                // record is retried on later ticks until the window is restored.
                if (presenter != null && presenter.State == OverlappedPresenterState.Minimized) return;
                if (where == "enter") windowLayoutEnterPending = false;
                double dpiScale = WindowDpi.ScaleFor(appWindow);
                var phys = appWindow.Size;
                // The physical size is divided by the DPI scale. Example: 1920 physical pixels at
                // scale 1.5 gives 1280, and the scale is reported as the percentage 150.
                double winW = phys.Width / dpiScale;
                double winH = phys.Height / dpiScale;
                double workW = double.NaN;
                var area = DisplayArea.GetFromWindowId(appWindow.Id, DisplayAreaFallback.Nearest);
                // The work area width is sent without DPI division, and stays NaN when no display
                // area is found.
                if (area != null) workW = area.WorkArea.Width;
                // The hidden heading count is NaN when the menu mode is Hidden or no title bar
                // menu exists.
                double hidden = (RoomMenuMode != "Hidden" && titleBarMenu != null)
                    ? titleBarMenu.HiddenHeadingCount : double.NaN;
                Telemetry.TrackWindowLayout(where, winW, winH, dpiScale * 100.0, workW, hidden);
            }
            catch (Exception ex) { AppLog.Warn("Room", "window layout telemetry failed", ex); }
        }

        /// <summary>音声デバイスの計数を ベストエフォートで読む (読めない値は -1)。</summary>
        private static AudioDeviceCounters ReadAudioDeviceCounters()
        {
            long heartbeatStalls = -1, over, xruns, mixFb;
            heartbeatStalls = -1;
            over = -1; xruns = -1; mixFb = -1;
            // Each source is read in its own try block, so a watchdog failure does not stop the
            // native counters from being read. A value that can't be read stays at -1.
            try { heartbeatStalls = StallWatchdog.Instance.GetCounters().StallCountOver10ms; } catch (Exception) { }
            try
            {
                var nativeCore = AsioManager.InstanceOrNull?.NativeCore;
                // Native diagnostics fill the deadline, XRUN and host mix fallback counters. The
                // ASIO branch only fills the deadline counter and leaves the other two at -1.
                if (nativeCore != null &&
                    nativeCore.TryGetDiagnostics(out var d))
                {
                    over = (long)d.ProcessingOverDeadline;
                    xruns = (long)d.XrunCount;
                    // Driver XRUNs and host-deadline misses are counted separately.
                    mixFb = AsioManager.InstanceOrNull?.HostMixFallbacks ?? -1;
                }
                else if (AudioEngine.Instance.MonitorBackendKind == AudioBackendKind.Asio)
                {
                    // Legacy fallback: use the observed ASIO callback deadline misses.
                    var asio = AsioManager.InstanceOrNull;
                    if (asio != null) over = asio.ObservedAsioCallbackDeadlineMissCount;
                }
            }
            catch (Exception) { }
            return new AudioDeviceCounters(heartbeatStalls, over, xruns, mixFb);
        }

        /// <summary>ルーム滞在中の telemetry 定期処理 (音質窓 / ウィンドウ配置 / マイク状態 / 相互疎通 / 配信)。</summary>
        private void TelemetryRoomTick()
        {
            // With telemetry disabled, nothing in the tick runs, including the mic state baseline
            // update.
            if (!Telemetry.IsEnabled) return;
            try
            {
                // An exception in audio quality sampling is logged so that the layout, mic and
                // broadcast checks below still run.
                AudioQualityTick();
            }
            catch (Exception ex)
            {
                LogStatusTickError("audio quality", ex);
            }
            if (windowLayoutEnterPending)
                RecordWindowLayout("enter");
            // マイク状態の変化 (記録は変化時の 1 回のみ)。
            bool muted = session.MicMuted;
            bool voice = appSetting.sessionSetting.isSendVoice;
            // A bitmask: muted is 1 and voice sending is 2. Example: muted while sending gives 3.
            int micState = (muted ? 1 : 0) | (voice ? 2 : 0);
            // A negative previous value means no baseline yet, so the first observation only
            // stores the state without recording a change.
            if (lastMicStateForTelemetry >= 0 && micState != lastMicStateForTelemetry)
                Telemetry.TrackMicState(muted, voice, "change");
            lastMicStateForTelemetry = micState;
            // 相互疎通 (こちらの声が相手に届いたこと + 相手の声がこちらに届いたこと)。
            if (!Telemetry.HasFired(TelemetryEvent.FirstTwoWayAudio) && recvAudioCount > 0 && peerReceivedOurAudio)
                Telemetry.TrackOnce(TelemetryEvent.FirstTwoWayAudio);
            // 配信: セッションごとに一度だけの段階イベント。
            var engine = AudioEngine.Instance;
            // This early return only skips the broadcast events, which are the last part of the
            // tick.
            if (engine.BroadcastState != AudioBackendState.Running)
                return;
            if (!Telemetry.HasFired(TelemetryEvent.BroadcastStarted))
                Telemetry.TrackOnce(TelemetryEvent.BroadcastStarted,
                    s0: BackendId(engine.BroadcastBackendKind),
                    n0: engine.UsingNativeBroadcastMixer ? 1 : 0);
            if (!Telemetry.HasFired(TelemetryEvent.BroadcastFlowing))
            {
                foreach (var member in Members)
                {
                    // BroadcastFlowing fires once any member's broadcast level exceeds the
                    // threshold. The break stops further checks in the same tick.
                    if (member.BroadcastLevel > BroadcastFlowingLevel)
                    {
                        Telemetry.TrackOnce(TelemetryEvent.BroadcastFlowing);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Kinds not listed, including any added later, are reported as "other".
        /// </summary>
        private static string BackendId(AudioBackendKind kind) => kind switch
        {
            AudioBackendKind.Asio => "ASIO",
            AudioBackendKind.Wasapi => "WASAPI",
            AudioBackendKind.VstBridge => "VST",
            AudioBackendKind.Rtmp => "RTMP",
            AudioBackendKind.Obs => "OBS",
            _ => "other",
        };

        // ------------------------------------------------------------------ avatar overlay

        /// <summary>ダミーを除く 入室メンバーを アバター / ワールド 用の記述に変換する。</summary>
        private IReadOnlyList<AvatarMemberDesc> BuildAvatarMembers()
        {
            var result = new List<AvatarMemberDesc>(Members.Count);
            foreach (var member in Members)
            {
                // Dummy members are left out, so avatar and world lists contain only real members.
                if (member.IsDummy)
                    continue;
                // The key rule matches WorldConnectionKey, so a member and its connection produce
                // the same key and the world can match them.
                string connectionKey = string.IsNullOrEmpty(member.UserId) ? "name:" + member.Name : member.UserId;
                result.Add(new AvatarMemberDesc(connectionKey, member.Name, member.Name, member.IsSelf,
                    member.FigureUrl, member.IconUrl));
            }
            return result;
        }

        private static string WorldConnectionKey(ConnectionInfo connection)
        {
            return string.IsNullOrEmpty(connection.UserId)
                ? "name:" + connection.UserName
                : connection.UserId;
        }

        private void ConfigureWorldNetwork()
        {
            var connections = client.GetConnections();
            var self = client.GetMyConnection();
            // Without a connection of our own, no local key can be formed, so the world network is
            // left unconfigured.
            if (self == null)
                return;
            string localKey = WorldConnectionKey(self);
            // Owner resolution order: the cloud room owner while the room is active, then the
            // first connection whose role is "owner" (case-insensitive), then the local key if we
            // own the cloud room, then a fallback.
            string ownerId = session.CloudRoom.IsActive ? session.CloudRoom.OwnerId : "";
            foreach (var connection in connections)
            {
                // The emptiness check runs before each connection is examined. Once an owner is
                // found, the next iteration exits, so the first matching connection wins.
                if (!string.IsNullOrEmpty(ownerId))
                    break;
                if (string.Equals(connection.Role, "owner", StringComparison.OrdinalIgnoreCase))
                    ownerId = WorldConnectionKey(connection);
            }
            if (string.IsNullOrEmpty(ownerId) && session.CloudRoom.IsOwner)
                ownerId = localKey;
            // The fallback picks the ordinally smallest non-blank key among all connections and
            // the local key, so the result depends on the set of keys, not on list order. Example:
            // for "u-a" and "name:al", "name:al" wins.
            if (string.IsNullOrEmpty(ownerId))
                ownerId = connections.Select(WorldConnectionKey).Append(localKey)
                    .Where(x => !string.IsNullOrWhiteSpace(x)).OrderBy(x => x, StringComparer.Ordinal)
                    .FirstOrDefault() ?? localKey;
            WorldController.Instance.ConfigureNetwork(localKey, ownerId, SendWorldPacket);
            WorldVrmMotionHub.SetSelf(localKey);
        }

        private void SendWorldPacket(byte[] packet, string targetUserId)
        {
            foreach (var connection in client.GetConnections())
            {
                if (connection.IsMe)
                    continue;
                // A null target sends to every other connection. Otherwise the target key must
                // match exactly and case-sensitively.
                if (targetUserId == null || string.Equals(WorldConnectionKey(connection), targetUserId,
                        StringComparison.Ordinal))
                    client.EnqueueSendBinary(connection, (byte[])packet.Clone());
            }
        }

        /// <summary>アバターオーバーレイ ON/OFF を 直接 適用する。
        /// 戻り値 = 適用後の 表示状態。</summary>
        internal bool SetAvatarOverlayEnabled(bool on)
        {
            var overlay = AvatarOverlayController.Instance;
            try
            {
                // Any exception from applying is swallowed. The return value reads the
                // controller's actual state, so a failed apply shows up as a mismatch.
                overlay.SetEnabled(on, BuildAvatarMembers());
            }
            catch (Exception)
            {
            }
            return overlay.Enabled;
        }

        /// <summary>メニューの「アバター表示」トグル。
        /// 初回 ON 時に 立ち絵が 未登録なら 案内を 1 回だけ 出す。</summary>
        private async void AvatarOverlayMenuItem_Click(object sender, RoutedEventArgs e)
        {
            bool turnOn = !AvatarOverlayController.Instance.Enabled;
            // If the overlay did not reach the requested state, the click ends without touching
            // the tip flag.
            if (SetAvatarOverlayEnabled(turnOn) != turnOn)
                return;
            var setting = appSetting.uiSetting.avatarOverlay;
            if (turnOn && !setting.tipShown)
            {
                // The tip flag is set and saved before the dialog appears. The first successful
                // turn-on consumes it whether or not the dialog is shown, or even if the dialog
                // fails.
                setting.tipShown = true;
                try { appSetting.Save(); } catch { }
                // The guidance dialog only appears when our own connection has no effective
                // figure.
                if (string.IsNullOrEmpty(client.GetMyConnection()?.EffectiveFigure))
                {
                    try
                    {
                        await CloudAccountUi.ShowInfoDialogAsync(this.XamlRoot, "アバター表示",
                            "自分のアバター (立ち絵) は 設定 → アバター で登録できます。\n" +
                            "登録するまでは、メンバー一覧と同じプリセットの絵で表示します。\n\n" +
                            "アバターの窓はドラッグで移動、ホイールで大きさを変更、右クリックでメニューが開きます。\n" +
                            "何枚か登録しておくと、右クリックの「アバター切替」や選択パッドから切り替えられます。");
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        private void WorldMenuItem_Click(object sender, RoutedEventArgs e) =>
            WorldController.Instance.Open(BuildAvatarMembers());

        internal void OpenWorldForTest() =>
            WorldController.Instance.Open(BuildAvatarMembers());

        private void OpenWorldForAllMembers()
        {
            // A false result means the request was not sent. The warning toast tells the user that
            // only the room owner can do this.
            bool requested = WorldController.Instance.OpenForAllMembers(BuildAvatarMembers());
            if (!requested)
            {
                Toast.Show("全メンバーのワールドを開けるのはルームのオーナーだけです。",
                    ToastLevel.Warning, App.MainWindow, 4200);
                return;
            }
            Toast.Show("全メンバーへワールドを開く通知を送りました。", ToastLevel.Info, App.MainWindow, 4200);
        }

        private async Task EndWorldForAllFromRoomAsync()
        {
            // The method does nothing unless ending for everyone is allowed and the page is
            // attached to a XAML root the dialog can use.
            if (!WorldController.Instance.CanEndWorldForAll || this.XamlRoot == null)
                return;
            bool confirmed = await WorldEndForAllDialog.ConfirmAsync(this.XamlRoot);
            if (!confirmed)
                return;
            // The success toast is shown only when ending actually succeeded.
            bool ended = WorldController.Instance.EndWorldForAll();
            if (ended)
                Toast.Show("全員のワールドを終了しました。", ToastLevel.Info, App.MainWindow, 4200);
        }

        private void ToggleAutoOpenWorldForNewMembers()
        {
            // Non-owners can't change this setting. The toggle silently does nothing for them.
            if (!WorldController.Instance.IsLocalRoomOwner)
                return;
            var setting = appSetting.worldClientSetting;
            setting.autoOpenWorldForNewMembers = !setting.autoOpenWorldForNewMembers;
            appSetting.Save();
            Toast.Show(setting.autoOpenWorldForNewMembers
                ? "新しく入室したメンバーのワールドを自動で開きます。"
                : "新規メンバーのワールド自動起動を解除しました。", ToastLevel.Info, App.MainWindow, 4200);
        }

        // ------------------------------------------------------------------ avatar 統合

        private void OnAvatarOverlayEnabledChanged()
        {
        }

        /// <summary>自分の マイクレベル と 状態 (ミュート / BGM 再生中 / ワールド表示中) を 全メンバーへ送る。
        /// 値が変わらない間は 500 ms に 1 回まで。</summary>
        private void SendMicLevelTick()
        {
            // Voice sending turned off is reported as muted, the same as the mic mute.
            bool muted = !appSetting.sessionSetting.isSendVoice || session.MicMuted;
            MicLevelProtocol.Encode(micLevelPayload,
                AvatarOverlayController.SelfMicLevel(), muted, LocalBgmPlaying, WorldController.Instance.IsOpen);

            long now = Environment.TickCount64;
            // Sending is skipped while both payload bytes are unchanged and under 500 ms have
            // passed. Example: an unchanged level at 300 ms is skipped, but at 520 ms it is
            // resent.
            if (micLevelPayload[0] == lastSentMicLevelByte && micLevelPayload[1] == lastSentMicLevelFlags &&
                now - lastSentMicLevelTicks < 500)
                return;

            bool sent = false;
            foreach (var conn in client.GetConnections())
            {
                if (conn.IsMe)
                    continue;
                // A fresh packet is serialized for each connection. Every serialized frame is
                // copied behind the same one-byte prefix.
                var peerPacket = new AudioPacket(
                    (byte)AudioPacketType.MicLevel,
                    micLevelPayload,
                    0,
                    0,
                    AudioPacket.NowUs);
                byte[] frame = MessagePack.MessagePackSerializer.Serialize(peerPacket);
                byte[] outbound = new byte[frame.Length + 1];
                outbound[0] = 97;
                Array.Copy(frame, 0, outbound, 1, frame.Length);
                client.EnqueueSendBinary(conn, outbound);
                sent = true;
            }
            // The last-sent values are updated only when at least one peer was sent to. With
            // nobody else in the room, the next tick tries again instead of being throttled.
            if (!sent)
                return;
            lastSentMicLevelByte = micLevelPayload[0];
            lastSentMicLevelFlags = micLevelPayload[1];
            lastSentMicLevelTicks = now;
        }

        /// <summary>自分 の 立ち絵 を 変えたとき: 自分 の 記録 と メンバー一覧 の 自分 の 行 を 即 更新し、
        /// 全メンバーへ 立ち絵 変更 (AudioPacketType.FigureChanged) を 送る。
        /// 取りこぼし対策 として FigureResendMs 間隔で 2 回まで 再送する — 重複適用は冪等。</summary>
        private void SendFigureChangedPackets(string url)
        {
            // The override is stored first, because the joiner and resend paths compare against it
            // to decide whether to continue.
            selfFigureOverride = url;
            session.CloudRoom.RequestTokenRefreshOnNextReconnect();
            var self = client.GetMyConnection();
            // Our own connection and member row are updated right away, so the local overlay and
            // the world don't wait for any network round trip.
            if (self != null)
                self.FigureOverride = url;
            foreach (var member in Members)
            {
                if (member.IsSelf)
                    member.FigureUrl = url;
            }
            WorldController.Instance.SyncMembers(BuildAvatarMembers());
            BroadcastFigureChangedOnce(url);
            // The resend runs in the background while this method returns immediately after the
            // first broadcast.
            ResendFigureChangedAsync(url).Forget("LSSS_Room.ResendFigureChanged");
        }

        /// <summary>立ち絵 通知を 全員へ 1 回 送る (送信/再送 の 共通本体)。戻り値 = 送った相手の数。</summary>
        private int BroadcastFigureChangedOnce(string url)
        {
            int sent = 0;
            foreach (var conn in client.GetConnections())
            {
                // Our own connection is skipped. Connections that were skipped because of an
                // oversized URL are not counted.
                if (!conn.IsMe && SendFigureChangedTo(conn, url)) sent++;
            }
            return sent;
        }

        private bool SendFigureChangedTo(ConnectionInfo conn, string url)
        {
            // A null URL is sent as empty, which receivers treat as a reset to the default figure.
            byte[] utf8 = Encoding.UTF8.GetBytes(url ?? "");
            // URLs over 200 UTF-8 bytes are not sent. The receiver applies the same limit.
            if (utf8.Length > 200) return false;
            var packet = new AudioPacket(
                (byte)AudioPacketType.FigureChanged,
                utf8,
                0,
                0,
                AudioPacket.NowUs);
            byte[] frame = MessagePack.MessagePackSerializer.Serialize(packet);
            byte[] outbound = new byte[frame.Length + 1];
            outbound[0] = 97;
            Array.Copy(frame, 0, outbound, 1, frame.Length);
            client.EnqueueSendBinary(conn, outbound);
            return true;
        }

        /// <summary>新しく入った <paramref name="conn"/> へ 自分 の 立ち絵 を 送る (自分 が 立ち絵 を 変えていた時だけ)。</summary>
        private void SendFigureChangedToJoiner(ConnectionInfo conn)
        {
            string url = selfFigureOverride;
            // Nothing is sent when we never changed our figure, so joiners rely on their default
            // figure data.
            if (url == null || conn.IsMe)
                return;
            SendFigureChangedToJoinerAsync(conn, url).Forget("LSSS_Room.SendFigureChangedToJoiner");
        }

        /// <summary>SendFigureChangedToJoiner の 遅延再送本体 (FigureJoinerResendDelaysMs の 間隔で送る)。
        /// ルームを畳む時 / 立ち絵 が 変わった時 / 相手が抜けた時 に 止まる。</summary>
        private async Task SendFigureChangedToJoinerAsync(ConnectionInfo conn, string url)
        {
            foreach (int delayMs in FigureJoinerResendDelaysMs)
            {
                await Task.Delay(delayMs);
                try
                {
                    // Each resend stops once teardown starts or our figure has changed since this
                    // sequence began.
                    if (roomTeardownStarted || selfFigureOverride != url)
                        break;
                    // The joiner must still be among the current connections. Otherwise the
                    // remaining delays are abandoned.
                    bool joinerStillThere = Array.IndexOf(client.GetConnections(), conn) >= 0;
                    if (!joinerStillThere)
                        break;
                    SendFigureChangedTo(conn, url);
                }
                catch (Exception)
                {
                    // Any failure ends the sequence instead of retrying.
                    break;
                }
            }
        }

        /// <summary>FigureResendMs 間隔で 立ち絵 通知を 2 回まで 再送する (立ち絵 が 変わったら 止まる)。</summary>
        private async Task ResendFigureChangedAsync(string url)
        {
            for (int attempt = 0; attempt < 2; attempt++)
            {
                await Task.Delay(FigureResendMs);
                try
                {
                    if (roomTeardownStarted)
                        break;
                    var self = client?.GetMyConnection();
                    // Stops when our connection is gone or its override no longer matches, meaning
                    // a newer change has taken over.
                    if (self == null || self.FigureOverride != url)
                        break;
                    BroadcastFigureChangedOnce(url);
                }
                catch (Exception)
                {
                    break;
                }
            }
        }

        /// <summary>受信 した 立ち絵 変更 を 送り主 の 接続 に 記録し、
        /// アバターオーバーレイ (AvatarOverlayController.UpdateFigure) と ワールド、
        /// メンバー一覧 の 送り主 の 行 を 即 更新する。</summary>
        private void OnFigureChangedReceived(ConnectionInfo conn, AudioPacket ap)
        {
            string url = "";
            // A missing or empty payload leaves the URL empty, which resets the sender's figure to
            // the default.
            if (ap.Data != null && ap.DataByteLength > 0)
            {
                // Payloads over 200 bytes, or bytes that fail to decode, are ignored without
                // changing anything.
                if (ap.DataByteLength > 200)
                    return;
                try { url = Encoding.UTF8.GetString(ap.Data, 0, ap.DataByteLength); }
                catch { return; }
            }
            // A non-empty URL must be acceptable for the sender's user id. An empty URL is always
            // accepted as a reset.
            if (url.Length > 0 && !CloudFigureStore.IsAcceptableFigureUrl(url, conn.UserId))
                return;
            conn.FigureOverride = url; // 空は 既定の 立ち絵 に戻す
            // The user id is captured before queuing, and member rows are matched by user id on
            // the UI thread. Only the connection record is updated on the receiving thread.
            string userId = conn.UserId;
            dispatcherQueue.TryEnqueue(() =>
            {
                foreach (var member in Members)
                {
                    if (!member.IsSelf && member.UserId == userId)
                        member.FigureUrl = url;
                }
                AvatarOverlayController.Instance.UpdateFigure(userId, url);
                WorldController.Instance.SyncMembers(BuildAvatarMembers());
            });
        }

    }
}
