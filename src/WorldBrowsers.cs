/*
 * Keeps a WebView2-backed host for each browser item in a world scene and drives those hosts once
 * per frame through Refresh. Refresh walks the scene's browser items and, depending on visibility,
 * the four-slot limit and the Consent value, starts, resumes and syncs, restarts, suspends or
 * closes each item's host. It records a status for each item, and Changed fires whenever that
 * status differs. Starting runs in the background: Start runs its availability checks, then
 * StartAsync awaits one environment shared by the process and starts the host under a hidden
 * off-screen parent window and a shared compositor. Dispose tears every host down and drops all
 * callbacks.
 */
using System.Runtime.InteropServices;
using Windows.System;
using Microsoft.Graphics.Canvas;
using Microsoft.Web.WebView2.Core;

namespace PribeZa;

// ワールド内ブラウザのホストの集合
internal sealed class WorldBrowsers : IWorldBrowserFrames, IDisposable
{
    /// <summary>
    /// A hidden or over-limit host is suspended only once this many milliseconds have passed since
    /// it was first seen that way, measured on the caller's nowMs clock.
    /// </summary>
    private const long SuspendAfterMs = 3000;
    // ランタイムが無い時へ毎フレーム問い合わせに行かないための待ち
    private const long UnavailableRetryMs = 10000;
    /// <summary>
    /// Once an item's restart count reaches this value, Refresh stops starting it. The count is
    /// only ever incremented, and Close does not clear it, so it lasts as long as this instance.
    /// </summary>
    private const int MaxRestarts = 3;

    /// <summary>
    /// Shared by every instance in the process, so the user data folder of the first successful
    /// caller is the one used.
    /// </summary>
    private static Task<CoreWebView2Environment>? environmentTask;
    /// <summary>
    /// Created lazily by EnsureEnvironmentAsync and then reused for every host. StartAsync relies
    /// on these already being set when it passes compositor with the null-forgiving operator.
    /// </summary>
    private static nint parentWindow;
    private static Windows.UI.Composition.Compositor? compositor;

    private readonly string userDataFolder;
    private bool disposed;
    /// <summary>
    /// A host is stored here before its own start has finished, so Close and Dispose can reach it
    /// mid-start. Only HostOf filters for IsStarted.
    /// </summary>
    private readonly Dictionary<string, WorldBrowserHost> hosts = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the nowMs at which an item was first seen hidden or over the limit. Removing the entry
    /// restarts the suspend delay.
    /// </summary>
    private readonly Dictionary<string, long> hiddenSinceMs = new(StringComparer.Ordinal);
    private readonly Dictionary<string, WorldBrowserStatus> itemStatus = new(StringComparer.Ordinal);
    /// <summary>
    /// Item ids whose StartAsync is still running, so repeated frames do not start the same item
    /// twice.
    /// </summary>
    private readonly HashSet<string> starting = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> restarts = new(StringComparer.Ordinal);
    /// <summary>
    /// Scratch collections reused on every Refresh. removing lets the dictionaries be changed after
    /// enumeration rather than during it.
    /// </summary>
    private readonly HashSet<string> seen = new(StringComparer.Ordinal);
    private readonly List<string> removing = [];
    private string unavailableReason = "";
    /// <summary>
    /// Starts at long.MinValue so that the very first Start is never held back by the cooldown.
    /// </summary>
    private long unavailableUntilMs = long.MinValue;

    public WorldBrowsers(string userDataFolder)
    {
        this.userDataFolder = userDataFolder;
    }

    /// <summary>
    /// Dispose clears this shared slot only if it still points at the instance being disposed.
    /// </summary>
    public static WorldBrowsers? Current { get; set; }

    public event Action<string>? Changed;
    public event Action<string, string>? UserNavigated;
    public event Action<string, WorldBrowserScroll>? ScrollReported;
    public event Action<string>? CursorChanged;

    public string Consent { get; set; } = "";
    public bool Audible { get; set; }
    public Func<string>? LocalUserIdSource { get; set; }
    public Func<string, string, string, string>? SubmitInput { get; set; }
    public Func<string, object>? SnapshotSource { get; set; }
    public Action<string, Action<WorldBrowserItemState>>? EditConfigurationForTest { get; set; }
    public Action<string, double, double>? ClickInput { get; set; }

