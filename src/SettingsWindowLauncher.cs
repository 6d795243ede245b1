/*
 * Opens the settings window, reusing the single existing instance when there is one, and records
 * each stage in the settings log. A reused window is brought to the front on the requested tab,
 * while a new window gets the tab through its constructor. If any step throws, a window created by
 * this call is closed and an error dialog is shown without waiting for it. A static flag stops a
 * second dialog from opening while one is still showing.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Threading.Tasks;

namespace PribeZa;

/// <summary>Opens or reuses the settings window and shows a real failure
/// dialog when opening it fails.</summary>
internal static class SettingsWindowLauncher
{
    private static bool showingError;

    internal static void Open(FrameworkElement owner, SettingTab? tab = null, Action<LSSS_Setting.ChangeSummary>? onApplied = null)
    {
        // This stays null when an existing instance is reused, so the catch closes only a window
        // that this call made.
        LSSS_Setting? created = null;
        try
        {
            bool reusingExisting = LSSS_Setting.Instance is not null;
            SettingsWindowDiagnostics.Record(
                "open-request",
                $"existing={reusingExisting}, tab={tab}, version={LSSS_Login.GetAppVersion()}");
            LSSS_Setting instance = LSSS_Setting.Instance ?? (created = new LSSS_Setting(tab));
            // A null callback leaves any earlier OnApplied handler in place.
            if (onApplied is not null) instance.OnApplied = onApplied;
            // Only a reused window is passed the tab here, because a new window already received
            // it in its constructor.
            instance.BringToFront(reusingExisting ? tab : null);
            SettingsWindowDiagnostics.Record("open-success");
        }
        catch (Exception ex)
        {
            SettingsWindowDiagnostics.Record("open-failed", error: ex);
            if (created is not null) { try { created.Close(); } catch (Exception cleanup) { SettingsWindowDiagnostics.Record("close-failed", error: cleanup); } }
            ShowErrorAsync(owner).Forget("SettingsWindowLauncher.ShowError");
        }
    }

    private static async Task ShowErrorAsync(FrameworkElement owner)
    {
        // The flag is reset in finally, so a failed dialog does not block later error dialogs.
        if (showingError) return;
        showingError = true;
        try
        {
            await DialogHost.ShowAsync(new ContentDialog { XamlRoot = owner.XamlRoot, Title = "設定画面を開けませんでした",
                Content = "もう一度お試しください。繰り返す場合は、自己診断から診断レポートを送信してください。設定画面の起動記録もレポートに含まれます。",
                CloseButtonText = "閉じる" });
        }
        catch (Exception ex) { SettingsWindowDiagnostics.Record("error-dialog-failed", error: ex); }
        finally { showingError = false; }
    }
}
