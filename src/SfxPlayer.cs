/*
 * Mixes sound pads held in memory into an output buffer for an audio delivery thread, while other
 * threads load, clear, set volumes on and release pads. Pad data, per-pad volumes and hold states
 * are shared through Volatile reads and writes. LoadPad publishes an immutable PadSound per pad,
 * and voices keep their own reference to it, so replacing or clearing a pad does not cut a sound
 * already playing. Render clears the destination and runs the pending-start and held-voice steps.
 * It then mixes each active voice with channel conversion, optional looping and a linear fade-out.
 */
using System;
using System.Threading;

namespace PribeZa
{
    /// <summary>
    /// 効果音パッド: 11 個のパッドを持つ。
    /// PAD0..8 はワンショット、PAD9 (0) と PAD10 (・) は押している間だけ鳴らす。
    /// すべてメモリに展開したサンプル値を配送スレッドで合成する。
    /// </summary>
    public sealed partial class SfxPlayer
    {
        public const int OneShotPadCount = 9;
        public const int PadIndexZero = 9;
        public const int PadIndexDot = 10;
        public const int PadCount = 11;
        public const int MaxVoices = 16;
        public const double MaxSeconds = 30;
        private const double ReleaseFadeSeconds = 0.008;

        /// <summary>
        /// True for 9 and 10 only, the two indices after the one-shot range. Every other index,
        /// including out-of-range ones, is not momentary.
        /// </summary>
        public static bool IsMomentary(int index) => index >= PadIndexZero && index < PadCount;

        private readonly PadSound?[] pads = new PadSound?[PadCount];
        private readonly float[] padVolumes = new float[PadCount];
        private readonly int[] pendingTriggers = new int[PadCount];
        private readonly int[] holdStates = new int[PadCount];
        private readonly Voice[] voices = new Voice[MaxVoices];
        private volatile float masterVolume = 0.8f;
        /// <summary>
        /// Rate of the most recently loaded material. It starts at 48000 and changes only when
        /// LoadPad receives a positive rate.
        /// </summary>
        private int sampleRate = 48000;
        private long voiceSeq;

        public SfxPlayer()
        {
            for (int i = 0; i < PadCount; i++) padVolumes[i] = 1f;
            // -1 marks a voice as not tied to any momentary pad, because the default 0 would name
            // pad 0.
            for (int i = 0; i < voices.Length; i++) voices[i].HoldPad = -1;
        }

        public float MasterVolume
        {
            get => masterVolume;
            set => masterVolume = Math.Clamp(value, 0f, 1f);
        }

        /// <summary>最後に読めた素材の sampleRate。該当なしなら既定値。</summary>
        public int SampleRate => Volatile.Read(ref sampleRate);

        public float GetPadVolume(int index) =>
            IsValidIndex(index) ? Volatile.Read(ref padVolumes[index]) : 0f;

        public void SetPadVolume(int index, float volume)
        {
            if (!IsValidIndex(index)) return;
            // Invalid indices are ignored and the volume is clamped to 0..1. The volatile write
            // lets the delivery thread see the new value.
            Volatile.Write(ref padVolumes[index], Math.Clamp(volume, 0f, 1f));
        }

        /// <summary>
        /// 取り込み済みの PCM32F インターリーブ値から音を登録する。差し替え直後の現在再生は継続する。
        /// MaxSeconds 超を切り詰めた素材は truncated を渡す。
        /// </summary>
        public bool LoadPad(int index, string filePath, float[] samples, int channels, int sampleRate, bool truncated = false)
        {
            if (!IsValidIndex(index) || samples == null || samples.Length == 0)
            {
                return false;
            }
            // The samples must hold whole interleaved frames. For example, 96000 values with 2
            // channels give 48000 frames, while 96001 values are rejected.
            if (channels <= 0 || samples.Length % channels != 0)
            {
                return false;
            }
            int frames = samples.Length / channels;
            var sound = new PadSound(samples, frames, channels, filePath ?? "", truncated);
            // A rate of zero or less keeps the previous SampleRate. Render steps through the
            // samples one source frame per output frame, with no rate conversion.
            if (sampleRate > 0) Volatile.Write(ref this.sampleRate, sampleRate);
            // A voice that still holds the old PadSound keeps using it, so a sound already playing
            // finishes on the old data.
            Volatile.Write(ref pads[index], sound);
            PadChanged?.Invoke(index);
            return true;
        }

