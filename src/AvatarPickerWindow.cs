using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace PribeZa;

/// <summary>
/// The avatar list: every registered avatar by name (VRM ones marked), the active one selected;
/// choosing one switches to it and tells the others, like the switch strip. One list at a time.
/// </summary>
internal sealed class AvatarPickerWindow : Window
{
    private static AvatarPickerWindow? current;

    public static void ShowPicker()
    {
        current ??= new AvatarPickerWindow();
        current.Activate();
    }

    private AvatarPickerWindow()
    {
        Title = "アバターを選ぶ";
        var status = new TextBlock { Margin = new Thickness(12, 4, 12, 8) };
        var list = new ListView { SelectionMode = ListViewSelectionMode.Single };
        foreach (var item in AvatarLibrary.Items)
        {
            list.Items.Add(new ListViewItem { Content = item.IsVrm ? item.Name + " (VRM)" : item.Name, Tag = item.Id });
            if (item.IsActive) list.SelectedIndex = list.Items.Count - 1;
        }
        list.SelectionChanged += async (_, _) =>
        {
            if (list.SelectedItem is not ListViewItem { Tag: string id } || id == AvatarLibrary.ActiveId) return;
            list.IsEnabled = false;
            status.Text = "切り替えています...";
            string? failure = await AvatarLibrary.SwitchToAsync(id);
            WorldVrmRegistration.NotifySelfChanged();
            status.Text = failure ?? "切り替えました。";
            list.IsEnabled = true;
        };
        var root = new Grid { RowDefinitions = { new RowDefinition(), new RowDefinition { Height = GridLength.Auto } } };
        root.Children.Add(list);
        Grid.SetRow(status, 1);
        root.Children.Add(status);
        Content = root;
        AppTheme.Attach(this);
        AppWindow.ResizeDips(320, 420);
        Closed += (_, _) => current = null;
    }
}
