/*
 * Keeps one shared instance (Instance) that links at most one world window to a WorldSyncSession
 * and to the room's member list. Room-side calls such as member changes, packets, network setup
 * and scene-switch steps go to the sync session; UI-side calls go to the window when one is open.
 * CreateWindow plugs the window's handlers into the sync session, and that window's Closed handler
 * clears them again. The events OpenEmotePicker, OpenRequested and AdoptRequested pass sync and
 * window requests out to the host. OnRoomLeft tears all of this down and resets the sync session.
 */
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace PribeZa;

internal sealed class WorldController
{
    public static WorldController Instance { get; } = new();

    private WorldController()
    {
        // These sync callbacks need no window, so they are set once here. The events are read when
        // each callback runs, so handlers attached later are used, and a null event makes the
        // callback do nothing.
        sync.VerifyActivation = (worldId, ownerId, proof) =>
        {
            var api = SessionManager.Instance.CloudApi;
            return api.VerifyWorldActivationAsync(worldId, ownerId, proof);
        };
        sync.OpenWindowRequested = () => OpenRequested?.Invoke();
        sync.LiveSessionFound = _ => AdoptRequested?.Invoke();
    }

    /// <summary>
    /// Chains every pending save into one task. A null task is ignored. A completed chain is
    /// replaced outright. Otherwise the two are joined: with save A running, adding B gives
    /// WhenAll(A, B), and once both finish, adding C replaces the chain with C.
    /// </summary>
    public void TrackFinalWorldSave(Task task)
    {
        if (task is null) return;
        lock (finalWorldSaveLock)
        {
            finalWorldSave = finalWorldSave.IsCompleted
                ? task
                : Task.WhenAll(finalWorldSave, task);
        }
    }

    /// <summary>
    /// Takes the current chain under the lock and waits outside it, so TrackFinalWorldSave is not
    /// blocked while this waits. A save added after the snapshot is not waited for. A timeout or
    /// fault returns without an exception.
    /// </summary>
    public void WaitForFinalWorldSave(TimeSpan timeout)
    {
        Task task;
        lock (finalWorldSaveLock) { task = finalWorldSave; }
        if (task.IsCompleted) return;
        try { task.Wait(timeout); }
        catch { }
    }

    public object? CaptureWorldStatus() =>
        window?.CaptureWorldStatus();

    /// <summary>
    /// Builds an anonymous object from window presence and sync state, with every value read at the
    /// moment of the call.
    /// </summary>
    public object CaptureAbsenceStatus() => new
    {
        IsOpen = window is not null,
        Window = window?.CaptureAbsenceStatus(),
        HasSession = sync.HasActiveSession,
        LocalUserId = sync.LocalUserId,
        ControllerUserId = sync.ControllerUserId,
        IsLocalController = sync.IsLocalController,
        IsLocalWorldOwner = sync.IsLocalWorldOwner,
        IsLocalRoomOwner = sync.IsLocalRoomOwner,
        IsOwnerAbsent = sync.IsOwnerAbsent,
        IsAdopting = sync.IsAdopting,
        ParticipantIds = sync.ParticipantIds,
        WorldId = sync.WorldId,
        Revision = sync.Revision,
    };

    /// <summary>
    /// Like the helpers below, this throws InvalidOperationException when no window is open.
    /// PostCloseForTest instead returns false.
    /// </summary>
    public Task CreateWorldForTestAsync(string name, WorldCanvasSize? canvas = null) =>
        window?.CreateWorldForTestAsync(name, canvas) ??
        throw new InvalidOperationException("open the world first.");

    public string AddItemForTest(WorldItemKind kind) =>
        window?.AddItemForTest(kind) ??
        throw new InvalidOperationException("open the world first.");

    public bool PostCloseForTest() =>
        window?.PostCloseForTest() ?? false;

    internal LSSS_World WindowForTest =>
        window ?? throw new InvalidOperationException("open the world first.");