    public WorldBrowserStatus StatusOf(string itemId) =>
        itemStatus.TryGetValue(itemId, out var status) ? status : WorldBrowserStatus.Unknown;

    /// <summary>
    /// A host that is registered but still starting is reported as absent.
    /// </summary>
    public WorldBrowserHost? HostOf(string itemId) =>
        hosts.TryGetValue(itemId, out var host) && host.IsStarted ? host : null;

    /// <summary>
    /// Must be called on the thread that owns the WebView2 objects. The scene model decides which
    /// items exist, and any host or status for an item missing from the model is closed at the end.
    /// </summary>
    public void Refresh(CanvasDevice device, WorldSceneModel model, int outputWidth, long nowMs)
    {
        if (disposed)
        {
            return;
        }

        seen.Clear();
        var count = 0;
        // Consent is read once, so every item in one pass is judged against the same value.
        var consent = Consent;
        // The local user id is fetched at most once per Refresh, and only if some started host is
        // actually synced.
        var cursorResolved = false;
        var cursor = "";
        foreach (var item in model.Items)
        {
            if (item is not WorldBrowserItemState browser)
            {
                continue;
            }

            seen.Add(browser.ItemId);
            hosts.TryGetValue(browser.ItemId, out var host);
            if (!browser.IsVisible)
            {
                // 画面に見えない置物は寝かせる
                if (host is not null)
                {
                    SuspendLater(host, nowMs);
                }

                continue;
            }

            // Only visible items are counted, in model order. With five visible items, the first
            // four are served, and the fifth gets TooMany and keeps any host it has, which is
            // later suspended.
            if (++count > 4)
            {
                SetStatus(browser.ItemId, new WorldBrowserStatus(WorldBrowserState.TooMany, "", ""));
                if (host is not null)
                {
                    SuspendLater(host, nowMs);
                }

                continue;
            }

            // Getting one of the four slots again restarts the suspend delay for a later hide.
            hiddenSinceMs.Remove(browser.ItemId);

            switch (consent)
            {
                case "allow":
                    // No host yet. The item is started unless it has already used up its restarts.
                    if (host is null)
                    {
                        // 動けなくなるたびに起動しに行くのは長居の無駄なので、何度か起こして止める
                        if (restarts.GetValueOrDefault(browser.ItemId) >= MaxRestarts)
                        {
                            SetStatus(browser.ItemId, new WorldBrowserStatus(
                                WorldBrowserState.Unavailable,
                                browser.HomeUrl,
                                "ブラウザが何度も止まったので開くのをやめました。ワールドを開き直すと試し直します"));
                        }
                        else
                        {
                            Start(browser, outputWidth, nowMs);
                        }
                    }
                    else if (host.NeedsRestart)
                    {
                        restarts[browser.ItemId] = restarts.GetValueOrDefault(browser.ItemId) + 1;
                        Close(browser.ItemId);
                    }
                    else if (host.IsStarted)
                    {
                        // Each frame this re-applies resume and the current Audible value before
                        // syncing the item's layout and pulling its latest frame.
                        host.Resume();
                        host.SetAudible(Audible);
                        if (!cursorResolved)
                        {
                            cursor = LocalUserIdSource?.Invoke() ?? "";
                            cursorResolved = true;
                        }

                        host.Sync(browser, outputWidth, nowMs, cursor, true);
                        host.Refresh(device);
                        SetStatus(browser.ItemId, host.Status);
                    }

                    break;
                // Any consent value other than "allow" lands here. "deny" maps to Declined, and
                // anything else, including the empty default, maps to ConsentNeeded.
                default:
                    SetStatus(browser.ItemId, new WorldBrowserStatus(
                        consent == "deny" ? WorldBrowserState.Declined : WorldBrowserState.ConsentNeeded,
                        browser.HomeUrl,
                        ""));
                    if (host is not null)
                    {
                        Close(browser.ItemId);
                    }

                    break;
            }
        }

        // Hosts for items that are no longer in the scene.
        foreach (var itemId in hosts.Keys)
        {
            if (!seen.Contains(itemId))
            {
                removing.Add(itemId);
            }
        }

        // Statuses left behind for items that are neither in the scene nor hosted.
        foreach (var item in itemStatus.Keys)
        {
            if (!seen.Contains(item) && !hosts.ContainsKey(item))
            {
                removing.Add(item);
            }
        }

        if (removing.Count == 0)
        {
            return;
        }

        foreach (var item in removing)
        {
            Close(item);
        }

        removing.Clear();
    }

