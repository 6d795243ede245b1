/*
 * Pure gating and classification helpers for Follow-song transfers, with no state of their own.
 * ShouldAsk and DecideOffer each read one input snapshot and check it in a fixed priority order,
 * returning the first blocker found, or None. DecideOfferGate reuses DecideOffer with the per-song
 * inputs forced to pass. The remaining predicates settle test-instance versus production
 * behaviour, retry handling for error strings and backoff delays, and offerable paths.
 * FollowTransferView packages one transfer's state with derived percent, queued and in-progress
 * flags.
 */
using System;

namespace PribeZa
{
    // Every input ShouldAsk reads, as one snapshot.
    internal struct FollowAskInputs
    {
        /// <summary>
        /// Every field defaults to false, so a default snapshot stops at the first check in
        /// ShouldAsk and reports SettingOff.
        /// </summary>
        public bool SettingOn { get; set; }
        public bool OfferTransfer { get; set; }
        public bool PeerCapable { get; set; }
        public bool ServiceRunning { get; set; }
        public bool StoreOpen { get; set; }
        public bool HasLocal { get; set; }
        public bool Followable { get; set; }
        public bool InfoComplete { get; set; }
        public bool VerifyFailed { get; set; }
    }

    // Every input DecideOffer reads, as one snapshot.
    internal struct OfferInputs
    {
        /// <summary>
        /// A default snapshot also stops first at SettingOff in DecideOffer; its null Visibility
        /// would fail RoomAllowsOffer later.
        /// </summary>
        public bool SettingOn { get; set; }
        public bool RightsConfirmed { get; set; }
        public bool AcceptFollow { get; set; }
        public bool ServiceRunning { get; set; }
        public bool CloudActive { get; set; }
        /// <summary>
        /// Compared with case-sensitive == against "private" and "unlisted", so "Private" or null
        /// ends as PublicRoom once CloudActive holds.
        /// </summary>
        public string Visibility { get; set; }
        public bool Loaded { get; set; }
        public bool IdentityReady { get; set; }
        public bool Readable { get; set; }
        public bool IsStoreSong { get; set; }
        /// <summary>
        /// True blocks with DebugOffer even when every earlier check passes.
        /// </summary>
        public bool DebugOfferActive { get; set; }
        public bool OfferOpen { get; set; }
    }

    internal static class FollowTransferPolicy
    {
        /// <summary>
        /// Caps the index in RetryDelayMs, so the longest delay is 2000 &lt;&lt; 3 = 16000 ms.
        /// </summary>
        public const int MaxRetries = 4;
        /// <summary>
        /// RightsConfirmed fails for a recorded version below this value.
        /// </summary>
        public const int CurrentOfferRightsVersion = 1;

        // Production availability of the outbound Follow-song offer surface.
        // Closed, so only test instances open it (see OfferOpen).
        public static readonly bool OfferOpenInProduction = false;

        // The first reason auto-Ask must not run, or None.
        public static FollowAskBlocker ShouldAsk(in FollowAskInputs i)
        {
            // The first failing check wins: SettingOn false together with HasLocal true reports
            // SettingOff, not HasLocal.
            if (!i.SettingOn) return FollowAskBlocker.SettingOff;
            if (!i.OfferTransfer) return FollowAskBlocker.OfferOff;
            if (!i.PeerCapable) return FollowAskBlocker.NoCapability;
            if (!i.ServiceRunning) return FollowAskBlocker.ServiceDown;
            if (!i.StoreOpen) return FollowAskBlocker.StoreClosed;
            // Anything locally reachable never auto-asks.
            if (i.HasLocal) return FollowAskBlocker.HasLocal;
            if (!i.Followable) return FollowAskBlocker.Unfollowable;
            if (!i.InfoComplete) return FollowAskBlocker.MissingInfo;
            if (i.VerifyFailed) return FollowAskBlocker.VerifyFailed;
            return FollowAskBlocker.None;
        }

        // Receiving needs an open store bound to a room.
        public static bool StoreReceivesHere(SharedAudioStore store)
        {
            // The null check short-circuits, so a null store yields false without touching IsOpen.
            return store != null && store.IsOpen && store.CurrentRoomKey != null;
        }

        /// <summary>
        /// Values outside the listed cases map to "unknown".
        /// </summary>
        public static string AskBlockerName(FollowAskBlocker b)
        {
            switch (b)
            {
                case FollowAskBlocker.None: return "none";
                case FollowAskBlocker.SettingOff: return "setting-off";
                case FollowAskBlocker.OfferOff: return "offer-off";
                case FollowAskBlocker.NoCapability: return "no-capability";
                case FollowAskBlocker.ServiceDown: return "service-down";
                case FollowAskBlocker.StoreClosed: return "store-closed";
                case FollowAskBlocker.HasLocal: return "has-local";
                case FollowAskBlocker.Unfollowable: return "unfollowable";
                case FollowAskBlocker.MissingInfo: return "missing-info";
                case FollowAskBlocker.VerifyFailed: return "verify-failed";
                default: return "unknown";
            }
        }

