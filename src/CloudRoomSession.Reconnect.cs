/*
 * Reconnects a dropped room socket round by round. Each round increments the shared
 * reconnectAttempt under sync, gives up past MaxReconnectAttempts, waits, takes a new room token
 * when forceTokenRefresh is set, and connects. A success raises OnReconnected and a cancellation
 * just returns; a full room is polled slowly, forced-out codes and refusing 4xx replies leave
 * through GiveUpReconnectAsync, and any other failure starts the next round.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace PribeZa
{
    public partial class CloudRoomSession
    {
        /// <summary>
        /// WSS が切れたあとの再接続。待ってから (必要ならトークンを取り直して) 張り直す。
        /// 試行回数を使い切るか、戻れない理由で断られたら退室する。満員の間は間隔を空けて待ち続ける。
        /// </summary>
        private async Task ReconnectLoopAsync()
        {
            // Stays null until the first room_full reply; from then on every wait uses
            // OfflinePollMs, and the elapsed time bounds the whole full-room wait.
            var fullSince = (Stopwatch)null;
            while (true)
            {
                int attempt;
                lock (sync)
                {
                    // Nothing to do once the room is left or a connection is open again.
                    if (!active || (ws != null && ws.IsOpen)) return;
                    attempt = ++reconnectAttempt;
                }
                if (attempt > MaxReconnectAttempts)
                {
                    AppLog.Warn("CloudRoom", $"再接続を {MaxReconnectAttempts} 回試みましたが戻れませんでした");
                    await GiveUpReconnectAsync("reconnect_failed", "サーバーに再接続できませんでした。").ConfigureAwait(false);
                    return;
                }

                OnReconnecting?.Invoke(attempt);
                int delayMs = fullSince != null ? OfflinePollMs : ReconnectPolicy.DelayMs(attempt);
                if (await WaitForReconnectAsync(delayMs).ConfigureAwait(false))
                {
                    NoteResumeFromSleep();
                }

                try
                {
                    // The refresh runs before connecting so the new socket carries the new room
                    // token.
                    if (forceTokenRefresh) await RefreshRoomTokenAsync().ConfigureAwait(false);
                    AppLog.Info("CloudRoom", $"再接続 {attempt} 回目");
                    await ConnectWsAsync(CancellationToken.None).ConfigureAwait(false);
                    OnReconnected?.Invoke();
                    return;
                }
                catch (OperationCanceledException)
                {
                    // ConnectWsAsync throws this once the room has been left.
                    return;
                }
                catch (CloudApiException e) when (e.ErrorCode == "room_full")
                {
                    // A full room is waited out at a slow poll, without using up the attempts,
                    // for at most MaxOfflineWait.
                    fullSince ??= Stopwatch.StartNew();
                    if (fullSince.Elapsed >= MaxOfflineWait)
                    {
                        await GiveUpReconnectAsync("room_full", "ルームが満員です。").ConfigureAwait(false);
                        return;
                    }
                    // Undoes this round's increment, so with attempt 3 the next round is again 3;
                    // Math.Max keeps the count from going below zero.
                    lock (sync) { reconnectAttempt = Math.Max(0, reconnectAttempt - 1); }
                    AppLog.Info("CloudRoom", "ルームが満員のため、間隔を空けて入り直しを待ちます");
                }
                catch (CloudApiException e) when (IsForcedOut(e.ErrorCode ?? ""))
                {
                    await GiveUpReconnectAsync(e.ErrorCode!, ForcedOutMessage(e.ErrorCode!)).ConfigureAwait(false);
                    return;
                }
                catch (CloudApiException e) when (e.StatusCode is >= 400 and < 500 and not 401 and not 408 and not 429)
                {
                    // The server refused the room itself (gone, wrong password): retrying cannot help.
                    AppLog.Warn("CloudRoom", "再接続で入室を断られました", e);
                    await GiveUpReconnectAsync(e.ErrorCode ?? "reconnect_failed", e.Message).ConfigureAwait(false);
                    return;
                }
                catch (Exception e)
                {
                    AppLog.Warn("CloudRoom", $"再接続 {attempt} 回目に失敗", e);
                }
            }
        }

        /// <summary>入り直しの API でルームトークンを取り直す (招待で入ったなら招待で)。</summary>
        private async Task RefreshRoomTokenAsync()
        {
            string id, password, invite;
            lock (sync) { id = roomId; password = roomPassword; invite = inviteCode; }
            // An invite code, when one is stored, takes precedence over the room id; the password
            // is sent either way.
            var token = invite != null
                ? await api.JoinByInviteAsync(invite, password).ConfigureAwait(false)
                : await api.JoinRoomAsync(id, password).ConfigureAwait(false);
            lock (sync) { roomToken = token.RoomToken; }
            // Cleared only after a join succeeds, so a failed refresh is tried again in the next
            // round.
            forceTokenRefresh = false;
            AppLog.Info("CloudRoom", "ルームトークンを取り直しました");
        }
    }
}
