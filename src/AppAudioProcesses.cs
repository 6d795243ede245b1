/*
 * Builds the list of apps that are playing sound on active output devices, and maps a saved exe
 * name back to live process IDs. ListAudioApps takes one ProcessTree snapshot and then reads every
 * audio session on every active render endpoint. It skips system-sound sessions, PID 0, and this
 * program's own process tree. It then lifts each session's PID to the top of its same-named parent
 * chain and keeps one AppEntry per exe name. ResolveRoots applies the same skip and root rules to
 * a fresh tree, so a name picked from the list resolves to the same kind of root PIDs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;

namespace PribeZa;

/// <summary>
/// 歌っている人が送る音の候補になる、音を出しているアプリの一覧。
///
/// 一覧は exe の名前でまとめ、同じ名前の親を辿った一番上の process を根にする。
/// </summary>
internal static class AppAudioProcesses
{
    /// <summary>
    /// ExeName has no extension. RootProcessId and Title come from the first session seen for that
    /// name, and Warning is "" when the name has no entry in Warnings.
    /// </summary>
    internal sealed record AppEntry(string ExeName, string Title, bool Active, uint RootProcessId, string Warning);

    /// <summary>
    /// Keys are exe names without ".exe", because ProcessTree stores names through
    /// Path.GetFileNameWithoutExtension, and they match case-insensitively.
    /// </summary>
    private static readonly Dictionary<string, string> Warnings = new(StringComparer.OrdinalIgnoreCase)
    {
        ["obs64"] = "OBS のモニタリングで相手の声を鳴らしていると、その声も相手へ戻ります",
        ["obs32"] = "OBS のモニタリングで相手の声を鳴らしていると、その声も相手へ戻ります",
        ["voicemeeter"] = "Voicemeeter で SyncueSong の音を混ぜていると、相手の声も相手へ戻ります",
        ["voicemeeterpro"] = "Voicemeeter で SyncueSong の音を混ぜていると、相手の声も相手へ戻ります",
        ["voicemeeter8"] = "Voicemeeter で SyncueSong の音を混ぜていると、相手の声も相手へ戻ります",
        ["voicemeeter8x64"] = "Voicemeeter で SyncueSong の音を混ぜていると、相手の声も相手へ戻ります",
        ["discord"] = "Discord の通話の相手の声も送られます",
        ["zoom"] = "Zoom の通話の相手の声も送られます",
        ["ms-teams"] = "Teams の通話の相手の声も送られます",
        ["teams"] = "Teams の通話の相手の声も送られます",
        ["slack"] = "Slack の通話の相手の声も送られます",
    };

    /// <summary>一覧に出す exe 名の警告。該当しなければ空。</summary>
    internal static string WarningFor(string exeName) =>
        Warnings.TryGetValue(exeName, out var warning) ? warning : "";

    /// <summary>
    /// 音を出しているアプリの一覧を作り直す。SyncueSong 自身は含めない。
    ///
    /// 一覧に出す単位は exe の名前で、同じ名前の process が複数あれば一行にまとめ、鳴っているかはどれかが鳴らしていれば鳴らしていることにする。
    /// </summary>
    internal static List<AppEntry> ListAudioApps()
    {
        // The snapshot is taken once, before the sessions are read. A process started after this
        // point has no entry, so NameOf returns "" and the session is skipped at the empty-name
        // check.
        var tree = ProcessTree.Snapshot();
        // Comparing against this PID with IsInTree excludes both this process and any child whose
        // parent chain reaches it.
        var mine = (uint)Environment.ProcessId;
        // 同じアプリは process が複数に分かれて音を出すので exe の名前でまとめる。
        var found = new Dictionary<string, AppEntry>(StringComparer.OrdinalIgnoreCase);

        try
        {
            using var enumerator = new MMDeviceEnumerator();
            // Each endpoint is disposed in the finally below, including when its sessions could
            // not be read.
            foreach (var endpoint in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
            {
                try
                {
                    var manager = endpoint.AudioSessionManager;
                    manager.RefreshSessions();
                    var sessions = manager.Sessions;
                    for (var i = 0; i < sessions.Count; i++)
                    {
                        // Disposed at the end of each loop pass, so a skipped session is released
                        // too.
                        using var session = sessions[i];
                        // 通知音のセッションは一覧に出さない。
                        if (session.IsSystemSoundsSession) continue;
                        var pid = session.GetProcessID;
                        if (pid == 0) continue; // OS が自分で鳴らしている
                        if (tree.IsInTree(pid, mine)) continue; // 自分は取り込まない

                        // 同じ名前の親を辿り、一番上のものを根にする。
                        var root = tree.RootOfSameName(pid);
                        var exe = tree.NameOf(root);
                        if (string.IsNullOrEmpty(exe)) continue;
                        var active = session.State == NAudio.CoreAudioApi.Interfaces.AudioSessionState.AudioSessionStateActive;

                        // Later sessions of an already-seen name never change its Title or
                        // RootProcessId. For example, an inactive session of root 200 followed by
                        // an active one of root 900 gives a single entry with root 200 and Active
                        // true.
                        if (found.TryGetValue(exe, out var existing))
                        {
                            // どれかが鳴っていれば鳴っていることにする。
                            if (active && !existing.Active) found[exe] = existing with { Active = true };
                            continue;
                        }

                        found[exe] = new AppEntry(exe, TitleOf(root, exe, session.DisplayName), active, root, WarningFor(exe));
                    }
                }
                catch (Exception ex) when (ex is COMException or InvalidCastException or Win32Exception)
                {
                    // この機械のセッションを読めない時は次の機械へ進む。
                }
                finally
                {
                    endpoint.Dispose();
                }
            }
        }
        catch (COMException ex)
        {
            // 音の機械がひとつも無い、音の機能が止まっている等。一覧には何も出ない。
            AppLog.Warn("AppAudio", "音のセッションを列挙できません", ex);
        }

        // If the endpoint enumeration failed, found is still empty and an empty list is returned.
        var list = new List<AppEntry>(found.Values);
        // Active entries come first, then entries are ordered by Title in the current culture,
        // ignoring case. An inactive "Audacity" therefore sorts after an active "Zoom".
        list.Sort((a, b) => a.Active != b.Active
            ? (a.Active ? -1 : 1)
            : string.Compare(a.Title, b.Title, StringComparison.CurrentCultureIgnoreCase));
        return list;
    }

    /// <summary>
    /// exe の名前から、音の取り込みに渡す根の PID を決め直す。
    ///
    /// 保存している PID はアプリを立ち上げ直すと合わなくなるので、exe の名前から決め直す。一覧を作る時と同じ規則で根を選ぶ。
    /// </summary>
    internal static List<uint> ResolveRoots(string exeName, ProcessTree tree)
    {
        var roots = new List<uint>();
        // A blank name returns an empty list rather than matching processes with an empty name.
        if (string.IsNullOrWhiteSpace(exeName)) return roots;

        var mine = (uint)Environment.ProcessId;
        foreach (var pid in tree.ProcessesNamed(exeName))
        {
            if (tree.IsInTree(pid, mine)) continue;
            var root = tree.RootOfSameName(pid);
            // Many processes under one same-named root collapse to that single root, so a
            // multi-process app yields one PID per separate top-level instance.
            if (!roots.Contains(root)) roots.Add(root);
        }
        // Sorting gives the same order for the same set of processes regardless of dictionary
        // order.
        roots.Sort();
        return roots;
    }

    /// <summary>
    /// 一覧に出す名前。実行ファイルの FileDescription（アプリの説明）を使い、取れなければ音のセッションの表示名か exe の名前にする。
    /// </summary>
    private static string TitleOf(uint root, string exe, string sessionName)
    {
        try
        {
            // This throws ArgumentException when the PID is no longer running, and MainModule can
            // throw Win32Exception when access is denied; the catch below covers both.
            using var process = System.Diagnostics.Process.GetProcessById((int)root);
            var description = process.MainModule?.FileVersionInfo.FileDescription;
            if (!string.IsNullOrWhiteSpace(description)) return description!;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception or NotSupportedException)
        {
            // process が終わっていたり、権限が足りず情報を読めないことがある。下へ。
        }
        // 表示名には `@System32\AudioSrv.Dll,-202` のように資源の場所を指した値も来る
        if (!string.IsNullOrWhiteSpace(sessionName) && !sessionName.StartsWith('@')) return sessionName!;
        // This is never empty, because ListAudioApps skips empty names before calling here.
        return exe;
    }

    /// <summary>起動している process の PID と exe の名前と親の PID の対応表。</summary>
    internal sealed class ProcessTree
    {
        /// <summary>
        /// Maps each PID to its parent PID and its exe name without extension.
        /// </summary>
        private readonly Dictionary<uint, (uint Parent, string Name)> map = new();

        /// <summary>その時起動している process の対応表をツールヘルプで作り直す。</summary>
        internal static ProcessTree Snapshot()
        {
            const uint TH32CS_SNAPPROCESS = 0x00000002;
            var tree = new ProcessTree();
            // With the process flag, the second argument is ignored and every process in the
            // system is captured.
            var snap = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);
            // On failure the empty tree is returned, so NameOf gives "" for every PID.
            // ListAudioApps then lists nothing and ResolveRoots finds nothing.
            if (snap == IntPtr.Zero || snap == new IntPtr(-1)) return tree;
            try
            {
                // dwSize must hold the struct size before the first call, or Process32FirstW fails
                // and the table stays empty.
                var entry = new PROCESSENTRY32W { dwSize = (uint)Marshal.SizeOf<PROCESSENTRY32W>() };
                if (Process32FirstW(snap, ref entry))
                {
                    do
                    {
                        tree.map[entry.th32ProcessID] = (entry.th32ParentProcessID, Path.GetFileNameWithoutExtension(entry.szExeFile));
                    } while (Process32NextW(snap, ref entry));
                }
            }
            finally { CloseHandle(snap); }
            return tree;
        }

        /// <summary>pid の process の exe の名前（拡張子を除いたもの）。無ければ空。</summary>
        internal string NameOf(uint pid) => map.TryGetValue(pid, out var e) ? e.Name : "";

        /// <summary>exe の名前が一致する process の PID の一覧。</summary>
        internal IEnumerable<uint> ProcessesNamed(string exeName)
        {
            foreach (var (pid, entry) in map)
                if (string.Equals(entry.Name, exeName, StringComparison.OrdinalIgnoreCase))
                    yield return pid;
        }

        /// <summary>
        /// Returns true when pid itself or any ancestor equals ancestor. It returns false at PID 0,
        /// at a PID missing from the table, at a self-parented entry, or after 64 steps. For
        /// example, 500→400→mine is true on the third pass.
        /// </summary>
        internal bool IsInTree(uint pid, uint ancestor)
        {
            // 循環の予防に辿る回数を抑える
            for (var i = 0; i < 64 && pid != 0; i++)
            {
                if (pid == ancestor) return true;
                if (!map.TryGetValue(pid, out var e) || e.Parent == pid) return false;
                pid = e.Parent;
            }
            return false;
        }

        /// <summary>
        /// 同じ exe の名前の親を辿り、一番上のものを返す。
        ///
        /// 親が表に無い、または名前が違う所で止まる。pid が表に無ければ pid をそのまま返す。
        /// </summary>
        internal uint RootOfSameName(uint pid)
        {
            // self is read once so that every step compares against the starting process's name.
            if (!map.TryGetValue(pid, out var self)) return pid;

            var current = pid;
            // 循環の予防に辿る回数を抑える
            for (var i = 0; i < 64; i++)
            {
                // current is always in the table after the first pass, because the parent was
                // checked before moving to it.
                if (!map.TryGetValue(current, out var e)) break;
                var parent = e.Parent;
                if (parent == 0 || parent == current) break;
                // For example, chrome 300 whose parent is chrome 200, whose parent is explorer
                // 100, stops at 200, which is returned.
                if (!map.TryGetValue(parent, out var p) || !string.Equals(p.Name, self.Name, StringComparison.OrdinalIgnoreCase)) break;
                current = parent;
            }
            return current;
        }

        /// <summary>
        /// The field order and types must match the native PROCESSENTRY32W. th32DefaultHeapID is
        /// pointer-sized, so the struct size differs between 32-bit and 64-bit processes, which is
        /// why dwSize is computed at run time.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PROCESSENTRY32W
        {
            public uint dwSize;
            public uint cntUsage;
            public uint th32ProcessID;
            public IntPtr th32DefaultHeapID;
            public uint th32ModuleID;
            public uint cntThreads;
            public uint th32ParentProcessID;
            public int pcPriClassBase;
            public uint dwFlags;
            /// <summary>
            /// The name is a fixed 260-character inline buffer holding the file name only, not the
            /// full path.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szExeFile;
        }

        /// <summary>
        /// Returns INVALID_HANDLE_VALUE (-1) on failure, which Snapshot checks for.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint processId);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool Process32FirstW(IntPtr snapshot, ref PROCESSENTRY32W entry);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool Process32NextW(IntPtr snapshot, ref PROCESSENTRY32W entry);

        /// <summary>
        /// Closes the snapshot handle in Snapshot's finally block.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);
    }
}
