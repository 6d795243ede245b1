/*
 * Fills WinUI ComboBoxes with ASIO drivers or WASAPI devices and reads the selection back. A
 * device in use elsewhere is still listed, with a label and IsEnabled set to false, and is never
 * picked as the initial selection. ASIO items carry the driver name as their Tag. WASAPI items
 * carry a WasapiDeviceInfo, and the optional default entry has a null Tag.
 */
using Microsoft.UI.Xaml.Controls;

namespace PribeZa;

/// <summary>デバイス選択コンボの共通処理。使用中のデバイスは除外ラベル付きで無効化して並べる。</summary>
internal static class AudioDeviceExclusionUi
{
    /// <summary>選択項目の Tag (文字列)。未選択なら空文字。</summary>
    public static string SelectedTag(ComboBox combo)
        => (combo.SelectedItem as ComboBoxItem)?.Tag as string ?? "";

    /// <summary>選択中の WASAPI デバイスの Id と名前。未選択・既定項目なら空文字の組。</summary>
    public static (string Id, string Name) SelectedWasapiDevice(ComboBox combo)
    {
        var tag = (combo.SelectedItem as ComboBoxItem)?.Tag;
        // A null Tag from the default entry, or no selection at all, gives ("", "").
        if (tag is AudioDeviceEnumerator.WasapiDeviceInfo info)
            return (info.Id, info.Name);
        return ("", "");
    }

    /// <summary>ASIO ドライバのコンボを埋める。<paramref name="excludeDevice"/> と一致するドライバは
    /// ラベル付きで無効化し、選択対象にしない。</summary>
    public static void PopulateAsioCombo(ComboBox combo, string? excludeDevice, string excludeLabel, string selectDevice)
    {
        combo.Items.Clear();
        int index = -1;
        foreach (var dev in AudioDeviceEnumerator.GetDriverNames())
        {
            // ASIO names are compared case-insensitively, whereas WASAPI Ids below are compared
            // ordinally.
            bool excluded = !string.IsNullOrEmpty(excludeDevice) && string.Equals(dev, excludeDevice, StringComparison.OrdinalIgnoreCase);
            combo.Items.Add(new ComboBoxItem
            {
                Content = excluded ? $"{dev} ({excludeLabel})" : dev,
                Tag = dev,
                IsEnabled = !excluded
            });
            if (!excluded && string.Equals(dev, selectDevice, StringComparison.OrdinalIgnoreCase))
            {
                // The index is overwritten on every match, so if driver names repeat, the last
                // matching one is selected.
                index = combo.Items.Count - 1;
            }
        }
        // An index of -1 leaves the combo with nothing selected.
        combo.SelectedIndex = index;
    }

    /// <summary>WASAPI デバイスのコンボを埋める (Tag = <see cref="AudioDeviceEnumerator.WasapiDeviceInfo"/> または null = 既定)。
    /// 選択は Id 優先、なければ FriendlyName、どちらもなければ既定項目 (なければ未選択)。
    /// <paramref name="caution"/> が真を返すデバイスには <paramref name="cautionLabel"/> を添える (選択は可能)。</summary>
    public static void PopulateWasapiCombo(ComboBox combo, AudioDeviceEnumerator.WasapiDeviceInfo[] devices, string? excludeId, string excludeLabel, string? selectId, string? selectName, bool includeDefaultEntry = true, Func<string, bool>? caution = null, string? cautionLabel = null)
    {
        combo.Items.Clear();
        if (includeDefaultEntry)
        {
            combo.Items.Add(new ComboBoxItem { Content = "", Tag = null });
        }
        int selById = -1;
        int selByName = -1;
        foreach (var info in devices)
        {
            var excluded = !string.IsNullOrEmpty(excludeId) && string.Equals(info.Id, excludeId, StringComparison.Ordinal);
            // A caution label is added only when the device is not excluded and both caution and
            // cautionLabel are given. It is checked by name, and the item stays enabled.
            var cautioned = !excluded && caution != null && !string.IsNullOrEmpty(cautionLabel) && caution(info.Name);
            combo.Items.Add(new ComboBoxItem
            {
                Content = excluded ? $"{info.Name} ({excludeLabel})" : cautioned ? $"{info.Name} ({cautionLabel})" : info.Name,
                Tag = info,
                IsEnabled = !excluded
            });
            if (!excluded)
            {
                // The selById < 0 check keeps the first matching Id. The name match on the next
                // lines works the same way.
                if (!string.IsNullOrEmpty(selectId) && info.Id == selectId && selById < 0)
                    selById = combo.Items.Count - 1;
                if (!string.IsNullOrEmpty(selectName) && info.Name == selectName && selByName < 0)
                    selByName = combo.Items.Count - 1;
            }
        }
        // Example: if selectId is stale but selectName matches item 3, item 3 is chosen. If
        // neither matches, item 0 (the default entry) is chosen when it exists; otherwise the
        // index is -1.
        combo.SelectedIndex = selById >= 0 ? selById : selByName >= 0 ? selByName : includeDefaultEntry ? 0 : -1;
    }

    /// <summary>FriendlyName から Id を引く。見つからなければ null。</summary>
    public static string? FindIdByName(AudioDeviceEnumerator.WasapiDeviceInfo[] devices, string? name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        foreach (var d in devices)
        {
            // Names are compared exactly, and the first device with that name supplies the Id.
            if (d.Name == name) return d.Id;
        }
        return null;
    }
}
