/*
 * Installs a window subclass that runs a native Win32 menu bar. Build creates one empty popup per
 * title. Each popup is cleared and refilled from its provider when WM_INITMENUPOPUP arrives. Fill
 * gives every item a command id from its menu's own range and records the item's action and text.
 * OnMessage looks these up on WM_COMMAND and runs the action through the dispatcher queue.
 * Right-clicks are matched through per-popup lists kept in item-position order. An optional
 * right-justified trailing item shows a glyph rendered from an icon font, accent swatches are
 * drawn into checkmark-sized bitmaps cached per DPI, and Dispose removes the subclass and frees
 * the menu and bitmaps.
 */
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;

namespace PribeZa;

/// <summary>
/// The classic native menu bar above the content. Each menu's items are produced when it opens;
/// clicked commands run through the window's dispatcher queue.
/// </summary>
internal sealed class NativeMenuBar : IDisposable
{
    private const uint MF_STRING = 0x0000, MF_GRAYED = 0x0001, MF_CHECKED = 0x0008, MF_POPUP = 0x0010;
    private const uint MF_BYPOSITION = 0x0400, MF_SEPARATOR = 0x0800;
    /// <summary>
    /// MF_BYCOMMAND is zero, so passing it tells DeleteMenu that its second argument is a command
    /// id rather than a position.
    /// </summary>
    private const uint MF_RIGHTJUSTIFY = 0x4000, MF_BYCOMMAND = 0x0000;
    /// <summary>MIIM flags: checkmark bitmaps for the accent swatches, the item bitmap for the trailing glyph.</summary>
    private const uint MIIM_CHECKMARKS = 0x8, MIIM_BITMAP = 0x80;
    private const uint WM_COMMAND = 0x0111, WM_INITMENUPOPUP = 0x0117;
    private const uint WM_MENURBUTTONUP = 0x0122;
    private const uint WM_DPICHANGED = 0x02E0;
    /// <summary>
    /// SM_CYMENU is the metric index for the height of a single-line menu bar.
    /// </summary>
    private const int SM_CYMENU = 15;
    private const int SM_CXMENUCHECK = 71, SM_CYMENUCHECK = 72;
    private const int COLOR_MENU = 4;
    private const int COLOR_MENUTEXT = 7;
    private const int PS_SOLID = 0;
    /// <summary>
    /// Per-menu id ranges start here: menu index n owns FirstCommandId + n * IdsPerMenu up to the
    /// next range, so index 2 gets 0x8400..0x85FF. OnMessage reads only the 16-bit low word of
    /// WM_COMMAND, so ids stay reachable for the first 64 menus. TrailingCommandId sits below every
    /// range, so Refill never clears it.
    /// </summary>
    private const uint FirstCommandId = 0x8000;
    private const uint TrailingCommandId = 0x7F00;

    /// <summary>
    /// Text is the bar label and Glyph is drawn beside it as a bitmap. Accent picks the system
    /// accent colour over menu text. TelemetryText is reported when Invoke runs as a command.
    /// </summary>
    internal sealed record TrailingButton(string Text, string Glyph, bool Accent, string TelemetryText,
        Action Invoke);

    private readonly nint hwnd;
    /// <summary>
    /// Holding the delegate in a field keeps it reachable while native code calls it. The same
    /// instance is passed to RemoveWindowSubclass in Dispose.
    /// </summary>
    private readonly NativeMethods.SubclassProc callback;
    /// <summary>
    /// Maps command id to action; OnMessage looks ids up here on WM_COMMAND. commandTexts holds the
    /// matching label for telemetry.
    /// </summary>
    private readonly Dictionary<uint, Action> commands = [];
    private readonly Dictionary<uint, string> commandTexts = [];
    /// <summary>
    /// Providers are indexed by top-level menu order. popups maps each top-level popup handle to
    /// that index, so WM_INITMENUPOPUP for any other menu falls through.
    /// </summary>
    private readonly List<Func<IReadOnlyList<MenuAction>>> providers = [];
    private readonly Dictionary<nint, int> popups = [];
    /// <summary>
    /// Keyed by accent, mark state and DPI. Entries survive Build and are deleted only in Dispose.
    /// </summary>
    private readonly Dictionary<(MenuAccent, bool, uint), nint> accentBitmaps = [];
    /// <summary>
    /// For each filled popup handle, one entry per appended item in position order. Separators hold
    /// null, so a WM_MENURBUTTONUP position indexes straight into it.
    /// </summary>
    private readonly Dictionary<nint, List<Action<int, int>?>> contextInvokes = [];
    /// <summary>
    /// Shared by nested Fill calls, so submenu items draw ids from the same top-level range.
    /// </summary>
    private uint nextId = FirstCommandId;
    /// <summary>
    /// The current bar handle; zero before the first successful Build and after Dispose.
    /// </summary>
    private nint menu;
    private bool disposed;
    private TrailingButton? trailing;
    private nint trailingBitmap;
    /// <summary>
    /// 512 ids per top-level menu, submenus included. Fill stops adding command items once the
    /// range is used up.
    /// </summary>
    private const uint IdsPerMenu = 0x200;

