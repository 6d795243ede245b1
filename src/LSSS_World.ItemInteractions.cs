/*
 * Turns local pointer input over game items into normalized positions inside each item, applies
 * them to the local item state at once and sends them to WorldController as preview or committed
 * sync operations. The per-kind fields activePaddleItemId, activePongItemId and activeCheersItemId
 * record which item holds the local interaction, so moving onto another item first sends a hide or
 * leave for the old one. The breakout, pong and cheers pointer handlers share lastPaddleSentMs,
 * which throttles their network sends to one per 16 ms. The file also builds the hover status
 * tooltip and places floating start buttons under game items. Cheers clicks are timed against the
 * system double-click time so a single click can be held back and cancelled.
 */
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Microsoft.UI.Dispatching;
using MessagePack;
using System.ComponentModel;
using System.Text.Json;
using Windows.Storage;
using Microsoft.Web.WebView2.Core;
using Application = Microsoft.UI.Xaml.Application;
using Button = Microsoft.UI.Xaml.Controls.Button;
using Color = Windows.UI.Color;
using Image = Microsoft.UI.Xaml.Controls.Image;
using LockedBackgroundScrollMode = Microsoft.UI.Xaml.Controls.BackgroundSizing;
using Orientation = Microsoft.UI.Xaml.Controls.Orientation;
using RichEditBox = Microsoft.UI.Xaml.Controls.RichEditBox;
using RichTextBlock = Microsoft.UI.Xaml.Controls.RichTextBlock;
using RichTextBlockOverflow = Microsoft.UI.Xaml.Controls.RichTextBlockOverflow;
using System.Runtime.InteropServices;

namespace PribeZa;

public sealed partial class LSSS_World : Window
{
    /// <summary>
    /// Maps the pointer into item-relative 0..1 coordinates; for example, an item at X=100 with
    /// Width=200 and a pointer at X=150 gives x=0.25. The local paddle is updated on every call,
    /// but the sync send happens at most once per 16 ms.
    /// </summary>
    private void HandleBreakoutPaddlePointer(WorldBreakoutItemState game, WorldPoint world)
    {
        string userId = LocalWorldUserId();
        // With no avatar flagged as self there is no user to attribute the paddle to, so nothing
        // is changed or sent.
        if (string.IsNullOrWhiteSpace(userId))
        {
            return;
        }
        // When the pointer moves from one breakout item to another, the old item's paddle is
        // hidden first so peers see it leave.
        if (!string.IsNullOrEmpty(activePaddleItemId) && activePaddleItemId != game.ItemId)
        {
            HideLocalBreakoutPaddle();
        }
        // Math.Max(1, ...) stops a zero or tiny width from dividing by zero or producing huge
        // ratios.
        double x = Math.Clamp((world.X - game.X) / Math.Max(1, game.Width), 0, 1);
        // The paddle is kept in the lower part of the field: a pointer near the top is pinned to
        // 2/3, and one at the bottom is limited to 0.95.
        double y = Math.Clamp((world.Y - game.Y) / Math.Max(1, game.Height), 2.0 / 3.0, 0.95);
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        game.SetPaddle(userId, x, y, true, now);
        activePaddleItemId = game.ItemId;
        // TickCount64 is monotonic, so the throttle is unaffected by wall-clock changes. A send
        // from the pong or cheers handler also resets this shared timestamp.
        long tick = Environment.TickCount64;
        // A throttled move returns here without sending and without invalidating the canvas.
        if (tick - lastPaddleSentMs < 16)
        {
            return;
        }
        lastPaddleSentMs = tick;
        SubmitPaddleInput(game, userId, x, y, true);
        SceneCanvas.Invalidate();
    }

