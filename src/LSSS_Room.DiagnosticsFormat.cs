/*
 * Turns the room's diagnostics records into Japanese display text, and shows the dialog that
 * confirms a diagnostics upload. The small formatters at the bottom (milliseconds, percentages,
 * numbers, plain values) are reused by every larger formatter, so each missing value shows as "-"
 * instead of an empty or null string. ASIO text splits on the pump-mode flag: when statistics come
 * from the native pump, deadline-miss counts are hidden and an explanatory note is shown instead.
 * Runtime, version, VST bridge and link-quality formatters each return "-" for a null record, so
 * callers can join their results without null checks.
 */
using System.Text;
using PribeZa.Mcp;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel.DataTransfer;

namespace PribeZa;

public sealed partial class LSSS_Room : Page
{
    /// <summary>
    /// Builds the upload-confirmation dialog in code: an explanation text block, a read-only box
    /// holding the receipt ID, and a copy button, stacked in one panel.
    /// </summary>
    private async Task ShowDiagnosticsUploadDoneDialogAsync(string diagId)
    {
        // The box is read-only so the user can still select and copy the ID by hand but cannot
        // edit it.
        var idBox = new TextBox
        {
            Header = "受付 ID",
            Text = diagId,
            IsReadOnly = true
        };
        var copyButton = new Button
        {
            Content = "ID をコピー"
        };
        // The handler captures diagId, so every click copies the same ID.
        copyButton.Click += (_, _) =>
        {
            var package = new DataPackage();
            package.SetText(diagId);
            Clipboard.SetContent(package);
            // The label stays changed after the first click; later clicks copy again but do not
            // reset it.
            copyButton.Content = "コピーしました";
        };

        var panel = new StackPanel
        {
            Spacing = 10,
            MinWidth = 360
        };
        panel.Children.Add(new TextBlock
        {
            Text = "アップロードが完了しました。\nサポートへ問い合わせる際は、この受付 ID をお伝えください。\n内容によっては運営から返信します。返信はアプリのお知らせに届きます (アカウントが変わると届かないので、そのときは support@app-contact.example へ受付番号を添えてお送りください)。",
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(idBox);
        panel.Children.Add(copyButton);

        // XamlRoot must be set to the page's root, or a WinUI ContentDialog has no window to
        // attach to.
        var dialog = new ContentDialog
        {
            Title = "アップロード完了",
            Content = panel,
            CloseButtonText = "閉じる",
            XamlRoot = XamlRoot
        };
        await DialogHost.ShowAsync(dialog, null);
    }

    /// <summary>
    /// Maps a remote diagnostics failure to a short message, checking in a fixed order: the two
    /// known error strings, matched exactly and case-sensitively, win over the timeout flag. A
    /// timed-out result that carries one of those strings is therefore reported by its string, and
    /// a plain null error that did not time out falls back to the generic "cannot get remote state"
    /// text.
    /// </summary>
    private static string FormatRemoteError(RemoteDiagnosticsResult result)
    {
        if (string.Equals(result.Error, "remote diagnostics disabled", StringComparison.Ordinal))
        {
            return "診断拒否";
        }

        if (string.Equals(result.Error, "remote diagnostics rate limited", StringComparison.Ordinal))
        {
            return "診断リクエストが多すぎます";
        }

        if (result.TimedOut)
        {
            return "タイムアウト";
        }

        return result.Error ?? "相手側状態を取得できません";
    }

    /// <summary>
    /// Two decimals plus the unit, for example 1.234 gives "1.23 ms"; null gives "-".
    /// </summary>
    private static string FormatMs(double? value)
    {
        return value.HasValue ? $"{value.Value:F2} ms" : "-";
    }

    /// <summary>
    /// Shows "-" only when both parts are empty. Zero samples with 2.5 ms gives "0 samples (2.50
    /// ms)", and 128 samples with no ms gives "128 samples (-)".
    /// </summary>
    private static string FormatSamplesMs(int samples, double? ms)
    {
        if (samples <= 0 && !ms.HasValue)
        {
            return "-";
        }

        return $"{samples} samples ({FormatMs(ms)})";
    }

    /// <summary>
    /// Returns an empty string unless stats come from the native pump. The note tells the reader
    /// that avg/max here are pump processing times and that miss stays 0, so real harm must be
    /// judged from late-delivery counts and the largest gap.
    /// </summary>
    private static string NativePumpStatsNote(AudioDiagnostics audio)
    {
        if (!audio.AsioStatsFromNativePump)
        {
            return "";
        }

        return "計測点=C# ポンプ (ASIO callback はネイティブ側)。ここの avg/max はポンプの処理時間で、周期を超えても即音切れではない。締切超過は native では判定しないため miss は常に 0 になる — ポンプの実害は「C# 側の供給が遅れることがあります」(または「ASIO ドライバがまとめて配信しています」) の遅刻件数と最大 gap で見ること。";
    }

    /// <summary>
    /// One long line for logs or upload. In pump mode it is prefixed with the bracketed note, the
    /// overall field is labelled as the whole pump, and every miss counter is dropped through
    /// FormatMissSuffix. The 60-second ratio, the 10-second and 60-second windows, the interval
    /// distribution, the warmup count, the per-phase breakdown and the miss history follow in that
    /// order.
    /// </summary>
    private static string FormatAsioCallbackDetails(AudioDiagnostics audio)
    {
        var pumpMode = audio.AsioStatsFromNativePump;
        return (pumpMode ? "[" + NativePumpStatsNote(audio) + "] " : "") +
               $"Callback={FormatMs(audio.ObservedAsioCallbackIntervalMs)} / max {FormatMs(audio.ObservedAsioCallbackMaxIntervalMs)}, " +
               $"{(pumpMode ? "ポンプ全体" : "全体")}={FormatMs(audio.ObservedAsioCallbackProcessingMs)} / max {FormatMs(audio.ObservedAsioCallbackProcessingMaxMs)}{FormatMissSuffix(audio.ObservedAsioCallbackDeadlineMissCount, pumpMode)}, " +
               "入力=" + FormatAsioPhaseCurrent(audio.ObservedAsioInputProcessingMs, audio.ObservedAsioInputProcessingMaxMs, audio.ObservedAsioInputDeadlineMissCount, pumpMode) +
               ", 再生=" + FormatAsioPhaseCurrent(audio.ObservedAsioPlaybackProcessingMs, audio.ObservedAsioPlaybackProcessingMaxMs, audio.ObservedAsioPlaybackDeadlineMissCount, pumpMode) +
               ", 比率60秒=" + FormatAsioPlaybackInputRatio(audio.ObservedAsioInputRecent60Sec, audio.ObservedAsioPlaybackRecent60Sec) + ", " +
               $"直近10秒=全体 {FormatAsioCallbackRecentShort(audio.ObservedAsioCallbackRecent10Sec, pumpMode)} / 入力 {FormatAsioProcessingRecentShort(audio.ObservedAsioInputRecent10Sec, pumpMode)} / 再生 {FormatAsioProcessingRecentShort(audio.ObservedAsioPlaybackRecent10Sec, pumpMode)}, " +
               $"直近60秒=全体 {FormatAsioCallbackRecentShort(audio.ObservedAsioCallbackRecent60Sec, pumpMode)} / 入力 {FormatAsioProcessingRecentShort(audio.ObservedAsioInputRecent60Sec, pumpMode)} / 再生 {FormatAsioProcessingRecentShort(audio.ObservedAsioPlaybackRecent60Sec, pumpMode)}, " +
               "間隔分布60秒=" + LocalDiagnosticsAnalyzer.FormatAsioIntervalDistribution(audio.ObservedAsioCallbackRecent60Sec) + ", " +
               $"warmup除外={audio.ObservedAsioWarmupSkippedCallbacks} callback, " +
               "フェーズ60秒=" + FormatAsioCallbackPhaseBreakdown(audio.ObservedAsioCallbackPhases) +
               ", 超過履歴=" + FormatAsioDeadlineMissSummary(audio.ObservedAsioDeadlineMissEvents, pumpMode);
    }

    /// <summary>
    /// Multi-line version for on-screen display. The service-period part appears only when a
    /// measured period exists, and the blocks-per-service part only when that value is also
    /// present. The native callback line needs pump mode, a native record, and at least one native
    /// callback.
    /// </summary>
    private static string FormatAsioCallbackDisplaySummary(AudioDiagnostics audio, NativeAudioCoreDiagnostics? native = null)
    {
        var pumpMode = audio.AsioStatsFromNativePump;

        var servicePeriodText = "";
        if (audio.ObservedAsioServicePeriodMs.HasValue)
        {
            var blocksText = audio.ObservedAsioBlocksPerService is { } blocks
                ? $" ({blocks:F2} ブロック/回)"
                : "";
            servicePeriodText = " / 実効=" + FormatMs(audio.ObservedAsioServicePeriodMs) + blocksText;
        }

        var nativeText = pumpMode && native != null && native.CallbackCount > 0
            ? $"ASIO callback (ネイティブ側): max {native.ProcessingMaxMs:F2} ms / 締切超過 {native.ProcessingOverDeadline:N0} / xrun {native.Xruns:N0}\n"
            : "";

        // Pump mode shows only the miss history, because native does not judge deadlines.
        // Otherwise the cumulative overall, input and playback miss counters come first.
        var missText = pumpMode
            ? "超過履歴=" + FormatAsioDeadlineMissSummary(audio.ObservedAsioDeadlineMissEvents, pumpMode)
            : $"累積miss=全体 {audio.ObservedAsioCallbackDeadlineMissCount} / 入力 {audio.ObservedAsioInputDeadlineMissCount} / 再生 {audio.ObservedAsioPlaybackDeadlineMissCount}, " +
              $"超過履歴={FormatAsioDeadlineMissSummary(audio.ObservedAsioDeadlineMissEvents, pumpMode)}";

        // Added on its own line only when at least one startup callback was skipped.
        var warmupText = audio.ObservedAsioWarmupSkippedCallbacks > 0
            ? $"\n(開始直後 {audio.ObservedAsioWarmupSkippedCallbacks} callback はドライバ初期化の過渡として統計から除外)"
            : "";

        return "周期=" + FormatMs(audio.ObservedAsioBufferMs) + servicePeriodText + "\n" +
               (pumpMode ? NativePumpStatsNote(audio) + "\n" : "") +
               nativeText +
               $"直近60秒 {(pumpMode ? "ポンプ全体" : "全体")}: {FormatAsioProcessingRecentShort(audio.ObservedAsioCallbackRecent60Sec, pumpMode)}\n" +
               "直近60秒 入力: " + FormatAsioProcessingRecentShort(audio.ObservedAsioInputRecent60Sec, pumpMode) +
               "\n直近60秒 再生: " + FormatAsioProcessingRecentShort(audio.ObservedAsioPlaybackRecent60Sec, pumpMode) +
               "\n間隔分布 (周期比): " + LocalDiagnosticsAnalyzer.FormatAsioIntervalDistribution(audio.ObservedAsioCallbackRecent60Sec) +
               "\n" + missText + warmupText;
    }

    /// <summary>
    /// Empty in pump mode, otherwise " / miss N", so pump-mode strings never show a counter that
    /// stays at zero.
    /// </summary>
    private static string FormatMissSuffix(long missCount, bool pumpMode)
    {
        return pumpMode ? "" : $" / miss {missCount}";
    }

    /// <summary>
    /// A null or empty list reads as "none", or in pump mode as "not judged on native (always
    /// empty)". Otherwise it shows the count and the first element, formatted as the latest event.
    /// </summary>
    private static string FormatAsioDeadlineMissSummary(List<AsioDeadlineMissEventDiagnostics>? events, bool pumpMode = false)
    {
        if (events == null || events.Count == 0)
        {
            return pumpMode ? "native では判定しない (常に空)" : "なし";
        }

        return $"{events.Count}件 (最新 {LocalDiagnosticsAnalyzer.FormatDeadlineMissEvent(events[0])})";
    }

    private static string FormatAsioPhaseCurrent(double? currentMs, double? maxMs, long missCount, bool pumpMode = false)
    {
        return FormatMs(currentMs) + " / max " + FormatMs(maxMs) + FormatMissSuffix(missCount, pumpMode);
    }

    /// <summary>
    /// Uses "-" when the window has no callbacks, so an empty window does not print zero maxima.
    /// Reports processing max, interval max, and how many intervals exceeded the buffer period.
    /// </summary>
    private static string FormatAsioCallbackRecentShort(AsioCallbackWindowStats? stats, bool pumpMode = false)
    {
        if (stats == null || stats.CallbackCount <= 0)
        {
            return "-";
        }

        return $"proc max {FormatMs(stats.ProcessingMaxMs)}{FormatMissSuffix(stats.ProcessingDeadlineMissCount, pumpMode)}, " +
               $"interval max {FormatMs(stats.IntervalMaxMs)} / >period {stats.IntervalOverBufferPeriodCount}";
    }

    /// <summary>
    /// The GC part appears only if any generation count is above zero. The allocation part appears
    /// only when total bytes are positive, with missing avg or max shown as 0. Example: avg 0.4,
    /// max 1.2, 512 B avg, 2048 B max and three gen0 GCs give "avg 0.40 ms / max 1.20 ms / miss N /
    /// alloc avg 512B max 2048B / gc 3/0/0".
    /// </summary>
    private static string FormatAsioProcessingRecentShort(AsioCallbackWindowStats? stats, bool pumpMode = false)
    {
        if (stats == null || stats.CallbackCount <= 0)
        {
            return "-";
        }

        var gcText = stats.GcGen0Count > 0 || stats.GcGen1Count > 0 || stats.GcGen2Count > 0
            ? $" / gc {stats.GcGen0Count}/{stats.GcGen1Count}/{stats.GcGen2Count}"
            : "";
        var allocationText = stats.AllocationTotalBytes <= 0
            ? gcText
            : $" / alloc avg {stats.AllocationAvgBytes.GetValueOrDefault():F0}B max {stats.AllocationMaxBytes.GetValueOrDefault()}B{gcText}";

        return $"avg {FormatMs(stats.ProcessingAvgMs)} / max {FormatMs(stats.ProcessingMaxMs)}{FormatMissSuffix(stats.ProcessingDeadlineMissCount, pumpMode)}{allocationText}";
    }

    /// <summary>
    /// Playback average divided by input average, for example 1.5 ms over 0.5 ms gives "3.0x". A
    /// missing average, or an input average of zero or less, gives "-" instead of dividing by zero.
    /// </summary>
    private static string FormatAsioPlaybackInputRatio(AsioCallbackWindowStats? input, AsioCallbackWindowStats? playback)
    {
        if (input?.ProcessingAvgMs is not { } inputAvg ||
            playback?.ProcessingAvgMs is not { } playbackAvg ||
            inputAvg <= 0)
        {
            return "-";
        }

        return $"{playbackAvg / inputAvg:F1}x";
    }

    /// <summary>
    /// Lists every timed phase of the callback with a short label, in a fixed order. Each phase
    /// uses its 60-second window.
    /// </summary>
    private static string FormatAsioCallbackPhaseBreakdown(AsioCallbackPhaseBreakdown? phases)
    {
        if (phases == null)
        {
            return "-";
        }

        return $"mic={FormatAsioPhaseRecentShort(phases.MicPacket)}, " +
               $"micPkt={FormatAsioPhaseRecentShort(phases.MicPacketCreate)}, " +
               $"micSend={FormatAsioPhaseRecentShort(phases.MicSendEnqueue)}, " +
               $"bgm={FormatAsioPhaseRecentShort(phases.BgmFeed)}, " +
               $"bgmRead={FormatAsioPhaseRecentShort(phases.BgmReadLock)}, " +
               $"bgmVc={FormatAsioPhaseRecentShort(phases.BgmVocalCancel)}, " +
               $"bgmPeak={FormatAsioPhaseRecentShort(phases.BgmPeak)}, " +
               $"bgmPcm={FormatAsioPhaseRecentShort(phases.BgmFloatToPcm16)}, " +
               $"bgmPkt={FormatAsioPhaseRecentShort(phases.BgmPacketCreate)}, " +
               $"bgmPbq={FormatAsioPhaseRecentShort(phases.BgmPlaybackEnqueue)}, " +
               $"bgmSendq={FormatAsioPhaseRecentShort(phases.BgmSendEnqueue)}, " +
               $"bgmWasapiq={FormatAsioPhaseRecentShort(phases.BgmWasapiEnqueue)}, " +
               $"pbq={FormatAsioPhaseRecentShort(phases.PlaybackEnqueue)}, " +
               $"wasapiq={FormatAsioPhaseRecentShort(phases.WasapiEnqueue)}, " +
               $"sendmix={FormatAsioPhaseRecentShort(phases.SendMixerRead)}, " +
               $"sendCore={FormatAsioPhaseRecentShort(phases.SendMixerMix)}, " +
               $"sendPkt={FormatAsioPhaseRecentShort(phases.SendMixerPacketCreate)}, " +
               $"dispatch={FormatAsioPhaseRecentShort(phases.CaptureDispatch)}, " +
               $"ser={FormatAsioPhaseRecentShort(phases.CaptureSerialize)}, " +
               $"hdr={FormatAsioPhaseRecentShort(phases.CaptureHeaderCopy)}, " +
               $"enq={FormatAsioPhaseRecentShort(phases.CaptureEnqueueSend)}, " +
               $"stat={FormatAsioPhaseRecentShort(phases.StatsUpdate)}";
    }

    /// <summary>
    /// Passes pumpMode false, so per-phase text keeps its miss suffix even when the callback
    /// summary hides misses.
    /// </summary>
    private static string FormatAsioPhaseRecentShort(AsioProcessingPhaseStats? phase)
    {
        return phase != null ? FormatAsioProcessingRecentShort(phase.Recent60Sec, false) : "-";
    }

    /// <summary>
    /// The OS name is chosen in order: display name, then the shortened description, then "OS
    /// unknown". The build is the executable's last write time, shown to the minute.
    /// </summary>
    private static string FormatRuntime(RuntimeDiagnostics? runtime)
    {
        if (runtime == null)
        {
            return "-";
        }

        var osName = !string.IsNullOrWhiteSpace(runtime.OsDisplayName)
            ? runtime.OsDisplayName
            : string.IsNullOrWhiteSpace(runtime.OsDescription)
                ? "OS不明"
                : ShortenWindowsName(runtime.OsDescription);
        var version = string.IsNullOrWhiteSpace(runtime.AppVersion) ? "version不明" : runtime.AppVersion;
        var build = runtime.ExecutableLastWriteTime.HasValue
            ? runtime.ExecutableLastWriteTime.Value.ToString("yyyy-MM-dd HH:mm")
            : "build不明";
        return $"{osName} / LansaNor {version} / build {build}";
    }

    private static string FormatRuntimeDetails(RuntimeDiagnostics? runtime)
    {
        if (runtime == null)
        {
            return "-";
        }

        var startedAt = runtime.ProcessStartedAt.HasValue
            ? runtime.ProcessStartedAt.Value.ToString("yyyy-MM-dd HH:mm")
            : "-";
        // Uptime is shown in minutes, from seconds divided by 60.
        var uptime = runtime.UptimeSec.HasValue
            ? $"{runtime.UptimeSec.Value / 60} min"
            : "-";
        // Unlike FormatRuntime, this uses the raw description without shortening and has no
        // "unknown" fallback.
        var osName = !string.IsNullOrWhiteSpace(runtime.OsDisplayName) ? runtime.OsDisplayName : runtime.OsDescription;
        return $"OS={osName}, .NET={runtime.DotNetVersion}, " +
               $"Arch={runtime.ProcessArchitecture}, 起動={startedAt}, 稼働={uptime}";
    }

    /// <summary>
    /// Adds a "v" prefix only to a real version that lacks one, in either case, so "1.2.3" becomes
    /// "v1.2.3" while "V1.2" and "-" stay as they are.
    /// </summary>
    private static string FormatVersionShort(RuntimeDiagnostics? runtime)
    {
        if (runtime == null)
        {
            return "-";
        }

        var version = FormatDisplayVersion(runtime.AppVersion);
        if (version != "-" && !version.StartsWith("v", StringComparison.OrdinalIgnoreCase))
        {
            version = "v" + version;
        }

        var build = runtime.ExecutableLastWriteTime.HasValue
            ? runtime.ExecutableLastWriteTime.Value.ToString("yyyy-MM-dd HH:mm")
            : "-";
        return version + " / build " + build;
    }

    private static string FormatVersionDetails(RuntimeDiagnostics? runtime)
    {
        if (runtime == null)
        {
            return "-";
        }

        var version = FormatDisplayVersion(runtime.AppVersion);
        var build = runtime.ExecutableLastWriteTime.HasValue
            ? runtime.ExecutableLastWriteTime.Value.ToString("yyyy-MM-dd HH:mm")
            : "-";
        return $"表示={version}, " +
               $"File={FormatValue(runtime.FileVersion)}, " +
               $"Assembly={FormatValue(runtime.AssemblyVersion)}, " +
               $"Informational={FormatValue(runtime.InformationalVersion)}, " +
               $"Product={FormatValue(runtime.ProductVersion)}, " +
               $"exe更新={build}";
    }

    /// <summary>
    /// Drops build metadata after the first '+', for example "1.2.3+abc" gives "1.2.3"; a blank
    /// version gives "-".
    /// </summary>
    private static string FormatDisplayVersion(string? version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return "-";
        }

        var plusIndex = version.IndexOf('+');
        return plusIndex < 0 ? version : version.Substring(0, plusIndex);
    }

    private static string FormatValue(string? value)
    {
        return !string.IsNullOrWhiteSpace(value) ? value : "-";
    }

    private static string FormatAudioShort(AudioDiagnostics? audio)
    {
        if (audio == null)
        {
            return "-";
        }

        return $"{audio.InputMode} / {audio.AsioDevice}, " +
               $"ASIO={FormatSamplesMs(audio.ObservedAsioBufferSamples, audio.ObservedAsioBufferMs)}, " +
               $"設定={FormatSamplesMs(audio.ConfiguredBufferSettings.JitterBufferSamples, audio.ConfiguredBufferSettings.JitterBufferMs)}, " +
               $"Master=ASIO {FormatVolume(audio.AsioMasterVolume, audio.AsioMasterVolumeDb)} / WASAPI {FormatVolume(audio.WasapiMasterVolume, audio.WasapiMasterVolumeDb)}";
    }

    /// <summary>
    /// The linear value has two decimals. A missing dB value is shown as minus infinity rather than
    /// "-".
    /// </summary>
    private static string FormatVolume(float linear, double? db)
    {
        var dbText = db.HasValue ? MeterMath.FormatDb(db.Value) : "−∞ dB";
        return $"{linear:F2} ({dbText})";
    }

    /// <summary>
    /// A bridge that is stopped with zero sessions gets a single word. When the count is nonzero
    /// but the list is empty, ring data is left out. Only the first session's two rings are
    /// summarized.
    /// </summary>
    private static string FormatVstBridgeShort(VstBridgeDiagnostics? vst)
    {
        if (vst == null)
        {
            return "-";
        }

        if (!vst.IsRunning && vst.SessionCount == 0)
        {
            return "停止/セッションなし";
        }

        var firstSession = vst.Sessions.FirstOrDefault();
        if (firstSession == null)
        {
            return $"running={vst.IsRunning}, sessions={vst.SessionCount}";
        }

        return $"running={vst.IsRunning}, sessions={vst.SessionCount}, " +
               $"VST→App {FormatVstRingShort(firstSession.VstToAppRing)}, " +
               $"App→VST {FormatVstRingShort(firstSession.AppToVstRing)}";
    }

    private static string FormatVstBridgeDetails(VstBridgeDiagnostics? vst)
    {
        if (vst == null)
        {
            return "-";
        }

        // AppendLine leaves a trailing newline, so every return path trims it.
        var builder = new StringBuilder();
        builder.AppendLine($"Running={vst.IsRunning}, SessionCount={vst.SessionCount}, DAW={FormatDawLink(vst)}");
        if (vst.Sessions.Count == 0)
        {
            return builder.ToString().TrimEnd();
        }

        // Each session adds three lines: a state line, then one indented line for each ring
        // direction.
        foreach (var vstSession in vst.Sessions)
        {
            builder.AppendLine(
                $"Track={vstSession.TrackName}{(vstSession.IsPrimaryAudioSession ? " (primary)" : "")}, " +
                $"Session={vstSession.SessionId}, Connected={vstSession.IsConnected}, LastSeen={FormatMs0(vstSession.LastSeenAgeMs)}, " +
                $"InputPeak={vstSession.InputPeak:F4}, LastReadFrames={vstSession.LastReadFrames}, " +
                $"TotalRead={vstSession.TotalReadFrames}, TotalSent={vstSession.TotalSentFrames}, TotalReturn={vstSession.TotalReturnFrames}, " +
                $"プラグイン={FormatVstPluginSwitches(vstSession)}");
            builder.AppendLine($"  VST→アプリ: {FormatVstRingDetails(vstSession.VstToAppRing)}");
            builder.AppendLine($"  アプリ→VST: {FormatVstRingDetails(vstSession.AppToVstRing)}");
        }

        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// A blank state gives "-". The reason is added unless it is empty or "None". The stall and
    /// lost parts appear only when positive, and a missing last-lost age is shown as 0 ms.
    /// </summary>
    private static string FormatDawLink(VstBridgeDiagnostics vst)
    {
        if (string.IsNullOrEmpty(vst.DawLinkState))
        {
            return "-";
        }

        var text = vst.DawLinkState;
        var reason = vst.DawLinkReason;
        if (!string.IsNullOrEmpty(reason) && reason != "None")
        {
            text += " (" + reason + ")";
        }

        if (vst.DawLinkStalledMs > 0)
        {
            text += ", 止まって " + FormatMs0(vst.DawLinkStalledMs);
        }

        if (vst.DawLinkLostCount > 0)
        {
            text += $", 切れた {vst.DawLinkLostCount} 回 (最後 {FormatMs0(vst.LastDawLinkLostAgeMs.GetValueOrDefault())}前 {vst.LastDawLinkLostReason})";
        }

        return text;
    }

    /// <summary>
    /// If all three switches are null the plugin is reported as an older build. When only some are
    /// null, those show "?" while the rest show ON/OFF.
    /// </summary>
    private static string FormatVstPluginSwitches(VstBridgeSessionDiagnostics session)
    {
        static string OnOff(bool? value)
        {
            if (!value.HasValue)
            {
                return "?";
            }

            return value.Value ? "ON" : "OFF";
        }

        if (!session.PluginSendToApp.HasValue &&
            !session.PluginReturnFromApp.HasValue &&
            !session.PluginDryThrough.HasValue)
        {
            return "不明 (プラグインが旧版)";
        }

        return $"Send {OnOff(session.PluginSendToApp)} / Return {OnOff(session.PluginReturnFromApp)} / Dry Through {OnOff(session.PluginDryThrough)}";
    }

    private static string FormatVstRingShort(VstBridgeRingDiagnostics? ring)
    {
        if (ring == null)
        {
            return "-";
        }

        return FormatNumber(ring.FillPercent) + "%/" + FormatMs(ring.FillMs);
    }

    /// <summary>
    /// " (high)" is added when the ring reports itself overfilled. Fill is shown both as frames
    /// over capacity and as time and percent.
    /// </summary>
    private static string FormatVstRingDetails(VstBridgeRingDiagnostics? ring)
    {
        if (ring == null)
        {
            return "-";
        }

        var overfilledText = ring.IsOverfilled ? " (高め)" : "";
        return $"open={ring.IsOpen}, fill={ring.FillFrames}/{ring.CapacityFrames} frames " +
               $"({FormatMs(ring.FillMs)}, {FormatNumber(ring.FillPercent)}%){overfilledText}, " +
               $"xruns={ring.Xruns}, sampleRate={ring.SampleRate}, channels={ring.Channels}";
    }

    /// <summary>
    /// Example: "Microsoft Windows 10.0.22631" takes the text after "10.0.", keeps the part before
    /// the first space ("22631"), parses it, and because it is 22000 or above gives "Windows 11
    /// (build 22631)". A build of 19045 gives Windows 10.
    /// </summary>
    private static string ShortenWindowsName(string value)
    {
        if (!value.Contains("Windows", StringComparison.OrdinalIgnoreCase))
        {
            return value;
        }

        const string versionPrefix = "10.0.";
        var versionIndex = value.IndexOf(versionPrefix, StringComparison.OrdinalIgnoreCase);
        if (versionIndex >= 0)
        {
            var buildText = value.Substring(versionIndex + versionPrefix.Length)
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .FirstOrDefault() ?? "";
            if (int.TryParse(buildText, out var build))
            {
                return build < 22000
                    ? $"Windows 10 (build {build})"
                    : $"Windows 11 (build {build})";
            }
        }

        // Reached when no "10.0." build number parses. The Contains check above, which is also
        // case-insensitive, guarantees this index is not negative.
        var windowsIndex = value.IndexOf("Windows", StringComparison.OrdinalIgnoreCase);
        return value.Substring(windowsIndex).Replace("Microsoft ", "", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns an empty string without a local snapshot. Otherwise it builds up to four lines, one
    /// per observer and direction.
    /// </summary>
    private static string FormatDiagnosisQualitySummary(LinkDiagnosisResult diagnosis)
    {
        if (diagnosis.LocalSnapshot == null)
        {
            return "";
        }

        var builder = new StringBuilder();
        var localMember = FindMember(diagnosis.LocalSnapshot, diagnosis.TargetMember);
        var remoteSnapshot = diagnosis.RemoteResult?.Snapshot;
        // The remote snapshot is searched for our own name, since from the peer's side we are the
        // member. Its remote and local qualities therefore map to the reversed directions in the
        // labels below.
        var remoteMember = remoteSnapshot != null
            ? FindMember(remoteSnapshot, diagnosis.LocalSnapshot.Room.MyName)
            : null;
        AppendQualityLine(builder, "こちら観測 こちら→相手", localMember?.RemoteQuality10s);
        AppendQualityLine(builder, "こちら観測 相手→こちら", localMember?.LocalQuality10s);
        AppendQualityLine(builder, "相手観測 相手→こちら", remoteMember?.RemoteQuality10s);
        AppendQualityLine(builder, "相手観測 こちら→相手", remoteMember?.LocalQuality10s);
        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// Returns the first member whose name matches exactly and case-sensitively, or null, which
    /// AppendQualityLine renders as "-".
    /// </summary>
    private static MemberDiagnostics? FindMember(DiagnosticsSnapshot snapshot, string name)
    {
        foreach (var member in snapshot.Members)
        {
            if (string.Equals(member.Name, name, StringComparison.Ordinal))
            {
                return member;
            }
        }

        return null;
    }

    /// <summary>
    /// A null quality and a Valid flag that is null or false are both shown as "-".
    /// </summary>
    private static void AppendQualityLine(StringBuilder sb, string label, QualityDiagnostics? quality)
    {
        if (quality?.Valid != true)
        {
            sb.AppendLine($"{label}: -");
            return;
        }

        sb.AppendLine($"{label}: " +
                      $"UnderrunRate={FormatPercent(quality.UnderrunRate)}, " +
                      $"SeqSkipRate={FormatPercent(quality.SeqSkipRate)}, " +
                      $"Packets/s={FormatNumber(quality.PacketsPerSec)}, " +
                      $"Window={FormatNumber(quality.WindowSec)}s, " +
                      $"LatestAge={FormatMs0(quality.LatestSampleAgeMs)}{FormatStaleSuffix(quality.LatestSampleAgeMs)}");
    }

    /// <summary>
    /// Formats a fraction as a percent, so 0.0123 shows as about 1.23%.
    /// </summary>
    private static string FormatPercent(double? value)
    {
        return value.HasValue ? value.Value.ToString("P2") : "-";
    }

    private static string FormatNumber(double? value)
    {
        return value.HasValue ? value.Value.ToString("F1") : "-";
    }

    /// <summary>
    /// Whole milliseconds with no decimals, unlike FormatMs.
    /// </summary>
    private static string FormatMs0(long? value)
    {
        return value.HasValue ? $"{value.Value} ms" : "-";
    }

    /// <summary>
    /// Used only for the LatestAge field of a quality line, to mark samples that have aged past the
    /// limit.
    /// </summary>
    private static string FormatStaleSuffix(long? ageMs)
    {
        // A null age or one at or below 3000 ms gets no suffix; only an age strictly
        // above that threshold is flagged as stale.
        if (!ageMs.HasValue || ageMs.Value <= 3000)
        {
            return "";
        }

        return " (古い値)";
    }
}
