/*
 * Turns send and receive quality measurements into the display state of one member's quality
 * field, and renders that state as field text, a detail heading, a note and per-direction advice.
 * Evaluate ignores samples older than StaleMs and asks MemberNetQualityPolicy for not-arrived and
 * late tiers on each fresh direction. It then picks a Kind in a fixed priority: loss or lateness
 * first, then waiting, then lag, then ok. The Status it returns carries rates in tenths of a
 * percent, which ChooseText and HeadText format. ChooseText also fits the text to the field width
 * with EstimateWidth, after subtracting one icon per flagged direction.
 */
using System.Globalization;

namespace PribeZa;

/// <summary>相手ごとの品質欄の文言と表示状態を決めるプロダクトの方針。</summary>
/// <remarks>
/// 送 / 受それぞれの <c>MemberNetQualityPolicy.Split</c> から段階を引き、状態・色・文言をここで計算する。
/// </remarks>
public static class MemberNetStatusPolicy
{
    /// <summary>注意の片道遅延 (ms)。</summary>
    public const int LatencyCautionMs = 80;

    /// <summary>要対処の片道遅延 (ms)。</summary>
    public const int LatencyWarningMs = 120;

    /// <summary>これ以上サンプルが途絶えたら「状態不明」に落とす (ms)。</summary>
    public const long StaleMs = 2500;

    /// <summary>欄の幅 (px)。</summary>
    public const double StatusWidthPx = 120d;

    /// <summary>アイコンの見た目の幅 (px)。</summary>
    public const double IconWidthPx = 13d;

    /// <summary>送 / 受の計測から欄の状態を決める。古いサンプルは計測なしとして扱う。</summary>
    public static Status Evaluate(
        in MemberNetQualityPolicy.Split tx, in MemberNetQualityPolicy.Tolerance txTolerance,
        in MemberNetQualityPolicy.Split rx, in MemberNetQualityPolicy.Tolerance rxTolerance,
        double txLatencyMs, double rxLatencyMs)
    {
        // Only an age strictly greater than StaleMs counts as stale, so a sample exactly 2500 ms
        // old is still fresh.
        bool txFresh = tx.Valid && !(tx.LatestSampleAgeMs > StaleMs);
        bool rxFresh = rx.Valid && !(rx.LatestSampleAgeMs > StaleMs);
        var none = MemberNetQualityPolicy.Tier.None;
        // A stale or invalid direction gets Tier.None for both tiers, so it can never raise a
        // warning and its rates come out as 0.
        var txNotArrived = txFresh ? MemberNetQualityPolicy.NotArrivedTier(in tx, in txTolerance) : none;
        var txLate = txFresh ? MemberNetQualityPolicy.LateTier(in tx, in txTolerance) : none;
        var rxNotArrived = rxFresh ? MemberNetQualityPolicy.NotArrivedTier(in rx, in rxTolerance) : none;
        var rxLate = rxFresh ? MemberNetQualityPolicy.LateTier(in rx, in rxTolerance) : none;

        bool txBad = txNotArrived != none || txLate != none;
        bool rxBad = rxNotArrived != none || rxLate != none;
        bool anyNotArrived = txNotArrived != none || rxNotArrived != none;
        bool anyLate = txLate != none || rxLate != none;
        // This is -1 when neither latency is usable, and since -1 is below LatencyCautionMs it can
        // never select Lag.
        int latency = WorstLatency(txLatencyMs, rxLatencyMs);

        Kind kind;
        Tone tone;
        if (anyNotArrived || anyLate)
        {
            // For example, late on send plus not-arrived on receive gives Both.
            kind = anyNotArrived && anyLate ? Kind.Both : anyNotArrived ? Kind.NotArrived : Kind.Late;
            var severe = MemberNetQualityPolicy.Tier.Severe;
            // Any Severe tier in either direction makes the tone Danger, otherwise Warning;
            // latency plays no part once a loss kind is chosen.
            tone = txNotArrived == severe || txLate == severe || rxNotArrived == severe || rxLate == severe
                ? Tone.Danger
                : Tone.Warning;
        }
        else if (!txFresh && !rxFresh)
        {
            // This is reached only when no tier was raised, so with both directions stale or
            // invalid the field waits even if a latency value was passed in.
            kind = Kind.Waiting;
            tone = Tone.Normal;
        }
        else if (latency >= LatencyCautionMs)
        {
            // For example, 95 ms gives Lag with Caution and 130 ms gives Warning; a single fresh
            // direction at 50 ms gives Ok.
            kind = Kind.Lag;
            tone = latency >= LatencyWarningMs ? Tone.Warning : Tone.Caution;
        }
        else
        {
            kind = Kind.Ok;
            tone = Tone.Normal;
        }

        // Rates are filled only for loss kinds and only for flagged directions, so the Math.Max in
        // WorstNotArrived and WorstLate reports the worst flagged direction.
        bool showRates = kind is Kind.NotArrived or Kind.Late or Kind.Both;
        return new Status(
            kind, tone, txBad, rxBad,
            showRates && txNotArrived != none ? Tenths(tx.NotArrivedRate) : 0,
            showRates && txLate != none ? Tenths(tx.LateRate) : 0,
            showRates && rxNotArrived != none ? Tenths(rx.NotArrivedRate) : 0,
            showRates && rxLate != none ? Tenths(rx.LateRate) : 0,
            txBad && tx.IncludesLate,
            kind == Kind.Lag ? latency : 0,
            txNotArrived, txLate, rxNotArrived, rxLate);
    }

