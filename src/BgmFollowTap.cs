/*
 * Picks, once per pass, one claim among those offered to follow a tap, and hands the choice to a
 * worker as a request; the worker matches audio for that request and posts results back. A pass
 * runs BeginTick, then Offer for each candidate, then EndTick, which keeps the holder, rotates to
 * another claim after a time window, or takes the first claim offered. Each new selection gets a
 * fresh attempt number, and results carry it, so Read can ignore output from an earlier attempt.
 * The request and result references are the hand-off between the two sides, read and written with
 * Volatile.
 */
#nullable enable
using System;
using System.Threading;

namespace PribeZa;

/// <summary>
/// Chooses which offered claim holds the follow tap and hands the worker its request.
/// </summary>
internal sealed class BgmFollowTapScheduler<TCore>
    where TCore : class
{
    /// <summary>
    /// When false, Read accepts the latest result even if it is tagged with another attempt than
    /// the claim's.
    /// </summary>
    public bool CheckAttempt { get; init; } = true;

    public BgmFollowTapClaim? Holder => holder;
    public long Attempts => attempts;

    public const int RotateMs = 10_000;
    public const int RotateUndecidedMs = 30_000;

    BgmFollowTapRequest<TCore>? request;
    BgmFollowTapResult? result;
    BgmFollowTapClaim? holder;
    TCore? holderCore;
    /// <summary>
    /// Each new selection takes the next value, so attempts start at 1 and a claim Attempt of 0
    /// means not selected.
    /// </summary>
    long attempts;

    /// <summary>
    /// Per-pass scratch, reset by BeginTick, filled by Offer and read by EndTick.
    /// </summary>
    TCore? tickCore;
    bool holderOffered;
    int holderOfferedIndex = -1;
    BgmFollowTapClaim? firstOffered, firstOther;
    int firstOfferedIndex = -1, firstOtherIndex = -1;

    public BgmFollowTapRequest<TCore>? Request => Volatile.Read(ref request);

    /// <summary>
    /// Must run before the Offer calls of a pass, or claims heard in an earlier pass would still
    /// count.
    /// </summary>
    public void BeginTick(TCore core)
    {
        tickCore = core;
        holderOffered = false;
        holderOfferedIndex = -1;
        firstOffered = firstOther = null;
        firstOfferedIndex = firstOtherIndex = -1;
    }

    public void Offer(BgmFollowTapClaim claim, int peerIndex)
    {
        // A negative peer index makes the claim no candidate this pass.
        if (peerIndex < 0) return;
        // The holder is tracked apart so EndTick can keep it, firstOther is the rotation target,
        // and firstOffered is set for any claim, holder included.
        if (ReferenceEquals(claim, holder))
        {
            holderOffered = true;
            holderOfferedIndex = peerIndex;
        }
        else if (firstOther is null)
        {
            firstOther = claim;
            firstOtherIndex = peerIndex;
        }
        if (firstOffered is null)
        {
            firstOffered = claim;
            firstOfferedIndex = peerIndex;
        }
    }

    /// <summary>
    /// End the pass. Rotate to the first other claim after the window if the
    /// holder was heard but undecided, or after a longer window regardless of
    /// its verdict.
    /// </summary>
    public bool EndTick(long nowMs, int sampleRate)
    {
        // The holder is kept only if it was offered again this pass and a core was given.
        BgmFollowTapClaim? select = holderOffered && tickCore is not null ? holder : null;
        int index = holderOfferedIndex;
        // Example: held since 1000 ms, at 11000 ms with verdict Measuring it rotates, while with a
        // decided verdict it stays until 31000 ms; rotation also needs another claim offered this
        // pass.
        if (select is not null && firstOther is not null &&
            ((nowMs - select.Since >= RotateMs && select.LastMatch.Verdict is BgmFollowMatchVerdict.Waiting or BgmFollowMatchVerdict.Measuring) ||
             nowMs - select.Since >= RotateUndecidedMs))
        {
            select = firstOther;
            index = firstOtherIndex;
        }
        // The holder was not heard or nothing is held, so the first claim offered this pass is
        // taken.
        if (select is null && tickCore is not null && firstOffered is not null)
        {
            select = firstOffered;
            index = firstOfferedIndex;
        }
        // The same holder still counts as changed when it was released (Attempt 0), moved to
        // another peer index, or the core differs; with no selection it changes only while a
        // request is still out.
        bool changed = !ReferenceEquals(select, holder) ||
            (select is null
                ? Volatile.Read(ref request) is not null
                : select.Attempt == 0 || select.PeerIndex != index || !ReferenceEquals(tickCore, holderCore));
        if (!changed) return false;
        // The outgoing holder is marked unselected so Read reports Waiting for it.
        if (holder is not null && !ReferenceEquals(holder, select))
            holder.Attempt = 0;
        holder = select;
        if (select is not null)
        {
            // A new attempt, Since and cleared LastMatch restart the rotation clock and verdict
            // for this selection.
            select.Attempt = ++attempts;
            select.Since = nowMs;
            select.PeerIndex = index;
            select.LastMatch = default;
            holderCore = tickCore;
            // A new request object each time makes the worker, which compares references, restart
            // even for the same claim.
            Volatile.Write(ref request, new(tickCore!, index, sampleRate, select.Attempt));
        }
        else
        {
            holderCore = null;
            Volatile.Write(ref request, null);
        }
        return true;
    }

    public bool Release(BgmFollowTapClaim claim)
    {
        // Zeroed even for a claim that is not the holder, so Read then reports Waiting for it.
        claim.Attempt = 0;
        if (!ReferenceEquals(claim, holder)) return false;
        holder = null;
        holderCore = null;
        Volatile.Write(ref request, null);
        return true;
    }

    public bool Clear()
    {
        // The request is rewritten only when something was held or requested.
        bool changed = holder is not null || Volatile.Read(ref request) is not null;
        if (holder is not null) holder.Attempt = 0;
        holder = null;
        holderCore = null;
        if (changed) Volatile.Write(ref request, null);
        return changed;
    }

    public BgmFollowMatchVerdict Read(BgmFollowTapClaim claim)
    {
        if (claim.Attempt == 0) return BgmFollowMatchVerdict.Waiting;
        var r = Volatile.Read(ref result);
        // With CheckAttempt, only a result tagged with this claim's attempt is accepted, so output
        // from an earlier selection is not read as this one's.
        if (r is null || (CheckAttempt && r.Attempt != claim.Attempt)) return BgmFollowMatchVerdict.Waiting;
        // Stored on the claim so EndTick's rotation test sees the latest verdict.
        claim.LastMatch = r.Stats;
        claim.LastMatchAttempt = r.Attempt;
        claim.UsedFrames = r.UsedFrames;
        claim.DiscardedFrames = r.DiscardedFrames;
        return r.Stats.Verdict;
    }

    public void Publish(BgmFollowTapResult r) => Volatile.Write(ref result, r);
}

