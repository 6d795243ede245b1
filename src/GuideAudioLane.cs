/*
 * Keeps a guide track decoded ahead into an interleaved float ring so the mixing path can pull
 * frames that stay aligned with main playback. Open builds a reader and provider, resampling when
 * the file rate differs, sizes the ring and, for non-WAV files, starts a background PCM load.
 * FillStep reads through speedPitch into the ring. Consume, ConsumeForMain and Skip drain it,
 * write zeros for lead silence and shortfalls, and turn shortfalls into frames to discard later.
 * SyncToMainSeconds re-seeks with the offset and is the only point where a finished PCM load
 * replaces the reader. Every piece of shared state is read and written under lockObj.
 */
using System;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace PribeZa;

/// <summary>
/// ガイド音源を先読みして、メインと同じ出力ストリーム上で混ぜるための一レーン。
/// 読み込み・速度処理・リングへの出し入れはすべて lockObj の範囲で行う。
/// WAV 以外のファイルは裏で PCM に展開し、出来上がったら次の同期点でリーダーを差し替える。
/// </summary>
public sealed class GuideAudioLane
{
    // 先読みリングの大きさ（frame）。出力レートの方が大きければ 1 秒分を確保する。
    private const int PrefetchBufferFrames = 48000;
    /// <summary>
    /// Upper bound of one FillStep read, in frames.
    /// </summary>
    private const int PrefetchReadFrames = 512;

    private readonly object lockObj = new();
    private readonly BgmSpeedPitchProcessor speedPitch = new();
    private NAudio.Wave.WaveStream? reader;
    private PcmFileSource? pcmSource;
    private ISampleProvider? provider;
    private int guideChannels = 2;
    private int sampleRate = 48000;
    /// <summary>
    /// Interleaved samples; readIdx, writeIdx and count are all in floats, not frames, so frames =
    /// count / guideChannels.
    /// </summary>
    private float[] ring = Array.Empty<float>();
    private float[] readScratch = Array.Empty<float>();
    private int readIdx;
    private int writeIdx;
    private int count;
    private bool sourceEnded;
    private double offsetSeconds;
    /// <summary>
    /// Output frames of silence still owed before the guide starts, set when main is earlier than
    /// the offset.
    /// </summary>
    private long leadSilenceFrames;
    /// <summary>
    /// Guide frames that the mixer skipped without reading them; DiscardPendingLocked reads and
    /// drops them so the guide catches up with main.
    /// </summary>
    private long pendingSkipFrames;
    private long underrunCount;
    private long skippedFramesTotal;
    private double speed = 1.0;
    private PcmFileSource? pendingPcm;
    /// <summary>
    /// Bumped on every start or cancel of a PCM load; a background load keeps its result only if
    /// the number is unchanged when it finishes.
    /// </summary>
    private int pcmGeneration;

    /// <summary>先読みが追いつかずガイドを飛ばした回数。0 が正常値。</summary>
    public long UnderrunCount
    {
        get { lock (lockObj) { return this.underrunCount; } }
    }

    /// <summary>アンダーランで飛ばしたガイドの累計フレーム（ms 換算は呼び出し側が行う）。</summary>
    public long SkippedFramesTotal
    {
        get { lock (lockObj) { return this.skippedFramesTotal; } }
    }

    /// <summary>リングに先読み済みのガイド再生時間（ms）。0 は先読みが空。</summary>
    public int BufferedMs
    {
        get
        {
            lock (lockObj)
            {
                // Example: count 96000 in stereo is 48000 frames, which at 48000 Hz is 1000 ms.
                int frames = this.guideChannels > 0 ? this.count / this.guideChannels : 0;
                return this.sampleRate > 0 ? (frames * 1000) / this.sampleRate : 0;
            }
        }
    }

    public void ResetStats()
    {
        lock (lockObj)
        {
            this.underrunCount = 0;
            this.skippedFramesTotal = 0;
        }
    }

