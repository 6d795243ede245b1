/*
 * Lets callers attach and detach handlers for a Window's Closed, Activated and SizeChanged events
 * by keeping one multicast delegate per event in a per-window Hooks entry. The first Add for an
 * event creates the entry if needed, sets that event's flag and subscribes the adapter; later Adds
 * only combine into the stored delegate. Remove methods only change the stored delegate, so the
 * adapter stays subscribed and does nothing once the delegate is empty.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Windows.Foundation;

namespace PribeZa;

// Fans a Window's Closed, Activated and SizeChanged events out to
// handlers that can be removed again. Each window event gets a single
// adapter, which looks the window's handlers up in a weak table.
internal static class WindowEventHooks
{
    /// <summary>
    /// The table holds its Window keys weakly, so a Window's Hooks entry can go away once the
    /// Window itself is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, Hooks> table = new();

    private sealed class Hooks
    {
        public TypedEventHandler<object, WindowEventArgs> Closed;
        public TypedEventHandler<object, WindowActivatedEventArgs> Activated;
        public TypedEventHandler<object, WindowSizeChangedEventArgs> SizeChanged;
        /// <summary>
        /// Set on the first Add so the adapter is subscribed once; without these flags every Add
        /// would add another adapter, and each handler would run once per adapter.
        /// </summary>
        public bool ClosedHooked;
        public bool ActivatedHooked;
        public bool SizeChangedHooked;
    }

    private static Hooks For(Window w) =>
        table.GetValue(w, _ => new Hooks());

    public static void AddClosed(Window w,
        TypedEventHandler<object, WindowEventArgs> handler)
    {
        var h = For(w);
        h.Closed += handler;
        if (h.ClosedHooked) return;
        h.ClosedHooked = true;
        w.Closed += (s, e) =>
        {
            // The window comes from the sender, so the adapter captures neither the window nor its
            // Hooks.
            if (s is Window ws && table.TryGetValue(ws, out var hh))
                hh.Closed?.Invoke(s, e);
        };
    }

    /// <summary>
    /// The wrapper is a new delegate that is not returned, so a handler added this way cannot be
    /// passed to RemoveClosed.
    /// </summary>
    public static void AddClosed(Window w, System.Action handler)
        => AddClosed(w, (_, _) => handler());

    public static void RemoveClosed(Window w,
        TypedEventHandler<object, WindowEventArgs> handler)
    {
        // A window with no entry, or a handler that was never added, leaves nothing changed; a
        // handler added twice is removed one occurrence at a time.
        if (table.TryGetValue(w, out var h)) h.Closed -= handler;
    }

    public static void AddActivated(Window w,
        TypedEventHandler<object, WindowActivatedEventArgs> handler)
    {
        var h = For(w);
        h.Activated += handler;
        if (h.ActivatedHooked) return;
        h.ActivatedHooked = true;
        w.Activated += (s, e) =>
        {
            if (s is Window ws && table.TryGetValue(ws, out var hh))
                hh.Activated?.Invoke(s, e);
        };
    }

    public static void RemoveActivated(Window w,
        TypedEventHandler<object, WindowActivatedEventArgs> handler)
    {
        if (table.TryGetValue(w, out var h)) h.Activated -= handler;
    }

    public static void AddSizeChanged(Window w,
        TypedEventHandler<object, WindowSizeChangedEventArgs> handler)
    {
        var h = For(w);
        h.SizeChanged += handler;
        if (h.SizeChangedHooked) return;
        h.SizeChangedHooked = true;
        w.SizeChanged += (s, e) =>
        {
            if (s is Window ws && table.TryGetValue(ws, out var hh))
                hh.SizeChanged?.Invoke(s, e);
        };
    }

    public static void RemoveSizeChanged(Window w,
        TypedEventHandler<object, WindowSizeChangedEventArgs> handler)
    {
        if (table.TryGetValue(w, out var h)) h.SizeChanged -= handler;
    }
}
