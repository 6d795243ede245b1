/*
 * Watches pointer movement on each window's root element, feeds positions to the cursor bridge and
 * logs sudden jumps of the app-reported pointer. Attach keeps per-window state in a weak table and
 * runs EnsureAttached on each activation, which hooks the current root once. OnPointerMoved turns
 * each event into physical screen pixels and forwards it while the bridge is active. Until the
 * record budget is spent, it compares each event with the previous sample and the desktop cursor
 * before recording a line. The record count and last record time are shared by all windows.
 */
using System.Runtime.CompilerServices;

namespace PribeZa;

/// <summary>
/// Passive recorder for transient pointer jumps. PointerMoved is observed on each
/// window's root element, including already handled events, without marking them
/// handled or capturing pointers. Positions are forwarded to the cursor bridge while
/// it is active, and at most 300 suspicious jumps are recorded.
/// </summary>
internal static class PointerJumpProbe {
    private const double JumpPixels = 150.0;
    private const double SuddenRatio = 4.0;
    private const double MinReferenceStep = 25.0;
    private const long MaxIntervalMs = 250;
    private const int MaxRecords = 300;
    /// <summary>
    /// An entry lives only as long as its window, so closed windows drop their state without
    /// cleanup.
    /// </summary>
    private static readonly ConditionalWeakTable<Microsoft.UI.Xaml.Window, State> states = new();
    /// <summary>
    /// Once 300 records exist in any windows together, state tracking stops everywhere; only bridge
    /// forwarding continues.
    /// </summary>
    private static int records;
    private static long lastRecordMs;
    private sealed class State {
        public required Microsoft.UI.Xaml.Window Window;
        public Microsoft.UI.Xaml.UIElement AttachedTo;
        public bool HasLast;
        public double LastAppX, LastAppY;
        public int LastCursorX, LastCursorY;
        public long LastMs;
        public ulong LastTimestampUs;
        public double LastStep;
    }
    
