/*
 * Serves the MCP tools for a BGM follow playback test hook, the BGM-synced metronome and the
 * receive-buffer Auto mode, and builds the table through which tool calls are listed and
 * dispatched. Each handler reads optional fields from the JSON arguments, validates them, hands
 * them to a singleton (the follow service, the metronome, the audio settings) and returns an
 * anonymous object as the result. Tools registered as mutations are hidden from the listing and
 * refused at call time unless allowMutations is set. Calls named in the privacy notice map are
 * logged and toasted before their handler runs. Handlers that touch the Room page or the settings
 * page run through RunOnUi, which waits for the UI dispatcher or its timeout.
 */
using Microsoft.UI.Windowing;
using Microsoft.Web.WebView2.Core;
using NAudio.CoreAudioApi;
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;

namespace PribeZa.Mcp
{
	/// <summary>
	/// MCP ツールのディスパッチ
	/// </summary>
	public static partial class McpTools
	{
		// ---- BGM Follow 再生 F2-2 の受け側テスト用フック。
		// 検証（§9.1）は行わず、F2-3 の状態遷移でもない。曲切替で準備し直し、disable か R の退出でだけ止まる。
		private static object BgmFollowDebugRenderToolDefinition() => new
		{
			name = "bgm_follow_debug_render",
			description = "TEST-ONLY hook for BGM follow playback F2-2 (Doc/bgm_follow_playback_spec_2026-10.md §8・§15.7). As the receiver (X), find member R's current song by sound ID in my song folders (or use filePath, whose sound ID must match R's), decode it into native memory exactly like R's player (AudioFileReader → WDL to my output rate, R's stage-1 channel fold, 15 min max, shared between members playing the same song), compose R's 3-stage channel matrix (song → R output → send → my 2ch ring) and configure native follow playback for R's peer slot. action=enable: arm + add back (the follow BGM is added only to frames R sent voice-only, so nothing changes while R sends mix); arm: arm only (read heads and the verification tap run, nothing is added); disable: the §6.2 release — if start was sent, send stop and keep adding back while voice-only frames still arrive, until both my read heads (monitor and broadcast) have read a mix frame from R (or 3 s), then disarm (200 ms fade-out, which still adds only to voice-only frames) and release the PCM; without a start it disarms on the next tick. THIS SKIPS THE §9.1 VERIFICATION (no correlation check of R's mixed BGM against my PCM): a different decoder or a wrong position is heard as a doubled / shifted BGM once R goes voice-only. It is not the F2-3 state machine: it re-prepares on a song change and stops only on disable or when R leaves. If the automatic flow (settings.followEnabled) is following R, enable/arm takes R over for the test (the automatic row stops its requests and is dropped; it comes back after the test row is gone) and disable refuses (turn the setting off). Test rows count toward the 2-member limit together with the automatic rows that are not idle. request=true also drives the F2-1 debug requester: once add-back is configured it sends start with autoContinue (R switches me to voice-only and I add the BGM back) and disable sends stop; without it, call bgm_follow_debug_request (start, autoContinue=true) after this reports phase=rendering. waitMs waits until the phase settles (rendering / armed / failed / blocked), or for disable until the release has finished (the render row is gone). Status: get_bgm_follow_status peers[].follow.render and local.followPcm. Needs the native monitor core (ASIO / native WASAPI). At most 2 members. Requires allowMutations.",
			inputSchema = new
			{
				type = "object",
				properties = new
				{
					peer = new { type = "string", description = "Member name of the BGM player (R)." },
					action = new { type = "string", @enum = new[] { "enable", "arm", "disable" } },
					filePath = new { type = "string", description = "Use this local file (absolute path) instead of searching; its sound ID must equal R's." },
					request = new { type = "boolean", description = "Also send FollowRequest start (autoContinue) once add-back is configured, and stop on disable (default: unchanged; initially false)." },
					waitMs = new { type = "number", description = "Wait up to this long for the phase to settle, or for disable until the release has finished (default 0, max 15000)." },
				},
				required = new[] { "peer", "action" },
			},
		};

		/// <summary>
		/// F2-2 限定のテストフック。BGM 担当（R）の曲を受け側として準備し、action に応じて follow 再生を設定／解除する。
		/// 戻り値は相手名・action・注意書き・render 状態。
		/// </summary>
		private static object BgmFollowDebugRender(JsonElement args)
		{
			// R is resolved by member name in the current room, and the local member is rejected
			// because the hook receives another member's BGM.
			var peer = TryGetString(args, "peer");
			if (string.IsNullOrWhiteSpace(peer))
				throw new ArgumentException("peer is required.");
			var client = SessionManager.Instance.Client ?? throw new ArgumentException("not in a room.");
			var member = client.GetConnectionByName(peer);
			if (member == null || member.IsMe)
				throw new ArgumentException($"member '{peer}' not found.");

