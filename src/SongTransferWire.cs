/*
 * Encodes and decodes the song transfer UDP frames as fixed little-endian layouts: offers,
 * requests with ranges already held, replies, piece headers, acks with a 512-bit bitmap, and
 * cancel or done notices. Each TryRead method first calls ReadHeader, which checks the datagram
 * size, magic, version and the kind's minimum length, so the fixed offsets read afterwards stay
 * inside the span. Writers check the destination length and return the number of bytes written, or
 * 0 when the buffer is too small or a field is invalid. SongId256 holds the 32-byte content
 * identifiers carried in several frames.
 */
using System.Buffers.Binary;
using System.Text;

namespace PribeZa;

/// <summary>SongId256 = 256 bit の内容識別子。
/// 4 本の u64（リトルエンディアン）で保持し、値等価で比較できる。</summary>
public readonly struct SongId256 : IEquatable<SongId256>
{
    /// <summary>
    /// Bytes 0–7 go to w0 through bytes 24–31 to w3, so Write reproduces the bytes given to Read.
    /// </summary>
    private readonly ulong w0, w1, w2, w3;
    public const int Size = 32;
    private SongId256(ulong w0, ulong w1, ulong w2, ulong w3) { this.w0 = w0; this.w1 = w1; this.w2 = w2; this.w3 = w3; }

    /// <summary>
    /// Reads the first 32 bytes; a shorter span makes BinaryPrimitives throw.
    /// </summary>
    public static SongId256 Read(ReadOnlySpan<byte> s)
        => new(BinaryPrimitives.ReadUInt64LittleEndian(s),
               BinaryPrimitives.ReadUInt64LittleEndian(s[8..]),
               BinaryPrimitives.ReadUInt64LittleEndian(s[16..]),
               BinaryPrimitives.ReadUInt64LittleEndian(s[24..]));
    /// <summary>32 バイトの配列から作る。長さが違うならゼロ。</summary>
    public static SongId256 FromBytes(byte[]? id)
        => id is not null && id.Length == Size ? Read(id) : default;
    /// <summary>
    /// Writes exactly 32 bytes at the start of d; callers pass a slice that begins at the field's
    /// offset.
    /// </summary>
    public void Write(Span<byte> d)
    {
        BinaryPrimitives.WriteUInt64LittleEndian(d, w0);
        BinaryPrimitives.WriteUInt64LittleEndian(d[8..], w1);
        BinaryPrimitives.WriteUInt64LittleEndian(d[16..], w2);
        BinaryPrimitives.WriteUInt64LittleEndian(d[24..], w3);
    }
    public byte[] ToArray() { var b = new byte[Size]; Write(b); return b; }
    /// <summary>ゼロ ID か。</summary>
    public bool IsZero => (w0 | w1 | w2 | w3) == 0;

    public bool Equals(SongId256 other) => w0 == other.w0 && w1 == other.w1 && w2 == other.w2 && w3 == other.w3;
    public override bool Equals(object? obj) => obj is SongId256 other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(w0, w1, w2, w3);
    public static bool operator ==(SongId256 a, SongId256 b) => a.Equals(b);
    public static bool operator !=(SongId256 a, SongId256 b) => !a.Equals(b);

    /// <summary>先頭 chars 文字の小文字 hex（ログ用）。</summary>
    public string ShortHex(int chars = 8)
    {
        // The 64 hex characters are cut to chars, clamped to 0–64, so ShortHex(8) shows the first
        // 4 bytes.
        Span<byte> b = stackalloc byte[Size];
        Write(b);
        return Convert.ToHexStringLower(b)[..Math.Clamp(chars, 0, 64)];
    }
    public override string ToString() => ShortHex(64);
}

/// <summary>受信済みの区間: Start 以上、Count 個。</summary>
public readonly struct SongTransferRange
{
    public readonly uint Start;
    public readonly uint Count;
    public SongTransferRange(uint start, uint count) { Start = start; Count = count; }
    /// <summary>
    /// Exclusive end: Start 10 with Count 5 covers 10 to 14, and End is 15.
    /// </summary>
    public uint End => Start + Count;
}

