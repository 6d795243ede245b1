/*
 * Sorts incoming datagrams by their first bytes, forwards them to an endpoint, and counts
 * forwarded and rejected ones. It can also discard matching packets under a test loss model.
 * Counters change through Interlocked, so reads from other threads see whole 64-bit values.
 */
using System;
using System.Threading;
using MessagePack;

namespace PribeZa {
    internal sealed class SongTransferRecvTap {
        private long dispatched;
        /// <summary>
        /// Counts only calls rejected because the endpoint or peer was null.
        /// </summary>
        private long dropped;

        // 테스트 전용 drop 계수. 연결을 끊지 않고 특정 패킷만 버린 횟수를 센다.
        private long testDroppedTransfer;
        private long testDroppedAudio;

        public static bool IsTransfer(ReadOnlySpan<byte> datagram) => datagram.Length > 0 && datagram[0] == 0x66;

        public static bool IsAudio(ReadOnlySpan<byte> datagram) {
            if (datagram.Length <= 0) return false;
            if (datagram[0] == 0x61) return true; // 'a'
            // The length check keeps a one-byte 0x6C datagram from indexing past its end.
            return datagram[0] == 0x6C && datagram.Length > 1 && datagram[1] == 0x61; // 'l','a'
        }

        public void Dispatch(SongTransferEndpoint endpoint, SongTransferPeer peer, ReadOnlySpan<byte> datagram, long rxUs) {
            if (endpoint == null || peer == null) {
                Interlocked.Increment(ref this.dropped);
                return;
            }
            endpoint.OnDatagram(peer, datagram, rxUs);
            // The count rises only after OnDatagram returns, so a call that throws is not counted.
            Interlocked.Increment(ref this.dispatched);
        }

        /// <summary>
        /// 수신 경계에서 주입 룰에 맞으면 패킷을 버린다.
        /// true = 버렸다(호출자는 이후 경로로 넘기면 안 된다).
        /// </summary>
        public bool ShouldDropForTest(SongTransferLossModel model, object from, ReadOnlySpan<byte> datagram, bool audioInCSharp, long nowMs) {
            if (model == null || model.Expired(nowMs)) return false;
            bool t = IsTransfer(datagram);
            // The transfer test wins. Audio is considered only when audioInCSharp is true, so a
            // datagram that is neither is never dropped.
            bool a = !t && audioInCSharp && IsAudio(datagram);

            bool eligible = t ? model.Transfer : (a && model.Audio);
            if (!eligible) return false;
            if (!model.Matches(from)) return false;
            // Next is asked last, so the model is consulted only for eligible packets from a
            // matching source.
            if (!model.Next()) return false;

            model.NoteDropped(t);
            if (t) Interlocked.Increment(ref this.testDroppedTransfer);
            else Interlocked.Increment(ref this.testDroppedAudio);
            return true;
        }

        public long Dispatched => Interlocked.Read(ref this.dispatched);
        public long Dropped => Interlocked.Read(ref this.dropped);
        public long TestDroppedTransfer => Interlocked.Read(ref this.testDroppedTransfer);
        public long TestDroppedAudio => Interlocked.Read(ref this.testDroppedAudio);
    }
}
