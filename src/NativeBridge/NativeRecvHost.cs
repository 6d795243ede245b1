/*
 * Wraps a native UDP receive engine behind one opaque handle. TryCreate makes the handle and
 * checks once whether the timestamped binary read exists. Start hands the engine a socket, and
 * callers then loop on Wait and drain control and binary packets through separate read calls.
 * Route tables, the peer audio sink, forwarding and test-drop settings steer what the native side
 * does with received packets. GetStats and TryReadUdpTraffic copy counters out, and Dispose
 * destroys the handle. Each public instance method returns a neutral value (false, 0, -1 or a
 * header-only struct) once the handle is zero.
 */
using System.Runtime.InteropServices;

namespace PribeZa.NativeBridge;

internal sealed class NativeRecvHost : IDisposable
{
    /// <summary>
    /// Native code reads and writes this through pointers, so the field order and sizes are the
    /// shared layout; reordering or resizing a field breaks the exchange. IsV4 is an int flag
    /// rather than a bool, which keeps the struct blittable.
    /// </summary>
    internal struct SsNetPacketSource
    {
        public int IsV4;
        public uint V4;
        public ulong V6Hi, V6Lo;
        public int Port;
    }

    /// <summary>
    /// SetPeerRoutes pins an array of these and hands it to native code as one contiguous block, so
    /// this layout, including the nested source, must match the native side.
    /// </summary>
    internal struct SsNetPeerRoute
    {
        public int PeerIndex;
        public SsNetPacketSource Src;
    }

    // SS_NET_STATS。
    internal unsafe struct SsNetStats
    {
        /// <summary>
        /// GetStats presets Size with sizeof(SsNetStats) and Version with the shared ABI version
        /// before the call. Every field after them is left for the native side to fill.
        /// </summary>
        public uint Size;
        public uint Version;
        public ulong Datagrams;
        public ulong ControlPackets;
        public ulong BinaryPackets;
        public ulong ControlDropped;
        public ulong BinaryDropped;
        public ulong RecvErrors;
        public ulong AudioParsed;
        public ulong AudioDeclined;
        public ulong AudioUnroutedSrc;
        public uint ControlUsedBytes;
        public uint BinaryUsedBytes;
        public uint ControlCapacityBytes;
        public uint BinaryCapacityBytes;
        public ulong AudioForwardSuppressed;
        public ulong AudioLivenessForwarded;
        public ulong SeqResyncs;
        public int ForwardRoutedAudio;
        public int MmcssStatus;
        public ulong TransferPackets;
        public ulong TransferRingDropped;
        public ulong TestDroppedAudio;
        public ulong BytesReceived;
    }

    /// SS_NET_TEST_DROP。
    internal unsafe struct SsNetTestDrop
    {
        /// <summary>
        /// The four fixed Source slots replace an array so the struct can be passed by pointer
        /// without marshalling. SourceCount says how many slots are filled. When zero-initialised,
        /// Enabled and SourceCount are 0, and ClearTestDrop relies on that.
        /// </summary>
        public uint Size;
        public uint Version;
        public int Enabled;
        public int SourceCount;
        public SsNetPacketSource Source0;
        public SsNetPacketSource Source1;
        public SsNetPacketSource Source2;
        public SsNetPacketSource Source3;
        public float LossRate;
        public float MeanBurstPackets;
        public int DurationMs;
        public uint Reserved;
        public ulong Seed;
    }

    /// SS_UDP_TRAFFIC。socket 観測累計の snapshot。
    internal unsafe struct SsUdpTraffic
    {
        /// <summary>
        /// The export that fills this takes no handle, so TryReadUdpTraffic reads it without any
        /// NativeRecvHost instance.
        /// </summary>
        public uint Size;
        public uint Version;
        public ulong SentBytes;
        public ulong SentDatagrams;
        public ulong SentDatagramsV6;
        public ulong ReceivedBytes;
        public ulong ReceivedDatagrams;
        public ulong ReceivedDatagramsV6;
    }

