/*
 * Listens for VMC Protocol OSC packets on a loopback UDP port and turns them into capture frames
 * for WorldVrmMotionHub. A static Start/Stop pair, serialized by one lock, keeps at most one
 * receiver in current. Each receiver owns its socket and a background thread that polls, receives
 * and hands each datagram to VmcOscParser with itself as the IVmcSink. The sink callbacks store
 * bone rotations and expression weights with timestamps, and Push then builds a throttled frame
 * from whatever arrived within the last second.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Threading;

namespace PribeZa;

/// <summary>
/// VMC Protocol の受信。ローカルの UDP で OSC を受け、ボーン姿勢と表情を内部アバターの
/// キャプチャ フレームに読み替えて <see cref="WorldVrmMotionHub"/> へ渡す。
/// VMC の座標は Unity 左手系なので、回転の Y と Z の符号を反転して取り込む。
/// </summary>
internal sealed class VmcReceiver : IVmcSink
{
    /// <summary>VMC Protocol の既定ポート (39539)。</summary>
    public const int DefaultPort = 39539;
    /// <summary>
    /// Serializes Start and Stop so replacing and clearing current never interleave; Current and
    /// IsRunning read the field without taking it.
    /// </summary>
    static readonly object gate = new();
    static VmcReceiver? current;

    /// <summary>稼働中のインスタンス。停止中は null。</summary>
    public static VmcReceiver? Current { get { return current; } }

    /// <summary>受信しているポート番号。</summary>
    public int Port { get; }

    /// <summary>受けたデータグラムの件数 (診断用)。</summary>
    public long Datagrams { get; private set; }

    /// <summary>処理した OSC メッセージの件数。</summary>
    public long Messages { get; private set; }

    /// <summary>最後にデータを受けた時刻 (ms、0=未受信)。</summary>
    public long LastReceivedMs { get; private set; }

    /// <summary>送り手が OK メッセージで知らせたロード状態 (未受信は -1)。</summary>
    public int Loaded { get; private set; } = -1;

    /// <summary>直近の受信エラー (なければ空)。</summary>
    public string Error { get; private set; } = "";

    readonly Socket socket;
    readonly Thread thread;
    volatile bool stopping;
    /// <summary>
    /// Latest rotation per parser bone index, already sign-flipped; boneSeenMs holds the tick of
    /// the last update, and any entry older than 1000 ms is left out of the frame. Entries start at
    /// 0, which counts as stale once the tick count passes 1000.
    /// </summary>
    readonly Quaternion[] bones = new Quaternion[VmcOscParser.BoneNames.Length];
    readonly long[] boneSeenMs = new long[VmcOscParser.BoneNames.Length];
    /// <summary>
    /// Expression weights arrive in two steps: OnBlend fills pending and marks pendingSet, and only
    /// OnBlendApply copies the marked entries into blends and stamps blendSeenMs, so a partly
    /// received batch never reaches the frame.
    /// </summary>
    readonly float[] pending = new float[WorldVrmMotionHub.CaptureExpressions.Length];
    readonly bool[] pendingSet = new bool[WorldVrmMotionHub.CaptureExpressions.Length];
    readonly float[] blends = new float[WorldVrmMotionHub.CaptureExpressions.Length];
    readonly long[] blendSeenMs = new long[WorldVrmMotionHub.CaptureExpressions.Length];
    /// <summary>
    /// Reused for every push; masks, curls and eye fields are rewritten each time, while Rotations
    /// and Expressions entries are written only where their mask bit is set.
    /// </summary>
    readonly AvatarMotionCaptureWire frame = new();
    /// <summary>
    /// changed is set by bone and apply callbacks and cleared only when Push passes its throttle;
    /// lastPushMs is the tick of that push.
    /// </summary>
    bool changed;
    long lastPushMs;

    VmcReceiver(int port)
    {
        Port = port;
        socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        // Bound to loopback only, so only senders on this machine reach it; a port already taken
        // makes Bind throw, which Start turns into its error text.
        socket.Bind(new IPEndPoint(IPAddress.Loopback, port));
        // A background thread does not keep the process alive; Run exits once stopping is set or
        // the socket fails.
        thread = new Thread(Run)
        {
            Name = "VMC receiver",
            IsBackground = true,
            Priority = ThreadPriority.BelowNormal,
        };
        thread.Start();
    }

    /// <summary>受信を始める。失敗したら false と理由を返す (ポート競合など)。</summary>
    public static bool Start(int port, out string error)
    {
        error = "";
        lock (gate)
        {
            // Any previous receiver is shut down first; Stop takes the same lock again, which
            // Monitor allows on the same thread. If construction then throws, current stays null.
            Stop();
            try
            {
                current = new VmcReceiver(port);
                return true;
            }
            catch (Exception ex)
            {
                error = ex is SocketException { SocketErrorCode: SocketError.AddressAlreadyInUse }
                    ? $"ポート {port} はほかのアプリが使っています"
                    : ex.Message;
                return false;
            }
        }
    }

    /// <summary>受信を止める。</summary>
    public static void Stop()
    {
        lock (gate)
        {
            VmcReceiver? r = current;
            current = null;
            if (r == null) return;
            // stopping is set before closing so the exception Run then gets from the closed socket
            // is not stored in Error.
            r.stopping = true;
            try { r.socket.Close(); }
            catch { }
            // 受信が止まったらローカルのキャプチャを消す。
            WorldVrmMotionHub.ClearLocalCapture(Environment.TickCount64);
        }
    }

    /// <summary>受信中か。</summary>
    public static bool IsRunning { get { return current != null; } }

    void Run()
    {
        byte[] buffer = new byte[65536];
        while (!stopping)
        {
            int n;
            long now;
            try
            {
                // The timeout is in microseconds, so the loop rechecks stopping at least every 500
                // ms even when nothing arrives.
                if (!socket.Poll(500 * 1000, SelectMode.SelectRead)) continue;
                n = socket.Receive(buffer);
            }
            catch (Exception ex)
            {
                if (!stopping)
                {
                    Error = ex.Message;
                }
                break;
            }
            if (n <= 0) continue;
            now = Environment.TickCount64;
            Datagrams++;
            LastReceivedMs = now;
            try
            {
                // The parser's return value counts OSC messages; a throw from parsing or Push is
                // stored in Error and the loop continues with the next datagram.
                Messages += VmcOscParser.Parse(buffer.AsSpan(0, n), this);
                Push(now);
            }
            catch (Exception ex)
            {
                Error = ex.Message;
            }
        }
    }

    void IVmcSink.OnBone(int bone, Vector3 position, Quaternion rotation)
    {
        bones[bone] = new Quaternion(rotation.X, -rotation.Y, -rotation.Z, rotation.W);
        boneSeenMs[bone] = Environment.TickCount64;
        changed = true;
    }

    void IVmcSink.OnBlend(ReadOnlySpan<byte> name, float value)
    {
        int index = VmcOscParser.ExpressionIndex(name);
        if (index < 0) return;
        // Weights outside 0..1 are clamped; names ExpressionIndex does not know are dropped.
        pending[index] = Math.Clamp(value, 0f, 1f);
        pendingSet[index] = true;
    }

    void IVmcSink.OnBlendApply()
    {
        long now = Environment.TickCount64;
        for (int i = 0; i < pending.Length; i++)
        {
            if (!pendingSet[i]) continue;
            blends[i] = pending[i];
            blendSeenMs[i] = now;
            pendingSet[i] = false;
        }
        changed = true;
    }

    void IVmcSink.OnOk(int loaded)
    {
        Loaded = loaded;
    }

    void Push(long now)
    {
        // 変化があったときだけ、15ms 以上の間隔で送る。
        if (!changed || now - lastPushMs < 15) return;
        changed = false;
        lastPushMs = now;
        // 1 秒以内に届いたボーンだけを載せる。
        uint mask = 0;
        WorldVrmBone[] captureBones = WorldVrmMotionHub.CaptureBones;
        for (int i = 0; i < captureBones.Length; i++)
        {
            // Capture bones that SourceBone maps to -1 are never included in the mask; bit i of
            // BoneMask marks frame.Rotations[i] as valid.
            int source = SourceBone(captureBones[i]);
            if (source < 0 || now - boneSeenMs[source] > 1000)
                continue;
            frame.Rotations[i] = bones[source];
            mask |= 1u << i;
        }

        frame.BoneMask = mask;
        // 指は 3 関節の平均角 (0..85 度) を 0..254 にする。古いときは 255 (なし)。
        for (int hand = 0; hand < 2; hand++)
        {
            for (int finger = 0; finger < 5; finger++)
            {
                // Finger joints are three consecutive parser entries per finger, 15 per hand, from
                // index 16; only the first joint's timestamp decides freshness. E.g. joint angles
                // 30, 45 and 60 average 45, and 45 / 85 * 254 = 134.5, stored as 134 because the
                // cast truncates.
                int basis = 16 + hand * 15 + finger * 3;
                if (now - boneSeenMs[basis] > 1000)
                {
                    frame.FingerCurl[hand * 5 + finger] = 255;
                    continue;
                }
                float curl = 0f;
                for (int joint = 0; joint < 3; joint++)
                {
                    curl += Angle(bones[basis + joint]);
                }
                frame.FingerCurl[hand * 5 + finger] = (byte)Math.Clamp(curl / 3f / 85f * 254f, 0f, 254f);
            }
        }

        ushort exprMask = 0;
        for (int i = 0; i < blends.Length; i++)
        {
            if (now - blendSeenMs[i] > 1000) continue;
            // Weight 0.5 becomes 127.5 and is stored as 127; bit i of ExpressionMask marks entry i
            // as fresh.
            frame.Expressions[i] = (byte)Math.Clamp(blends[i] * 255f, 0f, 255f);
            exprMask |= (ushort)(1 << i);
        }
        frame.ExpressionMask = exprMask;

        // 目のボーン (6) の向きから視線の Yaw/Pitch を出す。
        bool eyes = now - boneSeenMs[6] <= 1000;
        frame.HasEyes = eyes;
        if (eyes)
        {
            // Rotating the forward axis gives the gaze direction; e.g. gaze (0.5, 0, 0.866) yields
            // yaw atan2(0.5, 0.866) = 30 degrees and pitch 0. The clamped values are cast to
            // sbyte, truncating toward zero.
            Vector3 gaze = Vector3.Transform(Vector3.UnitZ, bones[6]);
            float yaw = MathF.Atan2(gaze.X, gaze.Z) * 180f / MathF.PI;
            float pitch = MathF.Asin(Math.Clamp(gaze.Y, -1f, 1f)) * 180f / MathF.PI;
            frame.EyeYaw = (sbyte)Math.Clamp(yaw, -60f, 60f);
            frame.EyePitch = (sbyte)Math.Clamp(pitch, -40f, 40f);
        }
        // Only the low 32 bits of the tick count are kept, so SenderMs wraps around.
        frame.SenderMs = (uint)now;

        // A frame with neither fresh bones nor fresh expressions is not sent, even if fingers or
        // eyes are fresh.
        if (mask != 0 || exprMask != 0) WorldVrmMotionHub.SetLocalCapture(frame, now);
    }

    static int SourceBone(WorldVrmBone bone) => bone switch
    {
        WorldVrmBone.Hips => 0,
        WorldVrmBone.Spine => 1,
        WorldVrmBone.Chest => 2,
        WorldVrmBone.UpperChest => 3,
        WorldVrmBone.Neck => 4,
        WorldVrmBone.Head => 5,
        WorldVrmBone.LeftShoulder => 8,
        WorldVrmBone.LeftUpperArm => 9,
        WorldVrmBone.LeftLowerArm => 10,
        WorldVrmBone.LeftHand => 11,
        WorldVrmBone.RightShoulder => 12,
        WorldVrmBone.RightUpperArm => 13,
        WorldVrmBone.RightLowerArm => 14,
        WorldVrmBone.RightHand => 15,
        _ => -1,
    };

    /// <summary>
    /// Rotation angle in degrees, 0..180; using |W| picks the shorter of the two equivalent
    /// rotations, e.g. W = 0.924 gives about 45 degrees.
    /// </summary>
    static float Angle(Quaternion q) => 2f * MathF.Acos(Math.Clamp(MathF.Abs(q.W), 0f, 1f)) * 180f / MathF.PI;

    /// <summary>診断用の 1 行。</summary>
    public string Describe(long nowMs)
    {
        // age stays -1 until the first datagram, since LastReceivedMs is 0 until then.
        long age = LastReceivedMs == 0 ? -1 : nowMs - LastReceivedMs;
        return $"port={Port} datagrams={Datagrams} messages={Messages} lastMs={age} " +
            $"loaded={Loaded} error='{Error}'";
    }
}
