/*
 * Sound effects played by games and items, numbered 0 to 26.
 */
namespace PribeZa;

/// <summary>
/// Alarm1 is 19 here but 1 in WorldCountdownCompletionSound, so casting one enum to the other picks
/// a different member.
/// </summary>
internal enum WorldGameSound
{
    Start = 0,
    BlockBroken = 1,
    PaddleReflected = 2,
    PongHit = 3,
    PongGoal = 4,
    Cheers = 5,
    Gulp = 6,
    Pour = 7,
    BoardMove = 8,
    Fanfare = 9,
    GameOver = 10,
    DiceRoll = 11,
    Whistle = 12,
    Click = 13,
    FanfareAlt = 14,
    Knock1 = 15,
    Knock2 = 16,
    Knock3 = 17,
    Knock4 = 18,
    Alarm1 = 19,
    Alarm2 = 20,
    Alarm3 = 21,
    Explosion = 22,
    RouletteTick = 23,
    BuzzerCorrect = 24,
    BuzzerWrong = 25,
    Tank = 26,
}
