/*
 * Plans settings for a voice processing chain from a recording made in steps: silence, optional
 * settle, speech and singing. The chain covers mic volume, noise suppressor, high-pass and
 * four-band EQ, enhancer, de-esser, compressor, limiter and gate, and each stage gets a reason.
 * CheckStep accepts or rejects one step as it is recorded. Plan measures noise floors and voiced
 * loudness, sets the mic gain and fits the EQ to a style curve. It then runs PlanStages twice,
 * rendering a prepared tap buffer (Signal) through the strip to search thresholds and verify the
 * result. The first pass leaves the gate off, and its output noise decides the suppressor; the
 * buffer may then be rebuilt before the second pass. Evaluate re-measures given values with the
 * same Signal.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PribeZa;

/// <summary>
/// All members are static and keep no state between calls; each Plan call builds its own Signal,
/// masks and result.
/// </summary>
public static class MicAutoSetupPlanner
{
    /// <summary>
    /// Level that noise in the silent stretch should reach at the strip output. The suppressor
    /// ladder measures its excess over this value, and the gate stays off while the output noise is
    /// at most this value or at most 3 dB above it.
    /// </summary>
    public const double OutputNoiseTargetDb = -72.0;
    /// <summary>
    /// Used three ways by the gate: added above the noise peak to get the threshold, taken off the
    /// softest voiced peaks to get a ceiling, and added to the range.
    /// </summary>
    public const double GateMarginDb = 3.0;

    /// <summary>
    /// Median short-term voiced level that the compressor makeup aims for; Natural and any value
    /// not listed fall to −22.
    /// </summary>
    public static double TargetL50(MicAutoSetupStyle style) => style switch
    {
        MicAutoSetupStyle.Clear => -20.0,
        MicAutoSetupStyle.Broadcast => -18.0,
        _ => -22.0,
    };

    /// <summary>
    /// Average gain reduction on voiced frames that the compressor threshold search aims for.
    /// </summary>
    public static double TargetCompGrDb(MicAutoSetupStyle style) => style switch
    {
        MicAutoSetupStyle.Clear => 3.5,
        MicAutoSetupStyle.Broadcast => 4.5,
        _ => 2.5,
    };

    /// <summary>
    /// The de-esser engages only when sibilant level minus the voiced median exceeds this;
    /// Natural's higher −4 lets fewer recordings trigger it.
    /// </summary>
    private static double SibilanceThreshold(MicAutoSetupStyle style)
        => style == MicAutoSetupStyle.Natural ? -4.0 : -6.0;

    // Target spectrum per third-octave band: the long-term speech average, with presence
    // lifted and low mids lowered for every style except "Natural".
    public static double[] TargetCurve(MicAutoSetupStyle style)
    {
        // Looks up an exact match in ThirdOctaveCenters; a frequency not in that table leaves the
        // curve unchanged, with no error.
        static void AddAt(double[] c, double hz, double db)
        {
            int i = Array.IndexOf(MicAutoSetupDsp.ThirdOctaveCenters, hz);
            if (i >= 0) c[i] += db;
        }

        // Cloned so the shared Ltass table is never edited. Plan indexes this curve in step with
        // its third-octave analysis, so its length must match ThirdOctaveCenters.
        var curve = (double[])Ltass.Clone();
        if (style == MicAutoSetupStyle.Natural) return curve;
        // Example for Clear: the 315 Hz band drops 2 dB below the speech average and the 3150 Hz
        // band rises 2 dB.
        AddAt(curve, 250, -1);
        AddAt(curve, 315, -2);
        AddAt(curve, 400, -2);
        AddAt(curve, 500, -1);
        AddAt(curve, 2000, 1);
        AddAt(curve, 2500, 2);
        AddAt(curve, 3150, 2);
        AddAt(curve, 4000, 2);
        AddAt(curve, 5000, 1);
        // Broadcast adds air at 6.3–10 kHz on top of the same low-mid cut and presence lift that
        // Clear gets.
        if (style == MicAutoSetupStyle.Broadcast)
        {
            AddAt(curve, 6300, 1);
            AddAt(curve, 8000, 1.5);
            AddAt(curve, 10000, 1.5);
        }
        return curve;
    }

    // ---- step
    public sealed record StepCheck(
        MicAutoSetupStepIssue Issue,
        double VoicedSec,
        double P95Db,
        int ClipRuns,
        double FloorDb);

    /// <summary>
    /// Checks one recorded step. Silence and Settle measure their own floor, since nothing earlier
    /// exists to compare with. Speech and Sing judge voicing against silenceFloorTapDb, which the
    /// caller takes from the silence step's FloorDb. Sing is also compared with speechP95Db.
    /// Clipping on the dry signal outranks every other issue.
    /// </summary>
    public static StepCheck CheckStep(MicAutoSetupStep step,
        float[] dry, int dryFrames, float[] tap, int tapFrames,
        int channels, int sampleRate, double silenceFloorTapDb, double speechP95Db)
    {
        // Channel counts of zero or less are treated as mono so the mixers always have at least
        // one channel.
        channels = Math.Max(1, channels);
        // Runs of samples at or above 32700 on the 16-bit scale (full scale 32767) count as
        // clipping; the dry capture is used so that later processing cannot hide it.
        int clipDry = MicAutoSetupDsp.CountClipRuns(dry, dryFrames, channels, 32700f, 3);

        if (step == MicAutoSetupStep.Silence || step == MicAutoSetupStep.Settle)
        {
            double[] rms = MicAutoSetupDsp.FrameRmsDb(MicAutoSetupDsp.Mono(dry, dryFrames, channels), sampleRate);
            // The floor is the 20th percentile of this step's own frame levels, so brief sounds do
            // not raise it.
            double floor = MicAutoSetupDsp.Percentile(rms, 20);
            bool[] voiced = MicAutoSetupDsp.VoicedMask(rms, floor, 12.0, 5);
            // Each voiced frame counts as 10 ms, so 50 voiced frames give 0.5 s, the point where
            // VoiceInSilence starts.
            double voicedSec = MicAutoSetupDsp.Count(voiced) * 0.010;

            MicAutoSetupStepIssue issue = clipDry > 0
                ? MicAutoSetupStepIssue.Clipped
                : (voicedSec >= 0.500 ? MicAutoSetupStepIssue.VoiceInSilence
                    : MicAutoSetupStepIssue.None);
            // The tap floor of this step is returned as FloorDb, so the caller can pass it as
            // silenceFloorTapDb to the later steps.
            double[] tapFloorNorm = MicAutoSetupDsp.FrameRmsDb(
                MicAutoSetupDsp.Mono(tap, tapFrames, channels), sampleRate);
            // Skips the first 30 % of frames; with 200 frames, the first 60 are ignored.
            double tapFloor = MicAutoSetupDsp.Median(SkipHead(tapFloorNorm, 0.3));
            return new StepCheck(issue, voicedSec, double.NaN, clipDry, tapFloor);
        }
        else
        {
            double[] tapRms = MicAutoSetupDsp.FrameRmsDb(MicAutoSetupDsp.Mono(tap, tapFrames, channels), sampleRate);
            bool[] voicedMask = MicAutoSetupDsp.VoicedMask(tapRms, silenceFloorTapDb, 12.0, 5);
            double voicedSec = MicAutoSetupDsp.Count(voicedMask) * 0.010;
            double[] stmsAll = MicAutoSetupDsp.ShortTermDb(tapRms, 40);
            // Only voiced frames enter the 95th percentile; with none, p95 comes back from
            // Percentile on an empty selection.
            double p95 = MicAutoSetupDsp.Percentile(MicAutoSetupDsp.Select(stmsAll, voicedMask), 95);

            MicAutoSetupStepIssue issue = MicAutoSetupStepIssue.None;
            // Order of checks: clipping, then too short (4 s for Speech, 8 s for the others), then
            // not louder. A NaN speechP95Db skips the last check. The negated comparison also
            // flags a NaN p95. Example: speech p95 −20 dB needs singing at −17 dB or above.
            if (clipDry > 0) issue = MicAutoSetupStepIssue.Clipped;
            else if (voicedSec < (step == MicAutoSetupStep.Speech ? 4.0 : 8.0))
                issue = MicAutoSetupStepIssue.TooShort;
            else if (step == MicAutoSetupStep.Sing && !double.IsNaN(speechP95Db)
                     && !(p95 >= speechP95Db + 3.0))
                issue = MicAutoSetupStepIssue.NotLouder;

            // Echoes the floor it was given instead of measuring one, since these steps contain
            // voice.
            return new StepCheck(issue, voicedSec, p95, clipDry, silenceFloorTapDb);
        }
    }

    /// <summary>
    /// Gives the user message for an issue; None and any other value give an empty string.
    /// </summary>
    public static string DescribeIssue(MicAutoSetupStepIssue issue) => issue switch
    {
        MicAutoSetupStepIssue.Clipped => "音が割れています。オーディオインターフェースの入力つまみ (GAIN) を少し下げて、もう一度測ってください",
        MicAutoSetupStepIssue.VoiceInSilence => "話し声や物音が入りました。もう一度、静かにしてください",
        MicAutoSetupStepIssue.TooShort => "声が短すぎます。もう一度お願いします",
        MicAutoSetupStepIssue.NotLouder => "もう少し大きく歌ってください (サビのつもりで)",
        _ => "",
    };

    /// <summary>
    /// Drops the first (int)(Length × fraction) values; with 9 values and 0.3, 2 are skipped. Empty
    /// input gives an empty list.
    /// </summary>
    private static IReadOnlyList<double> SkipHead(double[] values, double fraction)
    {
        int skip = (int)(values.Length * fraction);
        var list = new List<double>(Math.Max(0, values.Length - skip));
        for (int i = skip; i < values.Length; i++) list.Add(values[i]);
        return list;
    }

    // ---- メーター式 noise suppressor: 選択肢は OFF / Low(弱) / Med(中) / High(強) だけ ----
    //
    // Bands by the dry noise floor:
    //   • quieter than −70 dB  OFF;
    //   • −70〜−60 dB          Weak;
    //   • −60〜−50 dB          Medium;
    //   • −50 dB or more       Strong;
    //   • while the floor stays within 2 dB of the band of the current setting, it is kept.
    private static readonly (double Lo, double Hi, bool On, int Strength)[] NsBands =
    {
        (double.NegativeInfinity, -70.0, false, 1), // below −70: off
        (-70.0, -60.0, true, 0), // Weak
        (-60.0, -50.0, true, 1), // Medium
        (-50.0, double.PositiveInfinity, true, 2), // Strong
    };

    /// <summary>
    /// Picks suppressor state from the dry floor, with hysteresis. The first pass keeps the current
    /// state if it belongs to a band and the floor is within that band widened by 2 dB on each
    /// side. Otherwise the band containing the floor wins. Example: currently Weak, a floor of
    /// −58.5 dB stays Weak (limit −58); −57 dB moves to Medium. NaN keeps the current state.
    /// </summary>
    public static (bool On, int Strength) DecideNoiseSuppressor(double noiseFloorDryDb,
        bool currentEnabled, int currentStrength)
    {
        if (double.IsNaN(noiseFloorDryDb)) return (currentEnabled, currentStrength);
        foreach (var band in NsBands)
        {
            // The OFF row's strength is never compared, so any strength counts as the same state
            // when the suppressor is off.
            bool sameState = band.On == currentEnabled
                && (!band.On || band.Strength == currentStrength);
            bool nearBand = noiseFloorDryDb >= band.Lo - 2.0 && noiseFloorDryDb < band.Hi + 2.0;
            if (sameState && nearBand)
                return (currentEnabled, currentStrength); // 境界付近では触らない
        }
        foreach (var band in NsBands)
        {
            // Bands are half-open [Lo, Hi), so −60 exactly is Medium. Choosing OFF keeps the
            // caller's strength rather than the table's.
            if (noiseFloorDryDb >= band.Lo && noiseFloorDryDb < band.Hi)
                return (band.On, band.On ? band.Strength : currentStrength);
        }
        return (currentEnabled, currentStrength);
    }

    // Output-based equivalent: the same ladder judged by how far the noise of the silent
    // stretch after the compressor is over the −72 dB it must sit at. 2 dB of hysteresis.
    private static readonly (double Lo, double Hi, bool On, int Strength)[] NsExcessBands =
    {
        (double.NegativeInfinity, 0.0, false, 1),
        (0.0, 6.0, true, 0),
        (6.0, 11.0, true, 1),
        (11.0, double.PositiveInfinity, true, 2),
    };

    /// <summary>
    /// Same hysteresis ladder as DecideNoiseSuppressor, applied to the excess of output noise over
    /// OutputNoiseTargetDb. Example: output noise −63 dB gives excess 9, which falls in Medium
    /// (6–11) unless the current state is within 2 dB of its own band.
    /// </summary>
    public static (bool On, int Strength) DecideNoiseSuppressorAtOutput(double outputNoiseDb,
        bool currentEnabled, int currentStrength)
    {
        if (double.IsNaN(outputNoiseDb)) return (currentEnabled, currentStrength);
        double excess = outputNoiseDb - OutputNoiseTargetDb;
        foreach (var band in NsExcessBands)
        {
            bool sameState = band.On == currentEnabled
                && (!band.On || band.Strength == currentStrength);
            bool nearBand = excess >= band.Lo - 2.0 && excess < band.Hi + 2.0;
            if (sameState && nearBand)
                return (currentEnabled, currentStrength);
        }
        foreach (var band in NsExcessBands)
        {
            if (excess >= band.Lo && excess < band.Hi)
                return (band.On, band.On ? band.Strength : currentStrength);
        }
        return (currentEnabled, currentStrength);
    }

    /// <summary>
    /// Strength 0 or below reads as weak, 1 as medium and anything higher as strong; OFF ignores
    /// strength.
    /// </summary>
    private static string NsText(bool on, int strength)
        => on ? "ON (" + (strength <= 0 ? "弱" : strength == 1 ? "中" : "強") + ")" : "OFF";

    // ---- plan
    public static MicAutoSetupResult Plan(MicAutoSetupRecording rec, MicAutoSetupValues current,
        MicAutoSetupStyle style, MicAutoSetupNsRenderer? nsRenderer)
    {
        // Before and After come from separate Clone calls on current; every planning write below
        // goes to after.
        var result = new MicAutoSetupResult { Style = style, Before = current.Clone() };
        var after = current.Clone();
        result.After = after;

        var m = result.Metrics;
        var reasons = new Dictionary<MicAutoSetupStage, string>();

        // Settings derived from the recording. sig and fullMask are declared up front because the
        // local functions below capture them and the suppressor step may replace them.
        int sr = rec.SampleRate;
        int ch = Math.Max(1, rec.Channels);
        int block = Math.Max(1, rec.BlockFrames);
        int frameLen = MicAutoSetupDsp.FrameLength(sr);
        Signal sig;
        bool[] fullMask;

        // Silence, Speech and Sing are required; Settle is optional throughout.
        if (!rec.Has(MicAutoSetupStep.Silence) || !rec.Has(MicAutoSetupStep.Speech) || !rec.Has(MicAutoSetupStep.Sing))
            return Abort(result, "録った音が足りません。もう一度測ってください");

        // guards over the whole recording
        int clipRuns = 0;
        // Any clip run in any of the three dry steps aborts the whole plan with the clipping
        // message.
        foreach (var st in new[] { MicAutoSetupStep.Silence, MicAutoSetupStep.Speech, MicAutoSetupStep.Sing })
            clipRuns += MicAutoSetupDsp.CountClipRuns(rec.Dry[(int)st], rec.DryFrames[(int)st], ch, 32700f, 3);
        if (clipRuns > 0) return Abort(result, DescribeIssue(MicAutoSetupStepIssue.Clipped));

        // Tap noise and the settle section come from Settle when it was recorded, otherwise from
        // Silence.
        var configStep = rec.Has(MicAutoSetupStep.Settle) ? MicAutoSetupStep.Settle : MicAutoSetupStep.Silence;

        // ---------------- 1. measure the noise floor ----------------
        float[] dSil = Mono(rec.Dry, rec.DryFrames, MicAutoSetupStep.Silence, ch, frameLen);
        // The Mono helper trims each section to whole analysis frames, so frame indices stay
        // aligned once the sections are joined in Signal.
        float[] dV = Mono(rec.Dry, rec.DryFrames, MicAutoSetupStep.Speech, ch, frameLen);
        float[] dG = Mono(rec.Dry, rec.DryFrames, MicAutoSetupStep.Sing, ch, frameLen);
        float[] tSil = Mono(rec.Tap, rec.TapFrames, configStep, ch, frameLen);
        float[] tV = Mono(rec.Tap, rec.TapFrames, MicAutoSetupStep.Speech, ch, frameLen);
        float[] tG = Mono(rec.Tap, rec.TapFrames, MicAutoSetupStep.Sing, ch, frameLen);

        double[] dSilRms = MicAutoSetupDsp.FrameRmsDb(dSil, sr);
        // The dry floor is the median over the whole silence step, while the tap floor skips the
        // first 30 %, as CheckStep does.
        double noiseDryDb = MicAutoSetupDsp.Median(dSilRms);
        double noiseTapDb = MicAutoSetupDsp.Median(SkipHead(MicAutoSetupDsp.FrameRmsDb(tSil, sr), 0.3));
        m.NoiseFloorDryDb = noiseDryDb;
        m.NoiseFloorTapDb = noiseTapDb;

        double[] tVRms = MicAutoSetupDsp.FrameRmsDb(tV, sr);
        double[] tGRms = MicAutoSetupDsp.FrameRmsDb(tG, sr);
        // Speech and singing are both judged voiced against the tap floor, so the masks fit the
        // tap sections that Signal uses.
        bool[] maskV = MicAutoSetupDsp.VoicedMask(tVRms, noiseTapDb, 12.0, 5);
        bool[] maskG = MicAutoSetupDsp.VoicedMask(tGRms, noiseTapDb, 12.0, 5);
        m.SpeechVoicedSec = MicAutoSetupDsp.Count(maskV) * 0.010;
        m.SingVoicedSec = MicAutoSetupDsp.Count(maskG) * 0.010;

        // Pools voiced short-term levels from speech and singing; fewer than 100 values (1 s at 10
        // ms per frame) aborts the plan.
        var stVoiced = MicAutoSetupDsp.Select(MicAutoSetupDsp.ShortTermDb(tVRms, 40), maskV);
        stVoiced.AddRange(MicAutoSetupDsp.Select(MicAutoSetupDsp.ShortTermDb(tGRms, 40), maskG));
        if (stVoiced.Count < 100)
            return Abort(result, "声がほとんど録れていません。マイクが選ばれているか確かめて、もう一度測ってください");
        double l10 = MicAutoSetupDsp.Percentile(stVoiced, 10);
        double l95 = MicAutoSetupDsp.Percentile(stVoiced, 95);

        // two channels → compare them on the voiced speech frames
        if (ch >= 2)
        {
            // With two or more channels, channels 0 and 1 of the speech tap are compared on voiced
            // speech frames. A median gap over 6 dB only adds a warning; planning continues on the
            // mono mix.
            double[] ch0 = MicAutoSetupDsp.FrameRmsDb(MicAutoSetupDsp.Channel(rec.Tap[(int)MicAutoSetupStep.Speech], rec.TapFrames[(int)MicAutoSetupStep.Speech], ch, 0), sr);
            double[] ch1 = MicAutoSetupDsp.FrameRmsDb(MicAutoSetupDsp.Channel(rec.Tap[(int)MicAutoSetupStep.Speech], rec.TapFrames[(int)MicAutoSetupStep.Speech], ch, 1), sr);
            double m0 = MicAutoSetupDsp.Median(MicAutoSetupDsp.Select(ch0, maskV));
            double m1 = MicAutoSetupDsp.Median(MicAutoSetupDsp.Select(ch1, maskV));
            if (Math.Abs(m0 - m1) > 6.0)
                result.Warnings.Add("2 本のマイクの大きさがかなり違います。声のマイクが 1 本のときを想定して決めています");
        }

        // ---------------- 2. mic volume from the loudest voiced passages ----------------
        // When the loudest measured sound was not loud (below −36 dBFS), raise the mic volume.
        double vDb = 0.0;
        // Boost raises the loud passages (L95) toward −24 dB, capped at 12 dB. Example: L95 −42
        // gives 18, capped to 12; L95 −40 gives +16 → 12; L95 −30 gives no boost. With no boost
        // vDb stays 0, which resets mic volume to unity.
        if (l95 < -36.0)
        {
            vDb = Math.Round(Math.Min(12.0, -24.0 - l95), 1);
            reasons[MicAutoSetupStage.MicVolume] =
                $"声が小さい (大きい所で {l95:0} dB) ので、マイク音量で {vDb:+0.0} dB 持ち上げました。雑音も一緒に大きくなるので、できればオーディオインターフェースの GAIN を上げてください";
            result.Warnings.Add("声が小さいので持ち上げました。できればオーディオインターフェースの GAIN を上げてください");
        }
        else
        {
            // The wording depends only on whether the current volume already differs from unity by
            // more than 0.01.
            reasons[MicAutoSetupStage.MicVolume] = Math.Abs(current.micVolume - 1f) > 0.01f
                ? "声の大きさは足りているので、マイク音量は 0 dB にそろえ、大きさはコンプで合わせます"
                : "声の大きさは足りています";
        }
        // Converts dB to a linear factor: 12 dB gives about 3.98, 0 dB gives exactly 1.
        after.micVolume = (float)Math.Pow(10.0, vDb / 20.0);
        float micVolume = after.micVolume;

        // Level metrics are shifted as if the new mic volume had been in place; the range L95 −
        // L10 is unaffected by that shift.
        m.L10 = l10 + vDb;
        m.L50 = MicAutoSetupDsp.Percentile(stVoiced, 50) + vDb;
        m.L95 = l95 + vDb;
        m.DynamicRangeDb = l95 - l10;

        // ---------------- 3. suppressor state the tap was recorded with ----------------
        bool ns;
        int nsStrength;
        // State of the suppressor while the tap was recorded; when unknown, it is assumed to be
        // what the dry-floor ladder would pick. It later decides whether the tap signal must be
        // rebuilt.
        if (rec.TapNsKnown)
        {
            ns = rec.TapNsEnabled;
            nsStrength = rec.TapNsStrength;
        }
        else
        {
            (ns, nsStrength) = DecideNoiseSuppressor(noiseDryDb, current.nsEnabled, current.nsStrength);
        }
        // Short bursts above the dry floor in the silence step are counted; 5 or more add a
        // warning that the suppressor will not remove them.
        m.KeyClickRuns = MicAutoSetupDsp.ShortBurstCount(dSilRms, noiseDryDb, 10.0, 4);
        if (m.KeyClickRuns >= 5)
            result.Warnings.Add("キーボードの打鍵のような短い音が入っています。これはノイズ除去では消えません");

        // ---------------- signal with the mic volume applied ----------------
        sig = new Signal(sr, block, tSil, tV, tG, maskV, maskG, micVolume);
        var settle = sig.Settle;
        var speech = sig.Speech;
        var sing = sig.Sing;
        fullMask = sig.FullMask;
        var allVoicedFrames = MicAutoSetupDsp.Concat(speech, sing);
        // The joined mask follows the same speech-then-singing order as allVoicedFrames, so pitch
        // frames and mask entries line up.
        var allVoicedMask = new bool[maskV.Length + maskG.Length];
        Array.Copy(maskV, allVoicedMask, maskV.Length);
        Array.Copy(maskG, 0, allVoicedMask, maskV.Length, maskG.Length);

        const double F0PitchFloorHz = 60.0;
        // Pitch is searched between 60 and 1000 Hz on voiced frames; fewer than 30 estimates
        // leaves f0Low as NaN instead of a 5th percentile from too few points.
        var f0s = MicAutoSetupDsp.PitchTrack(allVoicedFrames, sr, allVoicedMask,
            F0PitchFloorHz, 1000.0);
        double f0Low = f0s.Count >= 30
            ? MicAutoSetupDsp.Percentile(f0s, 5)
            : double.NaN; // low 5 %
        m.F0LowHz = f0Low;

        double[] speechSpec = MicAutoSetupDsp.AverageSpectrum(speech, sr, maskV, out int speechFrames, 0);
        double[] settleSpec = MicAutoSetupDsp.AverageSpectrum(settle, sr, null, out int settleFrames, 0);
        // Rumble is the 20–60 Hz power of the settle section and voice is the 100–300 Hz power of
        // voiced speech. Rumble is prominent when within 20 dB of voice: with voice −40 and rumble
        // −55, −55 > −60, so it is prominent.
        double powRum = settleFrames > 0 ? MicAutoSetupDsp.BandPowerDb(settleSpec, sr, 20.0, 60.0) : double.NaN;
        double powVoice = speechFrames > 0 ? MicAutoSetupDsp.BandPowerDb(speechSpec, sr, 100.0, 300.0) : double.NaN;
        m.LowRumbleDb = powRum;
        m.VoiceLowBandDb = powVoice;
        bool rumbleProminent = !double.IsNaN(powRum) && !double.IsNaN(powVoice)
                               && (powRum > powVoice - 20.0);

        // Worked example: f0Low 110 gives 77 (inside 60–120). Rumble raises it to max(77, 88) =
        // 88, which rounds to 90. Without rumble it rounds to 75. With no pitch, 80 or 100.
        double hpf = double.IsNaN(f0Low) ? 80.0 : Math.Clamp(0.7 * f0Low, 60, 120);
        if (rumbleProminent)
            hpf = double.IsNaN(f0Low) ? 100.0 : Math.Min(120, Math.Max(hpf, 0.8 * f0Low));
        hpf = Math.Round(hpf / 5.0) * 5.0;

        var hpfReasonParts = new List<string>();
        hpfReasonParts.Add(double.IsNaN(f0Low)
            ? $"声の高さが取れなかったので、ローカットは {hpf:0} Hz にしました"
            : $"声のいちばん低い所が {f0Low:0} Hz なので、ローカットを {hpf:0} Hz に");
        if (rumbleProminent) hpfReasonParts.Add("低い『ゴロゴロ』が入っていたので高めにしています");
        string hpfReason = string.Join("。", hpfReasonParts);

        // Reset so that only the EQ branch below can turn the enhancer on.
        after.enhancerEnabled = false;

        // Under 3 voiced speech frames, the EQ is set flat with fixed band frequencies, and both
        // error metrics are NaN.
        if (speechFrames < 3)
        {
            reasons[MicAutoSetupStage.Eq] = hpfReason + "。話し声が短くて周波数のくせは測れなかったので、EQ は平らにしました";
            SetEq(after, hpf, new EqFit(new double[4], 150, 400, 1.0, 3000, 1.0, 6000, 0, 0, 0));
            m.SpectrumErrorBeforeDb = m.SpectrumErrorAfterDb = double.NaN;
        }
        else
        {
            // Third-octave levels are smoothed, and the planned high-pass response is added, so
            // the fit sees the spectrum as it will be after the low cut. Error = target −
            // measured, so positive values ask for boost.
            double[] avgDb = MicAutoSetupDsp.ThirdOctaveDb(speechSpec, sr);
            avgDb = Smooth(avgDb);
            var hpfEffect = BiquadCoeffs.HighPass(hpf, 0.70710678, sr);
            for (int i = 0; i < avgDb.Length; i++)
                avgDb[i] += hpfEffect.MagnitudeDb(MicAutoSetupDsp.ThirdOctaveCenters[i], sr);
            double[] target = TargetCurve(style);
            var error = new double[avgDb.Length];
            for (int i = 0; i < error.Length; i++) error[i] = target[i] - avgDb[i];
            var fit = FitEq(error, sr);
            m.SpectrumErrorBeforeDb = fit.ErrorBefore;
            m.SpectrumErrorAfterDb = fit.ErrorAfter;
            SetEq(after, hpf, fit);
            reasons[MicAutoSetupStage.Eq] = hpfReason + "。" + DescribeEqReason(fit);
            // The enhancer is used only outside Natural, and only when the bands from 4 kHz up
            // still sit more than 3 dB below target after the fitted EQ.
            if (style != MicAutoSetupStyle.Natural && fit.HighDeficit > 3.0)
            {
                after.enhancerEnabled = true;
                after.enhancerFreqHz = 3000;
                after.enhancerAmount = 0.15f;
                after.enhancerCharacter = 0.3f;
                reasons[MicAutoSetupStage.Enhancer] = $"EQ だけでは高い音が {fit.HighDeficit:0.0} dB 足りないので、エンハンサーで倍音を少し足しました";
            }
        }
        // Fills the enhancer reason in both the flat-EQ case and the case where the enhancer
        // stayed off.
        if (!reasons.ContainsKey(MicAutoSetupStage.Enhancer))
            reasons[MicAutoSetupStage.Enhancer] = style == MicAutoSetupStyle.Natural
                ? "「自然」では倍音を足しません"
                : "高い音は EQ で足りているので、エンハンサーは使いません";

        // ---------------- 4. output level target ----------------
        var verify = result.Verify;
        double targetL50 = TargetL50(style);
        verify.TargetL50Db = targetL50;

        // ---------------- 5. suppressor judged by the noise after the compressor ----------------
        PlanStages(false);
        // What the strip adds to the tap floor is added to the dry floor, to estimate output noise
        // with no suppressor. Example: tap −70 and output −55 give +15; dry −68 gives −53, which
        // is 19 dB over target, so Strong.
        double outputNoiseDelta = verify.OutputNoiseDb - noiseTapDb;
        double noiseWithoutNs = noiseDryDb + outputNoiseDelta;
        m.OutputNoiseWithoutNsDb = noiseWithoutNs;
        var (nsOn, nsLevel) = DecideNoiseSuppressorAtOutput(noiseWithoutNs, current.nsEnabled, current.nsStrength);
        string nsReason = !nsOn
            ? $"声の無い間の雑音はコンプの後でも {noiseWithoutNs:0} dB と小さいので、ノイズ除去は使いません"
            : $"コンプで小さい音を持ち上げると声の無い間の雑音が {noiseWithoutNs:0} dB になるので、ノイズ除去を {NsText(true, nsLevel)} にしました";
        if (nsOn && nsLevel >= 2)
            result.Warnings.Add("雑音が大きめです。できれば発生源 (PC のファンなど) から離してください");

        // The suppressor is weakened step by step while it takes too much off the voice.
        if (nsOn && nsRenderer != null)
        {
            // The renderer gets dry audio scaled from the 16-bit range to about ±1, while levels
            // are measured on the unscaled samples, so both sides stay on the same dB scale.
            float[] allIn = MicAutoSetupDsp.Scale(MicAutoSetupDsp.Concat(dSil, dV, dG), 1f / 32767f);
            double[] allRms = MicAutoSetupDsp.FrameRmsDb(MicAutoSetupDsp.Concat(dSil, dV, dG), sr);
            bool[] allMask = MicAutoSetupDsp.VoicedMask(allRms, noiseDryDb, 12.0, 5);
            // Frames of the silence section at the front are left out of the loss measurement.
            int settleCount = dSil.Length / frameLen;

            while (true)
            {
                // A fresh copy each round, since the renderer's output is read back from the same
                // array it was given.
                float[] renderedNoise = (float[])allIn.Clone();
                float reduction = MicAutoSetupValues.NsReductionDb(nsLevel);
                // A failed render flags the loss as unchecked and keeps the current level.
                if (!nsRenderer(renderedNoise, renderedNoise.Length, sr, reduction, block))
                {
                    result.NsLossUnchecked = true;
                    break;
                }

                double[] outRms = MicAutoSetupDsp.FrameRmsDb(MicAutoSetupDsp.Scale(renderedNoise, 32767f), sr);

                var losses = new List<double>();
                // Loss is the median drop on voiced frames at least 20 dB above the dry floor, so
                // quiet frames that the suppressor should lower do not count.
                for (int i = settleCount; i < Math.Min(allRms.Length, outRms.Length); i++)
                    if (allMask[i] && allRms[i] > noiseDryDb + 20.0)
                        losses.Add(allRms[i] - outRms[i]);
                double loss = losses.Count > 0 ? MicAutoSetupDsp.Median(losses) : 0.0;
                m.NsVoiceLossDb = loss;

                // Up to 0.5 dB of loss is accepted. Otherwise the level steps down and the render
                // repeats; at Weak the suppressor is turned off. Example: a 1.2 dB loss at Medium
                // steps down to Weak and retries.
                if (loss <= 0.5)
                    break;

                if (nsLevel <= 0)
                {
                    nsOn = false;
                    nsReason = $"ノイズ除去を掛けると声が {loss:0.0} dB 削れるので、使いません";
                    break;
                }

                nsLevel--;
                nsReason =
                    $"コンプの後の声の無い間の雑音が {noiseWithoutNs:0} dB になりますが、声が {loss:0.0} dB 削れたので、ノイズ除去を {NsText(true, nsLevel)} に弱めました";
            }
        }
        else if (nsOn)
        {
            result.NsLossUnchecked = true;
        }

        after.nsEnabled = nsOn;
        after.nsStrength = nsLevel;
        reasons[MicAutoSetupStage.NoiseSuppressor] = nsReason;

        // Rebuild the signal when the suppressor state differs from the one the tap was recorded with
        if (nsOn != ns || (nsOn && nsLevel != nsStrength))
        {
            // If the tap was suppressed, the dry sections are the clean starting point; if not,
            // the tap sections already are. The silence audio is placed first as a preroll so the
            // suppressor settles before the settle section.
            float[] preroll = ns ? dSil : Mono(rec.Tap, rec.TapFrames, MicAutoSetupStep.Silence, ch, frameLen);
            float[] settleIn = ns ? Mono(rec.Dry, rec.DryFrames, configStep, ch, frameLen) : tSil;
            float[] speechIn = ns ? dV : tV;
            float[] singIn = ns ? dG : tG;
            bool rendered = true;
            // When the new state is OFF, the unsuppressed sections are used directly, with no
            // render.
            if (nsOn)
            {
                float[] allIn = MicAutoSetupDsp.Scale(
                    MicAutoSetupDsp.Concat(preroll, settleIn, speechIn, singIn), 1f / 32767f);
                // A missing or failing renderer keeps the previous Signal and flags the loss as
                // unchecked.
                rendered = nsRenderer != null && nsRenderer(allIn, allIn.Length, sr,
                    MicAutoSetupValues.NsReductionDb(nsLevel), block);
                if (rendered)
                {
                    // Cuts the rendered buffer back into sections by their input lengths; the
                    // preroll part is dropped.
                    float[] outPcm = MicAutoSetupDsp.Scale(allIn, 32767f);
                    int n0 = preroll.Length;
                    int n1 = n0 + settleIn.Length;
                    int n2 = n1 + speechIn.Length;
                    settleIn = outPcm[n0..n1];
                    speechIn = outPcm[n1..n2];
                    singIn = outPcm[n2..];
                }
            }
            if (rendered)
            {
                // The speech and singing masks from the tap are reused; Signal trims them to the
                // new section lengths.
                sig = new Signal(sr, block, settleIn, speechIn, singIn, maskV, maskG, micVolume);
                fullMask = sig.FullMask;
            }
            else
            {
                result.NsLossUnchecked = true;
            }
        }

        // The second pass repeats every stage search on the final signal, then adds the gate and
        // the correction loop.
        PlanStages(true);
        if (verify.OutputNoiseDb > -50)
            result.Warnings.Add($"声の無い間の雑音が {verify.OutputNoiseDb:0} dB 残っています。相手に聞こえるかもしれません");

        // One change entry per stage; Changed comes from StageEquals and the reason defaults to
        // empty.
        foreach (var st in MicAutoSetupValues.AllStages)
        {
            result.Changes.Add(new MicAutoSetupChange
            {
                Stage = st,
                Changed = !MicAutoSetupValues.StageEquals(result.Before, after, st),
                BeforeText = Describe(result.Before, st),
                AfterText = Describe(after, st),
                Reason = reasons.TryGetValue(st, out var r) ? r : "",
            });
        }
        return result;

        // Renders through whichever Signal sig holds at call time, so calls after the rebuild use
        // the new buffer.
        float[] Render(MicAutoSetupValues x, bool gate = true,
            bool comp = true, bool limiter = true, bool deEsser = true, bool enhancer = true)
            => sig.Render(x, gate, comp, limiter, deEsser, enhancer);

        // Average gain reduction of the compressor on voiced frames.
        double EvaluateCompGR(double[] noComp, double[] compOut, double makeupDb)
        {
            double sum = 0; int nb = 0;
            for (int i = 0; i < fullMask.Length && i < compOut.Length; i++)
            {
                if (!fullMask[i]) continue;
                sum += Math.Max(0.0, noComp[i] + makeupDb - compOut[i]);
                nb++;
            }
            return nb > 0 ? sum / nb : 0.0;
        }

        // Set makeup so that the voiced L50 before the limiter lands on the style's target.
        void LevelCompressor(MicAutoSetupValues x)
        {
            // Makeup is zeroed while measuring, so the L50 reflects compression alone. The gap to
            // the target is then rounded to 0.5 dB and clamped to −12…18. Example: target −20,
            // measured −27.3 gives 7.3 → 7.5. A NaN measurement restores the saved makeup.
            float savedMakeup = x.compMakeupDb;
            x.compMakeupDb = 0;
            double l50NoMakeup = sig.VoicedL50(MicAutoSetupDsp.FrameRmsDb(
                Render(x, gate: true, comp: true, limiter: false, deEsser: true), sr));
            x.compMakeupDb = double.IsNaN(l50NoMakeup) ? savedMakeup
                : (float)Math.Clamp(Math.Round((TargetL50(style) - l50NoMakeup) * 2) / 2, -12.0, 18.0);
        }

        // De-esser, compressor, limiter and (when allowed) gate, followed by verification.
        void PlanStages(bool allowGate)
        {
            // Every pass starts with gate, de-esser, compressor and limiter off, fixed gate
            // timings and no failures, so each pass decides from the same starting point.
            verify.Failed.Clear();
            after.gateEnabled = false;
            after.deEsserEnabled = false;
            after.compEnabled = false;
            after.limiterEnabled = false;
            after.gateAttackMs = 2; after.gateHoldMs = 60; after.gateReleaseMs = 150; after.gateHysteresisDb = 3;

            // ---------------- 7. de-esser ----------------
            {
                // ディエッサー前の経路 (入口 + EQ + エンハンサー) で作った信号に掛ける
                float[] pre = Render(after, gate: true, comp: false, limiter: false, deEsser: false);
                // A frame is sibilant when it is voiced and its 5–9 kHz band is louder than its
                // 300–3000 Hz body.
                double[] hiBand = MicAutoSetupDsp.BandFrameDb(pre, sr, 5000, 9000);
                double[] body = MicAutoSetupDsp.BandFrameDb(pre, sr, 300, 3000);
                bool[] sib = new bool[fullMask.Length];
                int nSib = 0;
                for (int i = 0; i < sib.Length && i < hiBand.Length; i++)
                    if (fullMask[i] && hiBand[i] > body[i]) { sib[i] = true; nSib++; }
                m.SibilantFrames = nSib;

                after.deEsserRatio = 6;
                after.deEsserAttackMs = 1;
                after.deEsserReleaseMs = 60;
                // Fewer than 10 sibilant frames is too little to judge, so the de-esser stays off.
                if (nSib < 10)
                {
                    reasons[MicAutoSetupStage.DeEsser] = "サ行がほとんど録れていないので、ディエッサーは使いません";
                }
                else
                {
                    double medVoiced = sig.VoicedL50(MicAutoSetupDsp.FrameRmsDb(pre, sr));
                    // Sibilance is the 95th percentile of sibilant high-band level relative to the
                    // voiced L50 of the same render.
                    double sibPercentile = MicAutoSetupDsp.Percentile(MicAutoSetupDsp.Select(hiBand, sib), 95) - medVoiced;
                    double deFreq = MicAutoSetupDsp.PeakFrequency(pre, sr, sib, 4000, 10000);
                    m.SibilanceDb = sibPercentile;
                    m.SibilanceHz = deFreq;

                    if (!(sibPercentile > SibilanceThreshold(style)))
                    {
                        reasons[MicAutoSetupStage.DeEsser] = "サ行は強くないので、ディエッサーは使いません";
                    }
                    else
                    {
                        after.deEsserEnabled = true;
                        // 80 % of the peak, rounded to 100 Hz and clamped to 4–8 kHz. Example: a
                        // peak at 7200 Hz gives 5760 → 5800. With no peak, 6000 gives 4800.
                        after.deEsserFreqHz = (float)Math.Clamp(Math.Round((double.IsNaN(deFreq) ? 6000 : deFreq) * 0.8 / 100) * 100, 4000, 8000);
                        after.deEsserRangeDb = 8;
                        // The sharpest 5 % of the sibilant frames.
                        var files = TopFrames(hiBand, sib, 0.05);
                        // Bisection over −60…0 dB in 10 steps, about 0.06 dB apart. Mean reduction
                        // above 5 dB on the top frames means the threshold is too low, so the
                        // lower bound rises. The result is rounded to whole dB.
                        double lo = -60, hi = 0, bestGr = 0;
                        for (int it = 0; it < 10; it++)
                        {
                            double mid = (lo + hi) / 2;
                            after.deEsserThresholdDb = (float)mid;
                            float[] d = Render(after, gate: true, comp: false, limiter: false);
                            double[] sibOut = MicAutoSetupDsp.BandFrameDb(d, sr, 5000, 9000);
                            // Mean reduction on those frames.
                            bestGr = files.Count > 0 ? files.Average(f => hiBand[f] - sibOut[f]) : 0;
                            if (bestGr > 5.0) lo = mid; else hi = mid;
                        }
                        after.deEsserThresholdDb = (float)Math.Round((lo + hi) / 2);
                        reasons[MicAutoSetupStage.DeEsser] =
                            $"サ行が強めなので、{after.deEsserFreqHz / 1000f:0.0} kHz より上にディエッサーを弱く掛けました (サ行の強い所で約 {bestGr:0} dB)";
                    }
                }
            }

            // ---------------- 8. compressor to match the loudness target L50 ----------------
            {
                // Levels after the de-esser but before the compressor. Their voiced p95 − p10
                // spread picks the ratio: under 12 dB gives 2:1, under 20 dB 3:1, else 4:1.
                // Example: 15 dB gives 3:1.
                double[] preRms = MicAutoSetupDsp.FrameRmsDb(
                    Render(after, gate: true, comp: false, limiter: false), sr); // after de-esser
                double[] preLong = MicAutoSetupDsp.ShortTermDb(preRms, 40);
                var plVoiced = MicAutoSetupDsp.Select(preLong, fullMask);
                double prePN = MicAutoSetupDsp.Percentile(plVoiced, 95) - MicAutoSetupDsp.Percentile(plVoiced, 10);

                double ratio = prePN < 12 ? 2.0 : prePN < 20 ? 3.0 : 4.0;
                after.compEnabled = true;
                after.compRatio = (float)ratio;
                after.compAttackMs = 10;
                after.compReleaseMs = 120;
                after.compKneeDb = 6;
                after.compMakeupDb = 0; // makeup is decided once the threshold has been set
                double targetGr = TargetCompGrDb(style);

                // Binary search on threshold so that the average reduction lands on the target
                double lo = -60, hi = 0;
                for (int it = 0; it < 9; it++)
                {
                    double mid = (lo + hi) / 2;
                    after.compThresholdDb = (float)mid;
                    double[] stageout = MicAutoSetupDsp.FrameRmsDb(
                        Render(after, gate: true, comp: true, limiter: false), sr);
                    double assumedGr = EvaluateCompGR(preRms, stageout, 0);
                    if (assumedGr > targetGr) lo = mid;
                    else hi = mid;
                }
                after.compThresholdDb = (float)Math.Clamp(Math.Round((lo + hi) / 2), -60.0, 0.0);
                // Makeup is set only after the threshold, because makeup changes the output level
                // but not how hard the compressor works.
                LevelCompressor(after);
                reasons[MicAutoSetupStage.Comp] =
                    $"声の強弱の差が {prePN:0} dB あったので、コンプを {ratio:0}:1 にし、大きさを {TargetL50(style):0} dB にそろえました";
            }

            // ---------------- 9. limiter as a peak guard ----------------
            after.limiterEnabled = true;
            after.limiterCeilingDb = -0.3f; after.limiterAttackMs = 1; after.limiterReleaseMs = 80;
            reasons[MicAutoSetupStage.Limiter] = "大きな声で音が割れないよう、リミッターを掛けておきます";

            // The gate is still off here, so this noise figure is the level the gate decision
            // works from; the first pass returns right after it.
            sig.Measure(after, verify);
            double noisePostLimiter = verify.OutputNoiseDb;

            if (!allowGate)
            {
                return;
            }

            // Gate threshold from peaks, not RMS.
            float[] gateIn = Render(after, gate: false, comp: false, limiter: false, deEsser: false, enhancer: false);
            double[] peakGate = MicAutoSetupDsp.FramePeakDb(gateIn, sr);
            double gateNoisePeak = MicAutoSetupDsp.Percentile(sig.SettleValues(peakGate), 95);
            double gateVoicedPeakP10 = MicAutoSetupDsp.Percentile(MicAutoSetupDsp.Select(peakGate, fullMask), 10);
            m.NoisePeakTapDb = gateNoisePeak;
            // Example: noise peak −52.4 gives ceil(−49.4) = −49; softest voiced peak p10 −38 gives
            // floor(−41) = −41. The gate is used because −49 is not above −43.
            double proposedThr = Math.Ceiling(gateNoisePeak + GateMarginDb);
            double marginCeiling = Math.Floor(gateVoicedPeakP10 - GateMarginDb);

            // Checked in order: noise at or below target, at most 3 dB above it, no room between
            // noise and soft voice, then on. The negated comparisons send NaN noise to the first
            // case.
            if (!(noisePostLimiter > OutputNoiseTargetDb))
            {
                reasons[MicAutoSetupStage.Gate] = $"声の無い間の雑音は出口で {noisePostLimiter:0} dB と小さいので、ゲートは使いません";
            }
            else if (!(noisePostLimiter > OutputNoiseTargetDb + 3.0))
            {
                reasons[MicAutoSetupStage.Gate] =
                    $"声の無い間の雑音は出口で {noisePostLimiter:0} dB まで下がるので、ゲートは使いません (声を切りうるので最後の手段にしています)";
            }
            else if (proposedThr > marginCeiling - 2.0)
            {
                // No room between the noise peaks and the softest voiced peaks.
                reasons[MicAutoSetupStage.Gate] =
                    $"声の無い間の雑音が出口で {noisePostLimiter:0} dB 残りますが、雑音と小さい声の差が {Math.Max(0.0, gateVoicedPeakP10 - gateNoisePeak):0} dB しかないので、ゲートは使いません (声が切れるため)";
            }
            else
            {
                after.gateEnabled = true;
                after.gateThresholdDb = (float)proposedThr;
                // Range covers the excess plus margin, clamped to 10–20 dB. Example: noise −62
                // gives ceil(10) + 3 = 13 dB.
                after.gateRangeDb = (float)Math.Clamp(Math.Ceiling(noisePostLimiter - OutputNoiseTargetDb) + GateMarginDb, 10.0, 20.0);
                reasons[MicAutoSetupStage.Gate] =
                    $"声の無い間の雑音が出口で {noisePostLimiter:0} dB 残るので、ゲートを {after.gateThresholdDb:0} dB に置いて {after.gateRangeDb:0} dB 下げます";
            }

            // Verification and one-step corrections: up to 3 iterations.
            int gateCorrections = 0;
            // At most 3 rounds. Gate chops on 1 % or more of voiced frames lower the threshold 3
            // dB the first time and remove the gate the second. Compressor reduction out of range
            // moves the threshold 2 dB. Any change re-levels makeup; otherwise limiter action or
            // an L50 miss adjusts makeup. A clean round ends the loop.
            for (int it = 1; it <= 3; it++)
            {
                verify.Iterations = it;
                sig.Measure(after, verify);

                bool changed = false;
                if (after.gateEnabled && verify.GateChopRatio >= 0.01)
                {
                    if (gateCorrections++ == 0)
                    {
                        after.gateThresholdDb -= 3;
                        reasons[MicAutoSetupStage.Gate] =
                            $"声の無い間の雑音が出口で {noisePostLimiter:0} dB 残るので、ゲートを {after.gateThresholdDb:0} dB に置いて {after.gateRangeDb:0} dB 下げます (声が切れないよう少し下げています)";
                    }
                    else
                    {
                        after.gateEnabled = false;
                        reasons[MicAutoSetupStage.Gate] = "ゲートを掛けると声の出だしや弱い所が切れるので、使いません";
                    }
                    changed = true;
                }
                if (after.compEnabled)
                {
                    if (verify.CompAvgGrDb > 6.0 || verify.CompMaxGrDb > 12.0)
                    {
                        after.compThresholdDb = Math.Min(0, after.compThresholdDb + 2);
                        changed = true;
                    }
                    else if (verify.CompAvgGrDb < 2.0 && after.compThresholdDb > -60)
                    {
                        after.compThresholdDb = Math.Max(-60, after.compThresholdDb - 2);
                        changed = true;
                    }
                }

                if (changed)
                {
                    LevelCompressor(after);
                }
                else if (verify.LimiterActiveRatio >= 0.02)
                {
                    after.compMakeupDb = Math.Max(-12, after.compMakeupDb - 1);
                }
                else if (Math.Abs(verify.OutputL50Db - targetL50) > 1.0)
                {
                    // Moves makeup by the L50 miss in 0.5 dB steps. Example: makeup 6, output
                    // −21.6, target −20 gives 7.6 → 7.5.
                    after.compMakeupDb = (float)Math.Clamp(Math.Round((after.compMakeupDb + (targetL50 - verify.OutputL50Db)) * 2) / 2, -12.0, 18.0);
                }
                else break;
            }

            // Final stats from the settled settings.
            sig.Measure(after, verify);
            // Whatever is still out of range after the loop is listed in Failed; the settings are
            // kept as they are.
            if (after.gateEnabled && verify.GateChopRatio >= 0.01)
                verify.Failed.Add($"ゲートで声が切れる所が {verify.GateChopRatio * 100:0.0}% 残っています");
            if (after.compEnabled && (verify.CompAvgGrDb > 6.0 || verify.CompAvgGrDb < 2.0))
                verify.Failed.Add($"コンプの抑え量が平均 {verify.CompAvgGrDb:0.0} dB で、狙い (2〜6 dB) から外れています");
            if (verify.LimiterActiveRatio >= 0.02)
                verify.Failed.Add($"リミッターが声の {verify.LimiterActiveRatio * 100:0}% で効いています");
            if (Math.Abs(verify.OutputL50Db - targetL50) > 1.0)
                verify.Failed.Add($"大きさが {verify.OutputL50Db:0.0} dB で、目標 ({targetL50:0} dB) に届いていません");
        }
    }

    // ---- re-measurement of given values on a recording ----
    public static MicAutoSetupVerify Evaluate(MicAutoSetupRecording rec, MicAutoSetupValues values,
        MicAutoSetupStyle style)
    {
        // Re-measures given values on a recording, using the same floor, mask and Signal rules as
        // Plan. The suppressor is not re-rendered, so the tap is measured as it was recorded.
        var v = new MicAutoSetupVerify { TargetL50Db = TargetL50(style) };
        int sr = rec.SampleRate;
        int ch = Math.Max(1, rec.Channels);
        int frameLen = MicAutoSetupDsp.FrameLength(sr);
        float[] tSil = Mono(rec.Tap, rec.TapFrames, rec.Has(MicAutoSetupStep.Settle)
            ? MicAutoSetupStep.Settle : MicAutoSetupStep.Silence, ch, frameLen);
        float[] tV = Mono(rec.Tap, rec.TapFrames, MicAutoSetupStep.Speech, ch, frameLen);
        float[] tG = Mono(rec.Tap, rec.TapFrames, MicAutoSetupStep.Sing, ch, frameLen);
        double noiseDb = MicAutoSetupDsp.Median(SkipHead(MicAutoSetupDsp.FrameRmsDb(tSil, sr), 0.3));
        bool[] voicedMask = MicAutoSetupDsp.VoicedMask(MicAutoSetupDsp.FrameRmsDb(tV, sr), noiseDb, 12.0, 5);
        bool[] singMask = MicAutoSetupDsp.VoicedMask(MicAutoSetupDsp.FrameRmsDb(tG, sr), noiseDb, 12.0, 5);
        new Signal(sr, Math.Max(1, rec.BlockFrames), tSil, tV, tG, voicedMask, singMask,
            values.micVolume).Measure(values, v);
        return v;
    }

    /// <summary>
    /// Marks the result aborted and resets After from Before, adding one unchanged entry per stage
    /// with no reason.
    /// </summary>
    private static MicAutoSetupResult Abort(MicAutoSetupResult r, string reason)
    {
        r.Aborted = true;
        r.AbortReason = reason;
        r.After = r.Before.Clone();
        foreach (var st in MicAutoSetupValues.AllStages)
            r.Changes.Add(new MicAutoSetupChange
            {
                Stage = st,
                Changed = false,
                BeforeText = Describe(r.Before, st),
                AfterText = Describe(r.Before, st),
            });
        return r;
    }

    // Mono mix of one step, cut to whole analysis frames.
    private static float[] Mono(float[][] src, int[] frames, MicAutoSetupStep st, int ch, int frameLen)
    {
        // Drops the partial frame at the end; with 480-sample frames, 10,000 samples are cut to
        // 9,600.
        float[] mono = MicAutoSetupDsp.Mono(src[(int)st], frames[(int)st], ch);
        int whole = mono.Length / frameLen * frameLen;
        return whole != mono.Length ? mono[..whole] : mono;
    }

    // ---- EQ planning ----
    private static List<int> TopFrames(double[] level, bool[] mask, double fraction)
    {
        var candidates = new List<int>();
        for (int i = 0; i < mask.Length && i < level.Length; i++) if (mask[i]) candidates.Add(i);
        candidates.Sort((a, b) => level[b].CompareTo(level[a]));
        int take = Math.Max(1, (int)Math.Ceiling(candidates.Count * fraction));
        return candidates.Take(take).ToList();
    }

    /// <summary>
    /// A 1-2-1 weighted average of each band and its neighbours; the first and last bands are kept
    /// as they are.
    /// </summary>
    private static double[] Smooth(double[] s)
    {
        var r = (double[])s.Clone();
        for (int i = 1; i < s.Length - 1; i++) r[i] = 0.25 * s[i - 1] + 0.5 * s[i] + 0.25 * s[i + 1];
        return r;
    }

    /// <summary>
    /// Bands from 150 Hz to 8 kHz count fully in the fit error; bands outside count half.
    /// </summary>
    private static double Weight(double hz) => (hz >= 150 && hz <= 8000) ? 1.0 : 0.5;

    /// <summary>
    /// Band index 0 is a low shelf, 1 and 2 are peaking filters and 3 is a high shelf; the shelves
    /// ignore q.
    /// </summary>
    private static BiquadCoeffs Band(int k, double hz, double q, double gainDb, int sr) => k switch
    {
        0 => BiquadCoeffs.LowShelf(hz, gainDb, sr),
        1 or 2 => BiquadCoeffs.Peaking(hz, q, gainDb, sr),
        _ => BiquadCoeffs.HighShelf(hz, gainDb, sr),
    };

    public sealed record EqFit(double[] Gains, double LowHz, double Mid1Hz, double Mid1Q,
        double Mid2Hz, double Mid2Q, double HighHz, double ErrorBefore, double ErrorAfter,
        double HighDeficit);

    /// <summary>
    /// Tries every combination of candidate frequency and Q, 3×5×2×5×2×2 = 600. For each, gains
    /// come from 60 sweeps of coordinate descent on mean-removed shapes, clamped per band. Gains
    /// are then rounded and the error is recomputed with real filters. The lowest weighted error
    /// wins, but only if it beats the error before by at least 0.3 dB: 2.0 dB needs 1.7 or less.
    /// </summary>
    public static EqFit FitEq(double[] e, int sr)
    {
        Dictionary<(int, double, double), double[]> shapeCache;
        double[] centers = MicAutoSetupDsp.ThirdOctaveCenters;
        int nb = centers.Length;
        double[] w = centers.Select(Weight).ToArray();
        double wsum = w.Sum();

        double WMean(double[] x) { double s = 0; for (int i = 0; i < nb; i++) s += w[i] * x[i]; return s / wsum; }
        // Weighted standard deviation around the weighted mean, so an overall level offset costs
        // nothing; only the shape of the error counts.
        double Err(double[] resid)
        {
            double m = WMean(resid); double s = 0;
            for (int i = 0; i < nb; i++) s += w[i] * (resid[i] - m) * (resid[i] - m);
            return Math.Sqrt(s / wsum);
        }

        // Response of one band at +6 dB divided by 6, read as dB per dB of gain. It is cached per
        // band type, frequency and Q, so the 600 combinations reuse it.
        double[] Shape(int k, double hz, double q)
        {
            var cacheKey = (k, hz, q);
            if (shapeCache.TryGetValue(cacheKey, out var ce)) return ce;
            BiquadCoeffs coef = Band(k, hz, q, 6.0, sr);
            ce = new double[nb];
            for (int i = 0; i < nb; i++) ce[i] = coef.MagnitudeDb(centers[i], sr) / 6.0;
            shapeCache[cacheKey] = ce;
            return ce;
        }

        // Mean residual above the weighted mean over bands from 4 kHz up; positive means the highs
        // still sit below target.
        double HighDeficitOf(double[] resid)
        {
            double mm = WMean(resid);
            double s = 0; int cnt = 0;
            for (int i = 0; i < nb; i++) if (centers[i] >= 4000) { s += resid[i] - mm; cnt++; }
            return cnt > 0 ? s / cnt : 0.0;
        }

        double[] Centered(double[] x)
        {
            double c = WMean(x);
            var r = new double[x.Length];
            for (int i = 0; i < x.Length; i++) r[i] = x[i] - c;
            return r;
        }

        double errBefore = Err(e);
        EqFit? best = null;
        double[]? bestResid = null;
        shapeCache = new Dictionary<(int, double, double), double[]>();
        foreach (double lo in LowHzs)
            foreach (double m1 in Mid1Hzs)
                foreach (double m1q in Mid1Qs)
                    foreach (double m2 in Mid2Hzs)
                        foreach (double m2q in Mid2Qs)
                            foreach (double hig in HighHzs)
                            {
                                double[] f = { lo, m1, m2, hig };
                                double[] q = { 0.707, m1q, m2q, 0.707 };
                                var sh = new double[4][];
                                for (int k = 0; k < 4; k++) sh[k] = Centered(Shape(k, f[k], q[k]));
                                double[] ec = Centered(e);
                                var g = new double[4];
                                var r = new double[nb];
                                for (int iter = 0; iter < 60; iter++)
                                {
                                    for (int k = 0; k < 4; k++)
                                    {
                                        for (int i = 0; i < nb; i++)
                                        {
                                            double o = 0;
                                            for (int j = 0; j < 4; j++) if (j != k) o += g[j] * sh[j][i];
                                            r[i] = ec[i] - o;
                                        }
                                        double num = 0, den = 0;
                                        for (int i = 0; i < nb; i++) { num += w[i] * r[i] * sh[k][i]; den += w[i] * sh[k][i] * sh[k][i]; }
                                        // Closed-form weighted least squares for one gain with the
                                        // others fixed, then clamped to its bounds. A near-zero
                                        // denominator sets the gain to 0.
                                        g[k] = den > 1e-9 ? Math.Clamp(num / den, GainBounds[k].Lo, GainBounds[k].Hi) : 0.0;
                                    }
                                }
                                // Round each gain and rebuild the residual with the rounded
                                // values, so the reported error matches what the EQ will do.
                                for (int k = 0; k < 4; k++)
                                {
                                    // Gains go to 0.5 dB steps, and anything under 1.5 dB is
                                    // dropped. Example: 2.26 → 2.5, while 1.2 → 1.0 → 0.
                                    g[k] = Math.Round(g[k] * 2.0) / 2.0;
                                    if (Math.Abs(g[k]) < 1.5) g[k] = 0.0;
                                }
                                for (int i = 0; i < nb; i++)
                                {
                                    double o = 0;
                                    for (int k = 0; k < 4; k++)
                                        if (g[k] != 0.0) o += Band(k, f[k], q[k], g[k], sr).MagnitudeDb(centers[i], sr);
                                    // The residual uses the uncentred error and real filter
                                    // responses; Err removes the mean anyway.
                                    r[i] = e[i] - o;
                                }
                                double errAfter = Err(r);
                                // Only a strictly better error replaces the best, so among ties
                                // the first combination found is kept.
                                if (best == null || errAfter < best.ErrorAfter - 1e-9)
                                {
                                    best = new EqFit(g, lo, m1, m1q, m2, m2q, hig, errBefore, errAfter, 0.0);
                                    bestResid = r;
                                }
                            }

        // 採用判定: 0.3 dB 以上良くならないなら平坦
        if (best == null || bestResid == null || best.ErrorAfter > errBefore - 0.3)
            return new EqFit(new double[4], 150, 400, 1.0, 3000, 1.0, 6000, errBefore, errBefore,
                HighDeficitOf(e));

        return best with { HighDeficit = HighDeficitOf(bestResid) };
    }

    /// <summary>
    /// Turns the EQ on and writes the high-pass frequency and all four bands, including bands whose
    /// gain is 0.
    /// </summary>
    private static void SetEq(MicAutoSetupValues v, double hpf, EqFit fit)
    {
        v.eqEnabled = true;
        v.hpfHz = (float)hpf;
        v.lowGainDb = (float)fit.Gains[0]; v.lowFreqHz = (float)fit.LowHz;
        v.mid1GainDb = (float)fit.Gains[1]; v.mid1FreqHz = (float)fit.Mid1Hz; v.mid1Q = (float)fit.Mid1Q;
        v.mid2GainDb = (float)fit.Gains[2]; v.mid2FreqHz = (float)fit.Mid2Hz; v.mid2Q = (float)fit.Mid2Q;
        v.highGainDb = (float)fit.Gains[3]; v.highFreqHz = (float)fit.HighHz;
    }

    /// <summary>
    /// The ±1.5 dB limits match the cut-off in FitEq, so every non-zero gain is described. Parts
    /// are listed mid1, mid2, low, high.
    /// </summary>
    private static string DescribeEqReason(EqFit fit)
    {
        var parts = new List<string>();
        if (fit.Gains[1] <= -1.5) parts.Add($"{fit.Mid1Hz:0} Hz あたりがこもっていたので {fit.Gains[1]:0.#} dB");
        if (fit.Gains[1] >= 1.5) parts.Add($"{fit.Mid1Hz:0} Hz あたりが薄かったので +{fit.Gains[1]:0.#} dB");
        if (fit.Gains[2] >= 1.5) parts.Add($"{fit.Mid2Hz / 1000.0:0.#} kHz あたりの抜けが足りないので +{fit.Gains[2]:0.#} dB");
        if (fit.Gains[2] <= -1.5) parts.Add($"{fit.Mid2Hz / 1000.0:0.#} kHz あたりが耳に痛いので {fit.Gains[2]:0.#} dB");
        if (fit.Gains[0] <= -1.5) parts.Add($"低い音が多すぎるので {fit.Gains[0]:0.#} dB");
        if (fit.Gains[0] >= 1.5) parts.Add($"低い音が足りないので +{fit.Gains[0]:0.#} dB");
        if (fit.Gains[3] >= 1.5) parts.Add($"高い音が足りないので +{fit.Gains[3]:0.#} dB");
        if (fit.Gains[3] <= -1.5) parts.Add($"高い音が多すぎるので {fit.Gains[3]:0.#} dB");
        if (parts.Count == 0) return "周波数のくせは小さいので、EQ は平らにしました";
        return string.Join("、", parts) + " にしました";
    }

    public static string Describe(MicAutoSetupValues v, MicAutoSetupStage stage)
    {
        // Zero shows as "0"; other values are signed, with at most one decimal.
        static string Db(float x) => x != 0f ? $"{x:+0.#;-0.#} dB" : "0";

        switch (stage)
        {
            case MicAutoSetupStage.MicVolume:
                // Volume is floored at 1e-6 (−120 dB) before the log, so zero does not give −∞.
                // Example: a factor of 2 shows +6.0 dB.
                double micDb = 20.0 * Math.Log10(Math.Max(1e-6, (double)v.micVolume));
                return $"{micDb:+0.0;-0.0;0.0} dB";
            case MicAutoSetupStage.NoiseSuppressor:
                return NsText(v.nsEnabled, v.nsStrength);
            case MicAutoSetupStage.Eq:
                if (!v.eqEnabled) return "OFF";
                string hpfText = v.hpfHz > 0f ? $"{v.hpfHz:0} Hz" : "OFF";
                return $"ローカット {hpfText}・低 {Db(v.lowGainDb)}・{v.mid1FreqHz:0} Hz {Db(v.mid1GainDb)}・{v.mid2FreqHz / 1000f:0.0#} kHz {Db(v.mid2GainDb)}・高 {Db(v.highGainDb)}";
            case MicAutoSetupStage.Gate:
                if (!v.gateEnabled) return "OFF";
                return $"ON ({v.gateThresholdDb:0} dB、{v.gateRangeDb:0} dB 下げる)";
            case MicAutoSetupStage.Enhancer:
                if (!v.enhancerEnabled) return "OFF";
                return $"ON ({v.enhancerFreqHz / 1000f:0.0} kHz、量 {v.enhancerAmount:0.00})";
            case MicAutoSetupStage.DeEsser:
                if (!v.deEsserEnabled) return "OFF";
                return $"ON ({v.deEsserFreqHz / 1000f:0.0} kHz、{v.deEsserThresholdDb:0} dB)";
            case MicAutoSetupStage.Comp:
                if (!v.compEnabled) return "OFF";
                return $"ON ({v.compThresholdDb:0} dB、{v.compRatio:0.#}:1、メイク {Db(v.compMakeupDb)})";
            case MicAutoSetupStage.Limiter:
                if (!v.limiterEnabled) return "OFF";
                return $"ON ({v.limiterCeilingDb:0.0} dB)";
            default:
                return "";
        }
    }

    // Long-term average speech spectrum per third-octave band (dB).
    private static readonly double[] Ltass =
    {
        0.7, 4.0, 3.1, 6.5, 6.6, 5.3, 8.4, 8.4, 6.8, 3.1, 0.0,
        -0.7, -1.7, -5.0, -5.6, -6.9, -8.1, -9.2, -9.4, -10.0, -10.3,
    };

    // Candidate frequencies and Qs searched by FitEq, and the gain range per band.
    private static readonly double[] LowHzs = { 120, 150, 200 };
    private static readonly double[] Mid1Hzs = { 250, 315, 400, 500, 630 };
    private static readonly double[] Mid1Qs = { 1.0, 1.4 };
    private static readonly double[] Mid2Hzs = { 2000, 2500, 3150, 4000, 5000 };
    private static readonly double[] Mid2Qs = { 0.8, 1.2 };
    private static readonly double[] HighHzs = { 6000, 8000 };
    /// <summary>
    /// Gain limits per band, in the order low, mid1, mid2, high; cuts may go deeper than boosts.
    /// </summary>
    private static readonly (double Lo, double Hi)[] GainBounds =
    {
        (-6.0, 3.0),
        (-6.0, 2.0),
        (-4.0, 3.0),
        (-4.0, 3.0),
    };

    // ---------------- tap signal prepared once ----------------
    // The settle, speech and singing sections at the planned mic volume, joined into one
    // buffer; every verification render runs the strip after the suppressor on it.
    private sealed class Signal
    {
        private readonly int sr;
        private readonly int block;
        /// <summary>
        /// Frame index where speech starts, equal to the number of whole frames in the settle
        /// section.
        /// </summary>
        private readonly int fV;
        /// <summary>
        /// Leading settle frames left out of the noise figures: 30 %, so 200 settle frames skip 60.
        /// </summary>
        private readonly int settleSkip;
        private readonly float[] full;
        public readonly float[] Settle;
        public readonly float[] Speech;
        public readonly float[] Sing;
        public readonly bool[] FullMask;

        /// <summary>
        /// Scales each section by the mic volume and joins settle, speech and singing into one
        /// buffer. FullMask is false over settle, and the speech and singing masks are copied in at
        /// their frame offsets.
        /// </summary>
        public Signal(int sampleRate, int blockFrames,
            float[] tapSettle, float[] tapV, float[] tapG, bool[] maskV, bool[] maskG,
            float micVolume)
        {
            sr = sampleRate; block = blockFrames;
            int frameLen = MicAutoSetupDsp.FrameLength(sr);
            Settle = MicAutoSetupDsp.Scale(tapSettle, micVolume);
            Speech = MicAutoSetupDsp.Scale(tapV, micVolume);
            Sing = MicAutoSetupDsp.Scale(tapG, micVolume);
            full = MicAutoSetupDsp.Concat(Settle, Speech, Sing);
            fV = Settle.Length / frameLen;
            int fG = fV + Speech.Length / frameLen;
            int fEnd = fG + Sing.Length / frameLen;
            settleSkip = fV * 3 / 10;
            FullMask = new bool[fEnd];
            // Math.Min trims each mask to its section's frame count, so a longer mask never runs
            // past the next section.
            Array.Copy(maskV, 0, FullMask, fV, Math.Min(maskV.Length, fG - fV));
            Array.Copy(maskG, 0, FullMask, fG, Math.Min(maskG.Length, fEnd - fG));
        }

        /// <summary>
        /// Every render processes the whole joined buffer, with stages switched by the flags.
        /// </summary>
        public float[] Render(MicAutoSetupValues v, bool gate = true,
            bool comp = true, bool limiter = true, bool deEsser = true, bool enhancer = true)
            => MicAutoSetupDsp.RenderStrip(full, sr, block,
                v.ToStripParams(gate, comp, limiter, deEsser, enhancer));

        /// <summary>
        /// Settle frames from settleSkip up to the start of speech; the same 30 % head skip Plan
        /// uses for the tap floor.
        /// </summary>
        public List<double> SettleValues(double[] db)
        {
            var v = new List<double>();
            for (int i = settleSkip; i < fV && i < db.Length; i++) v.Add(db[i]);
            return v;
        }

        /// <summary>
        /// Median short-term level over voiced frames only, the L50 that makeup and verification
        /// aim at.
        /// </summary>
        public double VoicedL50(double[] db)
            => MicAutoSetupDsp.Percentile(
                MicAutoSetupDsp.Select(MicAutoSetupDsp.ShortTermDb(db, 40), FullMask), 50);

        /// <summary>
        /// Up to four renders: full, ungated, before limiter and before compressor. A voiced frame
        /// is chopped when the gate takes over 3 dB, and limited when the limiter takes over 1 dB.
        /// Compressor reduction works as in EvaluateCompGR but includes makeup; its maximum is the
        /// 99th percentile. Noise is the median of settle frames after the head skip.
        /// </summary>
        public void Measure(MicAutoSetupValues x, MicAutoSetupVerify into)
        {
            double[] outM = MicAutoSetupDsp.FrameRmsDb(Render(x), sr);
            double[] ungated = x.gateEnabled
                ? MicAutoSetupDsp.FrameRmsDb(Render(x, gate: false), sr)
                : outM;
            double[] compStageOut = MicAutoSetupDsp.FrameRmsDb(Render(x, limiter: false), sr);
            // With the compressor off, no reduction is collected, so both reduction figures come
            // out 0.
            double[] compStageIn = x.compEnabled
                ? MicAutoSetupDsp.FrameRmsDb(Render(x, comp: false, limiter: false), sr)
                : compStageOut;

            int voice = 0, chops = 0, lims = 0;
            var grVoiced = new List<double>();
            for (int i = 0; i < FullMask.Length && i < outM.Length; i++)
            {
                if (!FullMask[i]) continue;
                voice++;
                if (ungated[i] - outM[i] > 3.0) chops++;
                if (compStageOut[i] - outM[i] > 1.0) lims++;
                if (x.compEnabled)
                    grVoiced.Add(Math.Max(0.0, compStageIn[i] + x.compMakeupDb - compStageOut[i]));
            }
            into.GateChopRatio = voice > 0 ? chops / (double)voice : 0.0;
            into.LimiterActiveRatio = voice > 0 ? lims / (double)voice : 0.0;
            into.CompAvgGrDb = grVoiced.Count > 0 ? grVoiced.Average() : 0.0;
            into.CompMaxGrDb = grVoiced.Count > 0 ? MicAutoSetupDsp.Percentile(grVoiced, 99.0) : 0.0;

            into.OutputL50Db = VoicedL50(outM);
            into.OutputNoiseDb = MicAutoSetupDsp.Median(SettleValues(outM));
        }
    }
}