    /// <summary>
    /// Every import below binds to this library with Cdecl. A missing library throws
    /// DllNotFoundException on first call, and a missing export throws EntryPointNotFoundException,
    /// which several wrappers here catch.
    /// </summary>
    const string Dll = "SyncueAudioCore";
    /// <summary>
    /// Matches the four Source slots of SsNetTestDrop. The duration limit below, 600000 ms, is ten
    /// minutes.
    /// </summary>
    public const int TestDropMaxSources = 4;
    /// 試験用欠落の最大時間。
    public const int TestDropMaxDurationMs = 600000;
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe int ss_net_get_udp_traffic(SsUdpTraffic* dest);
    /// <summary>
    /// TryCreate treats a zero handle from ss_net_create as failure and returns null. Each other
    /// handle-taking import receives that handle as its first argument.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern nint ss_net_create();
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern void ss_net_destroy(nint h);
    /// <summary>
    /// The socket handle crosses as a 64-bit unsigned value; Start converts the IntPtr through
    /// ToInt64.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern int ss_net_start(nint h, ulong socketHandle);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern int ss_net_stop(nint h);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern int ss_net_running(nint h);
    /// <summary>
    /// Wait counts only a return of exactly 1 as success; zero or any other value reads as false.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] static extern int ss_net_wait(nint h, int timeoutMs);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    static extern unsafe int ss_net_read_control(nint h, SsNetPacketSource* src, byte* dest, uint capacity);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    static extern unsafe int ss_net_read_binary(nint h, SsNetPacketSource* src, byte* dest, uint capacity);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    static extern unsafe int ss_net_get_stats(nint h, SsNetStats* dest);
    // 受信時刻 QPC 付き。旧ネイティブ DLL には無いため、TryCreate 時のプローブで
    // EntryPointNotFoundException を捕捉して判定する（HasRxQpc）。
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    static extern unsafe int ss_net_read_binary_ex(nint h, SsNetPacketSource* src, long* rxQpc, byte* dest, uint capacity);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    static extern unsafe int ss_net_set_test_drop(nint h, SsNetTestDrop* config);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    static extern unsafe int ss_net_set_peer_routes(nint h, SsNetPeerRoute* routes, int count);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    static extern int ss_net_clear_peer_routes(nint h);

    // 旧 NativeAudioCore には存在しない。
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    static extern int ss_net_set_forward_routed_audio(nint h, int enabled);

    /// 経路付き受信音声のネイティブ転送を切り替える。旧 DLL には無いため、
    /// EntryPointNotFoundException は false として返す。
    public bool SetForwardRoutedAudio(bool enabled)
    {
        // A zero handle, a missing export and a non-zero native result all come back as false, so
        // callers cannot tell them apart.
        if (handle == IntPtr.Zero) return false;
        try
        {
            return ss_net_set_forward_routed_audio(handle, enabled ? 1 : 0) == 0;
        }
        catch (EntryPointNotFoundException) { return false; }
    }

    // 旧 DLL にはこの export が無い。DllNotFound / EntryPointNotFound は最初の失敗で
    // 記憶して、以降は読まない。
    static volatile bool udpTrafficUnavailable;

    public const int MaxRoutes = 64;
    /// <summary>
    /// Zero before creation and after Dispose; each public method checks it before reaching native
    /// code.
    /// </summary>
    nint handle;
    /// <summary>
    /// Start and BindPeerSink set this, including the native rc, when a call fails; a later success
    /// does not clear it.
    /// </summary>
    public string UnavailableReason { get; private set; }

    /// 受信ループが受信時刻 QPC 付き entrypoint を持つか。旧ネイティブ DLL にはなく、
    /// その場合は受信時刻なしで従来通り動かす（TryCreate で判定済み）。
    public bool HasRxQpc { get; private set; }

    public static NativeRecvHost TryCreate()
    {
        // Returns null instead of throwing when the library or an export is missing or creation
        // yields zero. The probe runs once here, so HasRxQpc stays fixed for the instance's life.
        try
        {
            var h = ss_net_create();
            if (h == IntPtr.Zero) return null;
            var host = new NativeRecvHost { handle = h };
            // 受信時刻 QPC 付き entrypoint の有無を初回生成時に短時間プローブで判定する。
            host.HasRxQpc = ProbeRxQpc(h);
            return host;
        }
        catch (DllNotFoundException) { return null; }
        catch (EntryPointNotFoundException) { return null; }
    }

