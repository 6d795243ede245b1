/*
 * Asks the user before fetching fonts listed in the distribution catalog, runs the download behind
 * a cancellable progress dialog, and then reports the outcome in a message dialog. A single family
 * goes through EnsureFamilyAsync, then DownloadAsync, then ConfirmAsync. A list of families goes
 * through EnsureFamiliesAsync, then ConfirmManyAsync, then DownloadManyAsync, which records each
 * family in a BatchResult. Both confirmation dialogs can offer a secondary "download all" button
 * built by AddDownloadAllNote; choosing it widens the targets through AllTargets to every catalog
 * entry whose revision is not installed. Every await uses ConfigureAwait(true), so continuations
 * stay on the UI context and can keep touching the dialog controls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace PribeZa;

/// <summary>
/// フォントの取得確認ダイアログ。確認したうえで、進捗を出して止められるようにして
/// <see cref="FontDownloader"/> から取得する。
///
/// Windows にはインストールせず、AppSetting.xml と同じユーザーデータ領域に置くだけにした。
/// 設定画面からいつでも削除できる。
/// </summary>
internal static class FontDownloadDialog
{
    /// <summary>
    /// 該当フォントを入れる。使えるようになったか (既に入っている/成功) を返す。
    /// <paramref name="purpose"/> は確認ダイアログの先頭に出す一文 (なぜこのフォントが要るか)。
    /// </summary>
    public static async Task<bool> EnsureFamilyAsync(XamlRoot? root, string family,
                                                     string purpose = "")
    {
        try
        {
            // Names are validated before trimming. A family that already resolves returns true
            // even with no XamlRoot, but without a root no dialog can be shown, so a missing font
            // then yields false.
            if (!AppFonts.IsSafeFamilyName(family)) return false;
            family = family.Trim();
            if (AppFonts.IsAvailable(family)) return true;
            if (root == null) return false;

            // The cached catalog is reused and loaded only when none exists yet. The load result
            // may still be null, which the next check treats like an unknown family.
            var catalog = FontCatalog.Current
                          ?? await FontCatalog.LoadAsync().ConfigureAwait(true);
            var entry = catalog?.FindByFamily(family);
            if (catalog == null || entry == null)
            {
                await ShowMessageAsync(root, "フォントを追加できません",
                                              $"「{family}」の配布情報が見つかりませんでした。" +
                                              "通信できていないか、配布が終了しています。").ConfigureAwait(true);
                return false;
            }
            return await DownloadAsync(root, catalog, entry, purpose).ConfigureAwait(true);
        }
        catch (Exception e)
        {
            // Any exception, including one thrown while a dialog is showing, is logged and
            // reported as "not available" rather than propagated to the caller.
            System.Diagnostics.Trace.WriteLine($"[font] フォント確認で例外: {family} — {e}");
            return false;
        }
    }

    public static async Task<bool> DownloadAsync(XamlRoot? root, FontCatalog catalog,
                                                 FontCatalog.Entry entry, string purpose = "")
    {
        // Both conditions must hold, so a file that is installed at this revision but cannot be
        // resolved by AppFonts still goes on to be downloaded again.
        if (FontLibrary.IsInstalled(entry.Id, entry.Revision) && AppFonts.IsAvailable(entry.Family))
            return true;

        // 確認ダイアログでは全部ダウンロードも選べる。
        var asked = await ConfirmAsync(root!, catalog, entry, purpose).ConfigureAwait(true);
        // Secondary can only come back when AddDownloadAllNote supplied button text. This entry is
        // placed first in the batch, and the tracked set limits the throwaway BatchResult to this
        // family. The return value therefore comes from re-checking availability.
        if (asked == ContentDialogResult.Secondary)
        {
            // このフォントに加え、まだ入っていない配布中の書体をまとめて取得する。
            var batch = AllTargets(catalog, new List<(string Family, FontCatalog.Entry Entry)>
                                            { (entry.Family, entry) });
            await DownloadManyAsync(root!, catalog, batch,
                                    new BatchResult(),
                                    new HashSet<string> { entry.Family }).ConfigureAwait(true);
            return AppFonts.IsAvailable(entry.Family);
        }
        // Any result other than Primary, such as the キャンセル button or dismissing the dialog,
        // downloads nothing.
        if (asked != ContentDialogResult.Primary) return false;

        TextBlock status;
        ProgressBar bar;

        // The token source is shared by the close-button handler and the download call, and it is
        // disposed when the method returns.
        using var cts = new CancellationTokenSource();
        bar = new ProgressBar { Minimum = 0, Maximum = 100, Value = 0, Width = 320 };
        status = new TextBlock { Text = "接続しています…", Margin = new Thickness(0, 8, 0, 0) };
        var dialog = new ContentDialog
        {
            XamlRoot = root!,
            Title = $"{Display(entry)} をダウンロード中",
            Content = new StackPanel { Spacing = 4, Children = { bar, status } },
            CloseButtonText = "中止"
        };
        dialog.CloseButtonClick += (_, __) => cts.Cancel();
        // Show returns a pending handle without waiting, so the download runs while the dialog
        // stays open; the finally block closes it on every path.
        var pending = DialogHost.Show(dialog);

        // Progress<T> posts each report to the context it was created on, which is the UI here, so
        // the bar and text can be set directly. Example: Done 5242880 of Total 20971520 gives 25%
        // and "5.0 / 20.0 MB". A Total of zero or less means the size is unknown, so the bar
        // switches to indeterminate.
        var progress = new Progress<(long Done, long Total)>(p =>
        {
            if (p.Total > 0)
            {
                bar.IsIndeterminate = false;
                bar.Value = Math.Clamp(p.Done * 100.0 / p.Total, 0, 100);
                status.Text = $"{p.Done / 1048576.0:F1} / {p.Total / 1048576.0:F1} MB";
            }
            else
            {
                bar.IsIndeterminate = true;
                status.Text = $"{p.Done / 1048576.0:F1} MB";
            }
        });

        FontDownloader.Result result;
        try
        {
            // An exception is turned into a failed Result carrying its message, so thrown errors
            // and reported errors share the same failure path below.
            result = await FontDownloader.DownloadAsync(catalog, entry, progress, cts.Token)
                                         .ConfigureAwait(true);
        }
        catch (Exception e) { result = new FontDownloader.Result { Error = e.Message }; }
        finally { pending.Close(); }

        // Even an Ok result counts as a failure if the family still does not resolve afterwards.
        if (!result.Ok || !AppFonts.IsAvailable(entry.Family))
        {
            // After the user cancels, no error dialog is shown; the method just returns false.
            if (!cts.IsCancellationRequested)
                await ShowMessageAsync(root!, "ダウンロードできませんでした",
                                              result.Error.Length > 0 ? result.Error
                                              : "保存されたフォントファイルを読み取れませんでした。もう一度ダウンロードしてください。")
                    .ConfigureAwait(true);
            return false;
        }
        // The wording depends on IsReadyForXaml, which decides whether the font works in the
        // normal UI or only in the World display.
        string done = FontLibrary.IsReadyForXaml(entry.Family)
            ? "「" + Display(entry) + "」をこのアプリ専用に保存しました。\n\nWindowsにはインストールしていません。すぐに使えます。"
            : "「" + Display(entry) + "」をこのアプリ専用に保存しました。\n\nアプリのフォルダへ複製できなかったため、Worldの表示にのみ使えます。";
        await ShowMessageAsync(root!, "フォントを追加しました", done).ConfigureAwait(true);
        return true;
    }

    /// <summary>入れる理由を足した取得確認。既定は「ダウンロード」。</summary>
    private static async Task<ContentDialogResult> ConfirmAsync(XamlRoot root, FontCatalog catalog,
                                                                FontCatalog.Entry entry,
                                                                string purpose)
    {
        var panel = new StackPanel { Spacing = 10, MaxWidth = 420 };
        panel.Children.Add(new TextBlock
        {
            Text = (purpose.Length > 0 ? purpose + "「" + Display(entry) + "」をダウンロードします。"
                                       : "「" + Display(entry) + "」をダウンロードします。"),
            TextWrapping = TextWrapping.Wrap
        });
        if (entry.Note.Length > 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = entry.Note, TextWrapping = TextWrapping.Wrap,
                Style = Application.Current.Resources["CaptionTextBlockStyle"] as Style
            });
        }
        panel.Children.Add(new TextBlock
        {
            Text = $"サイズ: {entry.SizeText}　/　{entry.License}\n{entry.Copyright}",
            TextWrapping = TextWrapping.Wrap,
            Style = Application.Current.Resources["CaptionTextBlockStyle"] as Style
        });
        // The third bullet depends on FontLibrary.CanUseForXaml, so the dialog tells the user in
        // advance whether the normal UI will be able to use the font.
        string why = "・AppSetting.xmlと同じユーザーデータ領域へ保存します\n" +
                     "・Windowsにはインストールしません (他のソフトのフォント一覧には出ません)\n" +
                     (FontLibrary.CanUseForXaml ? "・World にも通常のUIにもすぐ反映されます (再起動は要りません)\n"
                                                : "・アプリのフォルダへ書けないため、Worldの表示にのみ使えます\n") +
                     "・設定画面からいつでも削除できます";
        panel.Children.Add(new Microsoft.UI.Xaml.Controls.Border
        {
            Padding = new Thickness(12), CornerRadius = new CornerRadius(4),
            Background = ThemeBrushes.Follow("CardBackgroundFillColorDefaultBrush"),
            Child = new TextBlock { TextWrapping = TextWrapping.Wrap, Text = why }
        });
        // When no other font is missing, extra is null and the dialog has no secondary button.
        // Secondary can therefore only be returned when other fonts are available to fetch.
        string? extra = AddDownloadAllNote(panel, catalog, new[] { entry });
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = "フォントを追加",
            Content = panel,
            PrimaryButtonText = "ダウンロード",
            SecondaryButtonText = extra,
            CloseButtonText = "キャンセル",
            DefaultButton = ContentDialogButton.Primary
        };
        return await DialogHost.ShowAsync(dialog).ConfigureAwait(true);
    }

    /// <summary>
    /// 書体をまとめて取得する結果。取得できた/拒否した/失敗した/配布されていない書体を返す。
    /// </summary>
    internal sealed class BatchResult
    {
        /// <summary>
        /// The lists hold trimmed family names as the caller wrote them. Available also includes
        /// families that were already usable before any download started.
        /// </summary>
        public List<string> Available { get; } = new();
        public List<string> Declined { get; } = new();
        public List<string> Failed { get; } = new();
        public List<string> NotDistributed { get; } = new();
    }

    /// <summary>
    /// 複数の書体名を、入っていないものだけまとめて確認してから順に取得する。
    /// 取得できた/拒否した/失敗した書体を <see cref="BatchResult"/> で返し、失敗を
    /// 飲み込まない。<paramref name="question"/> の {0} には取得する書体の数が入る。
    /// </summary>
    public static async Task<BatchResult> EnsureFamiliesAsync(XamlRoot? root,
                                                              IReadOnlyList<string> families,
                                                              string title,
                                                              string question)
    {
        var result = new BatchResult();
        try
        {
            // Duplicates are dropped without regard to case against both wanted and Available. For
            // example, "Foo", "foo " and "FOO" yield a single entry.
            var wanted = new List<string>();
            foreach (string raw in families)
            {
                if (!AppFonts.IsSafeFamilyName(raw)) continue;
                string family = raw.Trim();
                if (wanted.Exists(x => string.Equals(x, family, StringComparison.OrdinalIgnoreCase)) ||
                    result.Available.Exists(x => string.Equals(x, family, StringComparison.OrdinalIgnoreCase)))
                    continue;
                if (AppFonts.IsAvailable(family)) result.Available.Add(family);
                else wanted.Add(family);
            }
            // With nothing missing, or with no root to show a dialog on, only Available is filled;
            // families still wanted are not added to any list.
            if (wanted.Count == 0 || root == null) return result;

            var catalog = FontCatalog.Current
                          ?? await FontCatalog.LoadAsync().ConfigureAwait(true);
            var targets = new List<(string Family, FontCatalog.Entry Entry)>();
            foreach (string family in wanted)
            {
                // If the catalog is null, every wanted family ends up in NotDistributed.
                FontCatalog.Entry? entry = catalog?.FindByFamily(family);
                if (entry == null) result.NotDistributed.Add(family);
                else if (FontLibrary.IsInstalled(entry.Id, entry.Revision) && AppFonts.IsAvailable(entry.Family))
                    result.Available.Add(family);
                else targets.Add((family, entry));
            }
            // Only catalog-missing or installed families remain, so nothing is asked. The missing
            // ones are logged, and the caller sees them in NotDistributed.
            if (targets.Count == 0)
            {
                if (result.NotDistributed.Count > 0)
                    AppLog.Info("font", "配布情報が見つからない書体: " + string.Join(", ", result.NotDistributed));
                return result;
            }

            // The question's {0} receives the number of downloadable targets only, excluding
            // NotDistributed families. For example, three targets turn "{0} 種" into "3 種".
            var confirmed = await ConfirmManyAsync(root, catalog!,
                                                   targets.ConvertAll(t => t.Entry),
                                                   result.NotDistributed,
                                                   title, string.Format(CultureInfo.InvariantCulture, question, targets.Count))
                                                  .ConfigureAwait(true);
            if (confirmed == ContentDialogResult.Secondary)
            {
                // The tracked set, compared without regard to case, limits the recorded results to
                // the families the caller asked for. Extra fonts pulled in by AllTargets are
                // downloaded but not reported.
                var tracked = new HashSet<string>(targets.ConvertAll(t => t.Family),
                                                 StringComparer.OrdinalIgnoreCase);
                await DownloadManyAsync(root, catalog!, AllTargets(catalog!, targets),
                                        result, tracked).ConfigureAwait(true);
                return result;
            }
            if (confirmed != ContentDialogResult.Primary)
            {
                // Cancelling or closing the dialog marks every target as declined; nothing is
                // fetched.
                foreach (var t in targets) result.Declined.Add(t.Family);
                return result;
            }

            // On the plain download path no tracked set is passed, so every target is recorded in
            // the result.
            await DownloadManyAsync(root, catalog!, targets, result).ConfigureAwait(true);
        }
        catch (Exception e)
        {
            // An exception ends the work early, but the partial result gathered so far is still
            // returned.
            System.Diagnostics.Trace.WriteLine($"[font] 書体をまとめて取得するところで例外: {e}");
        }
        return result;
    }

    /// <summary>
    /// 要求された書体に、まだ入っていない配布中の書体を足して返す。
    /// 既に並んでいるエントリは足さない (同じものを二度落とさない)。
    /// </summary>
    private static List<(string Family, FontCatalog.Entry Entry)> AllTargets(
        FontCatalog catalog, List<(string Family, FontCatalog.Entry Entry)> requested)
    {
        // The requested targets are copied first, keeping their order, so they download before the
        // extra fonts. Duplicates are detected by Id, not by family name.
        var result = new List<(string Family, FontCatalog.Entry Entry)>(requested);
        foreach (FontCatalog.Entry e in MissingEntries(catalog))
        {
            if (!result.Exists(t => t.Entry.Id == e.Id)) result.Add((e.Family, e));
        }
        return result;
    }

    /// <summary>まだ入っていない配布中のフォント。</summary>
    private static List<FontCatalog.Entry> MissingEntries(FontCatalog catalog)
    {
        // Only the installed revision is checked, so an entry whose older revision is installed
        // counts as missing and gets fetched again.
        return catalog.Fonts.FindAll(f => !FontLibrary.IsInstalled(f.Id, f.Revision));
    }

    /// <summary>
    /// 要求分のほかにも入っていない書体がある時だけ、「全部ダウンロード」の説明を
    /// パネルに足してボタンの文言を返す。ほかに無ければ何も足さず null を返す。
    /// </summary>
    private static string? AddDownloadAllNote(StackPanel panel, FontCatalog catalog,
                                              IReadOnlyList<FontCatalog.Entry> requested)
    {
        // Requested entries are merged into the missing list even if already installed. As a
        // result, the count exceeds requested.Count only when some other font is missing. Example:
        // 2 requested and 5 missing in total gives a note about 5 fonts.
        var missing = MissingEntries(catalog);
        foreach (FontCatalog.Entry e in requested)
        {
            if (!missing.Exists(f => f.Id == e.Id)) missing.Add(e);
        }
        if (missing.Count <= requested.Count) return null;

        long bytes = 0;
        // Negative sizes add zero, and the total is shown in whole MB.
        foreach (FontCatalog.Entry e in missing) bytes += Math.Max(0, e.TotalBytes);
        panel.Children.Add(new TextBlock
        {
            Text = $"「全部ダウンロードする」を押すと、サポートしているフォントのうち、まだ入っていない {missing.Count} 種類 (約 {bytes / 1048576.0:F0} MB) を" +
                   "まとめてダウンロードします。ほかのフォントを使うときにも聞かれなくなります。",
            TextWrapping = TextWrapping.Wrap,
            Style = Application.Current.Resources["CaptionTextBlockStyle"] as Style
        });
        return "全部ダウンロードする";
    }

    private static async Task<ContentDialogResult> ConfirmManyAsync(XamlRoot root, FontCatalog catalog,
                                                                   List<FontCatalog.Entry> entries,
                                                                   List<string> notDistributed,
                                                                   string title, string question)
    {
        // Resolved once and reused; the as-cast leaves the style null if the resource is not
        // found.
        var style = Application.Current.Resources["CaptionTextBlockStyle"] as Style;
        var panel = new StackPanel { Spacing = 10, MaxWidth = 460 };
        panel.Children.Add(new TextBlock { Text = question, TextWrapping = TextWrapping.Wrap });

        var lines = new StackPanel { Spacing = 8 };
        long total = 0;
        foreach (FontCatalog.Entry entry in entries)
        {
            total += Math.Max(0, entry.TotalBytes);
            lines.Children.Add(new TextBlock
            {
                Text = Display(entry), TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold
            });
            string detail = $"サイズ: {entry.SizeText}　/　{entry.License}\n{entry.Copyright}";
            if (entry.Note.Length > 0) detail = entry.Note + "\n" + detail;
            lines.Children.Add(new TextBlock
            {
                Text = detail, TextWrapping = TextWrapping.Wrap, Style = style,
                Margin = new Thickness(12, -6, 0, 0)
            });
        }
        panel.Children.Add(new ScrollViewer { Content = lines, MaxHeight = 240, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        // The total line is always added, but it is collapsed and empty when only one entry is
        // listed.
        panel.Children.Add(new TextBlock
        {
            Text = entries.Count > 1 ? $"合計 約 {total / 1048576.0:F1} MB" : "",
            Visibility = entries.Count > 1 ? Visibility.Visible : Visibility.Collapsed,
            Style = style
        });

        if (notDistributed.Count > 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "配布情報が見つからないため取得できない書体: " + string.Join("、", notDistributed),
                TextWrapping = TextWrapping.Wrap, Style = style
            });
        }

        string why = "・AppSetting.xmlと同じユーザーデータ領域へ保存します\n" +
                     "・Windowsにはインストールしません (他のソフトのフォント一覧には出ません)\n" +
                     (FontLibrary.CanUseForXaml ? "・World にも通常のUIにもすぐ反映されます (再起動は要りません)\n"
                                                : "・アプリのフォルダへ書けないため、Worldの表示にのみ使えます\n") +
                     "・途中で中止できます\n" +
                     "・設定画面からいつでも削除できます";
        panel.Children.Add(new Microsoft.UI.Xaml.Controls.Border
        {
            Padding = new Thickness(12), CornerRadius = new CornerRadius(4),
            Background = ThemeBrushes.Follow("CardBackgroundFillColorDefaultBrush"),
            Child = new TextBlock { TextWrapping = TextWrapping.Wrap, Text = why }
        });
        string? extra = AddDownloadAllNote(panel, catalog, entries);
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = title,
            Content = panel,
            PrimaryButtonText = "ダウンロード",
            SecondaryButtonText = extra,
            CloseButtonText = "今はしない",
            DefaultButton = ContentDialogButton.Primary
        };
        return await DialogHost.ShowAsync(dialog).ConfigureAwait(true);
    }

    /// <summary>
    /// 順に取得する。進捗は全体に対する割合で出し、失敗しても次の書体へ進む。
    /// 中止した後の書体は拒否として数える。結果は <see cref="BatchResult"/> に入れる
    /// (<paramref name="tracked"/> を渡した時はその書体だけ)。
    /// </summary>
    private static async Task DownloadManyAsync(XamlRoot root, FontCatalog catalog,
                                               List<(string Family, FontCatalog.Entry Entry)> targets,
                                               BatchResult result,
                                               HashSet<string>? tracked = null)
    {
        long totalBytes = 0;
        // Records a family only if no tracked set was given or the set contains it, using that
        // set's own comparer.
        void Add(List<string> list, string family)
        {
            if (tracked == null || tracked.Contains(family)) list.Add(family);
        }
        // The whole-batch byte total is the denominator for the progress bar; negative sizes count
        // as zero.
        foreach ((string _, FontCatalog.Entry e) in targets) totalBytes += Math.Max(0, e.TotalBytes);

        using var cts = new CancellationTokenSource();
        ProgressBar? bar = null;
        TextBlock? status = null;
        DialogHost.PendingDialog? pending = null;
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = "書体をダウンロード中",
            Content = new StackPanel
            {
                Spacing = 4,
                Children =
                {
                    (bar = new ProgressBar { Minimum = 0, Maximum = 100, Value = 0, Width = 320 }),
                    (status = new TextBlock { Margin = new Thickness(0, 8, 0, 0) })
                }
            },
            CloseButtonText = "中止"
        };
        dialog.CloseButtonClick += (_, __) => cts.Cancel();
        pending = DialogHost.Show(dialog);

        var errors = new List<string>();
        int added = 0, failed = 0, declined = 0;
        // The running sum of the declared sizes of entries already processed.
        long before = 0;
        try
        {
            for (int i = 0; i < targets.Count; i++)
            {
                (string family, FontCatalog.Entry entry) = targets[i];
                // Once cancelled, every remaining target is counted as declined without starting
                // its download.
                if (cts.IsCancellationRequested)
                {
                    Add(result.Declined, family);
                    declined++;
                    continue;
                }

                // Copied per iteration because a progress callback may run after before has
                // advanced. Example: with sizes of 10 and 30 MB, the second font at 15 MB done
                // shows (10+15)/40 = 62.5%.
                long baseBytes = before;
                status!.Text = $"{i + 1} / {targets.Count}　{Display(entry)}";
                var progress = new Progress<(long Done, long Total)>(p =>
                {
                    // With a total of zero the bar stays at 0 rather than dividing by zero.
                    bar!.Value = totalBytes > 0
                        ? Math.Clamp((baseBytes + p.Done) * 100.0 / totalBytes, 0, 100)
                        : 0;
                });

                FontDownloader.Result r;
                try
                {
                    r = await FontDownloader.DownloadAsync(catalog, entry, progress, cts.Token).ConfigureAwait(true);
                }
                catch (Exception ex) { r = new FontDownloader.Result { Error = ex.Message }; }

                if (r.Ok && AppFonts.IsAvailable(entry.Family))
                {
                    Add(result.Available, family);
                    added++;
                }
                else if (cts.IsCancellationRequested)
                {
                    Add(result.Declined, family);
                    declined++;
                }
                else
                {
                    Add(result.Failed, family);
                    failed++;
                    errors.Add($"{Display(entry)}: {(r.Error.Length > 0 ? r.Error : "保存されたフォントファイルを読み取れませんでした")}");
                }

                // The declared size is added even when the download failed, so the next font's
                // share of the bar starts from the right point.
                before += Math.Max(0, entry.TotalBytes);
            }
        }
        finally { pending.Close(); }

        string done;
        // The short message is used only when every target was added.
        if (failed == 0 && declined == 0 && added == targets.Count)
            done = $"{added} 種の書体をこのアプリ専用に保存しました。\n\nWindowsにはインストールしていません。すぐに使えます。";
        else
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(added > 0 ? $"{added} 種の書体をこのアプリ専用に保存しました (Windowsにはインストールしていません)。"
                                : "書体を追加できませんでした。");
            // Shown whenever the user cancelled, whether or not anything was added.
            if (cts.IsCancellationRequested) sb.Append("\n\n途中で中止しました。");
            if (errors.Count > 0)
            {
                sb.Append("\n\n取得できなかった書体 (その行はアイテムの書体で描きます):");
                foreach (string er in errors) sb.Append("\n・").Append(er);
            }
            done = sb.ToString();
        }
        // The title depends only on whether at least one font was added.
        await ShowMessageAsync(root, added > 0 ? "フォントを追加しました" : "フォントを追加できませんでした",
                              done).ConfigureAwait(true);
    }

    /// <summary>
    /// Returns the show task itself, so callers that await it continue only after the user presses
    /// OK.
    /// </summary>
    private static Task ShowMessageAsync(XamlRoot root, string title, string message)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = title,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, MaxWidth = 420 },
            CloseButtonText = "OK"
        };
        return DialogHost.ShowAsync(dialog);
    }

    /// <summary>
    /// Example: DisplayName "A" with Family "B" gives "A (B)". An empty DisplayName, or one equal
    /// to the family name, gives just the family.
    /// </summary>
    private static string Display(FontCatalog.Entry entry)
        => entry.DisplayName.Length > 0 && entry.DisplayName != entry.Family
            ? entry.DisplayName + " (" + entry.Family + ")"
            : entry.Family;
}