/// <summary>
/// The common 8-byte frame header as decoded by ReadHeader.
/// </summary>
public readonly struct SongTransferHeader
{
    public readonly byte Version;
    public readonly SongTransferKind Kind;
    public readonly byte Flags;
    public readonly uint TransferId;
    public SongTransferHeader(byte version, SongTransferKind kind, byte flags, uint transferId)
    { Version = version; Kind = kind; Flags = flags; TransferId = transferId; }
}

/// <summary>曲転送 UDP フレームのエンコード/デコード。純粋関数（デバイス依存なし）。
/// 読み取りは長さを検査してから行い、書き込みは未使用部分をゼロに保つ。</summary>
public static class SongTransferWire
{
    /// <summary>
    /// Checks run in order: size above 1200, size below 8, wrong magic, version 0, unknown kind,
    /// then the kind's fixed length. For example, a 50-byte Request fails as TooShort because it
    /// needs 56 bytes.
    /// </summary>
    public static SongTransferParseResult ReadHeader(ReadOnlySpan<byte> d, out SongTransferHeader h)
    {
        h = default;
        if (d.Length > SongTransferProtocol.MaxDatagramBytes) return SongTransferParseResult.TooLarge;
        if (d.Length < SongTransferProtocol.HeaderBytes) return SongTransferParseResult.TooShort;
        if (d[0] != SongTransferProtocol.Magic) return SongTransferParseResult.BadMagic;
        var ver = d[1];
        if (ver == 0) return SongTransferParseResult.BadVersion;
        var kind = (SongTransferKind)d[2];
        int need;
        switch (kind)
        {
            case SongTransferKind.Offer: need = SongTransferProtocol.OfferHeaderBytes; break;
            case SongTransferKind.Request: need = SongTransferProtocol.RequestFixedBytes; break;
            case SongTransferKind.Reply: need = SongTransferProtocol.ReplyBytes; break;
            case SongTransferKind.Piece:
                // Pieces accept only the current version; the other kinds accept any nonzero
                // version and pass it on in the header.
                if (ver != SongTransferProtocol.Version) return SongTransferParseResult.BadVersion;
                need = SongTransferProtocol.PieceHeaderBytes;
                break;
            case SongTransferKind.Ack: need = SongTransferProtocol.AckBytes; break;
            case SongTransferKind.Cancel: need = SongTransferProtocol.CancelBytes; break;
            case SongTransferKind.Done: need = SongTransferProtocol.DoneBytes; break;
            default: return SongTransferParseResult.UnknownKind;
        }
        // This per-kind minimum keeps each TryRead method's fixed offsets in range; for example,
        // an Ack needs 100 bytes before fields up to offset 36 and the bitmap are read.
        if (d.Length < need) return SongTransferParseResult.TooShort;
        // Byte 3 is flags and bytes 4–7 are the transfer ID; h stays default on every failure.
        h = new SongTransferHeader(ver, kind, d[3], BinaryPrimitives.ReadUInt32LittleEndian(d[4..]));
        return SongTransferParseResult.Ok;
    }

    // ===== エンコード =====

    private static void WriteHeader(Span<byte> d, byte ver, SongTransferKind kind, byte flags, uint transferId)
    {
        // Fills the 8 header bytes; the caller must provide at least that much room.
        d[0] = SongTransferProtocol.Magic;
        d[1] = ver;
        d[2] = (byte)kind;
        d[3] = flags;
        BinaryPrimitives.WriteUInt32LittleEndian(d[4..], transferId);
    }

