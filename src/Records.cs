/*
 * Defines plain value structs with public fields: one entry of a play sequence, the fields carried
 * by song transfer acks, cancels, offers, requests, replies and piece headers, plus per-peer voice
 * and reception samples and a send window summary. Being structs, they are copied on assignment
 * and start with every field zeroed.
 */
namespace PribeZa {

    public struct SequenceEntry {
        public string Path;
        public bool IsDummy;
        public bool IsMissing;
        public int PlannedSec;
        public bool IsLooping;
        public int DurationSec;
    }

    /// <summary>
    /// Window and XFlags are ushort while the other fields are uint, so together those two take the
    /// space of one uint.
    /// </summary>
    public struct SongTransferAck {
        public uint TransferId;
        public uint AckSeq;
        public uint EchoTimeUs;
        public uint AckDelayUs;
        public uint CumPiece;
        public uint HighPiece;
        public uint LossSeq;
        public ushort Window;
        public ushort XFlags;
    }

    public struct SongTransferCancel {
        public uint TransferId;
        public byte Code;
        public SongId256 AudioId;
    }

    public struct SongTransferOfferEntry {
        public SongTransferSlot Slot;
        public byte Retention;
        public byte Encoding;
        public string Ext;
        public long ByteSize;
        public long SoundBytes;
        public SongId256 AudioId;
        public SongId256 SoundId;
    }

    public struct SongTransferPeerVoice {
        public SongTransferPeer Peer;
        public long SampleMs;
        public long RxPackets;
        public long Underrun;
        public long SeqSkip;
    }

    public struct SongTransferPieceHeader {
        public byte Version;
        public byte Flags;
        public uint TransferId;
        public uint PieceIndex;
        public uint SendSeq;
        public uint SendTimeUs;
    }

    public struct SongTransferReception {
        public long SampleMs;
        public long RxPackets;
        public long Lost;
    }

    /// <summary>
    /// Result and Reason are byte-backed enums whose zero members are Accepted and None, so a reply
    /// left unset reads as accepted with no reason.
    /// </summary>
    public struct SongTransferReply {
        public byte Version;
        public uint TransferId;
        public uint ReqId;
        public SongTransferReplyResult Result;
        public SongTransferReason Reason;
        public ushort PieceSize;
        public uint PieceCount;
        public uint QueuePos;
        public long ByteSize;
        public SongId256 AudioId;
        public SongId256 SoundId;
        public byte Retention;
        public byte Encoding;
        public string Ext;
    }

    /// <summary>
    /// Slot uses SongTransferSlot like SongTransferOfferEntry, so a request names a slot with the
    /// same values an offer entry uses.
    /// </summary>
    public struct SongTransferRequest {
        public byte Version;
        public uint TransferId;
        public uint ReqId;
        public SongTransferSlot Slot;
        public int HaveCount;
        public ushort PieceSize;
        public SongId256 AudioId;
        public long ByteSize;
    }

    public struct SongTransferTxWindow {
        public long MaxGapUs;
        public long MaxSendUs;
        public int Gaps;
    }
}
