/*
 * Keeps one insert point's plugin chain in step with the settings and a native core. Apply
 * compares the requested slots with what it last applied. A changed chain or a new core hands the
 * slots to LoadLoop on a pool thread, while a bypass-only change goes straight to the core.
 * LoadLoop shares every field with Apply under gate, and pendingSlots plus loadAgain let Apply
 * queue a newer chain while a load runs. Tick and Detach write each slot's state to files under
 * StateDir, named by the slot list last loaded, and ReadState restores those files on the next
 * load.
 */
using System.Collections.Generic;
using System.Linq;

using PribeZa.NativeBridge;

namespace PribeZa.PluginHost;

/// 一つの挿入場所を受け持つ。読み込みは長いので、必ず別のスレッドで回す。
internal sealed class PluginInsertPoint
{
    public int Point { get; }
    private readonly object gate = new();
    private NativeAudioCoreBridge? core;
    /// <summary>
    /// Signature of the chain last handed to the loader; empty means no chain is applied, which is
    /// the value Detach restores.
    /// </summary>
    private string appliedSignature = "";
    /// <summary>
    /// Bypass flag last sent for each slot index, so only the flags that changed are sent again.
    /// </summary>
    private Dictionary<int, bool> appliedBypass = new();
    private bool loading;
    private bool loadAgain;
    /// <summary>
    /// Slots waiting for LoadLoop, which takes them and sets this back to null.
    /// </summary>
    private List<AppSetting.SessionSetting.PluginSlotSetting>? pendingSlots;
    /// <summary>
    /// State file names by slot index for the chain last loaded; SaveStates fetches slot i's state
    /// for entry i.
    /// </summary>
    private List<string> loadedStateFiles = new();
    /// <summary>
    /// StateDirty value seen on the previous Tick; a different value restarts the two-second wait.
    /// </summary>
    private uint lastDirty;
    /// <summary>
    /// Time StateDirty last changed, or 0 when no save is waiting.
    /// </summary>
    private long dirtyChangedAtMs;
    private uint lastEditorMask;
    private int lastLoadResult;

    public PluginInsertPoint(int point) => Point = point;

    public string StateDir =>
        System.IO.Path.Combine(AppSetting.CurrentSettingDir, "PluginStates", PluginInsertService.PointKey(Point));

    public bool Loading { get { lock (gate) return loading; } }
    public int LastLoadResult { get { lock (gate) return lastLoadResult; } }

    public NativeAudioCoreBridge? CurrentCore { get { lock (gate) return core; } }

    public void Apply(NativeAudioCoreBridge c, AppSetting.SessionSetting.PluginInsertSetting ins)
    {
        // 失敗時の振る舞いと有効・無効は読み込みと関係がないので、先に渡しておく。
        c.PluginSetEnabled(Point, ins.enabled && ins.slots.Count > 0, ins.failPolicy == 1 ? 1 : 0);
        // Slots are copied into new objects, so later edits to the setting's slot objects cannot
        // reach a load that is already queued.
        var slots = ins.slots.Select(x => new AppSetting.SessionSetting.PluginSlotSetting
        {
            modulePath = x.modulePath, classId = x.classId, name = x.name, vendor = x.vendor,
            category = x.category, bypass = x.bypass, stateFile = x.stateFile
        }).ToList();
        var sig = PluginInsertPolicy.ChainSignature(slots.Select(x => (x.modulePath, x.classId, x.stateFile)));
        List<(int, bool)> bypassChanges = new();
        bool startLoop = false;
        lock (gate)
        {
            var reconnected = c != core;
            // A reload happens when the core changed and there is either a new chain or an old one
            // to replace, or when the chain signature differs; a bypass flip alone keeps the
            // signature and takes the cheaper branch.
            var reload = reconnected && (slots.Count > 0 || appliedSignature.Length > 0) || sig != appliedSignature;
            // A new core with no slots and nothing applied needs no load, so it is only recorded
            // here.
            if (reconnected && slots.Count == 0) core = c;
            if (!reload)
            {
                for (int i = 0; i < slots.Count; i++)
                {
                    // Only slots whose flag differs from the last one sent are touched, and an
                    // index seen for the first time counts as changed.
                    if (!appliedBypass.TryGetValue(i, out var b) || b != slots[i].bypass)
                    {
                        // While a load runs, it is marked to run again with these slots so the
                        // newest bypass flags are the ones applied.
                        if (loading) { pendingSlots = slots; loadAgain = true; }
                        else bypassChanges.Add((i, slots[i].bypass));
                        appliedBypass[i] = slots[i].bypass;
                    }
                }
            }
            else
            {
                core = c;
                appliedSignature = sig;
                appliedBypass = slots.Select((x, i) => (x, i)).ToDictionary(t => t.i, t => t.Item1.bypass);
                pendingSlots = slots;
                // Only one LoadLoop runs at a time; a running loop picks up pendingSlots on its
                // next pass.
                if (loading) loadAgain = true; else { loading = true; startLoop = true; }
            }
        }
        // Native calls run on pool threads, so Apply returns without waiting on the core.
        if (startLoop) System.Threading.Tasks.Task.Run(LoadLoop);
        else if (bypassChanges.Count > 0)
            System.Threading.Tasks.Task.Run(() =>
            {
                foreach (var (i, b) in bypassChanges) c.PluginSetBypass(Point, i, b);
                PluginInsertService.RaiseChanged();
            });
    }

