/*
 * Builds and runs a ComboBox of effect presets. It lists the built-in entries, then the saved user
 * presets, then the Save and Edit commands, and tags each item with a Choice record. Picking a
 * built-in or user entry calls the owner's apply callback at once, while picking Save or Edit
 * queues a dialog on the window's dispatcher. The current field holds what the box should show,
 * and the suppress flag keeps selection changes made by code from being handled as user picks. A
 * static weak-reference list holds the live pickers, so when user presets of one kind change,
 * every picker of that kind rebuilds.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Storage;


namespace PribeZa.EffectPresets;

/// <summary>
/// 効果のページに置いたプリセットのプルダウンの見た目と動きを受け持つ。
/// プリセットは <c>[組み込みのプリセット…] [一区切り] [ユーザープリセット…] [一区切り] [保存] [編集]</c> の
/// 並びにして、選ぶと即座にその設定値に変わる。
/// </summary>
sealed class EffectPresetPicker
{
    /// <summary>
    /// Exposes the same ComboBox that was passed to the constructor, whose items this class
    /// replaces on every rebuild.
    /// </summary>
    public ComboBox Box => box;
    private readonly ComboBox box;
    private readonly EffectPresetKind kind;
    /// <summary>
    /// Looked up again on each access from the kind fixed at construction, and used for display
    /// names and log ids.
    /// </summary>
    private EffectPresetKindInfo Info => EffectPresetKinds.Get(kind);
    private readonly Microsoft.UI.Xaml.Window owner;
    private readonly Action<int> applyBuiltIn;
    private readonly Func<IReadOnlyDictionary<string, float>> capture;
    private readonly Action<IReadOnlyDictionary<string, float>> applyUser;
    /// <summary>
    /// The entry the box should show, or null for no selection. Rebuild and SelectCurrent restore
    /// the box from this value, not from the box's own state.
    /// </summary>
    private Choice? current;
    /// <summary>
    /// True while code changes the items or SelectedIndex, so OnSelectionChanged ignores those
    /// changes instead of applying a preset.
    /// </summary>
    private bool suppress;

    public EffectPresetPicker(
        ComboBox box, EffectPresetKind kind, Microsoft.UI.Xaml.Window owner,
        Action<int> onApply,
        Func<IReadOnlyDictionary<string, float>> snapshotOwn,
        Action<IReadOnlyDictionary<string, float>> applySnapshot)
    {
        this.box = box;
        this.kind = kind;
        this.owner = owner;
        this.applyBuiltIn = onApply;
        this.capture = snapshotOwn;
        this.applyUser = applySnapshot;
        // Dead weak references are pruned before this picker registers, so the static list does
        // not grow with discarded pages.
        pickers.RemoveAll(w => !w.TryGetTarget(out _));
        pickers.Add(new(this));
        // The items are filled before the handler is attached, so the first fill cannot trigger an
        // apply.
        Rebuild();
        box.SelectionChanged += OnSelectionChanged;
    }

    /// <summary>選びを外す。</summary>
    public void ClearSelection()
    {
        current = null;
        SelectCurrent();
    }

    /// <summary>
    /// 今の値が、どの組かと一致するかに合わせて、選びを合わせ直す。
    /// <paramref name="builtInIndex"/> が 0 以上ならその組み込みを選ぶ。
    /// そうでなければ、保存してあるユーザープリセットで <paramref name="values"/> と一致するものがある時だけ選ぶ。
    /// 一致するものが無ければ選びを外す。
    /// </summary>
    public void SelectMatching(int builtInIndex, IReadOnlyDictionary<string, float>? values)
    {
        // Starts from no selection, so a failed match leaves the box cleared.
        current = null;
        if (builtInIndex >= 0)
        {
            current = new(ItemKind.BuiltIn, builtInIndex);
        }
        else if (values != null)
        {
            var store = EffectPresetBindings.Store;
            foreach (var name in store.Names(kind))
            {
                var preset = store.Values(kind, name);
                // A stored preset matches only if it is non-empty and every key it holds exists in
                // values within 0.0001. Keys present only in values are ignored. For example, a
                // stored 0.5 against a current 0.50005 differs by 0.00005 and still matches. The
                // first matching name in store order wins.
                if (preset is { Count: > 0 }
                    && preset.All(kv => values.TryGetValue(kv.Key, out var v)
                        && Math.Abs(v - kv.Value) < 0.0001f))
                {
                    current = new(ItemKind.User, User: name);
                    break;
                }
            }
        }
        SelectCurrent();
    }

    // ---- 列を作る ----

    private void Rebuild()
    {
        // Clearing and refilling Items raises SelectionChanged, so suppress is held for the whole
        // rebuild and reset in finally even if a step throws.
        suppress = true;
        try
        {
            box.Items.Clear();
            var builtIns = EffectPresetBindings.BuiltInNames(kind);
            for (var i = 0; i < builtIns.Count; i++)
            {
                // Built-in items are tagged with their position in the built-in name list, and
                // applyBuiltIn later receives that number. For example, with three built-ins and
                // two user presets, the layout is 0–2 built-ins, 3 separator, 4–5 users, 6
                // separator, 7 Save and 8 Edit.
                box.Items.Add(Item(builtIns[i], new(ItemKind.BuiltIn, i)));
            }
            var users = EffectPresetBindings.Store.Names(kind);
            // The first separator appears only when user presets exist, so with none the built-ins
            // are followed directly by one separator and the two commands.
            if (users.Count > 0)
            {
                box.Items.Add(Separator());
                foreach (var name in users)
                {
                    box.Items.Add(Item(name, new(ItemKind.User, User: name)));
                }
            }
            box.Items.Add(Separator());
            box.Items.Add(Item("今の設定を保存…", new(ItemKind.Save)));
            box.Items.Add(Item("プリセット編集…", new(ItemKind.Edit)));
            // A remembered user choice whose name is no longer stored is dropped, so the box shows
            // nothing rather than a missing entry.
            if (current is { Kind: ItemKind.User } && !users.Contains(current.User))
            {
                current = null;
            }
            // Calls the Core form because suppress is already set here.
            SelectCurrentCore();
        }
        finally
        {
            suppress = false;
        }
    }

    /// <summary>
    /// The Choice goes in Tag so OnSelectionChanged and SelectCurrentCore can recover the entry
    /// without relying on item positions.
    /// </summary>
    private static ComboBoxItem Item(string text, Choice choice) => new() { Content = text, Tag = choice };

    /// <summary>区切り線。選べない。</summary>
    private static ComboBoxItem Separator() => new()
    {
        IsEnabled = false,
        IsTabStop = false,
        IsHitTestVisible = false,
        MinHeight = 0,
        Padding = new(0, 4, 0, 4),

        HorizontalContentAlignment = HorizontalAlignment.Stretch,
        Content = new Border { Height = 1, Background = ThemeBrushes.Follow("DividerStrokeColorDefaultBrush"), HorizontalAlignment = HorizontalAlignment.Stretch },
    };

    // ---- 選び ----

    private void SelectCurrent()
    {
        suppress = true;
        try
        {
            SelectCurrentCore();
        }
        finally
        {
            suppress = false;
        }
    }

    /// <summary><see cref="suppress"/> の中で呼ばれる前提の、実際の選び。</summary>
    private void SelectCurrentCore()
    {
        // The value -1 is the ComboBox value for no selection, so a null or unfound current clears
        // the box.
        var matched = -1;
        if (current != null)
        {
            for (var i = 0; i < box.Items.Count; i++)
            {
                // Choice is a record, so == compares Kind, BuiltIn and User by value. A freshly
                // built Choice therefore finds the item made in Rebuild.
                if (box.Items[i] is ComboBoxItem item && item.Tag is Choice c && c == current)
                {
                    matched = i;
                    break;
                }
            }
        }
        // SelectedIndex is only written when it differs, which avoids raising a selection change
        // for nothing.
        if (box.SelectedIndex != matched)
        {
            box.SelectedIndex = matched;
        }
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (suppress)
        {
            return;
        }
        // Separators and empty selections carry no Choice and are ignored.
        if (box.SelectedItem is not ComboBoxItem { Tag: Choice choice })
        {
            return;
        }
        switch (choice.Kind)
        {
            case ItemKind.BuiltIn:
                current = choice;
                applyBuiltIn(choice.BuiltIn);
                return;
            case ItemKind.User:
                // The values are read when the item is picked. If the store no longer has this
                // name, every picker of the kind is rebuilt instead and current is left unchanged.
                var values = EffectPresetBindings.Store.Values(kind, choice.User);
                if (values == null)
                {
                    NotifyChanged();
                    return;
                }
                current = choice;
                applyUser(values);
                return;
            case ItemKind.Save:
            case ItemKind.Edit:
                // ドロップダウンが閉じ切ってからでないとダイアログが重なって出ることがある
                owner.DispatcherQueue.TryEnqueue(() =>
                {
                    // Selecting the remembered entry again takes the Save or Edit item off the box
                    // before the dialog opens.
                    SelectCurrent();
                    if (choice.Kind == ItemKind.Save)
                    {
                        ShowSaveDialog();
                    }
                    else
                    {
                        ShowEditDialog();
                    }
                });
                return;
        }
    }

    // ---- 全ページの連携 ----

    /// <summary>
    /// ユーザープリセットを変えた時に、同じ種別のピッカーを組み直すための一覧。
    /// 弱参照で持ち、画面が捨てられれば外れる。
    /// </summary>
    private static readonly List<WeakReference<EffectPresetPicker>> pickers = [];

    /// <summary>
    /// Rebuilds every live picker of the same kind, including this one. On a rename, any picker
    /// showing the old name is moved to the new name first, so Rebuild does not drop its selection
    /// as stale. A failure in one picker is logged and the loop moves on to the rest. The loop runs
    /// over a copy of the list.
    /// </summary>
    private void NotifyChanged(string? renamedFrom = null, string? renamedTo = null)
    {
        pickers.RemoveAll(w => !w.TryGetTarget(out _));
        foreach (var w in pickers.ToArray())
        {
            if (w.TryGetTarget(out var picker) && picker.kind == kind)
            {
                if (renamedFrom != null
                    && picker.current is { Kind: ItemKind.User } cur
                    && cur.User == renamedFrom)
                {
                    picker.current = new(ItemKind.User, User: renamedTo);
                }
                try
                {
                    picker.Rebuild();
                }
                catch (Exception ex)
                {
                    AppLog.Warn("EffectPreset", "rebuild failed: " + ex.Message);
                }
            }
        }
    }

    /// <summary>
    /// Writes the whole app settings object, which holds both the user presets' settings and the
    /// last file folder.
    /// </summary>
    private static void SaveSettings()
    {
        AppSetting.Instance.Save();
    }

    /// <summary>
    /// 設定を保存して、同じ種別のピッカーを組み直す。
    /// </summary>
    private void BumpRevision(string? renamedFrom = null, string? renamedTo = null)
    {
        SaveSettings();
        NotifyChanged(renamedFrom, renamedTo);
    }

    /// <summary>
    /// Null when the window has no content yet. Both dialogs then return without showing anything.
    /// </summary>
    private Microsoft.UI.Xaml.XamlRoot? Root => owner.Content?.XamlRoot;

    /// <summary>
    /// The native window handle that the file open and save dialogs are given.
    /// </summary>
    nint Handle() => WinRT.Interop.WindowNative.GetWindowHandle(owner);

    /// <summary>
    /// 最後にファイルを読み込み・書き出しした先。未記録か、もう無い時はドキュメントフォルダ。
    /// </summary>
    internal static string FilesFolder()
    {
        // The stored folder is used only while it still exists on disk. A deleted folder falls
        // back to Documents.
        var folder = AppSetting.Instance.effectPresetSetting.lastFolder;
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }
        return folder;
    }

    /// <summary>
    /// 開いたファイルの親フォルダを覚える。
    /// </summary>
    internal static void RememberFolder(string path)
    {
        // For a path with no parent, GetDirectoryName gives null and an empty string is stored,
        // which FilesFolder then treats as unset.
        AppSetting.Instance.effectPresetSetting.lastFolder = Path.GetDirectoryName(path) ?? "";
    }

    // ---- 保存ダイアログ ----

    /// <summary>
    /// 「今の設定を保存」。名前を入れさせ、同じ名前のものがあれば上書きするかを選ばせてから保存する。
    /// </summary>
    private async void ShowSaveDialog()
    {
        try
        {
            if (Root == null)
            {
                return;
            }
            var store = EffectPresetBindings.Store;
            // When a user preset is selected, its name is offered so saving again overwrites it.
            // Otherwise the store proposes an unused default name.
            var firstName = current is { Kind: ItemKind.User, User: string user }
                ? user
                : store.UniqueName(kind, "自分のプリセット");
            var input = new TextBox { Header = "名前", Text = firstName, MaxLength = 40 };
            var note = UiStyles.Text("", TextRole.Caption);
            note.TextWrapping = TextWrapping.Wrap;
            var help = UiStyles.Text(
                "いまの" + Info.DisplayName + "の値を、自分のプリセットとして保存します。保存したプリセットはこのプルダウンから選べます。",
                TextRole.Body);
            help.TextWrapping = TextWrapping.Wrap;
            var panel = new StackPanel { Spacing = 8, MinWidth = 320, Children = { help, input, note } };

            string? savedName = null;
            var dialog = new ContentDialog
            {
                Title = "今の設定を保存",
                Content = panel,
                PrimaryButtonText = "保存",
                CloseButtonText = "キャンセル",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = Root,
            };
            // Rechecks the name on every keystroke. The button is enabled for a valid new name or
            // a duplicate user name, with the duplicate case relabelled as overwrite. Any other
            // status disables saving and shows the message as a warning.
            void Refresh()
            {
                var r = store.CheckName(kind, input.Text, renamingFrom: null);
                // 同じ名前のユーザープリセットがあれば、その時は上書き保存になる
                var overwrite = r.Status == EffectPresetNameStatus.DuplicateUser;
                dialog.IsPrimaryButtonEnabled = r.Status == EffectPresetNameStatus.Ok || overwrite;
                dialog.PrimaryButtonText = overwrite ? "上書き保存" : "保存";
                note.Text = r.Message;
                note.Foreground = overwrite || r.Status == EffectPresetNameStatus.Ok
                    ? ThemeBrushes.TextSecondary
                    : ThemeBrushes.Warning;
            }
            input.TextChanged += (_, _) => Refresh();
            input.Loaded += (_, _) =>
            {
                input.Focus(FocusState.Programmatic);
                input.SelectAll();
            };
            // Run once before showing so the button state and note match the prefilled name.
            Refresh();
            dialog.PrimaryButtonClick += (_, args) =>
            {
                // capture() is called at click time, so the saved values are those in effect when
                // Save is pressed. A null result means the store refused, and err carries the
                // reason.
                savedName = store.Save(kind, input.Text, capture(), out var err);
                if (savedName != null)
                {
                    return;
                }
                // 保存できなかった時 (名前が空など) は開いたまま理由を見せる
                note.Text = err;
                note.Foreground = ThemeBrushes.Warning;
                args.Cancel = true;
            };
            // Closing, cancelling, or a save that never succeeded leaves everything unchanged.
            if (await DialogHost.ShowAsync(dialog, "effect-preset-save") != ContentDialogResult.Primary
                || savedName == null)
            {
                return;
            }
            SaveSettings();
            // The new preset becomes the selection before the rebuild, so this picker shows the
            // saved entry once NotifyChanged refills it.
            current = new(ItemKind.User, User: savedName);
            NotifyChanged();
            AppLog.Info("EffectPreset", $"saved {Info.Id} preset ({store.Count(kind)} user presets)");
        }
        catch (Exception ex)
        {
            AppLog.Error("EffectPreset", "save dialog failed", ex);
        }
    }

    // ---- 編集ダイアログ ----

    /// <summary>
    /// ユーザープリセットの一覧。チェックを付けたものの名前を変える・順番を動かす・削除する、
    /// ファイルへ書き出す・ファイルから読み込む (Import/Export) を行う。
    /// </summary>
    private async void ShowEditDialog()
    {
        try
        {
            if (Root == null)
            {
                return;
            }
            var store = EffectPresetBindings.Store;

            var help = UiStyles.Text(
                "自分で保存したプリセットを編集します。組み込みのプリセットは変えられません。チェックを付けたものに操作が効きます。",
                TextRole.Caption);
            help.TextWrapping = TextWrapping.Wrap;

            // Multiple selection is what the checkboxes are. Every action reads the checked names
            // through SelectedNames.
            var list = new ListView
            {
                SelectionMode = ListViewSelectionMode.Multiple,
                Height = 240,
                BorderThickness = new(1),
                BorderBrush = ThemeBrushes.Follow("CardStrokeColorDefaultBrush"),
            };
            var empty = UiStyles.Text(
                "自分のプリセットはまだありません。プルダウンの「今の設定を保存…」で作るか、書き出したファイルを「読み込む…」で取り込めます。",
                TextRole.Caption);
            empty.TextWrapping = TextWrapping.Wrap;
            var renameBox = new TextBox { PlaceholderText = "新しい名前", MaxLength = 40, MinWidth = 200 };
            var renameButton = new Button { Content = "名前を変更" };
            var upButton = new Button { Content = "上へ" };
            var downButton = new Button { Content = "下へ" };
            var deleteButton = new Button { Content = "削除…" };
            var exportButton = new Button { Content = "書き出す…" };
            var importButton = new Button { Content = "読み込む…" };
            ToolTipService.SetToolTip(exportButton, "チェックを付けたもの (無ければ全部) をファイルへ書き出します (Export)。");
            ToolTipService.SetToolTip(importButton, "書き出したファイルからプリセットを足します (Import)。同じ名前があれば番号を付けて足します。");
            var status = UiStyles.Text("", TextRole.Caption);
            status.TextWrapping = TextWrapping.Wrap;

            // Set while RefreshList rebuilds the list, so the SelectionChanged handler does not
            // overwrite the rename box or recompute buttons halfway through.
            var refreshing = false;

            var deleteQuestion = UiStyles.Text("", TextRole.Body);
            deleteQuestion.TextWrapping = TextWrapping.Wrap;
            var confirmDelete = new Button { Content = "削除する", Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"] };
            var deleteFlyout = new Flyout
            {
                Placement = Microsoft.UI.Xaml.Controls.Primitives.FlyoutPlacementMode.Bottom,
                Content = new StackPanel
                {
                    Spacing = 8,
                    MaxWidth = 280,
                    Children =
                    {
                        deleteQuestion,
                        confirmDelete,
                    },
                },
            };

            // Filter label shared by the export and import file dialogs.
            var filterName = Info.DisplayName + "のプリセット (*.json)";

            // ---- 一覧の更新 ----

            void SetStatus(string text, bool warn = false)
            {
                status.Text = text;
                status.Foreground = warn ? ThemeBrushes.Warning : ThemeBrushes.TextSecondary;
            }

            // チェックを付けたものを、一覧の並び順で返す
            List<string> SelectedNames()
                => list.SelectedItems.OfType<string>().OrderBy(n => list.Items.IndexOf(n)).ToList();

            // With select null, the current checks are kept by name. With an empty collection, all
            // checks are cleared. Items are added first and checked in a second pass, and the
            // buttons are updated only after refreshing is reset.
            void RefreshList(IEnumerable<string>? select = null)
            {
                refreshing = true;
                try
                {
                    var selectedSet = new HashSet<string>(select ?? SelectedNames(), StringComparer.Ordinal);
                    list.Items.Clear();
                    foreach (var name in store.Names(kind))
                    {
                        list.Items.Add(name);
                    }
                    foreach (var name in store.Names(kind))
                    {
                        if (selectedSet.Contains(name))
                        {
                            list.SelectedItems.Add(name);
                        }
                    }
                }
                finally
                {
                    refreshing = false;
                }
                UpdateButtons();
            }

            // The buttons follow the checks. Rename needs exactly one, and up and down also need
            // room to move. For example, with three items and only the first checked, up is
            // disabled and down is enabled. Delete needs at least one check, and export only needs
            // a non-empty list.
            void UpdateButtons()
            {
                var names = SelectedNames();
                var count = list.Items.Count;
                empty.Visibility = count == 0 ? Visibility.Visible : Visibility.Collapsed;
                list.Visibility = count == 0 ? Visibility.Collapsed : Visibility.Visible;
                var single = names.Count == 1;
                var index = single ? list.Items.IndexOf(names[0]) : -1;
                renameBox.IsEnabled = single;
                renameButton.IsEnabled = single;
                upButton.IsEnabled = single && index > 0;
                downButton.IsEnabled = single && index < count - 1;
                deleteButton.IsEnabled = names.Count > 0;
                exportButton.IsEnabled = count > 0;
            }

            // ---- 名前・並べ直し・削除 ----

            void Rename()
            {
                // Runs only with exactly one checked name, matching the enabled state of the
                // rename controls.
                var names = SelectedNames();
                if (names.Count != 1)
                {
                    return;
                }
                var oldName = names[0];
                if (!store.Rename(kind, oldName, renameBox.Text, out var err))
                {
                    SetStatus(err, warn: true);
                    return;
                }
                // The store may adjust the typed text, so the normalized form is the name to
                // re-check and report. If it equals the old name, no message is shown.
                var renamed = EffectPresetStore.NormalizeName(renameBox.Text);
                BumpRevision(renamedFrom: oldName, renamedTo: renamed);
                RefreshList([renamed]);
                SetStatus(oldName == renamed ? "" : "「" + oldName + "」を「" + renamed + "」に変えました。");
            }

            // A delta of -1 moves the preset up and 1 moves it down. When the store reports no
            // move, nothing is saved or refreshed.
            void Move(int delta)
            {
                var names = SelectedNames();
                if (names.Count != 1 || !store.Move(kind, names[0], delta))
                {
                    return;
                }
                BumpRevision();
                // The moved name stays checked at its new position.
                RefreshList(names);
                SetStatus("");
            }

            // Runs from the flyout's confirm button. The flyout is closed first, and the count
            // reported is what the store says it removed.
            void Delete()
            {
                deleteFlyout.Hide();
                var names = SelectedNames();
                var deleted = store.Delete(kind, names);
                BumpRevision();
                RefreshList([]);
                SetStatus(deleted + " 個のプリセットを削除しました。");
            }

            // ---- 読み書き (Import / Export) ----

            void Export()
            {
                try
                {
                    // 選んでいるものに絞る。選んでいなければ、一覧にあるもの全部
                    var names = SelectedNames();
                    // With nothing checked, the export takes every stored name, and an empty store
                    // exports nothing.
                    if (names.Count == 0)
                    {
                        names = [.. store.Names(kind)];
                    }
                    if (names.Count == 0)
                    {
                        return;
                    }
                    var path = FileDialogs.SaveFile(Handle(), "プリセットを書き出す", filterName, ".json",
                        FilesFolder(), EffectPresetFile.SuggestedFileName(kind, names));
                    if (path == null)
                    {
                        return;
                    }
                    // Values are read from the store for each name at export time.
                    var json = EffectPresetFile.Export(kind, names.Select(n => (n, store.Values(kind, n))));
                    // UTF8Encoding(false) writes the file without a byte order mark.
                    File.WriteAllText(path, json, new System.Text.UTF8Encoding(false));
                    RememberFolder(path);
                    SaveSettings();
                    SetStatus(names.Count + " 個のプリセットを書き出しました: " + Path.GetFileName(path));
                    AppLog.Info("EffectPreset", $"exported {names.Count} {Info.Id} presets");
                }
                catch (Exception ex)
                {
                    AppLog.Warn("EffectPreset", "export failed: " + ex.Message);
                    SetStatus("書き出せませんでした: " + ex.Message, warn: true);
                }
            }

            void Import()
            {
                try
                {
                    var path = FileDialogs.OpenFile(Handle(), "プリセットを読み込む", filterName, ".json", FilesFolder());
                    if (path == null)
                    {
                        return;
                    }
                    // The folder is remembered even when the file is then rejected, and
                    // SaveSettings on each early exit keeps it.
                    RememberFolder(path);
                    // Files over 1 MiB (1,048,576 bytes) are refused before being read into
                    // memory.
                    if (new FileInfo(path).Length > 1048576L)
                    {
                        SaveSettings();
                        SetStatus("ファイルが大きすぎます。プリセットのファイルではないようです。", warn: true);
                        return;
                    }
                    var result = EffectPresetFile.Import(kind, File.ReadAllText(path));
                    if (!result.Ok)
                    {
                        SaveSettings();
                        SetStatus(result.Error, warn: true);
                        return;
                    }
                    // over is the number of entries the store did not add. The returned names are
                    // the stored names, which may be numbered to avoid clashes.
                    var added = store.AddImported(kind, result.Entries, out var over);
                    BumpRevision();
                    RefreshList(added);
                    // Counts the added names that differ from the entry at the same position in
                    // the file, which is reported as renamed by numbering.
                    var numbered = added.Where((n, i) => n != result.Entries[i].Name).Count();
                    var message = new System.Text.StringBuilder($"{added.Count} 個のプリセットを読み込みました。");
                    if (numbered > 0)
                    {
                        message.Append($" 同じ名前があった {numbered} 個は番号を付けました。");
                    }
                    if (over > 0)
                    {
                        message.Append($" 上限 (100 個) を超える {over} 個は読み込みませんでした。");
                    }
                    if (result.Skipped.Count > 0)
                    {
                        // At most three unreadable entries are named, followed by an ellipsis when
                        // there are more.
                        message.Append($" 読めなかったもの {result.Skipped.Count} 個: {string.Join(" / ", result.Skipped.Take(3))}{(result.Skipped.Count > 3 ? " …" : "")}");
                    }
                    // The status turns into a warning when anything was skipped or over the limit,
                    // or when nothing at all was added.
                    SetStatus(message.ToString(), result.Skipped.Count > 0 || over > 0 || added.Count == 0);
                    AppLog.Info("EffectPreset", $"imported {added.Count} {Info.Id} presets (skipped {result.Skipped.Count}, over {over})");
                }
                catch (Exception ex)
                {
                    AppLog.Warn("EffectPreset", "import failed: " + ex.Message);
                    SetStatus("読み込めませんでした: " + ex.Message, warn: true);
                }
            }

            // A single check copies that name into the rename box for editing. Any other count
            // empties it.
            list.SelectionChanged += (_, _) =>
            {
                if (refreshing)
                {
                    return;
                }
                var names = SelectedNames();
                renameBox.Text = names.Count == 1 ? names[0] : "";
                UpdateButtons();
            };
            renameButton.Click += (_, _) => Rename();
            upButton.Click += (_, _) => Move(-1);
            downButton.Click += (_, _) => Move(1);
            // The question is built each time the flyout opens, so it names the preset or counts
            // the checks at that moment.
            deleteFlyout.Opening += (_, _) =>
            {
                var names = SelectedNames();
                deleteQuestion.Text = names.Count == 1
                    ? "「" + names[0] + "」を削除しますか? 元に戻せません。"
                    : "選んだ " + names.Count + " 個のプリセットを削除しますか? 元に戻せません。";
            };
            deleteButton.Flyout = deleteFlyout;
            confirmDelete.Click += (_, _) => Delete();
            exportButton.Click += (_, _) => Export();
            importButton.Click += (_, _) => Import();

            var renameRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { renameBox, renameButton } };
            var moveRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { upButton, downButton, deleteButton } };
            var fileButtons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children = { exportButton, importButton },
            };
            var panel = new StackPanel
            {
                Spacing = 10,
                MinWidth = 360,
                Children = { help, list, empty, renameRow, moveRow, fileButtons, status },
            };

            // The initial fill has no checks, which also sets the empty-state text and button
            // states before the dialog shows.
            RefreshList([]);

            var dialog = new ContentDialog
            {
                Title = Info.DisplayName + "のプリセットを編集",
                Content = new Microsoft.UI.Xaml.Controls.ScrollViewer
                {
                    Content = panel,
                    VerticalScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Auto,
                },
                CloseButtonText = "閉じる",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = Root,
            };
            // Every change is already saved and broadcast as it happens, so the dialog result is
            // not needed.
            await DialogHost.ShowAsync(dialog, "effect-preset-edit");
        }
        catch (Exception ex)
        {
            AppLog.Error("EffectPreset", "edit dialog failed", ex);
        }
    }

    /// <summary>
    /// BuiltIn is meaningful only for BuiltIn items and User only for User items. The defaults keep
    /// the other kinds equal to one another by value.
    /// </summary>
    private sealed record Choice(ItemKind Kind, int BuiltIn = -1, string? User = null);

    private enum ItemKind
    {
        BuiltIn,
        User,
        Save,
        Edit,
    }
}
