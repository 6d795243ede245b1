using System;
using System.Collections.Generic;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Foundation;
using Windows.UI.ViewManagement;

namespace PribeZa;

/// Quick mode's countdown icon drawn with XAML shapes:
/// play triangle + accent-colored countdown badge.
internal sealed class QuickCountdownPlayIcon : Grid
{
    private readonly Microsoft.UI.Xaml.Shapes.Polygon triangle;
    private readonly Grid badge;
    private readonly Microsoft.UI.Xaml.Shapes.Ellipse fullRing;
    private readonly Microsoft.UI.Xaml.Shapes.Path arc;
    private readonly PathFigure arcFigure;
    private readonly ArcSegment arcSegment;
    private readonly TextBlock number;
    private double size;
    private double fraction = 1;

    internal QuickCountdownPlayIcon()
    {
        triangle = new Microsoft.UI.Xaml.Shapes.Polygon { Fill = ThemeBrushes.Success };
        badge = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        fullRing = new Microsoft.UI.Xaml.Shapes.Ellipse();
        arc = new Microsoft.UI.Xaml.Shapes.Path();
        arcFigure = new PathFigure();
        arcSegment = new ArcSegment { SweepDirection = SweepDirection.Clockwise };
        number = new TextBlock
        {
            Text = "5",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center,
        };
        var geometry = new PathGeometry();
        arcFigure.Segments.Add(arcSegment);
        geometry.Figures.Add(arcFigure);
        arc.Data = geometry;
        arc.Visibility = Visibility.Collapsed;
        badge.Children.Add(fullRing);
        badge.Children.Add(arc);
        badge.Children.Add(number);
        Children.Add(triangle);
        Children.Add(badge);
        // Sets the initial ring brush; the arc stays hidden until SetSize gives it a size.
        RefreshTheme();
    }

    internal void RefreshTheme()
    {
        SetStrokeBrush(null);
    }

    internal void SetStrokeBrush(Microsoft.UI.Xaml.Media.Brush brush)
    {
        // A null brush falls back to the theme accent, and the digit then reverts to its inherited
        // foreground.
        Microsoft.UI.Xaml.Media.Brush ring = brush ?? ThemeBrushes.Follow("AccentFillColorDefaultBrush");
        fullRing.Stroke = ring;
        arc.Stroke = ring;
        if (brush is not null)
        {
            number.Foreground = brush;
        }
        else
        {
            number.ClearValue(TextBlock.ForegroundProperty);
        }
    }

    internal void SetSize(double side)
    {
        // Changes under half a pixel are ignored so that repeated layout passes do not rebuild the
        // triangle and arc.
        if (Math.Abs(side - size) < 0.5) return;
        size = side;
        Width = side;
        Height = side;
        double box = side * 0.72;
        triangle.Points.Clear();
        triangle.Points.Add(new Point(0, 0));
        triangle.Points.Add(new Point(box * 0.88, box / 2));
        triangle.Points.Add(new Point(0, box));
        triangle.Width = box * 0.88;
        triangle.Height = box;
        triangle.HorizontalAlignment = HorizontalAlignment.Left;
        triangle.VerticalAlignment = VerticalAlignment.Top;
        double badgeSide = side * 0.56;
        badge.Width = badgeSide;
        badge.Height = badgeSide;
        // The ring stroke is a tenth of the badge but never thinner than 1.5, so the ring stays
        // visible at small sizes.
        double stroke = Math.Max(1.5, badgeSide * 0.1);
        fullRing.StrokeThickness = stroke;
        arc.StrokeThickness = stroke;
        double inner = badgeSide - stroke;
        fullRing.Width = inner;
        fullRing.Height = inner;
        fullRing.HorizontalAlignment = HorizontalAlignment.Center;
        fullRing.VerticalAlignment = VerticalAlignment.Center;
        number.FontSize = Math.Max(8, badgeSide * 0.52);
        ApplyArc();
    }

    /// seconds = whole seconds shown; remainingFraction = 0..1 of the period left.
    internal void SetRemaining(int seconds, double remainingFraction)
    {
        string text = seconds.ToString();
        if (number.Text != text) number.Text = text;
        remainingFraction = Math.Clamp(remainingFraction, 0, 1);
        // Changes under a thousandth of the period would not visibly move the arc, so the geometry
        // is left alone.
        if (Math.Abs(remainingFraction - fraction) < 0.001) return;
        fraction = remainingFraction;
        ApplyArc();
    }

