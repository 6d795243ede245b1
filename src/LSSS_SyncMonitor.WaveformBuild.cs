/*
 * Turns the live ASIO and WASAPI stream lists into per-lane waveform models and applies them to
 * the window's lane panels, reference picker and measurement statistics. There are two paths.
 * UpdateWaveformTextOnly builds a frame with no capture on the calling thread and applies it at
 * once. QueueWaveformBuild stores only the newest request under waveformBuildLock and makes sure
 * one background worker is running; the worker builds frames and swaps each into
 * pendingWaveformFrame with Interlocked.Exchange. On the UI side, ApplyWaveformFrame filters lanes
 * by visibility, resolves the reference lane, records measurement samples and reconciles the
 * cached lane views, and pooled sample buffers travel inside the lane models.
 */
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using NAudio.Wave;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Windows.ApplicationModel;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Graphics;
using Windows.Graphics.DirectX;
using Windows.Graphics.Effects;
using Windows.Security.Authentication.Web;
using Windows.Security.Cryptography;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT.Interop;

namespace PribeZa
{
    public sealed partial class LSSS_SyncMonitor : Microsoft.UI.Xaml.Window
    {
        /// <summary>
        /// Builds a frame on the calling thread with CaptureWaveform and NeedAnalysis off, so every
        /// lane gets an empty snapshot, no level and no peaks; only stream names, delays and text
        /// details reach the views. WindowSamples is derived the same way as in QueueWaveformBuild,
        /// e.g. 48000 Hz and 200 ms give 9600, and Math.Max keeps it at least 1.
        /// </summary>
        void UpdateWaveformTextOnly(SessionManager session, int sr)
        {
            RefreshWaveformStreamSnapshots(session);
            var request = new WaveformBuildRequest
            {
                AsioStreams = asioWaveformStreams.ToArray(),
                WasapiStreams = wasapiWaveformStreams.ToArray(),
                SampleRate = sr,
                WindowMs = waveformWindowMs,
                PeakOptions = ReadPeakDetectionOptions(sr),
                WindowSamples = Math.Max(1, (int)Math.Round(sr * waveformWindowMs / 1000d)),
                MaxSnapshotSamples = 0,
                ShowAsio = ShowAsioWaveformCheck.IsChecked == true,
                ShowWasapi = ShowWasapiWaveformCheck.IsChecked == true,
                NeedAnalysis = false,
                CaptureWaveform = false,
                IncludeEvents = false,
                AsioNative = asioLanesNative,
                WasapiNative = wasapiLanesNative
            };
            // Events and waveform drawing are off here, so the reference combo and measurements
            // are left untouched and only lane text and visibility update.
            ApplyWaveformFrame(BuildWaveformFrame(request), session, request.ShowAsio, request.ShowWasapi, false, ShowTextDetailsCheck.IsChecked == true, false);
        }

        /// <summary>
        /// Runs the UI half of a frame. Hidden mixers get an empty model list, so
        /// UpdateMixerWaveforms drops their cached views. The reference combo, reference lookup and
        /// measurement collection happen only when drawWaveform is true.
        /// </summary>
        void ApplyWaveformFrame(WaveformFrame frame, SessionManager session, bool showAsio, bool showWasapi, bool showEvents, bool showDetails, bool drawWaveform)
        {
            // Allocation bytes on this thread are recorded under tag 35 in the finally block, so
            // the sample is taken even if a lane update throws.
            long allocBeforeFrame = AllocationDiagnostics.GetThreadAllocatedBytes();
            try
            {
            var asioModels = showAsio ? frame.AsioModels : Array.Empty<WaveformLaneModel>();
            var wasapiModels = showWasapi ? frame.WasapiModels : Array.Empty<WaveformLaneModel>();
            // ASIO lanes come first; this order fixes the reference combo item order and the
            // first-lane fallback for the default reference.
            var allModels = asioModels.Concat(wasapiModels).ToList();
            if (drawWaveform)
            {
                UpdateWaveformReferenceCombo(allModels);
            }
            WaveformLaneModel? referenceModel = null;
            // A lane becomes the reference only if its id matches the stored selection, it is
            // present in this frame and its primary peak was found; otherwise referenceModel stays
            // null and lanes draw without a reference.
            if (drawWaveform && !string.IsNullOrEmpty(waveformReferenceId))
            {
                var selected = allModels.FirstOrDefault(m => m.Id == waveformReferenceId);
                if (selected != null && selected.Peak.Found)
                {
                    referenceModel = selected;
                }
            }
            if (drawWaveform)
            {
                // Collecting before the summary update means the displayed N already includes
                // peaks from this frame.
                CollectMeasurements(allModels, referenceModel);
                UpdateMeasurementSummary();
            }
            ApplyWaveformVisibility(showAsio, showWasapi);
            UpdateMixerWaveforms(AsioWaveformPanel, asioLaneViews, asioModels, referenceModel, session, AppSetting.Instance, true, showEvents, showDetails, drawWaveform);
            UpdateMixerWaveforms(WasapiWaveformPanel, wasapiLaneViews, wasapiModels, referenceModel, session, AppSetting.Instance, false, showEvents, showDetails, drawWaveform);
            }
            finally
            {
                AllocationDiagnostics.Record(35, allocBeforeFrame);
            }
        }