        /// <summary>
        /// パッドを空にする。新規トリガーは止まり、再生中の音は残る。
        /// </summary>
        public void ClearPad(int index)
        {
            if (!IsValidIndex(index)) return;
            Volatile.Write(ref pads[index], null);
            PadChanged?.Invoke(index);
        }

        public void Release(int index)
        {
            // Only pads 9 and 10 have a hold state. Other indices return without raising
            // PadHoldChanged.
            if (!IsMomentary(index)) return;
            Volatile.Write(ref holdStates[index], 0);
            PadHoldChanged?.Invoke(index, false, Volatile.Read(ref padVolumes[index]));
        }

        public void ReleaseAll()
        {
            for (int i = PadIndexZero; i < PadCount; i++)
            {
                Volatile.Write(ref holdStates[i], 0);
                PadHoldChanged?.Invoke(i, false, Volatile.Read(ref padVolumes[i]));
            }
        }

        public bool IsHeld(int index) =>
            IsMomentary(index) && Volatile.Read(ref holdStates[index]) != 0;

        /// <summary>配送スレッドから呼ぶ。鳴っている音を dest に合成し、1 つでも鳴っていれば true を返す。</summary>
        public bool Render(float[] dest, int frames, int outChannels)
        {
            // Invalid arguments, or a buffer shorter than frames × outChannels, return false
            // without touching dest. For example, 512 stereo frames need 1024 floats.
            if (dest == null || frames <= 0 || outChannels <= 0) return false;
            int needed = frames * outChannels;
            if (needed > dest.Length) return false;
            // Only the first needed values are zeroed, and every voice then adds onto this
            // silence.
            Array.Clear(dest, 0, needed);
            StartPendingVoices();
            UpdateHeldVoices();
            bool any = false;
            // Each slot is accessed as voices[i] because Voice is a struct. A local copy would
            // lose the updated position and fade counters.
            for (int i = 0; i < voices.Length; i++)
            {
                PadSound? sound = voices[i].Sound;
                if (sound == null) continue;
                // A voice counts as sounding for this call even if it ends partway through it.
                any = true;
                int pos = voices[i].Pos;
                float volume = voices[i].Volume;
                int srcCh = sound.Channels;
                float[] samples = sound.Samples;
                bool loop = voices[i].Loop;
                int frame = 0;
                while (frame < frames)
                {
                    // Each run is bounded by both the remaining output frames and the remaining
                    // source frames. With 512 output frames, a 1000-frame sound and pos 800, the
                    // first run is 200; a looping voice then wraps to 0 and fills the other 312.
                    int run = Math.Min(frames - frame, sound.Frames - pos);
                    if (run <= 0) break;
                    for (int f = 0; f < run; f++)
                    {
                        int srcIndex = (pos + f) * srcCh;
                        int dstIndex = (frame + f) * outChannels;
                        float frameVolume = volume;
                        // While a fade is active, the gain falls linearly. With FadeLength 384 and
                        // FadeRemaining 384, f = 0 gets full volume and f = 383 gets 1/384 of it.
                        if (voices[i].FadeRemaining > 0)
                        {
                            int left = voices[i].FadeRemaining - f;
                            frameVolume = left <= 0 ? 0 : volume * left / voices[i].FadeLength;
                        }
                        MixFrame(samples, srcIndex, srcCh, dest, dstIndex, outChannels, frameVolume);
                    }
                    if (voices[i].FadeRemaining > 0)
                    {
                        voices[i].FadeRemaining -= run;
                        // When the fade runs out, the slot is reset to an empty voice with HoldPad
                        // -1 and mixing stops in the middle of the run.
                        if (voices[i].FadeRemaining <= 0)
                        {
                            voices[i] = default;
                            voices[i].HoldPad = -1;
                            break;
                        }
                    }
                    frame += run;
                    pos += run;
                    if (pos >= sound.Frames)
                    {
                        // A non-looping voice frees its slot at the end of the sound. A looping
                        // voice restarts at frame 0 within the same call.
                        if (!loop)
                        {
                            voices[i].Sound = null;
                            voices[i].Pos = 0;
                            break;
                        }
                        pos = 0;
                    }
                }
                // The position is written back only for a voice still sounding, so freed slots
                // keep Pos 0.
                if (voices[i].Sound != null) voices[i].Pos = pos;
            }
            return any;
        }