    /// <summary>拡張子は "." で始まり、小文字英字と数字だけからなる 2〜12 文字。</summary>
    public static bool IsValidExt(string? ext)
    {
        if (string.IsNullOrEmpty(ext) || ext.Length > SongTransferProtocol.MaxExtBytes || ext[0] != '.') return false;
        for (int i = 1; i < ext.Length; i++)
        {
            char c = ext[i];
            if (!(c is >= 'a' and <= 'z' or >= '0' and <= '9')) return false;
        }
        // The length test comes last, so a lone "." fails here, while ".MP3" already failed in the
        // loop.
        return ext.Length >= 2;
    }

    private static bool WriteExt(Span<byte> lenAndExt, string? ext)
    {
        if (!IsValidExt(ext)) return false;
        // A length byte is followed by a 12-byte slot. The slot is zeroed first so bytes after a
        // short extension stay 0. IsValidExt allows only ASCII, so casting each char to a byte is
        // exact.
        lenAndExt[0] = (byte)ext!.Length;
        var slot = lenAndExt.Slice(1, SongTransferProtocol.MaxExtBytes);
        slot.Clear();
        for (int i = 0; i < ext.Length; i++) slot[i] = (byte)ext[i];
        return true;
    }

    private static readonly string[] KnownExts =
    {
        ".mp3", ".wav", ".flac", ".m4a", ".wma", ".aac", ".ogg", ".opus",
        ".aif", ".aiff", ".mp4",
    };

    private static bool TryReadExt(byte len, ReadOnlySpan<byte> raw12, out string ext)
    {
        // ext stays empty on every failure path.
        ext = "";
        // 空や長すぎる拡張子は不正
        if (len < 2 || len > SongTransferProtocol.MaxExtBytes) return false;
        // Only len bytes are used; the rest of the 12-byte field is ignored whatever it holds.
        var raw = raw12[..len];
        // Same character rules as IsValidExt, applied to raw bytes.
        if (raw[0] != (byte)'.') return false;
        for (int i = 1; i < raw.Length; i++)
        {
            byte b = raw[i];
            if (!(b is >= (byte)'a' and <= (byte)'z' or >= (byte)'0' and <= (byte)'9')) return false;
        }
        // 既知の拡張子は共有の文字列を返す
        foreach (var k in KnownExts)
            if (k.Length == raw.Length)
            {
                bool same = true;
                for (int i = 0; i < raw.Length; i++)
                    if (k[i] != raw[i]) { same = false; break; }
                if (same) { ext = k; return true; }
            }
        // A valid extension not in the list gets a new ASCII string.
        ext = Encoding.ASCII.GetString(raw);
        return true;
    }

    // --- オファー ---

    public static bool TryReadOffer(ReadOnlySpan<byte> d, out uint offerRev, Span<SongTransferOfferEntry> dst, out int count)
    {
        // offerRev and count stay 0 unless every entry passes, but dst entries decoded before a
        // failing one keep their values.
        offerRev = 0; count = 0;
        if (ReadHeader(d, out var h) != SongTransferParseResult.Ok || h.Kind != SongTransferKind.Offer) return false;
        // Byte 12 is the entry count, byte 13 is reserved and bytes 14–15 give the stride between
        // entries.
        int n = d[12];
        int entryBytes = BinaryPrimitives.ReadUInt16LittleEndian(d[14..]);
        if (n > SongTransferProtocol.MaxOfferEntries || n > dst.Length) return false;
        // The stride may be larger than 96 bytes; only the first 96 of each entry are parsed. A
        // count of 0 skips this check.
        if (n > 0 && entryBytes < SongTransferProtocol.OfferEntryBytes) return false;
        // Computed in long and checked before any entry is sliced; for example, 2 entries of 96
        // bytes need 16 + 192 = 208 bytes.
        if (SongTransferProtocol.OfferHeaderBytes + (long)entryBytes * n > d.Length) return false;
        for (int i = 0; i < n; i++)
        {
            var e = d.Slice(SongTransferProtocol.OfferHeaderBytes + entryBytes * i, SongTransferProtocol.OfferEntryBytes);
            ref var o = ref dst[i];
            // Entry layout: slot 0, retention 1, encoding 2, extension length 3, extension 4–15,
            // byte size 16, sound bytes 24, audio ID 32, sound ID 64.
            o.Slot = (SongTransferSlot)e[0];
            o.Retention = e[1];
            o.Encoding = e[2];
            if (!TryReadExt(e[3], e[4..], out o.Ext)) return false;
            o.ByteSize = BinaryPrimitives.ReadInt64LittleEndian(e[16..]);
            o.SoundBytes = BinaryPrimitives.ReadInt64LittleEndian(e[24..]);
            // Rejects an empty file and a sound size outside 0..ByteSize, such as SoundBytes 5000
            // with ByteSize 4000.
            if (o.ByteSize <= 0 || o.SoundBytes < 0 || o.SoundBytes > o.ByteSize) return false;
            o.AudioId = SongId256.Read(e[32..]);
            o.SoundId = SongId256.Read(e[64..]);
        }
        offerRev = BinaryPrimitives.ReadUInt32LittleEndian(d[8..]);
        count = n;
        return true;
    }

