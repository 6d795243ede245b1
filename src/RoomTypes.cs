/*
 * Declares room-level enums for sync status, chimes, emotes, figure kinds and forced removal, with
 * every member numbered explicitly.
 */
#nullable enable

namespace PribeZa;

public enum AutoSyncStatus
{
    Waiting = 0,
    Playing = 1,
    Holding = 2,
    Recording = 3,
    Departed = 4,
}

public enum ChimeKind
{
    None = 0,
    MemberJoin = 1,
    MemberLeave = 2,
}

/// <summary>
/// EmoteAction and EmoteKind are byte-backed and start at 1, so a zero byte names no action and no
/// emote.
/// </summary>
public enum EmoteAction : byte
{
    Burst = 1,
    Pin = 2,
    ClearPin = 3,
}

public enum EmoteKind : byte
{
    Ok = 1,
    Ng = 2,
    Heart = 3,
    Laugh = 4,
    Cry = 5,
    Applause = 6,
    RaiseHand = 7,
    Surprise = 8,
    Question = 9,
    Fanfare = 10,
    Sparkle = 11,
    Money = 12,
    MuteMask = 13,
    Bomb = 14,
    CyalumeRed = 15,
    CyalumeOrange = 16,
    CyalumeYellow = 17,
    CyalumeGreen = 18,
    CyalumeBlue = 19,
    CyalumePurple = 20,
    CyalumePink = 21,
}

internal enum FigureKind
{
    Figure = 0,
    Icon = 1,
    Preset = 2,
    // Figures drawn from the head top down (the world renderer places their head at the top).
    Voxel = 3,
    Chibi = 4,
}

/// <summary>
/// None is 0, so a default value means no forced exit.
/// </summary>
public enum ForcedOutKind
{
    None = 0,
    RoomClosed = 1,
    Banned = 2,
    Replaced = 3,
    Kicked = 4,
}
