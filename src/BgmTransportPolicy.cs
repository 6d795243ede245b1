using System;
using System.Collections.Generic;
using System.Globalization;

namespace PribeZa;

/// <summary>
/// 録音・試聴プレイヤーの操作判定（純粋関数）。
///
/// 試聴は MC が動いている間だけの機能。再生開始で MC を呼び鳴らしに行くことはしない
/// （MC は自動進行の許可・不許可の切り替え。鳴らすのは MC トグルかコントローラー）。
/// MC がヘッドレスのままの手動再生は、カウントを阻害しない（MC はカンペの目安）。
/// </summary>
public static class BgmTransportPolicy
{
    /// <summary>フェードアウトの 1 刻み（ms）。</summary>
    public const int FadeStepMs = 50;

    /// <summary>停止ボタンのフェードアウト時間の初期値（秒）。</summary>
    public const double DefaultFadeOutSeconds = 5.0;

    /// <summary>
    /// 停止ボタンのフェードアウト時間の下限（秒）。0.1 秒刻みの 0 は入力でき、
    /// 丸めでピッチワーカーの送り幅（PitchMinStepSec = 0.25 秒）を下回って
    /// SimplePitch.Analyze を殺しかねない。0.5 は送り幅を初めて超える値。
    /// </summary>
    public const double MinFadeOutSeconds = 0.5;

    /// <summary>停止ボタンのフェードアウト時間の上限（秒）。設定拡散（R-QA5）への配慮。</summary>
    public const double MaxFadeOutSeconds = 30.0;

    /// <summary>停止ボタンのフェードアウト時間の入力刻み（秒。ボタン長押しの 1 回分）。</summary>
    public const double FadeOutSecondsStep = 0.1;

    /// <summary>再生ボタンが何をするか。操作被襲（R-QA7）の構造種の判定。</summary>
    public static PlayButtonAction PlayButton(bool mcActive, int mcPlannedSec, bool isPlaying)
    {
        // While MC is active the button only toggles the countdown. It never plays directly, and
        // it does nothing when the planned time is 0 or less.
        if (mcActive)
        {
            // 予定時刻が読めないなら MC を鳴らさない（R-T8）
            if (mcPlannedSec <= 0) return PlayButtonAction.None;
            return PlayButtonAction.ToggleMcCountdown;
        }
        return isPlaying ? PlayButtonAction.Pause : PlayButtonAction.Play;
    }

    /// <summary>
    /// ボタンの表示（再生 / 一時停止）に使う再生中判定。
    /// MC カウント中は「停止」ではない — 0 秒到達まで止まらない（録音・MC 問題点指摘
    /// I-MAJ-1）。笑顔＋親指を押すと鳴ってカウントが始まる（<see cref="PlayButton"/>）。
    /// </summary>
    public static bool IsPlayingForUi(bool mcActive, bool mcRunning, bool isPlaying)
    {
        return mcActive ? mcRunning : isPlaying;
    }

    /// <summary>
    /// 再生開始の前に再生素材を開き直すべきか。
    /// 起動復元（<see cref="SyncuePaths.RestorePlayerState"/>）は素材を読み込まない —
    /// 存在しないパスの例外で起動が落ちる（LayoutPhase_H4）ための意図で、v0.2057 から
    /// ある。だから起動直後の再生ボタンは、素材を開くための入口になっていなければならない。
    /// 全操作この 1 関数を通す（R-D6）。プレイリスト行は素材ではない（ダミー・エントリ行）。
    /// </summary>
    public static bool NeedsReopenBeforePlay(
        bool hasSource, bool hasFileName, string lastOpenedPath)
    {
        // A reopen is needed only when there is no loaded source but a real, non-dummy path is
        // remembered, as happens after startup restore.
        return !hasSource
            && hasFileName
            && !string.IsNullOrEmpty(lastOpenedPath)
            && !PlaylistRowPolicy.IsDummy(lastOpenedPath);
    }

