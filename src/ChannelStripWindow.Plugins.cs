/*
 * Drives the channel strip's VST3 insert panel and its voice changer controls. Plugin edits change
 * the slot list returned by Pi() and then go through CommitPluginInsert, which saves, pushes
 * settings to the native core and redraws the slot rows from Pip status. Scanning runs on a worker
 * task and returns to the UI through DispatcherQueue. While isApplying is set, the handlers that
 * check it ignore changes the code makes to its own controls; most voice changer handlers edit
 * Vc() and then call CommitVoiceChanger. Static tables at the end hold band colours, handle
 * frequency limits, picker choices and a lazily computed DLL hash.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;
using PribeZa.EffectPresets;
using PribeZa.NativeBridge;
using PribeZa.PluginHost;
using PribeZa.VoiceChanger;
using Path = System.IO.Path;

namespace PribeZa;

public sealed partial class ChannelStripWindow : Window
{
    // ---- プラグイン (VST3) の挿し口 ----

    /// <summary>挿し口ごとに、プラグインが掛からない場所の但し書き。</summary>
    private string PluginExtraNote() => PluginPoint switch {
        1 => "出力Fx の「モニターの設定に追従する」は VST には効きません (挿し口ごとに別のプラグインを並べます)。",
        2 => "BGM を追従して受けている相手には声だけの音が別に届き、そちらにはこの VST が掛かりません。出力Fx の「追従」は VST には効きません。",
        3 => "配信の出口 (OBS・ASIO・WASAPI など) が動いている間だけ掛かります。出力Fx の「追従」は VST には効きません。",
        _ => "マルチトラック録音の生音 (local_dry) とボイスチェンジャー前の取り出し口には掛かりません。",
    };

    private void CommitPluginInsert() {
        AppSetting.RequestSave();
        AsioManager.TryPushNativeSettings();
        // Clearing the key makes the next status refresh rebuild every row even when the key would
        // match, for example after swapping two copies of the same plugin, whose key looks
        // unchanged but whose row click handlers hold stale indexes.
        pluginRenderedKey = "";
        RefreshPluginInsertStatus();
        RefreshNavBadges();
    }

    private void AddPlugin(Vst3Scanner.Entry entry) {
        var pi = Pi();
        // The chain holds at most 8 plugins; a ninth add is dropped without any message.
        if (pi.slots.Count >= 8) return;
        bool first = pi.slots.Count == 0;
        pi.slots.Add(new AppSetting.SessionSetting.PluginSlotSetting {
            modulePath = entry.ModulePath,
            classId = entry.ClassId,
            name = entry.Name,
            vendor = entry.Vendor,
            category = entry.Category,
            stateFile = PluginInsertService.NewStateFileName(),
        });
        if (first) {
            // 最初の 1 本を入れたら挿し口を使う状態にする。声を変えるプラグインなら止まったときは無音にする。
            pi.enabled = true;
            // The voice changer check runs only for insert point 0, and only when the chain was
            // empty before this add.
            if (PluginPoint == 0 && PluginInsertPolicy.LooksLikeVoiceChanger(entry.Name, entry.Category))
                pi.failPolicy = 1;
            // isApplying makes handlers that check it ignore the switch and combo changes below,
            // so these updates don't write back into the settings; the finally block clears the
            // flag even if a setter throws.
            isApplying = true;
            try {
                if (pluginSwitch != null) pluginSwitch.IsOn = true;
                if (pluginFailCombo != null) pluginFailCombo.SelectedIndex = pi.failPolicy == 1 ? 1 : 0;
            } finally {
                isApplying = false;
            }
        }
        if (pluginAddPanel != null) pluginAddPanel.Visibility = Visibility.Collapsed;
        CommitPluginInsert();
    }

    private void RemovePlugin(int index) {
        var pi = Pi();
        if (index < 0 || index >= pi.slots.Count) return;
        // The file name is read before the slot is removed, and the file is deleted only after the
        // commit, so the saved settings no longer point at it.
        string stateFile = pi.slots[index].stateFile;
        pi.slots.RemoveAt(index);
        CommitPluginInsert();
        Pip.DeleteStateFile(stateFile, Pi());
    }

    private void MovePlugin(int index, int delta) {
        var pi = Pi();
        int target = index + delta;
        // delta is -1 or +1 from the row buttons; moves past either end do nothing, e.g. index 0
        // with delta -1 gives target -1.
        if (index < 0 || index >= pi.slots.Count || target < 0 || target >= pi.slots.Count) return;
        (pi.slots[index], pi.slots[target]) = (pi.slots[target], pi.slots[index]);
        CommitPluginInsert();
    }

    private async void ToggleEditor(int index, bool open) {
        nint hwnd = WindowNative.GetWindowHandle(this);
        // A non-zero result counts as failure; after either outcome the rows are rebuilt so the
        // button label follows the editor's new state.
        if (await Pip.ShowEditorAsync(index, hwnd, open) != 0 && pluginStatusText != null)
            pluginStatusText.Text = "エディターを開けませんでした。プラグインが読み込めているか確かめてください。";
        pluginRenderedKey = "";
        RefreshPluginInsertStatus();
    }

    private void StartPluginScan(bool force) {
        // Starting a scan cancels any scan still running, so only the newest one updates the text
        // and the button.
        pluginScanCts?.Cancel();
        var cts = new CancellationTokenSource();
        pluginScanCts = cts;
        if (pluginRescanButton != null) pluginRescanButton.IsEnabled = false;
        if (pluginScanText != null) pluginScanText.Text = "プラグインを探しています…";
        // Progress<T> captures the UI synchronization context when it is constructed, so this
        // callback runs on the UI thread even though the scan reports from a worker.
        var progress = new Progress<string>(path => {
            if (pluginScanText != null) pluginScanText.Text = "読み込み中: " + Path.GetFileName(path);
        });
        _ = Task.Run(async () => {
            string done;
            try {
                var records = await Vst3Scanner.ScanAsync(null, force, progress, cts.Token);
                // Records with a non-empty Error count as failures; for example 12 records with 2
                // errors show "12 本を調べました (読めなかったもの 2 本は外しました)".
                int failed = records.Count(m => m.Error.Length > 0);
                done = $"{records.Count} 本を調べました" + (failed > 0 ? $" (読めなかったもの {failed} 本は外しました)" : "");
            } catch (OperationCanceledException) {
                // A cancelled scan returns without touching the UI, which now belongs to the scan
                // that replaced it.
                return;
            } catch (Exception ex) {
                AppLog.Warn("PluginHost", "VST3 の一覧づくりに失敗", ex);
                done = "一覧を作れませんでした";
            }
            // All control updates are queued onto the UI thread because this lambda runs on a pool
            // thread.
            DispatcherQueue.TryEnqueue(() => {
                if (pluginScanText != null) pluginScanText.Text = done;
                if (pluginRescanButton != null) pluginRescanButton.IsEnabled = true;
                RefreshPluginCandidates();
            });
        });
    }

    private void RefreshPluginCandidates() {
        if (pluginCandidateList == null) return;
        string filter = pluginFilterBox?.Text?.Trim() ?? "";
        // Only insertable categories are kept; the filter matches name or vendor with case
        // ignored; the list is sorted by vendor then name and capped at 300 rows.
        var entries = Vst3Scanner.CachedEntries()
            .Where(e => PluginInsertPolicy.IsInsertableCategory(e.Category))
            .Where(e => filter.Length == 0
                        || e.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)
                        || e.Vendor.Contains(filter, StringComparison.OrdinalIgnoreCase))
            .OrderBy(e => e.Vendor, StringComparer.OrdinalIgnoreCase)
            .ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
            .Take(300)
            .ToList();
        pluginCandidateList.Items.Clear();
        foreach (var entry in entries) {
            // Tag carries the scanner entry, so whoever handles the selected row can read it back.
            var row = new StackPanel { Tag = entry, Padding = new Thickness(0, 2, 0, 2) };
            row.Children.Add(new TextBlock { Text = entry.Name, TextTrimming = TextTrimming.CharacterEllipsis });
            row.Children.Add(UiStyles.WithRole(new TextBlock {
                Text = entry.Vendor + "  " + entry.Category.Replace("|", " / "),
                Opacity = 0.7,
                TextTrimming = TextTrimming.CharacterEllipsis,
            }, TextRole.Caption));
            pluginCandidateList.Items.Add(row);
        }
        // The hint appears only when no other scan message is already showing.
        if (entries.Count == 0 && pluginScanText != null && string.IsNullOrEmpty(pluginScanText.Text))
            pluginScanText.Text = "一覧がまだありません。「一覧を作り直す」を押してください。";
    }

    private void RefreshPluginInsertStatus() {
        if (pluginSlotList == null || pluginStatusText == null || pluginLatencyText == null) return;
        var pi = Pi();
        Pip.TryGetStatus(out var status, out var infos);

        // 並びや状態が変わったときだけ行を作り直す。
        string key = string.Join("|", pi.slots.Select((s, i) => {
            var info = i < infos.Count ? infos[i] : null;
            return $"{s.classId}:{s.bypass}:{info?.Loaded}:{info?.EditorOpen}:{info?.LatencySamples}:{info?.Error}";
        })) + $"#{Pip.Loading}";
        // Rows are rebuilt only when order, bypass, load state, editor state, latency, error or
        // the loading flag changes, so repeated status polling doesn't recreate buttons under the
        // pointer.
        if (key != pluginRenderedKey) {
            pluginRenderedKey = key;
            pluginSlotList.Children.Clear();
            for (int i = 0; i < pi.slots.Count; i++)
                pluginSlotList.Children.Add(BuildPluginRow(i, pi.slots[i], i < infos.Count ? infos[i] : null));
            if (pi.slots.Count == 0)
                pluginSlotList.Children.Add(UiStyles.WithRole(
                    new TextBlock { Text = "まだプラグインがありません。", Opacity = 0.72 }, TextRole.Caption));
        }

        // With no status the latency counts as 0; the text is blank for an empty chain, but the
        // colour is still chosen from that value.
        int latency = status?.LatencySamples ?? 0;
        pluginLatencyText.Text = pi.slots.Count == 0 ? "" : PluginInsertPolicy.LatencyText(latency);
        pluginLatencyText.Foreground = PluginInsertPolicy.ClassifyLatency(latency) switch {
            PluginInsertPolicy.LatencyLevel.Caution => ThemeBrushes.Caution,
            PluginInsertPolicy.LatencyLevel.DuetUnfit => ThemeBrushes.Danger,
            _ => ThemeBrushes.TextSecondary,
        };

        var parts = new List<string>();
        if (Pip.Loading) parts.Add("読み込み中…");
        if (status != null && pi.slots.Count > 0) {
            if (!status.HostRunning && !Pip.Loading) parts.Add("プラグインのプロセスが動いていません");
            // Without a running audio instance the buffer size falls back to 0 and goes to
            // ProcessTimeText in that form.
            int framesPerBuffer = AsioManager.InstanceOrNull?.NativeCore?.FramesPerBuffer ?? 0;
            string processTime = PluginInsertPolicy.ProcessTimeText(status.HostLastProcessNs, status.HostMaxProcessNs, framesPerBuffer);
            if (processTime.Length > 0) parts.Add(processTime);
            if (status.Timeouts > 0) parts.Add($"間に合わなかったブロック {status.Timeouts}");
            if (status.Restarts > 0) parts.Add($"立て直し {status.Restarts} 回");
            if (status.GaveUp) parts.Add("立て直しを諦めました (並びを変えるともう一度試します)");
            // LastError is shown only after a restart or while the host is down, so an old error
            // doesn't stay on screen while things run normally.
            if (status.LastError.Length > 0 && (status.Restarts > 0 || !status.HostRunning))
                parts.Add(status.LastError);
        }
        pluginStatusText.Text = string.Join(" / ", parts);
        RefreshLatencyFooter();
    }

    private FrameworkElement BuildPluginRow(int index, AppSetting.SessionSetting.PluginSlotSetting slot,
                                            NativeAudioCoreBridge.PluginSlotInfo? info) {
        // Column 0 stretches for the label; the five auto-sized columns 1 to 5 hold editor,
        // bypass, up, down and remove.
        var grid = new Grid { ColumnSpacing = 4 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        for (int i = 0; i < 5; i++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var label = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        label.Children.Add(new TextBlock { Text = $"{index + 1}. {slot.name}", TextTrimming = TextTrimming.CharacterEllipsis });
        string detail = slot.vendor;
        // A slot that failed to load shows its error instead of the vendor; a loaded slot with
        // latency adds it in milliseconds.
        if (info != null && !info.Loaded)
            detail = "読み込めません: " + (info.Error.Length > 0 ? info.Error : "理由不明");
        else if (info != null && info.LatencySamples > 0)
            detail += $"  遅延 {PluginInsertPolicy.SamplesToMs(info.LatencySamples):0.0} ms";
        label.Children.Add(UiStyles.WithRole(new TextBlock {
            Text = detail, Opacity = 0.7, TextTrimming = TextTrimming.CharacterEllipsis,
        }, TextRole.Caption));
        grid.Children.Add(label);

        bool editorOpen = info?.EditorOpen ?? false;
        var editor = new Button {
            Content = editorOpen ? "閉じる" : "エディター",
            IsEnabled = info?.HasEditor ?? false,
        };
        // index and editorOpen are captured when the row is built; this works only because rows
        // are rebuilt whenever either one can change.
        editor.Click += (_, _) => ToggleEditor(index, !editorOpen);
        ToolTipService.SetToolTip(editor, "プラグインの画面を開きます。動かした設定は数秒後に保存されます。");
        Grid.SetColumn(editor, 1);
        grid.Children.Add(editor);

        var bypass = new ToggleButton { Content = "素通し", IsChecked = slot.bypass };
        bypass.Click += (_, _) => {
            // The slot object from the settings is changed in place, then committed like any other
            // chain edit.
            slot.bypass = bypass.IsChecked ?? false;
            CommitPluginInsert();
        };
        ToolTipService.SetToolTip(bypass, "この 1 本だけを掛けずに通します (読み直しません)。");
        Grid.SetColumn(bypass, 2);
        grid.Children.Add(bypass);

        var up = new Button { Content = "↑", IsEnabled = index > 0 };
        up.Click += (_, _) => MovePlugin(index, -1);
        AutomationProperties.SetName(up, "上へ");
        Grid.SetColumn(up, 3);
        grid.Children.Add(up);

        // Down is disabled on the last row, just as up is disabled on the first.
        var down = new Button { Content = "↓", IsEnabled = index < Pi().slots.Count - 1 };
        down.Click += (_, _) => MovePlugin(index, 1);
        AutomationProperties.SetName(down, "下へ");
        Grid.SetColumn(down, 4);
        grid.Children.Add(down);

        var remove = new Button { Content = "外す" };
        remove.Click += (_, _) => RemovePlugin(index);
        Grid.SetColumn(remove, 5);
        grid.Children.Add(remove);

        return grid;
    }

    // ---- ボイスチェンジャーの操作 ----

    private void OnVcSwitchToggled(object sender, RoutedEventArgs e) {
        if (isApplying) return;
        // vcSwitch is also set by code; the isApplying check above stops that from writing back.
        Vc().enabled = vcSwitch.IsOn;
        CommitVoiceChanger();
    }

    private void OnVcBankNameChanged(object sender, TextChangedEventArgs e) {
        if (isApplying) return;
        // A blank name falls back to the one-based bank number, e.g. selectedBank 2 becomes "3";
        // the name is saved only when the box loses focus.
        Vc().SelectedBank().name = string.IsNullOrWhiteSpace(vcBankNameBox.Text)
            ? (Vc().selectedBank + 1).ToString() : vcBankNameBox.Text;
        RefreshVoiceChangerBankButtons();
    }

    private void OnVcBankNameLostFocus(object sender, RoutedEventArgs e) {
        if (isApplying) return;
        AppSetting.Instance.Save();
    }

    private void ApplyVoiceChangerPreset(int index) {
        if (isApplying) return;
        var preset = VoiceChangerPresets.All[index];
        // Only pitch and formant come from a built-in preset; the other voice changer settings are
        // left as they are.
        Vc().SetConversion(preset.PitchSemitones, preset.FormantSemitones);
        ToolTipService.SetToolTip(vcPresetBox, preset.Description);
        RefreshVoiceChangerControls();
        CommitVoiceChanger();
    }

    private void ApplyVoiceChangerUserPreset(IReadOnlyDictionary<string, float> values) {
        if (isApplying) return;
        // A user preset can set any values that ApplyVoiceChanger maps, and the controls are then
        // refreshed to show them.
        EffectPresetBindings.ApplyVoiceChanger(Vc(), values);
        ToolTipService.SetToolTip(vcPresetBox, "自分で保存したプリセットです。読み込んだあとにつまみで微調整できます。");
        RefreshVoiceChangerControls();
        CommitVoiceChanger();
    }

    private void OnVcRangeChanged(object sender, SelectionChangedEventArgs e) {
        if (isApplying) return;
        int i = vcRangeBox.SelectedIndex;
        // Index -1 (no selection) and out-of-range indexes are ignored; the stored value comes
        // from the table, not from the index.
        if (i < 0 || i >= VoiceRangeChoices.Length) return;
        Vc().voiceRange = VoiceRangeChoices[i].Value;
        CommitVoiceChanger();
    }

    private void OnVcResponseChanged(object sender, SelectionChangedEventArgs e) {
        if (isApplying) return;
        if (vcResponseBox.SelectedIndex < 0) return;
        // The response mode is stored as the raw combo index.
        Vc().responseMode = vcResponseBox.SelectedIndex;
        CommitVoiceChanger();
    }

    private void OnVcDetectChanged(object sender, SelectionChangedEventArgs e) {
        if (isApplying) return;
        int i = vcDetectBox.SelectedIndex;
        if (i < 0 || i >= PitchDetectChoices.Length) return;
        Vc().analysisBlockSize = PitchDetectChoices[i].Value;
        CommitVoiceChanger();
    }

    private void OnVcModeChanged(object sender, SelectionChangedEventArgs e) {
        if (isApplying) return;
        if (vcModeBox.SelectedIndex < 0) return;
        // Only index 1 turns the aperiodic gate on; any other selection turns it off.
        Vc().aperiodicGate = vcModeBox.SelectedIndex == 1;
        CommitVoiceChanger();
    }

    /// <summary>
    /// One chart colour per band, five bands, with Series5 used for the fourth band and Series4 for
    /// the fifth.
    /// </summary>
    private static readonly ChartRole[] BandRoles = {
        ChartRole.Series1,
        ChartRole.Series2,
        ChartRole.Series3,
        ChartRole.Series5,
        ChartRole.Series4,
    };

    /// <summary>
    /// These are per-band frequency limits, by band index, for dragging a handle; for example band
    /// 2 stays between 100 Hz and 4000 Hz.
    /// </summary>
    private static readonly double[] HandleMinHz = { 20, 40, 100, 500, 1500 };
    private static readonly double[] HandleMaxHz = { 400, 600, 4000, 12000, 16000 };

    /// <summary>開いている窓。</summary>
    private static readonly List<ChannelStripWindow> openWindows = new();

    /// <summary>
    /// Lazy builds one shared default strip only on first use.
    /// </summary>
    private static readonly Lazy<AppSetting.SessionSetting.PeerChannelStrip> defaultStrip = new(() => new());

    private static readonly string[] NoiseSuppressorStrengthLabels = { "弱", "中", "強" };

    /// <summary>(表示名, 値)。</summary>
    private static readonly (string Label, int Value)[] VoiceRangeChoices = {
        ("Low  70Hz〜 (約 31ms)", 0),
        ("Mid  100Hz〜 (約 22ms)", 1),
        ("High 160Hz〜 (約 15ms)", 2),
    };

    /// <summary>
    /// Each value is stored as analysisBlockSize; a larger block is listed as a gentler setting.
    /// </summary>
    private static readonly (string Label, int Value)[] PitchDetectChoices = {
        ("速い (64)", 64),
        ("標準 (128)", 128),
        ("ゆるい (256)", 256),
        ("軽い (512)", 512),
    };

    /// <summary>同梱の CalletroVcCore.dll の SHA-256 (無いときや読めないときは null)。</summary>
    private static readonly Lazy<string?> VcCoreHash = new(() => {
        // The hash is computed once per process, the first time it is read.
        try {
            var path = Path.Combine(AppContext.BaseDirectory, "CalletroVcCore.dll");
            if (!System.IO.File.Exists(path)) return null;
            using var stream = System.IO.File.OpenRead(path);
            // ToHexString returns uppercase hex; a missing file gives null, and so does any read
            // or hashing exception, through the catch below.
            return System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
        } catch (Exception) { return null; }
    });
}
