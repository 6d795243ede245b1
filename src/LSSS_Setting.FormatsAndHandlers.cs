/*
 * Part of the LSSS_Setting window class: static helpers that turn counts, byte sizes, usage tuples
 * and milliseconds into display strings, select or add combo box items by their Tag, and read the
 * broadcast mixer's jitter buffer as text. XAML event handlers here do no work themselves and
 * forward each change to methods such as OnCrossDeviceSelectionChanged, OnRecordingNamingChanged
 * and OnRecFileFormatChanged. Avatar rows are bound by hand: a local Apply copies the row model's
 * state into its controls once, then again on every PropertyChanged of that row.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Windows.Foundation;
using Microsoft.UI.Windowing;

namespace PribeZa
{
    /// <summary>
    /// LSSS・キャラクター設定ウィンドウ。
    /// </summary>
    public sealed partial class LSSS_Setting : Window
    {
        /// <summary>
        /// Six series roles in fixed order, Series1 through Series6.
        /// </summary>
        private static readonly ChartRole[] PlcLatencyGraphRoles = new ChartRole[]
        {
            ChartRole.Series1, ChartRole.Series2, ChartRole.Series3,
            ChartRole.Series4, ChartRole.Series5, ChartRole.Series6
        };

        private static readonly TimeSpan PlcLatencyGraphInterval = TimeSpan.FromMilliseconds(50);

        // ------------------------------------------------------
        // 表示用フォーマット
        // ------------------------------------------------------

        internal static void SetCountText(TextBlock text, long? value)
        {
            // A null value shows an em dash; N0 adds digit grouping for the current culture, so
            // 1234567 becomes "1,234,567" under en-US.
            string display = value?.ToString("N0") ?? "—";
            // Text is written only when it differs, which skips a needless update; the tooltip is
            // still set on every call.
            if (text.Text != display)
            {
                text.Text = display;
            }
            ToolTipService.SetToolTip(text, display);
        }

        /// <summary>
        /// Thresholds use 1024-based units, so 1536 gives "1.5 KB" and 5368709120 gives "5.00 GB";
        /// negative sizes fall through to the plain byte branch.
        /// </summary>
        internal static string FormatBytes(long bytes)
        {
            if (bytes >= 1024L * 1024 * 1024) return $"{bytes / 1073741824d:F2} GB";
            if (bytes >= 1024L * 1024) return $"{bytes / 1048576d:F1} MB";
            if (bytes >= 1024L) return $"{bytes / 1024d:F1} KB";
            return $"{bytes:N0} B";
        }

        internal static string FormatUsage((int Count, long Bytes) usage)
        {
            // A zero count yields "0 件" whatever the byte total; otherwise bytes are always shown
            // in MB, so (3, 2097152) gives "3 件 / 2.0 MB".
            if (usage.Count != 0)
            {
                return $"{usage.Count} 件 / {usage.Bytes / 1048576d:F1} MB";
            }
            return "0 件";
        }

        internal static void AddFamilyItemIfMissing(ComboBox combo, string family, string label)
        {
            // The duplicate check runs only for a non-empty family, so an empty family is added on
            // every call.
            if (family.Length > 0 && combo.Items.OfType<ComboBoxItem>().Any(i => (string)i.Tag == family))
            {
                return;
            }
            combo.Items.Add(new ComboBoxItem { Content = label, Tag = family });
        }

        internal static void SelectFamilyItem(ComboBox combo, string family)
        {
            var items = combo.Items.OfType<ComboBoxItem>();
            // With no Tag match the first item is chosen; a combo holding no ComboBoxItem makes
            // First throw.
            combo.SelectedItem = items.FirstOrDefault(i => (string)i.Tag == family) ?? items.First();
        }

        internal static string FormatMilliseconds(double value)
        {
            // Written as a negated comparison so NaN, which fails every comparison, is caught
            // along with negatives.
            if (!(value >= 0d))
            {
                return "未取得";
            }
            // Up to two decimals with trailing zeros dropped: 12.345 gives "12.35ms", 20 gives
            // "20ms".
            return $"{value:0.##}ms";
        }

        internal static string GetJitterBufferText()
        {
            AudioMixer mixer = SessionManager.Instance.BroadcastMixer;
            int sampleRate = AudioMixer.SampleRate;
            // A missing mixer or a non-positive rate yields "未取得" and avoids dividing by zero.
            if (mixer == null || sampleRate <= 0)
            {
                return "未取得";
            }
            // Samples are converted to milliseconds, for example 960 samples at 48000 Hz gives 960
            // * 1000 / 48000 = "20ms".
            return FormatMilliseconds(mixer.JitterBufferSamples * 1000d / sampleRate);
        }

        // ------------------------------------------------------
        // イベントハンドラ
        // ------------------------------------------------------

        private void CrossDeviceMainCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only the main combo passes true; the sub and extra combos pass false.
            OnCrossDeviceSelectionChanged(true);
        }

        private void CrossDeviceSubCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            OnCrossDeviceSelectionChanged(false);
        }

        private void CrossDeviceExtraCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            OnCrossDeviceSelectionChanged(false);
        }

        private void BroadcastDeviceCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateBroadcastSameHardwareWarning();
        }

        private void WasapiOption_Changed(object sender, RoutedEventArgs e)
        {
            UpdateWasapiChildEnabled();
        }

        private void RecordingNameTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The name text box, both naming combos and all six option toggles route to the same
            // OnRecordingNamingChanged.
            OnRecordingNamingChanged();
        }

        private void RecordingNamingCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            OnRecordingNamingChanged();
        }

        private void RecordingNamingOption1_Changed(object sender, RoutedEventArgs e)
        {
            OnRecordingNamingChanged();
        }

        private void RecordingNamingOption2_Changed(object sender, RoutedEventArgs e)
        {
            OnRecordingNamingChanged();
        }

        private void RecordingNamingOption3_Changed(object sender, RoutedEventArgs e)
        {
            OnRecordingNamingChanged();
        }

        private void RecordingNamingOption4_Changed(object sender, RoutedEventArgs e)
        {
            OnRecordingNamingChanged();
        }

        private void RecordingNamingOption5_Changed(object sender, RoutedEventArgs e)
        {
            OnRecordingNamingChanged();
        }

        private void RecordingNamingOption6_Changed(object sender, RoutedEventArgs e)
        {
            OnRecordingNamingChanged();
        }

        private void RecFileFormatCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            OnRecFileFormatChanged();
        }

        private void RecordingNamingCombo2_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            OnRecordingNamingChanged();
        }

        #region Setting Window UI Controls

        // ------------------------------------------------------
        // 設定変更に伴う再起動の要否を格納する内部クラス
        // ------------------------------------------------------
        public class ChangeSummary
        {
            /// <summary>
            /// Both flags start false and are only ever raised by code that inspects a change.
            /// </summary>
            public bool MonitorRestartRequired = false;
            public bool BroadcastRestartRequired = false;
        }

        // ------------------------------------------------------
        // アバター表示切替・VRM選択のリスト表示・選択状態へのリアクティブバインディング
        // ------------------------------------------------------

        private void BindAvatarLibraryList(ListView avatarList)
        {
            // Items come from AvatarRows; each row's visuals are wired separately by
            // BindAvatarLibraryRow.
            avatarList.ItemsSource = AvatarRows;
        }

        private static void BindAvatarLibraryRow(AvatarLibraryRowVm row, Border frame, Button switchButton, TextBox nameBox, TextBlock activeLabel, TextBlock vrmLabel, Image thumbnail)
        {
            // Rewrites every control from the row on each call rather than only the changed
            // property, so the event's property name is ignored.
            void Apply()
            {
                frame.BorderThickness = AvatarLibraryRowVm.ActiveToThickness(row.IsActive);
                frame.BorderBrush = AvatarLibraryRowVm.ActiveToBrush(row.IsActive);
                switchButton.Visibility = row.SwitchVisibility;
                nameBox.Text = row.Name ?? string.Empty;
                activeLabel.Visibility = row.ActiveVisibility;
                vrmLabel.Visibility = row.VrmVisibility;
                thumbnail.Source = row.Thumbnail;
            }

            // The first call brings the controls in line with the current row before any change
            // notification arrives.
            Apply();
            ((INotifyPropertyChanged)row).PropertyChanged += (_, _) => Apply();
        }
        #endregion
    }
}
