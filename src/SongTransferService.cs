/*
 * Runs song transfer for the whole app as a single lazily built service. The constructor wires the
 * rate controller, store adapter and endpoint together. It also starts the runtime and queues
 * store initialization on the thread pool. It then arms a periodic sweep, hooks the endpoint into
 * the client and subscribes to room switches. Only after all that does it publish itself through
 * Running. Room entry and exit are serialized under roomGate and forwarded to the receiver, sender
 * and store. Shutdown runs once and leaves Running set, so later calls rely on IsShutDown. The
 * debug entry points keep offers and wants under debugGate and push offers to the sender under
 * OfferDriveGate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using PribeZa.NativeBridge;

namespace PribeZa;

/// <summary>
/// 曲の転送の受け口。アプリに 1 つ立てて、
/// 部屋の送受信(RabbitHoleClient の SongTransfer フック)と置き場 (SharedAudioStore) を
/// 転送口 (SongTransferEndpoint ほか) につないで動かす。
/// 置き場は SharedAudioLocation.Resolve(設定の場所) の下にある。
/// </summary>
internal sealed class SongTransferService
{
    /// <summary>
    /// ExecutionAndPublication runs the constructor once even when several threads call
    /// EnsureStarted together.
    /// </summary>
    private static readonly Lazy<SongTransferService> lazy =
        new(() => new SongTransferService(), LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>
    /// The store is lazy on its own, so CleanStoreAtLaunch can open it before or without the
    /// service.
    /// </summary>
    private static readonly Lazy<SharedAudioStore> sharedStore =
        new(() => new SharedAudioStore(new SharedAudioStoreOptions
        {
            Directory = SharedAudioLocation.Resolve(AppSetting.CurrentSettingDir),
        }), LazyThreadSafetyMode.ExecutionAndPublication);

    private static SongTransferService running;
    private readonly SongTransferRuntime runtime;
    private readonly Timer sweepTimer;
    private int shutDown;

    /// <summary>起動中の置き場 (検査用)。まだ作られていなければ null。</summary>
    internal static SharedAudioStore StoreIfCreated =>
        sharedStore.IsValueCreated ? sharedStore.Value : null;

    /// <summary>起動時に置き場を開いて鍵の状態をログに出す (失敗はログだけ)。
    /// 置き場のフォルダそのものがまだ無いときは、作らずに済ませる。</summary>
    public static void CleanStoreAtLaunch()
    {
        // Runs on the thread pool so launch does not wait on the store. Exceptions are logged,
        // because nothing awaits this task.
        Task.Run(() =>
        {
            try
            {
                // Checks the directory first, so a missing folder is neither created nor causes
                // the store object to be built.
                if (!Directory.Exists(SharedAudioLocation.Resolve(AppSetting.CurrentSettingDir)))
                {
                    return;
                }
                var store = sharedStore.Value;
                store.Initialize();
                if (store.IsOpen)
                {
                    AppLog.Info("SongTransfer", $"起動の掃除: 置き場を開いた (鍵 {store.KeyState})");
                }
            }
            catch (Exception e)
            {
                AppLog.Warn("SongTransfer", "起動の掃除で置き場を開けない (入室のときに開き直す)", e);
            }
        });
    }

    /// <summary>起動中のサービス (無ければ null)。</summary>
    public static SongTransferService Running => Volatile.Read(ref running);

    /// <summary>起動中のサービスの転送口 (サービスが無ければ null)。</summary>
    public static SongTransferEndpoint RunningEndpoint => Running?.Endpoint;

    /// <summary>送る音声ストリームの種類 (control の PROBE 応答の cap)。</summary>
    public static byte ProbeCapabilities
    {
        get
        {
            // The result is one of two fixed values, depending on whether a running service exists
            // and has not been shut down.
            var service = Running;
            return service is null || service.IsShutDown
                ? (byte)55
                : (byte)63;
        }
    }

    /// <summary>起動中のサービスを返す (無ければ作って動かす)。</summary>
    public static SongTransferService EnsureStarted() => lazy.Value;

    public SharedAudioStore Store { get; }

    public SongTransferEndpoint Endpoint { get; }

    /// <summary>送りの量の調整。</summary>
    public SongTransferRateController Rate { get; }

    /// <summary>転送口から置き場を使うためのアダプタ。</summary>
    public SongTransferStoreAdapter StoreAdapter { get; }

    public bool IsShutDown => Volatile.Read(ref shutDown) != 0;

    /// <summary>置き場が開けているか。</summary>
    public bool StoreReady => storeReady;

    /// <summary>置き場を開けなかった理由 (無ければ null)。</summary>
    public string StoreInitError => storeInitError;

    private volatile string storeInitError;
    private volatile bool storeReady;
    private int initRunning;
    private string enteredRoomKey;
    private readonly object roomGate = new();

    private readonly object debugGate = new();
    private readonly List<SongTransferOffer> debugOffers = new();
    private readonly List<SongTransferWant> debugWants = new();
    internal readonly object OfferDriveGate = new();

    /// <summary>デバッグ入口が曲を渡しているか。</summary>
    public bool DebugOfferActive => debugOfferActive;
    private volatile bool debugOfferActive;

    private SongTransferService()
    {
        Store = sharedStore.Value;
        Rate = new SongTransferRateController(
            new RabbitHoleAudioSource(() => SessionManager.Instance.Client),
            SongTransferOptions.Default.MaxLanes,
            1_000_000L);
        StoreAdapter = new SongTransferStoreAdapter(Store, null);
        Endpoint = new SongTransferEndpoint(
            new RabbitHoleLink(() => SessionManager.Instance.Client),
            StoreAdapter,
            null,
            Rate);     // 送りの量を見る先 (送りと受け取りで 1 つ)
        // The runtime is started before the endpoint is handed to the client below.
        runtime = new SongTransferRuntime(Endpoint, () => AudioPacket.NowUs, 30000, 2000);
        runtime.Start();

        // 置き場を開く試しは別スレッドで行う (送受信の立ち上げを待たせない)。
        Task.Run(InitializeStore);

        // The first sweep fires one SweepInterval after construction, not immediately.
        sweepTimer = new Timer(
            _ => SweepStore(),
            null,
            SharedAudioLimits.SweepInterval,
            SharedAudioLimits.SweepInterval);

        AppDomain.CurrentDomain.ProcessExit += (_, _) => Shutdown("process-exit");

        // Incoming transfer traffic is routed to this endpoint from here on. Shutdown detaches it
        // only if it is still this one.
        SessionManager.Instance.Client.SongTransfer = Endpoint;
        var room = SessionManager.Instance.CloudRoom;
        room.OnRoomSwitchLeaving += OnRoomLeft;
        room.OnRoomSwitchEntered += OnRoomEntered;
        // Published last, so Running never returns a half-built service.
        Volatile.Write(ref running, this);
        var c = SessionManager.Instance.Client;
        AppLog.Info("SongTransfer",
            "曲の転送を動かした (置き場 SharedAudio、速さの調整 " +
            (c.TransferReceiveTimeAtSocket ? "有効" : $"無効 ({Rate.FixedBps / 1000}kbps 固定。受けた時刻を取れない DLL)") +
            "、受けた時刻 " + c.TransferRxClockName + ")");
    }

    private void InitializeStore()
    {
        // Another attempt already running (the startup task or a sweep) makes this call return at
        // once instead of waiting.
        if (Interlocked.Exchange(ref initRunning, 1) != 0)
        {
            return; // 試しはもう走っている
        }
        try
        {
            Store.Initialize();
            // If Initialize returns without opening the store, storeReady stays false and
            // storeInitError keeps its previous value. The error is cleared only after a
            // successful open.
            storeReady = Store.IsOpen;
            if (!storeReady)
            {
                return;
            }
            storeInitError = null;
            AppLog.Info("SongTransfer", $"置き場を開いた (鍵 {Store.KeyState})");
        }
        catch (Exception e)
        {
            storeInitError = e.GetType().Name + ": " + e.Message;
            AppLog.Warn("SongTransfer", "置き場を開けない (受け取りは断る。見回りで開き直す)", e);
        }
        finally
        {
            // Clearing the flag in finally lets a later sweep retry even after an exception.
            Volatile.Write(ref initRunning, 0);
        }
    }

    /// <summary>見回り。置き場がまだ開いていなければ開き直し、開いていれば掃除する。</summary>
    private void SweepStore()
    {
        // A timer callback already queued can still run after Shutdown disposes the timer, so it
        // checks the flag itself.
        if (IsShutDown)
        {
            return;
        }
        try
        {
            if (!storeReady)
            {
                // When the store did not open, a sweep retries opening it instead of cleaning.
                InitializeStore(); // 置き場がまだ開いていないときの見回りで開けるか
                if (!storeReady)
                {
                    return;
                }
            }
            int removed = Store.Sweep();
            if (removed > 0)
            {
                AppLog.Info("SongTransfer", $"置き場の見回りで {removed} 曲を消した");
            }
        }
        catch (Exception e)
        {
            AppLog.Warn("SongTransfer", "置き場の見回りで例外", e);
        }
    }

    /// <summary>部屋に入った (入室の知らせの後から呼ぶ)。</summary>
    public static void OnRoomEntered()
    {
        try
        {
            // Entering a room starts the service if it is not running yet. Leaving a room, by
            // contrast, never starts it.
            var service = EnsureStarted();
            var key = CurrentRoomKey();
            if (key is null)
            {
                AppLog.Warn("SongTransfer", "部屋の鍵が分からない (クラウドの RoomId も旧サーバーの部屋名も無い)。置き場は部屋の外のまま");
                return;
            }
            service.EnterRoom(key);
        }
        catch (Exception e)
        {
            AppLog.Warn("SongTransfer", "部屋に入ったことを知らせられない", e);
        }
    }

    /// <summary>部屋から出る (切断・退室の前)。サービスが無ければ何もしない。</summary>
    public static void OnRoomLeft()
    {
        var service = Running;
        if (service is null)
        {
            return;
        }
        try
        {
            service.LeaveRoom();
        }
        catch (Exception e)
        {
            AppLog.Warn("SongTransfer", "退室を知らせられない", e);
        }
    }

    /// <summary>アプリを閉じるとき (サービスが無ければ何もしない)。</summary>
    public static void ShutdownIfRunning(string reason) => Running?.Shutdown(reason);

    /// <summary>いま入っている部屋の鍵 (クラウドは RoomId ごと・旧サーバーは部屋名。分からなければ null)。</summary>
    private static string CurrentRoomKey()
    {
        var session = SessionManager.Instance;
        // An active cloud room takes precedence. A blank or whitespace RoomId gives null, while
        // the legacy name is rejected only when empty.
        if (session.CloudRoom.IsActive)
        {
            var roomId = session.CloudRoom.RoomId;
            return string.IsNullOrWhiteSpace(roomId) ? null : SharedAudioRoomKey.ForCloudRoom(roomId);
        }

        var name = session.Client.CurrentRoomNameForTransfer;
        return string.IsNullOrEmpty(name) ? null : SharedAudioRoomKey.ForLegacyRoom(name);
    }

    /// <summary>部屋の鍵が分かったとき。</summary>
    public void EnterRoom(string roomKey)
    {
        if (IsShutDown)
        {
            return;
        }
        lock (roomGate)
        {
            // Re-entering the same key, compared ordinally, skips the leave and only re-notes the
            // entry.
            if (enteredRoomKey is not null && !string.Equals(enteredRoomKey, roomKey, StringComparison.Ordinal))
            {
                AppLog.Info("SongTransfer", "退室の知らせが無いまま別の部屋に入った。前の部屋を出たことにする");
                LeaveRoomLocked();
            }
            Store.EnterRoom(roomKey);
            Endpoint.Receiver.NoteEnteredRoom(roomKey, AudioPacket.NowUs);
            enteredRoomKey = roomKey;
        }
    }

    /// <summary>部屋から出た (切断・退室)。</summary>
    public void LeaveRoom()
    {
        if (IsShutDown)
        {
            return;
        }
        lock (roomGate)
        {
            LeaveRoomLocked();
        }
    }

    /// <summary>
    /// The caller must hold roomGate. debugGate is taken inside it, so keep that lock order.
    /// </summary>
    private void LeaveRoomLocked()
    {
        long now = AudioPacket.NowUs;
        Endpoint.Receiver.NoteLeftRoom(now);
        Endpoint.Sender.NoteLeftRoom(now);
        Store.LeaveRoom();
        enteredRoomKey = null;
        lock (debugGate)
        {
            debugWants.Clear();
        }
    }

    public void Shutdown(string reason)
    {
        // Only the first call proceeds, and later calls return at once. Room events stay
        // subscribed, but EnterRoom and LeaveRoom return once shut down.
        if (Interlocked.Exchange(ref shutDown, 1) != 0)
        {
            return;
        }
        try { sweepTimer.Dispose(); } catch (Exception) { }
        try
        {
            var client = SessionManager.Instance.Client;
            if (ReferenceEquals(client.SongTransfer, Endpoint))
            {
                client.SongTransfer = null;
            }
        }
        catch (Exception) { }
        try { runtime.Dispose(); } catch (Exception e) { AppLog.Warn("SongTransfer", "転送のスレッドを止められない", e); }
        try { Store.Shutdown(); } catch (Exception e) { AppLog.Warn("SongTransfer", "置き場の終了の掃除で例外", e); }
        AppLog.Info("SongTransfer", "曲の転送を止めた (" + reason + ")");
    }

    // =================================================================
    //  デバッグ入口 (テストスイート)
    // =================================================================

    /// <summary>ファイルの曲を渡す (同じスロットの曲は差し替える)。
    /// recipient が null なら自分以外の全員へ。返すのは渡した曲と相手の数。</summary>
    public (SongTransferOfferEntry Entry, int Peers) DebugOffer(string path, SongTransferSlot slot, string recipient)
    {
        var offer = SongTransferOffer.FromFile(slot, path, 0)
            ?? throw new ArgumentException("曲 ID を求められない・先頭のバイトが拡張子と合わないファイル (渡せない曲)");
        // Peers are collected before the offer list changes, so a missing named recipient throws
        // without altering anything.
        List<SongTransferPeer> peers = CollectPeers(recipient);
        var now = AudioPacket.NowUs;
        SongTransferOffer[] sendable;
        lock (debugGate)
        {
            // At most one offer per slot: offering slot Next twice keeps only the second file. The
            // sort by slot gives the sender a fixed order.
            debugOffers.RemoveAll(o => o.Entry.Slot == slot);
            debugOffers.Add(offer);
            debugOffers.Sort((a, b) => a.Entry.Slot.CompareTo(b.Entry.Slot)); // 並びを決める
            sendable = debugOffers.ToArray();
        }
        // Enable, offers and recipients are set together under OfferDriveGate, with the snapshot
        // taken while debugGate was held.
        lock (OfferDriveGate)
        {
            debugOfferActive = true;
            Endpoint.Sender.SetEnabled(true, now);
            Endpoint.Sender.SetOffers(sendable, now);
            Endpoint.Sender.SetOfferRecipients(peers);
        }
        return (offer.Entry, peers.Count);
    }

    /// <summary>渡している曲をすべてやめる。</summary>
    public void DebugStopOffer()
    {
        var now = AudioPacket.NowUs;
        lock (debugGate)
        {
            debugOffers.Clear();
        }
        lock (OfferDriveGate)
        {
            Endpoint.Sender.SetEnabled(false, now);
            Endpoint.Sender.SetOffers(Array.Empty<SongTransferOffer>(), now);
            debugOfferActive = false;
        }
    }

    /// <summary>相手がそのスロットに渡している曲を問い合わせる。</summary>
    public SongTransferWant DebugWant(string peerName, SongTransferSlot slot)
    {
        var peer = (SessionManager.Instance.Client.GetConnectionByName(peerName)
                    ?? throw new ArgumentException("member '" + peerName + "' not found."))
                   .TransferPeer
                   ?? throw new ArgumentException("member '" + peerName + "' has no transfer peer yet.");
        // Wanting requires an offer for that slot already received from the peer.
        if (!Endpoint.Receiver.TryGetOffer(peer, slot, out var offer))
        {
            throw new ArgumentException(
                $"no OFFER for slot '{slot}' from '{peerName}' (supportsTransfer={peer.SupportsTransfer}).");
        }
        var part = new SongTransferPartInfo(
            in offer.AudioId, in offer.SoundId, offer.Ext, offer.ByteSize, offer.SoundBytes, offer.Retention,
            slot);
        var want = Endpoint.Receiver.Want(peer, part, AudioPacket.NowUs);
        lock (debugGate)
        {
            // Contains keeps the list free of duplicates when Want returns a want that is already
            // listed.
            debugWants.RemoveAll(w => w.IsFinished); // 終わった問い合わせはたまり続けないよう片付ける
            if (!debugWants.Contains(want))
            {
                debugWants.Add(want);
            }
        }
        return want;
    }

    /// <summary>問い合わせを取り下げる (peerName が null なら全員分)。取り下げた数を返す。</summary>
    public int DebugUnwant(string peerName)
    {
        List<SongTransferWant> targets;
        lock (debugGate)
        {
            // Example: three wants, one finished and two for A. DebugUnwant("A") returns 2 and
            // leaves the list empty.
            targets = debugWants.FindAll(
                w => !w.IsFinished && (peerName is null || IsPeerNamed(w.Peer, peerName)));
            debugWants.RemoveAll(w => w.IsFinished || targets.Contains(w));
        }
        var now = AudioPacket.NowUs;
        // Unwant is called after debugGate is released.
        foreach (var target in targets)
        {
            Endpoint.Receiver.Unwant(target, now);
        }
        return targets.Count;
    }

    /// <summary>デバッグ入口が覚えている問い合わせの一覧。</summary>
    public SongTransferWant[] DebugWants()
    {
        lock (debugGate)
        {
            return debugWants.ToArray();
        }
    }

    private static bool IsPeerNamed(SongTransferPeer peer, string name)
        => peer.Owner is ConnectionInfo c
           && string.Equals(c.UserName, name, StringComparison.Ordinal);

    /// <summary>相手 (部屋にいる自分以外の人で送り口があること)。</summary>
    private static List<SongTransferPeer> CollectPeers(string recipient)
    {
        var peers = new List<SongTransferPeer>();
        // Self is skipped, and so are connections that have no transfer peer yet. With a null
        // recipient and nobody else present, the list is empty and no exception is thrown.
        foreach (var c in SessionManager.Instance.Client.GetConnections())
        {
            if (c.IsMe || (recipient is not null && !string.Equals(c.UserName, recipient, StringComparison.Ordinal)))
            {
                continue;
            }
            if (c.TransferPeer is { } p)
            {
                peers.Add(p);
            }
        }
        if (recipient is not null && peers.Count == 0)
        {
            throw new ArgumentException($"member '{recipient}' not found (or has no transfer peer yet).");
        }
        return peers;
    }

    /// <summary>転送のデータグラムを接続の送信系に運んでもらう (送れなければ NoTarget)。</summary>
    internal sealed class RabbitHoleLink : ISongTransferLink
    {
        private readonly Func<RabbitHoleClient> client;

        public RabbitHoleLink(Func<RabbitHoleClient> client) => this.client = client;

        public SongTransferSendResult TrySend(SongTransferPeer peer, ReadOnlySpan<byte> datagram)
        {
            if (peer.Owner is not ConnectionInfo c)
            {
                return SongTransferSendResult.NoTarget;
            }
            // The client is fetched on every send, so the link follows whichever client
            // SessionManager holds at that moment.
            var rabbit = client();
            return rabbit is null ? SongTransferSendResult.NoTarget : rabbit.TrySendTransfer(c, datagram);
        }
    }

    /// <summary>送受信の状態を送りの量の調整へ渡す口 (ISongTransferAudioSource の実装)。</summary>
    internal sealed class RabbitHoleAudioSource : ISongTransferAudioSource
    {
        private readonly Func<RabbitHoleClient> client;
        public RabbitHoleAudioSource(Func<RabbitHoleClient> client) => this.client = client;

        /// <summary>
        /// Reports true when there is no client.
        /// </summary>
        public bool ReceiveTimeAtSocket => client()?.TransferReceiveTimeAtSocket ?? true;

        public void ReadTx(out SongTransferTxSample tx)
        {
            var rabbit = client();
            if (rabbit == null)
            {
                tx = default;
                return;
            }
            rabbit.ReadTransferTxSample(out tx);
            var core = AsioManager.InstanceOrNull;
            NativeAudioCoreBridge bridge = core?.NativeCore;
            int frames = bridge?.FramesPerBuffer ?? 0;
            int sr = bridge != null ? bridge.SampleRate : 0;
            if (frames > 0)
            {
                // Uses the larger of the buffer size and NativeTxCanonical. core is non-null here
                // because frames came from its bridge.
                frames = Math.Max(frames, core.NativeTxCanonical);
            }
            // Example: 256 frames at 48000 Hz gives 256 × 1000000 / 48000 = 5333 µs. The long
            // product avoids int overflow, and 0 means unknown.
            tx.NominalPeriodUs = frames > 0 && sr > 0 ? (int)((long)frames * 1000000 / sr) : 0;
        }

        public int ReadPeerVoice(Span<SongTransferPeerVoice> dst, out long nowMs)
        {
            var rabbit = client();
            if (rabbit == null)
            {
                // Without a client, no voices are read and the current UTC time is still supplied
                // as Unix milliseconds.
                nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                return 0;
            }
            return rabbit.ReadTransferPeerVoice(dst, out nowMs);
        }

        public bool ReadLocalReception(out SongTransferReception rx)
        {
            var rabbit = client();
            if (rabbit == null)
            {
                rx = default;
                return false;
            }
            return rabbit.ReadTransferLocalReception(out rx);
        }
    }
}