    private void ApplyArc()
    {
        // Before the first SetSize the badge has no width, so there is nothing to draw yet.
        if (size <= 0) return;
        // Near a full period the start and end points coincide and an arc segment would draw
        // nothing, so the plain ellipse stands in for the whole ring.
        bool full = fraction >= 0.999;
        fullRing.Visibility = full ? Visibility.Visible : Visibility.Collapsed;
        arc.Visibility = full ? Visibility.Collapsed : Visibility.Visible;
        if (full) return;
        double squircle = badge.Width;
        double stroke = arc.StrokeThickness;
        // Radius runs to the middle of the stroke so the arc lines up with fullRing, which is
        // inset by one stroke width. For example, badge 28 and stroke 2.8 give a radius of 12.6
        // around a centre of 14.
        double radius = (squircle - stroke) / 2;
        double center = squircle / 2;
        // Start at the top, sweep clockwise by the remaining fraction.
        double angle = fraction * 2 * Math.PI;
        arcFigure.StartPoint = new Point(center, center - radius);
        // Endpoint on a circle of this radius at the swept angle, measured clockwise from the top:
        // with y growing down, x = c + r·sin, y = c − r·cos. For example, fraction 0.25 gives
        // angle π/2 and ends at the right edge.
        arcSegment.Point = new Point(center + radius * Math.Sin(angle), center - radius * Math.Cos(angle));
        arcSegment.Size = new Size(radius, radius);
        // An arc over half the circle needs the large-arc flag, or the segment would take the
        // short way round between the same two points.
        arcSegment.IsLargeArc = fraction > 0.5;
    }
}

/// Horizontally marquee-scrolls song text that is too wide for its box.
/// A gap joins the loop, each loop start holds still briefly, and the speed
/// scales with the font size. Text that fits is centred; motion is skipped
/// when the system's animations setting is off, and the line is trimmed
/// with an ellipsis instead.
internal sealed class QuickMarqueeText : Grid
{
    /// Trailing gap of the joined loop, as a multiple of the font size.
    private const double GapEm = 3.0;

    /// Scroll speed in font sizes per second.
    private const double SpeedEmPerSec = 4.0;

    /// Held still at the start of each loop before scrolling, so the text is
    /// readable instead of flying.
    private const double HoldSeconds = 1.5;

    private readonly Microsoft.UI.Xaml.Controls.Canvas canvas = new() { };
    private readonly TextBlock first = new() { TextWrapping = TextWrapping.NoWrap };
    private readonly TextBlock second = new()
    {
        TextWrapping = TextWrapping.NoWrap,
        Visibility = Visibility.Collapsed,
    };
    private readonly TranslateTransform shift = new();
    private readonly RectangleGeometry clip = new();
    private Storyboard storyboard;
    private string text = "";
    private double fontSize;
    private double textWidth;
    private double appliedWidth = -1;

    internal QuickMarqueeText()
    {
        canvas.RenderTransform = shift;
        canvas.Children.Add(first);
        canvas.Children.Add(second);
        Children.Add(canvas);
        Clip = clip;
        IsHitTestVisible = false;
        SizeChanged += (_, args) =>
        {
            // The clip follows the control's size so that the scrolling copies are hidden outside
            // the box.
            clip.Rect = new Rect(0, 0, args.NewSize.Width, args.NewSize.Height);
            if (Math.Abs(args.NewSize.Width - appliedWidth) > 0.5) Apply();
        };
        // Stops the endless storyboard once the control leaves the tree.
        Unloaded += (_, _) => StopScroll();
        // The text can change before the control is laid out at its final
        // size — reapply once it is loaded.
        Loaded += (_, _) => { appliedWidth = -1; Apply(); };
    }

    internal void SetText(string value)
    {
        // Setting the same text again would restart the scroll, so it returns early.
        if (value == text) return;
        text = value;
        first.Text = value;
        second.Text = value;
        MeasureText();
        Apply();
    }

    internal void SetFontSize(double size)
    {
        if (Math.Abs(size - fontSize) < 0.1) return;
        fontSize = size;
        first.FontSize = size;
        second.FontSize = size;
        MeasureText();
        Apply();
    }

