/*
 * Runs on the recording client and turns the capture buffer into pitch frames. Start notes the
 * buffer's write position, and each Pump call cuts 1024-sample windows ending every 800 samples up
 * to the current write position. For each window it takes the peak of the newest hop, detects
 * pitch when that peak passes the silence gate, and appends the pitch and peak to the take until
 * frameCapacity is reached. When armed, windows advance without recording until a peak reaches the
 * trigger threshold. After each append, RefineLastFrames unvoices outlier and isolated frames and
 * trims bad onsets, using run-tracking fields that Start resets.
 */
using System;

namespace PribeZa
{
    // 録音者の手元で、マイクの書き込みバッファから音程フレームを順に切り出す。
    // 読むのは書き込み位置までで、バッファを消費しない。
    internal sealed class WorldVoiceGraphRecorder
    {
        public string ItemId { get; private set; } = "";
        public bool IsRecording => ItemId.Length > 0;
        public WorldVoiceTake Take => take;
        public float Bpm { get; private set; }                // 録音開始時に固定する拍網
        public float StartBeat { get; private set; }
        public long StartedUnixMs { get; private set; }
        public bool IsArmed { get; private set; }             // 待機中。まだ時刻を進めない
        public bool TriggeredThisPump { get; private set; }   // 今回の拍動で無音を越えたか
        public bool IsFull => !IsArmed && take.Count >= frameCapacity;
        /// <summary>
        /// E.g. 100 frames give 100 · 50 / 1000 = 5.0 s.
        /// </summary>
        public double ElapsedSeconds => take.Count * 50 / 1000.0;

        private const float SilencePeak = 0.004f;             // 音量ゲート（窓の最後のホップ）
        private const float TriggerPeak = 0.02f;              // 待機を抜ける閾値
        /// <summary>
        /// Each frame moves the window end by 800 samples, so consecutive 1024-sample windows
        /// overlap by 224.
        /// </summary>
        public const int HopSamples = 800;

        private readonly float[] window = new float[1024];
        private readonly VoicePitchDetector detector = new();
        private readonly WorldVoiceTake take = new();
        private long nextFrameEndPosition;                    // 次に切るフレームの終端
        private int frameCapacity;                            // 録音できるフレーム数
        // 発声の頭の拾い直しではありえない広い跳び。
        private const float OutlierSemitones = 7f;
        /// <summary>
        /// Once a run reaches this length, TrimOnset can read frames runStart + 1 to runStart + 3
        /// without running past the take.
        /// </summary>
        private const int SettleFrames = 4;
        private const int MaxTrimmedOnsetFrames = 3;

        public void Start(string itemId, int capacity, float bpm, float startBeat, long unixNowMs, bool waitForSound = false)
        {
            ItemId = itemId ?? "";
            // E.g. a capacity of 0 becomes 1 and 900 becomes 600.
            frameCapacity = Math.Clamp(capacity, 1, 600);
            Bpm = bpm;
            StartBeat = startBeat;
            StartedUnixMs = unixNowMs;
            IsArmed = waitForSound;
            TriggeredThisPump = false;
            take.Clear();
            // 無音を跨いだ区間をまたがないように、頭の判定も録音ごとに切る。
            voicedRunStart = -1;
            voicedRunLength = 0;
            voicedRunTrimmed = false;
            // 最初のフレームは開始時点の書き込み位置から1ホップ先で切る。
            nextFrameEndPosition = WorldVoiceCapture.WritePosition + HopSamples;
        }

        /// <summary>
        /// Index of the first frame in the current voiced run, or −1 when the last frame was
        /// unvoiced.
        /// </summary>
        private int voicedRunStart = -1;

        public void Stop()
        {
            ItemId = "";
            frameCapacity = 0;
            IsArmed = false;
            TriggeredThisPump = false;
            take.Clear();
        }

        /// <summary>
        /// Replaces the beat grid and start time without touching the frames already recorded.
        /// </summary>
        public void SetBeatReference(float bpm, float startBeat, long unixNowMs)
        {
            Bpm = bpm;
            StartBeat = startBeat;
            StartedUnixMs = unixNowMs;
        }