    /// <summary>
    /// 1 周した・開き直した・わざと進めた、に共通の判定（根本修正 0f1bb432）。
    ///
    /// 起動復元の OpenEntry は自動再生の判定（MC 中は動き続けたか・手動再生だったか）を
    /// 通らずに来る。素材を開き直すのはいつも再生するためなので、ここで判定する
    /// （従来はサイレント素材だけだった — 隣への移動）。
    /// </summary>
    public static bool AutoPlayOnStep(bool mcActive, bool silentSource, bool isPlaying)
    {
        return mcActive || silentSource || isPlaying;
    }

    /// <summary>
    /// 開き直すエントリの決定（M0 <c>BgmPlayhead.OpenEntryDecision</c> の切り出し）。
    /// MC 中は現在地をカウント中の曲へ戻してから再生する（MC は操作しない 2）。
    /// </summary>
    public static (bool resumePlan, bool play) AfterOpenEntry(
        bool mcActive, int mcPlannedSec, bool autoPlay)
    {
        if (!mcActive) return (false, autoPlay);
        // While MC is active, the player never plays directly. The plan is resumed only when
        // auto-play applies and the planned time is readable.
        return (autoPlay && mcPlannedSec > 0, false);
    }

    /// <summary>
    /// 再生・MC 操作ボタンの有効／無効（M0 PanelPlayerTransport 準拠）。
    /// 試聴を止めたように見せるだけで試聴を止める表示にしない。
    /// </summary>
    public static bool PlaybackControlsEnabled(bool mcActive) => !mcActive;

    /// <summary>同一曲のダブルクリック判定（500ms の窓）。</summary>
    public static bool IsDoubleClick(bool sameItem, TimeSpan sinceLastClick)
        => sameItem && sinceLastClick < DoubleClickWindow;

    /// <summary>ダブルクリックの窓。</summary>
    public static readonly TimeSpan DoubleClickWindow = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// 停止操作の線形フェードの段数。「◯ 秒でフェードアウト後に停止」（<see cref="FadeOutButtonToolTip"/>）の
    /// 姓束（R-QF3）— 同じふうなコードを揃えるためここから引く。<see cref="FadeStepMs"/> 単位で丸め、
    /// 0 秒でも 1 段（ごく短い減衰）になる。
    /// </summary>
    public static int FadeSteps(double seconds)
    {
        // There is always at least one 50 ms step. For example, 5.0 s gives 100 steps, and 0.02 s
        // gives 1 step.
        int ms = Math.Max(FadeStepMs, (int)Math.Round(seconds * 1000.0));
        return Math.Max(1, ms / FadeStepMs);
    }

    /// <summary>停止操作のフェード 1 段の比率。<paramref name="step"/> は 0 始まり。</summary>
    public static float FadeRatio(int step, int steps) => 1f - (float)(step + 1) / steps;

    /// <summary>
    /// フェードアウト時間の丸め：0.1 秒刻み（<see cref="FadeOutSecondsStep"/>）で
    /// 0.5〜30 秒に収める（下限は <see cref="MinFadeOutSeconds"/> の理由を参照）。
    /// NaN と無限大は既定値に戻す（QA-32 の精神）。
    /// </summary>
    public static double ClampFadeOutSeconds(double seconds)
    {
        if (!double.IsFinite(seconds)) return DefaultFadeOutSeconds;
        // The value is snapped to 0.1 s steps with midpoints rounded away from zero, then clamped.
        // The final Round(…, 1) removes floating-point residue. For example, 0.04 gives 0.5, 2.35
        // gives 2.4, and 99 gives 30.
        double snapped = Math.Round(seconds / FadeOutSecondsStep, MidpointRounding.AwayFromZero)
                       * FadeOutSecondsStep;
        return Math.Round(Math.Clamp(snapped, MinFadeOutSeconds, MaxFadeOutSeconds), 1);
    }

    /// <summary>秒数の表示：30 は "30"、0.5 は "0.5"。</summary>
    public static string FormatFadeOutSeconds(double seconds)
        => ClampFadeOutSeconds(seconds).ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>フェード停止ボタンの共通ツールチップ（録音／試聴プレイヤー）。</summary>
    public static string FadeOutButtonToolTip(double seconds)
        => FormatFadeOutSeconds(seconds) + " 秒でフェードアウト→停止。右クリックで秒数を変更";