    public object SetlistForTest(string itemId, string op, string title) =>
        window?.SetlistForTest(itemId, op, title) ??
        throw new InvalidOperationException("open the world first.");

    public bool OpenItemSettingsForTest(string itemId) =>
        (window ?? throw new InvalidOperationException("open the world first."))
            .OpenItemSettingsForTest(itemId);

    public object RouletteForTest(string itemId, string op) =>
        window?.RouletteForTest(itemId, op) ??
        throw new InvalidOperationException("open the world first.");

    public object BuzzerForTest(string itemId, string op) =>
        window?.BuzzerForTest(itemId, op) ??
        throw new InvalidOperationException("open the world first.");

    public object YouTubeForTest(string itemId, string op, string value) =>
        window?.YouTubeForTest(itemId, op, value) ??
        throw new InvalidOperationException("open the world first.");

    public bool IsLocalController => sync.IsLocalController;
    public string[] PeersWithoutCanvasSupport() => sync.PeersWithoutCanvasSupport();
    public bool IsLocalWorldOwner => sync.IsLocalWorldOwner;
    public bool IsLocalRoomOwner => sync.IsLocalRoomOwner;
    public bool HasActiveSession => sync.HasActiveSession;
    public bool IsOpen => window != null;
    public string? ControllerUserId => sync.ControllerUserId;
    public string? RoomOwnerUserId => sync.RoomOwnerUserId;
    public long SyncRevision => sync.Revision;
    public string LocalUserId => sync.LocalUserId;
    /// <summary>
    /// Differs from CanEndWorldForAll in that the local user must also be the current controller.
    /// </summary>
    public bool ShouldHideOnOwnerClose =>
        window != null && sync.IsLocalRoomOwner && sync.IsLocalController && sync.HasActiveSession;

    public bool CanEndWorldForAll =>
        window != null && sync.IsLocalRoomOwner && sync.HasActiveSession;

    /// <summary>
    /// The flag is set before CloseForReal so the Closed handler in CreateWindow passes true to
    /// sync.OnWindowClosed and then clears it.
    /// </summary>
    public bool EndWorldForAll()
    {
        if (!CanEndWorldForAll || window == null) return false;
        endSessionOnClose = true;
        window.CloseForReal();
        return true;
    }

    /// <summary>
    /// members is set first because both UpdateMembers and CreateWindow read it. A new window is
    /// created visible, activated and announced to sync before cloud initialization starts, with
    /// adoption set to false.
    /// </summary>
    public void Open(IReadOnlyList<AvatarMemberDesc> currentMembers)
    {
        members = currentMembers;
        if (window != null)
        {
            if (window.IsHiddenForOwner) window.ShowForOwner();
            window.UpdateMembers(members);
            window.Activate();
            sync.OnWindowOpened();
            return;
        }
        var created = CreateWindow(false);
        created.Activate();
        sync.OnWindowOpened();
        created.StartCloudInitialization(false);
    }

    /// <summary>
    /// A bare world with two placeholder avatars (GLB 1/2) for trying things out: no room, no
    /// roster, no client connection, so neither sync nor the cloud is started.
    /// </summary>
    public void OpenTestWorld()
    {
        // If a window is already open, it keeps its sync wiring and only gets these placeholder
        // members.
        members = [new("test:1", "GLB 1", "GLB 1", true, null, null), new("test:2", "GLB 2", "GLB 2", false, null, null)];
        if (window != null)
        {
            window.UpdateMembers(members);
            window.Activate();
            return;
        }
        CreateWindow(false).Activate();
    }

    public void BeginAdoption(IReadOnlyList<AvatarMemberDesc> currentMembers)
    {
        // Runs only for a local room owner while sync reports an adoption in progress. Otherwise
        // nothing changes, including members.
        if (!sync.IsLocalRoomOwner || !sync.IsAdopting) return;
        members = currentMembers;
        if (window != null)
        {
            window.BeginAdoption();
            return;
        }
        // The new window starts hidden and is not activated here. Cloud initialization is started
        // with adoption set to true.
        var created = CreateWindow(true);
        sync.OnWindowOpened();
        created.StartCloudInitialization(true);
    }