        // 書き込まれた分だけフレームを切り出す。フレームを足したら true。
        public bool Pump()
        {
            // Reset on every call, so it reports only a trigger that happened during this call.
            TriggeredThisPump = false;
            if (!IsRecording) return false;
            // Read once, so the loop stops at a fixed point even while capture keeps writing.
            long writePosition = WorldVoiceCapture.WritePosition;
            bool added = false;
            while (take.Count < frameCapacity && writePosition >= nextFrameEndPosition)
            {
                long frameEnd = nextFrameEndPosition;
                long start = frameEnd - window.Length;
                float peak = 0;
                float pitch = float.NaN;
                // If the window would start before position 0 or the read fails, the frame keeps
                // peak 0 and a NaN pitch.
                if (start >= 0 && WorldVoiceCapture.TryRead(start, window))
                {
                    // 窓で一番新しいホップの峰。窓の残りは前の音のしっぽと重なるので、ゲートには使わない。
                    for (int i = window.Length - HopSamples; i < window.Length; i++)
                    {
                        float abs = Math.Abs(window[i]);
                        if (abs > peak) peak = abs;
                    }
                    if (peak >= SilencePeak && detector.TryDetect(window, out float frequency, out float _))
                        pitch = 69f + 12f * MathF.Log2(frequency / 440f);
                }
                if (IsArmed)
                {
                    // 待機中は窓だけ進め、峰がトリガーを越えたフレームから録音に入る。
                    nextFrameEndPosition += HopSamples;
                    if (peak >= TriggerPeak)
                    {
                        IsArmed = false;
                        TriggeredThisPump = true;
                        // The triggering window becomes the first frame of the take.
                        take.Append(pitch, peak);
                        RefineLastFrames();
                        added = true;
                    }
                }
                else
                {
                    take.Append(pitch, peak);
                    RefineLastFrames();
                    nextFrameEndPosition += HopSamples;
                    added = true;
                }
            }
            return added;
        }

        // 直近のフレームを直す。外れた中央の1フレームと、発声の頭の外れを無声にする。
        // 無声を有声にはしない。
        private void RefineLastFrames()
        {
            // 両隣から共に7半音以上外れた中央のフレームは無声にする。
            int end = take.Count - 1;
            int mid = end - 1;
            // E.g. pitches 60, 68, 61: 68 is 8 and 7 semitones away from its neighbours, so it is
            // unvoiced.
            if (mid >= 1 && take.IsVoiced(mid) && take.IsVoiced(mid - 1) && take.IsVoiced(end)
                && Math.Abs(take.MidiAt(mid) - take.MidiAt(mid - 1)) >= OutlierSemitones
                && Math.Abs(take.MidiAt(mid) - take.MidiAt(end)) >= OutlierSemitones)
            {
                take.SetUnvoiced(mid);
            }

            // An unvoiced frame ends the run, and a run of just one frame is unvoiced when there
            // is nothing voiced before it.
            if (!take.IsVoiced(end))
            {
                // 無声を跨いだ孤立の1フレームは発声ではない。
                if (voicedRunStart >= 0 && voicedRunLength <= 1 && (voicedRunStart == 0 || !take.IsVoiced(voicedRunStart - 1)))
                    take.SetUnvoiced(voicedRunStart);
                voicedRunStart = -1;
                voicedRunLength = 0;
                voicedRunTrimmed = false;
                return;
            }
            // The first voiced frame after silence starts a new run.
            if (voicedRunStart < 0) { voicedRunStart = end; voicedRunLength = 0; voicedRunTrimmed = false; }
            voicedRunLength++;
            // 有声が SettleFrames 続いたら、その run の頭を一度だけ削る。
            if (voicedRunTrimmed || voicedRunLength < SettleFrames) return;
            // The flag makes the trim happen only once per run, at its fourth frame.
            voicedRunTrimmed = true;
            TrimOnset(voicedRunStart);
        }

        private bool voicedRunTrimmed;
        private int voicedRunLength;

        // run の頭から最大3フレームを、続く3フレームの中央値と比べる。
        // 中央値に近いフレームに当たれば止め、外れたフレームは無声にする。
        private void TrimOnset(int runStart)
        {
            // E.g. run 52, 60, 61, 60: the median is 60, so 52 (8 semitones off) is unvoiced, then
            // 60 stops the loop. If any of the three isn't finite, nothing is trimmed.
            float target = Median(take.MidiAt(runStart + 1), take.MidiAt(runStart + 2), take.MidiAt(runStart + 3));
            if (!float.IsFinite(target)) return;
            for (int frame = runStart; frame < runStart + MaxTrimmedOnsetFrames; frame++)
            {
                if (!take.IsVoiced(frame)) continue;
                if (Math.Abs(take.MidiAt(frame) - target) < OutlierSemitones) return;
                take.SetUnvoiced(frame);
            }
        }
        private static float Median(float a, float b, float c)
        {
            if (!float.IsFinite(a) || !float.IsFinite(b) || !float.IsFinite(c)) return float.NaN;
            // E.g. (3, 1, 2): min(3, 1) = 1, max(3, 1) = 3, min(3, 2) = 2, and max(1, 2) = 2.
            return MathF.Max(MathF.Min(a, b), MathF.Min(MathF.Max(a, b), c));
        }
    }
}
