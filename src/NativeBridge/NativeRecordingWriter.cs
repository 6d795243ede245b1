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

    public static bool IsFollowTrack(int track)
        => track >= FollowTrackBase && track < FollowTrackBase + FollowTrackCount;

    public static (int Slot, ulong Generation) FollowTrackOwner(ulong identity)
        => ((int)(identity >> 56) - 1, identity & FollowGenerationMask);

    // follow トラックの名前：自分経路は bgm_out0/1、相手経路はスロットと端末世代で引いた
    // 発話者名、それも取れなければ bgm_peerXX（XX はスロット+1）。
    public static string FollowBaseName(ConcurrentDictionary<(int Slot, ulong Generation), string>? names, int track, ulong identity)
    {
        var (owner, generation) = FollowTrackOwner(identity);
        // Own-route follow tracks are named bgm_out0 for track 21 and bgm_out1 for track 22.
        if (owner < 0) return $"bgm_out{track - FollowTrackBase}";
        var name = LookupPeerName(names, owner, generation);
        // Slot 4 with no known name gives bgm_peer05.
        return name is not null ? $"bgm_{Sanitize(name)}" : $"bgm_peer{owner + 1:D2}";
    }

    // ファイル名に使えない文字を `_` へ置き換え、長さを切り詰める。空名なら `unknown`。
    public static string Sanitize(string name)
    {
        if (string.IsNullOrEmpty(name)) return "unknown";
        var invalid = Path.GetInvalidFileNameChars();
        // The name is cut to 64 characters before trimming, so the result can be shorter than 64.
        var chars = new char[Math.Min(name.Length, MaxNameChars)];
        for (int i = 0; i < chars.Length; i++)
            chars[i] = Array.IndexOf(invalid, name[i]) >= 0 ? '_' : name[i];
        var s = new string(chars).Trim();
        // A name made only of spaces also becomes unknown.
        return s.Length == 0 ? "unknown" : s;
    }

    public static string TrackFileName(string streamName) => $"track_{Sanitize(streamName)}.wav";

    // 使用済みのファイル名と重なれば _2, _3 … を付けて一意にする。
    public static string Unique(string baseName, HashSet<string> used)
    {
        var stem = $"track_{baseName}";
        var file = $"{stem}.wav";
        int n = 2;
        // HashSet.Add both reserves the name and detects a clash, so a second alice becomes
        // track_alice_2.wav.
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
            // Tracks the highest generation regardless of the target, as a last resort.
            if (latest is null || kv.Key.Generation > bestLatest) { latest = kv.Value; bestLatest = kv.Key.Generation; }
            // Prefers the newest name at or before the requested generation, so an earlier
            // device's name is not taken from a later one.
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
        public ulong Position;

        public Track(WaveFileWriter file, string name)
        {
            File = file;
            Name = name;
        }
    }

    // 届かない残り時間を無音で埋めて、トラック間に時刻のずれを残さない。
    private static void FillTo(Track track, ulong until, in (byte[] silence, int channels) state)
    {
        while (track.Position < until)
        {
            // Writes at most MaxFrames per pass, so the silence buffer must hold at least
            // MaxFrames × channels 16-bit samples.
            int n = (int)Math.Min(NativeRecordingCapture.MaxFrames, until - track.Position);
            // Byte count is frames × channels × 2. For example, 4096 stereo frames make 16384
            // bytes.
            track.File.Write(state.silence, 0, n * state.channels * sizeof(short));
            track.Position += (uint)n;
        }
    }
}
