/*
 * Reports, once per process, how startup settings loading recovered, as a 20-second warning toast
 * on the main window. ShowIfNeeded builds the text from AppSetting's LoadRecovery and
 * BrokenSettingPath, logs it, then queues the toast on the main dispatcher queue or the current
 * thread's. If no queue exists or enqueueing fails, the toast is shown directly. Any exception is
 * logged rather than propagated.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Microsoft.UI.Dispatching;
using static PribeZa.AppSetting;

namespace PribeZa;

/// <summary>
/// 起動時に走る設定読み込みの回復結果を、ユーザーに見える成形にして報告する窓口
/// （ADR 0031・Migration completion タスク窓の棚卸の本線＝設定織の縦の切り口。ADR 0001: 起動
/// ブリッジは platform モデルより先に立つ須る根拠を持つ事象しか持たない — 切断アラート窓と同じ領域）。
/// AppSetting は backend 層で UI を持たないため、通知はこの境界から出す（reload_error と同じ訂正済み経路）。
/// </summary>
[ExcludeFromCodeCoverage(Justification = "DispatcherQueue 整形境界・AppLog 原子は実プロセスの観測（0011 手順 2）に委ねます。filter 内のロジック（BuildMessage）は実体で回します")]
internal static class SettingsRecoveryNotice
{
    /// <summary>
    /// Set before any work, so even a failing or message-less first call stops later ones; the flag
    /// is not synchronized.
    /// </summary>
    private static bool shown;

    /// <summary>1 起動 1 回だけ出す（App.InitializeBehaviorServices から線状水位の後に置かれる）。</summary>
    public static void ShowIfNeeded()
    {
        if (shown) return;
        shown = true;
        try
        {
            string message = BuildMessage();
            if (message == null) return; // 通常起動
            const string tag = "AppSetting";
            AppLog.Warn(tag, $"startup notice: {LoadRecovery} ({BrokenSettingPath ?? "-"})");
            // Toast.Show の呼び手前提に揃える（TitlebarHitController がメインキューで取得。ADR 0029）。
            // 動機: App コンストラクタ内 wiring の順序（UnhandledException 購読の行）は所有者の
            // リファクタ動線で動く得る。取れないときは安全非表示へ倒し、ログはもう残っている。
            DispatcherQueue q = App.MainDispatcherQueue ?? DispatcherQueue.GetForCurrentThread();
            // Low priority lets pending UI work run first; a null queue or a false TryEnqueue
            // falls through to a direct call on this thread.
            if (q == null || !q.TryEnqueue(
                    DispatcherQueuePriority.Low,
                    () => Toast.Show(message, ToastLevel.Warning, App.MainWindow, durationMs: 20_000)))
            {
                Toast.Show(message, ToastLevel.Warning, App.MainWindow, durationMs: 20_000); // 万一の既定経路
            }
        }
        catch (Exception ex)
        {
            // 占有配線の規律: 自分の境界の例外は自分のログへ（新設の趨勢: GroupUserChangeNotice.Log）。
            AppLog.Warn("AppSetting", "startup notice failed", ex);
        }
    }

    private static string BuildMessage()
    {
        // The location note is appended only when the broken file's path is known.
        string backupNote = BrokenSettingPath != null
            ? "\n壊れたファイルは " + BrokenSettingPath + " に残しています。"
            : "";
        // Only these two recovery kinds produce text; every other value gives null, which
        // ShowIfNeeded treats as a normal start.
        return LoadRecovery switch
        {
            LoadRecoveryKind.RestoredFromBackup =>
                "設定ファイルが壊れていたため、1 つ前に保存した設定から復元しました。直前に変えた設定が戻っているかもしれません。" + backupNote,
            LoadRecoveryKind.FellBackToDefaults =>
                "設定ファイルが読めなかったため、初期設定で起動しました。この起動中の変更は保存されません。" + backupNote,
            _ => null // Ok / MigratedLiveVst: 通知しない（VST 本番値の移送は正常経路）
        };
    }
}
