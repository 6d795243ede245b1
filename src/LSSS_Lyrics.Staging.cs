/*
 * Drives the lyrics window's staging view. It asks where live designations are recorded, widens
 * the window while staging is shown and restores it afterwards, fills font choice boxes, and
 * rebuilds the per-line table with its effect and font cells, warnings and thumbnails. The edit
 * handlers send their changes through EditStaging, which snapshots the staging file as JSON, calls
 * lyrics.UpdateStaging, pushes the snapshot for UndoStaging and queues RefreshStaging on the
 * dispatcher. The table refresh reads the current lyrics text and the active pattern, works out
 * the effect and font each row really draws, including ones held over from earlier rows, and
 * passes one thumbnail per row to UpdateStagingRowThumbs. WidenForStaging and RestoreStagingWidth
 * share stagingNarrowSize and stagingWidenedWidth.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;
using WinRT.Interop;

namespace PribeZa
{
    // 歌詞ウィンドウの「演出」モード。
    public sealed partial class LSSS_Lyrics
    {
        // --- 表示 --------------------------------------------------------------

        /// <summary>ライブ指定の記録先を尋ねる。新しいパターンなら true、使っているパターンに上書きなら false、やめたら null。</summary>
        private async Task<bool?> AskStagingRecordTargetAsync(DateTimeOffset at)
        {
            // Without a XamlRoot no dialog can be shown, so the question counts as cancelled and
            // the caller gets null.
            if (Content?.XamlRoot is null)
            {
                return null;
            }
            var doc = StagingDoc();
            // active is null both when there is no document and when the current pattern id
            // matches no pattern; a null active disables the overwrite choice and drops the
            // "copied from" note.
            var active = doc?.FindPattern(LyricsManager.Instance.CurrentStagingPatternId);
            // With a document, UniqueName is given the document and the default name, so the
            // suggested name can be made distinct from the existing patterns; without one the
            // default name is used as is.
            string newName = doc == null
                ? LyricsStagingRecord.DefaultPatternName(at)
                : LyricsStaging.UniqueName(doc, LyricsStagingRecord.DefaultPatternName(at), null);
            // Both radio buttons share one GroupName, so checking one unchecks the other; creating
            // a new pattern starts checked.
            var createNew = new RadioButton
            {
                GroupName = "StagingRecordTarget",
                IsChecked = true,
                Content = new TextBlock
                {
                    Text = "新しいパターン「" + newName + "」に記録する"
                        + (active == null ? "" : "\n（「" + active.Name + "」を写して作り、使うパターンにします。見た目は変わりません）"),
                    TextWrapping = TextWrapping.Wrap
                }
            };
            // When active is null this option cannot be picked, so the dialog can only answer "new
            // pattern".
            var overwrite = new RadioButton
            {
                GroupName = "StagingRecordTarget",
                IsEnabled = active != null,
                Content = new TextBlock
                {
                    Text = active == null
                        ? "使っているパターンに上書きする（いまはパターンを使っていないので選べません）"
                        : "使っているパターン「" + active.Name + "」に上書きする",
                    TextWrapping = TextWrapping.Wrap
                }
            };
            var panel = new StackPanel { Spacing = 8, MaxWidth = 520 };
            panel.Children.Add(new TextBlock
            {
                Text = "ワールドで誰かが次の行の演出・書体を選ぶ (ライブ指定) と、その行の指定がそのまま演出パターンに書かれます。選ばれなかった行には触りません。記録中は、ワールドの全員のパレットに「● 記録中」が出ます",
                TextWrapping = TextWrapping.Wrap,
                Style = (Style)Application.Current.Resources["CaptionTextStyle"]
            });
            panel.Children.Add(createNew);
            panel.Children.Add(overwrite);
            var dialog = new ContentDialog
            {
                XamlRoot = Content.XamlRoot,
                Title = "ライブ指定を記録",
                Content = panel,
                PrimaryButtonText = "記録を始める",
                CloseButtonText = "キャンセル",
                DefaultButton = ContentDialogButton.Primary
            };
            // Any result other than the primary button (close button or dismissal) is treated as
            // cancel.
            if (await DialogHost.ShowAsync(dialog) != ContentDialogResult.Primary)
            {
                return null;
            }
            // true means a new pattern and false means overwrite; an unset IsChecked counts as
            // unchecked, so the answer falls back to a new pattern.
            return !(overwrite.IsChecked ?? false);
        }

        private AppWindow LyricsAppWindow()
        {
            // The AppWindow is reached through the native window handle and its WindowId.
            return AppWindow.GetFromWindowId(Win32Interop.GetWindowIdFromWindow(WindowNative.GetWindowHandle(this)));
        }

        private void WidenForStaging()
        {
            try
            {
                var app = LyricsAppWindow();
                // 最大化では Window サイズを変えても見た目が動かない
                if (app.Presenter is OverlappedPresenter o
                    && o.State == OverlappedPresenterState.Maximized)
                {
                    return;
                }
                var current = app.Size;
                // 手本の幅は 900 DIP。物理の幅に直して、作業領域に収める。
                int want = WindowDpi.ToPhysical(WindowNative.GetWindowHandle(this), StagingWideDips);
                int height = current.Height;
                // The clamp can shrink want to fit the work area. If the result is no wider than
                // the window already is, nothing changes and stagingNarrowSize stays unset, so
                // RestoreStagingWidth has nothing to undo. Example: a window 1000 px wide and a
                // want of 1350 px is widened to 1350 px.
                WindowDpi.ClampToWorkArea(app.Id, ref want, ref height);
                if (want <= current.Width)
                {
                    return;
                }
                // The narrow size is saved only when the window is really widened; it is the
                // marker RestoreStagingWidth checks.
                stagingNarrowSize = current;
                // Only the width changes; the height passed in is the current one, not the clamped
                // height.
                app.Resize(new SizeInt32 { Width = want, Height = current.Height });
                WindowDpi.EnsureVisible(app);
                // 広げた直後の幅。ここから違っていたら、人が幅を変えたので戻さない。
                stagingWidenedWidth = app.Size.Width;
            }
            catch (Exception ex)
            {
                // A failure here is only logged, and staging carries on in the current window
                // size.
                AppLog.Warn("Lyrics", "演出の表示のために窓を広げられませんでした", ex);
            }
        }

        /// <summary>WidenForStaging で広げた窓を戻す。人が幅を変えていたら触らない。</summary>
        private void RestoreStagingWidth()
        {
            // Runs only after WidenForStaging saved a narrow size.
            if (stagingNarrowSize is not { } narrow)
            {
                return;
            }
            // Cleared before the attempt, so a restore happens at most once for each widening,
            // whether it works or not.
            stagingNarrowSize = null;
            try
            {
                var app = LyricsAppWindow();
                // Example: widened to 1350 px and then dragged to 1200 px by the user, so the
                // widths differ and the window is left alone.
                if (app.Size.Width != stagingWidenedWidth)
                {
                    return;
                }
                // The saved width comes back, but the current height is kept.
                app.Resize(new SizeInt32 { Width = narrow.Width, Height = app.Size.Height });
            }
            catch (Exception ex)
            {
                // 幅が戻らないのは中身の問題ではない。
                AppLog.Warn("Lyrics", "演出の表示の幅を戻せませんでした", ex);
            }
        }
        /// <summary>
        /// Entry 0 is always the "none" label with an empty tag; the handlers read that empty tag
        /// as "no font". Fonts that are not installed get a marker after their display text, and
        /// the tag is always the family name. Matching the current value ignores case and
        /// surrounding spaces, and when families repeat the last match wins.
        /// </summary>
        private static void FillFontCombo(ComboBox combo, string noneLabel, string current,
            IReadOnlyList<(string family, string display, bool installed)> fonts)
        {
            var entries = new List<(string text, string tag)> { (noneLabel, "") };
            int selected = 0;
            foreach (var (family, display, installed) in fonts)
            {
                entries.Add((installed ? display : display + " (未取得)", family));
                if (string.Equals(family, current?.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    selected = entries.Count - 1;
                }
            }
            // 一覧に無い今の指定は、選ばれたまま残す (使えない書体ならそう書き添える)。
            if (selected == 0 && !string.IsNullOrWhiteSpace(current))
            {
                string raw = current.Trim();
                // A current value missing from the list is added as its own entry and selected; it
                // is flagged when FontAllowed rejects it.
                entries.Add((WorldMvLyricsStyleRules.FontAllowed(raw) ? raw : raw + " (使えない書体)", raw));
                selected = entries.Count - 1;
            }
            SetComboChoices(combo, entries, selected);
        }

        /// <summary>
        /// 選択欄の中身を指定された中身に揃える (同じなら触らない — 選択の変更通知を起こさない)。
        /// </summary>
        private static void SetComboChoices(ComboBox combo, List<(string text, string tag)> choices, int selected)
        {
            // A fingerprint of every text and tag, stored in combo.Tag and compared on the next
            // call. Example: ("none","") and ("A","a") give "none\t\nA\ta". Items are rebuilt only
            // when the fingerprint differs.
            string tag = string.Join("\n", choices.Select(c => c.text + "\t" + c.tag));
            if (combo.Tag as string != tag)
            {
                combo.Tag = tag;
                combo.Items.Clear();
                foreach (var (text, fontTag) in choices)
                {
                    combo.Items.Add(new ComboBoxItem { Content = text, Tag = fontTag });
                }
            }
            // SelectedIndex is set only when it differs, so an unchanged selection raises no
            // selection-changed event.
            if (combo.SelectedIndex != selected)
            {
                combo.SelectedIndex = selected;
            }
        }

        /// <summary>
        /// 行の一覧と行ごとの表示を作り直す。行の区切りと本文が変わったときだけ行そのものを作り直し、それ以外は今の行に書き直す。
        /// </summary>
        private void RefreshStagingLines(LyricsStagingDocument? doc, LyricsStagingPattern? pattern)
        {
            // Null lyrics text is treated as empty, which gives no sections and no rows.
            string text = lyrics.CurrentText ?? "";
            string[] lines = LyricsLineMatcher.SplitLines(text);
            int[] starts = LyricsLineMatcher.SectionStarts(lines);
            // Rows are rebuilt when the number of sections changes, or when any section's start
            // line or text differs from the stored row.
            bool rebuild = stagingLines.Count != starts.Length;
            for (int i = 0; i < starts.Length && !rebuild; i++)
            {
                rebuild = stagingLines[i].Index != starts[i] || stagingLines[i].SectionText != LyricsLineMatcher.SectionText(lines, starts[i]);
            }
            if (rebuild)
            {
                stagingLines.Clear();
                for (int p = 0; p < starts.Length; p++)
                {
                    int index = starts[p];
                    double? seconds = LyricsTimestamp.Split(lines[index]).Seconds;
                    // The next section's start time is this section's end; the last row, or a
                    // neighbour without a time, gets NaN.
                    double? next = p + 1 < starts.Length ? LyricsTimestamp.Split(lines[starts[p + 1]]).Seconds : null;
                    string sectionText = LyricsLineMatcher.SectionText(lines, index);
                    stagingLines.Add(new StagingLineItem
                    {
                        Index = index,
                        Position = p,
                        Seconds = seconds,
                        AvailableSeconds = WorldMvLyricsCatalog.AvailableSeconds(seconds ?? double.NaN, next ?? double.NaN),
                        TimeText = seconds is { } s ? FormatStagingTime(s) : "--:--.---",
                        Text = sectionText.Replace('\n', '／'),
                        SectionText = sectionText,
                        LineFontFamily = StagingLineFont(null)
                    });
                }
            }

            // This pass runs on every refresh, whether the rows were rebuilt or reused.
            int rows = stagingLines.Count;
            var effects = new string?[rows];
            var fonts = new string?[rows];
            var declaredEffects = new string?[rows];
            var declaredFonts = new string?[rows];
            // With no pattern every designation stays null, so every row counts as having none and
            // its cells show "—".
            if (pattern != null)
            {
                for (int i = 0; i < rows; i++)
                {
                    // effects and fonts keep the raw values for warnings, while the declared
                    // arrays hold what the designation rules accept, null when a raw value is
                    // rejected.
                    LyricsStagingLine? raw = LyricsStaging.FindLine(pattern, text, stagingLines[i].Index);
                    effects[i] = raw?.Fx;
                    fonts[i] = raw?.Font;
                    declaredEffects[i] = LyricsStagingHoldRules.EffectDesignation(raw?.Fx);
                    declaredFonts[i] = LyricsStagingHoldRules.FontDesignation(raw?.Font);
                }
            }
            var effectHolds = LyricsStagingHoldRules.Holds(declaredEffects);
            // 書体の保持の元にするのは、リセットと使える書体の指定だけ。
            var fontDesignations = new string?[rows];
            for (int i = 0; i < rows; i++)
            {
                string? declared = declaredFonts[i];
                // Only resets and allowed fonts can carry over to later rows. A disallowed font
                // still counts as this row's own designation, but it is never held onward.
                fontDesignations[i] = declared is not null && (LyricsStagingNames.IsReset(declared) || WorldMvLyricsStyleRules.FontAllowed(declared)) ? declared : null;
            }
            var fontHolds = LyricsStagingHoldRules.Holds(fontDesignations);

            // 字数・縦書きにできるか・サムネイルは行ごとに決まる。
            var thumbs = new List<WorldMvLyricsThumbnail>(rows);
            for (int i = 0; i < rows; i++)
            {
                var it = stagingLines[i];
                int chars = WorldMvLyricsCatalog.CountCharacters(it.SectionText);
                bool verticalFriendly = WorldMvLyricsCatalog.IsVerticalFriendly(it.SectionText);
                var warnings = new List<string>();

                string? declared = declaredEffects[i];
                // この行で実際に描く演出 (自分の指定か、前の行から続いている指定)。
                var effectHold = effectHolds[i];
                // KindOf decides whether the row has its own designation, a reset, a value held
                // from an earlier row, or none.
                var effectKind = pattern == null ? LyricsStagingHoldKind.None : LyricsStagingHoldRules.KindOf(declared, effectHold);
                // The predicate lets Effective skip a value this row cannot draw, such as a
                // vertical effect on a line mixed with Latin letters, so effective can differ from
                // declared.
                var effective = pattern == null ? null : LyricsStagingHoldRules.Effective(declared, effectHold, name => StagingEffectDrawable(name, verticalFriendly));
                // Parse returns Random for null or unknown names, and Random is what marks "no
                // drawable effect" further down.
                var style = WorldMvLyricsCatalog.Parse(effective, WorldMvLyricsEffect.Random);
                // overridden is set only when the drawn effect differs from the row's own
                // designation, and it drives the fallback wording and the dimmed thumbnail.
                string? overridden = effective is not null && !string.Equals(effective, declared, StringComparison.Ordinal) ? effective : null;

                // --- 演出セルの表示
                it.EffectText = pattern == null ? "—" : effectKind switch
                {
                    LyricsStagingHoldKind.Own => StagingEffectLabel(declared),
                    LyricsStagingHoldKind.Reset => StagingResetLabel,
                    LyricsStagingHoldKind.Held => "↑ " + StagingEffectLabel(effectHold.Value),
                    _ => "おまかせ"
                };
                // Values held from an earlier row are dimmed so they can be told apart from the
                // row's own.
                it.EffectOpacity = effectKind == LyricsStagingHoldKind.Held ? StagingHeldOpacity : 1.0;
                it.EffectTip = StagingEffectTip + StagingHoldTip(effectKind, effectHold, StagingEffectLabel, font: false);

                // A raw effect that failed the name rules gets a warning, except the literal
                // "random", which is never warned about.
                if (pattern != null && effects[i] is { Length: > 0 } nearMiss && declared == null && nearMiss != "random")
                {
                    warnings.Add($"「{nearMiss}」は演出名の形ではないので使いません");
                }
                if (effectKind is LyricsStagingHoldKind.Own or LyricsStagingHoldKind.Held)
                {
                    bool own = effectKind == LyricsStagingHoldKind.Own;
                    string display = own ? declared! : effectHold.Value!;
                    var parsed = WorldMvLyricsCatalog.Parse(display, WorldMvLyricsEffect.Random);
                    // For an own designation that Effective replaced, the warning names the effect
                    // really drawn; otherwise it says the row falls back to the default choice.
                    string fallback = own && overridden != null
                        ? $"この行は前の指定「{WorldMvLyricsCatalog.DisplayName(style)}」で出ます"
                        : "おまかせで出ます";
                    string prefix = own ? "" : "続いている";
                    // The checks run in order (unknown effect, vertical on a row that cannot be
                    // vertical, too long), and only the first that applies adds a warning.
                    if (parsed == WorldMvLyricsEffect.Random)
                    {
                        warnings.Add($"{prefix}「{display}」はこの版では描けない演出です ({fallback})");
                    }
                    else if (WorldMvLyricsStyleRules.IsVertical(parsed) && !verticalFriendly)
                    {
                        warnings.Add(own
                            ? "縦書きにできない行に縦書きを指定しています (英数字・記号が混ざるため、" + fallback + ")"
                            : "続いている縦書きは、英数字・記号が混ざるこの行では描けません (" + fallback + ")");
                    }
                    else if (WorldMvLyricsCatalog.RequiredSeconds(parsed, chars) > it.AvailableSeconds)
                    {
                        warnings.Add(own
                            ? "この行の長さでは出し切れない演出です (指定どおりに描きます)"
                            : "続いている演出は、この行の長さでは出し切れません (指定どおりに描きます)");
                    }
                }

                string? declaredFont = declaredFonts[i];
                var hold = fontHolds[i];
                var fontKind = pattern == null ? LyricsStagingHoldKind.None : LyricsStagingHoldRules.KindOf(declaredFont, hold);
                // heldHere is the font really applied here, own or held, filtered by FontAllowed,
                // and it feeds the display font below.
                var heldHere = pattern == null ? null : LyricsStagingHoldRules.Effective(declaredFont, hold, WorldMvLyricsStyleRules.FontAllowed);
                it.FontText = pattern == null ? "—" : fontKind switch
                {
                    LyricsStagingHoldKind.Own => FontDisplay(declaredFont),
                    LyricsStagingHoldKind.Reset => StagingResetLabel,
                    LyricsStagingHoldKind.Held => "↑ " + FontDisplay(hold.Value),
                    _ => "(パターンのまま)"
                };
                it.FontOpacity = fontKind == LyricsStagingHoldKind.Held ? StagingHeldOpacity : 1.0;
                it.FontTip = StagingFontTip + StagingHoldTip(fontKind, hold, FontDisplay, font: true);

                // A raw font that the designation rules rejected gets a warning, even though it is
                // not empty.
                if (pattern != null && !string.IsNullOrWhiteSpace(fonts[i]) && declaredFont == null)
                {
                    warnings.Add($"「{fonts[i]}」は書体名に使えない文字を含むので使いません");
                }
                if (fontKind is LyricsStagingHoldKind.Own or LyricsStagingHoldKind.Held)
                {
                    bool own = fontKind == LyricsStagingHoldKind.Own;
                    string family = fontKind == LyricsStagingHoldKind.Own ? declaredFont! : hold.Value!;
                    string prefix = own ? "" : "続いている";
                    // A font that is not allowed is ignored; an allowed but missing font only
                    // warns that the item's font is used until it is fetched.
                    if (!WorldMvLyricsStyleRules.FontAllowed(family))
                    {
                        warnings.Add($"{prefix}「{family}」は使える書体の一覧に無いので使いません");
                    }
                    else if (!AppFonts.IsAvailable(family))
                    {
                        warnings.Add($"{prefix}「{family}」は手元にありません (取得するまでアイテムの書体で描きます)");
                    }
                }

                it.WarningMark = warnings.Count > 0 ? "⚠" : "";
                it.WarningText = warnings.Count > 0 ? string.Join("\n", warnings) : null;
                // 行の表示に使う書体 (行・パターン・曲の指定から選ぶ)。
                string? lineFont = LyricsStagingPickerRules.DisplayFont(heldHere, pattern?.Base?.Font, doc?.Base?.Font, WorldMvLyricsStyleRules.FontAllowed, AppFonts.IsAvailable);
                it.LineFont = lineFont;
                it.LineFontFamily = StagingLineFont(lineFont);

                // サムネイルは、この行で描ける演出があるときだけ。
                bool thumbed = pattern != null && style != WorldMvLyricsEffect.Random;
                it.ThumbSlotVisibility = pattern == null ? Visibility.Collapsed : Visibility.Visible;
                it.ThumbVisibility = thumbed ? Visibility.Visible : Visibility.Collapsed;
                // A thumbnail showing a replacement for the row's own designation is drawn at half
                // opacity.
                it.ThumbOpacity = thumbed && overridden != null ? 0.5 : 1.0;
                it.ThumbTip = !thumbed ? null : overridden != null
                    ? $"この行を、前の行から続いている「{WorldMvLyricsCatalog.DisplayName(style)}」で描いた見本 (マウスを載せると動きます)"
                    : $"この行を「{WorldMvLyricsCatalog.DisplayName(style)}」で描いた見本 (マウスを載せると動きます)";
                // StagingNoThumb fills rows without a sample, so the list always has one entry per
                // row, in row order.
                thumbs.Add(thumbed
                    ? new WorldMvLyricsThumbnail(style, lineFont, " ", it.SectionText, true)
                    : StagingNoThumb);
            }

            UpdateStagingRowThumbs(thumbs);
        }
        private static string StagingEffectLabel(string? name)
        {
            var effect = WorldMvLyricsCatalog.Parse(name, WorldMvLyricsEffect.Random);
            // Known effects show their display name, and unknown names are shown raw after "? ".
            return effect != WorldMvLyricsEffect.Random ? WorldMvLyricsCatalog.DisplayName(effect) : "? " + name;
        }
        /// <summary>この行で描ける演出か (縦書きは縦書きにできる行だけ)。</summary>
        private static bool StagingEffectDrawable(string name, bool verticalFriendly)
        {
            var style = WorldMvLyricsCatalog.Parse(name, WorldMvLyricsEffect.Random);
            // Drawable means a known effect, and a vertical one only on lines that allow vertical
            // text.
            return style != WorldMvLyricsEffect.Random && (verticalFriendly || !WorldMvLyricsStyleRules.IsVertical(style));
        }
        private string StagingHoldTip(LyricsStagingHoldKind kind, LyricsStagingHold held, Func<string, string> label, bool font)
        {
            // The source row's time is shown only when From is a valid row index; otherwise the
            // tip leaves it blank.
            string source = held.From >= 0 && held.From < stagingLines.Count ? stagingLines[held.From].TimeText : "";
            return kind switch
            {
                LyricsStagingHoldKind.Held => $"\n{source} の行の「{label(held.Value)}」が続いています (この行には指定がありません)",
                LyricsStagingHoldKind.Reset => font
                    ? "\nこの行から次の指定までは、前の指定を続けず、パターン・曲全体の書体で描きます"
                    : "\nこの行から次の指定までは、前の指定を続けず、おまかせで描きます",
                LyricsStagingHoldKind.AfterReset => "\n" + source + " の行の「ここからおまかせ」から先なので、前の指定は続きません",
                _ => ""
            };
        }
        private FontFamily StagingLineFont(string? family)
        {
            var generation = AppFonts.Generation;
            // The cached font objects are cleared whenever AppFonts.Generation changes, so entries
            // made before the font set changed are not reused.
            if (stagingLineFontsGeneration != generation)
            {
                stagingLineFonts.Clear();
                stagingDefaultLineFont = null;
                stagingLineFontsGeneration = generation;
            }
            if (family is null)
            {
                // A null family maps to the cached UI text font.
                return stagingDefaultLineFont ??= AppFonts.XamlFontFamily(FontRole.UiText, false);
            }
            if (!stagingLineFonts.TryGetValue(family, out var xamlFont))
            {
                xamlFont = AppFonts.XamlFontFamilyOf(family, false);
                stagingLineFonts[family] = xamlFont;
            }
            return xamlFont;
        }
        private string FontDisplay(string? family)
        {
            // Linear search through the staging font list, ignoring case; unknown families are
            // returned as they are.
            foreach (var (f, display, _) in StagingFonts())
            {
                if (string.Equals(f, family, StringComparison.OrdinalIgnoreCase))
                {
                    return display;
                }
            }
            return family!;
        }
        private static string FormatStagingTime(double seconds)
        {
            // NaN and negative times show as 0:00.000.
            if (double.IsNaN(seconds) || seconds < 0)
            {
                seconds = 0;
            }
            long ms = (long)Math.Round(seconds * 1000, MidpointRounding.AwayFromZero);
            // Example: 83.4567 s gives 83457 ms, shown as "1:23.457" (83457/60000 = 1, 83 % 60 =
            // 23, 83457 % 1000 = 457).
            return $"{ms / 60000}:{ms / 1000 % 60:00}.{ms % 1000:000}";
        }

        // --- 編集 -------------------------------------------------------------

        /// <summary>
        /// 今の演出パターンを書き換え、書き換える前の状態をやり直し用に積む。
        /// </summary>
        private bool EditStaging(Func<LyricsStagingDocument, (bool changed, string? error)> mutate)
        {
            var file = lyrics.CurrentStagingFile;
            if (file is null)
            {
                // Without a staging file nothing can be edited, and false tells the caller no
                // change was made.
                return false;
            }
            string before;
            try
            {
                // The snapshot is taken before the change so undo returns to the state before this
                // edit; if it cannot be taken, the edit is dropped.
                before = file.SnapshotJson();
            }
            catch (Exception ex)
            {
                ShowStagingError("演出パターンを読めませんでした (" + ex.Message + ")");
                return false;
            }
            // When the update does not go through, nothing is pushed; an error is shown only when
            // one is returned.
            if (!lyrics.UpdateStaging(mutate, out string? error))
            {
                if (error is not null)
                {
                    ShowStagingError(error);
                }
                return false;
            }
            stagingUndo.Push(before);
            while (stagingUndo.Count > MaxStagingUndo)
            {
                // A Stack enumerates from the newest item, so Take keeps the newest MaxStagingUndo
                // items and Reverse puts them back in their old order. Example with a limit of 3
                // after pushing a, b, c, d: keep d, c, b, push b, c, d, so d is on top and a is
                // dropped.
                var keep = stagingUndo.Take(MaxStagingUndo).Reverse().ToList();
                stagingUndo.Clear();
                foreach (var item in keep)
                {
                    stagingUndo.Push(item);
                }
            }
            // A successful edit clears any earlier error message.
            ShowStagingError(null);
            // 表の並べ直しは後の番にする。
            _ = DispatcherQueue.TryEnqueue(() => { if (_stagingOpen) { RefreshStaging(); } });
            return true;
        }

        /// <summary>ひとつ前の状態に戻す。戻せなければそれを伝える。</summary>
        private void UndoStaging()
        {
            if (stagingUndo.Count == 0)
            {
                return;
            }
            // The snapshot is popped before restoring; if the restore fails, its error (or a
            // generic one) is shown and the table is not refreshed.
            string document = stagingUndo.Pop();
            if (!lyrics.RestoreStaging(document, out string? error))
            {
                ShowStagingError(error ?? "戻せませんでした");
                return;
            }
            ShowStagingError(null);
            RefreshStaging();
        }

        private void ShowStagingError(string? message)
        {
            // Does nothing before the error text block exists; an empty or null message hides it.
            if (stagingErrorText is null)
            {
                return;
            }
            stagingErrorText.Text = message ?? "";
            stagingErrorText.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
        }
        /// <summary>
        /// Returns the selected item's tag, or null when nothing or no tagged item is selected.
        /// </summary>
        private static string? ComboTag(ComboBox? combo) => (combo?.SelectedItem as ComboBoxItem)?.Tag as string;
        private void OnStagingPatternSelected()
        {
            // _stagingSuppress is set while the combo boxes are filled from code, so those changes
            // do not turn into edits.
            if (_stagingSuppress)
            {
                return;
            }
            string id = ComboTag(stagingPatternCombo) ?? "";
            EditStaging(doc =>
            {
                // An empty tag means "no pattern". Pattern ids are compared ignoring case, so
                // choosing the active pattern again changes nothing.
                string? next = id.Length == 0 ? null : id;
                if (string.Equals(doc.Active ?? "", next ?? "", StringComparison.OrdinalIgnoreCase))
                {
                    return (false, null);
                }
                doc.Active = next;
                return (true, null);
            });
        }
        private void OnStagingSongFontSelected()
        {
            if (_stagingSuppress)
            {
                return;
            }
            string font = ComboTag(stagingSongFontCombo) ?? "";
            EditStaging(doc =>
            {
                string? next = font.Length == 0 ? null : font;
                // Font names are compared case-sensitively here, unlike the case-insensitive
                // matching used to fill the combo box.
                if (string.Equals(doc.Base?.Font ?? "", next ?? "", StringComparison.Ordinal))
                {
                    return (false, null);
                }
                (doc.Base ??= new LyricsStagingBase()).Font = next;
                // A base with nothing left in it is removed rather than kept empty.
                if (doc.Base.IsEmpty)
                {
                    doc.Base = null;
                }
                return (true, null);
            });
            // A font that is not installed may start a download prompt, whether or not the edit
            // went through.
            AskStagingFont(font);
        }
        private void OnStagingPatternFontSelected()
        {
            if (_stagingSuppress)
            {
                return;
            }
            string font = ComboTag(stagingPatternFontCombo) ?? "";
            EditStaging(doc =>
            {
                var pattern = doc.ActivePattern;
                if (pattern == null)
                {
                    return (false, null);
                }
                string? next = font.Length == 0 ? null : font;
                if (string.Equals(pattern.Base?.Font ?? "", next ?? "", StringComparison.Ordinal))
                {
                    return (false, null);
                }
                (pattern.Base ??= new LyricsStagingBase()).Font = next;
                if (pattern.Base.IsEmpty)
                {
                    pattern.Base = null;
                }
                // Only pattern edits stamp the pattern's Updated time.
                pattern.Updated = LyricsStaging.FormatTime(DateTimeOffset.Now);
                return (true, null);
            });
            AskStagingFont(font);
        }
        private async void AskStagingFont(string family)
        {
            try
            {
                // The prompt is skipped for "none", for installed fonts, and when no dialog can be
                // shown.
                if (string.IsNullOrEmpty(family) || AppFonts.IsAvailable(family) || Content?.XamlRoot is null)
                {
                    return;
                }
                // When the font is obtained, stagingFontsGeneration is set to -1, and an open
                // staging view is refreshed.
                if (await FontDownloadDialog.EnsureFamilyAsync(Content.XamlRoot, family, "歌詞の演出に"))
                {
                    stagingFontsGeneration = -1;
                    if (_stagingOpen)
                    {
                        RefreshStaging();
                    }
                }
            }
            catch (Exception ex)
            {
                // Being async void, this method catches its own exceptions; a failed fetch is only
                // logged.
                AppLog.Warn("Lyrics", $"書体の取得で例外 ({family})", ex);
            }
        }
        private async Task<string?> AskPatternNameAsync(string title, string initial)
        {
            if (Content?.XamlRoot is null)
            {
                return null;
            }
            // The name is limited to 40 characters, and the caret starts after the suggested text.
            var box = new TextBox
            {
                Text = initial,
                MaxLength = 40,
                SelectionStart = initial.Length
            };
            var dialog = new ContentDialog
            {
                XamlRoot = Content.XamlRoot,
                Title = title,
                Content = box,
                PrimaryButtonText = "OK",
                CloseButtonText = "キャンセル",
                DefaultButton = ContentDialogButton.Primary
            };
            if (await DialogHost.ShowAsync(dialog) != ContentDialogResult.Primary)
            {
                return null;
            }
            // The name is clamped, and a name that clamps to empty is handled like cancel.
            string name = LyricsStagingNames.ClampPatternName(box.Text);
            return name.Length == 0 ? null : name;
        }
        private async Task AddStagingPatternAsync(bool copy)
        {
            try
            {
                var doc = StagingDoc();
                if (doc == null || !lyrics.CanEditStaging)
                {
                    return;
                }
                // Copying needs an active pattern; without one, nothing happens.
                var source = copy ? doc.ActivePattern : null;
                if (copy && source == null)
                {
                    return;
                }
                // The 32-pattern limit is checked before the name prompt; AddPattern checks it
                // again inside the edit.
                if ((doc.Patterns?.Count ?? 0) >= 32)
                {
                    ShowStagingError("パターンは 32 個までです");
                    return;
                }
                // Example: with 3 patterns the suggestion is "パターン 4"; a copy suggests the source
                // name plus " のコピー".
                string suggestion = copy ? source!.Name + " のコピー" : "パターン " + ((doc.Patterns?.Count ?? 0) + 1);
                string? name = await AskPatternNameAsync(copy ? "パターンを複製" : "新しいパターン", LyricsStagingNames.ClampPatternName(suggestion));
                if (name == null)
                {
                    return;
                }
                EditStaging(work =>
                {
                    // The source is read again from the document passed to the edit, not from doc
                    // fetched before the await.
                    var from = copy ? work.ActivePattern : null;
                    var created = LyricsStaging.AddPattern(work, name, from, DateTimeOffset.Now);
                    if (created == null)
                    {
                        return (false, "パターンは 32 個までです");
                    }
                    // The new pattern becomes the active one.
                    work.Active = created.Id;
                    return (true, null);
                });
            }
            catch (Exception ex)
            {
                // Any failure while asking or adding is logged, and the view is left as it was.
                AppLog.Warn("Lyrics", "パターンを作れませんでした", ex);
            }
        }
    }
}
