using System;
using System.Collections.Generic;

namespace PribeZa;

/// <summary>
/// Pure value rules behind the settings window's number boxes
/// (LSSS_Setting's TypeableBox / SaveAndRefresh / ClampAndRebind). They
/// keep the batch-15 contracts: manual values above the slider maximum
/// survive reopening (range extension / tooltip / status), clearing a box
/// restores the PREVIOUS SAVED value (never a hardcoded default), the
/// warning boxes clamp their own per-field ranges, and the WASAPI sample
/// label converts samples at the line's rate. The dialog and localized
/// live-status labels stay in LSSS_Setting; these are the testable cores.
/// </summary>
public static class SettingsValuePolicy
{
    public const int MaxVstReturnBufferMs = 60;

    /// Broadcast WASAPI endpoint buffers: V5's driver default 50 ms / app
    /// default 20 ms (same timing). Lives here, not in BroadcastPushWasapi,
    /// because the settings window is a separate process that must not load
    /// the broadcast pipeline (StartupMemory single-process rule).
    public const int DefaultWasapiDriverBufferMs = 50;
    public const int DefaultWasapiAppBufferMs = 20;
    public const int MinWasapiAppBufferMs = 20;          // V5's 10 ms path now uses exclusive mode
    public const int MaxWasapiAppBufferNormalMs = 100;   // above this = slow WASAPI event polling warning

    /// Absolute clamps: old/manual normal endpoint buffers below V4's 30 ms
    /// burstPadding rule still deserialize, and up to 500 ms endpoint /
    /// 1000 ms return buffers are kept but shown as bypass warnings.
    public const int MinWasapiBufferMs = 10;
    public const int MaxWasapiDriverBufferMs = 1000;  // bypass range warning above 150 ms
    public const int MaxWasapiAppBufferMs = 500;
    public const int MaxBroadcastReceiveBufferMs = 500;
    public const int MinBroadcastReceiveBufferMs = 10; // numeric input/stored safety only
    public const int BroadcastReceiveBufferNormalMinMs = 20;
    public const int WasapiBufferNormalMinMs = 10;
    public const int WasapiBufferNormalMaxMs = MaxWasapiAppBufferNormalMs;

    /// <summary>
    /// Values below 10 ms are raised to 10 ms even though the normal range starts at 20 ms.
    /// </summary>
    public static int ClampBroadcastReceiveBufferMs(int ms) => Math.Clamp(ms, MinBroadcastReceiveBufferMs, MaxBroadcastReceiveBufferMs);

    public const double MaxAutoTuneTargetUnderrunRate = 10.0;

    public const int MinMcpPort = 1024;
    public const int MaxMcpPort = 65535;
    public const string DefaultRecordingFolderName = "SYNCUESONG_REC";

    /// Boxes for per-field rate ranges all saved into one clamp; their
    /// Minimum must be 0 and typed values above 10 are silently saved
    /// as 10 without a warning.
    public static double ClampAutoTuneTargetRate(double rate) => Math.Clamp(rate, 0, MaxAutoTuneTargetUnderrunRate);

    /// Ports outside 1024..65535 must not be saved.
    public static int ClampMcpPort(int port) => Math.Clamp(port, MinMcpPort, MaxMcpPort);

    /// <summary>
    /// Driver buffer clamp: 10..1000 ms; the app buffer clamp below stops at 500 ms.
    /// </summary>
    public static int ClampWasapiDriverBufferMs(int ms) => Math.Clamp(ms, MinWasapiBufferMs, MaxWasapiDriverBufferMs);

    public static int ClampWasapiAppBufferMs(int ms) => Math.Clamp(ms, MinWasapiBufferMs, MaxWasapiAppBufferMs);