    private void LoadLoop()
    {
        while (true)
        {
            NativeAudioCoreBridge? c;
            List<AppSetting.SessionSetting.PluginSlotSetting>? slots;
            List<string> prevFiles;
            lock (gate)
            {
                // pendingSlots is taken and loadAgain cleared under the same lock, so a chain
                // queued after this point sets loadAgain again and gets its own pass.
                c = core; slots = pendingSlots; pendingSlots = null;
                prevFiles = loadedStateFiles; loadAgain = false;
            }
            // With nothing to load, for example after Detach cleared core or when no slots were
            // queued, the loop clears loading and ends.
            if (c == null || slots == null)
            {
                lock (gate) loading = false;
                break;
            }

            // 読み込む前に、今開いている状態を残す。
            SaveStates(c, prevFiles);

            // States are read after SaveStates, so a file shared by the old and new chain gives
            // the new plugin the state that was just saved.
            var reqs = slots.Select(x => new NativeAudioCoreBridge.PluginSlotRequest(
                x.modulePath, x.classId, x.bypass, ReadState(x.stateFile))).ToList();
            var sw = System.Diagnostics.Stopwatch.StartNew();
            int r;
            try { r = c.PluginSetChain(Point, reqs); }
            catch (System.Exception e)
            {
                AppLog.Warn("PluginHost", "並びの読み込みに失敗", e);
                // A thrown error is recorded as result -1, so LastLoadResult still changes.
                r = -1;
            }
            AppLog.Info("PluginHost",
                $"VST の並びを読み込んだ ({PluginInsertService.PointKey(Point)}): {slots.Count} 本, 結果 {r}, {sw.ElapsedMilliseconds} ms");

            lock (gate)
            {
                lastLoadResult = r;
                loadedStateFiles = slots.Select(x => x.stateFile).ToList();
                // If Apply queued another chain during this load, loading stays true and the loop
                // runs again.
                if (!loadAgain) { loading = false; break; }
            }
            PluginInsertService.RaiseChanged();
        }
        // Raised on every exit, so observers see loading turn false.
        PluginInsertService.RaiseChanged();
    }

    /// <summary>外から呼ばれる。開いている部品画面の保存と、編集器の開閉の取りこぼしを拾う</summary>
    internal void Tick()
    {
        NativeAudioCoreBridge? c;
        List<string> files;
        lock (gate)
        {
            // Skipped during a load, while loadedStateFiles still names the previous chain.
            if (loading) return;
            c = core; files = loadedStateFiles;
        }
        if (c == null || files.Count == 0) return;

        if (!c.TryGetPluginStatus(Point, out var st) || st == null) return;
        var now = System.Environment.TickCount64;
        var debounceDirty = false;
        // Example: StateDirty goes from 3 to 4 at 10000 ms. A tick at 11000 sees no change and
        // waits. The first tick at or after 12000 sets debounceDirty and clears dirtyChangedAtMs,
        // so exactly one save follows until the value changes again.
        if (st.StateDirty != lastDirty)
        {
            lastDirty = st.StateDirty;
            dirtyChangedAtMs = now;
        }
        else if (dirtyChangedAtMs != 0 && now - dirtyChangedAtMs >= 2000)
        {
            // 編集器を閉じた瞬間だけ書くと見逃すことがあるので、
            // 状態の変化が止まってから 2 秒後に 1 回保存する。
            dirtyChangedAtMs = 0;
            debounceDirty = true;
        }
        var closedJustNow = false;
        if (st.EditorOpenMask != lastEditorMask)
        {
            // Bits set before and clear now mark editors that closed: an old mask of 0b101 and a
            // new one of 0b001 leave 0b100, so a save is made.
            closedJustNow = (lastEditorMask & ~st.EditorOpenMask) != 0;
            lastEditorMask = st.EditorOpenMask;
            PluginInsertService.RaiseChanged();
        }

        if (debounceDirty || closedJustNow) SaveStates(c, files);
    }

