/*
 * Supplies the sync-test measurement signal, a click train or silence, either by handing it to the
 * native test-signal generator through AsioManager or by writing 16-bit PCM into caller buffers.
 * Start, TryArmNative and PollNativeLatch set up or promote the state, FillBuffer is called once
 * per buffer to write samples or mirror the native counters, and Stop tears it down. All mutable
 * state is shared under lockObj. The one-shot OnFinished handler is queued to the thread pool so
 * that it runs outside the lock. The armed path needs TryArmNative first, then repeated
 * PollNativeLatch calls until the native status reports the committed state.
 */
using System;
using System.Threading;
using PribeZa.NativeBridge;

namespace PribeZa
{
    /// <summary>
    /// 同期テスト用の測定信号 (クリック列 / 無音) の供給源。
    ///
    /// ASIO のネイティブ監視が動いていればネイティブ側のテスト信号を使い、
    /// そうでなければ <see cref="FillBuffer"/> で 16-bit PCM のサンプルを書き込む。
    /// </summary>
    public static class TestSignalInjector
    {
        /// <summary>注入する測定信号の種類。</summary>
        public enum SignalType
        {
            /// <summary>無音 (基準雑音の測定用)。</summary>
            Silence,

            /// <summary>矩形のクリック列。</summary>
            ClickTrain
        }

        /// <summary>ネイティブのテスト信号が立ち上がりを確定した状態の値。</summary>
        private const int NativeStateCommitted = 2;

        // 状態の概要:
        //   - IsActive は信号が走っているか
        //   - Position はいままでに書き込んだサンプル数
        //   - PulsesEmitted は書き出したクリック数
        //   - OnFinished — 全クリックを書き出した直後に 1 回呼ばれる報知。
        //     ロック外のスレッドプールから呼ばれる。
        private static readonly object lockObj = new object();

        /// <summary>
        /// These defaults hold only until the first Start or TryArmNative call, because SetParams
        /// overwrites every one of them.
        /// </summary>
        public static SignalType Type { get; private set; } = SignalType.ClickTrain;

        /// <summary>
        /// This is the spacing between click starts. SetParams keeps it at 1 or more, so the modulo
        /// and division in FillBuffer never divide by zero.
        /// </summary>
        public static int PeriodSamples { get; private set; } = 9600;
        public static int TotalPulses { get; private set; } = 100;
        public static double Amplitude { get; private set; } = 0.7;

        public static bool IsActive { get; private set; }
        /// <summary>
        /// Position counts frames, not bytes: FillBuffer adds the frame count, and the click test
        /// indexes it per frame.
        /// </summary>
        public static long Position { get; private set; }
        public static int PulsesEmitted { get; private set; }

        /// <summary>
        /// テスト信号がネイティブ側で動いているか。この間は自前のクリック書き込みを止め、
        /// ネイティブの集計を写すだけにする。
        /// </summary>
        public static bool NativeOwned { get; private set; }

        /// <summary>
        /// ネイティブ側へ立ち上がり起動で預け、まだ立ち上がりが確定していない「構え済み」の状態。
        /// </summary>
        public static bool NativeArmed { get; private set; }

        /// <summary>
        /// ネイティブのテスト信号を開始したときの番号。この番号以降の状態だけを扱う。
        /// </summary>
        private static int nativeSerial;

        /// <summary>信号が全クリック書き出し完了した直後に 1 回呼ばれます。</summary>
        public static event Action? OnFinished;

        /// <summary>現在の設定で信号を開始します。</summary>
        public static void Start(SignalType type, int periodSamples, int totalPulses, double amplitude)
        {
            // Parameters and flags change under the same lock FillBuffer takes, so a buffer fill
            // never sees a half-applied configuration.
            lock (lockObj)
            {
                SetParams(type, periodSamples, totalPulses, amplitude);
                // A positive serial means the native side took the signal. A result of 0 or less
                // leaves NativeOwned false, so FillBuffer writes the PCM itself.
                int serial = TryStartNative(armed: false, 0f);
                NativeOwned = serial > 0;
                NativeArmed = false;
                nativeSerial = serial;
                IsActive = true;
            }
        }

