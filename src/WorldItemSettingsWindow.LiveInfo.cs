/*
 * Builds and refreshes the live-information parts of an item settings form: a song-font section
 * for MV lyrics items and a monospace status panel that a 500 ms dispatcher timer rewrites while
 * the window is open. RefreshLiveInfo is the hub. On each tick it re-runs the song-font,
 * font-state and thumbnail refreshers, then fills the status text from a builder chosen by the
 * draft's type. The song-font section rebuilds only when a composite key of its inputs changes, so
 * the timer does not recreate its buttons twice a second. Item values come from readLive when it
 * yields a state of the right type, otherwise from draft, plus the shared player, lyrics and
 * beat-clock singletons.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace PribeZa;

internal sealed partial class WorldItemSettingsWindow : Window, IPerWindowPin
{
    /// <summary>いまの演出の状態から、開くボタンの説明を作り直す。</summary>
    void RefreshMvCueButton()
    {
        // Both controls must already exist; before they are built there is nothing to update.
        if (mvCueButton == null || mvCueNote == null) return;

        // The button works only when a palette opener was supplied, and the note text explains
        // which of the two cases applies.
        mvCueButton.IsEnabled = openCuePalette != null;
        mvCueNote.Text = openCuePalette != null
            ? "曲の途中で、次に歌う行の演出・書体をその場で選べます（ワールドを開いている全員が使えます）"
            : "ワールドで開いた設定画面から使えます";
    }

    /// <summary>MV の歌詞フォント節: 曲調で選ばれた書体をこの曲に固定する</summary>
    void AddMvSongFont(Panel host)
    {
        // The panel is kept in a field so RefreshMvSongFont can clear and refill it on later timer
        // ticks.
        mvSongFontPanel = new StackPanel { Spacing = 8 };
        host.Children.Add(mvSongFontPanel);
        mvSongFontShown = null;       // 作り直したあとに必ず 1 度は描く
        RefreshMvSongFont();
    }

    /// <summary>
    /// 動いている状態（無ければ控え）の曲のキー。曲が無ければ空文字。
    /// </summary>
    string CurrentMvSongKey()
    {
        // The live state's song key wins over the draft's. A null or differently typed state on
        // both sides yields an empty string.
        var live = (readLive?.Invoke() as WorldMvLyricsItemState)?.SongKey
                   ?? (draft as WorldMvLyricsItemState)?.SongKey;
        return live ?? "";
    }

    /// <summary>
    /// いまの演出の曲が、今の曲か（その歌詞ファイルが音の側から読めているか）。
    /// </summary>
    static bool HoldsPlayingLyrics()
    {
        var lyrics = LyricsManager.Instance;
        var bgm = BgmPlayer.Instance;
        // All three must hold: a staging file is loaded, BGM is playing, and the key made from the
        // BGM file path equals the lyrics manager's current key, ignoring case. Staging left over
        // from another song therefore gives false.
        return lyrics.CurrentStagingFile != null && bgm.IsPlaying &&
               string.Equals(LyricsManager.MakeSongKey(bgm.FilePath), lyrics.CurrentSongKey,
                   StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>いま鳴っている曲の歌詞データに保存されているフォント（無い・すり替わっていたら null）。</summary>
    static string? CurrentSongFileFont()
    {
        // When the loaded lyrics belong to another song, their stored font would be the wrong one,
        // so null is returned.
        if (!HoldsPlayingLyrics()) return null;
        try
        {
            var snap = LyricsManager.Instance.CurrentStagingFile?.Snapshot();
            // Blank or whitespace-only fonts count as absent; otherwise the value is trimmed, so "
            // X  " becomes "X".
            return string.IsNullOrWhiteSpace(snap?.Base?.Font) ? null : snap!.Base!.Font!.Trim();
        }
        catch (Exception ex)
        {
            // A failed snapshot is logged and treated as having no file font, so the timer-driven
            // refresh carries on.
            AppLog.Warn("WorldItemSettings", "曲の演出ファイルを読めませんでした", ex);
            return null;
        }
    }

    /// <summary>歌詞フォント節を描く（控えと変わったときだけ作り直す。ほかの節と HUD は触らない）</summary>
    void RefreshMvSongFont()
    {
        if (mvSongFontPanel == null || draft is not WorldMvLyricsItemState draftItem) return;

        var song = CurrentMvSongKey();
        var songFont = draftItem.SongFontFor(song);
        // The file font is read only when there is a song, the loaded lyrics match what is
        // playing, and staging may be edited.
        var holds = song.Length > 0 && HoldsPlayingLyrics() && LyricsManager.Instance.CanEditStaging;
        var file = holds ? CurrentSongFileFont() : null;
        var manualFont = !draftItem.AutoFont;

        // Every input that changes the layout is joined with newlines. For song "a", no pin, holds
        // false, no file font, auto mode and following, the key is "a\n\nFalse\n\nFalse\nTrue". An
        // identical key leaves the section untouched.
        var shownKey = $"{song}\n{songFont}\n{holds}\n{file}\n{manualFont}\n{draftItem.FollowSong}";
        if (shownKey == mvSongFontShown) return;
        mvSongFontShown = shownKey;

        mvSongFontPanel.Children.Clear();
        // Reaching this point means the inputs changed, so the font-state display is brought up to
        // date together with the rebuild.
        RefreshMvFontState();

        var showFile = file != null && draftItem.FollowSong;
        // In manual font mode with no pin and no file font to show, there is nothing to offer, so
        // the whole section hides.
        if (manualFont && songFont == null && !showFile)
        {
            mvSongFontPanel.Visibility = Visibility.Collapsed;
            return;
        }
        mvSongFontPanel.Visibility = Visibility.Visible;

        Button PinButton()
        {
            var b = MvRowButton("この曲で固定");
            ToolTipService.SetToolTip(b, "いまの書体（曲調で選ばれた書体）を、この曲が流れている間は常に使います");
            AutomationProperties.SetName(b, "この曲ではこのフォントを常に使う");
            return b;
        }
        // 行の下の説明文
        TextBlock Caption(string text)
        {
            var t = UiStyles.Text(text, TextRole.Caption);
            t.TextWrapping = TextWrapping.Wrap;
            t.Margin = new Thickness(0, -6, 0, 0);
            return t;
        }

        // Without a song, only a disabled pin button and a hint are shown.
        if (song.Length == 0)
        {
            var b = PinButton();
            b.IsEnabled = false;
            MvInfoRow("この曲のフォント", "なし", b);
            mvSongFontPanel.Children.Add(Caption("曲を再生しているときに使えます"));
            return;
        }

        // The lyrics-data font is shown in auto mode, or whenever the item follows the song. Its
        // clear button removes the pin and the file edit and turns following off.
        if (file != null && (!manualFont || draftItem.FollowSong))
        {
            var clear = MvRowButton("解除");
            clear.Click += (_, _) => ApplyMvSong(it =>
            {
                it.UnpinSongFont(song);
                it.FollowSong = false;
                SongFontEdits.ClearFile(song);
                EchoFollowSongToStaging(it);
            });
            MvInfoRow("この曲のフォント", FontLabel(file) + "（歌詞データ）", clear);
            mvSongFontPanel.Children.Add(Caption(draftItem.FollowSong
                ? "曲: " + song + "（この曲の歌詞データの書体です。ほかのワールドでも使われます）"
                : "曲: " + song + "（この曲の歌詞データの書体ですが、このアイテムは曲の演出パターンに従わない設定です）"));
            if (songFont == null) return;            // 固定も曲調指定も無ければここまで
        }

        // With nothing pinned, manual mode offers nothing more, while auto mode offers pinning the
        // current font.
        if (songFont == null)
        {
            if (manualFont) return;
            var pin = PinButton();
            pin.Click += (_, _) =>
            {
                // The lyrics manager's override is tried first, then the renderer's active family.
                // If both are null, the user gets an alert instead.
                var fam = LyricsManager.Instance.SongFontOverride ?? FontRenderer.Instance.ActiveFamily;
                if (fam is null)
                {
                    MvAlert("歌詞フォントが取れません", "アプリをもう一度読み込んでから、設定を開き直してください。");
                    return;
                }
                ApplyMvSong(it =>
                {
                    it.PinSongFont(song, fam);
                    // holds is the value captured when the section was built, not re-checked at
                    // click time.
                    if (holds)
                    {
                        // 鳴っている曲の歌詞データへそのまま保存する
                        FontLibrary.SaveSongFonts(song,
                            new Dictionary<string, string> { [song] = fam });
                        SongFontEdits.ClearFile(song);
                        EchoFollowSongToStaging(it);
                    }
                });
            };
            MvInfoRow("この曲のフォント", "なし", pin);
            mvSongFontPanel.Children.Add(Caption(holds
                ? "曲: " + song + "（いまの書体をこの曲の歌詞データに保存します。ほかのワールドでも使われます）"
                : "曲: " + song + "（いまの書体をこのワールドに保存します）"));
            return;
        }

        // A pin exists, and clearing it depends on follow mode.
        var clearFont = MvRowButton("解除");
        clearFont.Click += (_, _) => ApplyMvSong(it =>
        {
            if (draftItem.FollowSong)
            {
                // 曲に従うモードでは、曲の歌詞データ側の書体も外す
                FontLibrary.DeleteSongFont(song);
                SongFontEdits.ClearFile(song);
                it.FollowSong = false;
                EchoFollowSongToStaging(it);
            }
            else
            {
                it.UnpinSongFont(song);
            }
        });
        // The "this world" suffix is added only when a lyrics-data font was also listed above, to
        // tell the two apart.
        MvInfoRow("この曲のフォント", FontLabel(songFont) + (file != null ? "（このワールド）" : ""), clearFont);
        mvSongFontPanel.Children.Add(Caption("曲: " + song + "（この曲が流れている間は、この書体で表示します）"));
    }

    /// <summary>フォント名に、表示名が違えば表示名を添える</summary>
    static string FontLabel(string family)
    {
        var inst = FontLibrary.GetByFamily(family);
        // The display name is prefixed only when it differs ordinally from the family. Family "X"
        // with display name "Y" gives "Y (X)".
        return inst != null && !string.Equals(inst.DisplayName, family, StringComparison.Ordinal)
            ? $"{inst.DisplayName} ({family})"
            : family;
    }

    /// <summary>動いている状態の節を足し、開いているあいだ 500ms ごとに更新する</summary>
    void AddMovingLightLiveInfo() => AddLivePanel();

    // ---- ライブ統計の共通パネル ----
    void AddLivePanel(bool collapsible = false)
    {
        // A fixed-width font keeps the padded labels and bar meters aligned.
        liveInfo = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 12,
            LineHeight = 18,
        };

        // The expander opens in the state held in liveKeepExpanded.
        if (collapsible)
        {
            // 展開状態を引き継ぐ
            liveExpander = new Expander
            {
                Header = UiStyles.Text("いまの状態", TextRole.SectionHeader),
                IsExpanded = liveKeepExpanded,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Content = liveInfo,
            };
            liveExpander.Expanding += (_, _) => RefreshLiveInfo(force: true);   // 開いた瞬間に即描く
            form.Children.Add(liveExpander);
        }
        else
        {
            liveExpander = null;
            form.Children.Add(UiStyles.WithRole(new TextBlock
            {
                Text = "いまの状態",
                Margin = new Thickness(0, 8, 0, 0),
            }, TextRole.SectionHeader));
            form.Children.Add(new Border
            {
                Padding = new Thickness(12),
                CornerRadius = UiStyles.OverlayCorner,
                Background = ThemeBrushes.Follow("CardBackgroundFillColorSecondaryBrush"),
                Child = liveInfo,
            });
        }
        // The panel is drawn once right away so it is not empty until the first tick.
        RefreshLiveInfo();

        liveTimer = DispatcherQueue.CreateTimer();
        liveTimer.Interval = TimeSpan.FromMilliseconds(500);   // レベル観測を追えるよう速めに
        liveTimer.IsRepeating = true;
        liveTimer.Tick += (_, _) => RefreshLiveInfo();
        liveTimer.Start();
        // The timer is stopped and dropped on close so ticks stop touching the closed window.
        WindowEventHooks.AddClosed(this, (_, _) => { liveTimer?.Stop(); liveTimer = null; });
    }

    void RefreshLiveInfo(bool force = false)
    {
        if (liveInfo == null) return;
        try
        {
            // These run even while the expander is closed, so the other sections keep tracking the
            // song.
            RefreshMvSongFont();
            RefreshMvFontState();
            RefreshMvThumbnails();
            // 閉じているあいだは描かない（開いた瞬間だけは force で描く）
            if (!force && liveExpander is { IsExpanded: false }) return;
            // Any draft that is neither a moving light nor a voice graph falls through to the MV
            // builder.
            liveInfo.Text = draft switch
            {
                WorldMovingLightItemState => BuildMovingLightLiveInfo(),
                WorldVoiceGraphItemState => BuildVoiceGraphLiveInfo(),
                _ => BuildMvLiveInfo(),
            };
        }
        catch (Exception ex)
        {
            // Errors are shown in the panel instead of escaping the timer tick.
            liveInfo.Text = "（状態を取得できませんでした: " + ex.Message + "）";
        }
    }

    /// <summary>声グラフの動いている値（捉えた音程・だれの声で録ってどこまで録れているか）</summary>
    string BuildVoiceGraphLiveInfo()
    {
        if ((readLive?.Invoke() as WorldVoiceGraphItemState ?? draft as WorldVoiceGraphItemState) is not { } item)
            return "";
        var text = new System.Text.StringBuilder();
        text.AppendLine(WorldVoiceCapture.IsEnabled
            ? "取り込み: 動作中"
            : "取り込み: 停止中（ワールドを開き直すと入ります）");

        // The 1024-sample buffer is allocated once and reused on every tick.
        voiceWindow ??= new float[1024];
        var peak = 0f;
        var note = "（声を拾えていません）";
        // Reads the newest 1024 samples, ending at the capture's write position. The peak is the
        // largest absolute sample.
        if (WorldVoiceCapture.TryRead(WorldVoiceCapture.WritePosition - voiceWindow.Length, voiceWindow))
        {
            foreach (var s in voiceWindow) { var m = MathF.Abs(s); if (m > peak) peak = m; }
            voiceDetector ??= new VoicePitchDetector();
            // Pitch detection is skipped below a peak of 0.004, which is about -48 dBFS (20·log10
            // 0.004 ≈ -47.96).
            if (peak >= 0.004f && voiceDetector.TryDetect(voiceWindow, out var hz, out var clarity))
            {
                // 440 Hz maps to 69 and 220 Hz to 69 + 12·(-1) = 57. The value is rounded to the
                // nearest note for its name.
                var n = 69f + 12f * MathF.Log2(hz / 440f);   // MIDI ノート番号
                note = $"{WorldVoiceGraphScale.NoteName((int)MathF.Round(n))}  {hz:0.0} Hz（確からしさ {clarity:0.00}）";
            }
        }
        // Example: a peak of 0.5 shows 20·log10 0.5 ≈ -6.0 dBFS. A peak of zero shows as silence
        // rather than negative infinity.
        text.AppendLine(peak > 0f
            ? $"マイク　: {20.0 * Math.Log10(peak):0.0} dBFS"
            : "マイク　: 無音");
        text.AppendLine($"音程　　: {note}");

        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Recording status is judged against the current Unix time in milliseconds.
        if (item.IsRecording(now))
        {
            var who = item.RecordingUserName.Length > 0 ? item.RecordingUserName : "誰か";
            text.AppendLine($"録音　　: {who} が録音中（{item.LiveTake.DurationSeconds:0.0} / {item.RecordSeconds} 秒）");
        }
        else if (item.Take.IsEmpty)
        {
            text.AppendLine("録音　　: まだありません（ダブルクリックで開始）");
        }
        else
        {
            var who = item.TakeUserName.Length > 0 ? item.TakeUserName : "（名前なし）";
            text.AppendLine($"録音　　: {who}  {item.Take.DurationSeconds:0.0} 秒  BPM {item.TakeBpm:0.#}");
        }
        text.AppendLine(WorldBeatClock.IsPlaying && WorldBeatClock.HasTempo
            ? $"曲　　　: {WorldBeatClock.Bpm:0.0} BPM"
            : "曲　　　: テンポが取れていません（マニュアルの BPM で引きます）");
        return text.ToString().TrimEnd();
    }

    /// <summary>音量反応の動いている値（鳴っている曲の BPM・振りの周期・各帯の大きさと、いま選んでいる帯）</summary>
    string BuildMovingLightLiveInfo()
    {
        if ((readLive?.Invoke() as WorldMovingLightItemState ?? draft as WorldMovingLightItemState) is not { } item)
            return "";

        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var text = new System.Text.StringBuilder();

        text.AppendLine(WorldBeatClock.IsPlaying
            ? "曲　　: " + WorldBeatClock.SongKey
            : "曲　　: 再生していません（ライトは消えています）");
        text.AppendLine(WorldBeatClock.Mood == WorldSongMood.Unknown
            ? "曲調　: 未判定（固定色で光ります）"
            : "曲調　: " + SongMoodAnalyzer.DisplayName(WorldBeatClock.Mood));
        if (WorldBeatClock.HasTempo)
        {
            // Seconds per swing equal 60 / BPM × beats per swing. At 120 BPM with 2 beats, that is
            // 1.00 s.
            var seconds = 60.0 / WorldBeatClock.Bpm * item.BeatsPerSwing;
            text.AppendLine($"テンポ: {WorldBeatClock.Bpm:0.0} BPM");
            text.AppendLine($"振り　: {item.BeatsPerSwing:0.##} 拍で 1 往復（{seconds:0.00} 秒）");
        }
        else
        {
            text.AppendLine("テンポ: 取れていません");
            // Without a tempo, each beat is taken as 0.5 s, so 2 beats per swing read 1.00 s.
            text.AppendLine($"振り　: 1 拍 = 0.5 秒とみなして {item.BeatsPerSwing * 0.5:0.00} 秒で 1 往復");
        }

        text.AppendLine();
        // With volume reaction off, the band meters are left out.
        if (!item.VolumeReact)
        {
            text.AppendLine("明滅　: OFF");
            return text.ToString().TrimEnd();
        }

        var anyLevel = false;
        // Four bands, indexed 0–3, are polled, and the band the item reacts to gets the diamond
        // marker.
        for (var band = 0; band < 4; band++)
        {
            var has = WorldBeatClock.TryBandLevel(now, band, out var level);
            anyLevel |= has;
            var mark = (int)item.ReactBand == band ? "◆" : "　";
            // Bar length is level × 20 rounded, padded with dots to 20 characters. A level of 0.5
            // gives 10 blocks and 10 dots.
            var bar = has
                ? new string('█', (int)Math.Round(level * 20)).PadRight(20, '·')
                : "（届いていません）";
            text.AppendLine($"{mark}{SongBands.DisplayName((byte)band),-16} {bar}");
        }

        // If no band reported a level, a note explains why the light is not flashing.
        if (!anyLevel)
        {
            text.AppendLine();
            text.AppendLine(WorldBeatClock.IsPlaying
                ? "※ 曲の解析が終わるまで、または再生位置を動かした直後の数秒は"
                : "※ 曲が鳴っていないあいだは音量が届きません。");
            if (WorldBeatClock.IsPlaying)
                text.AppendLine("　 音量が届かず、明滅せずに光り続けます。");
        }
        return text.ToString().TrimEnd();
    }
}