    public static void Attach(Microsoft.UI.Xaml.Window window) {
        if (window == null) {
            return;
        }
        var state = new State { Window = window };
        try {
            // AddOrUpdate replaces earlier state for the same window, and the Activated handler
            // looks the state up on each call, so it works on the newest entry.
            states.AddOrUpdate(window, state);
            // Content can be replaced; re-attach whenever the window is activated.
            window.Activated += (s, _) => {
                if (s is Microsoft.UI.Xaml.Window w && states.TryGetValue(w, out var st)) {
                    EnsureAttached(st);
                }
            };
            EnsureAttached(state);
        // Diagnostics are best-effort and must not affect playback.
        } catch (Exception) { }
    }
    private static void EnsureAttached(State state) {
        Microsoft.UI.Xaml.UIElement root;
        try {
            root = state.Window.Content;
            // Skipping an unchanged root keeps repeated activations from adding the handler again.
            if (root == null || root == state.AttachedTo) {
                return;
            }
            // handledEventsToo: true observes pointers already handled by controls.
            root.AddHandler(Microsoft.UI.Xaml.UIElement.PointerMovedEvent,
                new Microsoft.UI.Xaml.Input.PointerEventHandler((_, e) => OnPointerMoved(state, root, e)), true);
            state.AttachedTo = root;
            // Forgetting the last sample stops the first move on new content from being compared
            // with a position from the old content.
            state.HasLast = false;
        } catch (Exception) { }
    }
    private static void OnPointerMoved(State state, Microsoft.UI.Xaml.UIElement root,
        Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e) {
        try {
            var collectDiagnostics = records < MaxRecords;
            var tapEngaged = VrCursorBridge.IsActive;
            if (!collectDiagnostics && !tapEngaged) {
                return;
            }
            // Relative to null the position is in DIPs from the content's origin; scaling and
            // adding the client origin gives screen pixels, e.g. origin (100, 200), DIP (50, 20)
            // and scale 1.5 give (175, 230).
            var point = e.GetCurrentPoint(null);
            var scale = root.XamlRoot?.RasterizationScale ?? 1.0;
            var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(state.Window);
            // Client origin plus scaled DIPs gives the position in physical screen pixels.
            NativeMethods.NativePoint origin = default;
            if (!NativeMethods.ClientToScreen(hwnd, ref origin) ||
                !NativeMethods.GetCursorPos(out var cursor)) {
                return;
            }
            var x = origin.X + point.Position.X * scale;
            var y = origin.Y + point.Position.Y * scale;
            if (tapEngaged) {
                // The bridge is fed before the budget check, so forwarding goes on after recording
                // stops.
                VrCursorBridge.OnPointerSeen(x, y);
            }
            if (!collectDiagnostics) {
                return;
            }
            var now = Environment.TickCount64;
            double appJump = 0, step = 0;
            // A first sample, or one more than 250 ms after the last, is not compared and keeps a
            // step of 0, so the next reference falls back to the 25 px floor.
            if (state.HasLast && now - state.LastMs <= MaxIntervalMs) {
                appJump = Math.Max(Math.Abs(x - state.LastAppX), Math.Abs(y - state.LastAppY));
                var cursorJump = Math.Max(
                    Math.Abs(cursor.X - state.LastCursorX),
                    Math.Abs(cursor.Y - state.LastCursorY));
                step = appJump;
                // Sudden means at least four times the previous step and never under 100 px; after
                // a 40 px step a jump must reach 160 px.
                var sudden = appJump >= SuddenRatio * Math.Max(state.LastStep, MinReferenceStep);
                // A real pointer-device jump must not be contradicted by the shared
                // desktop cursor; application-synthetic jumps usually do not move it.
                var cursorStutter = cursorJump < appJump * 0.4;
                // Either reason still needs 150 px, and records are at least 100 ms apart; after a
                // 10 px step, a 160 px jump that the cursor also made is recorded as sudden.
                if (appJump >= JumpPixels && (sudden || cursorStutter) && now - lastRecordMs >= 100) {
                    lastRecordMs = now;
                    ++records;
                    var gap = Math.Max(Math.Abs(x - cursor.X), Math.Abs(y - cursor.Y));
                    var properties = point.Properties;
                    var source = e.OriginalSource is Microsoft.UI.Xaml.FrameworkElement fe
                        ? $"{fe.GetType().Name}{(string.IsNullOrEmpty(fe.Name) ? "" : $"#{fe.Name}")}"
                        : e.OriginalSource?.GetType().Name ?? "-";
                    var captures = (e.OriginalSource as Microsoft.UI.Xaml.UIElement)?.PointerCaptures?.Count ?? 0;
                    RenderDiagnostics.Record("pointer-jump",
                        $"window=\"{state.Window.Title}\" device={point.PointerDeviceType} id={point.PointerId} " +
                        $"pressed={(properties.IsLeftButtonPressed ? "L" : "")}" +
                        $"{(properties.IsRightButtonPressed ? "R" : "")}" +
                        $"{(properties.IsMiddleButtonPressed ? "M" : "")} " +
                        $"appJump={appJump:0} cursorJump={cursorJump:0} prevStep={state.LastStep:0} gap={gap:0} " +
                        $"app=({state.LastAppX:0},{state.LastAppY:0})->({x:0},{y:0}) " +
                        $"cursor=({state.LastCursorX},{state.LastCursorY})->({cursor.X},{cursor.Y}) " +
                        $"dip=({point.Position.X:0.#},{point.Position.Y:0.#}) scale={scale:0.##} " +
                        $"dtMs={now - state.LastMs} dtInputUs={unchecked((long)(state.LastTimestampUs == 0 ? 0ul : point.Timestamp - state.LastTimestampUs))} " +
                        $"source={source} captures={captures}");
                }
            }
            // State is updated on every sample that reaches here, recorded or not, so each step is
            // measured from the preceding event.
            state.HasLast = true;
            state.LastAppX = x;
            state.LastAppY = y;
            state.LastCursorX = cursor.X;
            state.LastCursorY = cursor.Y;
            state.LastMs = now;
            state.LastTimestampUs = point.Timestamp;
            state.LastStep = step;
        } catch { }
    }
}