    [DllImport("user32.dll")] private static extern nint CreateMenu();
    [DllImport("user32.dll")] private static extern nint CreatePopupMenu();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool AppendMenuW(nint menu, uint flags, nuint item, string? text);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool SetMenuItemInfoW(nint menu, uint item, bool byPosition, ref MENUITEMINFOW info);
    [DllImport("user32.dll")] private static extern bool SetMenu(nint hwnd, nint menu);
    [DllImport("user32.dll")] private static extern bool DestroyMenu(nint menu);
    [DllImport("user32.dll")] private static extern bool DrawMenuBar(nint hwnd);
    [DllImport("user32.dll")] private static extern int GetMenuItemCount(nint menu);
    [DllImport("user32.dll")] private static extern bool DeleteMenu(nint menu, uint position, uint flags);
    [DllImport("user32.dll")] private static extern bool CheckMenuRadioItem(
        nint menu, uint first, uint last, uint check, uint flags);
    [DllImport("user32.dll")] private static extern int GetSystemMetricsForDpi(int index, uint dpi);
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")] private static extern nint GetDC(nint hwnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(nint hwnd, nint dc);
    [DllImport("gdi32.dll")] private static extern nint CreateCompatibleDC(nint dc);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(nint dc);
    [DllImport("gdi32.dll")] private static extern nint CreateCompatibleBitmap(
        nint dc, int width, int height);
    [DllImport("gdi32.dll")] private static extern nint SelectObject(nint dc, nint obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint obj);
    [DllImport("gdi32.dll")] private static extern nint CreateSolidBrush(uint color);
    [DllImport("gdi32.dll")] private static extern nint CreatePen(int style, int width, uint color);
    [DllImport("gdi32.dll")] private static extern bool MoveToEx(nint dc, int x, int y, nint point);
    [DllImport("gdi32.dll")] private static extern bool LineTo(nint dc, int x, int y);
    [DllImport("user32.dll")] private static extern int FillRect(nint dc, ref RECT rect, nint brush);
    [DllImport("user32.dll")] private static extern nint GetSysColorBrush(int index);
    /// <summary>Closes the open menu, so a context action does not run inside the menu's modal loop.</summary>
    [DllImport("user32.dll")] private static extern bool EndMenu();
    [DllImport("user32.dll")] private static extern uint GetSysColor(int index);
    [DllImport("gdi32.dll")] private static extern int SetDIBitsToDevice(
        nint dc, int destX, int destY, uint width, uint height, int srcX, int srcY, uint startScan,
        uint scanLines, byte[] bits, ref BITMAPINFOHEADER info, uint colorUse);
    [DllImport("gdi32.dll")] private static extern nint CreateDIBSection(
        nint dc, ref BITMAPINFOHEADER info, uint usage, out nint bits, nint section, uint offset);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern nint CreateFontW(
        int height, int width, int escapement, int orientation, int weight, uint italic, uint underline,
        uint strikeOut, uint charSet, uint outPrecision, uint clipPrecision, uint quality, uint pitchAndFamily,
        string face);
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetTextFaceW(nint dc, int count, char[] face);
    [DllImport("gdi32.dll")] private static extern uint SetTextColor(nint dc, uint color);
    [DllImport("gdi32.dll")] private static extern int SetBkMode(nint dc, int mode);
    /// <summary>GDI batches drawing; flushing makes the DIB hold the drawing before it is read.</summary>
    [DllImport("gdi32.dll")] private static extern bool GdiFlush();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int DrawTextW(nint dc, string text, int count, ref RECT rect, uint format);

    public NativeMenuBar(nint hwnd)
    {
        this.hwnd = hwnd;
        callback = OnMessage;
        // Subclass id and reference data are both zero; Dispose removes the subclass with the same
        // callback and id.
        NativeMethods.SetWindowSubclass(hwnd, callback, 0, 0);
    }