    /// <summary>
    /// The side is picked from the horizontal position: the left quarter gives -1, the right
    /// quarter gives 1, and the middle half hides the paddle. A retainedSide of -1 or 1 overrides
    /// this, so x=0.5 with retainedSide=1 still drives the right paddle.
    /// </summary>
    private void HandlePongPaddlePointer(WorldPongItemState game, WorldPoint world, int retainedSide = 0)
    {
        double x = Math.Clamp((world.X - game.X) / Math.Max(1, game.Width), 0, 1);
        int side = retainedSide is -1 or 1 ? retainedSide : x <= 0.25 ? -1 : x >= 0.75 ? 1 : 0;
        if (side == 0)
        {
            HideLocalPongPaddle();
            return;
        }
        string userId = LocalWorldUserId();
        // The side check runs before the user check, so a pointer in the middle hides the paddle
        // even before a user is known.
        if (userId.Length == 0)
        {
            return;
        }
        if (activePongItemId.Length > 0 && activePongItemId != game.ItemId)
        {
            HideLocalPongPaddle();
        }
        // Only the vertical position moves a pong paddle, so x is reduced to the side and not sent
        // as a coordinate.
        double normalizedY = Math.Clamp((world.Y - game.Y) / Math.Max(1, game.Height), 0, 1);
        long unix = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        game.SetPaddle(userId, side, normalizedY, true, unix);
        activePongItemId = game.ItemId;
        long tick = Environment.TickCount64;
        if (tick - lastPaddleSentMs >= 16)
        {
            lastPaddleSentMs = tick;
            // (side + 1) / 2 maps -1 to 0 and 1 to 1, so X carries the side. Moves go out as
            // previews, not committed operations.
            SubmitGameInput(game, userId, "move", (side + 1) / 2d, normalizedY, true, true);
        }
        SceneCanvas.Invalidate();
    }

    /// <summary>
    /// UpdatePointer reports whether this move caused a clink. Sounds are played only on the
    /// instance that is the local controller, so other instances do not play them a second time.
    /// </summary>
    private void HandleCheersPointer(WorldCheersItemState game, WorldPoint world)
    {
        string userId = LocalWorldUserId();
        if (userId.Length == 0) return;
        if (activeCheersItemId.Length > 0 && activeCheersItemId != game.ItemId) HideLocalCheersPointer();
        double normalizedX = Math.Clamp((world.X - game.X) / Math.Max(1, game.Width), 0, 1);
        double normalizedY = Math.Clamp((world.Y - game.Y) / Math.Max(1, game.Height), 0, 1);
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        bool clinked = game.UpdatePointer(userId, normalizedX, normalizedY, now);
        if (WorldController.Instance.IsLocalController)
        {
            // ConsumePour takes any pending pour for this user, so each pour sound plays once.
            if (game.ConsumePour(userId)) WorldGameSounds.Play(WorldGameSound.Pour);
            if (clinked) WorldGameSounds.Play(WorldGameSound.Cheers);
        }
        activeCheersItemId = game.ItemId;
        long tick = Environment.TickCount64;
        if (tick - lastPaddleSentMs >= 16)
        {
            lastPaddleSentMs = tick;
            SubmitGameInput(game, userId, "move", normalizedX, normalizedY, true, true);
        }
        SceneCanvas.Invalidate();
    }

    /// <summary>
    /// Starts a 650 ms one-shot timer that pins the user's pointer at the press position. It does
    /// this only if the press is still an unmoved manipulation of the same cheers item when the
    /// timer fires.
    /// </summary>
    private void BeginCheersLongPress(WorldObjectRef reference, WorldPoint world)
    {
        // Any earlier hold timer is stopped and the triggered flag is cleared, so a stale press
        // cannot pin.
        StopCheersLongPressTimer();
        cheersLongPressTriggered = false;
        if (reference.Kind != WorldObjectKind.Item) return;
        var item = scene.Items.Find(x => x.ItemId == reference.Id);
        if (item is not WorldCheersItemState cheers) return;
        string userId = LocalWorldUserId();
        // A user who is already pinned gets no long press.
        if (userId.Length == 0 || cheers.IsPinned(userId)) return;
        // The press position is stored so the timer pins where the press began, not where the
        // pointer is later.
        cheersHoldPosition = world;
        var timer = DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(650);
        timer.IsRepeating = false;
        timer.Tick += (_, _) =>
        {
            StopCheersLongPressTimer();
            // Manipulation state is checked when the timer fires, because the user may have
            // released, dragged or switched objects during the 650 ms.
            if (!manipulating || manipulationMoved || activeObject.Kind != WorldObjectKind.Item || activeObject.Id != cheers.ItemId) return;
            string currentUserId = LocalWorldUserId();
            if (currentUserId.Length == 0) return;
            double normalizedX = Math.Clamp((cheersHoldPosition.X - cheers.X) / Math.Max(1.0, cheers.Width), 0, 1);
            double normalizedY = Math.Clamp((cheersHoldPosition.Y - cheers.Y) / Math.Max(1.0, cheers.Height), 0, 1);
            long unixNow = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            cheers.SetPinned(currentUserId, true, normalizedX, normalizedY, unixNow);
            activeCheersItemId = cheers.ItemId;
            // The flag marks that this press turned into a pin, for code that reads it after the
            // press.
            cheersLongPressTriggered = true;
            // A pin is a discrete action, so it is committed and not sent as a preview.
            SubmitGameInput(cheers, currentUserId, "pin", normalizedX, normalizedY, true, false);
            SceneCanvas.Invalidate();
        };
        cheersHoldTimer = timer;
        timer.Start();
    }