    /// <summary>
    /// 次にミキサーへ渡るガイドの source 時刻（秒）。現在のリーダー位置から、リングに積んだ分、
    /// 先頭無音の残り、速度処理が抱えている分を引く。先頭無音が残っているときは負になる。
    /// リーダーが無いときは NaN。
    /// </summary>
    public double NextOutputSeconds
    {
        get
        {
            lock (lockObj)
            {
                if (this.reader == null || this.sampleRate <= 0)
                {
                    return double.NaN;
                }

                // Ring and lead-silence frames are output frames, so multiplying by speed converts
                // them to source seconds. Example: reader at 10.0 s, 24000 frames buffered at
                // 48000 Hz and speed 1 gives 9.5 s.
                int frames = this.guideChannels > 0 ? this.count / this.guideChannels : 0;
                return this.reader.CurrentTime.TotalSeconds
                    - (frames * this.speed / this.sampleRate)
                    - (this.leadSilenceFrames * this.speed / this.sampleRate)
                    - (this.speedPitch.BufferedSourceFrames / this.sampleRate);
            }
        }
    }

    /// <summary>
    /// Any extension other than .wav, compared without regard to case, gets a background PCM load.
    /// </summary>
    private static bool NeedsPcmExpansion(string filePath) =>
        !string.Equals(System.IO.Path.GetExtension(filePath), ".wav", StringComparison.OrdinalIgnoreCase);

    public string? FilePath { get; private set; }
    public bool IsLoaded { get; private set; }

    public int Channels => this.guideChannels;

    public bool Open(string filePath, int targetSampleRate)
    {
        lock (lockObj)
        {
            try
            {
                // Cancelling first invalidates a load still running for the previous file, so its
                // result cannot replace the new reader.
                CancelPcmExpansionLocked();
                this.reader?.Dispose();
                this.reader = null;
                this.pcmSource = null;
                this.sampleRate = Math.Max(1, targetSampleRate);
                AudioFileReader r = new(filePath);
                this.reader = r;
                this.guideChannels = Math.Max(1, r.WaveFormat.Channels);
                // The check compares the file rate with the requested rate, not with the clamped
                // sampleRate.
                this.provider = r.WaveFormat.SampleRate == targetSampleRate
                    ? r
                    : new WdlResamplingSampleProvider(r, targetSampleRate);

                // At least 48000 frames: 44100 Hz stereo gives 48000 × 2 floats, while 96000 Hz
                // stereo gives 96000 × 2, one second of audio.
                int n = Math.Max(PrefetchBufferFrames, this.sampleRate) * this.guideChannels;
                if (this.ring.Length != n)
                {
                    this.ring = new float[n];
                }

                // The scratch buffer only grows and is never shrunk.
                if (this.readScratch.Length < PrefetchReadFrames * this.guideChannels)
                {
                    this.readScratch = new float[PrefetchReadFrames * this.guideChannels];
                }

                ClearRingLocked();
                this.speedPitch.Configure(this.sampleRate, this.guideChannels);
                this.FilePath = filePath;
                this.IsLoaded = true;
                // Called last, after the reader is usable, so playback can start from
                // AudioFileReader while the load runs.
                StartPcmExpansionLocked(filePath);
                return true;
            }
            catch (Exception)
            {
                this.reader?.Dispose();
                this.reader = null;
                this.provider = null;
                this.IsLoaded = false;
                this.FilePath = null;
                return false;
            }
        }
    }

    private void StartPcmExpansionLocked(string filePath)
    {
        // The generation advances even for WAV files, which invalidates any earlier load still
        // running.
        int generation = ++this.pcmGeneration;
        if (!NeedsPcmExpansion(filePath))
        {
            return; // WAV は AudioFileReader のまま。
        }

        // The rate and generation are copied before Task.Run, so the task does not read fields
        // outside the lock while it loads.
        int rate = this.sampleRate;
        System.Threading.Tasks.Task.Run(() =>
        {
            PcmFileSource? pcm = PcmFileSource.TryLoad(filePath, rate);
            if (pcm == null)
            {
                return; // 展開できなかった → AudioFileReader 続行。
            }

            PcmFileSource? superseded = null;
            bool cancelled = false;
            lock (this.lockObj)
            {
                // If the generation still matches, the load is stored in pcmSource and pendingPcm
                // but not yet used; SwapToPcmLocked makes it the reader at the next sync, and the
                // seek after the swap positions it.
                if (generation == this.pcmGeneration)
                {
                    // Close／再 Open で世代が進んでいなければ採用する。
                    superseded = this.pcmSource;
                    this.pcmSource = pcm;
                    this.pendingPcm = pcm;
                    cancelled = true;
                }
            }

            // Disposal happens outside the lock, so a slow Dispose cannot stall the audio path.
            if (!cancelled)
            {
                pcm.Dispose(); // その間に Close／再 Open された。
                return;
            }

            // 以前の展開物が残っていれば破棄する。
            if (superseded != null && superseded != pcm)
            {
                superseded.Dispose();
            }
        });
    }