			// The action is trimmed and lower-cased before matching, so " Enable " is accepted. A
			// missing action becomes an empty string and reaches the throw.
			var action = (TryGetString(args, "action") ?? "").Trim().ToLowerInvariant();
			BgmFollowService.DebugRenderAction act = action switch
			{
				"enable" => BgmFollowService.DebugRenderAction.Enable,
				"arm" => BgmFollowService.DebugRenderAction.Arm,
				"disable" => BgmFollowService.DebugRenderAction.Disable,
				_ => throw new ArgumentException("action must be enable|arm|disable."),
			};

			// An empty or blank filePath counts as absent, which leaves the service to search by
			// sound ID. A given path must be fully qualified and must exist, so a relative
			// "song.mp3" is rejected even when it would resolve.
			var filePath = TryGetString(args, "filePath")?.Trim();
			if (string.IsNullOrEmpty(filePath))
				filePath = null;
			else if (!Path.IsPathFullyQualified(filePath) || !File.Exists(filePath))
				throw new ArgumentException("filePath must be an existing absolute path.");
			// request stays null when it is omitted, and null is passed on as is, so the service
			// can tell "not given" apart from false.
			var request = TryGetBool(args, "request");
			// waitMs defaults to 0, which returns at once, and is clamped to 0..15000: -5 becomes
			// 0 and 60000 becomes 15000.
			int waitMs = Math.Clamp(TryGetInt(args, "waitMs") ?? 0, 0, 15000);

			// Only enable and arm need a running native core. Disable skips the check, so a
			// release can still be asked for after the core has gone.
			var core = AsioManager.InstanceOrNull;
			if (act != BgmFollowService.DebugRenderAction.Disable && FollowCore(core) == null)
				throw new ArgumentException("the native monitor core is not running (ASIO / native WASAPI); follow playback needs it.");

			var svc = BgmFollowService.Instance;
			// The service reports failure as a returned string rather than an exception, and the
			// string is rethrown here so the tool fails like any other argument error.
			var error = svc.DebugRender(member, act, filePath, request);
			if (error != null)
				throw new ArgumentException(error);

			// The state is polled every 50 ms until waitMs runs out, so waitMs=200 checks about
			// four times.
			if (waitMs > 0)
			{
				bool release = act == BgmFollowService.DebugRenderAction.Disable;
				var sw = Stopwatch.StartNew();
				while (sw.ElapsedMilliseconds < waitMs)
				{
					var r = svc.GetRenderInfo(member);
					// A missing render row ends the wait in every mode, and for disable it means
					// the release has finished. For enable and arm, a settled phase also ends it.
					// Disable keeps waiting through every phase until the row is gone or the time
					// runs out.
					if (r == null || (!release && (r.Phase == "rendering" || r.Phase == "armed" || r.Phase == "failed" || r.Phase == "blocked")))
						break;
					Thread.Sleep(50);
				}
			}

			// 戻り値の cautions：この呼び出しで実際には聞こえる状態にならない理由の注意書き。
			var cautions = new List<string>();
			// Cautions are only built for enable and arm, and each one names a reason the follow
			// BGM would still not be heard after this call.
			if (act != BgmFollowService.DebugRenderAction.Disable)
			{
				var s = AppSetting.Instance.asioSetting;
				// Both native flags must be on. If either is off, the monitor mixes peers on the
				// C# path and never hears the native follow BGM.
				if (!s.useNativeMonitorPath || !s.useNativePeerMix)
					cautions.Add("my monitor mixes peers on the C# path (useNativeMonitorPath / useNativePeerMix off): the native follow BGM is not heard on the monitor");
				if (!member.SupportsBgmFollow)
					cautions.Add("this member has not advertised capability 0x04 (BgmFollow): no BgmState arrives, so nothing is prepared");
				// R's status row is matched by reference and only the first match is checked. If R
				// has no row yet, no follow-request caution is added.
				foreach (var row in svc.GetPeerStatuses())
					if (ReferenceEquals(row.Conn, member))
					{
						if (!BgmStateProtocol.AnswersFollowRequests(row.State))
							cautions.Add("R does not answer follow requests (BgmState followAllowed false / version 1): R keeps sending mix, so nothing is added");
						break;
					}
			}

			// The returned action is the normalized lower-case string, not the raw argument.
			return new { peer = member.UserName, action, cautions, render = DescribeFollowRender(svc, client, member) };
		}