    /// Natural single-line size, and a one-line height so a stacked column keeps
    /// a steady rhythm whether or not a given line has to scroll.
    private void MeasureText()
    {
        // Width and trimming are reset first, since an earlier trimmed pass may have fixed them
        // and the measurement must give the natural single-line width.
        first.Width = double.NaN;
        first.TextTrimming = TextTrimming.None;
        first.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        textWidth = first.DesiredSize.Width;
        // At least 1.4em of line height.
        double lineHeight = Math.Ceiling(Math.Max(first.DesiredSize.Height, fontSize * 1.4));
        if (double.IsNaN(Height) || Math.Abs(Height - lineHeight) > 0.5)
        {
            Height = lineHeight;
        }
    }

    private void Apply()
    {
        // Every pass starts from a stopped, unshifted state so that the old animation never
        // overlaps the new layout.
        StopScroll();
        double width = ActualWidth;
        // Records the width that was laid out so SizeChanged reapplies only when it moves by more
        // than half a pixel.
        appliedWidth = width;
        second.Visibility = Visibility.Collapsed;
        first.Width = double.NaN;
        first.TextTrimming = TextTrimming.None;
        if (width <= 0 || text.Length == 0)
        {
            Microsoft.UI.Xaml.Controls.Canvas.SetLeft(first, 0);
            return;
        }
        // Text that fits needs no second copy and no animation; it is only centred.
        if (textWidth <= width)
        {
            Microsoft.UI.Xaml.Controls.Canvas.SetLeft(first, (width - textWidth) / 2);
            return;
        }

        Microsoft.UI.Xaml.Controls.Canvas.SetLeft(first, 0);
        if (!new UISettings().AnimationsEnabled)
        {
            // Can not move: trim the line in place, at normal size.
            first.Width = width;
            first.TextTrimming = TextTrimming.CharacterEllipsis;
            return;
        }

        double gap = fontSize * GapEm;
        double loop = textWidth + gap;
        // The second copy sits exactly one loop further on, so when the shift reaches -loop it
        // occupies the place where the first copy began and the repeat shows no jump.
        Microsoft.UI.Xaml.Controls.Canvas.SetLeft(second, loop);
        second.Visibility = Visibility.Visible;
        TimeSpan hold = TimeSpan.FromSeconds(HoldSeconds);
        // Travel time is the loop length divided by four font sizes per second. For example, at 20
        // px a 300 px title with a 60 px gap has a 360 px loop and takes 4.5 s after the 1.5 s
        // hold. The divisor floor of 1 avoids dividing by zero before a font size is set.
        TimeSpan travel = TimeSpan.FromSeconds(loop / Math.Max(1, fontSize * SpeedEmPerSec));
        var animation = new DoubleAnimationUsingKeyFrames
        {
            RepeatBehavior = RepeatBehavior.Forever,
            EnableDependentAnimation = true,
        };
        animation.KeyFrames.Add(new DiscreteDoubleKeyFrame { KeyTime = KeyTime.FromTimeSpan(TimeSpan.Zero), Value = 0 });
        animation.KeyFrames.Add(new DiscreteDoubleKeyFrame { KeyTime = KeyTime.FromTimeSpan(hold), Value = 0 });
        animation.KeyFrames.Add(new LinearDoubleKeyFrame { KeyTime = KeyTime.FromTimeSpan(hold + travel), Value = -loop });
        Storyboard.SetTarget(animation, shift);
        Storyboard.SetTargetProperty(animation, nameof(TranslateTransform.X));
        storyboard = new Storyboard();
        storyboard.Children.Add(animation);
        storyboard.Begin();
    }

    private void StopScroll()
    {
        if (storyboard == null) return;
        storyboard.Stop();
        storyboard = null;
        shift.X = 0;
    }
}

/// Round member avatars across the bottom band: spread as evenly as the strip
/// width allows, identical circles in a fixed order. The diameter is a
/// fraction of the strip height.
internal sealed class QuickMemberStrip : Microsoft.UI.Xaml.Controls.Canvas
{
    /// Diameter as a fraction of the strip height.
    private const double IconFraction = 0.62;

