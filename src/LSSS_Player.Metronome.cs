/*
 * Builds the metronome tab's status line and routes every control on that tab to BgmMetronome,
 * writing to the current song's record. Numeric inputs (BPM, start time, volume) go through a 400
 * ms debounce: QueueMetronomeEdit keeps one pending action and restarts a DispatcherTimer, and
 * FlushMetronomeEdit runs it. Every discrete button, checkbox and meter handler flushes that
 * pending edit before making its own change, so a value still being typed lands first instead of
 * after the newer change. A separate 30 ms timer reads the native click status to light the beat
 * dots, and runs only while the tab is visible and the metronome is enabled.
 */
using System;
using System.Diagnostics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace PribeZa
{
    public sealed partial class LSSS_Player : Microsoft.UI.Xaml.Window
    {
        // ---- 歌単連動メトロノーム ------------

        // メトロノームの状態表示と操作: 「なぜ鳴らないか」「どこをいじったか」が
        // 聞かなくても分からないと、このアプリの売りが死ぬので、常に出す。

        /// <summary>状態行の文。</summary>
        private static string MetronomeStatusLine(SongMetronome r)
        {
            // The state and the analysis result are read separately. has.Value is dereferenced
            // only after hasGrid has confirmed it is non-null. Without a grid, the confidence is
            // passed as 0 and the stable flag as true.
            var state = BgmMetronome.CurrentAnalysisState;
            var has = BgmMetronome.CurrentSongAnalysis;
            bool hasGrid = has != null && has.Value.HasGrid;
            return BgmPlayerSettingsPolicy.MetronomeStatusLine(
                r,
                state == BgmMetronome.AnalysisState.Running,
                state == BgmMetronome.AnalysisState.Failed,
                hasGrid,
                hasGrid ? has!.Value.BpmConfidence : 0f,
                !hasGrid || has!.Value.TempoStable);
        }

        private void MetronomeEnabledCheck_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, and only an explicit true turns the metronome on. This
            // differs from the self-only box below, where only an explicit false counts as off.
            bool on = MetronomeEnabledCheck.IsChecked == true;
            // Flushing first writes any BPM, start or volume value still waiting in the debounce
            // before this toggle, so edits reach the record in the order they were made.
            FlushMetronomeEdit();
            BgmMetronome.Update(r => r.enabled = on);
        }

        private void MetronomeSelfOnlyCheck_Click(object sender, RoutedEventArgs e)
        {
            bool self = MetronomeSelfOnlyCheck.IsChecked != false;
            FlushMetronomeEdit();
            BgmMetronome.Update(r => r.selfOnly = self);
        }

        private void MetronomeBpmBox_ValueChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
        {
            // isLoadingMetronomeUi skips events raised while the controls are being filled from
            // the record, so loading does not write back. NaN is what a cleared NumberBox reports,
            // and it is ignored.
            if (isLoadingMetronomeUi || double.IsNaN(args.NewValue)) return;
            // The value is clamped to 30–300 and rounded to two decimals. For example, 312.5
            // becomes 300 and 120.4567 becomes 120.46.
            double v = Math.Round(Math.Clamp(args.NewValue, 30, 300), 2);
            QueueMetronomeEdit(() => BgmMetronome.Update(r => r.bpm = v, "bpm"));
        }

        private void MetronomeStartBox_ValueChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
        {
            if (isLoadingMetronomeUi || double.IsNaN(args.NewValue)) return;
            // Negative times become 0 and the value is rounded to milliseconds, so 1.23456 becomes
            // 1.235.
            double v = Math.Round(Math.Max(0, args.NewValue), 3);
            // The start time is written only when the record already has a grid or a positive BPM.
            // Otherwise the edit is dropped inside the update.
            QueueMetronomeEdit(() => BgmMetronome.Update(
                r => { if (r.HasGrid || r.bpm > 0) r.startSec = v; },
                "start"));
        }

        private void MetronomeMeterCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The meter is read from the selected item's Tag as a string. A missing or non-numeric
            // Tag leaves the meter unchanged.
            if (isLoadingMetronomeUi || MetronomeMeterCombo.SelectedItem is not ComboBoxItem cbi) return;
            if (!int.TryParse(cbi.Tag as string, out int beats)) return;
            FlushMetronomeEdit();
            BgmMetronome.Update(r => r.beatsPerBar = beats, "meter");
        }

        private void MetronomeVolumeSlider_ValueChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
        {
            if (isLoadingMetronomeUi) return;
            // The 0–100 slider maps to 0–1, so 75 becomes 0.75. The label updates at once to read
            // 75%, while the write itself waits for the debounce.
            float v = (float)(Math.Clamp(e.NewValue, 0, 100) / 100.0);
            MetronomeVolumeText.Text = $"音量 {Math.Round(v * 100f)}%";
            QueueMetronomeEdit(() => BgmMetronome.Update(r => r.volume = v));
        }

        private void MetronomeBpmDouble_Click(object sender, RoutedEventArgs e)
        {
            FlushMetronomeEdit();
            // Doubling and halving go through ScaleBpm after a flush, so a BPM typed just before
            // is scaled rather than overwriting the result.
            BgmMetronome.ScaleBpm(2.0);
        }

        private void MetronomeBpmHalf_Click(object sender, RoutedEventArgs e)
        {
            FlushMetronomeEdit();
            BgmMetronome.ScaleBpm(0.5);
        }

        private void MetronomeStartMinusBeat_Click(object sender, RoutedEventArgs e)
        {
            FlushMetronomeEdit();
            // These shift the start by whole or half beats, and the 10 ms buttons below nudge it
            // by seconds. All of them flush the pending edit first.
            BgmMetronome.ShiftStartBeats(-1.0);
        }

        private void MetronomeStartPlusBeat_Click(object sender, RoutedEventArgs e)
        {
            FlushMetronomeEdit();
            BgmMetronome.ShiftStartBeats(1.0);
        }

        private void MetronomeStartHalfBeat_Click(object sender, RoutedEventArgs e)
        {
            FlushMetronomeEdit();
            BgmMetronome.ShiftStartBeats(0.5);
        }

        private void MetronomeStartMinus10_Click(object sender, RoutedEventArgs e)
        {
            FlushMetronomeEdit();
            BgmMetronome.NudgeStartSeconds(-0.010);
        }

        private void MetronomeStartPlus10_Click(object sender, RoutedEventArgs e)
        {
            FlushMetronomeEdit();
            BgmMetronome.NudgeStartSeconds(+0.010);
        }

        private void MetronomeAnalyze_Click(object sender, RoutedEventArgs e)
        {
            FlushMetronomeEdit();
            BgmMetronome.RequestAnalysis(true);
        }

        private void MetronomeResetAuto_Click(object sender, RoutedEventArgs e)
        {
            FlushMetronomeEdit();
            BgmMetronome.ResetToAuto();
        }

        private void MetronomeDownbeatNow_Click(object sender, RoutedEventArgs e)
        {
            FlushMetronomeEdit();
            // The downbeat is placed at the position being heard now, as estimated by
            // AudibleSongSeconds, rather than at the raw playback position.
            BgmMetronome.MakeDownbeatAt(AudibleSongSeconds());
        }

        // ---- 操作パネルの時計 --

        /// <summary>今聞こえている位置の曲秒数。
        /// 直近の拍が鳴った時刻から進めて求め、取れないときは再生位置を使う。</summary>
        private double AudibleSongSeconds()
        {
            // The estimate is anchored to the last click the native core reported. It needs a
            // sample rate above zero for the frame-to-seconds division, and a recorded beat with a
            // valid index.
            var native = AsioManager.InstanceOrNull?.NativeCore;
            int sr = bgmPlayer.OutputSampleRate;
            if (native != null && sr > 0
                && native.TryGetBgmClickStatus(out var bst)
                && bst.LastBeatQpc > 0 && bst.LastBeatIndex >= 0)
            {
                // The age is the seconds since the last click, from Stopwatch ticks divided by
                // Stopwatch.Frequency. For example, a beat at frame 96000 at 48000 Hz is 2.0 s. If
                // 0.25 s has passed at speed 1.5, the result is 2.0 + 0.375 = 2.375 s.
                double age = (double)(Stopwatch.GetTimestamp() - bst.LastBeatQpc) / Stopwatch.Frequency;
                // Timestamps in the future or older than 5 s are not used, and the result falls
                // back to the player's current time.
                if (age >= 0 && age < 5)
                    return (bst.LastBeatSongFrame / (double)sr) + age * bgmPlayer.PlaybackSpeed;
            }
            return bgmPlayer.CurrentTime.TotalSeconds;
        }

        /// <summary>スライダなどで数字を動かす間の書き込み。入力が途切れたらまとめて 1 回書く。</summary>
        private void QueueMetronomeEdit(System.Action apply)
        {
            // Only one action is held, so each queued action replaces the one before it.
            pendingMetronomeEdit = apply;
            if (metronomeEditTimer == null)
                metronomeEditTimer = CreateMetronomeEditTimer();
            // Stopping and restarting the timer resets the 400 ms countdown. A burst of changes
            // therefore writes once, 400 ms after the last change.
            metronomeEditTimer.Stop();
            metronomeEditTimer.Start();
        }

        private DispatcherTimer CreateMetronomeEditTimer()
        {
            // The timer is created lazily on the first queued edit, and its tick only flushes.
            var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            t.Tick += (_, _) => FlushMetronomeEdit();
            return t;
        }

        private void FlushMetronomeEdit()
        {
            // Stopping the timer keeps an explicit flush from being repeated by a later tick. The
            // slot is cleared before invoking, so the action runs at most once.
            metronomeEditTimer?.Stop();
            var apply = pendingMetronomeEdit;
            pendingMetronomeEdit = null;
            apply?.Invoke();
        }

        // ---- メトロノーム操作ウィジェット ------------

        /// <summary>拍数の数だけ点を並べ直す。毎拍は並べ直さない (色だけ塗る)。</summary>
        private void RebuildMetronomeBeatDots(int beats)
        {
            // If the dot count already matches the meter, the existing dots are kept. Per-beat
            // updates only repaint them.
            if (metronomeBeatDots.Count == beats) return;
            MetronomeBeatPanel.Children.Clear();
            metronomeBeatDots.Clear();
            for (int i = 0; i < beats; i++)
            {
                var dot = new Microsoft.UI.Xaml.Shapes.Ellipse { Width = 12, Height = 12 };
                // The first dot of the bar uses the accent brushes.
                dot.Fill = BeatBrush(i == 0, false);
                metronomeBeatDots.Add(dot);
                MetronomeBeatPanel.Children.Add(dot);
            }
            // Resetting the shown beat to -1 makes the next ShowMetronomeBeat call repaint against
            // the new dots.
            metronomeShownBeat = -1;
        }

        private static Microsoft.UI.Xaml.Media.Brush BeatBrush(bool accent, bool active)
        {
            if (!active)
                return ThemeBrushes.Follow(accent ? "BeatDotAccentIdleBrush" : "BeatDotIdleBrush");
            return ThemeBrushes.Follow(accent ? "BeatDotAccentActiveBrush" : "BeatDotActiveBrush");
        }

        /// <summary>メトロノームのタブが見えていて有効なときだけ拍ドットの時計を動かす。</summary>
        private void UpdateMetronomeBeatTimer()
        {
            // The timer should run only when the metronome tab and the player tabs are both
            // visible and the current record is enabled.
            bool wanted = MetronomeTabPanel.Visibility == Visibility.Visible
                          && PlayerTabsPanel.Visibility == Visibility.Visible
                          && BgmMetronome.CurrentRecord?.enabled == true;
            if (wanted)
            {
                if (metronomeBeatTimer == null)
                {
                    metronomeBeatTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
                    metronomeBeatTimer.Tick += MetronomeBeatTimer_Tick;
                }
                if (!metronomeBeatTimer.IsEnabled) metronomeBeatTimer.Start();
            }
            else if (metronomeBeatTimer?.IsEnabled == true)
            {
                metronomeBeatTimer.Stop();
                // When the timer stops, passing -1 paints every dot in its idle brush so no beat
                // stays lit.
                ShowMetronomeBeat(-1);
            }
        }

        /// <summary>毎拍ではなく約 30ms ごと。切り替わったときだけ色を塗る。</summary>
        private void MetronomeBeatTimer_Tick(object sender, object e)
        {
            var native = AsioManager.InstanceOrNull?.NativeCore;
            int beat = -1;
            if (native != null
                && native.TryGetBgmClickStatus(out var st)
                && st.Enabled != 0
                && st.LastBeatQpc > 0)
            {
                // A dot stays lit only within 0.15 s of the last click. After that, beat is -1 and
                // all dots fall back to idle between clicks.
                double age = (double)(Stopwatch.GetTimestamp() - st.LastBeatQpc) / Stopwatch.Frequency;
                if (age >= 0 && age < 0.15)
                    beat = st.LastBeatInBar;
            }
            ShowMetronomeBeat(beat);
        }

        private void ShowMetronomeBeat(int beat)
        {
            // Brushes are reassigned only when the lit beat changes, not on every 30 ms tick.
            if (beat == metronomeShownBeat) return;
            metronomeShownBeat = beat;
            for (int i = 0; i < metronomeBeatDots.Count; i++)
                metronomeBeatDots[i].Fill = BeatBrush(i == 0, i == beat);
        }
    }
}
