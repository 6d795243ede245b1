/*
 * Measures timing offsets of audio streams against a chosen reference waveform lane and turns them
 * into peer delay corrections. Per-lane samples in measurementStats are summarized into a
 * fixed-width text table and into correction suggestions. The start, stop, reset and apply
 * handlers manage the measurement state and button enablement. Apply writes the suggestions into
 * the session settings, re-applies runtime settings and refreshes the affected peer rows. The
 * waveform window and peak-detection options are read from UI controls, with fallback defaults and
 * clamped ranges.
 */
using PribeZa;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Windows.UI;

namespace PribeZa;

public sealed partial class LSSS_SyncMonitor : Window, IComponentConnector
{
    /// <summary>
    /// Returns an empty string when nothing was measured; otherwise one row per lane, ordered by
    /// StreamSortKey of the key and then by ordinal key. Each row shows full Diff statistics, the
    /// Error average, median and deviation, and the lane's suggested correction step.
    /// </summary>
    string BuildMeasurementResultText()
    {
        if (measurementStats.Count == 0)
        {
            return "";
        }

        var sb = new StringBuilder();
        // Suggestions carry the lane id they came from as SourceId, so each table row can look up
        // its own step by its key.
        var suggestions = BuildMeasurementCorrectionSuggestions()
            .ToDictionary(s => s.SourceId, StringComparer.Ordinal);

        sb.AppendLine($"{"Stream",-18} {"N",4} {"Diff avg",10} {"med",9} {"sd",8} {"min",9} {"max",9} {"Err avg",10} {"med",9} {"sd",8} {"補正Δ",8}");
        // The rule has no trailing newline because every row begins with AppendLine, so the
        // returned text also ends without one.
        sb.Append(new string('-', 113));

        foreach (var kv in measurementStats.OrderBy(kv => StreamSortKey(kv.Key)).ThenBy(kv => kv.Key, StringComparer.Ordinal))
        {
            var (diffN, diffAvg, diffMed, diffSd, diffMin, diffMax) = Summarize(kv.Value.DiffMs);
            var (_, errAvg, errMed, errSd, _, _) = Summarize(kv.Value.ErrorMs);
            // The "+#;-#;0" format writes a sign on non-zero steps, e.g. "+12ms" or "-7ms"; lanes
            // without a suggestion show "-".
            var delta = suggestions.TryGetValue(kv.Key, out var suggestion)
                ? $"{suggestion.DeltaMs:+#;-#;0}ms"
                : "-";

            sb.AppendLine();
            // The lane id is cut to 18 characters so long names keep the columns aligned.
            sb.Append($"{Truncate(kv.Key, 18),-18} {diffN,4} {FormatSignedMs(diffAvg),10} {FormatSignedMs(diffMed),9} {diffSd.ToString("F1", CultureInfo.InvariantCulture),8} {FormatSignedMs(diffMin),9} {FormatSignedMs(diffMax),9} {FormatSignedMs(errAvg),10} {FormatSignedMs(errMed),9} {errSd.ToString("F1", CultureInfo.InvariantCulture),8} {delta,8}");
        }

        return sb.ToString();
    }

    /// <summary>
    /// A suggestion is made only for a lane that parses as "mixer:stream", shares the reference
    /// lane's mixer, is a peer stream and has at least 3 error samples. The step cancels the median
    /// residual, and the new value stays within ±1000 ms.
    /// </summary>
    List<MeasurementCorrectionSuggestion> BuildMeasurementCorrectionSuggestions()
    {
        var result = new List<MeasurementCorrectionSuggestion>();
        if (measurementStats.Count == 0)
        {
            return result;
        }

        // Without a parsable reference lane, no lane can be matched to a mixer, so the result
        // stays empty.
        if (!TryParseWaveformLaneId(measurementReferenceId, out var referenceMixer, out _))
        {
            return result;
        }

        var session = AppSetting.Instance.sessionSetting;
        foreach (var kv in measurementStats)
        {
            if (!TryParseWaveformLaneId(kv.Key, out var sourceMixer, out var sourceStreamName))
            {
                continue;
            }
            if (!string.Equals(sourceMixer, referenceMixer, StringComparison.Ordinal))
            {
                continue;
            }
            if (!IsPeerCorrectionTarget(sourceStreamName))
            {
                continue;
            }

            var (sampleCount, _, _, _, _, _) = Summarize(kv.Value.ErrorMs);
            if (sampleCount < 3)
            {
                continue;
            }

            var (_, _, residualMedianMs, _, _, _) = Summarize(kv.Value.ErrorMs);
            // Negating the median turns the residual into a correction. For example, a median of
            // 12.5 ms rounds away from zero to -13, and -12.4 ms gives +12.
            var delta = (int)Math.Round(-residualMedianMs, MidpointRounding.AwayFromZero);
            if (delta == 0)
            {
                continue;
            }

            var current = session.GetPeerDelayCorrectionMs(sourceStreamName);
            // With current 990 and delta +20, next is clamped to 1000, so the recorded step
            // becomes +10 rather than +20.
            var next = Math.Clamp(current + delta, -1000, 1000);
            // Skips lanes whose value is already at the ±1000 limit in the direction of the
            // correction.
            if (next == current)
            {
                continue;
            }

            result.Add(new MeasurementCorrectionSuggestion(
                sourceStreamName,
                next - current,
                current,
                next,
                sampleCount,
                residualMedianMs,
                kv.Key));
        }

        return result;
    }