        // An offer needs the complete identity and format tuple: a 32-byte
        // audio id and sound id, a supported, non-empty extension, a byte
        // size up to 1 GiB and a sound byte count within it.
        public static bool InfoComplete(
                byte[] audioId, byte[] soundId, string ext, long? byteSize, long? soundBytes)
        {
            // Both ids must be exactly 32 bytes; null fails here.
            if (audioId == null || audioId.Length != 32) return false;
            if (soundId == null || soundId.Length != 32) return false;
            // 1024L keeps the product in long: the limit is 1073741824 bytes, which passes, while
            // one byte more fails, as do null and zero.
            if (byteSize is null || byteSize <= 0 || byteSize > 1024L * 1024 * 1024)
                return false;
            // soundBytes equal to byteSize passes; byteSize 5000 with soundBytes 5001 fails.
            if (soundBytes is null || soundBytes <= 0 || soundBytes > byteSize)
                return false;
            // A container the decoder cannot open never enters the catalog.
            if (string.IsNullOrEmpty(ext) || !SharedAudioDecoding.IsSupportedExtension(ext)) return false;
            // Reached only when the ids, both sizes and the extension all pass.
            return true;
        }

        // Transient misses retry, local cancels and room transitions drop,
        // everything else is Final.
        public static FollowFailureClass ClassifyFailure(string error)
        {
            // Matching is exact and case-sensitive; a null or unlisted string falls to default and
            // is Final.
            switch (error)
            {
                case "transfer-interrupted":
                case "transfer-unreachable":
                case "transfer-declined:busy":
                case "store-busy":
                case "transfer-declined:capability-missing":
                case "transfer-cancelled:capability-missing":
                    return FollowFailureClass.Retry;
                case "cancelled":
                case "left":
                case "not-in-room":
                case "transfer-cancelled:not-offered":
                case "transfer-cancelled:left":
                    return FollowFailureClass.Drop;
                default:
                    return FollowFailureClass.Final;
            }
        }

        // Peer-side refusals that are final for this attempt: the peer's
        // setting is off or it no longer offers the song.
        public static bool IsPeerSideFinal(string error)
        {
            // None of these strings appear in ClassifyFailure, so that method classifies them as
            // Final as well.
            switch (error)
            {
                case "transfer-declined:setting-off":
                case "transfer-cancelled:setting-off":
                case "transfer-declined:not-offered":
                    return true;
                default:
                    return false;
            }
        }

        // 2s, 4s, 8s, 16s for n = 1..4; beyond the list the last value holds.
        public static int RetryDelayMs(int n)
        {
            // Clamping keeps the shift in range: n = 0 gives 2000, and n = 7 becomes 4, giving
            // 2000 << 3 = 16000.
            if (n < 1) n = 1;
            if (n > MaxRetries) n = MaxRetries;
            return 2000 << (n - 1);
        }

        // Offers go only to cloud rooms that are private or unlisted.
        public static bool RoomAllowsOffer(
            bool cloudActive, string visibility)
        {
            // A non-cloud room fails whatever its visibility; "public" or any other string fails
            // too.
            return cloudActive && (visibility == "private" || visibility == "unlisted");
        }

        // Test instances count as confirmed; otherwise a recorded
        // confirmation of the current rights version is needed.
        public static bool RightsConfirmed(
            string confirmedAt, int version, bool isTestInstance)
        {
            // confirmedAt is only checked for non-whitespace text, not parsed; a version below
            // CurrentOfferRightsVersion fails.
            return isTestInstance || (!string.IsNullOrWhiteSpace(confirmedAt)
                && version >= CurrentOfferRightsVersion);
        }

        // The rights dialog is shown outside test instances, and in test
        // instances only when asked for.
        public static bool AskOfferRights(bool isTestInstance, bool dialogInTest)
        {
            // Outside a test instance this is true whatever dialogInTest says.
            return !isTestInstance || dialogInTest;
        }

        // Store-update-tick predicate for the Follow-song offer lifecycle:
        // open in test instances, and in production once
        // OfferOpenInProduction is set.
        public static bool OfferOpen(bool isTestInstance) =>
            OfferOpenInProduction || isTestInstance;

        // The Transfer settings are saved outside test instances, and in test
        // instances only with a separate settings directory.
        public static bool SavesTransferSettings(bool isTestInstance, bool separateSettingDir) =>
            !isTestInstance || separateSettingDir;

