/*
 * Holds one analysis result for a song: mood, tempo, beat offset, energy and brightness, with an
 * Unknown default and a check for usable tempo.
 */
using System.Buffers.Binary;
using System.IO.Compression;

namespace PribeZa;

/// <summary>解析結果。</summary>
internal readonly record struct SongMoodResult(WorldSongMood Mood, float Bpm, float BeatOffsetSeconds,
    float EnergyDb, float Brightness)
{
    public static SongMoodResult Unknown => new(WorldSongMood.Unknown, 0f, 0f, -120f, 0f);

    // テンポが使える範囲に収まっているか。
    public bool HasTempo => Bpm >= 60f && Bpm <= 200f;
}