		private static void RegisterBgmMetronomeTools(ToolTable t)
		{
			// The getter is read-only. The setter is registered as a mutation, so it is hidden and
			// refused without allowMutations.
			t.Add(GetBgmMetronomeToolDefinition(), _ => GetBgmMetronome());
			t.Add(SetBgmMetronomeToolDefinition(), args => SetBgmMetronome(args), mutation: true);
		}

		private static object GetBgmMetronomeToolDefinition() => new
		{
			name = "get_bgm_metronome",
			description = "BGM-synced metronome (Doc/bgm_metronome_design_2026-10.md, ABI 72): settings (grid bpm / startSec / beatsPerBar, volume, selfOnly, bound song), the last beat-grid analysis, and the native click status (clicks, last beat, frames skipped for unknown position / speed, blocks added to monitor / send / broadcast).",
			inputSchema = new { type = "object", properties = new { } },
		};

		private static object SetBgmMetronomeToolDefinition() => new
		{
			name = "set_bgm_metronome",
			description = "Set the BGM-synced metronome. Fields not given keep their value. songPath defaults to the current BGM file (the grid only sounds while that file is playing). analyze = true runs the beat-grid analysis on the song first and applies bpm / startSec / beatsPerBar (explicit fields given in the same call win). shiftHalfBeat / shiftBeats move startSec by half a beat / whole beats. Requires allowMutations.",
			inputSchema = new
			{
				type = "object",
				properties = new
				{
					enabled = new { type = "boolean" },
					songPath = new { type = "string" },
					analyze = new { type = "boolean" },
					bpm = new { type = "number" },
					startSec = new { type = "number" },
					beatsPerBar = new { type = "number" },
					volume = new { type = "number", description = "0..1 (applied squared, same as the standalone metronome)." },
					selfOnly = new { type = "boolean", description = "true = only my ears (and recording track 2); false = also peers and the broadcast." },
					shiftHalfBeat = new { type = "boolean" },
					shiftBeats = new { type = "number" },
				},
			},
		};

		/// <summary>
		/// メトロノーム設定と解析結果・ネイティブの刻みの状態（診断用）。
		/// </summary>
		private static object GetBgmMetronome()
		{
			var s = BgmMetronome.Current;
			var lastAnalysis = BgmMetronome.LastAnalysis;
			// Click status is filled only when a native core exists and answers
			// TryGetBgmClickStatus. Otherwise click stays null in the reply.
			var native = AsioManager.Instance.NativeCore;
			object click = null;
			if (native != null && native.TryGetBgmClickStatus(out var cs))
			{
				// The beat age converts the Stopwatch tick difference to milliseconds. For
				// example, 5,000,000 ticks at a 10 MHz frequency gives 500 ms. A zero LastBeatQpc
				// means no beat has been recorded yet and gives null.
				var lastBeatAgeMs = cs.LastBeatQpc > 0
					? (Stopwatch.GetTimestamp() - cs.LastBeatQpc) * 1000.0 / Stopwatch.Frequency : (double?)null;
				// lastBeatGridSec divides the song frame by the player's output rate and is null
				// while that rate is not yet known, which guards the division.
				click = new
				{
					enabled = cs.Enabled != 0,
					clicks = cs.Clicks,
					blocks = cs.Blocks,
					unknownFrames = cs.UnknownFrames,
					speedMissFrames = cs.SpeedMissFrames,
					clipMissBeats = cs.ClipMissBeats,
					lastBeatIndex = cs.LastBeatIndex,
					lastBeatInBar = cs.LastBeatInBar,
					lastBeatGridSec = BgmPlayer.Instance.OutputSampleRate > 0
						? cs.LastBeatSongFrame / BgmPlayer.Instance.OutputSampleRate : (double?)null,
					lastBeatAgeMs,
					monitorBlocks = cs.MonitorBlocks,
					sendBlocks = cs.SendBlocks,
					broadcastBlocks = cs.BroadcastBlocks,
				};
			}
			var bgm = BgmPlayer.Instance;
			// The follow summary returns total clicks, silent frames and one entry per follow
			// peer. Each entry is flattened below into its stage settings plus a status block,
			// which is null when the status could not be read.
			var (followClicks, followSilent, followInfo) = BgmFollowService.Instance.GetFollowClickSummary();
			var followItems = new object[followInfo.Count];
			for (int i = 0; i < followInfo.Count; i++)
			{
				var f = followInfo[i];
				// bpm is rebuilt from the frames per beat as rate × 60 / framesPerBeat. For
				// example, 48000 × 60 / 24000 gives 120. It is null when either value is zero.
				followItems[i] = new
				{
					peerIndex = f.PeerIndex,
					enabled = f.Stage.Enabled,
					bpm = f.Stage.FramesPerBeat > 0 && bgm.OutputSampleRate > 0
						? bgm.OutputSampleRate * 60.0 / f.Stage.FramesPerBeat : (double?)null,
					startSec = f.Stage.StartFrame,
					beatsPerBar = f.Stage.BeatsPerBar,
					volume = f.Stage.Gain,
					speedCount = f.Stage.SpeedCount,
					status = f.StatusOk
						? new { enabled = f.Status.Enabled != 0, monitorClicks = f.Status.MonitorClicks, broadcastClicks = f.Status.BroadcastClicks, lastBeatIndex = f.Status.LastBeatIndex }
						: null,
				};
			}
			// boundToCurrentSong reports whether the metronome settings are tied to the file the
			// player has open now, since the grid only sounds for that file.
			return new
			{
				follow = new { clicks = followClicks, silentFrames = followSilent, items = followItems },
				settings = new
				{
					enabled = s.Enabled,
					songPath = s.SongPath,
					bpm = s.Bpm,
					startSec = s.StartSec,
					beatsPerBar = s.BeatsPerBar,
					volume = s.Volume,
					selfOnly = s.SelfOnly,
					boundToCurrentSong = BgmMetronome.IsBoundTo(bgm.FilePath),
				},
				player = new
				{
					filePath = bgm.FilePath,
					playing = bgm.IsPlaying,
					outputSampleRate = bgm.OutputSampleRate,
					playbackSpeed = bgm.PlaybackSpeed,
				},
				stage = new
				{
					calls = BgmMetronome.StageCalls,
					lastOk = BgmMetronome.LastStageOk,
				},
				analysis = lastAnalysis == null ? null : new
				{
					path = BgmMetronome.LastAnalysisPath,
					hasGrid = lastAnalysis.Value.HasGrid,
					bpm = lastAnalysis.Value.Bpm,
					startSec = lastAnalysis.Value.StartSec,
					beatsPerBar = lastAnalysis.Value.BeatsPerBar,
					bpmConfidence = lastAnalysis.Value.BpmConfidence,
					downbeatConfidence = lastAnalysis.Value.DownbeatConfidence,
					meterConfidence = lastAnalysis.Value.MeterConfidence,
					tempoStable = lastAnalysis.Value.TempoStable,
					residualStdMs = lastAnalysis.Value.ResidualStdMs,
					driftMs = lastAnalysis.Value.DriftMs,
					musicStartSec = lastAnalysis.Value.MusicStartSec,
					durationSec = lastAnalysis.Value.DurationSec,
					rev = lastAnalysis.Value.Rev,
				},
				click,
			};
		}

