/*
 * Defines three immutable value records that carry shared-audio store data to callers: the outcome
 * of starting a write, a snapshot of one entry, and a store-wide status that nests a list of entry
 * snapshots.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace PribeZa;

/// <summary>
/// Writer is declared nullable, so a result can arrive without one; Status, Admit and Detail travel
/// alongside it.
/// </summary>
internal readonly record struct SharedAudioBeginResult(SharedAudioBeginStatus Status,
                                                       SharedAudioPartWriter? Writer,
                                                       SharedAudioAdmit Admit,
                                                       string Detail);

/// <summary>
/// LeftRoomAt and DeleteAt are nullable, so an entry can hold no room-leave time and no deletion
/// time.
/// </summary>
internal readonly record struct SharedAudioEntryInfo(string AudioIdShort, string Ext, long ByteSize,
                                                     SharedAudioRetention Retention, string RoomKey,
                                                     SharedAudioState State, int Pins, bool Writing,
                                                     bool UsableHere, DateTime ReceivedAt,
                                                     DateTime LastUsedAt, DateTime? LeftRoomAt,
                                                     DateTime? DeleteAt, bool DeleteWhenUnpinned);

/// <summary>
/// Entries is typed as a read-only list of the per-entry records above.
/// </summary>
internal readonly record struct SharedAudioStoreStatus(bool Open, SharedAudioKeyState KeyState,
                                                       string CurrentRoomKey, long SessionBytes,
                                                       long KeepBytes, long FreeSpaceBytes,
                                                       int PendingDeletes,
                                                       IReadOnlyList<SharedAudioEntryInfo> Entries);