    /// <summary>
    /// Delegates to the host whether or not it has finished starting. The host's own TryGetFrame
    /// decides whether a frame exists.
    /// </summary>
    public bool TryGetFrame(CanvasDevice device, WorldBrowserItemState item, out CanvasBitmap? bitmap)
    {
        bitmap = null;
        return hosts.TryGetValue(item.ItemId, out var host) && host.TryGetFrame(device, out bitmap);
    }

    /// <summary>
    /// The first call only records the time. Later calls suspend once the delay has passed. For
    /// example, if first hidden at 1000, a call at 3999 does nothing and a call at 4000 suspends.
    /// </summary>
    private void SuspendLater(WorldBrowserHost host, long nowMs)
    {
        if (!hiddenSinceMs.TryGetValue(host.ItemId, out var hiddenSince))
        {
            hiddenSinceMs[host.ItemId] = nowMs;
            return;
        }

        if (nowMs - hiddenSince >= SuspendAfterMs)
        {
            host.Suspend();
        }
    }

    /// <summary>
    /// The cheap guards come first: an in-flight start, then the cooldown, then capture support,
    /// then the runtime probe. Each failure records Unavailable with its reason.
    /// </summary>
    private void Start(WorldBrowserItemState item, int outputWidth, long nowMs)
    {
        if (starting.Contains(item.ItemId))
        {
            return;
        }

        if (nowMs < unavailableUntilMs)
        {
            SetStatus(item.ItemId, new WorldBrowserStatus(WorldBrowserState.Unavailable, item.HomeUrl, unavailableReason));
            return;
        }

        if (!BrowserCapture.IsSupported(out var supportError))
        {
            MarkUnavailable(supportError, nowMs);
            SetStatus(item.ItemId, new WorldBrowserStatus(WorldBrowserState.Unavailable, item.HomeUrl, supportError));
            return;
        }

        if (!TryGetRuntimeVersion(out var runtimeError))
        {
            MarkUnavailable(runtimeError, nowMs);
            SetStatus(item.ItemId, new WorldBrowserStatus(WorldBrowserState.Unavailable, item.HomeUrl, runtimeError));
            return;
        }

        starting.Add(item.ItemId);
        SetStatus(item.ItemId, new WorldBrowserStatus(WorldBrowserState.Starting, item.HomeUrl, ""));
        // 起動は少し遅れてよいので始めだけ投げる
        _ = StartAsync(item, outputWidth);
    }

    private async Task StartAsync(WorldBrowserItemState item, int outputWidth)
    {
        var itemId = item.ItemId;
        WorldBrowserHost? host = null;
        try
        {
            var environment = await EnsureEnvironmentAsync(userDataFolder);
            // Dispose may have run while the environment was being awaited, so nothing is created
            // after that.
            if (disposed)
            {
                return;
            }

            host = new WorldBrowserHost(itemId, environment);
            host.Changed += OnHostChanged;
            host.UserNavigated += OnHostUserNavigated;
            host.ScrollReported += OnHostScrollReported;
            host.CursorChanged += OnHostCursorChanged;
            // Registered before awaiting the start, so a Close during startup can reach and
            // dispose the host.
            hosts[itemId] = host;
            await host.StartAsync(parentWindow, compositor!, item, outputWidth);
            if (disposed)
            {
                return;
            }

            SetStatus(itemId, host.Status);
        }
        catch (Exception ex)
        {
            AppLog.Warn("WorldBrowser", ex);
            if (host is not null)
            {
                hosts.Remove(itemId);
                host.Dispose();
            }

            MarkUnavailable(ex.Message, Environment.TickCount64);
            SetStatus(itemId, new WorldBrowserStatus(WorldBrowserState.Unavailable, item.HomeUrl, ex.Message));
        }
        finally
        {
            // Runs on every path, including the early returns after disposal, so the item can be
            // started again.
            starting.Remove(itemId);
        }
    }