    /// <summary>
    /// Rounding happens before the clamp, so 60.4 saves as 60 and a negative slider value saves as
    /// 0.
    /// </summary>
    public static int ClampVstReturnBufferMs(double sliderValue) => Math.Clamp((int)Math.Round(sliderValue), 0, MaxVstReturnBufferMs);
    public static string VstReturnBufferText(double sliderValue) => $"{ClampVstReturnBufferMs(sliderValue)} ms";

    /// Box → saved double (IndicatorTag="kb") / int (IndicatorTag="ms").
    /// Unparseable input (e.g. a half-typed "1.5") falls back to the
    /// previously stored value, which wins over the UI default.
    public static double WarnPerSecToSave(double input, double previous) =>
        double.IsNaN(input) ? previous : Math.Clamp(input, 0, 1000);

    /// <summary>
    /// Like the per-second box, NaN keeps the previous value; otherwise the value is held to
    /// 0..100.
    /// </summary>
    public static double WarnPercentToSave(double input, double previous) =>
        double.IsNaN(input) ? previous : Math.Clamp(input, 0, 100);

    /// Buffer sample count → display ms (36 @ 44.1 kHz = 0.8 ms).
    public static double SamplesToMs(int samples, int sampleRate) =>
        sampleRate <= 0 ? 0 : samples * 1000.0 / sampleRate;

    /// Display→save inverse.
    public static int MsToSamples(double ms, int sampleRate) =>
        sampleRate <= 0 ? 0 : (int)Math.Round(ms * sampleRate / 1000.0);

    /// IndicatorTag="range": the slider range must contain every
    /// stored/current value, else Slider.Value throws (ClampAndRebind).
    /// Returns the extended [min, max] plus a status text when the saved
    /// value is outside the normal (recommended) range.
    public static (double Minimum, double Maximum, string? Status) BoxRange(
        double minimum, double maximum, double saved)
    {
        // The status text reports the normal range, not the extended one, so the user sees both
        // the recommended bounds and the kept value.
        string? status = saved < minimum || saved > maximum
            ? $"通常範囲 {minimum:0}～{maximum:0}ms。範囲外の保存値 {saved:0.##}ms を保持しています。"
            : null;

        // Widening by the saved value keeps it inside the slider; with saved 250 in a 20..100
        // range the result is 20..250.
        return (Math.Min(minimum, saved), Math.Max(maximum, saved), status);
    }

    /// WasapiRenderBuffer/WasapiRecordBuffer IndicatorTag="buffersize":
    /// samples (ms at the line's rate).
    public static string BufferSizeLabel(int samples, int sampleRate, double normalMinMs, double normalMaxMs)
    {
        double ms = SamplesToMs(samples, sampleRate);
        // The check is on milliseconds, so the same sample count can be normal at one rate and out
        // of range at another.
        bool outsideNormal = ms < normalMinMs || ms > normalMaxMs;
        return $"{samples:N0} サンプル（{sampleRate:N0} Hz）" +
               (outsideNormal ? $"・保存値 {ms:0.##} ms（通常{normalMinMs:0}～{normalMaxMs:0} ms）" : "");
    }

    // ── control ↔ property converters ──────────────────────────────────

    /// IndicatorTag="channels": ComboBox index 0/1 ↔ mono/stereo.
    public static int ChannelsToIndex(int channels) => channels >= 2 ? 1 : 0;
    /// <summary>
    /// Index 0 maps to 1 channel and index 1 to 2; any higher index passes through as index + 1.
    /// </summary>
    public static int IndexToChannels(int index) => index + 1;

    /// Destructive (2) vs Fast (1) overrides Enabled; both off = Normal (0).
    public static (int Mode, bool Enabled) DrainModeFromChoice(bool destructive, bool fast)
    {
        // Destructive is checked first, so when both choices are set the mode is 2.
        int mode = destructive ? 2 : fast ? 1 : 0;
        // Enabled follows the mode, so Fast and Destructive are both enabled and only Normal is
        // off.
        return (mode, mode >= 1);
    }

