/*
 * Decides whether to offer switching the receive buffer to an automatic mode, and builds the
 * notice text for that offer. BufferAutoPeerState unpacks a fixed array of 26 doubles into typed
 * fields, and rejects the array when it is too short, its first value is zero, or its sample rate
 * is not positive. BufferAutoNoticeWatch accumulates how long peers have been present and the
 * largest need estimate seen; Inputs has matching PeerPresentSec and WorstNeedMs fields. Evaluate
 * returns the first blocking reason, or Show, and DescribeOffer and DescribeApplied produce the
 * title and message.
 */
using System;
using System.Globalization;

namespace PribeZa;

public readonly struct BufferAutoPeerState
{
    public const int NativeValueCount = 26;

    public bool Mode { get; init; }

    public bool Active { get; init; }

    public int ExtraMs { get; init; }

    public bool HoldShrink { get; init; }

    public int EffectiveTargetFrames { get; init; }

    public int FloorFrames { get; init; }

    public int CeilingFrames { get; init; }

    public int KeepFrames { get; init; }

    public double PeriodPlcShare { get; init; }

    public double PeriodHoldShare { get; init; }

    public int PeriodUnrepairedFrames { get; init; }

    public double PeriodUnderrunPerSec { get; init; }

    public double AllowedUnderrunPerSec { get; init; }

    public double HoldShareGrow { get; init; }

    public double PlcShareGrow { get; init; }

    public int Reason { get; init; }

    public bool Settled { get; init; }

    public int SampleRate { get; init; }

    public long PeriodsJudged { get; init; }

    public long TotalHoldFrames { get; init; }

    public long TotalPlcFrames { get; init; }

    public long TotalUnrepairedFrames { get; init; }

    public long TotalPlayedFrames { get; init; }

    public long TotalUnderrunEvents { get; init; }

    public int PacketFrames { get; init; }

    /// <summary>
    /// Converts frames to milliseconds at SampleRate, e.g. 480 frames at 48000 Hz gives 10 ms; a
    /// default struct has SampleRate 0 and gets 0 instead of a division by zero.
    /// </summary>
    public double FramesToMs(double frames)
    {
        if (SampleRate <= 0) return 0;
        return frames * 1000.0 / SampleRate;
    }

    /// <summary>
    /// Reads values by fixed index: v[0] is a presence flag, v[18] the sample rate, and elements
    /// past index 25 are ignored. When it returns false, state stays default.
    /// </summary>
    public static bool TryFromNative(ReadOnlySpan<double> v, out BufferAutoPeerState state)
    {
        state = default;
        if (v.Length < NativeValueCount) return false;
        if (v[0] == 0) return false;
        int sampleRate = ToInt(v[18]);
        if (sampleRate <= 0) return false;
        state = new BufferAutoPeerState
        {
            Mode = v[1] != 0,
            Active = v[2] != 0,
            ExtraMs = ToInt(v[3]),
            HoldShrink = v[4] != 0,
            EffectiveTargetFrames = ToInt(v[5]),
            FloorFrames = ToInt(v[6]),
            CeilingFrames = ToInt(v[7]),
            KeepFrames = ToInt(v[8]),
            PeriodPlcShare = Finite(v[9]),
            PeriodHoldShare = Finite(v[10]),
            PeriodUnrepairedFrames = ToInt(v[11]),
            PeriodUnderrunPerSec = Finite(v[12]),
            AllowedUnderrunPerSec = Finite(v[13]),
            HoldShareGrow = Finite(v[14]),
            PlcShareGrow = Finite(v[15]),
            Reason = ToInt(v[16]),
            Settled = v[17] != 0,
            SampleRate = sampleRate,
            PeriodsJudged = ToLong(v[19]),
            TotalHoldFrames = ToLong(v[20]),
            TotalPlcFrames = ToLong(v[21]),
            TotalUnrepairedFrames = ToLong(v[22]),
            TotalPlayedFrames = ToLong(v[23]),
            TotalUnderrunEvents = ToLong(v[24]),
            PacketFrames = ToInt(v[25]),
        };
        return true;
    }

    /// <summary>
    /// Maps NaN and infinities to 0 so the share and rate fields never hold them.
    /// </summary>
    private static double Finite(double x) => double.IsFinite(x) ? x : 0;

    private static int ToInt(double x)
    {
        if (!double.IsFinite(x)) return 0;
        // Math.Round rounds half to even (2.5 gives 2), and the clamp keeps the cast from
        // overflowing.
        return (int)Math.Clamp(Math.Round(x), int.MinValue, int.MaxValue);
    }

    private static long ToLong(double x)
    {
        if (!double.IsFinite(x)) return 0;
        // ±9e18 lies inside the long range (about ±9.22e18), so the cast cannot overflow.
        return (long)Math.Clamp(Math.Round(x), -9e18, 9e18);
    }
}

