namespace PribeZa;

/// <summary>変声クリップの長さ・サンプルレート・遅延・世代・終端フレーム。</summary>
internal readonly record struct VoiceChangerClipInfo(int Frames, int SampleRate, int LatencyFrames, uint Epoch, long EndFrame);