    /// <summary>録音・試聴の時計 "mm:ss"。</summary>
    public static string FormatClock(TimeSpan t) => $"{(int)t.TotalMinutes:D2}:{t.Seconds:D2}";

    /// <summary>時刻 / 総長の表示文字列。<see cref="FormatClock"/> と同じ文言の二重管理を持たない。</summary>
    public static string PositionText(TimeSpan current, TimeSpan total)
        => FormatClock(current) + " / " + FormatClock(total);

    /// <summary>千分率のスライダー位置から再生位置へ（録音・MC 問題点指摘 B-MAJ-4）。</summary>
    public static TimeSpan PositionFromPerMille(TimeSpan total, int perMille)
        => TimeSpan.FromMilliseconds(total.TotalMilliseconds * perMille / 1000.0);

    /// <summary>
    /// MC カウントの摘み位置（千分率。0〜1000）。経過秒が計画より長いとき（予定切れで
    /// 帰ってきて再開した直後）は端に止める。算出不能なら null（ベスト努力・R-T8）。
    /// </summary>
    public static double? McSliderPerMille(double elapsedSec, int plannedSec)
        => plannedSec > 0
            ? Math.Clamp(elapsedSec * 1000.0 / plannedSec, 0.0, 1000.0)
            : null;

    /// <summary>摘みの脇（曲時刻 / 総長がある所）に出す MC カウント表記（録音・MC 問題点指摘 B-MAJ-3）。</summary>
    public static string McThumbText(int elapsedSec, int plannedSec)
        => FormatClock(TimeSpan.FromSeconds(plannedSec > 0
            ? Math.Min(elapsedSec, plannedSec)
            : elapsedSec));

    /// <summary>MC カウントの位置行（終盤ビジュアルの冒頭行。録音・MC 問題点指摘 B-MAJ-2）。</summary>
    public static string McPositionText(int elapsedSec, int plannedSec)
    {
        if (plannedSec <= 0) return "--:-- / --:-- (MC)"; // 算出不能はベスト努力（R-T8）
        return FormatClock(TimeSpan.FromSeconds(Math.Min(elapsedSec, plannedSec)))
            + " / " + FormatClock(TimeSpan.FromSeconds(plannedSec))
            + " (MC)";
    }

    /// <summary>MC カウントの残りミリ秒（目標到達待ちの判定正本）。</summary>
    public static int McRemainingMs(bool mcActive, int plannedSec, double elapsedSec)
        => mcActive && plannedSec > 0
            ? Math.Max(0, (int)((plannedSec - elapsedSec) * 1000))
            : 0;

    /// <summary>
    /// 再生リスト行の残り秒数（M0 <c>EntryRemainingSec</c>。連続再生カーソル行専用の表示計算）。
    /// ループ周回中は終わりが無いので所定秒数を返す。
    /// </summary>
    public static int EntryRemainingSec(
        in SequenceEntry entry, double entryElapsedSec, double currentSec, double totalSec)
    {
        int sec = PlaylistSequencer.EntrySeconds(entry);
        if (sec <= 0) return 0;
        // For a looping entry the end is unknown, so the entry's own elapsed time is used.
        // Otherwise the playhead fraction of the track scales the entry seconds, and a zero total
        // counts as no progress.
        if (entry.IsLooping) return Math.Max(0, sec - (int)entryElapsedSec);
        double progress = totalSec > 0 ? currentSec / totalSec : 0;
        return Math.Max(0, sec - (int)(sec * progress));
    }

    /// <summary>
    /// エントリ <paramref name="index"/> より後の所定秒数の合計と、そのうち手動 BPM の件数。
    /// ループ（解析不能＝-1）は合計に入れない。手動計画だけの間は合計行が見えるよう足す
    /// （M0 <c>SumAfter</c>）。呼び出しは性根の値が固まったあと（BGM_PLAN_PERSIST_AFTER_ANALYSIS）。
    /// </summary>
    public static (int totalSec, int manualCount) SumAfter(
        IReadOnlyList<SequenceEntry> entries, int index)
    {
        int total = 0;
        int count = 0;
        // Entries with negative seconds are counted as manual and left out of the total. Entries
        // with zero seconds add nothing. An index of -1 sums the whole list.
        for (int i = index + 1; i < entries.Count; i++)
        {
            int sec = PlaylistSequencer.EntrySeconds(entries[i]);
            if (sec < 0) { count++; continue; }
            total += sec;
        }
        return (total, count);
    }

