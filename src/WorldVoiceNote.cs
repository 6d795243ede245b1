namespace PribeZa;

/// <summary>
/// 音符の登録範囲。(MIDI番号, 開始フレーム, フレーム数, レベル)。
/// </summary>
internal readonly record struct WorldVoiceNote(int Midi, int StartFrame, int FrameCount, float Level);
