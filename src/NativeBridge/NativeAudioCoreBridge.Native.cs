/*
 * Builds native structs for two core calls. ToClickConfig turns a BgmClickStage into the click
 * config. PluginSetChain turns slot requests into descriptors whose strings and state bytes stay
 * pinned until the core call returns.
 */
using static PribeZa.NativeBridge.NativeAudioCoreInterop;

namespace PribeZa.NativeBridge;

internal sealed partial class NativeAudioCoreBridge
{
    /// <summary>The native form of a BGM click stage (up to four speed segments).</summary>
    private static unsafe SsAudioBgmClickConfig ToClickConfig(in BgmClickStage s)
    {
        // Booleans become 1 or 0 ints. SpeedCount is clamped to 0 through 4, so a stage reporting
        // 6 is sent as 4.
        var cfg = new SsAudioBgmClickConfig
        {
            Size = (uint)sizeof(SsAudioBgmClickConfig),
            Version = AbiVersion,
            Enabled = s.Enabled ? 1 : 0,
            BeatsPerBar = s.BeatsPerBar,
            StartFrame = s.StartFrame,
            FramesPerBeat = s.FramesPerBeat,
            Gain = s.Gain,
            ToSend = s.ToSend ? 1 : 0,
            ToBroadcast = s.ToBroadcast ? 1 : 0,
            SpeedCount = Math.Clamp(s.SpeedCount, 0, 4),
            FallbackSpeed = s.FallbackSpeed,
        };
        // All four speed slots are copied, whatever SpeedCount is.
        for (int i = 0; i < 4; i++)
        {
            cfg.SpeedSegStart[i] = s.SpeedSegStart(i);
            cfg.Speed[i] = s.Speed(i);
        }
        return cfg;
    }
}

internal sealed partial class NativeAudioCoreBridge
{
    /// <summary>
    /// Loads the plug-in chain of an insert point (at most <see cref="PluginMaxSlots"/> slots).
    /// Paths and class ids go as NUL-terminated UTF-8, kept pinned for the call. Returns the core's
    /// result, -1 without a core.
    /// </summary>
    public unsafe int PluginSetChain(int point, IReadOnlyList<PluginSlotRequest> slots)
    {
        // Without a core the result is -1, the same value a missing export returns.
        if (handle == IntPtr.Zero) return -1;
        // Requests past PluginMaxSlots are dropped.
        int count = Math.Min(slots.Count, PluginMaxSlots);
        var pins = new List<System.Runtime.InteropServices.GCHandle>();
        try
        {
            // The array has at least one element, so fixed gets a non-null pointer even when count
            // is 0.
            var descs = new SsPluginSlotDesc[Math.Max(1, count)];
            byte* Pin(byte[] bytes)
            {
                var h = System.Runtime.InteropServices.GCHandle.Alloc(bytes, System.Runtime.InteropServices.GCHandleType.Pinned);
                // Each handle is recorded as soon as it is pinned, so the finally block frees it
                // even if a later encode or the call throws.
                pins.Add(h);
                return (byte*)h.AddrOfPinnedObject();
            }
            // A null string is sent as empty, and each string gets a trailing NUL.
            byte[] Z(string s) => System.Text.Encoding.UTF8.GetBytes((s ?? "") + "\0");
            for (int i = 0; i < count; i++)
            {
                var r = slots[i];
                // A null or empty state goes as a null pointer with StateBytes 0.
                byte[] state = r.State ?? Array.Empty<byte>();
                descs[i] = new SsPluginSlotDesc
                {
                    Size = (uint)sizeof(SsPluginSlotDesc),
                    Version = AbiVersion,
                    ModulePath = Pin(Z(r.ModulePath)),
                    ClassId = Pin(Z(r.ClassId)),
                    Bypass = r.Bypass ? 1 : 0,
                    StateBytes = state.Length,
                    State = state.Length > 0 ? Pin(state) : null,
                };
            }
            fixed (SsPluginSlotDesc* p = descs)
            {
                try { return ss_audio_plugin_set_chain(handle, point, p, count); }
                catch (EntryPointNotFoundException) { return -1; }
            }
        }
        finally
        {
            // Unpinning happens only after the native call has returned, and the pointers in descs
            // are not used past this point.
            foreach (var h in pins) h.Free();
        }
    }
}
