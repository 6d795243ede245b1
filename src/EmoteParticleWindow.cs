/*
 * Shows one emote as a small, topmost, layered window that takes no focus and lets clicks pass
 * through. SetKind fills an 82-pixel premultiplied BGRA source bitmap, either from a stored asset
 * or by drawing a glyph over a tinted glass disc, and marks it dirty. ShowAt scales and rotates
 * that bitmap into a larger display bitmap only when the kind, size, rotation or pivot changed. It
 * pushes the result to the window with UpdateLayeredWindow only when needed, and it moves the
 * window on every call. ShowAt draws whatever the source bitmap holds at the time. After Dispose
 * frees the window and GDI handles, every public method returns at once.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace PribeZa;

/// <summary>
/// Keeps two bitmaps: an 82-pixel source that SetKind writes and a 132-pixel display buffer that
/// RenderTransformed writes. The window shows the top-left part of the display buffer, sized by the
/// last canvas width and height.
/// </summary>
internal sealed class EmoteParticleWindow : IDisposable
{
    /// <summary>
    /// Side of the square source bitmap in pixels; an asset is used only if it matches this size
    /// exactly.
    /// </summary>
    private const int PixelSize = 82;
    /// <summary>
    /// Side of the display DIB; the scaled and rotated canvas is capped at this size in both
    /// directions.
    /// </summary>
    private const int MaxDisplayPixelSize = 132;
    private const string ClassName = "SyncueSongEmoteParticleWindow";
    private const uint WS_POPUP = 0x80000000, WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x80, WS_EX_NOACTIVATE = 0x08000000, WS_EX_LAYERED = 0x00080000, WS_EX_TOPMOST = 0x00000008;
    private const uint DIB_RGB_COLORS = 0, ULW_ALPHA = 2;
    private const byte AC_SRC_OVER = 0, AC_SRC_ALPHA = 1;
    private const int SW_HIDE = 0, SW_SHOWNOACTIVATE = 4;
    private const uint SWP_NOSIZE = 0x1, SWP_NOZORDER = 0x4, SWP_NOACTIVATE = 0x10;
    private const int TRANSPARENT = 1, FW_BOLD = 700;
    private const uint DEFAULT_CHARSET = 1, ANTIALIASED_QUALITY = 4, DT_CENTER = 1, DT_VCENTER = 4, DT_SINGLELINE = 0x20, DT_NOPREFIX = 0x800, WM_NCHITTEST = 0x0084;
    /// <summary>
    /// HWND_TOPMOST puts the window back in the topmost band on each move, and answering hit tests
    /// with HTTRANSPARENT lets mouse input fall through to the windows below.
    /// </summary>
    private static readonly nint HWND_TOPMOST = new(-1), HTTRANSPARENT = new(-1);
    private static ushort classAtom;
    /// <summary>
    /// A static reference to the window procedure delegate, so the garbage collector cannot free it
    /// while the registered class still points at its native thunk.
    /// </summary>
    private static WndProcDelegate? wndProcKeepAlive;
    /// <summary>
    /// bits and displayBits point straight at the pixel memory of the two DIB sections and stay
    /// valid until Dispose deletes the DIBs.
    /// </summary>
    private nint hwnd, memDc, dib, oldBitmap, bits, displayDc, displayDib, oldDisplayBitmap, displayBits;
    private bool visible;
    private EmoteKind lastKind;
    /// <summary>
    /// bitmapDirty means the source changed since the last transform; displayDirty means the
    /// display buffer changed since it was last pushed to the window.
    /// </summary>
    private bool lastKindSet, lastKindUsedAsset, bitmapDirty, displayDirty;
    private int lastDisplaySize;
    private bool lastBottomPivot;
    private bool disposed;
    private byte lastAlpha = 255;
    /// <summary>
    /// int.MinValue can never equal a clamped rotation (-450 to 450 tenths), so the first ShowAt
    /// always renders.
    /// </summary>
    private int lastRotationTenths = int.MinValue;
    /// <summary>
    /// Canvas size and the offset from the requested point to the window's top-left corner, as left
    /// by the last RenderTransformed; the defaults describe an unscaled, unrotated bitmap centred
    /// on that point.
    /// </summary>
    private int lastCanvasWidth = PixelSize;
    private int lastCanvasHeight = PixelSize;
    private float lastWindowOffsetX = -PixelSize / 2f;
    private float lastWindowOffsetY = -PixelSize / 2f;

    public EmoteParticleWindow()
    {
        EnsureClass();
        // The window starts hidden at the origin; the tool-window, no-activate, transparent and
        // layered styles keep it out of the taskbar, off focus and clear of mouse input.
        hwnd = CreateWindowExW(WS_EX_TRANSPARENT|WS_EX_TOOLWINDOW|WS_EX_NOACTIVATE|WS_EX_LAYERED|WS_EX_TOPMOST,
            ClassName, "SyncueSong Emote", WS_POPUP, 0, 0, PixelSize, PixelSize, 0, 0, GetModuleHandleW(null), 0);
        if (hwnd == 0) throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateWindowExW failed for emote");
        CreateBitmap();
    }

    private static void EnsureClass()
    {
        // Registers the window class once per process; later instances reuse classAtom.
        if (classAtom != 0) return;
        // Only the hit-test message is handled, and every other message goes to the default
        // procedure.
        wndProcKeepAlive = (window, msg, wParam, lParam) => msg == WM_NCHITTEST ?
            HTTRANSPARENT : DefWindowProcW(window, msg, wParam, lParam);
        var wc = new WNDCLASSEX
        {
            cbSize = (uint)Marshal.SizeOf<WNDCLASSEX>(),
            lpfnWndProc = Marshal.GetFunctionPointerForDelegate(wndProcKeepAlive),
            hInstance = GetModuleHandleW(null),
            lpszClassName = Marshal.StringToHGlobalUni(ClassName),
        };
        classAtom = RegisterClassExW(ref wc);
        if (classAtom == 0) throw new Win32Exception(Marshal.GetLastWin32Error(), "RegisterClassExW failed for emote");
    }

    /// <summary>
    /// Creates two memory DCs compatible with the screen, each with a 32-bit DIB section selected
    /// into it, and releases the screen DC even if a step throws. The previously selected bitmaps
    /// are kept so Dispose can put them back.
    /// </summary>
    private void CreateBitmap()
    {
        var screenDc = GetDC(0);
        try
        {
            memDc = CreateCompatibleDC(screenDc);
            var info = new BITMAPINFO();
            info.bmiHeader.biSize = (uint)Marshal.SizeOf<BITMAPINFOHEADER>();
            info.bmiHeader.biWidth = PixelSize;
            // A negative height makes the DIB top-down, so row y starts at byte y * PixelSize * 4,
            // which is the layout every pixel loop here assumes.
            info.bmiHeader.biHeight = -PixelSize;
            info.bmiHeader.biPlanes = 1;
            info.bmiHeader.biBitCount = 32;
            dib = CreateDIBSection(memDc, ref info, DIB_RGB_COLORS, out bits, 0, 0);
            if (dib == 0) throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateDIBSection failed for emote");
            oldBitmap = SelectObject(memDc, dib);
            displayDc = CreateCompatibleDC(screenDc);
            // The same header is reused for the display DIB with only the size changed.
            info.bmiHeader.biWidth = MaxDisplayPixelSize;
            info.bmiHeader.biHeight = -MaxDisplayPixelSize;
            displayDib = CreateDIBSection(displayDc, ref info, DIB_RGB_COLORS, out displayBits, 0, 0);
            if (displayDib == 0) throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateDIBSection failed for emote display");
            oldDisplayBitmap = SelectObject(displayDc, displayDib);
        }
        finally { ReleaseDC(0, screenDc); }
    }

    /// <summary>
    /// Fills the source bitmap for the given kind and sets bitmapDirty so the next ShowAt
    /// transforms it. A repeat call with the same kind and the same asset choice returns without
    /// redrawing.
    /// </summary>
    public unsafe void SetKind(EmoteKind kind)
    {
        if (disposed) return;
        // An asset is used only if it is exactly 82 by 82 pixels and holds at least 82 * 82 * 4 =
        // 26896 bytes; otherwise the glyph is drawn instead.
        bool useAsset = EmoteAssetStore.TryGetBitmap(kind, out var asset) &&
                        asset.Width == PixelSize && asset.Height == PixelSize &&
                        asset.Pixels.Length >= PixelSize * PixelSize * 4;
        if (lastKindSet && kind == lastKind && useAsset == lastKindUsedAsset) return;
        lastKind = kind;
        lastKindSet = true;
        lastKindUsedAsset = useAsset;
        var pixels = new Span<byte>((void*)bits, PixelSize * PixelSize * 4);
        // Clearing gives a black, fully transparent background, which the glyph pass relies on
        // when it reads text brightness.
        pixels.Clear();
        if (useAsset)
        {
            // Asset bytes are copied as they are, with no tint and no glass disc.
            asset.Pixels.AsSpan(0, pixels.Length).CopyTo(pixels);
            bitmapDirty = true;
            return;
        }
        var glyph = EmoteCatalog.Glyph(kind);
        // Ok and Ng use a 32-unit font and every other kind uses 52; the negative height asks GDI
        // for that character height rather than the cell height.
        bool largeMark = kind is EmoteKind.Ok or EmoteKind.Ng;
        var font = CreateFontW(-(largeMark ? 32 : 52), 0, 0, 0, FW_BOLD, 0, 0, 0,
            DEFAULT_CHARSET, 0, 0, ANTIALIASED_QUALITY, 0, "Segoe UI Emoji");
        var oldFont = SelectObject(memDc, font);
        try
        {
            SetBkMode(memDc, TRANSPARENT);
            SetTextColor(memDc, 0x00FFFFFF); // colored emoji ignore this, but plain fallback uses it.
            // Draws centred on a single line inside the bitmap, with a 4-pixel margin at each side
            // and 2 pixels at the top and bottom.
            var r = new RECT { Left = 4, Top = 2, Right = PixelSize - 4, Bottom = PixelSize - 2 };
            DrawTextW(memDc, glyph, -1, ref r, DT_CENTER | DT_VCENTER | DT_SINGLELINE | DT_NOPREFIX);
            // Flushes queued GDI drawing so the pixel loop reads the finished glyph straight from
            // DIB memory.
            GdiFlush();
        }
        finally
        {
            // The old font goes back into the DC before the new one is deleted, because GDI should
            // not delete a font that is still selected.
            if (oldFont != 0) SelectObject(memDc, oldFont);
            if (font != 0) DeleteObject(font);
        }
        uint rgb = EmoteCatalog.Rgb(kind);
        // Splits the catalog colour, laid out as 0xRRGGBB, into its bytes.
        byte r2 = (byte)(rgb >> 16), g2 = (byte)(rgb >> 8), b2 = (byte)rgb;
        // The disc centre is 40.5, between the two middle pixels. Inside 35.52 pixels the glass
        // alpha is 38; from there out to 37.72 it falls linearly from 210 to 0, which gives a
        // bright rim; beyond that it is 0.
        const float center = (PixelSize - 1) / 2f, radius = 37.72f, softEdge = radius - 2.2f;
        for (int y = 0; y < PixelSize; y++)
            for (int x = 0; x < PixelSize; x++)
            {
                int i = (y * PixelSize + x) * 4;
                // Glyph coverage is the largest of the three colour bytes, so white text and
                // coloured emoji both reduce to one brightness value.
                byte text = Math.Max(pixels[i], Math.Max(pixels[i+1], pixels[i+2]));
                float dx = x - center, dy = y - center;
                float distance = MathF.Sqrt(dx * dx + dy * dy);
                // At a distance of 36.62, halfway through the rim, the glass alpha is (37.72 -
                // 36.62) / 2.2 * 210 = 105.
                byte glassAlpha = distance <= softEdge ? (byte)38 :
                    distance <= radius ? (byte)Math.Clamp((int)((radius - distance) / (radius - softEdge) * 210), 0, 210) : (byte)0;
                // Layers the glyph over the glass: text 0 on the disc gives alpha 38, and full
                // text gives 255.
                int alpha = text + (glassAlpha * (255 - text)) / 255;
                // Stores the catalog colour premultiplied by alpha in B, G, R, A order, as
                // per-pixel-alpha layered windows expect. For example, colour 0xFF8000 at alpha 38
                // becomes B 0, G 19, R 38.
                pixels[i]   = (byte)(b2 * alpha / 255);
                pixels[i+1] = (byte)(g2 * alpha / 255);
                pixels[i+2] = (byte)(r2 * alpha / 255);
                pixels[i+3] = (byte)alpha;
            }
        bitmapDirty = true;
    }

    /// <summary>
    /// Places the emote at the given screen point and applies alpha as a whole-window opacity on
    /// top of the per-pixel alpha. Cyalume kinds turn about their bottom centre, which sits half a
    /// display size below the point.
    /// </summary>
    public void ShowAt(float centerX, float centerY, byte alpha, float scale = 1, float rotationDegrees = 0)
    {
        if (disposed || hwnd == 0) return;
        // Scale is clamped to 0.55..1.55, so the display side runs from 45 (82 * 0.55 = 45.1) to
        // 127 (82 * 1.55 = 127.1) pixels; the outer clamp keeps it within 1..132.
        int displaySize = Math.Clamp((int)MathF.Round(PixelSize * Math.Clamp(scale, 0.55f, 1.55f)),
            1, MaxDisplayPixelSize);
        // Rotation is held within ±45 degrees and rounded to tenths, so a request of 12.34 degrees
        // becomes 123, and smaller changes cause no re-render.
        int rotationTenths = (int)MathF.Round(Math.Clamp(rotationDegrees, -45, 45) * 10);
        bool bottomPivot = lastKindSet && EmoteCatalog.IsCyalume(lastKind);
        // Resampling runs only when the source or a transform input changed; a pure move skips it.
        if (bitmapDirty || displaySize != lastDisplaySize || rotationTenths != lastRotationTenths ||
            bottomPivot != lastBottomPivot)
            RenderTransformed(displaySize, rotationTenths, bottomPivot);
        // The offsets from the last render turn the requested point into the window's top-left
        // corner.
        int x = (int)MathF.Round(centerX + lastWindowOffsetX);
        int y = (int)MathF.Round(centerY + lastWindowOffsetY);
        // Contents and opacity are pushed only when the window was hidden, the display buffer
        // changed, or alpha changed.
        if (!visible || displayDirty || alpha != lastAlpha)
        {
            var dst = new POINT { X = x, Y = y };
            var sizeNow = new SIZE { cx = lastCanvasWidth, cy = lastCanvasHeight };
            var src = new POINT();
            // AC_SRC_ALPHA uses the premultiplied per-pixel alpha, and SourceConstantAlpha scales
            // the whole image on top of that.
            var blend = new BLENDFUNCTION { BlendOp = AC_SRC_OVER, SourceConstantAlpha = alpha, AlphaFormat = AC_SRC_ALPHA };
            UpdateLayeredWindow(hwnd, 0, ref dst, ref sizeNow, displayDc, ref src, 0, ref blend, ULW_ALPHA);
            lastAlpha = alpha;
            displayDirty = false;
        }
        if (!visible) { visible = true; ShowWindow(hwnd, SW_SHOWNOACTIVATE); }
        // Runs on every call to move the window and keep it in the topmost band; SWP_NOSIZE keeps
        // the size that UpdateLayeredWindow set.
        SetWindowPos(hwnd, HWND_TOPMOST, x, y, 0, 0, SWP_NOSIZE | SWP_NOACTIVATE);
    }

    /// <summary>
    /// Resamples the source into the display buffer, scaled to displaySize and rotated about the
    /// image centre, or about its bottom centre when bottomPivot is set. It then records the canvas
    /// size and window offset that ShowAt uses.
    /// </summary>
    private unsafe void RenderTransformed(int displaySize, int rotationTenths, bool bottomPivot)
    {
        var source = new ReadOnlySpan<byte>((void*)bits, PixelSize * PixelSize * 4);
        var target = new Span<byte>((void*)displayBits, MaxDisplayPixelSize * MaxDisplayPixelSize * 4);
        target.Clear();

        float radians = rotationTenths / 10f * MathF.PI / 180f;
        float cos = MathF.Cos(radians), sin = MathF.Sin(radians);
        // These are the corners of the scaled image relative to the pivot. x runs from dy
        // (-displaySize / 2) to startX, and y runs from startY to endY; with bottomPivot the whole
        // image lies above the origin, from -displaySize to 0.
        float dx = displaySize / 2f, dy = -dx, startX = dx, startY = bottomPivot ? -displaySize : -dx;
        float endY = bottomPivot ? 0 : dx;
        // The four corners are rotated about the origin, and their bounding box, rounded outward,
        // becomes the canvas.
        float rotatedX0 = cos * dy - sin * startY, rotatedY0 = sin * dy + cos * startY;
        float rotatedX1 = cos * startX - sin * startY, rotatedY1 = sin * startX + cos * startY;
        float rotatedX2 = cos * dy - sin * endY, rotatedY2 = sin * dy + cos * endY;
        float rotatedX3 = cos * startX - sin * endY, rotatedY3 = sin * startX + cos * endY;
        int left = (int)MathF.Floor(MathF.Min(MathF.Min(rotatedX0, rotatedX1), MathF.Min(rotatedX2, rotatedX3)));
        int top = (int)MathF.Floor(MathF.Min(MathF.Min(rotatedY0, rotatedY1), MathF.Min(rotatedY2, rotatedY3)));
        int right = (int)MathF.Ceiling(MathF.Max(MathF.Max(rotatedX0, rotatedX1), MathF.Max(rotatedX2, rotatedX3)));
        int bottom = (int)MathF.Ceiling(MathF.Max(MathF.Max(rotatedY0, rotatedY1), MathF.Max(rotatedY2, rotatedY3)));
        // srcSize is the canvas width and dstSize its height, each at least 1 and capped at the
        // display buffer's side. For example, 82 pixels at 45 degrees puts the corners at about
        // ±57.98, so left is -58 and the canvas is 116 by 116.
        int srcSize = Math.Min(MaxDisplayPixelSize, Math.Max(1, right - left));
        int dstSize = Math.Min(MaxDisplayPixelSize, Math.Max(1, bottom - top));
        float scale = (float)PixelSize / displaySize;
        for (int y = 0; y < dstSize; y++)
        {
            float rotatedYCenter = y + 0.5f + top;
            for (int x = 0; x < srcSize; x++)
            {
                float rotatedXCenter = x + 0.5f + left;
                // Each canvas pixel centre is rotated back into unrotated image space and scaled
                // to source pixels. With no rotation and displaySize 82, canvas x 0 maps to image
                // x -40.5, and source x is (-40.5 + 41) * 1 - 0.5 = 0.
                float oldX = cos * rotatedXCenter + sin * rotatedYCenter;
                float oldY = -sin * rotatedXCenter + cos * rotatedYCenter;
                float sourceX = (oldX - dy) * scale - 0.5f;
                float sourceY = (oldY - startY) * scale - 0.5f;
                // Samples that land outside the source are skipped and stay transparent from the
                // earlier Clear.
                if (sourceX < 0 || sourceX > PixelSize - 1 || sourceY < 0 || sourceY > PixelSize - 1) continue;
                // Bilinear sampling uses the four surrounding source pixels; x1 and y1 are clamped
                // so the last row and column don't read past the bitmap.
                int x0 = (int)sourceX, x1 = Math.Min(x0 + 1, PixelSize - 1), y0 = (int)sourceY, y1 = Math.Min(y0 + 1, PixelSize - 1);
                float fx = sourceX - x0, fy = sourceY - y0;
                int targetIndex = (y * MaxDisplayPixelSize + x) * 4;
                int top0 = (y0 * PixelSize + x0) * 4, top1 = (y0 * PixelSize + x1) * 4;
                int bottom0 = (y1 * PixelSize + x0) * 4, bottom1 = (y1 * PixelSize + x1) * 4;
                // All four premultiplied channels are interpolated the same way, so colour and
                // alpha stay consistent at the edges.
                for (int channel = 0; channel < 4; channel++)
                {
                    float topValue = source[top0 + channel] * (1 - fx) + source[top1 + channel] * fx;
                    float bottomValue = source[bottom0 + channel] * (1 - fx) + source[bottom1 + channel] * fx;
                    target[targetIndex + channel] = (byte)Math.Clamp((int)MathF.Round(topValue * (1 - fy) + bottomValue * fy), 0, 255);
                }
            }
        }
        bitmapDirty = false;
        displayDirty = true;
        lastDisplaySize = displaySize;
        lastRotationTenths = rotationTenths;
        lastBottomPivot = bottomPivot;
        lastCanvasWidth = srcSize;
        lastCanvasHeight = dstSize;
        lastWindowOffsetX = left;
        // With bottomPivot, the pivot lies half a size below the requested point, so at zero
        // rotation the window lands where a centred image would. At 82 pixels, top is -82 and the
        // stored offset is -41.
        lastWindowOffsetY = top + (bottomPivot ? dx : 0);
    }

    /// <summary>
    /// Hides the window without freeing anything; the next ShowAt pushes the contents again and
    /// shows the window.
    /// </summary>
    public void Hide()
    {
        if (!visible || disposed) return;
        visible = false;
        ShowWindow(hwnd, SW_HIDE);
    }

    /// <summary>
    /// Calling it twice is harmless. It destroys the window, puts each DC's original bitmap back
    /// before deleting the DC and its DIB, and zeroes every handle so later calls do nothing.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        if (hwnd != 0) DestroyWindow(hwnd);
        hwnd = 0;
        if (memDc != 0)
        {
            if (oldBitmap != 0) SelectObject(memDc, oldBitmap);
            DeleteDC(memDc);
        }
        if (dib != 0) DeleteObject(dib);
        if (displayDc != 0)
        {
            if (oldDisplayBitmap != 0) SelectObject(displayDc, oldDisplayBitmap);
            DeleteDC(displayDc);
        }
        if (displayDib != 0) DeleteObject(displayDib);
        memDc = dib = oldBitmap = bits = 0;
        displayDc = displayDib = oldDisplayBitmap = displayBits = 0;
    }

    #region Win32
    /// <summary>
    /// Signature of a native window procedure; EnsureClass marshals the delegate to a function
    /// pointer.
    /// </summary>
    private delegate nint WndProcDelegate(nint hwnd, uint msg, nint wParam, nint lParam);
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WNDCLASSEX { public uint cbSize, style; public nint lpfnWndProc; public int cbClsExtra, cbWndExtra; public nint hInstance, hIcon, hCursor, hbrBackground, lpszMenuName, lpszClassName, hIconSm; }
    [StructLayout(LayoutKind.Sequential)] private struct POINT { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)] private struct SIZE { public int cx, cy; }
    [StructLayout(LayoutKind.Sequential)] private struct RECT { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)] private struct BLENDFUNCTION { public byte BlendOp, BlendFlags, SourceConstantAlpha, AlphaFormat; }
    [StructLayout(LayoutKind.Sequential)] private struct BITMAPINFOHEADER { public uint biSize; public int biWidth, biHeight; public ushort biPlanes, biBitCount; public uint biCompression, biSizeImage; public int biXPelsPerMeter, biYPelsPerMeter; public uint biClrUsed, biClrImportant; }
    [StructLayout(LayoutKind.Sequential)] private struct BITMAPINFO { public BITMAPINFOHEADER bmiHeader; public uint bmiColors; }
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern nint GetModuleHandleW(string? name);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern ushort RegisterClassExW(ref WNDCLASSEX wc);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern nint CreateWindowExW(uint exStyle, string className, string title, uint style, int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);
    [DllImport("user32.dll")] private static extern nint DefWindowProcW(nint hwnd, uint msg, nint wParam, nint lParam);
    [DllImport("user32.dll")] private static extern bool DestroyWindow(nint hwnd);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint hwnd, int command);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool SetWindowPos(nint hwnd, nint insertAfter, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool UpdateLayeredWindow(nint hwnd, nint dstDc, ref POINT dst, ref SIZE size, nint srcDc, ref POINT src, uint colorKey, ref BLENDFUNCTION blend, uint flags);
    [DllImport("user32.dll")] private static extern nint GetDC(nint hwnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(nint hwnd, nint dc);
    [DllImport("gdi32.dll")] private static extern nint CreateCompatibleDC(nint dc);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(nint dc);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint obj);
    [DllImport("gdi32.dll")] private static extern nint SelectObject(nint dc, nint obj);
    [DllImport("gdi32.dll", SetLastError = true)] private static extern nint CreateDIBSection(nint dc, ref BITMAPINFO info, uint usage, out nint bits, nint section, uint offset);
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern nint CreateFontW(int height, int width, int escapement, int orientation, int weight, uint italic, uint underline, uint strikeOut, uint charSet, uint outPrecision, uint clipPrecision, uint quality, uint pitchAndFamily, string faceName);
    [DllImport("gdi32.dll")] private static extern int SetBkMode(nint dc, int mode);
    [DllImport("gdi32.dll")] private static extern uint SetTextColor(nint dc, uint color);
    [DllImport("gdi32.dll")] private static extern bool GdiFlush();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int DrawTextW(nint dc, string text, int count, ref RECT rect, uint format);
    #endregion
}
