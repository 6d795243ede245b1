/*
 * Holds one song's metronome settings: tempo, first-beat offset, beats per bar, volume, and a
 * comma list of fields the user edited so re-analysis leaves them alone. Normalized returns a copy
 * with every number forced into range.
 */
using System;

namespace PribeZa;

/// <summary>曲のメトロノーム定義。</summary>
public class SongMetronome
{
    public bool enabled;
    public double bpm;                     // 0 = 未定義（拍の線は出さない）
    public double startSec;                // 最初の拍の位置
    public int beatsPerBar = 4;            // 1小節の拍数
    public float volume = 0.8f;
    public bool selfOnly = true;
    public string edited = "";             // 利用者が直したフィールド名のコンマ区切り（再判定で上書きしない）
    public int analyzerRev;                // 判定したときの判定器の版

    public const double MinBpm = 30;
    public const double MaxBpm = 300;
    public const int MinBeatsPerBar = 1;
    public const int MaxBeatsPerBar = 8;

    /// <summary>
    /// A bpm of zero means no beat grid.
    /// </summary>
    public bool HasGrid => bpm > 0;

    public bool IsEdited(string field)
    {
        if (string.IsNullOrEmpty(edited)) return false;
        // Entries are trimmed and compared exactly, so "bpm" and " bpm" match but "BPM" does not.
        foreach (string part in edited.Split(','))
            if (string.Equals(part.Trim(), field, StringComparison.Ordinal)) return true;
        return false;
    }

    public void MarkEdited(string field)
    {
        if (IsEdited(field)) return;
        edited = string.IsNullOrEmpty(edited) ? field : edited + "," + field;
    }

    public SongMetronome Clone() => new()
    {
        enabled = enabled, bpm = bpm, startSec = startSec, beatsPerBar = beatsPerBar,
        volume = volume, selfOnly = selfOnly, edited = edited ?? "", analyzerRev = analyzerRev,
    };

    /// <summary>数値が壊れていても使える形へ直した複製を返す。</summary>
    public SongMetronome Normalized()
    {
        var m = Clone();
        // Example: 400 becomes 300, 10 becomes 30, and NaN or a negative value becomes 0, meaning
        // no grid.
        m.bpm = double.IsFinite(m.bpm) && m.bpm > 0 ? Math.Clamp(m.bpm, MinBpm, MaxBpm) : 0;
        m.startSec = double.IsFinite(m.startSec) ? Math.Max(0, m.startSec) : 0;
        m.beatsPerBar = Math.Clamp(m.beatsPerBar, MinBeatsPerBar, MaxBeatsPerBar);
        m.volume = float.IsFinite(m.volume) ? Math.Clamp(m.volume, 0f, 1f) : 0.8f;
        m.edited = m.edited ?? "";
        // Dropping the whole list means re-analysis may overwrite every field again.
        if (m.edited.Length > 64) m.edited = ""; // 長すぎるコンマ列は捨てる。
        return m;
    }
}
