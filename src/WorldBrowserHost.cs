using System.Numerics;
using System.Text.Json;
using Windows.Foundation;
using Windows.Graphics.Capture;
using Windows.UI.Composition;
using Windows.UI.Core;
using Microsoft.Graphics.Canvas;
using Microsoft.Web.WebView2.Core;
using WinRT;

namespace PribeZa;

/// <summary>
/// ワールド表示用の WebView2 を1枚持つ。見える内容はコンポジション経由で取り込み、Direct3D に写す。
/// 操作は WebView2 のネイティブ入力に SendMouseInput で直接送り、文字とキーはページ内スクリプトへ渡す。
/// ページ内スクリプトはスクロール位置の報告と、受け取った入力の橋渡しだけに使う。
/// </summary>
internal sealed class WorldBrowserHost : IDisposable
{
    private readonly CoreWebView2Environment environment;
    private CoreWebView2CompositionController? composition;
    private CoreWebView2Controller? controller;
    private CoreWebView2? core;
    private ContainerVisual? root;
    private GraphicsCaptureItem? captureItem;
    private BrowserCapture? capture;
    private CanvasBitmap? bitmap;
    private CanvasDevice? bitmapDevice;
    private bool disposed;
    private bool suspended;
    // The status a capture failure replaced with Unavailable; shown again once a grab succeeds.
    private WorldBrowserStatus? statusBeforeCapture;
    private int viewWidth;
    private int viewHeight;
    private double scale = 1;
    private (int Width, int Height, double Scale) pendingSize;
    private long pendingSinceMs = long.MinValue;
    private const long ResizeSettleMs = 250;
    private int appliedReload;
    private bool reloadSeen;

    private IReadOnlyList<string> allowedDomains = Array.Empty<string>();
    // DNS verdicts are remembered for a while so the dial path does not flap, but short enough that a
    // name pointed at the home LAN yesterday is not still trusted today.
    private readonly Dictionary<string, (bool Blocked, long At)> dnsVerdicts = new(StringComparer.Ordinal);
    private const long DnsTtlMs = 300_000;
    private int appliedNavigation = -1;
    private string appliedTarget = "";
    private int appliedScrollSequence = -1;
    private string expectedUrl = "";
    private const long DriveWindowMs = 4000;
    private const long FollowGraceMs = 5000;
    private const long SignInHoldMs = 120_000;
    private const long Never = long.MinValue / 4;
    private long followStartedMs = Never;
    private long lastLocalInputMs = Never;
    private long lastSignInInputMs = Never;
    private long lastBlockedLogMs = Never;
    private const long BlockedLogIntervalMs = 10000;
    private WorldBrowserScroll? pendingScroll;
    private bool audible;
    private readonly List<string> reportedUrls = new(4);

    /// <summary>Test-only stand-in page; null in production loads the item's URL.</summary>
    internal static (string Prefix, string Html)? TestPage { get; set; }

    public WorldBrowserStatus Status { get; private set; } = new(WorldBrowserState.Starting);
    public string CurrentUrl { get; private set; } = "";
    public string Title { get; private set; } = "";
    public string LastBlockedUrl { get; private set; } = "";
    // The sign-in allowance lives on the PC and is cleared when the last host of this process disposes.
    public static bool SignedInOnThisPc { get; private set; }
    /// <summary>The loaded document has a password field (even one typed by a script); tracked between navigations.</summary>
    public bool PageHasPassword { get; private set; }
    /// <summary>Replays of another user's click that were skipped on a sign-in page or after a sign-in.</summary>
    public int SkippedReplays { get; private set; }
    private static int liveHosts;

    public string ItemId { get; }
    public WorldBrowserHost(string itemId, CoreWebView2Environment environment)
    {
        ItemId = itemId;
        this.environment = environment;
        liveHosts++;
    }
    public bool IsStarted => core != null;
    public bool NeedsRestart { get; private set; }
    public int ViewWidth => viewWidth;
    public int ViewHeight => viewHeight;
    public ulong FramesArrived => capture?.Info.framesArrived ?? 0;
    /// <summary>Navigations the allow-list or the unsolicited-navigation rule refused.</summary>
    public int BlockedNavigations { get; private set; }
    /// <summary>The peer scrolled further than this page reaches and held the bottom.</summary>
    public bool ScrollFellShort { get; private set; }

    /// <summary>
    /// The page's own cursor. The Type is which cursor the page asked for, the Id is a serial.
    /// </summary>
    public CoreCursorType Cursor { get; private set; }
    public uint CursorId { get; private set; }
    public event Action<WorldBrowserHost>? Changed;
    public event Action<WorldBrowserHost, string>? UserNavigated;
    public event Action<WorldBrowserHost, WorldBrowserScroll>? ScrollReported;
    /// <summary>The page asked for another cursor.</summary>
    public event Action<WorldBrowserHost>? CursorChanged;

    /// <summary>A click or scroll arrived from this machine recently: a primary is driving the world.</summary>
    public bool IsDriving(long nowMs) => nowMs - lastLocalInputMs < DriveWindowMs;

    /// <summary>Input arrived from this machine recently, on a sign-in page: a service sign-in may
    /// be in flight, and the page may navigate while it runs.</summary>
    public bool IsSigningIn(long nowMs) => nowMs - lastSignInInputMs < SignInHoldMs;

    private bool OnSignInPage => PageHasPassword || WorldBrowserUrlPolicy.IsSignInPage(CurrentUrl);
    private void NoteLocalInput()
    {
        lastLocalInputMs = Environment.TickCount64;
        if (OnSignInPage) lastSignInInputMs = lastLocalInputMs;
    }