    private void MarkUnavailable(string reason, long nowMs)
    {
        unavailableReason = reason;
        unavailableUntilMs = nowMs + UnavailableRetryMs;
    }

    /// <summary>
    /// A non-empty version string counts as an installed runtime. An empty string or an exception
    /// both yield false with the same message.
    /// </summary>
    internal static bool TryGetRuntimeVersion(out string error)
    {
        error = "";
        try
        {
            if (!string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString()))
            {
                return true;
            }
        }
        catch (Exception ex)
        {
            AppLog.Info("WorldBrowser", "WebView2 Runtime not found: " + ex.Message);
        }

        error = "WebView2 Runtime が入っていません";
        return false;
    }

    /// <summary>
    /// An environment task that has not failed, even one still running, is shared. A faulted or
    /// canceled task is replaced, so a failed creation is retried on the next start.
    /// </summary>
    private static Task<CoreWebView2Environment> EnsureEnvironmentAsync(string userDataFolder)
    {
        if (environmentTask is { IsFaulted: false, IsCanceled: false })
        {
            return environmentTask;
        }

        // WebView2のオブジェクトをこのスレッドで作れるように、ここで土台を用意する
        SystemDispatcherQueue.Ensure();
        // Created after the dispatcher queue exists on this thread, and kept for the rest of the
        // process.
        compositor ??= new Windows.UI.Composition.Compositor();
        if (parentWindow == 0)
        {
            parentWindow = HiddenParentWindow.Create();
        }

        // ページが目安に使う言葉を日本語へ向ける
        var options = new CoreWebView2EnvironmentOptions { Language = "ja-JP" };
        // An empty browser folder tells WebView2 to use the installed runtime rather than a fixed
        // one.
        environmentTask = CoreWebView2Environment.CreateWithOptionsAsync("", userDataFolder, options).AsTask();
        return environmentTask;
    }

    /// <summary>
    /// Each host event is re-raised with the host's ItemId, and events after disposal are dropped.
    /// This handler also refreshes the stored status first.
    /// </summary>
    private void OnHostChanged(WorldBrowserHost host)
    {
        if (disposed)
        {
            return;
        }

        SetStatus(host.ItemId, host.Status);
        Changed?.Invoke(host.ItemId);
    }

    private void OnHostUserNavigated(WorldBrowserHost host, string url)
    {
        if (!disposed)
        {
            UserNavigated?.Invoke(host.ItemId, url);
        }
    }

    private void OnHostScrollReported(WorldBrowserHost host, WorldBrowserScroll scroll)
    {
        if (!disposed)
        {
            ScrollReported?.Invoke(host.ItemId, scroll);
        }
    }

    private void OnHostCursorChanged(WorldBrowserHost host)
    {
        if (!disposed)
        {
            CursorChanged?.Invoke(host.ItemId);
        }
    }

    /// <summary>
    /// A status equal to the stored one under == raises nothing, so a Refresh that sets the same
    /// status every frame does not flood Changed.
    /// </summary>
    private void SetStatus(string itemId, WorldBrowserStatus status)
    {
        if (itemStatus.TryGetValue(itemId, out var current) && current == status)
        {
            return;
        }

        itemStatus[itemId] = status;
        Changed?.Invoke(itemId);
    }

    /// <summary>
    /// The status and hide timer are removed even when no host exists. The restart count is
    /// deliberately kept. Only the Changed handler is detached before disposal.
    /// </summary>
    private void Close(string itemId)
    {
        itemStatus.Remove(itemId);
        hiddenSinceMs.Remove(itemId);
        if (!hosts.Remove(itemId, out var host))
        {
            return;
        }

        host.Changed -= OnHostChanged;
        host.Dispose();
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        // Set first, so handlers and any in-flight StartAsync see the disposed state and stop.
        disposed = true;
        foreach (var host in hosts.Values)
        {
            host.Changed -= OnHostChanged;
            host.Dispose();
        }

        hosts.Clear();
        itemStatus.Clear();
        Changed = null;
        UserNavigated = null;
        ScrollReported = null;
        CursorChanged = null;
        SubmitInput = null;
        SnapshotSource = null;
        EditConfigurationForTest = null;
        ClickInput = null;
        LocalUserIdSource = null;
        if (ReferenceEquals(Current, this))
        {
            Current = null;
        }
    }

    // ブラウザの親に使う、画面の外に置いた窓
    private static class HiddenParentWindow
    {
        private const uint WS_EX_TOOLWINDOW = 0x00000080;
        private const uint WS_EX_NOACTIVATE = 0x08000000;
        private const uint WS_POPUP = 0x80000000;
        private const int SW_SHOWNOACTIVATE = 4;

        /// <summary>
        /// Registers a window class and creates a 16 by 16 popup at -20000,-20000, with tool-window
        /// and no-activate styles. It is shown without taking focus. A zero handle throws.
        /// </summary>
        public static nint Create()
        {
            var window = new WNDCLASSEXW
            {
                cbSize = (uint)Marshal.SizeOf<WNDCLASSEXW>(),
                lpfnWndProc = Marshal.GetFunctionPointerForDelegate(Proc),
                hInstance = GetModuleHandleW(null),
                lpszClassName = "SyncueSongWorldBrowserHost",
            };
            RegisterClassExW(ref window);
            var handle = CreateWindowExW(WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE, window.lpszClassName!, "SyncueSong World Browser", WS_POPUP, -20000, -20000, 16, 16, 0, 0, window.hInstance, 0);
            if (handle == 0)
            {
                throw new InvalidOperationException("ブラウザの親の窓を作れませんでした");
            }

            ShowWindow(handle, SW_SHOWNOACTIVATE);
            return handle;
        }

        /// <summary>
        /// Held in a static field so the delegate stays alive and the function pointer given to the
        /// window class remains valid.
        /// </summary>
        private static readonly WndProc Proc = DefWindowProcW;

        /// <summary>
        /// The field order and sizes must match the native WNDCLASSEXW layout, because cbSize and
        /// the field offsets are read natively.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WNDCLASSEXW
        {
            public uint cbSize;
            public uint style;
            public nint lpfnWndProc;
            public int cbClsExtra;
            public int cbWndExtra;
            public nint hInstance;
            public nint hIcon;
            public nint hCursor;
            public nint hbrBackground;
            public string? lpszMenuName;
            public string? lpszClassName;
            public nint hIconSm;
        }

        private delegate nint WndProc(nint hWnd, uint msg, nint wParam, nint lParam);

        [DllImport("user32.dll", EntryPoint = "RegisterClassExW", CharSet = CharSet.Unicode)]
        private static extern ushort RegisterClassExW(ref WNDCLASSEXW window);

        [DllImport("user32.dll", EntryPoint = "CreateWindowExW", CharSet = CharSet.Unicode)]
        private static extern nint CreateWindowExW(uint exStyle, string className, string windowName, uint style, int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);

        [DllImport("user32.dll", EntryPoint = "DefWindowProcW")]
        private static extern nint DefWindowProcW(nint hWnd, uint msg, nint wParam, nint lParam);

        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        private static extern bool ShowWindow(nint hWnd, int command);

        [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode)]
        private static extern nint GetModuleHandleW(string? name);
    }

    // 今のスレッドにディスパッチャーキューが無ければ作る
    private static class SystemDispatcherQueue
    {
        /// <summary>
        /// The returned controller is kept in a static field for the life of the process.
        /// </summary>
        private static nint controller;

        [DllImport("CoreMessaging.dll", EntryPoint = "CreateDispatcherQueueController")]
        private static extern int CreateDispatcherQueueController(DispatcherQueueOptions options, out nint controller);

        /// <summary>
        /// Returns immediately if the current thread already has a DispatcherQueue. Otherwise it
        /// creates one, and a failing HRESULT is thrown as an exception.
        /// </summary>
        public static void Ensure()
        {
            if (DispatcherQueue.GetForCurrentThread() is not null)
            {
                return;
            }

            // 今のスレッドに、STAのアパートメント付きで作る
            Marshal.ThrowExceptionForHR(CreateDispatcherQueueController(new DispatcherQueueOptions
            {
                dwSize = Marshal.SizeOf<DispatcherQueueOptions>(),
                threadType = 2,      // DQTYPE_THREAD_CURRENT
                apartmentType = 2,   // DQTAT_COM_STA
            }, out controller));
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct DispatcherQueueOptions
        {
            public int dwSize;
            public int threadType;
            public int apartmentType;
        }
    }
}
