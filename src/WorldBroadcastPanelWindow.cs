/*
 * Builds a separate window that shows saved scenes as a three-column grid of thumbnail buttons,
 * switches scenes with a chosen transition and duration, and edits named post-process effect sets.
 * All persistence and scene work goes through delegates passed to the constructor, and the window
 * keeps only its own copies of the scene list and effect library. The host pushes changes in
 * through RefreshAsync, SetCurrentWorld, SetSceneOrder, SetBroadcastMode and SetPostProcessState.
 * User edits flow out through the delegates, and slider drags are coalesced by a one-shot 90 ms
 * timer. The updatingEffects flag keeps control events raised while the UI is filled from state
 * from being sent back out as edits, generation counters drop stale async results, and the closed
 * flag turns each public entry into a no-op after closing.
 */
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace PribeZa;

// 送出と録画の出力を見ながら操作できるように、操作UI専用の別ウィンドウにしています。
internal sealed class WorldBroadcastPanelWindow : Window
{
    /// <summary>
    /// Fetches the scene list. Only RefreshAsync calls it, and its result is re-sorted by Order
    /// before display.
    /// </summary>
    private readonly Func<Task<CloudApiClient.WorldSummary[]>> refresh;
    /// <summary>
    /// Awaited by SwitchAsync. An OperationCanceledException from it is reported as a cancelled
    /// switch, and any other exception as a failed switch with its message.
    /// </summary>
    private readonly Func<CloudApiClient.WorldSummary, WorldSceneSwitchOptions, Task> switchScene;
    /// <summary>
    /// Yields a thumbnail URI string for a scene. A null or empty result leaves the colored
    /// placeholder in place.
    /// </summary>
    private readonly Func<CloudApiClient.WorldSummary, Task<string>> loadThumbnail;
    /// <summary>
    /// Queried each time it is needed instead of cached, so the highlight and the already-current
    /// check follow the host's state at that moment.
    /// </summary>
    private readonly Func<string> currentWorldId;
    /// <summary>
    /// Preferred ID order, applied after every refresh.
    /// </summary>
    private readonly Func<IReadOnlyList<string>> loadOrder;
    private readonly Action toggleBroadcastMode;
    /// <summary>
    /// Called on every transition or duration change, but not for the initial values set in the
    /// constructor.
    /// </summary>
    private readonly Action<WorldSceneSwitchOptions> saveSwitchOptions;
    /// <summary>
    /// The window never writes into the host's library object. Every change leaves through
    /// upsertPostProcess, removePostProcess, reorderPostProcess, activatePostProcess or
    /// setPostProcessBypass, and the displayed library is replaced only through
    /// SetPostProcessState.
    /// </summary>
    private readonly Func<WorldScenePostProcessLibrary> currentPostProcess;
    private readonly Func<bool> currentPostProcessBypass;
    private readonly Action<WorldScenePostProcessSet> upsertPostProcess;
    private readonly Action<string> removePostProcess;
    private readonly Action<IReadOnlyList<string>> reorderPostProcess;
    private readonly Action<string> activatePostProcess;
    private readonly Action<bool> setPostProcessBypass;
    /// <summary>
    /// Rebuilt by RebuildSceneButtons with three equal star columns and one auto row per three
    /// scenes.
    /// </summary>
    private readonly Grid sceneButtons = new() { ColumnSpacing = 12, RowSpacing = 12 };
    private readonly ComboBox transition = new() { MinWidth = 150 };
    /// <summary>
    /// The 0.1 to 5 second range matches the clamp applied to the initial option in the
    /// constructor.
    /// </summary>
    private readonly NumberBox duration = new()
    {
        Minimum = 0.1,
        Maximum = 5,
        SmallChange = 0.1,
        SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
        Value = 0.6,
        Width = 110
    };
    private readonly ToggleButton broadcastMode = new() { MinWidth = 190, HorizontalAlignment = HorizontalAlignment.Right };
    /// <summary>
    /// Shared by refresh, switch and effect messages, so the most recent writer's text is what
    /// stays shown.
    /// </summary>
    private readonly TextBlock status = UiStyles.Apply(new TextBlock(), TextRole.Caption);
    private readonly StackPanel effectSetButtons = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
    private readonly StackPanel effectEditor = new() { Spacing = 8 };
    private readonly TextBox effectName = new() { Header = "セット名", MaxLength = 32 };
    private readonly CheckBox effectEnabled = new() { Content = "このセットの効果を有効にする" };
    private readonly CheckBox glowEnabled = new() { Content = "グロウを有効にする" };
    private readonly CheckBox blurEnabled = new() { Content = "ぼかしを有効にする" };
    private readonly CheckBox vignetteEnabled = new() { Content = "ビネットを有効にする" };
    private readonly TextBox glowColor = new()
    {
        Header = "グロウ色（#AARRGGBB）",
        MaxLength = 9,
        Width = 180
    };
    private readonly TextBox vignetteColor = new()
    {
        Header = "ビネット色（#AARRGGBB）",
        MaxLength = 9,
        Width = 180
    };
    private readonly Button deleteEffectSet = new() { Content = "削除" };
    private readonly Button moveEffectSetLeft = new() { Content = "←" };
    private readonly Button moveEffectSetRight = new() { Content = "→" };
    private readonly ToggleButton bypassEffects = new() { Content = "効果を一時バイパス" };
    /// <summary>
    /// Keyed by the strings passed to AddEffectSlider. PopulateEffectEditor must use the same keys,
    /// because SetEffectSlider silently skips a key it does not find.
    /// </summary>
    private readonly Dictionary<string, (Slider Slider, TextBlock ValueText)> effectSliders = new(StringComparer.Ordinal);
    /// <summary>
    /// Restarted on each queued edit, so a continuous drag sends one upsert about 90 ms after the
    /// last movement instead of one per value change.
    /// </summary>
    private readonly Microsoft.UI.Dispatching.DispatcherQueueTimer effectCommitTimer;
    /// <summary>
    /// Local working copy that the editor mutates directly. It holds a default library until the
    /// first queued ApplyPostProcessState runs.
    /// </summary>
    private WorldScenePostProcessLibrary postProcess = WorldScenePostProcessLibrary.CreateDefault();
    /// <summary>
    /// Latest snapshot waiting for the timer. Each queue overwrites it, so only the last state of a
    /// burst of edits reaches upsertPostProcess.
    /// </summary>
    private WorldScenePostProcessSet? pendingEffectSet;
    /// <summary>
    /// The set the user selected or created here. It is handed to
    /// WorldPostProcessSelectionRules.Reconcile together with the library's own active ID, and then
    /// replaced by the pending ID that call returns.
    /// </summary>
    private string? pendingActiveEffectSetId;
    /// <summary>
    /// True while controls are being written from state. Edit handlers check it so programmatic
    /// value changes are not committed as user edits.
    /// </summary>
    private bool updatingEffects;
    /// <summary>
    /// Lets only the most recent SetPostProcessState call's queued apply run.
    /// </summary>
    private int postProcessRefreshGeneration;
    private CloudApiClient.WorldSummary[] worlds = [];
    private int switchGeneration;
    /// <summary>
    /// refreshing and refreshAgain together collapse any number of refresh requests made during a
    /// fetch into a single follow-up fetch.
    /// </summary>
    private bool refreshing;
    private bool refreshAgain;
    /// <summary>
    /// While true, every scene button is disabled.
    /// </summary>
    private bool switching;
    /// <summary>
    /// Set in the Closed handler, after the pending effect edit has been flushed.
    /// </summary>
    private bool closed;