public static class BufferAutoNoticePolicy
{

    public const double MinSettingMs = 15;

    public const double PeerPresentSec = 600;

    public const double MinSavingMs = 8;

    public const int SnoozeDays = 30;

    /// <summary>
    /// Needs at least 15 ms, then resolved name A or B, or Custom with no raw name; e.g. 12 ms on A
    /// gives false. The negated comparison also rejects NaN.
    /// </summary>
    public static bool IsTargetSetting(string resolvedName, string rawName, double settingMs)
    {
        if (!(settingMs >= MinSettingMs)) return false;
        if (resolvedName == "A" || resolvedName == "B") return true;
        return string.IsNullOrEmpty(rawName) && resolvedName == "Custom";
    }

    public static Verdict Evaluate(in Inputs i)
    {
        // With setting 30 and need 12, saving is 18; with no finite estimate it is NaN.
        double saving = double.IsFinite(i.WorstNeedMs) ? i.SettingMs - i.WorstNeedMs : double.NaN;
        double settingMs = i.SettingMs;
        double need = i.WorstNeedMs;
        // Every verdict carries the same setting, need and saving regardless of reason; Show is
        // true only for Reason.Show.
        Verdict V(Reason r) => new(r == Reason.Show, r, settingMs, need, saving);

        // The checks run in a fixed order and the first match wins, so reordering them changes
        // which reason is reported.
        if (i.AppliedThisEntry) return V(Reason.Applied);
        if (!i.TargetSetting) return V(Reason.NotTargetPreset);
        if (i.Never) return V(Reason.Never);
        if (i.NowUtc < i.SnoozeUntilUtc) return V(Reason.Snoozed);
        if (i.DismissedThisEntry) return V(Reason.Dismissed);
        if (i.PeerPresentSec < PeerPresentSec) return V(Reason.WaitingPeers);
        // A need of zero or less counts as no estimate, like a non-finite one.
        if (!double.IsFinite(i.WorstNeedMs) || i.WorstNeedMs <= 0) return V(Reason.NoEstimate);
        // Setting 20 and need 14 give a saving of 6, below 8, so NotEnoughSaving.
        if (!(saving >= MinSavingMs)) return V(Reason.NotEnoughSaving);
        if (i.BgmPlaying) return V(Reason.Bgm);
        if (i.Recording) return V(Reason.Recording);
        return V(Reason.Show);
    }

    /// <summary>
    /// Produces stable lowercase ids; any value outside the enum maps to "unknown".
    /// </summary>
    public static string ReasonId(Reason r) => r switch
    {
        Reason.Show => "show",
        Reason.NotTargetPreset => "not_target_preset",
        Reason.Never => "never",
        Reason.Snoozed => "snoozed",
        Reason.Dismissed => "dismissed",
        Reason.Applied => "applied",
        Reason.WaitingPeers => "waiting_peers",
        Reason.NoEstimate => "no_estimate",
        Reason.NotEnoughSaving => "not_enough_saving",
        Reason.Bgm => "bgm",
        Reason.Recording => "recording",
        _ => "unknown",
    };