    /// <summary>
    /// The measured bar height, for the content page's inset.
    /// </summary>
    public int HeightPixels
    {
        get
        {
            uint dpi = NativeMethods.GetDpiForWindow(hwnd);
            // GetDpiForWindow yields zero for an invalid window, so 96 DPI (100% scale) is
            // assumed.
            if (dpi == 0) dpi = 96;
            return GetSystemMetricsForDpi(SM_CYMENU, dpi);
        }
    }

    /// <summary>Builds the bar. Each menu's items are produced when it opens, so dynamic state (the
    /// room roster, bookmarks) is always live.</summary>
    public void Build(IReadOnlyList<(string Title, Func<IReadOnlyList<MenuAction>> Provider)> menus)
    {
        if (disposed) return;
        var bar = CreateMenu();
        if (bar == 0) return;
        // The old popups leave these tables, so messages for the replaced menu no longer match.
        // The trailing command is put back by AppendTrailing.
        providers.Clear();
        popups.Clear();
        commands.Clear();
        commandTexts.Clear();
        foreach (var (title, provider) in menus)
        {
            var popup = CreatePopupMenu();
            // A failed popup skips its title without taking an index, which keeps popups and
            // providers aligned.
            if (popup == 0) continue;
            // The index is taken before Add, so the third popup created gets 2 and, through
            // Refill, the id range from 0x8400.
            popups[popup] = providers.Count;
            providers.Add(provider);
            // The popup stays empty until its first WM_INITMENUPOPUP.
            AppendMenuW(bar, MF_POPUP, (nuint)popup.ToInt64(), title);
        }
        // The old bitmap stays alive until the old menu, whose trailing item still shows it, has
        // been swapped out and destroyed. Zeroing the field lets AppendTrailing store the new one.
        var previousTrailing = trailingBitmap;
        trailingBitmap = 0;
        AppendTrailing(bar);
        var oldMenu = menu;
        menu = bar;
        // The new bar is attached before the old one is destroyed, so the window never points at a
        // destroyed menu.
        SetMenu(hwnd, menu);
        DrawMenuBar(hwnd);
        if (oldMenu != 0) DestroyMenu(oldMenu);
        if (previousTrailing != 0) DeleteObject(previousTrailing);
    }

    /// <summary>
    /// Places (or replaces) the right-aligned trailing button within the most recently built menu bar.
    /// The glyph is drawn as an item bitmap.
    /// </summary>
    public void SetTrailingButton(TrailingButton button)
    {
        if (disposed) return;
        // The button is kept even when no bar exists yet, so the next Build appends it.
        trailing = button;
        if (menu == 0) return;
        // Removes the old trailing item by its fixed id. Its bitmap is deleted only after the item
        // is gone.
        DeleteMenu(menu, TrailingCommandId, MF_BYCOMMAND);
        commands.Remove(TrailingCommandId);
        commandTexts.Remove(TrailingCommandId);
        if (trailingBitmap != 0)
        {
            DeleteObject(trailingBitmap);
            trailingBitmap = 0;
        }
        AppendTrailing(menu);
        DrawMenuBar(hwnd);
    }

    /// <summary>Appends the trailing button and its glyph bitmap within the given bar, if one is set.</summary>
    private void AppendTrailing(nint bar)
    {
        if (trailing is not { } button) return;
        // Registered before AppendMenuW, keyed by the fixed id that OnMessage will receive.
        commands[TrailingCommandId] = button.Invoke;
        commandTexts[TrailingCommandId] = button.TelemetryText;
        // MF_RIGHTJUSTIFY moves this item, and any after it, to the right edge of the bar.
        if (!AppendMenuW(bar, MF_RIGHTJUSTIFY, TrailingCommandId, button.Text)) return;
        uint dpi = NativeMethods.GetDpiForWindow(hwnd);
        if (dpi == 0) dpi = 96;
        trailingBitmap = CreateGlyphBitmap(button.Glyph, GlyphColor(button.Accent), dpi);
        if (trailingBitmap == 0) return;
        var info = new MENUITEMINFOW
        {
            cbSize = (uint)Marshal.SizeOf<MENUITEMINFOW>(),
            fMask = MIIM_BITMAP,
            hbmpItem = trailingBitmap,
        };
        // byPosition is false, so TrailingCommandId names the item. MIIM_BITMAP sets only
        // hbmpItem.
        SetMenuItemInfoW(bar, TrailingCommandId, false, ref info);
    }

