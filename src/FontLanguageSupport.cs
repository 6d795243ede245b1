/*
 * Decides whether a font file really maps a fixed set of Japanese probe characters to glyphs, by
 * reading its cmap table rather than trusting its name. SupportsJapanese answers from a per-path
 * cache while the file's length and write time are unchanged, and otherwise calls Probe. Probe
 * locates and reads the whole cmap, picks a Unicode subtable and looks up each probe character
 * through the format 4 or format 12 lookup. Any other format, any out-of-range offset or any
 * exception yields false.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;

namespace PribeZa;

/// <summary>
/// 入っているフォントが日本語を表示できるかを、cmap から直接求める。
///
/// 名前から決めてはならない。「Noto Sans JP」という登録名を名乗る外部フォントでも、
/// 中身の cmap に平仮名のグリフが入っていない場合、日本語の文章を描くとき描けない文字が四角の並びになった。
/// </summary>
internal static partial class FontLanguageSupport
{
    /// <summary>
    /// 日本語として最低限必要な字のコードポイント。平仮名・片仮名・長音記号・漢字。
    /// 1 つでも抜けているフォントへ振るのは、四角を出すのと同じ理由で認めない。
    /// </summary>
    private static readonly int[] JapaneseProbe = { 0x3042, 0x30A2, 0x30FC, 0x65E5 };

    /// <summary>
    /// Paths differing only in letter case share one entry, and concurrent callers can read and
    /// replace entries without a lock.
    /// </summary>
    private static readonly ConcurrentDictionary<string, CachedResult> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// フォントファイルの cmap が日本語の確認用の字をすべて持つかを返す。
    /// 結果はパスごとに、ファイルの長さと更新時刻とともに覚えておく。
    /// </summary>
    public static bool SupportsJapanese(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists) return false;
            // An entry whose size or timestamp no longer matches falls through and is overwritten
            // below.
            if (Cache.TryGetValue(path, out var cached) &&
                cached.Length == info.Length && cached.WriteTimeUtc == info.LastWriteTimeUtc)
                return cached.Supported;

            var supported = Probe(path);
            Cache[path] = new CachedResult(info.Length, info.LastWriteTimeUtc, supported);
            return supported;
        }
        catch (Exception)
        {
            // I/O or parse errors report unsupported, and because they are not cached they are
            // retried on the next call.
            return false;
        }
    }

    private static bool Probe(string path)
    {
        using var input = File.OpenRead(path);
        if (!TryFindTable(input, Tag("cmap"), out var offset, out var length)) return false;
        // cmap 表自体が巨大なフォントを置いたフォルダを開いても読み込みで固まらない。
        if (length < 4 || length > 8 * 1024 * 1024) return false;

        var cmap = new byte[(int)length];
        if (!ReadAt(input, offset, cmap)) return false;

        // Windows Unicode BMP (3,1)、(3,10) か Unicode (0,*) の subtable を取る。
        var count = BinaryPrimitives.ReadUInt16BigEndian(cmap.AsSpan(2));
        // Each encoding record is 8 bytes after a 4-byte header, so a count of 3 needs at least 28
        // bytes.
        if (count == 0 || 4 + count * 8 > cmap.Length) return false;

        long chosen = -1;
        for (var i = 0; i < count; i++)
        {
            var rowOffset = 4 + i * 8;
            var platform = BinaryPrimitives.ReadUInt16BigEndian(cmap.AsSpan(rowOffset));
            var encoding = BinaryPrimitives.ReadUInt16BigEndian(cmap.AsSpan(rowOffset + 2));
            var subtable = BinaryPrimitives.ReadUInt32BigEndian(cmap.AsSpan(rowOffset + 4));
            if (subtable >= cmap.Length) continue;
            if (!(platform == 0 || (platform == 3 && encoding is 1 or 10))) continue;
            // 同じプラットフォームに複数あるときは範囲が広い (3,10) を優先する。
            if (chosen < 0 || (platform == 3 && encoding == 10)) chosen = subtable;
        }
        if (chosen < 0) return false;

        foreach (var codePoint in JapaneseProbe)
            if (LookupGlyph(cmap, (int)chosen, codePoint) == 0) return false;
        return true;
    }

    private static int LookupGlyph(byte[] cmap, int subtable, int codePoint)
    {
        if (subtable + 4 > cmap.Length) return 0;
        var format = BinaryPrimitives.ReadUInt16BigEndian(cmap.AsSpan(subtable));
        return format switch
        {
            4 => LookupFormat4(cmap, subtable, codePoint),
            12 => LookupFormat12(cmap, subtable, codePoint),
            _ => 0,
        };
    }

    private static int LookupFormat4(byte[] cmap, int subtable, int codePoint)
    {
        // Format 4 covers only code points up to 0xFFFF. Its fixed header is 14 bytes, and the
        // value at offset 6 is twice the segment count.
        if (codePoint > 0xFFFF || subtable + 14 > cmap.Length) return 0;
        var segCount = BinaryPrimitives.ReadUInt16BigEndian(cmap.AsSpan(subtable + 6)) / 2;
        if (segCount == 0) return 0;
        var endCodes = subtable + 14;
        // The extra 2 bytes skip the reserved pad that follows the end-code array.
        var startCodes = endCodes + segCount * 2 + 2;
        var idDeltas = startCodes + segCount * 2;
        var idRanges = idDeltas + segCount * 2;
        if (idRanges + segCount * 2 > cmap.Length) return 0;

        for (var i = 0; i < segCount; i++)
        {
            var end = BinaryPrimitives.ReadUInt16BigEndian(cmap.AsSpan(endCodes + i * 2));
            if (codePoint > end) continue;
            var start = BinaryPrimitives.ReadUInt16BigEndian(cmap.AsSpan(startCodes + i * 2));
            // Segments are ordered by end code, so the first segment whose end covers the code
            // decides. A start above the code means it is unmapped.
            if (codePoint < start) return 0;

            var delta = BinaryPrimitives.ReadInt16BigEndian(cmap.AsSpan(idDeltas + i * 2));
            var rangeOffset = BinaryPrimitives.ReadUInt16BigEndian(cmap.AsSpan(idRanges + i * 2));
            // With no range offset the glyph is the code plus delta, modulo 65536. For example,
            // 0x3042 (12354) with a delta of -12000 gives 354.
            if (rangeOffset == 0) return (codePoint + delta) & 0xFFFF;
            // The range offset is a byte distance measured from this entry's own position, then
            // stepped 2 bytes per code point from the segment start.
            var slot = idRanges + i * 2 + rangeOffset + (codePoint - start) * 2;
            if (slot + 2 > cmap.Length) return 0;
            var glyph = BinaryPrimitives.ReadUInt16BigEndian(cmap.AsSpan(slot));
            return glyph == 0 ? 0 : (glyph + delta) & 0xFFFF;
        }
        return 0;
    }

    private static int LookupFormat12(byte[] cmap, int subtable, int codePoint)
    {
        if (subtable + 16 > cmap.Length) return 0;
        var groups = BinaryPrimitives.ReadUInt32BigEndian(cmap.AsSpan(subtable + 12));
        // グループ数は 20 万まで許す。
        if (groups == 0 || groups > 200_000) return 0;
        var offset = subtable + 16L;
        if (offset + (long)groups * 12 > cmap.Length) return 0;

        for (uint i = 0; i < groups; i++)
        {
            var group = (int)(offset + i * 12);
            var first = BinaryPrimitives.ReadUInt32BigEndian(cmap.AsSpan(group));
            var last = BinaryPrimitives.ReadUInt32BigEndian(cmap.AsSpan(group + 4));
            // Groups are ordered by start code, so once one starts above the code, no later group
            // can match.
            if (codePoint < first) return 0;
            if (codePoint <= last)
            {
                var glyph = BinaryPrimitives.ReadUInt32BigEndian(cmap.AsSpan(group + 8));
                // Codes inside a group map sequentially from its start glyph. For example, first
                // 0x3040 with glyph 100 gives 102 for 0x3042.
                return (int)(glyph + (codePoint - first));
            }
        }
        return 0;
    }

    private static bool ReadAt(FileStream stream, long offset, Span<byte> destination)
    {
        // Rejects ranges that run past the end of the file instead of returning a partial buffer.
        if (offset < 0 || offset + destination.Length > stream.Length) return false;
        stream.Position = offset;
        var total = 0;
        while (total < destination.Length)
        {
            // A single Read may return fewer bytes than requested, so the loop continues until the
            // span is full. Zero bytes read means the file ended early.
            var read = stream.Read(destination[total..]);
            if (read == 0) return false;
            total += read;
        }
        return true;
    }

    /// <summary>
    /// Packs four characters into a big-endian tag, so "cmap" becomes 0x636D6170.
    /// </summary>
    private static uint Tag(string value) =>
        (uint)value[0] << 24 | (uint)value[1] << 16 | (uint)value[2] << 8 | value[3];

    /// <summary>ファイルの長さと更新時刻で照合する。同じパスが別のファイルへ差し替わったら作り直す。</summary>
    private readonly record struct CachedResult(long Length, DateTime WriteTimeUtc, bool Supported);
}
