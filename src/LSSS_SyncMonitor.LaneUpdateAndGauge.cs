/*
 * Refreshes one waveform lane's display in the sync monitor window: its labels, tooltips,
 * correction sliders, waveform canvas and buffer gauge. UpdateWaveformLaneView is the entry point.
 * It derives delay and peak figures from the lane model and an optional reference lane, gets a
 * text breakdown from BuildStreamDelayDisplay, writes values into the view, then hands off to
 * RenderWaveformCanvas and UpdateBufferGauge. The view holds the state kept between calls: the
 * slider-suppression flag, the gauge poll timestamp and a queue of min/max history. Queue figures
 * come from the stream itself or from NativeWaveformSource, depending on model.Native.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Windowing;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Windows.Graphics;
using Windows.UI;
using WinRT.Interop; // WindowNative

namespace PribeZa
{
	public sealed partial class LSSS_SyncMonitor : Window
	{
		/// <summary>
		/// Runs once per lane per refresh. referenceModel may be null, and then the gap, the
		/// expected peak and the deviation all stay null. Most properties are compared before they
		/// are written, so repeated calls with unchanged data leave the view untouched.
		/// </summary>
		private static void UpdateWaveformLaneView(
			WaveformLaneView view,
			WaveformLaneModel model,
			WaveformLaneModel referenceModel,
			SessionManager session,
			AppSetting appSetting,
			bool isAsio,
			double scaleMaxMs,
			bool showEvents,
			bool showDetails,
			bool drawWaveform)
		{
			var syncSamples = model.Stream.DelaySamples;
			var jitterSamples = model.JitterBufferSamples;
			var totalSamples = syncSamples + jitterSamples;
			var queueSamples = CurrentQueueSamples(model);
			var delayDisplay = BuildStreamDelayDisplay(model, session, appSetting);
			var ownPeak = SelectPeakForReference(model, referenceModel);
			// Gap is the reference peak's age minus this lane's peak age, and exists only when
			// both peaks were found. For example, a reference age of 120 ms and an own age of 80
			// ms give 40 ms.
			var referenceGapMs = (ownPeak.Found && (referenceModel?.Peak.Found ?? false))
				? referenceModel!.Peak.AgeMs - ownPeak.AgeMs
				: (double?)null;
			// Difference in total delay from the reference lane, converted with this lane's sample
			// rate. For example, 4800 against 2400 samples at 48000 Hz gives 50 ms.
			var referenceTotalDelayMs = referenceModel == null
				? (double?)null
				: SamplesToMs(model.TotalDelaySamples - referenceModel.TotalDelaySamples, model.SampleRate);
			// Deviation is the measured gap minus the gap the delays predict. With the numbers
			// above, 40 − 50 gives −10 ms, and 0 means the peaks sit exactly where the delay
			// difference puts them.
			var deviationMs = referenceGapMs.HasValue && referenceTotalDelayMs.HasValue
				? referenceGapMs.Value - referenceTotalDelayMs.Value
				: (double?)null;
			// Expected peak is the reference peak projected through the delay difference within
			// this lane's window, and is drawn on the canvas as an overlay.
			var expectedPeak = (referenceModel?.Peak.Found == true && referenceTotalDelayMs.HasValue)
				? BuildExpectedPeak(referenceModel!.Peak, referenceTotalDelayMs.Value, model.WindowMs)
				: (WaveformPeak?)null;
			var syncEnabled = IsSyncEnabledForMixer(model.MixerName, appSetting.sessionSetting);
			// The crown is shown only when SYNC is enabled for this lane's mixer and the lane
			// matches the configured reference mode.
			var isSyncReference = syncEnabled && IsSyncReferenceLane(model, appSetting.sessionSetting);

			view.NameText.Text = isSyncReference
				? DisplayStreamName(model.StreamName) + " 👑"
				: DisplayStreamName(model.StreamName);
			view.TotalText.Text = delayDisplay.Summary;
			// SYNCで補正されずに残った遅延がある時だけ表示する
			if (delayDisplay.UncorrectedDelayMs > 0.05)
			{
				view.DelayWarnText.Text = "（遅延 " + FormatMsValue(delayDisplay.UncorrectedDelayMs) + "ms）";
				view.DelayWarnText.Visibility = Visibility.Visible;
			}
			else
				view.DelayWarnText.Visibility = Visibility.Collapsed;
			view.SyncJbufText.Text = delayDisplay.Breakdown;
			view.QueueText.Text = $"バッファ 現在 {MsValue(queueSamples, model.SampleRate)} / 目標 {MsValue(totalSamples, model.SampleRate)} ms";
			view.BufferSamplesText.Text = $"サンプル {queueSamples} / {totalSamples}（SYNC {syncSamples} + JBuf {jitterSamples}）";
			view.LevelText.Text = $"Level {FormatDb(model.Level.PeakDb)} pk / {FormatDb(model.Level.RmsDb)} rms";
			// Level, peak and expected texts are dimmed to about half opacity when there is no
			// signal or no peak, so stale numbers read as inactive.
			view.LevelText.Opacity = model.Level.HasSignal ? 0.78 : 0.52;
			view.PeakText.Text = FormatPeakText(ownPeak, referenceGapMs);
			view.PeakText.Opacity = ownPeak.Found ? 0.82 : 0.52;
			view.ExpectedText.Text = FormatExpectedText(referenceTotalDelayMs, deviationMs);
			view.ExpectedText.Opacity = ownPeak.Found ? 0.82 : 0.52;
			// All five detail lines share one visibility, controlled by showDetails.
			var detailsVisibility = showDetails ? Visibility.Visible : Visibility.Collapsed;
			view.SyncJbufText.Visibility = detailsVisibility;
			view.BufferSamplesText.Visibility = detailsVisibility;
			view.LevelText.Visibility = detailsVisibility;
			view.PeakText.Visibility = detailsVisibility;
			view.ExpectedText.Visibility = detailsVisibility;
			// ToolTip は Popup。毎フレーム出現するため、ToolTip本体を書き換える方式。
			SetToolTipIfChanged(view.TotalText, delayDisplay.Breakdown);
			// The native note is appended only for native lanes, whose values come from
			// NativeWaveformSource rather than the stream object.
			SetToolTipIfChanged(view.QueueText, $"目標の内訳: SYNC {MsValue(syncSamples, model.SampleRate)} + JBuf {MsValue(jitterSamples, model.SampleRate)} ms（サンプル SYNC {syncSamples} + JBuf {jitterSamples} = {totalSamples}）" +
				(model.Native ? "\nネイティブのミックスの値 (JBuf = 実効の目標、バッファ = リングの残量)" : ""));

			// Checking before setting avoids a redundant dependency-property write on every
			// refresh.
			if (view.SyncRefButton.Visibility != Visibility.Visible)
				view.SyncRefButton.Visibility = Visibility.Visible;

			// Tag carries the lane's (mixer, stream) pair. It is replaced only when the view now
			// shows a different lane, so a reused view keeps the pair current without reallocating
			// it each frame.
			if (view.SyncRefButton.Tag is not (string trackedMixer, string trackedStream) ||
				!string.Equals(trackedMixer, model.MixerName, StringComparison.Ordinal) ||
				!string.Equals(trackedStream, model.StreamName, StringComparison.Ordinal))
			{
				view.SyncRefButton.Tag = (model.MixerName, model.StreamName);
			}

			// Button highlight follows the reference setting and is forced off when SYNC is
			// disabled for this mixer.
			var isSyncRefSettingLane = syncEnabled && IsSyncReferenceSettingLane(model, appSetting.sessionSetting);
			SetButtonActive(view.SyncRefButton, isSyncRefSettingLane);

			// Local and mic streams get the mic-offset panel. Every other stream except BGM gets
			// the per-peer correction panel, and LanePeerName is set to an empty string for
			// non-peer lanes.
			var isLocal = IsLocalStream(model.StreamName) || IsMicStream(model.StreamName);
			var isPeerCorrection = !isLocal && !IsBgmStream(model.StreamName);

			view.LanePeerName = isPeerCorrection ? model.StreamName : "";

			var corrVisibility = isPeerCorrection ? Visibility.Visible : Visibility.Collapsed;
			if (view.CorrPanel.Visibility != corrVisibility)
				view.CorrPanel.Visibility = corrVisibility;
			if (isPeerCorrection)
			{
				// With SYNC off for this mixer, the panel stays usable but is dimmed to 0.45 and
				// given an explanatory tooltip. The 0.01 tolerance keeps the opacity from being
				// rewritten every frame.
				var effectiveOpacity = syncEnabled ? 1.0 : 0.45;
				if (Math.Abs(view.CorrPanel.Opacity - effectiveOpacity) > 0.01)
					view.CorrPanel.Opacity = effectiveOpacity;
				SetToolTipIfChanged(view.CorrPanel, syncEnabled ? null :
					"この出力はSYNC未適用のため、この補正は効きません（もう片方の出力には反映されます）");
				// Warning state for the correction panel is refreshed only for peer lanes.
				UpdateCorrWarn(view, model, appSetting.sessionSetting, syncEnabled);
			}

			var micVisibility = isLocal ? Visibility.Visible : Visibility.Collapsed;
			if (view.MicPanel.Visibility != micVisibility)
				view.MicPanel.Visibility = micVisibility;

			// 補正つまみへ設定値を入れる（更新中はつまみのイベントを抑止）
			view.UpdatingLaneSliders = true;
			try
			{
				if (isPeerCorrection)
				{
				// Slider position is clamped to −100..100 while the text shows the raw setting. A
				// stored 150 ms therefore puts the slider at 100 but reads "150". The 0.5
				// tolerance avoids nudging the slider over sub-step differences.
				var peerMs = appSetting.sessionSetting.GetPeerDelayCorrectionMs(model.StreamName);
				var sliderPeerMs = Math.Clamp(peerMs, -100, 100);
				if (Math.Abs(view.CorrSlider.Value - sliderPeerMs) > 0.5)
					view.CorrSlider.Value = sliderPeerMs;
				var peerText = FormatCorrValue(peerMs);
				if (view.CorrValueText.Text != peerText)
					view.CorrValueText.Text = peerText;
				}
				else if (isLocal)
				{
					var micMs = appSetting.sessionSetting.micOffsetMs;
					// Same pattern for the mic offset: the slider is clamped to 0..500 and the
					// text is unclamped.
					var sliderMicMs = Math.Clamp(micMs, 0, 500);
					if (Math.Abs(view.MicSlider.Value - sliderMicMs) > 0.5)
						view.MicSlider.Value = sliderMicMs;
					var micText = $"{micMs} ms";
					if (view.MicValueText.Text != micText)
						view.MicValueText.Text = micText;
				}
			}
			finally
			{
				// Resetting in finally means an exception while setting values cannot leave slider
				// events suppressed for good.
				view.UpdatingLaneSliders = false;
			}
			// 波形は送信者から聞こえる時刻で描く。基準レーンのピークと間が開いていればズレと読める
			var visualDelayMs = SamplesToMs(model.TotalDelaySamples, model.SampleRate);
			// Own peak, reference peak and expected peak go to the canvas together, so the visual
			// gap matches the numeric texts above.
			RenderWaveformCanvas(view.Canvas, model.Snapshot, model.QueuedSnapshot, visualDelayMs, model.SampleRate, model.WindowMs,
				model.Level.HasSignal, ownPeak, referenceModel?.Peak, expectedPeak, showEvents, showDetails, drawWaveform);
			// Gauge comes last. It redraws its current bar each call but refreshes its statistics
			// at most once per second.
			UpdateBufferGauge(view, model, isAsio, scaleMaxMs);
		}

		/// <summary>
		/// Returns false when the SYNC feature is off. Peer mode matches only a non-blank
		/// configured peer name, compared ordinally. Self-BGM matches any BGM stream, and self-mic
		/// matches local or mic streams. Any other mode gives false.
		/// </summary>
		private static bool IsSyncReferenceSettingLane(WaveformLaneModel model, AppSetting.SessionSetting s)
		{
			if (!s.syncFeatureEnabled)
				return false;
			var mode = s.syncReferenceMode;
			if (string.Equals(mode, SyncRefModePeer, StringComparison.Ordinal))
				return !string.IsNullOrWhiteSpace(s.syncReferencePeerName)
					&& string.Equals(model.StreamName, s.syncReferencePeerName, StringComparison.Ordinal);
			if (string.Equals(mode, SyncRefModeSelfBgm, StringComparison.Ordinal))
				return IsBgmStream(model.StreamName);
			return string.Equals(mode, SyncRefModeSelfMic, StringComparison.Ordinal)
				&& (IsLocalStream(model.StreamName) || IsMicStream(model.StreamName));
		}

		/// <summary>
		/// Reaches the same result as IsSyncReferenceSettingLane for every mode. This one drives
		/// the crown in the lane name.
		/// </summary>
		private static bool IsSyncReferenceLane(WaveformLaneModel model, AppSetting.SessionSetting s)
		{
			if (!s.syncFeatureEnabled)
				return false;
			var mode = s.syncReferenceMode;
			if (string.Equals(mode, SyncRefModePeer, StringComparison.Ordinal))
				return !string.IsNullOrWhiteSpace(s.syncReferencePeerName)
					&& string.Equals(model.StreamName, s.syncReferencePeerName, StringComparison.Ordinal);
			var selfBgm = string.Equals(mode, SyncRefModeSelfBgm, StringComparison.Ordinal);
			var selfMic = string.Equals(mode, SyncRefModeSelfMic, StringComparison.Ordinal);
			if (selfBgm)
				return IsBgmStream(model.StreamName);
			if (selfMic)
				return IsLocalStream(model.StreamName) || IsMicStream(model.StreamName);
			return false;
		}

		// 無条件代入はToolTip本体(Popup)を毎フレーム生成するため、
		// 文言が変わった時だけ書き込む
		private static void SetToolTipIfChanged(DependencyObject element, string? text)
		{
			var current = ToolTipService.GetToolTip(element);
			// Null or empty text removes an existing tooltip and does nothing when there is none.
			if (string.IsNullOrEmpty(text))
			{
				if (current != null)
					ToolTipService.SetToolTip(element, null);
				return;
			}
			// Only string tooltips are compared, so non-string tooltip content is always replaced.
			if (current is string existing && string.Equals(existing, text, StringComparison.Ordinal))
				return;
			ToolTipService.SetToolTip(element, text);
		}

		// ゲージの色分けの境目（これ未満は不足、これを超えると過多）
		private static (double Low, double High) GetGaugeHealthThresholds(bool isAsio, double targetMs)
		{
			if (isAsio)
				return (Math.Max(targetMs * 0.30, 10.0), targetMs * 1.5);
			return (Math.Max(targetMs * 0.2, 8.0), targetMs * 2.5);
		}

		private static void UpdateBufferGauge(WaveformLaneView view, WaveformLaneModel model, bool isAsio, double scaleMaxMs)
		{
			// Maps milliseconds to a gauge x clamped to 0..GaugeWidth. The local function captures
			// scaleMaxMs as a variable, so it uses the 50 ms fallback assigned below. With a scale
			// of 50, 25 ms lands at half of GaugeWidth.
			double ToX(double ms) => Math.Clamp(ms / scaleMaxMs * GaugeWidth, 0.0, GaugeWidth);

			var sampleRate = model.SampleRate;
			if (scaleMaxMs <= 0.0)
				scaleMaxMs = 50.0;
			var targetMs = SamplesToMs(model.TotalDelaySamples, sampleRate);
			var syncMs = SamplesToMs(model.Stream.DelaySamples, sampleRate);
			var jbufMs = SamplesToMs(model.JitterBufferSamples, sampleRate);
			var currentMs = SamplesToMs(CurrentQueueSamples(model), sampleRate);
			// Current bar and target tick update every call. Everything after the poll check
			// updates only once per second.
			SetGaugeRect(view.GaugeCurrentBar, 0.0, ToX(currentMs), 13.0, 5.0);
			SetGaugeTick(view.GaugeTargetLine, ToX(targetMs));

			// 統計は1秒ごとに取り込む
			var now = Stopwatch.GetTimestamp();
			// Timestamp 0 marks "never polled" and is treated as infinite elapsed time, so the
			// first call collects statistics at once.
			var elapsedSec = view.GaugeLastPollTs == 0
				? double.MaxValue
				: (double)(now - view.GaugeLastPollTs) / Stopwatch.Frequency;
			if (elapsedSec < 1.0)
				return;
			view.GaugeLastPollTs = now;
			// Reading the stats also resets them, so each history entry covers only the interval
			// since the previous poll. Calling this more often would split intervals.
			var (minSamples, maxSamples) = QueueStatsAndReset(model);
			view.GaugeStatHistory.Enqueue((SamplesToMs(minSamples, sampleRate), SamplesToMs(maxSamples, sampleRate)));
			// Oldest entries are dropped once the history exceeds GaugeStatHistoryCount, which
			// bounds the min/max window.
			while (view.GaugeStatHistory.Count > GaugeStatHistoryCount)
				view.GaugeStatHistory.Dequeue();

			// Recent minimum is the lowest per-interval minimum in history, and recent maximum the
			// highest maximum. An empty history falls back to the current level.
			var recentMinMs = double.MaxValue;
			var recentMaxMs = 0.0;
			foreach (var (minMs, maxMs) in view.GaugeStatHistory)
			{
				if (minMs < recentMinMs)
					recentMinMs = minMs;
				if (maxMs > recentMaxMs)
					recentMaxMs = maxMs;
			}
			if (view.GaugeStatHistory.Count == 0)
			{
				recentMinMs = currentMs;
				recentMaxMs = currentMs;
			}
			view.GaugeRecentMinMs = recentMinMs;
			view.GaugeRecentMaxMs = recentMaxMs;

			// Below 0.01 ms there is no target. The bands are hidden and the bar keeps the default
			// series color.
			var hasTarget = targetMs > 0.01;
			var (lowMs, highMs) = GetGaugeHealthThresholds(isAsio, targetMs);
			if (hasTarget)
			{
				SetGaugeRect(view.GaugeRedBand, 0.0, ToX(lowMs), 0.0, 12.0);
				SetGaugeRect(view.GaugeGreenBand, ToX(lowMs), ToX(highMs), 0.0, 12.0);
				SetGaugeRect(view.GaugeYellowBand, ToX(highMs), GaugeWidth, 0.0, 12.0);
			}
			else
			{
				view.GaugeRedBand.Visibility = Visibility.Collapsed;
				view.GaugeGreenBand.Visibility = Visibility.Collapsed;
				view.GaugeYellowBand.Visibility = Visibility.Collapsed;
			}
			// SYNC and JBuf segments are drawn end to end, so together they span the target
			// composition.
			SetGaugeRect(view.GaugeSyncSeg, 0.0, ToX(syncMs), 0.0, 3.0);
			SetGaugeRect(view.GaugeJbufSeg, ToX(syncMs), ToX(syncMs + jbufMs), 0.0, 3.0);
			SetGaugeTick(view.GaugeMinTick, ToX(recentMinMs));
			SetGaugeTick(view.GaugeMaxTick, ToX(recentMaxMs));

			// Color is judged by the recent minimum. With an ASIO target of 40 ms (bounds 12 and
			// 60), a minimum of 9 gives Bad, 70 gives Warn and 30 stays normal.
			ChartRole role;
			if (!hasTarget)
				role = ChartRole.Series1;
			else if (recentMinMs < lowMs)
				role = ChartRole.Bad;
			else if (recentMinMs > highMs)
				role = ChartRole.Warn;
			else
				role = ChartRole.Series1;
			view.GaugeCurrentBar.Fill = GetWaveformBrush(role);
			// Tooltip is rewritten only on poll ticks, so at most once per second.
			ToolTipService.SetToolTip(view.Gauge,
				$"現在 {currentMs:0.0} / 目標 {targetMs:0.0} ms (SYNC {syncMs:0.0} + JBuf {jbufMs:0.0}) / 直近30s min {recentMinMs:0.0} / max {recentMaxMs:0.0} ms");
		}

		/// <summary>
		/// Both ends are clamped to the gauge. A zero-width or reversed span hides the rectangle
		/// instead of giving it a negative width.
		/// </summary>
		private static void SetGaugeRect(Rectangle rect, double fromX, double toX, double y, double height)
		{
			fromX = Math.Clamp(fromX, 0.0, GaugeWidth);
			toX = Math.Clamp(toX, 0.0, GaugeWidth);
			if (toX <= fromX)
			{
				rect.Visibility = Visibility.Collapsed;
				return;
			}
			rect.Width = toX - fromX;
			rect.Height = height;
			Canvas.SetLeft(rect, fromX);
			Canvas.SetTop(rect, y);
			rect.Visibility = Visibility.Visible;
		}

		/// <summary>
		/// Tick is a vertical line across the full gauge height at x, and is always made visible.
		/// </summary>
		private static void SetGaugeTick(Line line, double x)
		{
			line.X1 = x;
			line.X2 = x;
			line.Y1 = 0.0;
			line.Y2 = GaugeHeight;
			line.Visibility = Visibility.Visible;
		}

		/// <summary>
		/// Non-native lanes read the stream's observed count. Native lanes query
		/// NativeWaveformSource by mixer kind and stream name, and a failed lookup reads as 0.
		/// </summary>
		private static int CurrentQueueSamples(WaveformLaneModel model)
		{
			if (!model.Native)
				return model.Stream.ObservedSampleCount;
			var isAsioMixer = string.Equals(model.MixerName, "ASIO", StringComparison.Ordinal);
			if (!NativeWaveformSource.TryGetQueue(isAsioMixer, model.StreamName, out var queued, out _))
				return 0;
			return queued;
		}

		/// <summary>
		/// When native stats are unavailable, the current queue level serves as both min and max,
		/// so the history still gets an entry.
		/// </summary>
		private static (int Min, int Max) QueueStatsAndReset(WaveformLaneModel model)
		{
			if (!model.Native)
				return model.Stream.GetAndResetQueueStats();
			var isAsioMixer = string.Equals(model.MixerName, "ASIO", StringComparison.Ordinal);
			if (NativeWaveformSource.TryGetAndResetQueueStats(isAsioMixer, model.StreamName, out var min, out var max))
				return (min, max);
			var current = CurrentQueueSamples(model);
			return (current, current);
		}

		/// <summary>
		/// Collects labeled delay parts by stream kind: local/mic, BGM/aux, or peer. Only parts
		/// marked Signed add into the returned correction total, while uncorrectedMs feeds the
		/// warning text in the lane view.
		/// </summary>
		private static StreamDelayDisplay BuildStreamDelayDisplay(WaveformLaneModel model, SessionManager session, AppSetting appSetting)
		{
			var parts = new List<(string Label, double Ms, bool Signed)>();
			var s = appSetting.sessionSetting;
			var syncEnabled = IsSyncEnabledForMixer(model.MixerName, s);
			var ownMicMs = GetOwnMicOffsetForSync(s);
			var voiceChangerMs = MicVoiceChanger.LatencyMs;
			var syncMs = SamplesToMs(model.Stream.DelaySamples, model.SampleRate);
			var uncorrectedMs = 0.0;
			var referenceLabel = GetSyncReferenceLabel(session, appSetting);

			if (IsLocalStream(model.StreamName) || IsMicStream(model.StreamName))
			{
				// Local and mic streams show only the mixer's base delay.
				parts.Add(("基準", GetMixerBaseDelayMs(model.MixerName, session, model.SampleRate), false));
			}
			else if (IsBgmStream(model.StreamName) || IsAuxSoundStream(model.StreamName))
			{
				// BGM and aux streams add the own mic offset and voice-changer latency only when
				// each exceeds 0.05 ms.
				parts.Add(("基準", GetMixerBaseDelayMs(model.MixerName, session, model.SampleRate), false));
				if (ownMicMs > 0.05)
					parts.Add(("自分Mic", ownMicMs, false));
				if (voiceChangerMs > 0.05)
					parts.Add(("ボイチェン", voiceChangerMs, false));
			}
			else
			{
				var connection = session.Client?.GetConnectionByName(model.StreamName);
				if (connection == null)
				{
					// Peer without a live connection returns early with a breakdown that has no
					// parts and zero correction.
					var breakdownOnly = $"基準 {referenceLabel} → SYNC補正 {FormatMsValue(syncMs)} ms";
					return new StreamDelayDisplay(syncMs, 0.0, "SYNC補正 " + FormatMsValue(syncMs) + " ms", breakdownOnly, 0.0);
				}
				// A non-positive RTT is shown as 0, and a negative peer mic offset is clamped to
				// 0.
				var rttMs = connection.ProbeRttMs > 0.0 ? Math.Max(0.0, connection.ProbeRttMs) : 0.0;
				double peerMicMs = Math.Max(0, connection.MicOffsetMs);
				parts.Add(("RTT", rttMs, false));
				parts.Add(("相手Mic", peerMicMs, false));
				if (syncEnabled && PeerUsesOwnMicOffset(model.MixerName, s) && ownMicMs > 0.05)
					parts.Add(("自分Mic", ownMicMs, false));
				if (voiceChangerMs > 0.05)
					parts.Add(("ボイチェン", voiceChangerMs, false));
				// With SYNC off, nothing compensates RTT plus peer mic, so that sum is reported as
				// uncorrected. For example, 30 + 20 gives a 50 ms warning.
				if (!syncEnabled && rttMs + peerMicMs > 0.05)
					uncorrectedMs = rttMs + peerMicMs;
				// Per-peer info is keyed by the connection's user name. On ASIO, a residual above
				// 0.05 ms replaces the uncorrected value.
				if (syncEnabled && session.CurrentSyncPeerDelayInfo.TryGetValue(connection.UserName, out var peerInfo))
				{
					var isAsioMixer = string.Equals(model.MixerName, "ASIO", StringComparison.Ordinal);
					var autoExtraMs = isAsioMixer ? peerInfo.AsioAutoExtraMs : peerInfo.WasapiAutoExtraMs;
					if (Math.Abs(autoExtraMs) > 0.05)
						parts.Add(("自動", autoExtraMs, true));
					if (peerInfo.ManualCorrectionMs != 0.0)
						parts.Add(("手動", peerInfo.ManualCorrectionMs, true));
					if (isAsioMixer && peerInfo.AsioResidualMs > 0.05)
						uncorrectedMs = peerInfo.AsioResidualMs;
				}
			}

			// Signed parts are summed, so an automatic +3.0 and a manual −5.0 give −2.0 ms.
			var correctionMs = parts.Where(p => p.Signed).Sum(p => p.Ms);
			if (parts.Count == 0)
				parts.Add(("基準", 0.0, false));
			var partsText = string.Join(" + ", parts.Select(p => FormatDelayPart(p.Label, p.Ms, p.Signed)));
			var breakdown = $"基準 {referenceLabel} / {partsText} → SYNC補正 {FormatMsValue(syncMs)} ms";
			if (!syncEnabled)
				breakdown += "（SYNC OFF）";
			if (uncorrectedMs > 0.05)
				breakdown = breakdown + " / 整列 " + FormatSignedMs(-uncorrectedMs);
			return new StreamDelayDisplay(syncMs, correctionMs, "SYNC補正 " + FormatMsValue(syncMs) + " ms", breakdown, uncorrectedMs);
		}

		private static bool IsSyncEnabledForMixer(string mixerName, AppSetting.SessionSetting s)
		{
			// Any mixer name other than exactly "ASIO" uses the WASAPI sync flag.
			if (!string.Equals(mixerName, "ASIO", StringComparison.Ordinal))
				return s.wasapiSyncDelay;
			return s.asioSyncDelay;
		}

		private static double GetMixerBaseDelayMs(string mixerName, SessionManager session, int sampleRate)
		{
			// Base delay is the session's current ASIO or sync delay, in samples, converted at the
			// lane's rate.
			var samples = string.Equals(mixerName, "ASIO", StringComparison.Ordinal)
				? session.CurrentAsioDelaySamples
				: session.CurrentSyncDelaySamples;
			return SamplesToMs(samples, sampleRate);
		}

		private static bool PeerUsesOwnMicOffset(string mixerName, AppSetting.SessionSetting s)
		{
			// In self-mic reference mode the own mic offset is never added for peers. Otherwise
			// the mixer's sync flag decides.
			if (s.syncReferenceMode == SyncRefModeSelfMic)
				return false;
			if (!string.Equals(mixerName, "ASIO", StringComparison.Ordinal))
				return s.wasapiSyncDelay;
			return s.asioSyncDelay;
		}

		private static double GetOwnMicOffsetForSync(AppSetting.SessionSetting s)
		{
			// Returns 0 in self-mic mode, and negative offsets clamp to 0.
			return s.syncReferenceMode == SyncRefModeSelfMic ? 0 : Math.Max(0, s.micOffsetMs);
		}

		private static string GetSyncReferenceLabel(SessionManager session, AppSetting appSetting)
		{
			var s = appSetting.sessionSetting;
			// Checks run in order: feature off, self-mic, self-BGM, automatic with no peer chosen,
			// no peer, then named peer.
			if (!s.syncFeatureEnabled)
				return "SYNC 機能 OFF (ツール → SYNC で ON にできます)";
			var autoPrefix = s.syncAutoBgmReference ? "自動: " : "";
			if (s.syncReferenceMode == SyncRefModeSelfMic)
				return autoPrefix + "自分のマイク入力";
			if (s.syncReferenceMode == SyncRefModeSelfBgm)
				return autoPrefix + "自分のBGM";
			if (s.syncAutoBgmReference && string.IsNullOrWhiteSpace(s.syncReferencePeerName))
			{
				var heldLabel = LSSS_Room.CurrentAutoHeldLabel;
				// A null held label means no member is currently playing BGM.
				if (heldLabel == null)
					return "自動 (BGM 再生中の人なし)";
				return "自動 (" + heldLabel + "が再生中・録音中なので保留)";
			}
			if (string.IsNullOrWhiteSpace(s.syncReferencePeerName))
				return "他のメンバー(未選択)";
			var connection = session.Client?.GetConnectionByName(s.syncReferencePeerName);
			// Peer is marked unconnected when there is no connection or its RTT is not positive.
			var state = connection == null || connection.ProbeRttMs <= 0.0 ? " / 未接続" : "";
			return "他のメンバー(" + s.syncReferencePeerName + state + ")";
		}

		private static string GetSyncReferenceShort(AppSetting.SessionSetting s)
		{
			// Self modes return the mode constant itself. Peer mode names the peer or "none".
			if (s.syncReferenceMode == SyncRefModeSelfMic)
				return SyncRefModeSelfMic;
			if (s.syncReferenceMode == SyncRefModeSelfBgm)
				return SyncRefModeSelfBgm;
			if (!string.IsNullOrWhiteSpace(s.syncReferencePeerName))
				return "Peer(" + s.syncReferencePeerName + ")";
			return "Peer(none)";
		}

		private static bool IsReferencePeer(AppSetting.SessionSetting s, string userName)
		{
			// True only in peer mode with an ordinal name match.
			return s.syncReferenceMode == SyncRefModePeer
				&& string.Equals(s.syncReferencePeerName, userName, StringComparison.Ordinal);
		}

		private static string FormatSignedMsOrDash(double ms)
		{
			// Written as a negated comparison so NaN also yields a dash.
			if (!(Math.Abs(ms) > 0.05))
				return "-";
			return FormatSignedMs(ms);
		}

		private static string FormatMsOrDash(double ms)
		{
			// Values at or below 0.05 ms, and NaN, show as a dash.
			if (!(ms > 0.05))
				return "-";
			return $"{ms:F1}ms";
		}

		private static string FormatOnOff(bool value)
		{
			return value ? "ON" : "OFF";
		}

		private static string DisplayStreamName(string streamName)
		{
			// Mic check runs first. bgm_test and bgm_guide are tested before the general BGM check
			// so they keep their own names.
			if (IsLocalStream(streamName) || IsMicStream(streamName))
				return "マイク";
			if (string.Equals(streamName, "bgm_test", StringComparison.OrdinalIgnoreCase))
				return "BGMテスト";
			if (string.Equals(streamName, "bgm_guide", StringComparison.OrdinalIgnoreCase))
				return "ガイド";
			if (IsBgmStream(streamName))
				return "BGM";
			if (string.Equals(streamName, "click", StringComparison.OrdinalIgnoreCase))
				return "メトロノーム";
			if (string.Equals(streamName, "sfx", StringComparison.OrdinalIgnoreCase))
				return "効果音";
			if (string.Equals(streamName, "chime", StringComparison.OrdinalIgnoreCase))
				return "チャイム";
			return streamName;
		}

		private static string FormatDelayPart(string label, double ms, bool signed)
		{
			// Signed values use FormatSignedMs as is, while unsigned values get " ms" appended.
			var value = signed ? FormatSignedMs(ms) : FormatMsValue(ms) + " ms";
			return label + " " + value;
		}

		private static string FormatMsValue(double ms)
		{
			// Invariant culture keeps the decimal point as "." whatever the system locale.
			return ms.ToString("F1", CultureInfo.InvariantCulture);
		}

		private static string MsValue(int samples, int sr)
		{
			// Converts samples to milliseconds at the given rate, so 2400 samples at 48000 Hz
			// format as "50.0".
			return FormatMsValue(samples * 1000.0 / sr);
		}
	}
}
