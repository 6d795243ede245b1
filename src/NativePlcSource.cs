// Native PLC シグナルのマネージド窓口 (doc/native-audio-worker.md §3.5)。
// 捕捉の点灯をオーナー単位の引き算 Bits3 に一本化し、イベントは異常だけを POLL 回収する。
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using PribeZa.Mcp;
using PribeZa.NativeBridge;

namespace PribeZa;

internal static class NativePlcSource
{
    public const int SnapshotFrames = 2048;

    private static int observers;

    // PLC-VIS は有効時の任意機能で、なりすまし凍結の verdict とは独立に、
    // MCP クライアント生存中だけ native の捕捉者を維持する (doc §3.5)。
    // lease 経過後は受理済み報告の寿命として残っている PLC 行が消える。
    private const long McpLeaseMs = 120000;
    /// <summary>
    /// Stored as an absolute TickCount64 deadline; zero means no lease, because the tick count is
    /// already past it.
    /// </summary>
    private static long mcpLeaseUntilTick;

    private static NativeAudioCoreBridge? appliedCore;
    private static bool appliedState;
    private static readonly object captureGate = new();

    public static IDisposable AcquireCapture()
    {
        // The count goes up before ApplyCapture reads CaptureWanted, so capture is on when the
        // caller gets the handle.
        Interlocked.Increment(ref observers);
        ApplyCapture();
        return new Releaser();
    }

    // MCP listener のハートビートから呼ぶ。over-SSE の plc-vis 要求帯で毎秒。
    public static void RenewCaptureLease()
    {
        Volatile.Write(ref mcpLeaseUntilTick, Environment.TickCount64 + McpLeaseMs);
        ApplyCapture();
    }

    // メーター表示は BGM 描画の単一消費点。PLC-VIS は show (WebSocket 購読)
    // とクライアント生存中だけ true になり、受信 UI のメーター表示とは独立する。
    public static bool CaptureWanted
        => Volatile.Read(ref observers) > 0
           || Environment.TickCount64 < Volatile.Read(ref mcpLeaseUntilTick);

    // 所有権 (AsioManager.NativeCore) や CaptureWanted の変化、再接続・再インストール
    // ごとに呼ばれる冪等な追従。新 Core には初回だけ届き、前 Core への Signal は
    // guardian (30 秒鮮度) 停止まで自然に TTL 失効する。
    // 書き込みは常に生存中の Core へ、境界は (Core, state) の ApplyCapture 排他なので
    // 旧 Core が点け戻すことはない — Core 寿命は native のプロセス寿命に一致し、
    // Core 単位の冪等化は native 再起動後に新 Core が点灯要求を黙って捨てる (Bug-A) ため @doc で禁止。
    public static void ApplyCapture()
    {
        var core = AsioManager.InstanceOrNull?.NativeCore;
        lock (captureGate)
        {
            // The state is read inside the lock, so the last call to write sees the newest count
            // and an older state is never written after a newer one.
            bool state = CaptureWanted;
            if (core == null)
            {
                // Forgetting the core means a reinstalled core, even the same object, gets the
                // state sent again.
                appliedCore = null;
                return;
            }
            // Skips the native call only when both the core and the state match the last write
            // that succeeded.
            if (ReferenceEquals(core, appliedCore) && state == appliedState) return;
            if (!core.SetPlcCapture(state)) return; // guardian 要求中 — 次の ApplyCapture で再送
            appliedCore = core;
            appliedState = state;
        }
    }

    // PLC イベントは MCP サーバー生存中だけ回収する。回収済みの cursor より新しい
    // native リングを読むオブザーバー方式で、複数の MCP セッションが同時に見ても
    // どの回収もイベントを奪わず互いに冪等。受信 Stop→Start 後の新 Core は seq が
    // 1 から進み直すので、Core が変わったら cursor を捨てて追従する (DVI6 の
    // 受信メーター回収と同じ形)。バッファは native の Stop (停止ジャンクション) で
    // 消え、Core ごとの寿命で止まるので、トークン寿命のような明示 Stop は要らない。
    private static readonly object eventGate = new();
    private static NativeAudioCoreBridge? eventsCore;
    private static ulong lastEventSeq;
    private static readonly NativeAudioCoreInterop.SsAudioPlcEvent[] eventScratch = new NativeAudioCoreInterop.SsAudioPlcEvent[64];