    /// <summary>
    /// Sets window before wiring the sync handlers. It finishes by pushing the current members and
    /// controller state so the new window starts in step with sync.
    /// </summary>
    private LSSS_World CreateWindow(bool startHidden)
    {
        var created = new LSSS_World(startHidden);
        WindowEventHooks.AddClosed(created, (_, _) =>
        {
            // A window that is no longer the current one has been replaced or detached by
            // OnRoomLeft. Its late Closed event must not clear the handlers or end the session of
            // whatever came after it.
            if (ReferenceEquals(window, created))
            {
                window = null;
                var endSession = endSessionOnClose;
                endSessionOnClose = false;
                sync.OnWindowClosed(endSession);
                sync.DispatchUi = null;
                sync.CaptureSnapshot = null;
                sync.ApplyOperation = null;
                sync.ApplySnapshot = null;
                sync.ClearLiveWorld = null;
                sync.RemoteSessionClosed = null;
                sync.SceneSwitchPrepareReceived = null;
                sync.SceneSwitchCommitReceived = null;
                sync.SendFailed = null;
                sync.ProposalRejected = null;
                sync.SyncProblem = null;
                sync.ControllerChanged = null;
                sync.ReclaimedAsOwner = null;
            }
        });
        window = created;
        // The identity check runs twice: before enqueueing, and again when the queued action runs,
        // because the window can close in between. The result of TryEnqueue is not checked.
        sync.DispatchUi = action =>
        {
            if (!ReferenceEquals(window, created)) return;
            try
            {
                created.DispatcherQueue.TryEnqueue(() =>
                {
                    if (!ReferenceEquals(window, created)) return;
                    try { action(); }
                    catch (Exception ex) { ReportUiDispatchFailure(ex); }
                });
            }
            catch (Exception ex) { ReportUiDispatchFailure(ex); }
        };
        sync.CaptureSnapshot = created.CaptureSyncSnapshot;
        sync.ApplyOperation = created.ApplySyncOperation;
        sync.ApplySnapshot = created.ApplySyncSnapshot;
        sync.ClearLiveWorld = created.ClearLiveWorld;
        sync.RemoteSessionClosed = created.CloseFromRoomOwner;
        sync.SceneSwitchPrepareReceived = created.OnSceneSwitchPrepare;
        sync.SceneSwitchCommitReceived = created.OnSceneSwitchCommit;
        sync.SendFailed = created.OnSyncSendFailed;
        sync.ProposalRejected = created.OnProposalRejected;
        sync.SyncProblem = created.OnSyncProblem;
        sync.ControllerChanged = created.OnWorldControllerChanged;
        sync.ReclaimedAsOwner = created.OnReclaimedAsOwner;
        created.UpdateMembers(members);
        created.OnWorldControllerChanged();
        return created;
    }

    public void SyncMembers(IReadOnlyList<AvatarMemberDesc> currentMembers)
    {
        // Computed before members is overwritten. With previous {self, A} and current {self, A, B,
        // B}, previousUserIds is {A} and newUserIds is [B]. Blank ids and self are left out.
        var previousUserIds = members
            .Where(member => !member.IsSelf && !string.IsNullOrWhiteSpace(member.UserId))
            .Select(member => member.UserId)
            .ToHashSet(StringComparer.Ordinal);
        var newUserIds = currentMembers
            .Where(member =>
                !member.IsSelf &&
                !string.IsNullOrWhiteSpace(member.UserId) &&
                !previousUserIds.Contains(member.UserId))
            .Select(member => member.UserId)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        members = currentMembers;
        window?.UpdateMembers(members);
        // A controller with an active session calls OnWindowOpened again after each member change.
        if (window != null && sync.IsLocalController && sync.HasActiveSession)
            sync.OnWindowOpened();
        if (window != null && sync.IsLocalRoomOwner && AppSetting.Instance.worldClientSetting.autoOpenWorldForNewMembers)
        {
            foreach (var userId in newUserIds)
                sync.SendOpenWindowRequest(userId);
        }
        // Unlike the sets above, this list keeps the local member and drops only blank ids.
        sync.UpdateRoomMembers(currentMembers
            .Where(member => !string.IsNullOrWhiteSpace(member.UserId))
            .Select(member => member.UserId)
            .ToArray());
    }

