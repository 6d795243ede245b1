/*
 * Builds the contents of the world window's menu bar (edit, operation, insert, select, view,
 * avatar and help) as lists of MenuAction records, and holds the handlers those entries call. Each
 * Build method reads the current selection, scene, broadcast mode and saved settings when it runs,
 * so enabled flags and check marks show the state at the moment the menu is built. Submenus are
 * nested MenuAction lists, and separators are set by copying a record with a changed
 * IsSeparatorBefore. Avatar handlers change scene state, redraw the canvas and, where the change
 * is shared, submit a sync operation through WorldController and mark the cloud copy dirty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Foundation;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.Graphics.Canvas.UI.Xaml;

namespace PribeZa
{
    public sealed partial class LSSS_World
    {
        private IReadOnlyList<MenuAction> BuildEditMenu()
        {
            // Only items and images count as a selection here; an avatar selection leaves copy,
            // duplicate and delete disabled.
            bool hasSelection = selection.Kind == WorldObjectKind.Item || selection.Kind == WorldObjectKind.Image;
            bool editable = !isBroadcastMode;

            // Undo and redo also need the local user to own the world; paste and the other edits
            // are disabled in broadcast mode.
            var list = new List<MenuAction>
            {
                new(UndoMenuText(false), editable && WorldController.Instance.IsLocalWorldOwner && undoManager.CanUndo, UndoLastEdit),
                new(UndoMenuText(true), editable && WorldController.Instance.IsLocalWorldOwner && undoManager.CanRedo, RedoLastEdit),
                new("コピー\tCtrl+C", hasSelection, () => CopySelectedToClipboard(), IsSeparatorBefore: true),
                new("貼り付け\tCtrl+V", editable, () => TaskExtensions.Forget(PasteFromClipboardAsync(), "LSSS_World.PasteFromClipboard"), false),
                new("複製\tCtrl+D", hasSelection && editable, DuplicateSelected),
                new("削除\tDelete", hasSelection && editable, DeleteSelectedStackedObjects, IsSeparatorBefore: true),
                new("選択解除\tEsc", hasSelection, ClearSelection),
            };
            // With nothing selected, the menu ends with a disabled placeholder after a separator,
            // and no object operations or multi-selection entry are added.
            if (!hasSelection)
            {
                list.Add(new MenuAction("選択されていません", false, null, true));
                return list;
            }

            // 右クリックと全く同じ項目を出す。編集（削除など）は編集モードでないと効かない。
            var operations = BuildObjectMenuActions(selection, Array.Empty<WorldObjectRef>());
            // Only the first appended operation gets a separator, so the right-click items form
            // one group under the fixed edit items.
            for (int i = 0; i < operations.Count; i++)
            {
                list.Add(i == 0 ? operations[i] with { IsSeparatorBefore = true } : operations[i]);
            }
            // The multi-selection submenu appears only when more than one stacked object is
            // selected; a single selection is already covered by the operations above.
            if (SelectedStackedReferences().Count > 1)
            {
                list.Add(new MenuAction(
                    "複数選択",
                    true,
                    null,
                    true,
                    BuildMultiSelectionMenu()));
            }
            return list;
        }

        private IReadOnlyList<MenuAction> BuildOperationMenu()
        {
            // Only an item selection can produce specific actions; images, avatars, no selection,
            // or an item id no longer in the scene all fall through to the disabled placeholder.
            if (selection.Kind == WorldObjectKind.Item)
            {
                var item = scene.Items.Find(i => i.ItemId == selection.Id);
                if (item != null)
                {
                    var specific = BuildItemSpecificActions(item);
                    if (specific.Count > 0)
                    {
                        return specific;
                    }
                }
            }
            return new List<MenuAction> { new("操作できることはありません", false) };
        }

        private IReadOnlyList<MenuAction> BuildInsertMenu()
        {
            // Capacity is one submenu per category plus the two trailing entries added after the
            // loop.
            var list = new List<MenuAction>(WorldItemCatalog.Categories.Count + 2);
            foreach (var category in WorldItemCatalog.Categories)
            {
                var entries = new List<MenuAction>(category.Items.Count);
                foreach (var kind in category.Items)
                {
                    // The lambda captures this per-iteration copy of the kind it places.
                    var placed = kind;
                    // The canvas centre is read when the entry is clicked, not when the menu is
                    // built, so the item lands in the middle of the canvas at its current size.
                    entries.Add(new MenuAction(
                        WorldItemCatalog.DisplayName(kind),
                        !isBroadcastMode,
                        () => AddWorldItem(placed, new Point(SceneCanvas.ActualWidth / 2d, SceneCanvas.ActualHeight / 2d)),
                        false));
                }
                // Each category becomes a submenu; its heading and every entry are disabled in
                // broadcast mode.
                list.Add(new MenuAction(category.Name, !isBroadcastMode, null, false, entries));
            }
            list.Add(new MenuAction("アイテム一覧から選ぶ...", !isBroadcastMode, OpenItemCatalogWindow, true));
            list.Add(new MenuAction("画像を配置...", !isBroadcastMode, () => TaskExtensions.Forget(PlaceImageFromFileAsync(), "LSSS_World.AddPngFromFile"), false));
            return list;
        }

        private IReadOnlyList<MenuAction> BuildSelectMenu()
        {
            // The item and image submenus and the flat list below all come from the same stacked
            // order, so each list is shown newest first.
            var ordered = scene.Stacked;

            var list = new List<MenuAction>
            {
                new("アイテム", true, Children: BuildSelectEntries(ordered.OfType<WorldItemState>(), OpenItemListWindow, true)),
                new("画像", true, Children: BuildSelectEntries(ordered.OfType<WorldImageState>(), OpenImageListWindow, true)),
            };
            // The flat list of all objects gets "..." only when it has more than
            // MaxSelectMenuEntries entries, and it is appended after a separator, or not at all
            // when the scene has no stacked objects.
            var all = BuildSelectEntries(ordered, OpenItemListWindow);
            for (int i = 0; i < all.Count; i++)
            {
                list.Add(i == 0 ? all[i] with { IsSeparatorBefore = true } : all[i]);
            }
            return list;
        }

        /// <summary>選択メニューの項目一覧。元が空で alwaysMore のときは「ありません」を入れる。</summary>
        private List<MenuAction> BuildSelectEntries(
            IEnumerable<IWorldStackedObject> source,
            Action openList,
            bool alwaysMore = false)
        {
            // 新しく足された物ほど上に出す。一覧へ行かなくても直近の物が並ぶように、先頭から
            // MaxSelectMenuEntries 件だけ載せる（全部は出さない。置いた数に従って伸びるため）。
            var objects = source.Reverse().ToList();
            // One extra slot is reserved for the trailing "..." entry.
            var children = new List<MenuAction>(Math.Min(objects.Count, MaxSelectMenuEntries) + 1);
            foreach (var stacked in objects.Take(MaxSelectMenuEntries))
            {
                // The reference is taken once per entry so both the click and the context lambdas
                // act on this object even if the scene changes later.
                var reference = WorldSceneModel.ReferenceOf(stacked);
                children.Add(new MenuAction(
                    SelectEntryName(stacked),
                    true,
                    () => SelectStackedFromList(reference),
                    false,
                    Check: multiSelection.Contains(reference) ? MenuCheck.On : MenuCheck.Off,
                    Accent: SelectEntryAccent(stacked),
                    // 項目に指を乗せないと種別が分からなかったので、小メニューを出せる入口にする。
                    ContextInvoke: (x, y) => uiQueue.TryEnqueue(
                        () => ShowStackedMenuFromList(reference, x, y))));
            }
            // Example: an empty source with alwaysMore gives a disabled "none" entry followed by
            // "..." with a separator; an empty source without alwaysMore gives an empty list.
            if (children.Count == 0 && alwaysMore)
            {
                children.Add(new MenuAction("ありません", false));
            }
            if (alwaysMore || objects.Count > MaxSelectMenuEntries)
            {
                // The separator appears only when entries come before "...", so "..." is not split
                // from nothing.
                children.Add(new MenuAction("...", true, openList, children.Count > 0));
            }
            return children;
        }

        /// <summary>メニューの見出し。隠しているときは「（非表示）」を前へ出す。</summary>
        private string SelectEntryName(IWorldStackedObject stacked)
        {
            // Objects that are neither images nor items get an empty name, which still receives
            // the hidden prefix when invisible.
            string name = stacked switch
            {
                WorldImageState image => SelectImageName(image),
                WorldItemState item => WorldItemCatalog.DisplayName(item),
                _ => "",
            };
            return scene.IsEffectivelyVisible(stacked) ? name : $"（非表示）{name}";
        }

        /// <summary>画像は「画像（ファイル名）」で出す。ファイル名はなく表示名だけ入ったものもある。</summary>
        private static string SelectImageName(WorldImageState image)
        {
            // The original file name wins; the display name is the fallback when no file name is
            // stored.
            string file = string.IsNullOrWhiteSpace(image.OriginalFileName)
                ? image.DisplayName
                : image.OriginalFileName;
            // A name equal to the object id is treated as no name, so the entry reads only "画像"
            // instead of showing the id.
            return !string.IsNullOrWhiteSpace(file) && file != image.ObjectId
                ? $"画像（{file}）"
                : "画像";
        }

        /// <summary>ロックしている物だけ目立たせて出す。</summary>
        private MenuAccent SelectEntryAccent(IWorldStackedObject stacked)
            => scene.IsEffectivelyLocked(stacked) ? MenuAccent.Locked : MenuAccent.None;

        private IReadOnlyList<MenuAction> BuildViewMenu()
        {
            // Check marks for avatars, mouse cursor, status overlays and pin are read from
            // settings at build time, so reopening the menu shows the toggled state.
            var list = new List<MenuAction>
            {
                new("アイテム・画像一覧...", true, OpenItemListWindow),
                new("画像一覧...", true, OpenImageListWindow),
                new("表示グループ", true, null, false, BuildDisplayGroupMenu()),
                new("レイアウト支援", true, null, false, BuildLayoutAssistMenu()),
                new(MvCueMenuText, HasMvLyricsItem(), () => uiQueue.TryEnqueue(() => OpenMvCuePalette(null))),
                ViewZoomInAction(),
                ViewZoomOutAction(),
                ViewResetAction(false),
                ViewReflectAction(),
                new("アバターを表示", true, ToggleAvatarsVisible, true,
                    Check: scene.Settings.ShowAvatars ? MenuCheck.On : MenuCheck.Off),
                new("音量メーター", true, null, false, new List<MenuAction>
                {
                    MicLevelMeterAction(WorldMicLevelMeterPosition.None),
                    MicLevelMeterAction(WorldMicLevelMeterPosition.AboveHead),
                    MicLevelMeterAction(WorldMicLevelMeterPosition.BelowNameplate),
                }),
                new("名前の出し方", true, null, false, new List<MenuAction>
                {
                    NameplateModeAction(WorldNameplateMode.Plate),
                    NameplateModeAction(WorldNameplateMode.Plain),
                    NameplateModeAction(WorldNameplateMode.None),
                    NameplateAnchorAction(WorldNameplateAnchor.AboveHead, true),
                    NameplateAnchorAction(WorldNameplateAnchor.Feet, false),
                }),
                new("マウスカーソル", true, ToggleMouseCursor, false,
                    Check: AppSetting.Instance.worldClientSetting.mouseCursorVisible ? MenuCheck.On : MenuCheck.Off),
                new("ステータス・操作説明を表示", true, ToggleStatusOverlays, false,
                    Check: AppSetting.Instance.worldClientSetting.statusOverlaysVisible ? MenuCheck.On : MenuCheck.Off),
                new("最前面に固定 (ピン留め)", true, TogglePin, true,
                    Check: WindowPin.IsPinned(this) ? MenuCheck.On : MenuCheck.Off),
                ClientAreaOnlyAction(false),
            };
            return list;
        }

        private IReadOnlyList<MenuAction> BuildAvatarMenu()
        {
            // The local user id is used both for the general actions and to keep the local avatar
            // out of the per-person list below.
            string local = LocalWorldUserId();
            var list = new List<MenuAction>
            {
                new("アバター選択", true, null, false, BuildAvatarSelectActions()),
            };
            var general = BuildAvatarActions(local);
            // The local user's avatar actions are placed directly in this menu, after a separator
            // from the avatar picker.
            for (int i = 0; i < general.Count; i++)
            {
                list.Add(i == 0 ? general[i] with { IsSeparatorBefore = true } : general[i]);
            }

            bool first = true;
            foreach (var avatar in scene.Avatars)
            {
                // Self, the local user id and avatars not in the world are skipped, so only other
                // present participants get a submenu.
                if (avatar.IsSelf || avatar.UserId == local || !avatar.IsInWorld)
                {
                    continue;
                }
                // A participant with an empty name is listed by user id.
                string label = avatar.Name.Length > 0 ? avatar.Name : avatar.UserId;
                // Only the first participant submenu gets a separator, grouping all others under
                // the local actions.
                list.Add(new MenuAction(label, true, null, first, BuildAvatarActions(avatar.UserId)));
                first = false;
            }
            return list;
        }

        /// <summary>「アバター選択」の下。一覧から選ぶ入口と、登録済みのアバターへの切り替えを並べる。</summary>
        private List<MenuAction> BuildAvatarSelectActions()
        {
            var list = new List<MenuAction>
            {
                new("一覧から選ぶ...", true, () => uiQueue.TryEnqueue(AvatarPickerWindow.ShowPicker)),
            };
            // With an empty library the list holds the picker entry and a disabled "none
            // registered" line.
            var items = AvatarLibrary.Items;
            if (items.Count == 0)
            {
                list.Add(new MenuAction("登録しているアバターがありません", false, null, true));
                return list;
            }
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                // Id and name are copied to locals so each click lambda switches to its own
                // library entry.
                string id = item.Id, name = item.Name;
                // Example: an unnamed VRM entry reads "(名前なし) (VRM)".
                string label = (name.Length > 0 ? name : "(名前なし)") + (item.IsVrm ? " (VRM)" : "");
                list.Add(new MenuAction(label, true,
                    () => uiQueue.TryEnqueue(() => TaskExtensions.Forget(SwitchAvatarFromMenuAsync(id, name), "LSSS_World.SwitchAvatarFromMenu")),
                    i == 0, Check: item.IsActive ? MenuCheck.On : MenuCheck.Off));
            }
            return list;
        }

        /// <summary>メニュー・小メニューから呼べる、アバターの切り替え。</summary>
        private async Task SwitchAvatarFromMenuAsync(string id, string name)
        {
            // Choosing the avatar that is already active does nothing and shows no toast.
            if (AvatarLibrary.Find(id)?.IsActive == true)
            {
                return;
            }
            // SwitchAsync reports failure as a non-null message, which is shown as a warning; null
            // means the switch succeeded.
            string? error = await AvatarSwitchStrip.SwitchAsync(id);
            if (error != null)
            {
                ShowWorldToast(error, ToastLevel.Warning);
            }
            else
            {
                ShowWorldToast($"アバターを「{name}」に切り替えました", ToastLevel.Info);
            }
        }

        private List<MenuAction> BuildAvatarActions(string userId)
        {
            var avatar = scene.Avatars.Find(a => a.UserId == userId);
            if (avatar == null)
            {
                return new List<MenuAction> { new("アバターがいません", false) };
            }
            // Controllable gates the toggles such as visibility and reactions; moving the avatar
            // additionally needs editing outside broadcast mode.
            bool controllable = CanControlAvatar(userId);
            bool editable = !isBroadcastMode && controllable;
            bool visible = avatar.IsVisible;
            var list = new List<MenuAction>
            {
                new("ノリノリ", controllable, null, false, BuildAvatarGrooveActions(avatar)),
                new("音への反応", controllable, null, false, BuildAvatarVoiceReactionActions(avatar)),
                new("エモート...", true, () => OpenSelfEmotePicker(userId)),
                new(visible ? "非表示" : "表示", controllable, () => SetAvatarVisibility(userId, !visible), true),
                new("初期位置に戻す", editable, () => ResetAvatarPosition(userId)),
                new("アバターを画面内に戻す", editable, () => BringAvatarIntoView(userId)),
                // VRM が入らず ActiveVrm にも届かないとき、何が起きているかを画面で追えるようにする。
                new("VRM の情報...", vrmShare.InfoFor(userId) != null, () => TaskExtensions.Forget(ShowVrmInfoAsync(userId), "LSSS_World.ShowVrmInfo"), true),
            };

            // The VRM settings entry appears only for avatars that have a VRM path.
            if (WorldVrmTrial.PathFor(avatar).Length > 0)
            {
                list.Add(new MenuAction("VRM アバター設定...", true, OpenVrmSettings));
            }
            if (avatar.IsSelf && WorldVrmTrial.PathFor(avatar).Length > 0)
            {
                // Enabled when either hand index 0 or 1 reports mode 2.
                list.Add(new MenuAction("残した手を戻す\tEsc",
                    WorldVrmMotionHub.LocalHandMode(0) == 2
                        || WorldVrmMotionHub.LocalHandMode(1) == 2,
                    () => ReleaseHeldVrmHands()));
                list.Add(new MenuAction(WorldVrmMotionRecorder.Active ? "動きの記録を止める"
                    : "動きを記録 (解析用)", true, ToggleVrmMotionLog));
            }
            // The local avatar can register or drop its own VRM; for others, the same pick and
            // clear entries exist only on a test instance.
            if (avatar.IsSelf)
            {
                list.Add(new MenuAction("VRM を登録して使う...", true, () => PickVrmForAvatar(userId), true));
                list.Add(new MenuAction("VRM をやめる",
                    WorldVrmTrial.PathFor(avatar).Length > 0,
                    () => ClearVrmForAvatar(avatar)));
            }
            else if (StartupOptions.IsTestInstance)
            {
                // 検証用に、選んだ VRM を指定の人に差す経路も残す。
                list.Add(new MenuAction("VRM で表示 (検証)...", true, () => PickVrmForAvatar(userId), true));
                list.Add(new MenuAction("VRM をやめる",
                    WorldVrmTrial.PathFor(avatar).Length > 0,
                    () => ClearVrmForAvatar(avatar)));
            }
            return list;
        }

        private void ToggleVmcReceiver()
        {
            // Toggle: a running receiver is stopped; otherwise it is started on port 39539, the
            // port the toast then reports.
            if (VmcReceiver.IsRunning)
            {
                VmcReceiver.Stop();
                ShowWorldToast("VMC の受信を止めました", ToastLevel.Info);
                return;
            }
            if (VmcReceiver.Start(39539, out string error))
            {
                ShowWorldToast(
                    $"VMC を 127.0.0.1:{39539} で待っています。VSeeFace などの送り先をここへ向けてください",
                    ToastLevel.Info);
            }
            else
            {
                ShowWorldToast($"VMC を待ち受けられません: {error}", ToastLevel.Warning);
            }
        }

        private void PickVrmForAvatar(string userId)
        {
            IntPtr hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
            // An empty or null path means the dialog was cancelled, and nothing changes.
            string path = FileDialogs.OpenFile(hwnd, "アバターに使う VRM", "VRM", ".vrm", null);
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            // The path is set and the canvas redrawn first; only for the local user is the VRM
            // also shared, in the background with this window's XamlRoot for any dialogs.
            WorldVrmTrial.Set(userId, path);
            SceneCanvas?.Invalidate();
            if (userId == LocalWorldUserId())
            {
                TaskExtensions.Forget(ShareSelfVrmAsync(path, this.Content.XamlRoot), "LSSS_World.ShareSelfVrm");
            }
        }

        private void ClearVrmForAvatar(WorldAvatarState avatar)
        {
            // Clearing always empties the per-user path; for the local avatar the self path is
            // cleared too and sharing is deactivated in the background.
            WorldVrmTrial.Set(avatar.UserId, "");
            if (avatar.IsSelf)
            {
                WorldVrmTrial.SetSelf("");
                TaskExtensions.Forget(WorldVrmShare.DeactivateSelfAsync(), "LSSS_World.DeactivateSelfVrm");
            }
            SceneCanvas?.Invalidate();
        }

        /// <summary>VRM の出所とライセンスを画面に出す。</summary>
        private async Task ShowVrmInfoAsync(string userId)
        {
            // The info is looked up again because the menu may have been built before it changed;
            // if it is gone, no dialog opens.
            var info = vrmShare.InfoFor(userId);
            if (info == null)
            {
                return;
            }
            var dialog = new ContentDialog
            {
                XamlRoot = this.Content.XamlRoot,
                Title = "VRM の情報",
                Content = new TextBlock
                {
                    Text = WorldVrmShare.DescribeLicense(info),
                    TextWrapping = TextWrapping.Wrap,
                    IsTextSelectionEnabled = true,
                },
                CloseButtonText = "閉じる",
            };
            await DialogHost.ShowAsync(dialog);
        }

        /// <summary>アバターの表示・非表示を切り替え、ほかの参加者へも送る。</summary>
        private void SetAvatarVisibility(string userId, bool visible)
        {
            var avatar = scene.Avatars.Find(a => a.UserId == userId);
            // Returns without sending anything when the avatar is gone, already in the requested
            // state, or not controllable by this user.
            if (avatar == null || avatar.IsVisible == visible || !CanControlAvatar(userId))
            {
                return;
            }
            avatar.IsVisible = visible;
            // Hiding the selected avatar also drops the selection so the overlay does not stay on
            // an invisible avatar.
            if (!visible && selection.Kind == WorldObjectKind.Avatar && selection.Id == userId)
            {
                selection = WorldObjectRef.None;
            }
            RefreshSelectionOverlay();
            SceneCanvas?.Invalidate();
            // The change is submitted as a committed operation so other participants apply the
            // same visibility.
            WorldController.Instance.SubmitCommittedOperation(new WorldSyncOperation
            {
                Kind = WorldSyncOperationKind.AvatarVisibility,
                TargetUserId = userId,
                IsVisible = visible,
            });
        }

        /// <summary>アバターを初期位置と初めの大きさに戻す。</summary>
        private void ResetAvatarPosition(string userId)
        {
            if (!RequireEditingMode("アバターの配置変更"))
            {
                return;
            }
            // The avatar's index in the scene list is passed to InitialAvatarRect, so the starting
            // rect depends on its position in that list.
            int index = scene.Avatars.FindIndex(x => x.UserId == userId);
            if (index < 0)
            {
                return;
            }
            var reference = new WorldObjectRef(WorldObjectKind.Avatar, userId);
            scene.SetRect(reference, InitialAvatarRect(index, scene.Avatars[index]));
            RefreshSelectionOverlay();
            SceneCanvas?.Invalidate();
            // A transform operation is submitted only when one can be built for the reference; the
            // cloud copy is marked dirty either way.
            if (TryBuildTransformOperation(reference, out var operation))
            {
                WorldController.Instance.SubmitCommittedOperation(operation);
            }
            MarkCloudDirty("ResetAvatarPosition");
        }

        /// <summary>画面の端へ消えてしまったアバターを画面の真ん中へ戻す。
        /// 続けて押すと大きさも初めに戻す。</summary>
        private void BringAvatarIntoView(string userId)
        {
            if (!RequireEditingMode("アバターの配置変更"))
            {
                return;
            }
            int index = scene.Avatars.FindIndex(x => x.UserId == userId);
            if (index < 0)
            {
                return;
            }
            var avatar = scene.Avatars[index];
            var current = new WorldRect(avatar.X, avatar.Y, avatar.Width, avatar.Height);
            // Rectangles closer than half a unit on every side count as the same, so rounding from
            // drawing does not break the repeat-press check.
            bool SameRect(WorldRect a, WorldRect b) =>
                Math.Abs(a.X - b.X) < 0.5 && Math.Abs(a.Y - b.Y) < 0.5
                && Math.Abs(a.Width - b.Width) < 0.5 && Math.Abs(a.Height - b.Height) < 0.5;
            // && binds tighter than ||: the avatar counts as centred either when the last
            // bring-into-view was this user and its rect is unchanged since then, or when its
            // centre already sits within half a unit of the stage centre.
            bool alreadyCentered = lastBroughtIntoView is { } last
                && last.Item1 == userId && SameRect(last.Item2, current)
                || Math.Abs(current.X + current.Width / 2d - StageCanvas.CenterX) < 0.5
                && Math.Abs(current.Y + current.Height / 2d - StageCanvas.CenterY) < 0.5;
            // First press keeps the current size; a second press, when already centred, takes the
            // initial size instead.
            var home = alreadyCentered
                ? InitialAvatarRect(index, avatar)
                : current;
            var reference = new WorldObjectRef(WorldObjectKind.Avatar, userId);
            // The rect is centred on the stage; example: centre (500, 300) with a 200 by 100
            // avatar gives X 400, Y 250.
            scene.SetRect(reference, new WorldRect(
                StageCanvas.CenterX - home.Width / 2d,
                StageCanvas.CenterY - home.Height / 2d,
                home.Width,
                home.Height));
            // The rect is read from the avatar after SetRect, so an immediate second press finds
            // the same rect and counts as already centred.
            lastBroughtIntoView = (userId, new WorldRect(avatar.X, avatar.Y, avatar.Width, avatar.Height));
            RefreshSelectionOverlay();
            SceneCanvas?.Invalidate();
            if (TryBuildTransformOperation(reference, out var operation))
            {
                WorldController.Instance.SubmitCommittedOperation(operation);
            }
            MarkCloudDirty("BringAvatarIntoView");
            // The toast tells the user whether the size was reset, or that pressing again will
            // reset it.
            ShowWorldToast(
                alreadyCentered
                    ? "アバターを画面の真ん中に戻し、大きさも初めに戻しました"
                    : "アバターを画面の真ん中に戻しました (もう一度押すと大きさも初めに戻します)",
                ToastLevel.Info);
        }

        private IReadOnlyList<MenuAction> BuildHelpMenu()
        {
            var guide = new List<MenuAction>
            {
                new("ワールドの使い方", true, () => TaskExtensions.Forget(ShowWorldGuideAsync(false), "LSSS_World.ShowWorldGuide")),
                new("ワールドを選ぶ", !isBroadcastMode && WorldController.Instance.IsLocalRoomOwner, OpenLibraryWindow),
                new("アイテムを追加", !isBroadcastMode, OpenItemCatalogWindow),
                new("保存と配信モードを再確認", true, () => TaskExtensions.Forget(ShowWorldGuideAsync(true), "LSSS_World.ShowWorldGuide")),
                new("配信パネルを開く", WorldController.Instance.IsLocalWorldOwner, OpenBroadcastPanelWindow),
            };
            var list = new List<MenuAction>
            {
                new("操作説明ガイド", true, null, false, guide),
                new(WorldErrorLog.Count == 0 ? "エラーログ..." : $"エラーログ... ({WorldErrorLog.Count})", true, OpenErrorLogWindow, true),
                new("バージョン情報", true, ShowVersionInformation, false),
            };
            return list;
        }

        private void ClearSelection()
        {
            // Clears the multi-selection and then refreshes the overlay so no selection frame
            // stays drawn.
            ClearMultiSelection();
            RefreshSelectionOverlay();
        }

        private void DeleteSelected()
        {
            // Outside editing mode nothing is deleted; RequireEditingMode is given the action name
            // for its message.
            if (!RequireEditingMode("削除"))
            {
                return;
            }
            // Only image and item selections are deleted; avatars and an empty selection are
            // ignored.
            if (selection.Kind == WorldObjectKind.Image)
            {
                DeleteSelectedImage();
            }
            else if (selection.Kind == WorldObjectKind.Item)
            {
                DeleteSelectedItem();
            }
        }

        internal bool OpenSelfEmotePickerForTest()
        {
            // Returns false when there is no self avatar id, so the caller can tell the picker did
            // not open.
            string userId = SelfAvatarUserIdForTest();
            if (userId.Length == 0)
            {
                return false;
            }
            OpenSelfEmotePicker(userId);
            return true;
        }

        private void OpenSelfEmotePicker(string userId)
        {
            // An empty user id opens nothing.
            if (userId.Length == 0)
            {
                return;
            }
            // The picker is anchored at the canvas centre, converted from client to screen
            // coordinates.
            var screen = ClientPointToScreen(new Point(
                SceneCanvas.ActualWidth / 2, SceneCanvas.ActualHeight / 2));
            WorldController.Instance.RequestOpenEmotePicker(
                userId, screen.X, screen.Y,
                scene.Settings.MicLevelMeterPosition != WorldMicLevelMeterPosition.None);
        }

        // 操作説明・ステータスの枠の表示切り替え。保存し、すでに開いている窓があれば即時反映する。
        private void ToggleStatusOverlays()
        {
            var setting = AppSetting.Instance.worldClientSetting;
            setting.statusOverlaysVisible = !setting.statusOverlaysVisible;
            AppSetting.Instance.Save();
            ApplyStatusOverlayVisibility();
        }

        // 自他すべてのアバター表示を一括で切り替える。設定に残して次回からも引き継がれるようにする。
        private void ToggleAvatarsVisible()
        {
            // The new value is written both to the scene settings and to the saved client setting
            // so the next session starts the same way.
            bool visible = !scene.Settings.ShowAvatars;
            scene.Settings.ShowAvatars = visible;
            AppSetting.Instance.worldClientSetting.avatarsVisible = visible;
            AppSetting.Instance.Save();
            // Hiding avatars drops any avatar selection, since it could no longer be seen.
            if (!visible && selection.Kind == WorldObjectKind.Avatar)
            {
                selection = WorldObjectRef.None;
            }
            RefreshSelectionOverlay();
            SceneCanvas?.Invalidate();
        }

        // ワールド内で送る自分のマウスカーソルの表示をメニューから切り替える。設定に残してすぐ保存する。
        private void ToggleMouseCursor()
        {
            var setting = AppSetting.Instance.worldClientSetting;
            // The saved setting is flipped first so the check below sees the new value.
            setting.mouseCursorVisible = !setting.mouseCursorVisible;

            // 非表示にしたときは、隠れた状態を送ってほかの画面からも消す。
            string localUserId = LocalWorldUserId();
            // Only hiding sends a message, and only when the local user has a cursor in the scene;
            // turning the cursor back on sends nothing here.
            if (!setting.mouseCursorVisible && localUserId.Length > 0
                && scene.MouseCursors.TryGetValue(localUserId, out var cursor))
            {
                cursor.IsVisible = false;
                SubmitMouseCursorPreview(cursor);
            }

            // Saved after the hidden state is sent, then the canvas is redrawn to drop or show the
            // local cursor.
            AppSetting.Instance.Save();
            SceneCanvas?.Invalidate();
        }
    }
}