    /// <summary>The system accent shade for an accented button, menu text otherwise or when the
    /// accent cannot be read.</summary>
    private static uint GlyphColor(bool accent)
    {
        if (!accent) return GetSysColor(COLOR_MENUTEXT);
        try
        {
            var color = new Windows.UI.ViewManagement.UISettings().GetColorValue(
                Windows.UI.ViewManagement.UIColorType.AccentDark2);
            // Packs the colour as a COLORREF (0x00BBGGRR). For example R=0x10, G=0x20, B=0x30
            // gives 0x00302010.
            return color.R | ((uint)color.G << 8) | ((uint)color.B << 16);
        }
        catch (Exception)
        {
            // Reading UISettings can throw; the item then falls back to the menu text colour.
            return GetSysColor(COLOR_MENUTEXT);
        }
    }

    /// <summary>Draws a glyph into a premultiplied 32-bit bitmap for SetMenuItemInfoW; 0 on failure.</summary>
    private static nint CreateGlyphBitmap(string glyph, uint color, uint dpi)
    {
        // The bitmap is 16 logical pixels square with a 14-pixel em, and at least 12 and 10 device
        // pixels. At 144 DPI this gives 24 and 21; at 96 DPI, 16 and 14.
        int size = Math.Max(12, (int)Math.Round(16u * dpi / 96d));
        int em = Math.Max(10, (int)Math.Round(14u * dpi / 96d));
        var header = new BITMAPINFOHEADER
        {
            biSize = (uint)Marshal.SizeOf<BITMAPINFOHEADER>(),
            biWidth = size,
            biHeight = -size, // top-down rows to match the buffer below
            biPlanes = 1,
            biBitCount = 32,
        };
        nint dc = CreateCompatibleDC(0);
        if (dc == 0) return 0;
        // Usage 0 is DIB_RGB_COLORS. bits receives the pixel memory that is read and rewritten
        // below.
        nint bitmap = CreateDIBSection(dc, ref header, 0, out nint bits, 0, 0);
        if (bitmap == 0 || bits == 0)
        {
            if (bitmap != 0) DeleteObject(bitmap);
            DeleteDC(dc);
            return 0;
        }
        nint previous = SelectObject(dc, bitmap);
        nint font = CreateIconFont(dc, em);
        // If no icon font is available the glyph is drawn in the DC's default font.
        nint previousFont = font != 0 ? SelectObject(dc, font) : 0;
        SetTextColor(dc, 0x00FFFFFF); // white: the drawn brightness becomes the coverage below
        SetBkMode(dc, 1); // TRANSPARENT
        var rect = new RECT { Left = 0, Top = 0, Right = size, Bottom = size };
        // DT_CENTER | DT_VCENTER | DT_SINGLELINE | DT_NOPREFIX
        DrawTextW(dc, glyph, glyph.Length, ref rect, 0x0001 | 0x0004 | 0x0020 | 0x0800);
        GdiFlush();
        // 32 bits per pixel leaves no row padding, so the buffer is size * size * 4 bytes; that is
        // 2304 at size 24.
        var pixels = new byte[size * size * 4];
        Marshal.Copy(bits, pixels, 0, pixels.Length);
        // Reads the COLORREF so that byte 0 of each BGRA pixel receives bits 16-23 (blue) and byte
        // 2 receives bits 0-7 (red).
        int b = (byte)color, g = (byte)(color >> 8), r = (byte)(color >> 16);
        for (int i = 0; i < pixels.Length; i += 4)
        {
            // Since the text was drawn white, the brightest channel serves as coverage. Each
            // channel is premultiplied by it: coverage 128 on a channel of 200 gives 200 * 128 /
            // 255 = 100.
            int a = Math.Max(pixels[i], Math.Max(pixels[i + 1], pixels[i + 2]));
            pixels[i] = (byte)(r * a / 255);
            pixels[i + 1] = (byte)(g * a / 255);
            pixels[i + 2] = (byte)(b * a / 255);
            pixels[i + 3] = (byte)a;
        }
        Marshal.Copy(pixels, 0, bits, pixels.Length);
        if (font != 0)
        {
            // The font is deselected before deletion, because GDI does not delete an object still
            // selected into a DC.
            SelectObject(dc, previousFont);
            DeleteObject(font);
        }
        // Deselecting the bitmap before DeleteDC frees it for the menu to use.
        SelectObject(dc, previous);
        DeleteDC(dc);
        return bitmap;
    }

