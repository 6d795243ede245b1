/*
 * Turns a native multi-track recording stream into WAV files: the mix goes to a writer supplied by
 * the caller, and every other track gets its own 16-bit file, opened the first time that track
 * appears. RecordingTrackNames builds the file names from track numbers and the packed block
 * identities, and looks up peer names in a shared (slot, generation) dictionary, falling back to
 * an older or the newest generation. Run reads blocks, converts floats to 16-bit PCM, and pads
 * each track with silence up to the block position so that all files stay aligned. When the source
 * reports nothing active and nothing queued, Run pads every track to the final end and closes the
 * per-track files.
 */
using System.Collections.Concurrent;
using System.IO;
using NAudio.Wave;

namespace PribeZa.NativeBridge;

internal static class RecordingTrackNames
{
    // トラック名に使う名前の最大文字数。
    public const int MaxNameChars = 64;

    // 23 トラックのうち、受信した follow 素材を書く 21〜22 番。
    public const int FollowTrackBase = 21;
    public const int FollowTrackCount = 2;

    // 識別値から元受信の所有スロットと端末世代を取り出す：上位 8 bit が
    // "所有スロット+1"（0 は自分経路）、下位 56 bit が端末世代。自分経路は -1。
    private const ulong FollowGenerationMask = 0x00FF_FFFF_FFFF_FFFFUL;

    /// <summary>
    /// True only for tracks 21 and 22.
    /// </summary>
    public static bool IsFollowTrack(int track)
        => track >= FollowTrackBase && track < FollowTrackBase + FollowTrackCount;

    /// <summary>
    /// A top byte of 0 gives slot -1, the own path; a top byte of 3 gives slot 2, with the low bits
    /// as the generation.
    /// </summary>
    public static (int Slot, ulong Generation) FollowTrackOwner(ulong identity)
        => ((int)(identity >> 56) - 1, identity & FollowGenerationMask);

    // follow トラックの名前：自分経路は bgm_out0/1、相手経路はスロットと端末世代で引いた
    // 発話者名、それも取れなければ bgm_peerXX（XX はスロット+1）。
    public static string FollowBaseName(ConcurrentDictionary<(int Slot, ulong Generation), string>? names, int track, ulong identity)
    {
        var (owner, generation) = FollowTrackOwner(identity);
        // Own path: track 21 becomes bgm_out0 and track 22 becomes bgm_out1.
        if (owner < 0) return $"bgm_out{track - FollowTrackBase}";
        var name = LookupPeerName(names, owner, generation);
        // A peer in slot 4 with no known name becomes bgm_peer05.
        return name is not null ? $"bgm_{Sanitize(name)}" : $"bgm_peer{owner + 1:D2}";
    }

    // ファイル名に使えない文字を `_` へ置き換え、長さを切り詰める。空名なら `unknown`。
    public static string Sanitize(string name)
    {
        if (string.IsNullOrEmpty(name)) return "unknown";
        var invalid = Path.GetInvalidFileNameChars();
        // Truncates to 64 characters first and replaces invalid characters afterwards.
        var chars = new char[Math.Min(name.Length, MaxNameChars)];
        for (int i = 0; i < chars.Length; i++)
            chars[i] = Array.IndexOf(invalid, name[i]) >= 0 ? '_' : name[i];
        // Trimming comes after replacement, so a name made only of spaces falls back to unknown.
        var s = new string(chars).Trim();
        return s.Length == 0 ? "unknown" : s;
    }

    public static string TrackFileName(string streamName) => $"track_{Sanitize(streamName)}.wav";

    // 使用済みのファイル名と重なれば _2, _3 … を付けて一意にする。
    public static string Unique(string baseName, HashSet<string> used)
    {
        var stem = $"track_{baseName}";
        var file = $"{stem}.wav";
        int n = 2;
        // A false result from Add means the name is taken. In Run the set ignores case and already
        // holds the mix file name, so a second local track becomes track_local_2.wav.
        while (!used.Add(file))
        {
            file = $"{stem}_{n}.wav";
            n++;
        }
        return file;
    }

