/*
 * Handles the world window's YouTube items: mouse-wheel scrolling of a commenters credits list,
 * selection-driven toggles and credits controls, clearing falling comments, and a set of test
 * hooks. Each handler looks up its item in scene.Items by id, checks its concrete type, changes
 * it, and submits it. SubmitItemConfigure carries settings such as hidden, paused, style or
 * source. SubmitItemRuntime carries moving state such as scroll position or credits timing.
 * YouTubeForTest maps a string op onto these same steps and then builds an anonymous status report
 * of every YouTube-related item and of the live hub and login state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.System;
using Windows.UI;

namespace PribeZa;

public sealed partial class LSSS_World : Window
{
    /// <summary>
    /// Returns false only when the hit is not a commenters item in Credits mode, so the caller can
    /// handle the wheel some other way. Once it is such an item it always returns true, even when
    /// the list is already at an end.
    /// </summary>
    private bool TryWheelYouTubeCommenters(WorldObjectRef hit, int wheelDelta)
    {
        if (hit.Kind != WorldObjectKind.Item
            || scene.Items.Find(x => x.ItemId == hit.Id) is not WorldYouTubeCommentersItemState commenters
            || commenters.Mode != YouTubeCommentersMode.Credits)
        {
            return false;
        }
        var total = YouTubeCommentersSnapshot().Commenters.Count;
        // The stored ScrollRows is clamped before stepping, so the step is measured from an
        // in-range position even if the commenter count or visible rows changed since it was
        // saved.
        var visibleRows = WorldSceneRenderer.YouTubeCommentersVisibleRows(commenters);
        var current = WorldYouTubeCommentersLayout.ClampScroll(commenters.ScrollRows, total, visibleRows);
        // One wheel notch of 120 moves three rows, and the delta's sign is reversed. With current
        // 10, a delta of 120 gives 10 - 3 = 7 and a delta of -240 gives 16, before clamping. A
        // delta of 40 moves exactly one row.
        var next = WorldYouTubeCommentersLayout.ClampScroll(current - wheelDelta / 120d * 3d, total, visibleRows);
        // At either end the clamp returns the same value, so nothing is submitted or redrawn. The
        // wheel is still reported as handled.
        if (Math.Abs(next - current) < .001)
        {
            return true;
        }
        commenters.ScrollRows = next;
        // Scroll position goes out as runtime state rather than configuration, then the canvas is
        // redrawn locally.
        SubmitItemRuntime(commenters);
        SceneCanvas.Invalidate();
        return true;
    }

    /// <summary>
    /// Does nothing unless the selection is a chat item. The flipped Hidden flag is sent as
    /// configuration.
    /// </summary>
    private void ToggleSelectedYouTubeChatHidden()
    {
        if (selection.Kind != WorldObjectKind.Item
            || scene.Items.Find(x => x.ItemId == selection.Id) is not WorldYouTubeChatItemState chat) return;
        chat.Hidden = !chat.Hidden; SubmitItemConfigure(chat);
    }

    private void StartSelectedYouTubeCredits()
    {
        if (selection.Kind != WorldObjectKind.Item
            || scene.Items.Find(x => x.ItemId == selection.Id) is not WorldYouTubeCommentersItemState commenters) return;
        // The item takes its start time from its own Clock, so the credits timing is measured on
        // that clock. The change is sent as runtime state.
        commenters.StartCredits(WorldYouTubeCommentersItemState.Clock());
        SubmitItemRuntime(commenters); SceneCanvas.Invalidate();
    }

    private void ResetSelectedYouTubeCredits()
    {
        if (selection.Kind != WorldObjectKind.Item
            || scene.Items.Find(x => x.ItemId == selection.Id) is not WorldYouTubeCommentersItemState commenters) return;
        // Same lookup and submit path as starting, but ResetCredits is given the current Clock
        // value.
        commenters.ResetCredits(WorldYouTubeCommentersItemState.Clock());
        SubmitItemRuntime(commenters); SceneCanvas.Invalidate();
    }

    private void ToggleSelectedYouTubeRainPaused()
    {
        if (selection.Kind != WorldObjectKind.Item
            || scene.Items.Find(x => x.ItemId == selection.Id) is not WorldYouTubeCommentRainItemState rain) return;
        // Paused is a configuration flag, so it goes through SubmitItemConfigure rather than the
        // runtime path.
        rain.Paused = !rain.Paused; SubmitItemConfigure(rain);
    }

    private void ClearFallingYouTubeComments()
    {
        // Only the local controller removes falling comments. On other machines this is a no-op.
        if (!WorldController.Instance.IsLocalController) return;
        // youTubeLanded serves as a scratch list. All falling comments are gathered while
        // scene.Items is enumerated, and RemoveLandedYouTubeComment runs only after that loop
        // ends. The list is cleared before and after, so it is empty again when this returns.
        youTubeLanded.Clear();
        foreach (var item in scene.Items)
        {
            if (item is WorldYouTubeCommentItemState comment && comment.IsFalling) youTubeLanded.Add(comment);
        }
        foreach (var comment in youTubeLanded) RemoveLandedYouTubeComment(comment);
        youTubeLanded.Clear();
    }

    /// <summary>
    /// Saves a copy of the latest rendered program frame as a PNG, for tests. The save runs in the
    /// background and the copy is disposed once it has finished.
    /// </summary>
    private void CaptureProgramForTest(string path)
    {
        // The frame and device are read into locals once, so the null checks and the copy use the
        // same references.
        var source = latestProgramSceneTarget;
        var device = canvasDevice;
        // A missing frame is reported before the path is checked. A relative path, or a file name
        // not ending in .png in any letter case, throws ArgumentException.
        if (source is null || device is null) throw new InvalidOperationException("no rendered frame yet.");
        if (!System.IO.Path.IsPathFullyQualified(path)
            || !path.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("value must be a full path to a .png file.");
        // The copy has the source's pixel size at 96 DPI in premultiplied BGRA. The using block
        // closes the drawing session before SaveAsync reads the copy.
        var copy = new CanvasRenderTarget(device, source.SizeInPixels.Width, source.SizeInPixels.Height, 96f,
            Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized, CanvasAlphaMode.Premultiplied);
        using (var ds = copy.CreateDrawingSession()) ds.DrawImage(source);
        // The method returns before the file is written. Failures in the save are not reported to
        // the caller, and disposal runs on the default scheduler whether the save succeeds or
        // fails.
        copy.SaveAsync(path, CanvasBitmapFileFormat.Png).AsTask().ContinueWith(_ => copy.Dispose(), TaskScheduler.Default);
    }

    /// <summary>
    /// Applies new world YouTube settings the way the settings editor does, for tests.
    /// Only the world owner may change them.
    /// </summary>
    private void ApplyYouTubeWorldSettingsForTest(WorldYouTubeSettings next)
    {
        // The owner check comes first, so a non-owner gets an exception with scene settings
        // unchanged.
        if (!WorldController.Instance.IsLocalWorldOwner) throw new InvalidOperationException("only the world owner can change world settings.");
        // The settings are normalized before being stored. The editor window, if open, is
        // refreshed from them, and then the operation built from the stored settings is committed.
        // Finally the cloud copy is marked dirty with this method's name as the reason.
        scene.Settings.YouTube = next.Normalize();
        settingsWindow?.RefreshFrom(scene.Settings);
        WorldController.Instance.SubmitCommittedOperation(BuildSettingsOperation());
        MarkCloudDirty(nameof(ApplyYouTubeWorldSettingsForTest));
    }

    /// <summary>
    /// Scriptable YouTube driving for tests: runs one op against the item named by <c>itemId</c>
    /// (looked up once, up front) and returns a status report of the world's YouTube items.
    /// </summary>
    internal object YouTubeForTest(string itemId, string op, string value)
    {
        // An empty itemId means no target. A non-empty id that matches nothing throws before any
        // op runs. Ops that need a target test its type, so a null target ends in their own
        // exception.
        var target = itemId.Length == 0 ? null : scene.Items.Find(x => x.ItemId == itemId);
        if (itemId.Length > 0 && target is null) throw new InvalidOperationException($"item '{itemId}' not found.");
        switch (op)
        {
            case "world-source":
                // The record is copied with only Source changed, so the owner check and
                // normalization in ApplyYouTubeWorldSettingsForTest still apply.
                ApplyYouTubeWorldSettingsForTest(scene.Settings.YouTube with { Source = WorldYouTubeSettings.CleanSource(value) });
                break;
            case "world-login":
                // Only the exact strings "1" and "true" turn login on. Anything else, including
                // "True", turns it off.
                ApplyYouTubeWorldSettingsForTest(scene.Settings.YouTube with { UseLogin = value is "1" or "true" });
                break;
            case "settings-window":
                OpenSettingsWindow(); break;
            case "login-window":
                new YouTubeLoginWindow().Activate(); break;
            case "source":
                // Chat and rain keep their source inside Options and call Touch after setting it,
                // while a count item takes it directly. A null or other target hits the default
                // throw before anything is submitted.
                switch (target)
                {
                    case WorldYouTubeChatItemState chat:
                        chat.Options.Source = value; chat.Options.Touch(); break;
                    case WorldYouTubeCountItemState count:
                        count.Source = value; break;
                    case WorldYouTubeCommentRainItemState rain:
                        rain.Options.Source = value; rain.Options.Touch(); break;
                    default:
                        throw new InvalidOperationException("source needs a YouTube item.");
                }
                SubmitItemConfigure(target);
                break;
            case "grab":
                // Ignores itemId and grabs the first falling comment in scene order. itemId is
                // then overwritten so the report names the grabbed comment.
                var falling = scene.Items.Find(x => x is WorldYouTubeCommentItemState c && c.IsFalling)
                    ?? throw new InvalidOperationException("no falling comment.");
                GrabFallingYouTubeComment(new WorldObjectRef(WorldObjectKind.Item, falling.ItemId));
                itemId = falling.ItemId;
                break;
            case "pause":
                // Rain is checked first and has Paused flipped, while a chat item has Hidden
                // flipped, mirroring the two selection toggles above.
                if (target is WorldYouTubeCommentRainItemState pauseRain)
                {
                    pauseRain.Paused = !pauseRain.Paused; SubmitItemConfigure(pauseRain);
                    break;
                }
                if (target is WorldYouTubeChatItemState chatBox)
                {
                    chatBox.Hidden = !chatBox.Hidden; SubmitItemConfigure(chatBox);
                    break;
                }
                throw new InvalidOperationException("pause needs a rain or chat item.");
            case "style":
                if (target is not IYouTubeNameStyle style) throw new InvalidOperationException("style needs a YouTube chat, rain or comment item.");
                // Value is semicolon-separated key=value pairs. For example,
                // "icons=1;names=0;layout=1;scale=200" gives icons on, names off, NameAbove layout
                // and NameScale 150 after the clamp. Pairs without '=' and unknown keys are
                // skipped, and a non-numeric scale or width makes int.Parse throw.
                foreach (var part in value.Split(';', StringSplitOptions.RemoveEmptyEntries))
                {
                    var kv = part.Split('=', 2);
                    if (kv.Length != 2) continue;
                    var on = kv[1] is "1" or "true";
                    switch (kv[0])
                    {
                        case "icons": style.ShowIcons = on; break;
                        case "names": style.ShowNames = on; break;
                        // Layout tests only for "1", so "true" selects Inline.
                        case "layout": style.Layout = kv[1] == "1" ? YouTubeChatLayout.NameAbove : YouTubeChatLayout.Inline; break;
                        case "scale": style.NameScale = Math.Clamp(int.Parse(kv[1]), 40, 150); break;
                        // Wrap and width apply only to rain items and are ignored silently for
                        // chat or comment targets.
                        case "wrap": if (target is WorldYouTubeCommentRainItemState r) r.Wrap = on; break;
                        case "width": if (target is WorldYouTubeCommentRainItemState r2) r2.WrapWidth = Math.Clamp(int.Parse(kv[1]), 200, 1800); break;
                    }
                }
                SubmitItemConfigure(target);
                break;
            case "capture":
                CaptureProgramForTest(value);
                break;
            case "commenters-mode":
                if (target is not WorldYouTubeCommentersItemState mode) throw new InvalidOperationException("commenters-mode needs a commenters item.");
                // The number is clamped to 0..2 before the cast, so "5" selects mode 2.
                mode.Mode = (YouTubeCommentersMode)Math.Clamp(int.Parse(value), 0, 2);
                SubmitItemConfigure(mode);
                break;
            case "roulette-viewers":
                if (target is not WorldRouletteItemState roulette) throw new InvalidOperationException("roulette-viewers needs a roulette item.");
                // Labels come from the current viewer names, the label mode is set, and the item
                // is submitted before the own-change notification goes out.
                roulette.SetMemberLabels(RouletteViewerNames());
                roulette.LabelMode = WorldRouletteLabelMode.Viewers;
                SubmitItemConfigure(roulette);
                NotifyOwnRouletteChange(roulette);
                break;
            case "commenters-wheel":
                if (target is not WorldYouTubeCommentersItemState) throw new InvalidOperationException("commenters-wheel needs a commenters item.");
                // Value is a raw wheel delta, so "120" scrolls three rows up. It only has an
                // effect in Credits mode, and the returned flag is ignored.
                TryWheelYouTubeCommenters(new WorldObjectRef(WorldObjectKind.Item, itemId), int.Parse(value));
                break;
            case "credits-start":
            case "credits-reset":
                if (target is not WorldYouTubeCommentersItemState credits) throw new InvalidOperationException($"{op} needs a commenters item.");
                // Both ops share the type check and the runtime submit. Unlike the selection
                // handlers, no canvas redraw is requested here.
                if (op == "credits-start") credits.StartCredits(WorldYouTubeCommentersItemState.Clock());
                else credits.ResetCredits(WorldYouTubeCommentersItemState.Clock());
                SubmitItemRuntime(credits);
                break;
            case "credits-auto":
                if (target is not WorldYouTubeCommentersItemState auto) throw new InvalidOperationException("credits-auto needs a commenters item.");
                auto.AutoStart = value is "1" or "true";
                SubmitItemConfigure(auto);
                break;
            case "credits-line":
                if (target is not WorldYouTubeCommentersItemState line) throw new InvalidOperationException("credits-line needs a commenters item.");
                // Spacing is clamped to 100..500, so "50" stores 100.
                line.LineSpacing = Math.Clamp(int.Parse(value), 100, 500);
                SubmitItemConfigure(line);
                break;
            case "header":
                {
                    // Value is "text|flag|flag", for example "Live|1|0". The second flag goes to
                    // HeaderStatus on chat or HeaderCount on commenters, and the third goes to
                    // ShowHeader. Missing flags default to on, and the text is the whole value
                    // when no '|' is present.
                    var sections = value.Split('|');
                    var headerOn = sections.Length < 2 || sections[1] is "1" or "true";
                    var statusOn = sections.Length < 3 || sections[2] is "1" or "true";
                    switch (target)
                    {
                        case WorldYouTubeChatItemState c:
                            c.HeaderText = sections[0]; c.HeaderStatus = headerOn; c.ShowHeader = statusOn;
                            SubmitItemConfigure(c);
                            break;
                        case WorldYouTubeCommentersItemState c2:
                            c2.HeaderText = sections[0]; c2.HeaderCount = headerOn; c2.ShowHeader = statusOn;
                            SubmitItemConfigure(c2);
                            break;
                        default:
                            throw new InvalidOperationException("header needs a chat or commenters item.");
                    }
                }
                break;
            case "rain-comment-style":
                {
                    if (target is not WorldYouTubeCommentRainItemState rainStyle)
                    {
                        throw new InvalidOperationException("rain-comment-style needs a rain item.");
                    }
                    // Sections are background colour, border on, border colour and thickness, in
                    // that order. A colour that ParseColor rejects leaves the old colour in place.
                    // Thickness is parsed with the invariant culture, clamped to 0.5..32, and
                    // throws on non-numeric text.
                    var sections = value.Split('|', StringSplitOptions.None);
                    if (sections.Length >= 1 && WorldItemSerializer.ParseColor(sections[0]) is { } background) rainStyle.CommentBackground = background;
                    if (sections.Length >= 2) rainStyle.CommentBorderEnabled = sections[1] is "1" or "true";
                    if (sections.Length >= 3 && WorldItemSerializer.ParseColor(sections[2]) is { } borderColor) rainStyle.CommentBorderColor = borderColor;
                    if (sections.Length >= 4) rainStyle.CommentBorderThickness = Math.Clamp(float.Parse(sections[3], System.Globalization.CultureInfo.InvariantCulture), .5f, 32f);
                    SubmitItemConfigure(rainStyle);
                }
                break;
            // Makes no change and only returns the report below.
            case "status":
                break;
            default:
                throw new ArgumentException($"unknown youtube op '{op}'.");
        }
        // Comment items are counted, not listed. Chat, count, rain, commenters and viewer-mode
        // roulette items each get an entry, and every other item is skipped.
        var items = new List<object>();
        var fallingCount = 0;
        var settledRain = 0;
        foreach (var item in scene.Items)
        {
            if (item is WorldYouTubeCommentItemState comment) { if (comment.IsFalling) fallingCount++; else settledRain++; continue; }
            if (item is WorldYouTubeChatItemState chatItem)
            {
                // The item's source is resolved against the world settings before the hub is asked
                // for the chat snapshot.
                var snap = YouTubeLiveHub.Instance.GetChat(scene.Settings.YouTube.SourceFor(chatItem.Options.Source), chatItem.Options.View, false);
                items.Add(new { id = chatItem.ItemId, kind = "chat", source = chatItem.Options.Source,
                    status = snap.Status.ToString(), statusText = snap.StatusText, video = snap.VideoId,
                    messages = snap.Messages.Count, lastSeq = snap.LastSeq, backlogSeq = snap.BacklogSeq, hidden = chatItem.Hidden, namelessMessages = snap.Messages.Count(m => m.Author.Trim().Length == 0),
                    headerOn = chatItem.ShowHeader, headerText = chatItem.HeaderText.Length > 0, headerStatus = chatItem.HeaderStatus });
                continue;
            }
            if (item is WorldYouTubeCountItemState count)
            {
                // Stats are fetched only on the local controller, and other machines report the
                // empty snapshot. The signed-in request is made only when world login is enabled
                // and the local user owns the world.
                var statsSnap = WorldController.Instance.IsLocalController
                    ? YouTubeLiveHub.Instance.GetStats(scene.Settings.YouTube.SourceFor(count.Source), scene.Settings.YouTube.UseLogin && WorldController.Instance.IsLocalWorldOwner)
                    : YouTubeStatsSnapshot.Empty;
                items.Add(new { id = count.ItemId, kind = count.Kind.ToString(), source = count.Source,
                    value = count.Value, statusText = count.StatusText, displayText = count.DisplayText,
                    signedIn = statsSnap.SignedIn, subscribersExact = statsSnap.SubscribersExact, exactNote = statsSnap.ExactNote });
                continue;
            }
            if (item is WorldYouTubeCommentRainItemState rainItem)
            {
                items.Add(new { id = rainItem.ItemId, kind = "rain", source = rainItem.Options.Source,
                    paused = rainItem.Paused, spawnedSeq = rainItem.LastSpawnedSeq, status = rainItem.LocalStatus,
                    commentBackground = WorldItemSerializer.ColorText(rainItem.CommentBackground),
                    commentBorder = rainItem.CommentBorderEnabled });
                continue;
            }
            if (item is WorldRouletteItemState rouletteItem && rouletteItem.LabelMode == WorldRouletteLabelMode.Viewers)
            {
                items.Add(new { id = rouletteItem.ItemId, kind = "roulette-viewers", cells = rouletteItem.Cells, viewers = rouletteItem.MemberLabels.Count, sequence = rouletteItem.Sequence });
                continue;
            }
            if (item is WorldYouTubeCommentersItemState commenters)
            {
                // YouTubeCommentersSnapshot takes no item argument, so every commenters entry
                // reports the same status and counts. Only the per-item settings differ.
                var snap = YouTubeCommentersSnapshot();
                items.Add(new { id = commenters.ItemId, kind = "commenters", mode = commenters.Mode.ToString(),
                    status = snap.Status.ToString(), statusText = snap.StatusText, commenters = snap.Commenters.Count,
                    messages = snap.Messages.Count, signedIn = snap.SignedIn, scrollRows = commenters.ScrollRows,
                    lineSpacing = commenters.LineSpacing, autoStart = commenters.AutoStart,
                    sequence = commenters.CreditsSequence, running = commenters.CreditsRunning,
                    headerOn = commenters.ShowHeader, headerText = commenters.HeaderText.Length > 0, headerCount = commenters.HeaderCount });
            }
        }
        // Login is reported only as a signed-in flag, a cookie count, and whether an account name
        // is present, never the name itself. Header text is reported the same way in the item
        // entries.
        return new
        {
            op,
            id = itemId,
            localController = WorldController.Instance.IsLocalController,
            localWorldOwner = WorldController.Instance.IsLocalWorldOwner,
            items = scene.Items.Count,
            fallingComments = fallingCount,
            settledComments = settledRain,
            ytSource = scene.Settings.YouTube.Source,
            ytUseLogin = scene.Settings.YouTube.UseLogin,
            loggedIn = YouTubeLogin.Instance.IsSignedIn, loginCookies = YouTubeLogin.Instance.CookieCount,
            loginAccount = YouTubeLogin.Instance.AccountName.Length > 0,
            ytStatsStatus = YouTubeLiveHub.Instance.LastAuthedHttpStatus,
            chatFeeds = YouTubeLiveHub.Instance.ActiveChatFeeds,
            channelsResolved = YouTubeLiveHub.Instance.ChannelNameStats.Named,
            ytChannels = YouTubeLiveHub.Instance.ChannelNameStats.Total,
            statsFeeds = YouTubeLiveHub.Instance.ActiveStatsFeeds,
            youTubeLive = YouTubeLiveGate.Enabled,
            itemsReport = items,
        };
    }
}