    /// Drain-mode ComboBox index (0 Normal / 1 完全排出 / 2 破壊的)
    /// ↔ SettingReader.CurrentDrainMode.
    public static int DrainChoiceFromMode(int mode) => mode >= 2 ? 2 : mode == 1 ? 1 : 0;

    /// ComboBox index (0 RealTime … 4 Normal) ↔ the saved name string;
    /// an unrecognized name (hand-edited file) shows Normal on the next
    /// open — the re-resolve branch saves that AfterChange.
    public static int ProcessPriorityIndex(int foundIndex) => foundIndex < 0 ? 4 : foundIndex;

    /// MenuBarMode ⇔ ComboBox index (0 StartupOnly / 1 Auto / 2 Hidden).
    public static int RoomMenuBarIndex(string mode) => mode switch
    {
        "Auto" => 1,
        "Hidden" => 2,
        _ => 0,
    };

    /// App startup action pref StartupWithRoomListMode (both build
    /// editions; the area is Level != Free): Save writes "RoomList"/"MyRoom".
    public static string StartupAction(bool roomListChosen) =>
        roomListChosen ? "RoomList" : "MyRoom";

    // ── visibility rules ───────────────────────────────────────────────

    /// AudioBackendRadio: None → 0 "通常（合成なし）" / Vst → 1 "V5 ASIO"
    /// (Asio and the removed ASIO VST route both mean V5's ASIO driver) /
    /// Wasapi → 2 "WASAPI". OFF selects the main callback route even when
    /// V5 has captured its WASAPI defaults.
    public static int AudioInputModeIndex(AudioBackendKind monitorKind) => monitorKind switch
    {
        AudioBackendKind.Wasapi => 2,
        AudioBackendKind.VstBridge => 1,
        _ => 0,
    };

    /// Old MonitorModePanels renamed after the monitor service (batch 9
    /// debt note): the settings page shows only the chosen backend's
    /// panel; None selects the normal main callback route.
    public static MonitorModePanels MonitorModePanels(string mode) => new(
        mode == "ASIO",
        mode == "VST",
        mode == "WASAPI",
        // V5 only; Normal and WASAPI keep their own controls
        mode == "ASIO");

    /// Broadcast save result for the B1 backend switch (B2 fills Rtmp):
    /// which backend panels the settings page shows. Pure projection of
    /// the saved backend name — SettingsStore owns the mapping to
    /// BroadcastSettings.Backend.
    public static BroadcastBackendPanels BroadcastBackendPanels(string backend)
    {
        bool asio = backend == "ASIO";
        bool rtmp = backend == "RTMP";
        bool obs = backend == "OBS";
        // WASAPI buffers are the fallback panel: any name other than ASIO, RTMP or OBS, including
        // empty, shows them.
        return new(asio, !(asio || rtmp || obs), rtmp, obs);
    }

    /// BroadcastWasapiSection (B4): the per-stream WASAPI buffer controls
    /// appear only when sharing is on, and their values are inert while
    /// the auto-tuner owns the per-peer buffer. Save does not clear hidden
    /// Wasapi settings (surviving-values rule); a time mode means "the
    /// active session's WASAPI" and write-through shows a restart notice.
    public static (bool BoxesVisible, bool BoxesEnabled) WasapiControlsEnabled(bool broadcastEnabled, bool autoBuffer)
        => (broadcastEnabled, broadcastEnabled && !autoBuffer);

    // ── recording format writer (Recording page) ───────────────────────

    /// Date combo formats (stamp written first, "date + name" when named);
    /// an old setting in another shape stays unlisted and is not saved.
    public static readonly IReadOnlyList<string> RecordingDateFormats =
    [
        "yyyyMMdd_HHmmss", "yyyy-MM-dd_HH-mm-ss", "yyyyMMdd-HHmmss",
        "yyMMdd_HHmmss", "yyyyMMddHHmmss",
    ];

