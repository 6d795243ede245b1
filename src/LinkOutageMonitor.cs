/*
 * Keeps track of which room members have stopped arriving, decides whether each break is on the
 * local link or on the member's side, and publishes the result as a snapshot that is never changed
 * afterwards. Tick drives everything. It first updates the local-link state from the members' last
 * receive times. It then walks each eligible member, opening or closing that member's outage, and
 * asks JudgePeerLocked to classify any outage not folded into a local one, using witness reports.
 * Closed outages go into a capped episode history, which SummarizeLocked counts for log lines.
 * Publish runs inside the lock after any change, so readers see either the old snapshot or the new
 * one, never a mix.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace PribeZa;

// 部屋の相手から声が届かない穴を見つけ、描き側に渡す断面を作ります。
// 断面は作ったあとに変えない配列だけで作り、Volatile.Read で読んでも途中の値を見ません。
public sealed class LinkOutageMonitor
{
    // 周期ごとに渡す、相手一人分の値。
    public readonly record struct PeerInput(
        string Name,
        long LastRecvTick,
        bool Eligible,
        bool SharesMyLine);

    /// <summary>
    /// Every field below is used only while holding this lock, except snapshot, which readers take
    /// outside it through Volatile.Read.
    /// </summary>
    private readonly object gate = new();
    private readonly Dictionary<string, PeerState> peers = new(StringComparer.Ordinal);
    private readonly List<LinkOutageEpisode> episodes = [];
    private readonly List<string> removeScratch = [];
    /// <summary>
    /// Reused buffer of last-receive ticks for the local-link check; it starts at 16 slots and
    /// doubles when full, so it is only reallocated when the room grows.
    /// </summary>
    private long[] selfScratch = new long[16];
    private bool selfActive;
    private long selfSinceTick;
    private bool selfNetworkChange;
    private long selfEndedTick;
    private long lastTickAt;        // 前回の周期の時刻
    private long holdUntilTick;     // 前回の周期から 1 秒を超えてあいたら、その後の 1 秒は判定をしない
    private long serverContactTick; // 最後にサーバーから受け取った時刻（自分の切れと相手の切れを分ける）
    /// <summary>
    /// serial numbers episodes and version numbers snapshots; Reset leaves both as they are, so the
    /// empty snapshot it publishes still gets a higher version than the one before.
    /// </summary>
    private long serial;
    private long version;
    private LinkOutageSnapshot snapshot = LinkOutageSnapshot.Empty;

    // 切れた・戻ったを記録に流す口。最初の引数は切れたとき true。
    public Action<bool, string>? Log { get; set; }

    // 描き側が毎周期読みに来る断面。
    public LinkOutageSnapshot Snapshot => Volatile.Read(ref snapshot);

    // 部屋から出たとき／入り直したとき。状態と履歴を捨てて、空の断面を出し直します。
    public void Reset()
    {
        lock (this.gate)
        {
            this.peers.Clear();
            this.episodes.Clear();
            this.selfActive = false;
            this.selfSinceTick = 0;
            this.selfNetworkChange = false;
            this.selfEndedTick = 0;
            this.lastTickAt = 0;
            this.holdUntilTick = 0;
            // Publishing here replaces the pre-reset view with an empty one under a new version.
            this.Publish();
        }
    }

    // 周期ごとに外側から呼ぶ。
    // networkChangeTick / sendFailureOnsetTick は 0 なら「無し」。witnesses が null なら証人を使わない。
    // 戻り値: 断面が新しくなったか。
    public bool Tick(
        ReadOnlySpan<PeerInput> inputs,
        long now,
        long networkChangeTick,
        long sendFailureOnsetTick,
        ILinkWitnessSource? witnesses,
        long serverContactTick = 0)
    {
        lock (this.gate)
        {
            // Stored before the stall check, so the value is kept even on cycles that return
            // early.
            this.serverContactTick = serverContactTick;
            // 前回の Tick から 1 秒を超えてあいたら、止まっていた時間が途切れに数えられないよう
            // その後の 1 秒は判定を止めます。
            if (this.lastTickAt != 0 && now - this.lastTickAt > LinkOutagePolicy.StallGuardGapMs)
            {
                this.holdUntilTick = now + LinkOutagePolicy.StallHoldMs;
            }
            // Updated even while holding, so the hold is counted from the call that found the gap,
            // and later calls at normal spacing do not extend it.
            this.lastTickAt = now;
            // 判定を止めている最中は、断面も動かない。
            if (now < this.holdUntilTick) { return false; }
            var changed = false;
            // ネットワークの変化や送信失敗より前の途切れは判定に使わない。
            var ignoreFromTick = Math.Max(networkChangeTick, sendFailureOnsetTick);

            // 自分の回線: 別の回線の相手がいればその人たちだけ、いなければ全員の最後の受信時刻で判定する。
            var hasOtherLine = false;
            foreach (var input in inputs)
            {
                if (input.Eligible && !input.SharesMyLine)
                {
                    hasOtherLine = true;
                    break;
                }
            }
            var selfCount = 0;
            foreach (var input in inputs)
            {
                // For example, if A and B share my line and C does not, only C's time is checked;
                // if only A and B are present, both are checked.
                if (!input.Eligible || (hasOtherLine && input.SharesMyLine)) { continue; }
                if (selfCount == this.selfScratch.Length)
                {
                    Array.Resize(ref this.selfScratch, selfCount * 2);
                }
                this.selfScratch[selfCount++] = input.LastRecvTick;
            }
            var lastRecvs = new ReadOnlySpan<long>(this.selfScratch, 0, selfCount);
            var selfOutage = LinkOutagePolicy.IsSelfOutage(lastRecvs, now, ignoreFromTick);
            // The outage start is the newest last-receive time among the counted members, that is,
            // when the last of them went quiet. The network-change flag is set when the change
            // came no more than 3000 ms before that start: with first 50,000, a change at 47,500
            // is flagged and one at 46,000 is not.
            if (!this.selfActive && selfOutage)
            {
                long first = 0;
                foreach (var t in lastRecvs) { first = Math.Max(first, t); }
                this.selfActive = true;
                this.selfSinceTick = first;
                this.selfNetworkChange = networkChangeTick != 0 && networkChangeTick >= first - 3000;
                this.Log?.Invoke(true,
                    $"自分の回線が途切れたようです: {selfCount} 人全員から {(now - first) / 1000.0:F1} 秒届いていません"
                    + (this.selfNetworkChange ? " (この PC でネットワークの変化を検出)" : ""));
                changed = true;
            }
            else if (this.selfActive && !selfOutage)
            {
                // The end is the newest receive that is later than selfSinceTick; if no counted
                // member has moved past it, now is used instead.
                long resumed = 0;
                foreach (var t in lastRecvs)
                {
                    if (t > this.selfSinceTick) { resumed = Math.Max(resumed, t); }
                }
                var end = resumed != 0 ? resumed : now;
                this.selfActive = false;
                // selfEndedTick opens the PostSelfGraceMs window, during which newly silent
                // members are still counted as part of the local outage.
                this.selfEndedTick = now;
                this.AddEpisode(new LinkOutageEpisode(
                    ++this.serial, null, LinkOutageVerdict.Self,
                    this.selfSinceTick, end, 0, 0, this.selfNetworkChange));
                // Called after AddEpisode, so the count includes the episode just closed.
                var summary = this.SummarizeLocked(null, now);
                this.Log?.Invoke(false,
                    $"自分の回線が戻りました (約 {(end - this.selfSinceTick) / 1000.0:F1} 秒途絶、この 15 分で {summary.Count} 回)");
                changed = true;
            }

            // 相手の回線。
            foreach (var st in this.peers.Values) { st.Seen = false; }
            foreach (var input in inputs)
            {
                if (!input.Eligible) { continue; }
                if (!this.peers.TryGetValue(input.Name, out var st))
                {
                    st = new PeerState();
                    this.peers[input.Name] = st;
                }
                st.Seen = true;
                var silent = LinkOutagePolicy.IsSilent(input.LastRecvTick, now);
                if (silent && !st.Active)
                {
                    st.Active = true;
                    st.SinceTick = input.LastRecvTick;
                    st.Verdict = LinkOutageVerdict.PeerUnknown;
                    st.Lost = 0;
                    st.Heard = 0;
                    st.Logged = false;
                    // 自分の回線の穴と重なる間（直ったばかりのときも）は自分の側の穴として扱う。
                    st.PartOfSelf = this.selfActive
                        || (this.selfEndedTick != 0 && now - this.selfEndedTick < LinkOutagePolicy.PostSelfGraceMs);
                    changed = true;
                }
                if (st.Active && silent)
                {
                    // A member outage that starts up to 1000 ms before the local one is folded
                    // into it later: with selfSinceTick 20,000, silence since 19,200 is folded and
                    // silence since 18,500 stays a member outage.
                    if (this.selfActive && !st.PartOfSelf && st.SinceTick >= this.selfSinceTick - 1000)
                    {
                        st.PartOfSelf = true;
                        changed = true;
                    }
                    if (!st.PartOfSelf) { changed |= this.JudgePeerLocked(st, input, inputs, now, witnesses); }
                }
                else if (st.Active && !silent)
                {
                    // The duration runs to the member's actual receive time, not to now. Outages
                    // folded into the local one close here without an episode or a log line.
                    var resumeTick = input.LastRecvTick;
                    if (!st.PartOfSelf)
                    {
                        this.AddEpisode(new LinkOutageEpisode(
                            ++this.serial, input.Name, st.Verdict,
                            st.SinceTick, resumeTick, st.Lost, st.Heard, false));
                        var summary = this.SummarizeLocked(input.Name, now);
                        this.Log?.Invoke(false,
                            $"{input.Name} から再び届きました (約 {(resumeTick - st.SinceTick) / 1000.0:F1} 秒途絶、{DescribeVerdict(st.Verdict)}、この 15 分で {summary.Count} 回)");
                    }
                    st.Active = false;
                    st.PartOfSelf = false;
                    changed = true;
                }
            }
            // 消えた相手（離席）の状態を捨てます。穴が残っていたら断面を作り直す。
            this.removeScratch.Clear();
            foreach (var kv in this.peers)
            {
                if (!kv.Value.Seen) { this.removeScratch.Add(kv.Key); }
            }
            foreach (var key in this.removeScratch)
            {
                // A departing member with an open outage removes a row from the published list, so
                // it forces a Publish.
                if (this.peers[key].Active) { changed = true; }
                this.peers.Remove(key);
            }
            if (changed) { this.Publish(); }
            return changed;
        }
    }

    /// <summary>
    /// Witnesses are the other eligible members that are not silent themselves, pass CanWitness for
    /// the two line flags, and have a report about the target in the source. JudgeWitness turns
    /// each report into Lost, Heard or neither. DecidePeer weighs those counts against
    /// SelfAliveAfter for the last server contact and the target's last receive.
    /// </summary>
    private bool JudgePeerLocked(
        PeerState st, in PeerInput target, ReadOnlySpan<PeerInput> inputs, long now,
        ILinkWitnessSource? witnesses)
    {
        var lost = 0;
        var heard = 0;
        if (witnesses is not null)
        {
            foreach (var w in inputs)
            {
                if (!w.Eligible ||
                    string.Equals(w.Name, target.Name, StringComparison.Ordinal) ||
                    LinkOutagePolicy.IsSilent(w.LastRecvTick, now) ||
                    !LinkOutagePolicy.CanWitness(w.SharesMyLine, target.SharesMyLine) ||
                    !witnesses.TryGetWitness(w.Name, target.Name, out var witnessLastRecv, out var requestTick))
                {
                    continue;
                }
                switch (LinkOutagePolicy.JudgeWitness(witnessLastRecv, requestTick, target.LastRecvTick, now))
                {
                    case LinkWitnessSays.Lost: lost++; break;
                    case LinkWitnessSays.Heard: heard++; break;
                }
            }
        }
        var verdict = LinkOutagePolicy.DecidePeer(lost, heard, LinkOutagePolicy.SelfAliveAfter(this.serverContactTick, target.LastRecvTick));
        // 判定できないときは、前の理由を残す。
        if (verdict == LinkOutageVerdict.PeerUnknown && st.Verdict != LinkOutageVerdict.PeerUnknown)
        {
            // The counts are not overwritten either, so the snapshot keeps counts that match the
            // verdict it kept.
            return false;
        }
        var changed = verdict != st.Verdict || lost != st.Lost || heard != st.Heard;
        st.Verdict = verdict;
        st.Lost = lost;
        st.Heard = heard;
        // Logged is cleared when each new outage opens, so the opening line is written once per
        // outage, at its first known verdict.
        if (verdict != LinkOutageVerdict.PeerUnknown && !st.Logged)
        {
            st.Logged = true;
            this.Log?.Invoke(true,
                $"{target.Name} から {(now - st.SinceTick) / 1000.0:F1} 秒届いていません: {DescribeVerdict(verdict)} (証人: 聞けていない {lost} 人 / 届いている {heard} 人)");
        }
        return changed;
    }

    private void AddEpisode(in LinkOutageEpisode e)
    {
        this.episodes.Add(e);
        // Drops the oldest entries to keep at most MaxEpisodes, so summaries only see what is
        // still kept.
        if (this.episodes.Count > LinkOutagePolicy.MaxEpisodes)
        {
            this.episodes.RemoveRange(0, this.episodes.Count - LinkOutagePolicy.MaxEpisodes);
        }
    }

    // 15 分窓の要約（now 基準。peer が null なら自分の回線の切れ）。
    private (int Count, long LongestMs) SummarizeLocked(string? peer, long now)
    {
        var count = 0;
        long longest = 0;
        foreach (var e in this.episodes)
        {
            // Ordinal Equals with a null peer matches only episodes whose Peer is null, which are
            // the local-link ones. The window is tested against EndTick, so an episode counts if
            // it ended inside the window, even if it started before it.
            if (string.Equals(e.Peer, peer, StringComparison.Ordinal) &&
                now - e.EndTick <= LinkOutagePolicy.UnstableWindowMs)
            {
                count++;
                longest = Math.Max(longest, e.DurationMs);
            }
        }
        return (count, longest);
    }

    // 断面を作り直す（lock の中）。
    private void Publish()
    {
        // Counting first sizes the array exactly; the rows follow the dictionary's enumeration
        // order.
        var n = 0;
        foreach (var st in this.peers.Values) { if (st.Active) { n++; } }
        LinkPeerOutageView[] peers;
        if (n == 0)
        {
            peers = Array.Empty<LinkPeerOutageView>();
        }
        else
        {
            peers = new LinkPeerOutageView[n];
            var i = 0;
            foreach (var kv in this.peers)
            {
                var st = kv.Value;
                if (!st.Active) { continue; }
                peers[i++] = new LinkPeerOutageView(kv.Key, st.SinceTick, st.Verdict, st.Lost, st.Heard, st.PartOfSelf);
            }
        }
        // ToArray copies the list, so later AddEpisode calls leave published snapshots unchanged.
        var episodes = this.episodes.ToArray();
        var s = new LinkOutageSnapshot(++this.version, this.selfActive, this.selfSinceTick, this.selfNetworkChange, peers, episodes);
        Volatile.Write(ref this.snapshot, s);
    }

    // 理由の呼び名。
    public static string DescribeVerdict(LinkOutageVerdict v) => v switch
    {
        LinkOutageVerdict.Self => "自分の回線",
        LinkOutageVerdict.PeerLine => "相手の回線",
        LinkOutageVerdict.PeerPath => "相手との経路",
        LinkOutageVerdict.PeerSide => "相手の側 (自分はサーバーと通信できている)",
        LinkOutageVerdict.PeerUnknown => "判定できず",
        _ => "なし",
    };

    private sealed class PeerState
    {
        public bool Active;
        public long SinceTick;
        public LinkOutageVerdict Verdict;
        public int Lost;
        public int Heard;
        public bool PartOfSelf;
        public bool Logged;
        public bool Seen;
    }
}