    /// Largest scale the outer audio halo reaches at full voice level.
    private const double HaloMaxScale = 1.62;

    /// However many there are, an avatar steps by at least this fraction of
    /// its own diameter.
    private const double MinStepFraction = 0.34;

    private readonly List<Item> items = new();
    private readonly List<string> keys = new();
    private double width, height;

    internal void Sync(IReadOnlyList<RoomMemberViewModel> members)
    {
        // The strip is rebuilt only when the ordered list of keys changes; with the same members,
        // changes in state are picked up by Update alone.
        bool same = members.Count == keys.Count;
        if (same)
        {
            for (int i = 0; i < members.Count; i++)
            {
                if (keys[i] != KeyOf(members[i])) { same = false; break; }
            }
        }
        if (same) return;
        Children.Clear();
        items.Clear();
        keys.Clear();
        foreach (RoomMemberViewModel m in members)
        {
            var halo = new Microsoft.UI.Xaml.Shapes.Ellipse { IsHitTestVisible = false };
            var ring = new Microsoft.UI.Xaml.Shapes.Ellipse { IsHitTestVisible = false };
            var back = new Microsoft.UI.Xaml.Shapes.Ellipse { IsHitTestVisible = false };
            var icon = new Microsoft.UI.Xaml.Shapes.Ellipse { IsHitTestVisible = false };
            var gray = new Microsoft.UI.Xaml.Shapes.Ellipse
            {
                IsHitTestVisible = false,
                Fill = new SolidColorBrush(Colors.Gray),
                Opacity = 0,
            };
            // Adding order sets z-order: halos at the back, then background, image, and the grey
            // mute veil on top.
            Children.Add(halo);
            Children.Add(ring);
            Children.Add(back);
            Children.Add(icon);
            Children.Add(gray);
            items.Add(new Item { Member = m, Halo = halo, Ring = ring, Back = back, Icon = icon, Gray = gray });
            keys.Add(KeyOf(m));
        }
        ApplyLayout();
    }

    /// <summary>
    /// The user id is the key when present, otherwise the name. Two members with no id and the same
    /// name therefore share a key.
    /// </summary>
    private static string KeyOf(RoomMemberViewModel m) => m.UserId.Length > 0 ? m.UserId : m.Name;

    private static string PresetKey(RoomMemberViewModel m) => KeyOf(m);

    internal void SetSize(double w, double h)
    {
        if (Math.Abs(w - width) < 0.5 && Math.Abs(h - height) < 0.5) return;
        width = w;
        height = h;
        ApplyLayout();
    }

    private void ApplyLayout()
    {
        if (items.Count == 0 || width <= 0 || height <= 0) return;
        double diameter = height * IconFraction;
        double step = diameter * 1.15;
        if (items.Count > 1)
        {
            // Spread across the whole strip and overlap once they will not
            // fit, but never tighter than MinStepFraction of a diameter.
            double fit = (width - diameter) / (items.Count - 1);
            step = Math.Max(diameter * MinStepFraction, Math.Min(step, fit));
        }
        double span = diameter + step * (items.Count - 1);
        // When the minimum step makes the row wider than the strip, it starts at the left edge
        // rather than at a negative offset.
        double x = Math.Max(0, (width - span) / 2);
        double y = (height - diameter) / 2;
        foreach (Item item in items)
        {
            SetCircle(item.Back, x, y, diameter);
            SetCircle(item.Icon, x, y, diameter);
            SetCircle(item.Gray, x, y, diameter);
            // Sizes have changed, so the cached level is invalidated to force the halos to be
            // redrawn in Update.
            item.LastLevel = -1; // force a refresh with the new size
            x += step;
        }
        Update();
    }

    private static void SetCircle(Microsoft.UI.Xaml.Shapes.Ellipse e, double left, double top, double diameter)
    {
        e.Width = diameter;
        e.Height = diameter;
        Microsoft.UI.Xaml.Controls.Canvas.SetLeft(e, left);
        Microsoft.UI.Xaml.Controls.Canvas.SetTop(e, top);
    }