    /// <summary>有効な片道遅延のうち大きい方 (ms)。どちらも無効なら -1。</summary>
    private static int WorstLatency(double txMs, double rxMs)
    {
        // Starting at -1 lets negative or non-finite inputs drop out without a separate flag.
        double worst = -1d;
        if (double.IsFinite(txMs) && txMs >= 0d)
            worst = txMs;
        if (double.IsFinite(rxMs) && rxMs >= 0d && rxMs > worst)
            worst = rxMs;
        if (worst < 0d)
            return -1;
        // The value is capped at 100000 ms before the int cast, and rounding can push 79.6 ms up
        // to 80, which already counts as Lag.
        return (int)Math.Round(Math.Min(worst, 100000d));
    }

    /// <summary>
    /// Rates are clamped to 0..1 and scaled to tenths of a percent, so 1000 means 100%; for
    /// example, 0.0234 gives 23, or 2.3%.
    /// </summary>
    private static int Tenths(double rate)
        => (int)Math.Round(Math.Clamp(rate, 0d, 1d) * 1000d, MidpointRounding.AwayFromZero);

    /// <summary>1% 以上は整数、それ未満は小数 1 桁で出す。</summary>
    public static string FormatPercent(int tenths)
    {
        // From 10 tenths up, the value is rounded to a whole percent with midpoint away from zero,
        // so 23 gives "2%" and 25 gives "3%"; below that, 7 gives "0.7%" and 0 gives "0.0%".
        if (tenths >= 10)
            return ((int)Math.Round(tenths / 10d, MidpointRounding.AwayFromZero)).ToString(CultureInfo.InvariantCulture) + "%";
        return (tenths / 10d).ToString("0.0", CultureInfo.InvariantCulture) + "%";
    }

    /// <summary>欄に出す本文。アイコンの分を除いた幅に収まる表記を選ぶ。</summary>
    public static string ChooseText(in Status s, double widthPx = StatusWidthPx)
    {
        // Each flagged direction reserves one icon, so with both flagged the default 120 px leaves
        // 94 px.
        double budget = widthPx - IconWidthPx * ((s.Tx ? 1 : 0) + (s.Rx ? 1 : 0));
        switch (s.Kind)
        {
            case Kind.Waiting:
                return "計測待ち";
            case Kind.Ok:
                return "通信良好";
            case Kind.Lag:
                return "遅延が大きい";
            case Kind.NotArrived:
                // For example, "届かず 12%" estimates 3 + 0.3 + 2×0.62 + 0.85 = 5.39 em, or about 59
                // px at 11 px, so the percentage is kept.
                return Fit(budget, "届かず " + FormatPercent(WorstNotArrived(in s)), "届かず", null);
            case Kind.Late:
                return Fit(budget, "間に合わず " + FormatPercent(WorstLate(in s)), "間に合わず", null);
            default:
                // The enum order of the tiers decides which rate is named, and a tie goes to
                // not-arrived.
                string worst = MaxTier(s.TxLateTier, s.RxLateTier) > MaxTier(s.TxNotArrivedTier, s.RxNotArrivedTier)
                    ? "間に合わず " + FormatPercent(WorstLate(in s))
                    : "届かず " + FormatPercent(WorstNotArrived(in s));
                // The full label is 9 full-width characters, about 99 px, so it fits with one icon
                // (107 px) but not with two (94 px). In that case it falls back to the worst item
                // plus " ほか", or the worst item alone if that is still too wide.
                return Fit(budget, "届かず・間に合わず", worst + " ほか", worst);
        }
    }

    /// <summary>
    /// With a null shortest, shorter is returned even when it too exceeds the budget.
    /// </summary>
    private static string Fit(double budget, string full, string shorter, string? shortest)
    {
        if (EstimateWidth(full) <= budget)
            return full;
        if (shortest == null || EstimateWidth(shorter) <= budget)
            return shorter;
        return shortest;
    }

    private static int WorstNotArrived(in Status s)
        => Math.Max(s.TxNotArrivedTenths, s.RxNotArrivedTenths);

    private static int WorstLate(in Status s)
        => Math.Max(s.TxLateTenths, s.RxLateTenths);

    private static MemberNetQualityPolicy.Tier MaxTier(MemberNetQualityPolicy.Tier a, MemberNetQualityPolicy.Tier b)
        => a > b ? a : b;

