/*
 * Decides which VST stem sessions are written by the native audio core instead of C#, and keeps
 * that assignment tied to the core's current generation. Reconcile, usually queued through
 * RequestReconcile, runs under one lock. It first drops all lanes when native use is off or the
 * generation has changed. It then detaches sessions whose tap vanished or whose source changed,
 * re-resolves member peers, and attaches new sessions to free lanes after stopping C# writers. The
 * owned map is pushed to VstStemTap.SetNativeOwned after each change so the tap knows which
 * sessions the native side writes. Failed attaches wait RetryAfterFailureMs before being tried
 * again.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using PribeZa.NativeBridge;

namespace PribeZa.VstBridge;

/// <summary>
/// VST ステム（cue・MyTrack・部屋メンバー）をネイティブのオーディオコアの lane へ渡す。
///
/// 帰属はセッション単位で 1 本。リング名は session_id から作る。
/// コアの世代が変わったら帰属は捨てて結び直す。
///
/// フォールバック規約: つなげなかったセッションは C# 側へ戻し、一定時間後に再試行する。
/// </summary>
public static class NativeVstStems
{
    private const int RetryAfterFailureMs = 5000;
    private const int WriterIdleTimeoutMs = 500;
    /// <summary>
    /// Lanes are indexes 0 to 23, and FreeLane returns the lowest one not in use.
    /// </summary>
    private const int MaxStemLanes = 24;

    private const int GameTrackId = 1;
    private const int MyTrackId = 2;

    /// <summary>
    /// Source codes passed to the core on attach; SourceNone marks a track that is never attached.
    /// </summary>
    private const int SourceNone = 0;
    private const int SourceCue = 1;
    private const int SourceMember = 2;
    private const int SourceMyTrack = 3;

    private static readonly object gate = new object();
    /// <summary>
    /// One native lane binding: Lane and Source are fixed at attach, while Track and PeerIndex
    /// change when a member lane's peer is re-resolved.
    /// </summary>
    private sealed class Owned
    {
        public Owned(VstBridgeSession session, int lane, int source, int track, int peerIndex)
        {
            Session = session;
            Lane = lane;
            Source = source;
            Track = track;
            PeerIndex = peerIndex;
        }

        public VstBridgeSession Session { get; }
        public int Lane { get; }
        public int Source { get; }
        public int Track { get; set; }
        public int PeerIndex { get; set; }
    }

    private static readonly Dictionary<VstBridgeSession, Owned> owned = new();
    /// <summary>
    /// Per session, the earliest TickCount64 at which an attach may be retried; entries for
    /// sessions no longer in the tap are removed at the end of each reconcile.
    /// </summary>
    private static readonly Dictionary<VstBridgeSession, long> retryAfterMs = new();
    /// <summary>
    /// Generation of the core that the owned lanes belong to, or -1 for none.
    /// </summary>
    private static int ownedGeneration = -1;
    /// <summary>
    /// Kept with lastMicReverb so the reverb settings are sent again when a new core generation
    /// appears.
    /// </summary>
    private static int lastMicReverbGeneration = -1;

    public static int OwnedCount { get { lock (gate) return owned.Count; } }

    public static int LaneOf(VstBridgeSession session)
    {
        lock (gate) return owned.TryGetValue(session, out var o) ? o.Lane : -1;
    }

    public static (bool connected, long framesWritten, long sourceBlocks, long silentBlocks, long underruns) DiagnosticsOf(VstBridgeSession session)
    {
        if (!TryGetDiagnostics(session, out _, out var d)) return (false, 0, 0, 0, 0);
        return (d.Attached != 0, d.FramesWritten, d.SourceBlocks, d.SilentBlocks, d.Underruns);
    }

    /// <summary>
    /// Succeeds only when the session owns a lane, a manager exists, the core returns diagnostics
    /// for that lane, and the lane reports itself attached.
    /// </summary>
    internal static bool TryGetDiagnostics(VstBridgeSession session, out int lane,
        out NativeAudioCoreInterop.SsVstStemDiagnostics diag)
    {
        lane = LaneOf(session);
        diag = default;
        var manager = AsioManager.InstanceOrNull;
        return lane >= 0 && manager is not null && manager.TryGetNativeVstStemDiagnostics(lane, out diag)
            && diag.Attached != 0;
    }

    private static int reconcilePending;

    /// <summary>
    /// ロックを取る作業をスレッドプールに逃がし、重ねて発火しても畳む。
    /// </summary>
    public static void RequestReconcile(string reason)
    {
        // Only the first caller while a run is pending queues work; later callers return at once.
        if (Interlocked.Exchange(ref reconcilePending, 1) == 1) return;
        ThreadPool.QueueUserWorkItem(static r =>
        {
            // The flag is cleared before running, so a request arriving during Reconcile queues
            // another run and is not lost.
            Volatile.Write(ref reconcilePending, 0);
            try { Reconcile(); }
            catch (Exception ex) { AppLog.Warn("VstBridge", $"ネイティブのステムの見直しに失敗 ({r})", ex); }
        }, reason, preferLocal: false);
    }

    /// <summary>
    /// 毎回コアへ流さず、実状態を読んで差分だけ動かす。
    /// </summary>
    public static void Reconcile()
    {
        lock (gate) ReconcileLocked();
    }

    public static void ReleaseSession(string sessionId)
    {
        lock (gate)
        {
            Owned? found = null;
            // owned is keyed by session object, so an id lookup is a linear search using ordinal
            // comparison.
            foreach (var o in owned.Values)
                if (string.Equals(o.Session.SessionId, sessionId, System.StringComparison.Ordinal)) { found = o; break; }
            if (found is null) return;

            AsioManager.InstanceOrNull?.DetachNativeVstStem(found.Lane);
            owned.Remove(found.Session);
            VstStemTap.Instance.SetNativeOwned(owned.Keys);
            AppLog.Info("VstBridge", $"ステムをネイティブから外しました (MIX へ): session={Short(sessionId)} lane={found.Lane}");
        }
    }

    /// <summary>
    /// ネイティブモニターが落ちた: そのプロセスのコアが持っていた lane は消え、
    /// 新しいコアは空から始める。帰属は世代に結びつくので再接続時に捨てられるが、
    /// ホスト側の記録はこちらから消しておく（次の Reconcile が新規として結び直す）。
    /// </summary>
    public static void OnNativeStopped()
    {
        lock (gate)
        {
            // Setting -1 makes the next Reconcile see a generation mismatch, and clearing
            // lastMicReverb forces the reverb settings to be resent.
            ownedGeneration = -1;
            lastMicReverb = null;
            if (owned.Count == 0) return;
            owned.Clear();
            VstStemTap.Instance.SetNativeOwned(Array.Empty<VstBridgeSession>());
            AppLog.Info("VstBridge", "ネイティブのモニターの停止でステムを C# へ戻しました");
        }
    }

    private static void ReconcileLocked()
    {
        var manager = AsioManager.InstanceOrNull;
        var settings = AppSetting.Instance;
        var nativeActive = manager is not null && manager.IsNativeVstActive;
        // Native writing needs an active native core, VST monitor mode and the setting enabled.
        var canNative = nativeActive
            && AudioEngine.Instance.IsMonitorVst && settings.asioSetting.useNativeVstStems;
        var generation = manager?.NativeVstGeneration ?? -1;

        // All bindings are dropped when native writing is off or the core generation differs from
        // the one they were made on.
        if (owned.Count > 0 && (!canNative || generation != ownedGeneration))
        {
            // コアが作り直されたらコア側の lane はもう無い——外すだけ。
            if (nativeActive && generation == ownedGeneration)
                foreach (var o in owned.Values) manager!.DetachNativeVstStem(o.Lane);
            owned.Clear();
            VstStemTap.Instance.SetNativeOwned(Array.Empty<VstBridgeSession>());
        }
        // A new generation has no reverb state, so the next block resends it.
        if (generation != ownedGeneration) lastMicReverb = null;
        ownedGeneration = generation;

        if (!canNative) return;
        var stems = VstStemTap.Instance.StemSessionsSnapshot;
        // Nothing to attach and nothing to detach or re-resolve.
        if (stems.Length == 0 && owned.Count == 0) return;
        var slotSnapshot = VstStemTap.Instance.GetMemberSlotSnapshot();

        // 取りやめ（タップの消失・ソースの変化）。
        var live = new HashSet<VstBridgeSession>(stems);
        List<Owned>? gone = null;
        foreach (var o in owned.Values)
        {
            // A binding survives only while the tap still lists the session and its track maps to
            // the same source; a track changing from MyTrack to a member track changes the source
            // from 3 to 2 and detaches it.
            if (live.Contains(o.Session) && SourceOf(o.Session.Track) == o.Source) continue;
            (gone ??= new List<Owned>()).Add(o);
        }
        if (gone is not null)
        {
            foreach (var o in gone)
            {
                manager!.DetachNativeVstStem(o.Lane);
                owned.Remove(o.Session);
                AppLog.Info("VstBridge", $"ステムをネイティブから外しました: session={Short(o.Session.SessionId)} lane={o.Lane}");
            }
            VstStemTap.Instance.SetNativeOwned(owned.Keys);
        }

        // 部屋メンバー lane のピアは毎回解決し直す（入室・退室・スロットの入れ替わりを反映）。
        foreach (var o in owned.Values)
        {
            if (o.Source != SourceMember) continue;
            var track = o.Session.Track;
            var peer = ResolvePeer(track, slotSnapshot);
            // Skips the core call when neither the peer nor the track changed.
            if (peer == o.PeerIndex && track == o.Track) continue;
            // If the core refuses, the old values stay, so the next reconcile compares and tries
            // again.
            if (manager!.SetNativeVstStemPeer(o.Lane, peer))
            {
                o.PeerIndex = peer;
                o.Track = track;
            }
        }

        var batMode = manager!.IsNativeMonitorBgmActive;
        var now = Environment.TickCount64;
        foreach (var session in stems)
        {
            if (owned.ContainsKey(session)) continue;
            var track = session.Track;
            var source = SourceOf(track);
            if (source == SourceNone) continue; // 未接続入力（安全側）
            // Without the native monitor BGM path only cue stems are attached; MyTrack and member
            // stems stay in C#.
            if (source != SourceCue && !batMode) continue;
            var peer = source == SourceMember ? ResolvePeer(track, slotSnapshot) : -1;
            if (source == SourceMember && peer < 0) continue; // ピア不確定
            if (retryAfterMs.TryGetValue(session, out var retryAt) && now < retryAt) continue;

            var format = session.GetStemRingFormat();
            if (format is null) continue; // リング未作成・消失
            var freeLane = FreeLane();
            // With no lane free, no remaining session can attach, so the loop stops.
            if (freeLane < 0) break; // 空き lane なし

            // C# 側の書き込みを止めてから lane を渡す
            VstStemTap.Instance.SetNativeOwned(new List<VstBridgeSession>(owned.Keys) { session });
            if (!VstStemTap.Instance.WaitForWritersIdle(WriterIdleTimeoutMs))
            {
                VstStemTap.Instance.SetNativeOwned(owned.Keys);
                // Example: a failure at now = 100000 blocks attach attempts until 105000.
                retryAfterMs[session] = now + RetryAfterFailureMs;
                AppLog.Warn("VstBridge", $"ステムをネイティブへ渡せません (C# の書き込みが終わらない): session={Short(session.SessionId)}");
                continue;
            }

            // The lane reads the session's app-to-VST ring, whose name is built from the session
            // id.
            var laneName = SharedMemoryAudioRing.BuildMapName(session.SessionId, SharedMemoryAudioRing.Direction.AppToVst);
            var attached = manager!.AttachNativeVstStem(
                freeLane,
                source,
                peer,
                laneName,
                (int)format.Value.sampleRate,
                (int)format.Value.channels,
                out var coreGen,
                out var reason);
            // coreGen is checked against the generation read at the start, because the core may
            // have been rebuilt during the writer wait.
            if (attached && coreGen != generation)
            {
                // 待ち・結線の間にコアが作り直された: 旧世代の lane を残さない
                manager!.DetachNativeVstStem(freeLane);
                attached = false;
                reason = "見直しの途中でコアが作り直された";
            }
            if (attached)
            {
                owned[session] = new Owned(session, freeLane, source, track, peer);
                retryAfterMs.Remove(session);
                AppLog.Info("VstBridge", $"ステムをネイティブで書きます: session={Short(session.SessionId)} track={VstTrack.GetName(track)} " +
                    $"lane={freeLane} peer={peer} {format.Value.sampleRate}Hz/{format.Value.channels}ch");
            }
            else
            {
                VstStemTap.Instance.SetNativeOwned(owned.Keys);
                retryAfterMs[session] = now + RetryAfterFailureMs;
                AppLog.Warn("VstBridge", $"ステムをネイティブにつなげません: session={Short(session.SessionId)} {reason}");
            }
        }

        // Drops retry timers for sessions the tap no longer lists, so the map does not grow with
        // ended sessions.
        if (retryAfterMs.Count > 0)
        {
            List<VstBridgeSession>? stale = null;
            foreach (var key in retryAfterMs.Keys)
                if (!live.Contains(key)) (stale ??= new List<VstBridgeSession>()).Add(key);
            if (stale is not null) foreach (var key in stale) retryAfterMs.Remove(key);
        }

        // マイクステムの残響設定（変化時とコアの作り直し時だけ送る）
        var setting = settings;
        var (rvbOn, din, rfloor, wet, decay, width) = VstStemTap.MicStemReverbParams(setting);
        var desired = (rvbOn, din, rfloor, wet, decay, width);
        // lastMicReverb starts as null, so the first pass always sends; later passes send only on
        // a change or a new generation.
        if (lastMicReverb != desired || lastMicReverbGeneration != generation)
        {
            manager!.SetNativeVstMicStemReverb(rvbOn, din, rfloor, wet, decay, width);
            lastMicReverb = desired;
            lastMicReverbGeneration = generation;
        }
    }

    private static (bool on, float din, float rfloor, float wet, float decay, float width)? lastMicReverb;

    private static int SourceOf(int track)
    {
        if (track == GameTrackId) return SourceCue;
        if (track == MyTrackId) return SourceMyTrack;
        if (VstTrack.IsMember(track)) return SourceMember;
        return SourceNone;
    }

    /// <summary>
    /// 部屋メンバー lane のピア番号。スロットからメンバーの GUID を引き、
    /// クライアントのピア番号へ変換する。いずれか不確定なら -1。
    /// </summary>
    private static int ResolvePeer(int track, Dictionary<string, int> slotSnapshot)
    {
        if (!VstTrack.IsMember(track)) return -1;
        var slot = VstTrack.MemberSlotOf(track);
        string? guid = null;
        foreach (var kv in slotSnapshot)
        {
            // Reverse lookup from slot to GUID; the first entry with a matching slot wins.
            if (kv.Value == slot) { guid = kv.Key; break; }
        }
        if (guid is null) return -1;

        var rabbitHole = SessionManager.Instance.Client;
        if (rabbitHole is null || !rabbitHole.TryGetNativePeerIndex(guid, out var index)) return -1;
        // Peer indexes outside 0 to 15 are treated as unresolved.
        if (index < 0 || index >= 16) return -1;
        return index;
    }

    private static int FreeLane()
    {
        // Marks the lanes held by owned sessions and ignores out-of-range lane values.
        Span<bool> used = stackalloc bool[MaxStemLanes];
        foreach (var o in owned.Values)
            if (o.Lane >= 0 && o.Lane < used.Length) used[o.Lane] = true;
        for (var i = 0; i < used.Length; i++)
            if (!used[i]) return i;
        return -1;
    }

    /// <summary>
    /// Uses the first 8 characters of the session id for logs; shorter ids are used whole.
    /// </summary>
    private static string Short(string sessionId) => sessionId[..Math.Min(8, sessionId.Length)];
}
