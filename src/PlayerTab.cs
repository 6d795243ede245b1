namespace PribeZa;

/// <summary>The tabs under the player (their names are what the settings keep).</summary>
internal enum PlayerTab
{
    Output,
    Karaoke,
    SpeedKey,
    Metronome,
}
