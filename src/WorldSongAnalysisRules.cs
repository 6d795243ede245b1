/*
 * Pure rules for when song-analysis state is sent and applied, plus which song operation goes into
 * a snapshot. ForSnapshot reads the shared WorldBeatClock state.
 */
using System;

namespace PribeZa;

/// <summary>ワールド利用者同士で再生開始時刻を共有する仕組みの純粋な規則。</summary>
internal static class WorldSongAnalysisRules
{
    /// <summary>再生を継続するあいだの送信間隔。接続相手の保持期限より十分短くする。</summary>
    public const long RepublishMs = 4000L;

    /// <summary>送信する状態変化と心拍規則。音はHostへ送らず、解析結果だけを送る。</summary>
    public static bool ShouldPublish(bool playing, bool lastPublishedPlaying, long sinceLastPublishMs)
    {
        // Sends on every play/stop change and, while playing, every 4000 ms. At 3999 ms nothing is
        // sent; at 4000 ms it is. A stop is sent only once.
        return playing != lastPublishedPlaying || (playing && sinceLastPublishMs >= RepublishMs);
    }

    /// <summary>自分の音楽状態は保留済みSnapshotより新しく、他人の状態は自分のオフラインへ入らない。</summary>
    public static bool ShouldApply(WorldSyncOperation operation, string? localUserId)
    {
        // With no local user id, every operation applies; otherwise the local user's own
        // operations are skipped.
        return string.IsNullOrEmpty(localUserId) || operation.AuthorUserId != localUserId;
    }

    /// <summary>OFFLINE再入室では最後に受けた再生とサーバ時計の差分を記録する。一時停止は停止として共有する。</summary>
    public static WorldSyncOperation ForSnapshot(
        WorldSyncOperation own,
        bool ownPlaying,
        string sourceUserId,
        long unixNowMs)
    {
        // Keeps the local operation unless the clock is playing and the local user is not. In that
        // case it packs the clock's song with zero tempo fields if there is no tempo, and a
        // position floored at zero.
        if (ownPlaying || !WorldBeatClock.IsPlaying)
        {
            return own;
        }
        return new WorldSyncOperation
        {
            Kind = WorldSyncOperationKind.SongAnalysis,
            AuthorUserId = sourceUserId,
            DisplayName = WorldBeatClock.SongKey,
            SongMood = (byte)WorldBeatClock.Mood,
            SongBpm = WorldBeatClock.HasTempo ? WorldBeatClock.Bpm : 0f,
            SongBeatOffset = WorldBeatClock.HasTempo ? WorldBeatClock.BeatOffsetSeconds : 0f,
            SongPlaybackSeconds = Math.Max(0d, WorldBeatClock.PlaybackSeconds(unixNowMs)),
            SongPlaying = true,
        };
    }
}
