/*
 * The main window restores its saved size and position, replaces the system title bar with its
 * own, opens the setup wizard or the login page depending on the settings, and runs an ordered
 * shutdown when it closes. Pages use its public members to put a menu into the title bar, ask how
 * much width that menu may take or how far the bar overflows, drive the root frame and listen for
 * pointer and Alt events from the title bar. The window title is a fixed base title plus a
 * swappable prefix. The close handler leaves the room, finishes recordings, waits on several
 * subsystems with time limits and flushes settings and telemetry before calling AppExit.Finish.
 */
using PribeZa.NativeBridge;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.Win32.SafeHandles;
using Microsoft.Windows.ApplicationModel.WindowsAppRuntime;
using MessagePack;
using MessagePack.Resolvers;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Storage;
using Windows.UI.Popups;
using WinRT.Interop;
using CsWebView = Microsoft.Web.WebView2.Core;
// To learn more about WinUI, the WinUI project structure,
// and more about our project templates, see: http://aka.ms/winui-project-info.

namespace PribeZa
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Assigned in the constructor from the native window handle. SetUpTitleBar, the icon step
        /// and the resize helper all read it, so they must run after that assignment.
        /// </summary>
        readonly AppWindow appWindow;
        /// <summary>
        /// Built once in the constructor. SetTitlePrefix and RestoreBaseTitle combine it with
        /// titlePrefix and never change it.
        /// </summary>
        string baseTitle = "";
        string titlePrefix = "";
        UIElement? titleBarMenu;   // 現在のページが挙げたメニュー (nav + メンバー)
        /// <summary>
        /// Token returned when the current menu's Visibility callback is registered. Zero means
        /// nothing is registered, and SetTitleBarMenu needs it to unregister the callback from the
        /// old menu.
        /// </summary>
        long menuVisibilityToken;

        // テスト用: 窓サイズを固定して写像を比較できるようにする。UIAutomation 専用なので手動操作経路には一切効かない
        internal void ResizeForAutomatedTest(int width, int height)
        {
            // Both sizes are clamped before resizing. For example, 300 x 5000 becomes 640 x 2160.
            width = Math.Clamp(width, 640, 3840);
            height = Math.Clamp(height, 480, 2160);
            appWindow.Resize(new Windows.Graphics.SizeInt32(width, height));
        }

        // カスタムタイトルバー上のポインタの出入りと Alt の押下をページへ知らせる
        public event EventHandler? TitleBarPointerEntered;
        public event EventHandler? TitleBarPointerExited;
        public event EventHandler? TitleBarAltPressed;

        // ウィンドウ タイトルの先頭へ付ける印。同じ印なら何もしない
        public void SetTitlePrefix(string prefix)
        {
            // Example: with the base "A", SetTitlePrefix("● ") sets the title to "● A". A second
            // call with "● " returns here without touching Title.
            if (titlePrefix == prefix) { return; }
            titlePrefix = prefix;
            Title = prefix + baseTitle;
        }

        // 既定のタイトルへ戻す
        public void RestoreBaseTitle()
        {
            // An empty prefix means Title already equals baseTitle, so there is nothing to
            // restore.
            if (titlePrefix.Length == 0) { return; }
            titlePrefix = "";
            Title = baseTitle;
        }
        public MainWindow()
        {
            StartupTrace.Write("MainWindow.ctor enter");
            InitializeComponent();
            StartupTrace.Write("MainWindow InitializeComponent done");
            // A test instance shows its display name, or the fallback when that name is null. Both
            // forms end with the version from LSSS_Login.GetAppVersion.
            baseTitle = StartupOptions.IsTestInstance
                ? $"[TEST] {StartupOptions.DisplayName ?? "テスト"} - SyncueSong ver.{LSSS_Login.GetAppVersion()}"
                : $"SyncueSong - 超低遅延音楽セッションアプリ - ver.{LSSS_Login.GetAppVersion()}";
            Title = baseTitle;
            StartupTrace.Write("MainWindow title set");

            // 窓の大きさ／位置を前回と同じに戻す（閉じる時の保存はしない）
            AppSetting.Instance.uiSetting.mainWindow.AttachTo(this, 860, 940, saveOnClose: false);
            StartupTrace.Write("MainWindow placement attached");

            // 窓が非アクティブになったら、押しっぱなしの補助音をすべて離す
            WindowEventHooks.AddActivated(this, (_, e) =>
            {
                // Only the Deactivated state releases held aux sounds. No hold survives after the
                // window loses activation.
                if (e.WindowActivationState == WindowActivationState.Deactivated)
                {
                    AuxSoundEngine.ReleaseAllHolds();
                }
            });

            // The path is HWND, then WindowId, then AppWindow. This gives the AppWindow that
            // SetUpTitleBar, the icon and Resize need.
            WindowId windowId = Win32Interop.GetWindowIdFromWindow(WindowNative.GetWindowHandle(this));
            appWindow = AppWindow.GetFromWindowId(windowId);
            SetUpTitleBar();

            //メインWindowのApicon設定
            try
            {
                // The icon is looked up under Resource next to the executable. A missing file is
                // skipped without a message, and an exception is only written to debug output.
                string appIcoPath = Path.Combine(AppContext.BaseDirectory, "Resource", "SyncueSongIcon.ico");
                if (File.Exists(appIcoPath))
                {
                    appWindow.SetIcon(appIcoPath);
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"AppIcon設定エラー: {ex.Message}");
            }
            StartupTrace.Write("MainWindow icon step done");
            // A failed navigation goes to the crash report with the target type's full name, or
            // "?" when there is none.
            RootFrame.NavigationFailed += (_, e) =>
                CrashReport.Write("Frame.NavigationFailed", e.Exception, $"target={e.SourcePageType?.FullName ?? "?"}");
            // Each completed navigation, including the first one below, is recorded as a page
            // view.
            RootFrame.Navigated += (_, e) => Telemetry.PageView(e.SourcePageType);

            AppSetting setting = AppSetting.Instance;
            StartupTrace.Write("MainWindow setting loaded");
            // The first page depends on NeedsSetupWizard: true opens LSSS_Wizard and false opens
            // LSSS_Login.
            bool firstRun = setting.NeedsSetupWizard;
            StartupTrace.Write(firstRun ? "MainWindow navigate Wizard begin" : "MainWindow navigate Login begin");
            RootFrame.Navigate(firstRun ? typeof(LSSS_Wizard) : typeof(LSSS_Login));
            StartupTrace.Write(firstRun ? "MainWindow navigate Wizard done" : "MainWindow navigate Login done");
            // Runs after the first navigation, so any recovery notice appears over the first page.
            SettingsRecoveryNotice.ShowIfNeeded();

            // Each shutdown step has its own try/catch, so a failing step does not skip the steps
            // after it. The steps run in order on the closing thread.
            WindowEventHooks.AddClosed(this, (_, _) =>
            {
                StartupTrace.Write("Closed: begin");
                // ルーム画面にいれば退室してから終了する
                if (RootFrame.Content is LSSS_Room room)
                {
                    // Leaving uses the reason "app_close". Any exception is swallowed so that
                    // shutdown continues.
                    try { room.LeaveAndNavigateToLogin(false, "app_close"); }
                    catch (Exception) { }
                }

                // 録音中なら止めてエンコードへ回し、エンコードの完了を待つ
                try
                {
                    PlaybackRecorder playback = PlaybackRecorder.Instance;
                    if (playback.IsRecording)
                    {
                        // The path is read before the recorders stop, and that same path is passed
                        // to the encoder queue.
                        string filePath = playback.CurrentFilePath;
                        MultiTrackRecorder.Instance.Stop();
                        playback.Stop();
                        RecordingEncoder.Instance.EnqueueFromSettings(filePath);
                    }
                    // This wait runs whether or not a recording was stopped above. It covers every
                    // queued encode for up to 60 seconds.
                    RecordingEncoder.Instance.WaitForAll(TimeSpan.FromSeconds(60));
                }
                catch (Exception) { }

                StartupTrace.Write("Closed: before CloseAll");
                // Closes the other windows in the group before waiting on the world save and the
                // audio subsystems.
                try { WindowGroup.CloseAll(); }
                catch (Exception) { }

                StartupTrace.Write("Closed: before WaitForFinalWorldSave");
                try { WorldController.Instance.WaitForFinalWorldSave(TimeSpan.FromSeconds(5)); }
                catch (Exception) { }

                StartupTrace.Write("Closed: before WaitForNativeAsioBroadcastRelease");
                try
                {
                    // A false result means the 5-second wait ran out. It is only logged as a
                    // warning.
                    if (!AudioEngine.Instance.WaitForNativeAsioBroadcastRelease(TimeSpan.FromSeconds(5)))
                    {
                        AppLog.Warn("Audio", "終了時: 配信用 ASIO の解放が 5 秒で終わりませんでした");
                    }
                }
                catch (Exception ex) { AppLog.Warn("Audio", "終了時の配信用 ASIO の解放待ちに失敗", ex); }

                // With no session manager or no client, the null-conditional chain skips the wait.
                try { SessionManager.InstanceOrNull?.Client?.WaitLeaveConfirmed(900); }
                catch (Exception ex) { AppLog.Warn("RabbitHole", "終了時の退室の確認待ちに失敗", ex); }

                try { AppSetting.FlushPendingSave(); }
                catch (Exception ex) { AppLog.Warn("AppSetting", "flush on close failed", ex); }

                StartupTrace.Write("Closed: before Telemetry.FlushOnClose");
                // Not wrapped in try/catch. It gets up to 1.5 seconds and runs just before
                // AppExit.Finish.
                Telemetry.FlushOnClose(TimeSpan.FromSeconds(1.5));
                StartupTrace.Write("Closed: before Exit");
                AppExit.Finish("main_window_closed");
            });

            StartupTrace.Write("MainWindow.ctor exit");
        }

        /// <summary>
        /// タイトルバーを自前化する。ドラッグ領域を設定し、右端のキャプションボタンの背景を透過にする。
        /// </summary>
        private void SetUpTitleBar()
        {
            // Any exception during setup is only written to debug output, and the constructor
            // continues with the icon step.
            try
            {
                // Extending content into the title bar and naming TitleBarDragArea makes only that
                // element drag the window.
                ExtendsContentIntoTitleBar = true;
                SetTitleBar(TitleBarDragArea);
                // Transparent caption button backgrounds, active and inactive, let the custom
                // bar's background show behind the system buttons.
                appWindow.TitleBar.ButtonBackgroundColor = Colors.Transparent;
                appWindow.TitleBar.ButtonInactiveBackgroundColor = Colors.Transparent;
                TitleBarPinHost.Content = WindowTitleBar.CreatePinButton(this);
                TitleBarTitleText.Text = "SyncueSong - 超低遅延音楽セッションアプリ";
                if (StartupOptions.IsTestInstance)
                {
                    TitleBarTestText.Text = $"[TEST] {StartupOptions.DisplayName ?? "テスト"}";
                    TitleBarTestText.Visibility = Visibility.Visible;
                }
                // The right inset is applied on Loaded and again on every SizeChanged. This keeps
                // the padding in step with the caption buttons.
                AppTitleBar.Loaded += (_, _) => ApplyTitleBarInset();
                AppTitleBar.SizeChanged += (_, _) =>
                {
                    ApplyTitleBarInset();
                };

                AppTitleBar.PointerEntered += (_, _) => TitleBarPointerEntered?.Invoke(this, EventArgs.Empty);
                AppTitleBar.PointerExited += (_, _) => TitleBarPointerExited?.Invoke(this, EventArgs.Empty);
                // Alt の押下は処理済みのイベントでも拾ってページへ知らせる
                WindowRoot.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler((_, e) =>
                {
                    // VirtualKey.Menu is the Alt key. Because the handler is registered with
                    // handledEventsToo, Alt still reaches pages when a control has already handled
                    // the key.
                    if (e.Key == Windows.System.VirtualKey.Menu)
                    {
                        TitleBarAltPressed?.Invoke(this, EventArgs.Empty);
                    }
                }), handledEventsToo: true);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"SetUpTitleBar失敗: {ex.Message}");
            }
        }

        /// <summary>テーマの取得元。現在のページ、無ければウィンドウのルート</summary>
        internal FrameworkElement ThemeSource => RootFrame.Content as FrameworkElement ?? WindowRoot;

        /// <summary>
        /// RightInset is in physical pixels and Padding is in view pixels, so the inset is divided
        /// by the rasterization scale. Example: an inset of 276 at scale 1.5 gives a right padding
        /// of 184. A missing XamlRoot or a non-positive scale falls back to 1.0.
        /// </summary>
        private void ApplyTitleBarInset()
        {
            try
            {
                double scale = AppTitleBar.XamlRoot?.RasterizationScale ?? 1.0;
                if (scale <= 0) { scale = 1.0; }
                // 右端のキャプションボタンの幅だけ右を空ける
                AppTitleBar.Padding = new Thickness(
                    0,
                    0,
                    appWindow.TitleBar.RightInset / scale,
                    0);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"ApplyTitleBarInset失敗: {ex.Message}");
            }
        }

        /// <summary>
        /// 現在のページのメニューをタイトルバーへ差し込む。
        /// メニューが見えている間はタイトル文字を隠す。
        /// </summary>
        public void SetTitleBarMenu(UIElement? menu)
        {
            // The callback is removed from the previous menu first, so that menu's Visibility
            // changes no longer hide or show the title text. Passing null clears the host and
            // shows the title.
            if (titleBarMenu != null && menuVisibilityToken != 0)
            {
                titleBarMenu.UnregisterPropertyChangedCallback(UIElement.VisibilityProperty, menuVisibilityToken);
            }
            titleBarMenu = menu;
            menuVisibilityToken = 0;
            TitleBarMenuHost.Content = menu;

            if (menu != null)
            {
                menuVisibilityToken = menu.RegisterPropertyChangedCallback(
                    UIElement.VisibilityProperty,
                    (_, _) => UpdateTitleBarTitleVisibility());
            }
            UpdateTitleBarTitleVisibility();
        }

        private void UpdateTitleBarTitleVisibility()
        {
            // The title text is hidden only while a menu exists and is Visible. Collapsing the
            // menu brings the title back through the registered callback.
            bool menuVisible = titleBarMenu != null && titleBarMenu.Visibility == Visibility.Visible;
            TitleBarTitleText.Visibility = menuVisible ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// TitleBarMenuHost が使える幅(px)。右の余白と、見えている他の要素の幅を引く。
        /// </summary>
        public double TitleBarMenuBudget
        {
            // The budget starts from the right padding (the caption inset) and adds ActualWidth
            // plus the horizontal margins of every other visible element, skipping the menu host
            // and the drag area. Then it subtracts 24 and floors the result at 0. Example: bar
            // 1000, padding 184, title 300 with margins 8+8 gives 1000 - 500 - 24 = 476.
            get
            {
                double consumed = AppTitleBar.Padding.Right;
                foreach (var child in AppTitleBar.Children)
                {
                    if (child == TitleBarMenuHost || child == TitleBarDragArea)
                        continue;
                    if (child is FrameworkElement fe && fe.Visibility == Visibility.Visible)
                        consumed += fe.ActualWidth + fe.Margin.Left + fe.Margin.Right;
                }
                // 24px の余白
                return Math.Max(0, AppTitleBar.ActualWidth - consumed - 24);
            }
        }

        /// <summary>
        /// AppTitleBar のレイアウトを更新する
        /// </summary>
        public void RefreshTitleBarLayout() => AppTitleBar.UpdateLayout();

        /// <summary>
        /// タイトルバーの見えている要素の希望幅と余白の合計が、タイトルバーの幅から溢れる量(px)
        /// </summary>
        public double MeasureTitleBarOverflow()
        {
            // The layout is refreshed first so that DesiredSize is current. Unlike the budget,
            // this sums DesiredSize and includes the menu host itself. A positive result is the
            // overflow in pixels; zero or negative means the bar fits.
            RefreshTitleBarLayout();
            double needed = AppTitleBar.Padding.Right + 24;   // 24px の余白
            foreach (var child in AppTitleBar.Children)
            {
                if (child == TitleBarDragArea)
                    continue;
                if (child is FrameworkElement fe && fe.Visibility == Visibility.Visible)
                    needed += fe.DesiredSize.Width;
            }
            return needed - AppTitleBar.ActualWidth;
        }

        /// <summary>
        /// 別画面へ遷移する
        /// </summary>
        public void NavigateTo(Type pageType, object? parameter = null)
        {
            // The parameter is passed through to the page's navigation.
            RootFrame.Navigate(pageType, parameter);
        }

        /// <summary>現在表示中のページ</summary>
        public object? CurrentPage => RootFrame.Content;

        public void GoBack()
        {
            // With no back entry in the frame's history, nothing happens.
            if (RootFrame.CanGoBack)
            {
                RootFrame.GoBack();
            }
        }

    }
}
