/*
 * Describes a local audio file offered for transfer, holding its path, last write time and an
 * entry with slot, retention, extension, sizes and two 256-bit IDs. FromFile builds an offer only
 * when reading the timestamp, identity, format check and a second timestamp read all succeed and
 * the timestamp is unchanged; otherwise it returns null. The two record structs carry a send event
 * and the status snapshot it refers to.
 */
using System;
using System.IO;
using MessagePack;

namespace PribeZa {
    public sealed class SongTransferOffer {
        public SongTransferOffer(
            SongTransferSlot slot,
            string path,
            string ext,
            long byteSize,
            long soundBytes,
            in SongId256 audioId,
            in SongId256 soundId,
            DateTime lastWriteUtc,
            byte retention = 0) {
            this.Path = path;
            this.LastWriteUtc = lastWriteUtc;
            // Encoding is always 0 for offers built here, and retention is 0 unless the caller
            // passes one.
            this.Entry = new SongTransferOfferEntry {
                Slot = slot,
                Retention = retention,
                Encoding = 0,
                Ext = ext,
                ByteSize = byteSize,
                SoundBytes = soundBytes,
                AudioId = audioId,
                SoundId = soundId,
            };
        }

        public SongTransferOfferEntry Entry { get; }
        public string Path { get; }
        public DateTime LastWriteUtc { get; }

        public SongId256 AudioId => this.Entry.AudioId;

        public static SongTransferOffer? FromFile(
            SongTransferSlot slot,
            string path,
            byte retention = 0) {
            DateTime before;
            try {
                // The timestamp is read before hashing, so a write during Compute shows up as a
                // changed timestamp below.
                before = File.GetLastWriteTimeUtc(path);
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) {
                return null;
            }

            SongIdentityResult identity = SongIdentity.Compute(path);
            if (!identity.Ok) {
                return null;
            }

            // 식별과 offer 생성 사이에 형식 프로브가 비면 안 된다(식별은 앞부분만 읽는다).
            string ext = SongIdentity.NormalizeExtension(path);
            // The same normalized extension is probed here and stored in the entry, so the offered
            // extension is always one the probe accepted.
            if (!SharedAudioFormatSniff.MatchesFile(path, ext)) {
                return null;
            }

            DateTime after;
            try {
                after = File.GetLastWriteTimeUtc(path);
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) {
                return null;
            }
            // LastWriteTimeUtc 가 식별 전후로 변하지 않은 파일만 offer 한다.
            if (after != before) {
                return null;
            }

            // Sizes come from the identity layout rather than a separate file stat, and the stored
            // time is the pre-identity value, which equals the post-identity value at this point.
            return new SongTransferOffer(
                slot,
                path,
                ext,
                identity.Layout.FileLength,
                identity.Layout.SoundBytes,
                SongId256.FromBytes(identity.AudioId),
                SongId256.FromBytes(identity.SoundId),
                before,
                retention);
        }
    }

    /// <summary>
    /// Serial and Kind tag the event, and Status holds the state of the transfer when the event was
    /// raised.
    /// </summary>
    public readonly record struct SongTransferSendEvent(
        long Serial,
        SongTransferEventKind Kind,
        SongTransferSendStatus Status,
        string DisplayName);

    /// <summary>
    /// QueuePos and Concurrent default to 0 when the caller omits them.
    /// </summary>
    public readonly record struct SongTransferSendStatus(
        string Peer,
        uint TransferId,
        string AudioIdShort,
        SongTransferSlot Slot,
        SongTransferSendState State,
        SongTransferOutcome Outcome,
        SongTransferReason Reason,
        uint PieceCount,
        uint AckedThrough,
        long PiecesSent,
        long NewPiecesSent,
        long Retransmits,
        long NoTarget,
        long Undecided,
        long SendFailures,
        long SrttUs,
        long RtoUs,
        int Lane,
        string Ext,
        long ByteSize,
        long StartUs,
        long EndUs,
        int QueuePos = 0,
        int Concurrent = 0,
        // 보낸 조각의 구간별 계량. 라이브가 돌지 않은 행은 기본값.
        SongTransferRateSummary Rate = default);
}
