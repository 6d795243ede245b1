/*
 * Switches the shown scene to another world and registers image backgrounds as shared backgrounds.
 * SwitchWorldSceneAsync validates the request and cancels any switch already running. It fetches
 * the target world, builds a plan with one concrete transition, and asks other members to prepare
 * when publishing. It then prepares assets, updates the room, and commits the scene under a gate,
 * animating or cutting. RegisterSharedBackgroundIfNeededAsync normalizes a local image, uploads it
 * with transient retries, merges the result into the catalog and returns the choice with its
 * server id.
 */
using System.Threading;
using Microsoft.UI.Dispatching;
using Microsoft.Windows.AppNotifications;

namespace PribeZa;

public sealed partial class LSSS_World
{
    enum AvatarAmountKind { Groove, VoiceReaction }

    enum LandedSave { Saved, Behind, NotOurs }

    /// <summary>
    /// publishRoomSelection is the owner path: it saves the current scene, involves other members
    /// and updates the room. When false the scene is only prepared and applied locally.
    /// </summary>
    async Task SwitchWorldSceneAsync(string id, bool publishRoomSelection, WorldSceneSwitchOptions options)
    {
        if (string.IsNullOrWhiteSpace(id))
            throw new ArgumentException("シーン ID がありません。", nameof(id));
        if (publishRoomSelection && !WorldController.Instance.IsLocalWorldOwner)
            throw new InvalidOperationException("シーンを切り替えられるのはワールドのオーナーだけです。");
        // Switching to the world already shown returns at once, before any counter, cancellation
        // or progress toast, so a running switch keeps going.
        if (string.Equals(id, worldId, StringComparison.Ordinal)) return;

        // Each call takes a new generation; ThrowIfSceneSwitchIsStale compares it, together with
        // the token, after every await below.
        int generation = Interlocked.Increment(ref sceneSwitchGeneration);
        var operation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        // Installing this operation and cancelling the previous one leaves only the newest switch
        // alive. The previous call may already have disposed its source in its finally, hence the
        // ignored ObjectDisposedException.
        var previousOperation = Interlocked.Exchange(ref sceneSwitchCancellation, operation);
        if (previousOperation is not null)
        {
            try { previousOperation.Cancel(); } catch (ObjectDisposedException) { }
        }
        var token = operation.Token;
        bool presentationStarted = false;
        using var progress = Toast.ShowProgress("シーンを準備しています...", closed ? null : this);
        try
        {
            if (publishRoomSelection)
            {
                await SaveCurrentSceneBeforeSwitchAsync(token);
                BeginWorldThumbnailSaveInBackground(true);
            }
            var worldTask = WorldApi.GetWorldAsync(id, token);

            CloudApiClient.WorldDetail detail = await worldTask;
            double requestedTransitionSeconds = options.EffectiveDurationSeconds;
            // Random is resolved here, once, so the plan carries a concrete transition. A
            // non-positive duration forces Cut, and Cut always sends 0 ms; for example 0.75 s with
            // Fade gives 750 ms.
            WorldVisualTransition selectedTransition = options.Transition == WorldVisualTransition.Random
                ? WorldVisualTransitions.ChooseRandom(Random.Shared) : options.Transition;
            WorldVisualTransition transition = selectedTransition;
            if (requestedTransitionSeconds <= 0) transition = WorldVisualTransition.Cut;
            var switchPlan = new WorldSceneSwitchPlan
            {
                RequestId = Guid.NewGuid().ToString("N"),
                TargetWorldId = detail.Id,
                TargetRevision = detail.Revision,
                Transition = transition,
                DurationMilliseconds = transition == WorldVisualTransition.Cut
                    ? 0 : (int)Math.Round(requestedTransitionSeconds * 1000),
                ActivationProof = detail.ActivationProof,
            };
            bool participantSceneReady = false;
            // BeginSceneSwitch's result decides both whether to wait for other members and whether
            // to commit the plan to them later.
            if (publishRoomSelection && WorldController.Instance.HasActiveSession)
            {
                var preparePlan = switchPlan.Copy();
                preparePlan.ActivationProof = "";
                participantSceneReady = WorldController.Instance.BeginSceneSwitch(preparePlan);
            }
            progress.Update($"「{WorldItemRules.DisplayText(detail.Name)}」の素材を準備しています...");
            PreparedCloudScene prepared = await PrepareCloudSceneAsync(detail, token);
            // Re-checked after each await, so a newer switch or closing the world stops this one
            // before anything is published or applied.
            ThrowIfSceneSwitchIsStale(generation, token);
            if (participantSceneReady)
            {
                progress.Update("ほかのメンバーのシーン準備を待っています...");
                // Waits at most two seconds for the other members to report readiness.
                await WorldController.Instance.WaitForSceneSwitchReadyAsync(
                    switchPlan.RequestId, TimeSpan.FromSeconds(2), token);
                ThrowIfSceneSwitchIsStale(generation, token);
            }
            // Only the room owner writes the room's world through the API, then updates the local
            // room state and publishes metadata.
            if (publishRoomSelection && WorldController.Instance.IsLocalRoomOwner)
            {
                await WorldApi.SetRoomWorldAsync(SessionManager.Instance.CloudRoom.RoomId, id, token);
                ThrowIfSceneSwitchIsStale(generation, token);
                SessionManager.Instance.CloudRoom.UpdateSelectedWorld(id);
                await SessionManager.Instance.CloudRoom.PublishRoomMetadataAsync(id, updateWorld: true);
                ThrowIfSceneSwitchIsStale(generation, token);
            }
            // One switch publishes or applies at a time.
            await sceneSwitchCommitGate.WaitAsync(token);
            presentationStarted = true;
            ThrowIfSceneSwitchIsStale(generation, token);
            // With other members involved, the start is set 250 ms ahead so the commit sent next
            // precedes it; for example now 1,000,000 gives 1,000,250. Both sides then wait for the
            // same instant.
            long startUnixMilliseconds = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                + (participantSceneReady ? 250 : 0);
            switchPlan.StartUnixMilliseconds = startUnixMilliseconds;
            if (participantSceneReady)
                WorldController.Instance.CommitSceneSwitch(switchPlan);
            await DelayUntilUnixTimeAsync(switchPlan.StartUnixMilliseconds, token);
            ThrowIfSceneSwitchIsStale(generation, token);
            // Animation needs a positive duration, a device, an existing base frame and the same
            // canvas shape; otherwise the switch becomes a cut.
            bool canAnimate = requestedTransitionSeconds > 0
                && canvasDevice is not null && latestBaseSceneTarget is not null
                && SameCanvasShape(prepared.Model.Settings);
            if (canAnimate)
            {
                progress.Update($"「{WorldItemRules.DisplayText(detail.Name)}」へ切り替えています...");
                var size = prepared.Model.Settings.OutputPixelSize;
                // Begin receives the current base scene target before CommitPreparedScene replaces
                // the scene.
                sceneTransitionCompositor.Begin(canvasDevice!, latestBaseSceneTarget!, size.Width, size.Height, transition);
            }
            else transition = WorldVisualTransition.Cut;
            CommitPreparedScene(prepared);
            if (publishRoomSelection && WorldController.Instance.IsLocalWorldOwner)
                WorldController.Instance.ActivateLocalWorld(worldId, activationProof);

            if (transition != WorldVisualTransition.Cut)
                await AnimateSceneTransitionAsync(requestedTransitionSeconds, switchPlan.StartUnixMilliseconds, token);
            else SceneCanvas?.Invalidate();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            RecordWorldException("シーン切替", ex);
            ShowWorldToast("シーンを切り替えられませんでした\n" + ex.Message, ToastLevel.Error);
            throw;
        }
        finally
        {
            if (presentationStarted)
            {
                sceneTransitionCompositor.End();
                SceneCanvas?.Invalidate();
                sceneSwitchCommitGate.Release();
            }
            // Clears the field only if it still holds this operation, so a newer switch's source
            // is never cleared.
            Interlocked.CompareExchange(ref sceneSwitchCancellation, null, operation);
            operation.Dispose();
        }
    }

