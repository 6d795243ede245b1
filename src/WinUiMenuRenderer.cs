/*
 * Converts a list of MenuAction values into WinUI flyout items, clearing the target first and
 * recursing through Fill for any action with children. Each action becomes a disabled header, a
 * submenu, a radio item, a toggle item or a plain item, and text after the first tab is shown as
 * the shortcut hint. Clicks go through Safe, which reports the item text to the Invoked hook
 * before running the action.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml.Controls;

namespace PribeZa;

/// <summary>
/// <see cref="MenuAction"/> 列を <see cref="MenuFlyout"/> の項目へ写し取る描画先。
/// 見出し・区切り・サブメニュー・ラジオ群・チェック項目・末尾タブ区切りのショートカット表示・
/// アクセント文字色を扱う。
/// </summary>
internal static class WinUiMenuRenderer
{
    /// <summary>
    /// メニュー項目の実行直前に項目の文字列を受け取る記録点。起動時に登録する。
    /// </summary>
    internal static Action<string>? Invoked;

    /// <summary>
    /// <paramref name="target"/> を空にしてから <paramref name="items"/> を写し取る。
    /// </summary>
    public static void Fill(IList<MenuFlyoutItemBase> target, IReadOnlyList<MenuAction> items)
    {
        target.Clear();
        int groupId = 0;
        string? groupName = null;
        foreach (MenuAction action in items)
        {
            // Headers skip the radio handling below, so a header between two radio items does not
            // end their run and items on both sides share one group name.
            if (action.IsHeader)
            {
                // The target.Count check drops a separator requested by the very first entry; the
                // non-header path below applies the same rule.
                if (action.IsSeparatorBefore && target.Count > 0) target.Add(new MenuFlyoutSeparator());
                target.Add(new MenuFlyoutItem { Text = action.Text, IsEnabled = false });
                continue;
            }
            var group = action.Check;
            bool radio = group == MenuCheck.RadioOn || group == MenuCheck.RadioOff;
            if (!radio) groupName = null;   // 連続するラジオ項目を 1 群にまとめる
            if (action.IsSeparatorBefore && target.Count > 0) target.Add(new MenuFlyoutSeparator());

            if (action.Children is { Count: > 0 } children)
            {
                // A submenu keeps only the text before any tab and is enabled by IsEnabled alone,
                // ignoring Invoke.
                var sub = new MenuFlyoutSubItem { Text = SplitText(action.Text).Text, IsEnabled = action.IsEnabled };
                Fill(sub.Items, children);
                target.Add(sub);
                continue;
            }
            var (text, hint) = SplitText(action.Text);
            // Leaf items need both an enabled action and something to run, so IsEnabled true with
            // a null Invoke still gives a greyed-out item.
            bool enabled = action.IsEnabled && action.Invoke != null;

            MenuFlyoutItemBase entry;
            if (radio)
            {
                // Each run of radio items gets a new name that starts with "g0", then "g1", followed
                // by a unique suffix, so runs in different Fill calls, including submenus, never share one.
                groupName ??= "g" + groupId++ + "_" + Guid.NewGuid().ToString("N");
                var r = new RadioMenuFlyoutItem { Text = text, GroupName = groupName,
                    IsChecked = action.Check == MenuCheck.RadioOn, IsEnabled = enabled };
                if (hint != null) r.KeyboardAcceleratorTextOverride = hint;
                if (action.Invoke is { } inv)
                    r.Click += (__, ___) => Safe(inv, action.Text);
                entry = r;
            }
            else if (action.Check is MenuCheck.On or MenuCheck.Off)
            {
                var t = new ToggleMenuFlyoutItem { Text = text, IsChecked = action.Check == MenuCheck.On, IsEnabled = enabled };
                if (hint != null) t.KeyboardAcceleratorTextOverride = hint;
                if (action.Invoke is { } inv)
                    t.Click += (__, ___) => Safe(inv, action.Text);
                entry = t;
            }
            else
            {
                var t = new MenuFlyoutItem { Text = text, IsEnabled = enabled };
                if (hint != null) t.KeyboardAcceleratorTextOverride = hint;
                if (action.Invoke is { } inv)
                    t.Click += (__, ___) => Safe(inv, action.Text);
                entry = t;
            }
            // AccentColor 指定の項目はアプリテーマのアクセント色で描く
            if (action.AccentColor != null)
                ((MenuFlyoutItem)entry).Foreground = ThemeBrushes.Follow("AccentTextFillColorPrimaryBrush");
            target.Add(entry);
        }
    }

    /// <summary>
    /// 最初のタブで分け、前を表示文、後ろを右側のキー補助文にする。
    /// </summary>
    private static (string Text, string? Key) SplitText(string text)
    {
        // For "Copy\tCtrl+C" the tab is at index 4, giving ("Copy", "Ctrl+C"); later tabs stay
        // inside the hint, and text with no tab gets a null hint.
        int tab = text.IndexOf('\t');
        if (tab >= 0)
        {
            string key = text[..tab], hint = text[(tab + 1)..];
            return (key, hint);
        }
        return (text, null);
    }

    /// <summary>項目実行のたびに <see cref="Invoked"/> で記録点へ知らせ、ハンドラはクリック経路を切らないよう保護する。</summary>
    private static void Safe(Action invoke, string text)
    {
        // The recording hook runs first, and its failures are swallowed so they cannot block the
        // action; a failing action is written to the crash report instead of escaping the click
        // handler.
        try { Invoked?.Invoke(text); } catch (Exception) { }
        try { invoke(); } catch (Exception ex) { CrashReport.Write("WinUiMenuRenderer.Invoke", ex, null); }
    }
}
