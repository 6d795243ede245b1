/*
 * Checks whether a file's leading bytes fit its extension, with three results: Match, Mismatch, or
 * Undecided when more bytes are needed. CheckHead switches on the extension with exact,
 * case-sensitive labels, so any other spelling, such as ".MP3", is a Mismatch. FLAC may sit behind
 * ID3v2 tags, whose lengths TryId3v2Length reads, and MP3 may sit behind zero padding before
 * IsMp3Start looks. MatchesFile opens the path itself and turns open or read failures into false.
 */
namespace PribeZa;

/// <summary>
/// <see cref="SharedAudioDecoding.IsSupportedExtension"/> は<b>拡張子</b>しか見ない。
/// 先頭のバイトで箱と拡張子が合っているかを見る。
/// </summary>
internal static partial class SharedAudioFormatSniff
{
    /// <summary>
    /// The WAV check needs 12 bytes and the M4A check 8, so this count covers every fixed-offset
    /// check. Only the FLAC and MP3 scans may need more.
    /// </summary>
    public const int HeadBytes = 16; // ASF の GUID が 16 バイト

    /// <summary>MP3 の先頭に許す 0 の詰め物の上限。</summary>
    public const int MaxLeadingZeroBytes = 64 * 1024;

    /// <summary>FLAC の前に飛ばす ID3v2 タグの本数の上限。</summary>
    public const int MaxId3v2Tags = 8;

    private const int Id3HeaderBytes = 10;

    // ASF ヘッダーオブジェクトの GUID。
    static ReadOnlySpan<byte> AsfGuid =>
    [
        0x30, 0x26, 0xb2, 0x75, 0x8e, 0x66, 0xcf, 0x11,
        0xa6, 0xd9, 0x00, 0xaa, 0x00, 0x62, 0xce, 0x6c,
    ];

    /// <summary>足りれば判定する。足りないときは <c>false</c>。呼ぶ前に <see cref="HeadBytes"/> あるか見る。</summary>
    public static bool Matches(string ext, ReadOnlySpan<byte> head) =>
        CheckHead(ext, head) == SharedAudioSniff.Match;

    public static SharedAudioSniff CheckHead(string ext, ReadOnlySpan<byte> head)
    {
        switch (ext)
        {
            case ".wav":
                if (head.Length < 12) return SharedAudioSniff.Undecided;
                // RIFF must be at 0..4 and WAVE at 8..12. The RIFF size field at 4..8 is not
                // checked.
                return head[..4].SequenceEqual("RIFF"u8) && head[8..12].SequenceEqual("WAVE"u8)
                    ? SharedAudioSniff.Match : SharedAudioSniff.Mismatch;

            case ".m4a":
                if (head.Length < 8) return SharedAudioSniff.Undecided;
                // The first four bytes are the box size and are not checked. Only the box type has
                // to read ftyp.
                return head[4..8].SequenceEqual("ftyp"u8)
                    ? SharedAudioSniff.Match : SharedAudioSniff.Mismatch;

            case ".wma":
                if (head.Length < HeadBytes) return SharedAudioSniff.Undecided;
                return head[..HeadBytes].SequenceEqual(AsfGuid)
                    ? SharedAudioSniff.Match : SharedAudioSniff.Mismatch;

            case ".flac":
                // 先頭の ID3v2 タグ (最大 MaxId3v2Tags 本) を飛ばした先に fLaC があればよい。
                long off = 0;
                // Worked trace: an ID3 v4 header with size bytes 00 00 02 01 gives 257, so the tag
                // spans 267 bytes and the next pass looks for fLaC at offset 267. Passes for tag
                // 0..7 may skip a tag. On pass 8 only fLaC is accepted, so at most eight tags are
                // skipped.
                for (int tag = 0; ; tag++)
                {
                    // off is a long because the summed tag lengths can pass int range. Once off
                    // runs past the buffer, the difference is negative and the result is
                    // Undecided, so the caller can supply more bytes.
                    if (head.Length - off < 4) return SharedAudioSniff.Undecided;
                    ReadOnlySpan<byte> r = head[(int)off..];
                    if (r[..4].SequenceEqual("fLaC"u8)) return SharedAudioSniff.Match;
                    if (tag >= MaxId3v2Tags || !r[..3].SequenceEqual("ID3"u8))
                        return SharedAudioSniff.Mismatch;
                    if (r.Length < Id3HeaderBytes) return SharedAudioSniff.Undecided;
                    // A header that starts with ID3 but has a bad version, revision or size byte
                    // is a Mismatch, not Undecided.
                    if (!TryId3v2Length(r, out long tagLength)) return SharedAudioSniff.Mismatch;
                    off += tagLength;
                }

            case ".mp3":
                {
                    // 先頭の 0 の詰め物は MaxLeadingZeroBytes まで飛ばす。
                    int e = Math.Min(head.Length, MaxLeadingZeroBytes);
                    // Only the first e bytes are searched, so padding longer than the limit is
                    // never skipped.
                    int first = head[..e].IndexOfAnyExcept((byte)0);
                    // If every byte is zero and the full 64 KiB limit was scanned, the padding is
                    // too long and the result is Mismatch. With fewer bytes on hand, more data
                    // could still show a frame, so the result is Undecided.
                    if (first < 0)
                        return head.Length >= MaxLeadingZeroBytes
                            ? SharedAudioSniff.Mismatch : SharedAudioSniff.Undecided;
                    if (head.Length - first < 3) return SharedAudioSniff.Undecided;
                    return IsMp3Start(head[first..]) ? SharedAudioSniff.Match : SharedAudioSniff.Mismatch;
                }

            default:
                return SharedAudioSniff.Mismatch;
        }
    }

