using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace PribeZa;

/// <summary>
/// An outline drawn from 16 shifted copies of the same text. The lyric line itself is meant to be
/// layered over it.
/// </summary>
public sealed class LyricsOutlineLayer : Grid
{
    /// <summary>
    /// Text and brush changes go to all 16 copies at once; a null text becomes an empty string, so
    /// no copy ever holds null.
    /// </summary>
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(LyricsOutlineLayer), new PropertyMetadata(
            "", (d, e) => ((LyricsOutlineLayer)d).ForEach(t => t.Text = e.NewValue as string ?? "")));
    public static readonly DependencyProperty OutlineBrushProperty =
        DependencyProperty.Register(nameof(OutlineBrush), typeof(Brush), typeof(LyricsOutlineLayer), new PropertyMetadata(
            null, (d, e) => ((LyricsOutlineLayer)d).ForEach(t => t.Foreground = e.NewValue as Brush)));
    public static readonly DependencyProperty OutlineThicknessProperty =
        DependencyProperty.Register(nameof(OutlineThickness), typeof(double), typeof(LyricsOutlineLayer), new PropertyMetadata(
            0d, (d, e) => ((LyricsOutlineLayer)d).ApplyThickness((double)e.NewValue)));
    // 원본 TextBlock과 같은 폰트 크기 — 복제본 16개가 원본과 픽셀 단위로 일치해야 한다.
    // 기본값(14)을 두어, 바인딩이 따라오기 전에도 꺾음이 일치하게 한다.
    public static readonly DependencyProperty TextFontSizeProperty =
        DependencyProperty.Register(nameof(TextFontSize), typeof(double), typeof(LyricsOutlineLayer), new PropertyMetadata(
            14d, (d, e) => ((LyricsOutlineLayer)d).ForEach(t => t.FontSize = Math.Max(1, (double)e.NewValue))));
    // 원본과 같은 폰트 — 사용자가 폰트를 바꾸면 복제본도 따라가야 한다.
    // 기본값은 두지 않는다 — 바인딩이 채우기 전엔 복제본 상속값을 쓴다.
    public static readonly DependencyProperty TextFontFamilyProperty =
        DependencyProperty.Register(nameof(TextFontFamily), typeof(FontFamily), typeof(LyricsOutlineLayer), new PropertyMetadata(
            null, (d, e) => { if (e.NewValue is FontFamily family) ((LyricsOutlineLayer)d).ForEach(t => t.FontFamily = family); }));

    // 16개 복제본 × 원 둘레 방향 — 가로·세로·대각선에서 획의 일그러짐을 줄인다.
    private const int Directions = 16;
    private readonly TextBlock[] copies = new TextBlock[Directions];
    private readonly TranslateTransform[] shifts = new TranslateTransform[Directions];

    public LyricsOutlineLayer()
    {
        // 복제본은 장식 텍스트이니 Raw 뷰로 두어 UIA 트리에 나타나지 않게 한다.
        AutomationProperties.SetAccessibilityView(this, AccessibilityView.Raw);
        // XAML 기본값은 IsHitTestVisible=true이다. 이 레이어는 복제본으로 대상 면적을 여러 겹 덮으므로
        // 클릭을 가로채지 않게 끈다.
        IsHitTestVisible = false;
        for (var i = 0; i < Directions; i++)
        {
            shifts[i] = new TranslateTransform();
            // Each copy wraps on its own, so it breaks lines only where the original breaks if it
            // gets the same width, font and size.
            copies[i] = new TextBlock { TextWrapping = TextWrapping.Wrap, RenderTransform = shifts[i] };
            AutomationProperties.SetAccessibilityView(copies[i], AccessibilityView.Raw);
            Children.Add(copies[i]);
        }
    }

    public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
    public Brush? OutlineBrush { get => (Brush?)GetValue(OutlineBrushProperty); set => SetValue(OutlineBrushProperty, value); }
    public double OutlineThickness { get => (double)GetValue(OutlineThicknessProperty); set => SetValue(OutlineThicknessProperty, value); }
    public double TextFontSize { get => (double)GetValue(TextFontSizeProperty); set => SetValue(TextFontSizeProperty, value); }
    public FontFamily? TextFontFamily { get => (FontFamily?)GetValue(TextFontFamilyProperty); set => SetValue(TextFontFamilyProperty, value); }

    /// <summary>
    /// Each copy is shifted by the full thickness along one of 16 evenly spaced directions, so the
    /// combined copies form a ring of even width around the glyphs. A thickness of zero stacks
    /// every copy on the same spot, with no outline.
    /// </summary>
    private void ApplyThickness(double thickness)
    {
        for (var i = 0; i < Directions; i++)
        {
            // Angles step by 2π/16 = 22.5°; copy 4 sits at 90° (X = 0, Y = thickness) and copy 8
            // at 180° (X = -thickness, Y ≈ 0).
            var angle = 2 * Math.PI * i / Directions;
            shifts[i].X = thickness * Math.Cos(angle);
            shifts[i].Y = thickness * Math.Sin(angle);
        }
    }

    /// <summary>
    /// The loop covers every copy in the array, so properties registered later also reach all 16
    /// copies.
    /// </summary>
    private void ForEach(System.Action<TextBlock> apply) { foreach (var copy in copies) apply(copy); }

    // AutomationPeer를 만들지 않는다 — 복제본 텍스트가 보조 기술에 원본과 겹쳐 읽히지 않게 한다.
    protected override AutomationPeer? OnCreateAutomationPeer() => null;
}
