/*
 * Lets the user edit an item's text in place, in popups owned by the owner window. The constructor
 * builds a text box inside one owned popup and the accept/cancel buttons inside a second one, but
 * nothing is shown until the first Place call. Place sizes both popups from the frame and the
 * owner's DPI, and shows them on its first run. Commit passes the text through
 * WorldItemRules.UserText to the caller's callback and closes only when that returns true. Cancel,
 * Escape and the closing of either popup all end in Close, which the closing flag lets run only
 * once; it reactivates the owner and then reports through the closed callback.
 */
using System;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.Graphics;
using Windows.System;

namespace PribeZa;

/// <summary>
/// World 上でテキストを直接編集するセッション。
///
/// 編集面はオーナーウィンドウに所有されるポップアップで、アイテムの矩形に重ねる
/// （最小サイズを下回るときだけ広げる）。
/// 決定／取り消しの小さなボタンは編集面の右下外側に別ポップアップで置く。
/// </summary>
/// <remarks>
/// - 確定／取消で両ポップアップを閉じ、オーナーウィンドウを再アクティブ化する。
/// - 枠が変わったら Place で追従する。
/// </remarks>
internal sealed class WorldTextEditSession
{
    // ボタン列と編集面の最小の論理サイズ。物理サイズは DPI で換算する。
    private const int ButtonsLogicalWidth = 212;
    private const int ButtonsLogicalHeight = 44;
    private const int ButtonsLogicalGap = 4;
    private const int EditorLogicalMinWidth = 120;
    private const int EditorLogicalMinHeight = 40;

    /// <summary>
    /// Holds the Border with the text box; the buttons popup below holds the accept/cancel row.
    /// </summary>
    private readonly WorldOwnedPopup editor;
    private readonly WorldOwnedPopup buttons;
    private readonly TextBox box;
    /// <summary>
    /// Returns whether the text was taken; false, or an exception, leaves the session open so the
    /// user can keep editing.
    /// </summary>
    private readonly Func<string, bool> commit;
    /// <summary>
    /// Invoked from Close, after both popups are closed and the owner is reactivated, with this
    /// session as the argument.
    /// </summary>
    private readonly Action<WorldTextEditSession> closed;
    private readonly nint ownerHwnd;
    /// <summary>
    /// Together with hasFrame, lets Place skip repeated calls with an identical frame; hasFrame is
    /// false only before the first Place, which is the call that shows the popups.
    /// </summary>
    private RectInt32 lastFrame;
    private bool hasFrame;
    /// <summary>
    /// Set at the start of Close and checked by Place, Focus, Commit, Close and the Loaded handler,
    /// so every call after closing is a no-op.
    /// </summary>
    private bool closing;

    public string ItemId { get; }

