/*
 * A small window that edits one name. It shows the current text fully selected. On the save button
 * or Enter it trims the text and passes it to the caller's apply delegate, and it closes only
 * after that task finishes. If apply throws, the window shows the error and re-enables the
 * controls so the user can retry. The busy flag stops a second apply from starting while one is
 * running.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.System;

namespace PribeZa;

/// <summary>
/// ワールド名を変更するウィンドウ。
/// 名前の決め方は呼び出し側に委ね、変更する動作だけ渡す。
/// </summary>
internal sealed class WorldNameWindow : Window
{
    private readonly TextBox input;
    /// <summary>
    /// Caller-supplied action that performs the change; an exception from its task counts as a
    /// failed change.
    /// </summary>
    private readonly System.Func<string, System.Threading.Tasks.Task> apply;
    private readonly Button save;
    private readonly TextBlock status;
    /// <summary>
    /// Set from the start of an apply call until it fails; it stops repeated Enter presses or
    /// clicks from re-entering SaveAsync.
    /// </summary>
    private bool busy;

    public WorldNameWindow(
        string currentName,
        System.Func<string, System.Threading.Tasks.Task> apply,
        string title = "ワールド名を変更",
        string prompt = "新しいワールド名",
        int maxLength = 64)
    {
        this.apply = apply;
        Title = title;
        input = new TextBox { Text = currentName, MaxLength = maxLength };
        // Focus and select-all run once the box is loaded, so typing replaces the whole current
        // name at once.
        input.Loaded += (_, _) =>
        {
            input.Focus(FocusState.Programmatic);
            input.SelectAll();
        };
        status = UiStyles.Apply(new TextBlock(), TextRole.Caption);
        save = new Button { Content = "変更" };
        var cancel = new Button { Content = "キャンセル" };
        save.Click += async (_, _) => await SaveAsync();
        cancel.Click += (_, _) => Close();
        input.KeyDown += async (_, e) =>
        {
            if (e.Key != VirtualKey.Enter) return;
            e.Handled = true;
            await SaveAsync();
        };
        Content = new StackPanel
        {
            Padding = UiStyles.WindowPadding,
            Spacing = 12,
            Children =
            {
                UiStyles.Text(prompt, TextRole.SectionHeader),
                input,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { save, cancel } },
                status,
            },
        };
        // The native handle leads to the AppWindow, so the window can be sized in DIPs and kept
        // out of the task switchers.
        var appWindow = Microsoft.UI.Windowing.AppWindow.GetFromWindowId(
            Microsoft.UI.Win32Interop.GetWindowIdFromWindow(WinRT.Interop.WindowNative.GetWindowHandle(this)));
        WindowDpi.ResizeDips(appWindow, 440, 220);
        appWindow.IsShownInSwitchers = false;
        WindowGroup.Register(this);
    }

    private async System.Threading.Tasks.Task SaveAsync()
    {
        if (busy) return;
        string name = input.Text.Trim();
        // A name that is empty or only whitespace is rejected before apply is called.
        if (name.Length == 0)
        {
            status.Text = "名前を入力してください。";
            return;
        }
        busy = true;
        input.IsEnabled = false;
        save.IsEnabled = false;
        try
        {
            await apply(name);
            // The window closes only on success, and busy stays true, so nothing else can start
            // while it closes.
            Close();
        }
        catch (System.Exception exception)
        {
            // On failure the typed text stays in place, and the controls and busy flag are reset
            // for another try.
            status.Text = "変更できませんでした: " + exception.Message;
            input.IsEnabled = true;
            save.IsEnabled = true;
            busy = false;
        }
    }
}