        private int FindHoldVoice(int pad)
        {
            for (int i = 0; i < voices.Length; i++)
            {
                if (voices[i].Sound != null && voices[i].HoldPad == pad) return i;
            }
            return -1;
        }

        /// <summary>
        /// Adds one frame, scaled by vol, into dest. Equal channel counts copy straight across, and
        /// a mono source goes equally to every output channel. A mono output takes the average of
        /// the source channels, for example 0.4 and 0.2 give 0.3. Otherwise the first min(srcCh,
        /// outCh) channels map straight across, so a 6-channel source into stereo uses only
        /// channels 0 and 1.
        /// </summary>
        private static void MixFrame(
            float[] src,
            int si,
            int srcCh,
            float[] dest,
            int di,
            int outCh,
            float vol)
        {
            if (srcCh == outCh)
            {
                for (int c = 0; c < outCh; c++) dest[di + c] += src[si + c] * vol;
                return;
            }
            if (srcCh == 1)
            {
                // モノ素材は全チャンネルへ等しく入れる
                float v = src[si] * vol;
                for (int c = 0; c < outCh; c++) dest[di + c] += v;
                return;
            }
            if (outCh == 1)
            {
                float sum = 0;
                for (int c = 0; c < srcCh; c++) sum += src[si + c];
                dest[di] += sum / srcCh * vol;
                return;
            }
            int n = Math.Min(srcCh, outCh);
            for (int c = 0; c < n; c++) dest[di + c] += src[si + c] * vol;
        }

        /// <summary>
        /// Returns the first empty slot if there is one. Otherwise it picks the voice with the
        /// lowest Seq that is not tied to a held pad, and returns slot 0 if every busy slot is tied
        /// to one.
        /// </summary>
        private int FindFreeVoice()
        {
            int oldest = -1;
            long oldestSeq = long.MaxValue;
            for (int i = 0; i < voices.Length; i++)
            {
                if (voices[i].Sound == null) return i;
                if (voices[i].HoldPad >= 0) continue;
                if (voices[i].Seq < oldestSeq)
                {
                    oldestSeq = voices[i].Seq;
                    oldest = i;
                }
            }
            return oldest >= 0 ? oldest : 0;
        }

        private static bool IsValidIndex(int index) => index >= 0 && index < PadCount;

        /// <summary>
        /// Immutable snapshot of one loaded pad: interleaved samples with their frame and channel
        /// counts.
        /// </summary>
        private sealed class PadSound
        {
            public PadSound(float[] samples, int frames, int channels, string filePath, bool truncated)
            {
                Samples = samples;
                Frames = frames;
                Channels = channels;
                FilePath = filePath;
                Truncated = truncated;
            }

            public float[] Samples { get; }
            public int Frames { get; }
            public int Channels { get; }
            public string FilePath { get; }
            public bool Truncated { get; }
        }

        /// <summary>
        /// Playback state for one slot, where a null Sound marks the slot as free. Seq orders
        /// voices for reuse, HoldPad links a voice to a momentary pad or is -1, and FadeRemaining
        /// with FadeLength drive the fade in Render.
        /// </summary>
        private struct Voice
        {
            public PadSound? Sound;
            public int Pos;
            public float Volume;
            public long Seq;
            public int HoldPad;
            public bool Loop;
            public int FadeRemaining;
            public int FadeLength;
        }

        public event Action<int, float>? PadTriggered;
        /// <summary>
        /// Raised by Release and ReleaseAll with the pad index, false, and the pad's current
        /// volume.
        /// </summary>
        public event Action<int, bool, float>? PadHoldChanged;
        public event Action<int>? PadChanged;
    }
}