    public static int RecordingDateFormatIndex(string? saved)
    {
        // Null is compared as an empty string, which matches no listed format and falls to index
        // 0.
        for (int i = 0; i < RecordingDateFormats.Count; i++)
            if (RecordingDateFormats[i] == (saved ?? ""))
                return i;
        // A saved format outside the list returns 0, so the first listed stamp is preselected.
        return 0; // empty/unlisted (hand-edited file) shows the default
    }

    public static readonly IReadOnlyList<(string Key, string Label)> RecordingFileFormats =
    [
        ("WAV", "WAV (無圧縮)"), ("MP3", "MP3"), ("M4A", "AAC (.m4a)"), ("WMA", "WMA"),
    ];

    public static int RecordingFileFormatIndex(string? saved)
    {
        // The key match ignores case, so a saved "mp3" selects the MP3 entry.
        for (int i = 0; i < RecordingFileFormats.Count; i++)
            if (string.Equals(RecordingFileFormats[i].Key, saved, StringComparison.OrdinalIgnoreCase))
                return i;
        // Unlike the date formats this returns -1, leaving the choice of default to the caller.
        return -1; // unknown (incl. empty) shows the default selection
    }

    /// <summary>
    /// WAV and any unknown format have no bitrate presets; the empty array makes
    /// NearestBitrateIndex return -1.
    /// </summary>
    public static int[] RecordingBitrateOptions(string format) => format switch
    {
        "MP3" => [128, 192, 256, 320],
        "M4A" => [96, 128, 160, 192],
        "WMA" => [128, 192],
        _ => [],
    };

    /// Nearest preset for a non-preset saved bitrate (nothing reset).
    /// Returns -1 only when the list is empty.
    public static int NearestBitrateIndex(IReadOnlyList<int> options, int currentKbps)
    {
        if (options.Count == 0) return -1;
        // For 200 kbps with MP3 options the distances are 72, 8, 56, 120, so index 1 (192) is
        // chosen.
        int best = 0;
        // Starting at index 1 because index 0 is the initial best; a one-element list returns 0
        // without comparing.
        for (int i = 1; i < options.Count; i++)
            // Strict '<' keeps the lower bitrate on exact ties (96 wins over 128)
            if (Math.Abs(options[i] - currentKbps) < Math.Abs(options[best] - currentKbps))
                best = i;
        return best;
    }

    /// WAV-compatible single source: MP3 → ".mp3", M4A → ".m4a",
    /// WMA → ".wma", everything else (WAV + unknown) → ".wav".
    public static string RecordingExtension(string format) => format switch
    {
        "MP3" => ".mp3",
        "M4A" => ".m4a",
        "WMA" => ".wma",
        _ => ".wav",
    };

    // ── top-bar read-outs ───────────────────────────────────────────────

    /// Top bar "バッファサイズ（最適化後）: N ms": the buffer the audio path is
    /// ACTUALLY using — manual buffer size at the manual rate, or the
    /// autotuned values in the status snapshot. Null samples (stopped or no
    /// measurement yet) shows "計測待ち". Display-only (nothing saved).
    public static string EffectiveBufferText(int? samples, int sampleRate) =>
        samples is { } s && sampleRate > 0
            ? $"バッファサイズ（最適化後）: {s * 1000.0 / sampleRate:F1} ms"
            : "バッファサイズ（最適化後）: 計測待ち";

    // ── peer packet floor (warning + respect letter) ───────────────────

    /// True when connected peer packets are larger than the ASIO buffer
    /// size AND the respect switch is off — the pump can never keep up
    /// with the peer and an underrun (burst) will occur regardless of
    /// our own buffer setting.
    public static bool WarnsPeerPacketFloor(bool peerMinimumEnabled, int peerPacketSamples, int bufferSamples)
        => !peerMinimumEnabled && peerPacketSamples > 0 && bufferSamples < peerPacketSamples;

