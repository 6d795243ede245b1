/*
 * Builds the right-click menus for the world scene and applies the local changes those menus pick.
 * BuildObjectMenuActions is the entry point for menus on an object. It chooses the image, item or
 * general menu by the target's kind, then adds a multi-selection note and submenu and an overlap
 * picker. Each MenuAction holds a label, an enabled flag, a click handler and an optional check
 * state or child list, and ShowContextMenu shows a finished list in its own window. The avatar
 * setters change the scene, redraw it and send the change through WorldController. The nameplate
 * setters instead save the choice to the local app settings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using WinRT.Interop;

namespace PribeZa;

public sealed partial class LSSS_World : Window
{
    private void ShowVersionInformation()
    {
        // An empty version string shows the fallback label, and the prerelease suffix is added
        // whichever label is shown.
        string version = CloudApiClient.GetAppVersionForHeader();
        string releaseLabel = AppUpdateNotice.IsPrerelease ? " (先行版)" : "";
        ShowWorldToast($"SyncueSong {(version.Length > 0 ? version : "バージョン不明")}{releaseLabel}", ToastLevel.Info);
    }

    private void SaveNow()
    {
        // A non-empty reason means saving is blocked right now. The reason is both logged as a
        // warning and shown to the user.
        string block = CloudSaveBlockReason();
        if (block.Length > 0)
        {
            WorldErrorLog.Report(WorldErrorSeverity.Warning, "クラウド保存", block);
            ShowWorldToast(block, ToastLevel.Warning);
            return;
        }
        // The method returns early only when there are no scene changes and no thumbnail to
        // refresh, so a stale thumbnail on its own still starts a save.
        if (!cloudDirty && !NeedsWorldThumbnailRefresh())
        {
            ShowWorldToast($"変更はありません (rev.{cloudRevision})", ToastLevel.Info);
            return;
        }
        // Runs without awaiting so the menu handler returns at once. Forget receives the label for
        // this call site.
        SaveNowAsync().Forget("LSSS_World.SaveNow");
    }

    private async Task SaveNowAsync()
    {
        // The cloud save runs first. The thumbnail step only runs if cloudDirty is clear
        // afterwards, either because the save cleared it or because nothing was dirty.
        if (cloudDirty) await StartCloudSave(lifetime.Token);
        bool thumbnailSaved = !cloudDirty && await SaveWorldThumbnailIfNeededAsync(lifetime.Token, true);
        // The confirmation toast depends on the thumbnail step returning true. A cloud save that
        // needs no thumbnail update gets no toast from this method.
        if (!cloudDirty && thumbnailSaved) ShowWorldToast($"保存しました (rev.{cloudRevision})", ToastLevel.Info);
    }

    private IReadOnlyList<MenuAction> BuildAvatarGrooveActions(WorldAvatarState avatar)
    {
        string userId = avatar.UserId;
        // The capacity is one entry per groove plus the trailing amount entry.
        var items = new List<MenuAction>(WorldAvatarGrooveRules.MenuOrder.Length + 1);
        foreach (var groove in WorldAvatarGrooveRules.MenuOrder)
        {
            // Each handler captures the user id instead of the avatar object, so SetAvatarGroove
            // looks the avatar up again when clicked. The entry matching the current groove is
            // drawn as the selected radio item.
            items.Add(new MenuAction(WorldAvatarGrooveRules.DisplayName(groove), true, () => SetAvatarGroove(userId, groove), Check: groove == avatar.Groove ? MenuCheck.RadioOn : MenuCheck.RadioOff));
        }
        items.Add(AvatarAmountAction(avatar, AvatarAmountKind.Groove));
        return items;
    }

    /// <summary>
    /// Checks run in order: the groove value is valid, the avatar exists, the groove actually
    /// changes, and the user may control it. Any failed check returns without changing anything, so
    /// no redraw and no network operation happen.
    /// </summary>
    private void SetAvatarGroove(string userId, WorldAvatarGroove groove)
    {
        if (!WorldAvatarGrooveRules.IsValid(groove))
        {
            return;
        }

        WorldAvatarState? avatar = scene.Avatars.Find(x => x.UserId == userId);
        if (avatar is null || avatar.Groove == groove)
        {
            return;
        }

        if (!CanControlAvatar(userId))
        {
            return;
        }

        // The local state changes and the canvas redraws before the operation is submitted. The
        // wire operation is built from the avatar's MotionStyle as it is after this assignment.
        avatar.Groove = groove;
        SceneCanvas?.Invalidate();
        WorldController.Instance.SubmitCommittedOperation(WorldAvatarGrooveWire.Operation(userId, avatar.MotionStyle));
    }

    private IReadOnlyList<MenuAction> BuildAvatarVoiceReactionActions(WorldAvatarState avatar)
    {
        string userId = avatar.UserId;
        // The capacity is one entry per reaction plus the trailing amount entry.
        var items = new List<MenuAction>(WorldAvatarVoiceReactionRules.MenuOrder.Length + 1);
        foreach (var reaction in WorldAvatarVoiceReactionRules.MenuOrder)
        {
            items.Add(new MenuAction(
                WorldAvatarVoiceReactionRules.DisplayName(reaction),
                true,
                () => SetAvatarVoiceReaction(userId, reaction),
                Check: reaction == avatar.VoiceReaction ? MenuCheck.RadioOn : MenuCheck.RadioOff));
        }
        items.Add(AvatarAmountAction(avatar, AvatarAmountKind.VoiceReaction));
        return items;
    }

    /// <summary>
    /// Uses the same guard order and submit path as SetAvatarGroove, using the same wire operation
    /// built from MotionStyle.
    /// </summary>
    private void SetAvatarVoiceReaction(string userId, WorldAvatarVoiceReaction reaction)
    {
        if (!WorldAvatarVoiceReactionRules.IsValid(reaction))
        {
            return;
        }
        WorldAvatarState? avatar = scene.Avatars.Find(x => x.UserId == userId);
        if (avatar is null || avatar.VoiceReaction == reaction)
        {
            return;
        }
        if (!CanControlAvatar(userId))
        {
            return;
        }
        avatar.VoiceReaction = reaction;
        SceneCanvas?.Invalidate();
        WorldController.Instance.SubmitCommittedOperation(
            WorldAvatarGrooveWire.Operation(userId, avatar.MotionStyle));
        // Only the local user's own avatar has its motion amounts remembered. Changes to other
        // avatars are applied and sent but not stored.
        if (avatar.IsSelf)
        {
            RememberOwnMotionAmounts(avatar);
        }
    }

    private void ShowContextMenu(IReadOnlyList<MenuAction> actions, int screenX, int screenY)
    {
        // Only one menu window is tracked at a time, so any open one is closed before the new one
        // replaces it.
        contextMenu?.CloseMenu();
        var window = new WorldContextMenuWindow(actions);
        contextMenu = window;
        // When the window closes, the preview highlight of a hovered menu target is cleared. The
        // field is reset only if it still points at this window, so a late close event from an
        // older menu cannot clear a newer one.
        WindowEventHooks.AddClosed(window, (_, _) =>
        {
            previewSelection = WorldObjectRef.None;
            RefreshSelectionOverlay();
            if (ReferenceEquals(contextMenu, window)) contextMenu = null;
        });
        window.ShowAt(screenX, screenY);
    }

    /// <summary>
    /// The flags are passed straight to the per-kind builders. A target id with no matching object
    /// gives a null state, and the builders handle that.
    /// </summary>
    private List<MenuAction> BuildObjectMenuActions(WorldObjectRef target, IReadOnlyList<WorldObjectRef> overlapping, bool includeOther = true, bool includeEditVerbs = true, bool includeSpecific = true, bool stateAsCheck = false)
    {
        List<MenuAction> actions = target.Kind switch
        {
            WorldObjectKind.Image => BuildImageMenuActions(scene.Images.Find(x => x.ObjectId == target.Id), includeOther, includeEditVerbs, stateAsCheck),
            WorldObjectKind.Item => BuildItemMenuActions(scene.Items.Find(x => x.ItemId == target.Id), includeOther, includeEditVerbs, includeSpecific, stateAsCheck),
            _ => BuildGeneralMenuActions()
        };
        // The multi-selection decoration needs a header to edit, so it is skipped for the general
        // menu and for an item menu built from a null item, which has no header.
        if (target.Kind is WorldObjectKind.Image or WorldObjectKind.Item && actions.Count > 0 && actions[0].IsHeader)
        {
            IReadOnlyList<WorldObjectRef> multiSelection = EditCommandTargets();
            if (multiSelection is not null && multiSelection.Count > 1 && multiSelection.Contains(target))
            {
                // The header gets the number of other selected objects, e.g. 3 selected objects
                // including the target gives "（ほか 2 件も選択中）".
                actions[0] = actions[0] with { Text = $"{actions[0].Text}（ほか {multiSelection.Count - 1} 件も選択中）" };
                if (includeOther)
                {
                    // The multi-selection submenu goes just before the last "その他" entry that has
                    // children. If there is no such entry, it goes at the end.
                    int otherIndex = actions.FindLastIndex(action => action.Children is not null && action.Text == "その他");
                    MenuAction multi = new("複数選択", true, null, true, Children: BuildMultiSelectionMenu());
                    if (otherIndex >= 0) actions.Insert(otherIndex, multi);
                    else actions.Add(multi);
                }
            }
        }
        if (target.Kind is WorldObjectKind.Image or WorldObjectKind.Item &&
            overlapping.Count > 1)
        {
            // The overlap picker goes right after the header, or first if there is no header. The
            // entry it pushes down is marked with a separator, e.g. with a header the picker
            // becomes index 1 and the old index 1 entry moves to 2 with a separator before it.
            int insertIndex = actions.Count > 0 && actions[0].IsHeader ? 1 : 0;
            actions.Insert(insertIndex, new MenuAction(
                $"重なりから選択（{overlapping.Count}）",
                true,
                Children: CreateOverlappingSelectionActions(overlapping),
                Glyph: "▤"));
            if (actions.Count > insertIndex + 1)
            {
                actions[insertIndex + 1] = actions[insertIndex + 1] with { IsSeparatorBefore = true };
            }
        }
        return actions;
    }

    private List<MenuAction> BuildGeneralMenuActions()
    {
        List<MenuAction> actions = BuildGeneralMenuActionsCore();
        // The view reset entry is only added while the view is zoomed, so the core list stays the
        // same length otherwise.
        if (IsViewZoomed) actions.Add(ViewResetAction(separator: true));
        return actions;
    }

    /// <summary>
    /// Entries that change the world are disabled in broadcast mode. Lists and view-only entries
    /// stay enabled.
    /// </summary>
    private List<MenuAction> BuildGeneralMenuActionsCore() => new()
    {
        new MenuAction(WorldController.Instance.IsLocalRoomOwner ? "ワールド設定..." : "ワールド詳細...", !isBroadcastMode, () => OpenSettingsWindow()),
        new MenuAction("背景変更...", !isBroadcastMode, () => OpenBackgroundPicker()),
        new MenuAction("アイテム追加...", !isBroadcastMode, () => OpenItemCatalogWindow()),
        new MenuAction("アイテム一覧...", true, () => OpenItemListWindow()),
        new MenuAction("画像一覧...", true, () => OpenImageListWindow()),
        new MenuAction(MvCueMenuText, HasMvLyricsItem(), () => uiQueue.TryEnqueue(() => OpenMvCuePalette(null))),
        MicLevelMeterAction(WorldMicLevelMeterPosition.None) with { IsSeparatorBefore = true },
        MicLevelMeterAction(WorldMicLevelMeterPosition.AboveHead),
        MicLevelMeterAction(WorldMicLevelMeterPosition.BelowNameplate),
        new MenuAction(AppSetting.Instance.worldClientSetting.spoutOutputEnabled ? "Spout 出力を停止" : "Spout 出力を開始", true, () => ToggleSpoutOutput(), true),
        new MenuAction("素材を取り直す", true, () => RetryWorldAssets()),
        ClientAreaOnlyAction(separator: true),
    };

    private List<MenuAction> BuildImageMenuActions(WorldImageState? image, bool includeOther = true, bool includeEditVerbs = true, bool stateAsCheck = false)
    {
        // The header uses the original file name when it is not blank and the display name
        // otherwise. It falls back to "画像" when no image was found.
        string title = image is null ? "画像" : string.IsNullOrWhiteSpace(image.OriginalFileName) ? image.DisplayName : image.OriginalFileName;
        var actions = new List<MenuAction> { new(title, false, IsHeader: true, Glyph: "▧") };
        if (includeEditVerbs)
        {
            actions.Add(new MenuAction("コピー", true, () => CopySelectedToClipboard()));
            actions.Add(new MenuAction("複製", !isBroadcastMode, () => DuplicateSelected()));
        }
        actions.AddRange(new[]
        {
            stateAsCheck
                ? new MenuAction("非表示", true, () => ToggleSelectedImageVisibility(), includeEditVerbs, Check: image is { IsVisible: false } ? MenuCheck.On : MenuCheck.Off)
                : new MenuAction(image?.IsVisible == false ? "表示" : "非表示", true, () => ToggleSelectedImageVisibility(), includeEditVerbs),
            stateAsCheck
                ? new MenuAction("ロック", !isBroadcastMode, () => ToggleSelectedLock(), Check: image?.IsLocked == true ? MenuCheck.On : MenuCheck.Off)
                : new MenuAction(image?.IsLocked == true ? "ロック解除" : "ロック", !isBroadcastMode, () => ToggleSelectedLock()),
            new MenuAction("画面全体に広げる", CanResizeSelection(), () => ExpandSelectionToScene()),
            new MenuAction("既定サイズに戻す", CanResizeSelection(), () => ResetSelectionSize()),
            new MenuAction("位置とサイズ...", CanOpenSelectedTransformWindow(), () => OpenSelectedTransformWindow()),
            BuildOrientationMenuAction(includeFlip: true),
            new MenuAction("最前面へ", !isBroadcastMode, () => MoveSelectedZOrder(int.MaxValue)),
            new MenuAction("前面へ", !isBroadcastMode, () => MoveSelectedZOrder(1)),
            new MenuAction("背面へ", !isBroadcastMode, () => MoveSelectedZOrder(-1)),
            new MenuAction("最背面へ", !isBroadcastMode, () => MoveSelectedZOrder(int.MinValue)),
        });
        if (includeEditVerbs)
        {
            actions.Add(new MenuAction("削除", !isBroadcastMode, () => DeleteSelectedStackedObjects()));
        }
        if (includeOther)
        {
            // Nests the full general menu under "その他". BuildObjectMenuActions looks for this entry
            // by label and children.
            actions.Add(new MenuAction("その他", true, null, true, BuildGeneralMenuActions()));
        }
        return actions;
    }

    /// <summary>
    /// Adds item-specific actions by testing the item's runtime type. Every type test is false for
    /// a null item, so only the settings entry is added then.
    /// </summary>
    private List<MenuAction> BuildItemSpecificActions(WorldItemState item)
    {
        var actions = new List<MenuAction>();
        actions.Add(new MenuAction("アイテム設定...", !isBroadcastMode, () => OpenSelectedItemSettings()));
        if (item is WorldMvLyricsItemState mv)
        {
            string mvItemId = mv.ItemId;
            // Only the item id is captured, so this entry opens the palette for this MV item,
            // while the general-menu entry passes null.
            actions.Add(new MenuAction(MvCueMenuText, true, () => uiQueue.TryEnqueue(() => OpenMvCuePalette(mvItemId))));
        }
        if (item is WorldCustomTextItemState) actions.Add(new MenuAction("文字を編集（ダブルクリック）", !isBroadcastMode, () => OpenSelectedTextEditor()));
        if (item is WorldTimerItemState timer)
        {
            actions.Add(new MenuAction(timer.IsRunning ? "一時停止" : "カウント開始", true, () => ToggleSelectedTimer()));
            actions.Add(new MenuAction("カウントリセット", true, () => ResetSelectedTimer()));
        }
        if (item is WorldCounterItemState) actions.Add(new MenuAction("カウンターリセット", true, () => ResetSelectedCounter()));
        if (item is WorldSetlistItemState setlist) actions.AddRange(BuildSetlistActions(setlist));
        if (item is WorldPictureItemState picture) actions.AddRange(BuildPictureSpecificActions(picture));
        if (item is WorldDiceItemState dice)
        {
            actions.Add(new MenuAction("サイコロを振る", true, () => RollSelectedDice()));
            actions.Add(new MenuAction("同時に振る", !isBroadcastMode, () => ToggleSelectedDiceRollTogether(), Check: dice.RollTogether ? MenuCheck.On : MenuCheck.Off));
        }
        if (item is WorldRouletteItemState roulette)
        {
            // Spinning is checked against the roulette's own clock, not wall time. Spinning cannot
            // be restarted during a spin, and the result can only be reset after a finished spin.
            long modelNow = WorldRouletteItemState.Clock();
            bool spinning = roulette.IsSpinning(modelNow);
            actions.Add(new MenuAction("ルーレットを回す", !spinning, () => SpinSelectedRoulette()));
            actions.Add(new MenuAction("結果をリセット", roulette.HasSpun && !spinning, () => ResetSelectedRoulette()));
        }
        if (item is WorldBuzzerItemState) actions.Add(new MenuAction("早押しをリセット", true, () => ResetSelectedBuzzers()));
        if (item is WorldYouTubeChatItemState chat) actions.Add(new MenuAction(chat.Hidden ? "チャットを表示する" : "チャットを隠す", true, () => ToggleSelectedYouTubeChatHidden()));
        if (item is WorldYouTubeCommentersItemState commenters && commenters.Mode == YouTubeCommentersMode.Credits)
        {
            actions.Add(new MenuAction("エンドロールスタート", true, () => StartSelectedYouTubeCredits()));
            actions.Add(new MenuAction("エンドロールリセット", true, () => ResetSelectedYouTubeCredits()));
        }
        if (item is WorldYouTubeCommentRainItemState rain)
        {
            actions.Add(new MenuAction(rain.Paused ? "コメントを降らせる (再開)" : "コメントを降らせるのを止める", true, () => ToggleSelectedYouTubeRainPaused()));
            actions.Add(new MenuAction("降っているコメントを片付ける", WorldController.Instance.IsLocalController, () => ClearFallingYouTubeComments()));
        }
        if (item is WorldBrowserItemState browser) actions.AddRange(BuildBrowserActions(browser));
        if (item is WorldVoiceGraphItemState voiceGraph)
        {
            // Recording and playback state for the voice graph is checked in Unix milliseconds.
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            bool recordingHere = voiceRecorder.IsRecording && voiceRecorder.ItemId == voiceGraph.ItemId;
            // The item can report recording that this client's recorder is not doing. In that case
            // the record toggle is disabled, so one take cannot be started over another.
            bool recordingElsewhere = voiceGraph.IsRecording(now) && !recordingHere;
            bool playing = voiceGraph.IsPlaying(now);
            actions.Add(new MenuAction(recordingHere ? "録音を止める" : "録音を始める", !recordingElsewhere, () => ToggleSelectedVoiceGraph()));
            actions.Add(new MenuAction(
                playing ? "音程の再生を止める" : "音程を再生",
                playing || (!voiceGraph.Take.IsEmpty && !voiceGraph.IsRecording(now)),
                () => ToggleSelectedVoiceGraphPlayback()));
            bool hasTake = !voiceGraph.Take.IsEmpty;
            actions.Add(new MenuAction(
                "エクスポート",
                true,
                Children: new List<MenuAction>
                {
                    new("画像として保存...", true, () => ExportSelectedVoiceGraphImage()),
                    new("MMLをクリップボードへコピー", hasTake, () => CopySelectedVoiceGraphMml()),
                    new("MIDIとして保存...", hasTake, () => ExportSelectedVoiceGraphMidi())
                }));
            actions.Add(new MenuAction("録音を消す", hasTake, () => ClearSelectedVoiceGraphTake()));
        }
        if (item is WorldBreakoutItemState) actions.Add(new MenuAction("ゲームをリセット", true, () => ResetSelectedBreakout()));
        if (item is WorldTicTacToeItemState) actions.Add(new MenuAction("盤面をリセット", true, () => ResetSelectedBoard()));
        if (item is WorldOthelloItemState othello)
        {
            actions.Add(new MenuAction("一つ戻る", othello.CanUndo, () => UndoSelectedOthello()));
            actions.Add(new MenuAction("盤面をリセット", true, () => ResetSelectedBoard()));
        }
        if (item is WorldPongItemState) actions.Add(new MenuAction("ゲームをリセット", true, () => ResetSelectedPong()));
        if (item is WorldCheersItemState)
        {
            actions.Add(new MenuAction("乾杯！", true, () => CheersWithSelectedItem()));
            actions.Add(new MenuAction("飲む", true, () => DrinkSelectedCheers()));
        }
        return actions;
    }

    private List<MenuAction> BuildItemMenuActions(WorldItemState? item, bool includeOther = true, bool includeEditVerbs = true, bool includeSpecific = true, bool stateAsCheck = false)
    {
        var actions = new List<MenuAction>();
        // A header is added only when the item exists, which controls whether
        // BuildObjectMenuActions adds its multi-selection note.
        if (item is not null) actions.Add(new MenuAction(WorldItemCatalog.DisplayName(item), false, IsHeader: true, Glyph: WorldItemCatalog.Glyph(item.Kind)));
        // The null-forgiving operator only silences the compiler. BuildItemSpecificActions still
        // receives null when the item was not found.
        if (includeSpecific) actions.AddRange(BuildItemSpecificActions(item!));
        if (includeEditVerbs)
        {
            actions.Add(new MenuAction("コピー", true, () => CopySelectedToClipboard(), true));
            actions.Add(new MenuAction("複製", !isBroadcastMode, () => DuplicateSelected()));
        }
        bool hidden = item is not null && !item.IsVisible;
        bool locked = item is not null && item.IsLocked;
        // The visibility entry gets its fourth flag only when item-specific actions are shown and
        // the edit verbs are not.
        actions.Add(stateAsCheck
            ? new MenuAction("非表示", true, () => ToggleSelectedItemVisibility(), includeSpecific && !includeEditVerbs, Check: hidden ? MenuCheck.On : MenuCheck.Off)
            : new MenuAction(hidden ? "表示" : "非表示", true, () => ToggleSelectedItemVisibility(), includeSpecific && !includeEditVerbs));
        actions.Add(stateAsCheck
            ? new MenuAction("ロック", !isBroadcastMode, () => ToggleSelectedLock(), Check: locked ? MenuCheck.On : MenuCheck.Off)
            : new MenuAction(locked ? "ロック解除" : "ロック", !isBroadcastMode, () => ToggleSelectedLock()));
        actions.Add(new MenuAction("画面全体に広げる", CanResizeSelection(), () => ExpandSelectionToScene()));
        actions.Add(new MenuAction("既定サイズに戻す", CanResizeSelection(), () => ResetSelectionSize()));
        actions.Add(new MenuAction("位置とサイズ...", CanOpenSelectedTransformWindow(), () => OpenSelectedTransformWindow()));
        // Flip options are offered only if any current edit target is an image, so a selection of
        // items only gets rotation alone.
        actions.Add(BuildOrientationMenuAction(EditCommandTargets().Any(reference => reference.Kind == WorldObjectKind.Image)));
        actions.Add(new MenuAction("最前面へ", !isBroadcastMode, () => MoveSelectedZOrder(int.MaxValue)));
        actions.Add(new MenuAction("前面へ", !isBroadcastMode, () => MoveSelectedZOrder(1)));
        actions.Add(new MenuAction("背面へ", !isBroadcastMode, () => MoveSelectedZOrder(-1)));
        actions.Add(new MenuAction("最背面へ", !isBroadcastMode, () => MoveSelectedZOrder(int.MinValue)));
        if (includeEditVerbs)
        {
            actions.Add(new MenuAction("削除", !isBroadcastMode, () => DeleteSelectedStackedObjects()));
        }
        if (includeOther)
        {
            actions.Add(new MenuAction("その他", true, null, true, BuildGeneralMenuActions()));
        }
        return actions;
    }

    /// <summary>
    /// A radio entry that is checked when it matches the scene's current mic meter position.
    /// </summary>
    private MenuAction MicLevelMeterAction(WorldMicLevelMeterPosition position) =>
        new(
            WorldSettingsRules.MicLevelMeterPositionLabel(position),
            true,
            () => SetLocalMicLevelMeterPosition(position),
            Check: scene.Settings.MicLevelMeterPosition == position ? MenuCheck.RadioOn : MenuCheck.RadioOff);

    private MenuAction NameplateModeAction(WorldNameplateMode mode) =>
        new(
            WorldSettingsRules.NameplateModeLabel(mode),
            true,
            () => SetLocalNameplateMode(mode),
            Check: scene.Settings.NameplateMode == mode ? MenuCheck.RadioOn : MenuCheck.RadioOff);

    /// <summary>
    /// Anchor choices are disabled while the nameplate mode is None, since there is then no
    /// nameplate to anchor.
    /// </summary>
    private MenuAction NameplateAnchorAction(WorldNameplateAnchor anchor, bool separator = false) =>
        new(
            WorldSettingsRules.NameplateAnchorLabel(anchor),
            scene.Settings.NameplateMode != WorldNameplateMode.None,
            () => SetLocalNameplateAnchor(anchor),
            separator,
            Check: scene.Settings.NameplateAnchor == anchor ? MenuCheck.RadioOn : MenuCheck.RadioOff);

    /// <summary>
    /// Invalid values are ignored. A valid anchor updates the scene, is written to the client
    /// settings in its storage form, is saved at once, and triggers a redraw. Nothing is sent
    /// through WorldController, so the choice stays local.
    /// </summary>
    private void SetLocalNameplateAnchor(WorldNameplateAnchor anchor)
    {
        if (!WorldSettingsRules.IsValidNameplateAnchor(anchor)) return;
        scene.Settings.NameplateAnchor = anchor;
        AppSetting.Instance.worldClientSetting.nameplateAnchor =
            WorldSettingsRules.NameplateAnchorStorage(anchor);
        AppSetting.Instance.Save();
        SceneCanvas?.Invalidate();
    }

    /// <summary>
    /// Follows the same validate, apply, persist and redraw order as SetLocalNameplateAnchor, and
    /// also stays local to this client.
    /// </summary>
    private void SetLocalNameplateMode(WorldNameplateMode mode)
    {
        if (!WorldSettingsRules.IsValidNameplateMode(mode)) return;
        scene.Settings.NameplateMode = mode;
        AppSetting.Instance.worldClientSetting.nameplateMode =
            WorldSettingsRules.NameplateModeStorage(mode);
        AppSetting.Instance.Save();
        SceneCanvas?.Invalidate();
    }
}
