/*
 * Manages the lifetime of the monitor latency trend graph. Activating it creates the Win2D
 * CanvasControl the first time, subscribes to palette changes once, syncs the repair switch and
 * starts a DispatcherTimer. Deactivating only stops the timer. StopPlcLatencyGraph undoes all of
 * this and clears the history and the legend key. The repair switch in the legend mirrors
 * UnderrunRepairToggle, and plcLatencyGraphSwitchSyncing stops programmatic changes from being
 * handled as user toggles.
 */
using System.Numerics;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.UI;

namespace PribeZa;

// モニターの遅延の推移グラフ。
public sealed partial class LSSS_Setting
{
    private void SetPlcLatencyGraphActive(bool active)
    {
        // Does nothing after the waveform view is closed or when the host is absent.
        if (plcWaveformClosed || PlcLatencyGraphHost == null) return;

        if (!active)
        {
            // Deactivating keeps the canvas and the palette subscription, so a later activation
            // only restarts the timer.
            plcLatencyGraphTimer?.Stop();
            return;
        }

        // 描画対象は必要になった時に作る。
        if (plcLatencyGraphCanvas == null)
        {
            var canvas = new CanvasControl
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(canvas, "モニターの現在の遅延の推移");
            canvas.Draw += PlcLatencyGraph_Draw;
            plcLatencyGraphCanvas = canvas;
            PlcLatencyGraphHost.Content = canvas;
        }

        // The flag ensures the palette handler is subscribed only once.
        if (!plcLatencyGraphPaletteHooked)
        {
            ChartPalette.Changed += RefreshPlcLatencyGraphPalette;
            plcLatencyGraphPaletteHooked = true;
        }
        // Refreshed on each activation so the colors match the current palette.
        RefreshPlcLatencyGraphPalette();
        SyncPlcLatencyGraphRepairSwitch();

        if (plcLatencyGraphTimer == null)
        {
            plcLatencyGraphTimer = new DispatcherTimer { Interval = PlcLatencyGraphInterval };
            plcLatencyGraphTimer.Tick += PlcLatencyGraphTimer_Tick;
        }
        plcLatencyGraphTimer.Start();
        RefreshPlcLatencyGraphText();
    }

    /// <summary>本体の「ズレた時に自動で直す」と、凡例の見出しの右のスイッチは同じ値を指す。</summary>
    private void PlcLatencyGraphRepairSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        // Ignores toggles caused by syncing or by loading, and toggles that arrive before the main
        // toggle exists.
        if (plcLatencyGraphSwitchSyncing || isLoading || UnderrunRepairToggle == null) return;
        // Writes only when the values differ, which keeps the two Toggled handlers from bouncing
        // the value back and forth.
        if (UnderrunRepairToggle.IsOn != PlcLatencyGraphRepairSwitch.IsOn)
            UnderrunRepairToggle.IsOn = PlcLatencyGraphRepairSwitch.IsOn;
    }

    private void SyncPlcLatencyGraphRepairSwitch()
    {
        if (PlcLatencyGraphRepairSwitch == null || UnderrunRepairToggle == null) return;
        if (PlcLatencyGraphRepairSwitch.IsOn == UnderrunRepairToggle.IsOn) return;
        // Marks this change as programmatic so PlcLatencyGraphRepairSwitch_Toggled ignores it.
        plcLatencyGraphSwitchSyncing = true;
        try { PlcLatencyGraphRepairSwitch.IsOn = UnderrunRepairToggle.IsOn; }
        finally { plcLatencyGraphSwitchSyncing = false; }
    }

    private void StopPlcLatencyGraph()
    {
        if (plcLatencyGraphPaletteHooked)
        {
            ChartPalette.Changed -= RefreshPlcLatencyGraphPalette;
            plcLatencyGraphPaletteHooked = false;
        }
        if (plcLatencyGraphTimer != null)
        {
            plcLatencyGraphTimer.Stop();
            plcLatencyGraphTimer.Tick -= PlcLatencyGraphTimer_Tick;
            plcLatencyGraphTimer = null;
        }
        if (plcLatencyGraphCanvas != null)
        {
            plcLatencyGraphCanvas.Draw -= PlcLatencyGraph_Draw;
            // Removing the control from the visual tree releases its Win2D resources.
            plcLatencyGraphCanvas.RemoveFromVisualTree();
            plcLatencyGraphCanvas = null;
        }
        if (PlcLatencyGraphHost != null) PlcLatencyGraphHost.Content = null;
        // Clears the history so a later start begins with an empty graph.
        plcLatencyHistory.Clear();
        plcLatencyGraphLegendKey = "";
    }
}