    public bool IsOwnerAbsent => sync.IsOwnerAbsent;

    public bool IsAdopting => sync.IsAdopting;

    public string? SessionWorldId => sync.WorldId;

    public void RequestAdoptionSnapshot() => sync.RequestAdoptionSnapshot();

    public void RequestFreshSnapshot() => sync.RequestFreshSnapshot();

    /// <summary>
    /// Returns true if adoption starts before the timeout. It returns false at once when there is a
    /// session already, when the local user is not room owner, or when there are no other members.
    /// A 2 s timeout gives about 40 polls of 50 ms each. Cancelling makes Task.Delay throw
    /// OperationCanceledException.
    /// </summary>
    public async Task<bool> DiscoverLiveSessionAsync(
        TimeSpan timeout,
        System.Threading.CancellationToken cancellationToken)
    {
        if (sync.IsAdopting) return true;
        if (!sync.IsLocalRoomOwner || sync.HasActiveSession) return false;
        if (!members.Any(member => !member.IsSelf)) return false;
        sync.SendSessionDiscoveryRequest();
        var deadline = Environment.TickCount64 + (long)timeout.TotalMilliseconds;
        while (Environment.TickCount64 < deadline)
        {
            if (sync.IsAdopting) return true;
            if (sync.HasActiveSession) return false;
            await Task.Delay(50, cancellationToken).ConfigureAwait(true);
        }
        return sync.IsAdopting;
    }

    public bool OpenForAllMembers(IReadOnlyList<AvatarMemberDesc> currentMembers)
    {
        // A user who is not room owner gets false and no window is opened. Otherwise the result is
        // whether the open request was sent.
        if (!sync.IsLocalRoomOwner) return false;
        Open(currentMembers);
        return sync.SendOpenWindowRequest();
    }

    public void OnRoomWorldSelectionChanged(string? worldId)
    {
        window?.OnRoomWorldSelectionChanged(worldId);
    }

    public void RequestOpenEmotePicker(
        string targetKey, int screenX, int screenY, bool showAudioControls)
    {
        // Exceptions from the host's handler are swallowed so the caller is not affected.
        try
        {
            OpenEmotePicker?.Invoke(targetKey, screenX, screenY, showAudioControls);
        }
        catch { }
    }

    public void ApplySelfLocalFigure(string path)
    {
        window?.ApplySelfLocalFigure(path);
    }

    public bool TryShowEmote(string sourceKey, string targetKey,
        EmoteKind kind, int count, uint seed)
    {
        return window?.ShowEmote(sourceKey, targetKey, kind, count, seed) ?? false;
    }

    public bool TryShowPinnedEmote(string targetKey, EmoteKind kind)
    {
        return window?.ShowPinnedEmote(targetKey, kind) ?? false;
    }

    public void ClearPinnedEmote(string targetKey)
    {
        window?.ClearPinnedEmote(targetKey);
    }

    public bool IsVrmAvatar(string userKey)
    {
        return window?.IsVrmAvatar(userKey) ?? false;
    }

    public void OpenVrmSettings(string tab)
    {
        window?.OpenVrmSettings(tab);
    }

    public void SetVrmIdlePose(WorldVrmIdlePose pose)
    {
        window?.SetVrmIdlePose(pose);
    }

    public void ConfigureNetwork(string localUserId, string? controllerUserId,
        Action<byte[], string?> sendPacket)
    {
        // OnWindowOpened is called only when Configure returns true and a window is already open.
        if (sync.Configure(localUserId, controllerUserId, sendPacket)
            && window != null)
        {
            sync.OnWindowOpened();
        }
    }

