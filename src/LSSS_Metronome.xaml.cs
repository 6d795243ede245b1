/*
 * Edits the metronome's tempo, beats per bar and volume, stores them in
 * appSetting.metronomeSetting, and passes each change to AuxSoundEngine.Metronome. The constructor
 * restores the stored values, adds the output-route menu and starts a 40 ms poll that reads the
 * engine's running state and audible beat to light one dot per beat. Control handlers ignore
 * events while `restoring` is true, which lasts until Root.Loaded has re-applied the settings.
 * Edits are saved once no change has come for 400 ms, and closing the window stops the poll, saves
 * at once and stops the metronome.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Windows.UI.Core;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Shapes;
using PribeZa.NativeBridge;

namespace PribeZa
{
    /// <summary>
    /// メトロノームの設定・開始停止を行う窓。
    /// テンポ・拍数・音量は <c>AppSetting.metronomeSetting</c> に保存し、窓を開いたときも復元する。
    /// 開始停止は音響エンジン(<see cref="AuxSoundEngine"/>.Metronome)、拍ドット表示は音響エンジンの
    /// 現在拍から読む(40ms ごとのポーリング)。ポーリングは窓が閉じたら止める。
    /// </summary>
    public sealed partial class LSSS_Metronome : Window
    {
        private readonly AppSetting appSetting = AppSetting.Instance;

        /// <summary>拍ドット要素(表示中の拍数と同じ個数)。</summary>
        private readonly List<Ellipse> beatDots = new List<Ellipse>();
        /// <summary>
        /// beatTimer lives for the whole window and is nulled on close; saveTimer is created on the
        /// first SaveLater call and reused after that.
        /// </summary>
        private DispatcherTimer? beatTimer;
        private DispatcherTimer? saveTimer;

        /// <summary>窓の状態を設定へ写している最中か(値変更イベントで書き戻さないためのガード)。</summary>
        private bool restoring = true;
        /// <summary>ポーリングが前回見た動作状態(開始停止の操作ではなくタイマーで止まった場合を拾うため)。</summary>
        private bool lastShownRunning;
        /// <summary>ポーリングが前回表示した拍順。範囲外は未表示扱い。</summary>
        private int lastShownBeat = -1;

        public LSSS_Metronome()
        {
            InitializeComponent();
            SliderValueEntry.AttachPercent(VolumeSlider, "メトロノームの音量", 1d, 1d);
            WindowGroup.Register(this);

            appSetting.uiSetting.metronomeWindow.AttachTo(this, 380, 470, false);

            RestoreFromSettings();

            // 出力先の設定(Windows標準の既定を使う/特定の再生端末を指定する)。AuxSoundEngine.MetronomeRoute で
            // 端末を引く。
            AudioOutputRouteMenuUi.Insert(MoreMenu, 0,
                () => AuxSoundEngine.MetronomeRoute,
                (route) =>
                {
                    // After the route changes, the note is refreshed and a save is scheduled, as
                    // with the other settings.
                    AuxSoundEngine.SetRoute(true, route);
                    UpdateRouteNote();
                    SaveLater();
                });
            // 末尾の区切り線が下端に残らないよう整える。
            if (MoreMenu.Items.Count > 1 && MoreMenu.Items[^1] is MenuFlyoutSeparator)
            {
                // The trailing item is removed only when it is a separator and at least one other
                // item remains.
                MoreMenu.Items.RemoveAt(MoreMenu.Items.Count - 1);
            }
            // メニューを開くたびに出力先の表示を最新へ合わせる。
            MoreMenu.Opening += (_, _) => UpdateRouteNote();
            // Sets the note once at construction, so it is correct before the menu is first
            // opened.
            UpdateRouteNote();

            // 別の窓から戻ると状態が変わっていることがあるので、表示のたびに設定から写し直す。
            Root.Loaded += (_, _) => { RestoreFromSettings(); restoring = false; };

            // 拍の表示のため、生成直後から動かし続ける。
            // 止めているときは拍ドットを更新しない。
            beatTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
            beatTimer.Tick += BeatTimer_Tick;
            // The timer keeps ticking while the metronome is stopped; each tick then only checks
            // for a change in running state and returns.
            beatTimer.Start();

            WindowEventHooks.AddClosed(this, (_, _) =>
            {
                beatTimer?.Stop();
                beatTimer = null;
                saveTimer?.Stop();
                // The pending save timer is stopped first so it cannot fire after close, and
                // SaveNow writes any change it was still holding.
                SaveNow();
                // 閉じたメトロノームが鳴り続けないようにする。
                try { AuxSoundEngine.Metronome.Stop(); } catch (Exception) { /* 鳴らないだけ */ }
            });
        }

        /// <summary>設定の値を画面へ写す。</summary>
        private void RestoreFromSettings()
        {
            appSetting.NormalizeAuxSoundSettings();

            AppSetting.MetronomeSetting ms = appSetting.metronomeSetting;
            BpmSlider.Value = ms.bpm;
            VolumeSlider.Value = Math.Round(ms.volume * 100);
            // The combo index is beats minus one, so 4 beats selects index 3; a stored 12 clamps
            // to index 7, which is 8 beats.
            BeatsCombo.SelectedIndex = Math.Clamp(ms.beatsPerBar - 1, 0, 7);

            // The restored values are also pushed to the engine, so sound and display agree before
            // any control is touched.
            AuxSoundEngine.Metronome.SetTempo(ms.bpm, ms.beatsPerBar);
            AuxSoundEngine.Metronome.Volume = ms.volume;

            UpdateBpmText();
            UpdateVolumeText();
            RebuildBeatDots();
            UpdateStartStopButton();
        }

        /// <summary>拍数に合わせて拍ドットを作り直す(拍1は少し目立たせる)。</summary>
        private void RebuildBeatDots()
        {
            int beats = appSetting.metronomeSetting.beatsPerBar;
            BeatPanel.Children.Clear();
            beatDots.Clear();

            for (int i = 0; i < beats; i++)
            {
                bool downbeat = i == 0;
                var dot = new Ellipse
                {
                    Width = 14,
                    Height = 14,
                    VerticalAlignment = VerticalAlignment.Center,
                    Fill = IdleBrush(downbeat)
                };
                beatDots.Add(dot);
                BeatPanel.Children.Add(dot);
            }

            // -1 matches no dot, so the next running tick repaints the new set of dots.
            lastShownBeat = -1;
        }

        /// <summary>待機中の拍ドットの塗り(アクセント拍は別の色にする)。</summary>
        private static Microsoft.UI.Xaml.Media.Brush IdleBrush(bool accent)
            => ThemeBrushes.Follow(accent ? "BeatDotAccentIdleBrush" : "BeatDotIdleBrush");

        private static Microsoft.UI.Xaml.Media.Brush ActiveBrush(bool accent)
            => ThemeBrushes.Follow(accent ? "BeatDotAccentActiveBrush" : "BeatDotActiveBrush");

        // ------------------------------------------------------------------
        // 拍の表示
        // ------------------------------------------------------------------

        private void BeatTimer_Tick(object? sender, object? e)
        {
            bool running = AuxSoundEngine.Metronome.IsRunning;
            // A flip in IsRunning can come from outside this window's button, so the button label
            // and the dots are brought up to date here.
            if (running != lastShownRunning)
            {
                lastShownRunning = running;
                UpdateStartStopButton();

                if (!running)
                {
                    ResetBeatDots();
                }
            }

            if (!running)
            {
                return;
            }

            // 聴こえている拍。ネイティブ側から取れるときはそちらの値を使う。
            int beat = NativeAuxSound.TryGetAudibleMetronomeBeat(out int nativeBeat)
                ? nativeBeat
                : AuxSoundEngine.Metronome.CurrentBeat;
            // With 4 dots, a beat of 4 or -1 becomes 0, so the first dot lights up.
            if (beat < 0 || beat >= beatDots.Count)
            {
                // 範囲外の値は先頭の拍に寄せる。
                beat = 0;
            }

            // Repaints only when the beat changes. At 120 BPM a beat lasts 500 ms, so about 12
            // ticks in a row see the same beat and return here.
            if (beat == lastShownBeat)
            {
                return;
            }
            lastShownBeat = beat;

            for (int i = 0; i < beatDots.Count; i++)
            {
                // Exactly one dot uses the active brush. Dot 0 takes the accent variant in both
                // states.
                beatDots[i].Fill = i == beat ? ActiveBrush(i == 0) : IdleBrush(i == 0);
            }
        }

        private void ResetBeatDots()
        {
            for (int i = 0; i < beatDots.Count; i++)
            {
                beatDots[i].Fill = IdleBrush(i == 0);
            }
            // Reset to -1 so the first running tick afterwards repaints, even if its beat equals
            // the one last shown.
            lastShownBeat = -1;
        }

        private void UpdateStartStopButton()
        {
            StartStopButton.Content = AuxSoundEngine.Metronome.IsRunning ? "停止" : "開始";
        }

        // ------------------------------------------------------------------
        // 操作
        // ------------------------------------------------------------------

        private void StartStopButton_Click(object sender, RoutedEventArgs e)
        {
            ClickTrack metronome = AuxSoundEngine.Metronome;

            if (metronome.IsRunning)
            {
                metronome.Stop();
            }
            else
            {
                // Prepare is called only on the start path, just before Start.
                AuxSoundEngine.Prepare();
                metronome.Start();
            }

            // Matching lastShownRunning here stops the next tick from treating this change as an
            // outside one and repeating the update.
            lastShownRunning = metronome.IsRunning;
            UpdateStartStopButton();
            // Reads IsRunning after the call instead of assuming the toggle worked, so a Start
            // that did not take effect still shows 開始.
            if (!metronome.IsRunning)
            {
                ResetBeatDots();
            }
        }

        private void BpmSlider_ValueChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
        {
            if (restoring)
            {
                return;
            }

            // The slider value is rounded to a whole tempo, so 120.6 becomes 121.
            ApplyBpm((int)Math.Round(e.NewValue));
        }

        /// <summary>テンポを適用する(スライダー・数値欄の共通処理)。</summary>
        private void ApplyBpm(int bpm)
        {
            // Out-of-range input is clamped, so 350 becomes 300 and 10 becomes 30. The current
            // beatsPerBar is passed again because SetTempo takes both values.
            bpm = Math.Clamp(bpm, 30, 300);
            appSetting.metronomeSetting.bpm = bpm;
            AuxSoundEngine.Metronome.SetTempo(
                bpm,
                appSetting.metronomeSetting.beatsPerBar);

            UpdateBpmText();
            // Clears the highlight so the dots restart from the idle state after a tempo change.
            ResetBeatDots();
            SaveLater();
        }

        /// <summary>テンポ表示のダブルタップで数値を入力できるようにする(スライダーは大雑把に動かす用のため)。</summary>
        private void BpmValue_DoubleTapped(object sender, Microsoft.UI.Xaml.Input.DoubleTappedRoutedEventArgs e)
        {
            int min = 30, max = 300;
            ValueInputFlyout.Show(
                BpmValueBorder,
                $"{min}〜{max}",
                appSetting.metronomeSetting.bpm.ToString(CultureInfo.InvariantCulture),
                (text) =>
                {
                    // Parsing uses the invariant culture, so "120.5" uses a dot. Returning null
                    // rejects the text, while out-of-range numbers are accepted here and clamped
                    // on commit.
                    if (!double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out double parsed))
                    {
                        return null;
                    }
                    return parsed;
                },
                (value) =>
                {
                    // Rounded before clamping, so "512.4" becomes 300 and "29.6" becomes 30.
                    int bpm = Math.Clamp((int)Math.Round(value), min, max);
                    restoring = true;   // スライダーへ戻したときに ValueChanged で二重に適用しない
                    BpmSlider.Value = bpm;
                    restoring = false;
                    // ApplyBpm is called directly, so the new tempo is applied exactly once.
                    ApplyBpm(bpm);
                });
        }

        private void BeatsCombo_SelectionChanged(object sender, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e)
        {
            if (restoring)
            {
                return;
            }

            // Indexes 0–7 map to 1–8 beats; no selection (-1) clamps to 1.
            int beats = Math.Clamp(BeatsCombo.SelectedIndex + 1, 1, 8);
            appSetting.metronomeSetting.beatsPerBar = beats;
            AuxSoundEngine.Metronome.SetTempo(
                appSetting.metronomeSetting.bpm,
                beats);

            RebuildBeatDots();
            SaveLater();
        }

        private void VolumeSlider_ValueChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
        {
            if (restoring)
            {
                return;
            }

            // The slider's 0–100 range maps to 0–1, so 75 becomes 0.75. Anything outside is
            // clamped.
            float volume = (float)Math.Clamp(e.NewValue / 100.0, 0.0, 1.0);
            appSetting.metronomeSetting.volume = volume;
            AuxSoundEngine.Metronome.Volume = volume;

            UpdateVolumeText();
            SaveLater();
        }

        private void UpdateBpmText()
        {
            BpmText.Text = $"{appSetting.metronomeSetting.bpm} BPM";
        }

        /// <summary>「これはどこから鳴っているか」の一行。
        /// メニューを開くたびと出力先を変えたときに呼ぶ。</summary>
        private void UpdateRouteNote()
        {
            RouteNoteText.Text = AudioOutputRouteMenu.Describe("クリック音", AuxSoundEngine.MetronomeRoute);
        }

        private void UpdateVolumeText()
        {
            // The stored 0–1 volume is shown as a whole percent, so 0.75 shows as "75%".
            VolumeText.Text = $"{Math.Round(appSetting.metronomeSetting.volume * 100)}%";
        }

        /// <summary>値が一息ついてから設定を保存する(スライダー操作中に毎回書かない)。</summary>
        private void SaveLater()
        {
            if (saveTimer is null)
            {
                saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
                // The tick stops the timer before saving, so each burst of changes produces one
                // save.
                saveTimer.Tick += (_, _) =>
                {
                    saveTimer?.Stop();
                    SaveNow();
                };
            }

            // Stopping and starting again restarts the 400 ms countdown, so the save happens 400
            // ms after the last change in a burst.
            saveTimer.Stop();
            saveTimer.Start();
        }

        private void SaveNow()
        {
            try
            {
                // Any exception from Save is swallowed, so closing the window and later edits
                // still go ahead.
                appSetting.Save();
            }
            catch (Exception) { /* 保存できなくても操作は続ける */ }
        }
    }
}
