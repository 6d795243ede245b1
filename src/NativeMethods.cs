/*
 * Declares Win32 entry points from user32 and comctl32 for window DPI, minimized and maximized
 * checks, window subclassing, cursor position, client-to-screen conversion and monitor lookup,
 * together with the sequential structs and callback delegate those calls take.
 */
using System.Runtime.InteropServices;

namespace PribeZa {

    internal static class NativeMethods {
        [DllImport("user32.dll")]
        internal static extern uint GetDpiForWindow(nint hwnd);

        [DllImport("user32.dll")]
        internal static extern bool IsIconic(nint hwnd);

        [DllImport("user32.dll")]
        internal static extern bool IsZoomed(nint hwnd);

        /// <summary>
        /// The SubclassProc delegate passed here must stay referenced for as long as the subclass
        /// is installed, since native code keeps only a function pointer to it.
        /// </summary>
        [DllImport("comctl32.dll", SetLastError = true)]
        internal static extern bool SetWindowSubclass(nint hwnd, SubclassProc callback, nuint id, nuint referenceData);

        [DllImport("comctl32.dll")]
        internal static extern bool RemoveWindowSubclass(nint hwnd, SubclassProc callback, nuint id);

        [DllImport("comctl32.dll")]
        internal static extern nint DefSubclassProc(nint hwnd, uint message, nuint wParam, nint lParam);

        [DllImport("user32.dll")]
        internal static extern bool GetCursorPos(out NativePoint point);

        [DllImport("user32.dll")]
        internal static extern bool ClientToScreen(nint hwnd, ref NativePoint point);

        [DllImport("user32.dll")]
        internal static extern nint MonitorFromPoint(NativePoint point, uint flags);

        [DllImport("user32.dll")]
        internal static extern nint MonitorFromWindow(nint hwnd, uint flags);

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool GetMonitorInfoW(nint monitor, ref MonitorInfo info);

        /// <summary>
        /// Size must hold the struct's byte size before GetMonitorInfoW is called; Monitor is the
        /// full monitor rectangle and Work is the part left after areas such as the taskbar.
        /// </summary>
        internal struct MonitorInfo {
            public uint Size;
            public NativeRect Monitor;
            public NativeRect Work;
            public uint Flags;
        }

        internal struct NativePoint {
            public int X;
            public int Y;
        }

        internal struct NativeRect {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        internal delegate nint SubclassProc(nint hwnd, uint message, nuint wParam, nint lParam, nuint id, nuint referenceData);
    }
}