        /// <summary>
        /// テスト信号をネイティブ側へ立ち上がり起動で預けます。
        /// ネイティブで開始できなかったときは <c>false</c>。
        /// </summary>
        public static bool TryArmNative(SignalType type, int periodSamples,
            int totalPulses, double amplitude, float armThreshold)
        {
            lock (lockObj)
            {
                // SetParams has already replaced the parameters and reset the counters before a
                // possible failure below, so a false return still leaves the new settings in
                // place.
                SetParams(type, periodSamples, totalPulses, amplitude);
                int serial = TryStartNative(armed: true, armThreshold);
                if (serial <= 0) return false;   // 失敗報知は TryStartNative 内
                nativeSerial = serial;
                NativeArmed = true;
                NativeOwned = false;
                // IsActive stays false while armed, so FillBuffer writes and counts nothing until
                // PollNativeLatch sees the committed state.
                IsActive = false;
                return true;
            }
        }

        /// <summary>
        /// 構えの判定。立ち上がりが確定していたら集計を始め、IsActive を立てて <c>true</c>。
        /// 構えていない・状態が読めない・まだ確定していないときは <c>false</c>。
        /// </summary>
        public static bool PollNativeLatch(out float peak, out int peer, out int offsetFrames)
        {
            // The out values get their sentinels before any early return, so a false result always
            // reports peak 0 and peer and offset -1.
            peak = 0;
            peer = -1;
            offsetFrames = -1;
            lock (lockObj)
            {
                if (!NativeArmed) return false;
                AsioManager? mgr = AsioManager.InstanceOrNull;
                if (mgr == null || !mgr.TryGetNativeTestSignalStatus(out NativeAudioCoreInterop.SsAudioTestSignalStatus status))
                    return false;
                // A status whose applied serial is older than the one saved at arming belongs to
                // an earlier start and is ignored.
                if (status.AppliedSerial < (uint)nativeSerial) return false;   // まだ古い信号の状態
                if (status.State != NativeStateCommitted) return false;   // 立ち上がっていない
                peak = status.LatchPeak;
                peer = status.LatchPeer;
                offsetFrames = status.LatchOffsetFrames;
                // Moving from armed to owned resets the counters, so the mirror in FillBuffer
                // starts from zero at the latch point.
                NativeArmed = false;
                NativeOwned = true;
                Position = 0L;
                PulsesEmitted = 0;
                IsActive = true;
                return true;
            }
        }

        /// <summary>信号を停止します。</summary>
        public static void Stop()
        {
            lock (lockObj)
            {
                // Only a signal held or armed on the native side needs a native stop. Position and
                // PulsesEmitted keep their last values, and OnFinished is not cleared.
                if (NativeOwned || NativeArmed)
                {
                    AsioManager.InstanceOrNull?.StopNativeTestSignal();
                }
                NativeOwned = false;
                NativeArmed = false;
                IsActive = false;
            }
        }

        private static void SetParams(SignalType type, int periodSamples, int totalPulses, double amplitude)
        {
            Type = type;
            // Clamping examples: periodSamples 0 becomes 1, totalPulses -5 becomes 0, and
            // amplitude 1.3 becomes 1.0. With TotalPulses at 0, the first active FillBuffer call
            // already counts as finished.
            PeriodSamples = Math.Max(1, periodSamples);
            TotalPulses = Math.Max(0, totalPulses);
            Amplitude = Math.Clamp(amplitude, 0d, 1d);
            Position = 0L;
            PulsesEmitted = 0;
        }

        /// <summary>
        /// ネイティブのテスト信号を開始します。ASIO のネイティブ監視が動いていないときは 0 を返し、
        /// C# 側の書き込みだけになる。
        /// </summary>
        private static int TryStartNative(bool armed, float armThreshold)
        {
            AsioManager? mgr = AsioManager.InstanceOrNull;
            // With no manager, or with the native monitor inactive, this returns 0 without
            // logging, and the C# writer takes over.
            if (mgr == null || !mgr.IsNativeMonitorActive) return 0;
            int serial = mgr.StartNativeTestSignal(
                Type == SignalType.ClickTrain ? 1 : 0,
                PeriodSamples, TotalPulses, (float)Amplitude,
                armed, armThreshold);
            // Any non-positive result from the native start is logged, and the caller treats it
            // the same as no native support.
            if (serial <= 0)
                AppLog.Warn("SyncTest", $"ネイティブの注入を開始できませんでした (rc={serial})。C# の写しだけに注入します (ネイティブ送信には乗りません)");
            return serial;
        }