    public static bool MatchesFile(string path, string ext)
    {
        try
        {
            // A buffer size of 1 turns off FileStream buffering. ReadWrite and Delete sharing let
            // the file be opened while another handle writes to it or deletes it.
            using var stream = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1);
            return Matches(ext, stream);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            // 開けない・読めないものは合わないとみなす。
            return false;
        }
    }

    /// <summary>
    /// A match is either an ID3 tag or an MPEG frame sync: 0xFF followed by a byte whose top three
    /// bits are all set.
    /// </summary>
    static bool IsMp3Start(ReadOnlySpan<byte> b) =>
        b.Length >= 3 && (b[..3].SequenceEqual("ID3"u8) || b[0] == 0xFF && (b[1] & 0xE0) == 0xE0);

    /// <summary>ID3v2 タグ全体の長さ (ヘッダーとフッターを含む)。</summary>
    static bool TryId3v2Length(ReadOnlySpan<byte> head, out long length)
    {
        length = 0;
        if (head.Length < Id3HeaderBytes || !head[..3].SequenceEqual("ID3"u8)) return false;
        byte version = head[3];
        // Only ID3v2.2 through v2.4 are accepted, and a revision byte of 0xFF is refused.
        if (version is < 2 or > 4) return false;
        if (head[4] == 0xFF) return false;
        // Each size byte is synchsafe and must keep its top bit clear. OR-ing all four tests them
        // at once.
        if ((head[6] | head[7] | head[8] | head[9]) >= 0x80) return false;
        // Each byte adds 7 bits, so the body can be at most 2^28 - 1 bytes. For example, 00 00 01
        // 00 gives 128.
        long tag = (long)head[6] << 21 | (long)head[7] << 14 | (long)head[8] << 7 | head[9];
        // Only v4 defines the footer flag (0x10). When it is set, another 10 bytes follow the
        // body.
        bool footer = head[3] == 4 && (head[5] & 0x10) != 0;
        length = Id3HeaderBytes + tag + (footer ? Id3HeaderBytes : 0);
        return true;
    }

    // Read が短く返しても、埋まるか終わりまで読む。
    static int ReadAt(Stream s, long offset, Span<byte> buffer)
    {
        // An offset at or past the end returns 0 without seeking. Near the end, the returned count
        // can be smaller than the buffer.
        if (offset >= s.Length) return 0;
        s.Position = offset;
        int n = 0;
        while (n < buffer.Length)
        {
            int r = s.Read(buffer[n..]);
            if (r <= 0) break;
            n += r;
        }
        return n;
    }
}