    private void StopCheersLongPressTimer()
    {
        cheersHoldTimer?.Stop();
        cheersHoldTimer = null;
    }

    /// <summary>
    /// Clears the active id before any other check, so repeated calls do nothing, and a missing
    /// item or user still leaves no stale id. The paddle is reset to the centre (0.5, 0.86) and
    /// marked inactive, both locally and in the sync operation.
    /// </summary>
    private void HideLocalBreakoutPaddle()
    {
        if (string.IsNullOrEmpty(activePaddleItemId))
        {
            return;
        }
        string itemId = activePaddleItemId;
        activePaddleItemId = "";
        string userId = scene.Avatars.Find(avatar => avatar.IsSelf)?.UserId ?? "";
        if (scene.Items.Find(x => x.ItemId == itemId) is not WorldBreakoutItemState game || string.IsNullOrWhiteSpace(userId))
        {
            return;
        }
        long unix = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        game.SetPaddle(userId, 0.5, 0.86, false, unix);
        SubmitPaddleInput(game, userId, 0.5, 0.86, false);
        SceneCanvas.Invalidate();
    }

    /// <summary>
    /// Pong leave uses side -1 and mid-height 0.5 with active false, and it is committed so peers
    /// reliably drop the paddle.
    /// </summary>
    private void HideLocalPongPaddle()
    {
        if (activePongItemId.Length == 0) return;
        string itemId = activePongItemId;
        activePongItemId = "";
        string userId = LocalWorldUserId();
        if (scene.Items.Find(x => x.ItemId == itemId) is not WorldPongItemState game || userId.Length == 0) return;
        game.SetPaddle(userId, -1, 0.5, false, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        SubmitGameInput(game, userId, "leave", 0, 0.5, false, false);
        SceneCanvas.Invalidate();
    }

    /// <summary>
    /// Clears the cheers interaction id first, then removes the user from the item locally and
    /// sends a committed leave.
    /// </summary>
    private void HideLocalCheersPointer()
    {
        if (activeCheersItemId.Length == 0) return;
        string itemId = activeCheersItemId;
        activeCheersItemId = "";
        string userId = LocalWorldUserId();
        if (scene.Items.Find(x => x.ItemId == itemId) is not WorldCheersItemState game || userId.Length == 0) return;
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        game.Leave(userId, now);
        SubmitGameInput(game, userId, "leave", 0.5, 0.5, false, false);
        SceneCanvas.Invalidate();
    }

    /// <summary>
    /// Each hide does nothing when its own active id is empty, so calling all three is harmless.
    /// </summary>
    private void HideLocalInteractivePointers()
    {
        HideLocalBreakoutPaddle();
        HideLocalPongPaddle();
        HideLocalCheersPointer();
    }

    /// <summary>
    /// Clears the status item on every move so that only a qualifying item under the current
    /// pointer keeps the tooltip. Only the listed kinds set hoveredStatusItemId.
    /// </summary>
    private void UpdateItemHoverStatus(Point clientPoint)
    {
        hoveredStatusClientPoint = clientPoint;
        hoveredStatusItemId = "";
        UpdateTurnLabelPointer(clientPoint);
        if (TryClientToWorld(clientPoint, out WorldPoint world))
        {
            WorldObjectRef hit = scene.HitTest(world, true);
            WorldItemState hoveredItem = hit.Kind == WorldObjectKind.Item
                ? scene.Items.Find(item => item.ItemId == hit.Id)
                : null;
            if (hoveredItem is WorldClockItemState or WorldCalendarItemState or WorldTimerItemState or WorldCounterItemState or WorldDiceItemState or WorldRouletteItemState or WorldBuzzerItemState)
            {
                hoveredStatusItemId = hit.Id;
            }
            // Hovering a game that offers a start button records that item and the time, which
            // feeds the 450 ms linger in RefreshGameStartButtons.
            if (hoveredItem is not null && ShouldShowGameStartButton(hoveredItem))
            {
                hoveredGameItemId = hit.Id;
                lastGameItemHoverMs = Environment.TickCount64;
            }
            else if (hoveredGameButtonItemId.Length == 0)
            {
                hoveredGameItemId = "";
            }
        }
        RefreshItemHoverStatus();
    }

    /// <summary>
    /// The enter and exit margins are converted from pixels to world lengths, so the turn label
    /// reacts at a fixed on-screen distance at any zoom.
    /// </summary>
    private void UpdateTurnLabelPointer(Point clientPoint)
    {
        WorldViewport viewport = CurrentViewport();
        if (!viewport.IsUsable || !TryClientToWorld(clientPoint, out WorldPoint world))
        {
            renderer.ClearLocalPointer();
            return;
        }
        renderer.SetLocalPointer(
            world,
            viewport.ClientLengthToWorld(TurnLabelEnterMarginPx),
            viewport.ClientLengthToWorld(TurnLabelExitMarginPx));
    }

    private void ReleaseTurnLabelPointer()
    {
        // While a start button is hovered, its enter handler has already set the pointer, so it is
        // not cleared.
        if (hoveredGameButtonItemId.Length == 0)
        {
            renderer.ClearLocalPointer();
        }
    }

    private void RefreshItemInteractionOverlay()
    {
        RefreshItemHoverStatus();
        RefreshGameStartButtons();
        RefreshBrowserOverlay();
    }

    private void ShowNotYourTurnNotice()
    {
        // The notice stays up until this deadline, and RefreshItemHoverStatus checks it on each
        // refresh.
        notYourTurnNoticeUntilMs = Environment.TickCount64 + NotYourTurnNoticeMs;
        RefreshItemHoverStatus();
    }

    /// <summary>
    /// Puts the tooltip 14 px right of and 18 px below the pointer, and flips it left or up when it
    /// would pass within 4 px of the canvas edge. Before the first layout pass it assumes a size of
    /// 250×34. For example, with a canvas width of 800, a pointer X of 700 and a width of 250, left
    /// starts at 714; since 964 &gt; 796, it becomes max(4, 436) = 436.
    /// </summary>
    private void RefreshItemHoverStatus()
    {
        if (ItemHoverStatusPanel is null || ItemHoverStatusText is null)
        {
            return;
        }
        WorldItemState item = hoveredStatusItemId.Length == 0
            ? null
            : scene.Items.Find(candidate => candidate.ItemId == hoveredStatusItemId);
        // The not-your-turn notice takes precedence over any item status until it expires.
        string status = Environment.TickCount64 < notYourTurnNoticeUntilMs
            ? NotYourTurnNoticeText
            : item is null ? "" : ItemHoverStatus(item);
        if (status.Length == 0)
        {
            ItemHoverStatusPanel.Visibility = Visibility.Collapsed;
            return;
        }
        ItemHoverStatusText.Text = status;
        ItemHoverStatusPanel.Visibility = Visibility.Visible;
        double measuredWidth = ItemHoverStatusPanel.ActualWidth > 0 ? ItemHoverStatusPanel.ActualWidth : 250;
        double measuredHeight = ItemHoverStatusPanel.ActualHeight > 0 ? ItemHoverStatusPanel.ActualHeight : 34;
        double left = hoveredStatusClientPoint.X + 14;
        double top = hoveredStatusClientPoint.Y + 18;
        if (left + measuredWidth > SceneCanvas.ActualWidth - 4)
        {
            left = Math.Max(4, hoveredStatusClientPoint.X - measuredWidth - 14);
        }
        if (top + measuredHeight > SceneCanvas.ActualHeight - 4)
        {
            top = Math.Max(4, hoveredStatusClientPoint.Y - measuredHeight - 14);
        }
        Canvas.SetLeft(ItemHoverStatusPanel, left);
        Canvas.SetTop(ItemHoverStatusPanel, top);
    }

    /// <summary>
    /// For a countdown, the remaining seconds are StartSeconds minus whole elapsed seconds, floored
    /// at 0. For example, StartSeconds=60 and an elapsed time of 61500 ms give max(0, 60-61)=0, and
    /// the countdown is reported as completed. The clock and calendar show local time.
    /// </summary>
    private string ItemHoverStatus(WorldItemState item)
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        return item switch
        {
            WorldClockItemState clock => $"時計：動作中  {DateTime.Now.ToString(ClockHoverFormat(clock))}（{(clock.IsAnalog ? "アナログ" : "デジタル")}）",
            WorldCalendarItemState => $"カレンダー：今日  {DateTime.Today:yyyy/MM/dd (ddd)}",
            WorldCountdownItemState countdown => TimerHoverStatus("カウントダウン", countdown, Math.Max(0, countdown.StartSeconds - countdown.ElapsedMs(now) / 1000), countdown.ElapsedMs(now) >= countdown.StartSeconds * 1000L),
            WorldCountupItemState countup => TimerHoverStatus("カウントアップ", countup, countup.ElapsedMs(now) / 1000, false),
            WorldCounterItemState counter => $"カウンター：{counter.Count:N0}",
            WorldVoiceGraphItemState graph => VoiceGraphHoverStatus(graph, now),
            WorldDiceItemState dice => DiceHoverStatus(dice, now),
            WorldRouletteItemState roulette => RouletteHoverStatus(roulette, now),
            WorldBuzzerItemState buzzer => BuzzerHoverStatus(buzzer),
            _ => ""
        };
    }

