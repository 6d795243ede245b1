/*
 * Stores the main window's handle once Register is called and tags that window with a named window
 * property. On request it restores the window if it is minimized, asks for foreground and returns
 * a short status text instead of throwing.
 */
using System;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace PribeZa
{
    /// <summary>
    /// 主窓を覚えておき、求めに応じて手前へ出す。
    /// </summary>
    internal static class MainWindowForeground
    {
        /// <summary>
        /// Stays zero until Register receives a non-zero handle. BringToFront reports that state
        /// instead of calling user32.
        /// </summary>
        private static nint mainHwnd = IntPtr.Zero;

        /// <summary>主窓へ印を付けるため</summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetPropW(nint hWnd, string lpString, nint hData);

        // 手前へ出すのに必要な動き1つずつ
        [DllImport("user32.dll")] private static extern bool IsIconic(nint hWnd);
        [DllImport("user32.dll")] private static extern bool ShowWindowAsync(nint hWnd, int nCmdShow);
        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hWnd);
        [DllImport("user32.dll")] private static extern nint GetForegroundWindow();

        private const int SW_RESTORE = 9;

        internal static void Register(nint hwnd)
        {
            if (hwnd == IntPtr.Zero) { return; }
            mainHwnd = hwnd;
            // With SetLastError on, a false result is logged with the Win32 error code. The handle
            // is still kept either way.
            if (!SetPropW(hwnd, "SyncueSong.MainWindow", new IntPtr(1)))
            {
                AppLog.Warn("Invite", $"main window mark failed (err={Marshal.GetLastWin32Error()})");
            }
        }

        /// <summary>
        /// 主窓を手前へ出して、状態を文字列で返す。
        /// </summary>
        internal static string BringToFront()
        {
            nint hwnd = mainHwnd;
            if (hwnd == IntPtr.Zero)
            {
                return "主窓がまだ無い";
            }
            try
            {
                bool hidden = IsIconic(hwnd);
                if (hidden)
                {
                    // The restore is asynchronous, so the window may still be minimized when
                    // SetForegroundWindow runs.
                    ShowWindowAsync(hwnd, SW_RESTORE);
                }
                bool set = SetForegroundWindow(hwnd);
                // SetForegroundWindow can return true or false independently of the result.
                // Comparing the real foreground window shows what happened, for example
                // "minimized=True set=True front=False".
                bool front = GetForegroundWindow() == hwnd;
                return $"minimized={hidden} set={set} front={front}";
            }
            catch (Exception ex)
            {
                return $"失敗 {ex.GetType().Name}: {ex.Message}";
            }
        }
    }
}