    public void Detach(NativeAudioCoreBridge c)
    {
        List<string> files;
        lock (gate)
        {
            if (c != core) return;
            // During a load no files are saved, because the core's slots may not match
            // loadedStateFiles.
            files = loading ? new List<string>() : loadedStateFiles;
            core = null;
            appliedSignature = "";
            loadedStateFiles = new List<string>();
        }
        // State is read only from a host that is running, has its chain ready and is not stalled.
        if (files.Count > 0 && c.TryGetPluginStatus(Point, out var st) && st != null &&
            st.HostRunning && st.ChainReady && !st.Stalled)
            SaveStates(c, files);
    }

    private void SaveStates(NativeAudioCoreBridge c, List<string> files)
    {
        for (int i = 0; i < files.Count; i++)
        {
            // An empty name means the slot has no state file, and a slot that returns no state
            // bytes is skipped as well.
            if (string.IsNullOrEmpty(files[i])) continue;
            var b = c.PluginGetState(Point, i);
            if (b == null || b.Length == 0) continue;
            try
            {
                System.IO.Directory.CreateDirectory(StateDir);
                // Each slot's write fails on its own: the error is logged and the remaining slots
                // are still saved.
                AtomicFile.WriteAllBytes(System.IO.Path.Combine(StateDir, files[i]), b, false);
            }
            catch (System.Exception e) { AppLog.Warn("PluginHost", "状態を書けません", e); }
        }
    }

    private byte[]? ReadState(string stateFile)
    {
        // Null is passed on to the load request when there is no name, no file, or a read error.
        if (string.IsNullOrEmpty(stateFile)) return null;
        try
        {
            var p = System.IO.Path.Combine(StateDir, stateFile);
            return System.IO.File.Exists(p) ? System.IO.File.ReadAllBytes(p) : null;
        }
        catch (System.Exception e) { AppLog.Warn("PluginHost", "状態を読めません", e); return null; }
    }

    /// <summary>部品を外すときだけ状態のファイルを消す。他の場所で使われていたら消さない</summary>
    public void DeleteStateFile(string stateFile, AppSetting.SessionSetting.PluginInsertSetting setting)
    {
        if (string.IsNullOrEmpty(stateFile)) return;
        // A file still named by any slot in the given setting is kept.
        if (setting.slots.Any(x => x.stateFile == stateFile)) return;
        try
        {
            var p = System.IO.Path.Combine(StateDir, stateFile);
            if (System.IO.File.Exists(p)) System.IO.File.Delete(p);
        }
        catch (System.Exception e) { AppLog.Warn("PluginHost", "状態のファイルを消せません", e); }
    }

    /// <summary>画面に出す分。ホストが無いときは status が null</summary>
    public bool TryGetStatus(out NativeAudioCoreBridge.PluginInsertStatus? status, out List<NativeAudioCoreBridge.PluginSlotInfo> slots)
    {
        status = null;
        slots = new List<NativeAudioCoreBridge.PluginSlotInfo>();
        var c = CurrentCore;
        if (c == null || !c.TryGetPluginStatus(Point, out status) || status == null) return false;
        for (int i = 0; i < status.SlotCount; i++)
        {
            // Every index up to SlotCount gets an entry, whatever TryGetPluginSlot returns.
            c.TryGetPluginSlot(Point, i, out var si);
            slots.Add(si);
        }
        return true;
    }

    public System.Threading.Tasks.Task<int> ShowEditorAsync(int slot, nint ownerHwnd, bool show)
    {
        var c = CurrentCore;
        // Without a core, the task completes at once with -1.
        if (c == null) return System.Threading.Tasks.Task.FromResult(-1);
        return System.Threading.Tasks.Task.Run(() =>
        {
            var r = c.PluginShowEditor(Point, slot, ownerHwnd, show);
            PluginInsertService.RaiseChanged();
            return r;
        });
    }
}