    // --- 要求と回答 ---

    public static int WriteRequest(Span<byte> d, byte ver, uint transferId, uint reqId, SongTransferSlot slot,
        in SongId256 audioId, long byteSize, ushort pieceSize, ReadOnlySpan<SongTransferRange> have)
    {
        // Ranges beyond 16 are dropped instead of failing the write.
        if (have.Length > SongTransferProtocol.MaxHaveRanges) have = have[..SongTransferProtocol.MaxHaveRanges];
        // For example, 3 ranges need 56 + 3 * 8 = 80 bytes.
        var need = SongTransferProtocol.RequestFixedBytes + SongTransferProtocol.HaveRangeBytes * have.Length;
        if (d.Length < need) return 0;
        d = d[..need];
        // Clearing first leaves the reserved bytes at zero.
        d.Clear();
        WriteHeader(d, ver, SongTransferKind.Request, 0, transferId);
        BinaryPrimitives.WriteUInt32LittleEndian(d[8..], reqId);
        d[12] = (byte)slot;
        d[13] = (byte)have.Length;
        // Piece size is written only when have ranges are sent; otherwise the field stays 0.
        BinaryPrimitives.WriteUInt16LittleEndian(d[14..], have.Length == 0 ? (ushort)0 : pieceSize);
        audioId.Write(d[16..]);
        BinaryPrimitives.WriteInt64LittleEndian(d[48..], byteSize);
        for (int i = 0; i < have.Length; i++)
        {
            // Range i starts at 56 + 8 * i, with start followed by count.
            var o = d[(SongTransferProtocol.RequestFixedBytes + SongTransferProtocol.HaveRangeBytes * i)..];
            BinaryPrimitives.WriteUInt32LittleEndian(o, have[i].Start);
            BinaryPrimitives.WriteUInt32LittleEndian(o[4..], have[i].Count);
        }
        return need;
    }

    public static bool TryReadRequest(ReadOnlySpan<byte> d, out SongTransferRequest r, Span<SongTransferRange> haveDst)
    {
        r = default;
        if (ReadHeader(d, out var h) != SongTransferParseResult.Ok || h.Kind != SongTransferKind.Request) return false;
        int haveCount = d[13];
        // Too many ranges, or too small a destination, rejects the frame instead of truncating it.
        if (haveCount > SongTransferProtocol.MaxHaveRanges || haveCount > haveDst.Length) return false;
        // ReadHeader only guaranteed the 56 fixed bytes, so the range area is checked here.
        if (SongTransferProtocol.RequestFixedBytes + SongTransferProtocol.HaveRangeBytes * haveCount > d.Length) return false;
        r.Version = h.Version;
        r.TransferId = h.TransferId;
        r.ReqId = BinaryPrimitives.ReadUInt32LittleEndian(d[8..]);
        r.Slot = (SongTransferSlot)d[12];
        r.HaveCount = haveCount;
        r.PieceSize = BinaryPrimitives.ReadUInt16LittleEndian(d[14..]);
        r.AudioId = SongId256.Read(d[16..]);
        r.ByteSize = BinaryPrimitives.ReadInt64LittleEndian(d[48..]);
        if (r.ReqId == 0) return false;
        // Range values are copied as read; nothing here checks them against ByteSize or against
        // each other.
        for (int i = 0; i < haveCount; i++)
        {
            var o = d[(SongTransferProtocol.RequestFixedBytes + SongTransferProtocol.HaveRangeBytes * i)..];
            haveDst[i] = new SongTransferRange(BinaryPrimitives.ReadUInt32LittleEndian(o), BinaryPrimitives.ReadUInt32LittleEndian(o[4..]));
        }
        return true;
    }