		/// <summary>
		/// 設定の更新（指定が無い項目は現在値のまま）。analyze=true は先に曲の拍グリッド解析を行い、その結果を反映する。
		/// </summary>
		private static object SetBgmMetronome(JsonElement args)
		{
			var bgm = BgmPlayer.Instance;
			// songPath falls back to the open BGM file. If both are null, the settings below keep
			// their existing SongPath.
			var songPath = TryGetString(args, "songPath") ?? bgm.FilePath;
			object analysis = null;
			// The analysis runs with apply:true and is waited on synchronously, so this call
			// blocks for the time reported in elapsedMs. It runs before cur is read, so whatever
			// it applied becomes the base, and explicit fields then override it.
			if (TryGetBool(args, "analyze") == true)
			{
				// A path is required and must exist before any analysis starts, which turns a
				// missing song into an argument error instead of a failure inside the analyzer.
				if (string.IsNullOrEmpty(songPath) || !File.Exists(songPath))
					throw new ArgumentException("analyze: no song (give songPath or open a BGM file)");
				var sw = Stopwatch.StartNew();
				var analysisResult = BgmMetronome.AnalyzeAsync(songPath, apply: true, CancellationToken.None)
					.GetAwaiter().GetResult();
				analysis = new
				{
					hasGrid = analysisResult.HasGrid,
					bpm = analysisResult.Bpm,
					startSec = analysisResult.StartSec,
					beatsPerBar = analysisResult.BeatsPerBar,
					tempoStable = analysisResult.TempoStable,
					elapsedMs = sw.ElapsedMilliseconds,
					detail = analysisResult.Detail,
				};
			}

