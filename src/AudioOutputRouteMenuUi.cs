/*
 * Builds a WinUI submenu with one toggle per output target and inserts it, followed by a
 * separator, into a flyout. The caller reads and writes the route through the get and set
 * delegates. Toggles are created in Targets order and kept in an array at the same indices, so the
 * Opening handler can re-read the route and set each toggle from its own target.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using System;
using System.Linq;

namespace PribeZa;

/// <summary>
/// 音声出力先の設定項目を、カード右上の「…」フライアウトの中に出すための WinUI 向けの組み立て役。
///
/// <para>
/// 文言と並びは WinUI を使わない <see cref="AudioOutputRouteMenu"/> に置いています。
/// </para>
/// </summary>
internal static class AudioOutputRouteMenuUi
{
    /// <summary>
    /// メニューの <paramref name="index"/> の位置に 「音声出力先」 のサブメニューと区切り線を 1 組入れる。
    /// メニューを開くたびにチェックを今の設定に合わせる。引数が範囲の外のときは末尾へ入れる。
    /// </summary>
    public static MenuFlyoutSubItem Insert(
        MenuFlyout menu,
        int index,
        Func<AudioOutputRoute> get,
        Action<AudioOutputRoute> set)
    {
        var root = new MenuFlyoutSubItem
        {
            Text = AudioOutputRouteMenu.Title,
            Icon = new FontIcon { FontFamily = IconGlyphs.FontFamily, Glyph = "\uE767" },
        };
        AutomationProperties.SetName(root, AudioOutputRouteMenu.Title);

        var items = new ToggleMenuFlyoutItem[AudioOutputRouteMenu.Targets.Length];
        for (int i = 0; i < AudioOutputRouteMenu.Targets.Length; i++)
        {
            AudioOutputTarget target = AudioOutputRouteMenu.Targets[i];
            var item = new ToggleMenuFlyoutItem
            {
                Text = AudioOutputRouteMenu.Label(target),
                IsChecked = get().Get(target),
            };
            ToolTipService.SetToolTip(item, AudioOutputRouteMenu.ToolTip(target));
            // The route is read again at click time rather than captured, so only this target
            // takes the item's new IsChecked value and the other targets keep their current
            // settings.
            item.Click += (_, _) => set(get().With(target, item.IsChecked));
            items[i] = item;
            root.Items.Add(item);
        }

        menu.Opening += (_, _) =>
        {
            AudioOutputRoute route = get();
            for (int i = 0; i < items.Length; i++) items[i].IsChecked = route.Get(AudioOutputRouteMenu.Targets[i]);
        };

        // For example, with three items an index of 5 or -1 becomes 3, so the submenu and its
        // separator are appended at the end.
        if (index < 0 || index > menu.Items.Count) index = menu.Items.Count;
        menu.Items.Insert(index, root);
        menu.Items.Insert(index + 1, new MenuFlyoutSeparator());
        return root;
    }
}
