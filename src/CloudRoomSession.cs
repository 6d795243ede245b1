/*
 * Manages one membership in a cloud room. A REST call gets a room token (create, join, solo or
 * invite), then a WebSocket client is opened with that token, and its callbacks feed the
 * RabbitHoleClient returned by getClient. The socket, the active flag, the token and the room
 * metadata are read and written under one lock, and network IO runs outside it. Each socket is
 * checked by reference and by a member-list generation, so late callbacks from a replaced or
 * closed socket are dropped. A non-terminal close starts one background reconnect loop, which OS
 * network events can wake early; terminal closes and leaving tear the session down and raise
 * OnForcedOut or OnLeft.
 */
using System;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace PribeZa
{
    /// <summary>
    /// cloud ルームセッションの管理 — API で入室してから WSS に接続する。
    /// WSS が切れたら自分で再接続し、入室し直す。
    /// </summary>
    public partial class CloudRoomSession : IDisposable
    {
        // API と状態 (ws/active/roomToken) に触る処理の直列化ロック。IO はロック外で行う。
        private readonly object sync = new object();
        // メンバー一覧の世代源 — 1 から始まる
        private static long memberGenerationSource;
        /// <summary>
        /// The counter is static, so generations are unique across every session in the process.
        /// The first value handed out is 1, so the default memberGeneration of 0 never matches a
        /// real socket.
        /// </summary>
        private static long NextMemberGeneration() => Interlocked.Increment(ref memberGenerationSource);

        private readonly CloudApiClient api;
        private readonly Func<RabbitHoleClient> getClient;
        /// <summary>
        /// The socket currently in use. ConnectWsAsync replaces it, and leaving or switching sets
        /// it to null. Socket callbacks compare their own socket to this field by reference to tell
        /// whether they are stale.
        /// </summary>
        private RabbitHoleV2Client ws;

        private string roomId = "";
        private string roomName = "";
        private string roomToken = "";
        private string roomPassword;   // 出戻り時に使う
        private string inviteCode;     // 招待リンクで入った場合
        private string ownerId = "";
        private string visibility = "public";
        /// <summary>
        /// WakeReconnect completes this task once and puts a fresh pending one in its place. A wait
        /// that already holds the old task is released, and later waits use the new one.
        /// </summary>
        private TaskCompletionSource<bool> reconnectWake = NewWake();
        /// <summary>
        /// Restarted when the server reports remaining seconds. SessionRemaining subtracts its
        /// elapsed time from that snapshot.
        /// </summary>
        private readonly Stopwatch sessionSyncClock = new Stopwatch();
        /// <summary>
        /// True from EnterAsync until leaving or switching rooms. Reconnect, wake and callback
        /// paths check it so that nothing reconnects after the user has left.
        /// </summary>
        private bool active;
        private bool reflectionSlow;
        /// <summary>
        /// Reset to 0 on entering, on each confirmed join and on resume from sleep.
        /// </summary>
        private int reconnectAttempt;
        /// <summary>
        /// The generation of the current socket, or of the most recent leave. HandleMembers drops
        /// any list tagged with a different value.
        /// </summary>
        private long memberGeneration;

        /// <summary>待機室にいるかどうかが変わったことを知らせる。</summary>
        public System.Action<bool> OnWaitingRoomChanged;

        // ---- 入室イベント ----
        public System.Action<RabbitHoleV2Client.JoinedInfo> OnJoined;
        public System.Action<string, string> OnChat;
        public System.Action<RabbitHoleV2Client.RoomMetadataInfo> OnRoomMetadata;
        public System.Action<string, string> OnError;
        public System.Action<string, string> OnLeft;
        public System.Action<string, string> OnForcedOut;
        public System.Action<int> OnReconnecting;
        public System.Action<string, string, string, string> OnDiag;
        public System.Action OnReconnected;
        public System.Action OnRoomSwitchLeaving;
        public System.Action OnRoomSwitchEntered;

        public const int MaxReconnectAttempts = 8;

        private bool isWaitingRoom;
        private bool isPrivate;
        private int maxMembers;
        public System.Action<double, int, PeerCapacity.UpstreamLevel> OnUpstreamEstimate;

        /// <summary>
        /// Reset to Ok on every enter, so the first estimate that is not Ok after entering is
        /// reported as a change.
        /// </summary>
        private PeerCapacity.UpstreamLevel lastUpstreamLevel;

        // 次の再接続でトークンを取り直す
        private volatile bool forceTokenRefresh;

        // 再接続ループの二重起動防止 + ループ中に届いた要求を取り込む
        private int reconnectLoopRunning;
        /// <summary>
        /// These flags hold only 0 or 1. They are ints so Interlocked and Volatile can work on
        /// them.
        /// </summary>
        private int reconnectRequested;

        /// <summary>入れ物が満杯で入れなかった時に再試行する間隔。</summary>
        private const int OfflinePollMs = 30000;

        /// <summary>
        /// Null when the server reported no remaining time; SessionRemaining then returns null too.
        /// </summary>
        private TimeSpan? sessionRemainingAtSync;
        private bool hasPassword;
        private string selectedWorldId;
        private bool isOwner;
        /// <summary>
        /// 0 means the current socket has not confirmed the join yet. HandleWsClosed uses it to log
        /// how long the join lasted.
        /// </summary>
        private long joinedAtTick;
        /// <summary>
        /// Holds the TickCount64 of the latest OS network event. It is written with Volatile
        /// because those events arrive on other threads.
        /// </summary>
        private long lastNetworkChangeTick;

        private static TaskCompletionSource<bool> NewWake()
        {
            // RunContinuationsAsynchronously keeps TrySetResult from running the released waiter's
            // continuation inline on the thread that raised the network event.
            return new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public TimeSpan? SessionRemaining
        {
            get
            {
                lock (sync)
                {
                    if (sessionRemainingAtSync == null) return null;
                    // Example: the server reported 600 s and 650 s have passed since, so the
                    // result is -50 s, which is clamped to zero below.
                    var remaining = sessionRemainingAtSync.Value - sessionSyncClock.Elapsed;
                    return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
                }
            }
        }

        public bool IsActive
        {
            get { lock (sync) { return active; } }
        }

        /// <summary>招待リンクから入ったか。</summary>
        public bool EnteredByInvite
        {
            // inviteCode is non-null only when EnterAsync was given an invite code. Every other
            // way of entering stores null here.
            get { lock (sync) { return inviteCode != null; } }
        }

        public bool IsWaitingRoom
        {
            get
            {
                lock (sync)
                {
                    return isWaitingRoom;
                }
            }
        }


        public string RoomId
        {
            get { lock (sync) { return roomId; } }
        }

        public string OwnerId
        {
            get { lock (sync) { return ownerId; } }
        }

        public string RoomName
        {
            get { lock (sync) { return roomName; } }
        }

        public void UpdateRoomName(string name)
        {
            lock (sync) { roomName = name; }
        }

        public bool IsPrivate
        {
            get { lock (sync) { return isPrivate; } }
        }

        public string Visibility
        {
            get { lock (sync) { return visibility; } }
        }

        public void UpdatePrivacy(bool value, string valueName = null)
        {
            lock (sync)
            {
                isPrivate = value;
                // An explicit valueName wins; null falls back to "private" or "public" from the
                // flag.
                visibility = valueName ?? (value ? "private" : "public");
            }
        }

        public int MaxMembers
        {
            get { lock (sync) { return maxMembers; } }
        }

        /// <summary>
        /// Reads MaxMembers under the lock and lets PeerCapacity turn it into the usable limit.
        /// </summary>
        public int EffectiveMaxMembers => PeerCapacity.EffectiveMaxMembers(MaxMembers);

        public double LastUpstreamEstimateKbps { get; private set; }


        public bool HasPassword
        {
            get { lock (sync) { return hasPassword; } }
        }

        public void UpdateHasPassword(bool value)
        {
            lock (sync) { hasPassword = value; }
        }

        public string RoomMessage
        {
            get { lock (sync) { return roomMessage; } }
        }

        public string RoomMessageColor
        {
            get { lock (sync) { return roomMessageColor; } }
        }

        private string roomMessage = "";
        /// <summary>
        /// The colour used until a token or a metadata update supplies one.
        /// </summary>
        private string roomMessageColor = "#FF2D5F8B";

        public void UpdateRoomMessage(string message, string color)
        {
            lock (sync)
            {
                roomMessage = message;
                roomMessageColor = color;
            }
        }

        public string SelectedWorldId
        {
            get { lock (sync) { return selectedWorldId; } }
        }

        public void UpdateSelectedWorld(string worldId)
        {
            lock (sync) { selectedWorldId = worldId; }
        }

        public bool IsOwner
        {
            get { lock (sync) { return isOwner; } }
        }

        public CloudRoomSession(CloudApiClient api, Func<RabbitHoleClient> getClient)
        {
            this.api = api;
            this.getClient = getClient;
            // NetworkChange events are static, so they keep this instance referenced until Dispose
            // unsubscribes.
            NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
            NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
        }

        private void OnNetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            NoteNetworkChange();
            if (e.IsAvailable)
            {
                // Losing the network only records the time. Only regaining it wakes the reconnect
                // wait.
                WakeReconnectWhenSettled("network available");
            }
        }

        private void OnNetworkAddressChanged(object sender, EventArgs e)
        {
            NoteNetworkChange();
            WakeReconnectWhenSettled("network address changed");
        }

        private void NoteNetworkChange()
        {
            Volatile.Write(ref lastNetworkChangeTick, Environment.TickCount64);
        }

        /// <summary>
        /// 変化が落ち着いてから待ちを打ち切る — 続けて届いた変化は最後の一つから数え直す。
        /// </summary>
        private void WakeReconnectWhenSettled(string why)
        {
            // Each event bumps the generation, and only the delay whose generation is still the
            // latest acts. Example: events at 0 ms and 1000 ms get generations 1 and 2. The first
            // delay ends at 1500 ms, sees 2 and does nothing; the second ends at 2500 ms and
            // wakes.
            var gen = Interlocked.Increment(ref networkWakeGeneration);
            Task.Delay(1500).ContinueWith(_ =>
            {
                if (Volatile.Read(in networkWakeGeneration) == gen)
                {
                    WakeReconnect(why);
                }
            }, TaskScheduler.Default);
        }

        private int networkWakeGeneration;

        /// <summary>再接続を試みている最中か。</summary>
        public bool IsReconnecting
        {
            get
            {
                // The lock-free flag check comes first. Otherwise the session counts as
                // reconnecting only while it is active and has no open socket.
                if (Volatile.Read(ref reconnectLoopRunning) == 0) return false;
                lock (sync) { return active && (ws == null || !ws.IsOpen); }
            }
        }

        /// <summary>
        /// 再接続の待ちを今打ち切る (ネットワークの変化を受けて)。
        /// </summary>
        private void WakeReconnect(string why)
        {
            TaskCompletionSource<bool> wake;
            lock (sync)
            {
                // After leaving there is nothing to reconnect, so the pending wait is left alone.
                if (!active) return;        // 退室後
                wake = reconnectWake;
                reconnectWake = NewWake();  // 次の待ちには新しいものを使う
            }
            if (wake.TrySetResult(true))
            {
                AppLog.Info("CloudRoom", $"再接続の待ちを打ち切って今すぐ試します ({why})");
            }
        }

        /// <summary>create → WSS 接続 → room/join の自動チェーン</summary>
        public async Task<CloudApiClient.RoomTokenResult> CreateAndEnterAsync(
            string name, string password, bool isPrivate, CancellationToken ct = default)
        {
            // The reverb reset happens only after the API has created the room, so a failed create
            // keeps the current settings.
            var token = await api.CreateRoomAsync(name, password, isPrivate, ct).ConfigureAwait(false);
            ChannelStripSettings.ResetRoomReverbForNewRoom();   // 前の部屋の残響を新しい部屋へ持ち越さない
            await EnterAsync(token, password, ct).ConfigureAwait(false);
            return token;
        }

        /// <summary>join → WSS 接続 → room/join の自動チェーン</summary>
        public async Task<CloudApiClient.RoomTokenResult> JoinAndEnterAsync(
            string roomId, string password, CancellationToken ct = default)
        {
            // The password is kept by EnterAsync so that RejoinTarget can reuse it.
            var token = await api.JoinRoomAsync(roomId, password, ct).ConfigureAwait(false);
            await EnterAsync(token, password, ct).ConfigureAwait(false);
            return token;
        }

        /// <summary>
        /// かんたん入室 = 自分専用のルーム。名前を省くとサーバー側で既定名を埋める。
        /// </summary>
        public async Task<CloudApiClient.RoomTokenResult> CreateSoloAndEnterAsync(
            string name = null, CancellationToken ct = default)
        {
            var token = await api.CreateSoloRoomAsync(name, ct).ConfigureAwait(false);
            // A solo room has no password, so null is stored for any later rejoin.
            await EnterAsync(token, null, ct).ConfigureAwait(false);
            return token;
        }

        /// <summary>招待リンクで入室する。</summary>
        public async Task<CloudApiClient.RoomTokenResult> JoinByInviteAndEnterAsync(
            string code, string password = null, CancellationToken ct = default)
        {
            var token = await api.JoinByInviteAsync(code, password, ct).ConfigureAwait(false);
            // Passing the code makes EnteredByInvite true and makes RejoinAsync use the invite
            // path again.
            await EnterAsync(token, password, ct, invite: code).ConfigureAwait(false);
            return token;
        }

        private async Task EnterAsync(CloudApiClient.RoomTokenResult token, string password, CancellationToken ct,
            string invite = null)
        {
            lock (sync)
            {
                // Every field from the token is copied under one lock, so readers never see a mix
                // of the old room and the new one.
                roomId = token.RoomId;
                ownerId = token.OwnerId;
                roomName = token.Name;
                roomToken = token.RoomToken;
                roomPassword = password;
                inviteCode = invite;
                isPrivate = token.IsPrivate;
                // A blank visibility from the server is derived from IsPrivate.
                visibility = string.IsNullOrWhiteSpace(token.Visibility)
                    ? (token.IsPrivate ? "private" : "public") : token.Visibility;
                hasPassword = token.HasPassword;
                roomMessage = token.RoomMessage;
                roomMessageColor = token.RoomMessageColor;
                maxMembers = token.MaxMembers;
                // A null value of remaining seconds means no limit is tracked, and
                // SessionRemaining returns null.
                sessionRemainingAtSync = token.SessionRemainingSec == null
                    ? (TimeSpan?)null : TimeSpan.FromSeconds(token.SessionRemainingSec.Value);
                sessionSyncClock.Restart();
                replacedFrom = null;     // 新しく入ったら出戻り先は消す
                // Set before connecting, because ConnectWsAsync refuses to install a socket while
                // the session is inactive.
                active = true;
                reconnectAttempt = 0;
                lastUpstreamLevel = PeerCapacity.UpstreamLevel.Ok;
            }
            // The token was just issued, so any pending request to fetch a new one is dropped.
            forceTokenRefresh = false;
            // If connecting throws, the exception reaches the caller of the Create/Join method;
            // the room fields set above stay as they are.
            await ConnectWsAsync(ct).ConfigureAwait(false);
        }
        private async Task ConnectWsAsync(CancellationToken ct)
        {
            var client = getClient();
            var cfg = AppSetting.Instance.cloudSetting;
            var displayName = CloudJwt.GetName(api.Store.Jwt) ?? api.Store.DisplayName;
            var newWs = new RabbitHoleV2Client();
            // The generation is taken before any handler is wired, so every closure below captures
            // the same value.
            long generation = NextMemberGeneration();

            // Each handler captures newWs, so it can tell whether it still belongs to the current
            // socket.
            newWs.OnJoined = joined => HandleJoined(newWs, joined);
            newWs.OnMembers = (members, waiting) => HandleMembers(newWs, generation, members, waiting);
            newWs.OnMemberRevoked = userId => getClient().NoteMemberRevoked(userId);
            newWs.OnChat = (_, name, text) => OnChat?.Invoke(name, text);
            // Forced-out codes are reported through OnForcedOut by HandleWsClosed. Auth failures
            // trigger a token refresh there. So neither kind is passed to OnError.
            newWs.OnServerError = (code, message) =>
            {
                // 強制退室の理由は OnForcedOut に一本化する。認証失敗は再接続で扱う。
                if (!IsForcedOut(code) && !RabbitHoleV2Client.IsAuthFailureCode(code))
                {
                    OnError?.Invoke(code, message);
                }
            };
            newWs.OnDiag = (from, requestId, kind, payload) => OnDiag?.Invoke(from, requestId, kind, payload);
            newWs.OnRoomMetadata = HandleRoomMetadata;
            newWs.OnRelay = info =>
            {
                if (IsCurrentWs(newWs))
                {
                    // Relay events from a socket that has been replaced or left are ignored.
                    getClient().ApplyRelayAllocation(info.Peer, info.RelayId, info.V4, info.V6, info.Port, info.Token);
                }
            };
            newWs.OnRelayDenied = (peer, reason) =>
            {
                if (IsCurrentWs(newWs)) getClient().ApplyRelayDenied(peer, reason);
            };
            newWs.OnRelayClosed = (peer, reason) =>
            {
                if (IsCurrentWs(newWs)) getClient().ApplyRelayClosed(peer, reason);
            };
            newWs.OnClosed = reason => HandleWsClosed(newWs, reason);

            // Relays are cleared before the swap, so allocations made through the old socket do
            // not outlive it.
            client.ClearAllRelays("サーバーとの接続を張り直します");

            RabbitHoleV2Client oldWs;
            bool isActive;
            string token;
            // The socket is swapped only while the session is still active. The member generation,
            // slow-reflection flag and join tick are reset at the same time so nothing carries
            // over from the old socket.
            lock (sync)
            {
                isActive = active;
                oldWs = ws;
                if (isActive)
                {
                    ws = newWs;                         // これから使う接続に差し替える
                    memberGeneration = generation;       // この接続のメンバー一覧の世代
                    reflectionSlow = false;     // 前の接続の状態を引き継がない
                    joinedAtTick = 0;
                }
            }
            // A leave that happened while this method was running wins: the new socket is thrown
            // away and the caller gets OperationCanceledException.
            if (!isActive)
            {
                newWs.Dispose();
                throw new OperationCanceledException("ルームを退室したので接続を張りません");
            }
            // The old socket is disposed after the swap. Any close callback it raises then fails
            // the current-socket check in HandleWsClosed and does not trigger a reconnect.
            if (oldWs != null && !ReferenceEquals(oldWs, newWs)) oldWs.Dispose();

            // The token is read under the lock after the swap, so a refreshed token stored earlier
            // is used.
            lock (sync) { token = roomToken; }
            AppLog.Info("CloudRoom", $"WSS 接続開始 (世代 {generation})");
            // The socket is given the client's local IPv4 address and bound port along with the
            // room token and display name.
            await newWs.ConnectAsync(cfg.wssUrl, token, displayName,
                client.LocalIPv4Address, client.BoundLocalPort, ct).ConfigureAwait(false);
            AppLog.Info("CloudRoom", $"WSS 接続済み・入室要求を送信 (世代 {generation})");

        }

        private void HandleRoomMetadata(RabbitHoleV2Client.RoomMetadataInfo metadata)
        {
            lock (sync)
            {
                visibility = metadata.Visibility;
                // Any visibility other than exactly "public", null included, makes isPrivate true.
                isPrivate = metadata.Visibility != "public";
                hasPassword = metadata.HasPassword;
                roomMessage = metadata.RoomMessage;
                roomMessageColor = metadata.RoomMessageColor;
                // The world selection changes only when WorldChanged is set; other metadata
                // updates keep it.
                if (metadata.WorldChanged)
                {
                    selectedWorldId = metadata.WorldId;
                }
            }
            // The event is raised outside the lock, so handlers can read the session's properties.
            OnRoomMetadata?.Invoke(metadata);
        }

        public Task PublishRoomMetadataAsync(string worldId = null, bool updateWorld = false)
        {
            RabbitHoleV2Client currentWs;
            string currentVisibility, currentMessage, currentColor;
            bool currentHasPassword;
            // The values are copied under the lock and sent afterwards. With updateWorld the given
            // id is stored first; without it, the stored selection is sent.
            lock (sync)
            {
                currentWs = ws;
                currentVisibility = visibility;
                currentHasPassword = hasPassword;
                currentMessage = roomMessage;
                currentColor = roomMessageColor;
                if (updateWorld) selectedWorldId = worldId;
                worldId = selectedWorldId;
            }
            // With no open socket nothing is sent and a completed task is returned. Local values
            // changed before the call are kept.
            return currentWs is { IsOpen: true }
                ? currentWs.SendRoomMetadataAsync(currentVisibility, currentHasPassword,
                    currentMessage, currentColor, worldId, updateWorld)
                : Task.CompletedTask;
        }

        private bool IsCurrentWs(RabbitHoleV2Client source)
        {
            // A socket counts as current only while the session is active and the socket is the
            // one stored in ws.
            lock (sync) return active && ReferenceEquals(ws, source);
        }

        private RabbitHoleV2Client CurrentOpenWs()
        {
            RabbitHoleV2Client current;
            lock (sync) current = active ? ws : null;
            // Returns null when inactive, when there is no socket, or when the socket is not open.
            return current is { IsOpen: true } ? current : null;
        }

        private void HandleJoined(RabbitHoleV2Client source, RabbitHoleV2Client.JoinedInfo joined)
        {
            lock (sync)
            {
                // Only the current socket of an active session may confirm a join.
                if (!active || !ReferenceEquals(ws, source)) return;   // 差し替え中の古い接続
                reconnectAttempt = 0;
                // A maximum of 0 or less from the server keeps the value from the token.
                if (joined.MaxMembers > 0) maxMembers = joined.MaxMembers;
                // Role compare ignores case; any other role clears isOwner.
                isOwner = string.Equals(joined.Role, "owner", StringComparison.OrdinalIgnoreCase);
                joinedAtTick = Environment.TickCount64;
            }
            AppLog.Info("CloudRoom", $"入室確定 (role={joined.Role}, 定員 {joined.MaxMembers})");

            var client = getClient();
            var cfg = AppSetting.Instance.cloudSetting;
            // サーバーリレーの可否は届いた値で更新する
            client.ServerRelayEnabled = joined.Relay;
            // These sinks look up the open socket each time they are called, so they follow
            // reconnects. With no open socket they do nothing, and the ping wait reads as
            // long.MaxValue.
            client.RelayRequestSink = (peer, reason) => CurrentOpenWs()?.SendRelayRequestAsync(peer, reason) ?? Task.CompletedTask;
            client.RelayReleaseSink = peer => CurrentOpenWs()?.SendRelayReleaseAsync(peer) ?? Task.CompletedTask;
            // Our own link is judged from the open connection's ping/pong; with none open it is down.
            client.CloudPingWaitMs = now => CurrentOpenWs()?.PingWaitMs(now) ?? long.MaxValue;
            // A UDP port of 0 or less from the server falls back to the configured reflector port.
            int reflectorPort = joined.UdpPort > 0 ? joined.UdpPort : cfg.udpReflectorPort;
            // If resolving fails, OnError is raised and reflection is not started, but OnJoined is
            // still raised below.
            if (!client.ConfigureCloudReflector(cfg.udpReflectorHost, reflectorPort))
                OnError?.Invoke("reflector_dns_failed", $"UDP リフレクタ {cfg.udpReflectorHost} を解決できません");
            else
                client.StartCloudReflection(joined.UdpToken, joined.NatProbePorts);
            OnJoined?.Invoke(joined);
            // Runs without being awaited. Failures are logged inside RefreshRoomMetadataAsync.
            RefreshRoomMetadataAsync().Forget("CloudRoomSession.RefreshRoomMetadata");
        }

        /// <summary>入室後にルーム情報とワールドの選択を API から読み直す。</summary>
        private async Task RefreshRoomMetadataAsync()
        {
            string currentRoomId;
            lock (sync) currentRoomId = roomId;
            try
            {
                // Both requests start together. WhenAll throws if either one fails, and the catch
                // below only logs, so no metadata is applied in that case.
                var detailsTask = api.GetRoomDetailsAsync(currentRoomId);
                var worldTask = api.GetRoomWorldAsync(currentRoomId);
                await Task.WhenAll(detailsTask, worldTask).ConfigureAwait(false);
                var details = await detailsTask.ConfigureAwait(false);
                var selection = await worldTask.ConfigureAwait(false);
                // WorldChanged is set to true, so the API's world selection always replaces the
                // local one.
                HandleRoomMetadata(new RabbitHoleV2Client.RoomMetadataInfo
                {
                    Visibility = details.Visibility,
                    HasPassword = details.HasPassword,
                    RoomMessage = details.RoomMessage,
                    RoomMessageColor = details.RoomMessageColor,
                    WorldId = selection.WorldId,
                    WorldChanged = true
                });
            }
            catch (Exception ex)
            {
                AppLog.Warn("CloudRoom", "metadata refresh failed", ex);
            }
        }

        private void HandleMembers(RabbitHoleV2Client source, long generation,
            RabbitHoleV2Client.MemberInfo[] members, bool waiting)
        {
            bool waitingChanged;
            string currentRoomName;
            RabbitHoleClient client;
            string myUserId;
            lock (sync)
            {
                // 旧接続・退室後は破棄 (世代違い)
                if (!active || !ReferenceEquals(ws, source) || generation != memberGeneration)
                {
                    AppLog.Info("CloudRoom", $"古い接続のメンバー一覧を捨てました (世代 {generation}, 現在 {memberGeneration}, active={active})");
                    return;
                }
                // OnWaitingRoomChanged fires only when the flag flips, not on every member list.
                waitingChanged = isWaitingRoom != waiting;
                isWaitingRoom = waiting;
                currentRoomName = roomName;
            }
            if (waitingChanged) OnWaitingRoomChanged?.Invoke(waiting);

            client = getClient();
            myUserId = api.Store.UserId;
            // The generation goes with the list, so the client can order it against the empty list
            // sent on leave.
            client.ApplyCloudMembers(currentRoomName, myUserId, members, generation);
            // The member count includes this user. CheckUpstreamEstimate subtracts one.
            CheckUpstreamEstimate(members.Length);

            // 自分の経路 (v4、必要なら v6) が揃っていれば反射を低速にする
            foreach (var m in members)
            {
                if (m.UserId == myUserId)
                {
                    bool hasV4 = m.V4.Length > 0;
                    // IPv6 counts as ready when either side lacks IPv6, or when the server already
                    // lists a v6 address. Example: v4 is present and both sides have v6, but no v6
                    // address is listed yet, so slow stays false.
                    bool v6Ready = !(client.HasLocalIPv6 && client.CloudReflectorHasV6) || m.V6.Length > 0;

                    bool slow = hasV4 && v6Ready;
                    lock (sync)
                    {
                        // The client is told only when the mode changes.
                        if (slow == reflectionSlow) break;
                        reflectionSlow = slow;
                    }
                    client.SetCloudReflectionSlowMode(slow);
                    break;
                }
            }
        }

        /// <summary>上り帯域の見積りを出して、区分が変わった時だけ知らせる。</summary>
        private void CheckUpstreamEstimate(int memberCount)
        {
            try
            {
                // The count is clamped at zero, so an empty list gives 0 peers rather than -1.
                int peers = System.Math.Max(0, memberCount - 1);
                bool fec = AppSetting.Instance?.sessionSetting?.fecEnabled == true;
                double kbps = PeerCapacity.EstimateUpstreamKbps(peers, 48000, 1, 480, fec);
                var level = PeerCapacity.Classify(kbps, peers);
                PeerCapacity.UpstreamLevel prev;
                lock (sync)
                {
                    LastUpstreamEstimateKbps = kbps;
                    prev = lastUpstreamLevel;
                    lastUpstreamLevel = level;
                }
                // Logs and the event fire only when the level changes. The first level after
                // entering is compared against Ok.
                if (level == prev) return;
                if (level == PeerCapacity.UpstreamLevel.OverCapacity)
                    AppLog.Warn("CloudRoom", $"相手が {peers} 人います。音が繋がるのは {16} 人までです (上り見積り {kbps:F0}kbps)");
                else if (level == PeerCapacity.UpstreamLevel.Warn)
                    AppLog.Warn("CloudRoom",
                        $"上り帯域の見積りが {kbps:F0}kbps (相手 {peers} 人, FEC {(fec ? "ON" : "OFF")}) です。回線によっては音が途切れます");
                else
                    AppLog.Info("CloudRoom", $"上り帯域の見積りが目安内に戻りました ({kbps:F0}kbps, 相手 {peers} 人)");
                OnUpstreamEstimate?.Invoke(kbps, peers, level);
            }
            catch (Exception e)
            {
                // Exceptions are logged so that member-list handling still finishes.
                AppLog.Warn("CloudRoom", "上り帯域の見積りで例外", e);
            }
        }

        private void HandleWsClosed(RabbitHoleV2Client closedWs, string reason)
        {
            bool isCurrent;
            lock (sync) { isCurrent = ReferenceEquals(ws, closedWs); }
            // Closes from a socket that is no longer current are ignored, so they cannot start a
            // reconnect.
            if (!isCurrent) return;    // 差し替え前の接続

            if (IsForcedOut(reason))
            {
                AppLog.Warn("CloudRoom", "強制退室: " + reason);
                // The rejoin target is stored before leaving, so ReplacedFrom is already set when
                // OnForcedOut handlers run.
                if (reason == "replaced")
                {
                    lock (sync) { replacedFrom = new RejoinTarget(roomId, roomName, roomPassword, inviteCode); }
                }
                // 退室の知らせは OnLeft ではなく OnForcedOut で出す。
                Task.Run(async () =>
                {
                    // The leave runs off the socket's callback thread. The server is not told, and
                    // OnLeft is suppressed, so OnForcedOut is the only notice.
                    await LeaveInternalAsync(notifyServer: false, suppressOnLeft: true).ConfigureAwait(false);
                    OnForcedOut?.Invoke(reason, ForcedOutMessage(reason));
                }).Forget("CloudRoomSession.ForcedOutLeave");
                return;
            }
            if (RabbitHoleV2Client.IsAuthFailureCode(reason))
            {
                // Execution falls through to the reconnect below, which picks up the refresh flag.
                forceTokenRefresh = true;   // トークン失効 → 取り直して再接続
                AppLog.Warn("CloudRoom", "ルームトークンが受け付けられませんでした (" + reason + ")。取り直して再接続します");
            }
            bool shouldReconnect;
            long joinedTick;
            lock (sync)
            {
                // A close with the reason "leave" never reconnects, and neither does any close
                // after the session became inactive.
                shouldReconnect = active && reason != "leave";
                joinedTick = joinedAtTick;
            }
            // Example: joined 42 s ago gives "42 秒"; a tick of 0 means the join never confirmed.
            string had = joinedTick > 0 ? $"{(Environment.TickCount64 - joinedTick) / 1000.0:F0} 秒" : "入室前";
            AppLog.Info(
                "CloudRoom", $"WSS 切断: 理由={reason}, 再接続={(shouldReconnect ? "する" : "しない")}, 入室から {had}");
            if (shouldReconnect)
            {
                RequestReconnect();
            }
        }

        /// <summary>再接続ループの起動要求 (二重起動防止 — ループ中に届いた要求は拾い直す)。</summary>
        private void RequestReconnect()
        {
            // The request flag is set before trying to claim the loop. A loop that is already
            // running sees the flag once its current pass ends.
            Volatile.Write(ref reconnectRequested, 1);
            if (Interlocked.CompareExchange(ref reconnectLoopRunning, 1, 0) != 0) return;

            Task.Run(async () =>
            {
                try
                {
                    do
                    {
                        // The flag is cleared before each pass, so only requests that arrive
                        // during the pass cause another one.
                        Volatile.Write(ref reconnectRequested, 0);
                        await ReconnectLoopAsync().ConfigureAwait(false);
                        // The running flag is released first and then the request flag is checked,
                        // so a request made in between is never lost.
                        Volatile.Write(ref reconnectLoopRunning, 0);
                        if (Volatile.Read(ref reconnectRequested) == 0) return;
                        bool stillActive;
                        // Another pass runs only while the session is active and still lacks an
                        // open socket.
                        lock (sync) { stillActive = active && (ws == null || !ws.IsOpen); }
                        if (!stillActive) return;
                    }
                    while (Interlocked.CompareExchange(ref reconnectLoopRunning, 1, 0) == 0);
                }
                catch (Exception e)
                {
                    // The flag is cleared after a failure, so later requests can start a new loop.
                    Volatile.Write(ref reconnectLoopRunning, 0);
                    AppLog.Error("CloudRoom", "再接続ループが例外で終わりました", e);
                }
            }).Forget("CloudRoomSession.ReconnectLoop");
        }
        /// <summary>
        /// 再接続までの待ち。ネットワークの変化で打ち切られることがある。
        /// 待つつもりの時間と実際の時間を比べ、スリープ復帰らしいかを返す。
        /// </summary>
        private async Task<bool> WaitForReconnectAsync(int delayMs)
        {
            Task wake;
            // The wake task is taken under the lock before waiting, so a wake that happens during
            // the delay releases this wait.
            lock (sync) { wake = reconnectWake.Task; }
            var startUtc = DateTime.UtcNow;
            await Task.WhenAny(Task.Delay(delayMs), wake).ConfigureAwait(false);
            // Returns ReconnectPolicy's verdict, comparing the planned delay with the time that
            // actually passed.
            return ReconnectPolicy.LooksLikeResume(delayMs, (DateTime.UtcNow - startUtc).TotalMilliseconds);
        }

        public void RequestTokenRefreshOnNextReconnect()
        {
            // Read on the next reconnect and cleared again by EnterAsync.
            forceTokenRefresh = true;
        }

        /// <summary>
        /// スリープから戻った — 再接続の試行回数を数え直し、トークンを取り直す。
        /// </summary>
        private void NoteResumeFromSleep()
        {
            AppLog.Info("CloudRoom", "スリープからの復帰を検出しました。再接続の試行回数を数え直し、トークンを取り直します");
            forceTokenRefresh = true;
            // The attempt counter is reset so the attempts lost to sleep do not count.
            lock (sync) { reconnectAttempt = 0; }
        }

        /// <summary>
        /// 再接続を諦めて退室し、その理由を知らせる。
        /// </summary>
        private async Task GiveUpReconnectAsync(string code, string message)
        {
            // The server is not told. OnLeft gets the give-up code and message, then OnError
            // repeats them.
            await LeaveInternalAsync(notifyServer: false, suppressOnLeft: false, leaveCode: code, leaveMessage: message).ConfigureAwait(false);
            OnError?.Invoke(code, message);
        }

        // =====================================================================

        public async Task<CloudApiClient.RoomTokenResult> SwitchToSoloRoomAsync(CancellationToken ct = default)
        {
            // 知らせの途中で例外が出ても切り替えは続ける
            RaiseRoomSwitch(OnRoomSwitchLeaving, "leaving");

            RabbitHoleV2Client oldWs;
            lock (sync)
            {
                // The session is made inactive before the old socket leaves, so its close callback
                // and the reconnect loop both stand down.
                oldWs = ws;
                ws = null;
                active = false;
            }
            if (oldWs != null)
            {
                // A failed leave is only logged. The switch goes on to create the solo room.
                try { await oldWs.LeaveAsync().ConfigureAwait(false); }
                catch (Exception e) { AppLog.Warn("CloudRoom", "old ws leave failed", e); }
                oldWs.Dispose();
            }
            getClient().StopCloudReflection();

            // If creating the room throws, the session stays inactive and OnRoomSwitchEntered is
            // not raised.
            var token = await api.CreateSoloRoomAsync(null, ct).ConfigureAwait(false);
            await EnterAsync(token, null, ct).ConfigureAwait(false);
            RaiseRoomSwitch(OnRoomSwitchEntered, "entered");
            return token;
        }

        private static void RaiseRoomSwitch(System.Action handlers, string phase)
        {
            if (handlers == null) return;
            // Each handler runs in its own try, so one that throws does not stop the rest.
            foreach (System.Action handler in handlers.GetInvocationList())
            {
                try { handler(); }
                catch (Exception e) { AppLog.Warn("CloudRoom", "部屋の切り替えの知らせ (" + phase + ") で例外", e); }
            }
        }

        public Task LeaveAsync()
        {
            // Only this public path tells the server before closing the socket.
            return LeaveInternalAsync(notifyServer: true);
        }

        private async Task LeaveInternalAsync(bool notifyServer, bool suppressOnLeft = false,
            string leaveCode = "leave", string leaveMessage = "")
        {
            RabbitHoleV2Client oldWs;
            string name;
            long leaveGeneration;
            lock (sync)
            {
                // Leaving twice does nothing, and OnLeft is not raised again.
                if (!active && ws == null) return;
                active = false;
                isOwner = false;
                ownerId = "";
                oldWs = ws;
                ws = null;
                name = roomName;
                Mcp.RemoteDiagnosticsConsent.Clear();   // 退室したら解除
                // 退室の世代を先に進め、古い接続のメンバー一覧を捨てさせる
                leaveGeneration = NextMemberGeneration();
                memberGeneration = leaveGeneration;
            }

            string myUserId = api.Store.UserId;
            if (oldWs != null)
            {
                // If the server notice throws, the exception propagates before the socket is
                // disposed.
                if (notifyServer)
                    await oldWs.LeaveAsync().ConfigureAwait(false);
                oldWs.Dispose();
            }

            var client = getClient();
            client.StopCloudReflection();
            client.ClearAllRelays("退室");
            client.ServerRelayEnabled = false;
            // An empty member list tagged with the leave generation clears the client's members.
            client.ApplyCloudMembers(name, myUserId, Array.Empty<RabbitHoleV2Client.MemberInfo>(), leaveGeneration);

            if (!suppressOnLeft)
                OnLeft?.Invoke(leaveCode, leaveMessage);
        }

        public Task SendChatAsync(string text)
        {
            RabbitHoleV2Client current;
            lock (sync) current = ws;
            // With no open socket the message is dropped and a completed task is returned.
            return current is { IsOpen: true } ? current.SendChatAsync(text) : Task.CompletedTask;
        }

        public Task SendDiagAsync(string targetUserId, string requestId, string kind, string payload)
        {
            RabbitHoleV2Client current;
            lock (sync) current = ws;
            // Like chat, diagnostics are sent only over an open socket.
            return current is { IsOpen: true }
                ? current.SendDiagAsync(targetUserId, requestId, kind, payload)
                : Task.CompletedTask;
        }

        public void Dispose()
        {
            // Unsubscribing releases the static event references taken in the constructor.
            NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
            NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
            // Waits at most 3 s for the leave. Exceptions from the wait are logged, not thrown.
            try { LeaveInternalAsync(notifyServer: false).Wait(TimeSpan.FromSeconds(3)); }
            catch (Exception e) { AppLog.Warn("CloudRoom", "Dispose", e); }
        }


        /// <summary>出戻り先 — 同じアカウントで別の PC から入られて退室したルーム。</summary>
        public sealed record RejoinTarget(string RoomId, string RoomName, string Password, string InviteCode);

        private static readonly TimeSpan MaxOfflineWait = TimeSpan.FromMinutes(30);

        /// <summary>
        /// 強制退室の理由コードを画面に出す文言にする。
        /// </summary>
        private static string ForcedOutMessage(string code) => code switch
        {
            "kicked" => "管理者によりルームから退室させられました。",
            "banned" => "このルームへの入室が禁止されています。",
            "room_closed" => "オーナーがルームを閉鎖しました。",
            "replaced" => "同じアカウントで別の PC からこのルームに入ったため、\nこの PC は退室しました。",
            _ => "ルームから退室させられました。",
        };

        /// <summary>
        /// The same test decides whether server errors go to OnError and whether a close ends the
        /// session.
        /// </summary>
        private static bool IsForcedOut(string code) => ReconnectPolicy.IsTerminalCloseReason(code);

        /// <summary>別の PC に入られて退室したルーム — 出戻りの材料。</summary>
        public RejoinTarget ReplacedFrom
        {
            get { lock (sync) { return replacedFrom; } }
        }
        /// <summary>
        /// Set when the close reason is "replaced" and cleared by the next EnterAsync.
        /// </summary>
        private RejoinTarget replacedFrom;

        /// <summary>招待コードがあれば招待で、なければルーム ID とパスワードで入り直す。</summary>
        public Task<CloudApiClient.RoomTokenResult> RejoinAsync(RejoinTarget target, CancellationToken ct = default)
        {
            // An invite code takes precedence; otherwise the room id and stored password are used.
            return target.InviteCode != null
                ? JoinByInviteAndEnterAsync(target.InviteCode, target.Password, ct)
                : JoinAndEnterAsync(target.RoomId, target.Password, ct);
        }

    }
}