    private void CancelPcmExpansionLocked()
    {
        // Running loads see the changed generation and dispose their own result.
        this.pcmGeneration++;
        PcmFileSource? pending = this.pendingPcm;
        this.pendingPcm = null;
        // A load that is already the current reader is left alone here; disposing the reader is
        // left to Open or Close.
        if (pending != null && pending != this.reader)
        {
            pending.Dispose(); // まだ差し替えていない展開物（再生中のものは捨てない）。
        }

        if (this.pcmSource != null && this.pcmSource != pending && this.pcmSource != this.reader)
        {
            this.pcmSource.Dispose(); // 差し替え前の展開物が残っていれば。
        }

        // pcmSource is kept only when it is the current reader.
        if (this.pcmSource != this.reader)
        {
            this.pcmSource = null; // 再生中でなければ参照を外す。
        }
    }

    private void SwapToPcmLocked()
    {
        PcmFileSource? pcm = this.pendingPcm;
        if (pcm == null)
        {
            return;
        }

        // pendingPcm is cleared before the checks, so the same load is never swapped in twice.
        this.pendingPcm = null;
        if (this.reader == pcm)
        {
            return; // すでに差し替え済み。
        }

        NAudio.Wave.WaveStream? retired = this.reader;
        this.reader = pcm;

        // 展開物は出力レートで読み込まれているので、そのまま provider にする。
        this.provider = pcm;
        this.guideChannels = Math.Max(1, pcm.WaveFormat.Channels);
        int n = Math.Max(PrefetchBufferFrames, this.sampleRate) * this.guideChannels;
        if (this.ring.Length != n)
        {
            this.ring = new float[n];
        }

        if (this.readScratch.Length < PrefetchReadFrames * this.guideChannels)
        {
            this.readScratch = new float[PrefetchReadFrames * this.guideChannels];
        }

        this.speedPitch.Configure(this.sampleRate, this.guideChannels);

        // The old reader is disposed only after every field points at the new one.
        retired?.Dispose(); // 差し替え前のリーダーを解放。
    }

    public void Close()
    {
        lock (lockObj)
        {
            CancelPcmExpansionLocked();
            this.reader?.Dispose();
            this.reader = null;
            this.provider = null;
            this.pcmSource = null;
            this.IsLoaded = false;
            this.FilePath = null;
            ClearRingLocked();
        }
    }

    public void SetSpeedPitch(double speed, int semitones)
    {
        lock (lockObj)
        {
            // Non-positive speeds fall back to 1.0 for this lane's own timing arithmetic; the
            // parameters reach speedPitch only while a file is loaded.
            this.speed = speed > 0 ? speed : 1.0;
            if (this.IsLoaded)
            {
                this.speedPitch.SetParameters(speed, semitones);
            }
        }
    }

    public void SetOffsetSeconds(double seconds)
    {
        lock (lockObj)
        {
            this.offsetSeconds = seconds;
        }
    }

    public double OffsetSeconds
    {
        get { lock (lockObj) { return this.offsetSeconds; } }
    }

    public void SyncToMainSeconds(double mainSeconds)
    {
        lock (lockObj)
        {
            SyncToMainSecondsLocked(mainSeconds);
        }
    }

    public void ResetToStart()
    {
        lock (lockObj)
        {
            SyncToMainSecondsLocked(0);
        }
    }

    private void SyncToMainSecondsLocked(double mainSeconds)
    {
        // Swapping before the seek means the seek positions whichever reader is in use from now
        // on.
        SwapToPcmLocked();
        this.leadSilenceFrames = 0;
        this.pendingSkipFrames = 0;
        double guideSeconds = mainSeconds - this.offsetSeconds;
        if (guideSeconds < 0)
        {
            // Example: offset 2.0 s and main at 0.5 s gives −1.5 s, so at 48000 Hz and speed 1
            // there are 72000 silent output frames, and at speed 2 there are 36000; the reader
            // itself seeks to 0.
            this.leadSilenceFrames = (long)Math.Round(-guideSeconds * this.sampleRate / this.speed);
            guideSeconds = 0;
        }

        SeekReaderLocked(guideSeconds);
        // Resetting speedPitch and clearing the ring drop audio read for the old position and
        // clear sourceEnded, so FillStep reads again.
        this.speedPitch.Reset();
        ClearRingLocked();
    }

