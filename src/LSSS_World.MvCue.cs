/*
 * Lets room members cue effects and fonts on MV lyrics items, and records those live cues while
 * the lyrics window is recording. A request from the palette window goes through SubmitMvCue. If
 * this instance is the controller, or there is no session, it is applied here through AcceptCue
 * and the item's runtime is resent; otherwise it is sent to the controller as a committed
 * operation. The controller's periodic steps UpdateMvLyricsCue and PushMvLyricsStyle report
 * whether the item changed. TickMvLyricsRecord claims or releases the recorder mark through the
 * same submit path and tracks pending requests in mvRecordRequested. The Apply methods store the
 * last verdicts and senders, which CaptureMvLyricsStatus reports.
 */
namespace PribeZa;

// The world page's side of MV lyrics live cues: the cue palette, the controller's handling of cue
// and recorder requests, the upcoming line / style pushes, and feeding the live recording.
public sealed partial class LSSS_World
{
    /// <summary>The selected MV lyrics item, else the largest one; null when the scene has none.</summary>
    private string? DefaultMvCueItemId()
    {
        // A selection counts only when it is an item and that item is an MV lyrics item. Otherwise
        // the largest area wins: a 400x300 item (120000) beats a 600x150 one (90000). Among equal
        // areas the stable sort keeps the first in scene order.
        if (selection.Kind == WorldObjectKind.Item && scene.Items.Find(x => x.ItemId == selection.Id) is WorldMvLyricsItemState selected)
            return selected.ItemId;
        return scene.Items.OfType<WorldMvLyricsItemState>().OrderByDescending(x => x.Width * x.Height).FirstOrDefault()?.ItemId;
    }

    /// <summary>Opens the cue palette on the item (null: the default one), or raises the open one.</summary>
    private void OpenMvCuePalette(string? itemId)
    {
        // If the scene has no MV lyrics item, the default stays null and no palette opens.
        itemId ??= DefaultMvCueItemId();
        if (closed || itemId == null)
            return;
        // Only one palette exists at a time. A second open only switches its item and brings it
        // forward.
        if (mvCueWindow != null)
        {
            mvCueWindow.SelectItem(itemId);
            mvCueWindow.Activate();
            return;
        }
        var window = new WorldMvLyricsCueWindow(new WorldMvLyricsCueHost
        {
            Items = () => scene.Items.OfType<WorldMvLyricsItemState>().ToList(),
            Submit = SubmitMvCue,
            Configure = (item, change) =>
            {
                // The checks short-circuit, so change never runs outside editing mode or on a
                // locked item. A false result from change means nothing is sent.
                if (!RequireEditingMode("使う演出・書体の変更") || item.IsLocked || !change(item))
                    return false;
                SubmitItemConfigure(item);
                NotifyItemSettingsChangedOutside(item);
                return true;
            },
            LocalUserId = LocalWorldUserId,
            NameOf = MemberName,
            LocalRecording = () => LyricsManager.Instance.IsStagingRecording,
            IsBroadcastMode = () => isBroadcastMode,
            IsLocked = item => IsLocked(new WorldObjectRef(WorldObjectKind.Item, item.ItemId)),
        }, itemId);
        // The field is cleared only while it still holds this window, so closing an older window
        // cannot clear a newer palette.
        WindowEventHooks.AddClosed(window, (_, _) => { if (mvCueWindow == window) mvCueWindow = null; });
        mvCueWindow = window;
        window.Activate();
    }

    private void CloseMvCuePalette()
    {
        // The field is cleared before Close, so the closed hook finds it already null. Any
        // exception from Close is swallowed.
        var window = mvCueWindow;
        mvCueWindow = null;
        try { window?.Close(); } catch { }
    }

    /// <summary>
    /// Gives an empty name when the user has no avatar in the scene.
    /// </summary>
    private string MemberName(string userId) => scene.Avatars.Find(x => x.UserId == userId)?.Name ?? "";

    /// <summary>Sends a cue like the setlist requests: applied here by the controller (or with no session), else sent to it.</summary>
    private void SubmitMvCue(WorldMvLyricsItemState item, WorldMvLyricsCueRequest request)
    {
        string me = LocalWorldUserId();
        // With a session but no control, a cue from an empty local user id is dropped without any
        // message.
        if (WorldController.Instance.IsLocalController || !WorldController.Instance.HasActiveSession)
            ApplyMvCueAsController(item, in request, me);
        else if (me.Length > 0)
            WorldController.Instance.SubmitCommittedOperation(request.ToOperation(item.ItemId, me));
    }