    /// QPC 付き binary entrypoint を 0 入力で叩き、無ければ EntryPointNotFoundException。
    static unsafe bool ProbeRxQpc(nint h)
    {
        // Calls the export with a one-byte buffer right after creation, before Start has run on
        // the handle. The return value is ignored, because only whether the export resolves
        // matters.
        try
        {
            SsNetPacketSource src = default;
            long qpc = 0;
            byte b = 0;
            ss_net_read_binary_ex(h, &src, &qpc, &b, 1);
            return true;
        }
        catch (EntryPointNotFoundException) { return false; }
    }

    public bool Start(IntPtr socketHandle)
    {
        if (handle == IntPtr.Zero) return false;
        // A non-zero rc means failure; its value is kept in UnavailableReason for diagnosis.
        int rc = ss_net_start(handle, (ulong)socketHandle.ToInt64());
        if (rc != 0) UnavailableReason = $"ss_net_start 失敗: rc={rc}";
        return rc == 0;
    }

    public void Stop()
    {
        // The native result is ignored, and the handle is kept, so Dispose is still required
        // afterwards.
        if (handle != IntPtr.Zero)
            ss_net_stop(handle);
    }

    /// <summary>
    /// Queries the native side on every read; nothing is cached here.
    /// </summary>
    public bool Running => handle != IntPtr.Zero && ss_net_running(handle) != 0;

    public bool Wait(int timeoutMs) =>
        handle != IntPtr.Zero && ss_net_wait(handle, timeoutMs) == 1;

    /// 受信パケットを 1 個読む。
    public int ReadControl(byte[] dest, out SsNetPacketSource src) =>
        Read(dest, out src, control: true);

    public int ReadBinary(byte[] dest, out SsNetPacketSource src) =>
        Read(dest, out src, control: false);

    /// 受信時刻（QPC tick）付きの BINARY 読み。旧ネイティブ DLL には QPC 付き
    /// entrypoint が無いため、その場合は従来の ReadBinary にフォールバックし、
    /// rxQpc は 0 を返す。
    public unsafe int ReadBinary(byte[] dest, out SsNetPacketSource src, out long rxQpc)
    {
        // rxQpc is zeroed first so that the fallback path and the no-handle path both report 0.
        rxQpc = 0;
        if (!HasRxQpc)
            return Read(dest, out src, control: false);

        src = default;
        if (handle == IntPtr.Zero || dest is null) return 0;
        // dest, src and rxQpc stay pinned for the call. Native code writes the sender into src and
        // the receive time in QPC ticks into rxQpc, and dest.Length is passed as capacity.
        fixed (byte* d = dest)
        fixed (SsNetPacketSource* s = &src)
        fixed (long* q = &rxQpc)
            return ss_net_read_binary_ex(handle, s, q, d, (uint)dest.Length);
    }

    /// <summary>
    /// Shared by ReadControl and ReadBinary. src is defaulted first, so a missing handle or null
    /// dest yields 0 with a zeroed source. Otherwise the native result is returned unchanged, and a
    /// zero-length array passes capacity 0.
    /// </summary>
    unsafe int Read(byte[] dest, out SsNetPacketSource src, bool control)
    {
        src = default;
        if (handle == IntPtr.Zero || dest is null) return 0;
        fixed (byte* d = dest)
        fixed (SsNetPacketSource* s = &src)
            return control
                ? ss_net_read_control(handle, s, d, (uint)dest.Length)
                : ss_net_read_binary(handle, s, d, (uint)dest.Length);
    }

    /// ネットワーク試験用の受信廃棄を設定する。
    public unsafe int SetTestDrop(ReadOnlySpan<SsNetPacketSource> sources,
        float lossRate, float meanBurstPackets, int durationMs, ulong seed)
    {
        // Return codes: -1 means no handle, -3 means more than four sources, and -2 means the
        // export is missing (from CallSetTestDrop); anything else is the native result. Five
        // sources return -3 before any native call.
        if (handle == IntPtr.Zero)
            return -1;
        if (sources.Length > TestDropMaxSources)
            return -3;
        // Loss rate, burst length, duration and seed go to native code as given, without range
        // checks here.
        var config = new SsNetTestDrop
        {
            Size = (uint)sizeof(SsNetTestDrop),
            Version = NativeAudioCoreInterop.AbiVersion,
            Enabled = 1,
            SourceCount = sources.Length,
            LossRate = lossRate,
            MeanBurstPackets = meanBurstPackets,
            DurationMs = durationMs,
            Seed = seed,
        };
        // Sources fill the slots in order. With two sources, Source0 and Source1 are set, and
        // Source2 and Source3 stay zero.
        if (sources.Length > 0) config.Source0 = sources[0];
        if (sources.Length > 1) config.Source1 = sources[1];
        if (sources.Length > 2) config.Source2 = sources[2];
        if (sources.Length > 3) config.Source3 = sources[3];
        return CallSetTestDrop(&config);
    }

