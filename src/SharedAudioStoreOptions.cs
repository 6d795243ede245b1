/*
 * Holds init-only settings for the shared audio store. Only Directory is required; the rest
 * default to the DPAPI current-user protector, the system clock and the values in
 * SharedAudioLimits. FreeSpaceProbe has no default, so it stays null unless set. These limits also
 * bound what SharedAudioSidecar accepts when its song limit is passed in.
 */
using System.IO;

namespace PribeZa;

/// <summary>共有音源の置き場の設定。</summary>
internal sealed class SharedAudioStoreOptions
{
    /// <summary>空き容量の取得を差し替える。</summary>
    public Func<string, long>? FreeSpaceProbe { get; init; }

    /// <summary>保存場所。</summary>
    public required string Directory { get; init; }

    /// <summary>鍵の保護。既定は DPAPI (CurrentUser)。</summary>
    public ISharedAudioKeyProtector KeyProtector { get; init; } = DpapiSharedAudioKeyProtector.Instance;

    public TimeProvider Time { get; init; } = TimeProvider.System;
    public long SessionTotalLimitBytes { get; init; } = SharedAudioLimits.SessionTotalBytes;
    public long SongLimitBytes { get; init; } = SharedAudioLimits.SongBytes;
    public long FreeSpaceReserveBytes { get; init; } = SharedAudioLimits.FreeSpaceReserveBytes;
    public TimeSpan LeaveGrace { get; init; } = SharedAudioLimits.LeaveGrace;
}
