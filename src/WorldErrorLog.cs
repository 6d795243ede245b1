/*
 * Keeps a bounded, thread-safe list of world-entry anomalies for the current run and shows it in a
 * small window. Report normalizes the input, then under one lock either merges it into the newest
 * entry or appends it and trims the oldest. Changed fires after the lock is released. While open,
 * the window subscribes to Changed, moves each notification onto its UI thread, and rebuilds its
 * text from a Snapshot copy.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.Text;
using Windows.ApplicationModel.DataTransfer;
using WinRT.Interop;

namespace PribeZa;

/// <summary>このアプリ起動中にワールド入室まわりで起きた異常の短い履歴。数を抑えて記録し外部送信はしない。</summary>
internal sealed record WorldErrorLogEntry(DateTimeOffset FirstOccurredAt, DateTimeOffset LastOccurredAt, WorldErrorSeverity Severity, string Source, string Message, int Occurrences);

internal static class WorldErrorLog
{
    const int MaxEntries = 200, MaxMessageLength = 4000;
    static readonly object Sync = new();
    static readonly List<WorldErrorLogEntry> Entries = [];
    public static event Action? Changed;
    public static int Count { get { lock (Sync) return Entries.Count; } }

    /// <summary>内容を正規化し、秘密情報などを CrashReport.Mask でマスクしてから記録する。</summary>
    public static void Report(WorldErrorSeverity severity, string source, string message)
    {
        var cleanSource = Normalize(source, 120);
        var cleanMessage = Normalize(message, MaxMessageLength);
        // A message that normalizes to empty is dropped without raising Changed, but an empty
        // source is kept.
        if (cleanMessage.Length == 0) return;
        var now = DateTimeOffset.Now;
        lock (Sync)
        {
            var last = Entries.Count - 1;
            // 30秒以内に連続した同じ内容は1件にまとめる。
            if (last >= 0 && Entries[last].Severity == severity && string.Equals(Entries[last].Source, cleanSource, StringComparison.Ordinal)
                && string.Equals(Entries[last].Message, cleanMessage, StringComparison.Ordinal) && now - Entries[last].LastOccurredAt <= TimeSpan.FromSeconds(30))
            {
                // The 30-second window is measured from LastOccurredAt, so it slides: reports at
                // 10:00:00, 10:00:20 and 10:00:45 become one entry with Occurrences 3. The record
                // is immutable, so the entry is replaced with a copy made by with.
                Entries[last] = Entries[last] with { LastOccurredAt = now, Occurrences = Entries[last].Occurrences + 1 };
            }
            else
            {
                Entries.Add(new(now, now, severity, cleanSource, cleanMessage, 1));
                // Entries arrive one at a time, so the 201st entry removes only the oldest one and
                // the newest stays last.
                if (Entries.Count > MaxEntries) Entries.RemoveRange(0, Entries.Count - MaxEntries);
            }
        }
        // Handlers run after Sync is released, so they are not holding the lock.
        RaiseChanged();
    }
    public static void ReportException(string source, Exception exception)
        => Report(WorldErrorSeverity.Error, source, exception.GetType().Name + ": " + exception.Message);
    /// <summary>
    /// The copy lets callers enumerate while other threads keep reporting.
    /// </summary>
    public static WorldErrorLogEntry[] Snapshot() { lock (Sync) return [.. Entries]; }
    /// <summary>
    /// Changed is raised even when the list was already empty.
    /// </summary>
    public static void Clear() { lock (Sync) Entries.Clear(); RaiseChanged(); }

    static string Normalize(string? value, int maxLength)
    {
        // Line endings become "\n", so CRLF and LF versions of the same text match in the merge
        // check. A null result from Mask becomes empty.
        var text = (CrashReport.Mask(value) ?? "").ReplaceLineEndings("\n").Trim();
        // A 4010-character message becomes its first 4000 characters plus "…", which is 4001
        // characters. The merge check compares this shortened text.
        return text.Length <= maxLength ? text : text[..maxLength] + "…";
    }
    /// <summary>
    /// A subscriber's exception is swallowed so that Report and Clear still complete.
    /// </summary>
    static void RaiseChanged() { try { Changed?.Invoke(); } catch { } }
}

/// <summary>World エラーログを読む小さな補助画面。最近の異常を確認しコピーできる。</summary>
internal sealed class WorldErrorLogWindow : Window
{
    readonly TextBlock summary = new() { TextWrapping = TextWrapping.Wrap };
    readonly TextBox log = new() { IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.NoWrap, FontFamily = new FontFamily("Consolas") };

    public WorldErrorLogWindow()
    {
        Title = "ワールド エラーログ";
        ScrollViewer.SetHorizontalScrollBarVisibility(log, ScrollBarVisibility.Auto);
        ScrollViewer.SetVerticalScrollBarVisibility(log, ScrollBarVisibility.Auto);

        var copy = new Button { Content = "コピー" };
        var clear = new Button { Content = "クリア" };
        var refresh = new Button { Content = "更新" };
        copy.Click += (_, _) => CopyAll();
        clear.Click += (_, _) => WorldErrorLog.Clear();
        refresh.Click += (_, _) => Refresh();
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { refresh, copy, clear } };
        var grid = new Grid { Padding = UiStyles.WindowPadding, RowSpacing = 8 };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition());
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.Children.Add(summary);
        Grid.SetRow(log, 1); grid.Children.Add(log);
        Grid.SetRow(buttons, 2); grid.Children.Add(buttons);
        Content = grid;
        WorldErrorLog.Changed += OnChanged;
        // Unsubscribing on close keeps the static event from holding this window after it is gone.
        WindowEventHooks.AddClosed(this, (_, _) => WorldErrorLog.Changed -= OnChanged);
        Refresh();
        var appWindow = AppWindow.GetFromWindowId(Microsoft.UI.Win32Interop.GetWindowIdFromWindow(WindowNative.GetWindowHandle(this)));
        WindowDpi.ResizeDips(appWindow, 780, 580);
        // Keeps this helper window out of the system window switchers.
        appWindow.IsShownInSwitchers = false;
        WindowGroup.Register(this);
    }

    /// <summary>
    /// Changed can fire on any reporting thread, so Refresh is queued onto this window's
    /// dispatcher, and queueing failures are ignored.
    /// </summary>
    void OnChanged() { try { DispatcherQueue.TryEnqueue(Refresh); } catch { } }
    void Refresh()
    {
        var entries = WorldErrorLog.Snapshot();
        // Any severity other than Error is shown as a warning.
        var errors = entries.Count(x => x.Severity == WorldErrorSeverity.Error);
        summary.Text = entries.Length == 0
            ? "このアプリ起動中に記録されたワールド異常はありません。"
            : $"記録 {entries.Length}件（エラー {errors}件）。新しいものを下に表示します。";
        var text = new StringBuilder();
        foreach (var entry in entries)
        {
            // "WARN " is padded to the width of "ERROR" so the source columns line up.
            var severity = entry.Severity == WorldErrorSeverity.Error ? "ERROR" : "WARN ";
            text.Append('[').Append(entry.LastOccurredAt.ToString("yyyy-MM-dd HH:mm:ss")).Append("] ").Append(severity).Append(' ').AppendLine(entry.Source);
            text.AppendLine(entry.Message);
            // The header shows the latest time, and this line adds the first time for merged
            // entries.
            if (entry.Occurrences > 1) text.AppendLine($"同じ内容: {entry.Occurrences}回（最初 {entry.FirstOccurredAt:HH:mm:ss}）");
            text.AppendLine();
        }
        log.Text = text.ToString();
        Title = entries.Length == 0 ? "ワールド エラーログ" : $"ワールド エラーログ ({entries.Length})";
    }
    void CopyAll()
    {
        // Nothing is copied when the log is blank, and clipboard failures are ignored.
        if (string.IsNullOrWhiteSpace(log.Text)) return;
        try { var package = new DataPackage(); package.SetText(log.Text); Clipboard.SetContent(package); } catch { }
    }
}
