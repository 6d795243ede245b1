/*
 * Pure rules for the BGM player. They clamp and format speed and key, choose which volume, repeat,
 * speed and key apply when a song opens, and scale playlist durations by the recorded tempo. They
 * also pick the guide path and offset, with the playlist row taking precedence over global values,
 * and build the vocal-cancel and metronome status text. Nothing keeps state, so each method maps
 * its arguments straight to a result. An empty song path or a dummy playlist row never gets a
 * guide, an offset or a recorded setting.
 */
namespace PribeZa;

/// <summary>BGM プレイヤー（Program.BgmWin）の値調整ロジック。UI に依存しない。</summary>
internal readonly record struct BgmProgramMix(
    float GuideGain,
    float VcAmount,
    float VcFundamental,
    float VcCore,
    float VcPresence,
    float VcSide,
    uint VcRev = 0,
    bool HasVcRev = false);

/// <summary>曲ごとの音量・Repeat（app-settings 記録）。</summary>
public readonly record struct SongSettingsMemory(
    float Volume,
    bool Repeat,
    int SpeedPercent,
    int KeySemitones);

public readonly record struct PlaylistSongSettings(
    float Volume,
    bool Repeat);

/// <summary>
/// Volume stays null when no applicable record supplied one, so the caller keeps its current
/// volume.
/// </summary>
public readonly record struct SongOpenSettings(
    int SpeedPercent,
    int KeySemitones,
    float? Volume,
    bool Repeat,
    bool StartPlaylistRecord);

public static class BgmPlayerSettingsPolicy
{
    public const int DefaultSpeedPercent = 100;
    public const int MinSpeedPercent = 25;
    public const int MaxSpeedPercent = 200;
    public const int MaxKeySemitones = 12;
    /// <summary>
    /// NormalizeGuideOffset uses this bound to limit offsets to the range -30 to +30 seconds.
    /// </summary>
    public const double GuideOffsetLimitSec = 30.0;

    public static int ClampSpeedPercent(int percent) =>
        Math.Clamp(percent, MinSpeedPercent, MaxSpeedPercent);

    public static int ClampKey(int semitones) =>
        Math.Clamp(semitones, -MaxKeySemitones, MaxKeySemitones);

    /// <summary>
    /// Steps are clamped after adding, so current 11 with delta +3 gives 14, which becomes 12.
    /// </summary>
    public static int StepKey(int current, int delta) => ClampKey(current + delta);

    /// <summary>WASAPI/ASIO 再生の Playback.Speed（0.25〜2.0）からテンポ%表示</summary>
    public static double SpeedPercentFromPlayer(double playbackSpeed) =>
        Math.Clamp(Math.Round(playbackSpeed * 100.0), MinSpeedPercent, MaxSpeedPercent);

    public static string SpeedText(int percent) => $"再生速度 {percent}%";

    /// <summary>
    /// For example, 3 gives "♯3", -2 gives "♭2" and 0 gives "±0".
    /// </summary>
    public static string KeyText(int semitones) =>
        semitones == 0 ? "±0" : semitones > 0 ? $"♯{semitones}" : $"♭{-semitones}";

    /// <summary>
    /// Returns true when either value differs from its default: 100 percent and 0 semitones.
    /// </summary>
    public static bool SpeedKeyChanged(int speedPercent, int keySemitones) =>
        speedPercent != DefaultSpeedPercent || keySemitones != 0;

    /// <summary>
    /// 曲を開くときの音量・Repeat・速度・キー。
    /// プレイリストから開いたときはプレイリスト行の記録だけを使い、それ以外は global の曲記録を使う。
    /// </summary>
    public static SongOpenSettings ResolveOnOpen(
        bool remember,
        bool fromPlaylist,
        PlaylistSongSettings? playlistRecord,
        SongSettingsMemory? globalRecord)
    {
        // The global record counts only when remember is set, and its speed and key apply even
        // when the song opens from a playlist.
        var record = remember ? globalRecord : null;
        int speed = record?.SpeedPercent ?? DefaultSpeedPercent;
        int key = record?.KeySemitones ?? 0;

        float? volume = null;
        bool repeat = false;
        // Opening from a playlist takes volume and repeat from the row alone; the global record's
        // volume is ignored even if it exists.
        if (fromPlaylist)
        {
            if (playlistRecord is { } prc)
            {
                volume = prc.Volume;
                repeat = prc.Repeat;
            }
        }
        else if (record is { } g)
        {
            volume = g.Volume;
            repeat = g.Repeat;
        }

        // Remember on, opened from a playlist, and a row with no record leaves volume null and
        // sets this flag.
        bool startPlaylistRecord = remember && fromPlaylist && volume is null;
        return new SongOpenSettings(speed, key, volume, repeat, startPlaylistRecord);
    }

    /// <summary>
    /// Dummy rows and empty paths are never recorded, even with remember on.
    /// </summary>
    public static bool ShouldRecordSongSettings(bool remember, string? songPath) =>
        remember && !string.IsNullOrEmpty(songPath) && !PlaylistRowPolicy.IsDummy(songPath);

