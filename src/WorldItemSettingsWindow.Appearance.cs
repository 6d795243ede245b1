/*
 * Builds the appearance part of the world-item settings window: a multi-line explanation of how
 * the current music-video lyric line gets its style and font, and the form controls for effects,
 * fonts, colors, borders, layout text and board-game player fixing. Each control writes the user's
 * change straight into the passed item state through a callback. The effect picker also refreshes
 * the effect selection and applies the draft immediately. Sections are bordered stack panels
 * placed in a given host or in the window's form. The font-size slider uses a logarithmic scale
 * and is kept in step with a number box by a re-entrancy flag.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Grid = Microsoft.UI.Xaml.Controls.Grid;
using Slider = Microsoft.UI.Xaml.Controls.Slider;
using Window = Microsoft.UI.Xaml.Window;

namespace PribeZa;

internal sealed partial class WorldItemSettingsWindow : Window, IPerWindowPin
{
    // ミュージックビデオの歌詞演出: いま再生中の曲の解析結果と、いまの行にどの演出・書体が
    // 選ばれるかの説明を組み立てる。
    private string BuildMvLiveInfo()
    {
        // The live state from readLive takes priority over the draft. If neither is a lyrics item,
        // the info text is empty.
        var item = (readLive?.Invoke() as WorldMvLyricsItemState) ?? draft as WorldMvLyricsItemState;
        if (item is null)
        {
            return "";
        }

        var b = new StringBuilder();
        var player = BgmPlayer.Instance;

        // The cached analysis for the playing file can be null; then only the mood, without
        // loudness or brightness, is shown.
        var sound = SongMoodAnalyzer.Cached(player.FilePath);
        b.AppendLine($"曲　　: {(string.IsNullOrEmpty(item.SongKey) ? "（再生していません）" : item.SongKey)}");

        // 再生中で曲調がまだ判定できていないときは、終わってから判定するってことを書く。
        // 何も説明しないとスタイルの未判定がバグに見える。
        if (WorldBeatClock.Mood == WorldSongMood.Unknown)
        {
            // An unknown mood is split into "still analyzing" while playing and "not determined"
            // otherwise, because in both cases no mood filtering happens.
            b.AppendLine(player.IsPlaying
                ? "曲調　: 解析中…（終わるまでは曲調で絞りません）"
                : "曲調　: 未判定（曲調で絞りません）");
        }
        else
        {
            b.AppendLine($"曲調　: {SongMoodAnalyzer.DisplayName(WorldBeatClock.Mood)}");
        }

        b.AppendLine(WorldBeatClock.HasTempo
            ? $"テンポ: {WorldBeatClock.Bpm:0.0} BPM（拍の頭 {WorldBeatClock.BeatOffsetSeconds:0.00} 秒）"
            : "テンポ: 取れていません（拍に合わせる演出は一定周期で動きます）");
        if (sound is not null)
        {
            b.AppendLine($"音圧　: {sound.Value.EnergyDb:0.0} dBFS");
            b.AppendLine($"明るさ: {sound.Value.Brightness:0.00}（高域寄りの度合い 0〜1）");
            b.AppendLine("　　　　※ テンポ・音圧・明るさから曲調を決めています");
        }
        else if (WorldBeatClock.Mood != WorldSongMood.Unknown)
        {
            // The mood is known but this machine has no analysis values, so loudness is shown as a
            // dash.
            b.AppendLine("音圧　: -（解析した人の手元だけに残る値です）");
        }
        b.AppendLine();

        // The family is computed once and reused below for the font picker and for the
        // missing-recommended-font note.
        var family = item.FamilyFor(WorldBeatClock.Mood);
        // Manual style is checked first, so a non-None family is still reported as not unified
        // when AutoStyle is off.
        if (!item.AutoStyle)
        {
            b.AppendLine("系統　: （演出が手動選択なので、系統ではそろえません）");
        }
        else if (family != WorldMvLyricsFamily.None)
        {
            b.AppendLine($"系統　: {WorldMvLyricsCatalog.FamilyDisplayName(family)}"
                + (item.FixedFamily != WorldMvLyricsFamily.None ? "（設定で指定）" : "（曲ごとに自動。種と曲調で決定）"));
        }
        else
        {
            // With no family, UnifyFamily tells apart "no family has 5 or more usable effects
            // left" from "unification is turned off".
            b.AppendLine(item.UnifyFamily
                ? "系統　: そろえていません（使う演出が 5 種以上残っている系統がありません）"
                : "系統　: そろえない設定です（行ごとに全部の演出から選びます）");
        }
        b.AppendLine();

        // この曲に固定したフォントがあれば、ほかの指定より優先される。
        if (item.HasSongFontForCurrentSong)
        {
            b.AppendLine($"書体　: {item.EffectiveFontFamily}（この曲で固定）");
            // The parenthesis shows the font used on other songs, marked as mood-automatic when
            // AutoFont is on.
            b.AppendLine("理由　: 「この曲のフォント」に固定してあるため"
                + $"（ほかの曲では {item.FontFamily}{(item.AutoFont ? " ／ 曲調で自動" : "")}）");
        }
        else if (item.AutoFont)
        {
            b.AppendLine($"書体　: {item.FontFamily}（自動）");
            var pick = WorldMvLyricsFontPicker.Explain(WorldBeatClock.Mood, item.Seed, item.AllowedFontsOn(), family);
            // A negative EnabledCount is read as "no allowed-font list", so the scope names every
            // Japanese-capable font. Otherwise it cites the FontsOn count and how many of those
            // are installed and usable.
            var scope = pick.EnabledCount < 0
                ? $"日本語の使える {pick.JapaneseCount} 種"
                : $"使う書体 {item.FontsOn?.Count ?? 0} 種のうち、手元にあって日本語の使える {pick.UsableCount} 種";
            // The reasons are checked in a fixed order: recommended family fonts, unknown mood, no
            // family found, category fallback, and finally the normal mood-category pick.
            if (pick.RecommendedApplied)
            {
                b.AppendLine($"理由　: 系統「{WorldMvLyricsCatalog.FamilyDisplayName(pick.StyleFamily)}」のおすすめの書体 {pick.RecommendedCount} 種のうち、使える {pick.RecommendedUsable} 種");
                b.AppendLine($"　　　　その先頭 {pick.CandidateCount} 種から、曲ごとの種で選択");
            }
            else if (WorldBeatClock.Mood == WorldSongMood.Unknown)
            {
                b.AppendLine("理由　: 曲調が未判定のため、今の書体のまま");
            }
            else if (pick.Family is null)
            {
                // An empty usable list gets its own message; any other miss is reported against
                // the scope text.
                b.AppendLine(pick.EnabledCount >= 0 && pick.UsableCount == 0
                    ? "理由　: 使う書体に、手元にあって日本語の使える書体が無いので今の書体のまま"
                    : $"理由　: {scope}に合うものが見つからないので今の書体のまま");
            }
            else if (pick.CategoryFallback)
            {
                b.AppendLine($"理由　: 曲調「{SongMoodAnalyzer.DisplayName(WorldBeatClock.Mood)}」に合う分類の書体が使う書体に無いので、");
                b.AppendLine($"　　　　{scope}から選択");
            }
            else
            {
                b.AppendLine($"理由　: 曲調「{SongMoodAnalyzer.DisplayName(WorldBeatClock.Mood)}」→ {pick.Category} 系を優先");
                b.AppendLine($"　　　　{scope}のうち {pick.Category} 系 {pick.CandidateCount} 種から選択"
                    + (pick.TelopPreferred ? "（テロップ向けを優先）" : ""));
            }
        }
        else
        {
            b.AppendLine($"書体　: {item.FontFamily}（手動選択）");
            b.AppendLine("理由　: 手動選択（選んだ書体をそのまま使います）");
        }
        // Explain is called again with the same arguments, only to add a note when an auto-chosen
        // font in a unified family could not use the family's recommended fonts.
        if (item.AutoFont && !item.HasSongFontForCurrentSong && family != WorldMvLyricsFamily.None
            && !WorldMvLyricsFontPicker.Explain(WorldBeatClock.Mood, item.Seed,
                item.AllowedFontsOn(), family).RecommendedApplied)
        {
            b.AppendLine("　　　　※ 系統のおすすめの書体が手元にありません（「おすすめの書体」の [そろえる…] で取得できます）");
        }

        // 再生中ならいまの行、そうでなければ配られた行で説明する。
        var log = WorldDynamicItemContext.Capture();
        // The line is treated as live only while playback is active and the current lyrics are not
        // blank; otherwise the synced line is explained.
        var live = log is { PlaybackActive: true } && !string.IsNullOrWhiteSpace(log.CurrentLyrics);
        var raw = live ? log!.CurrentLyrics : item.SyncedLine;
        b.AppendLine();
        if (string.IsNullOrWhiteSpace(raw))
        {
            b.Append("いまの行: （歌詞がありません）");
            return b.ToString();
        }
        // DisplayLine applies the omission setting. An ordinal comparison with the raw text
        // detects whether anything was removed, and only then is the original line shown.
        var line = item.DisplayLine(raw);
        var omitted = !string.Equals(line, raw, StringComparison.Ordinal);
        if (item.Omit != WorldMvLyricsOmit.None)
        {
            b.AppendLine($"除外　　: {WorldMvLyricsCatalog.OmitDisplayName(item.Omit)}");
        }
        if (omitted)
        {
            // Newlines are shown as '／' so a multi-line lyric stays on one info line.
            b.AppendLine($"元の行　: {raw.Replace('\n', '／')}");
        }
        // If omission leaves nothing, the explanation stops here because the line is not shown at
        // all.
        if (string.IsNullOrWhiteSpace(line))
        {
            b.Append("いまの行: （除外すると何も残らないので、この行は出しません）");
            return b.ToString();
        }
        var ordinal = live ? log!.CurrentLineOrdinal : item.SyncedLineOrdinal;
        // Live lines take their time from the line's start and end. Synced lines use
        // SyncedLineSeconds when it is positive, else 4 seconds; for example, 0 shows as "4.0 秒".
        var seconds = live ? WorldMvLyricsCatalog.AvailableSeconds(log!.CurrentLineStart, log.CurrentLineEnd)
            : item.SyncedLineSeconds > 0 ? item.SyncedLineSeconds : 4d;
        var characters = WorldMvLyricsCatalog.CountCharacters(line);

        b.AppendLine($"いまの行: {line.Replace('\n', '／')}");
        b.AppendLine($"　　　　  {characters} 文字 / 表示 {seconds:0.0} 秒{(live ? "" : "（配られた行）")}");

        // The input bundles ordinal, duration, character count, vertical suitability and mood.
        // Decide gets the staging state only when live, and gets the synced effect and font as a
        // pushed style only when not live and at least one of them is set.
        var input = new WorldMvLyricsLineInput(ordinal, seconds, characters,
            WorldMvLyricsCatalog.IsVerticalFriendly(line), WorldBeatClock.Mood);
        // 再生中でなければ、配られた行の演出・書体を指定として渡す。
        var decision = WorldMvLyricsStyleRules.Decide(item, in input,
            live ? LyricsStagingState.Current : null,
            WorldMvLyricsStyleRules.LiveCueOf(item, ordinal),
            live || (item.SyncedEffect is null && item.SyncedFont is null) ? null
            : new WorldMvLyricsPushedStyle(item.SyncedEffect, item.SyncedFont));
        // パターンを使うのは曲に従う行だけ。
        if (live && LyricsStagingState.Current is { } staging && item.FollowSong)
        {
            // An empty pattern name means no pattern is in use ("おまかせ").
            b.AppendLine(staging.PatternName.Length > 0
                ? $"演出パターン: 「{staging.PatternName}」（{staging.LineCount} 行に指定）"
                : "演出パターン: おまかせ（パターンを使っていません）");
        }
        else if (!item.FollowSong)
        {
            b.AppendLine("演出パターン: 曲の演出パターンに従わない設定です");
        }
        b.AppendLine(WorldMvLyricsStyleRules.Describe(decision, item, in input));
        // A default EffectSource gets an extra note: manual style means no mood narrowing, and
        // auto style with an unknown mood means no narrowing yet.
        if (decision.EffectSource == default && !item.AutoStyle)
        {
            b.AppendLine("　　　　  （手動選択なので曲調では絞りません）");
        }
        else if (decision.EffectSource == default
            && item.AutoStyle && WorldBeatClock.Mood == WorldSongMood.Unknown)
        {
            b.AppendLine("　　　　  （曲調が未判定なので絞りません）");
        }

        // 演出に上乗せする指定(入り/出のダイナミック、拍での脈動)も書く。
        if (item.DynamicInOut || item.BeatReact)
        {
            // When only DynamicInOut is on, this leaves a trailing space, which the final TrimEnd
            // removes.
            b.Append("上乗せ　: "
                + (item.DynamicInOut ? "入り/出をダイナミックに " : "")
                + (item.BeatReact ? "拍で脈動・明滅" : ""));
        }
        // TrimEnd also drops the newline left by the last AppendLine.
        return b.ToString().TrimEnd();
    }

    // ミュージックビデオの歌詞に出す演出を選ぶコンボボックス。
    private ComboBox AddMvEffect(WorldMvLyricsItemState item, Panel host)
    {
        // 先頭は「ランダム」、続いて全演出。
        List<WorldMvLyricsEffect> items = [WorldMvLyricsEffect.Random, .. WorldMvLyricsCatalog.Effects];
        // Combo indexes match the items list, with Random at 0 and the catalog effects after it,
        // so the index maps straight back to an effect.
        var combo = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (var entry in items)
        {
            combo.Items.Add(WorldMvLyricsCatalog.DisplayName(entry));
        }
        // An effect not found in the list gives IndexOf -1, which Math.Max turns into 0 (Random).
        combo.SelectedIndex = Math.Max(0, items.IndexOf(item.Effect));
        // The count excludes the Random entry.
        var tipText = $"出す演出（ランダムと全{WorldMvLyricsCatalog.Effects.Count}種）";
        AutomationProperties.SetName(combo, tipText);
        ToolTipService.SetToolTip(combo, tipText);
        combo.SelectionChanged += (_, _) =>
        {
            // An index of -1 happens when the selection is cleared and is ignored.
            if (combo.SelectedIndex < 0)
            {
                return;
            }
            item.Effect = items[Math.Clamp(combo.SelectedIndex, 0, items.Count - 1)];
            // The effect selection is refreshed before the draft is applied, so both see the new
            // effect.
            RefreshMvEffectSelection(item);
            ApplyDraftImmediately();
        };
        host.Children.Add(combo);
        return combo;
    }

    // テキストの見た目: フォント・背景色・枠線。
    private void AddTextAppearance(WorldTextItemState item)
    {
        // Text and timer items get the same three parts in the same order: font section,
        // background color, border.
        AddFontAppearance(item);
        AddColor("背景色", item.BackgroundColor, v => item.BackgroundColor = v, true);
        AddBorderAppearance(item);
    }

    // タイマーの見た目: フォント・背景色・枠線。
    private void AddTextAppearance(WorldTimerItemState item)
    {
        AddFontAppearance(item);
        AddColor("背景色", item.BackgroundColor, v => item.BackgroundColor = v, true);
        AddBorderAppearance(item);
    }

    // 盤ゲームの担当プレイヤー固定のトグルと、その説明。
    private void AddFixPlayers(bool current, Action<bool> changed)
    {
        // The toggle is followed by caption lines explaining ON, OFF and switching mid-game; these
        // lines are added to the form.
        AddToggle("最初に指したプレイヤーに固定", current, changed);
        var hint = new StackPanel { Spacing = 2 };
        foreach (var text in new[]
        {
            "ON: 黒と白をそれぞれ最初に置いた人に固定（先攻・後攻が決まる）",
            "OFF: 手番の色をどのメンバーでも置ける",
            "途中で切り替えると担当だけを外します（盤面はそのまま）",
        })
        {
            var line = UiStyles.Text(text, TextRole.Caption);
            line.TextWrapping = TextWrapping.Wrap;
            hint.Children.Add(line);
        }
        form.Children.Add(hint);
    }

    // レイアウトのテキストの配置・はみ出し・スクロール。
    private void AddLayoutTextSettings(WorldLayoutTextItemState item)
    {
        // The selected index is cast to the enum through byte, so the option order must match the
        // enum values 0, 1, 2.
        AddChoice("左右の配置", ["左寄せ", "中央", "右寄せ"], (byte)item.HorizontalAlignment,
            value => item.HorizontalAlignment = (WorldItemTextHorizontalAlignment)(byte)value);
        AddChoice("上下の配置", ["上寄せ", "上下中央", "下寄せ"], (byte)item.VerticalAlignment,
            value => item.VerticalAlignment = (WorldItemTextVerticalAlignment)(byte)value);
        AddChoice("文字が枠に収まらない場合", ["はみ出して表示", "枠でカット", "縮小して収める"], (byte)item.Overflow,
            value => item.Overflow = (WorldItemTextOverflow)(byte)value);
        AddToggle("横方向へループスクロール", item.ScrollEnabled, value => item.ScrollEnabled = value);
        // Scroll speed is limited to 10–1000 px per second.
        AddNumber("スクロール速度（px/秒）", item.ScrollSpeed, 10, 1000.0, value => item.ScrollSpeed = (float)value);
    }

    private ComboBox AddFontAppearance(WorldFontItemState item)
    {
        var section = AddSection("フォント");
        var font = AddFont(section, item.FontFamily, item.FontWeight, item.FontStyle, value => item.FontFamily = value,
            value => item.FontWeight = value, value => item.FontStyle = value);
        // レイアウトのテキストだけフォントサイズのスライダーを付ける。
        if (item is WorldLayoutTextItemState layoutText)
        {
            AddLayoutFontSize(layoutText, section);
        }
        AddColor("文字の色", item.TextColor, v => item.TextColor = v, true, section);
        // The outline controls are declared before the toggle so its callback can enable or
        // disable them once they exist.
        Microsoft.UI.Xaml.Controls.NumberBox? outlineThickness = null;
        Button? outlineColor = null;
        var outline = AddToggle("縁取りを表示", item.OutlineEnabled, v =>
        {
            item.OutlineEnabled = v;
            if (outlineThickness is not null) outlineThickness.IsEnabled = v;
            if (outlineColor is not null) outlineColor.IsEnabled = v;
        }, section);
        outlineThickness = AddNumber("縁取りの太さ", item.OutlineThickness, 0.5, 16, v => item.OutlineThickness = (float)v, section);
        outlineColor = AddColor("縁取りの色", item.OutlineColor, v => item.OutlineColor = v, true, section);
        // After creation, the outline controls take their initial enabled state from the toggle.
        outlineThickness.IsEnabled = outline.IsOn;
        outlineColor.IsEnabled = outline.IsOn;
        // Returns the family picker combo from AddFont.
        return font;
    }

    /// <summary>
    /// Returns the inner StackPanel rather than the Border, so callers add their controls inside
    /// the card.
    /// </summary>
    private StackPanel AddSection(string header, Panel? host = null)
    {
        var content = new StackPanel { Spacing = 8 };
        content.Children.Add(UiStyles.Text(header, TextRole.SectionHeader));
        var section = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = UiStyles.OverlayCorner,
            Padding = new Thickness(12),
            BorderBrush = CardStrokeBrush(),
            Child = content,
        };
        (host ?? form).Children.Add(section);
        return content;
    }

    private static Brush CardStrokeBrush()
    {
        var brush = AppTheme.Brush("CardStrokeColorDefaultBrush");
        // If the theme lookup finds no brush, a followed theme brush with the same key is used.
        return brush ?? ThemeBrushes.Follow("CardStrokeColorDefaultBrush");
    }

    // フォントサイズのスライダーは対数軸。8〜512 px を 0〜FontSizeSliderSteps に写す。
    private static double FontSizeToSlider(double size)
    {
        // Example: 64 px gives log(8)/log(64) = 0.5, so half of FontSizeSliderSteps. 8 px maps to
        // 0 and 512 px to the full range; out-of-range sizes are clamped first.
        const double min = 8, max = 512;
        size = Math.Clamp(size, min, max);
        return Math.Log(size / min) / Math.Log(max / min) * FontSizeSliderSteps;
    }

    private static float SliderToFontSize(double position)
    {
        const double min = 8, max = 512;
        var t = Math.Clamp(position / FontSizeSliderSteps, 0, 1);
        // This is the inverse of FontSizeToSlider, rounded to whole pixels. For example, the half
        // position gives 8 × 64^0.5 = 64 px.
        return (float)Math.Clamp(Math.Round(min * Math.Pow(max / min, t)), min, max);
    }

    private void AddLayoutFontSize(WorldLayoutTextItemState item, Panel host)
    {
        // Two columns: the auto-size toggle at auto width, and the label and slider stack filling
        // the rest.
        var autoSize = new Grid { ColumnSpacing = 16 };
        autoSize.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        autoSize.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var sliderHost = new StackPanel { Spacing = 4 };
        var labels = new Grid { ColumnSpacing = 12 };
        labels.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        labels.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var label = new TextBlock { Text = "フォントサイズ" };
        var valueLabel = new TextBlock();
        Grid.SetColumn(valueLabel, 1);
        labels.Children.Add(label);
        labels.Children.Add(valueLabel);
        var slider = new Slider
        {
            Minimum = 0,
            Maximum = FontSizeSliderSteps,
            StepFrequency = 1,
            SmallChange = 10,
            LargeChange = 100,
            VerticalAlignment = VerticalAlignment.Center,
            IsThumbToolTipEnabled = false,
        };
        slider.Value = FontSizeToSlider(item.FontSize);
        sliderHost.Children.Add(labels);
        sliderHost.Children.Add(slider);
        Grid.SetColumn(sliderHost, 1);

        Microsoft.UI.Xaml.Controls.NumberBox? number = null;
        // syncing stops feedback loops. While Update pushes a value into the number box and the
        // slider, the slider handler returns early, and a nested Update only refreshes the label.
        var syncing = false;
        void Update(double size)
        {
            // The label is refreshed even during a nested call, so it always shows the latest
            // size.
            valueLabel.Text = $"{size:0}px";
            if (syncing)
            {
                return;
            }
            syncing = true;
            if (number is not null)
            {
                number.Value = size;
            }
            slider.Value = FontSizeToSlider(size);
            syncing = false;
        }

        AddToggle("フォントサイズを自動調整", item.AutoFontSize, v =>
        {
            item.AutoFontSize = v;
            UpdateEnabled(!v);
        }, autoSize);
        autoSize.Children.Add(sliderHost);
        host.Children.Add(autoSize);
        // The number box is placed under the toggle row, outside sliderHost, so it is not disabled
        // by auto sizing.
        number = AddNumber("フォントサイズ（px）", item.FontSize, 8, 512, value =>
        {
            item.FontSize = (float)value;
            Update(value);
        }, host);
        // Only Control children are toggled, so the slider is disabled and the TextBlock labels
        // are left as they are.
        void UpdateEnabled(bool on) { foreach (var c in sliderHost.Children.OfType<Control>()) c.IsEnabled = on; }
        slider.ValueChanged += (_, e) =>
        {
            if (syncing)
            {
                return;
            }
            // Slider positions are converted back to whole-pixel sizes before being stored.
            var size = SliderToFontSize(e.NewValue);
            item.FontSize = size;
            Update(size);
        };
        // The initial call sets the label and brings the number box and slider to the stored size.
        Update(item.FontSize);
        // When auto sizing is on at open, the slider starts disabled.
        UpdateEnabled(!item.AutoFontSize);
    }

    // 枠線の表示・色・透明度・太さ。
    private void AddBorderAppearance(WorldItemState item, Panel? host = null)
    {
        var target = host ?? form;
        // The property panel is created first so the toggle callback can show or hide it, but it
        // is added after the toggle so it appears below it.
        var properties = new StackPanel { Visibility = item.BorderEnabled ? Visibility.Visible : Visibility.Collapsed, Spacing = 12 };
        AddColor("枠線の色・透明度", item.BorderColor, value => item.BorderColor = value, true, properties);
        AddNumber("枠線の太さ", item.BorderThickness, 0.5, 32, value => item.BorderThickness = (float)value, properties);
        AddToggle("枠線を表示", item.BorderEnabled, value =>
        {
            item.BorderEnabled = value;
            properties.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }, target);
        target.Children.Add(properties);
    }

    private ComboBox AddFont(Panel host, string selected, WorldItemFontWeight weight, WorldItemFontStyle style,
        Action<string> familyChanged, Action<WorldItemFontWeight> weightChanged, Action<WorldItemFontStyle> styleChanged)
    {
        // Returns the family picker; bold and italic are separate toggles placed side by side
        // under a caption.
        var family = AddFontFamilyPicker(host, selected, familyChanged, true);
        host.Children.Add(new TextBlock { Text = "フォントスタイル" });
        var stylePanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var (boldButton, italicButton) = CreateFontStyleToggles(weight, style, weightChanged, styleChanged);
        boldButton.MinWidth = 110;
        italicButton.MinWidth = 110;
        stylePanel.Children.Add(boldButton);
        stylePanel.Children.Add(italicButton);
        host.Children.Add(stylePanel);
        return family;
    }
}
