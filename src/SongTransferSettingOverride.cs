/*
 * Holds test overrides for follow settings as int flags read and written with Volatile, so another
 * thread sees changes. For offer and receive, -1 defers to the settings file while 0 and 1 force
 * off or on. Set changes only the arguments that are non-null, Current maps the flags back to
 * nullable bools, and Reset restores -1 for both and 0 for room and the rights dialog.
 */
using System.Threading;

namespace PribeZa;

/// <summary>
/// 曲の追従の設定をテストから上書きする入口。
/// </summary>
internal static class SongTransferSettingOverride
{
    public static bool OfferCurrentSong(AppSetting.BgmFollowSetting s)
    {
        int v = Volatile.Read(ref offer);
        // Example: after Set(false, null), this returns false whatever s.offerCurrentSong holds.
        return v < 0 ? s.offerCurrentSong : v != 0;
    }

    public static bool ReceiveOfferedSong(AppSetting.BgmFollowSetting s)
    {
        int v = Volatile.Read(ref receive);
        return v < 0 ? s.receiveOfferedSong : v != 0;
    }

    public static void Set(bool? offerOn, bool? receiveOn)
    {
        if (offerOn is { } o)
        {
            Volatile.Write(ref offer, o ? 1 : 0);
        }
        if (receiveOn is { } r)
        {
            Volatile.Write(ref receive, r ? 1 : 0);
        }
    }

    /// <summary>いまの上書き (上書きなしは null)。</summary>
    public static (bool? Offer, bool? Receive) Current
    {
        get
        {
            int o = Volatile.Read(ref offer);
            int r = Volatile.Read(ref receive);
            bool? offerOn = o >= 0 ? o != 0 : null;
            bool? receiveOn = r >= 0 ? r != 0 : null;
            return (offerOn, receiveOn);
        }
    }

    private static int offer = -1, receive = -1; // -1 = 上書きなし (設定ファイルの値を使う)

    public static FollowRoomOverride Room =>
        (FollowRoomOverride)Volatile.Read(ref room);

    private static int room;

    public static bool RightsDialog =>
        Volatile.Read(ref rightsDialog) != 0;

    private static int rightsDialog;
    public static void SetTestHooks(FollowRoomOverride? roomOverride, bool? showRightsDialog)
    {
        if (roomOverride is { } r)
        {
            Volatile.Write(ref room, (int)r);
        }
        if (showRightsDialog is { } d)
        {
            Volatile.Write(ref rightsDialog, d ? 1 : 0);
        }
    }

    public static void Reset()
    {
        Volatile.Write(ref offer, -1);
        Volatile.Write(ref receive, -1);
        Volatile.Write(ref room, 0);
        Volatile.Write(ref rightsDialog, 0);
    }
}