    public static int WriteReply(Span<byte> d, in SongTransferReply r)
    {
        // Replies are always 112 bytes; clearing keeps unused bytes, including byte 111, at 0.
        if (d.Length < SongTransferProtocol.ReplyBytes) return 0;
        d = d[..SongTransferProtocol.ReplyBytes];
        d.Clear();
        // A reply with Version 0 goes out with the current protocol version.
        WriteHeader(d, r.Version == 0 ? SongTransferProtocol.Version : r.Version,
            SongTransferKind.Reply, 0, r.TransferId);
        BinaryPrimitives.WriteUInt32LittleEndian(d[8..], r.ReqId);
        // Layout: request ID 8, result 12, reason 13, piece size 14, piece count 16, queue
        // position 20, byte size 24, audio ID 32, sound ID 64, retention 96, encoding 97,
        // extension 98–110.
        d[12] = (byte)r.Result;
        d[13] = (byte)r.Reason;
        BinaryPrimitives.WriteUInt16LittleEndian(d[14..], r.PieceSize);
        BinaryPrimitives.WriteUInt32LittleEndian(d[16..], r.PieceCount);
        BinaryPrimitives.WriteUInt32LittleEndian(d[20..], r.QueuePos);
        BinaryPrimitives.WriteInt64LittleEndian(d[24..], r.ByteSize);
        r.AudioId.Write(d[32..]);
        r.SoundId.Write(d[64..]);
        d[96] = r.Retention;
        d[97] = r.Encoding;
        // Declined で拡張子が空なら拡張子欄はゼロのまま
        if (r.Result != SongTransferReplyResult.Declined || !string.IsNullOrEmpty(r.Ext))
        {
            // An invalid extension makes the whole write return 0 even though d is already partly
            // filled; only a Declined reply may leave it out.
            if (!WriteExt(d.Slice(98, 1 + SongTransferProtocol.MaxExtBytes), r.Ext)) return 0;
        }
        return SongTransferProtocol.ReplyBytes;
    }

    public static bool TryReadReply(ReadOnlySpan<byte> d, out SongTransferReply r)
    {
        r = default;
        if (ReadHeader(d, out var h) != SongTransferParseResult.Ok || h.Kind != SongTransferKind.Reply) return false;
        r.Version = h.Version;
        r.TransferId = h.TransferId;
        r.ReqId = BinaryPrimitives.ReadUInt32LittleEndian(d[8..]);
        r.Result = (SongTransferReplyResult)d[12];
        r.Reason = (SongTransferReason)d[13];
        r.PieceSize = BinaryPrimitives.ReadUInt16LittleEndian(d[14..]);
        r.PieceCount = BinaryPrimitives.ReadUInt32LittleEndian(d[16..]);
        r.QueuePos = BinaryPrimitives.ReadUInt32LittleEndian(d[20..]);
        r.ByteSize = BinaryPrimitives.ReadInt64LittleEndian(d[24..]);
        r.AudioId = SongId256.Read(d[32..]);
        r.SoundId = SongId256.Read(d[64..]);
        r.Retention = d[96];
        r.Encoding = d[97];
        r.Ext = "";
        // Only result codes 0 to 2 are accepted.
        if ((byte)r.Result > 2) return false;
        // A Declined reply skips the size, piece and extension checks and returns with Ext empty.
        if (r.Result == SongTransferReplyResult.Declined) return true;

        if (r.TransferId == 0 || r.PieceSize == 0 || r.ByteSize <= 0) return false;
        // Sizes must match this side's piece arithmetic: ByteSize 2500 must come with PieceCount 3
        // and PieceSize 1100.
        if ((long)r.PieceCount != SongTransferProtocol.PieceCountFor(r.ByteSize) || r.PieceSize != SongTransferProtocol.PieceSize) return false;
        // The extension length is at byte 98 and its 12 bytes start at 99.
        return TryReadExt(d[98], d[99..], out r.Ext);
    }