    /// <summary>文字種ごとのおおよその幅から、文言の表示幅 (px) を見積もる。</summary>
    public static double EstimateWidth(string text, double fontPx = 11d)
    {
        // Width is counted in em and scaled by the font size. A space counts 0.3, '%' counts 0.85,
        // any other character below U+2000 counts 0.62, and kana, kanji and other wide characters
        // count a full em.
        double em = 0d;
        foreach (char c in text)
        {
            if (c == ' ')
                em += 0.3;
            else if (c == '%')
                em += 0.85;
            else if (c < '\u2000')
                em += 0.62;
            else
                em += 1d;
        }
        return em * fontPx;
    }

    /// <summary>詳細の見出し。</summary>
    public static string HeadText(in Status s)
    {
        // Unlike ChooseText, no width fitting is done; Both shows no percentage and Lag shows the
        // stored latency.
        string text = s.Kind switch
        {
            Kind.Waiting => "計測待ち",
            Kind.Ok => "通信良好",
            Kind.Lag => "遅延が大きい (片道 " + s.LatencyMs.ToString(CultureInfo.InvariantCulture) + " ms)",
            Kind.NotArrived => "届かず " + FormatPercent(WorstNotArrived(in s)),
            Kind.Late => "間に合わず " + FormatPercent(WorstLate(in s)),
            _ => "届かず・間に合わず",
        };
        return "状態：" + text;
    }

    /// <summary>見出しの下に添える一言。</summary>
    public static string HeadNote(in Status s)
        => s.Kind switch
        {
            Kind.Waiting => "相手との品質の数がまだそろっていません",
            Kind.Lag => "音は欠けずに届いていますが、合奏ではずれを感じやすい長さです",
            _ => "",
        };

    /// <summary>送 (<paramref name="send"/> が true) または受の、困っている内容と対処。</summary>
    public static string DirectionDetail(in Status s, bool send)
    {
        // Only the tiers of the chosen direction are read, and an unflagged direction yields an
        // empty string.
        var notArrivedTier = send ? s.TxNotArrivedTier : s.RxNotArrivedTier;
        var lateTier = send ? s.TxLateTier : s.RxLateTier;
        var none = MemberNetQualityPolicy.Tier.None;
        if (notArrivedTier == none && lateTier == none)
            return "";

        string notArrived = notArrivedTier == none
            ? ""
            : "届かず " + FormatPercent(send ? s.TxNotArrivedTenths : s.RxNotArrivedTenths)
              + ": 回線で消えて届いていません。受信バッファを増やしても直りません。経路の切り替え (IPv4 / IPv6)・有線化・Wi-Fi の見直しが効きます"
              + (send && s.TxIncludesLate ? "。相手が古い版なので、遅れて届いた分もここに入っています" : "");
        // For send, the advice points at the other side's receive buffer; for receive, it points
        // at one's own.
        string late = lateTier == none
            ? ""
            : "間に合わず " + FormatPercent(send ? s.TxLateTenths : s.RxLateTenths)
              + ": 届いてはいますが、鳴らす時刻に間に合っていません。"
              + (send ? "相手の" : "自分の") + "受信バッファを増やすと減ります";

        // The newline is added only when both parts are present, so a single part never gets a
        // stray separator.
        if (notArrived.Length > 0 && late.Length > 0)
            return notArrived + "\n" + late;
        return notArrived + late;
    }

    /// <summary>
    /// A negative value prints as a dash instead of a number, and the same holds for the two
    /// round-trip lines below.
    /// </summary>
    public static string LatencyLine(bool send, int latencyMs)
        => (send ? "送信 (自分 → 相手) 片道 " : "受信 (相手 → 自分) 片道 ")
           + (latencyMs >= 0 ? latencyMs.ToString(CultureInfo.InvariantCulture) + " ms" : "–")
           + (send ? " (回線 + 相手の受信バッファ)" : " (回線 + 自分の受信バッファ)");

    public static string AudioRttLine(int audioRttMs)
        => "往復 (実際の音声) " + (audioRttMs >= 0 ? audioRttMs.ToString(CultureInfo.InvariantCulture) + " ms" : "–");

    public static string RttLine(int pingMs)
        => "往復 (Ping・回線だけ) " + (pingMs >= 0 ? pingMs.ToString(CultureInfo.InvariantCulture) + " ms" : "–");

    /// <summary>欄一つ分の判定結果。割合は 0.1% 単位。</summary>
    public readonly record struct Status(
        Kind Kind,
        Tone Tone,
        bool Tx,
        bool Rx,
        int TxNotArrivedTenths,
        int TxLateTenths,
        int RxNotArrivedTenths,
        int RxLateTenths,
        bool TxIncludesLate,
        int LatencyMs,
        MemberNetQualityPolicy.Tier TxNotArrivedTier,
        MemberNetQualityPolicy.Tier TxLateTier,
        MemberNetQualityPolicy.Tier RxNotArrivedTier,
        MemberNetQualityPolicy.Tier RxLateTier);

    /// <summary>欄の状態。</summary>
    public enum Kind : byte { Waiting = 0, Ok = 1, Lag = 2, NotArrived = 3, Late = 4, Both = 5 }

    /// <summary>欄の色の段階。</summary>
    public enum Tone : byte { Normal = 0, Caution = 1, Warning = 2, Danger = 3 }
}