    /// <summary>
    /// Splits at the first colon, so "A:b:c" gives mixer "A" and stream "b:c". Ids such as ":x" or
    /// "x:", or ids with no colon, fail and leave both outputs as empty strings.
    /// </summary>
    static bool TryParseWaveformLaneId(string id, out string mixerName, out string streamName)
    {
        mixerName = "";
        streamName = "";
        if (string.IsNullOrWhiteSpace(id))
        {
            return false;
        }

        var sep = id.IndexOf(':');
        if (sep <= 0 || sep >= id.Length - 1)
        {
            return false;
        }

        mixerName = id[..sep];
        streamName = id[(sep + 1)..];
        return true;
    }

    /// <summary>
    /// Local, mic, BGM and aux sound streams are excluded, so corrections are suggested only for
    /// the remaining peer streams.
    /// </summary>
    static bool IsPeerCorrectionTarget(string streamName)
    {
        return !IsLocalStream(streamName)
            && !IsMicStream(streamName)
            && !IsBgmStream(streamName)
            && !IsAuxSoundStream(streamName);
    }

    /// <summary>
    /// The standard deviation divides by N (population form). With an even count the median
    /// averages the two middle values, e.g. {1,3,4,10} gives 3.5. An empty list gives all zeros.
    /// </summary>
    static (int N, double Avg, double Median, double Sd, double Min, double Max) Summarize(IReadOnlyList<double> values)
    {
        if (values.Count == 0)
        {
            return (0, 0, 0, 0, 0, 0);
        }

        var sorted = values.OrderBy(v => v).ToArray();
        var avg = values.Average();
        var variance = 0.0;
        foreach (var v in values)
        {
            var d = v - avg;
            variance += d * d;
        }
        variance /= values.Count;

        var median = sorted.Length % 2 == 1
            ? sorted[sorted.Length / 2]
            : (sorted[sorted.Length / 2 - 1] + sorted[sorted.Length / 2]) / 2.0;

        return (values.Count, avg, median, Math.Sqrt(variance), sorted[0], sorted[^1]);
    }

    static int StreamSortKey(string name)
    {
        return name switch
        {
            "local" => 0,
            "mic" => 1,
            "bgm" => 2,
            "bgm_test" => 3,
            "click" => 5,
            "sfx" => 6,
            "chime" => 7,

            _ => 10
        };
    }

    static TextBlock CreateMutedText(string text)
    {
        return new TextBlock
        {
            Text = text,
            Opacity = 0.6,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 12
        };
    }

    /// <summary>
    /// Leaves waveformWindowMs unchanged when nothing is selected or the Tag is not a number;
    /// otherwise the value is clamped to 100–1000 ms.
    /// </summary>
    void ReadWaveformWindowSelection()
    {
        if (WaveformWindowCombo?.SelectedItem is not ComboBoxItem item)
        {
            return;
        }

        if (!double.TryParse(item.Tag?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var ms))
        {
            return;
        }

        waveformWindowMs = Math.Clamp(ms, 100, 1000);
    }

    /// <summary>
    /// Any mode Tag other than "Max" selects ClickTrain. The dB threshold becomes a 16-bit
    /// amplitude, e.g. -24 dB gives round(32768·10^-1.2) ≈ 2063. The gap in ms becomes samples,
    /// e.g. 80 ms at 48000 Hz gives 3840.
    /// </summary>
    PeakDetectionOptions ReadPeakDetectionOptions(int sr)
    {
        var modeText = (PeakModeCombo?.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? nameof(PeakDetectionMode.ClickTrain);
        var mode = modeText == nameof(PeakDetectionMode.Max)
            ? PeakDetectionMode.Max
            : PeakDetectionMode.ClickTrain;

        var thresholdDb = PeakThresholdBox?.Value ?? -24;
        if (double.IsNaN(thresholdDb))
        {
            thresholdDb = -24;
        }
        thresholdDb = Math.Clamp(thresholdDb, -80, 0);
        var threshold = Math.Clamp((int)Math.Round(32768.0 * Math.Pow(10.0, thresholdDb / 20.0)), 1, 32767);

        var gapMs = PeakMinGapBox?.Value ?? 80;
        if (double.IsNaN(gapMs))
        {
            gapMs = 80;
        }
        gapMs = Math.Clamp(gapMs, 5, 1000);
        var minGap = Math.Max(1, (int)Math.Round(sr * gapMs / 1000.0));

        return new PeakDetectionOptions(mode, threshold, minGap);
    }

    static string PeakModeLabel(PeakDetectionMode mode)
    {
        return mode switch
        {
            PeakDetectionMode.Max => "最大値",

            _ => "クリック列"
        };
    }

    void WaveformReferenceCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The flag makes the handler ignore selection changes made while the combo is being filled
        // in code.
        if (updatingWaveformReferenceCombo)
        {
            return;
        }

        if (WaveformReferenceCombo.SelectedItem is ComboBoxItem item)
        {
            waveformReferenceId = item.Tag?.ToString();
        }

        if (WaveformCaptureCheck is not { IsChecked: true })
        {
            return;
        }

        // When the mixer reports no sample rate, 48000 Hz is assumed so the timeline can still be
        // laid out.
        var sr = AudioMixer.SampleRate <= 0 ? 48000 : AudioMixer.SampleRate;
        UpdateWaveformTimeline(SessionManager.Instance, sr);
    }