    public static string PeerPacketFloorWarning(int bufferSamples, int peerPacketSamples, int sampleRate)
    {
        // Both values use SamplesToMs, so a rate of zero or less shows 0 ms instead of dividing by
        // zero.
        double bufMs  = SamplesToMs(bufferSamples,    sampleRate);
        double peerMs = SamplesToMs(peerPacketSamples, sampleRate);
        return $"⚠ バッファサイズ {bufMs:0.#}ms は peer のパケットサイズ {peerMs:0.#}ms ({peerPacketSamples} samples) より小さいです。" +
               $"underrun が出る場合は「最低バッファサイズを相手ごとのASIOバッファサイズにする」を ON にするか、バッファサイズを大きくしてください。";
    }

    // ── auto-buffer readouts (B6) ───────────────────────────────────────

    /// Top-bar per-device target-rate readout: the LAST MEASURED rate is
    /// always shown (no status dependency — it persists after a tuner
    /// pause). Headroom/guard detail lines are appended when both values
    /// are present.
    public static string AutoTuneRateLabel(
        double targetRate, float? measuredRate,
        double? headroomMs, double? guardMs, bool useGuard)
    {
        string line = $"音切れを許す回数: 1 秒に {targetRate:0.0} 回まで";
        if (measuredRate is { } rate)
        {
            line += $"  /  いまは {rate:0.00} 回 (直近3秒)";
            // Strictly above the target; a measured rate equal to the target gets no note.
            if (rate > targetRate) line += " (上回っています)";
        }
        // The headroom/guard line is added only when both values are present; headroom alone adds
        // nothing.
        if (headroomMs is { } headroom)
        {
            if (guardMs is { } guard)
            {
                line += $"\n削れる余り {headroom:0.0}ms / 残す余白 {guard:0.0}ms";
                if (!useGuard) line += " (余白は考慮しない設定)";
                else if (headroom <= guard) line += " → 余白に届かないので削りません";
            }
        }
        return line;
    }

    /// Start-modal/room-window peer buffer breakdown decision: shown when a
    /// row is pending or failed, or when the rows' effective points differ.
    public static bool ShowsPeerBufferBreakdown(IReadOnlyList<(bool Pending, bool Error, int? EffectivePoint)> rows)
    {
        var distinct = new HashSet<int>();
        foreach (var row in rows)
        {
            // Any pending or failed row decides at once, before the points are counted.
            if (row.Pending || row.Error) return true;
            if (row.EffectivePoint is { } samples) distinct.Add(samples);
        }
        // Rows without an effective point are skipped, so a single known point, or none, hides the
        // breakdown.
        return distinct.Count > 1;
    }

    /// LiveBufferLabel/PeerStatusLabel line for the "受信した相手の音"
    /// peer-return broadcast: "ログオン相手Aさん：設定 N ms ／ 最適化後 M ms".
    /// Null samples shows "最適化後：計測待ち" — it means "the measured AUTO
    /// value", which cached/seeded pair tuning does not produce (its
    /// measurement or saved next_start starts it). AUTO OFF re-labels
    /// the value "保持量"; returns are not treated as guaranteed delay.
    public static string PeerBufferRowText(string name, int configuredSamples, int? effectiveSamples, bool autoTune, int sampleRate)
    {
        // No guard on the rate here: a sampleRate of zero divides into an infinite or NaN value.
        string head = $"{name}：設定 {configuredSamples * 1000.0 / sampleRate:0.##} ms";
        string tail;
        if (effectiveSamples is null)
            tail = autoTune ? " ／ 最適化後：計測待ち" : "";
        else
            tail = $" ／ {(autoTune ? "最適化後" : "保持量")} {effectiveSamples.Value * 1000.0 / sampleRate:0.##} ms";
        return head + tail;
    }