    /// <summary>
    /// The icon font itself, sized by em cell. The first face GDI actually provides wins; 0 if none does.
    /// </summary>
    private static nint CreateIconFont(nint dc, int em)
    {
        foreach (string face in IconGlyphs.GdiFontFaces)
        {
            // FW_NORMAL, DEFAULT_CHARSET, ANTIALIASED_QUALITY
            nint font = CreateFontW(-em, 0, 0, 0, 400, 0, 0, 0, 1, 0, 0,
                4, 0, face);
            if (font == 0) continue;
            // Keep the font only if GDI did not substitute another face for it.
            nint previous = SelectObject(dc, font);
            char[] actual = new char[64];
            GetTextFaceW(dc, actual.Length, actual);
            SelectObject(dc, previous);
            // Trims at the terminator, or uses the whole buffer if none is found.
            int end = Array.IndexOf(actual, '\0');
            // A case-insensitive match keeps this face. Otherwise the font is deleted and the next
            // face in GdiFontFaces order is tried.
            if (string.Equals(new string(actual, 0, end < 0 ? actual.Length : end), face,
                StringComparison.OrdinalIgnoreCase)) return font;
            DeleteObject(font);
        }
        return 0;
    }

    /// <summary>Shows or hides the bar.</summary>
    public void SetShown(bool shown)
    {
        if (disposed || menu == 0) return;
        // Hiding only detaches the bar; the handle, popups and providers stay, so showing again
        // needs no rebuild.
        SetMenu(hwnd, shown ? menu : 0);
        DrawMenuBar(hwnd);
    }

    /// <summary>
    /// Every menu re-fills at open time, straight into the already-displayed popup, so the room roster,
    /// bookmark list, and settings checkmarks are always current.
    /// </summary>
    private void Refill(nint popup, int index)
    {
        // The count is read once, and each pass deletes position 0 until the popup is empty.
        for (int i = GetMenuItemCount(popup); i > 0; i--) DeleteMenu(popup, 0, MF_BYPOSITION);
        // Each menu owns its own id range; the previous set's commands in it are forgotten.
        uint first = FirstCommandId + (uint)index * IdsPerMenu;
        for (uint id = first; id < first + IdsPerMenu; id++)
        {
            commands.Remove(id);
            commandTexts.Remove(id);
        }
        // Restarting at the range base means id use does not grow across repeated opens.
        nextId = first;
        IReadOnlyList<MenuAction> items;
        // A throwing provider is logged and leaves the popup empty.
        try { items = providers[index](); }
        catch (Exception ex) { CrashReport.Write("NativeMenuBar.Refill", ex, $"index={index}"); return; }
        // The limit is the end of this menu's range, and nested submenus share it.
        Fill(popup, items, first + IdsPerMenu);
    }

    private void Fill(nint popup, IReadOnlyList<MenuAction> items, uint idLimit)
    {
        // position counts every appended entry, separators and submenus included, so it matches
        // MF_BYPOSITION positions and indexes into invokes. runStart and runSelected track the
        // current run of radio items, with -1 meaning none.
        int runStart = -1, runSelected = -1, position = 0;
        var invokes = new List<Action<int, int>?>();
        // Registered before filling, so right-clicks on this popup use the new list.
        contextInvokes[popup] = invokes;
        foreach (var item in items)
        {
            // Headers are skipped entirely and take no position.
            if (item.IsHeader) continue;
            bool radio = item.Check is MenuCheck.RadioOff or MenuCheck.RadioOn;
            // A run of radio members ends before any non-radio entry.
            if (!radio && runStart >= 0)
            {
                ApplyRadio(popup, runStart, position - 1, runSelected);
                runStart = runSelected = -1;
            }
            if (item.IsSeparatorBefore)
            {
                AppendMenuW(popup, MF_SEPARATOR, 0, null);
                invokes.Add(null);
                position++;
            }
            if (item.Children is { Count: > 0 } children)
            {
                var sub = CreatePopupMenu();
                if (sub != 0)
                {
                    // The submenu is filled first. Its items take ids from the shared nextId but
                    // the submenu item itself takes none.
                    Fill(sub, children, idLimit);
                    AppendMenuW(popup, MF_POPUP | (item.IsEnabled ? 0 : MF_GRAYED), (nuint)sub.ToInt64(),
                        Escape(item.Text));
                    invokes.Add(item.ContextInvoke);
                    position++;
                }
                // If CreatePopupMenu failed, the entry is dropped and position does not advance.
                continue;
            }
            // Once the range is used up, the rest of this level is dropped. The open radio run is
            // still applied after the loop.
            if (nextId >= idLimit) break;
            uint id = nextId++;
            // An item with no Invoke still takes an id but is not registered, and the flags below
            // gray it.
            if (item.Invoke is not null)
            {
                commands[id] = item.Invoke;
                commandTexts[id] = item.Text;
            }
            // An enabled item with an action and Check On gets MF_STRING | MF_CHECKED (0x0008). A
            // disabled or actionless one gets MF_GRAYED (0x0001).
            uint flags = (item.IsEnabled && item.Invoke is not null ? MF_STRING : MF_GRAYED) |
                (item.Check is MenuCheck.On or MenuCheck.RadioOn ? MF_CHECKED : 0);
            AppendMenuW(popup, flags, id, Escape(item.Text));
            invokes.Add(item.ContextInvoke);
            // Runs after AppendMenuW because ApplyAccent addresses the item by its id.
            ApplyAccent(popup, id, item.Accent);
            if (radio)
            {
                if (runStart < 0) runStart = position;
                // If a run has several RadioOn items, the last one's position wins.
                if (item.Check == MenuCheck.RadioOn) runSelected = position;
            }
            position++;
        }
        if (runStart >= 0) ApplyRadio(popup, runStart, position - 1, runSelected);
    }

