using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;

namespace PribeZa;

/// <summary>
/// Opens the Google sign-in page for YouTube in a WebView2. Once the browser reaches
/// www.youtube.com, the youtube.com cookies are handed to <see cref="YouTubeLogin"/>
/// and the account name is looked up.
/// </summary>
internal sealed class YouTubeLoginWindow : Window
{
    private const string SignInUrl =
        "https://accounts.google.com/ServiceLogin?service=youtube&uilel=3&passive=true" +
        "&hl=ja&continue=https%3A%2F%2Fwww.youtube.com%2Fsignin%3Faction_handle_signin%3Dtrue" +
        "%26app%3Ddesktop%26hl%3Dja%26next%3D%252F";

    private readonly WebView2 web;
    private readonly TextBlock status;
    /// <summary>Set once cookies have been stored, so that later navigations don't look up the account again.</summary>
    private bool captured;
    private bool closed;

    public YouTubeLoginWindow()
    {
        Title = "YouTube にログイン";

        status = UiStyles.Apply(new TextBlock
        {
            Text = "Google のアカウントで YouTube にログインしてください。済んだら「閉じる」で閉じます。",
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        }, TextRole.Caption);

        var close = new Button { Content = "閉じる" };
        close.Click += delegate { Close(); };

        var bar = new Grid { Padding = new Thickness(12, 8, 12, 8), ColumnSpacing = 8 };
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.Children.Add(status);
        bar.Children.Add(close);
        Grid.SetColumn(close, 1);

        web = new WebView2();
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(bar);
        root.Children.Add(web);
        Grid.SetRow(web, 1);
        Content = root;

        WindowDpi.ResizeDips(Microsoft.UI.Windowing.AppWindow.GetFromWindowId(
            Microsoft.UI.Win32Interop.GetWindowIdFromWindow(WinRT.Interop.WindowNative.GetWindowHandle(this))), 520, 760);

        WindowGroup.Register(this);
        WindowEventHooks.AddClosed(this, () =>
        {
            closed = true;
            // Exceptions from closing the view are only logged so they don't escape the Closed
            // handler.
            try { web.Close(); }
            catch (Exception ex) { AppLog.Info("World", $"[YouTube] login view close: {ex.GetType().Name}"); }
        });

        _ = StartAsync();
    }

    private async Task StartAsync()
    {
        try
        {
            var options = new CoreWebView2EnvironmentOptions { Language = "ja-JP" };
            var env = await CoreWebView2Environment.CreateWithOptionsAsync(
                "", YouTubeLogin.WebViewFolder, options);
            // The window can be closed while the environment is still being created; touching the
            // view after the Closed handler has called web.Close() would fail, so each await is
            // followed by this check.
            if (closed) return;

            await web.EnsureCoreWebView2Async(env);
            if (closed) return;

            var core = web.CoreWebView2!;
            // Start from a signed-out state.
            core.CookieManager.DeleteAllCookies();
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = true;

            // Links that would open a new window are opened in this view instead (https only).
            core.NewWindowRequested += delegate(CoreWebView2 _, CoreWebView2NewWindowRequestedEventArgs e)
            {
                // Handled is set for every request, so no separate window is ever opened;
                // non-https targets are dropped.
                e.Handled = true;
                if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var u) && u.Scheme == "https")
                    core.Navigate(e.Uri);
            };
            // NavigationCompleted fires for every page, including redirects during sign-in, so
            // TryCaptureAsync filters by host itself and may run many times; cookies are stored
            // again on each youtube.com page so the stored set stays current.
            core.NavigationCompleted += delegate { _ = TryCaptureAsync(); };

            core.Navigate(SignInUrl);
        }
        catch (Exception ex)
        {
            AppLog.Warn("World", "[YouTube] ログインの窓を開けません", ex);
            status.Text = $"ログインの画面を開けません: {ex.Message}";
        }
    }

    /// <summary>
    /// When the view is on www.youtube.com, reads the youtube.com cookies and stores them.
    /// On the first successful capture, the account name is looked up as well.
    /// </summary>
    private async Task TryCaptureAsync()
    {
        if (closed || web.CoreWebView2 == null) return;
        if (!Uri.TryCreate(web.CoreWebView2.Source, UriKind.Absolute, out var uri) ||
            !uri.Host.Equals("www.youtube.com", StringComparison.OrdinalIgnoreCase)) return;

        try
        {
            var cookies = await web.CoreWebView2!.CookieManager
                .GetCookiesAsync("https://www.youtube.com");

            // Keep only cookies of youtube.com and its subdomains.
            var youtube = new List<KeyValuePair<string, string>>(cookies.Count);
            foreach (var c in cookies)
            {
                // Cookie domains may carry a leading dot; trimming it lets ".youtube.com" match
                // the exact-domain test as well.
                string d = c.Domain.TrimStart('.');
                // EndsWith with the dot prevents a domain such as "notyoutube.com" from matching.
                if (d.Equals("youtube.com", StringComparison.OrdinalIgnoreCase) ||
                    d.EndsWith(".youtube.com", StringComparison.OrdinalIgnoreCase))
                    youtube.Add(new KeyValuePair<string, string>(c.Name, c.Value));
            }

            // SetCookies may reject the set, for example when none survived the filter; stopping
            // here leaves captured false so a later navigation can try again.
            if (closed || !YouTubeLogin.Instance.SetCookies(youtube, null)) return;

            // The account is looked up only once.
            if (captured) return;
            // Set before the lookup awaits, so overlapping completions can't start a second
            // lookup.
            captured = true;

            AppLog.Info("World", $"[YouTube] ログインしました (Cookie {youtube.Count} 個)");
            status.Text = "ログインしました。アカウントを確かめています…";

            // Look up the account name in the background, giving up after 15 seconds.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            // Run on the thread pool so the lookup's work doesn't hold the UI thread; the
            // 15-second token bounds how long the status stays on the checking message.
            string name = await Task.Run(
                () => YouTubeLiveHub.Instance.ReadAccountNameAsync(cts.Token));
            // An empty name means the lookup found nothing, and the stored account name is left
            // unchanged.
            if (name.Length > 0) YouTubeLogin.Instance.SetAccountName(name);
            // The account name is stored even if the window closed meanwhile; only the status
            // update needs the window open.
            if (closed) return;

            status.Text = (name.Length > 0 ? $"「{name}」でログインしました。" : "ログインしました。")
                        + "チャンネルの選択の画面が出たら選んでから、「閉じる」で閉じてください。";
        }
        catch (Exception ex)
        {
            AppLog.Warn("World", $"[YouTube] ログインを読み取れません ({ex.GetType().Name})");
            if (!closed)
                status.Text = "ログインを読み取れませんでした。もう一度お試しください。";
        }
    }
}