    /// Refreshes each member's mute dimming, avatar image and audio halos.
    internal void Update()
    {
        if (items.Count == 0 || height <= 0) return;
        double diameter = height * IconFraction;
        foreach (Item item in items)
        {
            RoomMemberViewModel m = item.Member;
            bool muted = m.IsSelf ? SessionManager.Instance.MicMuted : m.IsMuted;
            if (item.LastMuted != muted)
            {
                item.LastMuted = muted;
                item.Gray.Opacity = muted ? 0.62 : 0;
                item.Icon.Opacity = muted ? 0.55 : 1.0;
                item.Back.Opacity = muted ? 0.55 : 1.0;
            }
            // The member's own avatar wins over the preset.
            ImageSource source = m.AvatarSource ?? CloudAvatar.Preset(PresetKey(m));
            // Compares by reference, so a new brush is built only when a different image object
            // arrives.
            if (!ReferenceEquals(item.Source, source))
            {
                item.Source = source;
                item.Icon.Fill = new ImageBrush { ImageSource = source, Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill };
                item.Back.Fill = m.AvatarBackground ?? CloudAvatar.PresetBackground(PresetKey(m));
                // Show the name on hover.
                ToolTipService.SetToolTip(item.Icon, m.Name);
            }
            // Muted members show no level; the own level comes from the local microphone.
            double level = muted ? 0 : m.IsSelf ? AvatarOverlayController.SelfMicLevel() : Math.Clamp(m.Level, 0, 1);
            // Level changes under 0.02 skip the halo geometry, which keeps per-frame updates
            // cheap.
            if (Math.Abs(level - item.LastLevel) < 0.02) continue;
            item.LastLevel = level;
            // Halo centres are taken from the icon's position, so ApplyLayout must run first.
            double left = Microsoft.UI.Xaml.Controls.Canvas.GetLeft(item.Icon);
            double top = Microsoft.UI.Xaml.Controls.Canvas.GetTop(item.Icon);
            double cx = left + diameter / 2;
            double cy = top + diameter / 2;
            // The outer halo grows by up to 0.62 diameters at full level. For example, at level
            // 0.5 and diameter 40, the inner ring is 46.2 wide at 0.45 opacity and the outer is
            // 52.4 wide at 0.225.
            double maximum = HaloMaxScale - 1;
            // Two halos as a ripple: the inner one reaches only half the
            // growth and holds more opacity, the outer one reaches the full
            // growth with less.
            SetHalo(item.Ring, cx, cy, diameter * (1 + maximum * level * 0.5), 0.9 * level, diameter);
            SetHalo(item.Halo, cx, cy, diameter * (1 + maximum * level), 0.45 * level, diameter);
        }
    }

    private void SetHalo(Microsoft.UI.Xaml.Shapes.Ellipse halo, double cx, double cy, double diameter,
        double opacity, double iconDiameter)
    {
        // Follows the current theme.
        halo.Stroke = ThemeBrushes.Follow("AccentFillColorDefaultBrush");
        // Scales with the icon so a bigger overlay or a 4K screen keeps the proportion.
        halo.StrokeThickness = Math.Max(1.5, iconDiameter * 0.09);
        halo.Width = diameter;
        halo.Height = diameter;
        Microsoft.UI.Xaml.Controls.Canvas.SetLeft(halo, cx - diameter / 2);
        Microsoft.UI.Xaml.Controls.Canvas.SetTop(halo, cy - diameter / 2);
        halo.Opacity = opacity;
    }

    internal void RefreshTheme()
    {
        foreach (Item item in items)
        {
            // Clearing the strokes and the cached level makes Update reassign every halo with the
            // accent brush of the new theme.
            item.Halo.Stroke = null;
            item.Ring.Stroke = null;
            item.LastLevel = -1;
        }
        Update();
    }

    private sealed class Item
    {
        public required RoomMemberViewModel Member;
        public required Microsoft.UI.Xaml.Shapes.Ellipse Halo;
        public required Microsoft.UI.Xaml.Shapes.Ellipse Ring;
        public required Microsoft.UI.Xaml.Shapes.Ellipse Back;
        public required Microsoft.UI.Xaml.Shapes.Ellipse Icon;
        public required Microsoft.UI.Xaml.Shapes.Ellipse Gray;
        public ImageSource? Source;
        /// <summary>
        /// Null until the first Update, so the mute styling is always applied at least once.
        /// </summary>
        public bool? LastMuted;
        public double LastLevel = -1;
    }
}
