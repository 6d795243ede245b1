/*
 * Takes in binary packets from peers and feeds them into the room's audio, latency, lyrics,
 * background-music and world handling, and runs several pieces of room UI around that traffic.
 * Audio-channel packets are sorted by type: probes update round-trip and split-latency estimates,
 * mesh reports and remote receive stats; other types go to buffer-request handling, mic status,
 * lyrics, background-music follow, or into the session's playback path. The peer buffer request
 * bookkeeping is exposed as plain anonymous-object snapshots, along with test hooks. A periodic
 * tick feeds per-peer underrun counts into receiveGapWatch to show or hide a buffer warning, and
 * can apply a suggested preset when the user clicks. The class also runs the prerelease-to-stable
 * revert dialogs and a reconnect banner that is driven by cloud-room events on the dispatcher
 * queue.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace PribeZa;

public sealed partial class LSSS_Room
{
    /// <summary>
    /// Builds one snapshot of peer buffer request state: requests this client sent
    /// (peerBufferSenders), requests it received (peerBufferReceived), and requests the session has
    /// accepted. It adds the three auto-accept settings, the unknown-packet counter and each peer's
    /// capability flags. Every value is a primitive, a string or a nested anonymous object, so the
    /// result can be serialized as it is.
    /// </summary>
    internal object McpListPeerBufferRequests()
    {
        // The sample rate is read once, so every accepted entry converts frames to milliseconds
        // with the same rate.
        int rate = AudioMixer.SampleRate;
        var outgoing = new List<object>();
        foreach (var p in peerBufferSenders.Values)
        {
            // appliedMs stays null until the peer reports the value as applied, so a consumer can
            // tell "not applied yet" from a real 0 ms. alignBound and floorClamped each test a
            // single bit of the Info flags.
            outgoing.Add(new {
                to = p.PeerName,
                status = p.Status.ToString(),
                requestId = p.RequestId,
                maxBufferMs = p.Payload.MaxBufferMs,
                autoTune = p.Payload.AutoTune,
                allowedUnderrunPerSec = p.Payload.AllowedUnderrunPerSec,
                appliedMs = p.IsApplied ? p.AppliedMs : (double?)null,
                alignBound = (p.Info & PeerBufferReplyInfo.AlignBound) != 0,
                floorClamped = (p.Info & PeerBufferReplyInfo.FloorClamped) != 0,
                description = DescribePeerBufferSenderState(p),
            });
        }
        var incoming = new List<object>();
        foreach (var p in peerBufferReceived.Values)
        {
            // tipShowing is true only for the one requester whose tip is on screen right now.
            incoming.Add(new {
                requester = p.RequesterName,
                status = p.Status.ToString(),
                requestId = p.RequestId,
                maxBufferMs = p.Payload.MaxBufferMs,
                autoTune = p.Payload.AutoTune,
                allowedUnderrunPerSec = p.Payload.AllowedUnderrunPerSec,
                tipShowing = peerBufferTipRequester == p.RequesterName,
            });
        }
        var accepted = new List<object>();
        foreach (var a in session.AcceptedPeerBufferRequests.Snapshot())
        {
            // solidFrames is null when there is no playback mixer. Otherwise it is the mixer's
            // configured jitter buffer for this requester, which can be compared with
            // appliedFrames.
            accepted.Add(new {
                requester = a.RequesterName,
                requestId = a.RequestId,
                maxBufferMs = a.MaxBufferMs,
                autoTune = a.AutoTune,
                allowedUnderrunPerSec = a.AllowedUnderrunPerSec,
                appliedFrames = a.AppliedFrames,
                appliedMs = a.AppliedMs(rate),
                floorClamped = a.FloorClamped,
                alignBound = a.AlignBound,
                acceptedAtUtc = a.AcceptedAtUtc,
                solidFrames = session.PlaybackAudioMixer?.GetConfiguredJitterBufferSamples(a.RequesterName),
            });
        }
        var peers = BuildPeerCapabilityList();
        var requestPolicy = appSetting.sessionSetting.peerBufferRequestPolicy;
        var autoFromSyncRef = appSetting.sessionSetting.peerBufferRequestAutoAcceptFromSyncReference;
        var autoFromOwner = appSetting.sessionSetting.peerBufferRequestAutoAcceptFromOwner;
        // sessionAutoAcceptFrom is copied into a new list, so later changes to the live set do not
        // show up in a snapshot that was already returned.
        return new {
            peerBufferRequestPolicy = requestPolicy,
            peerBufferRequestAutoAcceptFromSyncReference = autoFromSyncRef,
            peerBufferRequestAutoAcceptFromOwner = autoFromOwner,
            sessionAutoAcceptFrom = new List<string>(peerBufferSessionAutoAccept),
            unknownPacketTypeDrops = unknownPacketTypeDrops,
            peerBufferPeers = peers,
            outgoing = outgoing,
            incoming = incoming,
            accepted = accepted,
        };
    }

    /// <summary>
    /// Adds one entry per connection and skips this client's own connection. capabilitiesKnown is
    /// included so that a peer that has not reported yet can be told apart from one that reported
    /// no capabilities.
    /// </summary>
    private List<object> BuildPeerCapabilityList()
    {
        var list = new List<object>();
        foreach (var c in client.GetConnections())
        {
            if (c.IsMe) continue;
            list.Add(new { user = c.UserName, capabilitiesKnown = c.PeerCapabilitiesKnown, capabilities = c.PeerCapabilities, supportsPeerBufferRequest = c.SupportsPeerBufferRequest, supportsBgmFollow = c.SupportsBgmFollow });
        }
        return list;
    }

    /// <summary>
    /// Test hook. It finds the first member other than self whose name matches exactly and
    /// simulates a click on its sync-correction control. It returns false when no member matches,
    /// including when only the local member has that name.
    /// </summary>
    internal bool OpenPeerAdjustWindowForTest(string userName)
    {
        foreach (var vm in Members)
        {
            if (vm.IsSelf || !string.Equals(vm.Name, userName, StringComparison.Ordinal)) continue;
            vm.OnSyncCorrectionClick(this, new RoutedEventArgs());
            return true;
        }
        return false;
    }

    /// <summary>
    /// Answers a received buffer request, but only while it is still Pending. An unknown requester,
    /// or a request that was already answered, returns false and changes nothing. The tip for this
    /// requester is closed first, so it does not stay on screen after the answer. At the end the
    /// next queued tip gets a chance to appear.
    /// </summary>
    internal bool McpRespondPeerBufferRequest(string requester, bool accept, bool sessionAutoAccept)
    {
        if (!peerBufferReceived.TryGetValue(requester, out var st)) return false;
        if (st.Status != PeerBufferReplyStatus.Pending) return false;

        ClosePeerBufferTipIfFor(requester);
        if (accept)
        {
            // With sessionAutoAccept, later requests from this requester are added to the session
            // auto-accept list before the current one is applied.
            if (sessionAutoAccept) peerBufferSessionAutoAccept.Add(requester);
            ApplyAcceptedPeerBufferRequest(requester, st);
        }
        else
        {
            st.Status = PeerBufferReplyStatus.Declined;
            // A decline resets the reply counter and last-send tick, then calls the reply sender
            // at once with the current tick rather than waiting for a later pass.
            st.RepliesLeft = 3;
            st.LastReplyTick = 0;
            SendPendingPeerBufferReplies(Environment.TickCount64);
        }
        ShowNextPeerBufferTipIfIdle();
        return true;
    }

    /// <summary>
    /// Returns true only when light managed-peer demand is active and the peer has a native peer
    /// index. In that case the packet is counted as skipped, and the caller keeps the stream alive
    /// instead of mixing it.
    /// </summary>
    private bool ShouldSkipManagedPeerAudio(ConnectionInfo conn)
    {
        if (!ManagedPeerDemand.LightActive) return false;
        if (!client.TryGetNativePeerIndex(conn.UserName, out int nativePeerIndex)) return false;
        // Keep ConnectionInfo bookkeeping without decoding, buffering, or mixing for unaudible peers.
        ManagedPeerDemand.NoteSkippedPacket();
        return true;
    }

    /// <summary>
    /// Payloads shorter than one byte are ignored. The first remaining byte selects the packet
    /// kind.
    /// </summary>
    private void OnReceivePlayerBinary(ConnectionInfo conn, ReadOnlyMemory<byte> bytesMemory)
    {
        var spanFull = bytesMemory.Span;
        if (spanFull.Length < 1) return;

        // Wire format started as magic "la" + packet. Keep accepting that shape.
        if (spanFull.Length >= 2 && spanFull[0] == (byte)'l' && spanFull[1] == (byte)'a')
        {
            // Dropping the leading 'l' leaves 'a' as the kind byte. For example, "la<body>"
            // becomes "a<body>", so the older and current audio shapes both reach the 'a' case.
            bytesMemory = bytesMemory.Slice(1);
            spanFull = bytesMemory.Span;
        }

        // Kinds other than the four handled letters fall out of the switch with no action. Only
        // unknown audio sub-types are counted in unknownPacketTypeDrops.
        char packetKind = (char)spanFull[0];
        switch (packetKind)
        {
            case 'a':
                // The body after the kind byte is deserialized, then the arrival time is stamped
                // right away. Later transit math subtracts the sender's Timestamp from a fresh
                // NowUs and divides by 1000 to get milliseconds.
                AudioPacket packet = AudioPacketMessagePack.Deserialize(bytesMemory.Slice(1));
                packet.ReceiveTimestamp = AudioPacket.NowUs;

                // Probe packets carry peer audio status, a probe clock echo, optional timing,
                // remote receive stats, capabilities and mesh data. Each part is applied on its
                // own.
                if (packet.Type == (byte)AudioPacketType.Probe)
                {
                    conn.UpdatePeerAudioStatus(packet.AudioStatus);
                    bool echoValid = conn.TryNoteProbeClock(packet.ProbeClock, packet.ReceiveTimestamp, out double signedAgeUs);

                    // Keepalive/side-channel packets have Timestamp == 0.
                    if (packet.Timestamp <= 0)
                    {
                        // 送信停止中は往復の実測を代用 RTT に回す。ネイティブ再生の粘りが信頼できればその値を目標に使う。
                        if (echoValid && !client.IsAudioTxActive)
                        {
                            // A value of -1 means there is no native playout target. The values
                            // are replaced only when the native dwell reading is marked reliable.
                            // For example, 960 held frames at 48000 Hz gives 20 ms for both
                            // targets.
                            double receiveTargetMs = -1;
                            double playbackTargetMs = -1;
                            if (AudioMixer.SampleRate > 0 && client.TryGetNativePeerIndex(conn.UserName, out int sPeerIndex))
                            {
                                var asioSub = AsioManager.InstanceOrNull;
                                if (asioSub != null && asioSub.TryGetNativePeerDwell(sPeerIndex, out int sHeldR, out bool sRelR) && sRelR)
                                {
                                    receiveTargetMs = sHeldR * 1000.0 / AudioMixer.SampleRate;
                                    playbackTargetMs = receiveTargetMs;
                                }
                            }
                            conn.ApplySubstituteProbeRtt(signedAgeUs, receiveTargetMs, playbackTargetMs);
                        }
                    }
                    else
                    {
                        // RTT = アプリ処理経過 + 再生キューの粘り。
                        // 粘りはネイティブ再生の実測を優先し、無ければミキサーの滞留から求める。
                        double transitMs = (AudioPacket.NowUs - packet.Timestamp) / 1000.0;
                        // heldMs is the part of the dwell that is added to transit. dwellMs is the
                        // total measured dwell passed on for the latency split. The two differ on
                        // the mixer path.
                        double heldMs = 0;
                        double dwellMs = 0;
                        var stream = session.PlaybackAudioMixer?.GetStream(conn.UserName);
                        // When there is no mixer stream, the dwell counts as reliable by default.
                        // A native measurement below replaces this flag.
                        bool dwellReliable = stream == null || stream.IsDwellMeasurementReliable;
                        bool throughNativePlayout = false;
                        int nativePeerIndex;
                        if (AudioMixer.SampleRate > 0 && client.TryGetNativePeerIndex(conn.UserName, out nativePeerIndex))
                        {
                            var asio = AsioManager.InstanceOrNull;
                            // On the native playout path, dwellMs is always taken from the native
                            // frame count, but it is added to transit only when frames are
                            // actually held.
                            if (asio != null && asio.TryGetNativePeerDwell(nativePeerIndex, out int nativeHeld, out bool nativeReliable))
                            {
                                throughNativePlayout = true;
                                dwellReliable = nativeReliable;
                                dwellMs = nativeHeld * 1000.0 / AudioMixer.SampleRate;
                                if (nativeHeld > 0)
                                {
                                    heldMs = dwellMs;
                                    transitMs += heldMs;
                                }
                            }
                        }

                        // Mixer fallback: the total backlog sets dwellMs, but only the frames
                        // beyond DelaySamples count as held. For example, at 48000 Hz a backlog of
                        // 2400 with DelaySamples 960 gives dwellMs 50 and heldMs 30. If the held
                        // count is negative, nothing is added.
                        if (!throughNativePlayout && stream != null && AudioMixer.SampleRate > 0)
                        {
                            int backlogFrames = stream.GetAllSampleCount();
                            if (backlogFrames > 0)
                                dwellMs = backlogFrames * 1000.0 / AudioMixer.SampleRate;
                            int heldFrames2 = backlogFrames - stream.DelaySamples;
                            if (heldFrames2 > 0)
                            {
                                heldMs = heldFrames2 * 1000.0 / AudioMixer.SampleRate;
                                transitMs += heldMs;
                            }
                        }

                        // 相手が意図して音声を止めている時は、送信側で測った自分の滞留で置き換える。
                        if (!dwellReliable && conn.PeerVoiceIntentionallyOff(Environment.TickCount64))
                        {
                            // The held share that was already added is taken back out and replaced
                            // with the self dwell measured on the sender side. The counter is
                            // incremented atomically and counts how many probe samples used this
                            // substitution.
                            transitMs = transitMs - heldMs + conn.SelfDwellMs;
                            heldMs = conn.SelfDwellMs;
                            dwellMs = conn.RawSelfDwellMs; // 未処理の実測
                            dwellReliable = true;
                            System.Threading.Interlocked.Increment(ref conn.ProbeRttSubstitutedSamples);
                        }

                        // The RTT update receives the final transit together with the reliability
                        // flag that was decided above.
                        conn.UpdateProbeRtt(transitMs, dwellReliable);

                        // RTT を区間ごとの遅延へ分ける材料。
                        if (packet.DwellUs > 0)
                        {
                            // The sender's dwell arrives in microseconds and is passed in
                            // milliseconds. Packets with no positive dwell skip the latency split.
                            conn.UpdateSplitLatency(packet.DwellUs / 1000.0, heldMs, dwellMs, dwellReliable);
                        }

                        // 相手の受音状況（送信側でサンプリングしたレポート）
                        if (packet.RxPacketsTotal > 0)
                        {
                            // Remote stat samples are time-stamped with wall-clock Unix
                            // milliseconds, while other probe bookkeeping here uses
                            // Environment.TickCount64.
                            long tMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                            // 品質合計。取れなかった時は -1 のままにして、欠損と 0 を区別する
                            long seqAnomalyTotal = -1, echoSuppressedTotal = -1;
                            var qt = packet.QualityTotals;
                            // Both quality totals are used only when at least two entries exist
                            // and both are non-negative. Otherwise both stay -1.
                            if (qt != null && qt.Length >= 2 && qt[0] >= 0 && qt[1] >= 0)
                            {
                                seqAnomalyTotal = qt[0];
                                echoSuppressedTotal = qt[1];
                            }
                            conn.AddRemoteStatSample(tMs, packet.RxPacketsTotal, packet.UnderrunTotal, packet.SeqSkipTotal, seqAnomalyTotal, echoSuppressedTotal);
                            // This flag is set once any report of received packets arrives.
                            // Nothing in this method clears it again.
                            peerReceivedOurAudio = true;
                        }
                    }

                    // 相手の対応機能とメッシュ報告
                    conn.UpdatePeerCapabilities(packet.Capabilities);
                    if (packet.MeshData is { Length: > 0 })
                    {
                        session.PeerMeshStore.ApplyReport(conn.UserName, packet.MeshData);
                    }
                }
                else if (packet.Type == (byte)AudioPacketType.PeerBufferRequest)
                {
                    // Only the first DataByteLength bytes are decoded. A missing or undecodable
                    // payload leaves the switch through break, without counting a drop.
                    if (packet.Data == null || !PeerBufferRequestPayload.TryDecode(packet.Data.AsSpan(0, packet.DataByteLength), out var req))
                        break;
                    OnPeerBufferRequestReceived(conn, req);
                }
                else if (packet.Type == (byte)AudioPacketType.PeerBufferReply)
                {
                    if (packet.Data == null || !PeerBufferReplyPayload.TryDecode(packet.Data.AsSpan(0, packet.DataByteLength), out var rep))
                        break;
                    OnPeerBufferReplyReceived(conn, rep);
                }
                else if (packet.Type == (byte)AudioPacketType.MicLatency)
                {
                    // 相手が測ったこちらのマイクのずれ（ms）
                    if (packet.Data == null || packet.DataByteLength < 4) break;
                    // BitConverter reads the four bytes in this machine's byte order. Shorter
                    // payloads were already rejected above.
                    int offsetMs = BitConverter.ToInt32(packet.Data, 0);
                    conn.MicOffsetMs = offsetMs;
                }
                else if (packet.Type == (byte)AudioPacketType.MicLevel)
                {
                    // 相手の入力レベル。時刻つき履歴へ積む。
                    if (packet.Data == null
                        || !MicLevelProtocol.TryDecode(packet.Data.AsSpan(0, packet.DataByteLength), out var micLevelDb, out var micFlags))
                        break;
                    (conn.RemoteMicLevels ??= new MicLevelHistory()).Push(Environment.TickCount64, micLevelDb);
                    // 状態フラグは届いた時だけ更新し、直前値を保つ
                    conn.RemoteMicLevelFlags = micFlags;
                }
                else if (packet.Type == (byte)AudioPacketType.FigureChanged)
                {
                    OnFigureChangedReceived(conn, packet);
                }
                else if (packet.Type == (byte)AudioPacketType.Lyrics)
                {
                    // Each lyrics sub-type is passed with both UserId and UserName to the
                    // LyricsManager singleton, which parses the packet.
                    LyricsManager.Instance.OnLyricsChunkReceived(conn.UserId, conn.UserName, packet);
                }
                else if (packet.Type == (byte)AudioPacketType.LyricsPos)
                {
                    LyricsManager.Instance.OnPosReceived(conn.UserId, conn.UserName, packet);
                }
                else if (packet.Type == (byte)AudioPacketType.LyricsTime)
                {
                    LyricsManager.Instance.OnTimeReceived(conn.UserId, conn.UserName, packet);
                }
                else if (packet.Type == (byte)AudioPacketType.LyricsStaging)
                {
                    LyricsManager.Instance.OnStagingChunkReceived(conn.UserId, conn.UserName, packet);
                }
                else if (packet.Type == (byte)AudioPacketType.LyricsKaraoke)
                {
                    LyricsManager.Instance.OnKaraokeChunkReceived(conn.UserId, conn.UserName, packet);
                }
                else if (packet.Type == (byte)AudioPacketType.BgmState)
                {
                    // Background-music state and follow packets are passed as raw data and length.
                    // Decoding and validation happen in BgmFollowService.
                    BgmFollowService.Instance.OnBgmStatePacket(conn, packet.Data, packet.DataByteLength);
                }
                else if (packet.Type == (byte)AudioPacketType.FollowRequest || packet.Type == (byte)AudioPacketType.FollowReply)
                {
                    BgmFollowService.Instance.OnFollowPacket(conn, packet.Type, packet.Data, packet.DataByteLength);
                }
                else if (packet.Type == (byte)AudioPacketType.Audio)
                {
                    // On the skip path the stream is kept alive and the packet is released here.
                    // On the other path the packet is handed to AudioReceive without being
                    // released in this method.
                    if (ShouldSkipManagedPeerAudio(conn))
                    {
                        session.KeepPeerStreamAlive(conn.UserName, packet);
                        packet.Release();
                    }
                    else
                    {
                        session.AudioReceive(conn.UserName, packet);
                    }
                    // recvAudioCount counts audio packets on both paths, skipped ones included.
                    recvAudioCount++;
                }
                else
                {
                    // This counter is what McpListPeerBufferRequests reports as
                    // unknownPacketTypeDrops.
                    unknownPacketTypeDrops++;
                    break;
                }
                break;
            case 'v':
                // Emote, world and motion handlers get the full span, including the kind byte.
                OnEmotePacketReceived(conn, spanFull);
                break;
            case 'w':
                WorldController.Instance.ReceivePacket(WorldConnectionKey(conn), spanFull);
                break;
            case 'm':
                OnAvatarMotionPacketReceived(conn, spanFull);
                break;
        }
    }

    /// <summary>
    /// Returns without doing anything while the badge button does not exist. Otherwise the badge is
    /// shown exactly when the running build is a prerelease.
    /// </summary>
    private void ApplyPrereleaseBadge()
    {
        if (PrereleaseBadgeButton is null) return;
        PrereleaseBadgeButton.Visibility = AppUpdateNotice.IsPrerelease
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Starts the revert flow without awaiting it. The label passed to Forget identifies the flow.
    /// </summary>
    private void PrereleaseBadgeButton_Click(object sender, RoutedEventArgs e)
        => RevertToStableAsync().Forget("LSSS_Room.RevertToStable");

    /// <summary>
    /// 入れている先行版（β/RC）から安定版へ戻す流れ。
    /// 入れ直しに対応した版なら、ダウンロードして入れ直し、新しい版で起動し直す。
    /// 対応していない版は、確認を挟んでから安定版への受け取りに切り替えるだけにする
    /// （切断も再起動もしない）。
    /// </summary>
    internal async Task RevertToStableAsync()
    {
        // revertInProgress prevents a second flow from starting while one is running. It is set
        // only after the early checks pass, and the finally block always clears it, even when an
        // exception is thrown.
        if (revertInProgress) return;
        var current = CloudApiClient.GetAppVersionForHeader();
        var stable = AppUpdateNotice.StableLatestVersion;
        // With no known stable version, or when the build is no longer a prerelease, the only step
        // is to refresh the badge.
        if (stable is null || !AppUpdateNotice.IsPrerelease) { ApplyPrereleaseBadge(); return; }

        revertInProgress = true;
        try
        {
            if (AppUpdateOutcome.CanRevertTo(stable))
            {
                await ConfirmAndReinstallStableAsync(current, stable);
            }
            else
            {
                await ConfirmSwitchToStableOnlyAsync(current, stable);
            }
        }
        catch (Exception ex)
        {
            // Failures are only logged, and the user sees no error dialog from this method.
            AppLog.Warn("AppUpdate", "revert to stable flow failed", ex);
        }
        finally
        {
            revertInProgress = false;
        }
    }

    /// <summary>
    /// If IsBlockedAsync reports the revert as held back, it shows the reason through
    /// ShowRevertStatus and the confirmation dialog never opens.
    /// </summary>
    private async Task ConfirmAndReinstallStableAsync(string current, string stable)
    {
        // 見送ると決めたら、その旨を出して終わる（入れ直しの確認も開かない）
        if (await AppUpdateNotice.IsBlockedAsync(ShowRevertStatus, stable)) return;

        // The default button is Close, so pressing Enter does not start a download that shuts the
        // app down.
        var confirm = new ContentDialog
        {
            Title = "安定版に戻しますか？",
            Content =
                $"いまお使いの v{current} は先行版です。安定版 v{stable} をダウンロードして入れ直します。\n" +
                $"アプリはいったん終了し、入れ直しが終わると自動で起動し直します。" +
                $"いまのルームからは退出します。設定はそのまま残ります。",
            PrimaryButtonText = "はい",
            CloseButtonText = "いいえ",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot,
        };
        if (await DialogHost.ShowAsync(confirm, null, "/_/LSSS_Room.Prerelease.cs",
            "ConfirmAndReinstallStableAsync") != ContentDialogResult.Primary) return;

        var outcome = await AppUpdateNotice.TryRevertToStableAsync(session.CloudApi, ShowRevertStatus);
        // The badge is refreshed whatever the outcome. Only the Reverted outcome shuts the app
        // down.
        ApplyPrereleaseBadge(); // 見送られた時はバッジを残す（先行版のままと分かるように）
        if (outcome == AppUpdateNotice.RevertOutcome.Reverted)
        {
            AppUpdateNotice.ShutdownForUpdate();
        }
    }

    /// <summary>
    /// Used when the stable build cannot be reinstalled over a prerelease. Off the beta channel,
    /// only an explanation is shown. On the beta channel, confirming switches the update channel to
    /// stable, and the app is neither reinstalled nor restarted.
    /// </summary>
    private async Task ConfirmSwitchToStableOnlyAsync(string current, string stable)
    {
        var blocked = $"安定版 v{stable} は先行版からの入れ直しに対応していないため、いまは入れ直せません。";
        // すでに安定版を受け取っている場合は切り替える操作自体がないので、戻せない理由の案内だけ出す。
        if (!AppUpdateNotice.IsBetaChannel)
        {
            var info = new ContentDialog
            {
                Title = "安定版の受け取りに切り替え済みです",
                Content = blocked + $"\n次の安定版が出たら更新のお知らせが届きます。それまでは v{current} のまま使えます。",
                CloseButtonText = "閉じる",
                XamlRoot = XamlRoot,
            };
            await DialogHost.ShowAsync(info, null, "/_/LSSS_Room.Prerelease.cs",
                "ConfirmSwitchToStableOnlyAsync");
            return;
        }

        // Unlike the reinstall dialog, the default here is Primary, because switching channels
        // does not leave the room.
        var confirm = new ContentDialog
        {
            Title = "安定版に戻しますか？",
            Content = blocked + $"\n「はい」で受け取りを安定版に切り替えます。" +
                $"次の安定版が出たら更新のお知らせが届きます。それまでは v{current} のまま使えます。",
            PrimaryButtonText = "はい",
            CloseButtonText = "いいえ",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot,
        };
        if (await DialogHost.ShowAsync(confirm, null, "/_/LSSS_Room.Prerelease.cs",
            "ConfirmSwitchToStableOnlyAsync") != ContentDialogResult.Primary) return;

        // After the channel switch, the badge is refreshed and a toast confirms the change.
        await AppUpdateNotice.SwitchToStableAsync(session.CloudApi);
        ApplyPrereleaseBadge();
        Toast.Show("受け取りを安定版に切り替えました。次の安定版が出たらお知らせします。",
            ToastLevel.Info, App.MainWindow, 4200);
    }

    /// <summary>「安定版に戻す」の経過や見送り理由を、更新バーに出す。</summary>
    private void ShowRevertStatus(string text)
    {
        // revertStatusOnUpdateBar marks the update bar as showing revert status. The download
        // button is hidden so the bar does not offer an update download.
        if (UpdateInfoBar is null) return;
        revertStatusOnUpdateBar = true;
        UpdateInfoBar.Title = "安定版に戻す";
        UpdateInfoBar.Message = text;
        UpdateInfoBar.Severity = InfoBarSeverity.Informational;
        UpdateDownloadButton.Visibility = Visibility.Collapsed;
        UpdateInfoBar.Visibility = Visibility.Visible;
        UpdateInfoBar.IsOpen = true;
    }

    /// <summary>
    /// Returns the fraction of extra receive gap to inject, from 0 to 1. It is 0 unless this is a
    /// test instance and the variable parses as a positive number. The !(percent &gt; 0) check also
    /// rejects NaN. For example, "25" gives 0.25 and "150" is capped to 1.0. Parsing uses the
    /// invariant culture, so "2.5" means 2.5 on any system locale.
    /// </summary>
    private static double ParseTestExtraGapRate()
    {
        try
        {
            if (!StartupOptions.IsTestInstance) return 0;
            string? raw = Environment.GetEnvironmentVariable("SYNCUE_TEST_RX_GAP_PERCENT");
            if (string.IsNullOrWhiteSpace(raw) ||
                !double.TryParse(raw, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double percent) ||
                !(percent > 0))
            {
                return 0;
            }

            AppLog.Info("Room", $"test receive gap injection: {percent}%");
            return Math.Min(percent, 100) / 100.0;
        }
        catch (Exception ex)
        {
            AppLog.Warn("Room", "test receive gap injection ignored", ex);
            return 0;
        }
    }

    /// <summary>
    /// Resetting the key to default makes the next tick resolve the preset again and start counting
    /// from zero.
    /// </summary>
    private void ResetReceiveGapWarning()
    {
        receiveGapWatch.Reset();
        receiveGapSettingsKey = default;
        receiveGapDismissed = false;
        HideReceiveGapWarning();
    }

    /// <summary>
    /// Runs once per tick. It stops right away once room teardown has started.
    /// </summary>
    private void ReceiveGapWarningTick()
    {
        if (roomTeardownStarted) return;

        var sess = appSetting.sessionSetting;
        int sampleRate = appSetting.asioSetting.sampleRate;
        // The key covers every session setting that can change the resolved preset name, plus the
        // sample rate. Any difference counts as a change.
        var key = new ReceiveGapSettingsKey(
            sess.bufferPreset, sess.jitterBufferSize, sess.maxBufferSize,
            sess.minimumPeerAsioBuffer, sess.autoTuneJitter, sess.autoTuneUseGuard,
            sess.autoTuneTargetUnderrunRate, sess.ResolvedDrainMode(),
            sess.plcEnabled, sess.underrunRepair, sess.adaptiveJitter,
            sampleRate);

        // Resolve once per setting change, never per evaluation.
        if (key != receiveGapSettingsKey)
        {
            // A changed configuration clears the counts and the user's dismissal, so the new setup
            // is judged from scratch.
            receiveGapSettingsKey = key;
            receiveGapIsCustom = AppSetting.ResolveBufferPresetName(sess, sampleRate) == "Custom";
            receiveGapWatch.Reset();
            receiveGapDismissed = false;
            HideReceiveGapWarning();
        }

        // Only a buffer preset that resolves to "Custom" can trigger the warning.
        if (!receiveGapIsCustom) return;

        // Underrun / (RxPackets + Underrun) per remote peer; 集計と判定は ReceiveGapWatch へ。
        receiveGapWatch.BeginTick();
        foreach (var conn in client.GetConnectionSnapshot())
        {
            // Connections for this client, and peers with no latest local stat yet, are left out
            // of the verdict.
            if (!conn.IsMe && conn.TryGetLatestLocalStat(out var last, out int speakFrames))
            {
                // Test-only: injects an extra receive-gap rate. RxPackets is unchanged.
                // It is inert unless this is a test instance with SYNCUE_TEST_RX_GAP_PERCENT set.
                long injectedUnderrun = last.Underrun;
                if (TestExtraGapRate > 0)
                {
                    // For example, 1000 received packets at an injected rate of 0.05 adds 50
                    // underruns, while RxPackets stays 1000.
                    injectedUnderrun += (long)(last.RxPackets * TestExtraGapRate);
                }

                receiveGapWatch.ObservePeer(conn, conn.UserName, speakFrames,
                    last.RxPackets, injectedUnderrun);
            }
        }

        // A negative verdict hides the bar even after a dismissal.
        var verdict = receiveGapWatch.EndTick();
        if (!verdict.Show)
        {
            HideReceiveGapWarning();
            return;
        }

        // A dismissed warning stays hidden until the settings key changes or the warning is reset.
        if (receiveGapDismissed) return;

        // The suggestion is based on the current jitter buffer and auto-tune setting, compared
        // against the Auto and A preset sizes at this sample rate. None means there is nothing
        // useful to offer.
        var suggestion = ReceiveGapWarningPolicy.Suggest(true,
            sess.jitterBufferSize, sess.autoTuneJitter,
            AppSetting.AudioPresetBufferSamples(AppSetting.AudioPreset.Auto, sampleRate),
            AppSetting.AudioPresetBufferSamples(AppSetting.AudioPreset.A, sampleRate));
        if (suggestion == ReceiveGapSuggestion.None) return;

        ShowReceiveGapWarning(verdict, suggestion, sess, sampleRate);
    }

    private void ShowReceiveGapWarning(ReceiveGapVerdict verdict, ReceiveGapSuggestion suggestion,
        AppSetting.SessionSetting s, int sampleRate)
    {
        // If sampleRate is not positive, 48000 is used only for the millisecond conversions. The
        // preset size is still looked up with the raw sampleRate.
        var preset = SuggestedPreset(suggestion);
        double rate = sampleRate > 0 ? sampleRate : 48000;
        var notice = ReceiveGapWarningPolicy.Describe(verdict, suggestion,
            s.jitterBufferSize * 1000.0 / rate, s.autoTuneJitter,
            AppSetting.AudioPresetBufferSamples(preset, sampleRate) * 1000.0 / rate);

        // Telemetry and the log line fire only when the warning goes from hidden to shown, not on
        // every tick that keeps it open.
        if (!receiveGapShowing)
        {
            receiveGapShowing = true;
            Telemetry.ErrorShown("rx_gap_custom_buffer", null, null);
            AppLog.Info("Room",
                $"receive gap warning shown: rate={verdict.Rate:P1} worst={verdict.WorstPeerRate:P1} " +
                $"({verdict.WorstPeerName}) byWorst={verdict.ByWorstPeer} buffer={s.jitterBufferSize} " +
                $"autoTune={s.autoTuneJitter} -> {preset}");
        }

        // The stored suggestion is what the preset button applies when clicked.
        receiveGapSuggestion = suggestion;
        // Each property is assigned only when it differs, so repeated ticks do not keep rewriting
        // the same values in the bar.
        if (!string.Equals(ReceiveGapInfoBar.Title, notice.Title, StringComparison.Ordinal))
        {
            ReceiveGapInfoBar.Title = notice.Title;
        }
        if (!string.Equals(ReceiveGapInfoBar.Message, notice.Message, StringComparison.Ordinal))
        {
            ReceiveGapInfoBar.Message = notice.Message;
        }
        if (!string.Equals(ReceiveGapPresetButton.Content as string, notice.ActionText, StringComparison.Ordinal))
        {
            ReceiveGapPresetButton.Content = notice.ActionText;
        }
        if (ReceiveGapInfoBar.Visibility != Visibility.Visible)
        {
            ReceiveGapInfoBar.Visibility = Visibility.Visible;
        }
        if (!ReceiveGapInfoBar.IsOpen)
        {
            ReceiveGapInfoBar.IsOpen = true;
        }
    }

    private void HideReceiveGapWarning()
    {
        // The log line is written only when the warning was showing. If the bar is already closed
        // and collapsed, no properties are touched.
        if (receiveGapShowing)
        {
            AppLog.Info("Room", "receive gap warning hidden");
        }
        receiveGapShowing = false;
        if (ReceiveGapInfoBar is null) return;
        if (!ReceiveGapInfoBar.IsOpen && ReceiveGapInfoBar.Visibility == Visibility.Collapsed)
        {
            return;
        }
        ReceiveGapInfoBar.IsOpen = false;
        ReceiveGapInfoBar.Visibility = Visibility.Collapsed;
    }

    private void ReceiveGapInfoBar_CloseButtonClick(InfoBar sender, object args)
    {
        // The dismissal lasts until the settings key changes.
        receiveGapDismissed = true;
        AppLog.Info("Room", "receive gap warning closed by user");
        HideReceiveGapWarning();
    }

    /// <summary>
    /// Any suggestion other than PresetB or PresetA, None included, maps to Auto.
    /// </summary>
    private static AppSetting.AudioPreset SuggestedPreset(ReceiveGapSuggestion s) =>
        s switch
        {
            ReceiveGapSuggestion.PresetB => AppSetting.AudioPreset.B,
            ReceiveGapSuggestion.PresetA => AppSetting.AudioPreset.A,
            _ => AppSetting.AudioPreset.Auto,
        };

    private void ReceiveGapPresetButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var preset = SuggestedPreset(receiveGapSuggestion);
            // A backup of the current buffer settings is captured only before switching to Auto.
            if (preset == AppSetting.AudioPreset.Auto)
                appSetting.sessionSetting.CaptureBufferPresetBackup(appSetting.asioSetting.sampleRate);
            // The preset is written into the settings, pushed to the mixer, reflected in the sync
            // delay and saved, in that order.
            AppSetting.ApplyAudioPreset(appSetting.sessionSetting, preset, appSetting.asioSetting.sampleRate);
            session.ApplyAudioMixerSettings(appSetting);
            RefreshSyncDelayNow();
            appSetting.Save();
            AppLog.Info("Room", $"receive gap warning: switched buffer preset to {preset}");

            var settingPage = LSSS_Setting.Instance;
            if (settingPage != null)
            {
                // The settings page reloads its buffer controls on its own dispatcher thread. The
                // call is made directly when this code already runs on that thread, and queued
                // otherwise.
                if (settingPage.DispatcherQueue.HasThreadAccess)
                    settingPage.ReloadBufferControlsFromSettings();
                else
                    settingPage.DispatcherQueue.TryEnqueue(settingPage.ReloadBufferControlsFromSettings);
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn("Room", "receive gap warning: switching buffer preset failed", ex);
        }

        // The warning is hidden even when applying the preset failed.
        HideReceiveGapWarning();
    }

    /// <summary>
    /// Title, message and button text are reported as empty strings while the bar is closed.
    /// </summary>
    internal object CaptureReceiveGapUi() => new
    {
        infoBarOpen = ReceiveGapInfoBar.IsOpen,
        title = ReceiveGapInfoBar.IsOpen ? ReceiveGapInfoBar.Title ?? "" : "",
        message = ReceiveGapInfoBar.IsOpen ? ReceiveGapInfoBar.Message ?? "" : "",
        presetActionText = ReceiveGapInfoBar.IsOpen
            ? ReceiveGapPresetButton.Content as string ?? ""
            : "",
        isCustom = receiveGapIsCustom,
        dismissed = receiveGapDismissed,
        testGapPercent = TestExtraGapRate * 100.0,
    };

    private void AttachReconnectBanner()
    {
        // Detaching first means a repeated attach never subscribes the handlers twice. The
        // handlers are kept in fields so they can be removed later.
        DetachReconnectBanner();
        // The events are handled by queuing work on the UI dispatcher, because the banner controls
        // are changed only there.
        reconnectingHandler = (attempt) =>
            dispatcherQueue.TryEnqueue(() => ShowReconnectBanner(attempt));
        reconnectedHandler = () =>
            dispatcherQueue.TryEnqueue(HideReconnectBanner);
        session.CloudRoom.OnReconnecting += reconnectingHandler;
        session.CloudRoom.OnReconnected += reconnectedHandler;
        // Reset in case a reconnect is already in progress (late attach).
        HideReconnectBanner();
    }

    private void DetachReconnectBanner()
    {
        // Each handler is removed only if it was set, and both fields are then cleared, so calling
        // this again does nothing.
        if (reconnectingHandler != null) session.CloudRoom.OnReconnecting -= reconnectingHandler;
        if (reconnectedHandler != null) session.CloudRoom.OnReconnected -= reconnectedHandler;
        reconnectingHandler = null;
        reconnectedHandler = null;
    }

    private void ShowReconnectBanner(int attempt)
    {
        if (roomTeardownStarted) return;
        // The displayed attempt number is capped at maxAttempts. For example, attempt 11 shows as
        // 8/8.
        const int maxAttempts = 8;
        ReconnectInfoBar.Message =
            $"自動でつなぎ直しています ({Math.Min(attempt, maxAttempts)}/{maxAttempts})… 回線が戻ればこのまま続けられます。";
        // 「退出して戻る」ボタンはすぐには出さず、控え時間を待ってから出す。
        // タイマーを仕掛けるのはバナーを新しく出した時だけ。
        if (!reconnectBannerShowing)
        {
            // The leave button is hidden again and re-enabled each time the banner newly appears,
            // and it is revealed only when the timer fires.
            reconnectBannerShowing = true;
            ReconnectLeaveButton.Visibility = Visibility.Collapsed;
            ReconnectLeaveButton.IsEnabled = true;
            if (reconnectLeaveRevealTimer == null)
            {
                // The timer is created once and reused. It fires once per start.
                reconnectLeaveRevealTimer = dispatcherQueue.CreateTimer();
                reconnectLeaveRevealTimer.IsRepeating = false;
                reconnectLeaveRevealTimer.Interval = ReconnectLeaveRevealDelay;
                reconnectLeaveRevealTimer.Tick += (_, _) =>
                {
                    // バナーが消えた後や停止中の発火では出さない
                    if (!reconnectBannerShowing || roomTeardownStarted) return;
                    ReconnectLeaveButton.Visibility = Visibility.Visible;
                    AppLog.Info("Room", "reconnect banner: leave button revealed");
                };
            }
            // Stopping before starting restarts the countdown, so the reveal delay counts from
            // when the banner appeared.
            reconnectLeaveRevealTimer.Stop();
            reconnectLeaveRevealTimer.Start();
        }
        ReconnectInfoBar.Visibility = Visibility.Visible;
        ReconnectInfoBar.IsOpen = true;
        AppLog.Info("Room", $"reconnecting banner shown (attempt {attempt}/{maxAttempts})");
    }
}