    // 録音開始時点で分かっている (スロット, 端末世代) → 名前を入れる。TryAdd なので
    // 先着の名前を壊さない。戻り値はいくつ入れたか。
    public static int SeedPeerNames(
        ConcurrentDictionary<(int Slot, ulong Generation), string>? names,
        IReadOnlyList<(int Slot, string Name)> peers, Func<int, ulong> generationOf)
    {
        if (names is null) return 0;
        int added = 0;
        // generationOf is called only for entries with a valid slot and a non-empty name.
        foreach (var (slot, name) in peers)
            if (slot >= 0 && !string.IsNullOrEmpty(name)
                && names.TryAdd((slot, generationOf(slot)), name)) added++;
        return added;
    }

    // 完全一致が無ければ、同じスロットのうち指定の端末世代以前で最も新しい名前、
    // それも無ければそのスロットで最も新しい名前を返す。
    public static string? LookupPeerName(
        ConcurrentDictionary<(int Slot, ulong Generation), string>? names, int slot, ulong generation)
    {
        if (names is null) return null;
        if (names.TryGetValue((slot, generation), out var exact)) return exact;
        string? before = null;        // 指定の端末世代以前で最も新しい名前
        string? latest = null;        // フォールバック（そのスロットの最新）
        ulong bestBefore = 0, bestLatest = 0;
        foreach (var kv in names)
        {
            if (kv.Key.Slot != slot) continue;
            // Example: slot entries exist for generations 3, 7 and 9. A lookup for generation 8
            // returns the name for 7; a lookup for 2 has no earlier entry and returns the name for
            // 9.
            if (latest is null || kv.Key.Generation > bestLatest) { latest = kv.Value; bestLatest = kv.Key.Generation; }
            if (kv.Key.Generation <= generation
                && (before is null || kv.Key.Generation > bestBefore))
            { before = kv.Value; bestBefore = kv.Key.Generation; }
        }
        return before ?? latest;
    }
}

// 録音の書き出し制御。トラック名の付け方は RecordingTrackNames に置く。
internal static class NativeRecordingWriter
{
    private sealed class Track
    {
        public readonly WaveFileWriter File;
        public readonly string Name;
        /// <summary>
        /// Frames written so far, including silence padding; FillTo and the block loop both advance
        /// it.
        /// </summary>
        public ulong Position;

        public Track(WaveFileWriter file, string name)
        {
            File = file;
            Name = name;
        }
    }

