using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace PribeZa;

// The sound pad window the room opens (menu, or a pad set file dropped on the room): it holds the
// pad set last loaded, kept in the settings as the current preset.
public sealed class LSSS_SfxPad : Window
{
    private readonly TextBlock presetText = new() { Margin = new Thickness(16) };

    public LSSS_SfxPad()
    {
        Title = "効果音パッド";
        Content = presetText;
        ShowPreset(AppSetting.Instance.sfxSetting.currentPresetPath);
    }

    /// <summary>The first pad set file (.sepad) among the dropped paths, or null.</summary>
    public static string? FirstPadSetFile(IEnumerable<string>? paths)
    {
        return paths?.FirstOrDefault(p => string.Equals(Path.GetExtension(p), SfxPadSetFormat.Extension, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Makes the file the current pad set and puts it first in the recent list.</summary>
    public Task LoadPadSetAsync(string path)
    {
        var sfx = AppSetting.Instance.sfxSetting;
        sfx.currentPresetPath = path;
        sfx.recentPresets.Remove(path);
        sfx.recentPresets.Insert(0, path);
        AppSetting.RequestSave();
        ShowPreset(path);
        return Task.CompletedTask;
    }

    private void ShowPreset(string? path)
    {
        presetText.Text = string.IsNullOrEmpty(path) ? "パッドセット未読み込み" : Path.GetFileNameWithoutExtension(path);
    }
}