    private void SeekReaderLocked(double seconds)
    {
        if (this.reader == null)
        {
            return;
        }

        double total = this.reader.TotalTime.TotalSeconds;
        if (total <= 0)
        {
            return;
        }

        seconds = Math.Clamp(seconds, 0, total);
        // Seconds map to bytes in proportion to the file length; with a length of 1,000,000 bytes,
        // 10 s total and 2.5 s, pos is 250000.
        long pos = (long)(this.reader.Length * (seconds / total));
        int align = this.reader.WaveFormat.BlockAlign;
        // Example: a block alignment of 8 turns pos 250003 into 250000.
        pos = (pos / align) * align; // フレーム境界に揃えないとマッピングが崩れる
        if (pos > this.reader.Length)
        {
            pos = this.reader.Length;
        }

        this.reader.Position = pos;
    }

    /// <summary>先読みリングを一回分（最大 PrefetchReadFrames）埋める。repeat なら末尾で先頭に戻る。</summary>
    public void FillStep(bool repeat)
    {
        lock (lockObj)
        {
            if (this.provider == null)
            {
                return;
            }

            // Frames owed from underruns or skips are read and dropped before new audio goes into
            // the ring, so the ring resumes at the right source position.
            if (this.pendingSkipFrames > 0)
            {
                DiscardPendingLocked(repeat);
            }

            // After the source ends nothing more is read until a sync clears the ring.
            int maxFloats = this.sourceEnded ? 0 : this.ring.Length - this.count;
            if (maxFloats <= 0)
            {
                return;
            }

            int want = Math.Min(maxFloats, PrefetchReadFrames * this.guideChannels);
            if (this.readScratch.Length < want)
            {
                this.readScratch = new float[want];
            }

            int got = 0;
            bool ended = false;
            // speedPitch.Read may return fewer floats than asked for, so reading repeats until the
            // chunk is full or a read returns 0.
            while (got < want)
            {
                int n = this.speedPitch.Read(this.provider, this.readScratch, got, want - got);
                if (n == 0)
                {
                    ended = true;
                    break;
                }

                got += n;
            }

            // With repeat, the reader rewinds and the same chunk continues from the start of the
            // file, so the loop seam falls inside one chunk; speedPitch is not reset here.
            if (ended && repeat && this.reader != null)
            {
                this.reader.Position = 0;
                ended = false;
                while (got < want)
                {
                    int n = this.speedPitch.Read(this.provider, this.readScratch, got, want - got);
                    if (n == 0)
                    {
                        ended = true;
                        break;
                    }

                    got += n;
                }
            }

            if (got > 0)
            {
                AppendRingLocked(this.readScratch, got);
            }

            if (ended)
            {
                this.sourceEnded = true;
            }
        }
    }

    // 飛ばすと決めた分のガイドを読み捨てる（一回に最大 4096 frame）。
    private void DiscardPendingLocked(bool repeat)
    {
        // At most 4096 frames per call; a skip of 10000 frames takes three FillStep calls (4096,
        // 4096, 1808).
        int framesRequested = (int)Math.Min(this.pendingSkipFrames, 4096);
        int floats = framesRequested * this.guideChannels;
        if (this.readScratch.Length < Math.Min(floats, PrefetchReadFrames * this.guideChannels))
        {
            this.readScratch = new float[PrefetchReadFrames * this.guideChannels];
        }
        int got = 0;
        while (got < floats)
        {
            int want = Math.Min(floats - got, this.readScratch.Length);
            // Every read goes to the start of the scratch buffer, since the data is thrown away.
            int n = this.speedPitch.Read(this.provider!, this.readScratch, 0, want);
            if (n == 0)
            {
                if (!repeat || this.reader == null)
                {
                    this.sourceEnded = true;
                    break;
                }

                this.reader.Position = 0;
                n = this.speedPitch.Read(this.provider!, this.readScratch, 0, want);
                if (n == 0)
                {
                    this.sourceEnded = true;
                    break;
                }
            }

            got += n;
        }

        // Only frames actually read are subtracted; if the source ended first, the rest stays owed
        // until the next sync clears it.
        this.pendingSkipFrames -= got / this.guideChannels;
        if (this.pendingSkipFrames < 0)
        {
            this.pendingSkipFrames = 0;
        }
    }

