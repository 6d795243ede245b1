/*
 * A window for editing the single reverb shared by all received voices, and one common send amount
 * applied to every member. The parameter rows write straight into the room reverb and the
 * send-chain reverb, and then Commit applies the buses, saves, and notifies open channel-strip
 * windows. A static list of open windows lets RefreshOpenWindows pull every instance back in line
 * with the settings. Two flags keep that loop from feeding itself. isApplying stops handlers from
 * writing back while code moves the sliders, and committing stops a window from redrawing itself
 * while it is the source of a change.
 */
using PribeZa.EffectPresets;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;
using WinRT.Interop;

namespace PribeZa;

/// <summary>
/// 部屋の響きの調整ウィンドウ
///
/// 受信したメンバーの声を束ねる残響1本の設定と、全員への共通量を出す。
/// メンバーごとの違いはチャンネルストリップ (各カードの「エフェクト」ボタン) で調整する。
/// 全員への量を動かすと各メンバーの響きの量へ同じ幅で足し引きする。
/// </summary>
public sealed class RoomReverbWindow : Window
{
    /// <summary>
    /// Filled in the constructor and emptied by the Closed hook, so it holds only windows that have
    /// not yet closed.
    /// </summary>
    private static readonly List<RoomReverbWindow> openWindows = [];

    public static void RefreshOpenWindows()
    {
        // Iterates a copy, so a window that closes during the refresh can remove itself from the
        // list without breaking this loop.
        foreach (var window in openWindows.ToArray())
        {
            // A window in the middle of its own commit already shows the new values; redrawing it
            // here would write its sliders from inside its own handler.
            if (window.committing) continue;

            try
            {
                window.RefreshControls();
                window.UpdateIndependentNote();
            }
            catch (Exception)
            {
            }
        }
    }
    /// <summary>
    /// Resolution of the log-scaled sliders: ticks 0 to 1000 span the row's range.
    /// </summary>
    private const double SliderUnits = 1000;

    private readonly Slider sendSlider;
    private readonly TextBlock sendValueText;
    private readonly ComboBox presetBox;
    /// <summary>
    /// One closure per parameter row, added by AddRow, that reloads that row's slider and text from
    /// the settings.
    /// </summary>
    private readonly List<Action> refreshers = [];
    private readonly TextBlock independentNote;
    /// <summary>
    /// True while code sets slider values, so ValueChanged handlers update only the label and
    /// neither store nor commit.
    /// </summary>
    private bool isApplying;
    /// <summary>
    /// True while this window pushes a change outward; RefreshOpenWindows skips the window then.
    /// </summary>
    private bool committing;

    public RoomReverbWindow(PointInt32? initialPosition = null)
    {
        Title = "部屋の響き";
        ResizeAndMoveWindow(460, 560, initialPosition);
        WindowGroup.Register(this);
        openWindows.Add(this);
        WindowEventHooks.AddClosed(this, (_, _) => openWindows.Remove(this));

        presetBox = new ComboBox { PlaceholderText = "プリセット", MinWidth = 150 };
        // Both callbacks pick a preset in different ways, one by index into the built-in reverb
        // presets and one by a captured value. Each then reloads the controls and commits, unless
        // the change came from code.
        _ = new EffectPresetPicker(
            presetBox,
            EffectPresetKind.Reverb,
            this,
            i =>
            {
                if (isApplying) return;
                ChannelStripSettings.ApplyReverbPreset(ChannelStripSettings.ReverbPresets[i]);
                RefreshControls();
                Commit();
            },
            EffectPresetBindings.CaptureRoomReverb,
            v =>
            {
                if (isApplying) return;
                EffectPresetBindings.ApplyRoomReverb(v);
                RefreshControls();
                Commit();
            });

        // 全員への共通量をひとつだけ出す (メンバーごとの量の最大値で初期化する)
        sendValueText = new TextBlock
        {
            FontSize = 11,
            Opacity = 0.72,
            MinWidth = 74,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        // A maximum member send of 0.42 opens the slider at 42.
        sendSlider = new Slider
        {
            Minimum = 0,
            Maximum = 100,
            StepFrequency = 1,
            Value = Math.Round(ChannelStripSettings.GetMaxPeerReverbSend() * 100f),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 6, 0),
            IsThumbToolTipEnabled = false
        };
        sendValueText.Text = $"{sendSlider.Value:0}%";
        sendSlider.ValueChanged += (_, e) =>
        {
            // The label follows every change, including ones set by RefreshControls, before the
            // isApplying check.
            sendValueText.Text = $"{e.NewValue:0}%";
            if (isApplying) return;
            committing = true;
            try
            {
                // 動かした幅だけ各メンバーの量へ足し引きする。全員を同じ値へ
                // 揃えるのとは違い、個別に動かした差は残す
                ChannelStripSettings.SetAllPeerReverbSend((float)(e.NewValue / 100.0));
                // Unlike Commit, this path asks for a save rather than saving at once, and does
                // not call ApplyReverbBuses.
                AppSetting.RequestSave();
                RefreshMemberCards();
                ChannelStripWindow.RefreshOpenWindows();
                UpdateIndependentNote();
            }
            finally
            {
                committing = false;
            }
        };
        // Lets the user type a percentage instead of dragging.
        SliderValueEntry.AttachPercent(sendSlider, "全員の響きの量");
        var sendGrid = BuildRow("全員の響きの量", sendSlider, sendValueText);

        // 部屋の残響1本の詳細パラメータ
        independentNote = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Foreground = ThemeBrushes.Warning,
            Visibility = Visibility.Collapsed
        };