    internal async Task<WorldBackgroundChoice?> RegisterSharedBackgroundIfNeededAsync(
        WorldBackgroundChoice choice)
    {
        // Returns the choice unchanged unless it is an image with a local path and no server id
        // yet. Returns null when the image cannot be prepared.
        if (choice.Mode != WorldBackgroundMode.Image
            || string.IsNullOrWhiteSpace(choice.AssetPath)
            || !string.IsNullOrWhiteSpace(choice.BackgroundId)) return choice;
        cloudStatus = $"{choice.Name} を共有背景として登録中...";
        UpdateStatus();
        var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(choice.AssetPath);
        var prepared = await WorldImageIntake.PrepareBackgroundAsync(file, lifetime.Token);
        if (prepared.File is null)
        {
            cloudStatus = "背景を登録できませんでした";
            UpdateStatus();
            ShowWorldToast("背景を登録できませんでした\n" + (prepared.Error ?? "画像を読み込めませんでした"), ToastLevel.Warning);
            return null;
        }
        // From here the prepared file replaces the original path, so the uploaded bytes are the
        // normalized image.
        choice = choice with { AssetPath = prepared.File.Path };
        var png = await File.ReadAllBytesAsync(choice.AssetPath, lifetime.Token);
        // The number of delays is passed to the toast as the total retry count.
        int retries = CloudApiRetryPolicy.UploadRetryDelays.Length;
        string backgroundName = choice.Name;
        var uploaded = await CloudApiRetryPolicy.SendWithTransientRetryAsync(
            _ => WorldApi.UploadWorldBackgroundAsync(png, backgroundName, lifetime.Token),
            CloudApiRetryPolicy.UploadRetryDelays,
            (attempt, ex) => CloudApiRetryPolicy.ShowTransientToast(
                "共有背景のアップロード", attempt, retries, ex),
            lifetime.Token);
        // Drops any entry with the same id before appending, so a reused upload does not duplicate
        // the catalog entry.
        backgroundCatalog = backgroundCatalog.Where(x => x.Id != uploaded.Id).Append(uploaded).ToArray();
        cloudStatus = uploaded.Reused ? "登録済みの共有背景を再利用しました" : "共有背景を登録しました";
        UpdateStatus();
        return choice with
        {
            Name = string.IsNullOrWhiteSpace(uploaded.Name) ? choice.Name : uploaded.Name,
            BackgroundId = uploaded.Id,
            AssetReference = uploaded.StoragePath
        };
    }
}