    /// <summary>
    /// frames 分をすぐ出せるか（先頭無音・先読み済みの分で足りるか、ソースを読み切ったか）。
    /// </summary>
    public bool HasBuffered(int frames)
    {
        lock (lockObj)
        {
            // The lead silence and the ring are each checked alone against frames, not added
            // together; an ended source counts as ready because waiting would not add data.
            return this.leadSilenceFrames >= frames
                || this.count >= (frames * this.guideChannels)
                || this.sourceEnded;
        }
    }

    /// <summary>dest の先頭から frames 分のガイドを書き込む。</summary>
    public int Consume(float[] dest, int frames, int outChannels)
    {
        return Consume(dest, 0, frames, outChannels);
    }

    /// <summary>
    /// dest の destOffsetFrames から frames 分のガイドを outChannels に合わせて書き込む。
    /// 先頭無音の残りは 0 を書き、先読みが足りない分も 0 で埋める。ソースを読み切る前に
    /// 足りなかった分は pendingSkipFrames に積み、アンダーランとして数える。
    /// </summary>
    public int Consume(float[] dest, int destOffsetFrames, int frames, int outChannels)
    {
        lock (lockObj)
        {
            // Both offsets are in floats of dest, so destOffsetFrames is scaled by the output
            // channel count.
            int offset = destOffsetFrames * outChannels;

            // 先頭の無音区間は先読みを使わずに 0 を書く。
            int lead = 0;
            while (lead < frames && this.leadSilenceFrames > 0)
            {
                int o = offset + (lead * outChannels);
                for (int j = 0; j < outChannels; j++)
                {
                    dest[o + j] = 0;
                }

                this.leadSilenceFrames--;
                lead++;
            }

            int buffered = this.count / this.guideChannels;
            // take can be smaller than requested; the missing frames are filled with zeros below.
            int take = Math.Min(frames - lead, buffered);
            for (int i = 0; i < take; i++)
            {
                int di = offset + ((lead + i) * outChannels);
                MapFrame(dest, di, outChannels);
            }

            int taken = lead + take;
            int underrun = frames - taken;
            for (int i = taken; i < frames; i++)
            {
                int di = offset + (i * outChannels);
                for (int j = 0; j < outChannels; j++)
                {
                    dest[di + j] = 0;
                }
            }

            // ソースを読み切ったあとのアンダーランはメインが終わったあとの長さ差なので見張らない。
            if (underrun > 0 && this.IsLoaded && !this.sourceEnded)
            {
                this.pendingSkipFrames += underrun;
                this.underrunCount++;
                this.skippedFramesTotal += underrun;
            }

            return take; // 実際に鳴った frame 数（先頭無音の分は含まない）。
        }
    }

    /// <summary>
    /// メインのブロック分のガイドを取る。wrapFrame がブロック内にあれば、そこでメインが
    /// 先頭に戻ったものとしてガイドも先頭に同期し直し、残りを取る。
    /// </summary>
    public void ConsumeForMain(float[] dest, int frames, int outChannels, int wrapFrame)
    {
        // Only a wrapFrame from 0 to frames counts as a loop point; any other value pulls the
        // whole block straight through.
        if (wrapFrame < 0 || wrapFrame > frames)
        {
            PullForMain(dest, 0, frames, outChannels);
            return;
        }

        // 周回点の前半。
        PullForMain(dest, 0, wrapFrame, outChannels);

        // 周回点の後半: ガイドを先頭に同期し直して取る。
        SyncToMainSeconds(0);
        PullForMain(dest, wrapFrame, frames - wrapFrame, outChannels);
    }

    /// <summary>
    /// 足りなければ限られた回数だけ先読みを埋めてから取る。それでも足りない分は無音になる。
    /// </summary>
    private void PullForMain(float[] dest, int offsetFrames, int frames, int outChannels)
    {
        if (frames <= 0)
        {
            return;
        }

        // At most 64 FillStep calls of up to 512 frames each; Consume runs after the loop even if
        // the data is still short, writing zeros for the gap.
        for (int attempt = 0; attempt < 64; attempt++)
        {
            if (HasBuffered(frames))
            {
                break;
            }

            FillStep(repeat: false);
        }

        Consume(dest, offsetFrames, frames, outChannels);
    }