    // --- ピース ---

    public static void WritePieceHeader(Span<byte> d, byte ver, uint transferId, bool retransmit,
        uint pieceIndex, uint sendSeq, uint sendTimeUs)
    {
        // Writes only the 20 header bytes without clearing; d must be at least that long, and the
        // payload after offset 20 is filled separately.
        WriteHeader(d, ver, SongTransferKind.Piece, (byte)(retransmit ? SongTransferProtocol.PieceFlagRetransmit : 0), transferId);
        BinaryPrimitives.WriteUInt32LittleEndian(d[8..], pieceIndex);
        BinaryPrimitives.WriteUInt32LittleEndian(d[12..], sendSeq);
        BinaryPrimitives.WriteUInt32LittleEndian(d[16..], sendTimeUs);
    }

    /// <summary>ピースフレームを読む。data はピースヘッダ以降のバイト列。</summary>
    public static bool TryReadPiece(ReadOnlySpan<byte> d, out SongTransferPieceHeader p, out ReadOnlySpan<byte> data)
    {
        p = default; data = default;
        if (ReadHeader(d, out var h) != SongTransferParseResult.Ok || h.Kind != SongTransferKind.Piece) return false;
        p.Version = h.Version;
        p.Flags = h.Flags;
        p.TransferId = h.TransferId;
        p.PieceIndex = BinaryPrimitives.ReadUInt32LittleEndian(d[8..]);
        p.SendSeq = BinaryPrimitives.ReadUInt32LittleEndian(d[12..]);
        p.SendTimeUs = BinaryPrimitives.ReadUInt32LittleEndian(d[16..]);
        // The payload is every byte after the 20-byte header, so its length comes from the
        // datagram, at most 1180 bytes; it is not compared with PieceLength here.
        data = d[20..];
        return p.TransferId != 0;
    }

    // ===== ack =====

    public static int WriteAck(Span<byte> d, in SongTransferAck a, ReadOnlySpan<byte> bitmap64)
    {
        // The bitmap must have at least 64 bytes; only the first 64 are copied.
        if (d.Length < SongTransferProtocol.AckBytes || bitmap64.Length < SongTransferProtocol.AckBitmapBytes) return 0;
        d = d[..SongTransferProtocol.AckBytes];
        // Acks always carry the current version. No Clear is needed: the header and fields fill
        // bytes 0–35 and the bitmap copy fills 36–99, which covers all 100 bytes.
        WriteHeader(d, SongTransferProtocol.Version, SongTransferKind.Ack, 0, a.TransferId);
        BinaryPrimitives.WriteUInt32LittleEndian(d[8..], a.AckSeq);
        BinaryPrimitives.WriteUInt32LittleEndian(d[12..], a.EchoTimeUs);
        BinaryPrimitives.WriteUInt32LittleEndian(d[16..], a.AckDelayUs);
        BinaryPrimitives.WriteUInt32LittleEndian(d[20..], a.CumPiece);
        BinaryPrimitives.WriteUInt32LittleEndian(d[24..], a.HighPiece);
        BinaryPrimitives.WriteUInt32LittleEndian(d[28..], a.LossSeq);
        BinaryPrimitives.WriteUInt16LittleEndian(d[32..], a.Window);
        BinaryPrimitives.WriteUInt16LittleEndian(d[34..], a.XFlags);
        bitmap64[..SongTransferProtocol.AckBitmapBytes].CopyTo(d[SongTransferProtocol.AckBitmapOffset..]);
        return SongTransferProtocol.AckBytes;
    }

