/*
 * Bundles thirty values into one immutable value type so they can be passed, compared and taken
 * apart as a unit. The constructor copies each argument into the init-only property of the same
 * name. Deconstruct hands the values back out in the same order, so a value built positionally can
 * be unpacked positionally. The type declares no primary constructor, so the compiler supplies
 * neither member and both are written out. It still synthesizes value equality, ToString and
 * with-expression support over the stored properties.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PribeZa
{
    /// <summary>
    /// default(SongTransferRateStatus) skips the constructor: every number is zero, every flag is
    /// false, and CapacityReason and Guards are null, so readers of a default value must cope with
    /// those nulls.
    /// </summary>
    public readonly record struct SongTransferRateStatus
    {
        /// <summary>
        /// No argument is validated or clamped, so negative, zero or null values are stored as
        /// given. The parameter order here is the order that Deconstruct reproduces.
        /// </summary>
        public SongTransferRateStatus(
            SongTransferRateMode Mode,
            bool AdaptiveAllowed,
            bool AdaptiveActive,
            long FixedBps,
            long TargetQdUs,
            long PerPeerCapWireBps,
            long TotalCapWireBps,
            long AudioWireBps,
            long TransferWireBps,
            long UplinkWireBps,
            long CapacityWireBps,
            int CapacitySamples,
            string CapacityReason,
            long CapacityAgeMs,
            long TotalAllowedWireBps,
            long[] Guards,
            long HoldRemainingMs,
            bool ReceiverAudioTrouble,
            long WindowMaxGapUs,
            long WindowMaxSendUs,
            int WindowGaps,
            ulong WindowSerial,
            long NormalGapUs,
            bool NormalFromWindows,
            int BaselineWindows,
            int NominalPeriodUs,
            long MissedWindows,
            long Samples,
            int VoicePeers,
            SongTransferTxGuardStatus TxGuard)
        {
            // Each parameter has the same name as its property, so every assignment needs this. to
            // reach the property. Without it the parameter would be assigned to itself and the
            // property would keep its default.
            this.Mode = Mode;
            this.AdaptiveAllowed = AdaptiveAllowed;
            this.AdaptiveActive = AdaptiveActive;
            this.FixedBps = FixedBps;
            this.TargetQdUs = TargetQdUs;
            this.PerPeerCapWireBps = PerPeerCapWireBps;
            this.TotalCapWireBps = TotalCapWireBps;
            this.AudioWireBps = AudioWireBps;
            this.TransferWireBps = TransferWireBps;
            this.UplinkWireBps = UplinkWireBps;
            this.CapacityWireBps = CapacityWireBps;
            this.CapacitySamples = CapacitySamples;
            this.CapacityReason = CapacityReason;
            this.CapacityAgeMs = CapacityAgeMs;
            this.TotalAllowedWireBps = TotalAllowedWireBps;
            // Only the array reference is stored, so the caller and this snapshot share one array.
            // Later writes to its elements show through even though the struct is readonly.
            this.Guards = Guards;
            this.HoldRemainingMs = HoldRemainingMs;
            this.ReceiverAudioTrouble = ReceiverAudioTrouble;
            this.WindowMaxGapUs = WindowMaxGapUs;
            this.WindowMaxSendUs = WindowMaxSendUs;
            this.WindowGaps = WindowGaps;
            this.WindowSerial = WindowSerial;
            this.NormalGapUs = NormalGapUs;
            this.NormalFromWindows = NormalFromWindows;
            this.BaselineWindows = BaselineWindows;
            this.NominalPeriodUs = NominalPeriodUs;
            this.MissedWindows = MissedWindows;
            this.Samples = Samples;
            this.VoicePeers = VoicePeers;
            this.TxGuard = TxGuard;
        }

        /// <summary>
        /// Init-only setters let a with-expression copy the snapshot and replace chosen values, for
        /// example status with { HoldRemainingMs = 0 }, which leaves the other twenty-nine as they
        /// were.
        /// </summary>
        public SongTransferRateMode Mode { get; init; }
        public bool AdaptiveAllowed { get; init; }
        public bool AdaptiveActive { get; init; }
        public long FixedBps { get; init; }
        public long TargetQdUs { get; init; }
        public long PerPeerCapWireBps { get; init; }
        public long TotalCapWireBps { get; init; }
        public long AudioWireBps { get; init; }
        public long TransferWireBps { get; init; }
        public long UplinkWireBps { get; init; }
        public long CapacityWireBps { get; init; }
        public int CapacitySamples { get; init; }
        /// <summary>
        /// Holds whatever the caller passed, including null, because nothing here replaces a
        /// missing value.
        /// </summary>
        public string CapacityReason { get; init; }
        public long CapacityAgeMs { get; init; }
        public long TotalAllowedWireBps { get; init; }
        /// <summary>
        /// Synthesized equality compares this array by reference. Two snapshots whose arrays hold
        /// equal elements are still unequal if the arrays are separate objects, and ToString shows
        /// only the array's type name.
        /// </summary>
        public long[] Guards { get; init; }
        public long HoldRemainingMs { get; init; }
        public bool ReceiverAudioTrouble { get; init; }
        public long WindowMaxGapUs { get; init; }
        public long WindowMaxSendUs { get; init; }
        public int WindowGaps { get; init; }
        public ulong WindowSerial { get; init; }
        public long NormalGapUs { get; init; }
        public bool NormalFromWindows { get; init; }
        public int BaselineWindows { get; init; }
        public int NominalPeriodUs { get; init; }
        public long MissedWindows { get; init; }
        public long Samples { get; init; }
        public int VoicePeers { get; init; }
        public SongTransferTxGuardStatus TxGuard { get; init; }

        /// <summary>
        /// Lets callers unpack the snapshot positionally, as in var (mode, _, active, ...) =
        /// status. All thirty slots must be listed in constructor order, with discards for the
        /// unwanted ones.
        /// </summary>
        public void Deconstruct(
            out SongTransferRateMode Mode,
            out bool AdaptiveAllowed,
            out bool AdaptiveActive,
            out long FixedBps,
            out long TargetQdUs,
            out long PerPeerCapWireBps,
            out long TotalCapWireBps,
            out long AudioWireBps,
            out long TransferWireBps,
            out long UplinkWireBps,
            out long CapacityWireBps,
            out int CapacitySamples,
            out string CapacityReason,
            out long CapacityAgeMs,
            out long TotalAllowedWireBps,
            out long[] Guards,
            out long HoldRemainingMs,
            out bool ReceiverAudioTrouble,
            out long WindowMaxGapUs,
            out long WindowMaxSendUs,
            out int WindowGaps,
            out ulong WindowSerial,
            out long NormalGapUs,
            out bool NormalFromWindows,
            out int BaselineWindows,
            out int NominalPeriodUs,
            out long MissedWindows,
            out long Samples,
            out int VoicePeers,
            out SongTransferTxGuardStatus TxGuard)
        {
            // Values go out in the same order the constructor took them in. Keeping the two lists
            // aligned is what makes construct-then-deconstruct give back the original arguments.
            Mode = this.Mode;
            AdaptiveAllowed = this.AdaptiveAllowed;
            AdaptiveActive = this.AdaptiveActive;
            FixedBps = this.FixedBps;
            TargetQdUs = this.TargetQdUs;
            PerPeerCapWireBps = this.PerPeerCapWireBps;
            TotalCapWireBps = this.TotalCapWireBps;
            AudioWireBps = this.AudioWireBps;
            TransferWireBps = this.TransferWireBps;
            UplinkWireBps = this.UplinkWireBps;
            CapacityWireBps = this.CapacityWireBps;
            CapacitySamples = this.CapacitySamples;
            CapacityReason = this.CapacityReason;
            CapacityAgeMs = this.CapacityAgeMs;
            TotalAllowedWireBps = this.TotalAllowedWireBps;
            // Returns the same array reference rather than a copy, so writes through the
            // deconstructed variable also change this snapshot's Guards.
            Guards = this.Guards;
            HoldRemainingMs = this.HoldRemainingMs;
            ReceiverAudioTrouble = this.ReceiverAudioTrouble;
            WindowMaxGapUs = this.WindowMaxGapUs;
            WindowMaxSendUs = this.WindowMaxSendUs;
            WindowGaps = this.WindowGaps;
            WindowSerial = this.WindowSerial;
            NormalGapUs = this.NormalGapUs;
            NormalFromWindows = this.NormalFromWindows;
            BaselineWindows = this.BaselineWindows;
            NominalPeriodUs = this.NominalPeriodUs;
            MissedWindows = this.MissedWindows;
            Samples = this.Samples;
            VoicePeers = this.VoicePeers;
            TxGuard = this.TxGuard;
        }
    }
}