    /// <summary>
    /// Status precedence is rolling, then never rolled (RollStartedUnixMs ≤ 0, which prompts a
    /// double-click), then the current face. A non-sphere d100 shows its face split into tens and
    /// ones, with the tens padded to two digits, such as "00 + 7".
    /// </summary>
    private static string DiceHoverStatus(WorldDiceItemState dice, long unixNowMs)
    {
        string mode = dice.RollTogether ? "・同時に振る" : "";
        string label = dice.IsCoin ? $"コイン（表・裏{mode}）" : $"サイコロ（{dice.Sides}面{mode}）";
        if (dice.IsRolling(unixNowMs))
        {
            return label + "：" + (dice.IsCoin ? "投げています…" : "振っています…");
        }
        if (dice.RollStartedUnixMs <= 0)
        {
            return label + "：" + (dice.IsCoin
                ? "ダブルクリックで投げる"
                : "ダブルクリックで振る");
        }
        if (dice.IsCoin)
        {
            return label + "：" + WorldDiceItemState.CoinFaceName(dice.DisplayFace);
        }
        if (dice.Sides == 100 && !dice.Sphere100)
        {
            (int tens, int ones) = WorldDiceScene.SplitHundred(dice.DisplayFace);
            return $"{label}：出た目 {dice.DisplayFace}（{tens * 10:00} + {ones}）";
        }
        return $"{label}：出た目 {dice.DisplayFace}";
    }

