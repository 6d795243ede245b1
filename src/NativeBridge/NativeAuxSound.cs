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

    /// <summary>The beat the native click is sounding; false while the managed click plays.</summary>
    public static bool TryGetAudibleMetronomeBeat(out int beat)
    {
        beat = 0;
        return false;
    }
}