    public WorldBroadcastPanelWindow(
        Func<Task<CloudApiClient.WorldSummary[]>> refresh,
        Func<CloudApiClient.WorldSummary, WorldSceneSwitchOptions, Task> switchScene,
        Func<CloudApiClient.WorldSummary, Task<string>> loadThumbnail,
        Func<string> currentWorldId,
        Func<IReadOnlyList<string>> loadOrder,
        Action toggleBroadcastMode,
        bool isBroadcastMode,
        WorldSceneSwitchOptions initialSwitchOptions,
        Action<WorldSceneSwitchOptions> saveSwitchOptions,
        Func<WorldScenePostProcessLibrary> currentPostProcess,
        Func<bool> currentPostProcessBypass,
        Action<WorldScenePostProcessSet> upsertPostProcess,
        Action<string> removePostProcess,
        Action<IReadOnlyList<string>> reorderPostProcess,
        Action<string> activatePostProcess,
        Action<bool> setPostProcessBypass)
    {
        this.refresh = refresh;
        this.switchScene = switchScene;
        this.loadThumbnail = loadThumbnail;
        this.currentWorldId = currentWorldId;
        this.loadOrder = loadOrder;
        this.toggleBroadcastMode = toggleBroadcastMode;
        this.saveSwitchOptions = saveSwitchOptions;
        this.currentPostProcess = currentPostProcess;
        this.currentPostProcessBypass = currentPostProcessBypass;
        this.upsertPostProcess = upsertPostProcess;
        this.removePostProcess = removePostProcess;
        this.reorderPostProcess = reorderPostProcess;
        this.activatePostProcess = activatePostProcess;
        this.setPostProcessBypass = setPostProcessBypass;
        Title = "配信パネル";
        foreach (WorldVisualTransitionChoice choice in WorldVisualTransitions.All)
        {
            transition.Items.Add(new ComboBoxItem { Content = choice.DisplayName, Tag = choice.Value });
        }
        // FindIndex returns -1 when the saved transition is not in the list, so Math.Max falls
        // back to the first item. The selection is set before SelectionChanged is subscribed, so
        // it does not trigger a save.
        transition.SelectedIndex = Math.Max(0, WorldVisualTransitions.All.ToList().FindIndex(x => x.Value == initialSwitchOptions.Transition));
        // Clamped before ValueChanged is hooked: a saved 12 becomes 5 and a saved 0 becomes 0.1,
        // without writing anything back.
        duration.Value = Math.Clamp(initialSwitchOptions.DurationSeconds, .1, 5);
        transition.SelectionChanged += (_, _) =>
        {
            // A Cut has no duration, so the spinner is disabled for it.
            duration.IsEnabled = SelectedTransition() != WorldVisualTransition.Cut;
            SaveSwitchOptions();
        };
        duration.ValueChanged += (_, _) => SaveSwitchOptions();
        // Applies the same rule once for the initial selection, because the handler has not fired
        // yet.
        duration.IsEnabled = SelectedTransition() != WorldVisualTransition.Cut;
        // The click only notifies the host. The label text changes only through SetBroadcastMode.
        broadcastMode.Click += (_, _) => toggleBroadcastMode();
        SetBroadcastMode(isBroadcastMode);
        var refreshButton = new Button { Content = "シーン一覧を更新" };
        refreshButton.Click += async (_, _) => await RefreshAsync();
        // Six columns: label, transition combo, duration label, number box, refresh button in the
        // stretching column, and the right-aligned broadcast toggle.
        var controls = new Grid { ColumnSpacing = 8 };
        controls.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        controls.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        controls.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        controls.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        controls.ColumnDefinitions.Add(new());
        controls.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        controls.Children.Add(new TextBlock { Text = "切替:", VerticalAlignment = VerticalAlignment.Center });
        Grid.SetColumn(transition, 1);
        controls.Children.Add(transition);
        var durationText = new TextBlock { Text = "時間（秒）:", VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(durationText, 2);
        controls.Children.Add(durationText);
        Grid.SetColumn(duration, 3);
        controls.Children.Add(duration);
        Grid.SetColumn(refreshButton, 4);
        refreshButton.HorizontalAlignment = HorizontalAlignment.Left;
        controls.Children.Add(refreshButton);
        Grid.SetColumn(broadcastMode, 5);
        controls.Children.Add(broadcastMode);
        // Four rows: controls, the scene grid taking the remaining height, the effect expander,
        // and the status line.
        var content = new Grid { Padding = UiStyles.WindowPadding, RowSpacing = 8 };
        content.RowDefinitions.Add(new() { Height = GridLength.Auto });
        content.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        content.RowDefinitions.Add(new() { Height = GridLength.Auto });
        content.RowDefinitions.Add(new() { Height = GridLength.Auto });
        content.Children.Add(controls);
        var scroller = new ScrollViewer
        {
            Content = sceneButtons,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new(0, 4, 0, 4)
        };
        Grid.SetRow(scroller, 1);
        content.Children.Add(scroller);
        var effectExpander = new Expander
        {
            Header = "シーン全体の効果（複数セットを保存・切替）",
            Content = BuildPostProcessPanel(),
            IsExpanded = false,
            MaxHeight = 390
        };
        Grid.SetRow(effectExpander, 2);
        content.Children.Add(effectExpander);
        Grid.SetRow(status, 3);
        content.Children.Add(status);
        Content = content;
        // The timer ticks on this window's dispatcher queue, the same thread the control handlers
        // run on, so pendingEffectSet is only touched from one thread.
        effectCommitTimer = DispatcherQueue.CreateTimer();
        effectCommitTimer.Interval = TimeSpan.FromMilliseconds(90);
        effectCommitTimer.IsRepeating = false;
        effectCommitTimer.Tick += (_, _) => FlushEffectCommit();
        // The initial library goes through the same queued path as later host updates, so the
        // editor is filled after the constructor returns.
        SetPostProcessState(currentPostProcess(), currentPostProcessBypass());
        // Sets the size in device-independent pixels, so the physical size scales with the monitor
        // DPI.
        WindowDpi.ResizeDips(AppWindow.GetFromWindowId(Microsoft.UI.Win32Interop.GetWindowIdFromWindow(WinRT.Interop.WindowNative.GetWindowHandle(this))), 900, 820);
        // Keeps this panel out of the system window switchers.
        AppWindow.GetFromWindowId(Microsoft.UI.Win32Interop.GetWindowIdFromWindow(WinRT.Interop.WindowNative.GetWindowHandle(this))).IsShownInSwitchers = false;
        WindowGroup.Register(this);
        WindowEventHooks.AddClosed(this, (_, _) =>
        {
            // Flushing before setting closed sends an edit still waiting on the timer instead of
            // dropping it.
            FlushEffectCommit();
            closed = true;
        });
    }

    /// <summary>
    /// Loads the scene list, orders it and rebuilds the grid. A call made while a load is running
    /// only marks refreshAgain, and one follow-up load runs after the current one finishes.
    /// </summary>
    public async Task RefreshAsync()
    {
        if (closed) return;
        if (refreshing)
        {
            refreshAgain = true;
            return;
        }

        refreshing = true;
        status.Text = "シーン一覧を取得しています...";
        try
        {
            var items = await refresh();
            // The window can close while the fetch is awaited. In that case the result is
            // discarded and no controls are touched.
            if (closed) return;
            worlds = Order(items, loadOrder());
            RebuildSceneButtons();
            status.Text = worlds.Length == 0 ? "保存済みシーンはありません。" : $"{worlds.Length} シーン";
        }
        catch (Exception ex)
        {
            if (!closed) status.Text = "シーン一覧を取得できませんでした: " + ex.Message;
        }
        finally
        {
            refreshing = false;
            if (!closed && refreshAgain)
            {
                refreshAgain = false;
                // Started without awaiting. refreshing is already cleared at this point, so the
                // follow-up does not mark itself for another repeat.
                TaskExtensions.Forget(RefreshAsync(), "WorldBroadcastPanelWindow.Refresh");
            }
        }
    }

    /// <summary>
    /// Only restyles the existing buttons. Nothing is refetched or rebuilt, and nothing happens
    /// before the first successful load.
    /// </summary>
    public void SetCurrentWorld(string id)
    {
        if (!closed && worlds.Length > 0) UpdateSceneButtonStates(id);
    }

    /// <summary>
    /// Re-sorts the cached scenes without fetching. Scenes missing from the new order keep the
    /// UpdatedAt tie-break used by Order.
    /// </summary>
    public void SetSceneOrder(IReadOnlyList<string> order)
    {
        if (closed || worlds.Length == 0) return;
        worlds = Order(worlds, order);
        RebuildSceneButtons();
        status.Text = $"{worlds.Length} シーン / 順番を更新しました";
    }

    public void SetBroadcastMode(bool enabled)
    {
        if (closed) return;
        broadcastMode.IsChecked = enabled;
        broadcastMode.Content = enabled ? "シーン編集禁止中（解除する）" : "シーン編集を禁止";
    }

    /// <summary>
    /// Copies the incoming library, or a default one when it is null, so later local edits do not
    /// mutate the caller's object. The apply is queued: if calls 1 and 2 arrive back to back,
    /// callback 1 sees generation 2 and returns, so only the newest state is shown.
    /// </summary>
    public void SetPostProcessState(WorldScenePostProcessLibrary library, bool bypass)
    {
        if (closed) return;
        var generation = ++postProcessRefreshGeneration;
        var copy = (library ?? WorldScenePostProcessLibrary.CreateDefault()).Copy();
        DispatcherQueue.TryEnqueue(() =>
        {
            if (closed || generation != postProcessRefreshGeneration) return;
            ApplyPostProcessState(copy, bypass);
        });
    }

    /// <summary>
    /// Replaces the local library and refreshes the effect UI. updatingEffects is held for the
    /// whole update so the slider and checkbox writes inside it are not committed back out.
    /// </summary>
    private void ApplyPostProcessState(WorldScenePostProcessLibrary library, bool bypass)
    {
        updatingEffects = true;
        try
        {
            // Reconcile receives the library's active ID, the locally pending choice and the
            // existing set IDs, and its result decides both the active set shown and what stays
            // pending.
            var state = WorldPostProcessSelectionRules.Reconcile(library.ActiveSetId, pendingActiveEffectSetId, library.Sets.Select(x => x.Id).ToArray());
            library.ActiveSetId = state.ActiveSetId;
            pendingActiveEffectSetId = state.PendingSetId;
            postProcess = library;
            bypassEffects.IsChecked = bypass;
            // Keeps the existing buttons when the set order is unchanged and rebuilds them
            // otherwise.
            SynchronizeEffectSetButtons();
            PopulateEffectEditor();
        }
        finally { updatingEffects = false; }
    }

    /// <summary>
    /// Builds the effect-set toolbar, the horizontally scrolling set buttons and the editor
    /// controls, and wires each one to a commit path.
    /// </summary>
    private FrameworkElement BuildPostProcessPanel()
    {
        var panel = new StackPanel { Spacing = 8, Padding = new(0, 8, 0, 4) };
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var add = new Button { Content = "新規" };
        add.Click += (_, _) => CreateEffectSet(duplicate: false);
        var duplicate = new Button { Content = "複製" };
        duplicate.Click += (_, _) => CreateEffectSet(duplicate: true);
        deleteEffectSet.Click += (_, _) => DeleteActiveEffectSet();
        moveEffectSetLeft.Click += (_, _) => MoveActiveEffectSet(-1);
        moveEffectSetRight.Click += (_, _) => MoveActiveEffectSet(1);
        bypassEffects.Click += (_, _) =>
        {
            // Even a user click is ignored while state is being applied.
            if (!updatingEffects) setPostProcessBypass(bypassEffects.IsChecked == true);
        };
        actions.Children.Add(add);
        actions.Children.Add(duplicate);
        actions.Children.Add(deleteEffectSet);
        actions.Children.Add(moveEffectSetLeft);
        actions.Children.Add(moveEffectSetRight);
        actions.Children.Add(bypassEffects);
        panel.Children.Add(actions);
        panel.Children.Add(new ScrollViewer { Content = effectSetButtons, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, HorizontalScrollMode = ScrollMode.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled });
        // The name is committed on focus loss. It is normalized, written back to the box, sent
        // immediately rather than after the timer, and the buttons are rebuilt so the new label
        // shows.
        effectName.LostFocus += (_, _) =>
        {
            if (EditableEffectSet() is not { } set || updatingEffects) return;
            set.Name = WorldPostProcessRules.NormalizeName(effectName.Text);
            effectName.Text = set.Name;
            QueueEffectCommit(set);
            FlushEffectCommit();
            RebuildEffectSetButtons();
        };
        // Checkbox edits go through UpdateActiveEffect and therefore through the debounce timer.
        effectEnabled.Click += (_, _) => UpdateActiveEffect(value => value.Enabled = effectEnabled.IsChecked == true);
        glowEnabled.Click += (_, _) => UpdateActiveEffect(value => value.Glow.Enabled = glowEnabled.IsChecked == true);
        blurEnabled.Click += (_, _) => UpdateActiveEffect(value => value.Blur.Enabled = blurEnabled.IsChecked == true);
        vignetteEnabled.Click += (_, _) => UpdateActiveEffect(value => value.Vignette.Enabled = vignetteEnabled.IsChecked == true);
        // Colors are committed on focus loss, so partial typing is never sent.
        glowColor.LostFocus += (_, _) => UpdateEffectColor(glowColor, true);
        vignetteColor.LostFocus += (_, _) => UpdateEffectColor(vignetteColor, false);
        effectEditor.Children.Add(effectName);
        effectEditor.Children.Add(effectEnabled);
        effectEditor.Children.Add(new TextBlock { Text = "カラーグレーディング", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        // Each slider is registered with a key, label, range and step, plus a setter that writes
        // the value into the active set's settings as a float.
        AddEffectSlider("exposure", "露出", -2, 2, .05, effectEditor, static (value, number) => value.Grade.Exposure = (float)number);
        AddEffectSlider("contrast", "コントラスト", -1, 1, .05, effectEditor, static (value, number) => value.Grade.Contrast = (float)number);
        AddEffectSlider("saturation", "彩度", 0, 2, .05, effectEditor, static (value, number) => value.Grade.Saturation = (float)number);
        AddEffectSlider("temperature", "色温度", -1, 1, .05, effectEditor, static (value, number) => value.Grade.Temperature = (float)number);
        AddEffectSlider("tint", "色かぶり", -1, 1, .05, effectEditor, static (value, number) => value.Grade.Tint = (float)number);
        effectEditor.Children.Add(glowEnabled);
        AddEffectSlider("glow_strength", "グロウ強度", 0, 2, .05, effectEditor, static (value, number) => value.Glow.Strength = (float)number);
        AddEffectSlider("glow_spread", "グロウ範囲", 0, 30, .5, effectEditor, static (value, number) => value.Glow.Spread = (float)number);
        AddEffectSlider("glow_threshold", "グロウしきい値", 0, 1, .02, effectEditor, static (value, number) => value.Glow.Threshold = (float)number);
        effectEditor.Children.Add(glowColor);
        effectEditor.Children.Add(blurEnabled);
        AddEffectSlider("blur_amount", "ぼかし量", 0, 20, .25, effectEditor, static (value, number) => value.Blur.Amount = (float)number);
        effectEditor.Children.Add(vignetteEnabled);
        AddEffectSlider("vignette_amount", "ビネット量", 0, 1, .02, effectEditor, static (value, number) => value.Vignette.Amount = (float)number);
        AddEffectSlider("vignette_curve", "ビネット曲線", 0, 1, .02, effectEditor, static (value, number) => value.Vignette.Curve = (float)number);
        effectEditor.Children.Add(vignetteColor);
        panel.Children.Add(new ScrollViewer { Content = effectEditor, MaxHeight = 260, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        return panel;
    }

    /// <summary>
    /// Adds one labelled slider row with a value readout and registers it in effectSliders. A user
    /// change writes through assign into the active editable set and queues a commit.
    /// </summary>
    private void AddEffectSlider(
        string key,
        string label,
        double minimum,
        double maximum,
        double step,
        Panel host,
        Action<WorldScenePostProcessSettings, double> assign)
    {
        var row = new Grid { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new() { Width = new(150) });
        row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new() { Width = new(58) });
        row.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
        var slider = new Slider { Minimum = minimum, Maximum = maximum, StepFrequency = step, SmallChange = step };
        Grid.SetColumn(slider, 1);
        row.Children.Add(slider);
        var valueText = new TextBlock { Text = "0.00", HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(valueText, 2);
        row.Children.Add(valueText);
        // Registering the same key again replaces the earlier entry in the dictionary, while both
        // rows stay in the panel.
        effectSliders[key] = (slider, valueText);
        slider.ValueChanged += (_, e) =>
        {
            // The readout is updated before the updatingEffects check, so it also follows values
            // set programmatically.
            valueText.Text = e.NewValue.ToString("0.00");
            if (updatingEffects) return;
            if (EditableEffectSet() is not { } currentEffect) return;
            assign(currentEffect.Settings, e.NewValue);
            QueueEffectCommit(currentEffect);
            SceneStatus($"効果セット「{currentEffect.Name}」を調整中");
        };
        host.Children.Add(row);
    }

    /// <summary>
    /// Recreates one toggle per set in SortOrder order. Each handler captures its set's ID, so it
    /// stays valid after the list changes.
    /// </summary>
    private void RebuildEffectSetButtons()
    {
        effectSetButtons.Children.Clear();
        foreach (var set in postProcess.Sets.OrderBy(x => x.SortOrder))
        {
            var button = new ToggleButton
            {
                Content = set.Name,
                IsChecked = set.Id == postProcess.ActiveSetId,
                Tag = set.Id,
                MinWidth = 110
            };
            button.Click += (_, _) => SelectEffectSet(set.Id);
            effectSetButtons.Children.Add(button);
        }
    }

    /// <summary>
    /// Compares the button tags with the set IDs position by position. Sets A,B,C against buttons
    /// A,C,B trigger a rebuild, while a matching order only updates labels and checks on the
    /// existing buttons.
    /// </summary>
    private void SynchronizeEffectSetButtons()
    {
        var sets = postProcess.Sets.OrderBy(x => x.SortOrder).ToArray();
        var buttons = effectSetButtons.Children.OfType<ToggleButton>().ToArray();
        var sameOrder = buttons.Length == sets.Length;
        for (var i = 0; sameOrder && i < buttons.Length; i++)
        {
            sameOrder = string.Equals(buttons[i].Tag as string, sets[i].Id, StringComparison.Ordinal);
        }
        if (!sameOrder)
        {
            RebuildEffectSetButtons();
            return;
        }
        for (var i = 0; i < buttons.Length; i++)
        {
            buttons[i].Content = sets[i].Name;
            buttons[i].IsChecked = sets[i].Id == postProcess.ActiveSetId;
        }
    }

    /// <summary>
    /// Only the checked state changes. Labels and order are left as they are.
    /// </summary>
    private void UpdateEffectSetButtonStates()
    {
        foreach (var button in effectSetButtons.Children.OfType<ToggleButton>())
        {
            button.IsChecked = string.Equals(button.Tag as string, postProcess.ActiveSetId, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Fills the editor from the active set. A standard set is shown read-only with every control
    /// disabled. Move availability uses the set's position in Sets: position 0 never moves, and
    /// position 1 cannot move left. With three sets, position 1 allows only right and position 2
    /// allows only left.
    /// </summary>
    private void PopulateEffectEditor()
    {
        var active = postProcess.ActiveSet;
        var editable = !active.IsStandard;
        effectName.IsEnabled = editable;
        effectEnabled.IsEnabled = editable;
        glowEnabled.IsEnabled = editable;
        blurEnabled.IsEnabled = editable;
        vignetteEnabled.IsEnabled = editable;
        glowColor.IsEnabled = editable;
        vignetteColor.IsEnabled = editable;
        foreach (var item in effectSliders.Values) item.Slider.IsEnabled = editable;
        deleteEffectSet.IsEnabled = editable;
        var index = postProcess.Sets.FindIndex(x => x.Id == active.Id);
        moveEffectSetLeft.IsEnabled = editable && index > 1;
        moveEffectSetRight.IsEnabled = editable && index >= 1 && index < postProcess.Sets.Count - 1;
        effectName.Text = active.Name;
        effectEnabled.IsChecked = active.Settings.Enabled;
        glowEnabled.IsChecked = active.Settings.Glow.Enabled;
        blurEnabled.IsChecked = active.Settings.Blur.Enabled;
        vignetteEnabled.IsChecked = active.Settings.Vignette.Enabled;
        glowColor.Text = active.Settings.Glow.Color;
        vignetteColor.Text = active.Settings.Vignette.Color;
        SetEffectSlider("exposure", active.Settings.Grade.Exposure);
        SetEffectSlider("contrast", active.Settings.Grade.Contrast);
        SetEffectSlider("saturation", active.Settings.Grade.Saturation);
        SetEffectSlider("temperature", active.Settings.Grade.Temperature);
        SetEffectSlider("tint", active.Settings.Grade.Tint);
        SetEffectSlider("glow_strength", active.Settings.Glow.Strength);
        SetEffectSlider("glow_spread", active.Settings.Glow.Spread);
        SetEffectSlider("glow_threshold", active.Settings.Glow.Threshold);
        SetEffectSlider("blur_amount", active.Settings.Blur.Amount);
        SetEffectSlider("vignette_amount", active.Settings.Vignette.Amount);
        SetEffectSlider("vignette_curve", active.Settings.Vignette.Curve);
    }

    /// <summary>
    /// Setting Slider.Value raises ValueChanged. Callers hold updatingEffects so that event does
    /// not queue a commit.
    /// </summary>
    private void SetEffectSlider(string key, double value)
    {
        if (!effectSliders.TryGetValue(key, out var item)) return;
        item.Slider.Value = value;
        item.ValueText.Text = value.ToString("0.00");
    }

    /// <summary>
    /// Returns null for a standard set, which turns every edit handler into a no-op.
    /// </summary>
    private WorldScenePostProcessSet? EditableEffectSet() => postProcess.ActiveSet is { IsStandard: false } active ? active : null;

    /// <summary>
    /// The pending edit of the previously active set is flushed first so it is not lost in the
    /// switch. An ID that is not in the library is ignored.
    /// </summary>
    private void SelectEffectSet(string id)
    {
        FlushEffectCommit();
        if (postProcess.Sets.All(x => x.Id != id)) return;
        postProcess.ActiveSetId = id;
        pendingActiveEffectSetId = id;
        activatePostProcess(id);
        updatingEffects = true;
        try
        {
            UpdateEffectSetButtonStates();
            PopulateEffectEditor();
        }
        finally { updatingEffects = false; }
        SceneStatus($"効果セット「{postProcess.ActiveSet.Name}」へ切り替えました");
    }

    /// <summary>
    /// "New" copies the set at position 0 under a base name, while "duplicate" copies the active
    /// set and passes a null name to AddFrom. The new set always starts with effects enabled. A
    /// copy is upserted so the host does not hold the local object, and any exception is only shown
    /// in the status line.
    /// </summary>
    private void CreateEffectSet(bool duplicate)
    {
        FlushEffectCommit();
        try
        {
            var source = duplicate ? postProcess.ActiveSet : postProcess.Sets[0];
            var set = postProcess.AddFrom(source, duplicate ? null : "効果セット");
            set.Settings.Enabled = true;
            pendingActiveEffectSetId = set.Id;
            upsertPostProcess(set.Copy());
            activatePostProcess(set.Id);
            postProcess.ActiveSetId = set.Id;
            updatingEffects = true;
            try
            {
                RebuildEffectSetButtons();
                PopulateEffectEditor();
            }
            finally { updatingEffects = false; }
            SceneStatus($"効果セット「{set.Name}」を作成しました");
        }
        catch (Exception ex) { SceneStatus(ex.Message); }
    }

    /// <summary>
    /// Only asks the host to remove the set. The local library and buttons change when a new state
    /// arrives through SetPostProcessState.
    /// </summary>
    private void DeleteActiveEffectSet()
    {
        FlushEffectCommit();
        if (EditableEffectSet() is not { } set) return;
        var name = set.Name;
        removePostProcess(set.Id);
        SceneStatus($"効果セット「{name}」を削除しました");
    }

    /// <summary>
    /// Swaps neighbours in SortOrder order, and position 0 is neither moved nor replaced. With
    /// [S,A,B] and A active, a delta of -1 targets 0 and is rejected, while +1 sends [S,B,A]. The
    /// local order is left unchanged.
    /// </summary>
    private void MoveActiveEffectSet(int delta)
    {
        FlushEffectCommit();
        var id = postProcess.ActiveSetId;
        var ids = postProcess.Sets.OrderBy(x => x.SortOrder).Select(x => x.Id).ToList();
        var index = ids.IndexOf(id);
        var target = index + delta;
        if (index <= 0 || target <= 0 || target >= ids.Count) return;
        (ids[index], ids[target]) = (ids[target], ids[index]);
        reorderPostProcess(ids);
    }

    /// <summary>
    /// The edit is applied to the local active set first, then snapshotted for the timer.
    /// </summary>
    private void UpdateActiveEffect(Action<WorldScenePostProcessSettings> update)
    {
        if (updatingEffects || EditableEffectSet() is not { } set) return;
        update(set.Settings);
        QueueEffectCommit(set);
    }

    /// <summary>
    /// Text that does not normalize falls back to the set's current color, which is also written
    /// back into the box. The edit is sent immediately.
    /// </summary>
    private void UpdateEffectColor(TextBox input, bool glow)
    {
        if (updatingEffects || EditableEffectSet() is not { } set) return;
        var fallback = glow ? set.Settings.Glow.Color : set.Settings.Vignette.Color;
        var normalized = WorldPostProcessRules.NormalizeColor(input.Text, fallback);
        input.Text = normalized;
        if (glow) set.Settings.Glow.Color = normalized;
        else set.Settings.Vignette.Color = normalized;
        QueueEffectCommit(set);
        FlushEffectCommit();
    }

    /// <summary>
    /// Copying the set means later edits cannot change an already queued snapshot. Calling Stop and
    /// then Start restarts the 90 ms countdown.
    /// </summary>
    private void QueueEffectCommit(WorldScenePostProcessSet set)
    {
        pendingEffectSet = set.Copy();
        effectCommitTimer.Stop();
        effectCommitTimer.Start();
    }

    /// <summary>
    /// The pending slot is cleared before the delegate runs, so a second flush does not send the
    /// same snapshot again.
    /// </summary>
    private void FlushEffectCommit()
    {
        effectCommitTimer.Stop();
        var set = pendingEffectSet;
        pendingEffectSet = null;
        if (set is not null) upsertPostProcess(set);
    }

    /// <summary>
    /// An emptied NumberBox reports NaN. Any non-finite value is saved as 0.6 seconds.
    /// </summary>
    private void SaveSwitchOptions()
    {
        if (closed) return;
        saveSwitchOptions(new(SelectedTransition(), double.IsFinite(duration.Value) ? duration.Value : 0.6));
    }

    private void SceneStatus(string message)
    {
        if (!closed) status.Text = message;
    }

    /// <summary>
    /// Lays the scenes out three per row, so index 4 goes to row 1, column 1. Each button is
    /// enabled according to switching, and each one starts its own thumbnail load.
    /// </summary>
    private void RebuildSceneButtons()
    {
        sceneButtons.Children.Clear();
        sceneButtons.RowDefinitions.Clear();
        sceneButtons.ColumnDefinitions.Clear();
        for (var column = 0; column < 3; column++) sceneButtons.ColumnDefinitions.Add(new());
        var currentId = currentWorldId();
        for (var index = 0; index < worlds.Length; index++)
        {
            if (index % 3 == 0) sceneButtons.RowDefinitions.Add(new() { Height = GridLength.Auto });
            var world = worlds[index];
            var current = string.Equals(world.Id, currentId, StringComparison.Ordinal);
            // The world-ID Tag marks this border as the preview for UpdateSceneButtonStates, and
            // lets LoadThumbnailAsync confirm that the border still belongs to the same scene.
            var preview = new Border
            {
                Height = 124,
                CornerRadius = UiStyles.ControlCorner,
                Background = BackgroundBrush(world.BackgroundColor),
                BorderBrush = current ? ThemeBrushes.Follow("AccentFillColorDefaultBrush") : null,
                BorderThickness = current ? new(4) : new(0),
                Tag = world.Id
            };
            var overlay = new Grid();
            overlay.Children.Add(preview);
            // The caption border carries no Tag, which is how UpdateSceneButtonStates tells it
            // apart from the preview.
            overlay.Children.Add(new Border
            {
                VerticalAlignment = VerticalAlignment.Bottom,
                Background = new SolidColorBrush(ColorHelper.FromArgb(216, 0, 0, 0)),
                Padding = new(12, 8, 12, 8),
                Child = new TextBlock
                {
                    Text = current ? "● " + world.Name : world.Name,
                    Foreground = new SolidColorBrush(Colors.White),
                    FontWeight = current ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxLines = 2
                }
            });
            var button = new Button
            {
                Content = overlay,
                Padding = new(0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                IsEnabled = !switching,
                Tag = world
            };
            button.Click += async (_, _) =>
            {
                // Checked against the host's current ID at click time, so clicking the scene
                // already on air only shows a message.
                if (string.Equals(world.Id, currentWorldId(), StringComparison.Ordinal))
                {
                    status.Text = "「" + WorldItemRules.DisplayText(world.Name) + "」は現在のシーンです";
                    return;
                }
                await SwitchAsync(world);
            };
            Grid.SetColumn(button, index % 3);
            Grid.SetRow(button, index / 3);
            sceneButtons.Children.Add(button);
            TaskExtensions.Forget(LoadThumbnailAsync(world, preview), "WorldBroadcastPanelWindow.LoadThumbnail");
        }
    }

    /// <summary>
    /// Disables every scene button, awaits the host switch and reports the outcome. Only the latest
    /// call, identified by switchGeneration, writes status or re-enables the buttons, so an older
    /// switch finishing late changes nothing.
    /// </summary>
    private async Task SwitchAsync(CloudApiClient.WorldSummary world)
    {
        var generation = ++switchGeneration;
        switching = true;
        status.Text = "「" + WorldItemRules.DisplayText(world.Name) + "」を準備しています...";
        UpdateSceneButtonStates(selectedWorldId: null);
        try
        {
            await switchScene(world, new WorldSceneSwitchOptions(SelectedTransition(), double.IsFinite(duration.Value) ? duration.Value : 0.6));
            if (!closed && generation == switchGeneration) status.Text = "「" + WorldItemRules.DisplayText(world.Name) + "」へ切り替えました";
        }
        catch (OperationCanceledException)
        {
            if (!closed && generation == switchGeneration) status.Text = "シーン切替を中止しました。";
        }
        catch (Exception ex)
        {
            if (!closed && generation == switchGeneration) status.Text = "切り替えできませんでした: " + ex.Message;
        }
        finally
        {
            if (!closed && generation == switchGeneration)
            {
                switching = false;
                UpdateSceneButtonStates(selectedWorldId: null);
            }
        }
    }

    /// <summary>
    /// A null selectedWorldId means the host's current scene is highlighted. Buttons without a
    /// WorldSummary tag or a Grid content are skipped.
    /// </summary>
    private void UpdateSceneButtonStates(string? selectedWorldId = null)
    {
        if (closed) return;
        var selected = selectedWorldId ?? currentWorldId();
        foreach (var button in sceneButtons.Children.OfType<Button>())
        {
            if (button.Tag is not CloudApiClient.WorldSummary world) continue;
            if (button.Content is not Grid overlay) continue;

            var current = string.Equals(world.Id, selected, StringComparison.Ordinal);
            button.IsEnabled = !switching;
            foreach (var child in overlay.Children.OfType<Border>())
            {
                if (child.Tag is string)
                {
                    child.BorderBrush = current ? ThemeBrushes.Follow("AccentFillColorDefaultBrush") : null;
                    child.BorderThickness = current ? new(4) : new(0);
                }
                else if (child.Child is TextBlock text)
                {
                    text.Text = current ? "● " + world.Name : world.Name;
                    text.FontWeight = current ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal;
                }
            }
        }
    }

    /// <summary>
    /// Any failure is swallowed and the placeholder color stays. The image is only attached if the
    /// preview border still carries this scene's ID.
    /// </summary>
    private async Task LoadThumbnailAsync(CloudApiClient.WorldSummary world, Border preview)
    {
        try
        {
            var uri = await loadThumbnail(world);
            if (closed || string.IsNullOrEmpty(uri) || !string.Equals(preview.Tag as string, world.Id, StringComparison.Ordinal)) return;
            preview.Child = new Image
            {
                Source = new BitmapImage(new Uri(uri)),
                Stretch = WorldThumbnailStretch.For(world)
            };
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Falls back to Cut when nothing valid is selected.
    /// </summary>
    private WorldVisualTransition SelectedTransition() =>
        transition.SelectedItem is ComboBoxItem { Tag: WorldVisualTransition value } ? value : WorldVisualTransition.Cut;

    /// <summary>
    /// Scenes listed in order come first, by their position in it. Unlisted scenes follow, sorted
    /// by UpdatedAt descending using an ordinal string comparison. For order [b,a] and a, b,
    /// c("3"), d("4"), the result is b, a, d, c. The order list must not repeat an ID, because
    /// ToDictionary throws on a duplicate key.
    /// </summary>
    private static CloudApiClient.WorldSummary[] Order(IEnumerable<CloudApiClient.WorldSummary> source, IReadOnlyList<string> order)
    {
        var rank = order.Select((id, index) => (id, index)).ToDictionary(x => x.id, x => x.index, StringComparer.Ordinal);
        return source.OrderBy(x => rank.TryGetValue(x.Id, out var index) ? index : int.MaxValue).ThenByDescending(x => x.UpdatedAt, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Accepts only "#AARRGGBB". For example, "#FF102030" gives alpha 255, red 16, green 32 and
    /// blue 48. Any other length, a missing '#', or non-hex digits give the fixed opaque fallback
    /// color.
    /// </summary>
    private static Brush BackgroundBrush(string color)
    {
        try
        {
            if (color?.Length == 9 && color[0] == '#')
            {
                var value = Convert.ToUInt32(color[1..], 16);
                return new SolidColorBrush(ColorHelper.FromArgb((byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value));
            }
        }
        catch { }
        return new SolidColorBrush(ColorHelper.FromArgb(255, 18, 22, 32));
    }
}