    /// Native peer-return receive buffer line for the monitor card's
    /// readout area (replaces the old capture-queue label).
    public static string NativeKeepText(int peerCount, int maxKeepFrames, int sampleRate)
    {
        // Zero peers returns before dividing by the sample rate.
        if (peerCount == 0) return "実効 —";
        double keepMs = maxKeepFrames * 1000.0 / sampleRate;
        // With several peers the value is labeled as a maximum, since one keep figure stands for
        // all of them.
        return peerCount == 1
            ? $"実効 {keepMs:F1}ms"
            : $"実効 {keepMs:F1}ms (最大)";
    }

    // ── V5.5 WASAPI monitor/broadcast latency pages ─────────────────────

    /// The monitor card's WASAPI buffer theoretical-latency pair (renamed
    /// from MonitorHasWasapiBuffer after the batch-9 debt note). Null = no
    /// latency line. On = this pair ADDS its fixed buffer on top of the
    /// PCM floor; OFF = bypass. renderPolling: the V5.6 timer-driven render
    /// path; legacy flags keep older rooms readable.
    public static bool? MonitorWasapiBufferUsed(
        bool running, bool nativeRoute, bool haveDiagnostics,
        bool pendingExclusive, bool savedExclusive,
        bool renderPolling, bool renderLegacy, bool captureLegacy)
    {
        // Checks go in order: stopped gives no line, a non-native route always adds its buffer,
        // and missing diagnostics give no line.
        if (!running) return null;
        if (!nativeRoute) return true;
        if (!haveDiagnostics) return null;
        // A pending exclusive/shared switch is not active until restart
        if (pendingExclusive != savedExclusive) return pendingExclusive ? false : null;
        // A polling render path never counts its buffer, even when a legacy flag is also set.
        return BufferUsedByPath(renderPolling, renderLegacy, captureLegacy);
    }

    public static bool BufferUsedByPath(bool renderPolling, bool renderLegacy, bool captureLegacy)
        => !renderPolling && (renderLegacy || captureLegacy);

    /// Per-stream held latency pair: render part plus FIFO target, in ms.
    /// Exclusive: render low-water plus half a block. Shared: the render
    /// buffer rounded down to whole blocks (at least one) minus half a block.
    public static (double RenderMs, double FifoMs) ExclusiveHeldMs(
        int renderLowWaterFrames, int framesPerBlock, int fifoTargetFrames, double sampleRate)
        => ((renderLowWaterFrames + framesPerBlock / 2.0) * 1000 / sampleRate,
            fifoTargetFrames * 1000.0 / sampleRate);

    public static (double RenderMs, double FifoMs) SharedHeldMs(
        int renderBufferFrames, int framesPerBlock, int fifoTargetFrames, double sampleRate)
    {
        // Guarding the block at one avoids dividing by zero when the frame count per block is zero
        // or negative.
        int block = Math.Max(1, framesPerBlock);
        // Rounding down to whole blocks, never fewer than one: 1000 frames with 480-frame blocks
        // gives 2 blocks, so 960 - 240 = 720 frames held.
        int blocks = Math.Max(1, renderBufferFrames / block);
        return ((blocks * block - block / 2.0) * 1000 / sampleRate,
            fifoTargetFrames * 1000.0 / sampleRate);
    }

    // ── bottom bar / reset window layout (V5.6 restored checks) ────────

    /// Room status bar's plan label (batch 18): stable plan IDs are
    /// normalized to Free / Plus / Pro; anything else is shown as is.
    public static string PlanLabel(string plan) => plan switch
    {
        "free" => "Free",
        "plus" => "Plus",
        "pro" => "Pro",
        _ => plan,
    };

    /// ResetWindowLayoutButton's status message ("初期化しました…",
    /// LSSS_Setting.ResetAllNotice.Initialized). Only visible windows are
    /// moved, so the message counts them; unit-tested against the string.
    public static string ResetWindowLayoutMessage(int movedOpenWindows)
        => movedOpenWindows > 0
            ? $"初期化しました (開いている {movedOpenWindows} 個のウィンドウをその場で戻しました)。閉じているものは次に開いたときに既定サイズになります。"
            : "初期化しました。次に開いたときに既定サイズになります。";
}