    /// <summary>
    /// 再生リスト下段の合計テキスト。順番に見ているときは選択中行が終わるまでの秒数を
    /// 先頭に足す（<c>残り HH:MM:SS</c>）。正本だけ（読めない行はループも手動 BPM も
    /// 集計に入らない）で数えた土台に「読めない行があります」は付くので、混ぜない
    /// （R-37 から M0 内包まで、納品物で一致している向き）。
    /// 選択行が手動 +BPM なら「手動 N 件」に足して終わりの保証が合計に混ざらない（M0 準拠）。
    /// ループありの「終わりまで」は足算できないので、曲名の真上に段で出す。
    /// </summary>
    public static string TotalsText(
        int displayedTotalSec, int displayedManualCount,
        bool sequentialPlay, bool hasCursorEntry, int entryRemainingSec,
        int tailSec, int tailManual, bool cursorEntryIsManual)
    {
        string text = "合計 " + PlaylistSequencer.FormatDuration(displayedTotalSec);
        if (sequentialPlay && hasCursorEntry)
        {
            // The remaining time is the cursor entry's remainder plus everything after it. The
            // manual count includes the cursor entry itself when it is manual.
            text += " ・ 残り " + PlaylistSequencer.FormatDuration(entryRemainingSec + tailSec);
            int manual = tailManual + (cursorEntryIsManual ? 1 : 0);
            if (manual > 0) text += $" ＋ 手動 {manual} 件";
        }
        else if (displayedManualCount > 0)
        {
            text += $" ＋ 手動 {displayedManualCount} 件";
        }
        return text;
    }

    /// <summary>
    /// 自動録音が再生開始と同時に録音を掛けてよい条件
    /// （首長定 2-11「再生開始と録音開始の表示が同時に見える」の片翼。録音・MC 方針案 9-1）。
    /// サイレント素材（再生リスト未割り当ての空き BGM 用スロット —
    /// <see cref="BgmPlayer.MasterBgmSlotId"/>）は再生として扱わない：録音はセッションの
    /// 縁取り（録音・BGM 曲時刻分離 I-01）で、ID3 空白等の異常終了は開始 → 終了（パージ）の
    /// セッション 1 件を確定してしまう。録音中なら掛けない（自動再生の再生毎 Start 2-12 と同じ）。
    /// </summary>
    public static bool StartsAutoRecordOnPlay(bool autoRecord, bool silentSource, bool isRecording)
        => autoRecord && !silentSource && !isRecording;

    /// <summary>
    /// 自動録音の邪魔しない無効化（終盤で 1 時間放置外出を防ぐ。録音・MC 問題点指摘事項 B-MAJ-6 案 D）。
    /// 手動チェック ON の動作（再生中の ON で即座に録音開始）は MC 刷新前からの
    /// 上書き方法なので変えない（録音・MC 問題点指摘 I-MIN-1）。
    /// </summary>
    public static bool StartsAutoRecordOnEnable(bool enabled, bool isPlaying, bool isRecording)
        => enabled && isPlaying && !isRecording;

    /// <summary>
    /// 自動録音が開始した録音を自動終了するべきか。
    /// 手動録音は絶対に触らない（録音・MC 方針案 6 点セット 9。再生ボタンだけの操作ガードの穴の塞ぎ）。
    /// </summary>
    public static bool StopsAutoRecordOnEnd(bool startedByAutoRecord, bool isRecording)
        => startedByAutoRecord && isRecording;

    /// <summary>
    /// プレーヤー下段のタブの正規化。保存値が壊れていても foot は開く
    /// （R-Q40 の精神。旧 <c>FooterKind</c> の保存値は持ち越さない判断）。
    /// </summary>
    public static string NormalizePlayerTab(string saved) => saved switch
    {
        nameof(PlayerTab.Karaoke) => nameof(PlayerTab.Karaoke),
        nameof(PlayerTab.SpeedKey) => nameof(PlayerTab.SpeedKey),
        nameof(PlayerTab.Metronome) => nameof(PlayerTab.Metronome),
        _ => nameof(PlayerTab.Output), // I-MAJ-5（実装順 8 段目）
    };

