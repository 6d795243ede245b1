using System;

namespace PribeZa
{
    // One store-update tick of Follow's two offer slots. Pure data.
    internal readonly struct FollowOfferSlotsTick
    {
        public FollowOfferSlotsTick(
            SongTransferOffer current, SongTransferOffer next,
            FollowNextOfferState nextState, bool currentChanged,
            bool startCurrentPrep, bool nextChanged, string readyPath)
        {
            Current = current;
            Next = next;
            NextState = nextState;
            CurrentChanged = currentChanged;
            StartCurrentPrep = startCurrentPrep;
            NextChanged = nextChanged;
            ReadyPath = readyPath;
        }

        // Prepared offer for the effective song, matched by exact path. Null
        // until prep finishes.
        public SongTransferOffer Current { get; }

        // The effective path while a Current offer exists, else null.
        public string ReadyPath { get; }
        public SongTransferOffer Next { get; }

        public FollowNextOfferState NextState { get; }

        // One-tick flags so the owner can emit structured logs at the edges.
        public bool CurrentChanged { get; }
        public bool StartCurrentPrep { get; }
        public bool NextChanged { get; }
    }

    // Follow's Current/Next offer slot state machine. Current is the prepared
    // offer for the effective song, matched by exact path; Next is the
    // prepared offer for the next playable song of a sequential window. When
    // the effective song becomes the song Next was prepared for, Next's offer
    // is re-slotted into Current instead of being prepared again.
    //
    // Preparation itself runs outside: Update reports the changes, and
    // OnCurrentPrepared/OnNextPrepared hand the results back, ignored when the
    // slot has moved on to another path meanwhile.
    internal sealed class FollowOfferSlots
    {
        public const long DefaultOpenGapMs = 500;

        private readonly long openGapMs;
        private readonly bool holdNextWhileUnloaded;

        // Path kept as effective while no file is loaded, within the grace.
        private string lastLoadedPath;
        private bool inGap;
        private long gapSince;

        // False compares paths ordinally instead of through SongIdentity.SamePath.
        private readonly bool normalizePaths;

        // One-entry memos for the Current identity check and the Next
        // same-as-current check.
        private FollowOfferSlots.SamePathMemo identityMemo;
        private FollowOfferSlots.SamePathMemo nextMemo;

        public FollowOfferSlots(
            long openGapMs = DefaultOpenGapMs, bool holdNextWhileUnloaded = true,
            bool normalizePaths = true)
        {
            // Negative gaps clamp to 0, which means any unloaded tick clears the effective path at
            // once.
            this.openGapMs = Math.Max(0, openGapMs);
            this.holdNextWhileUnloaded = holdNextWhileUnloaded;
            this.normalizePaths = normalizePaths;
        }

        private bool SamePathOnce(string x, string y)
        {
            return normalizePaths ? SongIdentity.SamePath(x, y)
                : string.Equals(x, y, StringComparison.Ordinal);
        }

        // Prep state, exposed for tests and diagnostics.
        public string CurrentPrepPath { get; private set; }
        public bool CurrentPrepStarted { get; private set; }
        public bool CurrentPrepDone { get; private set; }
        public FollowOfferPrepResult CurrentPrepResult { get; private set; }
        public SongTransferOffer CurrentOffer { get; private set; }
        public string NextPrepPath { get; private set; }
        public SongTransferOffer NextOffer { get; private set; }
        public bool NextPrepFailed { get; private set; }
        public string NextPrepError { get; private set; }
        public long Reslots { get; private set; }

        // Maps the loaded path to the effective song path: a loaded file wins;
        // a gap shorter than the open grace keeps the last loaded path, past
        // the grace the effective path is null.
        public string EffectivePath(string loadedPath, long nowMs)
        {
            if (loadedPath != null)
            {
                lastLoadedPath = loadedPath;
                inGap = false;
                return loadedPath;
            }
            // With no earlier loaded path there is nothing to hold over the gap.
            if (lastLoadedPath == null)
            {
                return null;
            }
            // The gap start is taken on the first unloaded tick only, so repeated unloaded ticks
            // do not extend the grace.
            if (!inGap)
            {
                inGap = true;
                gapSince = nowMs;
            }
            // Example with the 500 ms default: unloaded at 1000, the last path is still returned
            // at 1499 and cleared at 1500.
            if (nowMs - gapSince < openGapMs)
            {
                return lastLoadedPath;
            }
            lastLoadedPath = null;
            inGap = false;
            return null;
        }

