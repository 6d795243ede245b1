/*
 * Records app usage and health events as rows in an in-memory buffer, then periodically writes
 * them to a pending file and uploads that file through the cloud API client. Start must run first:
 * it reads the collection setting, creates the pending store, builds the session header, writes
 * the session-start row, hooks dialog, menu, network and process-exit callbacks, and starts the
 * persist and upload timers. The public Track* methods funnel through Track into Add, which stamps
 * each row with milliseconds since start, pushes it into the buffer and copies it into a 60-slot
 * ring used for crash reports. PersistNow drains the buffer into the store under the store's file
 * lock, and UploadAsync persists before it sends. EndSession closes the session once, after which
 * Track drops rows; each settings save is diffed against the previous snapshot to emit
 * setting-change and device-select rows.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using PribeZa.NativeBridge;
using Microsoft.UI.Xaml.Controls;
using NAudio.CoreAudioApi;

namespace PribeZa;

/// <summary>操作履歴・健全性の記録。</summary>
internal static class Telemetry
{
    /// <summary>
    /// Rows wait here until PersistNow drains them. The drop count that the store reports on append
    /// is added back here, and UploadAsync takes it when it sends.
    /// </summary>
    static readonly TelemetryBuffer buffer = new TelemetryBuffer(2048);
    /// <summary>
    /// Stays null until Start runs. Every persist, upload and delete path checks it before doing
    /// anything.
    /// </summary>
    static TelemetryPendingStore? store;
    /// <summary>
    /// Set by AttachApi. While it is null, UploadAsync returns without sending, so rows pile up in
    /// the pending file instead.
    /// </summary>
    static CloudApiClient? api;
    static string installId = "";
    /// <summary>
    /// Marked volatile because timer callbacks and background tasks read it while SetEnabled may
    /// clear it from another thread.
    /// </summary>
    static volatile bool enabled;
    /// <summary>
    /// Set on the first Start call even when collection is off. A later SetEnabled(true) therefore
    /// never starts recording in the same process. RecentOperations also reads it to decide whether
    /// elapsed time can be measured.
    /// </summary>
    static bool started;
    /// <summary>
    /// Holds the session id, start time and cleaned version. It is passed by reference to every
    /// store Append.
    /// </summary>
    static TelemetrySessionHeader header;
    /// <summary>
    /// Every row's T and the session-end duration are measured from this Stopwatch timestamp.
    /// </summary>
    static long startTimestamp;
    // セッションを終えた後に積まれる記録を捨てる。
    static int sessionEnded;
    /// <summary>
    /// A list reused by every drain. PersistNow locks it, so a timer tick and an exit-time persist
    /// never fill it at the same time.
    /// </summary>
    static readonly List<TelemetryEntry> drainScratch = new(256);
    static Timer? persistTimer;
    static Timer? uploadTimer;
    /// <summary>
    /// A 0/1 flag taken with Interlocked.Exchange so that only one UploadAsync runs at a time. Any
    /// overlapping call returns at once.
    /// </summary>
    static int uploading;
    /// <summary>
    /// The first persist happens 30 s after Start and then every 30 s. Uploads first fire after 60
    /// s and then follow UploadInterval.
    /// </summary>
    static readonly TimeSpan PersistInterval = TimeSpan.FromSeconds(30);
    static readonly TimeSpan UploadInterval = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Holds one bit per event value, set by TrackOnce. The bit index is the event's byte value, so
    /// an event with value 5 sets 1L &lt;&lt; 5 = 32.
    /// </summary>
    static long goalsFired;
    /// <summary>
    /// 0 means the guided setup is not active. Any other value is the last step passed to
    /// WizardStep.
    /// </summary>
    static int wizardStep;
    /// <summary>
    /// Holds a PageId result. It stays empty until the first PageView call.
    /// </summary>
    static string currentPage = "";
    /// <summary>
    /// A ring of the last 60 rows. recentHead is the next slot to write, and recentCount stops
    /// growing at 60. Both change only under lock(recent).
    /// </summary>
    static readonly TelemetryEntry[] recent = new TelemetryEntry[60];
    static int recentHead;
    static int recentCount;
    /// <summary>
    /// Counts the setting and device changes found in OnSettingsSaving and TrackWasapiDevice.
    /// WindowClosed compares it with the value stamped at open. The counter is global, so any
    /// change counted while a LSSS_Setting window is open marks that window as saved.
    /// </summary>
    static int settingChangeCount;
    /// <summary>
    /// Counts open LSSS_Setting windows. While it is above zero, Where reports "setting".
    /// </summary>
    static int settingWindowsOpen;
    /// <summary>
    /// A ConditionalWeakTable does not keep its keys alive, so a window that never reports closing
    /// is not held in memory by its stamp.
    /// </summary>
    static readonly ConditionalWeakTable<object, WindowStamp> windowStamps = new();
    static readonly AudioDeviceTelemetryGate audioDeviceGate = new();
    /// <summary>
    /// Guards the swap of lastSettings so that two saves running at once each diff against a
    /// different predecessor.
    /// </summary>
    static readonly object settingsGate = new();
    /// <summary>
    /// Stays null until the first snapshot succeeds. While it is null, the next save only records a
    /// baseline and emits no change rows.
    /// </summary>
    static string[]? lastSettings;
    /// <summary>
    /// Thread-static, so the value set by SaveSettingsFrom for the length of Save is seen only by
    /// code running on that same thread.
    /// </summary>
    [ThreadStatic] static string? whereOverride;

    /// <summary>
    /// Indexes into the SnapshotSettings array past its first ten entries, which pair with
    /// SettingKeys. Entries 10 to 13 are not diffed as settings; they are reported as DeviceSelect
    /// rows instead.
    /// </summary>
    const int DeviceAsio = 10;
    const int DeviceMonIn = 11;
    const int DeviceMonOut = 12;
    const int DeviceBcOut = 13;

    public static bool IsEnabled => enabled;

    public static void Start(string appVersion, Task<string> prevExit,
        Task<PrevCrashRow?>? prevCrash = null)
    {
        // Start runs only once; any later call returns immediately.
        if (started) return;
        started = true;

        var settings = AppSetting.Instance;
        // The collection setting is read only here. Turning collection on later does not re-run
        // this method.
        enabled = settings.cloudSetting.sendUsageStats;
        // The store is created even when collection is off, so the Delete just below has a file to
        // remove. Its size argument is 1048576, which is 1 MiB.
        store = new TelemetryPendingStore(
            Path.Combine(AppSetting.CurrentSettingDir, "telemetry-pending.jsonl"),
            1048576L);

        // 分析データ収集が切れていれば、前回起動から残った履歴を消す。
        if (!enabled) { store.Delete(); return; }
        // Read before LoadOrCreateInstallId writes anything. The result becomes n0 of the start
        // row: 1 on a first run, otherwise 0.
        var wasFirstRun = AppSetting.LoadedWithoutFile;
        installId = LoadOrCreateInstallId();
        // The session id is 16 random bytes written as 32 lowercase hex characters. It is new on
        // every launch, unlike installId, which is kept on disk.
        header = new(
            sid: Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(),
            st: DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            v: SanitizeVersion(appVersion));
        // Taken before the first Add, so the session-start row has a T close to 0.
        startTimestamp = Stopwatch.GetTimestamp();
        var monBackend = settings.monitorAudioSetting.backend ?? "";
        // Uses the same rule as index 1 of SnapshotSettings: the broadcast backend is "off"
        // whenever wasapiSetting is disabled. The start row and later change rows therefore use
        // matching values.
        var bcBackend = settings.wasapiSetting.enabled
            ? settings.broadcastAudioSetting.backend ?? ""
            : "off";
        // An empty ASIO device name is sent as null rather than as an empty string.
        var asio = string.IsNullOrEmpty(settings.asioSetting.asioDeviceName)
            ? null : settings.asioSetting.asioDeviceName;
        // S0 holds a placeholder at first. The returned sequence number lets the prevExit
        // continuation find this row and patch its first text field.
        var startSeq = Add(TelemetryEvent.SessionStart,
            s0: "unknown", s1: monBackend, s2: bcBackend, s3: asio,
            s4: Environment.OSVersion.Version.Build.ToString(),
            n0: wasFirstRun ? 1 : 0);
        // 前回の終了原因は分かり次第、起動記録の先頭文字列に書き込む。
        prevExit.ContinueWith(t =>
        {
            // If prevExit faults or is cancelled, the placeholder "unknown" stays in the row.
            if (t.IsCompletedSuccessfully)
                buffer.TryPatchText0(startSeq, t.Result);
        }, TaskScheduler.Default);
        // 前回クラッシュを記録済みなら専用行を積む。
        prevCrash?.ContinueWith(t =>
        {
            // A null result adds nothing. TrackPrevCrash also checks enabled by itself.
            if (t.IsCompletedSuccessfully && t.Result is { } row) TrackPrevCrash(row);
        }, TaskScheduler.Default);

        // 設定変更の記録のため、現在値を写しておく。
        try { lastSettings = SnapshotSettings(settings); } catch (Exception) { }

        // ── 行を直接積む契機 ──
        DialogHost.Opened = OnDialogOpened;
        // The dialog hooks are assigned rather than added, so they replace any earlier handler.
        // This is acceptable because Start runs only once.
        DialogHost.Closed = OnDialogClosed;
        // Menu invocations reported by WinUiMenuRenderer are always scoped as "room".
        WinUiMenuRenderer.Invoked = txt => MenuInvoked("room", txt);
        NetworkConnectionMonitor.KindChanged += TrackNetwork;

        // On process exit the session is closed and a persist is attempted with a bounded lock
        // wait.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => OnProcessExit();

        // The upload callback discards its Task. UploadAsync catches and logs its own exceptions.
        persistTimer = new(_ => PersistNow(), null, PersistInterval, PersistInterval);
        uploadTimer = new(_ => _ = UploadAsync(CancellationToken.None),
            null, TimeSpan.FromSeconds(60), UploadInterval);
    }

    /// <summary>CloudApiClient が出来たら渡す。</summary>
    public static void AttachApi(CloudApiClient client)
    {
        // May be called before or after Start. UploadAsync reads this field again on every run.
        api = client;
    }

    /// <summary>分析データの収集設定の変更。オフにすると記録を消す。オンは次回起動から。</summary>
    public static void SetEnabled(bool on)
    {
        // Turning collection on only logs a message; enabled stays false until the next launch,
        // when Start reads the saved setting.
        if (on == enabled)
            return;
        if (!on)
        {
            enabled = false;
            // enabled is cleared first so that new Track calls stop before the buffer is emptied.
            buffer.Clear();
            if (store is { } s)
            {
                // Waits without a time limit on the same lock PersistNow holds, so the delete
                // never interleaves with an append.
                s.FileLock.Wait();
                try { s.Delete(); }
                finally { s.FileLock.Release(); }
            }
        }
        else
        {
            AppLog.Info("Telemetry", "enabled; recording starts from the next launch");
        }
    }

    /// <summary>行の追加。分析データの収集オフ中・セッション終了後は何もしない。</summary>
    public static void Track(TelemetryEvent e, string? s0 = null, string? s1 = null,
        string? s2 = null, string? s3 = null, string? s4 = null, double n0 = double.NaN,
        double n1 = double.NaN, double n2 = double.NaN, double n3 = double.NaN,
        double n4 = double.NaN, double n5 = double.NaN, double n6 = double.NaN,
        double n7 = double.NaN, double n8 = double.NaN, double n9 = double.NaN,
        double n10 = double.NaN, double n11 = double.NaN, double n12 = double.NaN,
        double n13 = double.NaN, double n14 = double.NaN, double n15 = double.NaN,
        string? s5 = null, string? s6 = null)
    {
        // Add checks neither enabled nor sessionEnded. That lets Start and EndSession write rows
        // directly while public callers are filtered here.
        if (!enabled || Volatile.Read(in sessionEnded) != 0) return;
        Add(e, s0, s1, s2, s3, s4, n0, n1, n2, n3, n4, n5, n6, n7, n8, n9,
            n10, n11, n12, n13, n14, n15, s5, s6);
    }

    /// <summary>一度きり版。同じイベントは起動中に一回だけ積む。</summary>
    public static void TrackOnce(TelemetryEvent e, string? s0 = null, string? s1 = null,
        double n0 = double.NaN, double n1 = double.NaN)
    {
        if (!enabled) return;
        // Interlocked.Or returns the previous value. If the bit was already set, an earlier call
        // has claimed this event. The bit stays set even if Track then drops the row because the
        // session ended.
        var bit = 1L << (byte)e;
        if ((Interlocked.Or(ref goalsFired, bit) & bit) != 0) return;
        Track(e, s0, s1, n0: n0, n1: n1);
    }

    /// <summary>
    /// Reflects only events sent through TrackOnce.
    /// </summary>
    public static bool HasFired(TelemetryEvent e)
        => (Volatile.Read(in goalsFired) & (1L << (byte)e)) != 0;

    /// <summary>
    /// NaN marks an absent number and null an absent string in every row.
    /// </summary>
    static int Add(TelemetryEvent e, string? s0 = null, string? s1 = null, string? s2 = null,
        string? s3 = null, string? s4 = null, double n0 = double.NaN, double n1 = double.NaN,
        double n2 = double.NaN, double n3 = double.NaN, double n4 = double.NaN, double n5 = double.NaN,
        double n6 = double.NaN, double n7 = double.NaN,
        double n8 = double.NaN, double n9 = double.NaN,
        double n10 = double.NaN, double n11 = double.NaN,
        double n12 = double.NaN, double n13 = double.NaN,
        double n14 = double.NaN, double n15 = double.NaN, string? s5 = null, string? s6 = null)
    {
        // T is the elapsed milliseconds truncated to a long, so 1234.9 ms becomes 1234.
        var entry = new TelemetryEntry
        {
            Event = e,
            T = (long)Stopwatch.GetElapsedTime(startTimestamp).TotalMilliseconds,
            S0 = s0, S1 = s1, S2 = s2, S3 = s3, S4 = s4, S5 = s5, S6 = s6,
            N0 = n0, N1 = n1, N2 = n2, N3 = n3, N4 = n4, N5 = n5, N6 = n6, N7 = n7,
            N8 = n8, N9 = n9, N10 = n10, N11 = n11, N12 = n12, N13 = n13,
            N14 = n14, N15 = n15,
        };
        var seq = buffer.Add(in entry);
        lock (recent)
        {
            // Seq is set only after buffer.Add returns, so the ring row carries the number the
            // buffer assigned.
            entry.Seq = seq;
            recent[recentHead] = entry;
            // The head wraps around; for example, 59 becomes (59 + 1) % 60 = 0.
            recentHead = (recentHead + 1) % recent.Length;
            if (recentCount < recent.Length) recentCount++;
        }
        return seq;
    }

    /// <summary>クラッシュレポートの末尾に載せる最近の操作履歴。分析データの収集オフ中は空。</summary>
    public static string RecentOperations()
    {
        var rows = new List<TelemetryEntry>(recent.Length);
        lock (recent)
            for (int k = 0; k < recentCount; k++)
                rows.Add(recent[((recentHead - recentCount + k) % recent.Length + recent.Length) % recent.Length]);
        // Passes the current elapsed time as the reference point, or 0 if Start never ran.
        return TelemetryRecentFormatter.Format(rows, started ? (long)Stopwatch.GetElapsedTime(startTimestamp).TotalMilliseconds : 0);
    }

    /// <summary>現在の場所。</summary>
    public static string CurrentWhere => Where;
    /// <summary>現在の設定ステップ。0は案内外。</summary>
    public static int CurrentWizardStep => wizardStep;

    /// <summary>設定案内のステップ移動。</summary>
    public static void WizardStep(int step, int from, string via)
    {
        if (!enabled) return;
        // The first step taken while wizardStep is 0 also fires SetupStarted, which TrackOnce
        // limits to once per process.
        if (wizardStep == 0) TrackOnce(TelemetryEvent.SetupStarted);
        wizardStep = step;
        // n0 is the new step and n1 is the step it came from.
        Track(TelemetryEvent.WizardStep, via, null, null, null, null, step, from,
            double.NaN, double.NaN, double.NaN, double.NaN, double.NaN,
            double.NaN, double.NaN, double.NaN, double.NaN, double.NaN,
            double.NaN, double.NaN, double.NaN, double.NaN, null, null);
    }

    /// <summary>案内外への移動。</summary>
    public static void WizardExit(string reason)
    {
        // The step is read and then reset, so a repeated exit emits nothing. The row keeps the
        // step that was left in n0.
        int step = wizardStep;
        if (step == 0) return;
        wizardStep = 0;
        Track(TelemetryEvent.WizardExit, reason, null, null, null, null, step,
            double.NaN, double.NaN, double.NaN, double.NaN, double.NaN,
            double.NaN, double.NaN, double.NaN, double.NaN, double.NaN,
            double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, null, null);
    }

    /// <summary>ページ切替の記録（案内外へ出たことも取る）。</summary>
    public static void PageView(Type pageType)
    {
        var page = PageId(pageType);
        // Leaving the wizard page emits WizardExit with "nav_away" before the PageView row, so the
        // exit row is written first.
        if (currentPage == "wizard" && page != "wizard") WizardExit("nav_away");
        var from = currentPage;
        currentPage = page;
        // The first page view has no previous page, so its from value is sent as null.
        Track(TelemetryEvent.PageView, page, from.Length == 0 ? null : from);
    }

    /// <summary>
    /// An open setting window takes precedence over the page. With no page recorded, "other" is
    /// used.
    /// </summary>
    static string Where => settingWindowsOpen > 0 ? "setting" : (currentPage.Length > 0 ? currentPage : "other");

    public static void WindowOpened(object window)
    {
        if (!enabled) return;
        // The stamp stores the open time, the current change count and the window id for
        // WindowClosed.
        var id = TelemetrySchema.ToId(window.GetType().Name);
        if (window is LSSS_Setting) Interlocked.Increment(ref settingWindowsOpen);
        windowStamps.AddOrUpdate(
            window,
            new WindowStamp { Start = Stopwatch.GetTimestamp(), Changes = Volatile.Read(ref settingChangeCount), Id = id });
        Track(TelemetryEvent.WindowOpen, id);
    }

    public static void WindowClosed(object window)
    {
        if (window is LSSS_Setting) Interlocked.Decrement(ref settingWindowsOpen);
        if (!enabled) return;
        // A window opened while collection was off has no stamp and produces no close row.
        if (!windowStamps.TryGetValue(window, out var stamp)) return;
        windowStamps.Remove(window);
        // n1 is 1 if any change was counted since the window opened and 0 if none was. It is NaN
        // for windows that are not LSSS_Setting.
        var saved = window is LSSS_Setting
            ? Volatile.Read(ref settingChangeCount) != stamp.Changes ? 1.0 : 0.0
            : double.NaN;
        Track(TelemetryEvent.WindowClose, stamp.Id, n0: Stopwatch.GetElapsedTime(stamp.Start).TotalMilliseconds, n1: saved);
    }

    // 明示IDがなければ呼び出し側の位置をIDにする。
    static string DialogId(string? explicitId, string file, string member)
        => explicitId is not null ? TelemetrySchema.ToId(explicitId) : TelemetrySchema.CallerId(file, member);

    static void OnDialogOpened(string? explicitId, string file, string member)
        => Track(TelemetryEvent.DialogOpen, DialogId(explicitId, file, member));

    static void OnDialogClosed(string? explicitId, string file, string member, ContentDialogResult result, TimeSpan elapsed)
    {
        string how;
        // Primary and Secondary map to their own names. Every other result, including None, is
        // recorded as "close".
        switch (result)
        {
            case ContentDialogResult.Primary: how = "primary"; break;
            case ContentDialogResult.Secondary: how = "secondary"; break;
            default: how = "close"; break;
        }
        Track(TelemetryEvent.DialogClose, DialogId(explicitId, file, member), how, n0: elapsed.TotalMilliseconds);
    }

    public static void MenuInvoked(string scope, string text, bool context = false)
    {
        if (!enabled) return;
        // The id has the form "scope.resolved text". n0 is 1 for a context menu and 0 otherwise.
        Track(TelemetryEvent.MenuInvoke, $"{scope}.{TelemetryMenuIds.Resolve(text)}", n0: context ? 1 : 0);
    }

    public static void ErrorShown(string code, string? detail = null, string? native = null)
    {
        if (!enabled) return;
        // Every text value passes through ToId before it is recorded. s1 carries the current
        // Where.
        Track(TelemetryEvent.ErrorShown, TelemetrySchema.ToId(code), Where,
              detail != null ? TelemetrySchema.ToId(detail) : null,
              native != null ? TelemetrySchema.ToId(native) : null);
    }

    /// <summary>呼び出し元の位置をIDにしてエラー表示を記録する。</summary>
    public static void ErrorShownFrom(string file, string member)
    {
        if (!enabled) return;
        Track(TelemetryEvent.ErrorShown, TelemetrySchema.CallerId(file, member), Where);
    }

    // 識別子（GUID・AP名）は送らない。無線規格と信号強度だけ。
    public static void TrackNetwork(NetworkConnectionInfo info)
    {
        if (!enabled) return;
        // Signal strength goes in n0 only for Wi-Fi with a non-negative percent; otherwise NaN is
        // sent. The Wi-Fi PHY id is likewise sent only for Wi-Fi.
        var wifi = info.Kind == NetworkKind.Wifi;
        Track(TelemetryEvent.Network,
              NetworkConnectionClassifier.TelemetryId(info.Kind),
              wifi ? info.WifiPhyId : null,
              n0: wifi && info.WifiSignalPercent >= 0 ? info.WifiSignalPercent : double.NaN,
              n1: info.IsVirtual ? 1 : 0);
    }

    public static void TrackMicState(bool muted, bool sendVoice, string where)
        => Track(TelemetryEvent.MicState, where, n0: muted ? 1 : 0, n1: sendVoice ? 1 : 0);

    /// <summary>更新の開始。</summary>
    public static void TrackUpdateStart(string result, string toVersion, string? holder = null)
        => Track(TelemetryEvent.UpdateStart, result,
            string.IsNullOrEmpty(toVersion) ? null : TelemetrySchema.ToId(toVersion), Where,
            string.IsNullOrEmpty(holder) ? null : holder);

    /// <summary>
    /// applied is tri-state: null becomes NaN, true becomes 1 and false becomes 0. exitCode goes in
    /// n1.
    /// </summary>
    public static void TrackUpdateResult(string status, string toVersion, bool? applied, int exitCode)
        => Track(TelemetryEvent.UpdateResult, status,
            string.IsNullOrEmpty(toVersion) ? null : TelemetrySchema.ToId(toVersion),
            null, null, null,
            applied.HasValue ? applied.Value ? 1 : 0 : double.NaN, exitCode);

    /// <summary>マイク遅延測定の結果。</summary>
    public static void TrackMicLatency(string result, string method, string reason,
        double stage, double pulses, double ms, double spreadUs,
        double detected, double accepted, double noise, double bandNoise)
        => Track(TelemetryEvent.MicLatencyMeasure, result, method, reason,
            null, null, stage, pulses, ms, spreadUs, detected, accepted, noise, bandNoise,
            double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, null, null);

    public static void TrackAudioQuality(in AudioQualitySummary q, string where, string mon, string preset, string? plc = null)
    {
        if (!enabled) return;
        // The fallback reason goes in s5 and plc in s6, after the sixteen numbers.
        Track(TelemetryEvent.AudioQuality, where, mon, preset, q.MonitorRoute, q.BroadcastRoute,
            q.DurationSec, q.Peers, q.RxGapP10k, q.RxGapWorstP10k,
            q.RxLossP10k, q.RxLossWorstP10k, q.TxGapP10k, q.TxLossP10k,
            q.RttMs, q.RttWorstMs, q.Stall10, q.DevMiss, q.DevXrun,
            q.HostMixFallbacks, q.LightPct, s5: q.FallbackReason, s6: plc);
    }

    /// <summary>バッファ推定（推定値であって実測値ではない）。</summary>
    public static void TrackBufferEstimate(in BufferEstimateSummary e, string where, string mon, string preset, double setMs)
    {
        if (!enabled) return;
        // Reads indices 0 to 3 of both WorstMs and MedianMs. Times are converted through
        // BufferEstimateSummary.Us.
        Track(TelemetryEvent.BufferEstimate, where, mon, preset,
            n0: Math.Round(e.DurationSec), n1: e.Peers, n2: e.Minutes, n3: e.MinSamples,
            n4: BufferEstimateSummary.Us(setMs),
            n5: BufferEstimateSummary.Us(e.PacketMs),
            n6: BufferEstimateSummary.Us(e.WorstMs[0]), n7: BufferEstimateSummary.Us(e.WorstMs[1]),
            n8: BufferEstimateSummary.Us(e.WorstMs[2]), n9: BufferEstimateSummary.Us(e.WorstMs[3]),
            n10: BufferEstimateSummary.Us(e.MedianMs[0]), n11: BufferEstimateSummary.Us(e.MedianMs[1]),
            n12: BufferEstimateSummary.Us(e.MedianMs[2]), n13: BufferEstimateSummary.Us(e.MedianMs[3]));
    }

    /// <summary>音声の途切れの集計。</summary>
    public static void TrackAudioStall(in AudioStallSummary s, string where, string mon)
    {
        if (!enabled) return;
        // Second-based durations are converted through AudioStallSummary.Ms. The total duration is
        // rounded to whole seconds.
        Track(TelemetryEvent.AudioStall, where, mon, null, null, null, Math.Round(s.DurationSec), s.Peers,
            AudioStallSummary.Ms(s.AllSec), AudioStallSummary.Ms(s.AllMaxSec), s.AllCount, AudioStallSummary.Ms(s.AllEndSec),
            AudioStallSummary.Ms(s.PeerSec), AudioStallSummary.Ms(s.PeerMaxSec), s.PeerCount,
            AudioStallSummary.Ms(s.DevSec), AudioStallSummary.Ms(s.DevMaxSec), s.DevCount,
            AudioStallSummary.Ms(s.DevEndSec));
    }

    /// <summary>バッファ自動補正の集計。</summary>
    public static void TrackBufferAuto(in BufferAutoSummary a, string where, string mon, string preset, double extraMs)
    {
        if (!enabled) return;
        // The worst underrun rate is scaled by 100 and rounded, so 0.37 per second becomes 37.
        Track(TelemetryEvent.BufferAuto, where, mon, preset,
            n0: Math.Round(a.DurationSec), n1: a.Peers, n2: Math.Round(a.PlayedSec),
            n3: BufferAutoSummary.Ppm(a.PlcShare), n4: BufferAutoSummary.Ppm(a.PlcShareWorst),
            n5: BufferAutoSummary.Ppm(a.HoldShare), n6: BufferAutoSummary.Ppm(a.HoldShareWorst),
            n7: Math.Round(a.UnrepairedMs), n8: a.UnrepairedPeers, n9: Math.Round(a.UnderrunPerSecWorst * 100),
            n10: BufferAutoSummary.Us(a.WaitMinMs), n11: BufferAutoSummary.Us(a.WaitMedianMs), n12: BufferAutoSummary.Us(a.WaitMaxMs),
            n13: BufferAutoSummary.Us(a.PacketMs),
            n14: extraMs, n15: a.CeilingPeers);
    }

    /// <summary>エフェクトと VST の使用状況。</summary>
    public static void TrackFxUsage(AppSetting s, string where)
    {
        if (!enabled) return;
        var ss = s.sessionSetting;
        var ns = ss.micNoiseSuppressor;
        var vstLatUs = 0.0;
        // A disabled insert point counts 0 and adds no latency. A live point adds its latency in
        // microseconds (samples to ms, then × 1000) to vstLatUs. The count is the number of
        // non-bypassed slots.
        double VstCount(int point)
        {
            var ins = PluginHost.PluginInsertService.SettingOf(ss, point);
            if (!ins.enabled) return 0;
            if (PluginHost.PluginInsertService.For(point).TryGetStatus(out var st, out _) && st is not null)
                vstLatUs += PluginHost.PluginInsertPolicy.SamplesToMs(st.LatencySamples) * 1000.0;
            return ins.slots.Count(x => !x.bypass);
        }
        var vst0 = VstCount(0);
        var vst1 = VstCount(1);
        var vst2 = VstCount(2);
        var vst3 = VstCount(3);
        // Counts the peer strips that have at least one effect bit set.
        int peerFx = ss.peerChannelStrips.Count(p => FxUsageBits(p) != 0);
        Track(TelemetryEvent.FxUsage, where,
            n0: ns.enabled ? Math.Clamp(ns.strength, 0, 2) + 1 : 0,
            n1: ss.micVoiceChanger.enabled ? 1 : 0,
            n2: FxUsageBits(ss.micChannelStrip),
            n3: FxUsageBits(ss.selfMonitorChannelStrip),
            n4: FxUsageBits(ss.monitorMasterStrip),
            n5: FxUsageBits(ss.sendMasterStrip),
            n6: FxUsageBits(ss.broadcastMasterStrip),
            n7: ss.sendUsesMonitorMasterStrip ? 1 : 0,
            n8: ss.broadcastUsesMonitorMasterStrip ? 1 : 0,
            n9: vst0, n10: vst1, n11: vst2, n12: vst3,
            n13: Math.Round(vstLatUs),
            n14: peerFx);
    }

    /// <summary>ストリップで有効なエフェクトのビット列。</summary>
    internal static int FxUsageBits(AppSetting.SessionSetting.PeerChannelStrip st)
    {
        // EQ counts only when its curve is not flat, reverb only when its send is above 0, and pan
        // when it is more than 0.001 either way. EQ plus compressor gives 1 | 16 = 17.
        int bits = 0;
        if (st.eqEnabled && !st.IsEqCurveFlat()) bits |= 1;
        if (st.gateEnabled) bits |= 2;
        if (st.enhancerEnabled) bits |= 4;
        if (st.deEsserEnabled) bits |= 8;
        if (st.compEnabled) bits |= 16;
        if (st.delayEnabled) bits |= 32;
        if (st.limiterEnabled) bits |= 64;
        if (st.reverbEnabled && st.reverbSend > 0f) bits |= 128;
        if (Math.Abs(st.pan) > 0.001f) bits |= 256;
        return bits;
    }

    /// <summary>挿入点ごとの VST スロットを一行ずつ積む。</summary>
    public static void TrackVstPlugins(AppSetting s, string where)
    {
        if (!enabled) return;
        foreach (var point in PluginHost.PluginInsertService.AllPoints)
        {
            var ins = PluginHost.PluginInsertService.SettingOf(s.sessionSetting, point);
            // Insert points with no slots produce no rows.
            if (ins.slots.Count == 0) continue;
            // Runtime data is used only when a status came back non-null. The host time, timeouts
            // and restarts are per point, so they repeat on every slot row.
            var live = PluginHost.PluginInsertService.For(point).TryGetStatus(out var st, out var rt) && st is not null;
            var point_ = PluginHost.PluginInsertService.PointKey(point);
            for (int i = 0; i < ins.slots.Count; i++)
            {
                var sl = ins.slots[i];
                // A slot index beyond the runtime list leaves loaded state and latency as NaN.
                var r = live && i < rt.Count ? rt[i] : null;
                Track(TelemetryEvent.VstPlugin, where, point_,
                    sl.name, sl.vendor, sl.category,
                    i, ins.enabled ? 1 : 0, sl.bypass ? 1 : 0,
                    r is null ? double.NaN : r.Loaded ? 1 : 0,
                    r is null ? double.NaN : r.LatencySamples,
                    live ? Math.Round(st!.HostMaxProcessNs / 1000.0) : double.NaN,
                    live ? st!.Timeouts : double.NaN, live ? st!.Restarts : double.NaN,
                    ins.failPolicy);
            }
        }
    }

    public static void TrackAudioDevice(in AudioDeviceTelemetry d)
    {
        if (!enabled) return;
        // The gate may reject a record, in which case no row is written. Accepted records send
        // numbers 0 to 8.
        if (!audioDeviceGate.TryAccept(in d)) return;
        Track(TelemetryEvent.AudioDevice, d.Kind, null, null, null, null,
            d.Number(0), d.Number(1), d.Number(2), d.Number(3), d.Number(4),
            d.Number(5), d.Number(6), d.Number(7), d.Number(8));
    }

    /// <summary>ネイティブ音声コアを使う設定なのに使えないとき記録する。</summary>
    public static void TrackNativeCoreAvailability()
    {
        if (!enabled) return;
        try
        {
            // A row is written only when the native core is requested but unavailable. The ABI
            // value becomes NaN when it is absent.
            if (AppSetting.Instance.asioSetting.useNativeAudioCore && !NativeAudioCoreBridge.IsAvailable)
            {
                Track(TelemetryEvent.NativeCoreUnavailable,
                    NativeAudioCoreBridge.UnavailableCode,
                    null, null, null, null,
                    NativeAudioCoreBridge.UnavailableAbi is { } a ? a : double.NaN,
                    115);
                AppLog.Warn("Telemetry",
                    "native audio core unavailable at startup: " + NativeAudioCoreBridge.UnavailableReason);
            }
        }
        catch (Exception ex)
        {
            // Any exception from the check is logged only, and no row is written.
            AppLog.Warn("Telemetry", "native core availability check failed", ex);
        }
    }

    public static void TrackRoomLeave(string via, string code, bool reconnecting, double durSec)
        => Track(TelemetryEvent.RoomLeave, via, code,
            n0: reconnecting ? 1 : 0, n1: Math.Round(durSec));

    // 画面寸法・DPI拡大率・作業域の幅。
    public static void TrackWindowLayout(string where, double widthDip, double heightDip,
        double scalePercent, double workWidthPx, double menuHidden)
        => Track(TelemetryEvent.WindowLayout, where, n0: widthDip, n1: heightDip, n2: scalePercent, n3: workWidthPx, n4: menuHidden);

    /// <summary>前回クラッシュの記録。</summary>
    public static void TrackPrevCrash(in PrevCrashRow r)
    {
        if (!enabled) return;
        Track(TelemetryEvent.PrevCrash, r.Code, r.Module, r.Exc, r.Stage, r.Ver,
            r.UptimeSec, r.StageAgoMs, s5: r.Msg, s6: r.Stack);
    }

    public static void TrackSongTransfer(in SongTransferTelemetryRow r)
    {
        if (!enabled) return;
        Track(TelemetryEvent.SongTransfer, r.Role, r.Outcome, r.Reason, r.Ext, r.Slot,
            r.Kb, r.Sec, r.Kbps, r.QdP95Us, r.RetransPm, r.Guards, r.GuardTx, r.Pauses,
            r.LossCuts, r.AudioSkipDelta, r.Concurrent);
    }

    public static void TrackRtmpPublish(RtmpPublishSession s, string result, string reason)
    {
        if (!enabled) return;
        Track(TelemetryEvent.RtmpPublish, s.Service, result, reason, null, null,
            Math.Round(s.PublishingMs / 1000.0), s.Reconnects, Math.Round(s.DropMs),
            s.AacBitrate / 1000, s.BlackVideo ? 1 : 0);
    }

    /// <summary>次の送信を早める。</summary>
    public static void UploadSoon()
    {
        if (!enabled) return;
        // Moves the next upload to 5 s from now. The period afterwards stays UploadInterval.
        uploadTimer?.Change(TimeSpan.FromSeconds(5), UploadInterval);
    }

    public static void HelpOpened(string topic)
    {
        if (!enabled) return;
        Track(TelemetryEvent.HelpOpen, TelemetrySchema.ToId(topic));
    }

    /// <summary>
    /// Builds 14 strings. Indices 0 to 9 line up with SettingKeys, and 10 to 13 line up with the
    /// Device constants. Nulls become "" so that later == comparisons never meet null. Numbers use
    /// the invariant culture so that the values do not change with the locale. The sync mode
    /// collapses to off, auto_bgm or manual. The RTMP service is filled in only when the broadcast
    /// backend is RTMP.
    /// </summary>
    static string[] SnapshotSettings(AppSetting s) => new[]
    {
        s.monitorAudioSetting.backend ?? "",
        s.wasapiSetting.enabled ? s.broadcastAudioSetting.backend ?? "" : "off",
        s.sessionSetting.bufferPreset ?? "",
        s.asioSetting.sendMixerChannels.ToString(System.Globalization.CultureInfo.InvariantCulture),
        !s.sessionSetting.syncFeatureEnabled ? "off" : s.sessionSetting.syncAutoBgmReference ? "auto_bgm" : "manual",
        s.sessionSetting.monitorSyncMode ?? "",
        s.uiSetting.interfaceDetailLevel.ToString(System.Globalization.CultureInfo.InvariantCulture),
        s.uiSetting.appTheme ?? "",
        AudioEngine.BroadcastBackendKindOf(s.broadcastAudioSetting.backend) == AudioBackendKind.Rtmp
            ? RtmpDestinationPolicy.NormalizeService(s.broadcastAudioSetting.Rtmp?.service) : "",
        BufferAutoPolicy.ClampExtraMs(s.sessionSetting.bufferAutoExtraMs).ToString(System.Globalization.CultureInfo.InvariantCulture),
        s.asioSetting.asioDeviceName ?? "",
        s.monitorAudioSetting.wasapi.captureDeviceId ?? "",
        s.monitorAudioSetting.wasapi.renderDeviceId ?? "",
        s.broadcastAudioSetting.wasapi.renderDeviceId ?? "",
    };

    /// <summary>保存元の場所を付けて設定を保存する。</summary>
    public static void SaveSettingsFrom(AppSetting s, string where)
    {
        // The override is cleared in finally, even when Save throws.
        whereOverride = TelemetrySchema.ToId(where);
        try { s.Save(); }
        finally { whereOverride = null; }
    }

    public static void OnSettingsSaving(AppSetting s)
    {
        if (!enabled) return;
        string[] now;
        // If the snapshot fails, no rows are written and lastSettings keeps its old value.
        try { now = SnapshotSettings(s); } catch (Exception) { return; }
        string[]? before;
        // Reading the old snapshot and storing the new one happen together under the lock.
        lock (settingsGate) { before = lastSettings; lastSettings = now; }
        if (before is null) return;

        var where = whereOverride ?? Where;
        for (int i = 0; i < SettingKeys.Length; i++)
        {
            // Only the first SettingKeys.Length entries are diffed here. Each difference adds to
            // the change counter and records the key, old value, new value and where.
            if (before[i] == now[i]) continue;
            Interlocked.Increment(ref settingChangeCount);
            Track(TelemetryEvent.SettingChange, SettingKeys[i], before[i], now[i], where);
        }
        // An ASIO change is recorded as a device pick only when the new name is not empty.
        // Clearing the device gives no row.
        if (before[DeviceAsio] != now[DeviceAsio] && now[DeviceAsio].Length > 0)
        {
            Interlocked.Increment(ref settingChangeCount);
            Track(TelemetryEvent.DeviceSelect, "mon_in", "ASIO", now[DeviceAsio]);
        }
        // WASAPI devices are compared by id. Each role is handled separately, so one save can emit
        // up to three rows.
        TrackWasapiDevice(before[DeviceMonIn], now[DeviceMonIn], "mon_in", DataFlow.Capture);
        TrackWasapiDevice(before[DeviceMonOut], now[DeviceMonOut], "mon_out", DataFlow.Render);
        TrackWasapiDevice(before[DeviceBcOut], now[DeviceBcOut], "bc_out", DataFlow.Render);
    }

    // デバイスIDは送らず、表示名を引いて送る。
    static void TrackWasapiDevice(string before, string now, string role, DataFlow flow)
    {
        // An unchanged or cleared id does nothing. The counter is bumped immediately, before the
        // name lookup, so WindowClosed sees the change even if the row arrives later.
        if (before == now || now.Length == 0) return;
        Interlocked.Increment(ref settingChangeCount);
        // The name lookup runs on the thread pool. If it fails, the name stays null but the row is
        // still written, provided Track still accepts rows at that point.
        Task.Run(() =>
        {
            string? name = null;
            try { using var d = AudioDeviceEnumerator.FindWasapiDeviceById(now, flow); name = d?.DeviceFriendlyName; }
            catch (Exception) { }
            Track(TelemetryEvent.DeviceSelect, role, "WASAPI", name);
        });
    }

    static string PageId(Type t)
    {
        // Only three page types get their own id; all others map to "other".
        if (t == typeof(LSSS_Wizard)) return "wizard";
        if (t == typeof(LSSS_Login)) return "login";
        if (t == typeof(LSSS_Room)) return "room";
        return "other";
    }

    /// <summary>バッファの記録を未送信ファイルへ書き出す。</summary>
    private static void PersistNow(int lockTimeoutMs = -1)
    {
        // The default of -1 waits without limit. OnProcessExit passes 500 ms. If the lock is not
        // acquired, the rows stay in the buffer.
        if (store is not { } s || !enabled) return;
        if (!s.FileLock.Wait(lockTimeoutMs)) return;
        try
        {
            lock (drainScratch)
            {
                drainScratch.Clear();
                buffer.DrainTo(drainScratch);
                // Append returns a count of dropped rows. It is added to the buffer's tally, which
                // UploadAsync takes with the next send.
                var dropped = s.Append(drainScratch, in header);
                buffer.AddDropped(dropped);
                drainScratch.Clear();
            }
        }
        catch (Exception ex) { AppLog.Warn("Telemetry", "persist failed", ex); }
        finally { s.FileLock.Release(); }
    }

    static async Task UploadAsync(CancellationToken ct)
    {
        if (store is not { } s || api is not { } c || !enabled) return;
        // Claims the upload flag. The finally block resets it to 0 even if the send throws.
        if (Interlocked.Exchange(ref uploading, 1) != 0) return;
        try
        {
            // Persists first so that rows still in memory are in the file before the send.
            PersistNow();
            // Device information is included when there is no verified session or the stored JWT
            // is empty.
            var includeDevice = !c.HasVerifiedSession || string.IsNullOrEmpty(c.Store.Jwt);
            var dropped = buffer.TakeDropped();
            await s.UploadAsync(
                installId,
                includeDevice, dropped,
                c.PostTelemetryAsync,
                ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { AppLog.Warn("Telemetry", "upload failed", ex); }
        finally { Volatile.Write(ref uploading, 0); }
    }

    /// <summary>終了直前にセッションを閉じ、時間内で送信を試みる。</summary>
    public static void FlushOnClose(TimeSpan timeout)
    {
        if (!enabled || store is null) return;
        // Closes the session first so the SessionEnd row is part of this upload. If another upload
        // is already running, UploadAsync returns at once and the row waits for a later persist.
        EndSession();
        try
        {
            using var cts = new CancellationTokenSource(timeout);
            // The token and the Wait share the same timeout, so closing is held up for at most
            // about that long.
            Task.Run(() => UploadAsync(cts.Token)).Wait(timeout);
        }
        catch (Exception ex) { AppLog.Warn("Telemetry", "flush on close failed", ex); }
    }

    static void OnProcessExit()
    {
        if (!enabled) return;
        // EndSession has no effect if FlushOnClose already ran it. The timers are disposed so that
        // no new ticks start before the final persist.
        EndSession();
        persistTimer?.Dispose();
        uploadTimer?.Dispose();
        PersistNow(500);
    }

    /// <summary>セッション終了の記録（一度だけ）。</summary>
    static void EndSession()
    {
        // Runs only once. The later rows use Add directly, because Track would now refuse them.
        if (Interlocked.Exchange(ref sessionEnded, 1) != 0) return;
        // An open wizard step is closed with "app_close" before the SessionEnd row.
        if (wizardStep != 0)
        {
            var s = wizardStep; wizardStep = 0;
            Add(TelemetryEvent.WizardExit, "app_close", null, null, null, null, s,
                double.NaN, double.NaN, double.NaN, double.NaN, double.NaN,
                double.NaN, double.NaN, double.NaN, double.NaN, double.NaN,
                double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, null, null);
        }
        // n0 is the total session length in milliseconds.
        Add(TelemetryEvent.SessionEnd, n0: Stopwatch.GetElapsedTime(startTimestamp).TotalMilliseconds);
    }

    // ── インストールID ──
    static string InstallIdPath => Path.Combine(AppSetting.CurrentSettingDir, "telemetry.id");

    /// <summary>
    /// The order must match indices 0 to 9 of SnapshotSettings. Adding a setting means changing
    /// both lists and shifting the Device constants.
    /// </summary>
    static readonly string[] SettingKeys =
        { "mon_backend", "bc_backend", "buffer_preset", "send_channels",
          "sync_mode", "monitor_sync_mode", "ui_detail", "theme", "bc_rtmp_svc", "buffer_auto_extra" };

    static string LoadOrCreateInstallId()
    {
        var path = InstallIdPath;
        try
        {
            // An existing file is reused only if its trimmed content is 32 lowercase hex
            // characters. Otherwise a new id replaces it.
            if (File.Exists(path))
            {
                var v = File.ReadAllText(path).Trim();
                if (IsHex32(v)) return v;
            }

            var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, id);
            return id;
        }
        catch (Exception ex)
        {
            // On any IO failure, a random id is used for this run only and is not saved.
            AppLog.Warn("Telemetry", "install id unavailable", ex);
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        }
    }

    static bool IsHex32(string s)
    {
        // Uppercase hex is rejected. This matches ids written with ToLowerInvariant.
        if (s.Length != 32) return false;
        foreach (var c in s)
            if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
        return true;
    }

    /// <summary>
    /// The version is cut at the first '+' and then to 32 characters. A version with any other
    /// character, or one that ends up empty, becomes "unknown". For example, "1.2.3+abc" gives
    /// "1.2.3" and "1.2 beta" gives "unknown".
    /// </summary>
    static string SanitizeVersion(string v)
    {
        var plus = v.IndexOf('+');
        if (plus >= 0) v = v[..plus];
        if (v.Length > 32) v = v[..32];
        foreach (var c in v)
            if (!(char.IsAsciiLetterOrDigit(c) || c == '+' || c == '.' || c == '-' || c == '_'))
                return "unknown";
        return v.Length == 0 ? "unknown" : v;
    }

    /// <summary>
    /// Holds per-window values recorded at open and read once at close.
    /// </summary>
    sealed class WindowStamp
    {
        public long Start;
        public int Changes;
        public string Id = "";
    }
}
