/*
 * Helper types nested in the LSSS_Room page. One is a stateless adapter that lets a generic
 * follow-lag sync routine read and write an AudioStream's delay and lag. Another supplies
 * hand-written equality, hashing, printing and deconstruction for the SyncReference record struct.
 * The third is a reusable send lease that copies a captured packet into a buffer it owns.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Numerics;
using System.Text;
using System.Net.Sockets;
using System.Net.WebSockets;
using Windows.ApplicationModel.DataTransfer;


namespace PribeZa
{
    public sealed partial class LSSS_Room : Page
    {
        /// <summary>
        /// Holds no state, and each member forwards directly to the AudioStream it is given, so one
        /// default instance can serve every stream.
        /// </summary>
        private readonly struct AudioStreamDelayAccess : SyncFollowLag.IStreamAccess<AudioStream>
        {
            public int GetDelay(AudioStream stream) => stream.DelaySamples;

            /// <summary>
            /// allowImmediateStep is passed through unchanged, and AudioStream alone decides how
            /// the new delay is applied.
            /// </summary>
            public void SetDelay(AudioStream stream, int delaySamples, bool allowImmediateStep)
                => stream.SetDelaySamples(delaySamples, allowImmediateStep);

            public int GetFollowLag(AudioStream stream) => stream.FollowLagSamples;

            public void SetFollowLag(AudioStream stream, int lagSamples) =>
                stream.FollowLagSamples = lagSamples;
        }

        private readonly partial record struct SyncReference : IEquatable<SyncReference>
        {
            /// <summary>
            /// The record's ToString calls PrintMembers to write the member list between braces;
            /// returning true means members were written.
            /// </summary>
            private bool PrintMembers(StringBuilder builder)
            {
                builder.Append("Kind = ");
                builder.Append(Kind.ToString());
                builder.Append(", PeerName = ");
                // The cast to object? selects the Append(object) overload, so a null PeerName
                // appends nothing rather than failing.
                builder.Append((object?)PeerName);
                builder.Append(", PeerConnection = ");
                builder.Append((object?)PeerConnection);
                builder.Append(", AwaitingMeasurement = ");
                builder.Append(AwaitingMeasurement.ToString());
                return true;
            }

            public override int GetHashCode()
            {
                // Each member's hash is folded in by multiplying the running value by -1521134295
                // and adding the next hash. A null PeerName or PeerConnection contributes 0, and
                // the same four members used by Equals are used here, so equal values hash alike.
                int hash = EqualityComparer<SyncReferenceKind>.Default.GetHashCode(Kind);
                hash = hash * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(PeerName!);
                hash = hash * -1521134295 + EqualityComparer<ConnectionInfo?>.Default.GetHashCode(PeerConnection!);
                return hash * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(AwaitingMeasurement);
            }


            /// <summary>
            /// Compares all four members; PeerConnection uses ConnectionInfo's default equality.
            /// </summary>
            public bool Equals(SyncReference other)
            {
                return EqualityComparer<SyncReferenceKind>.Default.Equals(Kind, other.Kind)
                    && EqualityComparer<string?>.Default.Equals(PeerName, other.PeerName)
                    && EqualityComparer<ConnectionInfo?>.Default.Equals(PeerConnection, other.PeerConnection)
                    && EqualityComparer<bool>.Default.Equals(AwaitingMeasurement, other.AwaitingMeasurement);
            }

            public void Deconstruct(out SyncReferenceKind Kind, out string? PeerName, out ConnectionInfo? PeerConnection, out bool AwaitingMeasurement)
            {
                Kind = this.Kind;
                PeerName = this.PeerName;
                PeerConnection = this.PeerConnection;
                AwaitingMeasurement = this.AwaitingMeasurement;
            }
        }

        private sealed class CaptureSendLease
        {
            /// <summary>
            /// Created once per lease and overwritten in place by every CopyFrom, so anyone still
            /// holding it sees the most recent copy.
            /// </summary>
            public readonly AudioPacket Packet = new AudioPacket(
                Array.Empty<byte>(),
                1,
                (ushort)0,
                null);

            private byte[] _payloadBuffer = Array.Empty<byte>();
            /// <summary>
            /// ChunkSamples, SampleRate and FecEnabled are never touched by CopyFrom and must be
            /// set by whoever fills the lease.
            /// </summary>
            public int ChunkSamples;
            public int SampleRate;
            public bool FecEnabled;

            public void CopyFrom(AudioPacket src)
            {
                int n = src.DataByteLength;

                // The buffer is reallocated only when the size changes. For example, copies of
                // 960, 960 and then 480 bytes allocate on the first and third copies only.
                if (_payloadBuffer.Length != n)
                    _payloadBuffer = new byte[n];

                // src.Data must hold at least DataByteLength bytes starting at offset 0.
                Buffer.BlockCopy(src.Data, 0, _payloadBuffer, 0, n);

                var p = Packet;

                // Reutiliza o mesmo pacote do pool, mas não copia PrevData/AudioStatus do capture.
                p.Type = src.Type;
                p.Data = _payloadBuffer;
                p.DataLength = n;

                p.Channels = src.Channels;
                p.Counter = src.Counter;
                p.Timestamp = src.Timestamp;
                p.DwellUs = src.DwellUs;
                p.BlockSamples = src.BlockSamples;

                p.RxPacketsTotal = src.RxPacketsTotal;
                p.UnderrunTotal = src.UnderrunTotal;
                p.SeqSkipTotal = src.SeqSkipTotal;
                p.ReceiveTimestamp = src.ReceiveTimestamp;

                p.PrevData = null;
                p.PrevDataLength = 0;

                p.MeshData = src.MeshData;
                p.AudioStatus = null;
                // QualityTotals, Capabilities and ControlData are also reset, so a reused packet
                // never carries these fields from an earlier send.
                p.QualityTotals = null;
                p.Capabilities = 0;
                p.ControlData = null;

                p.SetBgmStamp(src.BgmStamp);
                p.TxDiscontinuity = src.TxDiscontinuity;
            }
        }
    }
}