    public async Task StartAsync(nint parentWindow, Compositor compositor, WorldBrowserItemState item, int outputWidth)
    {
        var options = environment.CreateCoreWebView2ControllerOptions();
        options.IsInPrivateModeEnabled = true;
        options.ProfileName = "world";
        CoreWebView2CompositionController created;
        try
        {
            created = await environment.CreateCoreWebView2CompositionControllerAsync(
                CoreWebView2ControllerWindowReference.CreateFromWindowHandle((ulong)parentWindow), options);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // Disposed while creating (thing removed mid-launch): nothing else to do.
            return;
        }
        if (disposed)
        {
            created.As<CoreWebView2Controller>().Close();
            return;
        }
        composition = created;
        controller = created.As<CoreWebView2Controller>();
        controller.BoundsMode = CoreWebView2BoundsMode.UseRasterizationScale;
        controller.ShouldDetectMonitorScaleChanges = false;
        root = compositor.CreateContainerVisual();
        composition.RootVisualTarget = root;
        core = controller.CoreWebView2;
        ConfigureSecurity(core);
        composition.CursorChanged += OnCursorChanged;
        // Report the scroll position under this machine's pointer and carry the bridged input.
        // One string is handed over, a record that is not JSON is ignored, and nothing executes it.
        await core.AddScriptToExecuteOnDocumentCreatedAsync(@"(() => {
  if (window.top !== window || window.__syncueWorld) return;
  window.__syncueWorld = true;
  const wv = window.chrome && window.chrome.webview;
  if (!wv) return;
  const now = () => performance.now();
  let userAt = -1e9;
  const mark = () => { userAt = now(); };
  addEventListener('wheel', mark, { capture: true, passive: true });
  addEventListener('pointerdown', mark, { capture: true, passive: true });
  addEventListener('keydown', mark, { capture: true, passive: true });
  const docEl = () => document.scrollingElement || document.documentElement;
  const isDoc = (sc) => sc === docEl();
  const viewH = (sc) => isDoc(sc) ? innerHeight : sc.clientHeight;
  const topOf = (sc) => isDoc(sc) ? 0 : sc.getBoundingClientRect().top;
  const path = (el) => {
    const parts = [];
    while (el && el.nodeType === 1 && el !== document.documentElement) {
      if (el.id && /^[A-Za-z][\w-]{0,40}$/.test(el.id)) { parts.unshift('#' + el.id); break; }
      let i = 1, s = el;
      while ((s = s.previousElementSibling)) if (s.tagName === el.tagName) i++;
      parts.unshift(el.tagName.toLowerCase() + ':nth-of-type(' + i + ')');
      el = el.parentElement;
    }
    const text = parts.join('>');
    return text.length > 0 && text.length <= 120 ? text : '';
  };
  const shortPath = (el) => {
    for (let i = 0; el && i < 8; i++, el = el.parentElement) { const p = path(el); if (p) return [p, el]; }
    return ['', null];
  };
  const round = (v) => Math.round(v * 10) / 10;
  const report = (sc) => {
    const y = sc.scrollTop, x = sc.scrollLeft, h = sc.scrollHeight, vh = viewH(sc);
    const box = isDoc(sc) ? { left: 0, width: innerWidth } : sc.getBoundingClientRect();
    let a = '', ao = 0;
    const hit = document.elementFromPoint(box.left + box.width / 2, Math.max(0, topOf(sc) + 4));
    if (hit) { const [p, el] = shortPath(hit); if (p) { a = p; ao = round(el.getBoundingClientRect().top - topOf(sc)); } }
    const max = h - vh;
    const msg = { t: 's', y: round(y), x: round(x), h: round(h), r: max > 0 ? Math.min(1, Math.max(0, y / max)) : 0 };
    if (a) { msg.a = a; msg.ao = ao; }
    if (!isDoc(sc)) { const p = path(sc); if (!p) return; msg.sc = p; }
    wv.postMessage(JSON.stringify(msg));
  };
  let lastSent = 0, quiet = 0;
  addEventListener('scroll', (e) => {
    if (now() - userAt > 1500) return;
    const t = e.target;
    const sc = (t === document || t === document.documentElement || t === document.body) ? docEl() : t;
    if (!(sc instanceof Element)) return;
    clearTimeout(quiet);
    if (now() - lastSent >= 100) { lastSent = now(); report(sc); }
    quiet = setTimeout(() => { lastSent = now(); report(sc); }, 120);
  }, { capture: true, passive: true });

  let goal = null, goalAt = 0, grow = 0, anim = 0, observer = null, pending = null;
  const scrollerOf = (g) => {
    if (g.sc) { try { const el = document.querySelector(g.sc); if (el) return el; } catch (_) { } }
    return docEl();
  };
  const targetOf = (g, sc) => {
    if (Math.abs(sc.scrollHeight - g.h) <= 2) return g.y;
    if (g.a) {
      try { const el = document.querySelector(g.a); if (el) return sc.scrollTop + (el.getBoundingClientRect().top - topOf(sc)) - (g.ao || 0); } catch (_) { }
    }
    const max = sc.scrollHeight - viewH(sc);
    return max > 0 ? (g.r || 0) * max : 0;
  };
  const glide = (sc, y, x) => {
    cancelAnimationFrame(anim);
    const max = Math.max(0, sc.scrollHeight - viewH(sc));
    const want = Math.min(Math.max(0, y), max);
    const from = sc.scrollTop, start = now();
    if (x) sc.scrollLeft = x;
    if (Math.abs(want - from) < 1) { sc.scrollTop = want; return; }
    const tick = () => {
      const k = Math.min(1, (now() - start) / 150);
      sc.scrollTop = from + (want - from) * (1 - Math.pow(1 - k, 3));
      if (k < 1) anim = requestAnimationFrame(tick);
    };
    anim = requestAnimationFrame(tick);
  };
  const apply = () => {
    if (!goal || userAt > goalAt) return;
    const sc = scrollerOf(goal);
    const y = targetOf(goal, sc);
    const max = sc.scrollHeight - viewH(sc);
    if (y > max + 2) {
      // 目標が今の文書より下 (無限スクロール): 一番下まで送って読み込みを待つ
      if (grow < 5 && now() - goalAt < 10000) { grow++; glide(sc, max, goal.x); return; }
      glide(sc, max, goal.x);
      goal = null;
      wv.postMessage(JSON.stringify({ t: 'short' }));
      return;
    }
    glide(sc, y, goal.x);
  };
  const watch = () => {
    if (observer) observer.disconnect();
    if (typeof ResizeObserver !== 'function' || !document.documentElement) return;
    observer = new ResizeObserver(() => {
      if (!goal) return;
      if (now() - goalAt > (grow > 0 ? 10000 : 3000)) { observer.disconnect(); return; }
      apply();
    });
    observer.observe(document.documentElement);
    if (document.body) observer.observe(document.body);
  };
  const go = (g) => {
    if (document.readyState === 'loading') { pending = g; return; }
    goal = g; goalAt = now(); grow = 0;
    apply();
    watch();
  };
  document.addEventListener('DOMContentLoaded', () => { if (pending) { const g = pending; pending = null; go(g); } });
  addEventListener('load', () => { if (goal && now() - goalAt < 3000) apply(); });

  const editable = (el) => !!el && (el.isContentEditable || el.tagName === 'TEXTAREA'
    || (el.tagName === 'INPUT' && !/^(button|submit|checkbox|radio|file|image|reset|range|color|hidden)$/i.test(el.type || '')));
  const fire = (el, type, key) => el.dispatchEvent(new KeyboardEvent(type, { key, code: key, bubbles: true, cancelable: true }));
  const isPw = (el) => !!el && el.tagName === 'INPUT' && (el.type || '').toLowerCase() === 'password';
  let pw = false;
  const checkPw = () => {
    const has = !!document.querySelector('input[type=password i]');
    if (has !== pw) { pw = has; wv.postMessage(JSON.stringify({ t: has ? 'pw' : 'nopw' })); }
  };
  setInterval(checkPw, 1000);
  addEventListener('DOMContentLoaded', checkPw);
  const insert = (v) => {
    const el = document.activeElement;
    if (!editable(el)) return;
    if (isPw(el)) wv.postMessage(JSON.stringify({ t: 'signin' }));
    if (el.isContentEditable) { document.execCommand('insertText', false, v); return; }
    try {
      const s = el.selectionStart ?? el.value.length, e = el.selectionEnd ?? s;
      el.setRangeText(v, s, e, 'end');
    } catch (_) { el.value += v; }
    el.dispatchEvent(new InputEvent('input', { bubbles: true, inputType: 'insertText', data: v }));
  };
  const erase = (forward) => {
    const el = document.activeElement;
    if (!editable(el)) return;
    if (el.isContentEditable) { document.execCommand(forward ? 'forwardDelete' : 'delete'); return; }
    try {
      let s = el.selectionStart, e = el.selectionEnd;
      if (s === null || e === null) { el.value = el.value.slice(0, -1); }
      else {
        if (s === e) { if (forward) e = Math.min(el.value.length, e + 1); else s = Math.max(0, s - 1); }
        el.setRangeText('', s, e, 'end');
      }
    } catch (_) { el.value = el.value.slice(0, -1); }
    el.dispatchEvent(new InputEvent('input', { bubbles: true, inputType: forward ? 'deleteContentForward' : 'deleteContentBackward' }));
  };
  const focusNext = (back) => {
    const all = Array.from(document.querySelectorAll('a[href],button,input,select,textarea,[tabindex]'))
      .filter((el) => !el.disabled && el.tabIndex >= 0 && el.offsetParent !== null);
    if (all.length === 0) return;
    const i = all.indexOf(document.activeElement);
    const next = all[(i < 0 ? 0 : i + (back ? all.length - 1 : 1)) % all.length];
    next.focus();
  };
  const key = (k) => {
    const el = document.activeElement || document.body;
    if (!fire(el, 'keydown', k)) { fire(el, 'keyup', k); return; }
    if (k === 'Enter') {
      if (el.tagName === 'TEXTAREA' || el.isContentEditable) insert('\n');
      else if (el.tagName === 'A' || el.tagName === 'BUTTON') el.click();
      else if (el.form) { if (el.form.requestSubmit) el.form.requestSubmit(); else el.form.submit(); }
    }
    else if (k === 'Backspace') erase(false);
    else if (k === 'Delete') erase(true);
    else if (k === 'Tab' || k === 'ShiftTab') focusNext(k === 'ShiftTab');
    else if (k === 'Escape') { if (el.blur) el.blur(); }
    else if (!editable(el)) {
      const sc = docEl(), page = viewH(sc) * 0.9;
      const by = { ArrowDown: 40, ArrowUp: -40, PageDown: page, PageUp: -page, Space: page }[k];
      if (by !== undefined) sc.scrollBy({ top: by });
      else if (k === 'Home') sc.scrollTop = 0;
      else if (k === 'End') sc.scrollTop = sc.scrollHeight;
    }
    else if (k === 'ArrowLeft' || k === 'ArrowRight') {
      try {
        const p = Math.max(0, (el.selectionStart || 0) + (k === 'ArrowLeft' ? -1 : 1));
        el.setSelectionRange(p, p);
      } catch (_) { }
    }
    fire(el, 'keyup', k);
  };

  wv.addEventListener('message', (e) => {
    const m = e.data;
    if (!m || typeof m !== 'object') return;
    if (m.t === 'go') go(m);
    else if (m.t === 'text' && typeof m.v === 'string') { mark(); insert(m.v); }
    else if (m.t === 'key' && typeof m.k === 'string') { mark(); key(m.k); }
  });
})();");
        if (disposed || core is null) return;
        controller.IsVisible = true;
        Sync(item, outputWidth, Environment.TickCount64, "", settle: false);
    }

    private void ConfigureSecurity(CoreWebView2 webView)
    {
        var settings = webView.Settings;
        settings.AreDevToolsEnabled = false;
        settings.AreDefaultContextMenusEnabled = false;
        settings.IsStatusBarEnabled = false;
        settings.AreBrowserAcceleratorKeysEnabled = false;
        settings.IsZoomControlEnabled = false;
        settings.IsPinchZoomEnabled = false;
        settings.IsSwipeNavigationEnabled = false;
        settings.AreHostObjectsAllowed = false;
        settings.IsWebMessageEnabled = true;
        settings.AreDefaultScriptDialogsEnabled = false;
        settings.IsGeneralAutofillEnabled = false;
        settings.IsPasswordAutosaveEnabled = false;
        webView.Profile.PreferredColorScheme = CoreWebView2PreferredColorScheme.Light;
        webView.IsMuted = true;

        webView.NavigationStarting += OnNavigationStarting;
        webView.FrameNavigationStarting += OnFrameNavigationStarting;
        webView.NewWindowRequested += OnNewWindowRequested;
        webView.DownloadStarting += OnDownloadStarting;
        webView.PermissionRequested += OnPermissionRequested;
        webView.LaunchingExternalUriScheme += OnLaunchingExternalUriScheme;
        webView.BasicAuthenticationRequested += OnBasicAuthenticationRequested;
        webView.ScriptDialogOpening += OnScriptDialogOpening;
        webView.NavigationCompleted += OnNavigationCompleted;
        webView.SourceChanged += OnSourceChanged;
        webView.HistoryChanged += OnHistoryChanged;
        webView.DocumentTitleChanged += OnDocumentTitleChanged;
        webView.ProcessFailed += OnProcessFailed;
        webView.WebMessageReceived += OnWebMessageReceived;
        // Local pages stop here — hosts, ports, decimal and hexadecimal IPv4.
        foreach (var pattern in LocalResourceFilters)
            webView.AddWebResourceRequestedFilter(pattern, CoreWebView2WebResourceContext.All);
        if (TestPage is { } testPage)
            webView.AddWebResourceRequestedFilter(testPage.Prefix + "*", CoreWebView2WebResourceContext.All);
        webView.WebResourceRequested += OnWebResourceRequested;
    }

    // URL and DNS policy.
    public void Sync(WorldBrowserItemState item, int outputWidth, long nowMs, string localUserId, bool settle = true)
    {
        if (controller is null || core is null || disposed) return;
        allowedDomains = item.AllowedDomains;
        SyncSize(item, outputWidth, nowMs, settle);
        var driving = item.DriverUserId.Length > 0 && item.DriverUserId == localUserId && IsDriving(Environment.TickCount64);

        var target = item.EffectiveUrl;
        // A new sequence always applies; at sequence 0 nothing bumps it, so a changed URL is
        // compared by text instead.
        if (item.NavigationSequence != appliedNavigation ||
            (item.NavigationSequence == 0 && !string.Equals(target, appliedTarget, StringComparison.Ordinal)))
        {
            // appliedNavigation starts at -1, so the first Sync always navigates even when the
            // target already matches CurrentUrl.
            var first = appliedNavigation < 0;
            appliedNavigation = item.NavigationSequence;
            appliedTarget = target;
            // When this machine is driving and the item's URL is one it reported itself, the page
            // is already there; navigating again would reload it under the user.
            var adopt = driving && IsReported(target);
            if (target.Length == 0)
            {
                ShowNothing();
            }
            else if (!adopt && (first || !WorldBrowserUrlPolicy.SameTarget(target, CurrentUrl)))
            {
                Follow(target);
            }
            else
            {
                // Nothing is loaded here, but the expected URL is updated so OnNavigationStarting
                // does not refuse the page being shown as unsolicited.
                expectedUrl = adopt ? CurrentUrl : target;
            }
        }
        // The first Sync only records the reload sequence; a reload happens only when the sequence
        // later changes, so joining a room never reloads the page.
        if (!reloadSeen || item.ReloadSequence != appliedReload)
        {
            var reloading = reloadSeen;
            reloadSeen = true;
            appliedReload = item.ReloadSequence;
            if (reloading)
            {
                // The reload restarts the follow grace so navigations it triggers are not blocked
                // as unsolicited.
                followStartedMs = Environment.TickCount64;
                core.Reload();
            }
        }
        if (item.ScrollSequence != appliedScrollSequence)
        {
            appliedScrollSequence = item.ScrollSequence;
            // The driver's own scroll is not pushed back at it; only followers apply the shared
            // position.
            if (item.Scroll is { } scroll && !driving) ApplyScroll(scroll);
        }
    }

    private bool IsReported(string url)
    {
        foreach (var reported in reportedUrls)
            if (WorldBrowserUrlPolicy.SameTarget(reported, url)) return true;
        return false;
    }

    private void SyncSize(WorldBrowserItemState item, int outputWidth, long nowMs, bool settle)
    {
        var (width, height) = item.ViewSize();
        var resolved = WorldBrowserItemState.RasterizationScale(item.Width, width, outputWidth);
        var wanted = (width, height, resolved);
        // Equal sizes return before the settle timer so a steady size never restarts it.
        if (wanted == (viewWidth, viewHeight, scale)) return;
        // A size that keeps changing is only acted on once it holds still.
        if (wanted != pendingSize) { pendingSize = wanted; pendingSinceMs = nowMs; }
        // The first size (viewWidth still 0) and Sync calls with settle false apply at once;
        // otherwise the size must stay the same for 250 ms, e.g. wanted first seen at 1000 ms
        // applies on a call at 1250 ms or later.
        if (settle && viewWidth != 0 && nowMs - pendingSinceMs < ResizeSettleMs) return;
        ApplySize(width, height, resolved);
    }

    private void ApplySize(int width, int height, double newScale)
    {
        viewWidth = width;
        viewHeight = height;
        scale = newScale;
        controller!.RasterizationScale = newScale;
        controller.Bounds = new Rect(0, 0, width, height);
        // Bounds are in view pixels and the visual in raster pixels: 800×600 at scale 1.5 gives a
        // 1200×900 visual.
        root!.Size = new Vector2((float)(width * newScale), (float)(height * newScale));
        // The capture is rebuilt for the new size.
        DropCapture();
        // The capture item is taken from the root visual, so it must be rebuilt after the visual's
        // size changes.
        captureItem = GraphicsCaptureItem.CreateFromVisual(root!);
        if (!BrowserCapture.TryCreate(captureItem, out capture, out var error))
            SetCaptureUnavailable(error);
    }

    public void Refresh(CanvasDevice device)
    {
        if (capture is null || suspended) return;
        SpoutSendResult result;
        bool sizeChanged;
        try
        {
            result = capture.Update(device, out sizeChanged, out _);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            DropBitmap();
            SetCaptureUnavailable(e.Message);
            return;
        }
        // Drop the texture and stop advertising frames until a grab finishes cleanly again.
        if (result != SpoutSendResult.Ok)
        {
            DropBitmap();
            if (Status.State != WorldBrowserState.Unavailable)
                SetCaptureUnavailable(capture.LastError);
            return;
        }
        // A new bitmap is needed when the grab size changed, none exists yet, or drawing moved to
        // another device; a bitmap from one device cannot be drawn on another.
        if (sizeChanged || bitmap is null || bitmapDevice != device)
        {
            DropBitmap();
            try
            {
                bitmap = capture.CreateBitmap(device);
                bitmapDevice = bitmap is null ? null : device;
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                SetCaptureUnavailable(e.Message);
            }
        }
        // A clean grab with a bitmap ends the capture failure; a navigation since then has already
        // set its own status.
        if (bitmap is not null && Status.State == WorldBrowserState.Unavailable && statusBeforeCapture is { } before)
        {
            statusBeforeCapture = null;
            SetStatus(before);
        }
    }

    /// <summary>Keeps the status a capture failure replaces, so a later clean grab shows it again.</summary>
    private void SetCaptureUnavailable(string detail)
    {
        if (Status.State != WorldBrowserState.Unavailable) statusBeforeCapture = Status;
        SetStatus(new(WorldBrowserState.Unavailable, CurrentUrl, detail));
    }

    /// <summary>The page composited for this device, when there is one to show.</summary>
    public bool TryGetFrame(CanvasDevice device, out CanvasBitmap? frame)
    {
        frame = bitmap;
        // A bitmap can survive a status change, so the page state is checked too: nothing is shown
        // while Blocked, NoPage or on errors.
        return bitmap is not null && bitmapDevice == device && !suspended && ShowsPage;
    }
    /// <summary>
    /// Loading still shows the previous page when there is one, so navigation does not flash an
    /// empty panel.
    /// </summary>
    public bool ShowsPage => Status.State == WorldBrowserState.Ready
                             || (Status.State == WorldBrowserState.Loading && CurrentUrl.Length > 0);

    private void Follow(string target)
    {
        // expectedUrl is set before normalizing so a refused target still counts as asked for.
        expectedUrl = target;
        followStartedMs = Environment.TickCount64;
        pendingScroll = null;
        ScrollFellShort = false;
        if (core is null) return;
        if (!WorldBrowserUrlPolicy.TryNormalize(target, allowedDomains, out var normalized, out var error))
        {
            Refuse(target, error);
            return;
        }
        // After normalizing, expectedUrl holds the exact form WebView2 will report, so SameTarget
        // checks match it.
        expectedUrl = normalized;
        SetStatus(new(WorldBrowserState.Loading, normalized));
        // Resolve names before WebView2 touches the network; the WebResourceRequested check afterwards
        // still runs for redirects and subresources, which is what catches DNS rebinding.
        _ = NavigateCheckedAsync(normalized);
    }

    private void ShowNothing()
    {
        expectedUrl = "about:blank";
        pendingScroll = null;
        core?.Navigate("about:blank");
        SetStatus(new(WorldBrowserState.NoPage));
    }

    /// <summary>
    /// Runs without awaiting from Follow; disposed and core are checked again after the DNS wait
    /// because the host may have closed in between, and the target because a newer follow may
    /// have replaced it.
    /// </summary>
    private async Task NavigateCheckedAsync(string url)
    {
        var asked = appliedTarget;
        // Literal local addresses are caught by the resource filters, so they do not
        // need a lookup; names do.
        var local = Uri.TryCreate(url, UriKind.Absolute, out var uri)
                    && uri!.HostNameType == UriHostNameType.Dns
                    && await IsLocalNameAsync(uri.IdnHost.ToLowerInvariant());
        if (!string.Equals(asked, appliedTarget, StringComparison.Ordinal)) return;
        if (local)
        {
            Refuse(url, "宅内の機器を指す名前は開けません");
            return;
        }
        if (core is null || disposed) return;
        core.Navigate(url);
    }

    /// <summary>
    /// Every resolved address is checked; one local address among public ones blocks the name.
    /// A failed lookup blocks the name too, but is not cached and is retried on the next navigation.
    /// </summary>
    private async Task<bool> IsLocalNameAsync(string host)
    {
        var now = Environment.TickCount64;
        // Cached verdicts expire after DnsTtlMs (300 000 ms, five minutes).
        if (dnsVerdicts.TryGetValue(host, out var known) && now - known.At < DnsTtlMs) return known.Blocked;
        var blocked = false;
        try
        {
            // The lookup is limited to three seconds; a timeout counts as a failure and blocks the
            // name.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            var addresses = await System.Net.Dns.GetHostAddressesAsync(host, timeout.Token);
            foreach (var address in addresses)
                blocked |= WorldBrowserUrlPolicy.IsBlockedAddress(address);
        }
        catch (Exception)
        {
            // A name not checked here is not let through: WebView2 resolves it again itself, and
            // the resource filters catch only literal addresses and local suffixes.
            return true;
        }
        dnsVerdicts[host] = (blocked, Environment.TickCount64);
        return blocked;
    }

    private void Refuse(string target, string reason)
    {
        // Keep the old page if there is one; a blocked peer link must not blank someone’s screen.
        if (CurrentUrl.Length > 0)
            SetStatus(new(WorldBrowserState.Ready, CurrentUrl, reason));
        else
            SetStatus(new(WorldBrowserState.Blocked, target, reason));
    }

    // Scroll sync.
    public void ApplyScroll(WorldBrowserScroll scroll)
    {
        if (core is null || disposed || !scroll.IsValid()) return;
        ScrollFellShort = false;
        // The page is not ready yet: hold the scroll until navigation completes.
        if (Status.State != WorldBrowserState.Ready) { pendingScroll = scroll; return; }
        pendingScroll = null;
        PostScroll(scroll);
    }
    private void PostScroll(WorldBrowserScroll scroll)
    {
        // Both the absolute offset and the ratio are sent, plus the anchor when known; the page
        // script uses y only when its scroll height is within 2 px of h, else the anchor, else the
        // ratio.
        var message = new Dictionary<string, object> { ["t"] = "go", ["y"] = scroll.Y, ["x"] = scroll.X,
                                                       ["h"] = scroll.Height, ["r"] = scroll.Ratio };
        if (scroll.Anchor is { } anchor) { message["a"] = anchor; message["ao"] = scroll.AnchorOffset ?? 0; }
        if (scroll.Container is { } container) message["sc"] = container;
        Post(JsonSerializer.Serialize(message));
    }
    private void Post(string json)
    {
        try { core?.PostWebMessageAsJson(json); }
        catch (Exception e) when (e is not OutOfMemoryException)
        { AppLog.Info("WorldBrowser", "post failed: " + e.Message); }
    }

    /// <summary>
    /// Input takes 0..1 panel coordinates. They are clamped and scaled to raster pixels: (0.5,
    /// 0.25) on an 800×600 view at scale 1.5 gives (600, 225).
    /// </summary>
    private Point ToInput(double x, double y)
        => new(Math.Clamp(x, 0, 1) * viewWidth * scale, Math.Clamp(y, 0, 1) * viewHeight * scale);

    /// <summary>
    /// viewWidth is 0 until the first ApplySize, and input before that would map every point to the
    /// origin.
    /// </summary>
    private bool CanInput => composition is not null && !suspended && viewWidth > 0;

    /// <summary>A tap on the panel goes to the page as one.</summary>
    public void Click(double x, double y) { if (!CanInput) return; NoteLocalInput();
        Press(x, y);
    }

    /// <summary>A press another user made, replayed here; skipped on a sign-in page or after a sign-in on this PC.</summary>
    public void ReplayClick(double x, double y) { if (!CanInput) return;
        // A replay does not call NoteLocalInput, so another user's press never counts as this
        // machine driving or signing in.
        if (PageHasPassword || SignedInOnThisPc) { SkippedReplays++; return; }
        Press(x, y);
    }

    private void Press(double x, double y)
    {
        var p = ToInput(x, y);
        // A move first, so the page sees hover and the target under the pointer before the button
        // goes down.
        composition!.SendMouseInput(CoreWebView2MouseEventKind.Move, CoreWebView2MouseEventVirtualKeys.None, 0, p);
        composition.SendMouseInput(CoreWebView2MouseEventKind.LeftButtonDown, CoreWebView2MouseEventVirtualKeys.LeftButton, 0, p);
        composition.SendMouseInput(CoreWebView2MouseEventKind.LeftButtonUp, CoreWebView2MouseEventVirtualKeys.None, 0, p);
    }

    /// <summary>A wheel notch: Chromium scrolls on the wheel itself and no left button has to be held.</summary>
    public void Wheel(int delta, double x, double y) { if (!CanInput || delta == 0) return; NoteLocalInput();
        // The delta is cast to uint; negative values keep their bit pattern, which WebView2 reads
        // as a signed wheel delta.
        composition!.SendMouseInput(CoreWebView2MouseEventKind.Wheel, CoreWebView2MouseEventVirtualKeys.None,
            (uint)delta, ToInput(x, y));
    }

    /// <summary>Hover and press separately, for drags that cross the view's edge.</summary>
    public void MouseDown(double x, double y) { if (!CanInput) return; NoteLocalInput();
        var p = ToInput(x, y);
        composition!.SendMouseInput(CoreWebView2MouseEventKind.Move, CoreWebView2MouseEventVirtualKeys.None, 0, p);
        composition.SendMouseInput(CoreWebView2MouseEventKind.LeftButtonDown, CoreWebView2MouseEventVirtualKeys.LeftButton, 0, p);
    }
    public void MouseDrag(double x, double y) { if (!CanInput) return; NoteLocalInput();
        composition!.SendMouseInput(CoreWebView2MouseEventKind.Move, CoreWebView2MouseEventVirtualKeys.LeftButton, 0, ToInput(x, y));
    }
    public void MouseUp(double x, double y) { if (!CanInput) return; NoteLocalInput();
        composition!.SendMouseInput(CoreWebView2MouseEventKind.LeftButtonUp, CoreWebView2MouseEventVirtualKeys.None, 0, ToInput(x, y));
    }

    /// <summary>Text typed on this machine, inserted by the page script into the focused field,
    /// selection replaced.</summary>
    public void SendText(string text) { if (core is null || text.Length == 0) return; NoteLocalInput();
        Post(JsonSerializer.Serialize(new { t = "text", v = text }));
    }

    /// <summary>
    /// The key name travels as a string; the page script handles Enter, Backspace, Delete, Tab,
    /// ShiftTab, Escape, arrows, PageUp/PageDown, Space, Home and End, and otherwise only fires
    /// keydown and keyup.
    /// </summary>
    public void SendKey(string key) { if (core is null) return; NoteLocalInput(); Post(JsonSerializer.Serialize(new { t = "key", k = key })); }

    /// <summary>The page's own scroll position, for tests.</summary>
    public async Task<string> ReadPageScrollForTestAsync()
    {
        if (core is null) return "";
        return await core.ExecuteScriptAsync(
            "JSON.stringify({y: (document.scrollingElement||document.documentElement).scrollTop, h: (document.scrollingElement||document.documentElement).scrollHeight, active: document.activeElement ? document.activeElement.tagName : ''})");
    }

    public void SetAudible(bool value)
    {
        // audible starts false to match the IsMuted set in ConfigureSecurity.
        if (core is null || audible == value) return;
        audible = value;
        core.IsMuted = !value;
    }
    /// <summary>Hover alone, inside the page's own viewport or from outside it (Leave).</summary>
    public void Move(double x, double y) { if (!CanInput) return;
        composition!.SendMouseInput(CoreWebView2MouseEventKind.Move, CoreWebView2MouseEventVirtualKeys.None, 0, ToInput(x, y));
    }

    public void Leave() { if (!CanInput) return;
        composition!.SendMouseInput(CoreWebView2MouseEventKind.Leave, CoreWebView2MouseEventVirtualKeys.None, 0, default);
    }

    /// <summary>Stop capturing and hide the view until Resume.</summary>
    public void Suspend()
    {
        if (suspended || controller is null || core is null) return;
        suspended = true;
        // The capture stops and the bitmap is dropped first so no frame of a suspended page is
        // drawn.
        capture?.Stop();
        DropBitmap();
        controller.IsVisible = false;
        // TrySuspendAsync runs without awaiting; its failure is only logged.
        _ = TrySuspendAsync(core);
    }

    private static async Task TrySuspendAsync(CoreWebView2 webView)
    {
        try { await webView.TrySuspendAsync(); }
        catch (Exception e) { AppLog.Info("WorldBrowser", "suspend failed: " + e.Message); }
    }
    public void Resume()
    {
        if (!suspended || controller is null || core is null) return;
        suspended = false;
        // Resume is called before the view is shown again, so input and paint reach a running
        // page.
        try { core.Resume(); }
        catch (Exception e) { AppLog.Info("WorldBrowser", "resume failed: " + e.Message); }
        controller.IsVisible = true;
    }

    private void OnNavigationStarting(CoreWebView2 sender, CoreWebView2NavigationStartingEventArgs e)
    {
        var target = e.Uri;
        if (!WorldBrowserUrlPolicy.IsAllowedNavigation(target, allowedDomains, out var error))
        {
            e.Cancel = true;
            Refuse(target, error);
            return;
        }
        // A navigation nobody asked for ends here: not driven from this machine, not a sign-in,
        // not a redirect, not the page being followed, and outside the follow grace.
        var now = Environment.TickCount64;
        // Any of these lets the navigation through: local input within 4 s, sign-in input within
        // 120 s, a redirect, about:blank, the followed or current page, or within 5 s of starting
        // a follow.
        if (!IsDriving(now) && !IsSigningIn(now) && !e.IsRedirected
            && !string.Equals(target, "about:blank", StringComparison.OrdinalIgnoreCase)
            && !WorldBrowserUrlPolicy.SameTarget(target, expectedUrl)
            && !WorldBrowserUrlPolicy.SameTarget(target, CurrentUrl)
            && now - followStartedMs > FollowGraceMs)
        {
            e.Cancel = true;
            BlockedNavigations++;
            LastBlockedUrl = target;
            LogBlocked(target, now);
            return;
        }
        // The password flag belongs to the page being left; the new page's script reports its own.
        PageHasPassword = false;
        SetStatus(new(WorldBrowserState.Loading, target));
        if (!Uri.TryCreate(target, UriKind.Absolute, out var uri) || uri!.HostNameType != UriHostNameType.Dns)
            return;
        var host = uri.IdnHost.ToLowerInvariant();
        // Only a cached verdict can cancel synchronously; an uncached name is looked up in the
        // background and the page is left afterwards if it proves local or cannot be looked up.
        if (dnsVerdicts.TryGetValue(host, out var known) && Environment.TickCount64 - known.At < DnsTtlMs)
        {
            if (known.Blocked)
            {
                e.Cancel = true;
                Refuse(target, "宅内の機器を指す名前は開けません");
            }
            return;
        }
        _ = LeaveIfLocalNameAsync(host, target);
    }

    private void LogBlocked(string target, long now)
    {
        // Logs at most once every 10 s, while the counter still counts each block.
        if (now - lastBlockedLogMs < BlockedLogIntervalMs) return;   // a rebound page can try dozens of times
        lastBlockedLogMs = now;
        string Ago(long at) => at == Never ? "-" : $"{(now - at) / 1000.0:0.0}s";
        var printable = Uri.TryCreate(target, UriKind.Absolute, out var parsed)
            ? WorldBrowserUrlPolicy.StripTracking(parsed!) : target;
        if (printable.Length > 200) printable = printable[..200] + "…";
        AppLog.Info("WorldBrowser", $"blocked navigation (not driving) to {printable}; input {Ago(lastLocalInputMs)} ago, " +
            $"sign-in input {Ago(lastSignInInputMs)} ago, follow {Ago(followStartedMs)} ago, blocked {BlockedNavigations}");
    }

    /// <summary>
    /// These patterns match by prefix, so "*://100.*" or "*://172.*" also catch public addresses
    /// and names starting that way; OnWebResourceRequested answers 403 only where IsLocalResource
    /// agrees.
    /// </summary>
    private static readonly string[] LocalResourceFilters =
    {
        "*://localhost*", "*://127.*", "*://10.*", "*://192.168.*", "*://172.*",
        "*://169.254.*", "*://100.*", "*://0.*", "*://[*",
        "*.local/*", "*.localhost/*", "*.lan/*", "*.internal/*", "*.home.arpa/*",
    };

    private async Task LeaveIfLocalNameAsync(string host, string target)
    {
        if (!await IsLocalNameAsync(host) || core is null || disposed) return;
        // A verdict that ends after the view has moved on to another name leaves that page alone.
        if (Uri.TryCreate(Status.Url, UriKind.Absolute, out var shown) && shown!.IdnHost.ToLowerInvariant() != host) return;
        core.Navigate("about:blank");
        Refuse(target, "宅内の機器を指す名前は開けません");
    }

    private void OnFrameNavigationStarting(CoreWebView2 sender, CoreWebView2NavigationStartingEventArgs e)
    {
        if (!WorldBrowserUrlPolicy.IsAllowedFrame(e.Uri)) e.Cancel = true;
    }

    private void OnNewWindowRequested(CoreWebView2 sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        e.Handled = true;
        // Pop-ups never open a window; a user-initiated one from this machine while driving opens
        // in this view if the allow-list admits it.
        if (e.IsUserInitiated && core is not null && IsDriving(Environment.TickCount64)
            && WorldBrowserUrlPolicy.IsAllowedNavigation(e.Uri, allowedDomains, out _))
            core.Navigate(e.Uri);
    }

    private static void OnDownloadStarting(CoreWebView2 sender, CoreWebView2DownloadStartingEventArgs e)
    {
        e.Cancel = true;
        e.Handled = true;
    }

    private static void OnPermissionRequested(CoreWebView2 sender, CoreWebView2PermissionRequestedEventArgs e)
    {
        e.State = CoreWebView2PermissionState.Deny;
        e.Handled = true;
    }

    private static void OnLaunchingExternalUriScheme(CoreWebView2 sender, CoreWebView2LaunchingExternalUriSchemeEventArgs e)
        => e.Cancel = true;

    private static void OnBasicAuthenticationRequested(CoreWebView2 sender, CoreWebView2BasicAuthenticationRequestedEventArgs e)
        => e.Cancel = true;

    /// <summary>
    /// Default script dialogs are turned off, so leaving the event unhandled lets the page carry on
    /// without a dialog.
    /// </summary>
    private static void OnScriptDialogOpening(CoreWebView2 sender, CoreWebView2ScriptDialogOpeningEventArgs e)
    {
        // No deferral: nobody is here to answer one and it would block the peer's page.
    }

    private void OnWebResourceRequested(CoreWebView2 sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        if (TestPage is { } testPage && e.Request.Uri.StartsWith(testPage.Prefix, StringComparison.Ordinal))
        {
            var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(testPage.Html));
            e.Response = environment.CreateWebResourceResponse(stream.AsRandomAccessStream(), 200, "OK",
                "Content-Type: text/html; charset=utf-8");
            return;
        }
        if (!WorldBrowserUrlPolicy.IsLocalResource(e.Request.Uri)) return;
        // Answered empty rather than cancelled: a subresource, a worker, or a document
        // that reached a local address.
        e.Response = environment.CreateWebResourceResponse(null, 403, "Forbidden", "");
    }

    private void OnNavigationCompleted(CoreWebView2 sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        var url = sender.Source;
        if (string.Equals(url, "about:blank", StringComparison.OrdinalIgnoreCase))
        {
            // Keep what was there, unless "Loading..." was drawn and nothing is coming.
            if (Status.State is WorldBrowserState.Starting or WorldBrowserState.Loading)
                SetStatus(new(WorldBrowserState.NoPage));
            return;
        }
        // A follower adopts wherever the page ended up, including redirects, so later navigations
        // are checked against that URL.
        if (e.IsSuccess && !IsDriving(Environment.TickCount64)) expectedUrl = url;
        if (e.IsSuccess)
        {
            SetStatus(new(WorldBrowserState.Ready, url));
        }
        else if (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled)
        {
            // Superseded by another navigation; that one decides the state.
            return;
        }
        else if (e.HttpStatusCode >= 400)
        {
            SetStatus(new(WorldBrowserState.Failed, url, $"HTTP {e.HttpStatusCode}"));
        }
        else if (Status.State != WorldBrowserState.Blocked)
        {
            SetStatus(new(WorldBrowserState.Failed, url, e.WebErrorStatus.ToString()));
        }
        if (Status.State == WorldBrowserState.Ready && pendingScroll is { } held)
        {
            pendingScroll = null;
            PostScroll(held);
        }
    }

    private void OnSourceChanged(CoreWebView2 sender, CoreWebView2SourceChangedEventArgs e)
    {
        // about:blank is kept as an empty CurrentUrl so Refuse and ShowsPage treat it as no page.
        CurrentUrl = sender.Source == "about:blank" ? "" : sender.Source;
        if (CurrentUrl.Length > 0 && IsDriving(Environment.TickCount64) && !WorldBrowserUrlPolicy.SameTarget(CurrentUrl, expectedUrl))
        {
            // Clicking a link, typing an address, following a redirect: report where this machine went.
            expectedUrl = CurrentUrl;
            // Only the last four reported URLs are kept; IsReported uses them to recognise this
            // machine's own navigation coming back from the room.
            if (reportedUrls.Count == 4) reportedUrls.RemoveAt(0);
            reportedUrls.Add(CurrentUrl);
            UserNavigated?.Invoke(this, CurrentUrl);
        }
        Changed?.Invoke(this);
    }

    private void OnHistoryChanged(CoreWebView2 sender, object e)
    {
        // A fragment change stays within one document and reports only here.
        var url = sender.Source == "about:blank" ? "" : sender.Source;
        if (url.Length > 0 && !string.Equals(url, CurrentUrl, StringComparison.Ordinal))
            OnSourceChanged(sender, null!);
    }

    private void OnWebMessageReceived(CoreWebView2 sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string message;
        try { message = e.TryGetWebMessageAsString(); }
        catch (ArgumentException) { return; }                // not a string; the page does not matter
        // Messages over 2048 characters are dropped before parsing; the page script's records are
        // far shorter.
        if (message is null || message.Length > 2048) return;
        if (!WorldBrowserPageMessage.TryParse(message, out var t, out var scroll)) return;
        if (t == "short") { ScrollFellShort = true; Changed?.Invoke(this); return; }
        if (t == "pw" || t == "nopw") { PageHasPassword = t == "pw";
            // A password field appearing while this machine drives starts the sign-in hold from
            // that input's time.
            if (PageHasPassword && IsDriving(Environment.TickCount64)) lastSignInInputMs = lastLocalInputMs;
            Changed?.Invoke(this); return; }
        // The flag stays set for every host in this process until the last one disposes, so
        // replayed clicks stay skipped on all of them.
        if (t == "signin") { SignedInOnThisPc = true; lastSignInInputMs = Environment.TickCount64; Changed?.Invoke(this); return; }
        // Scroll reports are forwarded only while driving, so a scroll from a follow cannot echo
        // back to the room.
        if (scroll is not null && IsDriving(Environment.TickCount64))
        {
            ScrollReported?.Invoke(this, scroll);
        }
    }
    private void OnCursorChanged(CoreWebView2CompositionController sender, object e)
    {
        try
        {
            var cursor = sender.Cursor;
            // A null cursor or a failing read falls back to the arrow with Id 0.
            Cursor = cursor?.Type ?? CoreCursorType.Arrow;
            CursorId = cursor?.Id ?? 0;
        }
        catch (Exception e2) when (e2 is not OutOfMemoryException) { Cursor = CoreCursorType.Arrow; CursorId = 0; }
        CursorChanged?.Invoke(this);
    }

    private void OnDocumentTitleChanged(CoreWebView2 sender, object e)
    {
        Title = sender.DocumentTitle;
        Changed?.Invoke(this);
    }

    private void OnProcessFailed(CoreWebView2 sender, CoreWebView2ProcessFailedEventArgs e)
    {
        AppLog.Info("WorldBrowser", $"process failed: {e.ProcessFailedKind} ({e.Reason})");
        // Only a browser process exit needs a new host; a render process exit is recovered by
        // reloading this one.
        if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
        {
            // The controller is gone; the scene asks for a fresh view instead of this host guessing.
            NeedsRestart = true;
            SetStatus(new(WorldBrowserState.Unavailable, CurrentUrl, e.ProcessFailedKind.ToString()));
        }
        else if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited)
        {
            // A page reloaded because its render process died gets a fresh follow grace.
            followStartedMs = Environment.TickCount64;
            sender.Reload();
        }
    }

    private void SetStatus(WorldBrowserStatus status)
    {
        // Repeated equal statuses raise Changed only once.
        if (Status == status) return;
        Status = status;
        Changed?.Invoke(this);
    }

    private void DropBitmap()
    {
        bitmap?.Dispose();
        bitmap = null;
        bitmapDevice = null;
    }

    private void DropCapture()
    {
        DropBitmap();
        capture?.Dispose();
        capture = null;
        captureItem = null;
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        // The counter is clamped at 0 so an extra dispose cannot make it go negative and keep the
        // sign-in flag set later.
        if (--liveHosts <= 0)
        {
            liveHosts = 0;
            SignedInOnThisPc = false;
        }
        DropCapture();
        // Handlers are cleared before the controller closes so no event reaches subscribers during
        // teardown.
        Changed = null;
        UserNavigated = null;
        ScrollReported = null;
        CursorChanged = null;
        try
        {
            if (composition is not null)
            {
                composition.CursorChanged -= OnCursorChanged;
                composition.RootVisualTarget = null;
            }
            controller?.Close();
        }
        catch (Exception e)
        {
            AppLog.Info("WorldBrowser", "close failed: " + e.Message);
        }
        root?.Dispose();
        root = null;
        core = null;
        controller = null;
        composition = null;
    }
}
