namespace PribeZa.NativeBridge;

/// <summary>
/// Where the aux sounds (metronome, effects, chime, world game sounds) are rendered. The native
/// core's aux lanes are not taken over here (CanOwn stays false): AuxSoundEngine mixes them on the
/// managed monitor and send lanes, which is the path it takes whenever the core does not own them.
/// </summary>
internal static class NativeAuxSound
{
    private static NativeAudioCoreBridge? core;
    private static ClickTrack? metronome;
    private static SfxPlayer? sfx;
    private static ChimeTrack? chime;
    private static WorldGameSoundPlayer? world;

    public static bool CanOwn => false;
    public static bool MonitorOwned { get; private set; }
    public static bool SendOwned { get; private set; }
    public static bool WorldNativeReady => false;
    public static bool PitchNativeOwned => false;

    public static void Hook(ClickTrack metronomeTrack, SfxPlayer sfxPlayer, ChimeTrack chimeTrack)
    {
        metronome = metronomeTrack;
        sfx = sfxPlayer;
        chime = chimeTrack;
    }

    public static void HookWorld(WorldGameSoundPlayer player) => world = player;

    public static void Attach(NativeAudioCoreBridge c) => core = c;

    public static void Detach(NativeAudioCoreBridge? c)
    {
        if (ReferenceEquals(core, c)) core = null;
        MonitorOwned = SendOwned = false;
    }

    public static void Stage(NativeAudioCoreBridge c, bool monitorOwned, bool sendOwned)
    {
        MonitorOwned = CanOwn && monitorOwned && ReferenceEquals(core, c);
        SendOwned = CanOwn && sendOwned && ReferenceEquals(core, c);
    }

    /// <summary>
    /// The MCP aux_sound_probe tool. The aux lanes stay on the managed path here, so "status" reports
    /// where they are rendered and every other action answers that the native lanes are not owned.
    /// </summary>
    public static object RunProbe(System.Text.Json.JsonElement args)
    {
        string action = args.ValueKind == System.Text.Json.JsonValueKind.Object
            && args.TryGetProperty("action", out var a) && a.ValueKind == System.Text.Json.JsonValueKind.String
            ? a.GetString() ?? "status" : "status";
        var status = new
        {
            action,
            canOwn = CanOwn,
            monitorOwned = MonitorOwned,
            sendOwned = SendOwned,
            worldNativeReady = WorldNativeReady,
            coreAttached = core != null,
            metronomeHooked = metronome != null,
            sfxHooked = sfx != null,
            chimeHooked = chime != null,
            worldHooked = world != null,
        };
        if (action == "status") return status;
        return new { ok = false, error = "native aux lanes are not owned (managed lane path)", status };
    }

    /// <summary>The beat the native click is sounding; false while the managed click plays.</summary>
    public static bool TryGetAudibleMetronomeBeat(out int beat)
    {
        beat = 0;
        return false;
    }
}