			// A with-expression copies the current record and replaces only the fields present in
			// args. beatsPerBar is read as an integer and volume is narrowed to float.
			BgmMetronome.Settings cur = BgmMetronome.Current;
			var settings = cur with {
				SongPath = songPath ?? cur.SongPath,
				Enabled = TryGetBool(args, "enabled") ?? cur.Enabled,
				Bpm = TryGetDouble(args, "bpm") ?? cur.Bpm,
				StartSec = TryGetDouble(args, "startSec") ?? cur.StartSec,
				BeatsPerBar = TryGetInt(args, "beatsPerBar") ?? cur.BeatsPerBar,
				Volume = (float)(TryGetDouble(args, "volume") ?? cur.Volume),
				SelfOnly = TryGetBool(args, "selfOnly") ?? cur.SelfOnly,
			};
			// The shifts use a beat period taken from bpm clamped to 30..300, so a bpm of 0 cannot
			// divide by zero. At 120 bpm the period is 0.5 s, so shiftHalfBeat adds 0.25 s and
			// shiftBeats=-2 subtracts 1 s. Both shifts can apply in one call, half beat first. The
			// stored Bpm itself is not clamped.
			double period = 60.0 / Math.Clamp(settings.Bpm, 30, 300);
			if (TryGetBool(args, "shiftHalfBeat") == true)
				settings = settings with { StartSec = settings.StartSec + period / 2 };
			if (TryGetDouble(args, "shiftBeats") is double shift)
				settings = settings with { StartSec = settings.StartSec + shift * period };

			// The state returned by Set is reported together with the analysis, which is null when
			// analyze was not requested.
			var state = BgmMetronome.Set(settings);
			return new { state, analysis };
		}

		private static void RegisterBufferAutoTools(ToolTable t)
		{
			// The getter is read-only. The setter and the notice test are mutations and need
			// allowMutations.
			t.Add(new
			{
				name = "get_buffer_auto",
				description = "Receive buffer 'Auto' (per-peer: trims the jitter buffer down to what PLC can still rescue, raises it only for peers whose arrival stalls are too long; Doc/buffer_auto_mode_study_2026-11.md). Returns the setting (preset, +N ms, thresholds, whether shrinking is held because BGM is playing) and, per peer heard through the native core, the effective target / floor / ceiling in ms, the last 3-second period's materials (PLC time share, time share carrying late audio, unrepaired gap, underruns per second), the last decision and its reason, and cumulative shares since the peer's slot was filled. The materials are measured for every preset, so this also shows what Auto would see before switching.",
				inputSchema = new { type = "object", properties = new { } },
			}, _ => GetBufferAuto());

			t.Add(new
			{
				name = "set_buffer_auto",
				description = "Switch the receive buffer preset to Auto (enabled=true) or back to preset C (enabled=false), and/or set the '+N ms' knob (extraMs 0..10: raises the per-peer floor by N ms and tightens the rescue thresholds by N steps). Same writes as the settings page buttons (applies to running peers and saves). Requires allowMutations.",
				inputSchema = new
				{
					type = "object",
					properties = new
					{
						enabled = new { type = "boolean", description = "true = preset Auto, false = preset C. Omit to keep the current preset." },
						extraMs = new { type = "integer", description = "'+N ms', 0..10. Omit to keep the current value." },
					},
				},
			}, args => SetBufferAuto(args), mutation: true);

			t.Add(new
			{
				name = "test_buffer_auto_notice",
				description = "Try the room notice that offers the receive buffer 'Auto' to people on preset A / B / unselected (Doc/buffer_auto_mode_study_2026-11.md §7.3) without waiting: skipWait=true treats the peers as present for 10 minutes, estimateMs replaces the buffer_estimate worst need (0 removes it), clearSnooze=true clears 'keep as is' (30 days), 'never show' and this entry's close / switch marks, run=true evaluates now. action = apply ('オートにする') / keep ('今のまま') / never ('今後表示しない') / undo ('元に戻す') presses the button. Overrides last for this room entry only; the production conditions are unchanged (BGM, broadcast and recording still block it). Returns the notice state and the reason it is (not) shown. Requires the Room page and allowMutations.",
				inputSchema = new
				{
					type = "object",
					properties = new
					{
						skipWait = new { type = "boolean" },
						estimateMs = new { type = "number" },
						clearSnooze = new { type = "boolean" },
						run = new { type = "boolean", description = "Evaluate now instead of waiting for the next 1-second tick. Default true." },
						action = new { type = "string", @enum = new[] { "apply", "keep", "never", "undo" } },
					},
				},
			}, args => TestBufferAutoNotice(args), mutation: true);
		}

