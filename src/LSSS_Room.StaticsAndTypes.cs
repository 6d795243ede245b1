/*
 * Shared static settings and nested helper types for the room page, kept apart from its instance
 * logic. The static fields are set once at type initialization, except the two volatile ones,
 * which hold values that can be read across threads and are shared by every room instance. The
 * nested classes are mutable per-item state for emote animations, pinned emotes and peer buffer
 * requests. The record structs are value-compared keys and input bundles. One small class drops
 * emote event IDs it has already seen.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Web.WebView2.Core;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI;
using WinRT.Interop;

namespace PribeZa
{
    public sealed partial class LSSS_Room : Page
    {
        private static readonly TimeSpan BgmTitleEdgeHold = TimeSpan.FromSeconds(1.5);

        /// <summary>
        /// Indented output; allowing named float literals writes NaN and Infinity as strings
        /// instead of throwing during serialization.
        /// </summary>
        private static readonly JsonSerializerOptions RawJsonOptions = new() {
            WriteIndented = true,
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        };

        /// <summary>
        /// nameof keeps these keys equal to the property names, such as "MajorStalls", so renaming
        /// a property updates the key too.
        /// </summary>
        private static readonly string[] RawJsonEventHistoryKeys = new[] {
            nameof(PribeZa.Mcp.AudioDiagnostics.ObservedAsioDeadlineMissEvents),
            nameof(PribeZa.Mcp.AudioDiagnostics.ObservedAsioIntervalOverEvents),
            nameof(PribeZa.Mcp.AudioDiagnostics.WasapiLowWaterEvents),
            nameof(PribeZa.Mcp.AudioDiagnostics.DelayStepEvents),
            nameof(PribeZa.Mcp.AudioDiagnostics.WasapiRenderBurstEvents),
            nameof(StallWatchdogReport.RecentGcPauses),
            nameof(StallWatchdogReport.MajorStalls),
        };

        /// <summary>
        /// Computed once when the type is first used; an exception from the parser would surface as
        /// a TypeInitializationException.
        /// </summary>
        private static readonly double TestExtraGapRate = ParseTestExtraGapRate();
        private static readonly TimeSpan ReconnectLeaveRevealDelay = TimeSpan.FromSeconds(15);
        /// <summary>
        /// Matches lines that start with the optional literal prefix and then a bracketed type name
        /// of letters, digits, underscores, dots or backticks followed by a space, e.g.
        /// "[System.IO.IOException] ".
        /// </summary>
        private static readonly Regex ExceptionLinePattern = new(@"^(原因: )?\[[A-Za-z0-9_.`]+\] ", RegexOptions.CultureInvariant);

        /// <summary>
        /// A single shared empty map whose keys compare ordinally, so matching is case-sensitive.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, int> EmptyPeerExtraDelays = new Dictionary<string, int>(0, StringComparer.Ordinal);

        /// <summary>
        /// Static and volatile, so one value is shared by all room instances and other threads read
        /// the latest reference written.
        /// </summary>
        internal static volatile string CurrentEffectiveSyncKind = "None";
        /// <summary>
        /// Enum names are fetched once rather than on every lookup.
        /// </summary>
        private static readonly string[] AutoSyncStatusNames = Enum.GetNames<AutoSyncStatus>();

        /// <summary>
        /// Volatile covers only swapping the array reference; it gives no ordering for writes to
        /// elements of an existing array.
        /// </summary>
        internal static volatile string[] CurrentSyncLitMembers = Array.Empty<string>();

        /// <summary>
        /// Record struct equality over both fields lets this serve directly as a hash key.
        /// </summary>
        private readonly record struct PendingEmoteKey(EmoteKind Kind, string TargetKey);

        /// <summary>
        /// Mutable animation state for one flying emote; both sizes start at 96 until real sizes
        /// are recorded.
        /// </summary>
        private sealed class RoomEmoteVisual
        {
            public Border? Element;
            public CompositeTransform? Transform;
            public string SourceKey = string.Empty;
            public string TargetKey = string.Empty;
            public EmotePoint LastSource;
            public EmotePoint LastTarget;
            public long StartMs;
            public int DurationMs;
            public float Variation;
            public float LastSourceSize = 96f;
            public float LastTargetSize = 96f;
            public bool Self;
            public bool Rotates;
        }

        private sealed class RoomPinnedEmoteVisual
        {
            public Border? Element;
            public Image? Image;
            public EmoteKind Kind;
        }

        private sealed class RecentEmoteEvents
        {
            private const int Capacity = 64;
            private readonly Queue<uint> order = [];
            private readonly HashSet<uint> ids = [];

            /// <summary>
            /// Returns false for an ID already held, leaving the order unchanged. A new ID is
            /// queued, and once more than 64 are held the oldest are evicted. After 65 distinct
            /// adds the first ID is forgotten, so adding it again returns true.
            /// </summary>
            public bool Add(uint id)
            {
                if (!ids.Add(id)) {
                    return false;
                }
                order.Enqueue(id);
                while (order.Count > Capacity) {
                    _ = ids.Remove(order.Dequeue());
                }
                return true;
            }
        }

        /// <summary>
        /// Three resend delays in milliseconds: 1.5 s, 4 s and 10 s.
        /// </summary>
        private static readonly int[] FigureJoinerResendDelaysMs = [1500, 4000, 10000];

        /// <summary>
        /// The fader position equal to +6 dB, computed once through MeterMath.
        /// </summary>
        private static readonly double OutputMasterMaxPosition = MeterMath.DbToFaderPosition(6.0);

        internal sealed class PeerBufferSenderState
        {
            public string PeerName = "";
            public PeerBufferSenderStatus Status;
            public ushort RequestId;
            public PeerBufferRequestPayload Payload;
            public long FirstSentTick;
            public long LastSentTick;
            public long LastReplyTick;
            public double AppliedMs;
            public PeerBufferReplyInfo? Info;
            public int WithdrawSendsLeft;
            /// <summary>
            /// True for four statuses. Applied is reported by IsApplied instead, and any other
            /// status makes both false.
            /// </summary>
            public bool IsLive => Status is PeerBufferSenderStatus.Sending or PeerBufferSenderStatus.AwaitingConsent or PeerBufferSenderStatus.Withdrawing or PeerBufferSenderStatus.Unreachable;
            public bool IsApplied => Status == PeerBufferSenderStatus.Applied;
        }

        private sealed class PeerBufferReceivedState
        {
            public string RequesterName = "";
            public ushort RequestId;
            public PeerBufferRequestPayload Payload;
            public PeerBufferReplyStatus Status;
            public long ReceivedTick;
            public int RepliesLeft;
            public long LastReplyTick;
        }

        /// <summary>
        /// Two keys are equal only when all twelve settings match, including the sample rate.
        /// </summary>
        private readonly record struct ReceiveGapSettingsKey(
            string Preset,
            int Buffer,
            int MaxBuffer,
            bool PeerFloor,
            bool AutoTune,
            bool Guard,
            double TargetRate,
            int Drain,
            bool Plc,
            bool Repair,
            bool Adaptive,
            int SampleRate);

        /// <summary>
        /// Synthesized equality compares the init-only properties as well as the four positional
        /// sample counts.
        /// </summary>
        private readonly record struct BroadcastCorrectionInputs(int SyncDelaySamples, int MicOffsetSamples, int VoiceChangerSamples, int CommonSamples)
        {
            public bool HasBasis { get; init; }
            public int AlignToSamples { get; init; }
            public int SelfArrivalMicSamples { get; init; }
            public string? SlowestName { get; init; }
            public int SlowestMicSamples { get; init; }
            public int OriginShiftSamples { get; init; }
        }

        private readonly partial record struct SyncReference(SyncReferenceKind Kind, string? PeerName, ConnectionInfo? PeerConnection, bool AwaitingMeasurement = false);
    }
}
