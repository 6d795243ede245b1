/*
 * Drives the world window's per-frame work and the song-analysis, font-prompt and window-fit
 * helpers around it. A 16 ms dispatcher timer calls TickFrame. TickFrame hides idle cursors, runs
 * periodic upkeep, animates avatars from sampled mic levels, and spawns and expires short-lived
 * effects. When this client is the local controller, it also steps countdowns and the breakout and
 * pong games and pushes their state out. Song mood and band envelopes are analysed asynchronously
 * once per BGM file path, tracked in shared path fields, then published to WorldBeatClock and the
 * controller. Font prompts run one at a time, guarded by fontPromptRunning, and chain until no
 * drawn font is missing.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace PribeZa;

public sealed partial class LSSS_World
{
    /// <summary>
    /// Builds an anonymous snapshot of playback state. Null strings become "", seconds are rounded
    /// to two decimals (12.3456 becomes 12.35) and bpm to one.
    /// </summary>
    private object CapturePlaybackStatus()
    {
        var bgm = BgmPlayer.Instance;
        var lyrics = LyricsManager.Instance;
        var source = WorldPlaybackSource.Resolve(bgm, lyrics);
        bool playing = source.Playing;
        string title = source.Title;
        double seconds = Math.Round(source.Seconds, 2);
        // Picks the reported origin in fixed precedence: own BGM, then a lyrics receiver whose
        // remote is playing, then the beat clock, else "none". RemoteIsPlaying is nullable, and
        // null counts as not playing.
        string from = bgm.IsPlaying ? "self"
            : (lyrics.IsReceiver && lyrics.RemoteIsPlaying == true) ? "lyrics"
            : WorldBeatClock.IsPlaying ? "beatClock"
            : "none";
        return new
        {
            playing,
            title,
            seconds,
            from,
            bgm = new { isPlaying = bgm.IsPlaying, file = bgm.FileName ?? "" },
            lyrics = new
            {
                isReceiver = lyrics.IsReceiver,
                remoteIsPlaying = lyrics.RemoteIsPlaying,
                syncSourceName = lyrics.SyncSourceName ?? "",
                receivedTrackTitle = lyrics.ReceivedTrackTitle ?? "",
                hasCurrentText = !string.IsNullOrWhiteSpace(lyrics.CurrentText)
            },
            beatClock = new
            {
                isPlaying = WorldBeatClock.IsPlaying,
                songKey = WorldBeatClock.SongKey,
                bpm = Math.Round(WorldBeatClock.Bpm, 1)
            },
        };
    }

    /// <summary>
    /// Offers a download for the first font the scene draws with that is not yet usable:
    /// item fonts first, then the configured font roles, then a font picked by a live MV cue.
    /// </summary>
    private void EnsureSceneFontsAvailable()
    {
        // Bails out when the window is closed, when a prompt is already on screen, or when there
        // is no XamlRoot to host the dialog.
        if (closed || fontPromptRunning || Content?.XamlRoot == null)
        {
            return;
        }
        string? missing = null;
        // Only the first unresolved family is taken, so each call offers at most one download.
        // Item fonts are checked first, then font roles, then the MV cue font.
        foreach (var item in scene.Items)
        {
            string family = DrawnFontFamily(item);
            if (!IsFontResolved(family))
            {
                missing = family;
                break;
            }
        }
        if (missing == null)
        {
            foreach (var role in WorldFontRoles)
            {
                string family = AppSetting.Instance.uiSetting.fonts.Get(role);
                if (!IsFontResolved(family))
                {
                    missing = family;
                    break;
                }
            }
        }
        // The default purpose phrase is replaced only when the missing family comes from a live MV
        // cue.
        string purpose = "このワールドの表示に";
        if (missing == null)
        {
            string? cueFont = MissingMvCueFont();
            if (cueFont != null)
            {
                missing = cueFont;
                purpose = "ライブ指定で選ばれた書体の表示に";
            }
        }
        if (missing == null)
        {
            return;
        }
        // The flag is raised before the async prompt starts, so later calls, such as the one from
        // SynchronizeDynamicItemTitles, return early until PromptSceneFontAsync clears it in its
        // finally block.
        fontPromptRunning = true;
        PromptSceneFontAsync(missing, purpose).Forget("LSSS_World.PromptSceneFont");
    }

    private static string DrawnFontFamily(WorldItemState item)
    {
        // MV lyrics items report their effective family, which can differ from the configured one.
        // Every other item uses its configuration's Font, and null becomes "".
        return item is WorldMvLyricsItemState mv
            ? mv.EffectiveFontFamily
            : item.CreateConfiguration().Font ?? "";
    }

    /// <summary>
    /// Test hook that goes straight to the prompt, skipping the guards and leaving
    /// fontPromptRunning untouched.
    /// </summary>
    internal void PromptFontForTest(string family)
    {
        PromptSceneFontAsync(family, "このワールドの表示に").Forget("LSSS_World.PromptFontForTest");
    }

    private async Task PromptSceneFontAsync(string family, string purpose = "このワールドの表示に")
    {
        try
        {
            // After a successful download the canvas is redrawn and a fresh scan is queued. It is
            // queued rather than called directly because the finally block clears
            // fontPromptRunning only after this return, so a direct call would still see the flag
            // set and stop.
            if (await FontDownloadDialog.EnsureFamilyAsync(Content.XamlRoot, family, purpose))
            {
                SceneCanvas?.Invalidate();
                DispatcherQueue.TryEnqueue(EnsureSceneFontsAvailable);
                return;
            }
            // A declined prompt and a thrown exception both add the family to declinedFonts.
            declinedFonts.Add(family);
        }
        catch (Exception)
        {
            declinedFonts.Add(family);
        }
        finally
        {
            fontPromptRunning = false;
        }
    }

    /// <summary>
    /// Resizes the window toward the canvas's shape so the contain fit leaves no bars
    /// beside the canvas: a wide canvas in a portrait cell returns to the default size,
    /// a tall canvas in a wider cell narrows the window.
    /// </summary>
    private void FitWindowToCanvasShape()
    {
        try
        {
            // Nothing is done before layout has given the canvas a positive size, which also keeps
            // the aspect division below from dividing by zero.
            if (SceneCanvas == null
                || SceneCanvas.ActualWidth <= 0 || SceneCanvas.ActualHeight <= 0)
            {
                return;
            }
            double cellW = SceneCanvas.ActualWidth;
            double cellH = SceneCanvas.ActualHeight;
            double cellAspect = cellW / cellH;
            double canvasAspect = StageCanvas.SceneWidth / StageCanvas.SceneHeight;
            // A wide scene, with aspect 1.4 or more, shown in a portrait cell (aspect below 1)
            // restores the default window size instead of fitting. For example, scene aspect 1.78
            // with cell aspect 0.71 resets.
            if (canvasAspect >= 1.4 && cellAspect < 1.0)
            {
                ResizeWindow();
                return;
            }
            // Only scenes with aspect at most 1 are fitted, and only when the cell is more than
            // 1.3 times wider than the scene shape. With scene aspect 0.5625 and a 1000×800 cell,
            // the cell aspect 1.25 exceeds 0.73, so the window narrows.
            if (canvasAspect > 1.0 || cellAspect <= canvasAspect * 1.3)
            {
                return;
            }
            nint hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
            var windowId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hwnd);
            double scale = WindowDpi.ScaleFor(hwnd);
            var appWindow = Microsoft.UI.Windowing.AppWindow.GetFromWindowId(windowId);
            // The workspace never narrows below 560 px.
            double targetCellW = Math.Max(560, cellH * canvasAspect);
            // ActualWidth is in view units while AppWindow.Size is in physical pixels, so the
            // surplus is scaled. Continuing the example: the target is max(560, 800×0.5625 = 450)
            // = 560, so at scale 1.5 the window loses (1000−560)×1.5 = 660 pixels. Height stays
            // unchanged.
            int newWidth = (int)Math.Round(appWindow.Size.Width - (cellW - targetCellW) * scale);
            int newHeight = appWindow.Size.Height;
            // The computed size is passed by reference through WindowDpi.ClampToWorkArea before
            // the resize is applied.
            WindowDpi.ClampToWorkArea(windowId, ref newWidth, ref newHeight);
            appWindow.Resize(new Windows.Graphics.SizeInt32(newWidth, newHeight));
        }
        catch (Exception ex) { AppLog.Warn("World", "fit window to canvas failed: " + ex.GetType().Name + ": " + ex.Message); }
    }

    /// <summary>
    /// Restores the default size. InitialWidth and InitialHeight are scaled by DPI, while the menu
    /// bar height is already in pixels and is added unscaled. Any failure is swallowed.
    /// </summary>
    private void ResizeWindow()
    {
        try
        {
            nint hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
            var windowId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hwnd);
            double scale = WindowDpi.ScaleFor(hwnd);
            int menuHeight = menuBar?.HeightPixels ?? 0;
            int width = (int)Math.Round(InitialWidth * scale);
            int height = (int)Math.Round(InitialHeight * scale) + menuHeight;
            WindowDpi.ClampToWorkArea(windowId, ref width, ref height);
            Microsoft.UI.Windowing.AppWindow.GetFromWindowId(windowId)
                .Resize(new Windows.Graphics.SizeInt32(width, height));
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Starts the 16 ms frame timer that drives <see cref="TickFrame"/>.
    /// </summary>
    private void StartFrameTimer()
    {
        // A DispatcherQueue timer raises Tick on the window's UI thread, so TickFrame can touch
        // scene state and controls directly. The 16 ms interval gives roughly 60 frames per
        // second.
        frameTimer = DispatcherQueue.CreateTimer();
        frameTimer.Interval = TimeSpan.FromMilliseconds(16);
        frameTimer.IsRepeating = true;
        frameTimer.Tick += (_, _) =>
        {
            // tracedTicks counts down, so only that many ticks after it is set write begin and end
            // notes.
            bool traced = tracedTicks > 0;
            if (traced)
            {
                tracedTicks--;
                FirstChanceTrace.Note("tick: begin");
            }
            // The using declaration spans the rest of the handler, including the catch. The
            // flight-recorder stage is reset in finally so it never stays at WorldTick after a
            // tick.
            using var noPump = UiNoPumpWait.Enter();
            CrashFlightRecorder.SetStage(CrashFlightRecorder.Stage.WorldTick);
            try
            {
                TickFrame();
                if (traced) { FirstChanceTrace.Note("tick: end"); }
            }
            catch (Exception ex)
            {
                // A failure inside the tick aborts that frame only; just the first
                // failure is reported so a repeating fault does not flood the reports.
                if (reportedTickFailures++ == 0)
                {
                    CrashReport.Write("LSSS_World.TickFrame", ex, null);
                    RecordWorldException("フレーム更新", ex);
                }
            }
            finally { CrashFlightRecorder.SetStage(CrashFlightRecorder.Stage.None); }
        };
        // Seeding lastFrameMs keeps the first frame's dt small instead of measuring from zero.
        lastFrameMs = Environment.TickCount64;
        frameTimer.Start();
    }

    private void TickFrame()
    {
        // Two clocks are used. TickCount64 is monotonic and serves intervals and throttles, while
        // Unix milliseconds are compared with cursor timestamps and game runtimes stored in that
        // form.
        long now = Environment.TickCount64;
        long nowUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        string? localUserId = null;
        foreach (var cursor in scene.MouseCursors.Values)
        {
            // A cursor idle for 5 seconds or more is hidden. The local user id is fetched lazily
            // at most once per tick, and only the local user's own cursor change is submitted.
            if (cursor.IsVisible && nowUnixMs - cursor.LastMovedUnixMs >= 5000)
            {
                cursor.IsVisible = false;
                localUserId ??= LocalWorldUserId();
                if (string.Equals(cursor.UserId, localUserId, StringComparison.Ordinal))
                {
                    SubmitMouseCursorPreview(cursor);
                }
            }
        }
        // Each upkeep step receives the same monotonic now and decides for itself whether to act.
        TrimCanvasMemoryIfDue(now);
        ReviewDisplaySizesIfDue(now);
        ReloadDroppedAssetsIfDue(now);
        RetryMissingSceneAssetsIfDue(now);
        TickVoiceGraphs(now);
        TickRoulettes();
        TickYouTube(now);
        RefreshAvatarPresenceIfDue(now);
        // dt is the gap since the previous frame clamped to 1–250 ms. A 2-second stall then
        // advances motion by only 250 ms, and a zero gap still moves it by 1 ms.
        float dt = Math.Clamp((now - lastFrameMs), 1, 250);
        lastFrameMs = now;
        TickSlideshows(now);
        bool dimWhenSilent = AppSetting.Instance.uiSetting.avatarOverlay.dimWhenSilent;
        // Whether any BGM is playing is computed at most once per tick, through ??=, and only if a
        // voice effect is actually spawned.
        bool? bgmPlaying = null;
        foreach (var avatar in scene.Avatars)
        {
            // Each avatar's level feeds the base motion, whose envelope and offset then drive the
            // voice motion. The voice offsets and the base opacity are copied onto the avatar for
            // drawing.
            float level = SampleMemberLevel(avatar, now);
            avatar.MicLevel = level;
            avatar.Motion.Update(level, dt, dimWhenSilent);
            var voice = avatar.VoiceMotion;
            voice.Update(avatar.VoiceReaction, avatar.Motion.Envelope, avatar.Motion.OffsetFraction, dt, now,
                WorldAvatarMotionAmount.Scale(avatar.VoiceReactionAmount));
            avatar.MotionOffsetFraction = voice.OffsetYFraction;
            avatar.MotionOffsetXFraction = voice.OffsetXFraction;
            avatar.Opacity = avatar.Motion.Opacity;

            // A voice effect is spawned only above a small level floor. It is also rate-limited
            // per user to one a second.
            if (level >= 0.015f
                && (!lastVoiceEffectMs.TryGetValue(avatar.UserId, out var last) || now - last >= 1000L))
            {
                lastVoiceEffectMs[avatar.UserId] = now;
                // The oldest effects are dropped first, so the list never grows past 64
                // entries.
                while (voiceEffects.Count >= 64)
                {
                    voiceEffects.RemoveAt(0);
                }
                // Spawns a music-note effect while anyone's BGM plays and a speech effect
                // otherwise, each lasting 2000 ms.
                bool playing = bgmPlaying ??= IsAnyoneBgmPlaying();
                voiceEffects.Add(new WorldVoiceEffectState
                {
                    TargetKey = avatar.UserId,
                    Kind = playing ? WorldVoiceEffectKind.Note : WorldVoiceEffectKind.Speech,
                    StartMs = now,
                    DurationMs = 2000,
                    Variation = EmoteMotion.Variation(unchecked((uint)now), voiceEffects.Count),
                });
            }
        }

        // Expired entries are removed walking backwards so that RemoveAt does not shift unvisited
        // items. An entry expires once elapsed time reaches its DurationMs.
        for (int i = emotes.Count - 1; i >= 0; i--)
        {
            if (now - emotes[i].StartMs >= emotes[i].DurationMs)
            {
                emotes.RemoveAt(i);
            }
        }
        for (int i = itemBurstParticles.Count - 1; i >= 0; i--)
        {
            if (now - itemBurstParticles[i].StartMs >= itemBurstParticles[i].DurationMs)
            {
                itemBurstParticles.RemoveAt(i);
            }
        }
        for (int i = voiceEffects.Count - 1; i >= 0; i--)
        {
            if (now - voiceEffects[i].StartMs >= voiceEffects[i].DurationMs)
            {
                voiceEffects.RemoveAt(i);
            }
        }

        // Only the local controller advances timers and games and submits their results; other
        // clients just render what they receive.
        if (WorldController.Instance.IsLocalController)
        {
            // Game steps and countdown elapsed time use Unix time, while the send throttles below
            // use the monotonic now.
            long localNow = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (now - lastClipboardPollMs >= ClipboardPollIntervalMs)
            {
                lastClipboardPollMs = now;
                if (ShouldReadCurrentTopicClipboard())
                {
                    RequestCurrentTopicClipboardRead();
                }
            }
            foreach (var item in scene.Items)
            {
                // A running countdown completes once elapsed milliseconds reach StartSeconds ×
                // 1000, so a 90-second countdown ends at 90000 ms. It is completed, its completion
                // is triggered, and its runtime is submitted.
                if (item is WorldCountdownItemState { IsRunning: true } countdown &&
                    countdown.ElapsedMs(localNow) >= countdown.StartSeconds * 1000)
                {
                    countdown.Complete();
                    TriggerCountdownCompletion(countdown, true);
                    SubmitItemRuntime(countdown, true);
                }
            }
            foreach (var item in scene.Items)
            {
                if (item is not WorldBreakoutItemState { IsRunning: true } breakout)
                {
                    continue;
                }
                var result = breakout.Step(localNow);
                // Events that change game structure are submitted as runtime updates at once.
                // Plain movement is sent as a preview at most once per 16 ms per item. Several
                // sound flags can fire in the same step.
                const WorldBreakoutStepResult structuralMask = WorldBreakoutStepResult.BlockBroken | WorldBreakoutStepResult.PaddleReflected
                    | WorldBreakoutStepResult.Completed | WorldBreakoutStepResult.GameOver
                    | WorldBreakoutStepResult.BallSpawned | WorldBreakoutStepResult.BallLost;
                bool structural = (result & structuralMask) != 0;
                // Sounds are played locally, one per result flag present in this step.
                if ((result & WorldBreakoutStepResult.BlockBroken) != 0)
                {
                    WorldGameSounds.PlayKnock3RandomPitch();
                }
                if ((result & WorldBreakoutStepResult.PaddleReflected) != 0)
                {
                    WorldGameSounds.Play(WorldGameSound.Knock2);
                }
                if ((result & WorldBreakoutStepResult.Completed) != 0)
                {
                    WorldGameSounds.Play(WorldGameSound.FanfareAlt);
                }
                if ((result & WorldBreakoutStepResult.GameOver) != 0)
                {
                    WorldGameSounds.Play(WorldGameSound.GameOver);
                }
                if (structural)
                {
                    SubmitItemRuntime(breakout, false);
                    lastBreakoutStateSentMs[breakout.ItemId] = now;
                }
                else if (!lastBreakoutStateSentMs.TryGetValue(breakout.ItemId, out long lastSent)
                    || now - lastSent >= 16)
                {
                    SubmitBreakoutPreview(breakout);
                    lastBreakoutStateSentMs[breakout.ItemId] = now;
                }
            }
            foreach (var item in scene.Items)
            {
                if (item is not WorldPongItemState { IsRunning: true } pong)
                {
                    continue;
                }
                // Pong uses the same structural-versus-preview split as breakout, with its sounds
                // handled by PlayPongTransition.
                var result = pong.Step(localNow);
                const WorldPongStepResult structuralMask =
                    WorldPongStepResult.PaddleReflected | WorldPongStepResult.Goal
                    | WorldPongStepResult.GameOver | WorldPongStepResult.ServeStarted;
                bool structural = (result & structuralMask) != 0;
                PlayPongTransition(pong, result);
                if (structural)
                {
                    SubmitItemRuntime(pong, false);
                    lastPongStateSentMs[pong.ItemId] = now;
                }
                else if (!lastPongStateSentMs.TryGetValue(pong.ItemId, out long lastSent)
                    || now - lastSent >= 16)
                {
                    SubmitItemPreview(pong);
                    lastPongStateSentMs[pong.ItemId] = now;
                }
            }
            // Title, lyrics and jukebox synchronisation runs at most every 500 ms.
            if (now - lastDynamicTitleCheckMs >= 500)
            {
                lastDynamicTitleCheckMs = now;
                SynchronizeDynamicItemTitles();
            }
        }
        // The song-analysis check runs on every client, not only the controller, at most every 500
        // ms.
        if (now - lastSongAnalysisCheckMs >= 500)
        {
            lastSongAnalysisCheckMs = now;
            TickSongAnalysis(now);
        }
        TickMvLyricsRecord(now, false);
        // The dirty flag coalesces any number of selection changes into one overlay refresh per
        // tick.
        if (selectionOverlayDirty)
        {
            selectionOverlayDirty = false;
            RefreshSelectionOverlay();
        }
        TickEditorAssist(now);
        TickViewZoom();
        TickLegacyCanvasPeers(now);
        TickVrmCursor();
        TickVrmTurn();
        TickLocomotion();
        TickVrmGuides(now);
        if (now - lastItemInteractionOverlayRefreshMs >= 100)
        {
            lastItemInteractionOverlayRefreshMs = now;
            RefreshItemInteractionOverlay();
        }
        // The canvas is redrawn every tick unless the window is hidden for its owner.
        if (!hiddenForOwner)
        {
            SceneCanvas?.Invalidate();
        }
    }

    /// <summary>
    /// The BGM title is kept even when playback stops, while the current song becomes "" when not
    /// playing and falls back to the lyrics song key when the title is empty. Items are resubmitted
    /// only when their value changes.
    /// </summary>
    private void SynchronizeDynamicItemTitles()
    {
        var bgm = BgmPlayer.Instance;
        var lyrics = LyricsManager.Instance;
        var source = WorldPlaybackSource.Resolve(bgm, lyrics);
        bool playing = source.Playing;
        string bgmTitle = WorldItemRules.DisplayText(source.Title);
        string currentSong = !playing
            ? ""
            : WorldItemRules.DisplayText(source.Title.Length > 0 ? source.Title : lyrics.CurrentSongKey ?? "");
        foreach (var item in scene.Items)
        {
            if (item is WorldBgmTitleItemState bgmItem && bgmItem.SynchronizedTitle != bgmTitle)
            {
                bgmItem.SynchronizedTitle = bgmTitle;
                SubmitItemRuntime(bgmItem, false);
            }
            else if (item is WorldSongTitleItemState songItem && songItem.SynchronizedTitle != currentSong)
            {
                songItem.SynchronizedTitle = currentSong;
                SubmitItemRuntime(songItem, false);
            }
            else if (item is WorldMvLyricsItemState mv)
            {
                // The cue update runs first so that a cue change can ride along with the submit
                // below. A new song reseeds the item randomly, and a song-specific font triggers a
                // new font check.
                bool cueChanged = UpdateMvLyricsCue(mv);
                if (mv.RefreshSeedForSong(currentSong, Random.Shared.Next()))
                {
                    SubmitItemRuntime(mv, false);
                    if (mv.HasSongFontForCurrentSong)
                    {
                        EnsureSceneFontsAvailable();
                    }
                }
                else if (PushMvLyricsLine(mv) | PushMvLyricsLineTiming(mv) | PushMvLyricsStyle(mv) | cueChanged)
                {
                    SubmitItemRuntime(mv, false);
                }
            }
            else if (item is WorldJukeboxItemState jukebox
                && (jukebox.SynchronizedTitle != bgmTitle || jukebox.PlaybackActive != playing))
            {
                jukebox.SynchronizedTitle = bgmTitle;
                jukebox.PlaybackActive = playing;
                SubmitItemRuntime(jukebox, false);
            }
        }
        // Setlists get the same playing flag and song text used for the items above.
        TickSetlists(playing, currentSong);
    }

    /// <summary>
    /// Analysis only starts while the local BGM plays and something in the scene needs it.
    /// Publishing is decided by WorldSongAnalysisRules.ShouldPublish from the play state, the
    /// previous play state and the time since the last send.
    /// </summary>
    private void TickSongAnalysis(long now)
    {
        bool playing = BgmPlayer.Instance.IsPlaying;
        if (playing)
        {
            // Every branch that needs bands also needs mood, so the mood reset, which clears
            // bandEnvelopePath for a new file, always runs before the band check.
            var (needsMood, needsBands) = SceneNeedsSongAnalysis();
            if (needsMood)
            {
                EnsureSongMoodAnalysis();
            }
            if (needsBands)
            {
                EnsureSongBandEnvelope();
            }
        }
        if (WorldSongAnalysisRules.ShouldPublish(playing, lastSongAnalysisPlaying, now - lastSongAnalysisSentMs))
        {
            PublishSongAnalysis();
            // Auto fonts are re-applied only after mood analysis has completed for the current
            // file while playing.
            if (playing && songMoodAnalyzed)
            {
                ApplyAutoFonts(songMood.Mood);
            }
        }
    }

    /// <summary>
    /// Lists what needs mood: MV lyrics, BPM, setlist, moving lights, BGM-synced or BGM-showing
    /// effects, and grooving avatars. Bands are needed only by reactive moving lights with depth
    /// above zero and by reactive, equalizer or BGM-showing effects.
    /// </summary>
    private (bool Mood, bool Bands) SceneNeedsSongAnalysis()
    {
        bool mood = false;
        bool bands = false;
        foreach (var item in scene.Items)
        {
            if (item is WorldMvLyricsItemState or WorldBpmItemState or WorldSetlistItemState)
            {
                mood = true;
            }
            else if (item is WorldMovingLightItemState moving)
            {
                mood = true;
                bands |= moving.VolumeReact && moving.ReactDepth > 0;
            }
            else if (item is WorldEffectItemState effect && effect.SyncToBgm)
            {
                mood = true;
                bands |= effect.VolumeReact
                    || effect.Effect == WorldEffectKind.Equalizer
                    || WorldEffectCatalog.ShowsBgm(effect.Effect);
            }
            else if (item is WorldEffectItemState shower && WorldEffectCatalog.ShowsBgm(shower.Effect))
            {
                mood = true;
                bands = true;
            }
        }
        foreach (var avatar in scene.Avatars)
        {
            mood |= avatar.Groove != WorldAvatarGroove.None;
        }
        return (mood, bands);
    }

    /// <summary>
    /// While playback is inactive the line is cleared with empty text, ordinal −1 and 0 available
    /// seconds.
    /// </summary>
    private bool PushMvLyricsLine(WorldMvLyricsItemState item)
    {
        var dynamics = WorldDynamicItemContext.Capture();
        bool active = dynamics.PlaybackActive;
        return active
            ? item.PushLine(
                dynamics.CurrentLyrics,
                dynamics.NextLyrics,
                dynamics.CurrentLineOrdinal,
                WorldMvLyricsCatalog.AvailableSeconds(
                    dynamics.CurrentLineStart,
                    dynamics.CurrentLineEnd))
            : item.PushLine("", "", -1, 0);
    }

    /// <summary>
    /// Publishes the active MV line's timing, measured against the text the item draws.
    /// </summary>
    private bool PushMvLyricsLineTiming(WorldMvLyricsItemState item)
    {
        // Timing is cleared (null) when there is no synced line or playback is inactive. Otherwise
        // karaoke timing is measured against the drawn text, so published offsets match the
        // characters actually rendered.
        if (item.SyncedLine.Length == 0)
        {
            return item.PushLineTiming(null);
        }
        var dynamics = WorldDynamicItemContext.Capture();
        if (!dynamics.PlaybackActive)
        {
            return item.PushLineTiming(null);
        }
        string drawn = item.DrawnLineOf(item.SyncedLine);
        item.UpdateElementTimingFromKaraoke(
            dynamics.CurrentKaraoke,
            dynamics.CurrentLineStart,
            item.SyncedLineOrdinal,
            drawn);
        return item.PushLineTiming(item.LineTimingToPublish(drawn));
    }

    /// <summary>
    /// Analysis is keyed by file path, so the same path is never re-analysed. A new path resets
    /// mood, bands and the band path, and publishes the Unknown state at once. Silent sources stay
    /// marked but are never analysed.
    /// </summary>
    private void EnsureSongMoodAnalysis()
    {
        string? path = BgmPlayer.Instance.FilePath;
        if (string.IsNullOrEmpty(path) || path == moodAnalyzingPath)
        {
            return;
        }
        moodAnalyzingPath = path;
        songMood = SongMoodResult.Unknown;
        songMoodAnalyzed = false;
        songBands = null;
        bandEnvelopePath = null;
        PublishSongAnalysis();
        if (BgmPlayer.Instance.IsSilentSource)
        {
            return;
        }
        AnalyzeSongMoodAsync(path).Forget("LSSS_World.AnalyzeSongMood");
    }

    private void EnsureSongBandEnvelope()
    {
        string? path = BgmPlayer.Instance.FilePath;
        if (string.IsNullOrEmpty(path) || path == bandEnvelopePath)
        {
            return;
        }
        // The path is marked before the build starts, so a failed or skipped build is not retried
        // for the same file.
        bandEnvelopePath = path;
        if (BgmPlayer.Instance.IsSilentSource)
        {
            return;
        }
        BuildSongBandEnvelopeAsync(path).Forget("LSSS_World.BuildSongBandEnvelope");
    }

    private async Task BuildSongBandEnvelopeAsync(string path)
    {
        SongBandEnvelope? envelope;
        try
        {
            envelope = await SongMoodAnalyzer.BandEnvelopeFileAsync(path, lifetime.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception)
        {
            return;
        }
        // The result is dropped if the window's lifetime ended or the player moved to another
        // file, compared case-insensitively, during the await. Failures return silently and leave
        // the path marked.
        if (lifetime.IsCancellationRequested
            || !string.Equals(BgmPlayer.Instance.FilePath, path, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        songBands = envelope;
        if (envelope != null && BgmPlayer.Instance.IsPlaying)
        {
            PublishSongAnalysis();
        }
    }

    private async Task AnalyzeSongMoodAsync(string path)
    {
        SongMoodResult result;
        try
        {
            result = await SongMoodAnalyzer.AnalyzeFileAsync(path, lifetime.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception)
        {
            return;
        }
        // Playback may have stopped (cancelled) or moved on while analysis ran.
        if (lifetime.IsCancellationRequested
            || !string.Equals(BgmPlayer.Instance.FilePath, path, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        // The mood is stored even when playback has stopped, but it is published, marked analysed
        // and used for auto fonts only while playing.
        songMood = result;
        if (!BgmPlayer.Instance.IsPlaying)
        {
            return;
        }
        PublishSongAnalysis();
        songMoodAnalyzed = true;
        ApplyAutoFonts(result.Mood);
    }

    /// <summary>
    /// Re-picks the font of every Auto MV lyrics item whose seed, mood, or family changed
    /// since its last pick. Does nothing in broadcast mode.
    /// </summary>
    private void ApplyAutoFonts(WorldSongMood mood)
    {
        // autoFontKeys caches the (seed, mood, family) tuple per item, so picking reruns only when
        // one of them changes. Items with a song-specific font are skipped, and a configure is
        // submitted only when the pick differs.
        if (isBroadcastMode)
        {
            return;
        }
        foreach (var item in scene.Items)
        {
            if (item is not WorldMvLyricsItemState mv || !mv.AutoFont || mv.HasSongFontForCurrentSong)
            {
                continue;
            }
            var family = mv.FamilyFor(mood);
            var key = (mv.Seed, mood, family);
            if (autoFontKeys.TryGetValue(mv.ItemId, out var applied) && applied == key)
            {
                continue;
            }
            autoFontKeys[mv.ItemId] = key;
            string? picked = WorldMvLyricsFontPicker.Pick(
                mood, mv.Seed, mv.AllowedFontsOn(), family);
            if (picked != null && picked != mv.FontFamily)
            {
                mv.FontFamily = picked;
                SubmitItemConfigure(mv);
            }
        }
    }

    /// <summary>
    /// The beat clock is updated locally first, stamped with the current Unix time. The send time
    /// and play state are recorded for the ShouldPublish throttle before the operation is
    /// submitted.
    /// </summary>
    private void PublishSongAnalysis()
    {
        WorldSyncOperation operation = BuildSongAnalysisOperation();
        WorldBeatClock.Apply(
            operation.DisplayName,
            (WorldSongMood)operation.SongMood,
            operation.SongBpm,
            operation.SongBeatOffset,
            operation.SongPlaybackSeconds,
            operation.SongPlaying,
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            new SongBandWindow(operation.SongBands, operation.SongBandsStart),
            true,
            null);
        lastSongAnalysisSentMs = Environment.TickCount64;
        var playback = BgmPlayer.Instance;
        lastSongAnalysisPlaying = playback.IsPlaying;
        songAnalysisSourceUserId = WorldController.Instance.LocalUserId;
        WorldController.Instance.SubmitCommittedOperation(operation);
    }

    /// <summary>
    /// Bands are sliced at the current playback position only while playing with an envelope,
    /// otherwise the default. BPM and beat offset are 0 without a tempo, and playback seconds are
    /// clamped at 0.
    /// </summary>
    private WorldSyncOperation BuildSongAnalysisOperation()
    {
        var playback = BgmPlayer.Instance;
        var bands = playback.IsPlaying && songBands is not null
            ? songBands.Slice(playback.CurrentTime.TotalSeconds)
            : default;
        return new WorldSyncOperation
        {
            Kind = WorldSyncOperationKind.SongAnalysis,
            DisplayName = WorldItemRules.DisplayText(playback.SongTitle),
            SongMood = (byte)songMood.Mood,
            SongBpm = songMood.HasTempo ? songMood.Bpm : 0,
            SongBeatOffset = songMood.HasTempo ? songMood.BeatOffsetSeconds : 0,
            SongPlaybackSeconds = Math.Max(0, playback.CurrentTime.TotalSeconds),
            SongPlaying = playback.IsPlaying,
            SongBands = bands.Levels,
            SongBandsStart = bands.StartSeconds,
        };
    }

    /// <summary>Re-evaluates which avatars are in the world at most every 250 ms and refreshes
    /// the selection overlay, status, and canvas when any membership changed.</summary>
    private void RefreshAvatarPresenceIfDue(long now)
    {
        // RefreshAvatarPresence stamps the time itself, so the 250 ms gate restarts after every
        // evaluation, changed or not.
        if (now - lastAvatarPresenceRefreshMs < 250L)
        {
            return;
        }
        if (!RefreshAvatarPresence(now))
        {
            return;
        }
        RefreshSelectionOverlay();
        UpdateStatus();
        SceneCanvas?.Invalidate();
    }

    private bool RefreshAvatarPresence(long now)
    {
        lastAvatarPresenceRefreshMs = now;
        var controller = WorldController.Instance;
        // Without an active session the controller id is "", so no avatar counts as controller.
        string controllerUserId = controller.HasActiveSession ? controller.ControllerUserId : "";
        var sessions = SessionManager.Instance;
        var client = sessions.Client;
        bool changed = false;
        foreach (var avatar in scene.Avatars)
        {
            // The self avatar never looks up a connection. Media counts as present when the peer
            // has any mic-level history. Time since placement is passed as the avatar's age.
            var connection = avatar.IsSelf ? null : client?.GetConnectionByName(avatar.ConnName);
            bool media = connection?.RemoteMicLevels is { Count: > 0 };
            bool isController = controllerUserId.Length > 0 &&
                string.Equals(avatar.UserId, controllerUserId, StringComparison.Ordinal);
            bool inWorld = WorldAvatarPresence.IsInWorld(
                avatar.IsSelf,
                isController,
                media,
                connection?.RemoteMicLevelFlags ?? (byte)0,
                now - avatar.PlacedAtMs);
            if (avatar.IsInWorld != inWorld)
            {
                avatar.IsInWorld = inWorld;
                changed = true;
                // An avatar leaving the world drops the selection if it was selected.
                if (!inWorld && selection.Kind == WorldObjectKind.Avatar && selection.Id == avatar.UserId)
                {
                    selection = WorldObjectRef.None;
                }
            }
        }
        return changed;
    }

    /// <summary>
    /// Any member's BGM counts. If none is playing, the world playback source decides.
    /// </summary>
    private bool IsAnyoneBgmPlaying()
    {
        foreach (var avatar in scene.Avatars)
        {
            if (IsMemberBgmPlaying(avatar))
            {
                return true;
            }
        }
        return WorldPlaybackSource.Resolve(BgmPlayer.Instance, LyricsManager.Instance).Playing;
    }

    /// <summary>
    /// The self avatar reads BgmPlayer.IsAnyPlaying, while a remote avatar tests the 0x2 bit of its
    /// connection's mic-level flags. Any exception yields false.
    /// </summary>
    private static bool IsMemberBgmPlaying(WorldAvatarState avatar)
    {
        if (avatar.IsSelf)
        {
            return BgmPlayer.IsAnyPlaying;
        }
        try
        {
            var connection = SessionManager.Instance.Client?.GetConnectionByName(avatar.ConnName);
            return connection is not null && (connection.RemoteMicLevelFlags & 0x2) != 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// Tries sources in order: own mic for self, fresh wire history within 1500 ms, the native peer
    /// meter, then the playback stream level. Each result is clamped to 0–1, and any exception
    /// yields 0.
    /// </summary>
    private static float SampleMemberLevel(WorldAvatarState avatar, long now)
    {
        try
        {
            if (avatar.IsSelf)
            {
                return AvatarOverlayController.SelfMicLevel();
            }
            var sessions = SessionManager.Instance;
            var connection = sessions.Client?.GetConnectionByName(avatar.ConnName);
            var history = connection?.RemoteMicLevels;
            // While the wire history is fresh, its interpolated level is the answer.
            if (history is not null && history.HasRecent(now, 1500))
            {
                return history.SampleAt(now);
            }
            // Lost or stalled wire: fall back to the native peer meter, else the playback
            // stream's own level.
            var remoteStream = sessions.PlaybackAudioMixer?.GetStream(avatar.ConnName);
            if (sessions.Client is not null
                && sessions.Client.TryGetNativePeerIndex(avatar.ConnName, out int nativeIndex))
            {
                var asio = AsioManager.InstanceOrNull;
                if (asio is not null && asio.TryGetNativePeerMeter(nativeIndex, out float left, out float right, out _))
                {
                    // Uses the louder channel times the stream volume, or 1 without a stream. Left
                    // 0.4 and right 0.6 at volume 0.5 give 0.3.
                    return Math.Clamp(Math.Max(left, right) * (remoteStream?.Volume ?? 1f), 0f, 1f);
                }
            }

            return Math.Clamp(remoteStream?.Level ?? 0, 0f, 1f);
        }
        catch { return 0; }
    }
}