    public unsafe int ClearTestDrop()
    {
        if (handle == IntPtr.Zero)
            return -1;
        // Only the header is set. Enabled and SourceCount remain 0, and that config, sent through
        // the same entry point, turns test dropping off.
        var config = new SsNetTestDrop
        {
            Size = (uint)sizeof(SsNetTestDrop),
            Version = NativeAudioCoreInterop.AbiVersion,
        };
        return CallSetTestDrop(&config);
    }

    unsafe int CallSetTestDrop(SsNetTestDrop* config)
    {
        try
        {
            // A missing export maps to -2, distinct from the -1 and -3 that callers of SetTestDrop
            // may also see.
            return ss_net_set_test_drop(handle, config);
        }
        catch (EntryPointNotFoundException)
        {
            return -2;
        }
    }

    /// 受信経路に peer 音声の受け手（audio ハンドル）を bind する。
    public bool BindPeerSink(nint audioHandle)
    {
        if (handle == IntPtr.Zero) return false;
        // audioHandle is passed through unchecked, and a non-zero rc is recorded in
        // UnavailableReason.
        int rc = ss_net_bind_peer_sink(handle, audioHandle);
        if (rc != 0) UnavailableReason = $"ss_net_bind_peer_sink 失敗: rc={rc}";
        return rc == 0;
    }

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    static extern int ss_net_bind_peer_sink(nint h, nint audio);

    /// 経路テーブルを丸ごと置換する。0 件以下の場合は解除する。
    public unsafe bool SetPeerRoutes(SsNetPeerRoute[] routes, int count)
    {
        if (handle == IntPtr.Zero) return false;
        // A count of zero or less clears the table and reports true whatever the clear call
        // returned.
        if (count <= 0)
        {
            ss_net_clear_peer_routes(handle);
            return true;
        }
        // The array is pinned for the call, and count is passed as given.
        fixed (SsNetPeerRoute* p = routes)
            return ss_net_set_peer_routes(handle, p, count) == 0;
    }

    internal static unsafe bool TryReadUdpTraffic(out SsUdpTraffic traffic)
    {
        traffic = default;
        // Static and per process: once the flag is set, calls return false without touching native
        // code. volatile makes a flag set on one thread visible to readers on others.
        if (udpTrafficUnavailable) return false;
        try
        {
            var dest = new SsUdpTraffic
            {
                Size = (uint)sizeof(SsUdpTraffic),
                Version = NativeAudioCoreInterop.AbiVersion,
            };
            // A non-zero native result returns false without setting the flag, so the read is
            // tried again next time; traffic stays default.
            if (ss_net_get_udp_traffic(&dest) != 0) return false;
            traffic = dest;
            return true;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException
                                     or BadImageFormatException)
        {
            // BadImageFormatException also covers a library built for the wrong architecture; all
            // three cases disable further attempts.
            udpTrafficUnavailable = true;
            return false;
        }
    }

    public unsafe SsNetStats GetStats()
    {
        // With no handle, the caller gets only the Size/Version header and zero counters. The
        // native return code is ignored, so a failed call returns whatever the native side left in
        // s.
        var s = new SsNetStats { Size = (uint)sizeof(SsNetStats), Version = NativeAudioCoreInterop.AbiVersion };
        if (handle == IntPtr.Zero) return s;
        ss_net_get_stats(handle, &s);
        return s;
    }

    public void Dispose()
    {
        // Zeroing the handle after destroy makes a second Dispose return early and turns later
        // calls into their no-handle results.
        if (handle == IntPtr.Zero) return;
        ss_net_destroy(handle);
        handle = IntPtr.Zero;
    }
}