    public static Notice DescribeOffer(double settingMs, double worstNeedMs, int extraMs)
    {
        // Rounds the need up with a minimum of 1, e.g. 11.2 becomes 12.
        int needMs = (int)Math.Max(1, Math.Ceiling(worstNeedMs));
        // Subtracts whatever ClampExtraMs returns and rounds down: setting 30, need 11.2 and a
        // clamped extra of 3 give floor(15.8) = 15.
        int saveMs = (int)Math.Floor(settingMs - worstNeedMs - BufferAutoPolicy.ClampExtraMs(extraMs));

        // A saving below 2 ms uses wording without a number.
        string saveSentence = saveMs >= 2
            ? $"「オート」にすると、相手の声が {saveMs} ms ほど早く聞こえます（足りない相手には自動で増やします）。"
            : "「オート」にすると、相手の声が少し早く聞こえます（足りない相手には自動で増やします）。";

        return new Notice(
            "受信バッファに余裕があります",
            $"いまの設定は {FormatMs(settingMs)} ms ですが、この部屋の相手の音は約 {needMs} ms で足りています。\n" + saveSentence);
    }

    public static Notice DescribeApplied()
    {
        return new Notice(
            "受信バッファを「オート」にしました",
            "プチプチが気になるときは、設定の「＋ 1 ms」で少しずつ戻せます。");
    }

    /// <summary>
    /// Names A to D are kept, Custom gets its localized label, and any other name gets a generic
    /// label before the formatted milliseconds.
    /// </summary>
    public static string BackupLabel(string presetName, double bufferMs)
    {
        string name = presetName is "A" or "B" or "C" or "D"
            ? presetName
            : (presetName == "Custom" ? "カスタム" : "前の設定");
        return name + "・" + FormatMs(bufferMs) + " ms";
    }

    private static string FormatMs(double ms)
    {
        // Within 0.05 of a whole number prints as an integer (12.96 gives "13"); otherwise one
        // decimal (12.4 gives "12.4").
        bool whole = Math.Abs(ms - Math.Round(ms)) < 0.05;
        return whole
            ? Math.Round(ms).ToString("0", CultureInfo.InvariantCulture)
            : ms.ToString("0.#", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A default SnoozeUntilUtc is DateTime.MinValue, which NowUtc is never below, so it never
    /// snoozes.
    /// </summary>
    public readonly record struct Inputs(
        bool TargetSetting,
        double SettingMs,
        bool Never,
        DateTime SnoozeUntilUtc,
        DateTime NowUtc,
        bool DismissedThisEntry,
        bool AppliedThisEntry,
        double PeerPresentSec,
        double WorstNeedMs,
        bool BgmPlaying,
        bool BroadcastOut,
        bool Recording);

    public readonly record struct Verdict(bool Show, Reason Reason, double SettingMs, double WorstNeedMs, double SavingMs);

    public readonly record struct Notice(string Title, string Message);

    public enum Reason
    {
        Show,
        NotTargetPreset,
        Never,
        Snoozed,
        Dismissed,
        Applied,
        WaitingPeers,
        NoEstimate,
        NotEnoughSaving,
        Bgm,
        Recording,
    }
}

/// <summary>
/// Any tick without peers clears the timer and the worst estimate, so the 600 s wait in Evaluate
/// starts over.
/// </summary>
public sealed class BufferAutoNoticeWatch
{
    public double PeerPresentSec { get; private set; }

    public int EstimateSamples { get; private set; }

    public void Reset()
    {
        PeerPresentSec = 0;
        WorstNeedMs = double.NaN;
        EstimateSamples = 0;
    }

    public void Tick(double dtSec, bool hasPeers)
    {
        if (!hasPeers)
        {
            Reset();
            return;
        }

        if (double.IsFinite(dtSec) && dtSec > 0)
        {
            // Each tick adds at most 10 s, so a 45 s stall counts as 10.
            PeerPresentSec += Math.Min(dtSec, 10);
        }
    }

    public void Add(double need05Ms)
    {
        // Only positive finite estimates count toward EstimateSamples, and the largest one is
        // kept.
        if (!double.IsFinite(need05Ms) || need05Ms <= 0) return;
        EstimateSamples++;
        if (double.IsNaN(WorstNeedMs) || need05Ms > WorstNeedMs) WorstNeedMs = need05Ms;
    }

    /// <summary>
    /// Stays NaN until the first accepted sample, which Evaluate treats as NoEstimate.
    /// </summary>
    public double WorstNeedMs { get; private set; } = double.NaN;
}