    /// <summary>
    /// While recording, the user name is shown or a generic fallback is used. A waiting take
    /// reports that recording starts on sound, and an active take shows live duration against the
    /// limit.
    /// </summary>
    private static string VoiceGraphHoverStatus(WorldVoiceGraphItemState graph, long unixNowMs)
    {
        if (graph.IsRecording(unixNowMs))
        {
            string name = graph.RecordingUserName.Length > 0 ? graph.RecordingUserName : "誰か";
            if (graph.IsWaitingForSound)
            {
                return "ボイスグラフ：" + name + " が声待ち（声を出すと開始）";
            }
            return $"ボイスグラフ：{name} が録音中  {graph.LiveTake.DurationSeconds:0.0} / {graph.RecordSeconds} 秒";
        }
        if (graph.Take.IsEmpty)
        {
            return "ボイスグラフ：ダブルクリックで録音（未録音）";
        }
        // A finished take shows its owner, its duration to one decimal and a rounded BPM.
        string who = graph.TakeUserName.Length > 0 ? graph.TakeUserName : "録音済み";
        return $"ボイスグラフ：{who}  {graph.Take.DurationSeconds:0.0} 秒  " +
               $"BPM {Math.Round(graph.TakeBpm):0}";
    }

    /// <summary>
    /// The 24-hour setting picks HH, and otherwise hh with an AM/PM designator; seconds are added
    /// only when enabled.
    /// </summary>
    private static string ClockHoverFormat(WorldClockItemState clock) => clock.Is24Hour
        ? clock.ShowSeconds ? "HH:mm:ss" : "HH:mm"
        : clock.ShowSeconds ? "hh:mm:ss tt" : "hh:mm tt";

