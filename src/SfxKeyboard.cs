using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.System;

namespace PribeZa;

/// <summary>
/// The ten-key pad plays the sound pads: 1-9 fire the one-shot pads, 0 and '.' sound the
/// hold-to-play pads while held. Keys typed into a text control are left alone.
/// </summary>
internal static class SfxKeyboard
{
    /// <summary>The hold-to-play pad of a key, or -1.</summary>
    public static int HoldPadIndexFor(VirtualKey key) => key switch
    {
        VirtualKey.NumberPad0 => SfxPlayer.PadIndexZero,
        VirtualKey.Decimal => SfxPlayer.PadIndexDot,
        _ => -1,
    };

    /// <summary>The one-shot pad of a key, or -1.</summary>
    private static int OneShotPadIndexFor(VirtualKey key) =>
        key >= VirtualKey.NumberPad1 && key <= VirtualKey.NumberPad9 ? key - VirtualKey.NumberPad1 : -1;

    /// <summary>True when the focus is in a control that takes typed text.</summary>
    public static bool IsTypingTarget(XamlRoot? root)
    {
        if (root == null) return false;
        return FocusManager.GetFocusedElement(root) is TextBox or PasswordBox or RichEditBox or AutoSuggestBox or NumberBox
            or ComboBox { IsEditable: true };
    }

    /// <summary>Starts a held pad; key repeats while it is held change nothing.</summary>
    public static void BeginHold(int pad)
    {
        var sfx = AuxSoundEngine.Sfx;
        if (!sfx.IsHeld(pad)) sfx.Trigger(pad);
    }

    public static void EndHold(int pad) => AuxSoundEngine.Sfx.Release(pad);

    /// <summary>Fires the one-shot pad of the key; false when the key is no pad key, text is being typed or the pad is empty.</summary>
    public static bool TryTrigger(XamlRoot? root, VirtualKey key)
    {
        int pad = OneShotPadIndexFor(key);
        if (pad < 0 || IsTypingTarget(root)) return false;
        return AuxSoundEngine.Sfx.Trigger(pad);
    }
}
