/*
 * Identifies each kind of world item by a byte value from 1 to 36.
 */
using System.Text.Json.Serialization;
using MessagePack;

namespace PribeZa;

/// <summary>
/// No member has value 0, so default(WorldItemKind) is not a named kind and Enum.IsDefined returns
/// false for it.
/// </summary>
internal enum WorldItemKind : byte
{
    Clock = 1,
    Calendar = 2,
    CountdownTimer = 3,
    CountupTimer = 4,
    BgmTitle = 5,
    Lyrics = 6,
    SongTitle = 7,
    Dice = 8,
    Text = 9,
    Breakout = 10,
    TicTacToe = 11,
    Othello = 12,
    Pong = 13,
    Cheers = 14,
    Jukebox = 15,
    MvLyrics = 16,
    Counter = 17,
    MovingLight = 18,
    Bpm = 19,
    Picture = 20,
    Shape = 21,
    CurrentTopic = 22,
    VoiceGraph = 23,
    Setlist = 24,
    Effect = 25,
    SpoutInput = 26,
    Browser = 27,
    Roulette = 28,
    Buzzer = 29,
    YouTubeChat = 30,
    YouTubeLikes = 31,
    YouTubeSubscribers = 32,
    YouTubeCommentRain = 33,
    YouTubeComment = 34,
    YouTubeViewers = 35,
    YouTubeCommenters = 36,
}