    /// <summary>
    /// 各タブの設定変更バッジ（·/●）の正本。タブ 1：どこから聞こえるか（行き先＝両スイッチ、
    /// R-QA7。無音行き・両方の安全規約も変えた印に含める）、タブ 2：カラオケ加工（A + B）、
    /// タブ 3：速度＋キー（M0 から引き継ぐ別の束）、タブ 4：メトロノーム（I-MAJ-5 §8）。
    /// </summary>
    public static PlayerTabLabels TabBadges(
        bool localPlayback, bool sendToOthers, bool vocalCancel,
        int speedPercent, int keySemitones, bool metronomeOn, bool collapsed)
        => TabBadges(
            AudioOutputRoute.FromLegacy(localPlayback, sendToOthers),
            vocalCancel, speedPercent, keySemitones, metronomeOn, collapsed);

    /// <summary>
    /// 各タブのバッジ（出力先は経路＋音声入力の正本で判定）。「便利な機能」は畳んだときだけ
    /// 表れる印で、畳んでいる間に 3 つのタブの設定が変わっても気づける（I-MAJ-5）。
    /// </summary>
    public static PlayerTabLabels TabBadges(
        AudioOutputRoute output, bool vocalCancel,
        int speedPercent, int keySemitones, bool metronomeOn, bool collapsed)
    {
        bool outputChanged = output.IsChanged;
        bool speedKeyChanged = BgmPlayerSettingsPolicy.SpeedKeyChanged(speedPercent, keySemitones);
        // The collapsed badge lights up if any of the four tabs has changed, so a change is still
        // visible when the tabs are hidden.
        bool anyChanged = outputChanged || vocalCancel || speedKeyChanged || metronomeOn;
        return new PlayerTabLabels(
            outputChanged ? "出力●" : "出力",
            vocalCancel ? "カラオケ●" : "カラオケ",
            speedKeyChanged ? "速度・キー●" : "速度・キー",
            metronomeOn ? "メトロノーム●" : "メトロノーム",
            collapsed && anyChanged ? "便利な機能●" : "便利な機能");
    }

    /// <summary>
    /// foot の活用の図（3 つのノブ・ボタン 4 つ）の下に、まだ明細があるか（i-75
    /// 「下に残りがあるなら手がかりを出す」。活用の図が把握の入口になった分、取りこぼしたら
    /// 行き止まりに読まれやすい — select_theorist）。<paramref name="verticalOffset"/> と
    /// <paramref name="scrollableHeight"/> は DIP。4〜15 ピクセルのずれで手がかりが出たり
    /// 消えたりしていた（余白から ≤ 1 DIP に、出る側 = 手がかりを消す方も > 1 DIP に寄せた）。
    /// </summary>
    public static bool ShowsMoreBelow(double scrollableHeight, double verticalOffset)
        => scrollableHeight > 1 && verticalOffset < scrollableHeight - 1;

    /// <summary>手がかり（▼ もっと見る）を押したときのスクロール先（ビューポートの 6 割送り）。</summary>
    public static double MoreBelowTarget(
        double scrollableHeight, double verticalOffset, double viewportHeight)
        => Math.Min(scrollableHeight, verticalOffset + viewportHeight * 0.6);

    /// <summary>
    /// トグルで「変えたくない」ウィンドウ幅（i-LY01：狭幅 900 未満 → ウィンドウ幅を広げ、
    /// viewport ≥900 を担保する）の姓束（R-QF3）。
    /// </summary>
    public static int PlaylistToggleWidth(
        int currentWidth, bool showPlaylist, int wideDip, int narrowDip, double scale)
    {
        // DIP widths are scaled to pixels before comparing. Showing the playlist only ever widens
        // the window, and hiding it only ever narrows it.
        int wide = (int)Math.Round(wideDip * scale);
        int narrow = (int)Math.Round(narrowDip * scale);
        return showPlaylist ? Math.Max(currentWidth, wide) : Math.Min(currentWidth, narrow);
    }
}