        /// <summary>
        /// With OfferOpenInProduction false, a non-test instance always gets false here.
        /// </summary>
        public static bool TransferSwitchesShown(bool isTestInstance, bool separateSettingDir) =>
            OfferOpen(isTestInstance) && SavesTransferSettings(isTestInstance, separateSettingDir);

        /// <summary>
        /// Unlike SavesTransferSettings, this is false for every non-test instance.
        /// </summary>
        public static bool RightsDialogHookAllowed(bool isTestInstance, bool separateSettingDir) =>
            isTestInstance && separateSettingDir;

        // Test instances outside a cloud room may pretend to be in one with
        // the given visibility.
        public static bool ApplyRoomOverride(
            bool isTestInstance, FollowRoomOverride roomOverride,
            ref bool cloudActive, ref string visibility)
        {
            // A real cloud room keeps its own visibility; the override applies only in a test
            // instance with an override other than None.
            if (!isTestInstance || roomOverride == FollowRoomOverride.None || cloudActive)
            {
                return false;
            }
            string name = RoomOverrideName(roomOverride);
            // Covers enum values outside Private, Unlisted and Public.
            if (name == null)
            {
                return false;
            }
            // A Public override yields "public", which RoomAllowsOffer rejects, so the PublicRoom
            // blocker can still be reached this way.
            cloudActive = true;
            visibility = name;
            return true;
        }

        /// <summary>
        /// Returns null for None and any unlisted value; ApplyRoomOverride relies on that to
        /// refuse.
        /// </summary>
        public static string RoomOverrideName(FollowRoomOverride o)
        {
            switch (o)
            {
                case FollowRoomOverride.Private: return "private";
                case FollowRoomOverride.Unlisted: return "unlisted";
                case FollowRoomOverride.Public: return "public";
                default: return null;
            }
        }

        public static bool TryParseRoomOverride(string text, out FollowRoomOverride o)
        {
            // Trim and lowercase let " Private " parse; null text falls to default, returning
            // false with None.
            switch (text?.Trim().ToLowerInvariant())
            {
                case "private":
                    o = FollowRoomOverride.Private;
                    return true;
                case "unlisted":
                    o = FollowRoomOverride.Unlisted;
                    return true;
                case "public":
                    o = FollowRoomOverride.Public;
                    return true;
                // "none" succeeds with None, whereas unknown text gives the same None but returns
                // false.
                case "none":
                    o = FollowRoomOverride.None;
                    return true;
                default:
                    o = FollowRoomOverride.None;
                    return false;
            }
        }

        // DecideOffer without the per-song inputs.
        public static OfferBlocker DecideOfferGate(in OfferInputs i)
        {
            // The in parameter is read-only, so a copy is changed; DebugOfferActive and OfferOpen
            // are left as given and can still block.
            OfferInputs gate = i;
            // With these four forced to pass, no song loaded still yields None when the gates
            // pass.
            gate.Loaded = true;
            gate.IdentityReady = true;
            gate.Readable = true;
            gate.IsStoreSong = false;
            return DecideOffer(in gate);
        }

        /// <summary>
        /// Ordinal, case-sensitive match; a null offerPath with a loaded path gives false.
        /// </summary>
        public static bool AdvertiseOffer(string loadedPath, string offerPath, bool gateOpen)
        {
            return gateOpen && loadedPath != null
                && string.Equals(loadedPath, offerPath, StringComparison.Ordinal);
        }

