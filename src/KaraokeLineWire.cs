/*
 * Turns one lyric line's per-character start times into a short base64 string and back. Each time
 * becomes an unsigned 16-bit little-endian count of hundredths of a second. ToUnits and FromUnits
 * set that grid. Encode writes the string, and TryDecode reads it, checking lengths before and
 * after the base64 step. Round, Quantize and SameUnits put values on the same grid, so a time that
 * goes through Encode and TryDecode compares equal to the one that was sent.
 */
using System.Buffers.Binary;

namespace PribeZa;

/// <summary>
/// 1行ぶんの各文字の開始時刻 (秒) を 0.01 秒単位の 2 バイト列にし、base64 の文字列として往復させる。
/// </summary>
internal static class KaraokeLineWire
{
    /// <summary>一行の字数の上限。</summary>
    public const int MaxElements = 120;
    /// <summary>値の粒: 0.01 秒。</summary>
    public const double UnitsPerSecond = 100;
    /// <summary>置ける最大の値 (655.35 秒)。</summary>
    public const int MaxUnits = ushort.MaxValue;
    /// <summary>受け付ける符号化文字列の最大長。</summary>
    public const int MaxEncodedLength = MaxElements * 2 * 4 / 3;

    /// <summary>秒を載る値に直す。NaN・負は 0、置き場を超えるのは最大の値。</summary>
    public static int ToUnits(float seconds)
    {
        // NaN, zero and negative times all become 0.
        if (float.IsNaN(seconds) || seconds <= 0) return 0;
        // The float is widened to double before scaling. For example, 2.5 s gives 250 units.
        var v = Math.Round(seconds * UnitsPerSecond, MidpointRounding.AwayFromZero);
        // Anything from 655.35 s up, including +Infinity, is clamped. For example, 700 s gives
        // 70000, which is stored as 65535.
        return v >= MaxUnits ? MaxUnits : (int)v;
    }

    /// <summary>載る値を秒に戻す。</summary>
    public static float FromUnits(int units) => (float)(Math.Clamp(units, 0, MaxUnits) / UnitsPerSecond);

    /// <summary>秒を、書く値と同じ粒に落とす。</summary>
    public static float Round(float seconds) => FromUnits(ToUnits(seconds));

    /// <summary>2 バイトの列を base64 の文字列にする。空か長すぎるときは null。</summary>
    public static string Encode(ReadOnlySpan<float> offsets)
    {
        // A null return tells the caller there is nothing valid to send.
        if (offsets.IsEmpty || offsets.Length > MaxElements) return null;
        // The buffer is sized for the longest allowed line, but only the first offsets.Length * 2
        // bytes are encoded.
        Span<byte> raw = stackalloc byte[MaxElements * 2];
        for (var i = 0; i < offsets.Length; i++)
            BinaryPrimitives.WriteUInt16LittleEndian(raw.Slice(i * 2), (ushort)ToUnits(offsets[i]));
        return Convert.ToBase64String(raw.Slice(0, offsets.Length * 2));
    }

    /// <summary>
    /// 受けた文字列を読む。文字数の上限より長いものは base64 を解く前に捨て、置き場は上限一行ぶんに抑える。
    /// </summary>
    public static bool TryDecode(string text, out float[] offsets)
    {
        offsets = null;
        // With the limit of 320 characters, a string can decode to at most 240 bytes, which is
        // exactly one full line.
        if (string.IsNullOrEmpty(text) || text.Length > MaxEncodedLength) return false;
        // The three spare bytes are room for a base64 group that could run past 240 bytes;
        // TryFromBase64String fails when its destination is too small.
        Span<byte> raw = stackalloc byte[MaxElements * 2 + 3];
        if (!Convert.TryFromBase64String(text, raw, out var n)) return false;
        // An odd byte count would leave half an element, so it is rejected, as is an empty result.
        if (n < 2 || n % 2 != 0 || n > MaxElements * 2) return false;
        var values = new float[n / 2];
        for (var i = 0; i < values.Length; i++)
            values[i] = FromUnits(BinaryPrimitives.ReadUInt16LittleEndian(raw.Slice(i * 2)));
        offsets = values;
        return true;
    }

    /// <summary>書く値と同じ粒に落とす。</summary>
    public static float[] Quantize(ReadOnlySpan<float> offsets)
    {
        var o = new float[offsets.Length];
        for (var i = 0; i < offsets.Length; i++) o[i] = Round(offsets[i]);
        return o;
    }

    /// <summary>同じ粒に落とした列が一致するか (浮動小数の丸めで利かなくならない比較)。</summary>
    public static bool SameUnits(ReadOnlySpan<float> a, ReadOnlySpan<float> b)
    {
        // Elements are compared as whole units rather than as floats, so values that differ only
        // by float rounding still match.
        if (a.Length != b.Length) return false;
        for (var i = 0; i < a.Length; i++)
            if (ToUnits(a[i]) != ToUnits(b[i])) return false;
        return true;
    }
}
