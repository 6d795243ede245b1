/*
 * Manages the VST3 bridge sessions that arrive over a named pipe. Pipe server events add and
 * remove sessions, and Hello and track-change events re-run role selection. That selection picks
 * the earliest-connected MIX track that has sent Hello as the primary session, and hands the other
 * Hello'd protocol v2+ tracks to VstStemTap as stem lanes. After Start, a one-second timer checks
 * DAW link health from the primary session's ring write position, shows toasts on link
 * transitions, and pushes track status with member slots to each v2+ session. The primary id is
 * guarded by audioSessionLock, the link monitor by dawLinkLock, and the dry-through flag is
 * volatile.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using MessagePack;

using Logger = PribeZa.AppLog;
using static PribeZa.VstBridge.VstBridgeProtocol;

namespace PribeZa.VstBridge;

/// <summary>
/// VST3 セッション群のライフサイクルを束ねる singleton。
/// 名前付きパイプサーバーを起動して DAW からの VST3 接続を受け入れ、
/// 最初に接続した MIX トラックを「運転席」とし、それ以外のトラックをステムレーンとして扱う。
/// </summary>
public sealed class VstBridgeService : IAsyncDisposable
{
    private static VstBridgeService? instance;
    /// <summary>
    /// Created on first access of Instance; the static DawReturnCarriesDryVoiceNow and DawLinkNow
    /// read the field directly, so they return defaults instead of creating the service.
    /// </summary>
    public static VstBridgeService Instance => instance ??= new VstBridgeService();

    /// <summary>接続済みセッション。Hello 済みの MIX トラックから接続順で運転席を選ぶ。</summary>
    private readonly ConcurrentDictionary<string, VstBridgeSession> sessions = new();
    /// <summary>
    /// Guards only primaryAudioSessionId; the sessions dictionary is concurrent on its own, so
    /// readers copy the id under the lock and look the session up outside it.
    /// </summary>
    private readonly object audioSessionLock = new();
    private string? primaryAudioSessionId;

    /// <summary>運転席が <c>PluginDryThrough</c> を返している間 true。Dry Through が ON のあいだは、
    /// DAW へ返す音から自分の声を外す (DAW で鳴っている自分の声と二重にならない)。
    /// <see cref="RefreshPrimaryDryThrough"/> が更新する。<c>volatile</c>: 別スレッドから読まれるため。</summary>
    private volatile bool primaryDryThroughReturn;

    private readonly VstControlPipeServer pipeServer = new();
    /// <summary>
    /// Null until Start; the ??= there keeps a repeated Start from creating a second timer, and
    /// StopAsync nulls it so a later Start creates a fresh one.
    /// </summary>
    private System.Threading.Timer? trackStatusTimer;

    // ---- DAW リンク監視 ----------------------------------
    // トースト / ログはトラック状態タイマーのポーリングから出す。
    private readonly object dawLinkLock = new();
    /// <summary>
    /// Updated on the timer thread and read by GetDawLinkSnapshot, so every access goes through
    /// dawLinkLock.
    /// </summary>
    private readonly DawLinkMonitor dawLink = new();

    private VstBridgeService()
    {
        pipeServer.SessionAccepted += OnSessionAccepted;
        pipeServer.SessionEnded += OnSessionEnded;
    }

    public bool IsRunning => pipeServer.IsRunning;
    public int SessionCount => sessions.Count;
    /// <summary>
    /// Copies the values at call time, so callers can enumerate while sessions are added or
    /// removed.
    /// </summary>
    public VstBridgeSession[] SessionsSnapshot => [.. sessions.Values];
    public string? PrimaryAudioSessionId
    {
        get { lock (audioSessionLock) return primaryAudioSessionId; }
    }

    /// <summary>運転席の Dry Through が ON で、かつ VST モニター中なら true。
    /// このとき DAW 側に自分の声が既にあるので、DAW へ返す音に自分の声を足さない。</summary>
    public bool DawReturnCarriesDryVoice =>
        primaryDryThroughReturn && AudioEngine.Instance.IsMonitorVst;

    // インスタンスが無い間は false。
    public static bool DawReturnCarriesDryVoiceNow => instance?.DawReturnCarriesDryVoice ?? false;

    /// <summary>パイプサーバーとトラック状態タイマー (1 秒周期) を起動する。</summary>
    public void Start()
    {
        pipeServer.Start();
        // First tick comes one second after Start, then every second.
        trackStatusTimer ??= new System.Threading.Timer(_ => OnTimerTick(), null, 1000, 1000);
    }

    /// <summary>DAW リンク状態の現在値を返す。</summary>
    public DawLinkSnapshot GetDawLinkSnapshot()
    {
        // Both ages use this one timestamp; a negative stored time means the event never happened
        // and yields null, e.g. lost at 5000 with now 8000 gives LastLostAgeMs 3000.
        var now = Environment.TickCount64;
        lock (dawLinkLock)
        {
            return new DawLinkSnapshot(
                State: dawLink.State,
                Reason: dawLink.Reason,
                LostCount: dawLink.LostCount,
                LastLostAgeMs: dawLink.LastLostAtMs < 0 ? null : now - dawLink.LastLostAtMs,
                LastLostReason: dawLink.LastLostReason,
                LastRecoveredAgeMs: dawLink.LastRecoveredAtMs < 0 ? null : now - dawLink.LastRecoveredAtMs,
                StalledMs: dawLink.StalledMs);
        }
    }

    public static DawLinkSnapshot? DawLinkNow => instance?.GetDawLinkSnapshot();

    /// <summary>トラック状態タイマー (1 秒周期) から呼ぶ。DAW リンクを評価し、トラック状態を配る。</summary>
    private void OnTimerTick()
    {
        // A failure here is swallowed so the track status push below still runs on this tick.
        try { EvaluateDawLink(); }
        catch (Exception) { }
        PushTrackStatusSafe(); // ここから OnTimerTick は投げない (System.Threading.Timer に乗るため)
    }

    private void EvaluateDawLink()
    {
        var dawDelivering = AudioEngine.Instance.IsMonitorVst;

        ulong? writeFrame = null;
        string? primaryId;
        // If the primary session is removed between this copy and the lookup, TryGetValue fails
        // and writeFrame stays null.
        lock (audioSessionLock) primaryId = primaryAudioSessionId;
        if (primaryId != null &&
            sessions.TryGetValue(primaryId, out var s))
        {
            // 運転席の VstToApp リングの書き込み位置で到達を判定する。
            writeFrame = s.VstToAppRingSnapshot?.WriteFrame;
        }

        DawLinkTransition transition;
        DawLinkLossReason lostReason;
        lock (dawLinkLock)
        {
            // The loss reason is read in the same lock as the update, so the toast text matches
            // the transition it reports.
            transition = dawLink.Update(dawDelivering, writeFrame, Environment.TickCount64);
            lostReason = dawLink.LastLostReason;
        }

        // Transitions other than these three produce no log or toast.
        switch (transition)
        {
            case DawLinkTransition.Connected:
                Logger.Info("VstBridge", "DAW から音声が届きました");
                break;

            case DawLinkTransition.Lost:
                Logger.Warn("VstBridge", $"DAW との接続が切れました ({DawLinkText.ReasonName(lostReason)})");
                ShowToastSafe(
                    $"DAW との接続が切れました。{DawLinkText.Cause(lostReason)}" +
                    "この間、マイクの声は相手に届かず、相手の声や BGM も DAW に返りません。",
                    ToastLevel.Warning, 12000);
                break;

            case DawLinkTransition.Recovered:
                Logger.Info("VstBridge", "DAW との接続が戻りました");
                ShowToastSafe("DAW との接続が戻りました。", ToastLevel.Success, 4200);
                break;
        }
    }

    private static void ShowToastSafe(string message, ToastLevel level, int durationMs)
    {
        // Toast errors are swallowed so the timer tick or switch refresh that called this carries
        // on.
        try { Toast.Show(message, level, App.MainWindow, durationMs); }
        catch (Exception) { }
    }

    public Task StopAsync()
    {
        // The timer is stopped first, then the primary id, dry flag, sessions and stem lanes are
        // cleared, and only then is the pipe server stopped.
        trackStatusTimer?.Dispose();
        trackStatusTimer = null;
        lock (audioSessionLock) primaryAudioSessionId = null;
        primaryDryThroughReturn = false;
        sessions.Clear();
        // ステムレーンも外す。
        VstStemTap.Instance.SyncLanes(Array.Empty<VstBridgeSession>());
        return pipeServer.StopAsync();
    }

    /// <summary>VST モニター中で、運転席セッションから音声リングが届いているか。</summary>
    public bool IsPrimaryAudioStreaming
    {
        get
        {
            // VST モニターでなければ運転中ではない。
            if (!AudioEngine.Instance.IsMonitorVst) return false;
            // Also false while the primary exists but has not produced a ring snapshot.
            string? primaryId; lock (audioSessionLock) primaryId = primaryAudioSessionId;
            return primaryId != null
                && sessions.TryGetValue(primaryId, out var s)
                && s.VstToAppRingSnapshot != null;
        }
    }

    /// <summary>運転席の VST3 セッションが Hello で伝えたサンプルレート。
    /// 戻り値 0 は運転席が無いことを意味する。</summary>
    public uint PrimaryDawSampleRate
    {
        get
        {
            string? primaryId; lock (audioSessionLock) primaryId = primaryAudioSessionId;
            // Returns 0 both when there is no primary and when its session has already been
            // removed.
            return primaryId != null && sessions.TryGetValue(primaryId, out var s)
                ? s.HelloSampleRate
                : 0;
        }
    }

    /// <summary>指定セッションが現在の運転席セッションかを返す。</summary>
    public bool IsPrimaryAudioSession(VstBridgeSession session)
    {
        // With no primary the stored id is null, so this is false for every session.
        lock (audioSessionLock) return string.Equals(primaryAudioSessionId, session.SessionId, StringComparison.Ordinal);
    }

    public void ResetMemberSlots() => VstStemTap.Instance.ResetMemberSlots();

    // ─── Session lifecycle ─────────────────────────────────────────────────

    private void OnSessionAccepted(VstBridgeSession session)
    {
        // Hello は別途到着する。
        sessions[session.SessionId] = session;
    }

    private void OnSessionEnded(VstBridgeSession session)
    {
        // The session is removed before re-evaluation so it can no longer be chosen as primary or
        // as a stem lane.
        sessions.TryRemove(session.SessionId, out _);

        // 運転席とレーンを再評価する
        ReevaluateRolesAndLanes($"session ended: {session.SessionId[..8]}");
    }

    internal void OnSessionHello(VstBridgeSession session)
    {
        ReevaluateRolesAndLanes($"hello: {session.SessionId[..8]} track={VstTrack.GetName(session.Track)} v{session.HelloProtocolVersion}");
    }

    internal void OnSessionTrackChanged(VstBridgeSession session)
    {
        ReevaluateRolesAndLanes($"track select: {session.SessionId[..8]} → {VstTrack.GetName(session.Track)}");
    }

    internal void OnSessionSwitchesChanged(VstBridgeSession session)
    {
        RefreshPrimaryDryThrough();
    }

    /// <summary>運転席の Dry Through スイッチの状態を反映する。ON になったら DAW へ返す音から
    /// 自分の声を外し、VST モニター中ならトーストで知らせる。</summary>
    private void RefreshPrimaryDryThrough()
    {
        string? primaryId;
        lock (audioSessionLock) primaryId = primaryAudioSessionId;
        // Dry is true only when a primary exists, its PluginDryThrough is exactly true, and
        // PluginReturnFromApp is not false; a null return-from-app setting counts as on.
        var dry = primaryId != null &&
            sessions.TryGetValue(primaryId, out var s) &&
            s.PluginDryThrough == true &&
            s.PluginReturnFromApp != false;
        // Re-running with an unchanged state logs nothing and shows no toast.
        if (dry == primaryDryThroughReturn) return;
        primaryDryThroughReturn = dry;
        Logger.Info("VstBridge", dry
            ? "Dry Through が ON のため、DAW へ返す音から自分の声を外します (二重に聞こえるのを防ぐ)"
            : "Dry Through が OFF になったので、DAW へ返す音に自分の声を戻します");
        // The toast appears only when switching on while VST monitoring; switching off is only
        // logged.
        if (dry && AudioEngine.Instance.IsMonitorVst)
        {
            ShowToastSafe(
                "VST プラグインの Dry Through が ON です。DAW で鳴っている自分の声と二重にならないよう、"
                + "SyncueSong から DAW へ返す音から自分の声を外しました。",
                ToastLevel.Warning, 10000);
        }
    }

    /// <summary>Hello 済みで最初に接続した MIX トラックを運転席にし、
    /// MIX 以外のトラックをステムレーンとして同期する。</summary>
    private void ReevaluateRolesAndLanes(string reason)
    {
        string? autoPrimaryId;
        lock (audioSessionLock)
        {
            // With MIX sessions A (ConnectedAt t1, no Hello) and B (t2 > t1, Hello'd), B becomes
            // primary; once A sends Hello it takes over.
            autoPrimaryId = sessions.Values
                .Where(s => s.HasHello && s.IsMixTrack)
                .OrderBy(s => s.ConnectedAt)
                .FirstOrDefault()?.SessionId;
            if (!string.Equals(primaryAudioSessionId, autoPrimaryId, StringComparison.Ordinal))
                primaryAudioSessionId = autoPrimaryId;
        }

        // MIX 以外のトラックを接続順にステムレーンとして渡す。
        var stemLanes = sessions.Values
            .Where(s => s.HasHello && !s.IsMixTrack
                && s.HelloProtocolVersion >= 2)
            .OrderBy(s => s.ConnectedAt)
            .ToArray();
        VstStemTap.Instance.SyncLanes(stemLanes);

        // native 側のステムにも再調整を求める
        NativeVstStems.RequestReconcile(reason);
        // Runs last because the primary may have just changed.
        RefreshPrimaryDryThrough();
    }

    private void PushTrackStatusSafe()
    {
        try { PushTrackStatus(); }
        catch (Exception) { }
    }

    /// <summary>各セッションへトラック状態を 1 秒ごとに配る。</summary>
    private void PushTrackStatus()
    {
        // With no sessions, member slots, mic DSP, native reconcile and voice changer setup are
        // all skipped for this tick.
        if (sessions.IsEmpty) return;

        // 入室中の相手をメンバースロットに割り当てる。
        var joinedNames = new HashSet<string>(StringComparer.Ordinal);
        // Collects other members' names, skipping self and empty names; joinedNames also marks
        // which slots are currently joined below.
        try
        {
            var connections = SessionManager.Instance.Client.GetConnections();
            var joinedConnectionNames = new List<string>(connections.Length);
            foreach (var connection in connections)
            {
                if (connection.IsMe || string.IsNullOrEmpty(connection.UserName)) continue;
                joinedConnectionNames.Add(connection.UserName);
                joinedNames.Add(connection.UserName);
            }
            // Slots are only ensured when at least one other member is present.
            if (joinedConnectionNames.Count > 0)
                VstStemTap.Instance.EnsureMemberSlots(CollectionsMarshal.AsSpan(joinedConnectionNames));
        }
        catch
        {
            // TrackStatus は接続が未確定の瞬間も流れる。
        }

        try { VstStemTap.Instance.EnsureMicStemDsp(); }
        catch (Exception) { }

        // 毎周期、native ステムの状態を見直す。
        NativeVstStems.RequestReconcile("1 秒ごとの見直し");

        // VST モニター中で native VST が動いていない間は、アプリ側のボイスチェンジャー設定を反映する。
        try
        {
            // A null AsioManager counts as native VST not active, so the app-side voice changer
            // settings are applied.
            if (AudioEngine.Instance.IsMonitorVst && AsioManager.InstanceOrNull?.IsNativeVstActive != true)
            {
                MicVoiceChanger.Configure(
                    AppSetting.Instance.sessionSetting.micVoiceChanger.ToRuntimeParams(),
                    AudioMixer.SampleRate, 4096);
            }
        }
        catch (Exception) { }

        // Slots numbered 1 or higher are sent in slot order, and members who left stay listed but
        // marked not joined. For example, {a:2, b:1, c:0} with only a joined gives (1,b,false) and
        // (2,a,true), and c is dropped.
        MemberSlotInfo[] slots = [.. VstStemTap.Instance.GetMemberSlotSnapshot()
            .Where(kv => kv.Value >= 1)
            .OrderBy(kv => kv.Value)
            .Select(kv => new MemberSlotInfo(kv.Value, kv.Key, joinedNames.Contains(kv.Key)))];

        bool gated = AudioEngine.Instance.IsMonitorVst;
        string? primaryId; lock (audioSessionLock) primaryId = primaryAudioSessionId;
        bool hasPrimary = primaryId != null;

        foreach (var s in sessions.Values)
        {
            // Sessions without Hello or below protocol version 2 get no status.
            if (!s.HasHello || s.HelloProtocolVersion < 2) continue;
            var isPrimary = string.Equals(s.SessionId, primaryId, StringComparison.Ordinal);
            // MIX は運転席だけ、ほかは運転席がいればアクティブ。
            bool active = s.IsMixTrack ? gated && isPrimary : gated && hasPrimary;
            var payload = new TrackStatusPayload(s.Track, active, hasPrimary, slots, isPrimary, gated);
            // Each send is started without being awaited, so the loop does not wait on any one
            // session.
            s.SendTrackStatusAsync(payload).Forget("VstBridgeService.session.SendTrackStatus");
        }
    }

    /// <summary>
    /// Disposal is the same as StopAsync.
    /// </summary>
    public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);

    /// <summary>DAW リンク状態のスナップショット。</summary>
    public readonly record struct DawLinkSnapshot(
        DawLinkState State,
        DawLinkLossReason Reason,
        int LostCount,
        long? LastLostAgeMs,
        DawLinkLossReason LastLostReason,
        long? LastRecoveredAgeMs,
        long StalledMs);
}