    /// <summary>ガイドを frames 分進める。先頭無音・先読みで足りない分は次の FillStep で読み捨てる。</summary>
    public void Skip(int frames)
    {
        if (frames <= 0)
        {
            return;
        }

        lock (lockObj)
        {
            if (!this.IsLoaded)
            {
                return;
            }

            int remaining = frames;
            // Lead silence is used first, then buffered frames, and only the rest is owed to the
            // reader. Example: skipping 1000 with 300 silent and 400 buffered leaves 300 frames to
            // discard.
            if (this.leadSilenceFrames > 0)
            {
                long lead = Math.Min(this.leadSilenceFrames, remaining);
                this.leadSilenceFrames -= lead;
                remaining -= (int)lead;
            }

            if (remaining <= 0)
            {
                return;
            }

            int buffered = this.guideChannels > 0 ? this.count / this.guideChannels : 0;
            int drop = Math.Min(remaining, buffered);
            if (drop > 0 && this.ring.Length != 0)
            {
                // Dropping buffered frames only advances readIdx and lowers count; the samples are
                // never read.
                this.readIdx = (this.readIdx + (drop * this.guideChannels)) % this.ring.Length;
                this.count -= drop * this.guideChannels; // マッピングで消費したぶんと同じ計上。
                remaining -= drop;
            }

            if (remaining > 0 && !this.sourceEnded)
            {
                // まだ先読みしていない分は、次の FillStep で読み捨てる。
                this.pendingSkipFrames += remaining;
                this.underrunCount++;
                this.skippedFramesTotal += remaining;
            }
        }
    }

    private void MapFrame(float[] dest, int di, int outChannels)
    {
        // Equal counts copy sample by sample; mono input is copied to every output channel.
        if (this.guideChannels == outChannels)
        {
            for (int j = 0; j < outChannels; j++)
            {
                dest[di + j] = this.ring[this.readIdx];
                this.readIdx = (this.readIdx + 1) % this.ring.Length;
            }
        }
        else if (this.guideChannels == 1)
        {
            float v = this.ring[this.readIdx];
            this.readIdx = (this.readIdx + 1) % this.ring.Length;
            for (int j = 0; j < outChannels; j++)
            {
                dest[di + j] = v;
            }
        }
        else if (outChannels == 1)
        {
            // Multichannel input to a mono output is averaged: L = 0.4 and R = 0.2 give 0.3.
            float sum = 0;
            for (int j = 0; j < this.guideChannels; j++)
            {
                sum += this.ring[this.readIdx];
                this.readIdx = (this.readIdx + 1) % this.ring.Length;
            }

            dest[di] = sum / this.guideChannels;
        }
        else
        {
            // Otherwise the first min(guide, out) channels are copied: stereo into six channels
            // writes L, R and four zeros, and six into stereo keeps the first two.
            int filled = Math.Min(this.guideChannels, outChannels);
            for (int j = 0; j < this.guideChannels; j++)
            {
                float v = this.ring[this.readIdx];
                this.readIdx = (this.readIdx + 1) % this.ring.Length;
                if (j < outChannels)
                {
                    dest[di + j] = v;
                }
            }

            for (int j = filled; j < outChannels; j++)
            {
                dest[di + j] = 0;
            }
        }

        // Each branch reads exactly guideChannels floats, which is what this subtracts; callers
        // map a frame only when at least one is buffered.
        this.count -= this.guideChannels;
    }

    /// <summary>
    /// The samples are not zeroed; with count at 0, every slot is written again before it is read.
    /// </summary>
    private void ClearRingLocked(bool sourceEnded = false)
    {
        this.readIdx = 0;
        this.writeIdx = 0;
        this.count = 0;
        this.sourceEnded = sourceEnded;
    }

    private void AppendRingLocked(float[] src, int floats)
    {
        int pos = 0;
        // Floats beyond the free space are dropped; FillStep never asks for more than the free
        // space.
        int target = Math.Min(floats, this.ring.Length - this.count);
        while (pos < target)
        {
            // The copy wraps at most once. Example: ring length 96000, writeIdx 95000 and 2048
            // floats copy 1000 to the end and 1048 to the front, leaving writeIdx at 1048.
            int seg = Math.Min(target - pos, this.ring.Length - this.writeIdx);
            Array.Copy(src, pos, this.ring, this.writeIdx, seg);
            this.writeIdx = (this.writeIdx + seg) % this.ring.Length;
            pos += seg;
        }

        this.count += pos;
    }
}