		/// <summary>
		/// 受信バッファAutoの候補通知を試す（LSSS_Room の <c>SetBufferAutoNoticeTestOverrides</c>・
		/// <c>RunBufferAutoNoticeNow</c>・<c>ApplyBufferAutoFromNotice</c>・<c>KeepBufferFromNotice</c>・
		/// <c>NeverBufferAutoNotice</c>・<c>UndoBufferAutoFromNotice</c>）。上書きはそのルーム入室中だけで、
		/// 本番条件は変えない。
		/// </summary>
		private static object TestBufferAutoNotice(JsonElement args)
		{
			var skipWait = TryGetBool(args, "skipWait");
			var estimateMs = TryGetDouble(args, "estimateMs");
			// NaN and infinity are rejected along with values outside 0..200. An omitted
			// estimateMs stays null and is passed on as is.
			if (estimateMs != null && (!double.IsFinite(estimateMs.Value) || estimateMs < 0 || estimateMs > 200))
				throw new ArgumentException("estimateMs must be in [0, 200].");
			bool clearSnooze = TryGetBool(args, "clearSnooze") == true;
			// run defaults to true when it is omitted. clearSnooze counts only when it is
			// explicitly true.
			bool run = TryGetBool(args, "run") ?? true;
			string? action = TryGetString(args, "action");

			// Everything below reads the current page and calls page methods, so it runs on the UI
			// dispatcher, and the call waits for its result.
			return RunOnUi(() =>
			{
				if (App.MainWindow?.CurrentPage is not LSSS_Room room)
					throw new ArgumentException("test_buffer_auto_notice requires the Room page (join a room first).");
				// Clearing sets the snooze time to DateTime.MinValue, which is always in the past,
				// drops "never show", saves, and clears this entry's marks. All of this happens
				// before the overrides and the evaluation, so both see the cleared state.
				if (clearSnooze)
				{
					var s = AppSetting.Instance.sessionSetting;
					s.bufferAutoNoticeSnoozeUntilUtc = DateTime.MinValue;
					s.bufferAutoNoticeNever = false;
					AppSetting.Instance.Save();
					room.ClearBufferAutoNoticeEntryMarks();
				}
				room.SetBufferAutoNoticeTestOverrides(skipWait, estimateMs);
				// An unknown action is only rejected here, after clearSnooze and the overrides
				// have already taken effect.
				if (action != null)
				{
					switch (action)
					{
						case "apply": room.ApplyBufferAutoFromNotice(); break;
						case "keep": room.KeepBufferFromNotice(); break;
						case "never": room.NeverBufferAutoNotice(); break;
						case "undo": room.UndoBufferAutoFromNotice(); break;
						default: throw new ArgumentException("action must be apply / keep / never / undo.");
					}
				}
				// An evaluation runs only when no button was pressed, so a press is not followed
				// by a fresh evaluation in the same call.
				if (run && action == null) room.RunBufferAutoNoticeNow();
				// The reply is the page's own capture of the notice state and the reason it is or
				// is not shown.
				return room.CaptureBufferAutoNoticeUi();
			});
		}


		private static object GetBufferAuto()
		{
			var settings = AppSetting.Instance;
			var s = settings.sessionSetting;
			// The stored +N ms value is clamped before use, and the global thresholds are derived
			// from that clamped value, so the reply shows what the policy would apply.
			int extra = BufferAutoPolicy.ClampExtraMs(s.bufferAutoExtraMs);
			var (underrunOk, holdGrow, plcGrow) = BufferAutoPolicy.Thresholds(extra);

			var core = AsioManager.InstanceOrNull;
			var client = SessionManager.Instance.Client;
			AudioEngine.Instance.GetTelemetryRoutes(out var sendRoute, out _, out _, out _);
			// Native is counted as active only when the core exists and the send route is native.
			// This flag feeds the status text below.
			bool nativeActive = core?.NativeCore != null && sendRoute == AudioRoute.Native;