    /// <summary>
    /// Writes what the capture delivers until it has stopped and is drained. Each block holds, for
    /// every track whose bit is set in Mask (ascending), Frames × channels floats. Track 0 is the
    /// mix (written to <paramref name="mix"/>), 1 the local mic, 2 the BGM, 3 to 20 member slots 0
    /// to 17 (named through <paramref name="peerNames"/> with the block identity as the device
    /// generation), 21 and 22 the follow tracks. The other tracks go to 16-bit WAV files in the
    /// session folder; a track missing from a block is filled with silence so all tracks stay
    /// aligned. Returns null, or the error the capture reported.
    /// </summary>
    internal static unsafe string? Run(IRecordingSource source, WaveFileWriter mix, string sessionFolder, string mixPath,
        int sampleRate, int channels, int tracks, ConcurrentDictionary<(int Slot, ulong Generation), string>? peerNames)
    {
        channels = Math.Max(1, channels);
        // Never more tracks than the capture can carry, so Mask bits and Identities indexes stay
        // in range.
        tracks = Math.Clamp(tracks, 1, NativeRecordingCapture.TrackCount);
        var files = new Track?[tracks];
        files[0] = new Track(mix, Path.GetFileNameWithoutExtension(mixPath ?? "mix"));
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Reserves the mix file name so that no track file can take it.
        if (!string.IsNullOrEmpty(mixPath)) used.Add(Path.GetFileName(mixPath));
        // All zero bytes, one maximum block of 16-bit silence, passed by reference to FillTo
        // together with the channel count.
        var silence = (new byte[NativeRecordingCapture.MaxFrames * channels * sizeof(short)], channels);
        // Large enough for a full block of every track at once.
        var samples = new float[NativeRecordingCapture.MaxFrames * channels * tracks];
        byte[] pcm = new byte[NativeRecordingCapture.MaxFrames * channels * sizeof(short)];
        ulong end = 0;
        string? error = null;
        try
        {
            while (true)
            {
                int n = source.Read(samples, out var block);
                if (n < 0) { error = $"ネイティブ録音の読み出しに失敗 ({n})"; break; }
                if (n == 0)
                {
                    var status = source.GetStatus();
                    // Finishes only when the producer is inactive and the queue is empty;
                    // otherwise it polls every 2 ms.
                    if (status.Active == 0 && status.Queued == 0) break;
                    Thread.Sleep(2);
                    continue;
                }
                // Capped so that one track's PCM always fits in pcm and silence.
                int frames = (int)Math.Min(block.Frames, (uint)NativeRecordingCapture.MaxFrames);
                int floatsPerTrack = frames * channels;
                int offset = 0;
                // The loop also stops when the remaining floats cannot hold another whole track.
                for (int t = 0; t < tracks && offset + floatsPerTrack <= n; t++)
                {
                    // Tracks missing from the block take up no floats. For example, a Mask of
                    // 0b101 puts track 0 at offset 0 and track 2 at offset floatsPerTrack.
                    if ((block.Mask & (1u << t)) == 0) continue;
                    // Files are opened on first appearance. Track 0 is already set to the mix, so
                    // it is never reopened.
                    var track = files[t] ??= OpenTrack(t, block.Identities[t], sessionFolder, sampleRate, channels, used, peerNames);
                    // Pads any gap since this track's last block with silence so that its data
                    // lands at block.Position.
                    FillTo(track, block.Position, in silence);
                    for (int i = 0; i < floatsPerTrack; i++)
                    {
                        float v = Math.Clamp(samples[offset + i], -1f, 1f);
                        // Scales to 16 bits: 1 becomes 32767, -1 becomes -32767, and 0.5 rounds
                        // half to even to 16384.
                        short s = (short)MathF.Round(v * 32767f);
                        // The low byte comes first, which is little-endian 16-bit PCM as WAV
                        // expects.
                        pcm[i * 2] = (byte)s;
                        pcm[i * 2 + 1] = (byte)(s >> 8);
                    }
                    track.File.Write(pcm, 0, floatsPerTrack * sizeof(short));
                    // Max keeps the position from moving backwards if a block arrives before
                    // frames that were already written.
                    track.Position = Math.Max(track.Position, block.Position) + (uint)frames;
                    offset += floatsPerTrack;
                }
                end = Math.Max(end, block.Position + (uint)frames);
            }
            // Pads every opened track to the last block's end, so all files have the same length.
            foreach (var track in files)
                if (track != null) FillTo(track, end, in silence);
        }
        finally
        {
            // The mix is only flushed because the caller owns it; the per-track files, from index
            // 1 up, are disposed here.
            mix.Flush();
            for (int t = 1; t < files.Length; t++) files[t]?.File.Dispose();
        }
        return error;
    }

    private static Track OpenTrack(int track, ulong identity, string folder, int sampleRate, int channels,
        HashSet<string> used, ConcurrentDictionary<(int Slot, ulong Generation), string>? peerNames)
    {
        // Tracks 3 to 20 map to slots 0 to 17. For example, track 5 with no known name becomes
        // peer03.
        string baseName = track switch
        {
            1 => "local",
            2 => "bgm",
            _ when RecordingTrackNames.IsFollowTrack(track) => RecordingTrackNames.FollowBaseName(peerNames, track, identity),
            _ => RecordingTrackNames.LookupPeerName(peerNames, track - 3, identity) is { } name
                ? RecordingTrackNames.Sanitize(name) : $"peer{track - 2:D2}",
        };
        string file = RecordingTrackNames.Unique(baseName, used);
        // The session folder is created only when the first track file is opened.
        Directory.CreateDirectory(folder);
        var writer = new WaveFileWriter(Path.Combine(folder, file), new WaveFormat(sampleRate, 16, channels));
        return new Track(writer, baseName);
    }

    // 届かない残り時間を無音で埋めて、トラック間に時刻のずれを残さない。
    private static void FillTo(Track track, ulong until, in (byte[] silence, int channels) state)
    {
        while (track.Position < until)
        {
            // Writes silence in chunks of at most one maximum block, because the silence buffer
            // holds no more than that.
            int n = (int)Math.Min(NativeRecordingCapture.MaxFrames, until - track.Position);
            track.File.Write(state.silence, 0, n * state.channels * sizeof(short));
            track.Position += (uint)n;
        }
    }
}