    public static void PollEvents()
    {
        var core = AsioManager.InstanceOrNull?.NativeCore;
        if (core == null) return;
        var client = SessionManager.Instance.Client;
        lock (eventGate)
        {
            if (!ReferenceEquals(core, eventsCore))
            {
                eventsCore = core;
                // A new core restarts its sequence numbers, so the old cursor would skip its first
                // events.
                lastEventSeq = 0;
            }

            // イベントの native 時刻は QPC µs。楽曲捕捉 source の時刻 (epoch ms, P4) へ
            // 換算する — 復号オーラの時見出し化 (doc §3.8.1) の突合規約と同一。
            long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            long nowUs = QpcNowUs();
            // At most 32 reads of 64 events, so one poll handles up to 2048 events and leaves the
            // rest for the next poll.
            for (int round = 0; round < 32; round++)
            {
                int n = core.ReadPlcEvents(lastEventSeq, eventScratch, out ulong next);
                if (n <= 0) break;
                for (int i = 0; i < n; i++)
                {
                    ref readonly var ev = ref eventScratch[i];
                    // Without a client or a known peer, the event is still recorded under a
                    // synthetic peer key.
                    string key = client != null && client.TryGetNativePeerKey(ev.Peer, out var k)
                        ? k : $"peer#{ev.Peer}";
                    // The QPC age of the event is subtracted from wall-clock now: an event 2,500
                    // µs old gives nowMs - 2.
                    long nativeMs = nowMs - (nowUs - ev.TimeUs) / 1000;
                    PlcEventBuffer.Instance.PushNative(nativeMs, key, TypeName(ev.Type), ev.Junction, ev.Frames);
                    // The cursor moves per event, so a later pass starts after the last event
                    // already pushed.
                    lastEventSeq = ev.Seq;
                }
                if (n < eventScratch.Length) break; // 取り尽くした — 残りは次の回収へ
            }
        }
    }

    // QPC 計数 ➔ µs の安全な整数除算 (native ss_audio_qpc_to_us と同式)。
    internal static long QpcNowUs()
    {
        long counts = Stopwatch.GetTimestamp();
        long freq = Stopwatch.Frequency;
        // Dividing before multiplying avoids overflow of counts * 1,000,000. With freq 10,000,000
        // and counts 25,000,003: 2 * 1,000,000 + 5,000,003 * 1,000,000 / 10,000,000 = 2,500,000
        // µs.
        return counts / freq * 1_000_000 + counts % freq * 1_000_000 / freq;
    }

    // native イベント型の名前 (ss_audio.h ss_audio_plc_event_type と 1:1)。
    public static string TypeName(int type)
        => type switch
        {
            1 => "native-underrun",
            2 => "native-gap",
            3 => "native-recovery",
            4 => "native-rebuffer",
            5 => "native-drain",
            6 => "native-deferred",
            _ => $"native-{type}",
        };

    // MCP フィルター名 → native スナップショット種別。一致なしは -1、"all" は 0。
    public static int SnapshotKindOf(string? filterType)
        => filterType switch
        {
            "all" => 0,
            "native-underrun" or "underrun" or "underrun-zero" or "underrun-out" => 1,
            "gap" or "native-gap" => 2,
            "native-recovery" or "recovery" or "underrun-recovery" => 3,
            _ => -1,
        };

    // ストリーム名が FNV32 の 8 桁 hex (DVI3) なら native キーを解決して読む。
    // hex でなければ (WASAPI 受信扱い) 判定不能 = false、hex だが native 不一致なら
    // snapshot=null (一致なし)。
    public static bool TryReadSnapshot(string streamName, int kind, out Snapshot? snapshot)
    {
        snapshot = null;
        // False means the name is not a native stream. True with a null snapshot means native but
        // nothing was read, including a negative kind.
        if (!TryNativePeer(streamName, out int index, out var core)) return false;
        if (kind >= 0) snapshot = Read(core, index, kind);
        return true;
    }

    // kind <0 は false。kind が 0 なら 3 種の先頭で最大 seq、
    // 1..3 なら指定種別のみから最大 seq (native スナップショットはピーク保持なので
    // 時刻トリガーなしで APPEND の負荷は小さい — doc §3.8.2)。
    public static bool TryReadLatestAny(int kind, out Snapshot? snapshot, out string streamName)
    {
        snapshot = null;
        streamName = "";
        var am = AsioManager.InstanceOrNull;
        var core = am?.NativeCore;
        var client = SessionManager.Instance.Client;
        // The snapshot with the highest Seq wins across peers, so ties keep the first key listed.
        if (core == null || client == null || !am!.IsNativeMonitorBgmActive || kind < 0) return false;
        foreach (var key in client.GetNativePeerKeys())
        {
            if (!client.TryGetNativePeerIndex(key, out int index)) continue;
            var s = Read(core, index, kind);
            if (s.HasValue && (!snapshot.HasValue || s.Value.Seq > snapshot.Value.Seq))
            {
                snapshot = s;
                streamName = key;
            }
        }
        return snapshot.HasValue;
    }

    // メッセージの DVI3 行がネーミング規約にマッチし native bridge も active なら true。
    public static bool IsNative(string streamName) => TryNativePeer(streamName, out _, out _);