    public WorldTextEditSession(nint ownerHwnd, string itemId, string content, Func<string, bool> commit, Action<WorldTextEditSession> closed)
    {
        this.ownerHwnd = ownerHwnd;
        ItemId = itemId;
        this.commit = commit;
        this.closed = closed;
        // 改行コードを環境の改行へ揃えて編集面に渡す。
        // Enter で手動改行できるよう AcceptsReturn を保ち、確定は Ctrl+Enter に寄せる。
        string editableText = content.Replace("\r\n", "\n", StringComparison.Ordinal).Replace("\r", "\n", StringComparison.Ordinal).Replace("\n", Environment.NewLine, StringComparison.Ordinal);
        // MaxLength caps typed input at 2000 characters; the text is assigned after construction,
        // once the box is configured.
        box = new TextBox
        {
            MaxLength = 2000,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Top,
            MinWidth = 0,
            MinHeight = 0,
            CornerRadius = new CornerRadius(0),
            PlaceholderText = "文字を入力（Ctrl+Enter で決定、Esc で取り消し）",
        };
        // Hides only the vertical scroll bar; long text still wraps inside the box.
        ScrollViewer.SetVerticalScrollBarVisibility(box, ScrollBarVisibility.Hidden);
        // Because "\r\n" is replaced before lone "\r", a CRLF becomes one break rather than two:
        // "a\r\nb\rc" ends up as a, b and c joined by Environment.NewLine.
        box.Text = editableText;
        // PreviewKeyDown sees Escape and Ctrl+Enter before the box handles Enter as a newline.
        box.PreviewKeyDown += OnEditorKeyDown;
        box.Loaded += OnBoxLoaded;
        editor = new WorldOwnedPopup(ownerHwnd, new Border
        {
            Child = box,
            Style = ThemeBrushes.Style("PopupSurfaceBorderStyle"),
        }, passThroughInput: false);
        Button accept = new() { Content = "決定", MinWidth = 96 };
        // Uses the accent style only when that resource exists and is a Style; otherwise the
        // button keeps the default style.
        if (Application.Current.Resources.TryGetValue("AccentButtonStyle", out object? accentButtonStyle) && accentButtonStyle is Style accentStyle)
        {
            accept.Style = accentStyle;
        }
        Button cancel = new() { Content = "取り消し", MinWidth = 96 };
        // Both clicks go through Defer, so Commit or Cancel runs on a later dispatcher turn
        // instead of inside the click handler.
        accept.Click += (_, _) => Defer(Commit);
        cancel.Click += (_, _) => Defer(Cancel);
        buttons = new WorldOwnedPopup(ownerHwnd, new Border
        {
            Padding = new Thickness(4),
            CornerRadius = UiStyles.OverlayCorner,
            Style = ThemeBrushes.Style("PopupCardBorderStyle"),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Children = { accept, cancel },
            },
        }, passThroughInput: true);
        // どちらかのポップアップが閉じられたら編集を取り消す。
        // 既に Close 済みなら closing により二重処理しない。
        WindowEventHooks.AddClosed(editor, () => Cancel());
        WindowEventHooks.AddClosed(buttons, () => Cancel());
    }

    /// <summary>編集枠と作業領域に合わせて編集面とボタンを置く。初回は表示も行う。</summary>
    public void Place(RectInt32 frame, RectInt32 workArea)
    {
        if (closing) { return; }
        // An unchanged frame needs no resize or move.
        if (hasFrame && frame.Equals(lastFrame)) { return; }
        bool first = !hasFrame;
        lastFrame = frame;
        hasFrame = true;
        // Scale is DPI/96. At 144 DPI it is 1.5, giving an editor minimum of 180×60, buttons of
        // 318×66 and a gap of 6 px.
        float scale = DpiScale();
        int minWidth = (int)Math.Ceiling(EditorLogicalMinWidth * scale);
        int minHeight = (int)Math.Ceiling(EditorLogicalMinHeight * scale);
        // Only the width and height are raised to the minimum, so a small frame grows to the right
        // and down from its own top-left corner.
        RectInt32 physicalFrame = new(frame.X, frame.Y, Math.Max(minWidth, frame.Width), Math.Max(minHeight, frame.Height));
        int buttonWidth = (int)Math.Ceiling(ButtonsLogicalWidth * scale);
        int buttonHeight = (int)Math.Ceiling(ButtonsLogicalHeight * scale);
        int gap = (int)Math.Ceiling(ButtonsLogicalGap * scale);
        int right = physicalFrame.X + physicalFrame.Width;
        int bottom = physicalFrame.Y + physicalFrame.Height;
        // 決定／取り消しは編集面の右下外。作業領域の下にはみ出すなら編集面の下端より上へ寄せる。
        int bx = Math.Clamp(right - buttonWidth, workArea.X, Math.Max(workArea.X, workArea.X + workArea.Width - buttonWidth));
        int by = bottom + gap;
        // Example: bottom 1000, gap 6, height 66 and a work-area bottom of 1040. Here 1006+66
        // exceeds 1040, so by becomes 1000-66-6=928, which overlaps the editor's lower edge from
        // inside.
        if (by + buttonHeight > workArea.Y + workArea.Height)
        {
            by = Math.Max(workArea.Y, bottom - buttonHeight - gap);
        }
        editor.MoveAndResize(physicalFrame);
        buttons.MoveAndResize(new RectInt32(bx, by, buttonWidth, buttonHeight));
        // On the first placement the buttons are shown without activation and the editor is
        // activated, so the keyboard goes to the editor.
        if (first)
        {
            buttons.ShowWithoutActivation();
            editor.Activate();
        }
    }

    private void OnBoxLoaded(object sender, RoutedEventArgs e)
    {
        // 読み込まれたら一度だけ入力欄へフォーカスを移す。閉じた後は何もしない。
        box.Loaded -= OnBoxLoaded;
        // The handler detaches itself before this check, so it runs at most once even if the
        // session is already closing.
        if (closing) { return; }
        box.Focus(FocusState.Programmatic);
        // 既定値「文字を入力」は全選択、それ以外は末尾へカーソルを置く。
        if (string.Equals(box.Text, "文字を入力", StringComparison.Ordinal))
        {
            box.SelectAll();
        }
        else
        {
            box.Select(box.Text.Length, 0);
        }
    }

    /// <summary>編集面を前面に出し、入力欄へフォーカスを戻す。</summary>
    public void Focus()
    {
        if (closing) { return; }
        editor.Activate();
        box.Focus(FocusState.Programmatic);
    }

    public void Commit()
    {
        if (closing) { return; }
        // An exception from commit is logged and counted as a rejection, so the edit stays open
        // instead of being lost.
        string text = WorldItemRules.UserText(box.Text, string.Empty);
        bool accepted;
        try
        {
            accepted = commit(text);
        }
        catch (Exception exception)
        {
            AppLog.Warn("WorldTextEdit", "commit failed", exception);
            accepted = false;
        }
        if (accepted) { Close(); }
    }

    public void Cancel() => Close();

    public void Close()
    {
        if (closing) { return; }
        // Set before the popups close, so the Cancel calls from their Closed hooks return at once.
        // Each Close is wrapped so that a failure in one still lets the other close and the owner
        // be reactivated and notified.
        closing = true;
        try { editor.Close(); } catch { }
        try { buttons.Close(); } catch { }
        // 閉じた後はオーナーウィンドウを再アクティブ化する。
        WorldOwnedPopup.Activate(ownerHwnd);
        closed(this);
    }

    private void OnEditorKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Escape is marked handled and cancels. Enter without Ctrl is left unhandled, so the box
        // inserts a newline as usual.
        if (e.Key == VirtualKey.Escape)
        {
            e.Handled = true;
            Defer(Cancel);
            return;
        }
        // 改行は手動（Enter）、Ctrl+Enter で確定する。
        if (e.Key == VirtualKey.Enter && IsControlDown())
        {
            e.Handled = true;
            Defer(Commit);
        }
    }

    private void Defer(Action action)
    {
        // Queues the action on the editor's dispatcher; when there is no queue or queuing fails,
        // the action runs immediately instead.
        var dispatcherQueue = editor.DispatcherQueue;
        if (dispatcherQueue is null || !dispatcherQueue.TryEnqueue(() => action()))
        {
            action();
        }
    }

    private static bool IsControlDown()
    {
        // Tests only the Down flag of the Control key state on the current thread.
        return (InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control) & Windows.UI.Core.CoreVirtualKeyStates.Down) != 0;
    }

    private float DpiScale()
    {
        uint dpi = NativeMethods.GetDpiForWindow(ownerHwnd);
        // A DPI of 0 from GetDpiForWindow is treated as 96, giving a scale of 1.
        return (dpi == 0 ? 96u : dpi) / 96f;
    }
}