    private static string TimerHoverStatus(string name, WorldTimerItemState timer, long seconds, bool completed)
    {
        // State precedence is running, then completed, then paused (time already accumulated
        // before start), then stopped.
        string state = timer.IsRunning ? "動作中" : completed ? "終了" : timer.ElapsedBeforeStartMs > 0 ? "一時停止" : "停止中";
        return $"{name}：{state}  {WorldItemRules.FormatDuration(seconds, timer.Format)}";
    }

    /// <summary>
    /// Hides every cached button, then shows only the button of the currently hovered qualifying
    /// item. Buttons are created on first need and cached by item id.
    /// </summary>
    private void RefreshGameStartButtons()
    {
        if (ItemInteractionOverlay is null)
        {
            return;
        }
        foreach (Button button in gameStartButtons.Values)
        {
            button.Visibility = Visibility.Collapsed;
        }
        WorldViewport viewport = CurrentViewport();
        if (!viewport.IsUsable)
        {
            return;
        }
        // The pill lingers briefly after the pointer leaves the item so it can be clicked;
        // while the pointer is over the pill, the hover stays on that item.
        bool recentlyHovering = Environment.TickCount64 - lastGameItemHoverMs <= 450;
        foreach (WorldItemState item in scene.Items)
        {
            bool onThisButton = hoveredGameButtonItemId == item.ItemId;
            // A button is shown only for a visible item that needs a start button and is the
            // hovered game item, and only while it is recently hovered or the pointer is on its
            // own button.
            if (!scene.IsEffectivelyVisible(item) || !ShouldShowGameStartButton(item) || hoveredGameItemId != item.ItemId || (!recentlyHovering && !onThisButton))
            {
                continue;
            }
            if (!gameStartButtons.TryGetValue(item.ItemId, out Button button))
            {
                // ClickMode.Press starts the game on pointer press rather than on release.
                button = new Button
                {
                    Tag = item.ItemId,
                    MinWidth = 120,
                    Height = 42,
                    Padding = new Microsoft.UI.Xaml.Thickness(16, 7, 16, 7),
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                    ClickMode = ClickMode.Press
                };
                // The handlers are attached only when the button is created, so reused buttons are
                // not subscribed twice.
                button.Click += GameStartButton_Click;
                button.PointerEntered += GameStartButton_PointerEntered;
                button.PointerExited += GameStartButton_PointerExited;
                gameStartButtons[item.ItemId] = button;
                ItemInteractionOverlay.Children.Add(button);
            }
            button.Content = GameStartButtonText(item);
            button.Visibility = Visibility.Visible;
            // The width is 46% of the item's on-screen width, clamped to 120..220; an item 400
            // wide at scale 1 gives 184.
            double width = Math.Clamp(item.Width * viewport.Scale * 0.46, 120, 220);
            button.Width = width;
            // The button is centred on the item's bottom-centre point in client space.
            WorldPoint itemBottom = viewport.WorldToClient(new WorldPoint(item.X + item.Width / 2, item.Y + item.Height));
            Canvas.SetLeft(button, itemBottom.X - width / 2);
            // The button sits 10 px above the item's bottom edge and is clamped to stay 4 px
            // inside the canvas top and bottom.
            Canvas.SetTop(button, Math.Clamp(itemBottom.Y - button.Height - 10, 4, Math.Max(4, SceneCanvas.ActualHeight - button.Height - 4)));
        }
    }

