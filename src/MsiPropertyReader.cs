/*
 * Reads one value from the Property table of a Windows Installer package through msi.dll calls.
 * Read opens the package, runs a parameterized query, fetches one row and copies its first field,
 * returning null when any step fails and closing every handle it opened.
 */
using System;
using System.Runtime.InteropServices;

namespace PribeZa
{
    internal static class MsiPropertyReader
    {
        /// <summary>
        /// Win32 code for a buffer that is too small; the length argument then holds the character
        /// count needed.
        /// </summary>
        private const uint ERROR_MORE_DATA = 234;
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern uint MsiOpenDatabaseW(string databasePath, IntPtr persist, out IntPtr database);
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern uint MsiDatabaseOpenViewW(IntPtr database, string query, out IntPtr view);
        [DllImport("msi.dll")]
        private static extern uint MsiViewExecute(IntPtr view, IntPtr record);
        [DllImport("msi.dll")]
        private static extern uint MsiViewFetch(IntPtr view, out IntPtr record);
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern uint MsiRecordGetStringW(IntPtr record, uint field, char[] buffer, ref uint length);
        [DllImport("msi.dll")]
        private static extern uint MsiCreateRecord(uint count);
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern uint MsiRecordSetStringW(IntPtr record, uint field, string value);
        [DllImport("msi.dll")]
        private static extern uint MsiCloseHandle(IntPtr handle);

        /// <summary>
        /// The property name is bound as the query's single parameter; a null name is bound as an
        /// empty string, and a failing native call or exception yields null.
        /// </summary>
        public static string? Read(string msiPath, string property)
        {
            IntPtr database = IntPtr.Zero;
            IntPtr view = IntPtr.Zero;
            IntPtr record = IntPtr.Zero;
            IntPtr parameters = IntPtr.Zero;
            try
            {
                // A zero persist argument is the MSI read-only open mode.
                if (MsiOpenDatabaseW(msiPath, IntPtr.Zero, out database) != 0) { return null; }
                if (MsiDatabaseOpenViewW(database, "SELECT `Value` FROM `Property` WHERE `Property`=?", out view) != 0) { return null; }
                // The record handle comes back as a uint and is widened into an IntPtr so the same
                // close path handles it.
                parameters = new IntPtr(MsiCreateRecord(1));
                if (parameters == IntPtr.Zero || MsiRecordSetStringW(parameters, 1, property ?? "") != 0) { return null; }
                if (MsiViewExecute(view, parameters) != 0) { return null; }
                // When no row matches, the fetch fails, so an absent property also yields null.
                if (MsiViewFetch(view, out record) != 0) { return null; }
                char[] buffer = new char[64];
                uint length = (uint)buffer.Length;
                uint result = MsiRecordGetStringW(record, 1, buffer, ref length);
                // Length comes back without the terminator: a 100-character value fails the
                // 64-character first call with length 100, then a 101-character buffer receives it
                // and length stays 100.
                if (result == ERROR_MORE_DATA)
                {
                    buffer = new char[length + 1];
                    length = (uint)buffer.Length;
                    result = MsiRecordGetStringW(record, 1, buffer, ref length);
                }
                return result == 0 ? new string(buffer, 0, (int)length) : null;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                // Handles are closed in reverse order of opening; a zero handle was never opened.
                if (record != IntPtr.Zero) { MsiCloseHandle(record); }
                if (parameters != IntPtr.Zero) { MsiCloseHandle(parameters); }
                if (view != IntPtr.Zero) { MsiCloseHandle(view); }
                if (database != IntPtr.Zero) { MsiCloseHandle(database); }
            }
        }
    }
}
