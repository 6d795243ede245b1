/*
 * Declares the seams between the song transfer, shared audio and BGM follow code and whatever
 * supplies peers, streaming audio buffers, peer taps, key protection, datagram sending and
 * partial-file storage. Only signatures are given here, so each rule about order, ranges or
 * failure rests with the implementer.
 */
using System;
using System.Threading;

namespace PribeZa {

    // Song transfer, shared audio and BGM follow contracts.

    internal interface IBgmFollowPeerProbe<TPeer> where TPeer : class {
        bool IsPresent(TPeer peer);
        bool SupportsFollow(TPeer peer);
        void PublishLease(TPeer peer, long untilTick, uint songTag, byte[] readyBuilds);
    }

    internal interface IBgmFollowSegmentTarget {
        /// <summary>
        /// The id handed back here is what Write, Publish, Commit and Release take to address the
        /// same stream.
        /// </summary>
        int CreateStreaming(int channels, int sampleRate, long capacityFrames, out uint id);
        /// <summary>
        /// frameOffset and frames count frames, so interleaved holds frames times channels samples.
        /// </summary>
        int Write(uint id, long frameOffset, ReadOnlySpan<short> interleaved, int frames);
        int Publish(uint id, long frames);
        int Commit(uint id, long totalFrames);
        int Release(uint id);
    }

    internal interface IBgmFollowTapSource {
        int Select(int peerIndex);
        int Read(Span<float> dest);
    }

    internal interface ISharedAudioKeyProtector {
        byte[] Protect(byte[] plain);
        byte[] Unprotect(byte[] protectedBytes);
    }

    public interface ISongTransferAudioSource {
        bool ReceiveTimeAtSocket { get; }
        void ReadTx(out SongTransferTxSample tx);
        int ReadPeerVoice(Span<SongTransferPeerVoice> dst, out long nowMs);
        bool ReadLocalReception(out SongTransferReception rx);
    }

    public interface ISongTransferLink {
        SongTransferSendResult TrySend(SongTransferPeer peer, ReadOnlySpan<byte> datagram);
    }

    public interface ISongTransferPart : IDisposable {
        bool Resumed { get; }
        bool TryWrite(long plainOffset, Span<byte> data);
        SongTransferVerifyResult FinishAndVerify(CancellationToken ct);
    }

    public interface ISongTransferPartStore {
        /// <summary>
        /// The part comes back through the out parameter, alongside a status and a detail string.
        /// </summary>
        SongTransferBeginStatus BeginPart(in SongTransferPartInfo info, out ISongTransferPart part, out string detail);
        bool CanResume(in SongTransferPartInfo info);
        /// <summary>
        /// Discarding is keyed by the audio id alone, not by the full part info.
        /// </summary>
        void Discard(in SongId256 audioId);
    }
}