        // Encrypted or partial files and files inside the store directory are
        // never offered.
        public static bool IsOfferablePath(string path, string storeDir)
        {
            // Null or empty paths are never offered.
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }
            // The suffix test runs on the raw path before any store-directory comparison.
            if (path.EndsWith(".enc", StringComparison.OrdinalIgnoreCase)
                || path.EndsWith(".part", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // Without a store directory, every path that passed the suffix test is offerable.
            if (string.IsNullOrEmpty(storeDir))
            {
                return true;
            }
            path = SongIdentity.NormalizePath(path);
            // Trailing separators are trimmed so a store dir given with or without a final slash
            // yields the same root.
            string root = SongIdentity.NormalizePath(storeDir).TrimEnd('\\', '/');
            // After normalization, with root C:\Store, C:\Store\a.mp3 is inside and refused,
            // C:\Storeroom\a.mp3 passes because the next char is 'r', and the root itself passes
            // because it is not longer.
            return path.Length <= root.Length
                || !path.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                || (path[root.Length] != '\\' && path[root.Length] != '/');
        }

        /// <summary>
        /// Ordered as account and rights, then service and room, then the loaded song, then the
        /// debug and release switches.
        /// </summary>
        public static OfferBlocker DecideOffer(in OfferInputs i)
        {
            if (!i.SettingOn) return OfferBlocker.SettingOff;
            if (!i.RightsConfirmed) return OfferBlocker.RightsUnconfirmed;
            if (!i.AcceptFollow) return OfferBlocker.FollowNotAccepted;
            if (!i.ServiceRunning) return OfferBlocker.NoService;
            // CloudActive is tested first so a non-cloud room reports LegacyRoom rather than
            // PublicRoom.
            if (!i.CloudActive) return OfferBlocker.LegacyRoom;
            if (!RoomAllowsOffer(i.CloudActive, i.Visibility)) return OfferBlocker.PublicRoom;
            if (!i.Loaded) return OfferBlocker.NotLoaded;
            if (!i.IdentityReady) return OfferBlocker.IdentityPending;
            if (!i.Readable) return OfferBlocker.Unreadable;
            if (i.IsStoreSong) return OfferBlocker.StoreSong;
            if (i.DebugOfferActive) return OfferBlocker.DebugOffer;
            // OfferOpen is last, so TestOnly appears only when every other check passes.
            if (!i.OfferOpen) return OfferBlocker.TestOnly;
            return OfferBlocker.None;
        }

        /// <summary>
        /// Values outside the listed cases map to "unknown".
        /// </summary>
        public static string OfferBlockerName(OfferBlocker b)
        {
            switch (b)
            {
                case OfferBlocker.None: return "none";
                case OfferBlocker.SettingOff: return "setting-off";
                case OfferBlocker.RightsUnconfirmed: return "rights-unconfirmed";
                case OfferBlocker.FollowNotAccepted: return "follow-not-accepted";
                case OfferBlocker.NoService: return "no-service";
                case OfferBlocker.PublicRoom: return "public-room";
                case OfferBlocker.LegacyRoom: return "legacy-room";
                case OfferBlocker.NotLoaded: return "not-loaded";
                case OfferBlocker.IdentityPending: return "identity-pending";
                case OfferBlocker.Unreadable: return "unreadable";
                case OfferBlocker.StoreSong: return "store-song";
                case OfferBlocker.DebugOffer: return "debug-offer";
                case OfferBlocker.TestOnly: return "test-only";
                default: return "unknown";
            }
        }
    }

    // A snapshot of one Follow transfer's state, for display and logs.
    internal readonly struct FollowTransferView
    {
        public FollowTransferView(
            FollowTransferState state, SongTransferSlot slot,
            SongTransferReceiveState wantState, uint pieces, uint pieceCount,
            uint queuePos, string error, int retries, long retryInMs,
            bool resumed)
        {
            State = state; Slot = slot; WantState = wantState; Pieces = pieces;
            PieceCount = pieceCount; QueuePos = queuePos; Error = error;
            Retries = retries; RetryInMs = retryInMs; Resumed = resumed;
        }

        public readonly FollowTransferState State;
        public readonly SongTransferSlot Slot;
        public readonly SongTransferReceiveState WantState;
        public readonly uint Pieces;
        public readonly uint PieceCount;
        public readonly uint QueuePos;
        public readonly string Error;
        public readonly int Retries;
        public readonly long RetryInMs;
        public readonly bool Resumed;

        /// <summary>
        /// The long product avoids uint overflow; 3 of 8 pieces gives 300 / 8 = 37, zero PieceCount
        /// gives 0, and more pieces than PieceCount cap at 100.
        /// </summary>
        public int Percent => PieceCount == 0
            ? 0 : (int)Math.Min(100, ((long)Pieces * 100) / PieceCount);
        /// <summary>
        /// True only while Receiving with the want state Queued, Pending or Requesting.
        /// </summary>
        public bool Queued => State == FollowTransferState.Receiving
            && (WantState == SongTransferReceiveState.Queued
                || WantState == SongTransferReceiveState.Pending
                || WantState == SongTransferReceiveState.Requesting);
        /// <summary>
        /// None, Completed and Failed count as not in progress.
        /// </summary>
        public bool InProgress => State == FollowTransferState.Asked
            || State == FollowTransferState.Receiving
            || State == FollowTransferState.RetryWait;

        /// <summary>
        /// Values outside the listed cases map to "unknown".
        /// </summary>
        public static string StateName(FollowTransferState s)
        {
            switch (s)
            {
                case FollowTransferState.None: return "none";
                case FollowTransferState.Asked: return "asked";
                case FollowTransferState.Receiving: return "receiving";
                case FollowTransferState.RetryWait: return "retry-wait";
                case FollowTransferState.Completed: return "completed";
                case FollowTransferState.Failed: return "failed";
                default: return "unknown";
            }
        }
    }
}