			var peers = new List<object>();
			var views = new List<BufferAutoPolicy.PeerView>();
			// Peers are listed only when they have a native slot index and the core returns Auto
			// status for that slot. Peers without one are left out.
			if (core != null && client != null)
				foreach (var key in client.GetNativePeerKeys())
					if (client.TryGetNativePeerIndex(key, out int idx) && core.TryGetNativePeerAuto(idx, out var st))
					{
						// Cumulative figures divide by total played frames. For example, 2400 PLC
						// frames out of 480000 played gives 0.5%. With no played frames, the
						// shares and totalSec fall back to 0.
						double totalSec = st.SampleRate > 0 ? (double)st.TotalPlayedFrames / st.SampleRate : 0.0;
						double Pct(long frames) => st.TotalPlayedFrames > 0
							? Math.Round(frames * 100.0 / st.TotalPlayedFrames, 3) : 0.0;
						// Only active peers feed the status summary. Inactive peers are still
						// listed in peers.
						if (st.Active)
							views.Add(BufferAutoPolicy.ToView(key, in st));
						// effectiveFloorMs is the larger of the effective target and the floor.
						// Period shares are fractions scaled to percent here, while cumulative
						// shares come from Pct.
						peers.Add(new
						{
							key,
							index = idx,
							mode = st.Mode ? "auto" : "legacy",
							active = st.Active,
							extraMs = st.ExtraMs,
							holdShrink = st.HoldShrink,
							settled = st.Settled,
							effectiveTargetMs = Math.Round(st.FramesToMs(st.EffectiveTargetFrames), 2),
							floorMs = Math.Round(st.FramesToMs(st.FloorFrames), 2),
							ceilingMs = Math.Round(st.FramesToMs(st.CeilingFrames), 2),
							keepMs = Math.Round(st.FramesToMs(st.KeepFrames), 2),
							effectiveFloorMs = Math.Round(st.FramesToMs(Math.Max(st.EffectiveTargetFrames, st.FloorFrames)), 2),
							packetMs = Math.Round(st.FramesToMs(st.PacketFrames), 2),
							reason = BufferAutoPolicy.ReasonId(st.Reason),
							reasonText = BufferAutoPolicy.ReasonText(st.Reason),
							periodsJudged = st.PeriodsJudged,
							period = new
							{
								plcShare = Math.Round(st.PeriodPlcShare * 100.0, 3),
								holdShare = Math.Round(st.PeriodHoldShare * 100.0, 3),
								unrepairedMs = Math.Round(st.FramesToMs(st.PeriodUnrepairedFrames), 2),
								underrunPerSec = Math.Round(st.PeriodUnderrunPerSec, 2),
							},
							thresholds = new
							{
								underrunOk = st.AllowedUnderrunPerSec,
								holdShareGrow = Math.Round(st.HoldShareGrow * 100.0, 1),
								plcShareGrow = Math.Round(st.PlcShareGrow * 100.0, 2),
							},
							cumulative = new
							{
								totalSec = Math.Round(totalSec, 1),
								plcShare = Pct(st.TotalPlcFrames),
								holdShare = Pct(st.TotalHoldFrames),
								unrepairedMs = Math.Round(st.FramesToMs(st.TotalUnrepairedFrames), 1),
								underrunPerSec = totalSec > 0.0 ? Math.Round(st.TotalUnderrunEvents / totalSec, 3) : 0.0,
							},
						});
					}

			// targetMs converts the stored jitter buffer size from samples. The status text is
			// built only while Auto is the selected preset.
			return new
			{
				preset = AppSetting.ResolveBufferPresetName(s, settings.asioSetting.sampleRate),
				enabled = s.IsBufferAuto,
				extraMs = extra,
				targetMs = SamplesToMs(s.jitterBufferSize),
				thresholds = new { underrunOk, holdShareGrow = holdGrow * 100.0, plcShareGrow = plcGrow * 100.0 },
				bgmHoldsShrink = ChannelStripSettings.BufferAutoHoldShrink,
				underrunRepair = s.underrunRepair,
				nativeActive,
				status = s.IsBufferAuto ? BufferAutoPolicy.DescribeStatus(views, nativeActive, s.underrunRepair) : null,
				extraNote = BufferAutoPolicy.DescribeExtra(extra),
				peers,
			};
		}

		private static object SetBufferAuto(JsonElement args)
		{
			var enabled = TryGetBool(args, "enabled");
			var extraMs = TryGetInt(args, "extraMs");
			// extraMs must be 0..10 when it is given, and at least one of the two fields must be
			// present, so an empty call changes nothing and fails.
			if (extraMs is int v && (v < 0 || v > 10))
				throw new ArgumentException("extraMs must be in [0, 10].");
			if (enabled == null && extraMs == null)
				throw new ArgumentException("enabled or extraMs is required.");

			// extraMs is written first, so applying the preset and the mixer settings already sees
			// the new value. When only extraMs changes, the new mode is pushed to the native peers
			// without reapplying the preset. The settings are then saved, and the settings page
			// reloads its controls if it is open.
			RunOnUi(() =>
			{
				var settings = AppSetting.Instance;
				var newState = settings.sessionSetting;
				if (extraMs != null) newState.bufferAutoExtraMs = extraMs.Value;
				if (enabled != null)
				{
					AppSetting.ApplyAudioPreset(newState,
						enabled.Value ? AppSetting.AudioPreset.Auto : AppSetting.AudioPreset.C,
						settings.asioSetting.sampleRate);
					SessionManager.Instance.ApplyAudioMixerSettings(settings);
				}
				else
					ChannelStripSettings.PushNativePeerAutoMode();
				settings.Save();
				LSSS_Setting.Instance?.ReloadBufferControlsFromSettings();
				return (object?)null;
			});
			// RunOnUi has returned by this point, so the reply reflects the settings just written.
			return GetBufferAuto();
		}