    private void SubmitMvRecord(WorldMvLyricsItemState item, WorldMvLyricsRecordRequest request, string me)
    {
        // Unlike SubmitMvCue, this does not check for an empty id. TickMvLyricsRecord returns
        // before it gets here in that case.
        if (WorldController.Instance.IsLocalController || !WorldController.Instance.HasActiveSession)
            ApplyMvRecordAsController(item, in request, me);
        else
            WorldController.Instance.SubmitCommittedOperation(request.ToOperation(item.ItemId, me));
    }

    private void ApplyMvCueAsController(WorldMvLyricsItemState item, in WorldMvLyricsCueRequest request, string senderUserId)
    {
        // The sender is stored before the verdict, so the status shows who asked last even when
        // the cue was refused. A null sender is stored as "".
        lastMvCueFrom = senderUserId ?? "";
        // AcceptCue judges the cue against the item's synced current and next line ordinals and
        // the monotonic tick-count clock.
        var verdict = item.AcceptCue(in request, lastMvCueFrom, MemberName(lastMvCueFrom),
            item.SyncedLineOrdinal, item.SyncedNextLineOrdinal, Environment.TickCount64);
        lastMvCueVerdict = verdict;
        // Only an accepted or cancelled cue resends the runtime. Other verdicts are only recorded
        // for the status.
        if (verdict is WorldMvLyricsCueVerdict.Accepted or WorldMvLyricsCueVerdict.Cancelled)
            SubmitItemRuntime(item, false);
    }

    private void ApplyMvRecordAsController(WorldMvLyricsItemState item, in WorldMvLyricsRecordRequest request, string senderUserId)
    {
        lastMvRecordFrom = senderUserId ?? "";
        var verdict = item.AcceptRecord(in request, lastMvRecordFrom);
        lastMvRecordVerdict = verdict;
        // The recorder mark is resent only when recording started or stopped.
        if (verdict is WorldMvLyricsRecordVerdict.Started or WorldMvLyricsRecordVerdict.Stopped)
            SubmitItemRuntime(item, false);
    }

    /// <summary>
    /// Controller: publishes the upcoming line, ends cues playback has passed, frees the recorder
    /// mark of a member who left and drops held styles no longer on. True when anything changed.
    /// </summary>
    private bool UpdateMvLyricsCue(WorldMvLyricsItemState mv)
    {
        var context = WorldDynamicItemContext.Capture();
        bool active = context.PlaybackActive;
        // When playback is stopped, the upcoming ordinal is -1 and its available seconds are 0.
        int upcoming = active ? context.UpcomingLineOrdinal : -1;
        // The steps are combined with |= rather than ||, so every step still runs after an earlier
        // one reports a change.
        bool changed = mv.PushUpcoming(upcoming,
            active ? WorldMvLyricsCatalog.AvailableSeconds(context.UpcomingLineStart, context.UpcomingLineEnd) : 0);
        changed |= mv.ExpireCue(active ? context.CurrentLineOrdinal : -1, upcoming);
        // ExpireRecording is told whether the recorder's user id still has an avatar in the scene.
        changed |= mv.ExpireRecording(scene.Avatars.Exists(x => x.UserId == mv.RecordingBy));
        changed |= mv.PruneCueHold();
        return changed;
    }

    /// <summary>
    /// Controller: pushes the pattern's effect and font for the current and next line, for the
    /// members that have not received the lyrics (their "確定役が配った" step).
    /// </summary>
    private bool PushMvLyricsStyle(WorldMvLyricsItemState mv)
    {
        var context = WorldDynamicItemContext.Capture();
        var staging = LyricsStagingState.Current;
        // When playback is stopped or there is no staging map, all four styles are pushed as null.
        if (!context.PlaybackActive || staging == null)
            return mv.PushLineStyle(null!, null!, null!, null!);
        var now = MvPatternStyle(mv, staging, context.CurrentLineOrdinal, mv.DisplayLine(context.CurrentLyrics),
            WorldMvLyricsCatalog.AvailableSeconds(context.CurrentLineStart, context.CurrentLineEnd));
        var next = MvPatternStyle(mv, staging, context.UpcomingLineOrdinal, mv.DisplayNextLine(context.UpcomingLyrics),
            WorldMvLyricsCatalog.AvailableSeconds(context.UpcomingLineStart, context.UpcomingLineEnd));
        // The null-forgiving operators pass on the nulls MvPatternStyle returns for lines with no
        // line or no pattern-chosen style.
        return mv.PushLineStyle(now.Effect!, now.Font!, next.Effect!, next.Font!);
    }

