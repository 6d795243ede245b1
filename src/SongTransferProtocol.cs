/*
 * Fixed wire constants and piece arithmetic for the UDP song transfer frames. The encoder and
 * decoder both take offsets and sizes from here, so changing a value changes both sides of the
 * format. Every frame begins with the 8-byte common header. Several sizes are sums of others: a
 * piece datagram is the 20-byte piece header plus a 1100-byte payload, 1120 bytes in all, which
 * stays under the 1200-byte datagram limit.
 */
using System.Buffers.Binary;

namespace PribeZa;

/// <summary>
/// 一時曲転送（UDP）のフレーム定義。
/// 固定値（マジック、オフセット、サイズ）はエンコード/デコードと共有する。
/// </summary>
public static class SongTransferProtocol
{
    /// <summary>
    /// Every frame starts with this byte; ReadHeader rejects any other first byte as BadMagic.
    /// </summary>
    public const byte Magic = (byte)'f';
    public const byte Version = 1;
    /// <summary>曲転送に対応したことを示す能力ビット。</summary>
    public const byte CapabilitySongTransfer = 1 << 3;

    public const int HeaderBytes = 8;           // magic ver kind flags | uint32 transferId
    public const int MaxDatagramBytes = 1200;

    /// <summary>
    /// 曲レスポンスピース 1 個のデータ容量。
    /// </summary>
    public const int PieceSize = 1100;
    public const int PieceHeaderBytes = 20;     // HeaderBytes + pieceIndex + sendSeq + sendTimeUs
    public const int PieceDatagramBytes = 1120; // ピース 1 個の UDP データグラム長
    public const int OfferHeaderBytes = 16;     // HeaderBytes + offerRev(4) + count(1) + rsv(1) + entryBytes(2)
    public const int OfferEntryBytes = 96;      // slot,retention,encoding,extLen,ext,byteSize,soundBytes,audioId,soundId
    public const int MaxOfferEntries = 4;
    /// <summary>
    /// 16 + 96 * 4 = 400 bytes for a full offer.
    /// </summary>
    public const int MaxOfferBytes = OfferHeaderBytes + OfferEntryBytes * MaxOfferEntries;
    public const int RequestFixedBytes = 56;    // HeaderBytes + reqId + slot + haveCount + pieceSize + audioId + byteSize
    public const int HaveRangeBytes = 8;        // start, count
    public const int MaxHaveRanges = 16;
    /// <summary>
    /// 56 + 8 * 16 = 184 bytes when all 16 have ranges are present.
    /// </summary>
    public const int MaxRequestBytes = RequestFixedBytes + HaveRangeBytes * MaxHaveRanges;
    public const int ReplyBytes = 112;
    public const byte PieceFlagRetransmit = 1;
    public const int AckBytes = 100;
    public const int AckBitmapOffset = 36;
    public const int AckBitmapPieces = 512;
    /// <summary>
    /// 512 bits round up to 64 bytes; offset 36 plus 64 ends exactly at the 100-byte ack.
    /// </summary>
    public const int AckBitmapBytes = (AckBitmapPieces + 7) / 8;
    public const ushort AckFlagAudioTrouble = 1;
    public const ushort AckFlagWriteBacklog = 1 << 1;
    public const int CancelBytes = 48;
    public const int DoneBytes = 48;
    public const int MaxExtBytes = 12;          // . を含める
    public const long MaxFileBytes = 1L << 30;

    /// <summary>
    /// ceil(2^30 / 1100) = 976129 pieces for the largest allowed file.
    /// </summary>
    public static readonly uint MaxPieceCount = (uint)PieceCountFor(MaxFileBytes);

    /// <summary>byteSize バイトを運ぶのに要るピース数。</summary>
    public static long PieceCountFor(long byteSize)
        => byteSize <= 0 ? 0 : (byteSize + PieceSize - 1) / PieceSize;

    /// <summary>ピースの容量。末尾ピースは全体から前のピース分を引いたもの。</summary>
    public static int PieceLength(long byteSize, uint pieceCount, uint pieceIndex)
        => pieceIndex + 1 < pieceCount
            ? PieceSize
            : (int)Math.Clamp(byteSize - (long)pieceIndex * PieceSize, 0L, PieceSize);
}
