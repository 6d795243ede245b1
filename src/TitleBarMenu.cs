using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace PribeZa;

// Toolbar-style title bar menu that collapses into a single overflow entry as the window narrows.
// A budget change only alters the headings' visibility; the MenuFlyouts they are bound to stay as built.
internal sealed class TitleBarMenu
{
    private readonly IReadOnlyList<MenuSection> sections;
    private readonly Grid root = new();
    private readonly StackPanel expanded = new() { Orientation = Orientation.Horizontal };
    private readonly Button compact = new();

    private readonly List<Button> headings = [];

    private MenuFlyout? openFlyout;
    private double availableWidth = double.PositiveInfinity;

    // Width the expanded (all-headings) row needs; first measured at build time, then on every budget.
    private double expandedWidth;

    // How many leading headings currently show at full size; the rest are in the compact menu.
    private int visibleHeadingCount;

    public TitleBarMenu(IReadOnlyList<MenuSection> sections)
    {
        this.sections = sections;
        BuildExpanded();
        BuildCompact();

        root.Children.Add(expanded);
        expanded.Children.Add(compact);
        visibleHeadingCount = headings.Count;
        compact.Visibility = Visibility.Collapsed;

        // Measure the expanded row now, before the first Loaded applies a budget.
        expanded.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
        expandedWidth = expanded.DesiredSize.Width;

        root.Loaded += (_, _) => ApplyBudget(availableWidth);
    }

    public double AvailableWidth => availableWidth;

    public UIElement Root => root;

    public double ExpandedWidth => expandedWidth;

    public int HiddenHeadingCount => headings.Count - visibleHeadingCount;

    // Called on every resize with the width the bar is allowed to use this instant.
    public void ApplyBudget(double budget)
    {
        // A negative budget is treated as zero, so at worst every heading folds into the compact
        // menu.
        availableWidth = Math.Max(0, budget);
        if (openFlyout != null)
        {
            // Never tear UI down under the flyout that is showing it; readjust when it closes.
            return;
        }

        // Widths are remeasured on every call rather than cached, so text or template changes
        // after construction are picked up.
        var widths = new double[headings.Count];
        expandedWidth = 0;
        for (var i = 0; i < headings.Count; i++)
        {
            widths[i] = MeasureButton(headings[i]);
            expandedWidth += widths[i];
        }

        var fits = headings.Count;
        if (expandedWidth > availableWidth)
        {
            // Not everything fits: keep headings from the left and reserve space for the compact menu
            // button itself.
            var used = MeasureButton(compact);
            fits = 0;
            // Headings fold strictly from the right; a narrow later heading is never shown past a
            // wider one that did not fit.
            while (fits < widths.Length && used + widths[fits] <= availableWidth)
            {
                used += widths[fits++];
            }
        }

        var focusIsInMovedHeading = false;
        // Before the bar is in a visual tree there is no XamlRoot to ask for focus, so focus
        // handoff is skipped.
        var focusedElement = root.XamlRoot == null
            ? null
            : Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(root.XamlRoot);
        for (var i = 0; i < headings.Count; i++)
        {
            // Moving the heading that has keyboard focus would drop focus onto nothing; hand it to the
            // compact menu button instead.
            if (i >= fits && focusedElement == headings[i])
            {
                focusIsInMovedHeading = true;
            }

            headings[i].Visibility = i < fits ? Visibility.Visible : Visibility.Collapsed;
        }

        visibleHeadingCount = fits;
        // The compact button shows exactly when at least one heading is hidden; it is never shown
        // with all headings visible.
        compact.Visibility = fits < headings.Count ? Visibility.Visible : Visibility.Collapsed;

        if (focusIsInMovedHeading)
        {
            compact.Focus(FocusState.Programmatic);
        }
        else if (
            focusedElement == compact
            && fits == headings.Count
            && fits > 0)
        {
            // All headings came back while focus is still parked on the compact button; hand it to the
            // last heading so narrow <-> wide transitions don't drop keyboard focus onto nothing.
            headings[fits - 1].Focus(FocusState.Programmatic);
        }
    }

    private static double MeasureButton(Button button)
    {
        // Measuring needs the button visible, since a collapsed element measures to zero; the
        // previous visibility is restored so measuring never changes what is displayed.
        var previous = button.Visibility;
        button.Visibility = Visibility.Visible;
        button.ApplyTemplate();
        button.Measure(new Windows.Foundation.Size(double.PositiveInfinity, BarHeight));
        var width = button.DesiredSize.Width;
        button.Visibility = previous;
        return width;
    }
    private const double BarHeight = 32;

    // --- Auto-hide -----
    private bool autoHide;
    private bool pointerOverTitleBar;
    private DispatcherTimer? autoHideTimer;
    private const int AutoHideDelayMs = 300;

    public void SetAutoHide(bool enabled)
    {
        autoHide = enabled;
        CancelAutoHide();
        // Enabling auto-hide collapses the bar at once; disabling it shows the bar and drops any
        // pending hide.
        root.Visibility = enabled ? Visibility.Collapsed : Visibility.Visible;
    }

    public void Reveal()
    {
        // The pointer flag is set even with auto-hide off, so switching auto-hide on later does
        // not hide a bar the pointer is already over.
        pointerOverTitleBar = true;
        if (!autoHide)
        {
            return;
        }
        CancelAutoHide();
        root.Visibility = Visibility.Visible;
    }