    /// <summary>
    /// The accent swatch rides the item's checkmark slot: an unmarked and a marked bitmap, supplied as
    /// the item's unchecked and checked bitmaps.
    /// </summary>
    private void ApplyAccent(nint popup, uint id, MenuAccent accent)
    {
        if (accent == MenuAccent.None) return;
        var unmarked = AccentBitmap(accent, false);
        var marked = AccentBitmap(accent, true);
        // Both bitmaps are required; otherwise the item keeps the default checkmark drawing. The
        // item's MF_CHECKED state decides which one is shown.
        if (unmarked == 0 || marked == 0) return;
        var info = new MENUITEMINFOW
        {
            cbSize = (uint)Marshal.SizeOf<MENUITEMINFOW>(),
            fMask = MIIM_CHECKMARKS,
            hbmpChecked = marked,
            hbmpUnchecked = unmarked,
        };
        SetMenuItemInfoW(popup, id, false, ref info);
    }

    /// <summary>
    /// The accent bitmap, cached per accent, mark state and DPI.
    /// </summary>
    private nint AccentBitmap(MenuAccent accent, bool marked)
    {
        uint dpi = NativeMethods.GetDpiForWindow(hwnd);
        if (dpi == 0) dpi = 96;
        // DPI is read on every call, so a DPI change creates new bitmaps, and the older ones stay
        // cached until Dispose.
        if (accentBitmaps.TryGetValue((accent, marked, dpi), out var cached)) return cached;
        var bitmap = CreateAccentBitmap(accent, marked, dpi);
        // A zero result is cached too, so a failed key is not retried.
        accentBitmaps[(accent, marked, dpi)] = bitmap;
        return bitmap;
    }

    private static nint CreateAccentBitmap(MenuAccent accent, bool marked, uint dpi)
    {
        // A throwaway MenuAction is built only to read the colour it gives for this accent. No
        // colour means no swatch.
        var action = new MenuAction(string.Empty, true, null, Accent: accent);
        if (action.AccentColor is not (var br, var bg, var bb)) return 0;
        int width = Math.Max(8, GetSystemMetricsForDpi(SM_CXMENUCHECK, dpi));
        int height = Math.Max(8, GetSystemMetricsForDpi(SM_CYMENUCHECK, dpi));
        if (accent == MenuAccent.Locked
            && MenuIcons.Locked is { } icon) return CreateIconBitmap(icon, width, height, marked);
        nint screen = GetDC(0);
        nint dc = CreateCompatibleDC(screen);
        // The bitmap is made compatible with the screen DC, not the new memory DC. A memory DC
        // starts with a 1x1 monochrome bitmap, which would make the result monochrome.
        nint bitmap = CreateCompatibleBitmap(screen, width, height);
        ReleaseDC(0, screen);
        if (dc == 0 || bitmap == 0)
        {
            if (dc != 0) DeleteDC(dc);
            if (bitmap != 0) DeleteObject(bitmap);
            return 0;
        }
        nint previous = SelectObject(dc, bitmap);
        var full = new RECT { Left = 0, Top = 0, Right = width, Bottom = height };
        FillRect(dc, ref full, GetSysColorBrush(COLOR_MENU));
        // Inset is a fifth of the short side, at least 2. A 20x20 cell gets inset 4 and a swatch
        // from 4 to 16.
        int inset = Math.Max(2, Math.Min(width, height) / 5);
        var swatch = new RECT { Left = inset, Top = inset, Right = width - inset, Bottom = height - inset };
        nint brush = CreateSolidBrush((uint)br | ((uint)bg << 8) | ((uint)bb << 16));
        FillRect(dc, ref swatch, brush);
        DeleteObject(brush);
        if (marked)
        {
            nint pen = CreatePen(PS_SOLID, Math.Max(1, width / 8), 0x00FFFFFF);
            nint oldPen = SelectObject(dc, pen);
            // The tick goes from a fifth across and halfway down, to two-fifths across near the
            // bottom, to a sixth in from the right near the top. For the 4..16 swatch that is
            // (6,10), (8,14), (14,6).
            MoveToEx(dc, swatch.Left + (swatch.Right - swatch.Left) / 5,
                swatch.Top + (swatch.Bottom - swatch.Top) / 2, 0);
            LineTo(dc, swatch.Left + (swatch.Right - swatch.Left) * 2 / 5,
                swatch.Bottom - (swatch.Bottom - swatch.Top) / 5);
            LineTo(dc, swatch.Right - (swatch.Right - swatch.Left) / 6,
                swatch.Top + (swatch.Bottom - swatch.Top) / 5);
            SelectObject(dc, oldPen);
            DeleteObject(pen);
        }
        SelectObject(dc, previous);
        DeleteDC(dc);
        return bitmap;
    }