        /// <summary>
        /// Toggles the header, panel and sync controls of each mixer together. Hiding ASIO also
        /// collapses the monitor-lead text and button and clears the remembered lead state, but
        /// showing ASIO again does not make those two controls visible here.
        /// </summary>
        void ApplyWaveformVisibility(bool showAsio, bool showWasapi)
        {
            var asioVisibility = showAsio ? Visibility.Visible : Visibility.Collapsed;
            var wasapiVisibility = showWasapi ? Visibility.Visible : Visibility.Collapsed;
            AsioWaveformHeader.Visibility = asioVisibility;
            AsioWaveformPanel.Visibility = asioVisibility;
            AsioNoSyncButton.Visibility = asioVisibility;
            MonitorSyncModeCombo.Visibility = asioVisibility;
            if (!showAsio)
            {
                MonitorLeadSummaryText.Visibility = Visibility.Collapsed;
                MonitorLeadRefreshButton.Visibility = Visibility.Collapsed;
                lastShownMonitorLeadVisible = false;
                lastShownMonitorLeadMs = int.MinValue;
            }
            WasapiWaveformHeader.Visibility = wasapiVisibility;
            WasapiWaveformPanel.Visibility = wasapiVisibility;
            WasapiNoSyncButton.Visibility = wasapiVisibility;
        }

        /// <summary>
        /// When the capture checkbox is unchecked or absent, this falls back to a text-only rebuild
        /// and uses 48000 Hz if the mixer reports no positive sample rate. With capture on, it only
        /// changes visibility and empties the views of hidden mixers; visible mixers keep their
        /// current lanes until the next queued build.
        /// </summary>
        void UpdateWaveformVisibilityOnly()
        {
            if (WaveformCaptureCheck?.IsChecked != true)
            {
                UpdateWaveformTextOnly(SessionManager.Instance, AudioMixer.SampleRate <= 0 ? 48000 : AudioMixer.SampleRate);
                return;
            }
            bool showAsio = ShowAsioWaveformCheck.IsChecked == true;
            bool showWasapi = ShowWasapiWaveformCheck.IsChecked == true;
            ApplyWaveformVisibility(showAsio, showWasapi);
            if (!showAsio)
            {
                // An empty model list removes every cached ASIO lane view and leaves the "(no
                // streams)" placeholder in the panel.
                UpdateMixerWaveforms(AsioWaveformPanel, asioLaneViews, Array.Empty<WaveformLaneModel>(), null, SessionManager.Instance, AppSetting.Instance, true, false, false, false);
            }
            if (!showWasapi)
            {
                UpdateMixerWaveforms(WasapiWaveformPanel, wasapiLaneViews, Array.Empty<WaveformLaneModel>(), null, SessionManager.Instance, AppSetting.Instance, false, false, false, false);
            }
        }