        /// <summary>
        /// フレーム数ぶんの信号を 16-bit PCM で <paramref name="dest"/> へ書き込みます。
        /// ネイティブ側が信号を持っているときは書き込まず、位置とクリック数の集計だけを進める。
        /// </summary>
        public static void FillBuffer(byte[] dest, int frames, int channels)
        {
            // Invalid arguments return before the lock, leaving dest and every counter untouched.
            if (dest == null || frames <= 0 || channels <= 0) return;

            lock (lockObj)
            {
                if (!IsActive) return;

                if (NativeOwned)
                {
                    // 信号の出力はネイティブ側が持つ。ここではネイティブの集計を位置の写しに映す。
                    AsioManager? mgrNative = AsioManager.InstanceOrNull;
                    // The counters are copied only from a status whose serial is at least the
                    // current one, so a stale status never overwrites them.
                    if (mgrNative != null && mgrNative.TryGetNativeTestSignalStatus(
                            out NativeAudioCoreInterop.SsAudioTestSignalStatus statusNative)
                        && statusNative.AppliedSerial >= (uint)nativeSerial)
                    {
                        Position = statusNative.Position;
                        PulsesEmitted = statusNative.PulsesEmitted;   // 書き出した数 (クリックが鳴った数ではない)
                    }
                    else
                    {
                        // 状態が読めないときは周期から集計を進める。
                        Position += frames;
                        // Fallback count is ceil(Position / PeriodSamples), capped at TotalPulses.
                        // With a period of 9600, Position 9600 gives 19199/9600 = 1 (only frame 0
                        // has clicked), and Position 9601 gives 2.
                        PulsesEmitted = (int)Math.Min(TotalPulses,
                            Math.Max(0L, (Position + PeriodSamples - 1L) / PeriodSamples));
                    }
                    NotifyIfFinished();
                    return;
                }

                int needBytes = frames * channels * 2;
                // For example, 480 stereo frames need 1920 bytes. A shorter buffer returns without
                // advancing Position, so the schedule does not move for that call.
                if (dest.Length < needBytes) return;

                // --- ビルダー (16-bit PCM 固定) ---
                Array.Clear(dest, 0, needBytes);

                // Once every pulse has been emitted, the buffer stays all zeros while Position
                // keeps advancing.
                if (PulsesEmitted < TotalPulses)
                {
                    // Scales to the 16-bit peak with truncation: 0.7 × 32767 = 22936.9, which
                    // becomes 22936.
                    short amp = (short)(Math.Clamp(Amplitude, 0, 1) * 32767);

                    for (int i = 0; i < frames; i++)
                    {
                        long absSample = Position + i;
                        // A pulse falls on every absolute frame that is a multiple of the period
                        // (0, 9600, 19200, …). Each click is a single frame at amplitude on every
                        // channel.
                        if (absSample % PeriodSamples == 0)
                        {
                            // Stopping at the quota leaves the rest of this buffer silent.
                            if (PulsesEmitted >= TotalPulses) break;

                            // Silence still counts pulses on the same schedule, so it finishes
                            // after the same number of frames a click train would take.
                            if (Type == SignalType.ClickTrain)
                            {
                                int p = i * channels * 2;
                                for (int c = 0; c < channels; c++)
                                {
                                    int idx = p + c * 2;
                                    // Little-endian sample bytes: 22936 is 0x5998, written as 0x98
                                    // then 0x59.
                                    dest[idx]     = (byte)(amp & 0xFF);
                                    dest[idx + 1] = (byte)((amp >> 8) & 0xFF);
                                }
                            }
                            PulsesEmitted++;
                        }
                    }
                }
                Position += frames;
                NotifyIfFinished();
            }
        }

        /// <summary>
        /// 全クリックを書き出した直後の報知。1 本あたり 1 回。
        /// </summary>
        private static void NotifyIfFinished()
        {
            // Finished means PulsesEmitted has reached TotalPulses. Every later call after that
            // also reaches this point, but finds no handler.
            if (PulsesEmitted < TotalPulses) return;
            Action? cb = OnFinished;
            if (cb == null) return;
            // The handler is cleared before it is queued, so it fires once per subscription. A
            // later run needs a fresh subscription.
            OnFinished = null;
            // Callers hold lockObj here, so running the handler on the thread pool keeps it from
            // executing inside the lock.
            ThreadPool.QueueUserWorkItem(_ => cb());   // ロックの外で実行する
        }
    }
}