    private static (string? Effect, string? Font) MvPatternStyle(WorldMvLyricsItemState mv, LyricsStagingMap staging, int ordinal, string text, double seconds)
    {
        // A negative ordinal means there is no line, so no style is chosen.
        if (ordinal < 0)
            return (null, null);
        var style = WorldMvLyricsStyleRules.Decide(mv, new WorldMvLyricsLineInput(ordinal, seconds,
            WorldMvLyricsCatalog.CountCharacters(text), WorldMvLyricsCatalog.IsVerticalFriendly(text), WorldBeatClock.Mood), staging);
        // Effects and fonts whose source is not the pattern (or a song file, for fonts) are left
        // out as null.
        bool effect = style.EffectSource is WorldMvLyricsEffectSource.Pattern or WorldMvLyricsEffectSource.PatternHeld;
        bool font = style.FontSource is WorldMvLyricsFontSource.PatternLine or WorldMvLyricsFontSource.PatternBase
            or WorldMvLyricsFontSource.PatternHeld or WorldMvLyricsFontSource.SongFile;
        return (effect ? WorldMvLyricsCatalog.StorageName(style.Effect) : null, font ? style.Font : null);
    }

    /// <summary>
    /// While the lyrics window records live cues, claims the recorder mark on the MV items (resent
    /// until the room shows it) and feeds the current line's live cue to the recording; otherwise
    /// releases a mark this member holds. stopping releases at once.
    /// </summary>
    private void TickMvLyricsRecord(long now, bool stopping)
    {
        // The tick runs at most once per ObserveIntervalMs, but a stopping call always runs.
        if (!stopping && now - lastMvRecordTickMs < WorldMvLyricsRecordRules.ObserveIntervalMs)
            return;
        lastMvRecordTickMs = now;
        string me = LocalWorldUserId();
        if (me.Length == 0)
            return;
        var lyrics = LyricsManager.Instance;
        // A stopping call counts as not recording, so every mark this member holds is released.
        bool recording = !stopping && lyrics.IsStagingRecording;
        WorldMvLyricsItemState? observed = null;
        foreach (var mv in scene.Items.OfType<WorldMvLyricsItemState>())
        {
            bool mine = mv.RecordingBy == me;
            // The recording is fed from the first item in scene order that is either this member's
            // or still unclaimed.
            if (recording && (mine || mv.RecordingBy.Length == 0))
                observed ??= mv;
            // When the item already matches (mine while recording, or not mine while not
            // recording), the pending request is forgotten. A mark held by another member is left
            // alone.
            if (recording == mine)
            {
                mvRecordRequested.Remove(mv.ItemId);
                continue;
            }
            // The same request is not resent until ResendMs after the last send. A stopping call
            // bypasses this wait.
            if (mvRecordRequested.TryGetValue(mv.ItemId, out var asked) && asked.Recording == recording
                && !stopping && now - asked.AtMs < WorldMvLyricsRecordRules.ResendMs)
                continue;
            // The send time is stored before submitting, so the next tick measures the resend wait
            // from this send.
            mvRecordRequested[mv.ItemId] = (recording, now);
            // Sends this member's id to claim the mark, or an empty id to release it.
            SubmitMvRecord(mv, new WorldMvLyricsRecordRequest(recording ? me : ""), me);
        }
        // No item is observed when this member is not recording, or when every item is marked by
        // another member.
        if (observed == null)
            return;
        var context = WorldDynamicItemContext.Capture();
        int ordinal = context.PlaybackActive ? context.CurrentLineOrdinal : -1;
        var cue = observed.CueFor(ordinal);
        // With playback stopped the ordinal is -1. With no cue for the line, null effect and font
        // are passed.
        lyrics.ObserveStagingRecord(lyrics.CurrentText, ordinal, cue?.EffectName!, cue?.FontFamily!);
    }

