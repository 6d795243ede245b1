/*
 * Builds the per-row pieces of the playlist list: it applies a row view model's highlight, color
 * and missing state to a row template's controls, and it provides two editors for a row, a color
 * swatch picker and a lyric staging pattern combo box. Each editor builds all its controls in its
 * constructor and keeps the current pick in Chosen. Each user choice updates Chosen and then
 * refreshes that editor's visible state (swatch borders, check marks and automation status, or the
 * explanatory note). Callers read Chosen afterwards, and the staging editor's controls appear only
 * once AddTo places them in a panel.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace PribeZa;

public sealed partial class LSSS_Player : Window
{
    private static string lastDragLogKey = "";
    private static readonly string[] FadeOutButtonBgKeys = { "ButtonBackground", "ButtonBackgroundPointerOver", "ButtonBackgroundPressed" };
    private static readonly string[] FadeOutButtonFgKeys = { "ButtonForeground", "ButtonForegroundPointerOver", "ButtonForegroundPressed" };

    // ========================================================
    // プレイリスト一覧の行テンプレートの束縛。
    // 行の地の色とテーマ、色の帯、見つからない曲の名前の薄さを、行の状態と色から決めます。
    // ========================================================
    private static void ApplyPlaylistRowBindings(PlaylistItemViewModel item, Grid rowBody, Border stripe, TextBlock nameText)
    {
        // A null item leaves all four controls untouched, so the row keeps whatever values were
        // applied to it before.
        if (item is null)
        {
            return;
        }
        // Background and requested theme come from the same two inputs, Highlight and RowColor, so
        // they always change together.
        rowBody.Background = PlaylistItemViewModel.RowBackground(item.Highlight, item.RowColor);
        rowBody.RequestedTheme = PlaylistItemViewModel.RowTheme(item.Highlight, item.RowColor);
        stripe.Background = PlaylistItemViewModel.RowStripeBrush(item.RowColor);
        stripe.Visibility = PlaylistItemViewModel.RowStripeVisibility(item.RowColor);
        // Missing-track opacity also depends on RowColor, not only on IsMissing.
        nameText.Opacity = PlaylistItemViewModel.MissingOpacityFor(item.IsMissing, item.RowColor);
    }

    // ========================================================
    // プレイリストの行の色を選ぶコントロール。
    // 色は この PC の一覧だけにあり、相手には送りません。
    // ========================================================
    private sealed class RowColorPicker
    {
        /// <summary>
        /// Kept in the order added: the no-color swatch, then each palette entry, then at most one
        /// extra swatch for the current color; UpdateSelection walks this list to find the swatch
        /// whose Hex equals Chosen.
        /// </summary>
        private readonly List<(Button Button, string Hex, string Name)> swatches = new();
        private readonly Brush selectedBorder;
        private readonly Brush normalBorder;

        public FrameworkElement View { get; }

        /// <summary>いま選んでいる色（#RRGGBB / 空＝色なし）</summary>
        public string Chosen { get; private set; }

        public RowColorPicker(string current)
        {
            // Chosen is normalized before any swatch is built, so the exact string comparison in
            // UpdateSelection and the palette lookup below both see the normalized form, where
            // empty means no color.
            Chosen = PlaylistRowColor.Normalize(current);
            selectedBorder = AppTheme.Brush("AccentFillColorDefaultBrush");
            normalBorder = AppTheme.Brush("ControlStrokeColorDefaultBrush");

            var root = new StackPanel { Spacing = 4, Margin = new Thickness(0, 0, 0, 8) };
            root.Children.Add(new TextBlock { Text = "行の色" });

            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            root.Children.Add(row);
            // The empty hex makes this the no-color swatch; it is the one marked when Chosen is
            // empty.
            AddSwatch(row, "", "色なし");
            foreach (var swatch in PlaylistRowColor.Palette)
            {
                AddSwatch(row, swatch.Hex, swatch.Name);
            }
            // パレットにない色を選んでいるときは、その色をひとつ足して選んでいる状態にします。
            if (Chosen.Length > 0 && PlaylistRowColor.NameOf(Chosen) == null)
            {
                // Without this swatch no Hex would equal Chosen, and the picker would open with
                // nothing marked.
                AddSwatch(row, Chosen, $"いまの色 ({Chosen})");
            }

            root.Children.Add(UiStyles.WithRole(new TextBlock
            {
                Text = "一覧のこの行の地の色です。この PC の一覧だけで、相手には送りません。",
                TextWrapping = TextWrapping.Wrap
            }, TextRole.Caption));

            View = root;
            // Runs once after every swatch exists, so the starting color is already marked when
            // the view is first shown.
            UpdateSelection();
        }

        private void AddSwatch(Panel row, string hex, string name)
        {
            UIElement content;
            // The no-color swatch shows a text label instead of a colored square and has no check
            // icon to toggle.
            if (hex.Length == 0)
            {
                content = UiStyles.WithRole(new TextBlock
                {
                    Text = "なし",
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center
                }, TextRole.Caption);
            }
            else
            {
                var dot = new Border
                {
                    Width = 24,
                    Height = 24,
                    CornerRadius = new CornerRadius(4),
                    Background = PlaylistRowColorBrush.For(hex)
                };
                // The check icon starts collapsed; only UpdateSelection makes it visible.
                var mark = new FontIcon
                {
                    Glyph = "\uE73E",
                    FontSize = UiStyles.Size(TextRole.Body),
                    Foreground = PlaylistRowColorBrush.OnSwatch,
                    Visibility = Visibility.Collapsed
                };
                dot.Child = mark;
                content = dot;
            }

            // A text swatch gets a NaN width so it sizes to its label, while color swatches are
            // fixed at 32 by 32; the 2-pixel border is what UpdateSelection recolors.
            var button = new Button
            {
                Content = content,
                Padding = new Thickness(2),
                MinWidth = 0,
                MinHeight = 0,
                Width = hex.Length == 0 ? double.NaN : 32,
                Height = 32,
                BorderThickness = new Thickness(2)
            };
            ToolTipService.SetToolTip(button, name);
            AutomationProperties.SetName(button, "行の色: " + name);

            var captured = hex;
            // A click only sets Chosen and repaints all swatches; nothing is raised, so the caller
            // must read Chosen itself.
            button.Click += (_, _) =>
            {
                Chosen = captured;
                UpdateSelection();
            };
            row.Children.Add(button);
            swatches.Add((button, hex, name));
        }

        private void UpdateSelection()
        {
            foreach (var (button, hex, _) in swatches)
            {
                // The comparison is exact and case-sensitive, so only a swatch whose Hex string is
                // identical to Chosen is marked.
                bool selected = hex == Chosen;
                button.BorderBrush = selected ? selectedBorder : normalBorder;
                if (button.Content is Border dot && dot.Child is FontIcon mark)
                {
                    mark.Visibility = selected ? Visibility.Visible : Visibility.Collapsed;
                }
                // 枠の色だけでなく、チェックのしるしと自動化の状態も変えます。
                AutomationProperties.SetItemStatus(button, selected ? "選択中" : "");
            }
        }
    }

    // ========================================================
    // 行の「演出」編集。
    // その行から流すときの歌詞の演出パターンを、歌詞セットにあるパターンの一覧から選びます。
    // ========================================================
    private sealed class SetlistStagingEditor
    {
        private readonly ComboBox combo;
        private readonly TextBlock note;
        private readonly LyricsStagingPatternList list;
        /// <summary>
        /// Holds the trimmed id of the starting value when the list reports it missing, otherwise
        /// empty. It adds one extra item so that saved id stays selected, and it drives the warning
        /// in UpdateNote.
        /// </summary>
        private readonly string missingId;

        public SetlistStagingEditor(LyricsStagingPatternList list, string current)
        {
            this.list = list;
            missingId = list.IsMissing(current) ? current.Trim() : "";

            combo = new ComboBox
            {
                Header = "歌詞の演出パターン",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                MinWidth = 280,
                Margin = new Thickness(0, 8, 0, 0)
            };
            // Item order is fixed: index 0 is the unset entry with an empty tag, index 1 is the
            // "none" entry, then the patterns, then the missing id. IndexOf depends on this order.
            Add(list.ActiveName is null ? "歌詞セットの設定のまま（おまかせ）" : "歌詞セットの設定のまま（" + list.ActiveName + "）", "");
            Add("おまかせ（パターンを使わない）", "none");
            foreach (var (Id, SortName) in list.Patterns)
            {
                Add(SortName, Id);
            }
            if (missingId.Length > 0)
            {
                Add("（見つかりません）", missingId);
            }
            // The index is chosen only after every item exists, including the missing-id item.
            combo.SelectedIndex = IndexOf(current);
            note = UiStyles.WithRole(new TextBlock { TextWrapping = TextWrapping.Wrap }, TextRole.Caption);
            UpdateNote();
            // The handler is subscribed after note is created and the starting index is set, so
            // UpdateNote never runs with note still null.
            combo.SelectionChanged += (_, _) => UpdateNote();
        }

        /// <summary>指定しないを選んでいるときは 空文字。</summary>
        public string Chosen
            => combo.SelectedItem is ComboBoxItem { Tag: string id } ? id : "";

        /// <summary>表示用の行（置き場は呼び出し側）。</summary>
        public void AddTo(Panel panel)
        {
            panel.Children.Add(combo);
            panel.Children.Add(note);
        }

        private void Add(string label, string tag)
        {
            combo.Items.Add(new ComboBoxItem { Content = label, Tag = tag });
        }

        private int IndexOf(string value)
        {
            // Unset maps to 0 and omakase maps to 1. Any other value is trimmed and matched
            // case-insensitively from index 2 onward; for example, " abc " matches a pattern
            // tagged "ABC" at index 2 and returns 2.
            if (LyricsStagingSetlist.IsUnset(value))
            {
                return 0;
            }
            if (LyricsStagingSetlist.IsOmakase(value))
            {
                return 1;
            }
            string id = value.Trim();
            for (int i = 2; i < combo.Items.Count; i++)
            {
                if (combo.Items[i] is ComboBoxItem { Tag: string tag } && string.Equals(tag, id, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            // An id that matches no item falls back to the unset entry.
            return 0;
        }

        private void UpdateNote()
        {
            string share = list.Linked ? "（歌詞セット「" + list.LyricsKey + "」を共有しています）" : "";
            string chosen = Chosen;
            string text;
            // The checks run in priority order: a selected missing id, then a load problem, then
            // an empty pattern list, then the normal text. So the missing-id warning wins even
            // when the file also failed to load.
            if (missingId.Length > 0 && string.Equals(chosen, missingId, StringComparison.OrdinalIgnoreCase))
            {
                text = "指定したパターンが歌詞セットに見つかりません。この行から流すと、歌詞セットの設定のまま流します。";
            }
            else if (list.Problem is not null)
            {
                text = "演出パターンのファイルを読めないため、この行から流しても使えません。(" + list.Problem + ")";
            }
            else if (list.Patterns.Count == 0)
            {
                text = "この曲の歌詞にはまだ演出パターンがありません。歌詞ウィンドウの「演出」表示で作れます。";
            }
            else
            {
                // Index 0 has an empty tag, so IsUnset(chosen) covers both that entry and having
                // no selection.
                text = LyricsStagingSetlist.IsUnset(chosen)
                    ? "歌詞ウィンドウの「演出」表示で選んでいるパターンを使います。"
                    : "この行から流したときだけ使います。歌詞セットの設定（ほかの行・歌詞ウィンドウ）は変わりません。";
            }
            // The shared-lyrics-set suffix is appended to whichever message was chosen, and stays
            // empty when the list is not linked.
            note.Text = text + share;
        }
    }
}
