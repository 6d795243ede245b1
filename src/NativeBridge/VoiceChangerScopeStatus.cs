using System.Runtime.InteropServices;

namespace PribeZa.NativeBridge;

/// <summary>
/// Scope-derived VC Status の UI 公開値。native の SyncScopeSnapshot に写す (CONV-05)。
/// Activity: 0 Off / 1 Active。PitchHz: 保持値 (0 = unreliable)。LatencyFrames:
/// input+output queue。SampleRate: effective rate、0 は未開始/無音停止後。
/// 詳細解釈は SYNCUE-VOICE-CHANGER.md VC-4.2。
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal readonly record struct VoiceChangerScopeStatus(
    int Activity,
    float PitchHz,
    int LatencyFrames,
    int SampleRate,
    float InputRmsDb,
    float OutputRmsDb);
