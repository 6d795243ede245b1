using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Text;
using Windows.UI.Text;

namespace PribeZa;

// CanvasTextFormat owns a native text format, so text that is drawn
// every frame shares one format per (spec, weight, style) instead of
// creating a new one each time. Size is not part of the key: a hit
// takes the caller's size in place.
internal sealed class Win2DTextFormatPool
{
    // Bounds the distinct formats built between resets; reaching it
    // retires the whole pool before the next create.
    private const int MaxEntries = 64;

    // Receives every format the pool drops in Clear.
    private readonly Action<CanvasTextFormat> retire;
    /// <summary>
    /// Number of formats held now; Clear drops it to zero.
    /// </summary>
    public int Count => formats.Count;

    /// <summary>
    /// HitCount and CreateCount never reset, so across a Clear they count the pool's whole
    /// lifetime.
    /// </summary>
    public long HitCount { get; private set; }
    public long CreateCount { get; private set; }

    // Creates that ran on the background resolve thread.
    public long OffThreadCount { get; private set; }

    // Longest wait for one background create.
    public double OffThreadMaxMs { get; private set; }

    public Win2DTextFormatPool(Action<CanvasTextFormat> retire) => this.retire = retire;

    public CanvasTextFormat Get(ICanvasResourceCreator creator, string spec, float size, FontWeight weight, FontStyle style)
    {
        var key = new Key(spec, weight.Weight, style);
        if (formats.TryGetValue(key, out var hit))
        {
            HitCount++;
            // The shared format is resized in place for this caller.
            hit.FontSize = size;
            return hit;
        }
        // A full pool is emptied whole rather than evicting one entry; each dropped format goes
        // through retire before the new one is made.
        if (formats.Count >= MaxEntries) Clear();
        var made = Create(creator, spec, size, weight, style);
        // Stored only after Create returns, so a failed create leaves nothing in the pool.
        formats[key] = made;
        CreateCount++;
        return made;
    }

    public void Clear()
    {
        foreach (var format in formats.Values) retire(format);
        formats.Clear();
    }

    internal static bool ResolvesFontFile(string spec) => spec.Contains('#');

    private readonly Dictionary<Key, CanvasTextFormat> formats = [];

    // A spec naming a font file ('#') is realized right away. Off an
    // STA that happens on the calling thread; an STA caller hands the
    // work to a fresh MTA thread.
    private CanvasTextFormat Create(ICanvasResourceCreator creator, string spec, float size, FontWeight weight, FontStyle style)
    {
        if (!ResolvesFontFile(spec))
            return NewFormat(spec, size, weight, style);

        // Use the creator itself when it is the device, else the device behind it.
        var device = creator as CanvasDevice ?? creator.Device;
        if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
        {
            var format = NewFormat(spec, size, weight, style);
            try { Realize(format, device); }
            catch { format.Dispose(); throw; }
            return format;
        }
        return CreateOffThread(device, spec, size, weight, style);
    }

    // The calling STA waits without pumping messages while a background
    // MTA thread builds the format and measures its first glyph; a
    // failure there is rethrown here.
    private CanvasTextFormat CreateOffThread(CanvasDevice device, string spec, float size, FontWeight weight, FontStyle style)
    {
        CanvasTextFormat? built = null;
        ExceptionDispatchInfo? failure = null;
        // Disposed on return, after the worker has set it and the wait is over.
        using var done = new ManualResetEvent(false);
        var worker = new Thread(() =>
            {
                try
                {
                    var format = NewFormat(spec, size, weight, style);
                    try
                    {
                        Realize(format, device);
                        built = format;
                    }
                    catch (Exception e)
                    {
                        // A format built but not realized is disposed on the worker before the
                        // failure is recorded.
                        format.Dispose();
                        failure = ExceptionDispatchInfo.Capture(e);
                    }
                }
                catch (Exception e)
                {
                    // Reached when NewFormat itself throws, so no format exists to dispose.
                    failure = ExceptionDispatchInfo.Capture(e);
                }
                finally
                {
                    // Set in finally so the waiting caller is always released, even on failure.
                    done.Set();
                }
            })
        {
            IsBackground = true,
            Name = "Win2D font resolve"
        };
        // The worker must be MTA; with STA it would hit the same case this path avoids.
        worker.SetApartmentState(ApartmentState.MTA);

        var start = Stopwatch.GetTimestamp();
        worker.Start();
        WaitWithoutPumping(done);
        // Wall time of the whole handoff, thread start included, in milliseconds.
        var ms = Stopwatch.GetElapsedTime(start).TotalMilliseconds;
        OffThreadCount++;
        if (ms > OffThreadMaxMs) OffThreadMaxMs = ms;
        // Rethrows with the worker's original stack trace; when this returns, built is set.
        failure?.Throw();
        return built!;
    }

    private static void Realize(CanvasTextFormat format, CanvasDevice device)
    {
        // Laying out one glyph forces the font to be resolved now; the layout is disposed at once.
        using var layout = new CanvasTextLayout(device, "A", format, 64f, 64f);
    }

    // Size stays out of the key; Get sets it on the shared format.
    private readonly record struct Key(string Spec, ushort Weight, FontStyle Style);

    private static CanvasTextFormat NewFormat(string spec, float size, FontWeight weight, FontStyle style) => new()
    {
        FontFamily = spec,
        FontSize = size,
        FontWeight = weight,
        FontStyle = style
    };

    // Blocks in WaitForSingleObjectEx so the waiting thread dispatches
    // no messages until the handle is set.
    private static void WaitWithoutPumping(WaitHandle handle)
    {
        var addedRef = false;
        // The extra ref keeps the handle open while the raw value is in use.
        handle.SafeWaitHandle.DangerousAddRef(ref addedRef);
        try
        {
            // alertable false: no APCs run during the wait, and the result is ignored.
            _ = WaitForSingleObjectEx(handle.SafeWaitHandle.DangerousGetHandle(), Infinite, false);
        }
        finally
        {
            if (addedRef) handle.SafeWaitHandle.DangerousRelease();
        }
    }

    private const uint Infinite = 0xFFFFFFFF;
    [DllImport("kernel32.dll")]
    private static extern uint WaitForSingleObjectEx(nint handle, uint milliseconds, bool alertable);
}