    /// <summary>
    /// An icon drawn into a checkmark-sized bitmap, blended at its own alpha over the menu's face
    /// colour; the marked variant adds a white tick.
    /// </summary>
    private static nint CreateIconBitmap(MenuIcons.Image icon, int width, int height, bool marked)
    {
        nint screen = GetDC(0);
        nint dc = CreateCompatibleDC(screen);
        nint bitmap = CreateCompatibleBitmap(screen, width, height);
        ReleaseDC(0, screen);
        if (dc == 0 || bitmap == 0)
        {
            if (dc != 0) DeleteDC(dc);
            if (bitmap != 0) DeleteObject(bitmap);
            return 0;
        }
        nint previous = SelectObject(dc, bitmap);
        var full = new RECT { Left = 0, Top = 0, Right = width, Bottom = height };
        FillRect(dc, ref full, GetSysColorBrush(COLOR_MENU));
        // GetSysColorBrush returns a shared system brush - nothing to delete.
        uint back = GetSysColor(COLOR_MENU);
        // GetSysColor returns a COLORREF, so red is the low byte.
        byte br = (byte)(back & 0xFF), bg = (byte)((back >> 8) & 0xFF), bb = (byte)((back >> 16) & 0xFF);
        var pixels = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                var (r, g, b, a) = icon.Sample(x, y, width, height);
                int p = (y * width + x) * 4;
                // Opaque BGRA: the icon blended over the menu's face colour.
                pixels[p] = (byte)((b * a + bb * (255 - a)) / 255);
                pixels[p + 1] = (byte)((g * a + bg * (255 - a)) / 255);
                pixels[p + 2] = (byte)((r * a + br * (255 - a)) / 255);
                pixels[p + 3] = 255;
            }
        var header = new BITMAPINFOHEADER
        {
            biSize = (uint)Marshal.SizeOf<BITMAPINFOHEADER>(),
            biWidth = width,
            biHeight = -height,
            biPlanes = 1,
            biBitCount = 32,
        };
        // Copies all rows over the whole bitmap; the last argument 0 is DIB_RGB_COLORS.
        SetDIBitsToDevice(dc, 0, 0, (uint)width, (uint)height, 0, 0, 0, (uint)height, pixels,
            ref header, 0);
        if (marked)
        {
            // Pen width is a seventh of the width, at least 2. A 20x20 cell draws (4,10), (8,16),
            // (17,4).
            nint pen = CreatePen(PS_SOLID, Math.Max(2, width / 7), 0x00FFFFFF);
            nint oldPen = SelectObject(dc, pen);
            MoveToEx(dc, width / 5, height / 2, 0);
            LineTo(dc, width * 2 / 5, height - height / 5);
            LineTo(dc, width - width / 6, height / 5);
            SelectObject(dc, oldPen);
            DeleteObject(pen);
        }
        SelectObject(dc, previous);
        DeleteDC(dc);
        return bitmap;
    }

    private static void ApplyRadio(nint popup, int first, int last, int selected)
    {
        // A run with no RadioOn member is left unmarked.
        if (selected < 0 || first > last) return;
        // Gives the selected position a radio bullet and clears the check on every other item from
        // first to last, by position.
        CheckMenuRadioItem(popup, (uint)first, (uint)last, (uint)selected, MF_BYPOSITION);
    }

    /// <summary>
    /// A single '&amp;' marks a mnemonic in menu text; doubling it shows a literal ampersand.
    /// </summary>
    private static string Escape(string text) => text.Replace("&", "&&");

    private nint OnMessage(nint window, uint message, nuint wParam, nint lParam, nuint id, nuint referenceData)
    {
        // wParam carries the popup handle. Only top-level popups from the latest Build match;
        // submenus are filled with their parent.
        if (message == WM_INITMENUPOPUP && popups.TryGetValue((nint)wParam, out var index))
        {
            Refill((nint)wParam, index);
            // The message is answered here, not passed to DefSubclassProc.
            return 0;
        }
        if (message == WM_DPICHANGED && trailing is not null)
        {
            // Redraw the trailing glyph at the new DPI once the change has been handled.
            DispatcherQueue.GetForCurrentThread()?.TryEnqueue(() => SetTrailingButton(trailing));
        }
        if (message == WM_MENURBUTTONUP)
        {
            // wParam is the item position, lParam the menu: a right-click runs the item's context action
            // at the cursor after the menu closes.
            int item = (int)wParam;
            // lParam can be any filled popup, submenus included. The position must fall within
            // that popup's list, and separators (null) do nothing.
            if (contextInvokes.TryGetValue(lParam, out var items) && item >= 0 && item < items.Count &&
                items[item] is { } action)
            {
                // The cursor is read before EndMenu so the action gets the click position.
                NativeMethods.GetCursorPos(out var cursor);
                EndMenu();
                try { action(cursor.X, cursor.Y); }
                catch (Exception ex) { CrashReport.Write("NativeMenuBar.ContextInvoke", ex, $"index={item}"); }
                return 0;
            }
        }
        // A zero high word marks a menu command; a one there would mean an accelerator.
        if (message == WM_COMMAND && ((wParam >> 16) & 0xFFFF) == 0)
        {
            uint command = (uint)(wParam & 0xFFFF);
            if (commands.TryGetValue(command, out var invoke))
            {
                Telemetry.MenuInvoked("world", commandTexts.GetValueOrDefault(command), false);
                var pump = DispatcherQueue.GetForCurrentThread();
                // Queuing lets the message return before the action runs. If there is no queue, or
                // queuing fails, the action runs inline.
                if (pump is null || !pump.TryEnqueue(() => Run(command, invoke)))
                {
                    Run(command, invoke);
                }
                return 0;
            }
        }
        // Every message not handled above goes to the next handler in the subclass chain.
        return NativeMethods.DefSubclassProc(window, message, wParam, lParam);
    }

    /// <summary>Runs a command on the window thread, logging any exception it throws.</summary>
    private static void Run(uint command, Action invoke)
    {
        // The two notes bracket the call; a missing second note means the action did not return.
        FirstChanceTrace.Note($"nativemenu: invoke command={command}");
        try { invoke(); }
        catch (Exception ex) { CrashReport.Write("NativeMenuBar.Invoke", ex, $"command={command}"); }
        FirstChanceTrace.Note("nativemenu: invoked");
    }

    public void Dispose()
    {
        // Repeated calls do nothing, and the public methods check disposed, so no menu work
        // happens afterwards.
        if (disposed) return;
        disposed = true;
        commands.Clear();
        commandTexts.Clear();
        foreach (var bitmap in accentBitmaps.Values)
            if (bitmap != 0) DeleteObject(bitmap);
        accentBitmaps.Clear();
        trailing = null;
        // Removed before the menu is destroyed, so no further messages reach this instance.
        try { NativeMethods.RemoveWindowSubclass(hwnd, callback, 0); } catch { /* window already gone */ }
        try
        {
            SetMenu(hwnd, 0);
            if (menu != 0) DestroyMenu(menu);
        }
        catch (Exception) { /* process teardown; the menu dies with its window */ }
        menu = 0;
        // Deleted only after the menu showing it is destroyed.
        if (trailingBitmap != 0) DeleteObject(trailingBitmap);
        trailingBitmap = 0;
    }

    /// <summary>
    /// Fields follow the Win32 BITMAPINFOHEADER order; a zero biCompression means BI_RGB.
    /// </summary>
    private struct BITMAPINFOHEADER
    {
        public uint biSize;
        public int biWidth;
        public int biHeight;
        public ushort biPlanes;
        public ushort biBitCount;
        public uint biCompression;
        public uint biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public uint biClrUsed;
        public uint biClrImportant;
    }

    /// <summary>
    /// Follows the Win32 MENUITEMINFOW layout. SetMenuItemInfoW reads only the fields named by
    /// fMask, after cbSize.
    /// </summary>
    private struct MENUITEMINFOW
    {
        public uint cbSize;
        public uint fMask;
        public uint fType;
        public uint fState;
        public uint wID;
        public nint hSubMenu;
        public nint hbmpChecked;
        public nint hbmpUnchecked;
        public nuint dwItemData;
        public nint dwTypeData;
        public uint cch;
        public nint hbmpItem;
    }

    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