/// <summary>
/// Isolated worker/match state. No PribeZa instance fields are required.
/// ResetOnSelect makes new-source passes repeatable without a new core.
/// </summary>
internal sealed class BgmFollowTapWorker<TCore>
    where TCore : class
{
    /// <summary>
    /// When true, a matcher reused for a new request is reset; when false its state carries over.
    /// </summary>
    public bool ResetOnSelect { get; init; } = true;

    readonly BgmFollowTapScheduler<TCore> schedule;
    readonly Func<TCore, IBgmFollowTapSource?> openSource;
    readonly BgmFollowMatchOptions? options;
    readonly BgmFollowTapReader reader;
    BgmFollowMatcher? matcher;
    BgmFollowTapRequest<TCore>? current;
    BgmFollowMatchVerdict publishedVerdict;
    long selects, usedFrames, discardedFrames;
    /// <summary>
    /// Set to -1 on each selection so the first stats after it are always published.
    /// </summary>
    long publishedWindows = -1;

    public BgmFollowTapWorker(BgmFollowTapScheduler<TCore> schedule,
        Func<TCore, IBgmFollowTapSource?> openSource, BgmFollowTapReader? reader = null,
        BgmFollowMatchOptions? options = null)
    {
        this.schedule = schedule;
        this.openSource = openSource;
        this.reader = reader ?? new();
        this.options = options;
    }

    public bool Active => current is not null;
    /// <summary>
    /// Totals are added with Interlocked and read with Interlocked.Read, so they can be read while
    /// Step runs.
    /// </summary>
    public long Selects => Interlocked.Read(ref selects);
    public long UsedFrames => Interlocked.Read(ref usedFrames);
    public long DiscardedFrames => Interlocked.Read(ref discardedFrames);

    public void Step(long nowMs)
    {
        var desired = schedule.Request;
        if (!ReferenceEquals(desired, current))
        {
            // The previous request's reader is ended before the new source is opened.
            if (current is not null) reader.End();
            current = desired;
            if (desired is not null)
            {
                // The matcher is rebuilt only when the sample rate changes; otherwise it is
                // reused.
                if (matcher is null || matcher.SampleRate != desired.SampleRate)
                    matcher = new(desired.SampleRate, options);
                else if (ResetOnSelect)
                    matcher.Reset();
                publishedWindows = -1;
                Interlocked.Increment(ref selects);
                reader.Begin(openSource(desired.Core), desired.PeerIndex, nowMs);
            }
        }
        if (current is null || matcher is null) return;

        // Reader counters are cumulative, so only their growth during this Pump is added to the
        // totals.
        long beforeUsed = reader.UsedFrames, beforeDiscarded = reader.DiscardedFrames;
        reader.Pump(nowMs, matcher);
        Interlocked.Add(ref usedFrames, reader.UsedFrames - beforeUsed);
        Interlocked.Add(ref discardedFrames, reader.DiscardedFrames - beforeDiscarded);

        var stats = matcher.Stats;
        // Results are posted only when the window count or verdict moves, tagged with the
        // request's attempt so Read can match them to the claim.
        if (stats.Windows != publishedWindows || stats.Verdict != publishedVerdict)
        {
            publishedWindows = stats.Windows;
            publishedVerdict = stats.Verdict;
            schedule.Publish(new(current.Attempt, stats, reader.UsedFrames, reader.DiscardedFrames));
        }
    }
}