    public void ReceivePacket(string senderUserId, ReadOnlySpan<byte> packet)
    {
        sync.Receive(senderUserId, packet);
    }

    public void SubmitPreview(WorldSyncOperation operation)
    {
        // Previews are dropped when no other member is present.
        if (members.Any(member => !member.IsSelf))
            sync.SubmitPreview(operation);
    }

    public void SubmitCommittedOperation(WorldSyncOperation operation)
    {
        // The author is stamped before the window observes the operation and before sync sends it,
        // so both see the same author.
        operation.AuthorUserId = sync.LocalUserId;
        window?.ObserveLocalCommittedOperation(operation);
        sync.SubmitCommittedOperation(operation);
    }

    public bool SubmitAvatarPlacement(WorldSyncOperation operation)
    {
        return sync.SubmitAvatarPlacement(operation);
    }

    public void UpdateEditPolicy(WorldSettingsState settings)
    {
        sync.UpdateEditPolicy(settings);
    }

    public void ActivateLocalWorld(string worldId, string? activationProof)
    {
        sync.RequestActivation(worldId, activationProof);
    }

    public bool BeginSceneSwitch(WorldSceneSwitchPlan plan)
    {
        return sync.BroadcastSceneSwitchPrepare(plan);
    }

    public Task WaitForSceneSwitchReadyAsync(
        string requestId, TimeSpan timeout,
        System.Threading.CancellationToken cancellationToken)
    {
        // Ready replies are expected from each distinct, non-blank, non-self member. For {self, A,
        // A, B} that is [A, B].
        var expectedUserIds = members
            .Where(member => !member.IsSelf && !string.IsNullOrWhiteSpace(member.UserId))
            .Select(member => member.UserId)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        return sync.WaitForSceneSwitchReadyAsync(
            requestId, expectedUserIds, timeout, cancellationToken);
    }

    public void MarkSceneSwitchReady(string requestId)
    {
        sync.SendSceneSwitchReady(requestId);
    }

    public bool CommitSceneSwitch(WorldSceneSwitchPlan plan)
    {
        return sync.BroadcastSceneSwitchCommit(plan);
    }

    public void OnRoomLeft()
    {
        members = Array.Empty<AvatarMemberDesc>();
        OpenEmotePicker = null; OpenRequested = null; AdoptRequested = null;
        // window is cleared before CloseForReal, so the Closed handler's identity check fails and
        // it skips OnWindowClosed and its handler cleanup. Errors from closing are swallowed so
        // sync.Reset still runs.
        var closing = window;
        window = null;
        endSessionOnClose = false;
        try { closing?.CloseForReal(); }
        catch { }
        sync.Reset();
    }

    private void ReportUiDispatchFailure(Exception exception)
    {
        // Interlocked.Exchange lets only the first failure across threads be written to a crash
        // report. Later ones are dropped for the rest of the instance's life.
        if (Interlocked.Exchange(ref reportedUiDispatchFailures, 1) != 0) return;
        CrashReport.Write("WorldController.DispatchUi", exception, null);
    }

    /// <summary>
    /// Starts empty so member queries work before Open or SyncMembers are first called.
    /// </summary>
    private IReadOnlyList<AvatarMemberDesc> members = Array.Empty<AvatarMemberDesc>();
    private readonly WorldSyncSession sync = new();
    private LSSS_World? window;
    private readonly object finalWorldSaveLock = new();
    private Task finalWorldSave = Task.CompletedTask;
    /// <summary>
    /// Holds 0 until the first UI dispatch failure is reported, then 1.
    /// </summary>
    private int reportedUiDispatchFailures;
    public Action<string, int, int, bool>? OpenEmotePicker;
    public Action? OpenRequested;
    /// <summary>
    /// Set only by EndWorldForAll. It is read and cleared by the Closed handler and also cleared by
    /// OnRoomLeft.
    /// </summary>
    private bool endSessionOnClose;
    public Action? AdoptRequested;
}