        /// <summary>
        /// Does not build anything itself. It replaces the pending request with a new one, so a
        /// burst of calls while the worker is busy collapses into only the last request, and it
        /// starts the worker only if none is active.
        /// </summary>
        void QueueWaveformBuild(
            int sr,
            double windowMs,
            PeakDetectionOptions peakOptions,
            bool showAsio,
            bool showWasapi,
            bool needAnalysis,
            bool includeEvents)
        {
            long allocBeforeFrame = AllocationDiagnostics.GetThreadAllocatedBytes();
            try
            {
            // After the window is closed no request is stored, so an idle worker is not restarted.
            if (isClosed)
            {
                return;
            }
            // Analysis requests use the larger snapshot cap, MaxWaveformSnapshotSamples, and plain
            // drawing uses NormalWaveformSnapshotSamples.
            int snapshotLimit = needAnalysis ? MaxWaveformSnapshotSamples : NormalWaveformSnapshotSamples;
            var request = new WaveformBuildRequest
            {
                AsioStreams = asioWaveformStreams.ToArray(),
                WasapiStreams = wasapiWaveformStreams.ToArray(),
                SampleRate = sr,
                WindowMs = windowMs,
                PeakOptions = peakOptions,
                WindowSamples = Math.Max(1, (int)Math.Round(sr * windowMs / 1000d)),
                MaxSnapshotSamples = snapshotLimit,
                ShowAsio = showAsio,
                ShowWasapi = showWasapi,
                NeedAnalysis = needAnalysis,
                CaptureWaveform = true,
                IncludeEvents = includeEvents,
                AsioNative = asioLanesNative,
                WasapiNative = wasapiLanesNative
            };
            bool startWorker = false;
            // The active flag is read and set under the same lock the worker uses to clear it. A
            // new request is therefore either picked up by the running worker's next loop or
            // triggers a new worker, and never both.
            lock (waveformBuildLock)
            {
                latestWaveformBuildRequest = request;
                if (!waveformBuildWorkerActive)
                {
                    waveformBuildWorkerActive = true;
                    startWorker = true;
                }
            }
            if (startWorker)
            {
                // The thread is started outside the lock so the lock is held only for the field
                // swap.
                StartWaveformBuildWorker();
            }
            }
            finally
            {
                AllocationDiagnostics.Record(33, allocBeforeFrame);
            }
        }

        /// <summary>
        /// A background thread does not keep the process alive after the window's other threads
        /// end. Below-normal priority lets building yield to audio and UI work.
        /// </summary>
        void StartWaveformBuildWorker()
        {
            var thread = new Thread(WaveformBuildWorker)
            {
                IsBackground = true,
                Name = "SyncMonitor Waveform",
                Priority = ThreadPriority.BelowNormal
            };
            thread.Start();
        }