    void WaveformWindowCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ReadWaveformWindowSelection();

        if (WaveformCaptureCheck is not { IsChecked: true })
        {
            // With capture off, only the range label changes, reflecting the newly clamped window.
            WaveformRangeText.Text = $"直近 {waveformWindowMs:0} ms。波形表示はOFFです。";
            return;
        }

        var sr = AudioMixer.SampleRate <= 0 ? 48000 : AudioMixer.SampleRate;
        UpdateWaveformTimeline(SessionManager.Instance, sr);
    }

    /// <summary>
    /// Start discards earlier samples and snapshots the current reference lane, so changing the
    /// reference combo mid-run does not alter which mixer the suggestions compare against.
    /// </summary>
    void MeasurementStart_Click(object sender, RoutedEventArgs e)
    {
        measurementStats.Clear();
        measurementSeenPeaks.Clear();
        measurementReferenceId = waveformReferenceId;
        measurementStartedAt = DateTime.Now;
        measurementActive = true;
        MeasurementStartButton.IsEnabled = false;
        MeasurementStopButton.IsEnabled = true;
        UpdateMeasurementSummary();
    }

    void MeasurementStop_Click(object sender, RoutedEventArgs e)
    {
        measurementActive = false;
        MeasurementStartButton.IsEnabled = true;
        MeasurementStopButton.IsEnabled = false;
        UpdateMeasurementSummary();
    }

    /// <summary>
    /// Suggestions are recomputed from the current statistics instead of read from the displayed
    /// table.
    /// </summary>
    void MeasurementApply_Click(object sender, RoutedEventArgs e)
    {
        var suggestions = BuildMeasurementCorrectionSuggestions();
        if (suggestions.Count == 0)
        {
            MeasurementStatusText.Text = "反映対象なし";
            UpdateMeasurementSummary();
            return;
        }

        var session = AppSetting.Instance.sessionSetting;
        foreach (var s in suggestions)
        {
            session.SetPeerDelayCorrectionMs(s.UserName, s.NewMs);
        }

        // Runtime settings are re-applied before the rows refresh, so the table is rebuilt from
        // the new values.
        ApplySyncMonitorRuntimeSettings();
        RefreshPeerCorrectionRowsFromSettings(suggestions.Select(s => s.UserName));
        var summary = string.Join(", ", suggestions.Select(s => $"{s.UserName}:{s.CurrentMs:+#;-#;0}->{s.NewMs:+#;-#;0}ms"));

        // The collected samples were taken under the old corrections, so they are discarded and
        // the user is asked to measure again.
        measurementActive = false;
        measurementStats.Clear();
        measurementSeenPeaks.Clear();
        MeasurementStartButton.IsEnabled = true;
        MeasurementStopButton.IsEnabled = false;
        MeasurementApplyButton.IsEnabled = false;
        MeasurementResultText.Text = "";
        MeasurementStatusText.Text = "補正反映 " + summary + "  再計測してください";
    }

    /// <summary>
    /// Unlike Stop, Reset also discards the samples and re-reads the reference lane from the combo.
    /// </summary>
    void MeasurementReset_Click(object sender, RoutedEventArgs e)
    {
        measurementActive = false;
        measurementStats.Clear();
        measurementSeenPeaks.Clear();
        measurementReferenceId = waveformReferenceId;
        MeasurementStartButton.IsEnabled = true;
        MeasurementStopButton.IsEnabled = false;
        UpdateMeasurementSummary();
    }

    /// <summary>
    /// The flag is set so row-change handlers can tell these writes apart from user edits; finally
    /// clears it even if a write throws.
    /// </summary>
    void RefreshPeerCorrectionRowsFromSettings(IEnumerable<string> userNames)
    {
        updatingPeerCorrectionTable = true;
        try
        {
            foreach (var userName in userNames)
            {
                // Users without a row in the table are skipped silently.
                if (peerCorrectionRows.TryGetValue(userName, out var row))
                {
                    row.ManualBox.Value = AppSetting.Instance.sessionSetting.GetPeerDelayCorrectionMs(userName);
                }
            }
        }
        finally
        {
            updatingPeerCorrectionTable = false;
        }

        var sr = AudioMixer.SampleRate <= 0 ? 48000 : AudioMixer.SampleRate;
        UpdatePeerCorrectionTable(SessionManager.Instance, SessionManager.Instance.Client, sr);
    }
}