    /// <summary>A font a live cue (or the style it holds) chose that this PC can't draw yet.</summary>
    private string? MissingMvCueFont()
    {
        foreach (var mv in scene.Items.OfType<WorldMvLyricsItemState>())
        {
            // Both the live cue's font and the held font are checked; the first one that cannot be
            // drawn is returned.
            foreach (var family in new[] { mv.Cue?.FontFamily, mv.CueHold?.FontFamily })
            {
                // Reset names are not real fonts, so they are skipped.
                if (family != null && !LyricsStagingNames.IsReset(family) && !IsFontResolved(family))
                    return family;
            }
        }
        return null;
    }

    /// <summary>A new staging map: redraw, and offer once per pattern the fonts it uses that are missing here.</summary>
    private void OnLyricsStagingChanged() => uiQueue.TryEnqueue(() =>
    {
        // This runs later on the UI queue, so the page may have closed in the meantime.
        if (closed)
            return;
        SceneCanvas?.Invalidate();
        var map = LyricsStagingState.Current;
        // With no map, a prompt already showing, no XamlRoot or no MV lyrics item, the change only
        // redraws.
        if (map == null || fontPromptRunning || Content?.XamlRoot == null || !HasMvLyricsItem())
            return;
        var missing = stagingFontAsker.Take(map, WorldMvLyricsStyleRules.FontAllowed, AppFonts.IsAvailable, declinedFonts);
        if (missing.Count == 0)
            return;
        // The flag is set before the async prompt starts, so a second staging change cannot open
        // another prompt. Only the first missing font is offered.
        fontPromptRunning = true;
        PromptSceneFontAsync(missing[0], "演出パターンの書体の表示に").Forget("LSSS_World.PromptStagingFont");
    });

    private object CaptureMvStagingStatus()
    {
        var map = LyricsStagingState.Current;
        var context = WorldDynamicItemContext.Capture();
        return new
        {
            pattern = map?.PatternName,
            generation = LyricsStagingState.Generation,
            record = LyricsManager.Instance.CaptureStagingRecordStatus(),
            items = scene.Items.OfType<WorldMvLyricsItemState>().Select(mv =>
            {
                // When playback is stopped, the item's synced ordinal, line and seconds are used,
                // so the status shows the last synced line.
                int ordinal = context.PlaybackActive ? context.CurrentLineOrdinal : mv.SyncedLineOrdinal;
                string text = mv.DisplayLine(context.PlaybackActive ? context.CurrentLyrics : mv.SyncedLine);
                // Unlike PushMvLyricsStyle, this passes the item's live cue for the line, so the
                // reported style includes cue overrides.
                var style = WorldMvLyricsStyleRules.Decide(mv, new WorldMvLyricsLineInput(ordinal,
                    context.PlaybackActive ? WorldMvLyricsCatalog.AvailableSeconds(context.CurrentLineStart, context.CurrentLineEnd) : mv.SyncedLineSeconds,
                    WorldMvLyricsCatalog.CountCharacters(text), WorldMvLyricsCatalog.IsVerticalFriendly(text), WorldBeatClock.Mood),
                    map, WorldMvLyricsStyleRules.LiveCueOf(mv, ordinal));
                return new
                {
                    itemId = mv.ItemId,
                    ordinal,
                    effect = WorldMvLyricsCatalog.StorageName(style.Effect),
                    font = style.Font,
                    line = WorldMvLyricsStyleRules.EffectSourceText(style) + " / " + WorldMvLyricsStyleRules.FontSourceText(style),
                };
            }).ToList(),
        };
    }

    /// <summary>
    /// The verdict fields are null until the first cue or recorder request has been applied here.
    /// </summary>
    private object CaptureMvLyricsStatus() => new
    {
        palette = mvCueWindow?.CaptureStatus(),
        lastCueVerdict = lastMvCueVerdict?.ToString(),
        lastCueFrom = lastMvCueFrom,
        lastRecordVerdict = lastMvRecordVerdict?.ToString(),
        lastRecordFrom = lastMvRecordFrom,
        items = scene.Items.OfType<WorldMvLyricsItemState>().Select(mv => new
        {
            itemId = mv.ItemId,
            nextOrdinal = mv.SyncedNextLineOrdinal,
            cue = mv.Cue is { } cue ? new { ordinal = cue.LineOrdinal, fx = cue.EffectName, font = cue.FontFamily, userId = cue.UserId, userName = cue.UserName } : null,
            hold = mv.CueHold is { } hold ? new { fx = hold.EffectName, fxOrd = hold.EffectOrdinal, font = hold.FontFamily, fontOrd = hold.FontOrdinal } : null,
            recordingBy = mv.RecordingBy,
        }).ToList(),
    };
}
