using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace PribeZa
{

/// <summary>
/// Used from the transport receive path, the UI thread and background delay tasks at the same time.
/// Every field is read and written under sync. Handlers copy what they need out under the lock and
/// then send or call host delegates after releasing it.
/// </summary>
internal sealed class WorldSyncSession
{
    /// <summary>
    /// After a transform is committed, preview frames for the same target are ignored for this many
    /// milliseconds (see BlockTransformPreviewsLocked). For example, a commit at tick 10,000 blocks
    /// that target's previews until tick 11,000, so late unreliable frames cannot pull it back.
    /// </summary>
    internal const int TransformPreviewCommitGraceMilliseconds = 1000;
    public Action? ControllerChanged;
    public Action<string>? LiveSessionFound;
    public Action? ReclaimedAsOwner;
    /// <summary>
    /// Transport hook taking an encoded packet and a target user id. Broadcast sends pass null as
    /// the target. Configure replaces this hook and Reset clears it, after which every send becomes
    /// a no-op.
    /// </summary>
    public Action<byte[], string?>? SendPacket;
    /// <summary>
    /// Marshals work onto the host's UI thread. When it is null, snapshot sends, preview drains,
    /// proposal applies and notifications are dropped rather than run inline.
    /// </summary>
    public Action<Action>? DispatchUi;
    public Func<WorldSyncSnapshot?>? CaptureSnapshot;
    /// <summary>
    /// The boolean argument is false for preview frames and true for commits and accepted
    /// proposals. The return value matters only in ReceiveProposal, where false turns the proposal
    /// into a Nack.
    /// </summary>
    public Func<WorldSyncOperation, bool, bool>? ApplyOperation;
    public Action<WorldSyncSnapshot>? ApplySnapshot;
    /// <summary>
    /// Called only on the room owner with (world id, room owner id, activation proof). A true
    /// result lets VerifyAndCommitActivationAsync mint a new session.
    /// </summary>
    public Func<string, string, string, Task<bool>>? VerifyActivation;
    public Action? ClearLiveWorld;
    public Action? RemoteSessionClosed;
    public Action<WorldSceneSwitchPlan>? SceneSwitchPrepareReceived;
    public Action<WorldSceneSwitchPlan>? SceneSwitchCommitReceived;
    public Action? OpenWindowRequested;
    public Action<WorldSyncMessageType, string>? SendFailed;
    public Action<WorldSyncOperationKind>? ProposalRejected;
    public Action<string>? SyncProblem;

    public bool IsOwnerAbsent
    {
        get { lock (sync) return IsOwnerAbsentLocked(); }
    }

    public bool IsAdopting
    {
        get { lock (sync) return adopting; }
    }

    public string WorldId
    {
        get { lock (sync) return worldId; }
    }

    internal string ControllerUserId
    {
        get { lock (sync) return controllerUserId; }
    }

    internal string RoomOwnerUserId
    {
        get { lock (sync) return roomOwnerUserId; }
    }

    internal string[] ParticipantIds
    {
        get { lock (sync) return ParticipantsArrayLocked(); }
    }

    public bool IsLocalController
    {
        // An empty local id never matches, so a session that has not been configured reports false
        // even when controllerUserId is also empty.
        get { lock (sync) return !string.IsNullOrEmpty(localUserId) && localUserId == controllerUserId; }
    }

    public string SessionId
    {
        get { lock (sync) return sessionId; }
    }

    public bool HasActiveSession
    {
        get { lock (sync) return !string.IsNullOrEmpty(sessionId); }
    }

    public bool IsLocalRoomOwner
    {
        get { lock (sync) return !string.IsNullOrEmpty(localUserId) && localUserId == roomOwnerUserId; }
    }

    /// <summary>
    /// ルームとワールド操作権の両方をこのクライアントが持つ状態。
    /// スタンドイン制度では入室済み代理が操作権を持ち得る。
    /// </summary>
    public bool IsLocalWorldOwner
    {
        get { lock (sync) return !string.IsNullOrEmpty(localUserId) && localUserId == roomOwnerUserId && localUserId == controllerUserId; }
    }

    public string LocalUserId
    {
        get { lock (sync) return localUserId; }
    }

    public long Revision
    {
        get { lock (sync) return revision; }
    }

    /// <summary>
    /// Seeds the avatar-move policy that CanEdit consults. Any later SettingsSet operation, or the
    /// settings carried in an applied snapshot, overwrites these flags through ApplyPolicyLocked.
    /// </summary>
    public void UpdateEditPolicy(WorldSettingsState settings)
    {
        lock (sync)
        {
            ownerCanMoveAllAvatars = settings.OwnerCanMoveAllAvatars;
            membersCanMoveAllAvatars = settings.MembersCanMoveAllAvatars;
        }
    }

    public bool Configure(string localId, string controllerId, Action<byte[], string?> sender)
    {
        if (string.IsNullOrWhiteSpace(localId)) return false;
        lock (sync)
        {
            var roomOwner = string.IsNullOrWhiteSpace(controllerId) ? localId : controllerId;
            var identityChanged = localUserId != localId || roomOwnerUserId != roomOwner;
            localUserId = localId;
            roomOwnerUserId = roomOwner;
            if (string.IsNullOrEmpty(sessionId)) controllerUserId = roomOwner;
            SendPacket = sender;
            return identityChanged;
        }
    }

    /// <summary>
    /// Picks one restore action per window open. A controller with a session re-announces it.
    /// Anyone else with a session asks for a forced snapshot. A member without a session broadcasts
    /// a discovery request so the controller announces. A room owner with no session does nothing.
    /// </summary>
    public void OnWindowOpened()
    {
        bool controllerRestore, memberRestore;
        lock (sync)
        {
            windowOpen = true;
            controllerRestore = localUserId == controllerUserId && !string.IsNullOrEmpty(localUserId) && !string.IsNullOrEmpty(sessionId);
            memberRestore = string.IsNullOrEmpty(sessionId) && !string.IsNullOrEmpty(localUserId) && localUserId != roomOwnerUserId;
        }
        // The second branch re-reads SessionId through its locking property because these flags
        // were taken before the lock was released.
        if (controllerRestore) SendSessionAnnounce();
        else if (!string.IsNullOrEmpty(SessionId)) SendSnapshotRequest(force: true);
        else if (memberRestore) SendSessionDiscoveryRequest();
    }

    /// <summary>
    /// Ends local participation. The SessionClosed or ParticipantBye message is built before
    /// sessionId is cleared, so it still carries the old session id and epoch that peers check.
    /// endSession is honoured only when this window is both room owner and controller. Any other
    /// window with a session announces its departure and returns control of its view to the room
    /// owner.
    /// </summary>
    public void OnWindowClosed(bool endSession = false)
    {
        WorldSyncMessage? closed = null;
        lock (sync)
        {
            windowOpen = false;
            // Runs even when no session is active, retiring held commits, pending gap checks and
            // the snapshot watchdog whenever the window closes.
            ClearCommitOrderingLocked();
            if (endSession && localUserId == roomOwnerUserId && localUserId == controllerUserId && !string.IsNullOrEmpty(sessionId))
            {
                closed = CreateMessageLocked(WorldSyncMessageType.SessionClosed);
                closed.WorldId = worldId;
                sessionId = "";
                worldId = "";
                revision = 0;
                recentOperations.Clear();
                recentSnapshots.Clear();
                fragments.Clear();
                ClearFragmentedResendsLocked();
                ClearPreviewStateLocked();
                ResetParticipationLocked();
                adopting = false;
                adoptAwaitingSnapshot = false;
            }
            else if (!string.IsNullOrEmpty(sessionId))
            {
                closed = CreateMessageLocked(WorldSyncMessageType.ParticipantBye);
                sessionId = "";
                worldId = "";
                controllerUserId = roomOwnerUserId;
                revision = 0;
                recentOperations.Clear();
                recentSnapshots.Clear();
                fragments.Clear();
                ClearFragmentedResendsLocked();
                ClearPreviewStateLocked();
                incomingSnapshot = null;
                ResetParticipationLocked();
                adopting = false;
                adoptAwaitingSnapshot = false;
            }
        }
        if (closed != null) Send(closed, reliable: true);
    }

    /// <summary>Asks the room owner to verify the activation proof and start a live session for the world.</summary>
    public void RequestActivation(string requestedWorldId, string activationProof)
    {
        // The fresh OperationId is the key recentActivations deduplicates on, so the resent copies
        // of this reliable request are verified only once. The request is dropped when any
        // identity, the world id or the proof is blank.
        WorldSyncMessage request;
        string target;
        lock (sync)
        {
            if (string.IsNullOrEmpty(localUserId) || string.IsNullOrEmpty(roomOwnerUserId) ||
                string.IsNullOrWhiteSpace(requestedWorldId) || string.IsNullOrWhiteSpace(activationProof)) return;
            request = CreateMessageLocked(WorldSyncMessageType.WorldActivationRequest);
            request.SessionId = ""; request.WorldId = requestedWorldId;
            request.ActivationProof = activationProof;
            request.OperationId = Guid.NewGuid().ToString("N");
            target = roomOwnerUserId;
        }
        // A room owner handles its own request in-process rather than sending it through the
        // transport. ReceiveActivationRequest accepts only requests whose sender is the room
        // owner.
        if (target == localUserId) ReceiveActivationRequest(request);
        else Send(request, target, reliable: true);
    }

    /// <summary>
    /// Preview frames go out unreliably and are not resent. Each frame gets a fresh Sequence from
    /// CreateMessageLocked, which receivers use to discard frames older than the last one they kept
    /// for that target.
    /// </summary>
    public void SubmitPreview(WorldSyncOperation operation)
    {
        if (!WorldSyncProtocol.ValidateOperation(operation)) return;
        WorldSyncMessage message;
        lock (sync)
        {
            if (!windowOpen || string.IsNullOrEmpty(sessionId)) return;
            if (!CanPreview(localUserId, operation)) return;
            message = CreateMessageLocked(WorldSyncMessageType.PreviewTransform);
            message.Operation = operation;
        }
        Send(message, reliable: false);
    }

    /// <summary>
    /// Only a window that is both room owner and controller may ask others to open their world
    /// window. A null target asks everyone. Receivers deduplicate on the OperationId, so resent
    /// copies open the window once.
    /// </summary>
    public bool SendOpenWindowRequest(string? targetUserId = null)
    {
        WorldSyncMessage message;
        lock (sync)
        {
            if (string.IsNullOrEmpty(localUserId) || localUserId != roomOwnerUserId ||
                localUserId != controllerUserId) return false;
            message = CreateMessageLocked(WorldSyncMessageType.OpenWindowRequest);
            message.OperationId = Guid.NewGuid().ToString("N");
        }
        Send(message, targetUserId, reliable: true);
        return true;
    }

    /// <summary>
    /// Entry point for a local edit the user finished. On the controller it becomes the next
    /// revision directly. On a member it becomes an EditProposal to the controller, tracked in
    /// ownProposals until a commit or Nack answers it. Meanwhile the caller's local change stands
    /// optimistically.
    /// </summary>
    public void SubmitCommittedOperation(WorldSyncOperation operation)
    {
        if (!WorldSyncProtocol.ValidateOperation(operation)) return;
        WorldSyncMessage message;
        string? target;
        var direct = true;
        lock (sync)
        {
            if (!windowOpen || string.IsNullOrEmpty(sessionId)) return;
            if (!CanEdit(localUserId, operation)) return;
            // Blocking first stops incoming previews for the same target from overriding the edit
            // just made. Applying the policy immediately lets a settings edit affect this window's
            // own CanEdit checks before any round trip.
            BlockTransformPreviewsLocked(operation);
            ApplyPolicyLocked(operation);
            if (localUserId == controllerUserId)
            {
                revision++;
                message = CreateMessageLocked(WorldSyncMessageType.CommitOperation);
                message.SessionRevision = revision;
                message.OperationId = Guid.NewGuid().ToString("N");
                message.Operation = operation;
                // Recording the id marks this commit as already applied here, so any copy that
                // reaches ReceiveCommit or TakeReadyCommitsLocked counts as a duplicate.
                recentOperations.Add(message.OperationId);
                target = null;
            }
            else
            {
                message = CreateMessageLocked(WorldSyncMessageType.EditProposal);
                message.OperationId = Guid.NewGuid().ToString("N");
                message.Operation = operation;
                target = controllerUserId;
                RememberOwnProposalLocked(message.OperationId, operation);
            }
        }
        // SendCommit also sends placeholder commits to peers whose item-kind level is too low; a
        // proposal goes only to the controller.
        if (target == null) SendCommit(message);
        else Send(message, target, reliable: direct);
    }

    /// <summary>
    /// Controller-only avatar placement that skips the CanEdit policy check and stamps the local
    /// user as author. Unlike SubmitCommittedOperation it uses plain Send, so no lower-level
    /// placeholder commits are produced. Returns false for any kind other than AvatarTransform, or
    /// when the window is not the open-window controller.
    /// </summary>
    public bool SubmitAvatarPlacement(WorldSyncOperation operation)
    {
        if (operation.Kind != WorldSyncOperationKind.AvatarTransform || !WorldSyncProtocol.ValidateOperation(operation)) return false;
        WorldSyncMessage message;
        lock (sync)
        {
            if (!windowOpen || string.IsNullOrEmpty(sessionId) || localUserId != controllerUserId) return false;
            operation.AuthorUserId = localUserId;
            BlockTransformPreviewsLocked(operation);
            revision++;
            message = CreateMessageLocked(WorldSyncMessageType.CommitOperation);
            message.SessionRevision = revision;
            message.OperationId = Guid.NewGuid().ToString("N");
            message.Operation = operation;
            recentOperations.Add(message.OperationId);
        }
        Send(message, reliable: true);
        return true;
    }

    /// <summary>
    /// First phase of a two-phase scene switch. The prepare plan must carry no start time
    /// (StartUnixMilliseconds 0), while the commit requires a positive one. An empty ready set
    /// keyed by RequestId is created here for ReceiveSceneSwitchReady to fill. Preparing the same
    /// RequestId again starts the set over.
    /// </summary>
    public bool BroadcastSceneSwitchPrepare(WorldSceneSwitchPlan plan)
    {
        if (!WorldSyncProtocol.ValidateSceneSwitchPlan(plan) || plan.StartUnixMilliseconds != 0) return false;
        WorldSyncMessage message;
        lock (sync)
        {
            if (!windowOpen || string.IsNullOrEmpty(sessionId) || localUserId != controllerUserId) return false;
            sceneSwitchReady[plan.RequestId] = new HashSet<string>(StringComparer.Ordinal);
            message = CreateMessageLocked(WorldSyncMessageType.SceneSwitchPrepare);
            message.OperationId = plan.RequestId;
            message.SceneSwitch = plan.Copy();
        }
        Send(message, reliable: true);
        return true;
    }

    /// <summary>
    /// A member's acknowledgement of a prepare, sent only to the current controller. The controller
    /// never acknowledges its own switch. Ids that are blank or longer than 64 characters are
    /// dropped.
    /// </summary>
    public void SendSceneSwitchReady(string requestId)
    {
        if (string.IsNullOrWhiteSpace(requestId) || requestId.Length > 64) return;
        WorldSyncMessage message;
        string? controller;
        lock (sync)
        {
            if (!windowOpen || string.IsNullOrEmpty(sessionId) || localUserId == controllerUserId) return;
            message = CreateMessageLocked(WorldSyncMessageType.SceneSwitchReady);
            message.OperationId = requestId;
            controller = controllerUserId;
        }
        Send(message, controller, reliable: true);
    }

    /// <summary>
    /// Polls every 25 ms until every expected user id is in the ready set or the deadline passes,
    /// then returns either way. The caller cannot tell readiness from timeout here. An empty
    /// expectation returns at once. An unknown or already committed RequestId has no set, so the
    /// wait runs to the full timeout. Cancellation surfaces as OperationCanceledException. For
    /// example, a 2 s timeout allows about 80 checks.
    /// </summary>
    public async Task WaitForSceneSwitchReadyAsync(string requestId, IReadOnlyCollection<string> expectedUserIds,
        TimeSpan timeout, CancellationToken cancellationToken)
    {
        if (expectedUserIds.Count == 0) return;
        // Environment.TickCount64 is monotonic milliseconds, so wall-clock changes cannot shorten
        // or lengthen the deadline. Negative timeouts are clamped to zero.
        var deadline = Environment.TickCount64 + Math.Max(0, (long)timeout.TotalMilliseconds);
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            bool ready;
            lock (sync)
                ready = sceneSwitchReady.TryGetValue(requestId, out var acknowledged) &&
                    expectedUserIds.All(acknowledged.Contains);
            if (ready || Environment.TickCount64 >= deadline) return;
            await Task.Delay(25, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Second phase of the scene switch. Removing the ready set here means a later
    /// WaitForSceneSwitchReadyAsync for the same RequestId can only time out.
    /// </summary>
    public bool BroadcastSceneSwitchCommit(WorldSceneSwitchPlan plan)
    {
        if (!WorldSyncProtocol.ValidateSceneSwitchPlan(plan) || plan.StartUnixMilliseconds <= 0) return false;
        WorldSyncMessage message;
        lock (sync)
        {
            if (!windowOpen || string.IsNullOrEmpty(sessionId) || localUserId != controllerUserId) return false;
            message = CreateMessageLocked(WorldSyncMessageType.SceneSwitchCommit);
            message.OperationId = plan.RequestId;
            message.SceneSwitch = plan.Copy();
            sceneSwitchReady.Remove(plan.RequestId);
        }
        Send(message, reliable: true);
        return true;
    }

    /// <summary>
    /// Single entry point for every inbound packet. Anything that does not decode, or whose claimed
    /// SenderId differs from the transport's sender id, is dropped, so every handler downstream can
    /// rely on message.SenderId. Fragments are assembled per sender under the lock, and a completed
    /// inner message is dispatched like a whole packet.
    /// </summary>
    public void Receive(string actualSenderId, ReadOnlySpan<byte> packet)
    {
        if (!WorldSyncProtocol.TryDecode(packet, out var message)) return;
        // Packet data is attacker-controlled. The transport identity is the authority.
        if (!string.Equals(actualSenderId, message.SenderId, StringComparison.Ordinal)) return;
        if (message.MessageType == WorldSyncMessageType.Fragment)
        {
            var assembled = false;
            WorldSyncMessage? inner = null;
            lock (sync) assembled = fragments.TryAssemble(actualSenderId, message, out inner);
            if (assembled) Dispatch(inner!);
            return;
        }
        Dispatch(message);
    }

    /// <summary>
    /// Before routing, each remote sender's item-kind and canvas levels are recorded from whatever
    /// message type it sent. That makes the per-peer levels used by SendSnapshot, SendCommit and
    /// PeersWithoutCanvasSupport current as soon as any packet arrives. Message types not listed in
    /// the switch are ignored.
    /// </summary>
    private void Dispatch(WorldSyncMessage message)
    {
        // ItemKindLevel and CanvasLevel double as capability signals (WorldSyncMessage.ItemKindLevel/
        // CanvasLevel) carried on EVERY outgoing message, so a peer's latest level is known the moment
        // its first packet lands regardless of which operation it then sends to
        // the controller.
        lock (sync)
        {
            // New senders are added only while the table holds fewer than 256 entries. Senders
            // already present keep updating after the cap is reached.
            if (message.SenderId != localUserId)
            {
                // The peer count is capped at 256; members beyond it rely
                // on EffectiveKindLevel's missing-entry fallback.
                if (peerItemKindLevels.Count < 256 || peerItemKindLevels.ContainsKey(message.SenderId))
                    peerItemKindLevels[message.SenderId] = message.ItemKindLevel;
            }
            if (message.SenderId != localUserId)
            {
                if (peerCanvasLevels.Count < 256 || peerCanvasLevels.ContainsKey(message.SenderId))
                    peerCanvasLevels[message.SenderId] = message.CanvasLevel;
            }
        }
        switch (message.MessageType)
        {
            case WorldSyncMessageType.WorldActivationRequest: ReceiveActivationRequest(message); break;
            case WorldSyncMessageType.WorldActivationCommit: ReceiveActivationCommit(message); break;
            case WorldSyncMessageType.SessionAnnounce: ReceiveSessionAnnounce(message); break;
            case WorldSyncMessageType.SnapshotRequest: ReceiveSnapshotRequest(message); break;
            case WorldSyncMessageType.SnapshotBegin: ReceiveSnapshotBegin(message); break;
            case WorldSyncMessageType.SnapshotChunk: ReceiveSnapshotChunk(message); break;
            case WorldSyncMessageType.SnapshotEnd: ReceiveSnapshotEnd(message); break;
            case WorldSyncMessageType.PreviewTransform: ReceivePreview(message); break;
            case WorldSyncMessageType.EditProposal: ReceiveProposal(message); break;
            case WorldSyncMessageType.CommitOperation: ReceiveCommit(message); break;
            case WorldSyncMessageType.Nack: ReceiveRejection(message); break;
            case WorldSyncMessageType.SessionClosed: ReceiveSessionClosed(message); break;
            case WorldSyncMessageType.SessionDiscoveryRequest: ReceiveSessionDiscoveryRequest(message); break;

            case WorldSyncMessageType.SceneSwitchPrepare: ReceiveSceneSwitchPrepare(message); break;
            case WorldSyncMessageType.SceneSwitchReady: ReceiveSceneSwitchReady(message); break;
            case WorldSyncMessageType.SceneSwitchCommit: ReceiveSceneSwitchCommit(message); break;
            case WorldSyncMessageType.OpenWindowRequest: ReceiveOpenWindowRequest(message); break;
            case WorldSyncMessageType.ParticipantHello: ReceiveParticipantHello(message); break;
            case WorldSyncMessageType.ParticipantBye: ReceiveParticipantBye(message); break;
            case WorldSyncMessageType.ControllerHandoff: ReceiveControllerHandoff(message); break;
            case WorldSyncMessageType.ControllerReclaim: ReceiveControllerReclaim(message); break;
        }
    }


    /// <summary>
    /// Honoured only when the room owner is also the current controller, and only once per
    /// OperationId. The host callback runs directly on the receive path, not through DispatchUi,
    /// and exceptions it throws are swallowed.
    /// </summary>
    private void ReceiveOpenWindowRequest(WorldSyncMessage message)
    {
        lock (sync)
        {
            if (string.IsNullOrEmpty(roomOwnerUserId) || message.SenderId != roomOwnerUserId ||
                message.SenderId != controllerUserId || !recentOpenWindowRequests.Add(message.OperationId)) return;
        }
        try { OpenWindowRequested?.Invoke(); }
        catch (Exception) { }
    }

    /// <summary>
    /// Accepted only from the controller of the current session and epoch, and only when the
    /// envelope id matches the plan's RequestId. recentSceneSwitchPrepares turns reliable resends
    /// into a single UI notification. The plan is copied so the UI handler gets its own instance.
    /// </summary>
    private void ReceiveSceneSwitchPrepare(WorldSyncMessage message)
    {
        WorldSceneSwitchPlan plan;
        lock (sync)
        {
            if (!IsCurrentControllerMessageLocked(message) || message.SceneSwitch == null ||
                message.OperationId != message.SceneSwitch.RequestId || !recentSceneSwitchPrepares.Add(message.OperationId)) return;
            plan = message.SceneSwitch.Copy();
        }
        DispatchUi?.Invoke(() => SceneSwitchPrepareReceived?.Invoke(plan));
    }

    /// <summary>
    /// Only the controller records acknowledgements, and only for a RequestId it prepared. Any
    /// sender in the session is added, whether or not it is in the expected list; repeats are
    /// absorbed by the HashSet.
    /// </summary>
    private void ReceiveSceneSwitchReady(WorldSyncMessage message)
    {
        lock (sync)
        {
            if (!IsCurrentSessionLocked(message) || localUserId != controllerUserId ||
                message.SenderId == controllerUserId || !sceneSwitchReady.TryGetValue(message.OperationId, out var ready)) return;
            ready.Add(message.SenderId);
        }
    }

    /// <summary>
    /// Mirrors ReceiveSceneSwitchPrepare, with a separate dedupe set so a prepare and a commit for
    /// the same RequestId each notify the UI once.
    /// </summary>
    private void ReceiveSceneSwitchCommit(WorldSyncMessage message)
    {
        WorldSceneSwitchPlan plan;
        lock (sync)
        {
            if (!IsCurrentControllerMessageLocked(message) || message.SceneSwitch == null ||
                message.OperationId != message.SceneSwitch.RequestId || !recentSceneSwitchCommits.Add(message.OperationId)) return;
            plan = message.SceneSwitch.Copy();
        }
        DispatchUi?.Invoke(() => SceneSwitchCommitReceived?.Invoke(plan));
    }

    /// <summary>
    /// Runs only on the room owner, and only for requests sent by the room owner with a non-blank
    /// OperationId seen for the first time. Verification is asynchronous and fire-and-forget; the
    /// verifier delegate is captured under the lock so a later change of VerifyActivation does not
    /// affect this request.
    /// </summary>
    private void ReceiveActivationRequest(WorldSyncMessage message)
    {
        string ownerId;
        Func<string, string, string, Task<bool>>? verifier;
        lock (sync)
        {
            if (localUserId != roomOwnerUserId || message.SenderId != roomOwnerUserId ||
                string.IsNullOrWhiteSpace(message.OperationId) || !recentActivations.Add(message.OperationId)) return;
            ownerId = message.SenderId;
            verifier = VerifyActivation;
        }
        if (verifier == null) return;
        VerifyAndCommitActivationAsync(message, ownerId, verifier).Forget("WorldSyncSession.VerifyAndCommitActivation");
    }

    /// <summary>
    /// A verifier that throws or returns false ends the activation silently. After the await the
    /// room-owner check is repeated, because Configure or Reset may have changed identity while
    /// verification ran. Success mints a new session id, raises the epoch (0 becomes 1, 3 becomes
    /// 4), restarts revisions and clears every per-session cache before the commit is broadcast.
    /// </summary>
    private async Task VerifyAndCommitActivationAsync(WorldSyncMessage request, string ownerId,
        Func<string, string, string, Task<bool>> verifier)
    {
        bool verified;
        try { verified = await verifier(request.WorldId, ownerId, request.ActivationProof).ConfigureAwait(false); }
        catch (Exception) { return; }
        if (!verified) return;
        WorldSyncMessage commit;
        lock (sync)
        {
            if (localUserId != roomOwnerUserId) return;
            controllerUserId = ownerId;
            worldId = request.WorldId;
            sessionId = Guid.NewGuid().ToString("N");
            sessionEpoch = Math.Max(1, sessionEpoch + 1);
            revision = 0;
            incomingSnapshot = null;
            recentOperations.Clear();
            recentSnapshots.Clear();
            fragments.Clear();
            ClearFragmentedResendsLocked();
            ClearPreviewStateLocked();
            ResetParticipationLocked();
            adopting = false;
            adoptAwaitingSnapshot = false;
            commit = CreateMessageLocked(WorldSyncMessageType.WorldActivationCommit);
            commit.WorldId = worldId; commit.ControllerUserId = controllerUserId;
            commit.OperationId = request.OperationId;
        }
        // The commit is built under the lock after the new session fields are set, so it carries
        // the new session id and epoch that ReceiveActivationCommit compares.
        Send(commit, reliable: true);
        AfterActivationCommit();
    }

    /// <summary>
    /// Accepted only from the room owner and only with an epoch strictly above the local one.
    /// Resent copies, and commits older than a handoff this window has already seen, therefore
    /// change nothing. The window's open state is not checked here; AfterActivationCommit decides
    /// what follows.
    /// </summary>
    private void ReceiveActivationCommit(WorldSyncMessage message)
    {
        lock (sync)
        {
            if (message.SenderId != roomOwnerUserId || message.SessionEpoch <= sessionEpoch) return;
            controllerUserId = message.ControllerUserId;
            worldId = message.WorldId;
            sessionId = message.SessionId;
            // Peers start fresh under the activated session (revision-gate invariant).
            sessionEpoch = message.SessionEpoch;
            revision = 0;
            incomingSnapshot = null;
            recentOperations.Clear();
            recentSnapshots.Clear();
            fragments.Clear();
            ClearFragmentedResendsLocked();
            ClearPreviewStateLocked();
            ResetParticipationLocked();
        }
        AfterActivationCommit();
        NotifyControllerChanged();
    }

    /// <summary>
    /// After an activation, a window with its world open either announces the session (controller)
    /// or asks for a forced snapshot (member). A closed window waits for OnWindowOpened.
    /// </summary>
    private void AfterActivationCommit()
    {
        bool controller, member;
        lock (sync)
        {
            controller = windowOpen && localUserId == controllerUserId;
            member = windowOpen && localUserId != controllerUserId;
        }
        if (controller) SendSessionAnnounce();
        else if (member) SendSnapshotRequest(force: true);
    }

    // A room owner that restarted while a stand-in still hosts the live session adopts
    // that session instead of minting a second one; the stand-in hands the controller
    // back on reclaim.
    private void ReceiveSessionAnnounce(WorldSyncMessage message)
    {
        bool member;
        string? adoptedId = null;
        bool announce;
        lock (sync)
        {
            // Announce carries its identity: member windows discover the controller here
            // when the early room-info-driven announce missed.
            if (string.IsNullOrWhiteSpace(message.SessionId) || string.IsNullOrWhiteSpace(message.WorldId)) return;
            var previousController = controllerUserId;
            var standInReturning = !string.IsNullOrEmpty(roomOwnerUserId)
                && string.Equals(message.SenderId, message.ControllerUserId, StringComparison.Ordinal)
                && !string.Equals(message.SenderId, roomOwnerUserId, StringComparison.Ordinal);
            if (string.IsNullOrEmpty(sessionId))
            {
                // No session yet: accept the room owner's own announce, or a stand-in's
                // announce when this window is the room owner or the owner is absent.
                var ownerRestart = string.Equals(message.SenderId, roomOwnerUserId, StringComparison.Ordinal) &&
                    string.Equals(message.ControllerUserId, roomOwnerUserId, StringComparison.Ordinal);
                var standInRestart = standInReturning &&
                    (localUserId == roomOwnerUserId ||
                     (roomMembersKnown && !roomMembers.Contains(roomOwnerUserId)));
                // Announces that fit neither case leave this window without a session.
                if (!ownerRestart && !standInRestart) return;
                controllerUserId = message.ControllerUserId;
                worldId = message.WorldId;
                if (standInRestart && localUserId == roomOwnerUserId)
                {
                    adopting = true; adoptedId = message.WorldId;
                }
            }
            else if (standInReturning && localUserId == roomOwnerUserId &&
                     localUserId == controllerUserId && string.Equals(message.WorldId, worldId, StringComparison.Ordinal) &&
                     !string.Equals(message.SessionId, sessionId, StringComparison.Ordinal) && participants.Count == 0)
            {
                // This room owner restarted into an empty session of the same world while a
                // stand-in still hosts the live one: adopt the stand-in's session.
                controllerUserId = message.ControllerUserId;
                // Adoption starts here. The ReceiveSnapshotEnd path later reclaims control once
                // RequestAdoptionSnapshot has set adoptAwaitingSnapshot.
                adopting = true; adoptedId = message.WorldId;
            }
            else if (!string.Equals(message.SenderId, controllerUserId, StringComparison.Ordinal) ||
                     !string.Equals(message.WorldId, worldId, StringComparison.Ordinal))
                return;
            // The same session under an older epoch is stale.
            if (string.Equals(message.SessionId, sessionId, StringComparison.Ordinal) && message.SessionEpoch < sessionEpoch) return;
            // An epoch change alone counts as a new session. For example, the same session id
            // moving from epoch 3 to 4 after a handoff still resets the revision, held commits and
            // previews, because revisions from different epochs cannot be ordered.
            var differentSession = sessionId != message.SessionId || sessionEpoch != message.SessionEpoch;
            sessionId = message.SessionId;
            sessionEpoch = message.SessionEpoch;
            if (differentSession)
            {
                revision = 0;
                recentOperations.Clear();
                recentSnapshots.Clear();
                fragments.Clear();
                ClearFragmentedResendsLocked();
                ClearPreviewStateLocked();
                incomingSnapshot = null;
                ResetParticipationLocked();
            }
            MergeParticipantsLocked(message.Participants);
            // Only a member that just switched sessions with its window open resyncs. A repeated
            // announce of the same session and epoch just merges the roster.
            member = differentSession && windowOpen && localUserId != controllerUserId;
            announce = previousController != controllerUserId;
        }
        // A stand-in hosts the live session this window is adopting; let the host load it.
        if (adoptedId != null)
        {
            // LiveSessionFound runs directly on the receive path inside a try/catch, so a failing
            // host handler cannot stop the snapshot request and notification that follow.
            AppLog.Info("WorldSync", $"found a live session hosted by stand-in {message.SenderId}; adopting it");
            try { LiveSessionFound?.Invoke(adoptedId); } catch (Exception) { }
        }
        if (member) SendSnapshotRequest(force: true);
        if (announce) NotifyControllerChanged();
    }

    private void ReceiveSnapshotRequest(WorldSyncMessage message)
    {
        // The controller answers snapshot requests for its own session; a request with an empty
        // SessionId comes from a window without one and is also served. Each request id is served
        // once. Requests from a target that already has a send queued are dropped, because that
        // pending send covers them.
        long doneFor; string target = message.SenderId;
        lock (sync)
        {
            if (localUserId != controllerUserId || string.IsNullOrEmpty(sessionId)) return;
            if (!string.IsNullOrEmpty(message.SessionId) && message.SessionId != sessionId) return;
            if (!recentSnapshots.Add(message.OperationId)) return;
            // Coalesce bursts from one requester: each target has its own queued slot,
            // throttled to SnapshotMinIntervalMilliseconds.
            if (!snapshotSendQueued.Add(target))
                return;
            var now = Environment.TickCount64;
            // Spaces sends to one target at least SnapshotMinIntervalMilliseconds apart. For
            // example, last sent at 10,000, interval 1,000, now 10,400 gives a 600 ms delay; at
            // 11,200 it gives 0 and the send goes out at once.
            doneFor = lastSnapshotSentMs.TryGetValue(target, out var t)
                ? Math.Max(0, t + SnapshotMinIntervalMilliseconds - now)
                : 0;
        }
        if (doneFor <= 0) DispatchSnapshotSend(target);
        else DelayedSnapshotSendAsync(target, doneFor, CurrentLifetimeToken()).Forget("WorldSyncSession.DelayedSnapshotSend");
    }

    /// <summary>
    /// If Reset cancels the lifetime token during the delay, the queued flag is cleared so that
    /// target is not blocked from future requests.
    /// </summary>
    private async Task DelayedSnapshotSendAsync(string target, long delay, CancellationToken cancellationToken)
    {
        try { await Task.Delay(TimeSpan.FromMilliseconds(delay), cancellationToken).ConfigureAwait(false); }
        catch (OperationCanceledException) { lock (sync) snapshotSendQueued.Remove(target); return; }
        DispatchSnapshotSend(target);
    }

    /// <summary>
    /// The send time is stamped on the UI thread right before the world is captured, so the
    /// throttle measures from the actual capture. Without a dispatcher the queued flag is released
    /// and nothing is sent.
    /// </summary>
    private void DispatchSnapshotSend(string target)
    {
        var dispatch = DispatchUi;
        if (dispatch == null) { lock (sync) snapshotSendQueued.Remove(target); return; }
        dispatch(() =>
        {
            lock (sync) { snapshotSendQueued.Remove(target); lastSnapshotSentMs[target] = Environment.TickCount64; }
            SendSnapshot(target);
        });
    }

    /// <summary>
    /// Starts assembling a controller snapshot after checking its declared shape: at least one
    /// chunk, a positive size, a 32-byte SHA-256 and an id. Ids already applied, and repeats of the
    /// assembly in progress, are ignored. Any other new id replaces an unfinished assembly, so only
    /// one snapshot is assembled at a time. The sender's effective item-kind level is kept for
    /// KeepOwnerOnlyParts during adoption.
    /// </summary>
    private void ReceiveSnapshotBegin(WorldSyncMessage message)
    {
        lock (sync)
        {
            if (!IsCurrentControllerMessageLocked(message) || message.ChunkCount <= 0 ||
                message.TotalBytes <= 0 || message.Sha256.Length != 32 ||
                string.IsNullOrWhiteSpace(message.OperationId)) return;
            if (recentSnapshots.Contains(message.OperationId)) return; // already applied
            if (incomingSnapshot?.OperationId == message.OperationId) return; // redundant copy
            incomingSnapshot = new SnapshotAssembly
            {
                OperationId = message.OperationId,
                ChunkCount = message.ChunkCount,
                TotalBytes = message.TotalBytes,
                Hash = message.Sha256,
                Chunks = new byte[message.ChunkCount][],
                StartedMs = Environment.TickCount64,
                SenderKindLevel = WorldItemRules.EffectiveKindLevel(message.ItemKindLevel)
            };
        }
    }

    /// <summary>
    /// Stores one chunk into the matching assembly. The index must lie in [0, ChunkCount) and the
    /// payload must be 1 to 760 bytes, matching the chunk size SendSnapshot cuts.
    /// </summary>
    private void ReceiveSnapshotChunk(WorldSyncMessage message)
    {
        lock (sync)
        {
            var assembly = incomingSnapshot;
            if (assembly == null || !IsCurrentControllerMessageLocked(message) ||
                assembly.OperationId != message.OperationId ||
                message.ChunkIndex < 0 || message.ChunkIndex >= assembly.ChunkCount ||
                message.Payload.Length == 0 || message.Payload.Length > 760) return;
            // A snapshot that never completes (lost link) must not pin the
            // assembler against every later one -- abandon it on timeout.
            if (Environment.TickCount64 - assembly.StartedMs > SnapshotAssemblyTimeoutMilliseconds)
            {
                // Abandoning the stale assembly lets the next SnapshotBegin start cleanly. The
                // watchdog then re-requests.
                incomingSnapshot = null;
                return;
            }
            // Duplicate redundancy chunks are byte-identical; first copy wins.
            if (assembly.Chunks[message.ChunkIndex] == null) assembly.Chunks[message.ChunkIndex] = message.Payload;
        }
    }

    /// <summary>
    /// Completes a snapshot. An End that arrives while chunks are missing leaves the assembly in
    /// place, so a resent End can finish it once the missing chunks land. The bytes are joined
    /// outside the lock and accepted only if the total length matches and the fixed-time hash
    /// comparison passes, and they must deserialize; any failure clears nothing further and goes to
    /// RetrySnapshotRequest.
    /// </summary>
    private void ReceiveSnapshotEnd(WorldSyncMessage message)
    {
        bool reclaim;
        SnapshotAssembly? assembly;
        List<WorldSyncMessage> ready;
        lock (sync)
        {
            assembly = incomingSnapshot;
            if (assembly == null || !IsCurrentControllerMessageLocked(message) || assembly.OperationId != message.OperationId) return;
            if (Environment.TickCount64 - assembly.StartedMs > SnapshotAssemblyTimeoutMilliseconds)
            {
                incomingSnapshot = null;
                return;
            }
            if (assembly.Chunks.Any(x => x == null)) return;
            incomingSnapshot = null;
        }
        var length = assembly.Chunks.Sum(x => x.Length);
        WorldSyncSnapshot? snapshot = null;
        if (length == assembly.TotalBytes)
        {
            var bytes = new byte[length]; var offset = 0;
            foreach (var chunk in assembly.Chunks) { chunk.CopyTo(bytes, offset); offset += chunk.Length; }
            if (CryptographicOperations.FixedTimeEquals(WorldSyncProtocol.Hash(bytes), assembly.Hash) && WorldSyncProtocol.TryDeserializeSnapshot(bytes, out var decoded)) snapshot = decoded;
        }
        if (snapshot == null)
        {
            AppLog.Warn("WorldSync", $"snapshot {assembly.OperationId} was corrupt; requesting again");
            RetrySnapshotRequest("届いたワールドの状態が壊れていました");
            return;
        }
        WorldSyncMessage? hello = null;
        lock (sync)
        {
            // The id is recorded only after a successful decode, so a corrupt copy does not block
            // a good resend with the same id. A snapshot older than the local revision is
            // discarded.
            if (!recentSnapshots.Add(assembly.OperationId)) return;
            if (snapshot.Revision < revision) return;
            revision = snapshot.Revision;
            ApplyPolicyLocked(snapshot.Settings);
            snapshotAwaiting = false;
            snapshotRetryCount = 0;
            snapshotRequestGeneration++; // retire the armed watchdog
            // Releases held commits that continue from the snapshot's revision. For example,
            // snapshot revision 40 with held {38, 41, 42, 44}: 38 is discarded, 41 and 42 are
            // returned in order, and 44 stays held.
            ready = TakeReadyCommitsLocked(null);
            hasLiveState = true;
            if (windowOpen && !localHelloSent && localUserId != roomOwnerUserId && localUserId != controllerUserId)
            {
                localHelloSent = true;
                participants.Add(localUserId);
                hello = CreateMessageLocked(WorldSyncMessageType.ParticipantHello);
            }
            reclaim = adopting && adoptAwaitingSnapshot;
        }
        if (hello != null) Send(hello, reliable: true);
        // Order matters on the UI thread: the snapshot is applied before the held commits that
        // follow it, and reclaim is requested only after both are in place.
        DispatchUi?.Invoke(() =>
        {
            if (reclaim)
            {
                // Adoption in progress: keep this window's owner-only parts in the
                // received snapshot before applying it.
                var mine = CaptureSnapshot?.Invoke();
                if (mine != null) WorldSyncProtocol.KeepOwnerOnlyParts(snapshot, mine, assembly.SenderKindLevel);
            }
            ApplySnapshot?.Invoke(snapshot);
            ApplyReadyCommits(ready);
            if (reclaim) SendControllerReclaim();
        });
    }

    /// <summary>
    /// Accepts a preview only for the current session and epoch, from a sender CanPreview allows. A
    /// target inside its post-commit grace period is skipped. Only frames newer than the last one
    /// kept from that sender for that target pass. Pending frames coalesce to the latest per sender
    /// and target, and at most one UI drain is queued at a time.
    /// </summary>
    private void ReceivePreview(WorldSyncMessage message)
    {
        var operation = message.Operation;
        if (operation == null) return;
        bool queueDrain;
        lock (sync)
        {
            if (!IsCurrentSessionLocked(message) || !CanPreview(message.SenderId, operation)) return;
            var transformTarget = OperationTarget(operation);
            // A committed transform blocks previews of the same target for a short
            // grace period so late preview frames do not undo it.
            if (IsTransformOperation(operation))
            {
                if (blockedTransformPreviewsUntil.TryGetValue(transformTarget, out var blockedUntil))
                {
                    // An expired block entry is removed on first sight, so the map does not keep
                    // targets whose grace period has passed.
                    if (Environment.TickCount64 <= blockedUntil) return;
                    blockedTransformPreviewsUntil.Remove(transformTarget);
                }
            }

            // For example, sender "s" moving object 7 uses the key "s\nobject\n7". Frames with
            // sequence 10 and 12 pass and a late 11 is dropped. Sequence numbers count every
            // message the sender creates, so gaps between frames are normal.
            var key = message.SenderId + "\n" + transformTarget;
            if (latestPreviewSequence.TryGetValue(key, out var lastSequence) && message.Sequence <= lastSequence) return;
            latestPreviewSequence[key] = message.Sequence;
            pendingPreviews[key] = operation;
            queueDrain = !previewDispatchQueued;
            if (queueDrain) previewDispatchQueued = true;
        }

        if (queueDrain) QueuePreviewDrain();
    }

    /// <summary>
    /// Queues one drain of the pending previews onto the UI thread. When no dispatcher is set, or
    /// dispatch throws, the pending frames are discarded and the queued flag is cleared so a later
    /// preview can queue a new drain.
    /// </summary>
    private void QueuePreviewDrain()
    {
        var dispatch = DispatchUi;
        if (dispatch == null) { lock (sync) { pendingPreviews.Clear(); previewDispatchQueued = false; } return; }
        // A throwing dispatcher must not escape into the receive path; clearing the
        // flag lets the next preview queue a fresh drain.
        try { dispatch(DrainPendingPreviews); }
        catch (Exception)
        {
            lock (sync) { pendingPreviews.Clear(); previewDispatchQueued = false; }
        }
    }

    /// <summary>
    /// Takes and clears the whole pending set under the lock, then applies the frames outside it as
    /// previews (false). A frame whose apply throws is skipped so the rest still apply.
    /// </summary>
    private void DrainPendingPreviews()
    {
        WorldSyncOperation[] operations;
        lock (sync)
        {
            operations = pendingPreviews.Values.ToArray();
            pendingPreviews.Clear();
            previewDispatchQueued = false;
        }
        foreach (var operation in operations)
        {
            try { ApplyOperation?.Invoke(operation, false); }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Runs on the controller only. Proposals share the recentOperations set with commits, so a
    /// resent proposal is handled once. A rejected policy check answers with a Nack straight away.
    /// Otherwise the operation is applied on the UI thread with the proposer stamped as author. A
    /// failed apply also answers with a Nack; a successful one becomes the next revision.
    /// </summary>
    private void ReceiveProposal(WorldSyncMessage message)
    {
        var operation = message.Operation;
        if (operation == null) return;
        bool accepted;
        lock (sync)
        {
            if (localUserId != controllerUserId || !IsCurrentSessionLocked(message)) return;
            if (!recentOperations.Add(message.OperationId)) return;
            accepted = CanEdit(message.SenderId, operation);
            if (accepted) BlockTransformPreviewsLocked(operation);
        }
        if (!accepted)
        {
            SendRejection(message);
            return;
        }
        DispatchUi?.Invoke(() =>
        {
            operation.AuthorUserId = message.SenderId;
            bool applied;
            try { applied = ApplyOperation?.Invoke(operation, true) ?? false; }
            catch (Exception error) { AppLog.Warn("WorldSync", $"proposal apply failed ({operation.Kind})", error); applied = false; }
            if (!applied) { SendRejection(message); return; }
            WorldSyncMessage commit;
            lock (sync)
            {
                revision++;
                commit = CreateMessageLocked(WorldSyncMessageType.CommitOperation);
                // The commit reuses the proposer's OperationId, so the proposer's
                // ShouldApplyCommitLocked can match it against ownProposals.
                commit.SessionRevision = revision; commit.OperationId = message.OperationId; commit.Operation = operation;
            }
            SendCommit(commit);
        });
    }

    /// <summary>
    /// Sends a Nack only while this window still controls a session, since a Nack from anyone else
    /// fails the proposer's controller check.
    /// </summary>
    private void SendRejection(WorldSyncMessage proposal)
    {
        WorldSyncMessage nack;
        lock (sync)
        {
            if (localUserId != controllerUserId || string.IsNullOrEmpty(sessionId)) return;
            nack = CreateMessageLocked(WorldSyncMessageType.Nack);
            nack.OperationId = proposal.OperationId;
        }
        AppLog.Info("WorldSync", $"rejected proposal {proposal.OperationId} ({proposal.Operation?.Kind}) from {proposal.SenderId}");
        Send(nack, proposal.SenderId, reliable: true);
    }

    /// <summary>
    /// Accepts Nacks only from the current controller and only for proposals this window is still
    /// tracking. If the rejected proposal was the latest one for its target, that mark is cleared
    /// so a later commit for the target applies. The UI is told which kind failed, and a non-forced
    /// snapshot request follows to replace the optimistic local change with the controller's state.
    /// </summary>
    private void ReceiveRejection(WorldSyncMessage message)
    {
        WorldSyncOperationKind rejectedKind;
        lock (sync)
        {
            if (!IsCurrentControllerMessageLocked(message)) return;
            if (!ownProposals.Remove(message.OperationId, out var proposed)) return;
            rejectedKind = proposed.Kind;
            if (ownLatestProposalByTarget.TryGetValue(proposed.Target, out var latest) &&
                latest == message.OperationId) ownLatestProposalByTarget.Remove(proposed.Target);
        }
        AppLog.Warn("WorldSync", $"own proposal {message.OperationId} ({rejectedKind}) was rejected by the controller");
        var notify = ProposalRejected;
        if (notify != null) DispatchUi?.Invoke(() => notify(rejectedKind));
        // A rejected proposal rolls back to the controller's actual state instead of
        // leaving the optimistic local change in place.

        SendSnapshotRequest(force: false);
    }

    /// <summary>
    /// Orders the controller's commits by SessionRevision. With the local revision at 10, commit 11
    /// is applied together with any held 12, 13 and so on. Commit 13 arriving first is held and
    /// opens a gap window, re-checked after CommitGapWaitMilliseconds. Revisions at or below the
    /// current one, and ids already seen, are dropped. While a snapshot is awaited every commit is
    /// held so it can replay on top of that snapshot.
    /// </summary>
    private void ReceiveCommit(WorldSyncMessage message)
    {
        if (message.Operation == null) return;
        var requestWatchdog = false;
        var scheduleGapCheck = false;
        var gapGeneration = 0;
        List<WorldSyncMessage>? ready = null;
        lock (sync)
        {
            if (!IsCurrentControllerMessageLocked(message)) return;
            // A re-sent copy of a commit already seen is dropped outright instead of
            // being parked as a held gap.
            if (recentOperations.Contains(message.OperationId)) return;
            var next = message.SessionRevision;
            if (next <= revision) return;
            if (snapshotAwaiting || next != revision + 1)
            {
                heldCommits[next] = message;
                // Overflow beyond MaxHeldCommits drops the lowest held revision. That loses data
                // the chain needs, so a snapshot is requested unless one is already awaited.
                if (heldCommits.Count > MaxHeldCommits)
                {
                    heldCommits.Remove(heldCommits.Keys.First());
                    requestWatchdog = !snapshotAwaiting;
                }
                else if (!snapshotAwaiting && gapSinceMs == 0)
                {
                    // First arrival opens a gap window: a commit missing at it may
                    // still be refilled by the controller's resends.
                    // Arm a deferred re-check — the commit flow can be quiet, and an
                    // unarmed gap would otherwise sit until the watchdog is disturbed.
                    gapSinceMs = Environment.TickCount64;
                    // Each new gap gets a fresh generation, and CheckCommitGapLaterAsync acts only
                    // if no progress has bumped it since.
                    gapCheckGeneration = ++this.gapCheckGeneration;
                    gapGeneration = gapCheckGeneration;
                    scheduleGapCheck = true;
                }
            }
            else
            {
                ready = TakeReadyCommitsLocked(message);
                // TakeReadyCommitsLocked restamps the gap and bumps the generation when commits
                // remain held, so an earlier check retires and a new one is armed with the current
                // generation.
                if (gapSinceMs != 0) { gapGeneration = gapCheckGeneration; scheduleGapCheck = true; }
            }
        }
        if (requestWatchdog) SendSnapshotRequest(force: false);
        if (scheduleGapCheck) CheckCommitGapLaterAsync(gapGeneration, CurrentLifetimeToken()).Forget("WorldSyncSession.CheckCommitGapLater");
        if (ready is { Count: > 0 }) { var applyReady = DispatchUi; if (applyReady != null) applyReady(() => ApplyReadyCommits(ready)); }
    }

    /// <summary>
    /// Builds the in-order list of commits to apply and advances revision as it goes. Held entries
    /// at or below the current revision are discarded first. The chain then starts at the given
    /// commit, or at held revision+1, and keeps taking revision+1 from the held set until one is
    /// missing. The loop's third clause removes the next held revision into current, or sets it to
    /// null, which ends the chain.
    /// </summary>
    private List<WorldSyncMessage> TakeReadyCommitsLocked(WorldSyncMessage? first)
    {
        var ready = new List<WorldSyncMessage>();
        while (heldCommits.Count > 0)
        {
            var firstHeld = heldCommits.Keys.First();
            if (firstHeld > revision) break;
            heldCommits.Remove(firstHeld);
        }
        var current = first ?? (heldCommits.Remove(revision + 1, out var r) ? r : null);
        for (; current != null; heldCommits.Remove(revision + 1, out current))
        {
            revision = current.SessionRevision;
            // A commit already applied (such as this window's own) advances the
            // revision but is not applied again.
            if (!recentOperations.Add(current.OperationId)) continue;
            var op = current.Operation;
            if (op == null) continue;
            // An owner-only operation may be committed only while the room owner is
            // the controller; a stand-in's must not run it on every peer.
            if (controllerUserId != roomOwnerUserId && WorldSyncProtocol.IsOwnerOnlyKind(op.Kind))
            {
                AppLog.Warn("WorldSync", $"ignored owner-only {op.Kind} committed by stand-in controller {controllerUserId}");
                continue;
            }
            ApplyPolicyLocked(op);
            BlockTransformPreviewsLocked(op);
            // The policy and preview block are updated for each accepted commit even when
            // ShouldApplyCommitLocked drops it from the apply list.
            if (ShouldApplyCommitLocked(current)) ready.Add(current);
        }
        // Leftover held commits mean the gap persists and its timer restarts now. The generation
        // bump retires any gap check already scheduled.
        gapSinceMs = heldCommits.Count == 0 ? 0 : Environment.TickCount64;
        gapCheckGeneration++;
        return ready;
    }

    /// <summary>
    /// Commits of other users' edits always apply. For this window's own proposals, a commit is
    /// skipped only if it is supersedable and a newer own proposal for the same target is still
    /// pending. For example, this window moves object 5 to A (op1) and then to B (op2); op1's
    /// commit is skipped so the object stays at B, and op2's commit applies and clears the mark.
    /// Non-supersedable kinds always apply, in order.
    /// </summary>
    private bool ShouldApplyCommitLocked(WorldSyncMessage commit)
    {
        if (!ownProposals.Remove(commit.OperationId, out var proposed)) return true;
        if (!ownLatestProposalByTarget.TryGetValue(proposed.Target, out var latest)) return true;
        if (latest == commit.OperationId)
        {
            ownLatestProposalByTarget.Remove(proposed.Target);
            return true;
        }
        return !IsSupersedable(proposed.Kind);
    }

    /// <summary>
    /// Applies commits in revision order as committed (true). A failing apply is logged and
    /// skipped; the revision has already advanced past it, so recovery relies on a later snapshot.
    /// </summary>
    private void ApplyReadyCommits(List<WorldSyncMessage> ready)
    {
        foreach (var item in ready)
        {
            try { ApplyOperation?.Invoke(item.Operation!, true); }
            catch (Exception error) { AppLog.Warn("WorldSync", $"commit apply failed ({item.Operation?.Kind})", error); }
        }
    }

    /// <summary>
    /// Fires after CommitGapWaitMilliseconds (800 ms by default). A snapshot is requested only if
    /// the generation is unchanged, meaning no commit closed or restamped the gap since it was
    /// armed, the gap is still open and no snapshot is already awaited.
    /// </summary>
    private async Task CheckCommitGapLaterAsync(int generation, CancellationToken cancellationToken)
    {
        try { await Task.Delay(CommitGapWaitMilliseconds, cancellationToken).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }

        bool request;
        lock (sync)
        {
            request = generation == gapCheckGeneration && gapSinceMs != 0 && !snapshotAwaiting;
            if (request)
            {
                AppLog.Warn("WorldSync", $"revision gap after {revision} not filled (held={heldCommits.Count}); requesting snapshot");
            }
        }
        if (request) SendSnapshotRequest(force: false);
    }

    // Kinds whose newer operation on the same target fully supersedes an older one.
    // Obligation kinds (object lifecycle, world items, settings) keep strict ordering.
    private static bool IsSupersedable(WorldSyncOperationKind kind) => kind switch
    {
        WorldSyncOperationKind.BackgroundSet => true, // each send carries the full wallpaper/color state
        WorldSyncOperationKind.ObjectTransform => true, // a later absolute preview/commit supersedes it
        WorldSyncOperationKind.AvatarTransform => true,
        WorldSyncOperationKind.WorldRename => true, // a later committed world name carries the complete value
        WorldSyncOperationKind.ItemTransform => true, // grab/scale state is absolute
        WorldSyncOperationKind.ItemConfigure => true, // current mode/settings state is complete
        _ => false,
    };

    private void RememberOwnProposalLocked(string operationId, WorldSyncOperation operation)
    {
        // Reaching MaxOwnProposals clears both maps wholesale. Commits for forgotten ids then
        // apply normally, and Nacks for them are ignored.
        if (ownProposals.Count is >= MaxOwnProposals)
        {
            ownProposals.Clear();
            ownLatestProposalByTarget.Clear();
        }
        var target = OperationTarget(operation);
        ownProposals[operationId] = (target, operation.Kind);
        // Only supersedable kinds record a latest-per-target id; ShouldApplyCommitLocked treats a
        // target without one as always applying.
        if (IsSupersedable(operation.Kind)) ownLatestProposalByTarget[target] = operationId;
    }

    private void ReceiveSessionClosed(WorldSyncMessage message)
    {
        bool notifyRemote;
        lock (sync)
        {
            // Only the controller of the current session and epoch can close it. Control of this
            // window's view returns to the room owner. The host clears its live world only when
            // the window is open.
            if (!IsCurrentControllerMessageLocked(message)) return;
            sessionId = ""; worldId = ""; controllerUserId = roomOwnerUserId; revision = 0;
            recentOperations.Clear();
            recentSnapshots.Clear();
            fragments.Clear();
            ClearFragmentedResendsLocked();
            ClearPreviewStateLocked();
            ResetParticipationLocked();
            notifyRemote = windowOpen;
        }
        if (notifyRemote) DispatchUi?.Invoke(() => RemoteSessionClosed?.Invoke());
        NotifyControllerChanged();
    }

    /// <summary>
    /// ルームの現メンバー一覧を反映する。クラッシュした操作権者の検知に使い、
    /// 終了を通知できなかった代理権者を入室済みの他メンバーが引き継ぐできる。
    /// </summary>
    public void UpdateRoomMembers(IEnumerable<string> memberIds)
    {
        bool absent, returned, notify;
        string? owner;
        lock (sync)
        {
            var wasOwnerAbsent = IsOwnerAbsentLocked();
            roomMembers.Clear();
            foreach (var id in memberIds) if (!string.IsNullOrWhiteSpace(id)) roomMembers.Add(id);
            if (!string.IsNullOrEmpty(localUserId)) roomMembers.Add(localUserId);
            roomMembersKnown = true;
            owner = roomOwnerUserId;
            var ownerPresent = !string.IsNullOrEmpty(owner) && roomMembers.Contains(owner);
            returned = ownerPresent && !ownerWasPresent
                && !string.IsNullOrEmpty(sessionId) && localUserId == controllerUserId && localUserId != owner;
            ownerWasPresent = ownerPresent;
            absent = IsControllerAbsentLocked();
            notify = wasOwnerAbsent != IsOwnerAbsentLocked();
        }
        if (absent) OnControllerGone();
        if (returned)
        {
            AppLog.Info("WorldSync", "room owner " + owner + " is back; announcing the live session for reclaim");
            SendSessionAnnounce(owner);
        }
        if (notify) NotifyControllerChanged();
    }

    /// <summary>
    /// 入室時に現在の状態をスナップショットで受け取る。ルーム情報より操作権の
    /// ハンドオフが先に届いた場合に取りこぼしを防ぐ。
    /// </summary>
    public void RequestAdoptionSnapshot()
    {
        // Does nothing unless this window is mid-adoption and not yet controller. Setting
        // adoptAwaitingSnapshot is what makes ReceiveSnapshotEnd preserve owner-only parts and
        // send ControllerReclaim after applying the snapshot.
        lock (sync)
        {
            if (!adopting || string.IsNullOrEmpty(sessionId) || localUserId == controllerUserId) return;
            adoptAwaitingSnapshot = true;
        }
        SendSnapshotRequest(force: true);
    }

    /// <summary>Requests a fresh snapshot of the live session from the current controller.</summary>
    public void RequestFreshSnapshot()
    {
        // The force flag resets the retry budget and bypasses the watchdog throttle in
        // SendSnapshotRequest.
        lock (sync)
        {
            if (string.IsNullOrEmpty(sessionId) || localUserId == controllerUserId) return;
        }
        SendSnapshotRequest(force: true);
    }

    private void OnControllerGone()
    {
        WorldSyncMessage? received;
        lock (sync) { received = pendingStandInHandoff; pendingStandInHandoff = null; }
        if (received != null)
        {
            // A deferred stand-in handoff arrived before this member noticed the
            // departure; apply it first.
            ReceiveControllerHandoff(received);
        }
        StartStandInElection();
    }

    /// <summary>
    /// Ranks surviving candidates by ordinal id. Rank 0 takes over at once; rank k waits k ×
    /// StandInRankDelayMilliseconds. For example, with candidates [b, d, f] and local d, d waits
    /// 3000 ms; if b's handoff lands first, electionGeneration moves and d's delayed takeover
    /// aborts. A window needs an open world and a received snapshot (hasLiveState) to take part.
    /// </summary>
    private void StartStandInElection()
    {
        int generation;
        int rank;
        lock (sync)
        {
            if (!IsControllerAbsentLocked() || !windowOpen || !hasLiveState) return;
            rank = StandInCandidatesLocked().IndexOf(localUserId);
            if (rank < 0) return; // not a candidate; another member's handoff settles the controller
            generation = ++electionGeneration;
        }
        if (rank == 0)
        {
            TakeOverAsStandIn(generation);
        }
        else
        {
            // The captured generation lets any intervening handoff, reclaim or session reset
            // cancel this takeover without touching the task.
            TakeOverLaterAsync(generation, rank * StandInRankDelayMilliseconds, CurrentLifetimeToken()).Forget("WorldSyncSession.TakeOverLater");
        }
    }

    private async Task TakeOverLaterAsync(int generation, int delayMilliseconds, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(Math.Max(1, delayMilliseconds), cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        TakeOverAsStandIn(generation);
    }

    /// <summary>
    /// Re-checks generation, absence, the open window and live state, because any of them may have
    /// changed during the rank delay. Raising the epoch makes this handoff outrank the departed
    /// controller's messages at every peer. The revision is kept, so the handoff carries this
    /// window's revision and the other members resync from it by snapshot.
    /// </summary>
    private void TakeOverAsStandIn(int generation)
    {
        WorldSyncMessage handoff;
        string departed;
        lock (sync)
        {
            if (generation != electionGeneration || !IsControllerAbsentLocked() ||
                !windowOpen || !hasLiveState) return;
            departed = controllerUserId;
            // Recording the departed controller excludes it from candidacy and keeps
            // IsControllerAbsentLocked true until a ParticipantHello from it clears the record.
            departedControllerUserId = departed; // remembered: if it rejoins, it is trusted again
            controllerUserId = localUserId;
            sessionEpoch++;
            electionGeneration++;
            pendingStandInHandoff = null;
            ClearCommitOrderingLocked();
            handoff = CreateMessageLocked(WorldSyncMessageType.ControllerHandoff);
            handoff.ControllerUserId = localUserId;
            handoff.WorldId = worldId;
            handoff.Participants = ParticipantsArrayLocked();
        }
        AppLog.Info("WorldSync", $"controller {departed} is gone; taking over as stand-in (epoch {handoff.SessionEpoch}, revision {handoff.SessionRevision})");
        // Announce the new controller to the whole party under the bumped epoch.
        Send(handoff, reliable: true);
        NotifyControllerChanged();
    }

    private void ReceiveControllerHandoff(WorldSyncMessage message)
    {
        bool member = false;
        bool announce = false;
        bool reclaim = false;
        string previous;
        lock (sync)
        {
            if (string.IsNullOrEmpty(sessionId) || message.SessionId != sessionId) return;
            var claimedController = message.ControllerUserId;
            previous = controllerUserId;
            // A resent copy of a handoff already applied ends here, so nothing is reset twice.
            if (claimedController == controllerUserId && message.SessionEpoch == sessionEpoch) return;
            var higherEpoch = message.SessionEpoch > sessionEpoch;
            var fromCurrentController = message.SenderId == controllerUserId;
            var fromCompetitor = message.SenderId == claimedController &&
                                 claimedController != roomOwnerUserId;
            var losesTieBreak = fromCompetitor && message.SessionEpoch == sessionEpoch &&
                                controllerUserId != roomOwnerUserId &&
                                string.CompareOrdinal(claimedController, controllerUserId) < 0;
            if (!((fromCurrentController && higherEpoch) || losesTieBreak ||
                  (fromCompetitor && higherEpoch && !IsOwnerPresentAsControllerLocked())))
            {
                // A stand-in takeover seen while the owner still controls is deferred
                // until this member sees the controller leave.
                if (fromCompetitor && higherEpoch) pendingStandInHandoff = message;
                return;
            }
            // A takeover from someone other than the current controller means the old controller
            // is gone. A controller that regains control is no longer treated as departed.
            if (!fromCurrentController && !losesTieBreak) departedControllerUserId = controllerUserId;
            if (departedControllerUserId == claimedController) departedControllerUserId = ""; // a new controller is live now
            controllerUserId = claimedController;
            sessionEpoch = message.SessionEpoch;
            electionGeneration++;
            pendingStandInHandoff = null;
            MergeParticipantsLocked(message.Participants);
            ClearCommitOrderingLocked();
            // The new controller keeps the higher of the two revisions so its next commit does not
            // reuse a number members have seen. A room owner taking control back finishes adoption
            // and tells the host through ReclaimedAsOwner. Every other member drops to revision 0
            // and resyncs by forced snapshot if its window is open.
            if (claimedController == localUserId)
            {
                revision = Math.Max(revision, message.SessionRevision);
                hasLiveState = true;
                reclaim = localUserId == roomOwnerUserId;
                // This window controls the session now; any adoption is over.
                adopting = false; adoptAwaitingSnapshot = false;
                announce = true;
            }
            else
            {
                revision = 0;
                member = windowOpen;
            }
        }
        AppLog.Info("WorldSync", $"controller handed off {previous} -> {message.ControllerUserId} (epoch {message.SessionEpoch}, revision {message.SessionRevision})");
        // The new controller announces itself; other members resync from it.
        if (announce) SendSessionAnnounce();
        if (member) SendSnapshotRequest(force: true);
        NotifyControllerChanged();
        if (reclaim)
        {
            var reclaimed = ReclaimedAsOwner;
            if (reclaimed != null) DispatchUi?.Invoke(reclaimed);
        }
    }

    private void SendControllerReclaim()
    {
        // Called once the adopted snapshot is applied, so the stand-in hands the
        // controller back only after the live state is in place here.
        WorldSyncMessage message;
        string stand;
        lock (sync)
        {
            if (!adopting || string.IsNullOrEmpty(sessionId) ||
                localUserId != roomOwnerUserId || localUserId == controllerUserId) return;
            message = CreateMessageLocked(WorldSyncMessageType.ControllerReclaim);
            stand = controllerUserId;
        }
        AppLog.Info("WorldSync", $"applied the live state; asking stand-in {stand} to hand the controller back");
        Send(message, stand, reliable: true);
    }

    private void ReceiveControllerReclaim(WorldSyncMessage message)
    {
        WorldSyncMessage handoff;
        lock (sync)
        {
            if (string.IsNullOrEmpty(sessionId) || message.SessionId != sessionId ||
                localUserId != controllerUserId || localUserId == roomOwnerUserId ||
                message.SenderId != roomOwnerUserId) return;
            controllerUserId = roomOwnerUserId;
            if (departedControllerUserId == roomOwnerUserId) departedControllerUserId = ""; // room-owner (re)arrived properly
            sessionEpoch++;
            electionGeneration++;
            ClearCommitOrderingLocked();
            handoff = CreateMessageLocked(WorldSyncMessageType.ControllerHandoff);
            handoff.ControllerUserId = roomOwnerUserId;
            handoff.WorldId = worldId;
            handoff.Participants = ParticipantsArrayLocked();
        }
        AppLog.Info("WorldSync", $"handing the controller back to room owner {message.SenderId} (epoch {handoff.SessionEpoch}, revision {handoff.SessionRevision})");
        Send(handoff, reliable: true);
        NotifyControllerChanged();
    }

    /// <summary>
    /// Adds the sender to participants for the current session. A departed controller that says
    /// hello is trusted again. A controller that learns of a new participant re-announces so every
    /// member gets the updated roster.
    /// </summary>
    private void ReceiveParticipantHello(WorldSyncMessage message)
    {
        bool announce;
        lock (sync)
        {
            if (string.IsNullOrEmpty(sessionId) || message.SessionId != sessionId) return;
            var added = participants.Add(message.SenderId);
            if (departedControllerUserId == message.SenderId) departedControllerUserId = ""; // it survived; trust it again
            announce = added && localUserId == controllerUserId;
        }
        if (announce) SendSessionAnnounce();
    }

    /// <summary>
    /// Removes the sender from the roster. A Bye from the remote controller marks it departed and
    /// starts the election immediately, without waiting for a roster update.
    /// </summary>
    private void ReceiveParticipantBye(WorldSyncMessage message)
    {
        bool announce, current;
        lock (sync)
        {
            if (string.IsNullOrEmpty(sessionId) || message.SessionId != sessionId) return;
            var removed = participants.Remove(message.SenderId);
            current = message.SenderId == controllerUserId && message.SenderId != localUserId;
            if (current) departedControllerUserId = message.SenderId; // clean departure of the controller
            announce = removed && localUserId == controllerUserId;
        }
        if (announce) SendSessionAnnounce();
        if (current)
        {
            OnControllerGone();
            NotifyControllerChanged();
        }
    }

    /// <summary>
    /// True when a session exists and its remote controller is either recorded as departed or
    /// missing from a known room roster. Before UpdateRoomMembers has ever run, only a departure
    /// record can make the controller absent.
    /// </summary>
    private bool IsControllerAbsentLocked()
    {
        return !string.IsNullOrEmpty(sessionId) && !string.IsNullOrEmpty(controllerUserId) &&
               controllerUserId != localUserId &&
               (controllerUserId == departedControllerUserId ||
                (roomMembersKnown && !roomMembers.Contains(controllerUserId)));
    }

    private bool IsOwnerAbsentLocked()
    {
        // Any controller other than the room owner counts as owner absence, as does a departed or
        // missing owner. An empty room owner never counts.
        return !string.IsNullOrEmpty(sessionId) && !string.IsNullOrEmpty(roomOwnerUserId) && (
            controllerUserId != roomOwnerUserId ||
            controllerUserId == departedControllerUserId ||
            (roomMembersKnown && !roomMembers.Contains(roomOwnerUserId)));
    }

    private bool IsOwnerPresentAsControllerLocked()
    {
        return controllerUserId == roomOwnerUserId &&
               controllerUserId != departedControllerUserId &&
               (!roomMembersKnown || roomMembers.Contains(roomOwnerUserId));
    }

    /// <summary>Deterministic identity order of the surviving stand-in candidates.</summary>
    private List<string> StandInCandidatesLocked()
    {
        // Excludes the room owner, the current and departed controllers, and anyone missing from a
        // known roster.
        return participants
            .Where(id => id != roomOwnerUserId && id != controllerUserId && id != departedControllerUserId &&
                         (!roomMembersKnown || roomMembers.Contains(id)))
            .OrderBy(id => id, StringComparer.Ordinal)
            .ToList();
    }

    private string[] ParticipantsArrayLocked()
    {
        // The roster sent on the wire is clamped to 64 ids; stored state keeps
        // every participant.
        return participants.OrderBy(id => id, StringComparer.Ordinal).Take(64).ToArray();
    }

    /// <summary>
    /// The stored roster grows from merges only up to 64 ids; ParticipantHello can still add more.
    /// Blank ids are skipped.
    /// </summary>
    private void MergeParticipantsLocked(string[]? ids)
    {
        if (ids == null) return;
        foreach (var id in ids)
            if (!string.IsNullOrWhiteSpace(id) && participants.Count < 64) participants.Add(id);
    }

    /// <summary>
    /// Clears everything tied to membership of one session. Bumping electionGeneration retires any
    /// takeover scheduled for the old session.
    /// </summary>
    private void ResetParticipationLocked()
    {
        participants.Clear();
        hasLiveState = false;
        localHelloSent = false;
        departedControllerUserId = "";
        pendingStandInHandoff = null;
        electionGeneration++; // a scheduled takeover of the old session must not fire
    }

    /// <summary>
    /// ControllerChanged is raised only through DispatchUi, so hosts without a dispatcher never see
    /// it.
    /// </summary>
    private void NotifyControllerChanged()
    {
        var changed = ControllerChanged;
        if (changed != null) DispatchUi?.Invoke(changed);
    }

    private void ReceiveSessionDiscoveryRequest(WorldSyncMessage message)
    {
        lock (sync)
        {
            // Only a controller with a session answers, and it answers with a broadcast announce,
            // so every member still looking for the session learns of it too.
            if (localUserId != controllerUserId || string.IsNullOrEmpty(sessionId) ||
                message.SenderId == localUserId) return;
        }
        SendSessionAnnounce();
    }

    /// <summary>
    /// Sent only by an open window that has no session yet but knows both its own id and the room
    /// owner. The fresh OperationId gives each request a distinct envelope.
    /// </summary>
    public void SendSessionDiscoveryRequest()
    {
        WorldSyncMessage message;
        lock (sync)
        {
            if (!windowOpen || !string.IsNullOrEmpty(sessionId) ||
                string.IsNullOrEmpty(localUserId) || string.IsNullOrEmpty(roomOwnerUserId)) return;
            message = CreateMessageLocked(WorldSyncMessageType.SessionDiscoveryRequest);
            message.OperationId = Guid.NewGuid().ToString("N");
        }
        Send(message, reliable: true);
    }

    /// <summary>
    /// Only a controller with a session can announce. A null target broadcasts; UpdateRoomMembers
    /// targets just the returning room owner. The roster sent is the 64-id clamp from
    /// ParticipantsArrayLocked.
    /// </summary>
    private void SendSessionAnnounce(string? targetUserId = null)
    {
        WorldSyncMessage message;
        lock (sync)
        {
            if (localUserId != controllerUserId || string.IsNullOrEmpty(sessionId)) return;
            message = CreateMessageLocked(WorldSyncMessageType.SessionAnnounce);
            message.WorldId = worldId;
            message.ControllerUserId = controllerUserId;
            message.Participants = ParticipantsArrayLocked();
        }
        Send(message, targetUserId, reliable: true);
    }

    /// <summary>
    /// Asks the controller for a full snapshot and arms the watchdog. A non-forced request is
    /// suppressed while an earlier one is outstanding and younger than SnapshotWatchdogMilliseconds
    /// (6000 ms by default); a forced one always goes out and resets the retry count. Gap tracking
    /// is cleared because the snapshot replaces whatever the gap was missing. Each request carries
    /// a fresh OperationId, so the controller's dedupe never drops it.
    /// </summary>
    private void SendSnapshotRequest(bool force)
    {
        WorldSyncMessage message;
        string target;
        int watchdogGeneration;
        lock (sync)
        {
            if (!windowOpen || string.IsNullOrEmpty(localUserId) || localUserId == controllerUserId) return;
            var now = Environment.TickCount64;
            if (!force && snapshotAwaiting && now - snapshotRequestedMs < SnapshotWatchdogMilliseconds) return;
            if (force) snapshotRetryCount = 0;
            snapshotAwaiting = true;
            snapshotRequestedMs = now;
            // The new generation retires any watchdog armed by an earlier request.
            watchdogGeneration = ++snapshotRequestGeneration;
            gapSinceMs = 0;
            gapCheckGeneration++;
            message = CreateMessageLocked(WorldSyncMessageType.SnapshotRequest);
            message.OperationId = Guid.NewGuid().ToString("N");
            target = controllerUserId;
        }
        Send(message, target, reliable: true);
        // Watchdog: a lost snapshot must not strand the window; the request is
        // retried until a snapshot arrives or the retries run out.
        WatchSnapshotRequestAsync(watchdogGeneration, SnapshotWatchdogMilliseconds, CurrentLifetimeToken()).Forget("WorldSyncSession.WatchSnapshotRequest");
    }

    /// <summary>
    /// Ignores a retired generation, or a snapshot that already arrived. While an assembly is still
    /// inside its time bound, the watchdog re-arms for the remaining time plus 200 ms instead of
    /// retrying. For example, an assembly started 3000 ms ago with a 5000 ms bound re-arms for 2200
    /// ms.
    /// </summary>
    private async Task WatchSnapshotRequestAsync(int generation, int delayMilliseconds, CancellationToken cancellationToken)
    {
        try { await Task.Delay(Math.Max(1, delayMilliseconds), cancellationToken).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }
        int rearm = 0;
        lock (sync)
        {
            if (!snapshotAwaiting || generation != snapshotRequestGeneration) return;
            // A chunk stream still flowing inside the assembly bound is proven
            // progress, not silence: re-request only once that bound lapses.
            if (incomingSnapshot is { } inFlight)
            {
                var elapsed = Environment.TickCount64 - inFlight.StartedMs;
                if (elapsed <= SnapshotAssemblyTimeoutMilliseconds)
                {
                    rearm = (int)(SnapshotAssemblyTimeoutMilliseconds - elapsed) + 200;
                }
                else incomingSnapshot = null; // abandoned; the retry re-requests
            }
        }
        if (rearm > 0) { WatchSnapshotRequestAsync(generation, rearm, cancellationToken).Forget("WorldSyncSession.WatchSnapshotRequest"); return; }
        RetrySnapshotRequest("ワールドの状態が時間内に届きませんでした");
    }

    /// <summary>
    /// Counts failed attempts for one request cycle. Attempts 1 to 5 re-request; the next call
    /// gives up, clears the awaiting state and reports the reason through SyncProblem. Any partial
    /// assembly is dropped first so the new snapshot starts clean.
    /// </summary>
    private void RetrySnapshotRequest(string reason)
    {
        bool giveUp;
        int attempt;
        lock (sync)
        {
            // Never re-request once the window is closed, this window controls, or
            // the session is gone: there is no controller to ask.
            if (!windowOpen || localUserId == controllerUserId || string.IsNullOrEmpty(sessionId)) return;
            incomingSnapshot = null;
            giveUp = snapshotRetryCount >= MaxSnapshotRetries;
            // Bounded: after the cap the problem is reported instead of
            // re-requesting forever.
            attempt = ++snapshotRetryCount;
            // Setting the request time far in the past lets the non-forced SendSnapshotRequest
            // below pass its watchdog throttle.
            if (giveUp) { snapshotAwaiting = false; snapshotRequestGeneration++; snapshotRetryCount = 0; }
            else snapshotRequestedMs = long.MinValue / 2; // already past the watchdog
        }
        if (giveUp)
        {
            AppLog.Warn("WorldSync", "snapshot retry gave up: " + reason);
            var report = SyncProblem;
            if (report != null) DispatchUi?.Invoke(() => report(reason + "。ワールドの表示がオーナーと食い違っている可能性があります\nワールドを開き直すと取り直せます"));
            return;
        }
        AppLog.Warn("WorldSync", $"snapshot retry {attempt}/{MaxSnapshotRetries}: {reason}");
        SendSnapshotRequest(force: false);
    }

    /// <summary>
    /// Reset swaps the lifetime source, so delays and resends started before a Reset are cancelled
    /// by it.
    /// </summary>
    private CancellationToken CurrentLifetimeToken() { lock (sync) return lifetime.Token; }

    /// <summary>
    /// Clears every piece of state that depends on who controls and at which epoch: held commits,
    /// gap and snapshot watchdogs, own proposal tracking and per-target snapshot throttling.
    /// Handoffs and reclaims call it so ordering from the previous controller cannot leak into the
    /// new one.
    /// </summary>
    private void ClearCommitOrderingLocked()
    {
        heldCommits.Clear();
        gapSinceMs = 0;
        gapCheckGeneration++;
        snapshotAwaiting = false;
        snapshotRequestGeneration++;
        snapshotRetryCount = 0;
        ownProposals.Clear();
        ownLatestProposalByTarget.Clear();
        lastSnapshotSentMs.Clear();
        snapshotSendQueued.Clear();
    }

    /// <summary>
    /// Captures the world on the UI thread and trims it to the target's item-kind level. It is then
    /// serialized, hashed and streamed as Begin, fixed-size chunks and End, all reliable with
    /// resends. A world that fails to serialize is reported through SendFailed instead of throwing.
    /// For example, 2000 encoded bytes become 3 chunks of 760, 760 and 480 bytes.
    /// </summary>
    private void SendSnapshot(string targetUserId)
    {
        var snapshot = CaptureSnapshot?.Invoke();
        if (snapshot == null) return;
        byte peerLevel; lock (sync) peerLevel = PeerKindLevelLocked(targetUserId);
        snapshot = WorldSyncProtocol.ForKindLevel(snapshot, peerLevel);

        byte[] encoded;
        try { encoded = WorldSyncProtocol.SerializeSnapshot(snapshot); }
        catch (Exception error)
        {
            // A world too large to serialize is reported instead of thrown.
            AppLog.Warn("WorldSync", "snapshot serialize failed for " + targetUserId, error);
            var report = SendFailed;
            if (report != null) DispatchUi?.Invoke(() => report(WorldSyncMessageType.SnapshotBegin, "ワールドが大きすぎて、入室したメンバーへ送れませんでした (" + error.Message + ")"));
            return;
        }
        // A fresh id per snapshot lets the receiver tell this stream from an earlier one and
        // deduplicate resent copies of it.
        var id = Guid.NewGuid().ToString("N");
        var hash = WorldSyncProtocol.Hash(encoded);
        var count = (encoded.Length + 760 - 1) / 760;
        WorldSyncMessage begin, end; lock (sync) begin = CreateMessageLocked(WorldSyncMessageType.SnapshotBegin);
        begin.OperationId = id; begin.ChunkCount = count; begin.TotalBytes = encoded.Length; begin.Sha256 = hash;
        Send(begin, targetUserId, reliable: true);
        for (var i = 0; i < count; i++)
        {
            var offset = i * 760;
            var length = Math.Min(760, encoded.Length - offset);
            var payload = new byte[length]; Array.Copy(encoded, offset, payload, 0, length);
            WorldSyncMessage chunk; lock (sync) chunk = CreateMessageLocked(WorldSyncMessageType.SnapshotChunk);
            chunk.OperationId = id; chunk.ChunkIndex = i; chunk.ChunkCount = count; chunk.TotalBytes = encoded.Length; chunk.Payload = payload;
            Send(chunk, targetUserId, reliable: true);
        }
        lock (sync) end = CreateMessageLocked(WorldSyncMessageType.SnapshotEnd);
        end.OperationId = id; end.ChunkCount = count; end.TotalBytes = encoded.Length; end.Sha256 = hash;
        Send(end, targetUserId, reliable: true);
    }

    /// <summary>
    /// Stamps the current session, epoch, revision and local sender, plus a sequence number shared
    /// by every message type. It must run under sync because it increments sequence. Messages built
    /// before session fields are cleared therefore still carry the old session identity.
    /// </summary>
    private WorldSyncMessage CreateMessageLocked(WorldSyncMessageType type) => new()
    {
        MessageType = type,
        SessionId = sessionId,
        SessionEpoch = sessionEpoch,
        SenderId = localUserId,
        Sequence = ++sequence,
        SessionRevision = revision,
        ItemKindLevel = WorldItemRules.KnownKindLevel,
        CanvasLevel = 1
    };

    /// <summary>
    /// Room members whose latest messages report no canvas support
    /// (WorldSyncMessage.CanvasLevel below 1).
    /// </summary>
    public string[] PeersWithoutCanvasSupport()
    {
        // Levels are kept for every sender seen (up to the 256-peer cap), but only current room
        // members are returned once the roster is known.
        lock (sync)
        {
            var missing = new List<string>();
            foreach (var (id, level) in peerCanvasLevels)
                if (level < 1 && (!roomMembersKnown || roomMembers.Contains(id))) missing.Add(id);
            return missing.ToArray();
        }
    }

    /// <summary>
    /// A peer never heard from reads as the default level 0 before EffectiveKindLevel maps it.
    /// </summary>
    private byte PeerKindLevelLocked(string userId)
        => WorldItemRules.EffectiveKindLevel(peerItemKindLevels.GetValueOrDefault(userId));

    /// <summary>
    /// Broadcasts the full commit first. When the operation needs an item-kind level above 26, each
    /// known room member below that level also gets a targeted placeholder with the same revision
    /// and OperationId. Whichever copy such a peer processes first advances its revision, and the
    /// other is dropped as a duplicate.
    /// </summary>
    private void SendCommit(WorldSyncMessage commit)
    {
        Send(commit, reliable: true);
        var needed = WorldSyncProtocol.RequiredKindLevel(commit.Operation);
        if (needed <= 26) return;
        // Peers below the needed item-kind level get a placeholder commit so their
        // revision still advances.
        var older = new List<(string User, WorldSyncMessage Packet)>();
        lock (sync)
        {
            foreach (var peer in peerItemKindLevels.Keys)
            {
                if (peer != localUserId && PeerKindLevelLocked(peer) < needed &&
                    (!roomMembersKnown || roomMembers.Contains(peer)))
                {
                    var downgraded = CreateMessageLocked(WorldSyncMessageType.CommitOperation);
                    downgraded.SessionRevision = commit.SessionRevision;
                    downgraded.OperationId = commit.OperationId;
                    downgraded.Operation = WorldSyncProtocol.LegacyPlaceholder(commit.Operation);
                    older.Add((peer, downgraded));
                }
            }
        }
        foreach (var (peer, packet) in older) Send(packet, peer, reliable: true);
    }

    /// <summary>
    /// Any window can leave the session this way, but only the controller tells peers it closed.
    /// The SessionClosed message is built before the fields are cleared so it carries the old
    /// session and epoch. The host clears its live world only if the window is open.
    /// </summary>
    public void CloseSession()
    {
        WorldSyncMessage? closed = null;
        var closeSelf = false;
        lock (sync)
        {
            if (localUserId == controllerUserId && !string.IsNullOrEmpty(sessionId))
            {
                closed = CreateMessageLocked(WorldSyncMessageType.SessionClosed);
                closed.WorldId = worldId;
            }
            sessionId = ""; worldId = ""; controllerUserId = roomOwnerUserId;
            revision = 0; recentOperations.Clear(); recentSnapshots.Clear(); fragments.Clear(); ClearFragmentedResendsLocked(); ClearPreviewStateLocked(); incomingSnapshot = null;
            ResetParticipationLocked();
            adopting = false; adoptAwaitingSnapshot = false;
            closeSelf = windowOpen;
        }
        if (closed != null) Send(closed, reliable: true);
        if (closeSelf) DispatchUi?.Invoke(() => ClearLiveWorld?.Invoke());
        NotifyControllerChanged();
    }

    /// <summary>
    /// A packet that fits is sent once, and if reliable it is resent on the fixed schedule in
    /// ResendAsync, cancelled only by Reset. A message too large for one packet is dropped when
    /// unreliable; when reliable it is split into fragments, and each fragment's resend chain runs
    /// under a per-key token so a newer send to the same key cancels it. A split that throws is
    /// reported through SendFailed.
    /// </summary>
    private void Send(WorldSyncMessage message, string? targetUserId = null, bool reliable = false)
    {
        if (WorldSyncProtocol.TryEncode(message, out var packet))
        {
            SendPacket?.Invoke(packet, targetUserId);
            if (reliable) ResendAsync(packet, targetUserId, lifetime.Token).Forget("WorldSyncSession.Resend");
            return;
        }
        // Reliable messages may be too large for one application packet. Fragment
        // them instead of silently dropping snapshot/operation state.
        if (!reliable) return;
        byte[][] fragmentsToSend;
        CancellationToken fragmentResendLife;
        try { fragmentsToSend = WorldSyncProtocol.Fragment(message); }
        catch (Exception error) { ReportSendFailure(message, error.Message); return; }
        fragmentResendLife = BeginFragmentedResend(message);
        foreach (var fragment in fragmentsToSend)
        {
            SendPacket?.Invoke(fragment, targetUserId);
            ResendAsync(fragment, targetUserId, fragmentResendLife).Forget("WorldSyncSession.Resend");
        }
    }

    /// <summary>
    /// Keys carry type, kind, object and target, or type and OperationId when there is no
    /// operation. Two fragmented commits for the same object and target therefore share a key, and
    /// the newer one cancels the older chain. At 32 live chains, the first entry the dictionary
    /// enumerates is cancelled to make room. The displaced source is cancelled and disposed outside
    /// the lock.
    /// </summary>
    private CancellationToken BeginFragmentedResend(WorldSyncMessage message)
    {
        // Key by message type, operation kind and target so a newer fragmented send
        // for the same target cancels the older resend chain.
        var operation = message.Operation;
        string key = operation != null
            ? $"{message.MessageType}\n{operation.Kind}\n{operation.ObjectId}\n{operation.TargetUserId}"
            : $"{message.MessageType}\n{message.OperationId}";
        var lifetimeKey = lifetime;
        var replacement = CancellationTokenSource.CreateLinkedTokenSource(lifetimeKey.Token);
        CancellationTokenSource? displaced;
        lock (sync)
        {
            fragmentedResends.Remove(key, out displaced);
            if (fragmentedResends.Count >= 32) DropOldestFragmentedResendLocked();
            fragmentedResends[key] = replacement;
        }
        try { displaced?.Cancel(); } catch (ObjectDisposedException) { }
        displaced?.Dispose();
        return replacement.Token;
    }

    private void DropOldestFragmentedResendLocked()
    {
        var oldest = fragmentedResends.Keys.FirstOrDefault();
        if (oldest == null || !fragmentedResends.Remove(oldest, out var cancellation)) return;
        try { cancellation.Cancel(); } catch (ObjectDisposedException) { }
        cancellation.Dispose();
    }

    private void ClearFragmentedResendsLocked()
    {
        foreach (var cancellation in fragmentedResends.Values)
        {
            try { cancellation.Cancel(); } catch (ObjectDisposedException) { }
            cancellation.Dispose();
        }
        fragmentedResends.Clear();
    }

    private void ReportSendFailure(WorldSyncMessage message, string reason)
    {
        var dispatch = SendFailed;
        if (dispatch == null) return;
        DispatchUi?.Invoke(() => dispatch(message.MessageType, reason));
    }

    /// <summary>
    /// Resends a packet at 120, 300, 700 and 1500 ms after the first send, waiting the differences
    /// (120, 180, 400, 800 ms). That gives four extra copies unless cancellation stops the chain.
    /// Cloning gives each send its own array, so a transport that modifies or keeps the buffer
    /// cannot affect later copies.
    /// </summary>
    private async Task ResendAsync(byte[] packet, string? targetUserId, CancellationToken cancellationToken)
    {
        var elapsed = 0;
        foreach (var at in new[] { 120, 300, 700, 1500 })
        {
            try { await Task.Delay(at - elapsed, cancellationToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            elapsed = at;
            SendPacket?.Invoke((byte[])packet.Clone(), targetUserId);
        }
    }

    /// <summary>
    /// The epoch must match exactly, so messages stamped before a handoff or reclaim are rejected
    /// even within the same session id.
    /// </summary>
    private bool IsCurrentSessionLocked(WorldSyncMessage message)
        => !string.IsNullOrEmpty(sessionId) && message.SessionId == sessionId &&
           message.SessionEpoch == sessionEpoch;

    private bool IsCurrentControllerMessageLocked(WorldSyncMessage message)
        => IsCurrentSessionLocked(message) && message.SenderId == controllerUserId;

    /// <summary>
    /// Avatar kinds defer to WorldAvatarEditPolicy with the current move flags. Owner-only kinds
    /// must come from the room owner. Game input and cursor operations must come from the user they
    /// target. The listed runtime item kinds must come from the controller. Everything else is
    /// allowed.
    /// </summary>
    private bool CanEdit(string senderId, WorldSyncOperation operation)
    {
        if (operation.Kind is WorldSyncOperationKind.AvatarTransform or WorldSyncOperationKind.AvatarSkinSet or WorldSyncOperationKind.AvatarActionSet)
            return WorldAvatarEditPolicy.CanMove(senderId, operation.TargetUserId, roomOwnerUserId,
                ownerCanMoveAllAvatars, membersCanMoveAllAvatars);
        if (WorldSyncProtocol.IsOwnerOnlyKind(operation.Kind)) return senderId == roomOwnerUserId;
        return operation.Kind switch
        {
            WorldSyncOperationKind.ItemGameInput or WorldSyncOperationKind.MouseCursor => senderId == operation.TargetUserId,
            WorldSyncOperationKind.ItemRuntime when operation.ItemKind is WorldItemKind.Breakout or WorldItemKind.Pong
                or WorldItemKind.Cheers or WorldItemKind.MvLyrics or WorldItemKind.Browser or WorldItemKind.Roulette
                or WorldItemKind.Buzzer or WorldItemKind.YouTubeLikes or WorldItemKind.YouTubeSubscribers
                or WorldItemKind.YouTubeViewers => senderId == controllerUserId,
            _ => true
        };
    }

    private bool CanPreview(string senderId, WorldSyncOperation operation)
    {
        // Previews pass the edit check; game input previews are limited to their live
        // input actions, browser previews to scroll and click.
        if (!(CanEdit(senderId, operation) &&
              ((operation.Kind != WorldSyncOperationKind.ItemGameInput ||
                operation.ItemKind is WorldItemKind.Breakout ||
                (operation.ItemKind == WorldItemKind.Pong && operation.DisplayName == "move") ||
                (operation.ItemKind == WorldItemKind.Cheers && operation.DisplayName == "move") ||
                (operation.ItemKind == WorldItemKind.MvLyrics &&
                 operation.DisplayName is "cue" or "rec")) ||
               (operation.ItemKind == WorldItemKind.Browser &&
                operation.DisplayName is "scroll" or "click"))))
            return false;
        // For Breakout and Pong runtime operations the controller requirement is checked again at
        // the preview level.
        if (operation.Kind == WorldSyncOperationKind.ItemRuntime)
        {
            if (operation.ItemKind is WorldItemKind.Breakout or WorldItemKind.Pong &&
                senderId != controllerUserId) return false;
        }
        return true;
    }

    /// <summary>
    /// Only SettingsSet changes the avatar-move flags, both for local edits and for commits
    /// replayed in TakeReadyCommitsLocked.
    /// </summary>
    private void ApplyPolicyLocked(WorldSyncOperation operation)
    {
        if (operation.Kind != WorldSyncOperationKind.SettingsSet) return;
        ownerCanMoveAllAvatars = operation.OwnerCanMoveAllAvatars;
        membersCanMoveAllAvatars = operation.MembersCanMoveAllAvatars;
    }

    /// <summary>
    /// Builds the key previews, blocks and proposal supersession share. Transform and cursor kinds
    /// use a readable prefix plus the object or user, for example "object\n7". Other kinds combine
    /// the numeric kind with object and target user, so different kinds on the same object never
    /// collide.
    /// </summary>
    private static string OperationTarget(WorldSyncOperation operation) => operation.Kind switch
    {
        WorldSyncOperationKind.AvatarTransform => "avatar\n" + operation.TargetUserId,
        WorldSyncOperationKind.ObjectTransform => "object\n" + operation.ObjectId,
        WorldSyncOperationKind.ItemTransform => "item\n" + operation.ObjectId,
        WorldSyncOperationKind.MouseCursor => "cursor\n" + operation.TargetUserId,
        _ => ((byte)operation.Kind).ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n" +
             operation.ObjectId + "\n" + operation.TargetUserId
    };



    private static bool IsTransformOperation(WorldSyncOperation operation)
        => operation.Kind is WorldSyncOperationKind.ObjectTransform or WorldSyncOperationKind.AvatarTransform or WorldSyncOperationKind.ItemTransform;

    /// <summary>
    /// Starts the grace period for a committed transform and drops any queued preview frames for
    /// the same target, so a drain already queued cannot apply a stale frame after the commit.
    /// </summary>
    private void BlockTransformPreviewsLocked(WorldSyncOperation operation)
    {
        if (!IsTransformOperation(operation)) return;
        var target = OperationTarget(operation);
        blockedTransformPreviewsUntil[target] = Environment.TickCount64 + TransformPreviewCommitGraceMilliseconds;
        foreach (var key in pendingPreviews
            .Where(pair => OperationTarget(pair.Value) == target)
            .Select(pair => pair.Key)
            .ToArray()) pendingPreviews.Remove(key);
    }

    /// <summary>
    /// Also clears scene-switch dedupe and ready tracking and the commit ordering, which makes it
    /// the common teardown for every session change.
    /// </summary>
    private void ClearPreviewStateLocked()
    {
        latestPreviewSequence.Clear(); pendingPreviews.Clear();
        blockedTransformPreviewsUntil.Clear(); previewDispatchQueued = false;
        recentSceneSwitchPrepares.Clear(); recentSceneSwitchCommits.Clear(); sceneSwitchReady.Clear();
        ClearCommitOrderingLocked();
    }

    /// <summary>
    /// Returns the session to its unconfigured state. Swapping in a new lifetime source cancels
    /// every delay, watchdog, election and resend started before the reset, including fragment
    /// chains linked to it. Policy flags return to owner-can-move and members-cannot. The old
    /// source is cancelled and disposed outside the lock.
    /// </summary>
    public void Reset()
    {
        CancellationTokenSource previous;
        lock (sync)
        {
            previous = lifetime; lifetime = new();
            incomingSnapshot = null;
            localUserId = controllerUserId = worldId = sessionId = "";
            roomOwnerUserId = "";
            sessionEpoch = revision = 0; sequence = 0; windowOpen = false; ownerCanMoveAllAvatars = true;
            membersCanMoveAllAvatars = false;
            recentOperations.Clear();
            recentSnapshots.Clear();
            fragments.Clear();
            ClearFragmentedResendsLocked();
            recentActivations.Clear();
            recentOpenWindowRequests.Clear();
            ClearPreviewStateLocked();
            ResetParticipationLocked();
            adopting = false; adoptAwaitingSnapshot = false;
            roomMembers.Clear(); roomMembersKnown = false; ownerWasPresent = false;
            SendPacket = null;
        }
        previous.Cancel(); previous.Dispose();
    }

    private readonly object sync = new();
    /// <summary>
    /// Its Add returning false on a repeated id is the dedupe test. Commits and proposals share
    /// this set, so a proposal's id later arriving as a commit is recognised.
    /// </summary>
    private readonly WorldSyncRecentOperations recentOperations = new(256);
    /// <summary>
    /// Shared by outgoing request ids on the controller and incoming snapshot ids on members; each
    /// side checks only its own kind of id.
    /// </summary>
    private readonly WorldSyncRecentOperations recentSnapshots = new(64);
    private readonly WorldSyncRecentOperations recentActivations = new(64);
    private readonly WorldSyncRecentOperations recentSceneSwitchPrepares = new(64), recentSceneSwitchCommits = new(64);
    private readonly WorldSyncRecentOperations recentOpenWindowRequests = new(64);
    private readonly WorldSyncFragmentAssembler fragments = new();
    // One cancellation source per (kind, target) key so a newer operation
    // supersedes its predecessor's resend chain.
    private readonly Dictionary<string, CancellationTokenSource> fragmentedResends = new(StringComparer.Ordinal);
    private CancellationTokenSource lifetime = new();
    /// <summary>
    /// RequestId to the set of members that acknowledged the prepare. Created by
    /// BroadcastSceneSwitchPrepare and removed by BroadcastSceneSwitchCommit.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> sceneSwitchReady = new(StringComparer.Ordinal);
    private string localUserId = "", roomOwnerUserId = "", controllerUserId = "", worldId = "", sessionId = "";
    private bool ownerCanMoveAllAvatars = true;
    /// <summary>
    /// Latest preview sequence per "sender\ntarget" key; frames at or below it are discarded.
    /// </summary>
    private readonly Dictionary<string, uint> latestPreviewSequence = new(StringComparer.Ordinal);
    private readonly Dictionary<string, WorldSyncOperation> pendingPreviews = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> blockedTransformPreviewsUntil = new(StringComparer.Ordinal);
    /// <summary>
    /// Sorted by revision, so Keys.First() is always the lowest held revision for both trimming and
    /// chaining.
    /// </summary>
    private readonly SortedDictionary<long, WorldSyncMessage> heldCommits = new();
    // Keyed by envelope OperationId; the (target, kind) value lets the latest of this
    // window's own edits to a target win over older ones.
    private readonly Dictionary<string, (string Target, WorldSyncOperationKind Kind)> ownProposals = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> ownLatestProposalByTarget = new(StringComparer.Ordinal);
    private readonly HashSet<string> participants = new(StringComparer.Ordinal);
    private readonly HashSet<string> roomMembers = new(StringComparer.Ordinal);
    /// <summary>
    /// Last reported item-kind level per remote sender, read by SendSnapshot and SendCommit to
    /// downgrade content for older peers.
    /// </summary>
    private readonly Dictionary<string, byte> peerItemKindLevels = new(StringComparer.Ordinal);
    private readonly Dictionary<string, byte> peerCanvasLevels = new(StringComparer.Ordinal);
    /// <summary>
    /// The controller recorded as gone, whether by Bye, takeover or handoff. It stays excluded from
    /// candidacy and counts as absent until its ParticipantHello or a reclaim clears it.
    /// </summary>
    private string departedControllerUserId = "";
    // Delay per candidate rank before a member takes over as stand-in.
    public int StandInRankDelayMilliseconds { get; init; } = 3000;
    private readonly Dictionary<string, long> lastSnapshotSentMs = new(StringComparer.Ordinal);
    private readonly HashSet<string> snapshotSendQueued = new(StringComparer.Ordinal); // per-target, see ReceiveSnapshotRequest
    /// <summary>
    /// How long a revision gap may stay open before CheckCommitGapLaterAsync asks for a snapshot.
    /// </summary>
    public int CommitGapWaitMilliseconds { get; init; } = 800;
    /// <summary>
    /// How long a snapshot request may go unanswered before the watchdog retries.
    /// </summary>
    public int SnapshotWatchdogMilliseconds { get; init; } = 6000;
    public int SnapshotMinIntervalMilliseconds { get; init; } = 1000;
    private bool previewDispatchQueued;
    /// <summary>
    /// The single snapshot being assembled; a Begin with a new id replaces it.
    /// </summary>
    private SnapshotAssembly? incomingSnapshot;
    public int SnapshotAssemblyTimeoutMilliseconds { get; init; } = 5000;
    /// <summary>
    /// Chunk slots indexed by ChunkIndex. A null slot means that chunk has not arrived yet.
    /// </summary>
    private sealed class SnapshotAssembly
    {
        public required string OperationId; public required int ChunkCount, TotalBytes; public required byte[] Hash; public required byte[][] Chunks;
        public long StartedMs;
        public byte SenderKindLevel;
    }
    /// <summary>
    /// sessionEpoch rises with every activation, takeover and reclaim; revision counts commits
    /// within one epoch.
    /// </summary>
    private long sessionEpoch, revision;
    private uint sequence;
    private bool windowOpen, membersCanMoveAllAvatars;
    internal const int MaxHeldCommits = 256;
    private long gapSinceMs;
    private int gapCheckGeneration;
    private bool snapshotAwaiting;
    private long snapshotRequestedMs;
    private int snapshotRequestGeneration;
    private int snapshotRetryCount;
    internal const int MaxSnapshotRetries = 5;
    private const int MaxOwnProposals = 512;
    /// <summary>
    /// roomMembersKnown stays false until the first UpdateRoomMembers. Until then the roster checks
    /// treat everyone as present. ownerWasPresent lets UpdateRoomMembers detect the owner's return.
    /// </summary>
    private bool roomMembersKnown, ownerWasPresent;
    private bool hasLiveState, localHelloSent;
    private int electionGeneration;
    private WorldSyncMessage? pendingStandInHandoff;
    private bool adopting, adoptAwaitingSnapshot;
}
}