        public FollowOfferSlotsTick Update(
            bool open, string path, string identityPath, bool hasWindow, bool sequential,
            string nextPlayablePath)
        {
            bool currentChanged = false;
            bool startCurrentPrep = false;

            // --- Current slot: prepare the effective song exactly once ---
            if (open && path != null)
            {
                // The Current slot resets on an exact ordinal path change; a differently cased or
                // formatted path for the same file still resets it.
                if (!string.Equals(CurrentPrepPath, path, StringComparison.Ordinal))
                {
                    CurrentPrepPath = path;
                    CurrentOffer = null;
                    CurrentPrepDone = false;
                    CurrentPrepStarted = false;
                    CurrentPrepResult = FollowOfferPrepResult.Ok;
                    currentChanged = true;
                    // The song Next was prepared for became the effective
                    // song: re-slot Next's offer instead of preparing again.
                    if (NextOffer != null && SamePathOnce(NextOffer.Path, path))
                    {
                        CurrentOffer = FollowOfferDriver.Reslot(NextOffer, SongTransferSlot.Current);
                        CurrentPrepDone = true;
                        CurrentPrepStarted = true;
                        Reslots++;
                    }
                }
                // One prep attempt per path, started once the song's identity
                // resolves to the effective path.
                if (!CurrentPrepStarted && identityPath != null
                    && identityMemo.Same(identityPath, path, normalizePaths))
                {
                    CurrentPrepStarted = true;
                    startCurrentPrep = true;
                }
            }

            // Current key: the prepared offer for the effective song, matched
            // by exact path.
            SongTransferOffer current =
                (open && path != null
                 && CurrentOffer != null
                 && string.Equals(CurrentPrepPath, path, StringComparison.Ordinal))
                    ? CurrentOffer
                    : null;

            // --- Next window ---
            string nextPath = null;
            var nextState = FollowNextOfferState.None;
            // With holdNextWhileUnloaded the Next window keeps being evaluated during an unloaded
            // gap rather than reporting None.
            if (open && (path != null || holdNextWhileUnloaded))
            {
                if (!hasWindow)
                {
                    nextState = FollowNextOfferState.NoWindow;
                }
                else if (!sequential)
                {
                    nextState = FollowNextOfferState.SequentialOff;
                }
                else if (string.IsNullOrEmpty(nextPlayablePath))
                {
                    // End of the sequential window: no next song.
                    nextState = FollowNextOfferState.None;
                }
                else
                {
                    if (path != null
                        && (normalizePaths
                            ? nextMemo.Same(nextPlayablePath, path, true)
                            : string.Equals(nextPlayablePath, path, StringComparison.OrdinalIgnoreCase)))
                    {
                        // Same-path replay: the Next window is the effective
                        // song again. One entry, never a second one.
                        nextState = FollowNextOfferState.SameAsCurrent;
                    }
                    else
                    {
                        nextPath = nextPlayablePath;
                    }
                }
            }

            bool nextChanged = false;
            // Any change of nextPath, including to null, drops the prepared Next offer and any
            // earlier failure.
            if (!string.Equals(nextPath, NextPrepPath, StringComparison.Ordinal))
            {
                NextPrepPath = nextPath;
                NextOffer = null;
                NextPrepFailed = false;
                NextPrepError = null;
                nextChanged = true;
            }

            if (nextPath != null)
            {
                // A retained offer is Ready at once; a failed prep reports
                // Error until the path changes.
                nextState = NextOffer != null
                    ? FollowNextOfferState.Ready
                    : (NextPrepFailed ? FollowNextOfferState.Error : FollowNextOfferState.Computing);
            }

            // Next is handed out only in the Ready state, so SameAsCurrent never advertises the
            // same song twice.
            SongTransferOffer next =
                nextState == FollowNextOfferState.Ready ? NextOffer : null;

            string readyPath = current != null ? path : null;
            return new FollowOfferSlotsTick(
                current, next, nextState, currentChanged, startCurrentPrep,
                nextChanged, readyPath);
        }

        // Result of a Current prep; ignored when Current has moved on.
        public bool OnCurrentPrepared(string path, SongTransferOffer offer, FollowOfferPrepResult result)
        {
            // Late results for a path the slot has left are dropped, so a slow prep cannot
            // overwrite the newer song's offer.
            if (!string.Equals(path, CurrentPrepPath, StringComparison.Ordinal))
            {
                return false;
            }
            CurrentOffer = offer;
            CurrentPrepResult = result;
            CurrentPrepDone = true;
            return true;
        }

        // Result of a Next prep; ignored when Next has moved on. No offer
        // marks the prep failed with the given error or the result's name.
        public bool OnNextPrepared(string path, SongTransferOffer offer, FollowOfferPrepResult result, string error)
        {
            if (!string.Equals(path, NextPrepPath, StringComparison.Ordinal))
            {
                return false;
            }
            NextOffer = offer;
            // A null offer always marks failure, whatever result value came with it.
            NextPrepFailed = offer == null;
            NextPrepError = offer != null
                ? null
                : (error ?? FollowOfferDriver.PrepResultName(result));
            return true;
        }

        public static string NextStateName(FollowNextOfferState s)
        {
            switch (s)
            {
                case FollowNextOfferState.None: return "none";
                case FollowNextOfferState.NoWindow: return "no-window";
                case FollowNextOfferState.SequentialOff: return "sequential-off";
                case FollowNextOfferState.SameAsCurrent: return "same-as-current";
                case FollowNextOfferState.Computing: return "computing";
                case FollowNextOfferState.Ready: return "ready";
                case FollowNextOfferState.Error: return "error";
                default: return "unknown";
            }
        }

        // Memoized same-path check for one concrete input pair.
        private struct SamePathMemo
        {
            string lastX, lastY;
            bool known, same;

            public bool Same(string x, string y, bool normalize)
            {
                if (!normalize)
                {
                    return string.Equals(x, y, StringComparison.Ordinal);
                }
                // The memo hits only on the same string instances, so an equal string held in a
                // new object is compared again.
                if (known && ReferenceEquals(x, lastX) && ReferenceEquals(y, lastY))
                {
                    return same;
                }
                lastX = x;
                lastY = y;
                known = true;
                return same = SongIdentity.SamePath(x, y);
            }
        }
    }
}
