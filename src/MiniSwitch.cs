/*
 * Draws an on/off switch as a Button whose content is a bordered track holding a round thumb.
 * SetOn moves the thumb to one side, recolors it from theme brushes and updates the accessible
 * name and tooltip. SetCompact only resizes. The constructor calls SetCompact(false) but not
 * SetOn, so the track has no colors, name or tooltip until SetOn is first called. No click
 * handling is attached here, so the shown state changes only through SetOn.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Automation;

namespace PribeZa;

// ON/OFF を示す小さなつまみ型スイッチ。Button なので操作は標準挙動に任せ、状態は AutomationProperties の Name の末尾に載せる。
public sealed class MiniSwitch : Button
{
    private readonly Border track;
    private readonly Ellipse thumb;
    private readonly string label;

    // 透明ブラシは共有せず自前で持つ。
    private readonly SolidColorBrush transparentBrush = new(Colors.Transparent);

    public MiniSwitch(string label)
    {
        this.label = label;
        thumb = new Ellipse
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(1.5, 0, 1.5, 0),
        };
        track = new Border
        {
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center,
            Child = thumb,
        };
        Content = track;
        // 背景を持たない平らなボタンスタイルを使う。
        Style = (Style)Application.Current.Resources["MicFxStripPlainButtonStyle"];
        VerticalAlignment = VerticalAlignment.Center;
        SetCompact(false);
    }

    // コンパクト表示ではトラック・つまみ・余白を小さくする。
    public void SetCompact(bool compact)
    {
        track.Width = compact ? 18 : 22.5;
        track.Height = compact ? 10.5 : 12;
        // Half the height as the radius makes the track pill-shaped. It is recomputed here because
        // the height depends on the compact mode.
        track.CornerRadius = new CornerRadius(track.Height / 2);
        // The thumb stays smaller than the track height (7.5 vs 12, or 6 vs 10.5), and its 1.5
        // side margin keeps it off the border.
        thumb.Width = thumb.Height = compact ? 6 : 7.5;
        Padding = compact ? new Thickness(2, 3, 3, 3) : new Thickness(3, 4, 4, 4);
    }

    public void SetOn(bool isOn)
    {
        var accent = ThemeBrushes.Follow("AccentFillColorDefaultBrush");
        track.Background = isOn ? accent : transparentBrush;
        track.BorderBrush = isOn ? accent : ThemeBrushes.Follow("ControlStrongStrokeColorDefaultBrush");
        thumb.Fill = ThemeBrushes.Follow(isOn ? "TextOnAccentFillColorPrimaryBrush" : "TextFillColorSecondaryBrush");
        // The thumb moves by changing its alignment inside the Border, not by a transform or
        // animation.
        thumb.HorizontalAlignment = isOn ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        var state = isOn ? "ON" : "OFF";
        // The name ends with the state, for example "<label> ON (押すと切り替え)", so screen readers hear
        // the current state.
        AutomationProperties.SetName(this, label + " " + state + " (押すと切り替え)");
        ToolTipService.SetToolTip(this, $"{label}: {state}。押すと {(isOn ? "OFF" : "ON")} にします");
    }
}
