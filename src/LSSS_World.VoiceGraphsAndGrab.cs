/*
 * Handles three kinds of world input: panning and zooming the view, the record, playback and
 * export lifecycle of voice graph items, and starting VRM avatar grabs. A Ctrl press is held as
 * pending in ctrlPanPointerId. If it moves far enough, as judged by WorldViewInputPolicy, it
 * becomes a view pan. If it is released first, it prepares the stacked selection instead. All
 * voice graphs share one voiceRecorder and one voicePlaybackItemId slot. TickVoiceGraphs runs each
 * pump: it pumps the recorder, mirrors frames into the item's LiveTake and throttles
 * SubmitItemRuntime, while SubmitItemConfigure publishes a changed take. Grabs store their target,
 * node, depth and offset in shared fields, and StepVrmGrab then publishes them through
 * WorldVrmMotionHub.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.System;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.UI;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;

namespace PribeZa
{
    public sealed partial class LSSS_World
    {
        /// <summary>
        /// Returns true when the move belongs to a view pan. An active pan follows only its own
        /// pointer. Otherwise a pending Ctrl press on this pointer is promoted to a pan once the
        /// policy allows it. ctrlPanPointerId is cleared before the recursive call, so that call
        /// cannot promote a second time; it can only handle the move as a pan or return false.
        /// </summary>
        private bool TryHandleViewPanMove(PointerRoutedEventArgs e, Point client)
        {
            if (viewPanning)
            {
                if (e.Pointer.PointerId != viewPanPointerId) return false;
                // The delta is measured from the last seen point. For example, a last point of
                // (100,50) and a current point of (106,47) pan by (6,-3).
                double dx = client.X - viewPanLast.X, dy = client.Y - viewPanLast.Y;
                viewPanLast = client;
                // A zero-delta move skips PanView but still counts as handled, so it does not fall
                // through to other move handling.
                if (dx != 0 || dy != 0) PanView(dx, dy);
                e.Handled = true;
                return true;
            }
            if (ctrlPanPointerId != e.Pointer.PointerId) return false;
            // The policy gets the zoom permission, the live Ctrl state, and both the press origin
            // and the current point, so the threshold is measured from where the press began.
            if (!WorldViewInputPolicy.ShouldStartCtrlPan(IsViewZoomAllowed, IsControlKeyDown(),
                ctrlPanStart.X, ctrlPanStart.Y, client.X, client.Y)) return false;

            // The press is now a pan, so the item-settings click and the deferred Ctrl-click it
            // could have turned into are dropped.
            CancelPendingItemSettingsClick(e.Pointer.PointerId);
            ctrlPanPointerId = null;
            ctrlClickDeferred = false;
            ctrlClickTarget = WorldObjectRef.None;
            // The pan is started from the original press point rather than from the current point.
            BeginViewPan(e.Pointer, ctrlPanStart);
            return TryHandleViewPanMove(e, client);
        }

        /// <summary>
        /// On release, the pending Ctrl press is cleared first. A deferred Ctrl-click is resolved
        /// before any pan is ended, so a press that never became a pan is handled here and reports
        /// true.
        /// </summary>
        private bool TryEndViewPanOnRelease(PointerRoutedEventArgs e)
        {
            if (ctrlPanPointerId == e.Pointer.PointerId) ctrlPanPointerId = null;

            // A deferred Ctrl+click that never became a pan prepares its target for manipulation.
            if (ctrlClickDeferred)
            {
                ctrlClickDeferred = false;
                // The target is copied and the fields are reset before
                // PrepareStackedSelectionForManipulation runs, so the deferred state is already
                // cleared by the time that call returns.
                var target = ctrlClickTarget;
                ctrlClickTarget = WorldObjectRef.None;
                PrepareStackedSelectionForManipulation(target);
                RefreshSelectionOverlay();
                e.Handled = true;
                return true;
            }

            // Only the pointer that owns the active pan can end it.
            if (!viewPanning || e.Pointer.PointerId != viewPanPointerId) return false;
            EndViewPan(e.Pointer, releaseCapture: true);
            e.Handled = true;
            return true;
        }

        /// <summary>
        /// Resets the pending Ctrl state and ends a pan owned by this pointer without releasing
        /// capture. Unlike a release, a pending deferred Ctrl-click is discarded here rather than
        /// performed.
        /// </summary>
        private void CancelViewPan(Pointer pointer)
        {
            if (ctrlPanPointerId == pointer.PointerId) ctrlPanPointerId = null;
            ctrlClickDeferred = false;
            ctrlClickTarget = WorldObjectRef.None;
            if (viewPanning && pointer.PointerId == viewPanPointerId) EndViewPan(pointer, releaseCapture: false);
        }

        private void EndViewPan(Pointer pointer, bool releaseCapture)
        {
            // The capture flag must be read before EndViewPanState clears it.
            bool hadCapture = viewPanHasCapture;
            EndViewPanState();
            // Capture is released only when the caller asks for it, the pan actually held capture,
            // and the canvas still exists.
            if (!releaseCapture || !hadCapture || SceneCanvas == null) return;
            try
            {
                // Checking PointerCaptures first avoids releasing a capture the canvas no longer
                // holds. Any failure is logged rather than thrown, so the pan state stays ended
                // either way.
                if (SceneCanvas.PointerCaptures.Any(candidate => candidate.PointerId == pointer.PointerId))
                {
                    SceneCanvas.ReleasePointerCapture(pointer);
                }
            }
            catch (Exception ex)
            {
                AppLog.Warn("World", "view pan capture release failed: " + ex.Message);
            }
        }

        private void EndViewPanState()
        {
            // A camera pan only pans; the session it happened to interrupt is not cancelled.
            viewPanning = false;
            viewPanHasCapture = false;
            // Clearing the pending Ctrl pointer too means a press that is still held cannot start
            // a second pan.
            ctrlPanPointerId = null;
        }

        /// <summary>
        /// Handles only Ctrl without Alt, and only while zoom is allowed. Ctrl+0 resets the view,
        /// and the plus and minus keys zoom by the reciprocal factors 1.25 and 0.8 (1.25 × 0.8 =
        /// 1).
        /// </summary>
        private bool TryHandleViewZoomKey(KeyRoutedEventArgs e)
        {
            if (!IsViewZoomAllowed) return false;
            if (!IsControlKeyDown() || IsAltKeyDown()) return false;
            switch (e.Key)
            {
                case VirtualKey.Number0:
                case VirtualKey.NumberPad0:
                    ResetView();
                    break;
                case VirtualKey.Add:
                case (VirtualKey)187:   // Ctrl + OEM_PLUS
                    ZoomViewAtCenter(1.25);
                    break;
                case VirtualKey.Subtract:
                case (VirtualKey)189:   // Ctrl + OEM_MINUS
                    ZoomViewAtCenter(0.8);
                    break;
                // Any other key returns false with e.Handled untouched, so the key reaches other
                // handlers.
                default:
                    return false;
            }
            e.Handled = true;
            return true;
        }

        /// <summary>
        /// The entry is enabled only while zoom is allowed and Zoom is below 3.999999999. It is
        /// preceded by a menu separator.
        /// </summary>
        private MenuAction ViewZoomInAction() => new("拡大\tCtrl++",
            IsViewZoomAllowed && viewState.Zoom < 3.999999999,
            () => ZoomViewAtCenter(1.25))
        { IsSeparatorBefore = true };

        /// <summary>
        /// The entry is enabled only while zoom is allowed and Zoom is above 0.100000001.
        /// </summary>
        private MenuAction ViewZoomOutAction() => new("縮小\tCtrl+-",
            IsViewZoomAllowed && viewState.Zoom > 0.100000001,
            () => ZoomViewAtCenter(0.8));

        /// <summary>
        /// Toggles the stored Spout setting to its opposite. The check mark shows the value at the
        /// time the menu is built.
        /// </summary>
        private MenuAction ViewReflectAction() => new(
            "Spout 出力にも拡大・縮小を反映 (この PC)",
            IsViewZoomAllowed,
            () => SetSpoutReflectViewZoom(!AppSetting.Instance.worldClientSetting.spoutReflectViewZoom))
        { Check = AppSetting.Instance.worldClientSetting.spoutReflectViewZoom ? MenuCheck.On : MenuCheck.Off };

        /// <summary>
        /// Enabled only while the view is zoomed. The separator is optional so that several menus
        /// can reuse the entry.
        /// </summary>
        private MenuAction ViewResetAction(bool separator = false) =>
            new("表示を元に戻す\tCtrl+0", IsViewZoomed, ResetView) { IsSeparatorBefore = separator };

        /// <summary>
        /// Zoom 1.25 formats as "  |  表示 125%". The text is empty when the view is not zoomed.
        /// </summary>
        private string ViewZoomStatusText() =>
            IsViewZoomed ? $"  |  表示 {viewState.Zoom * 100:0}%" : "";

        // ---------- Voice graphs ----------

        // The display name a voice take is signed with: the local avatar's, falling back to blank.
        private string LocalWorldUserName() =>
            scene.Avatars.Find(x => x.IsSelf)?.Name ?? "";

        /// <summary>
        /// An empty RecordingUserId never matches, so an idle graph is never treated as recorded
        /// locally. The local id is passed through WorldItemRules.DisplayText before the ordinal
        /// comparison.
        /// </summary>
        private bool IsLocalVoiceRecorder(WorldVoiceGraphItemState graph) =>
            graph.RecordingUserId.Length > 0
            && string.Equals(graph.RecordingUserId, WorldItemRules.DisplayText(LocalWorldUserId()), StringComparison.Ordinal);

        private void ToggleSelectedVoiceGraph()
        {
            // Acts only when the selection is an item and that item is a voice graph.
            if (selection.Kind != WorldObjectKind.Item) return;
            if (scene.Items.Find(x => x.ItemId == selection.Id) is not WorldVoiceGraphItemState graph) return;
            ToggleVoiceGraphRecording(graph);
        }

        // Double-click starts a recording, a second double-click stops it and keeps the take.
        // While someone else records there is nothing to interrupt.
        private void ToggleVoiceGraphRecording(WorldVoiceGraphItemState graph)
        {
            // A single timestamp drives every decision in this toggle.
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // If the local recorder is already running on this graph, this call is the second
            // double-click and finishes the take.
            if (voiceRecorder.IsRecording && voiceRecorder.ItemId == graph.ItemId)
            {
                FinishVoiceGraphRecording(graph, now);
                return;
            }
            // A recording flag that belongs to the local user, with no local recorder running on
            // it, does not block here and falls through to a fresh start.
            if (graph.IsRecording(now) && !IsLocalVoiceRecorder(graph))
            {
                // A blank recorder name falls back to a generic "other member" label in the toast.
                string who = graph.RecordingUserName.Length > 0 ? graph.RecordingUserName : "他のメンバー";
                ShowWorldToast($"{who} が録音中です。終わってからもう一度ダブルクリックしてください。");
                return;
            }
            StartVoiceGraphRecording(graph, now);
        }

        private void StartVoiceGraphRecording(WorldVoiceGraphItemState graph, long unixNowMs)
        {
            string localId = LocalWorldUserId();
            // Recording needs a local user id, which the toast message ties to having entered the
            // room.
            if (localId.Length == 0)
            {
                ShowWorldToast("ルームへの入室が済んでから録音できます。");
                return;
            }
            // A recorder that is already running for another instance gets its take finished,
            // and another instance already playing this one is cut off first.
            if (voiceRecorder.IsRecording)
            {
                if (scene.Items.Find(x => x.ItemId == voiceRecorder.ItemId) is WorldVoiceGraphItemState previous)
                    FinishVoiceGraphRecording(previous, unixNowMs);
                else voiceRecorder.Stop();
            }
            // Playback of this graph and of any other graph is stopped before capture starts.
            if (graph.IsPlaying(unixNowMs)) StopVoiceGraphPlayback(graph);
            StopOtherVoiceGraphPlayback(graph.ItemId);

            // Capture is switched on right away rather than waiting for TickVoiceGraphs to notice
            // a voice graph.
            WorldVoiceCapture.SetEnabled(true);
            voiceCaptureEnabled = true;
            ResolveVoiceBeatReference(graph, unixNowMs, out float bpm, out float startBeat);
            // The recorder and the graph both receive StartOnSound, so in arm mode both wait for
            // sound before the take rolls.
            voiceRecorder.Start(graph.ItemId, graph.FrameCapacity, bpm, startBeat, unixNowMs, graph.StartOnSound);
            graph.BeginRecording(localId, LocalWorldUserName(), unixNowMs, graph.StartOnSound);
            WorldGameSounds.Play(WorldGameSound.Click);
            // Publishes the recording state so peers see who is recording.
            SubmitItemRuntime(graph);
            // Resets the live-sync throttle that TickVoiceGraphs measures from.
            lastVoiceGraphLiveSentMs = Environment.TickCount64;
            metronomeAnchorMs = unixNowMs;
            // long.MinValue marks that no metronome beat has played yet, so the first tick is
            // never treated as a jump.
            metronomeLastBeat = long.MinValue;
        }

        // With auto-BPM the take is quantised to the tempo the group is playing right now, and its
        // first frame keeps the phase inside the bar, so it returns on the next downbeat.
        private static void ResolveVoiceBeatReference(WorldVoiceGraphItemState graph, long unixNowMs,
            out float bpm, out float startBeat)
        {
            // The group clock counts as live only while it is playing and has a tempo. Otherwise
            // the manual BPM is used, and SanitizeBpm is applied in both cases.
            bool clockLive = WorldBeatClock.IsPlaying && WorldBeatClock.HasTempo;
            bpm = WorldVoiceGraphItemState.SanitizeBpm(graph.BpmAuto && clockLive
                ? WorldBeatClock.Bpm : graph.ManualBpm);
            // Manual BPM, or a clock that is not live, always starts the take at beat 0.
            startBeat = 0f;
            if (!graph.BpmAuto || !clockLive) return;
            // If no beat position is available, startBeat stays 0 but bpm keeps the clock tempo.
            if (!WorldBeatClock.TryBeatPosition(unixNowMs, out double beat)) return;
            int perBar = Math.Clamp(graph.BeatsPerBar, 2, 12);
            // This is the position within the bar, always in [0, perBar). With perBar 4 and beat
            // 9.5: floor(2.375) = 2, and 9.5 − 8 = 1.5. With beat −1.5: floor(−0.375) = −1, and
            // −1.5 + 4 = 2.5.
            startBeat = (float)(beat - Math.Floor(beat / perBar) * perBar);
        }

        private void FinishVoiceGraphRecording(WorldVoiceGraphItemState graph, long unixNowMs)
        {
            // Does nothing unless the local recorder is running on this very graph.
            if (!voiceRecorder.IsRecording || voiceRecorder.ItemId != graph.ItemId) return;
            // A final Pump collects any frames still buffered before the take is judged.
            voiceRecorder.Pump();
            // An empty take is not committed, so the graph keeps its previous take.
            bool kept = !voiceRecorder.Take.IsEmpty;
            // A take that has frames but no level and no voiced frame is still kept, and the user
            // is warned about the microphone.
            if (kept && !HasAnyVoiceSignal(voiceRecorder.Take))
                ShowWorldToast("マイクの音が届きませんでした。入力デバイスとミュートを確かめてください。", ToastLevel.Warning);
            if (kept)
            {
                // The recorder's Bpm and StartBeat are committed, including any rephasing done
                // when an armed take triggered.
                graph.CommitTake(voiceRecorder.Take, voiceRecorder.Bpm, voiceRecorder.StartBeat,
                    LocalWorldUserId(), LocalWorldUserName(), unixNowMs);
            }
            graph.StopRecording();
            voiceRecorder.Stop();
            WorldGameSounds.Play(WorldGameSound.Whistle);
            SubmitItemRuntime(graph);
            // A new take has to reach every client as definition too.
            if (kept) SubmitItemConfigure(graph);
        }

        /// <summary>
        /// Toggles playback of the selected voice graph. An empty take, or a graph that is
        /// currently recording, cannot start playback.
        /// </summary>
        private void ToggleSelectedVoiceGraphPlayback()
        {
            if (selection.Kind != WorldObjectKind.Item) return;
            if (scene.Items.Find(x => x.ItemId == selection.Id) is not WorldVoiceGraphItemState graph) return;
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (graph.IsPlaying(now)) { StopVoiceGraphPlayback(graph); return; }
            if (graph.Take.IsEmpty || graph.IsRecording(now)) return;
            StopOtherVoiceGraphPlayback(graph.ItemId);
            // The pitch audio is started before the graph is marked as playing and before the
            // shared playback slot is claimed.
            WorldGameSounds.PlayPitch(graph.BuildPitchTrack(0.2f));
            graph.BeginPlayback(now);
            voicePlaybackItemId = graph.ItemId;
            SubmitItemRuntime(graph);
        }

        /// <summary>
        /// StopPitch stops the shared pitch output. The playback slot is cleared only if this graph
        /// owns it.
        /// </summary>
        private void StopVoiceGraphPlayback(WorldVoiceGraphItemState graph)
        {
            WorldGameSounds.StopPitch();
            if (voicePlaybackItemId == graph.ItemId) voicePlaybackItemId = "";
            graph.StopPlayback();
            SubmitItemRuntime(graph);
        }

        private void StopOtherVoiceGraphPlayback(string exceptItemId)
        {
            // Returns early when the slot is empty or held by the excepted item. Otherwise the
            // slot is cleared even if the playing item has left the scene.
            if (voicePlaybackItemId.Length == 0 || voicePlaybackItemId == exceptItemId) return;
            if (scene.Items.Find(x => x.ItemId == voicePlaybackItemId) is WorldVoiceGraphItemState playing)
                StopVoiceGraphPlayback(playing);
            voicePlaybackItemId = "";
        }

        /// <summary>
        /// A take counts as having signal if any frame has a positive level or a voiced flag. An
        /// empty take returns false.
        /// </summary>
        private static bool HasAnyVoiceSignal(WorldVoiceTake take)
        {
            for (int i = 0; i < take.Count; i++)
            {
                if (take.LevelAt(i) > 0f || take.IsVoiced(i)) return true;
            }
            return false;
        }

        /// <summary>
        /// Unlike finishing, clearing stops a local recording without committing it. The graph then
        /// drops its take, and the cleared definition is sent to peers.
        /// </summary>
        private void ClearSelectedVoiceGraphTake()
        {
            if (selection.Kind != WorldObjectKind.Item) return;
            if (scene.Items.Find(x => x.ItemId == selection.Id) is not WorldVoiceGraphItemState graph) return;
            if (voiceRecorder.IsRecording && voiceRecorder.ItemId == graph.ItemId)
            {
                voiceRecorder.Stop();
                graph.StopRecording();
                SubmitItemRuntime(graph);
            }
            if (graph.IsPlaying(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())) StopVoiceGraphPlayback(graph);
            graph.ClearTake();
            SubmitItemConfigure(graph);
        }

        // Per-pump housekeeping for voice graphs: keep the mic capture on while any voice graph is
        // present, release it when the last one is torn down, and keep the host's recording in
        // step with the captured frames.
        private void TickVoiceGraphs(long now)
        {
            bool anyVoiceGraph = false;
            WorldVoiceGraphItemState recordingItem = null, playingItem = null;
            // A single pass finds whether any voice graph exists, plus the items that hold the
            // recorder and the playback slot.
            foreach (WorldItemState item in scene.Items)
            {
                if (item is not WorldVoiceGraphItemState vg) continue;
                anyVoiceGraph = true;
                if (voiceRecorder.IsRecording && vg.ItemId == voiceRecorder.ItemId) recordingItem = vg;
                if (voicePlaybackItemId.Length > 0 && vg.ItemId == voicePlaybackItemId) playingItem = vg;
            }
            if (voicePlaybackItemId.Length > 0)
            {
                long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // The playback slot is released when its item is gone, and playback is stopped
                // once IsPlaying reports that its time has passed.
                if (playingItem == null) voicePlaybackItemId = "";
                else if (!playingItem.IsPlaying(nowMs)) StopVoiceGraphPlayback(playingItem);
            }
            // SetEnabled is called only when the need for capture changes, not on every pump.
            if (anyVoiceGraph != voiceCaptureEnabled)
            {
                voiceCaptureEnabled = anyVoiceGraph;
                WorldVoiceCapture.SetEnabled(anyVoiceGraph);
            }
            if (!voiceRecorder.IsRecording) return;

            // The recorded item is gone (world left, or an edit removed it): end quietly.
            if (recordingItem == null)
            {
                voiceRecorder.Stop();
                return;
            }
            // Item state uses Unix milliseconds. The now parameter is compared with
            // lastVoiceGraphLiveSentMs, which is set from Environment.TickCount64, so callers must
            // pass that same clock.
            long nowUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            TickVoiceMetronome(recordingItem, nowUnixMs);
            // Pump returns true when new frames arrived. Only then is the live copy refreshed and
            // the canvas repainted.
            if (voiceRecorder.Pump())
            {
                recordingItem.LiveTake.CopyFrom(voiceRecorder.Take);
                SceneCanvas?.Invalidate();
            }
            // These branches are exclusive and checked in priority order: trigger, arm timeout,
            // full buffer, then periodic sync.
            if (voiceRecorder.TriggeredThisPump)
            {
                // Arm mode: the loud moment has arrived and the take is rolling on this very
                // pump. Phase the new take's bar/beat grid and metronome to this instant.
                ResolveVoiceBeatReference(recordingItem, nowUnixMs, out float armedBpm, out float armedStart);
                voiceRecorder.SetBeatReference(armedBpm, armedStart, nowUnixMs);
                recordingItem.BeginCapturingSound(nowUnixMs);
                lastVoiceGraphLiveSentMs = now;
                SubmitItemRuntime(recordingItem);
            }
            else if (voiceRecorder.IsArmed && (nowUnixMs - voiceRecorder.StartedUnixMs) > 20000)
            {
                // Nobody sang for 20 s: give up rather than record silence forever.
                voiceRecorder.Stop();
                // The timeout stops the recording without committing anything, so the graph keeps
                // its old take.
                recordingItem.StopRecording();
                SubmitItemRuntime(recordingItem);
                ShowWorldToast("声が聞こえなかったので録音待ちをやめました。");
            }
            else if (voiceRecorder.IsFull)
            {
                // A full buffer ends the take exactly like a second double-click and keeps it.
                FinishVoiceGraphRecording(recordingItem, nowUnixMs);
            }
            else if (now - lastVoiceGraphLiveSentMs >= VoiceGraphLiveSyncMs)
            {
                // Throttled live sync publishes the growing take at most once per
                // VoiceGraphLiveSyncMs.
                lastVoiceGraphLiveSentMs = now;
                SubmitItemRuntime(recordingItem);
            }
        }

        // The metronome ticks once per beat while recording, accenting the first beat of each bar.
        // A jump of more than two beats since the last tick stays silent.
        private void TickVoiceMetronome(WorldVoiceGraphItemState graph, long unixNowMs)
        {
            // Does nothing unless the graph's metronome option is on.
            if (!graph.Metronome) return;
            int perBar = Math.Clamp(graph.BeatsPerBar, 2, 12);
            long beatIndex;
            if (graph.BpmAuto && WorldBeatClock.IsPlaying && WorldBeatClock.HasTempo
                && WorldBeatClock.TryBeatPosition(unixNowMs, out double beat))
            {
                beatIndex = (long)Math.Floor(beat);
            }
            else
            {
                // This is the manual tempo from the recording anchor. At 120 BPM a beat spans 500
                // ms, so 1,250 ms after the anchor is beat 2. Math.Max keeps a zero or negative
                // BPM from producing an unbounded span.
                double spanMs = 60000.0 / Math.Max(1f, voiceRecorder.Bpm);
                beatIndex = (long)Math.Floor((unixNowMs - metronomeAnchorMs) / spanMs);
            }
            // The metronome is called every pump, so repeated calls within one beat stay silent.
            if (beatIndex == metronomeLastBeat) return;
            // A jump is still recorded as the last beat, so ticking resumes normally on the next
            // beat.
            bool jumped = metronomeLastBeat != long.MinValue && (beatIndex - metronomeLastBeat) > 2;
            metronomeLastBeat = beatIndex;
            if (jumped) return;
            long barIndex = beatIndex % perBar;
            // % keeps the sign of a negative beat index, so it is shifted into range. For example,
            // −3 % 4 = −3, which becomes 1.
            if (barIndex < 0) barIndex += perBar;
            // The first beat of each bar uses the GameOver sound as its accent, and every other
            // beat uses Tank.
            WorldGameSounds.Play(barIndex == 0 ? WorldGameSound.GameOver : WorldGameSound.Tank);
        }

        // Middle button over a voice graph pans its time axis.
        private bool HandleVoiceGraphPointer(PointerPoint currentPoint, Point clientPoint)
        {
            // Releasing the middle button ends a pan with a forced submit, so the final scroll
            // reaches peers despite the 60 ms throttle.
            if (!currentPoint.Properties.IsMiddleButtonPressed)
            {
                if (voiceGraphPanItemId.Length > 0)
                {
                    if (scene.Items.Find(x => x.ItemId == voiceGraphPanItemId) is WorldVoiceGraphItemState finished)
                        SubmitVoiceGraphView(finished, force: true);
                    voiceGraphPanItemId = "";
                }
                return false;
            }
            // A point that cannot be mapped to the world cancels the pan without sending a final
            // view.
            if (!TryClientToWorld(clientPoint, out WorldPoint world))
            {
                voiceGraphPanItemId = "";
                return false;
            }
            WorldVoiceGraphItemState graph = FindVoiceGraphAt(world);
            if (graph == null)
            {
                voiceGraphPanItemId = "";
                return false;
            }
            // The first middle-press over a graph, or a move onto a different graph, only records
            // the origin and does not scroll.
            if (voiceGraphPanItemId != graph.ItemId)
            {
                voiceGraphPanItemId = graph.ItemId;
                voiceGraphPanStart = world;
                voiceGraphPanOriginSeconds = graph.TimeScrollSeconds;
                return true;
            }
            // The scroll is recomputed from the origin, so errors do not accumulate. With
            // VisibleSeconds 8 and Width 400 that is 0.02 s per world unit, and dragging 50 units
            // right scrolls back 1 s. Math.Max keeps a zero width from dividing by zero.
            double secondsPerWorld = graph.VisibleSeconds / Math.Max(1.0, graph.Width);
            graph.TimeScrollSeconds = voiceGraphPanOriginSeconds - (world.X - voiceGraphPanStart.X) * secondsPerWorld;
            graph.ClampView();
            SubmitVoiceGraphView(graph);
            return true;
        }

        private WorldVoiceGraphItemState FindVoiceGraphAt(WorldPoint world)
        {
            // Searches from the end of scene.Stacked, so later entries win. Graphs that are not
            // effectively visible are skipped.
            for (int i = scene.Stacked.Count - 1; i >= 0; i--)
            {
                if (scene.Stacked[i] is not WorldVoiceGraphItemState vg) continue;
                if (!scene.IsEffectivelyVisible(vg)) continue;
                if (WorldObjectGeometry.Contains(vg.X, vg.Y, vg.Width, vg.Height, world)) return vg;
            }
            return null;
        }

        // Scroll and zoom are shown on the next repaint and reported at most every 60 ms,
        // unless forced.
        private void SubmitVoiceGraphView(WorldVoiceGraphItemState graph, bool force = false)
        {
            // The canvas is always repainted, even when nothing is sent.
            SceneCanvas?.Invalidate();
            // While another user records the graph, local scroll changes are shown but not
            // published.
            if (graph.IsRecording(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) && !IsLocalVoiceRecorder(graph)) return;
            long tick = Environment.TickCount64;
            // Uses unchecked subtraction on tick counts. For example, a last send at 1000 and a
            // tick of 1045 give 45, which is under 60, so nothing is sent.
            if (!force && unchecked(tick - lastVoiceGraphViewSentMs) < 60) return;
            lastVoiceGraphViewSentMs = tick;
            SubmitItemRuntime(graph);
        }

        // Runtime applied frames from the network. While this computer records a graph, peers may
        // keep sending their own stale take values; accepting those would make the visible
        // graph jump backwards. Preserve the local recorder state instead.
        private void OnVoiceGraphRuntimeApplied(WorldVoiceGraphItemState graph)
        {
            // Applies only while the local recorder is running on this graph.
            if (!voiceRecorder.IsRecording || voiceRecorder.ItemId != graph.ItemId) return;
            if (IsLocalVoiceRecorder(graph))
            {
                // Overwrites the incoming LiveTake with the local frames, so the live graph never
                // shows a peer's older frames.
                graph.LiveTake.CopyFrom(voiceRecorder.Take);
                return;
            }
            // A different computer now records this graph: yield rather than let two recorders fight.
            voiceRecorder.Stop();
        }

        /// <summary>
        /// On shutdown, a running take is finished and kept rather than discarded. If its item is
        /// gone, the recorder is just stopped.
        /// </summary>
        private void FinishVoiceGraphRecordingForShutdown()
        {
            if (!voiceRecorder.IsRecording) return;
            if (scene.Items.Find(x => x.ItemId == voiceRecorder.ItemId) is WorldVoiceGraphItemState graph)
                FinishVoiceGraphRecording(graph, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            else voiceRecorder.Stop();
        }

        /// <summary>
        /// Returns null unless the selection is an item and that item is a voice graph.
        /// </summary>
        private WorldVoiceGraphItemState SelectedVoiceGraph() =>
            selection.Kind == WorldObjectKind.Item
            && scene.Items.Find(x => x.ItemId == selection.Id) is WorldVoiceGraphItemState graph
                ? graph : null;

        /// <summary>
        /// Returns null when no canvas device exists, so callers must check. The caller owns the
        /// returned target and disposes it.
        /// </summary>
        private CanvasRenderTarget RenderVoiceGraphImage(WorldVoiceGraphItemState graph)
        {
            var device = canvasDevice;
            if (device == null) return null;
            return renderer.RenderItemImage(device, graph, scene, assets, 2f, Environment.TickCount64);
        }

        /// <summary>
        /// A missing take time (0 or less) falls back to the current local time, so file names
        /// always carry a time.
        /// </summary>
        private static DateTime VoiceGraphRecordedAt(WorldVoiceGraphItemState graph) =>
            graph.TakeUnixMs > 0
                ? DateTimeOffset.FromUnixTimeMilliseconds(graph.TakeUnixMs).LocalDateTime
                : DateTime.Now;

        // Dispatched asynchronously; the menu entry simply returns.
        private void ExportSelectedVoiceGraphImage() => ExportVoiceGraphImageAsync().Forget("LSSS_World.ExportVoiceGraphImage");

        private async Task ExportVoiceGraphImageAsync()
        {
            // Does nothing without a selected voice graph or when its take is empty.
            if (SelectedVoiceGraph() is not { } graph || graph.Take.IsEmpty) return;
            try
            {
                CanvasRenderTarget image = RenderVoiceGraphImage(graph);
                if (image == null) return;
                // SaveSnapshotAsync supplies the folder. The callback saves the PNG synchronously
                // there and returns the written path.
                await SaveSnapshotAsync(enc =>
                {
                    string path = Path.Combine(enc.folder, WorldVoiceGraphExport.BuildFileName(graph.TakeUserName, VoiceGraphRecordedAt(graph)));
                    image.SaveAsync(path, CanvasBitmapFileFormat.Png).AsTask().GetAwaiter().GetResult();
                    return path;
                });
                image.Dispose();
            }
            catch (Exception ex)
            {
                RecordWorldException("ボイスグラフの PNG 書き出し", ex);
                ShowWorldToast("録音グラフを書き出せませんでした\n" + ex.Message, ToastLevel.Error);
            }
        }

        private void CopySelectedVoiceGraphMml()
        {
            if (SelectedVoiceGraph() is not { } graph || graph.Take.IsEmpty) return;
            try
            {
                // GridBpm receives the clock tempo together with whether the clock is live, the
                // same test used when recording.
                string mml = WorldVoiceGraphExport.BuildMml(graph.Take,
                    graph.GridBpm(WorldBeatClock.Bpm, WorldBeatClock.IsPlaying && WorldBeatClock.HasTempo));
                var package = new Windows.ApplicationModel.DataTransfer.DataPackage
                {
                    RequestedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy
                };
                package.SetText(mml);
                Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
                ShowWorldToast("MMLをクリップボードにコピーしました");
            }
            catch (Exception ex)
            {
                RecordWorldException("ボイスグラフの MML 書き出し", ex);
                ShowWorldToast("MMLをコピーできませんでした\n" + ex.Message, ToastLevel.Error);
            }
        }

        private void ExportSelectedVoiceGraphMidi() => ExportVoiceGraphMidiAsync().Forget("LSSS_World.ExportVoiceGraphMidi");

        private async Task ExportVoiceGraphMidiAsync()
        {
            if (SelectedVoiceGraph() is not { } graph || graph.Take.IsEmpty) return;
            try
            {
                // BuildMidiForFile yields a file path, and its second output is discarded.
                // SaveMidi then writes to the chosen folder under a .mid name built from the
                // take's user name and time.
                string path = WorldVoiceGraphExport.BuildMidiForFile(graph.Take,
                    graph.GridBpm(WorldBeatClock.Bpm, WorldBeatClock.IsPlaying && WorldBeatClock.HasTempo),
                    out string _);
                await SaveSnapshotAsync(enc => WorldVoiceGraphExport.SaveMidi(path, Path.Combine(enc.folder,
                    WorldVoiceGraphExport.BuildFileName(graph.TakeUserName, VoiceGraphRecordedAt(graph), "mid"))));
            }
            catch (Exception ex)
            {
                RecordWorldException("ボイスグラフの MIDI 書き出し", ex);
                ShowWorldToast("録音グラフを書き出せませんでした\n" + ex.Message, ToastLevel.Error);
            }
        }

        /// <summary>
        /// Starts a hand drag on the local avatar. This requires a pending face press, an unblocked
        /// motion hub, no modifier keys, the local avatar under the point, and a picked hand, where
        /// side 0 is left and 1 is right. A hand that is already held down is refused.
        /// </summary>
        private bool TryBeginVrmHandDrag(WorldPoint world)
        {
            if (!vrmFacePressed || WorldVrmMotionHub.Blocked) return false;
            if (IsControlKeyDown() || IsShiftKeyDown() || IsAltKeyDown()) return false;
            string localId = LocalWorldUserId();
            WorldObjectRef target = ResolveInteractionTarget(world);
            if (target.Kind != WorldObjectKind.Avatar || target.Id != localId) return false;
            if (!renderer.TryPickVrmHand(localId,
                new Vector2((float)world.X, (float)world.Y), out bool right)) return false;
            int side = right ? 1 : 0;
            if (vrmHandKeyDown[side]) return false;
            // The face press is consumed, so later handlers do not act on it again.
            vrmFacePressed = false;
            PressVrmHand(side, VirtualKey.LeftButton);
            UpdateVrmHands();
            return true;
        }

        /// <summary>
        /// Same gates as the hand drag, but picks a head node and starts an ordinary grab on the
        /// local avatar at that node and depth.
        /// </summary>
        private bool TryBeginVrmHeadDrag(WorldPoint world)
        {
            if (!vrmFacePressed || WorldVrmMotionHub.Blocked) return false;
            if (IsControlKeyDown() || IsShiftKeyDown() || IsAltKeyDown()) return false;
            string localId = LocalWorldUserId();
            WorldObjectRef target = ResolveInteractionTarget(world);
            if (target.Kind != WorldObjectKind.Avatar || target.Id != localId) return false;
            var point = new Vector2((float)world.X, (float)world.Y);
            if (!renderer.TryPickVrmHead(localId, point, out int node, out float depth)) return false;
            BeginVrmGrab(localId, node, depth, point);
            return true;
        }

        private void HandleVrmHandActivePress(PointerRoutedEventArgs e)
        {
            PointerPoint point = e.GetCurrentPoint(SceneCanvas);
            // A press without the left button, or outside the world, is swallowed.
            if (!point.Properties.IsLeftButtonPressed || !TryClientToWorld(point.Position, out WorldPoint world))
            {
                e.Handled = true;
                return;
            }
            // Grip first, but only where no item lies in front; otherwise the item takes the press.
            var vrmPoint = new Vector2((float)world.X, (float)world.Y);
            // Grips are tried in order: another avatar's hand first, then a grab on the local
            // avatar, and only where no item lies in front.
            if (scene.HitTestFrontItem(world).Kind == WorldObjectKind.None
                && (TryBeginVrmHandGrab(vrmPoint) || TryBeginVrmGrab(LocalWorldUserId(), vrmPoint)))
            {
                e.Handled = true;
                return;
            }
            WorldObjectRef target = ResolveInteractionTarget(world);
            if (target.Kind == WorldObjectKind.Item)
            {
                // An item target goes to the normal press handler, which decides whether to mark
                // the event handled.
                SceneCanvasPointerPressedCore(e);
                return;
            }
            e.Handled = true;
            // Any other target is handled here. An avatar target tries a grab, and a failure is
            // ignored.
            if (target.Kind == WorldObjectKind.Avatar) TryBeginVrmGrab(target.Id, vrmPoint);
        }

        /// <summary>
        /// Among other avatars that are shown, are VRM and allow grabbing, the one with the lowest
        /// pick score wins. On a tie the earlier avatar is kept.
        /// </summary>
        private bool TryBeginVrmHandGrab(Vector2 point)
        {
            string localId = LocalWorldUserId();
            string target = "";
            int bestNode = -1;
            float bestDepth = 0f, bestDistance = float.MaxValue;
            foreach (WorldAvatarState avatar in scene.Avatars)
            {
                if (avatar.UserId == localId || !scene.IsAvatarShown(avatar)) continue;
                if (!renderer.IsVrmAvatar(avatar.UserId)) continue;
                if (!WorldVrmMotionHub.CanGrab(avatar.UserId)) continue;
                if (!renderer.TryPickVrmHandGrab(avatar.UserId, point, out int node, out float depth, out float score))
                    continue;
                if (score >= bestDistance) continue;
                target = avatar.UserId;
                bestNode = node;
                bestDepth = depth;
                bestDistance = score;
            }
            if (target.Length == 0) return false;
            BeginVrmGrab(target, bestNode, bestDepth, point);
            return true;
        }

        private bool TryBeginVrmGrab(string target, Vector2 point)
        {
            if (!renderer.IsVrmAvatar(target)) return false;
            bool self = target == LocalWorldUserId();
            // The pick runs before the permission check, so the "cannot grab" toast appears only
            // when the point actually hit the avatar. The local avatar never gets that toast.
            if (!renderer.TryPickVrmGrab(target, point, self, out int node, out float depth, self))
                return false;
            if (!WorldVrmMotionHub.CanGrab(target))
            {
                if (!self) ShowWorldToast("このアバターは掴めません");
                return false;
            }
            BeginVrmGrab(target, node, depth, point);
            return true;
        }

        private void BeginVrmGrab(string target, int node, float depth, Vector2 point)
        {
            // These fields must be set before StepVrmGrab reads them.
            vrmGrabNode = node;
            vrmGrabDepth = depth;
            vrmGrabTarget = target;
            vrmGrabActive = true;
            // The offset is the cursor position minus the node position, so the node keeps its
            // place relative to the cursor instead of snapping to it. It is zero if either
            // position is unavailable.
            vrmGrabOffset = renderer.TryVrmGrabPosition(target, point, vrmGrabDepth, out Vector3 cursor)
                && renderer.TryVrmNodePosition(target, vrmGrabNode, out Vector3 current)
                    ? cursor - current : Vector3.Zero;
            // Which hands are held is captured at grab start and used by ClampVrmGrabToHand for
            // the rest of the grab.
            vrmGrabHand[0] = vrmHandKeyDown[0];
            vrmGrabHand[1] = vrmHandKeyDown[1];
            StepVrmGrab(point);
        }

        /// <summary>
        /// Wraps BeginVrmGrab for use as an expression, and always returns true.
        /// </summary>
        private bool BeginVrmGrabReturning(string target, int node, float depth, Vector2 point)
        {
            BeginVrmGrab(target, node, depth, point);
            return true;
        }

        /// <summary>
        /// For each hand held at grab start, a candidate point is built. When grabbing another
        /// avatar, the candidate is the local hand point plus the grip offset. Otherwise the point
        /// is clamped to that hand's reach, and a hand that cannot clamp is skipped. The candidate
        /// nearest the pointer wins, and with no hands the point is unchanged.
        /// </summary>
        private Vector2 ClampVrmGrabToHand(Vector2 point)
        {
            string localId = LocalWorldUserId();
            Vector2 best = point;
            float bestDistance = float.MaxValue;
            bool onMoved = vrmGrabTarget.Length > 0 && vrmGrabTarget != localId;
            for (int side = 0; side < 2; side++)
            {
                if (!vrmGrabHand[side]) continue;
                var candidate = point;
                bool right = side == 1;
                if (onMoved
                    && renderer.TryVrmHandPoint(localId, right, out Vector2 held)
                    && renderer.TryVrmGripOffset(localId, right, WorldVrmTrial.HandGrip,
                        vrmHandShape[side], out Vector2 offset))
                {
                    candidate = held + offset;
                }
                else if (!renderer.TryClampToVrmHandReach(localId, right, ref candidate)) continue;
                float distance = Vector2.DistanceSquared(candidate, point);
                if (distance >= bestDistance) continue;
                bestDistance = distance;
                best = candidate;
            }
            return best;
        }

        /// <summary>
        /// Stores the clamped point and bends only when Shift is held outside test grabs. It
        /// publishes the target with the VRM clock time, and publishes nothing if no position can
        /// be computed.
        /// </summary>
        private void StepVrmGrab(Vector2 point)
        {
            vrmGrabLastPoint = ClampVrmGrabToHand(point);
            bool bend = !vrmGrabForTest && VrmShiftHeld();
            if (renderer.TryVrmGrabPosition(vrmGrabTarget, vrmGrabLastPoint, vrmGrabDepth, out Vector3 target))
                WorldVrmMotionHub.SetLocalGrab(vrmGrabTarget, vrmGrabNode, target,
                    (long)WorldVrmClock.NowMs(Environment.TickCount64), vrmGrabOffset, bend);
        }
    }
}
