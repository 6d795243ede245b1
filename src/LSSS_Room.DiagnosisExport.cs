/*
 * Assembles the Markdown diagnosis report that the room window exports, plus the plain-text
 * summaries used for copying. BuildRemoteDiagnosticsMarkdownReport appends fixed sections in a set
 * order: header, findings, drag-and-drop, performance, settings-window and invite logs, recent
 * logs, optional crash logs, one diagnosis block, settings and raw JSON. It then passes the whole
 * text through DiagnosticsPrivacy.Sanitize. The raw JSON section is built from trimmed copies of
 * the cached results, with history samples emptied and event-history arrays pruned.
 * FitUploadPayload separately cuts a finished report to the upload character and UTF-8 byte
 * limits.
 */
using PribeZa.Mcp;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PribeZa;

public sealed partial class LSSS_Room {
	/// <summary>
	/// Writes the elevation state, DPI awareness, window scale and every recorded drag-and-drop
	/// event. Each event's Unix-millisecond timestamp is converted to local time with milliseconds.
	/// </summary>
	private static void AppendDragDropDiagnosticsMarkdown(StringBuilder sb) {
		sb.AppendLine();
		sb.AppendLine("## ドラッグ＆ドロップ診断");
		sb.AppendLine();
		sb.AppendLine(
			$"- Elevated: {ElevationInfo.IsElevated}, integrity={ElevationInfo.IntegrityLevel}, " +
			$"blocksExplorer={ElevationInfo.BlocksDragDropFromExplorer}");
		sb.AppendLine(
			$"- DPI: awareness={WindowDpi.ProcessAwareness}, 表示スケール={ThisWindowScalePercent()}%");
		IReadOnlyList<DragDropDiagnosticEntry> entries = DragDropDiagnostics.Snapshot();
		// An empty snapshot gets a single explanatory line instead of an event count.
		if (entries.Count == 0) {
			sb.AppendLine("- 記録なし（起動ログも無いため、診断機能初期化前の版または初期化失敗）");
		} else {
			sb.AppendLine($"- Events: {entries.Count}（最大128件、ファイル名・パスは記録しません）");
			foreach (DragDropDiagnosticEntry entry in entries) {
				DateTimeOffset local = DateTimeOffset.FromUnixTimeMilliseconds(entry.TimestampMs).ToLocalTime();
				sb.AppendLine($"- {local:yyyy-MM-dd HH:mm:ss.fff} {entry.Message}");
			}
		}
	}

