/*
 * Builds the EQ controls of the channel strip window, one vertical stack per band. AddEqBandColumn
 * picks a band's fields and frequency range by index, and AddEqBand fills that band's stack with a
 * gain knob, a log-scaled frequency knob and, for the two mid bands only, a Q knob. The lambdas
 * call Strip() each time they read or write, so the knobs act on whatever strip it returns at that
 * moment.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace PribeZa;

public sealed partial class ChannelStripWindow : Window
{
    /// <summary>1 つのバンド分の縦スタックを作り、EQ バンド グリッドへ追加して返します。</summary>
    private StackPanel AddEqBandStack()
    {
        var panel = new StackPanel { Spacing = 6d, HorizontalAlignment = HorizontalAlignment.Center };
        // Each call appends one cell to eqBandCells as well as to the grid, so the cells line up
        // in call order.
        eqBandCells.Add(panel);
        eqBandsGrid.Children.Add(panel);
        return panel;
    }

    /// <summary>1 つのバンドのゲイン / 周波数 / Q (任意) のつまみを、1 つのスタックへ流し込みます。</summary>
    private void AddEqBand(
        int band,
        string name,
        string description,
        Func<float> gain,
        Action<double> setGain,
        double minHz,
        double maxHz,
        Func<float> hz,
        Action<double> setHz,
        Func<float>? q = null,
        Action<double>? setQ = null)
    {
        StackPanel panel = AddEqBandStack();
        StyleBandKnob(
            AddGainRow(panel, name, gain, setGain),
            band,
            true,
            $"{description} のゲイン");
        // The flag passed to StyleBandKnob is true only for the gain knob. Frequency shows no
        // decimals, so 250.4 reads "250 Hz".
        StyleBandKnob(
            AddLogRow(panel, "周波数", minHz, maxHz, () => hz(), setHz, v => $"{v:0} Hz", null),
            band,
            false,
            $"{description} の周波数");
        // A Q row needs both delegates; Low and High pass neither, so they get two knobs.
        if (q != null && setQ != null)
        {
            // Q runs from 0.3 to 8 with two decimals, so 1.5 reads "1.50".
            StyleBandKnob(
                AddLogRow(panel, "Q (幅)", 0.3f, 8d, () => q(), setQ, v => $"{v:0.00}", null),
                band,
                false,
                $"{description} の Q (幅)。大きいほど狭い範囲だけに効きます");
        }
    }

    /// <summary>1 つのバンドを、GAIN / FREQ / Q をまとめた 1 つの column へ流し込みます。</summary>
    private void AddEqBandColumn(int i)
    {
        switch (i)
        {
            case 0:
                // The knobs work in double and their setters cast back to the strip's float
                // fields.
                AddEqBand(i, "Low Gain", "Low",
                    () => Strip().lowGainDb, v => Strip().lowGainDb = (float)v,
                    30d, 500d,
                    () => Strip().lowFreqHz, v => Strip().lowFreqHz = (float)v);
                break;
            case 1:
                AddEqBand(i, "Mid 1 Gain", "Mid 1",
                    () => Strip().mid1GainDb, v => Strip().mid1GainDb = (float)v,
                    200d, 5000d,
                    () => Strip().mid1FreqHz, v => Strip().mid1FreqHz = (float)v,
                    () => Strip().mid1Q, v => Strip().mid1Q = (float)v);
                break;
            case 2:
                AddEqBand(i, "Mid 2 Gain", "Mid 2",
                    () => Strip().mid2GainDb, v => Strip().mid2GainDb = (float)v,
                    200d, 5000d,
                    () => Strip().mid2FreqHz, v => Strip().mid2FreqHz = (float)v,
                    () => Strip().mid2Q, v => Strip().mid2Q = (float)v);
                break;
            // Index 3, and any index outside 0 to 2, including a negative one, builds the High
            // band.
            default:
                AddEqBand(i, "High Gain", "High",
                    () => Strip().highGainDb, v => Strip().highGainDb = (float)v,
                    2000d, 20000d,
                    () => Strip().highFreqHz, v => Strip().highFreqHz = (float)v);
                break;
        }
    }
}
