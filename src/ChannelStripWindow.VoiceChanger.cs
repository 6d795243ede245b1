using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using PribeZa.EffectPresets;

namespace PribeZa;

// The knobs' typed-value entry, and the voice changer page's knob bindings and preset snapshot,
// read from and written to the voice changer setting (pitch and formant also go into the
// selected bank).
public sealed partial class ChannelStripWindow
{
    private static double GetPitchSemitones() => Vc().pitchSemitones;

    private static void SetPitchSemitones(double v) => Vc().SetConversion((float)v, Vc().formantSemitones);

    private static string FormatPitchSemitones(double v) => $"{v:+0.0;-0.0;0.0} 半音";

    private static double GetFormantSemitones() => Vc().formantSemitones;

    private static void SetFormantSemitones(double v) => Vc().SetConversion(Vc().pitchSemitones, (float)v);

    private static string FormatFormantSemitones(double v) => $"{v:+0.0;-0.0;0.0} 半音";

    private static double GetPitchSmoothing() => Vc().pitchSmoothing;

    private static void SetPitchSmoothing(double v) => Vc().pitchSmoothing = v;

    private static string FormatPitchSmoothing(double v) => $"{v * 100.0:0}%";

    private static double GetVoiceSensitivity() => Vc().voiceSensitivity;

    private static void SetVoiceSensitivity(double v) => Vc().voiceSensitivity = (float)v;

    private static string FormatVoiceSensitivity(double v) => $"{v * 100.0:0}%";

    private static double GetEpochVeto() => Vc().epochVeto;

    private static void SetEpochVeto(double v) => Vc().epochVeto = (float)v;

    private static string FormatEpochVeto(double v) => $"{v * 100.0:0}%";

    /// <summary>The preset picker's snapshot of the own voice changer values.</summary>
    private IReadOnlyDictionary<string, float> VoiceChangerPresetValues() => EffectPresetBindings.CaptureVoiceChanger(Vc());

    /// <summary>
    /// Opens the value entry at the right-clicked element; the typed text goes to onEntered, which
    /// parses it itself.
    /// </summary>
    private static void PromptNumericEntry(string title, string initial, Action<string> onEntered, RightTappedRoutedEventArgs e)
    {
        if (e.OriginalSource is not FrameworkElement anchor) return;
        e.Handled = true;
        string entered = initial;
        ValueInputFlyout.Show(anchor, title, initial,
            text => { entered = text; return string.IsNullOrWhiteSpace(text) ? null : 0d; },
            _ => onEntered(entered));
    }
}
