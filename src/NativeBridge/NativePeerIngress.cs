
namespace PribeZa.NativeBridge;

/// <summary>
/// 受信ホスト（<see cref="NativeRecvHost"/>）と音声コア（<see cref="NativeAudioCoreBridge"/>）を
/// 繋ぐ窓口。受信ホストの受信音声を音声コアへ直接差し込むための配線だけを受け持つ。
///
/// 配線に渡すのは生存している bridge ハンドル（<see cref="NativeAudioCoreBridge.Handle"/>）だけ。
///
/// このクラスは配線の方針（host と core を保持し、両方が揃ったら bind を試み、
/// 差し替えの後は再び bind する）だけを持つ。起動順がどちらでも組めるよう、
/// 片方が欠けている間は失敗として残し、揃った時点で bind する。共有状態（host/core/bound）は
/// lock で守る（UI スレッドと timer が出会う）。bind 失敗の理由は <see cref="LastError"/> に残す。
/// </summary>
internal static class NativePeerIngress
{
    private static readonly object gate = new();
    private static NativeRecvHost? recv;
    private static NativeAudioCoreBridge? core;
    private static bool bound;
    private static string lastError = "";

    // bind 試行結果の診断カウンタ（Interlocked で数える）。
    internal static long BindOk, BindNg, BindNgNotRunning, BindNgNoObject, BindNgFailed;

    /// <summary>直結 bind 済み（= 音声コアへ差し込める）か。</summary>
    public static bool IsBound { get { lock (gate) return bound; } }

    /// <summary>直近の「直結を組めなかった」原因。成功後は空。</summary>
    public static string LastError { get { lock (gate) return lastError; } }

    /// <summary>
    /// 受信ホストを差し込む。違う host に差し替えると bound を下ろして bind し直す。
    /// 同じ host の再通知は何もしない。
    /// </summary>
    public static void SetRecvHost(NativeRecvHost? host)
    {
        lock (gate)
        {
            // Same-reference checks avoid dropping a live bind when the same object is announced
            // again.
            if (ReferenceEquals(recv, host)) return;
            recv = host;
            bound = false;
            // A new host is only told when forwarding is off; otherwise it is left at its own
            // default.
            if (host is not null && !forwardRoutedAudio) host.SetForwardRoutedAudio(false);
            TryBindLocked();
        }
    }

    // 受信音声を音声コアへ送るか（既定 true）。
    private static bool forwardRoutedAudio = true;

    public static bool ForwardRoutedAudio { get { lock (gate) return forwardRoutedAudio; } }

    /// <summary>
    /// 受信音声を音声コアへ送るかを切り替える。受信ホスト（<see cref="NativeRecvHost"/>）へ
    /// 中継するだけで、受信ホストが未設定の間は差し込まれた時に値を渡す。
    /// </summary>
    public static void SetForwardRoutedAudio(bool enabled)
    {
        lock (gate)
        {
            if (forwardRoutedAudio == enabled) return;
            forwardRoutedAudio = enabled;
            var h = recv;
            // While no host is set, the value is only stored and is handed over in SetRecvHost.
            if (h is null) return;    // 受信ホストが差し込まれていない間は、差し込まれた時に値を渡す
            h.SetForwardRoutedAudio(enabled);
        }
    }

    /// <summary>
    /// 音声コアの bridge を差し込む（受信ホストとどちらの生成が先でもよい）。
    /// </summary>
    public static void SetAudioCore(NativeAudioCoreBridge? bridge)
    {
        lock (gate)
        {
            // Replacing the core clears bound so the next bind targets the new handle.
            if (ReferenceEquals(core, bridge)) return;
            core = bridge;
            bound = false;
            TryBindLocked();
        }
    }

    /// <summary>
    /// 組めていなければ手動で bind を試みる（Connect 開始時など）。
    /// 戻り値が真なら直結成立、偽なら配線なし。
    /// </summary>
    public static bool TryBind()
    {
        lock (gate) return TryBindLocked();
    }

    private static bool TryBindLocked()
    {
        // 受信ホストが止まっていれば成立済みの直結を下ろし、改めて bind を試みる。
        if (recv != null && !recv.Running)
        {
            bound = false;
            lastError = "受信ホストが停止している";
            System.Threading.Interlocked.Increment(ref BindNgNotRunning);
        }
        if (bound) { System.Threading.Interlocked.Increment(ref BindOk); return true; }
        // 受信ホストと音声コアが揃っていなければ何もしない。後から揃った側の差し込みで bind する。
        if (recv == null || core == null) { lastError = recv == null ? "受信ホスト未開始" : "音声コア未起動"; System.Threading.Interlocked.Increment(ref BindNgNoObject); System.Threading.Interlocked.Increment(ref BindNg); return false; }
        // A false return keeps bound false, and the host's own reason is kept when it gives one.
        if (!recv.BindPeerSink(core.Handle))
        {
            lastError = recv.UnavailableReason ?? "bind 失敗";
            bound = false;
            System.Threading.Interlocked.Increment(ref BindNgFailed);
            System.Threading.Interlocked.Increment(ref BindNg);
            return false;
        }
        lastError = "";
        bound = true;
        System.Threading.Interlocked.Increment(ref BindOk);
        return true;
    }

    /// <summary>接続終了時に状態を既定値へ戻し、次の接続へ持ち越さない。</summary>
    public static void Reset()
    {
        lock (gate)
        {
            recv = null;
            core = null;
            bound = false;
            // After a reset, LastError reads as not connected rather than empty.
            lastError = "未接続";
            // 既定値へ戻す。次の接続は受信音声を送る側から始める。
            forwardRoutedAudio = true;
        }
    }
}