    /// <summary>
    /// Turn-based games offer a start before they begin and after a winner is set; pong and
    /// breakout offer one whenever they are not running.
    /// </summary>
    private static bool ShouldShowGameStartButton(WorldItemState item) => item switch
    {
        WorldTicTacToeItemState game => !game.IsStarted || game.Winner != 0,
        WorldOthelloItemState game => !game.IsStarted || game.Winner != 0,
        WorldPongItemState game => !game.IsRunning,
        WorldBreakoutItemState game => !game.IsRunning,
        _ => false
    };

    /// <summary>
    /// Finished games get the restart text; every other case gets the plain start text.
    /// </summary>
    private static string GameStartButtonText(WorldItemState item) => item switch
    {
        WorldTicTacToeItemState { Winner: not 0 } => "もう一度開始",
        WorldOthelloItemState { Winner: not 0 } => "もう一度開始",
        WorldPongItemState pong when pong.IsGameOver => "もう一度開始",
        WorldBreakoutItemState breakout when breakout.IsCompleted || breakout.IsGameOver => "もう一度開始",
        _ => "ゲームを開始"
    };

    private void GameStartButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not string itemId)
        {
            return;
        }
        StartGame(itemId);
    }

    /// <summary>
    /// Entering a button ties the hover to its item and refreshes the linger timestamp. It also
    /// updates the turn-label pointer from the button's position.
    /// </summary>
    private void GameStartButton_PointerEntered(object sender, PointerRoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not string itemId)
        {
            return;
        }
        hoveredGameButtonItemId = itemId;
        hoveredGameItemId = itemId;
        lastGameItemHoverMs = Environment.TickCount64;
        UpdateTurnLabelPointer(e.GetCurrentPoint(SceneCanvas).Position);
    }

    private void GameStartButton_PointerExited(object sender, PointerRoutedEventArgs e)
    {
        // A late exit from a button that is no longer the hovered one is ignored, so it cannot
        // clear another button's hover.
        if (sender is not Button button || button.Tag is not string itemId || hoveredGameButtonItemId != itemId)
        {
            return;
        }
        hoveredGameButtonItemId = "";
        // The timestamp is refreshed on exit so the button lingers for another 450 ms.
        lastGameItemHoverMs = Environment.TickCount64;
        renderer.ClearLocalPointer();
    }

    private string LocalWorldUserId() => scene.Avatars.Find(avatar => avatar.IsSelf)?.UserId ?? "";

    /// <summary>
    /// A breakout-only preview operation with no action name, where IsVisible carries whether the
    /// paddle is active. X and Y are sent as given, without clamping.
    /// </summary>
    private static void SubmitPaddleInput(WorldBreakoutItemState game, string userId, double normalizedX, double normalizedY, bool active)
    {
        WorldController.Instance.SubmitPreview(new WorldSyncOperation
        {
            Kind = WorldSyncOperationKind.ItemGameInput,
            ObjectId = game.ItemId,
            TargetUserId = userId,
            ItemKind = WorldItemKind.Breakout,
            X = normalizedX,
            Y = normalizedY,
            IsVisible = active
        });
    }

    /// <summary>
    /// The action name travels in DisplayName, and X and Y are clamped to 0..1. In this file,
    /// pointer moves use preview, while pin, leave and cheers are committed.
    /// </summary>
    private static void SubmitGameInput(WorldItemState game, string userId, string action, double x = 0.5, double y = 0.5, bool active = true, bool preview = false)
    {
        var operation = new WorldSyncOperation
        {
            Kind = WorldSyncOperationKind.ItemGameInput,
            ObjectId = game.ItemId,
            TargetUserId = userId,
            ItemKind = game.Kind,
            DisplayName = action,
            X = Math.Clamp(x, 0, 1),
            Y = Math.Clamp(y, 0, 1),
            IsVisible = active
        };
        if (preview) WorldController.Instance.SubmitPreview(operation);
        else WorldController.Instance.SubmitCommittedOperation(operation);
    }

    /// <summary>
    /// Returns the first cheers item in scene order that is visible, where the local user currently
    /// has a mug out and that contains the point; otherwise it returns null.
    /// </summary>
    private WorldCheersItemState ActiveCheersAt(WorldPoint world)
    {
        string userId = LocalWorldUserId();
        if (userId.Length == 0) return null;
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        foreach (var item in scene.Items)
        {
            if (item is WorldCheersItemState cheers && scene.IsEffectivelyVisible(cheers) && cheers.HasMugOut(userId, now) &&
                WorldObjectGeometry.Contains(cheers.X, cheers.Y, cheers.Width, cheers.Height, world))
                return cheers;
        }
        return null;
    }

    /// <summary>
    /// GetDoubleClickTime is the system double-click interval in milliseconds, clamped to 120..900.
    /// </summary>
    static double CheersDoubleClickMs => Math.Clamp(GetDoubleClickTime(), 120u, 900u);
    /// <summary>
    /// A click counts as the second of a double-click when it falls within the double-click time
    /// and within CheersDoubleClickSlack on both axes. On a match the timestamp resets to 0, so a
    /// third click starts a new pair. For example, with a 500 ms limit, clicks at t=1000 and t=1300
    /// match, and a click at t=1500 does not.
    /// </summary>
    bool IsCheersDoubleClick(WorldPoint world)
    {
        long now = Environment.TickCount64;
        bool result = lastCheersClickMs > 0 && now - lastCheersClickMs <= CheersDoubleClickMs &&
            Math.Abs(world.X - lastCheersClickPoint.X) <= CheersDoubleClickSlack &&
            Math.Abs(world.Y - lastCheersClickPoint.Y) <= CheersDoubleClickSlack;
        lastCheersClickMs = result ? 0 : now;
        lastCheersClickPoint = world;
        return result;
    }
    /// <summary>
    /// Holds a single click back for the double-click time so that a following second click can
    /// cancel it. Any earlier pending click is cancelled first.
    /// </summary>
    void ScheduleCheersClick(WorldCheersItemState cheers, double x, double y)
    {
        CancelCheersClick();
        string itemId = cheers.ItemId;
        var timer = DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(Math.Clamp((long)GetDoubleClickTime(), 120, 900));
        timer.IsRepeating = false;
        timer.Tick += (_, _) =>
        {
            CancelCheersClick();
            // The item is looked up again by id when the timer fires, so a removed item is skipped
            // and the current instance is used.
            if (scene.Items.Find(candidate => candidate.ItemId == itemId) is WorldCheersItemState current)
                TriggerCheersClick(current, x, y);
        };
        cheersClickTimer = timer;
        timer.Start();
    }
    void CancelCheersClick()
    {
        cheersClickTimer?.Stop();
        cheersClickTimer = null;
    }
    /// <summary>
    /// Local state and sound change only on the local controller, but the committed cheers input is
    /// always sent.
    /// </summary>
    void TriggerCheersClick(WorldCheersItemState cheers, double x, double y)
    {
        string userId = LocalWorldUserId();
        if (userId.Length == 0) return;
        if (WorldController.Instance.IsLocalController)
        {
            cheers.TriggerCheers(userId, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            WorldGameSounds.Play(WorldGameSound.Cheers);
        }
        SubmitGameInput(cheers, userId, "cheers", x, y, true, false);
        SceneCanvas?.Invalidate();
    }
}
