/*
 * Builds the pieces that make up the channel strip window's section pages: graph-and-knob grids,
 * bordered groups, header rows, collapsed detail notes and gain-reduction bars. All page switching
 * goes through SelectNavItem, which marks the matching menu item and then calls ShowPage;
 * ShowSection and the voice changer toggle both use it. Whether the voice changer item is shown
 * lives in voiceChangerRevealed, and ApplyVoiceChangerVisibility copies it onto the item. The file
 * also reads the mic pre-strip reduction values from the native core's diagnostics and picks route
 * labels according to the strip's target.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.System;

namespace PribeZa
{
    public sealed partial class ChannelStripWindow : Window
    {
        /// <summary>
        /// Neither child gets a Grid.Row or Grid.Column here, so both start in row 0, column 0. The
        /// tuple is stored in graphSplits so the grid and both of its parts stay reachable after
        /// this returns.
        /// </summary>
        Grid CreateGraphSplit(FrameworkElement graph, FrameworkElement knobs)
        {
            graph.VerticalAlignment = VerticalAlignment.Top;   // グラフは原寸でページ上端に並べる（引き伸ばさない）
            knobs.VerticalAlignment = VerticalAlignment.Top;
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
            // The second column starts at zero width, so at first only the star column takes up
            // space.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.0) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });                 // グラフ
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });                  // ノブ
            grid.Children.Add(graph);
            grid.Children.Add(knobs);
            graphSplits.Add((grid, graph, knobs));
            return grid;
        }

        // ページ上の行群を一つのセクションにまとめる（FxGroupBorderStyle＝薄背景＋薄枠の角丸）。
        static Border CreateGroup(UIElement content)
        {
            return new Border { Style = (Style)Application.Current.Resources["FxGroupBorderStyle"], Child = content };
        }

        // セクション冒頭に出す文脈行（遅延・ルーティング等）。
        static FlowRowPanel CreateHeaderRow(params UIElement[] children)
        {
            var row = new FlowRowPanel();
            foreach (var c in children) row.Children.Add(c);
            return row;
        }

        // 「もっと詳しく」折りたたみノート（既定は折りたたみ）
        static Expander CreateDetails(params UIElement[] notes)
        {
            var list = new StackPanel { Spacing = 6 };
            foreach (var n in notes) list.Children.Add(n);
            return new Expander { Header = "もっと詳しく", IsExpanded = false, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, Content = list };
        }

        // ゲインリダクションの横バー（トラック＋ScaleTransformで伸縮するFill）
        static Border CreateGrBar(ScaleTransform scale)
        {
            return new Border
            {
                Style = (Style)Application.Current.Resources["FxGrTrackBorderStyle"],
                VerticalAlignment = VerticalAlignment.Center,
                Child = new Border { Style = (Style)Application.Current.Resources["FxGrFillBorderStyle"], RenderTransform = scale },
            };
        }

        /// <summary>
        /// Example: if GrBarFullScaleDb were 12, then 6 dB gives a ratio of 0.5, 15 dB clamps to 1,
        /// and a negative reading clamps to 0.
        /// </summary>
        static void SetGrBar(ScaleTransform scale, float grDb)
        {
            var ratio = Math.Clamp(grDb / GrBarFullScaleDb, 0.0, 1.0);
            // ScaleX is written only when the value changes, so repeated equal readings leave the
            // transform alone.
            if (scale.ScaleX != ratio) scale.ScaleX = ratio;
        }

        internal void ShowSection(string tag)
        {
            SelectNavItem(tag);
        }

        // マイク前段ストリップの各ステージ削減量（dB）を読む。ブリッジ無し・取得失敗時はすべて0。
        // 戻り＝(コンプ, ディエッサー, リミッタ)
        internal static (float Comp, float DeEsser, float Limiter) ReadMicReductionDb()
        {
            // With no AsioManager instance, the null-conditional makes bridge null, and the next
            // line returns all zeros.
            var bridge = AsioManager.InstanceOrNull?.NativeCore;
            if (bridge == null || !bridge.TryGetDiagnostics(out var diag)) return (0f, 0f, 0f);
            return (diag.MicPreStripCompReductionDb, diag.MicPreStripDeEsserReductionDb, diag.MicPreStripLimiterReductionDb);
        }

        void SelectNavItem(string tag)
        {
            if (navView != null)
            {
                foreach (var item in navView.MenuItems)
                {
                    // There is no break, so if several items share a tag, the last one wins.
                    // Entries that are not NavigationViewItem are skipped.
                    if (item is NavigationViewItem nvi && nvi.Tag as string == tag) navView.SelectedItem = nvi;
                }
            }
            // ShowPage runs even when navView is null or no item matched, so the page still
            // switches without a menu selection.
            ShowPage(tag);
        }

        void OnRootKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
        {
            if (e.Key != VirtualKey.V) return;                  // Vキー＝ボイスチェンジャー項目の表示切替
            if (voiceChangerNavItem == null) return;            // 項目が無いときは反応しない
            // テキスト入力中はVキーで切り替えない
            if (Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(Content.XamlRoot) is TextBox) return;
            ToggleVoiceChangerVisibility();
            // The key counts as consumed only after the toggle has actually happened.
            e.Handled = true;
        }

        void ApplyVoiceChangerVisibility()
        {
            if (voiceChangerNavItem == null) return;
            voiceChangerNavItem.Visibility = voiceChangerRevealed ? Visibility.Visible : Visibility.Collapsed;
        }

        void ToggleVoiceChangerVisibility()
        {
            // The flag is flipped before it is applied, so the item's visibility matches the new
            // state before any navigation happens.
            voiceChangerRevealed = !voiceChangerRevealed;
            ApplyVoiceChangerVisibility();
            if (voiceChangerRevealed)
            {
                SelectNavItem("VoiceChanger");   // 表示にトグルした折はVC窓へ切り替え
                return;
            }
            // 隠すにトグルしたとき：いまVC窓を開いていたらEQへ戻す（選択中項目が消えて窓だけ残る取り残しを防ぐ）
            if (pages.TryGetValue("VoiceChanger", out var vcPage) && vcPage.Visibility == Visibility.Visible)
            {
                SelectNavItem("EQ");
            }
        }

        // 行＋説明を1ページに縦に並べる
        static StackPanel CreatePage(params UIElement[] children)
        {
            var panel = new StackPanel { Spacing = 10 };
            foreach (var c in children) panel.Children.Add(c);
            return panel;
        }

        static TextBlock CreateNote(string text)
        {
            return new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Opacity = 0.72, FontSize = 12 };
        }

        /// <summary>
        /// Self gets all three route labels, and each master target gets only its own. Any other
        /// target falls to the default pair of monitor and broadcast labels.
        /// </summary>
        string[] RouteNames()
        {
            switch (target)
            {
                case StripTarget.Self:
                    return new[] { "相手に届く音", "モニター", "配信・録音" };
                case StripTarget.MonitorMaster:
                    return new[] { "モニター" };
                case StripTarget.BroadcastMaster:
                    return new[] { "配信・録音" };
                case StripTarget.SendMaster:
                    return new[] { "相手に届く音" };
                default:
                    return new[] { "モニター", "配信・録音" };
            }
        }

        // リミッタ天井線の色（警告色）
        static SolidColorBrush LimCeilingBrush => ChartPalette.InstrumentBrush(ChartRole.Warn);

        // 圧縮カーブの色
        static SolidColorBrush CompCurveBrush => ChartPalette.InstrumentBrush(ChartRole.Series6);

        // 圧縮ドットの色（メーターのピーク色に追従）
        static SolidColorBrush CompDotBrush => ThemeBrushes.Follow("MeterPeakBrush");
    }
}