    // ---- 読み出し (スナップショットのキャッシュ付き) ----

    // 直近に読んだスナップショットの種別ごとキャッシュ。直近 Seq と一致すれば
    // JSON PCM 整形も visKey も再計算しない (GPU promote と native copy を飛ばす。doc §3.5)。
    private static readonly object snapshotGate = new();
    private static readonly float[] snapshotScratch = new float[SnapshotFrames];
    private static readonly Dictionary<(int index, int kind), Snapshot> snapshotCache = new();
    private static NativeAudioCoreBridge? snapshotCore;

    private static Snapshot? Read(NativeAudioCoreBridge core, int index, int kind)
    {
        lock (snapshotGate)
        {
            if (!ReferenceEquals(core, snapshotCore))
            {
                snapshotCache.Clear();
                snapshotCore = core;
            }
            // サンプルなしで型・鮮度だけ見て、fresh ならキャッシュ値を返す。
            if (!core.TryReadPlcSnapshot(index, kind, Array.Empty<float>(), out var probe) || probe.Found == 0)
            {
                // なくなった snapshot はキャッシュごと捨てる — Seq は PLC オブジェクト単位で
                // 1 始まりなので、捨てずに残すと次の無関係な PLC がキャッシュされた旧値を返す。
                snapshotCache.Remove((index, kind));
                return null;
            }
            if (snapshotCache.TryGetValue((index, kind), out var cached) && cached.Seq == probe.Seq)
                return cached;
            // Found is checked again because the snapshot can disappear between the probe and this
            // read.
            if (!core.TryReadPlcSnapshot(index, kind, snapshotScratch, out var info) || info.Found == 0) return null;
            // Build copies the shared scratch buffer into new arrays, so cached snapshots do not
            // change when the scratch buffer is reused.
            var snapshot = Build(in info, snapshotScratch);
            snapshotCache[(index, kind)] = snapshot;
            return snapshot;
        }
    }

    // native スナップショット → Vis (VIS1 float PCM と意味的に同形、doc §3.8.2)。
    internal static Snapshot Build(in NativeAudioCoreInterop.SsAudioPlcSnapshotInfo info, float[] samples)
    {
        // A frame count larger than the scratch buffer is cut to its length.
        int n = Math.Clamp(info.Frames, 0, samples.Length);
        var after = new short[n];
        for (int i = 0; i < n; i++)
            after[i] = (short)Math.Clamp((int)MathF.Round(samples[i]), -32768, 32767);

        // Before = 捕捉した近傍 (生成面は出力の欠損区間ゼロ化 — doc §3.8.2 取捨)。
        var before = (short[])after.Clone();
        // The missing range is clamped inside the frames: with n 2048, Junction 2000 and Missing
        // 100, the range is 2000..2048.
        int a = Math.Clamp(info.Junction, 0, n);
        int b = Math.Clamp(a + Math.Max(0, info.Missing), a, n);
        // rx-stream-plc-generate (Type 3) は機構 3 に入るフレームだけがゼロ化 JSON 行を持つ。
        // RT worker の生成時点では on_recovered 前の critical へ出してはならないため、
        // gap 区間をゼロ化せず非クリティカルだけを出して干渉を防ぐ。
        // Underrun/Gap は欠損区間を復号フレームのゼロ化で表す。
        if (info.Type != 3) Array.Clear(before, a, b - a);

        var vis = new AudioStream.PlcVisData
        {
            Before = before,
            After = after,
            Type = TypeName(info.Type),
            JunctionIndex = n > 0 ? Math.Min(a, n - 1) : -1,
            JunctionIndex2 = b > a ? Math.Min(b, n - 1) : -1,
        };
        return new Snapshot(vis, info.Seq, info.TimeUs, info.Missing, info.Peer);
    }

    private static bool TryNativePeer(string streamName, out int index, out NativeAudioCoreBridge core)
    {
        index = -1;
        var am = AsioManager.InstanceOrNull;
        var co = am?.NativeCore;
        var client = SessionManager.Instance.Client;
        if (co == null || client == null || !am!.IsNativeMonitorBgmActive) { core = null!; return false; }
        if (!client.TryGetNativePeerIndex(streamName, out index)) { core = null!; return false; }
        core = co;
        return true;
    }

    // MCP に渡す Vis 形状と PlcEventBuffer のキー付データ。
    public readonly record struct Snapshot(AudioStream.PlcVisData Vis, ulong Seq, long TimeUs, int Missing, int Peer);

    private sealed class Releaser : IDisposable
    {
        private int disposed;
        public void Dispose()
        {
            // Only the first Dispose decrements, so disposing twice cannot take the observer count
            // below the real number of holders.
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            Interlocked.Decrement(ref observers);
            ApplyCapture();
        }
    }
}