    /// <summary>
    /// The bitmap is not decoded here; after a successful read, AckBitmap on the same datagram
    /// stays in range because ReadHeader required 100 bytes.
    /// </summary>
    public static bool TryReadAck(ReadOnlySpan<byte> d, out SongTransferAck a)
    {
        a = default;
        if (ReadHeader(d, out var h) != SongTransferParseResult.Ok || h.Kind != SongTransferKind.Ack) return false;
        a.TransferId = h.TransferId;
        a.AckSeq = BinaryPrimitives.ReadUInt32LittleEndian(d[8..]);
        a.EchoTimeUs = BinaryPrimitives.ReadUInt32LittleEndian(d[12..]);
        a.AckDelayUs = BinaryPrimitives.ReadUInt32LittleEndian(d[16..]);
        a.CumPiece = BinaryPrimitives.ReadUInt32LittleEndian(d[20..]);
        a.HighPiece = BinaryPrimitives.ReadUInt32LittleEndian(d[24..]);
        a.LossSeq = BinaryPrimitives.ReadUInt32LittleEndian(d[28..]);
        a.Window = BinaryPrimitives.ReadUInt16LittleEndian(d[32..]);
        a.XFlags = BinaryPrimitives.ReadUInt16LittleEndian(d[34..]);
        // Transfer ID 0 is refused, as it is for pieces.
        return a.TransferId != 0;
    }

    /// <summary>ack データグラム内の 512 ビットの受信ビットマップ。</summary>
    public static ReadOnlySpan<byte> AckBitmap(ReadOnlySpan<byte> ackDatagram)
        => ackDatagram.Slice(SongTransferProtocol.AckBitmapOffset, SongTransferProtocol.AckBitmapBytes);

    // ===== 中止/完了 =====

    public static int WriteCancel(Span<byte> d, uint transferId, SongTransferReason reason, in SongId256 audioId)
        => WriteCancelOrDone(d, SongTransferKind.Cancel, transferId, (byte)reason, audioId);

    public static int WriteDone(Span<byte> d, uint transferId, SongTransferDoneResult result, in SongId256 audioId)
        => WriteCancelOrDone(d, SongTransferKind.Done, transferId, (byte)result, audioId);

    /// <summary>
    /// Cancel and Done share one 48-byte layout: the code at byte 8, bytes 9–15 zero, and the audio
    /// ID at 16–47.
    /// </summary>
    private static int WriteCancelOrDone(Span<byte> d, SongTransferKind kind, uint transferId, byte code, in SongId256 audioId)
    {
        if (d.Length < SongTransferProtocol.CancelBytes) return 0;
        d = d[..SongTransferProtocol.CancelBytes];
        d.Clear();
        WriteHeader(d, SongTransferProtocol.Version, kind, 0, transferId);
        d[8] = code;
        audioId.Write(d[16..]);
        return SongTransferProtocol.CancelBytes;
    }

    /// <summary>
    /// The code is returned raw, and the caller reads it as a reason or a result according to kind.
    /// Unlike pieces and acks, transfer ID 0 is accepted.
    /// </summary>
    public static bool TryReadCancelOrDone(ReadOnlySpan<byte> d, out SongTransferKind kind, out SongTransferCancel c)
    {
        c = default; kind = 0;
        if (ReadHeader(d, out var h) != SongTransferParseResult.Ok) return false;
        if (h.Kind != SongTransferKind.Cancel && h.Kind != SongTransferKind.Done) return false;
        kind = h.Kind;
        c.TransferId = h.TransferId;
        c.Code = d[8];
        c.AudioId = SongId256.Read(d[16..]);
        return true;
    }
}