	// 本ウィンドウの DPI スケール (pixels/dp × 100)。取得失敗時は 0。
	private static int ThisWindowScalePercent() {
		try {
			// A missing main window has no handle to query, so it reports 0, the same value used
			// for any failure.
			if (App.MainWindow == null) {
				return 0;
			}
			nint hwnd = WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow);
			// A scale factor of 1.5 becomes 150, and 1.25 becomes 125.
			return (int)Math.Round(WindowDpi.ScaleFor(hwnd) * 100);
		} catch (Exception) {
			return 0;
		}
	}

	// 直近 24h の最新クラッシュレポート (無ければ「記録なし」)。
	private static void AppendRecentCrashLogsMarkdown(StringBuilder sb) {
		sb.AppendLine();
		sb.AppendLine("## 直近24時間のクラッシュログ");
		sb.AppendLine();
		// Only a report from the last 24 hours is fetched; null, empty or whitespace-only text
		// counts as no record.
		string? report = CrashReport.TryGetRecentReport(TimeSpan.FromHours(24));
		if (string.IsNullOrWhiteSpace(report)) {
			sb.AppendLine("- 記録なし");
			return;
		}
		// クラッシュレポート本文はスタックトレース等の改行を含むのでコードフェンスで囲む。
		// 行頭の "#" を見出し扱いさせない効果もある。
		sb.AppendLine("````text");
		sb.AppendLine(report);
		sb.AppendLine("````");
	}

	// サイズ上限に収まる報告はそのまま返し、超えた分は注記付きで切る。
	internal static string FitUploadPayload(string report) {
		// The byte count is taken once here and reused both for the early return and for the size
		// note in the suffix.
		int utf8Bytes = Encoding.UTF8.GetByteCount(report);
		// A report passes unchanged only when both the character limit and the UTF-8 byte limit
		// hold.
		if (report.Length <= UploadMaxChars && utf8Bytes <= UploadMaxUtf8Bytes) {
			return report;
		}
		string suffix = $"\n\n---\n（サイズ上限のためここで切り詰めました: 元 {report.Length:N0} 文字 /" +
						$" {utf8Bytes:N0} バイト）\n";
		// The suffix has to fit under both limits together with the kept text, so its byte size is
		// reserved for every check below.
		int suffixBytes = Encoding.UTF8.GetByteCount(suffix);
		// 末尾が孤立 surrogate (サロゲートペア絵文字の途中) になって UTF-8 化で
		// 化けないよう、高位サロゲートの直前で切る。
		int end = Math.Min(report.Length, UploadMaxChars - suffix.Length);
		// This coarse pass shrinks the cut by a fraction of its current length, at least one
		// character per step. If end is 10000, each step removes a fiftieth, 200
		// characters, so long reports do not need to recount bytes for every single character. It
		// stops at 0 if even the suffix alone does not fit.
		while (end > 0 &&
			   Encoding.UTF8.GetByteCount(
				   report.AsSpan(0, end)) + suffixBytes > UploadMaxUtf8Bytes) {
			end -= Math.Max(1, end / 50);
		}
		// The fine pass grows the cut one character at a time while the text plus suffix still
		// fits both limits. For example, if the coarse pass stopped at 9800 but 9850 characters
		// would fit, this adds those 50 back.
		while (end < report.Length &&
			   Encoding.UTF8.GetByteCount(report.AsSpan(0, end + 1)) + suffixBytes <= UploadMaxUtf8Bytes &&
			   end + 1 + suffix.Length <= UploadMaxChars) {
			end++;
		}
		// If the last kept character is a high surrogate, its low half was cut off, so the high
		// half is dropped too.
		if (end > 0 && end < report.Length && char.IsHighSurrogate(report[end - 1])) {
			end--;
		}
		// Math.Max(0, end) keeps Substring in range when the suffix alone exceeds the character
		// limit and end became negative.
		return report.Substring(0, Math.Max(0, end)) + suffix;
	}

	/// <summary>
	/// Serializes with the object type, so the anonymous wrapper's runtime properties are written.
	/// It then prunes the node tree before producing the final string.
	/// </summary>
	private static string SerializeRawJsonWithoutEventHistories(object raw) {
		JsonNode? node = JsonSerializer.SerializeToNode<object>(raw, RawJsonOptions);
		// A value that serializes to JSON null yields an empty string, so the fenced block stays
		// empty.
		if (node == null) {
			return "";
		}
		PruneEventHistories(node);
		return node.ToJsonString(RawJsonOptions);
	}

	/// <summary>
	/// Walks the whole JSON tree recursively, descending into every object property and array item.
	/// </summary>
	private static void PruneEventHistories(JsonNode node) {
		if (node is JsonObject obj) {
			// Only non-empty arrays under the listed keys are replaced with empty arrays. A
			// missing key or a non-array value is left as it is.
			foreach (string key in RawJsonEventHistoryKeys) {
				if (obj[key] is JsonArray history && history.Count > 0) {
					obj[key] = new JsonArray();
				}
			}
			// Replacement happens in the loop above, before this enumeration, because changing a
			// JsonObject while enumerating it is not allowed.
			foreach (KeyValuePair<string, JsonNode?> pair in obj) {
				if (pair.Value != null) {
					PruneEventHistories(pair.Value);
				}
			}
		} else if (node is JsonArray items) {
			foreach (JsonNode? item in items) {
				if (item != null) {
					PruneEventHistories(item);
				}
			}
		}
	}

	/// <summary>
	/// Builds a new result that keeps the summary fields but has an empty Samples list. The history
	/// object held by the caller keeps its samples.
	/// </summary>
	private static DiagnosticsHistoryResult? TrimHistorySamples(DiagnosticsHistoryResult? history) {
		if (history == null) {
			return null;
		}
		return new DiagnosticsHistoryResult {
			SchemaVersion = history.SchemaVersion,
			CapturedAt = history.CapturedAt,
			CapturedAtUnixMs = history.CapturedAtUnixMs,
			WindowSec = history.WindowSec,
			TargetMember = history.TargetMember,
			Summary = history.Summary,
			Samples = new List<DiagnosticsHistorySample>(),
		};
	}

	/// <summary>
	/// Copies the local result with only its history trimmed, so lastLocalDiagnosisResult itself is
	/// not changed by the raw-JSON export.
	/// </summary>
	private static LocalDiagnosisResult? TrimForRawJson(LocalDiagnosisResult? diagnosis) {
		if (diagnosis == null) {
			return null;
		}
		return new LocalDiagnosisResult {
			SchemaVersion = diagnosis.SchemaVersion,
			CapturedAt = diagnosis.CapturedAt,
			CapturedAtUnixMs = diagnosis.CapturedAtUnixMs,
			Status = diagnosis.Status,
			Summary = diagnosis.Summary,
			Findings = diagnosis.Findings,
			ReceiveWarnObservations = diagnosis.ReceiveWarnObservations,
			Snapshot = diagnosis.Snapshot,
			History = TrimHistorySamples(diagnosis.History),
			VstTest = diagnosis.VstTest,
		};
	}

	/// <summary>
	/// Trims both the local history and, through the RemoteDiagnosticsResult overload, the history
	/// carried in the remote result.
	/// </summary>
	private static LinkDiagnosisResult? TrimForRawJson(LinkDiagnosisResult? diagnosis) {
		if (diagnosis == null) {
			return null;
		}
		return new LinkDiagnosisResult {
			SchemaVersion = diagnosis.SchemaVersion,
			CapturedAt = diagnosis.CapturedAt,
			CapturedAtUnixMs = diagnosis.CapturedAtUnixMs,
			TargetMember = diagnosis.TargetMember,
			Status = diagnosis.Status,
			Summary = diagnosis.Summary,
			LocalPeer = diagnosis.LocalPeer,
			RemotePeer = diagnosis.RemotePeer,
			Findings = diagnosis.Findings,
			LocalSnapshot = diagnosis.LocalSnapshot,
			RemoteResult = TrimForRawJson(diagnosis.RemoteResult),
			LocalHistory = TrimHistorySamples(diagnosis.LocalHistory),
		};
	}

	/// <summary>
	/// Null in gives null out, like the other trim helpers, so absent parts serialize as JSON null.
	/// </summary>
	private static RemoteDiagnosticsResult? TrimForRawJson(RemoteDiagnosticsResult? result) {
		if (result == null) {
			return null;
		}
		return new RemoteDiagnosticsResult {
			RequestId = result.RequestId,
			Requester = result.Requester,
			Target = result.Target,
			Received = result.Received,
			TimedOut = result.TimedOut,
			AttemptCount = result.AttemptCount,
			Error = result.Error,
			Snapshot = result.Snapshot,
			History = TrimHistorySamples(result.History),
		};
	}

	/// <summary>
	/// Settings are serialized with IncludeFields so public fields are written as well as
	/// properties. playListSetting and uiSetting are then removed by name before the JSON is
	/// re-written indented.
	/// </summary>
	internal static void AppendAppSettingMarkdown(StringBuilder sb) {
		sb.AppendLine();
		sb.AppendLine("## 設定 (AppSetting)");
		sb.AppendLine();
		sb.AppendLine("プレイリスト (playListSetting) とウィンドウ位置 (uiSetting) は除外。");
		sb.AppendLine();
		sb.AppendLine("```json");
		// On failure the error message is written inside the code fence. The closing fence after
		// the try is still always written, so the Markdown stays balanced.
		try {
			AppSetting setting = AppSetting.Instance;
			JsonSerializerOptions options = new() {
				IncludeFields = true
			};
			JsonObject? settings = JsonSerializer.SerializeToNode(setting, options)?.AsObject();
			if (settings != null) {
				settings.Remove("playListSetting");
				settings.Remove("uiSetting");
				sb.AppendLine(settings.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
			}
		} catch (Exception ex) {
			sb.AppendLine($"(設定のシリアライズに失敗: {ex.Message})");
		}
		sb.AppendLine("```");
	}

	/// <summary>
	/// Adds a line only for each side whose snapshot has runtime data. TrimEnd removes the final
	/// newline, so with neither side the result is empty.
	/// </summary>
	private static string FormatDiagnosisVersionSummary(LinkDiagnosisResult diagnosis) {
		StringBuilder sb = new();
		if (diagnosis.LocalSnapshot?.Runtime != null) {
			sb.AppendLine($"こちら: {FormatVersionShort(diagnosis.LocalSnapshot.Runtime)}");
		}
		if (diagnosis.RemoteResult?.Snapshot?.Runtime != null) {
			sb.AppendLine($"相手側: {FormatVersionShort(diagnosis.RemoteResult.Snapshot.Runtime)}");
		}
		return sb.ToString().TrimEnd();
	}

	/// <summary>
	/// Plain-text form of the VST test for copying; AppendVstTestMarkdown writes the same counters
	/// as Markdown. A null test gives an empty string.
	/// </summary>
	private static string FormatVstTestSummary(VstDiagnosticsTestResult? test) {
		if (test is null) {
			return "";
		}
		StringBuilder sb = new();
		sb.AppendLine($"duration={test.DurationSec:F0}s, networkDropΔ send={test.SendDropDelta}, recv={test.RecvDropDelta}, unknown={test.RecvUnknownPeerDropDelta}, server={test.RecvServerBinaryDropDelta}");
		if (test.Sessions.Count == 0) {
			sb.AppendLine("VST session: なし");
		} else {
			foreach (VstDiagnosticsSessionTest session in test.Sessions) {
				sb.AppendLine($"Track={session.TrackName}{(session.IsPrimaryAudioSession ? " (primary)" : "")}, Session={session.SessionId}, connected={session.IsConnected}, peak={session.InputPeak:F4}, lastRead={session.LastReadFrames}, " +
					$"VST→App readΔ={session.TotalReadFramesDelta}, writeΔ={session.VstToAppWriteFrameDelta}, ringReadΔ={session.VstToAppReadFrameDelta}, xrunΔ={session.VstToAppXrunDelta}, " +
					$"App→VST returnΔ={session.TotalReturnFramesDelta}, writeΔ={session.AppToVstWriteFrameDelta}, ringReadΔ={session.AppToVstReadFrameDelta}, xrunΔ={session.AppToVstXrunDelta}, sentPacketsΔ={session.TotalSentPacketsDelta}");
			}
		}
		// Each member contributes two quality lines, one per direction, using the Tx and Rx
		// values.
		if (test.MemberQualities.Count == 0) {
			sb.AppendLine("通信品質: 対象メンバーなし");
		} else {
			foreach (VstDiagnosticsMemberQuality quality in test.MemberQualities) {
				AppendQualityLine(sb, $"10秒品質 {quality.Name} こちら→相手", quality.Tx);
				AppendQualityLine(sb, $"10秒品質 {quality.Name} 相手→こちら", quality.Rx);
			}
		}
		return sb.ToString().TrimEnd();
	}

	/// <summary>
	/// A side is included only when its input mode is "VST" in any letter case or its bridge
	/// reports at least one session.
	/// </summary>
	private static string FormatDiagnosisVstSummary(LinkDiagnosisResult diagnosis) {
		StringBuilder sb = new();
		if (diagnosis.LocalSnapshot != null &&
			(diagnosis.LocalSnapshot.Audio.InputMode.Equals("VST", StringComparison.OrdinalIgnoreCase) ||
			 diagnosis.LocalSnapshot.VstBridge.SessionCount > 0)) {
			AppendLineIfNotEmpty(sb, "こちら側: " + FormatVstBridgeDetails(diagnosis.LocalSnapshot.VstBridge));
		}
		if (diagnosis.RemoteResult?.Snapshot is DiagnosticsSnapshot remoteSnapshot &&
			(remoteSnapshot.Audio.InputMode.Equals("VST", StringComparison.OrdinalIgnoreCase) ||
			 remoteSnapshot.VstBridge.SessionCount > 0)) {
			AppendLineIfNotEmpty(sb, "相手側: " + FormatVstBridgeDetails(remoteSnapshot.VstBridge));
		}
		return sb.ToString().TrimEnd();
	}

	/// <summary>
	/// Joins the displayed title, summary and details with each finding. AppendLineIfNotEmpty skips
	/// empty parts, and TrimEnd drops the trailing newline.
	/// </summary>
	private string BuildRemoteDiagnosticsSummaryCopyText() {
		StringBuilder sb = new();
		AppendLineIfNotEmpty(sb, RemoteDiagnosticsTitleText.Text);
		AppendLineIfNotEmpty(sb, RemoteDiagnosticsSummaryText.Text);
		AppendLineIfNotEmpty(sb, RemoteDiagnosticsDetailsText.Text);
		foreach (RemoteDiagnosisFindingViewModel finding in RemoteDiagnosisFindings) {
			// A blank line separates each finding from the text before it, but none is added while
			// the builder is still empty.
			if (sb.Length > 0) {
				sb.AppendLine();
			}
			AppendLineIfNotEmpty(sb, $"[{finding.Severity}] {finding.Title}");
			AppendLineIfNotEmpty(sb, finding.Detail);
			AppendLineIfNotEmpty(sb, finding.SuggestedAction);
		}
		return sb.ToString().TrimEnd();
	}

	/// <summary>
	/// Each section below is appended in a fixed order, and the crash-log section appears only when
	/// includeRecentCrashLogs is true.
	/// </summary>
	private string BuildRemoteDiagnosticsMarkdownReport(bool includeRecentCrashLogs = false) {
		StringBuilder sb = new();
		sb.AppendLine("# SyncueSong 診断レポート");
		sb.AppendLine();
		sb.AppendLine($"- 生成日時: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
		sb.AppendLine($"- SyncueSong: {LSSS_Login.GetAppVersion()}");
		// The service build summary may span several lines; each becomes its own bullet.
		foreach (string line in FormatServiceBuildSummary("").Split('\n')) {
			sb.AppendLine($"- {line}");
		}
		AppendMarkdownLine(sb, "種別", lastRemoteDiagnosticsMode);
		AppendMarkdownLine(sb, "タイトル", RemoteDiagnosticsTitleText.Text);
		AppendMarkdownLine(sb, "サマリ", RemoteDiagnosticsSummaryText.Text);
		AppendMarkdownLine(sb, "詳細", RemoteDiagnosticsDetailsText.Text);
		sb.AppendLine();

		sb.AppendLine("## 表示中の診断結果");
		AppendFindingsMarkdown(sb);

		AppendDragDropDiagnosticsMarkdown(sb);
		PerformanceHistory.AppendMarkdown(sb);

		sb.AppendLine("## 設定ウィンドウの起動記録（ローカル・過去の起動分を含む）");
		sb.AppendLine();
		string? settingsLog = SettingsWindowDiagnostics.ReadRecent();
		if (string.IsNullOrEmpty(settingsLog)) {
			sb.AppendLine("- 記録なし");
		} else {
			// Each log line is indented four spaces so Markdown shows the log as an indented code
			// block instead of parsing it.
			foreach (string logLine in settingsLog.ReplaceLineEndings("\n").Split('\n')) {
				sb.AppendLine("    " + logLine);
			}
		}
		sb.AppendLine();

		sb.AppendLine("## 招待リンクの記録（ローカル・過去の起動分を含む）");
		sb.AppendLine();
		string? inviteLog = InviteLinkDiagnostics.ReadRecent(12000);
		if (string.IsNullOrEmpty(inviteLog)) {
			sb.AppendLine("- 記録なし");
		} else {
			// Trailing newlines are removed first, so the last log line is not followed by an
			// empty indented line.
			foreach (string logLine in inviteLog.ReplaceLineEndings("\n")
				         .TrimEnd('\n')
				         .Split('\n')) {
				sb.AppendLine("    " + logLine);
			}
		}
		sb.AppendLine();

		RecentLogsMarkdown.Append(sb, LogRingBuffer.Instance.Snapshot(300, null), 300, 48000, 500);

		if (includeRecentCrashLogs) {
			AppendRecentCrashLogsMarkdown(sb);
		}

		// Only one diagnosis block is written, with local first, then link, then a bare remote
		// snapshot. The Raw JSON section below uses the same order.
		if (lastLocalDiagnosisResult != null) {
			AppendLocalDiagnosisMarkdown(sb, lastLocalDiagnosisResult);
		} else if (lastLinkDiagnosisResult != null) {
			AppendLinkDiagnosisMarkdown(sb, lastLinkDiagnosisResult);
		} else if (lastRemoteDiagnosticsResult?.Snapshot != null) {
			AppendSnapshotMarkdown(sb, "相手側 snapshot", lastRemoteDiagnosticsResult.Snapshot);
		}

		AppendAppSettingMarkdown(sb);

		sb.AppendLine();
		sb.AppendLine("## Raw JSON");
		sb.AppendLine();
		sb.AppendLine("履歴の生サンプルとイベント履歴はサイズ削減のため除外しています (時系列 TSV 章と、上の診断結果のイベント一覧を参照)。");
		sb.AppendLine();
		sb.AppendLine("```json");
		object raw;
		if (lastLocalDiagnosisResult != null) {
			raw = new { LocalDiagnosis = TrimForRawJson(lastLocalDiagnosisResult) };
		} else if (lastLinkDiagnosisResult != null) {
			raw = new { LinkDiagnosis = TrimForRawJson(lastLinkDiagnosisResult) };
		} else {
			raw = new { RemoteDiagnostics = TrimForRawJson(lastRemoteDiagnosticsResult) };
		}
		sb.AppendLine(SerializeRawJsonWithoutEventHistories(raw));
		sb.AppendLine("```");
		// Sanitizing is the last step, so everything appended above passes through
		// DiagnosticsPrivacy.Sanitize.
		return DiagnosticsPrivacy.Sanitize(sb.ToString().TrimEnd());
	}

	/// <summary>
	/// Each finding becomes a level-3 heading with its detail paragraph and suggestion. An empty
	/// list gives a single "none" bullet.
	/// </summary>
	private void AppendFindingsMarkdown(StringBuilder sb) {
		if (RemoteDiagnosisFindings.Count == 0) {
			sb.AppendLine("- なし");
			return;
		}
		foreach (RemoteDiagnosisFindingViewModel finding in RemoteDiagnosisFindings) {
			sb.AppendLine($"### [{finding.Severity}] {finding.Title}");
			AppendMarkdownParagraph(sb, finding.Detail);
			AppendMarkdownLine(sb, "提案", finding.SuggestedAction);
			sb.AppendLine();
		}
	}

	private static void AppendLinkDiagnosisMarkdown(StringBuilder sb, LinkDiagnosisResult diagnosis) {
		sb.AppendLine();
		sb.AppendLine("## リンク診断");
		AppendMarkdownLine(sb, "status", diagnosis.Status);
		AppendMarkdownLine(sb, "target", diagnosis.TargetMember);
		// A missing peer is shown as "-" rather than as an empty value.
		AppendMarkdownLine(sb, "localReceive", diagnosis.LocalPeer?.IsReceivingAudio.ToString() ?? "-");
		AppendMarkdownLine(sb, "remoteReceive", diagnosis.RemotePeer?.IsReceivingAudio.ToString() ?? "-");

		if (diagnosis.LocalSnapshot != null) {
			AppendSnapshotMarkdown(sb, "こちら側 snapshot", diagnosis.LocalSnapshot);
		}
		if (diagnosis.RemoteResult?.Snapshot != null) {
			AppendSnapshotMarkdown(sb, "相手側 snapshot", diagnosis.RemoteResult.Snapshot);
		}
		if (diagnosis.LocalHistory != null) {
			AppendHistoryMarkdown(sb, "こちら側履歴", diagnosis.LocalHistory);
		}
		if (diagnosis.RemoteResult?.History != null) {
			AppendHistoryMarkdown(sb, "相手側履歴", diagnosis.RemoteResult.History);
		}
	}

	/// <summary>
	/// The snapshot, history and VST test subsections are each written only when present.
	/// </summary>
	private static void AppendLocalDiagnosisMarkdown(StringBuilder sb, LocalDiagnosisResult diagnosis) {
		sb.AppendLine();
		sb.AppendLine("## 自己診断");
		AppendMarkdownLine(sb, "status", diagnosis.Status);
		if (diagnosis.Snapshot != null) {
			AppendSnapshotMarkdown(sb, "ローカル snapshot", diagnosis.Snapshot);
		}
		if (diagnosis.History != null) {
			AppendHistoryMarkdown(sb, "ローカル履歴", diagnosis.History);
		}
		if (diagnosis.VstTest != null) {
			AppendVstTestMarkdown(sb, diagnosis.VstTest);
		}
	}

	private static void AppendVstTestMarkdown(StringBuilder sb, VstDiagnosticsTestResult test) {
		sb.AppendLine();
		sb.AppendLine("## VST 10秒テスト");
		AppendMarkdownLine(sb, "duration", $"{test.DurationSec:F0}s");
		AppendMarkdownLine(sb, "network drop delta", $"send={test.SendDropDelta}, recv={test.RecvDropDelta}, unknown={test.RecvUnknownPeerDropDelta}, server={test.RecvServerBinaryDropDelta}");
		sb.AppendLine();
		sb.AppendLine("### VST Sessions");
		// Each session gets a summary bullet plus two nested bullets, one per direction of the VST
		// bridge.
		if (test.Sessions.Count == 0) {
			sb.AppendLine("- なし");
		} else {
			foreach (VstDiagnosticsSessionTest session in test.Sessions) {
				sb.AppendLine($"- Session {session.SessionId} (Track={session.TrackName}{(session.IsPrimaryAudioSession ? ", primary" : "")}): connected={session.IsConnected}, peak={session.InputPeak:F4}, lastRead={session.LastReadFrames}, sentPacketsDelta={session.TotalSentPacketsDelta}");
				sb.AppendLine($"  - VST→アプリ: totalReadDelta={session.TotalReadFramesDelta}, writeDelta={session.VstToAppWriteFrameDelta}, ringReadDelta={session.VstToAppReadFrameDelta}, xrunDelta={session.VstToAppXrunDelta}");
				sb.AppendLine($"  - アプリ→VST: returnDelta={session.TotalReturnFramesDelta}, writeDelta={session.AppToVstWriteFrameDelta}, ringReadDelta={session.AppToVstReadFrameDelta}, xrunDelta={session.AppToVstXrunDelta}");
			}
		}
		sb.AppendLine();
		sb.AppendLine("### 通信品質");
		// Returning early here ends the section, since quality is the last part of the VST test
		// output.
		if (test.MemberQualities.Count == 0) {
			sb.AppendLine("- 対象メンバーなし");
			return;
		}
		foreach (VstDiagnosticsMemberQuality quality in test.MemberQualities) {
			sb.AppendLine($"- {quality.Name} こちら→相手: {FormatQualityMarkdown(quality.Tx)}");
			sb.AppendLine($"- {quality.Name} 相手→こちら: {FormatQualityMarkdown(quality.Rx)}");
		}
	}

	/// <summary>
	/// An invalid measurement is shown as "-" so unmeasured values are not mistaken for zero rates.
	/// </summary>
	private static string FormatQualityMarkdown(QualityDiagnostics quality) {
		if (!quality.Valid) {
			return "-";
		}
		return $"UnderrunRate={FormatPercent(quality.UnderrunRate)}, " +
			   $"SeqSkipRate={FormatPercent(quality.SeqSkipRate)}, " +
			   $"Packets/s={FormatNumber(quality.PacketsPerSec)}, " +
			   $"Window={FormatNumber(quality.WindowSec)}s, " +
			   $"LatestAge={FormatMs0(quality.LatestSampleAgeMs)}{(FormatStaleSuffix(quality.LatestSampleAgeMs))}";
	}

	/// <summary>
	/// An empty or null list writes nothing at all, not even the heading.
	/// </summary>
	private static void AppendAsioDeadlineMissEventsMarkdown(StringBuilder sb, List<AsioDeadlineMissEventDiagnostics> events, StallWatchdogReport watchdog) {
		if (events == null || events.Count == 0) {
			return;
		}
		sb.AppendLine();
		sb.AppendLine($"### ASIO deadline miss events (直近{events.Count}件, 新しい順)");
		// The base date comes from the first event; the list is newest first, so this is the date
		// of the newest event.
		DateTimeOffset baseDate = DateTimeOffset.FromUnixTimeMilliseconds(events[0].UnixMs).ToLocalTime();
		sb.AppendLine($"基準日: {baseDate:yyyy-MM-dd}, 形式: 時刻 系統 処理時間/周期(+超過分)");
		foreach (AsioDeadlineMissEventDiagnostics item in events) {
			// Each event line carries the watchdog correlation for its timestamp, linking deadline
			// misses to GC pauses or stalls recorded nearby.
			sb.AppendLine($"- {LocalDiagnosticsAnalyzer.FormatDeadlineMissEvent(item)}{LocalDiagnosticsAnalyzer.FormatWatchdogCorrelation(watchdog, item.UnixMs)}");
		}
	}

	private static void AppendAsioIntervalOverEventsMarkdown(StringBuilder sb, List<AsioCallbackIntervalEventDiagnostics> events, StallWatchdogReport watchdog) {
		if (events == null || events.Count == 0) {
			return;
		}
		sb.AppendLine();
		sb.AppendLine($"### ASIO callback interval events (直近{events.Count}件, 新しい順)");
		// The base date uses the first and newest event, as in the deadline-miss section.
		DateTimeOffset baseDate = DateTimeOffset.FromUnixTimeMilliseconds(events[0].UnixMs).ToLocalTime();
		sb.AppendLine($"基準日: {baseDate:yyyy-MM-dd}, 形式: 時刻 間隔(系統) 到着間隔/周期(+超過分)。周期の2倍超のみ記録 (処理は軽いのに callback が呼ばれなかったストール)");
		foreach (AsioCallbackIntervalEventDiagnostics item in events) {
			sb.AppendLine($"- {LocalDiagnosticsAnalyzer.FormatIntervalOverEvent(item)}{LocalDiagnosticsAnalyzer.FormatWatchdogCorrelation(watchdog, item.UnixMs)}");
		}
	}

	private static void AppendStallWatchdogEventsMarkdown(StringBuilder sb, StallWatchdogReport watchdog) {
		sb.AppendLine();
		sb.AppendLine("### GC・重大ストールイベント");
		// A stopped watchdog is reported as unmeasured, which keeps it distinct from the "no
		// record" case below.
		if (!watchdog.Running) {
			sb.AppendLine("- 監視停止中: GC・ストール情報は未計測です。ゼロ件を意味しません。");
			return;
		}
		if (watchdog.RecentGcPauses.Count == 0 && watchdog.MajorStalls.Count == 0) {
			sb.AppendLine("- 記録なし");
			return;
		}
		foreach (StallWatchdog.GcPauseEvent item in watchdog.RecentGcPauses) {
			DateTimeOffset time = DateTimeOffset.FromUnixTimeMilliseconds(item.UnixMs).ToLocalTime();
			// A negative generation means no GC generation is known, so the line omits it. A
			// concurrent pause is marked BGC.
			string context = item.Generation < 0 ? "" : $" gen{item.Generation}{(item.Concurrent ? " BGC" : "")}";
			sb.AppendLine($"- {time:yyyy-MM-dd HH:mm:ss.fff} GC pause={item.PauseMs:F2}ms{context}");
		}
		foreach (StallWatchdog.StallEvent item in watchdog.MajorStalls) {
			DateTimeOffset time = DateTimeOffset.FromUnixTimeMilliseconds(item.UnixMs).ToLocalTime();
			// Stalls tied to a GC show that GC's generation; all others are labeled non-GC.
			string attribution = item.AttributedToGc ? $"GC Gen{item.GcGen}" : "非GC";
			sb.AppendLine($"- {time:yyyy-MM-dd HH:mm:ss.fff} {attribution} stall gap={item.GapMs:F2}ms");
		}
	}
}
