/*
 * Numbers the bridge's audio tracks: mix, mic and BGM at 0 to 2, then 64 member tracks from 3,
 * giving 67 in all.
 */
namespace PribeZa.VstBridge;

public static class VstTrack
{
    public const int Mix = 0;
    public const int Mic = 1;
    public const int Bgm = 2;
    public const int MemberBase = 3;
    public const int MemberSlotCount = 64;
    public const int TrackCount = 67;

    public static bool IsValid(int track) => track >= 0 && track < TrackCount;
    public static bool IsMember(int track) => track >= MemberBase && track < TrackCount;
    /// <summary>
    /// Member slots are 1-based: track 3 is slot 1 and track 66 is slot 64.
    /// </summary>
    public static int MemberSlotOf(int track) => track - MemberBase + 1;

    /// <summary>
    /// User-facing track label.
    /// </summary>
    public static string GetName(int track) => track switch
    {
        Mix => "MIX",
        Mic => "Mic",
        Bgm => "BGM",
        _ => IsMember(track) ? $"Member {MemberSlotOf(track)}" : $"Track {track}",
    };
}