    public void RevealForKeyboard()
    {
        if (!autoHide)
        {
            return;
        }
        Reveal();
        // Focus goes to the first visible heading, or to the compact button when every heading is
        // folded; with no sections neither applies.
        if (visibleHeadingCount > 0)
        {
            headings[0].Focus(FocusState.Programmatic);
        }
        else if (compact.Visibility == Visibility.Visible)
        {
            compact.Focus(FocusState.Programmatic);
        }
    }

    public void ScheduleHide()
    {
        pointerOverTitleBar = false;
        ScheduleHideIfAway();
    }

    private void ScheduleHideIfAway()
    {
        if (!autoHide || pointerOverTitleBar)
        {
            return;
        }
        CancelAutoHide();
        // Each schedule replaces any pending timer, so only the latest leave starts the delay
        // countdown.
        autoHideTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(AutoHideDelayMs) };
        autoHideTimer.Tick += (_, _) =>
        {
            CancelAutoHide();
            // Auto-hide is rechecked because it may have been turned off after the timer started.
            if (autoHide && openFlyout == null) // never hide out from under a flyout on a heading
            {
                root.Visibility = Visibility.Collapsed;
            }
        };
        autoHideTimer.Start();
    }

    private void CancelAutoHide()
    {
        autoHideTimer?.Stop();
        autoHideTimer = null;
    }

    private void BuildExpanded()
    {
        foreach (var section in sections)
        {
            var flyout = new MenuFlyout { Placement = FlyoutPlacementMode.Bottom };
            var button = NewHeadingButton(section.Title);
            button.AccessKey = section.AccessKey;
            button.Flyout = flyout;
            // Items are rebuilt from the section on every opening, so menu contents reflect
            // current state rather than build time.
            flyout.Opening += (_, _) => Refill(flyout, section);
            TrackOpenState(flyout);

            // Standard desktop menu-bar behaviour: once one heading's menu is open, simply pointing at
            // another heading switches to it — no second click needed.
            button.PointerEntered += (_, _) =>
            {
                if (openFlyout == null || openFlyout == flyout)
                {
                    return;
                }
                openFlyout.Hide();
                flyout.ShowAt(button);
            };

            headings.Add(button);
            expanded.Children.Add(button);
        }
    }

    private void BuildCompact()
    {
        var flyout = new MenuFlyout { Placement = FlyoutPlacementMode.Bottom };

        flyout.Opening += (_, _) =>
        {
            flyout.Items.Clear();
            // Only the sections whose headings are currently hidden are listed, in the same order
            // as the headings.
            for (var index = visibleHeadingCount; index < sections.Count; index++)
            {
                var section = sections[index];
                var group = new MenuFlyoutSubItem { Text = section.Title };
                // A failing section is reported and left as an empty submenu so the other sections
                // still appear.
                try
                {
                    WinUiMenuRenderer.Fill(group.Items, section.Items());
                }
                catch (Exception e)
                {
                    CrashReport.Write("TitleBarMenu.Compact", e, section.Title);
                }

                flyout.Items.Add(group);
            }
        };
        TrackOpenState(flyout);

        // The glyph is taken from the icon font; the tooltip and automation name give it a
        // readable label.
        compact.Content = new FontIcon { FontFamily = IconGlyphs.FontFamily, Glyph = "\uE712", FontSize = 14 };
        StyleHeadingButton(compact);
        ToolTipService.SetToolTip(compact, "その他のメニュー");
        AutomationProperties.SetName(compact, "その他のメニュー");
        compact.AccessKey = "O";
        compact.Flyout = flyout;
        compact.PointerEntered += (_, _) =>
        {
            if (openFlyout == null || openFlyout == flyout)
            {
                return;
            }
            openFlyout.Hide();
            flyout.ShowAt(compact);
        };
    }

    private static Button NewHeadingButton(string title)
    {
        var button = new Button { Content = new TextBlock { Text = title, FontSize = 13 } };
        StyleHeadingButton(button);
        return button;
    }

    private static void StyleHeadingButton(Button button)
    {
        button.Background = new SolidColorBrush(Colors.Transparent);
        button.BorderThickness = new Thickness(0);
        button.Padding = new Thickness(10, 0, 10, 0);
        button.MinWidth = 0;
        button.MinHeight = 0;
        button.Height = BarHeight;
        button.CornerRadius = new CornerRadius(4);
    }

    private void TrackOpenState(MenuFlyout flyout)
    {
        flyout.Opened += (_, _) =>
        {
            openFlyout = flyout;
            CancelAutoHide(); // never hide the bar out from under a menu that is open on it
        };
        flyout.Closed += (_, _) =>
        {
            if (openFlyout != flyout)
            {
                // When pointing switches menus, the new flyout's Opened can arrive before the old
                // one's Closed; this keeps the new claim.
                return; // a different flyout opened and is already tracked; don't clobber its claim
            }
            openFlyout = null;

            // Apply any width that arrived while a flyout was on screen.
            _ = root.DispatcherQueue.TryEnqueue(() => ApplyBudget(availableWidth));
            // A hide is scheduled only if the pointer already left the bar while the menu was
            // open.
            ScheduleHideIfAway();
        };
    }

    private static void Refill(MenuFlyout flyout, MenuSection section)
    {
        try
        {
            WinUiMenuRenderer.Fill(flyout.Items, section.Items());
        }
        catch (Exception e)
        {
            CrashReport.Write("TitleBarMenu.Refill", e, section.Title);
        }
    }
}