		private static ToolTable BuildToolTable()
		{
			// Each Register call adds one group's definitions and handlers, with mutation flags,
			// to the same table.
			var t = new ToolTable();
			RegisterRoomTools(t);
			RegisterRoomNoticeTools(t);
			RegisterStreamTools(t);
			RegisterDiagnosticsTools(t);
			RegisterLinkOutageTools(t);
			RegisterAudioSettingTools(t);
			RegisterMicAutoSetupTools(t);
			RegisterAppAudioTools(t);
			RegisterPluginInsertTools(t);
			RegisterPeerBufferTools(t);
			RegisterBufferAutoTools(t);
			RegisterBgmTools(t);
			RegisterBgmMetronomeTools(t);
			RegisterOutputRouteTools(t);
			RegisterBgmFollowTools(t);
			RegisterPlaylistArchiveTools(t);
			RegisterSongTransferTools(t);
			RegisterRecordingTools(t);
			RegisterUiTools(t);
			RegisterWindowTools(t);
			// The world tools (RegisterWorldAbsenceTools, RegisterWorldMvCueTools, RegisterWorldVrmTools,
			// RegisterWorldVrmMotionTools) are out of the build with McpTools.World.cs and McpTools.WorldMotion.cs.
			RegisterRtmpTools(t);
			RegisterObsTools(t);
			RegisterTestHookTools(t);
			RegisterStressTools(t);
			RegisterAudioSwitchTestTools(t);
			RegisterWindowLeakProbeTools(t);
			RegisterNetFlowProbeTools(t);
			return t;
		}

		public static object[] ToolDefinitions()
		{
			var table = tools.Value;
			// With allowMutations off, mutation tools are left out of the listing, and the listing
			// has room for all definitions.
			bool allow = AppSetting.Instance.mcpSetting.allowMutations;
			var list = new List<object>(table.Definitions.Count);
			foreach (var (name, def) in table.Definitions)
				if (allow || !table.Mutations.Contains(name)) // allowMutations=false で操作系ツールは一覧から除外
					list.Add(def);
			return list.ToArray();
		}

		public static object Call(string name, JsonElement args)
		{
			var table = tools.Value;
			// The mutation check comes first, so a refused call is neither logged nor toasted. The
			// privacy notice is raised before the handler lookup and before the handler runs, so
			// it is recorded even if the handler then throws.
			if (table.Mutations.Contains(name) && !AppSetting.Instance.mcpSetting.allowMutations)
				throw new ArgumentException($"Tool '{name}' is disabled. Enable 'allowMutations' in MCP settings.");
			NoticePrivacyMutation(name, args);
			if (!table.Handlers.TryGetValue(name, out var handler))
				throw new ArgumentException($"Unknown tool: {name}");
			return handler(args);
		}

		/// <summary>
		/// 状態を変えるツール実行を参加者へ知らせる（ローカル記録＋トースト）
		/// </summary>
		private static void NoticePrivacyMutation(string name, JsonElement args)
		{
			// Only names in PrivacyNoticeTools are reported. The log line carries the raw
			// arguments, or an empty string when args is Undefined.
			if (!PrivacyNoticeTools.TryGetValue(name, out var what))
				return;
			AppLog.Warn("MCP", $"外部ツールが {name} を実行: {what} ({(args.ValueKind == JsonValueKind.Undefined ? "" : args.GetRawText())})");
			// Test instances still write the log line but show no toast.
			if (StartupOptions.IsTestInstance)
				return; // テストインスタンスではトーストを出さない
			// Any toast failure is swallowed, so the tool call goes on regardless.
			try
			{
				Toast.Show("外部ツール (MCP) が" + what, ToastLevel.Warning, null, 6000);
			}
			catch
			{
				// 通知は補助。失敗しても実行を止めない
			}
		}

		/// <summary>
		/// STAの UI スレッド向け実行（UIオブジェクトを触るツールはここで処理する）
		/// </summary>
		private static T RunOnUi<T>(Func<T> fn, int timeoutMs = 5000)
		{
			// The call throws when no UI dispatcher exists. Otherwise UiInvoke receives an enqueue
			// function, whether this thread already has dispatcher access, the work, and the
			// timeout, which defaults to 5000 ms.
			var queue = App.MainDispatcherQueue ?? throw new InvalidOperationException("UI dispatcher not available.");
			return UiInvoke.Run(action => queue.TryEnqueue(() => action()), queue.HasThreadAccess, fn, timeoutMs);
		}

	}
}
