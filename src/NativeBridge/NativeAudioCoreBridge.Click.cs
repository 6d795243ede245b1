using static PribeZa.NativeBridge.NativeAudioCoreInterop;

namespace PribeZa.NativeBridge;

internal sealed partial class NativeAudioCoreBridge
{
    /// <summary>The native form of a BGM click stage (up to four speed segments).</summary>
    private static unsafe SsAudioBgmClickConfig ToClickConfig(in BgmClickStage s)
    {
        var cfg = new SsAudioBgmClickConfig
        {
            Size = (uint)sizeof(SsAudioBgmClickConfig),
            Version = 115u,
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
        for (int i = 0; i < 4; i++)
        {
            cfg.SpeedSegStart[i] = s.SpeedSegStart(i);
            cfg.Speed[i] = s.Speed(i);
        }
        return cfg;
    }
}