    /// <summary>実曲長 ÷ テンポ = プレイリストの時間列</summary>
    public static int EffectiveDurationSec(int rawSec, bool remember, int? recordedSpeedPercent)
    {
        // Unknown or non-positive lengths show as 0.
        if (rawSec <= 0)
        {
            return 0;
        }

        // When remember is off, any recorded tempo is ignored and the raw length is shown.
        int pct = remember ? (recordedSpeedPercent ?? DefaultSpeedPercent) : DefaultSpeedPercent;
        // A non-positive percent is rejected here, which also keeps the division below from
        // failing.
        if (pct <= 0 || pct == DefaultSpeedPercent)
        {
            return rawSec;
        }

        // For example, 180 s at 150 percent gives 180 * 100 / 150 = 120 s, and at 50 percent gives
        // 360 s.
        return (int)Math.Round(rawSec * 100.0 / pct);
    }

    public static double NormalizeGuideOffset(double seconds)
    {
        // NaN becomes 0. The value is then clamped and rounded to milliseconds, so 45.2 gives 30.0
        // and 1.23456 gives 1.235.
        double v = double.IsNaN(seconds) ? 0 : seconds;
        return Math.Round(Math.Clamp(v, -GuideOffsetLimitSec, GuideOffsetLimitSec), 3);
    }

    /// <summary>プレイリストにガイドがあれば行のオフセット、無ければグローバル</summary>
    public static double ResolveGuideOffsetSec(
        string songPath,
        string? playlistGuidePath,
        double playlistOffsetSec,
        double globalOffsetSec)
    {
        if (string.IsNullOrEmpty(songPath) || PlaylistRowPolicy.IsDummy(songPath))
        {
            return 0.0;
        }

        // Only the presence of a playlist guide path decides which offset is used, and neither
        // offset is normalized here.
        if (!string.IsNullOrEmpty(playlistGuidePath))
        {
            return playlistOffsetSec;
        }

        return globalOffsetSec;
    }

    /// <summary>
    /// トグル ON 時に再生するガイドパス。
    /// OFF/ダミー/未設定は null。
    /// </summary>
    public static string? ChooseGuidePath(
        bool guideEnabled,
        string? songPath,
        string? playlistGuidePath,
        string? globalGuidePath)
    {
        // A disabled toggle, an empty song path or a dummy row all yield null before any path is
        // checked.
        if (!guideEnabled || string.IsNullOrEmpty(songPath) || PlaylistRowPolicy.IsDummy(songPath))
        {
            return null;
        }

        if (!string.IsNullOrEmpty(playlistGuidePath))
        {
            return playlistGuidePath;
        }

        return globalGuidePath;
    }

    /// <summary>
    /// Returns only the file-name part of the path, or "(なし)" when there is none.
    /// </summary>
    public static string GuideLabel(string? guidePath) =>
        !string.IsNullOrEmpty(guidePath) ? Path.GetFileName(guidePath) : "(なし)";

    /// <summary>ガイドチップの表示文。読み込み済みならファイル名、未なら未選択。</summary>
    public static string GuideFileText(bool loaded, string? guideFilePath) =>
        loaded
            ? "ガイド: " + Path.GetFileName(guideFilePath)
            : "ガイド未選択";

    /// <summary>
    /// A null or unrecognised mode falls back to "Standard".
    /// </summary>
    public static string NormalizeVocalCancelMode(string? mode) =>
        mode switch
        {
            "Natural" => "Natural",
            "Strong" => "Strong",
            _ => "Standard",
        };

    /// <summary>
    /// Slider percent maps to a 0–1 amount, so 40 gives 0.4 and 150 gives 1.0.
    /// </summary>
    public static double VocalCancelAmountFromSlider(double sliderValue) =>
        Math.Clamp(sliderValue / 100.0, 0.0, 1.0);

    public static string VocalCancelAmountText(double sliderValue) =>
        $"低減量 {sliderValue:F0}%";

    /// <summary>BGM プレイヤー ⏱ 状態表示（UI は Program.BgmWin）。</summary>
    public static string MetronomeStatusLine(
        SongMetronome? record,
        bool analyzing,
        bool analysisFailed,
        bool analysisHasGrid,
        float bpmConfidence,
        bool tempoStable)
    {
        if (record is null)
        {
            return "曲を開くと使えます";
        }

        if (analyzing)
        {
            return "曲を計っています…";
        }

        // The failure message appears only when no grid exists; an existing grid is shown even
        // after a failed analysis.
        if (!record.HasGrid)
        {
            if (analysisFailed)
            {
                return "拍を計れませんでした。BPM と開始を入れてください";
            }

            return record.enabled
                ? "曲を計ります…"
                : "ON にすると曲の BPM と拍の位置を自動で計ります";
        }

        // Source priority: any edit text means edited, otherwise a positive analyzer revision
        // means automatic, otherwise manual.
        string source = !string.IsNullOrEmpty(record.edited)
            ? "編集済み"
            : record.analyzerRev > 0
                ? "自動"
                : "手入力";
        string line = $"{source}: {record.bpm:0.##} BPM・{record.beatsPerBar} 拍子";
        // Confidence and the unstable-tempo warning appear only for unedited records that have an
        // analysis grid.
        if (analysisHasGrid && string.IsNullOrEmpty(record.edited))
        {
            line += "・確度 " + ConfidenceWord(bpmConfidence);
            if (!tempoStable)
            {
                line += "\nテンポが揺れる曲です。途中から合わなくなることがあります";
            }
        }

        return line;
    }

    /// <summary>
    /// Values of 0.6 and above give "高", 0.3 up to 0.6 give "中", and anything lower gives "低".
    /// </summary>
    public static string ConfidenceWord(float confidence) =>
        confidence >= 0.6f ? "高" : confidence >= 0.3f ? "中" : "低";
}
