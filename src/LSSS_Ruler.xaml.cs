/*
 * Opens a window without a title bar, resizable and always on top, that draws a pixel ruler along
 * all four edges and shows its own size. It can be dragged with the left mouse button and closed
 * with Escape or a menu item. Each size change triggers Redraw, which places ticks every 10 units
 * with lengths from TickLengthFor and labels at multiples of 100. Redraw reuses Line and TextBlock
 * elements from two pools and collapses the ones it does not need. For dragging, a press records
 * the screen cursor and window positions, each move shifts the window by the cursor's offset from
 * that start, and a release ends the drag.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Graphics;
using Windows.System;
using WinRT.Interop;

namespace PribeZa
{
    public sealed partial class LSSS_Ruler : Window
    {
        private const int DefaultWidth = 480;
        private const int DefaultHeight = 320;
        /// <summary>
        /// Tick spacing and the three tick lengths. TickLong is also the threshold for the accent
        /// brush and for labels.
        /// </summary>
        private const double TickStep = 10;
        private const double TickShort = 6;
        private const double TickMedium = 11;
        private const double TickLong = 16;

        /// <summary>
        /// These are properties, so the brush is looked up again on every SetLine and SetLabel
        /// call.
        /// </summary>
        private static SolidColorBrush TickBrush => ChartPalette.Brush(ChartRole.Axis);
        private static SolidColorBrush TickAccentBrush => ThemeBrushes.Follow("BrandTextBrush");

        private AppWindow appWindow;
        private bool dragging;
        private PointInt32 dragStartCursor;
        private PointInt32 dragStartWindow;
        /// <summary>
        /// The pools grow to the largest count ever drawn and are never trimmed. Extra entries are
        /// collapsed instead of removed.
        /// </summary>
        private readonly List<Line> tickPool = new List<Line>();
        private readonly List<TextBlock> labelPool = new List<TextBlock>();

        public LSSS_Ruler()
        {
            InitializeComponent();
            SetupWindow();
            WindowGroup.Register(this);
            // The root is focused once it loads so that Root_KeyDown can receive Escape.
            Root.Loaded += (_, _) => Root.Focus(FocusState.Programmatic);
        }

        private void SetupWindow()
        {
            try
            {
                // If any step throws, setup stops silently and appWindow may stay null. The
                // pointer handlers check for that.
                WindowId id = Win32Interop.GetWindowIdFromWindow(WindowNative.GetWindowHandle(this));
                appWindow = AppWindow.GetFromWindowId(id);
                WindowDpi.ResizeDips(appWindow, DefaultWidth, DefaultHeight);
                if (appWindow.Presenter is OverlappedPresenter presenter)
                {
                    // This keeps the border and removes the title bar, which is why the window is
                    // moved by the pointer handlers below.
                    presenter.SetBorderAndTitleBar(true, false);
                    presenter.IsResizable = true;
                    presenter.IsAlwaysOnTop = true;
                }
            }
            catch (Exception)
            {
            }
        }

        private void Root_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            Redraw();
        }

        private void Redraw()
        {
            double w = Root.ActualWidth;
            double h = Root.ActualHeight;
            // The size is zero before the first layout pass, and nothing is drawn then.
            if (w <= 0 || h <= 0)
            {
                return;
            }
            SizeText.Text = $"{Math.Round(w)} × {Math.Round(h)} px";
            int li = 0;
            int ti = 0;
            // The extra 0.5 lets a tick land exactly on the far edge despite floating-point drift.
            // For example, w = 480 gives 49 positions (0 to 480) and 98 lines.
            for (double p = 0; p <= w + 0.5; p += TickStep)
            {
                double len = TickLengthFor(p);
                SetLine(li++, p, 0, p, len);
                SetLine(li++, p, h, p, h - len);
                // Labels appear only on long ticks and never at 0. For example, a width of 480
                // gets labels 100, 200, 300 and 400.
                if (len >= TickLong && p > 0)
                {
                    SetLabel(ti++, p + 3, len + 1, p);
                }
            }
            for (double p = 0; p <= h + 0.5; p += TickStep)
            {
                double len = TickLengthFor(p);
                SetLine(li++, 0, p, len, p);
                SetLine(li++, w, p, w - len, p);
                if (len >= TickLong && p > 0)
                {
                    SetLabel(ti++, len + 2, p + 1, p);
                }
            }
            // After the window shrinks, pooled elements past the used count are hidden.
            for (int i = li; i < tickPool.Count; i++)
            {
                tickPool[i].Visibility = Visibility.Collapsed;
            }
            for (int i = ti; i < labelPool.Count; i++)
            {
                labelPool[i].Visibility = Visibility.Collapsed;
            }
        }

        private static double TickLengthFor(double pos)
        {
            // The position is rounded before the modulo because p is summed in doubles. The check
            // for 100 comes before 50, so 200 is long, 150 is medium and 30 is short.
            int r = (int)Math.Round(pos);
            if (r % 100 == 0)
            {
                return TickLong;
            }
            if (r % 50 == 0)
            {
                return TickMedium;
            }
            return TickShort;
        }

        private void SetLine(int index, double x1, double y1, double x2, double y2)
        {
            Line line;
            if (index < tickPool.Count)
            {
                line = tickPool[index];
            }
            else
            {
                line = new Line() { StrokeThickness = 1 };
                tickPool.Add(line);
                TickCanvas.Children.Add(line);
            }
            // Every tick runs along one axis, so one delta is its length. A delta of 16 or more
            // marks a long tick.
            bool accent = Math.Abs(x1 - x2) >= TickLong || Math.Abs(y1 - y2) >= TickLong;
            line.Stroke = accent ? TickAccentBrush : TickBrush;
            line.X1 = x1;
            line.Y1 = y1;
            line.X2 = x2;
            line.Y2 = y2;
            line.Visibility = Visibility.Visible;
        }

        private void SetLabel(int index, double left, double top, double value)
        {
            TextBlock tb;
            if (index < labelPool.Count)
            {
                tb = labelPool[index];
            }
            else
            {
                // The label font size is 10 px.
                tb = new TextBlock() { FontSize = 10, Foreground = TickAccentBrush };
                labelPool.Add(tb);
                TickCanvas.Children.Add(tb);
            }
            // The label shows the rounded position, so 100.0000001 is displayed as 100.
            tb.Text = ((int)Math.Round(value)).ToString();
            Canvas.SetLeft(tb, left);
            Canvas.SetTop(tb, top);
            tb.Visibility = Visibility.Visible;
        }

        private void Root_PointerPressed(object sender, PointerRoutedEventArgs e)
        {
            if (!e.GetCurrentPoint(Root).Properties.IsLeftButtonPressed)
            {
                return;
            }
            if (appWindow == null)
            {
                return;
            }
            // The screen cursor position is used because the window moves under the pointer, and
            // coordinates relative to Root would shift during the drag.
            if (!NativeMethods.GetCursorPos(out var c))
            {
                return;
            }
            dragging = true;
            dragStartCursor = new PointInt32(c.X, c.Y);
            dragStartWindow = appWindow.Position;
            // Capturing the pointer keeps move and release events arriving even when the cursor
            // leaves the window.
            Root.CapturePointer(e.Pointer);
            Root.Focus(FocusState.Programmatic);
        }

        private void Root_PointerMoved(object sender, PointerRoutedEventArgs e)
        {
            if (!dragging || appWindow == null)
            {
                return;
            }
            if (!NativeMethods.GetCursorPos(out var c))
            {
                return;
            }
            // For example, with a start window at (100,200) and the cursor moving from (500,500)
            // to (530,490), the window moves to (130,190).
            appWindow.Move(new PointInt32(
                dragStartWindow.X + (c.X - dragStartCursor.X),
                dragStartWindow.Y + (c.Y - dragStartCursor.Y)));
        }

        private void Root_PointerReleased(object sender, PointerRoutedEventArgs e)
        {
            if (!dragging)
            {
                return;
            }
            dragging = false;
            Root.ReleasePointerCapture(e.Pointer);
        }

        private void CloseMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void EscAccelerator_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
        {
            // Escape is handled both here and in Root_KeyDown. Marking it handled here stops it
            // from being processed further.
            args.Handled = true;
            Close();
        }

        private void Root_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (e.Key != VirtualKey.Escape)
            {
                return;
            }
            e.Handled = true;
            Close();
        }
    }
}
