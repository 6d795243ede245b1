/*
 * Builds a credits window that lists license information. Buttons for two bundled notice files
 * appear only when those files exist in the app folder, and cards are generated at construction
 * for downloaded fonts and for licensed world assets from a cached catalog. Card styles and
 * brushes are looked up in the title bar's inner element first and then app-wide. Every open
 * action hands a path to the shell so the file type's default app shows it, and any failure is
 * silently ignored.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace PribeZa
{
    // NOTICES の閲覧窓。既定アプリ（.txt に関連付けられたメモ帳等）で開く。
    public sealed partial class LSSS_Credits : Window
    {
        public LSSS_Credits()
        {
            // This must run first, because the buttons and host panels used below come from the
            // XAML.
            InitializeComponent();
            Title = "クレジット";
            AppSetting.Instance.uiSetting.creditsWindow.AttachTo(this, 560, 680, false);
            WindowGroup.Register(this);
            // 同梱されているファイルだけリンクを出す（NOTICES を消しても壊れないように）。
            ThirdPartyNoticesButton.Visibility = File.Exists(ThirdPartyNoticesPath) ? Visibility.Visible : Visibility.Collapsed;
            LineSeedLicenseButton.Visibility = File.Exists(LineSeedLicensePath) ? Visibility.Visible : Visibility.Collapsed;
            BuildDownloadedFontCards();
            BuildWorldAssetCards();
        }

        // リソースはタイトルバーの内側の要素から先に探し、無ければアプリ全体へ落とす。
        private object? FindResource(string key)
        {
            // Keys are looked up in the inner element first, then in the application. If neither
            // has the key, the result is null, so the caller's cast leaves that Style or Brush
            // unset.
            if (WindowTitleBar.InnerOf(this) is FrameworkElement inner
                && inner.Resources.TryGetValue(key, out var fromInner)) return fromInner;
            return Application.Current.Resources.TryGetValue(key, out var v) ? v : null;
        }

        private Border CreateCard(UIElement child)
        {
            return new Border
            {
                Style = FindResource("CreditCardStyle") as Style,
                Child = child
            };
        }

        // キャッシュ済みのワールド素材カタログから、ライセンス付きの素材を並べる。
        private void BuildWorldAssetCards()
        {
            List<WorldAssetCatalog.Entry> assets;
            // Any exception while loading or filtering the catalog ends the method before anything
            // is added, so the window still opens, just without this section. A null catalog
            // becomes an empty list.
            try
            {
                var catalog = WorldAssetCatalog.LoadCachedOnly();
                // Only entries with a non-blank License are kept. They are sorted by Id with
                // ordinal comparison, so "B" comes before "a".
                assets = catalog?.Assets.Where(x => !string.IsNullOrWhiteSpace(x.License)).OrderBy(x => x.Id, StringComparer.Ordinal).ToList()
                         ?? new List<WorldAssetCatalog.Entry>();
            }
            catch (Exception) { return; }

            // The heading is added only when at least one asset qualifies.
            if (assets.Count == 0) return;

            WorldAssetsHost.Children.Add(new TextBlock
            {
                Text = "ワールドの素材 (画像・効果音)",
                Style = FindResource("BodyStrongTextBlockStyle") as Style,
                Margin = new Thickness(0, 8, 0, 0)
            });

            foreach (var entry in assets)
            {
                var panel = new StackPanel();
                panel.Children.Add(new TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(entry.Note) ? entry.Id : entry.Id + " — " + entry.Note,
                    FontWeight = FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap
                });
                panel.Children.Add(new TextBlock
                {
                    Text = "License: " + entry.License,
                    Foreground = FindResource("TextFillColorSecondaryBrush") as Microsoft.UI.Xaml.Media.Brush,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 2, 0, 0)
                });
                // Credit is shown only as a link, and only when it parses as an absolute http or
                // https URI. Otherwise no credit line appears for that entry.
                if (Uri.TryCreate(entry.Credit, UriKind.Absolute, out var uri) && (uri.Scheme == "http" || uri.Scheme == "https"))
                    panel.Children.Add(new HyperlinkButton { Content = entry.Credit, NavigateUri = uri, Padding = new Thickness(0) });
                WorldAssetsHost.Children.Add(CreateCard(panel));
            }
        }

        // ダウンロードして追加したフォントのライセンスを並べる。
        private void BuildDownloadedFontCards()
        {
            var fonts = FontLibrary.All();
            // With no fonts, no heading is added either.
            if (fonts.Count == 0) return;

            DownloadedFontsHost.Children.Add(new TextBlock
            {
                Text = "ダウンロードして追加したフォント",
                Style = FindResource("BodyStrongTextBlockStyle") as Style,
                Margin = new Thickness(0, 8, 0, 0)
            });
            foreach (var font in fonts)
            {
                var panel = new StackPanel();
                panel.Children.Add(new TextBlock
                {
                    Text = font.DisplayName + " (" + font.Family + ")",
                    FontWeight = FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap
                });
                panel.Children.Add(new TextBlock
                {
                    Text = font.Copyright + "  /  License: " + font.License,
                    Foreground = FindResource("TextFillColorSecondaryBrush") as Microsoft.UI.Xaml.Media.Brush,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 2, 0, 0)
                });
                var path = FontLibrary.LicensePath(font);
                // An empty path means there is no license file to open, so the card has no link.
                if (path.Length > 0)
                {
                    var link = new HyperlinkButton { Content = "ライセンス全文を開く", Padding = new Thickness(0) };
                    // The lambda captures this iteration's path. A missing file or an unassociated
                    // file type just does nothing on click.
                    link.Click += (_, _) => { try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); } catch (Exception) { } };
                    panel.Children.Add(link);
                }
                DownloadedFontsHost.Children.Add(CreateCard(panel));
            }
        }

        // 実行フォルダの NOTICES を既定アプリで開く。
        private static string ThirdPartyNoticesPath => Path.Combine(AppContext.BaseDirectory, "THIRD-PARTY-NOTICES.txt");
        private static string LineSeedLicensePath => Path.Combine(AppContext.BaseDirectory, "LINESeedJP-OFL.txt");

        private void OnOpenThirdPartyNotices(object sender, RoutedEventArgs e)
        {
            // UseShellExecute is what lets a .txt path open in its associated app instead of being
            // started as a program. If the file is gone or has no handler, the exception is
            // ignored.
            try { Process.Start(new ProcessStartInfo(ThirdPartyNoticesPath) { UseShellExecute = true }); } catch (Exception) { }
        }

        private void OnOpenLineSeedLicense(object sender, RoutedEventArgs e)
        {
            try { Process.Start(new ProcessStartInfo(LineSeedLicensePath) { UseShellExecute = true }); } catch (Exception) { }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
    }
}
