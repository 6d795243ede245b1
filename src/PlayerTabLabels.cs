namespace PribeZa;

/// <summary>プレイヤー操作タブ見出しの組 (出力/カラオケ/再生速度・キー/メトロノーム・ヘッダ)。</summary>
public readonly record struct PlayerTabLabels(
    string Output,
    string Karaoke,
    string SpeedKey,
    string Metronome,
    string Header);
