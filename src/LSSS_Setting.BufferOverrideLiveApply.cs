/*
 * Switches the session buffer preset to Custom from its button; when the preset was automatic, the
 * current buffers are applied to the mixers again, and the setting is then saved.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using WinRT.Interop;

namespace PribeZa;

public sealed partial class LSSS_Setting
{
    private void BufferPresetCustom_Click(object sender, RoutedEventArgs e)
    {
        var autoBefore = appSetting.sessionSetting.IsBufferAuto;
        SelectCustomBufferPreset();
        // 自動だったときは、今の値をミキサーに適用し直す。
        if (autoBefore) ApplyBuffersToMixers();
        appSetting.Save();
    }

    private void SelectCustomBufferPreset()
    {
        appSetting.sessionSetting.bufferPreset = "Custom";
        appSetting.sessionSetting.DropStaleBufferPresetBackup();
        RefreshBufferPresetButtons();
    }
}
