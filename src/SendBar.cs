/*
 * A reverb control that pairs an ON/OFF label button with a 0–1 send slider and keeps the Send
 * dependency property and the slider in step both ways. Writes to Send from outside pass through
 * SyncSliderFromSend, which sets the slider while suppressSliderEvent is raised, so no user event
 * fires. Slider changes made by the user write Send back and raise SendChangedByUser. The button
 * flips ReverbEnabled and raises EnabledChangedByUser. The property callback then restyles the
 * button and collapses the slider, leaving Send untouched.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Windows.Devices.Midi;
using Windows.Graphics;
using Windows.Graphics.Display;

namespace PribeZa;

    /// <summary>
    /// リバーブ送り量（0〜1）と ON/OFF を操作するバー。
    /// </summary>
    public sealed class SendBar : UserControl
    {
        /// <summary>
        /// Defaults to true. Any change, including one from a binding, refreshes the visuals
        /// through the callback, but only ToggleReverbByUser raises EnabledChangedByUser.
        /// </summary>
        public static readonly DependencyProperty ReverbEnabledProperty =
            DependencyProperty.Register(
                nameof(ReverbEnabled),
                typeof(bool),
                typeof(SendBar),
                new PropertyMetadata(true, OnReverbEnabledPropertyChanged));

        public bool ReverbEnabled
        {
            get => (bool)GetValue(ReverbEnabledProperty);
            set => SetValue(ReverbEnabledProperty, value);
        }

        /// <summary>
        /// Raised for every slider change not made by SyncSliderFromSend: drag, keyboard, the
        /// double-tap reset and the flyout entry. It always carries the value clamped to 0–1.
        /// </summary>
        public event EventHandler<double>? SendChangedByUser;

        public event EventHandler<bool>? EnabledChangedByUser;

        /// <summary>
        /// The default of 0.0 matches the slider's initial Value, so the two agree from
        /// construction without a sync.
        /// </summary>
        public static readonly DependencyProperty SendProperty =
            DependencyProperty.Register(
                nameof(Send),
                typeof(double),
                typeof(SendBar),
                new PropertyMetadata(0.0, OnSendPropertyChanged));

        /// <summary>スライダー高さ。設定窓の送りバーと統一。</summary>
        internal const double CompactSliderHeight = 28.0;

        private readonly ValueThumbSlider slider;
        private readonly TextBlock labelText;
        private Button? labelButton;
        /// <summary>
        /// True only while SyncSliderFromSend writes the slider, so OnSliderValueChanged can tell
        /// programmatic updates from user ones.
        /// </summary>
        private bool suppressSliderEvent;

        private static void OnReverbEnabledPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((SendBar)d).UpdateEnabledVisual();
        }

        /// <summary>スライダ値を保持したまま有効状態だけ切り替える（ユーザー操作由来）。</summary>
        public void ToggleReverbByUser()
        {
            var next = !ReverbEnabled;
            // The property is set before the event, so handlers that read ReverbEnabled already
            // see the new state.
            ReverbEnabled = next;
            EnabledChangedByUser?.Invoke(this, next);
        }

        /// <summary>ラベルボタンに ON/OFF 切り替えのキーボードアクセラレータを設定する。</summary>
        public void SetToggleAccelerator(Windows.System.VirtualKey key)
        {
            if (labelButton is null) return;
            // Clearing first means repeated calls replace the accelerator rather than stacking
            // several keys.
            labelButton.KeyboardAccelerators.Clear();
            labelButton.KeyboardAccelerators.Add(new KeyboardAccelerator
            {
                Key = key,
                Modifiers = Windows.System.VirtualKeyModifiers.None,
            });
        }

        /// <summary>ツールチップを ON/OFF 込みのショートカット表示に更新する。</summary>
        public string LabelToolTip
        {
            set
            {
                // Write-only; it replaces the tooltip set on the button in the constructor.
                if (labelButton is not null)
                    ToolTipService.SetToolTip(labelButton, value);
            }
        }

        public double Send
        {
            get => (double)GetValue(SendProperty);
            set => SetValue(SendProperty, value);
        }

        public SendBar()
        {
            slider = new ValueThumbSlider
            {
                ThumbKind = ValueThumbKind.Reverb,
                Minimum = 0.0,
                Maximum = 1.0,
                StepFrequency = 0.01,
                SmallChange = 0.01,
                LargeChange = 0.1,
                Value = 0.0,
                IsThumbToolTipEnabled = false,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(2, 0, 2, 0),
            };
            // 設定窓の送りバーと同じスリム化
            slider.Resources["SliderHorizontalHeight"] = CompactSliderHeight;
            AutomationProperties.SetName(slider, "リバーブ送り量");
            slider.ValueChanged += OnSliderValueChanged;
            // The reset to 0 is not suppressed, so it updates Send and raises SendChangedByUser
            // just like a drag.
            slider.DoubleTapped += (_, e) =>
            {
                slider.Value = 0;
                e.Handled = true;
            };
            ToolTipService.SetToolTip(slider, "残響の量。ダブルクリックで 0、右クリックで数値を入力します。");

            // 左ラベルはリバーブの ON/OFF ボタン。無効時はスライダーを畳む。
            labelText = new TextBlock
            {
                Text = "リバーブ",
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var button = new Button
            {
                Content = labelText,
                Style = (Style)Application.Current.Resources["RaisedMiniButtonStyle"],
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 2, 0),
            };
            labelButton = button;
            button.Click += (_, _) => ToggleReverbByUser();
            ToolTipService.SetToolTip(button, "リバーブの ON / OFF。送り量は保持されます。");
            // The flyout is prefilled with Send as a whole percent; for example, 0.42 shows "42".
            // An accepted entry is written to the slider and so raises the user event.
            slider.RightTapped += (_, e) =>
            {
                e.Handled = true;
                ValueInputFlyout.Show(
                    slider,
                    "0 〜 100 %",
                    $"{Math.Clamp(Send, 0, 1) * 100:0}",
                    text => ParsePercent(text),
                    v => slider.Value = v);
            };

            var grid = new Grid();
            // The Auto column sizes to the button, and the star column gives the slider all the
            // remaining width.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(button, 0);
            Grid.SetColumn(slider, 1);
            grid.Children.Add(button);
            grid.Children.Add(slider);

            Content = new Border
            {
                Child = grid,
                // 枠・padding は共通スタイル
                Style = (Style)Application.Current.Resources["CompactAudioBarBorderStyle"],
            };

            // Runs once after labelButton is assigned, so the initial style and slider visibility
            // match the default ReverbEnabled.
            UpdateEnabledVisual();
        }

        private static double? ParsePercent(string? text)
        {
            // Surrounding spaces and trailing percent signs are dropped, and invariant culture
            // means "12.5" always parses with a dot. For example, " 150 % " becomes "150", is
            // clamped to 100 and returns 1.0; "abc" returns null.
            var s = (text ?? "").Trim().TrimEnd('%').Trim();
            return double.TryParse(s, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var percent)
                ? Math.Clamp(percent, 0, 100) / 100.0
                : null;
        }

        private void UpdateEnabledVisual()
        {
            if (labelButton is null) return;

            // After the style swap, padding, minimum size and corner radius are set again in both
            // states, so the button keeps the same compact size whether on or off.
            labelButton.Style = (Style)Application.Current.Resources[
                ReverbEnabled ? "ReverbActiveButtonStyle" : "RaisedMiniButtonStyle"];
            labelButton.Padding = new Thickness(5, 1, 5, 1);
            labelButton.MinWidth = 0;
            labelButton.MinHeight = 0;
            labelButton.CornerRadius = new CornerRadius(4);
            labelText.Opacity = 1;
            labelText.TextDecorations = Windows.UI.Text.TextDecorations.None;

            // Turning reverb off only hides the slider; its value and Send stay as they were.
            if (slider is not null)
                slider.Visibility = ReverbEnabled ? Visibility.Visible : Visibility.Collapsed;
        }

        private static void OnSendPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var bar = (SendBar)d;
            var send = (double)e.NewValue;
            // This also runs when OnSliderValueChanged writes Send. The slider already holds that
            // value then, so the tolerance check returns early and no loop forms.
            bar.SyncSliderFromSend(send);
        }

        /// <summary>外部から Send を変えたときもスライダーに反映する。</summary>
        private void SyncSliderFromSend(double send)
        {
            if (slider is null)
                return;
            // Send itself is not coerced, so an outside value of 1.5 moves the slider to 1.0 while
            // Send still reads 1.5.
            var v = Math.Clamp(send, 0.0, 1.0);
            if (Math.Abs(slider.Value - v) < 0.0001)
                return;

            // The finally block lowers the flag even if setting Value throws; otherwise every
            // later user change would be ignored.
            suppressSliderEvent = true;
            try
            {
                slider.Value = v;
            }
            finally
            {
                suppressSliderEvent = false;
            }
        }

        private void OnSliderValueChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (suppressSliderEvent)
                return;
            var clamped = Math.Clamp(e.NewValue, 0.0, 1.0);
            // Send is written before the event, so handlers that read Send see the new value.
            Send = clamped;
            SendChangedByUser?.Invoke(this, clamped);
        }
    }
