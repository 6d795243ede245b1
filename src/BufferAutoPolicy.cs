/*
 * Holds the limits and texts for the automatic jitter buffer, whose decisions are made natively.
 * This covers the allowed extra-wait range with its threshold table, the reason codes mapped to
 * ids and Japanese text, and per-peer display values. ToView turns a native BufferAutoPeerState
 * into a PeerView. SliderMs, SliderLabel and DescribeStatus then summarise a list of those views
 * for the slider and status line. Numbers are formatted with the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace PribeZa;

/// <summary>
/// オートモードの待ち時間 (バッファ) の設定値と表示文。判断そのものは native 側が行い、
/// ここは余分に待つ量の範囲、判断理由のコードと文言、相手ごとの表示を受け持つ。
/// </summary>
public static class BufferAutoPolicy
{
    public const string PresetName = "Auto";
    public const int MinExtraMs = 0;
    public const int MaxExtraMs = 10;
    public const int DefaultExtraMs = 2;
    public const double CeilingMs = 20.0;

    // 判断理由のコード。
    public const int ReasonNone = 0;
    /// <summary>
    /// Reason codes arrive from native state. Any value not listed here falls through to "none" and
    /// the "not decided yet" text in ReasonId and ReasonText.
    /// </summary>
    public const int ReasonGrowUnrepaired = 1;
    public const int ReasonGrowHold = 2;
    public const int ReasonGrowPlc = 3;
    public const int ReasonGrowUnderrun = 4;
    public const int ReasonShrink = 5;
    public const int ReasonHeldForSong = 6;
    public const int ReasonAtFloor = 7;
    public const int ReasonWaitQuiet = 8;
    public const int ReasonWaitNearMiss = 9;
    public const int ReasonOutage = 10;
    public const int ReasonAtCeiling = 11;

    /// <summary>
    /// For example, -3 becomes 0 and 25 becomes 10.
    /// </summary>
    public static int ClampExtraMs(int extraMs) => Math.Clamp(extraMs, MinExtraMs, MaxExtraMs);

    /// <summary>余分に待つ量 (ms) ごとの増やす閾値・減らす閾値・減らすときの PLC 率の閾値。
    /// 4 ms 以上は同じ値。</summary>
    public static (double GrowPct, double ShrinkPct, double ShrinkPlcPct) Thresholds(int extraMs)
    {
        // The switch runs on the clamped value, so a negative extra uses the 0 row, and 4 through
        // 10 share the last row; Thresholds(7) gives (6, 0.25, 0.015). As the extra wait rises,
        // the grow threshold drops and both shrink thresholds tighten.
        return ClampExtraMs(extraMs) switch
        {
            0 => (20, 0.6, 0.05),
            1 => (16, 0.5, 0.04),
            2 => (12, 0.4, 0.03),
            3 => (8, 0.3, 0.02),
            _ => (6, 0.25, 0.015),
        };
    }

    public static string ReasonId(int reason) => reason switch
    {
        ReasonGrowUnrepaired => "grow_unrepaired",
        ReasonGrowHold => "grow_hold",
        ReasonGrowPlc => "grow_plc",
        ReasonGrowUnderrun => "grow_underrun",
        ReasonShrink => "shrink",
        ReasonHeldForSong => "held_for_song",
        ReasonAtFloor => "at_floor",
        ReasonWaitQuiet => "wait_quiet",
        ReasonWaitNearMiss => "wait_near_miss",
        ReasonOutage => "outage",
        ReasonAtCeiling => "at_ceiling",
        _ => "none",
    };

    public static string ReasonText(int reason) => reason switch
    {
        ReasonGrowUnrepaired => "補えなかった欠けが出たので増やした",
        ReasonGrowHold => "遅れて届いた音を持っている時間が長いので増やした",
        ReasonGrowPlc => "補った時間が長いので増やした",
        ReasonGrowUnderrun => "足りなくなる回数が多いので増やした",
        ReasonShrink => "減らした",
        ReasonHeldForSong => "減らせるが、BGM が鳴っている間は待っている",
        ReasonAtFloor => "最短にいる",
        ReasonWaitQuiet => "直近 30 秒に補った量が多いので減らさない",
        ReasonWaitNearMiss => "これ以上減らすと足りなくなるので減らさない",
        ReasonOutage => "途絶があったので判断していない",
        ReasonAtCeiling => "上限にいる (増やせない)",
        _ => "まだ判断していない",
    };

    /// <summary>余分に待つ量の説明文。</summary>
    public static string DescribeExtra(int extraMs)
    {
        int ms = ClampExtraMs(extraMs);
        // Zero extra means the wait sits at the shortest that repair can cover, so the text
        // differs.
        return ms == 0
            ? "音声修復で補える範囲で、いちばん短くしています"
            : $"最短より {ms} ms 多く待ち、補完に頼る量も減らします";
    }

    public static string ExtraLabel(int extraMs) => $"＋{ClampExtraMs(extraMs)} ms";

    /// <summary>スライダー値 = 相手ごとの待ち時間のうち最大。有効な相手が無ければ null。</summary>
    public static double? SliderMs(IReadOnlyList<PeerView> peers)
    {
        double? result = null;
        foreach (var peer in peers)
        {
            // Non-finite or non-positive waits are skipped, and an empty or all-skipped list gives
            // null. Example: waits 3.2, NaN and 7.5 give 7.5.
            if (!double.IsFinite(peer.WaitMs) || peer.WaitMs <= 0) continue;
            if (result is null || peer.WaitMs > result.Value) result = peer.WaitMs;
        }
        return result;
    }

    public static string ThumbText(double ms, bool auto)
    {
        // NaN, infinities and negatives show "-". "0.#" drops a trailing zero, so 12.0 shows "12"
        // and 12.34 shows "12.3".
        string value = double.IsFinite(ms) && ms >= 0
            ? ms.ToString("0.#", CultureInfo.InvariantCulture) : "-";
        return (auto ? "オートバッファサイズ：" : "バッファサイズ：") + value + " ms";
    }

    /// <summary>
    /// The auto caption is longer, so its thumb is wider.
    /// </summary>
    public static double ThumbWidth(bool auto) => auto ? 184 : 140;

    /// <summary>スライダー下の状態行。</summary>
    public static string SliderLabel(IReadOnlyList<PeerView> peers, double ceilingMs)
    {
        string range = "上限 " + ceilingMs.ToString("0.#", CultureInfo.InvariantCulture) + " ms";
        double? current = SliderMs(peers);
        if (current is null) return "オート（" + range + "。相手が入室すると相手ごとに決めます）";

        // low uses the same validity filter as SliderMs, so it is the smallest valid wait.
        double low = current.Value;
        foreach (var peer in peers)
            if (double.IsFinite(peer.WaitMs) && peer.WaitMs > 0 && peer.WaitMs < low) low = peer.WaitMs;
        string high = "今 " + current.Value.ToString("0.0", CultureInfo.InvariantCulture) + " ms";
        // If the smallest and largest waits round to the same tenth, a single value is shown
        // instead of a range. For example, 6.01 and 6.04 both round to 6.0.
        if (Math.Round(current.Value, 1) <= Math.Round(low, 1)) return $"オート: {high}（{range}）";
        return $"オート: {high.ToString(CultureInfo.InvariantCulture)}"
            + $"（相手ごと {low.ToString("0.0", CultureInfo.InvariantCulture)}"
            + $"〜{current.Value.ToString("0.0", CultureInfo.InvariantCulture)} ms・{range}）";
    }

    public readonly record struct PeerView(
        string Name, double WaitMs, double FloorMs, bool AtFloor, bool AtCeiling, bool Struggling);

    /// <summary>native の観測値から相手ごとの表示値を作る。上限にいて、上限が理由か
    /// 補えなかった欠けがあれば「補いきれていない」とみなす。</summary>
    public static PeerView ToView(string name, in BufferAutoPeerState s)
    {
        // The shown wait never drops below the floor even if the effective target does. Frames are
        // converted to ms by the state's own FramesToMs.
        double waitMs = s.FramesToMs(Math.Max(s.EffectiveTargetFrames, s.FloorFrames));
        double floorMs = s.FramesToMs(s.FloorFrames);
        // A ceiling that is not above the floor is treated as no ceiling, so atCeiling stays
        // false.
        bool atCeiling = s.CeilingFrames > s.FloorFrames
            && s.EffectiveTargetFrames >= s.CeilingFrames;
        // Struggling needs atCeiling plus either the AtCeiling reason or unrepaired frames in the
        // period; at the ceiling for another reason with no unrepaired frames is not struggling.
        bool stuck = atCeiling && (s.Reason == ReasonAtCeiling || s.PeriodUnrepairedFrames > 0);
        return new PeerView(
            string.IsNullOrWhiteSpace(name) ? "相手" : name,
            waitMs,
            floorMs,
            s.EffectiveTargetFrames <= s.FloorFrames,
            atCeiling,
            stuck);
    }

    /// <summary>画面に出す 2 行目。native が使えないときはプリセット C と同じ動きと書く。</summary>
    public static string DescribeStatus(IReadOnlyList<PeerView> peers, bool nativeAvailable, bool plcOn)
    {
        if (!nativeAvailable) return "いまはオートを使えません（プリセット C と同じ動きをしています）";
        if (peers.Count == 0) return "相手が入室すると、相手ごとの待ち時間をここに出します";

        var builder = new StringBuilder("いま: ");
        // Up to three peers are listed one by one. With more, only counts are shown, plus at most
        // two non-floor peers by name, e.g. "最短 2 人・多めに待っている相手 3 人（A 9.0 ms・B 7.5 ms ほか）".
        if (peers.Count <= PreferredPeerRows)
        {
            for (int i = 0; i < peers.Count; ++i)
            {
                if (i > 0) builder.Append('・');
                AppendPeer(builder, peers[i]);
            }
        }
        else
        {
            int atFloor = 0;
            foreach (var peer in peers) if (peer.AtFloor) atFloor++;
            int waiting = peers.Count - atFloor;
            if (atFloor > 0) builder.Append($"最短 {atFloor} 人");
            if (waiting > 0)
            {
                if (atFloor > 0) builder.Append('・');
                builder.Append($"多めに待っている相手 {waiting} 人（");
                int shown = 0;
                // Sorting by descending wait makes the named peers the ones waiting longest.
                foreach (var peer in SortByWait(peers))
                {
                    if (peer.AtFloor) continue;
                    if (shown > 0) builder.Append('・');
                    builder.Append(peer.Name).Append(' ').Append(FormatMs(peer.WaitMs)).Append(" ms");
                    if (peer.AtCeiling) builder.Append(" 上限");
                    if (++shown >= 2) break;
                }
                if (waiting > shown) builder.Append(" ほか");
                builder.Append('）');
            }
        }
        // This suffix is added in both layouts when PLC is off.
        if (!plcOn) builder.Append("　音声修復が OFF のため、欠けが出ない所まで待っています");
        return builder.ToString();
    }

    private const int PreferredPeerRows = 3;

    private static void AppendPeer(StringBuilder sb, PeerView peer)
    {
        string value = FormatMs(peer.WaitMs) + " ms";
        // Struggling is checked before AtCeiling because a struggling peer is always at the
        // ceiling. The last branch shows wait minus floor, clamped at zero: wait 8.0 and floor 5.5
        // give "+2.5 ms".
        if (peer.Struggling)
            sb.Append($"{peer.Name} {value}（上限。届き方の揺れが大きく、補いきれていません）");
        else if (peer.AtCeiling)
            sb.Append($"{peer.Name} {value}（上限。揺れが大きいため）");
        else if (peer.AtFloor)
            sb.Append($"{peer.Name} {value}（最短）");
        else
            sb.Append($"{peer.Name} {value}（揺れが大きいため +"
                + $"{FormatMs(Math.Max(0.0, peer.WaitMs - peer.FloorMs))} ms）");
    }

    private static List<PeerView> SortByWait(IReadOnlyList<PeerView> peers)
    {
        var sorted = new List<PeerView>(peers);
        // Sorting a copy keeps the caller's list order. List.Sort is not stable, so peers with
        // equal waits may appear in either order.
        sorted.Sort((a, b) => b.WaitMs.CompareTo(a.WaitMs));
        return sorted;
    }

    private static string FormatMs(double ms)
        => ms.ToString("0.0", CultureInfo.InvariantCulture);
}