        var reverbHost = new StackPanel { Spacing = 2 };
        // Decay time is the only log-scaled row, so its short values get as much slider travel as
        // its long ones.
        AddRow(reverbHost, "残響時間", 0.3, 8.0, true,
            () => Room().decaySec,
            v => SetRoomParam(r => r.decaySec = (float)v),
            v => $"{v:0.0} 秒");
        AddRow(reverbHost, "プリディレイ", 0, 150, false,
            () => Room().preDelayMs,
            v => SetRoomParam(r => r.preDelayMs = (float)v),
            v => $"{v:0} ms");
        AddRow(reverbHost, "ダンピング", 0, 0.95, false,
            () => Room().damping,
            v => SetRoomParam(r => r.damping = (float)v),
            v => $"{v * 100:0}%");
        AddRow(reverbHost, "明るさ", 0.05, 1.0, false,
            () => Room().bandwidth,
            v => SetRoomParam(r => r.bandwidth = (float)v),
            v => $"{v * 100:0}%");
        AddRow(reverbHost, "リターン量", 0, 1.5, false,
            () => Room().wetGain,
            v => SetRoomParam(r => r.wetGain = (float)v),
            v => $"{v * 100:0}%");

        var content = new StackPanel { Padding = new Thickness(14), Spacing = 10 };
        content.Children.Add(new TextBlock
        {
            Text = "受信したメンバーの声にまとめて残響を掛けます。追加の遅延はありません。",
            TextWrapping = TextWrapping.Wrap
        });
        content.Children.Add(presetBox);
        content.Children.Add(CreateSectionHeader("響きの量"));
        content.Children.Add(sendGrid);
        content.Children.Add(new TextBlock
        {
            Text = "0 にするとリバーブは動作ごと止まります。メンバーごとの微調整は各カードの「エフェクト」ボタンから行えます。",
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.72,
            FontSize = 12
        });
        // Stays collapsed until UpdateIndependentNote finds a member that does not follow the room
        // setting.
        content.Children.Add(independentNote);
        content.Children.Add(CreateSectionHeader("響き"));
        content.Children.Add(reverbHost);
        content.Children.Add(new TextBlock
        {
            Text = "この設定はあなたの PC 内だけで有効です。相手の設定には影響しません。相手が自分の声にリバーブを掛けて送っている場合は二重になります。",
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.72,
            FontSize = 12
        });
        content.Children.Add(new TextBlock
        {
            Text = "追加遅延: 0 サンプル",
            Opacity = 0.72,
            FontSize = 12
        });

        Content = new ScrollViewer
        {
            Content = content,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };

        // The refreshers exist only now that every row is built, so this first sync also covers
        // the parameter rows.
        RefreshControls();
        UpdateIndependentNote();
    }

    public void MoveTo(PointInt32? position)
    {
        if (position is { } p) MoveWindow(p);
        // Checks the note again, since member settings may have changed while the window was open.
        UpdateIndependentNote();
    }

    private void UpdateIndependentNote()
    {
        // Shows the warning only while at least one member has opted out of following the room.
        var independent = ChannelStripSettings.HasIndependentReverbMember();
        independentNote.Visibility = independent ? Visibility.Visible : Visibility.Collapsed;
        if (independent)
            independentNote.Text = "「部屋の設定に追従する」を外したメンバーは、この画面の操作 (量・響きとも) の対象外です。";
    }

    private static AppSetting.SessionSetting.ReverbSetting Room()
        => AppSetting.Instance.sessionSetting.monitorReverb;

    private static void SetRoomParam(Action<AppSetting.SessionSetting.ReverbSetting> apply)
    {
        // 受信残響音と送信チェーン内の残響音は同じ値で動かす。
        // 片方だけ新しくなると出どころで響きの量が食い違う。
        var session = AppSetting.Instance.sessionSetting;
        apply(session.monitorReverb);
        apply(session.sendReverb);
    }

    /// <summary>共有設定を保存し、残響バスと開いている詳細窓へ反映する</summary>
    private void Commit()
    {
        // 反映中は RefreshOpenWindows がこの窓を再描画しないようにし、
        // 他の窓 (チャンネルストリップ) だけに知らせる。
        committing = true;
        try
        {
            // Buses are applied before saving, and the other windows hear of it only after the
            // saved state is final.
            ChannelStripSettings.ApplyReverbBuses(AppSetting.Instance);
            AppSetting.Instance.Save();
            ChannelStripWindow.RefreshOpenWindows();
        }
        finally
        {
            committing = false;
        }
    }

    private void RefreshMemberCards()
    {
        // Does nothing unless the main window is showing the room page.
        if (App.MainWindow?.CurrentPage is not LSSS_Room page) return;
        // 行ごとの全再生成をせず、各カードのストリップ文言だけ差し替える
        foreach (var m in page.Members) m.RefreshStripState();
    }

    private void RefreshControls()
    {
        isApplying = true;
        try
        {
            // 送信元ごとの量のうち最大値にそろえる (どれか 1 人が 0 でも効いている
            // 残響を下げ切った表示にしない)
            sendSlider.Value = Math.Round(ChannelStripSettings.GetMaxPeerReverbSend() * 100f);
            sendValueText.Text = $"{sendSlider.Value:0}%";

            // Each call moves a slider, which fires its ValueChanged; isApplying turns that into a
            // label update only.
            foreach (var refreshAction in refreshers)
                refreshAction();
        }
        finally
        {
            isApplying = false;
        }
    }

    private void AddRow(Panel host, string label, double min, double max, bool isLog, Func<double> get,
        Action<double> set, Func<double, string> fmt)
    {
        // Read once to seed both the label and the slider; later changes come in through the
        // refresher.
        var initial = get();
        var valueText = new TextBlock
        {
            Text = fmt(initial),
            FontSize = 11,
            Opacity = 0.72,
            MinWidth = 74,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Log rows run 0 to SliderUnits in steps of 1, and linear rows take 200 steps over their
        // range. Pre-delay steps by 150 / 200 = 0.75 ms, and damping by 0.95 / 200 = 0.00475.
        var slider = new Slider
        {
            Minimum = isLog ? 0 : min,
            Maximum = isLog ? SliderUnits : max,
            StepFrequency = isLog ? 1 : (max - min) / 200,
            Value = isLog ? LogToSlider(initial, min, max) : initial,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 6, 0),
            IsThumbToolTipEnabled = false
        };
        slider.ValueChanged += (_, e) =>
        {
            // On log rows the event carries a tick, which is turned back into seconds before
            // formatting and storing.
            var val = isLog ? SliderToLog(e.NewValue, min, max) : e.NewValue;
            valueText.Text = fmt(val);
            if (isApplying) return;
            set(val);
            Commit();
        };
        // Writes slider and label from the current setting, going through the same log mapping so
        // the thumb lands where a drag would put it.
        refreshers.Add(() =>
        {
            var val = get();
            slider.Value = isLog ? LogToSlider(val, min, max) : val;
            valueText.Text = fmt(val);
        });
        // 最小・最大の表示に一致する範囲だけ受ける。% の行は単位のない
        // 数字を % として受ける。対数の行はスライダーの目盛りではなくその行の
        // 値で受ける。
        var percentRow = fmt(max).EndsWith('%');
        // The spec is built on demand, so the prompt shows the current value. The parser returns a
        // slider position, or null to reject the text.
        SliderValueEntry.Attach(slider, () =>
        {
            return new SliderEntrySpec(
                $"{label}: {fmt(min)} 〜 {fmt(max)}",
                fmt(isLog ? SliderToLog(slider.Value, min, max) : slider.Value),
                text =>
                {
                    var normalized = NumericEntryPolicy.Normalize(text);
                    // On percent rows a typed "40" becomes "40%", so a bare number reads as a
                    // percentage.
                    if (percentRow && normalized.Length > 0 && !normalized.EndsWith('%'))
                        normalized += "%";

                    if (ChannelStripWindow.ParseKnobInput(normalized, min, max) is not { } v)
                        return null;
                    // A log row's slider holds ticks, so an accepted value in seconds is mapped
                    // back to a tick.
                    return isLog ? LogToSlider(v, min, max) : v;
                });
        });
        host.Children.Add(BuildRow(label, slider, valueText));
    }

    /// <summary>
    /// Three columns: a label 96 wide, the slider filling the middle, and the value text at its
    /// natural width.
    /// </summary>
    private static Grid BuildRow(string label, FrameworkElement slider, FrameworkElement valueText)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var labelText = new TextBlock
        {
            Text = label,
            FontSize = 12,
            Opacity = 0.85,
            VerticalAlignment = VerticalAlignment.Center
        };

        Grid.SetColumn(labelText, 0);
        Grid.SetColumn(slider, 1);
        Grid.SetColumn(valueText, 2);
        grid.Children.Add(labelText);
        grid.Children.Add(slider);
        grid.Children.Add(valueText);

        return grid;
    }

    // 対数スライダー: 目盛り 0〜SliderUnits を min〜max の対数へ均等に割り当てる
    private static double SliderToLog(double slider, double min, double max)
    {
        // The log mapping needs min above 0 and max above min; otherwise every position gives min.
        if (min <= 0 || max <= min) return min;

        var clamped = Math.Clamp(slider / SliderUnits, 0, 1);
        // For decay (0.3 to 8.0 s), tick 0 gives 0.3, tick 1000 gives 8.0, and tick 500 gives 0.3
        // × √(8 / 0.3) ≈ 1.55 s.
        return min * Math.Pow(max / min, clamped);
    }

    private static double LogToSlider(double value, double min, double max)
    {
        // A value of 0 or below, or an invalid range, puts the thumb at the left end.
        if (value <= 0 || min <= 0 || max <= min) return 0;

        // Values stored outside the range pin the thumb to an end rather than off the track; 1.55
        // s maps back to about tick 500.
        var clamped = Math.Clamp(value, min, max);
        return SliderUnits * Math.Log(clamped / min) / Math.Log(max / min);
    }


    private static TextBlock CreateSectionHeader(string text)
        => new()
        {
            Text = text,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Margin = new Thickness(0, 6, 0, 2)
        };

    private void ResizeAndMoveWindow(int width, int height, PointInt32? position)
    {
        try
        {
            // Resizes in device-independent units through WindowDpi, and moves the window only
            // when a position is given.
            var appWindow = GetAppWindow();
            WindowDpi.ResizeDips(appWindow, width, height);
            if (position is { } p) appWindow.Move(p);
        }
        catch
        {
        }
    }

    private void MoveWindow(PointInt32 position)
    {
        try
        {
            GetAppWindow().Move(position);
        }
        catch
        {
        }
    }

    private AppWindow GetAppWindow()
    {
        // Goes from the WinUI window to its HWND, then to a WindowId, then to the AppWindow that
        // can be resized and moved.
        var hwnd = WindowNative.GetWindowHandle(this);
        var windowId = Win32Interop.GetWindowIdFromWindow(hwnd);
        return AppWindow.GetFromWindowId(windowId);
    }
}