        /// <summary>
        /// Loops until it finds no pending request. Taking the request, nulling the field and
        /// clearing the active flag all happen under waveformBuildLock, which pairs with
        /// QueueWaveformBuild's check so no stored request is left without a worker.
        /// </summary>
        void WaveformBuildWorker()
        {
            while (true)
            {
                WaveformBuildRequest? request;
                lock (waveformBuildLock)
                {
                    request = latestWaveformBuildRequest;
                    latestWaveformBuildRequest = null;
                    if (request == null)
                    {
                        waveformBuildWorkerActive = false;
                        return;
                    }
                }
                try
                {
                    long allocBeforeFrame = AllocationDiagnostics.GetThreadAllocatedBytes();
                    // The build runs outside the lock, so QueueWaveformBuild can keep replacing
                    // the request while a frame is being built.
                    var frame = BuildWaveformFrame(request);
                    AllocationDiagnostics.Record(34, allocBeforeFrame);
                    if (!isClosed && waveformCaptureActive)
                    {
                        // Publishes the frame only while the window is open and capture is active.
                        // A previous pending frame the UI never took is disposed as it is
                        // replaced, so at most one unconsumed frame is held.
                        Interlocked.Exchange(ref pendingWaveformFrame, frame)?.Dispose();
                    }
                    else
                    {
                        // A frame built after closing or after capture stopped is disposed
                        // straight away.
                        frame.Dispose();
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Static and reading only the request, so it can run on the worker thread or the UI
        /// thread. A hidden mixer gets an empty array instead of being read.
        /// </summary>
        static WaveformFrame BuildWaveformFrame(WaveformBuildRequest request)
        {
            var frame = new WaveformFrame();
            frame.AsioModels = request.ShowAsio
                ? BuildWaveformModels("ASIO", request.AsioStreams, request.SampleRate, request.WindowMs, request.PeakOptions, request.WindowSamples, request.MaxSnapshotSamples, request.NeedAnalysis, request.CaptureWaveform, request.IncludeEvents, request.AsioNative)
                : Array.Empty<WaveformLaneModel>();
            frame.WasapiModels = request.ShowWasapi
                ? BuildWaveformModels("WASAPI", request.WasapiStreams, request.SampleRate, request.WindowMs, request.PeakOptions, request.WindowSamples, request.MaxSnapshotSamples, request.NeedAnalysis, request.CaptureWaveform, request.IncludeEvents, request.WasapiNative)
                : Array.Empty<WaveformLaneModel>();
            return frame;
        }

        /// <summary>
        /// Makes one model per stream in input order, taking each lane's snapshot from one of three
        /// sources: the native waveform source, the stream's own capture, or an empty snapshot when
        /// capture is off. Arrays rented from ArrayPool stay in a model's RentedSamples or
        /// QueuedRentedSamples only when the snapshot actually uses that array; otherwise they are
        /// returned here.
        /// </summary>
        static List<WaveformLaneModel> BuildWaveformModels(
            string mixerName,
            IReadOnlyList<KeyValuePair<string, AudioStream>> streams,
            int sr,
            double windowMs,
            PeakDetectionOptions peakOptions,
            int windowSamples,
            int maxSnapshotSamples,
            bool needAnalysis,
            bool captureWaveform,
            bool includeEvents,
            bool native)
        {
            if (streams.Count == 0)
            {
                return new List<WaveformLaneModel>();
            }
            bool isAsio = string.Equals(mixerName, "ASIO", StringComparison.Ordinal);
            // Zero means no shared read position has been fixed yet; the first successful native
            // read sets it.
            long readBase = 0L;
            var models = new List<WaveformLaneModel>(streams.Count);
            foreach (var kv in streams)
            {
                int nativeTrack = -1;
                // A lane counts as native only when native mode is on for this mixer and the
                // stream name maps to a native track.
                bool nativeLane = native && NativeWaveformSource.TryTrackOf(kv.Key, out nativeTrack);
                short[]? rented = null;
                AudioStream.SyncMonitorWaveformSnapshot snapshot;
                if (captureWaveform && nativeLane)
                {
                    rented = ArrayPool<short>.Shared.Rent(Math.Max(1, maxSnapshotSamples));
                    // With a limit of 0, Rent(1) still gives a non-empty array and the cap becomes
                    // its full length; a positive limit caps the read at that count even if the
                    // pool returned a larger array.
                    int cap = maxSnapshotSamples > 0 ? maxSnapshotSamples : rented.Length;
                    if (NativeWaveformSource.TryRead(isAsio, nativeTrack, windowSamples, readBase, rented, cap, includeEvents, out snapshot))
                    {
                        // Every native lane reads the same [readBase, readBase+windowSamples]
                        // frame window: the first lane fixes the instant and all the rest
                        // read that same instant.
                        if (readBase <= 0L)
                        {
                            // A snapshot whose EndFrame is zero or negative leaves readBase unset,
                            // so the next successful lane fixes the instant instead.
                            readBase = snapshot.EndFrame;
                        }
                    }
                    else
                    {
                        // A failed native read returns its buffer and gives the lane an empty
                        // snapshot, so the lane still appears without samples.
                        ArrayPool<short>.Shared.Return(rented);
                        rented = null;
                        snapshot = new AudioStream.SyncMonitorWaveformSnapshot(Array.Empty<short>(), 0L, 0L, Array.Empty<AudioStream.SyncMonitorWaveformEvent>(), 0, -1);
                    }
                }
                else if (captureWaveform)
                {
                    rented = ArrayPool<short>.Shared.Rent(Math.Max(1, maxSnapshotSamples));
                    snapshot = kv.Value.GetSyncMonitorWaveformSnapshotInfo(windowSamples, maxSnapshotSamples, includeEvents, rented);
                    // If the stream filled some other array, the rented one is returned at once so
                    // the model never holds a pooled array its snapshot doesn't use.
                    if (!ReferenceEquals(snapshot.Samples, rented))
                    {
                        ArrayPool<short>.Shared.Return(rented);
                        rented = null;
                    }
                }
                else
                {
                    snapshot = new AudioStream.SyncMonitorWaveformSnapshot(Array.Empty<short>(), 0L, 0L, Array.Empty<AudioStream.SyncMonitorWaveformEvent>(), 0, -1);
                }
                int? nativeQueued = null;
                // Jitter-buffer depth is read only for native lanes that pass the track and queue
                // checks. Otherwise it stays null, so NativeJitterBufferSamples is null rather
                // than 0.
                if (nativeLane && nativeTrack >= 3 && NativeWaveformSource.TryGetQueue(isAsio, kv.Key, out _, out int nativeJitter))
                {
                    nativeQueued = nativeJitter;
                }
                short[]? queuedRented = null;
                AudioStream.SyncMonitorWaveformSnapshot queuedSnapshot;
                // Only captured, non-native lanes get a queued-samples snapshot; native lanes and
                // text-only builds get an empty one and rent nothing.
                if (captureWaveform && !nativeLane)
                {
                    queuedRented = ArrayPool<short>.Shared.Rent(Math.Max(1, maxSnapshotSamples));
                    queuedSnapshot = kv.Value.GetSyncMonitorQueuedWaveformSnapshotInfo(maxSnapshotSamples, queuedRented);
                    if (!ReferenceEquals(queuedSnapshot.Samples, queuedRented))
                    {
                        ArrayPool<short>.Shared.Return(queuedRented);
                        queuedRented = null;
                    }
                }
                else
                {
                    queuedSnapshot = new AudioStream.SyncMonitorWaveformSnapshot(Array.Empty<short>(), 0L, 0L, Array.Empty<AudioStream.SyncMonitorWaveformEvent>(), 0, -1);
                }
                // Level and peaks are computed only when analysis was asked for and samples were
                // captured. Otherwise the lane gets the (0, 0, true) level tuple and no peaks, and
                // PickPrimaryPeak receives an empty array.
                var level = needAnalysis && captureWaveform
                    ? CalculateLevel(snapshot, sr, windowMs)
                    : (0d, 0d, true);
                var peaks = needAnalysis && captureWaveform
                    ? DetectPeaks(snapshot, sr, windowMs, peakOptions)
                    : Array.Empty<WaveformPeak>();
                // The Id is the mixer name and stream name joined by a colon, e.g. "ASIO:local".
                // The reference combo looks up its default lane by this form, and lane views are
                // cached under it.
                models.Add(new WaveformLaneModel
                {
                    Id = $"{mixerName}:{kv.Key}",
                    MixerName = mixerName,
                    StreamName = kv.Key,
                    Stream = kv.Value,
                    SampleRate = sr,
                    WindowMs = windowMs,
                    Snapshot = snapshot,
                    Level = level,
                    Peaks = peaks,
                    Peak = PickPrimaryPeak(peaks),
                    RentedSamples = rented,
                    QueuedSnapshot = queuedSnapshot,
                    QueuedRentedSamples = queuedRented,
                    Native = nativeLane,
                    NativeJitterBufferSamples = nativeQueued
                });
            }
            return models;
        }

        /// <summary>
        /// Names are classed in a fixed order: local, then mic, then any bgm name. Everything else
        /// counts as a peer, so "bgm_guide" follows showBgm and an unknown name follows showPeer.
        /// </summary>
        static bool ShouldIncludeStream(string name, bool showLocal, bool showMic, bool showBgm, bool showPeer)
        {
            if (IsLocalStream(name))
            {
                return showLocal;
            }
            if (IsMicStream(name))
            {
                return showMic;
            }
            if (IsBgmStream(name))
            {
                return showBgm;
            }
            return showPeer;
        }

        /// <summary>
        /// True only when a client connection exists with a non-empty user name that matches the
        /// stream name exactly, with case counted.
        /// </summary>
        static bool IsSelfPeerStream(string name)
        {
            var my = SessionManager.Instance.Client?.GetMyConnection();
            return my != null
                   && !string.IsNullOrEmpty(my.UserName)
                   && string.Equals(name, my.UserName, StringComparison.Ordinal);
        }

        /// <summary>
        /// The order of checks matters: "bgm_test" is matched before the general bgm rule and so is
        /// always shown. "bgm_guide" needs both playback and the guide active, and other bgm names
        /// need playback. Click, sfx and chime follow their engines, and any other name counts as
        /// meaningful.
        /// </summary>
        static bool IsBgmLaneMeaningful(string name)
        {
            if (string.Equals(name, "bgm_test", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (string.Equals(name, "bgm_guide", StringComparison.OrdinalIgnoreCase))
            {
                return BgmPlayer.Instance.IsPlaying && BgmPlayer.Instance.GuideActive;
            }
            if (IsBgmStream(name))
            {
                return BgmPlayer.Instance.IsPlaying;
            }
            if (string.Equals(name, "click", StringComparison.OrdinalIgnoreCase))
            {
                return AuxSoundEngine.Metronome.IsActive;
            }
            if (string.Equals(name, "sfx", StringComparison.OrdinalIgnoreCase))
            {
                return AuxSoundEngine.Sfx.HasAnySound;
            }
            if (string.Equals(name, "chime", StringComparison.OrdinalIgnoreCase))
            {
                return AuxSoundEngine.Chime.IsActive;
            }
            return true;
        }

        static bool IsLocalStream(string name)
        {
            return string.Equals(name, "local", StringComparison.OrdinalIgnoreCase);
        }

        static bool IsMicStream(string name)
        {
            return string.Equals(name, "mic", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Matches "bgm" and any name starting with "bgm_", ignoring case.
        /// </summary>
        static bool IsBgmStream(string name)
        {
            return string.Equals(name, "bgm", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(name, "bgm_test", StringComparison.OrdinalIgnoreCase)
                   || name.StartsWith("bgm_", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Aux sounds are local-timeline streams that are not bgm streams.
        /// </summary>
        static bool IsAuxSoundStream(string name)
        {
            return SyncAlignment.IsLocalTimelineStream(name) && !IsBgmStream(name);
        }

        /// <summary>
        /// Reconciles a mixer's panel with the models. It drops cached views whose id is gone,
        /// picks one gauge scale shared by all lanes, and then updates each view. Lane roots are
        /// re-added only when the panel's children no longer match the model order.
        /// </summary>
        static void UpdateMixerWaveforms(
            StackPanel panel,
            Dictionary<string, WaveformLaneView> cache,
            IReadOnlyList<WaveformLaneModel> models,
            WaveformLaneModel? referenceModel,
            SessionManager session,
            AppSetting appSetting,
            bool isAsio,
            bool showEvents,
            bool showDetails,
            bool drawWaveform)
        {
            var liveIds = models.Select(m => m.Id).ToHashSet(StringComparer.Ordinal);
            // The stale ids are copied to a list first because removing from the dictionary while
            // enumerating its Keys would throw.
            var removeIds = cache.Keys.Where(id => !liveIds.Contains(id)).ToList();
            foreach (var id in removeIds)
            {
                cache.Remove(id);
            }
            if (models.Count == 0)
            {
                // The cache was already emptied above, since no id is live, so only the
                // placeholder remains.
                panel.Children.Clear();
                panel.Children.Add(CreateMutedText("(no streams)"));
                return;
            }

            // The scale starts at 50 ms and widens to the largest of each lane's total delay, 1.1
            // times its second gauge threshold, and its cached recent maximum. It is then rounded
            // up to a multiple of 50, e.g. 120 ms becomes 150 and 37 ms stays at the 50 floor.
            double maxMagnitudeMs = 50d;
            foreach (var model in models)
            {
                double totalMs = SamplesToMs(model.TotalDelaySamples, model.SampleRate);
                double threshold = GetGaugeHealthThresholds(isAsio, totalMs).Item2;
                double candidateMaxMs = Math.Max(totalMs, threshold * 1.1d);
                if (cache.TryGetValue(model.Id, out WaveformLaneView? cached))
                {
                    candidateMaxMs = Math.Max(candidateMaxMs, cached.GaugeRecentMaxMs);
                }
                maxMagnitudeMs = Math.Max(maxMagnitudeMs, candidateMaxMs);
            }
            maxMagnitudeMs = Math.Ceiling(maxMagnitudeMs / 50d) * 50d;

            // The check fails if the counts differ, for instance when the placeholder text is
            // showing, or if any child is not that model's cached root at the same index.
            bool panelOrderMatches = panel.Children.Count == models.Count;
            if (panelOrderMatches)
            {
                for (int i = 0; i < models.Count; i++)
                {
                    if (!cache.TryGetValue(models[i].Id, out WaveformLaneView? cached)
                        || ReferenceEquals(panel.Children[i], cached.Root) == false)
                    {
                        panelOrderMatches = false;
                        break;
                    }
                }
            }
            if (!panelOrderMatches)
            {
                // Clearing and re-adding every root in model order is simpler than moving
                // individual children, and it drops the placeholder too.
                panel.Children.Clear();
            }

            foreach (var model in models)
            {
                if (!cache.TryGetValue(model.Id, out WaveformLaneView? view))
                {
                    // New lanes get a fresh view that is cached under the lane id, so its state,
                    // such as GaugeRecentMaxMs, carries over to later frames.
                    view = CreateWaveformLaneView();
                    cache[model.Id] = view;
                }
                UpdateWaveformLaneView(view, model, referenceModel, session, appSetting, isAsio, maxMagnitudeMs, showEvents, showDetails, drawWaveform);
                if (!panelOrderMatches)
                {
                    panel.Children.Add(view.Root);
                }
            }
        }

        /// <summary>
        /// Keeps the stored reference id if that lane still exists; otherwise it falls back to
        /// ASIO:local, then WASAPI:local, then the first lane, or null when there are no lanes.
        /// updatingWaveformReferenceCombo stays true while items and the selection change and is
        /// cleared in finally even if something throws.
        /// </summary>
        void UpdateWaveformReferenceCombo(IReadOnlyList<WaveformLaneModel> models)
        {
            string? previous = waveformReferenceId;
            if (string.IsNullOrEmpty(previous) || !models.Any(m => m.Id == previous))
            {
                previous = models.FirstOrDefault(m => m.Id == "ASIO:local")?.Id
                    ?? models.FirstOrDefault(m => m.Id == "WASAPI:local")?.Id
                    ?? models.FirstOrDefault()?.Id;
            }
            updatingWaveformReferenceCombo = true;
            try
            {
                // Reuse the persistent ComboBoxItems while the lane list is unchanged.
                bool sameItems = WaveformReferenceCombo.Items.Count == models.Count;
                // Items are rebuilt only if the count differs or any item's tag differs from the
                // lane id at the same index.
                for (int i = 0; sameItems && i < models.Count; i++)
                {
                    sameItems = WaveformReferenceCombo.Items[i] is ComboBoxItem existing
                        && string.Equals(existing.Tag?.ToString(), models[i].Id, StringComparison.Ordinal);
                }
                if (!sameItems)
                {
                    WaveformReferenceCombo.Items.Clear();
                    foreach (var model in models)
                    {
                        WaveformReferenceCombo.Items.Add(new ComboBoxItem
                        {
                            Content = $"{MixerRoleLabel(model.MixerName)} {DisplayStreamName(model.StreamName)}",
                            Tag = model.Id
                        });
                    }
                }
                // The fallback choice is written back, so later frames and CollectMeasurements
                // compare against the resolved id.
                waveformReferenceId = previous;
                int selectedIndex = -1;
                for (int i = 0; i < WaveformReferenceCombo.Items.Count; i++)
                {
                    if (WaveformReferenceCombo.Items[i] is ComboBoxItem item
                        && string.Equals(item.Tag?.ToString(), waveformReferenceId, StringComparison.Ordinal))
                    {
                        selectedIndex = i;
                        break;
                    }
                }
                // SelectedIndex becomes -1 when no item carries the id, for example when the lane
                // list is empty.
                WaveformReferenceCombo.SelectedIndex = selectedIndex;
                WaveformReferenceCombo.IsEnabled = models.Count > 0;
            }
            finally
            {
                updatingWaveformReferenceCombo = false;
            }
        }

        /// <summary>
        /// Records one sample per lane and peak while a measurement runs. Nothing is recorded
        /// without a reference peak, and collection stops if the reference changed since the
        /// measurement began. Example: the reference peak age is 120 ms and a lane's is 100 ms, so
        /// raw is 20; if the lane's known total delay is 15 ms more than the reference's, the
        /// compensated value is 5.
        /// </summary>
        void CollectMeasurements(IReadOnlyList<WaveformLaneModel> models, WaveformLaneModel? referenceModel)
        {
            if (!measurementActive || referenceModel == null || !referenceModel.Peak.Found)
            {
                return;
            }
            if (!string.Equals(measurementReferenceId, waveformReferenceId, StringComparison.Ordinal))
            {
                // The stats gathered so far are kept; only the status line changes.
                MeasurementStatusText.Text = "計測停止中: 基準が変更されました";
                return;
            }

            foreach (var model in models)
            {
                if (model.Id == referenceModel.Id)
                {
                    continue;
                }
                var peak = SelectPeakForReference(model, referenceModel);
                if (!peak.Found)
                {
                    continue;
                }
                double rawDiffMs = referenceModel.Peak.AgeMs - peak.AgeMs;
                // The delay difference is converted at the lane's own sample rate.
                double knownDelayDiffMs = SamplesToMs(model.TotalDelaySamples - referenceModel.TotalDelaySamples, model.SampleRate);
                double compensatedDiffMs = rawDiffMs - knownDelayDiffMs;
                // The key includes the peak's frame, so the same peak seen again in later frames
                // is counted only once per reference and lane.
                string key = $"{measurementReferenceId}|{model.Id}|{peak.Frame}";
                if (!measurementSeenPeaks.Add(key))
                {
                    continue;
                }
                if (!measurementStats.TryGetValue(model.Id, out MeasurementStats? stats))
                {
                    stats = new MeasurementStats();
                    measurementStats[model.Id] = stats;
                }
                stats.Add(rawDiffMs, compensatedDiffMs);
            }
        }

        /// <summary>
        /// Shows one of three states: running with elapsed time, stopped with samples kept, or
        /// waiting. N adds up the DiffMs counts across all lanes. The apply button is enabled only
        /// when the measurement is stopped and at least one correction suggestion exists.
        /// </summary>
        void UpdateMeasurementSummary()
        {
            // The text controls may be missing, and in that case nothing is updated.
            if (MeasurementStatusText == null || MeasurementResultText == null)
            {
                return;
            }
            if (measurementActive)
            {
                var elapsed = DateTime.Now - measurementStartedAt;
                int n = measurementStats.Values.Sum(s => s.DiffMs.Count);
                MeasurementStatusText.Text = $"計測中 {elapsed:mm\\:ss}  基準 {measurementReferenceId ?? "-"}  N={n}";
            }
            else if (measurementStats.Count > 0)
            {
                int n = measurementStats.Values.Sum(s => s.DiffMs.Count);
                MeasurementStatusText.Text = $"計測停止  基準 {measurementReferenceId ?? "-"}  N={n}";
            }
            else
            {
                MeasurementStatusText.Text = "計測待機";
            }
            MeasurementApplyButton.IsEnabled = !measurementActive && BuildMeasurementCorrectionSuggestions().Count > 0;
            MeasurementResultText.Text = BuildMeasurementResultText();
        }
    }
}
