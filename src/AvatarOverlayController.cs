/*
 * Runs one always-on-top desktop window per room member that shows their figure, icon or a preset
 * placeholder and moves it with their voice level. SyncMembers creates and removes per-user
 * entries. BeginLoad bumps the entry's generation and starts LoadAsync, which fetches a file and
 * passes it through ApplyFileAsync into DecodeAndApplyAsync to set the window image. A UI-thread
 * dispatcher timer calls Tick about every 33 ms to feed mic levels into each entry's motion and
 * advance animation frames. Generation counters and the shared cancellation source make late async
 * results drop out, and placement and width persist per user in the app settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;

namespace PribeZa;

// AvatarMemberDesc (the desired state for one avatar overlay) stands in AvatarMemberDesc.cs.

internal sealed class AvatarOverlayController
{
  /// <summary>
  /// Single shared controller; its timer and windows belong to the UI thread that first enables it.
  /// </summary>
  public static AvatarOverlayController Instance { get; } = new();
  /// <summary>
  /// Timer interval of about 30 ticks per second; Tick also uses it as the elapsed time when the
  /// clock delta is zero or negative.
  /// </summary>
  private const int FrameMs = 33;
  /// <summary>
  /// The default width is chosen so the image height is a quarter of the work-area height.
  /// </summary>
  private const double DefaultHeightFraction = 0.25;
  /// <summary>
  /// Every width the controller sets (saved, default, resized) is clamped into MinWidth..MaxWidth.
  /// </summary>
  private const int MinWidth = 64;
  private const int MaxWidth = 2048;
  /// <summary>
  /// A peer's own reported mic levels are used only if they arrived within this window; otherwise
  /// PeerLevel falls back to the locally played audio level.
  /// </summary>
  private const int OldClientWindowMs = 1500;
  /// <summary>
  /// The playout delay for a peer is recomputed at most once per this many milliseconds.
  /// </summary>
  private const int DelayRecalcMs = 500;
  private const int ArrangeGap = 16;
  private const int ArrangeBottomMargin = 8;
  /// <summary>
  /// For preset and icon images, the "100%" size menu entry maps to this width.
  /// </summary>
  private const int PresetNominalWidth = 256;
  /// <summary>
  /// The size menu ids are MenuSizeBase plus the index into this array, so reordering it changes
  /// which id means which size.
  /// </summary>
  private static readonly int[] SizePercents = { 50, 75, 100, 150, 200 };

  private const int MenuEmote = 90;
  /// <summary>
  /// Size items take ids 100 through 104, which must stay below MenuMatchSize.
  /// </summary>
  private const int MenuSizeBase = 100;
  private const int MenuMatchSize = 110;
  private const int MenuArrange = 111;
  private const int MenuDim = 120;
  private const int MenuNameLabel = 121;
  private const int MenuChangeFigure = 130;
  private const int MenuResetPlacement = 131;
  private const int MenuAvatarPad = 132;
  private const int MenuHideAll = 140;
  /// <summary>
  /// Any menu id at or above this is read as an avatar-library index, so all fixed ids must stay
  /// below it.
  /// </summary>
  private const int MenuAvatarBase = 200;

  /// <summary>
  /// After a failed figure fetch, LoadAsync waits these many seconds before each of four more
  /// tries, 62 seconds in all.
  /// </summary>
  private static readonly int[] FigureRetryDelaysSec = { 2, 5, 15, 40 };

  private sealed class Entry
  {
    /// <summary>
    /// Replaced whole on each update; LoadAsync reads the URLs from it, so it must be set before
    /// BeginLoad.
    /// </summary>
    public AvatarMemberDesc Desc;
    /// <summary>
    /// Assigned in CreateEntry right after construction; if the constructor throws, the entry is
    /// never stored.
    /// </summary>
    public AvatarWindow Window = null!;
    public AvatarMotion Motion = new();
    /// <summary>Monotonic; a load/apply only writes when it still equals Generation.</summary>
    public int Generation;
    /// <summary>
    /// Path and kind of the file the last ApplyFileAsync accepted; decodes read from these.
    /// </summary>
    public string ImagePath = "";
    public FigureKind Kind = FigureKind.Preset;
    /// <summary>
    /// Pixel size of the source file, used for aspect ratio; a zero height makes the aspect fall
    /// back to 1.
    /// </summary>
    public int SourceW, SourceH;
    /// <summary>
    /// Zero until a saved or default width is chosen; after each decode it holds the real bitmap
    /// width.
    /// </summary>
    public int WidthPx;
    public FigureAnimation? Animation;
    /// <summary>
    /// -1 means no animation frame is shown, so the first FrameAt in Tick always counts as a
    /// change.
    /// </summary>
    public int AnimationFrameIndex = -1;
    /// <summary>
    /// Set once a screen position has been chosen; clearing it makes the next decode place the
    /// window again.
    /// </summary>
    public bool Placed;
    /// <summary>
    /// True after the first bitmap was shown; emotes, ticks, labels and arranging skip entries
    /// without it.
    /// </summary>
    public bool Loaded;
    /// <summary>
    /// Width and generation asked for while a decode was already running; zero width means none
    /// pending.
    /// </summary>
    public int PendingWidth;
    public int PendingGeneration;
    public bool Decoding;
    /// <summary>
    /// Smoothed playout delay in ms and the tick time it was last recalculated.
    /// </summary>
    public double DelayMs;
    public long DelayCalcAtMs;
    /// <summary>
    /// Whether PeerLevel last used the local playback level instead of the peer's reported levels;
    /// only read by the snapshot.
    /// </summary>
    public bool UsingFallback;
  }

  /// <summary>
  /// Keyed by user id; order keeps the member order from the last SyncMembers and can hold ids
  /// whose window creation failed.
  /// </summary>
  private readonly Dictionary<string, Entry> entries = new();
  private readonly List<string> order = new();
  private DispatcherQueueTimer? timer;
  private long lastTickMs;
  /// <summary>
  /// Created on enable and cancelled in DestroyAll; when null, calls fall back to
  /// CancellationToken.None.
  /// </summary>
  private CancellationTokenSource? cts;
  /// <summary>
  /// Created on first emote request and disposed with the windows.
  /// </summary>
  private DesktopEmoteOverlay? desktopEmotes;
  public bool Enabled { get; private set; }
  public event Action? EnabledChanged;

  /// <summary>Broadcasts the self figure URL to the peers.</summary>
  public Action<string>? SelfFigureBroadcaster;
  /// <summary>Opens the account settings (name/figure management).</summary>
  public Action? OpenAccountSettings;
  /// <summary>Open the overlay emote picker anchored at screen (x, y) for target <paramref name="userId"/> (source: self).</summary>
  public Action<string, int, int>? OpenEmotePicker;

  private static AppSetting.AvatarOverlaySetting Setting => AppSetting.Instance.uiSetting.avatarOverlay;
  private static SessionManager Session => SessionManager.Instance;

  /// <summary>Turns the overlay on or off with the members it already shows (the room passes them in SyncMembers).</summary>
  public void SetEnabled(bool on) => SetEnabled(on, order.Where(entries.ContainsKey).Select(key => entries[key].Desc).ToList());

  /// <summary>
  /// Only persisted; Tick reads the flag every frame, so nothing else needs updating.
  /// </summary>
  public void SetDimWhenSilent(bool on) { Setting.dimWhenSilent = on; SaveSetting(); }

  public void SetShowNameLabel(bool on) { Setting.showNameLabel = on; SaveSetting(); ApplyDisplayOptions(); }

  /// <summary>
  /// The setting is saved even when the state does not change; re-enabling while on only resyncs
  /// members, and EnabledChanged fires here only on a real transition.
  /// </summary>
  public void SetEnabled(bool on, IReadOnlyList<AvatarMemberDesc> members)
  {
    Setting.enabled = on;
    SaveSetting();
    if (on == Enabled)
    {
      if (on) SyncMembers(members);
      return;
    }
    Enabled = on;
    if (on)
    {
      // The new token must exist before SyncMembers so the loads it starts can be cancelled by
      // DestroyAll.
      cts = new CancellationTokenSource();
      EnsureTimer();
      SyncMembers(members);
    }
    else
    {
      DestroyAll();
    }
    EnabledChanged?.Invoke();
  }

  /// <summary>
  /// Unlike SetEnabled, leaves the saved enabled preference untouched, so the overlay can come back
  /// in the next room.
  /// </summary>
  public void OnRoomLeft()
  {
    if (!Enabled && entries.Count == 0) return; // idempotent
    Enabled = false;
    DestroyAll();
    EnabledChanged?.Invoke();
  }

  private void DestroyAll()
  {
    // Cancelling first makes in-flight loads stop at their next check instead of touching disposed
    // windows.
    cts?.Cancel();
    cts = null;
    AvatarPadWindow.CloseIfOpen();
    desktopEmotes?.Dispose();
    desktopEmotes = null;
    // Each dispose is guarded so one failing window does not keep the rest open.
    foreach (var e in entries.Values) { try { e.Window.Dispose(); } catch (Exception ex) { DevLog.WriteException(ex.Message, ex); } }
    entries.Clear();
    order.Clear();
    timer?.Stop();
    // Cleared so EnsureTimer builds a fresh timer on the next enable.
    timer = null;
  }

  /// <summary>Animate <paramref name="kind"/> from source's head to target's head (both must be loaded entries).</summary>
  public bool TryShowEmote(string sourceKey, string targetKey, EmoteKind kind, int count, uint seed)
  {
    // Emotes fly between two visible avatars, so both entries must exist and have shown an image.
    if (!Enabled || !entries.TryGetValue(sourceKey, out var src) || !src.Loaded || !entries.TryGetValue(targetKey, out var dst) || !dst.Loaded) return false;
    desktopEmotes ??= new DesktopEmoteOverlay(GetEmoteAnchor);
    return desktopEmotes.TrySpawn(sourceKey, targetKey, kind, count, seed);
  }

  /// <summary>Keep an emote pinned above the target avatar. Returns false if not enabled or the
  /// target entry is not found or not loaded.</summary>
  public bool TryShowPinnedEmote(string targetKey, EmoteKind kind)
  {
    if (!Enabled || !entries.TryGetValue(targetKey, out var tgt) || !tgt.Loaded) return false;
    desktopEmotes ??= new DesktopEmoteOverlay(GetEmoteAnchor);
    return desktopEmotes.TryPin(targetKey, kind);
  }

  public void ClearPinnedEmote(string targetKey) => desktopEmotes?.ClearPin(targetKey);

  /// <summary>
  /// Returning null tells the emote overlay the avatar has no usable image; otherwise gives the
  /// head point and image width.
  /// </summary>
  private (EmotePoint anchor, float imageDip)? GetEmoteAnchor(string key)
  {
    if (!entries.TryGetValue(key, out var e) || !e.Loaded || !e.Window.HasImage) return null;
    return (e.Window.GetHeadAnchor(), e.Window.ImageWidth);
  }

  /// <summary>
  /// Creates the repeating frame timer once; throws when called off a thread with a dispatcher
  /// queue.
  /// </summary>
  private void EnsureTimer()
  {
    if (timer != null) return;
    var dq = DispatcherQueue.GetForCurrentThread();
    if (dq is null) throw new InvalidOperationException("AvatarOverlayController must run on the UI thread");
    timer = dq.CreateTimer();
    timer.Interval = TimeSpan.FromMilliseconds(FrameMs);
    timer.IsRepeating = true;
    timer.Tick += (_, _) => Tick();
    // Resetting the tick clock keeps the first frame's delta from spanning the time the timer was
    // stopped.
    lastTickMs = Environment.TickCount64;
    timer.Start();
  }

  /// <summary>
  /// Rebuilds order from the given list, updates or creates entries, then disposes entries for
  /// users no longer listed.
  /// </summary>
  public void SyncMembers(IReadOnlyList<AvatarMemberDesc> members)
  {
    // Skips the no-op early so a late call after disable creates nothing.
    if (!Enabled) return; // stale dispatch after toggle-off: must not resurrect a window
    var alive = new HashSet<string>();
    order.Clear();
    foreach (var d in members)
    {
      // Members without a user id get no window and are not kept alive.
      if (string.IsNullOrEmpty(d.UserId)) continue;
      alive.Add(d.UserId);
      order.Add(d.UserId);
      if (entries.TryGetValue(d.UserId, out var e))
      {
        // ConnName/Name changes for an existing user don't need a reload; only figure/icon URL changes do.
        var figureChanged = e.Desc.FigureUrl != d.FigureUrl;
        // An icon change is ignored while a real figure is shown, since the icon would not be
        // displayed anyway.
        var iconChanged = e.Desc.IconUrl != d.IconUrl && e.Kind != FigureKind.Figure;
        var nameChanged = e.Desc.Name != d.Name;
        e.Desc = d;
        if (nameChanged) ApplyLabel(e);
        if (figureChanged || iconChanged) BeginLoad(e);
      }
      else
      {
        CreateEntry(d);
      }
    }
    // Keys are collected first because the dictionary cannot be changed while it is enumerated.
    var removed = new List<string>();
    foreach (var key in entries.Keys) if (!alive.Contains(key)) removed.Add(key);
    foreach (var key in removed) { entries[key].Window.Dispose(); entries.Remove(key); }
  }

  /// <summary>A peer's figure URL changed: reload through the same path BeginLoad uses.</summary>
  public void UpdateFigure(string userId, string url)
  {
    // Unknown users and unchanged URLs do nothing; a real change goes through a new load
    // generation.
    if (!entries.TryGetValue(userId, out var e)) return;
    if (e.Desc.FigureUrl == url) return;
    e.Desc = e.Desc with { FigureUrl = url };
    BeginLoad(e);
  }

  /// <summary>Show a figure file from disk on the self entry at once, without waiting for the upload round trip.</summary>
  public void ApplySelfLocalFigure(string path)
  {
    // Bumping the generation makes any running LoadAsync for the self entry drop its result, so
    // the local file is not overwritten by an older fetch.
    if (!Enabled || string.IsNullOrEmpty(path)) return;
    foreach (var entry in entries.Values)
    {
      if (!entry.Desc.IsSelf) continue;
      var gen = ++entry.Generation;
      ApplyFileAsync(entry, path, FigureKind.Figure, gen, cts?.Token ?? CancellationToken.None).Forget("AvatarOverlayController.ApplyFile");
      return;
    }
  }

  /// <summary>The own account's figure URL changed: update the self entry and broadcast it.</summary>
  public void NotifySelfFigureChanged(string url)
  {
    // Only the first self entry is updated; the broadcast runs even when no self entry exists.
    foreach (var entry in entries.Values)
    {
      if (!entry.Desc.IsSelf) continue;
      UpdateFigure(entry.Desc.UserId, url);
      break;
    }
    try { SelfFigureBroadcaster?.Invoke(url); }
    catch (Exception ex) { DevLog.WriteException(ex.Message, ex); }
  }

  public void ApplyDisplayOptions()
  {
    foreach (var entry in entries.Values) ApplyLabel(entry);
  }

  /// <summary>
  /// A window that fails to construct is logged and skipped; the entry is stored before loading so
  /// DecodeAndApplyAsync's presence check passes.
  /// </summary>
  private void CreateEntry(AvatarMemberDesc d)
  {
    var entry = new Entry { Desc = d };
    try { entry.Window = new AvatarWindow(d.UserId); }
    catch (Exception ex) { DevLog.WriteException(ex.Message, ex); return; }
    entry.Window.Moved += OnWindowMoved;
    entry.Window.Wheel += OnWindowWheel;
    entry.Window.ContextMenuRequested += OnContextMenu;
    var saved = Setting.Find(d.UserId);
    // A saved width outside the range is clamped, for example 4000 becomes 2048.
    if (saved is { widthPx: > 0 }) entry.WidthPx = Math.Clamp(saved.widthPx, MinWidth, MaxWidth);
    entries[d.UserId] = entry;
    BeginLoad(entry);
  }

  /// <summary>
  /// Each call starts a new generation, so any earlier load for the entry discards its results at
  /// its next check.
  /// </summary>
  private void BeginLoad(Entry e)
  {
    var gen = ++e.Generation;
    var ct = cts?.Token ?? CancellationToken.None;
    LoadAsync(e, gen, ct).Forget("AvatarOverlayController.Load");
  }

  /// <summary>
  /// Shows the preset once if nothing is loaded, then tries the figure, then the icon, then keeps
  /// or restores the preset, and finally retries the figure on a schedule; every step rechecks
  /// generation and cancellation after each await.
  /// </summary>
  private async Task LoadAsync(Entry e, int gen, CancellationToken ct)
  {
    try
    {
      var userId = e.Desc.UserId;
      var figureUrl = e.Desc.FigureUrl;
      var iconUrl = e.Desc.IconUrl;
      // 1. Placeholder first so a window exists at all.
      if (!e.Loaded)
        await ApplyFileAsync(e, CloudFigureStore.PresetPath(userId), FigureKind.Preset, gen, ct);
      // 2. Real figure, else icon, else keep preset.
      var wantsFigure = CloudFigureStore.IsAcceptableFigureUrl(figureUrl, userId);
      // When a figure is already shown and a new figure URL is wanted, the old figure stays
      // visible instead of dropping to the icon while the new one is fetched.
      var keepShownFigure = wantsFigure && e.Loaded && e.Kind == FigureKind.Figure;
      string? path = null;
      var kind = FigureKind.Preset;
      if (wantsFigure) { path = await CloudFigureStore.GetFileAsync(userId, figureUrl, FigureKind.Figure, ct); if (path != null) kind = FigureKind.Figure; }
      if (gen != e.Generation || ct.IsCancellationRequested) return;
      if (path == null && !keepShownFigure)
      {
        (path, kind) = await LoadIconOrNullAsync(userId, iconUrl, ct);
      }
      if (gen != e.Generation || ct.IsCancellationRequested) return;
      // With nothing found and no figure to keep, an icon or figure on screen is replaced by the
      // preset; a preset already shown is left alone.
      if (path != null) await ApplyFileAsync(e, path, kind, gen, ct);
      else if (!keepShownFigure && e.Loaded && e.Kind != FigureKind.Preset)
        await ApplyFileAsync(e, CloudFigureStore.PresetPath(userId), FigureKind.Preset, gen, ct);
      // 3. The figure may become available later: retry a few times.
      if (kind != FigureKind.Figure && wantsFigure)
      {
        // Retries run only when a figure is wanted but not yet shown; a cancelled Task.Delay
        // throws OperationCanceledException, which the catch below swallows.
        foreach (var delaySec in FigureRetryDelaysSec)
        {
          await Task.Delay(TimeSpan.FromSeconds(delaySec), ct);
          if (gen != e.Generation || ct.IsCancellationRequested) return;
          var late = await CloudFigureStore.GetFileAsync(userId, figureUrl, FigureKind.Figure, ct);
          if (gen != e.Generation || ct.IsCancellationRequested) return;
          if (late != null) { await ApplyFileAsync(e, late, FigureKind.Figure, gen, ct); return; }
        }
        // Retries exhausted: replace a still-shown old figure with the icon or the preset.
        if (keepShownFigure)
        {
          // All retries failed, so a kept old figure is finally replaced by the icon, or by the
          // preset if the icon is unavailable.
          var (p, k) = await LoadIconOrNullAsync(userId, iconUrl, ct);
          if (gen != e.Generation || ct.IsCancellationRequested) return;
          await ApplyFileAsync(e, p ?? CloudFigureStore.PresetPath(userId), p != null ? k : FigureKind.Preset, gen, ct);
        }
      }
    }
    catch (OperationCanceledException) { }
    catch (Exception ex) { DevLog.WriteException(ex.Message, ex); }
  }

  /// <summary>
  /// Yields (null, Preset) when the icon URL is not acceptable or its fetch returns no file;
  /// otherwise the large variant of the icon.
  /// </summary>
  private static async Task<(string? path, FigureKind kind)> LoadIconOrNullAsync(string userId, string iconUrl, CancellationToken ct)
  {
    if (!CloudFigureStore.IsAcceptableIconUrl(iconUrl)) return (null, FigureKind.Preset);
    var p = await CloudFigureStore.GetFileAsync(userId, CloudFigureStore.PreferLargeIcon(iconUrl), FigureKind.Icon, ct);
    return p != null ? (p, FigureKind.Icon) : (null, FigureKind.Preset);
  }

  /// <summary>
  /// Only the image size is read here; a null size or stale generation leaves the current image
  /// untouched, and an existing width is kept so a user-chosen size survives figure changes.
  /// </summary>
  private async Task ApplyFileAsync(Entry e, string path, FigureKind kind, int gen, CancellationToken ct)
  {
    var size = await CloudFigureStore.ReadSizeAsync(path);
    if (size is null || gen != e.Generation || ct.IsCancellationRequested) return;
    e.SourceW = size.Value.w; e.SourceH = size.Value.h;
    e.ImagePath = path;
    e.Kind = kind;
    e.Animation = null;
    e.AnimationFrameIndex = -1;
    if (e.WidthPx <= 0) e.WidthPx = DefaultWidthFor(e);
    await DecodeAndApplyAsync(e, e.WidthPx, gen, ct);
  }

  /// <summary>
  /// Runs at most one decode per entry; a call arriving while busy records its width and generation
  /// and returns, and the running loop picks it up. Example: a decode at 200 is running, the wheel
  /// asks for 210 and then 220; only 220 is kept and decoded next.
  /// </summary>
  private async Task DecodeAndApplyAsync(Entry e, int width, int gen, CancellationToken ct)
  {
    if (e.Decoding) { e.PendingWidth = width; e.PendingGeneration = gen; return; } // coalesce: the latest requested width wins
    e.Decoding = true;
    try
    {
      while (true)
      {
        // Cleared before decoding so only requests that arrive during this decode count as
        // pending.
        e.PendingWidth = 0;
        // Only figures are decoded as animations; icons and presets become a single bitmap.
        FigureAnimation? animation = e.Kind == FigureKind.Figure ? await CloudFigureStore.DecodeScaledAnimationAsync(e.ImagePath, width, ct) : null;
        var animationFrameIndex = -1;
        var bmp = animation != null
          ? animation.FrameAt(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), out animationFrameIndex)
          : await CloudFigureStore.DecodeScaledAsync(e.ImagePath, width, ct);
        // If a newer load generation began and already queued its own width, the loop restarts
        // with it instead of discarding the work.
        if (gen != e.Generation && e.PendingWidth > 0 && e.PendingGeneration == e.Generation) { gen = e.Generation; width = e.PendingWidth; continue; }
        // A result is dropped when its load was superseded, cancelled, or the user left and the
        // entry was removed.
        if (gen != e.Generation || ct.IsCancellationRequested || !entries.ContainsKey(e.Desc.UserId)) return;
        if (bmp != null)
        {
          // Icons are cut to a circle and presets get a circle of a per-user colour behind them.
          if (e.Kind == FigureKind.Icon) FigureComposer.ClipToCircle(bmp.Pixels, bmp.Width, bmp.Height);
          else if (e.Kind == FigureKind.Preset) FigureComposer.UnderlayCircle(bmp.Pixels, bmp.Width, bmp.Height, CloudAvatar.PresetBackgroundRgb(e.Desc.UserId));
          e.Animation = animation;
          e.AnimationFrameIndex = animationFrameIndex;
          // The decoded width may differ from the requested one; the window follows the REAL size.
          e.WidthPx = bmp.Width;
          e.Window.SetImage(bmp.Pixels, bmp.Width, bmp.Height);
          e.Window.SetLabel(e.Desc.Name, Setting.showNameLabel);
          // Placement waits for the first image because the window size depends on it.
          if (!e.Placed) PlaceInitial(e);
          e.Window.Render(e.Motion.OffsetFraction, e.Motion.Opacity, true);
          e.Window.Show();
          e.Loaded = true;
        }
        // The loop ends when nothing is pending or the pending width equals the one just decoded.
        if (e.PendingWidth <= 0 || e.PendingWidth == width) break;
        width = e.PendingWidth;
      }
    }
    finally { e.Decoding = false; }
  }

  /// <summary>
  /// Before the first image there is nothing to relabel; the first decode sets the label itself.
  /// </summary>
  private void ApplyLabel(Entry e)
  {
    if (!e.Loaded) return;
    e.Window.SetLabel(e.Desc.Name, Setting.showNameLabel);
    e.Window.Render(e.Motion.OffsetFraction, e.Motion.Opacity, true);
  }

  /// <summary>
  /// Falls back to a zero handle when the main window is missing or its handle cannot be read.
  /// </summary>
  private static nint MainHwnd
  {
    get { try { return App.MainWindow is null ? IntPtr.Zero : WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow); } catch { return IntPtr.Zero; } }
  }

  /// <summary>
  /// Height is a quarter of the work area, at least 50 px, and width follows the source aspect.
  /// Example: work area 1000 px tall, source 300x600, height 250, aspect 0.5, width 125.
  /// </summary>
  private int DefaultWidthFor(Entry e)
  {
    var work = AvatarWindow.GetWorkAreaFor(MainHwnd);
    var height = Math.Max(200, work.Bottom - work.Top) * DefaultHeightFraction;
    var aspect = e.SourceH > 0 ? (double)e.SourceW / e.SourceH : 1;
    return Math.Clamp((int)Math.Round(height * aspect), MinWidth, MaxWidth);
  }

  private void PlaceInitial(Entry e)
  {
    // Marked first, so a later reset is the only way to run placement again.
    e.Placed = true;
    var saved = Setting.Find(e.Desc.UserId);
    // A saved position is used only when both coordinates are non-negative and the window fits on
    // a monitor; otherwise it joins the bottom row.
    if (saved is { x: >= 0, y: >= 0 }
        && AvatarWindow.IsOnAnyMonitor(saved.x, saved.y, e.Window.WindowWidth, e.Window.WindowHeight))
    {
      e.Window.MoveTo(saved.x, saved.y);
      return;
    }
    PlaceInRow(e);
  }

  /// <summary>Append after the last already-placed avatar on the bottom row (left to right); wraps back to the left edge when the work area is full.</summary>
  private void PlaceInRow(Entry e)
  {
    // Only loaded avatars whose bottom edge lies within 4 px of the row line count; the new one
    // goes after the rightmost of them. Example: work-area left 0 and one avatar at x=16, 130 px
    // wide, gives x=162.
    var work = AvatarWindow.GetWorkAreaFor(MainHwnd);
    var bottom = work.Bottom - ArrangeBottomMargin;
    var x = work.Left + ArrangeGap;
    foreach (var other in entries.Values)
    {
      if (other == e || !other.Placed || !other.Loaded) continue;
      if (Math.Abs((other.Window.Y + other.Window.WindowHeight) - bottom) > 4) continue;
      var next = other.Window.X + other.Window.WindowWidth + ArrangeGap;
      if (next > x) x = next;
    }
    if (x + e.Window.WindowWidth > work.Right) x = work.Left + ArrangeGap; // simple wrap; no second row
    e.Window.MoveTo(x, bottom - e.Window.WindowHeight);
  }

  /// <summary>
  /// Moving every window far off screen first means no old position counts as a row member, so the
  /// row is rebuilt left to right in member order.
  /// </summary>
  private void ArrangeAll()
  {
    foreach (var e in entries.Values) { e.Window.MoveTo(-10000, -10000); }
    foreach (var userId in order)
    {
      if (!entries.TryGetValue(userId, out var e) || !e.Loaded) continue;
      PlaceInRow(e);
      RememberPlacement(e);
    }
    // Placements are remembered one by one but written to disk once.
    SaveSetting();
  }

  /// <summary>
  /// Stores position and current width together, so width changes also refresh the saved position.
  /// </summary>
  private void RememberPlacement(Entry e) => Setting.Remember(e.Desc.UserId, e.Window.X, e.Window.Y, e.WidthPx);

  private static void SaveSetting()
  { try { AppSetting.Instance.Save(); } catch (Exception ex) { DevLog.WriteException(ex.Message, ex); } }

  /// <summary>
  /// Every move event is saved at once.
  /// </summary>
  private void OnWindowMoved(AvatarWindow w)
  {
    if (!entries.TryGetValue(w.UserId, out var e)) return;
    RememberPlacement(e);
    SaveSetting();
  }

  /// <summary>
  /// Each notch scales the width by 5 percent. Example: width 200 with +2 notches gives 220.5,
  /// rounded to 220; with -1 gives 190.
  /// </summary>
  private void OnWindowWheel(AvatarWindow w, int notches)
  {
    if (!entries.TryGetValue(w.UserId, out var e) || !e.Loaded) return;
    var factor = Math.Pow(1.05, notches);
    ResizeTo(e, (int)Math.Round(e.WidthPx * factor));
  }

  /// <summary>
  /// The upper bound is the smaller of MaxWidth and the width whose height fills the work area,
  /// never below MinWidth. Example: work area 1000 tall, aspect 0.5, at most 500. An unchanged
  /// width skips saving and decoding, and the decode uses the current generation so a newer load
  /// still wins.
  /// </summary>
  private void ResizeTo(Entry e, int width)
  {
    var work = AvatarWindow.GetWorkAreaFor(MainHwnd);
    var aspect = e.SourceH > 0 ? (double)e.SourceW / e.SourceH : 1;
    var maxByHeight = (int)Math.Floor((work.Bottom - work.Top) * aspect);
    width = Math.Clamp(width, MinWidth, Math.Max(MinWidth, Math.Min(MaxWidth, maxByHeight)));
    if (width == e.WidthPx) return;
    e.WidthPx = width;
    RememberPlacement(e);
    SaveSetting();
    DecodeAndApplyAsync(e, width, e.Generation, cts?.Token ?? CancellationToken.None).Forget("AvatarOverlayController.DecodeAndApply");
  }

  /// <summary>Size-menu base for "100%": the source width for figures, a fixed nominal width for preset/icon.</summary>
  private int NominalWidth(Entry e) => e.Kind != FigureKind.Figure ? PresetNominalWidth : Math.Max(1, e.SourceW);

  /// <summary>
  /// Builds the menu for the clicked avatar and shows it blocking until a choice; zero means
  /// dismissed, and the entry is rechecked in case it was removed meanwhile.
  /// </summary>
  private void OnContextMenu(AvatarWindow w, int x, int y)
  {
    if (!entries.TryGetValue(w.UserId, out var e)) return;
    var sizeItems = new List<AvatarMenuItem>();
    for (var i = 0; i < SizePercents.Length; i++)
    {
      var percent = SizePercents[i];
      // Integer percent of the nominal width; an item is checked when it lies within 1 px of the
      // current width. Example: a 480 px wide figure at 75% gives 360.
      var percentWidth = NominalWidth(e) * percent / 100;
      sizeItems.Add(AvatarMenuItem.Item(MenuSizeBase + i, $"{percent}%", Math.Abs(percentWidth - e.WidthPx) <= 1));
    }
    var items = new List<AvatarMenuItem>
    {
      AvatarMenuItem.Item(MenuEmote, "エモート...", false, OpenEmotePicker != null),
      AvatarMenuItem.Sep(),
      AvatarMenuItem.Sub("大きさ", sizeItems),
      AvatarMenuItem.Item(MenuMatchSize, "全員をこの大きさに揃える", false, entries.Count > 1),
      AvatarMenuItem.Item(MenuArrange, "全員を横一列に並べる", false, true),
      AvatarMenuItem.Sep(),
      AvatarMenuItem.Item(MenuDim, "話していないとき薄くする", Setting.dimWhenSilent),
      AvatarMenuItem.Item(MenuNameLabel, "名前を表示", Setting.showNameLabel),
      AvatarMenuItem.Sep(),
    };
    // Switching avatars and registering a figure only apply to one's own avatar.
    if (e.Desc.IsSelf)
    {
      // Avatar switch submenu (self only).
      var library = AvatarLibrary.Items;
      if (library.Count > 0)
      {
        var switchItems = new List<AvatarMenuItem>();
        for (var i = 0; i < library.Count; i++)
          switchItems.Add(AvatarMenuItem.Item(MenuAvatarBase + i, library[i].Name, library[i].IsActive));
        switchItems.Add(AvatarMenuItem.Sep());
        switchItems.Add(AvatarMenuItem.Item(MenuAvatarPad, "選択パッド..."));
        items.Add(AvatarMenuItem.Sub("アバター切替", switchItems));
      }
      items.Add(AvatarMenuItem.Item(MenuChangeFigure, "アバターを登録...", false, OpenAccountSettings != null));
    }
    items.Add(AvatarMenuItem.Item(MenuResetPlacement, "位置と大きさをリセット"));
    items.Add(AvatarMenuItem.Sep());
    items.Add(AvatarMenuItem.Item(MenuHideAll, "アバターを隠す"));

    var result = w.ShowContextMenu(items, x, y);
    if (result == 0 || !entries.ContainsKey(w.UserId)) return;
    // Size item ids map back to SizePercents by subtracting MenuSizeBase.
    if (result >= MenuSizeBase && result < MenuSizeBase + SizePercents.Length)
    {
      ResizeTo(e, NominalWidth(e) * SizePercents[result - MenuSizeBase] / 100);
      return;
    }
    if (result >= MenuAvatarBase)
    {
      // The library is read again and an index past its current end is ignored.
      var avatarLibrary = AvatarLibrary.Items;
      var index = result - MenuAvatarBase;
      if (index < avatarLibrary.Count) AvatarLibrary.BeginSwitch(avatarLibrary[index].Id);
      return;
    }
    switch (result)
    {
      case MenuEmote: try { OpenEmotePicker?.Invoke(e.Desc.UserId, x, y); } catch (Exception ex) { DevLog.WriteException(ex.Message, ex); } break;
      case MenuMatchSize:
        // Others are resized so their image height equals this one's: width = targetH * sourceW /
        // sourceH. Example: targetH 260 and a 400x800 source give 130; ResizeTo still clamps it.
        var targetH = e.Window.ImageHeight;
        foreach (var other in entries.Values)
        {
          if (other == e || !other.Loaded || other.SourceH <= 0) continue;
          ResizeTo(other, (int)Math.Round((double)(targetH * other.SourceW) / other.SourceH));
        }
        break;
      case MenuArrange: ArrangeAll(); break;
      case MenuDim: Setting.dimWhenSilent = !Setting.dimWhenSilent; SaveSetting(); break;
      case MenuNameLabel: Setting.showNameLabel = !Setting.showNameLabel; SaveSetting(); ApplyDisplayOptions(); break;
      case MenuChangeFigure: try { OpenAccountSettings?.Invoke(); } catch (Exception ex) { DevLog.WriteException(ex.Message, ex); } break;
      case MenuAvatarPad: try { AvatarPadWindow.ShowSingleton(x, y); } catch (Exception ex) { DevLog.WriteException(ex.Message, ex); } break;
      case MenuResetPlacement:
        // With the saved entry gone and Placed cleared, the next decode runs PlaceInitial, which
        // finds nothing saved and puts the window in the row at default width.
        Setting.Forget(e.Desc.UserId);
        SaveSetting();
        e.WidthPx = DefaultWidthFor(e);
        e.Placed = false;
        DecodeAndApplyAsync(e, e.WidthPx, e.Generation, cts?.Token ?? CancellationToken.None).Forget("AvatarOverlayController.DecodeAndApply");
        break;
      case MenuHideAll:
        // Unlike leaving a room, this also saves the overlay as disabled.
        SetEnabled(false, Array.Empty<AvatarMemberDesc>());
        break;
    }
  }

  /// <summary>Level of the local mic for the self avatar: 0 when sending is off or the mic is muted,
  /// otherwise the test override if set, else the session's mic output level.</summary>
  public static float SelfMicLevel()
  {
    // The test override is clamped to 0..1, while the session's level is returned as is.
    var s = Session;
    if (!AppSetting.Instance.sessionSetting.isSendVoice || s.MicMuted) return 0;
    if (TestMicLevelOverride is { } test) return Math.Clamp(test, 0f, 1f);
    return s.MicOutputLevel;
  }

  /// <summary>Test seam: when set, SelfMicLevel() returns this instead of the real mic level.</summary>
  public static float? TestMicLevelOverride;

  /// <summary>Snapshot of the overlay state: per-avatar window rect and motion values, plus the avatar library.</summary>
  public object GetSnapshot()
  {
    // Entries follow member order; ids without an entry are skipped and the window rectangle is
    // reported only once an image is loaded.
    var list = new List<object>(entries.Count);
    foreach (var userId in order)
    {
      if (!entries.TryGetValue(userId, out var e)) continue;
      list.Add(new
      {
        userId = e.Desc.UserId,
        name = e.Desc.Name,
        isSelf = e.Desc.IsSelf,
        figureUrl = e.Desc.FigureUrl,
        iconUrl = e.Desc.IconUrl,
        loaded = e.Loaded,
        kind = e.Kind.ToString().ToLowerInvariant(),
        imagePath = e.ImagePath,
        sourceW = e.SourceW,
        sourceH = e.SourceH,
        widthPx = e.WidthPx,
        window = e.Loaded ? new { x = e.Window.X, y = e.Window.Y, width = e.Window.WindowWidth, height = e.Window.WindowHeight, imageWidth = e.Window.ImageWidth, imageHeight = e.Window.ImageHeight } : null,
        envelope = e.Motion.Envelope,
        speaking = e.Motion.Speaking,
        offset = e.Motion.OffsetFraction,
        opacity = e.Motion.Opacity,
        hops = e.Motion.HopCount,
        delayMs = e.DelayMs,
        usingFallback = e.UsingFallback,
      });
    }
    var activePreview = new List<object>();
    foreach (var item in AvatarLibrary.Items)
      activePreview.Add(new { id = item.Id, name = item.Name, isActive = item.IsActive, path = item.Path });
    return new
    {
      enabled = Enabled,
      settingEnabled = Setting.enabled,
      dimWhenSilent = Setting.dimWhenSilent,
      showNameLabel = Setting.showNameLabel,
      testMicLevel = TestMicLevelOverride,
      selfMicLevel = SelfMicLevel(),
      entries = list,
      avatarLibrary = activePreview,
      avatarSwitching = AvatarLibrary.IsSwitching,
    };
  }

  /// <summary>
  /// Elapsed time comes from the monotonic tick count, while animation frames are picked by
  /// wall-clock milliseconds as in DecodeAndApplyAsync.
  /// </summary>
  private void Tick()
  {
    if (!Enabled || entries.Count == 0) return;
    var now = Environment.TickCount64;
    var unixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    var dtMs = (float)(now - lastTickMs);
    lastTickMs = now;
    if (dtMs <= 0) dtMs = FrameMs;
    var dim = Setting.dimWhenSilent;
    foreach (var e in entries.Values)
    {
      // Windows being dragged are left alone so motion does not fight the drag.
      if (!e.Loaded || e.Window.IsDragging) continue;
      float envelope;
      // A failure while reading a level is logged and treated as silence for this frame.
      try { envelope = e.Desc.IsSelf ? SelfMicLevel() : PeerLevel(e, now); }
      catch (Exception ex) { DevLog.WriteException(ex.Message, ex); envelope = 0; }
      e.Motion.Update(envelope, dtMs, dim);
      var frameChanged = false;
      if (e.Animation != null)
      {
        var frame = e.Animation.FrameAt(unixMs, out var frameIndex);
        // A frame is pushed only when its index changes, and Render is told whether it must redraw
        // the image.
        if (frameIndex != e.AnimationFrameIndex)
        {
          e.AnimationFrameIndex = frameIndex;
          e.Window.SetImageFrame(frame.Pixels, frame.Width, frame.Height);
          frameChanged = true;
        }
      }
      e.Window.Render(e.Motion.OffsetFraction, e.Motion.Opacity, frameChanged);
    }
    // Emotes advance after all avatars have moved.
    desktopEmotes?.Tick(now);
  }

  /// <summary>
  /// Returns zero for unknown or muted peers; otherwise it prefers the peer's reported mic levels,
  /// sampled back by the smoothed playout delay so motion lines up with the audio heard, and falls
  /// back to the local playback level.
  /// </summary>
  private float PeerLevel(Entry e, long now)
  {
    var client = Session.Client;
    var info = client?.GetConnectionByName(e.Desc.ConnName);
    if (info is null) return 0;
    var stream = Session.PlaybackAudioMixer?.GetStream(e.Desc.ConnName);
    if (stream is { IsMuted: true }) return 0; // muted peer

    var sampleRate = AudioMixer.SampleRate;
    var hasNative = false;
    var nativeIndex = -1;
    // info is non-null only when client was non-null, so the null-forgiving operator holds here.
    if (client!.TryGetNativePeerIndex(e.Desc.ConnName, out nativeIndex)) hasNative = true;

    if (now - e.DelayCalcAtMs >= DelayRecalcMs)
    {
      e.DelayCalcAtMs = now;
      double delayMs = 0;
      if (sampleRate > 0)
      {
        // Delay in ms is buffered samples times 1000 over the sample rate. Example: 4800 samples
        // at 48000 Hz give 100 ms.
        if (hasNative && AsioManager.InstanceOrNull is { } asio && asio.TryGetNativePeerPlayout(nativeIndex, out var idxPlayout, out _))
          delayMs = idxPlayout * 1000.0 / sampleRate;
        else if (stream != null)
          delayMs = stream.GetAllSampleCount() * 1000.0 / sampleRate;
      }
      // A zero or negative old value takes the new one directly. Example: previous 100 ms and new
      // 200 ms give 130 ms.
      e.DelayMs = e.DelayMs <= 0 ? delayMs : e.DelayMs * 0.7 + delayMs * 0.3; // EMA smoothing
    }

    var history = info.RemoteMicLevels;
    if (history is { } && history.HasRecent(now, OldClientWindowMs))
    {
      e.UsingFallback = false;
      // Reading the history at now minus the delay shows the level that matches the audio
      // currently playing.
      return history.SampleAt(now - (long)e.DelayMs);
    }
    e.UsingFallback = true;
    // The native playout envelope, when available, is used before the mixer stream's level; both
    // are clamped to 0..1.
    if (hasNative && AsioManager.InstanceOrNull is { } asio2 && asio2.TryGetNativePeerPlayout(nativeIndex, out _, out var nativeEnvelope)) return Math.Clamp(nativeEnvelope, 0, 1);
    if (stream is null) return 0;
    return Math.Clamp(stream.Level, 0f, 1f);
  }
}
