/*
 * Appends crash captures to crash.log in the settings directory and hands out the unsent part for
 * reporting. Write and WriteRecovered each build one text block that starts with a "=== CRASH"
 * header and append it under a shared lock. Write also adds a snapshot of the environment, audio
 * roles, settings and session, where each probe is guarded so one failure cannot stop the rest. A
 * byte offset stored in crash.log.sent marks what has already been handled: TryGetPendingReport
 * reads from that offset to the end, and MarkProcessed moves the offset to the current file
 * length. TryGetLatestEntry parses the last block back into type, message and stack.
 */
#nullable enable
using System;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace PribeZa;

/// <summary>
/// アプリが落ちた瞬間の原因究明用に包括的なキャプチャを残す集約点。
///
/// 例外全文 / 環境(OS・バージョン・ビルド) / 実機の音声状態 / 設定 / セッション状態を
/// <see cref="AppSetting.CurrentSettingDir"/> の crash.log に追記する。
/// 送信済み境界は crash.log.sent にバイトオフセットで保持する。
///
/// ユーザー/端末名・ユーザープロファイルのパスはここで一段マスクしてから出力する。
/// </summary>
public static class CrashReport
{
    /// <summary>
    /// Both report readers apply this cap; longer text keeps only its last 200000 characters behind
    /// a notice line, so the newest entries survive.
    /// </summary>
    private const int MaxPayloadChars = 200000;

    /// <summary>
    /// Serializes appends from Write and WriteRecovered inside this process so two blocks cannot
    /// interleave; it does nothing across processes.
    /// </summary>
    private static readonly object writeLock = new object();

    /// <summary>
    /// Read once at type initialization; SafeGet turns a failing lookup into null and then "",
    /// which Mask treats as nothing to replace.
    /// </summary>
    private static readonly string UserProfileDir =
        SafeGet(() => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)) ?? "";

    /// <summary>
    /// Mask only substitutes names of three or more characters, so a two-letter name is never
    /// replaced inside unrelated words.
    /// </summary>
    private static readonly string UserName = SafeGet(() => Environment.UserName) ?? "";

    private static readonly string MachineName = SafeGet(() => Environment.MachineName) ?? "";

    /// <summary>crash.log の絶対パス。</summary>
    public static string LogPath => Path.Combine(LogDir, "crash.log");

    /// <summary>
    /// Holds the decimal byte length that crash.log had at the last MarkProcessed call.
    /// </summary>
    private static string SentMarkerPath => Path.Combine(LogDir, "crash.log.sent");
    /// <summary>
    /// Resolved on every access, so both files follow the settings directory if it changes.
    /// </summary>
    private static string LogDir => AppSetting.CurrentSettingDir;

    /// <summary>捕捉した例外と、今この瞬間の実機の音声状態をひとつのテキストにして記録する。</summary>
    /// <param name="source">どこで捕捉したか(発火点)。</param>
    public static void Write(string source, Exception? ex, string? extra)
    {
        // Any failure drops the entry silently, so a crash handler calling this never receives a
        // second exception.
        try
        {
            Directory.CreateDirectory(LogDir);
            var sb = new StringBuilder();
            // TryGetLatestEntry starts a new entry at the "=== CRASH " prefix, so this header text
            // must stay exactly as written.
            sb.AppendLine($"=== CRASH {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} ===");
            sb.AppendLine($"Source: {source}");
            if (!string.IsNullOrEmpty(extra))
            {
                sb.AppendLine($"Extra : {Mask(extra)}");
            }
            if (ex != null)
            {
                // The "Type  :", "Msg   :" and "Stack :" prefixes are matched verbatim by
                // TryGetLatestEntry and SummarizeForComment.
                sb.AppendLine($"Type  : {ex.GetType().FullName}");
                sb.AppendLine($"Msg   : {Mask(ex.Message)}");
                sb.AppendLine("Stack :");
                // ex.ToString() includes the type, message, inner exceptions and stack trace, so
                // the message appears again here.
                sb.AppendLine(Mask(ex.ToString()));
            }
            // The environment comes after the stack, and its "-- " section headings are what end
            // message and stack capture in TryGetLatestEntry.
            AppendEnvironment(sb);
            // The trailing blank line separates this block from the next appended one.
            sb.AppendLine();
            using (UiNoPumpWait.EnterIfSta())
            {
                lock (writeLock)
                {
                    // The text is written as BOM-less UTF-8, the same encoding the readers decode
                    // with.
                    File.AppendAllText(LogPath, sb.ToString(), new UTF8Encoding(false));
                }
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>次回起動時に回収したクラッシュ記録を crash.log に追記する。</summary>
    public static void WriteRecovered(
        DateTime crashedAtLocal, string source, string type, string body)
    {
        try
        {
            Directory.CreateDirectory(LogDir);
            var sb = new StringBuilder();
            // Uses the recovered crash time instead of now, so the header shows when the crash
            // happened rather than when it was recovered.
            sb.AppendLine($"=== CRASH {crashedAtLocal:yyyy-MM-dd HH:mm:ss.fff} ===");
            sb.AppendLine($"Source: {source}");
            // There are no Msg or Stack lines, so TryGetLatestEntry reports only the type for this
            // entry unless the body itself contains those prefixes.
            sb.AppendLine($"Type  : {type}");
            sb.AppendLine();
            // Only the body passes through Mask; source and type are written as given.
            sb.AppendLine(Mask(body));
            using (UiNoPumpWait.EnterIfSta())
            {
                lock (writeLock)
                {
                    File.AppendAllText(LogPath, sb.ToString(), new UTF8Encoding(false));
                }
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>環境・音声ロール・設定・セッションの現状を 1 項目 1 行で追記する。</summary>
    private static void AppendEnvironment(StringBuilder sb)
    {
        sb.AppendLine();
        sb.AppendLine("-- Environment --");
        // Each probe is a lambda run inside Line, so an exception such as an unavailable singleton
        // prints "? (ExceptionType)" and the remaining lines still run.
        Line(sb, "AppVersion", () => LSSS_Login.GetAppVersion());
        Line(sb, "ExePath", () =>
        {
            string path = Environment.ProcessPath ?? "";
            // The executable's last-write time is added as a build stamp only when the path is
            // known and the file exists.
            string built = !string.IsNullOrEmpty(path) && File.Exists(path)
                ? $" (built {File.GetLastWriteTime(path):yyyy-MM-dd HH:mm})"
                : "";
            return Mask(path) + built;
        });
        Line(sb, "OS", () => RuntimeInformation.OSDescription);
        Line(sb, "Arch", () => $"{RuntimeInformation.OSArchitecture} / process {RuntimeInformation.ProcessArchitecture}");
        Line(sb, "DotNet", () => RuntimeInformation.FrameworkDescription);
        Line(sb, "Cores", () => Environment.ProcessorCount.ToString());
        Line(sb, "Elevated", () =>
            (ElevationInfo.IsElevated ? "yes" : "no") + ", integrity=" +
            (string.IsNullOrEmpty(ElevationInfo.IntegrityLevel) ? "-" : ElevationInfo.IntegrityLevel));
        Line(sb, "Uptime", () =>
        {
            using var process = Process.GetCurrentProcess();
            // The cast truncates: a start at 10:00:00 with now at 10:02:05.7 prints "125s".
            return $"{(long)(DateTime.Now - process.StartTime).TotalSeconds}s, priority={process.PriorityClass}";
        });
        Line(sb, "Thread", () => $"id={Environment.CurrentManagedThreadId}, name={Thread.CurrentThread.Name ?? "-"}");

        sb.AppendLine();
        sb.AppendLine("-- Audio roles (live) --");
        Line(sb, "Monitor", () =>
        {
            AudioEngine engine = AudioEngine.Instance;
            return $"{engine.MonitorState} / backend={engine.MonitorBackendKind}, eventSync={engine.MonitorStatus.EventDriven}, xruns={engine.MonitorStatus.Xruns}";
        });
        // Mask returns null for null, which becomes "-", but an empty string stays empty and shows
        // as a blank value.
        Line(sb, "MonitorErr", () => Mask(AudioEngine.Instance.MonitorLastError) ?? "-");
        Line(sb, "MonitorWarn", () => Mask(AudioEngine.Instance.MonitorLastWarning) ?? "-");
        Line(sb, "Broadcast", () =>
        {
            AudioEngine engine = AudioEngine.Instance;
            return $"{engine.BroadcastState} / backend={engine.BroadcastBackendDisplay}, running={engine.IsBroadcastRunning}, path={(engine.BroadcastStatus.Native ? "native" : "managed")}, eventSync={engine.BroadcastStatus.EventDriven}, xruns={engine.BroadcastStatus.Xruns}, queue={engine.BroadcastStatus.QueueCurrentFrames}/{engine.BroadcastStatus.QueueTargetFrames}";
        });
        Line(sb, "BroadcastErr", () => Mask(AudioEngine.Instance.BroadcastLastError) ?? "-");
        Line(sb, "BroadcastWarn", () => Mask(AudioEngine.Instance.BroadcastLastWarning) ?? "-");
        Line(sb, "OpenedDev", () =>
        {
            AudioEngine engine = AudioEngine.Instance;
            return $"monitor={Mask(engine.MonitorStatus.OpenedDeviceName) ?? "-"} [{engine.MonitorStatus.OpenedDeviceHow ?? "-"}]" +
                   $", broadcast={Mask(engine.BroadcastStatus.OpenedDeviceName) ?? "-"} [{engine.BroadcastStatus.OpenedDeviceHow ?? "-"}]";
        });
        Line(sb, "Asio", () =>
        {
            AsioManager asio = AsioManager.Instance;
            // Shows up to two decimals, or "?" when no buffer duration has been observed.
            string ms = asio.ObservedAsioBufferMs?.ToString("0.##") ?? "?";
            return $"running={asio.IsRunning}, buffer={asio.ObservedAsioBufferSamples} samples ({ms} ms)";
        });
        Line(sb, "SampleRate", () => AudioMixer.SampleRate.ToString());

        sb.AppendLine();
        sb.AppendLine("-- Settings --");
        Line(sb, "MonitorCfg", () =>
        {
            // The device names in the settings lines are not passed through Mask, unlike the
            // OpenedDev line.
            AppSetting.RoleAudioSetting role = AppSetting.Instance.EffectiveMonitorRole();
            return $"backend={role.backend}, asio=\"{role.asio.deviceName}\"" +
                   $", wasapiRender=\"{role.wasapi.renderDeviceName}\", wasapiCapture=\"{role.wasapi.captureDeviceName}\"" +
                   $", exclusive={role.wasapi.exclusiveMode}, buffer={role.wasapi.bufferMs}ms/app={role.wasapi.appBufferMs}ms" +
                   $", syncDelay={role.syncDelay}";
        });
        Line(sb, "BroadcastCfg", () =>
        {
            AppSetting.RoleAudioSetting role = AppSetting.Instance.EffectiveBroadcastRole();
            return $"enabled={role.enabled}, backend={role.backend}, asio=\"{role.asio.deviceName}\"" +
                   $", wasapiRender=\"{role.wasapi.renderDeviceName}\"" +
                   $", buffer={role.wasapi.bufferMs}ms/app={role.wasapi.appBufferMs}ms, syncDelay={role.syncDelay}";
        });
        Line(sb, "Channels", () =>
        {
            AppSetting.AsioSetting asio = AppSetting.Instance.asioSetting;
            return $"play={asio.playChannels}, mic={asio.micChannels}, send={asio.sendMixerChannels}, inOffset={asio.inputChannelOffset}, outOffset={asio.outputChannelOffset}, useAsio={asio.useAsio}, inputMode={asio.audioInputMode}";
        });
        Line(sb, "Buffers", () =>
        {
            AppSetting.SessionSetting session = AppSetting.Instance.sessionSetting;
            return $"jitter={session.jitterBufferSize}, max={session.maxBufferSize}, adaptive={session.adaptiveJitter}/min={session.adaptiveMinSamples}/x{session.adaptiveMultiplier}, autoTune={session.autoTuneJitter}, plc={session.underrunRepair}, aggressiveDrain={session.aggressiveDrain}, addPeerAsio={session.minimumPeerAsioBuffer}, fec={session.fecEnabled}";
        });

        sb.AppendLine();
        sb.AppendLine("-- Session --");
        Line(sb, "Room", () =>
        {
            SessionManager session = SessionManager.Instance;
            // The room id is shown only while the cloud room is active; otherwise it shows "-".
            string roomId = session.CloudRoom.IsActive ? session.CloudRoom.RoomId : "-";
            return $"active={session.CloudRoom.IsActive}, roomId={roomId}, members={session.Client.GetConnections().Length}";
        });
        Line(sb, "Activity", () => $"bgm={BgmPlayer.Instance.IsPlaying}, recording={PlaybackRecorder.Instance.IsRecording}");
        Line(sb, "BgmSource", () =>
        {
            BgmPlayer bgm = BgmPlayer.Instance;
            // Interlocked.Read gives an atomic 64-bit read of a counter that another thread may
            // update; a plain long read can tear in a 32-bit process.
            long failures = Interlocked.Read(ref bgm.SourceReadFailures);
            if (failures != 0L)
            {
                // The last source error is included and masked only when at least one read failure
                // was counted.
                return $"readFailures={failures}, last={Mask(bgm.LastSourceError)}";
            }
            return "readFailures=0";
        });
        Line(sb, "SendQueue", () =>
        {
            SessionManager session = SessionManager.Instance;
            return $"depth={session.CaptureSendQueueDepth}, drops={session.CaptureSendDropCount}, clientSendDrops={session.Client.SendDropCount}, recvDrops={session.Client.RecvDropCount}";
        });
    }

    /// <summary>
    /// Writes "label: value" with the label left-aligned in 13 columns, so "OS" becomes "OS" plus
    /// 11 spaces then ": "; a null value prints "-".
    /// </summary>
    private static void Line(StringBuilder sb, string label, Func<string?> get)
    {
        string value;
        try
        {
            value = get() ?? "-";
        }
        catch (Exception ex)
        {
            value = "? (" + ex.GetType().Name + ")";
        }
        sb.AppendLine($"{label,-13}: {value}");
    }

    /// <summary>
    /// ユーザープロファイルのパス・ユーザー名・端末名を置き換え、
    /// 接続先の秘密情報は RtmpDestinationPolicy.MaskSecrets に委ねてログから一段安全化する。
    /// </summary>
    public static string? Mask(string? text)
    {
        // Null or empty input comes back unchanged, which is why callers add ?? "-" for missing
        // values.
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }
        string result = text;
        try
        {
            if (UserProfileDir.Length > 0)
            {
                // The profile directory becomes a sibling "<user>" path, for example C:\Users\name
                // → C:\Users\<user>; C:\Users is used when the directory has no parent.
                string maskedProfile = Path.Combine(Path.GetDirectoryName(UserProfileDir) ?? "C:\\Users", "<user>");
                result = result.Replace(UserProfileDir, maskedProfile, StringComparison.OrdinalIgnoreCase);
            }
            if (UserName.Length >= 3)
            {
                // Matching is case-insensitive, so differently cased occurrences in paths or
                // messages are also replaced.
                result = result.Replace(UserName, "<user>", StringComparison.OrdinalIgnoreCase);
            }
            if (MachineName.Length >= 3)
            {
                result = result.Replace(MachineName, "<machine>", StringComparison.OrdinalIgnoreCase);
            }
            // Secret masking runs last, on text that has already been substituted; if any step
            // throws, the text as masked so far is returned.
            result = RtmpDestinationPolicy.MaskSecrets(result);
        }
        catch (Exception)
        {
        }
        return result;
    }

    /// <summary>
    /// Any exception from the getter becomes null.
    /// </summary>
    private static string? SafeGet(Func<string?> get)
    {
        try
        {
            return get();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// 送信済み境界(マーカーのオフセット)以降に追記されたローカル記録があれば、その増分を返す。
    /// 境界がログ末尾を越えた場合(ログの再生成)はログ全体を返す。
    /// 長すぎる場合は末尾 <see cref="MaxPayloadChars"/> 文字に切り詰める。
    /// </summary>
    public static string? TryGetPendingReport()
    {
        try
        {
            if (!File.Exists(LogPath))
            {
                return null;
            }
            long length = new FileInfo(LogPath).Length;
            long sentOffset = ReadSentOffset();
            // An offset past the end means the log shrank or was recreated, so reading restarts at
            // 0; for example, with a marker of 5000 and a log now 1200 bytes long, all 1200 bytes
            // are read.
            if (sentOffset > length)
            {
                sentOffset = 0L;
            }
            // Returns null when nothing was appended since the marker.
            if (length <= sentOffset)
            {
                return null;
            }
            // FileShare.ReadWrite lets the file be read while another handle keeps it open for
            // appending.
            using (var stream = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // Seeks by bytes; the offset is a whole file length recorded by MarkProcessed, so
                // it falls between completed appends.
                stream.Seek(sentOffset, SeekOrigin.Begin);
                using (var reader = new StreamReader(stream, new UTF8Encoding(false)))
                {
                    string text = reader.ReadToEnd();
                    if (string.IsNullOrWhiteSpace(text))
                    {
                        return null;
                    }
                    // Masked again on read because some stored lines, such as settings device
                    // names and recovered types, were written without masking.
                    text = Mask(text) ?? text;
                    if (text.Length > MaxPayloadChars)
                    {
                        // A 250000-character text keeps its last 200000 characters behind the
                        // notice. The marker is not advanced here; that is MarkProcessed's job.
                        text = "(先頭を省略しました)\n\n" + text.Substring(text.Length - MaxPayloadChars);
                    }
                    return text;
                }
            }
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// 送信せず、<paramref name="maxAge"/> 以内の直近ローカル記録の抜粋を返す。
    /// 未送信境界はここでは進めない。
    /// </summary>
    public static string? TryGetRecentReport(TimeSpan maxAge)
    {
        try
        {
            // A zero or negative window returns null without reading the file.
            if (!File.Exists(LogPath) || maxAge <= TimeSpan.Zero)
            {
                return null;
            }
            using (var stream = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream, new UTF8Encoding(false)))
            {
                // The whole log text is passed to CrashLogWindow.ExtractRecent together with the
                // current local time and the window.
                string? text = CrashLogWindow.ExtractRecent(reader.ReadToEnd(), DateTime.Now, maxAge);
                if (string.IsNullOrWhiteSpace(text))
                {
                    return null;
                }
                text = Mask(text) ?? text;
                if (text.Length > MaxPayloadChars)
                {
                    // This uses its own notice text, but the truncation is the same as in
                    // TryGetPendingReport.
                    text = "(古いクラッシュ記録の先頭を省略しました)\n\n" + text.Substring(text.Length - MaxPayloadChars);
                }
                return text;
            }
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// 現在のログ長を送信済み境界として記録し、それ以前の記録を二度と送信対象にしない。
    /// </summary>
    public static void MarkProcessed()
    {
        try
        {
            // A missing log records 0, so a log created later counts as entirely pending.
            long length = File.Exists(LogPath) ? new FileInfo(LogPath).Length : 0L;
            // Overwrites the marker with the length as decimal text, which is the format
            // ReadSentOffset parses.
            File.WriteAllText(SentMarkerPath, length.ToString(), new UTF8Encoding(false));
        }
        catch (Exception)
        {
        }
    }

    private static long ReadSentOffset()
    {
        try
        {
            if (!File.Exists(SentMarkerPath))
            {
                return 0L;
            }
            // A missing, unreadable, unparsable or negative marker gives 0, which makes the whole
            // log count as unsent.
            return long.TryParse(File.ReadAllText(SentMarkerPath).Trim(), out long offset) && offset >= 0L ? offset : 0L;
        }
        catch
        {
            return 0L;
        }
    }

    // ---------------------------------------------------------------
    // クラッシュ画面の「今回のクラッシュ記録」用
    // ---------------------------------------------------------------

    /// <summary>
    /// crash.log の最後の記録から <see cref="EntryDetails.Type"/>・<see cref="EntryDetails.Message"/>・
    /// <see cref="EntryDetails.Stack"/> を取り出す。記録が無ければ null。
    /// </summary>
    public static EntryDetails? TryGetLatestEntry()
    {
        try
        {
            if (!File.Exists(LogPath))
            {
                return null;
            }
            string? type = null;
            StringBuilder? message = null;
            StringBuilder? stack = null;
            // Parse state: 0 is the header area, 1 is message lines, 2 is stack lines, and 3 is
            // everything after a "-- " heading.
            int section = 0;
            bool found = false;
            using (var stream = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream, new UTF8Encoding(false)))
            {
                string? line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Each header resets all captured fields, so at end of file only the last
                    // entry's values remain.
                    if (line.StartsWith("=== CRASH ", StringComparison.Ordinal))
                    {
                        found = true;
                        type = null;
                        stack = null;
                        message = null;
                        section = 0;
                    }
                    else if (line.StartsWith("Type  :", StringComparison.Ordinal) && section == 0)
                    {
                        // Only taken while the state is still 0, so a "Type  :" line inside a
                        // message or stack is not mistaken for the type.
                        type = line.Substring("Type  :".Length).Trim();
                    }
                    else if (line.StartsWith("Msg   :", StringComparison.Ordinal) && section == 0)
                    {
                        message = new StringBuilder(line.Substring("Msg   :".Length).Trim());
                        // Message capture continues on the following lines until a Stack line or a
                        // "-- " line.
                        section = 1;
                    }
                    else if (line.StartsWith("Stack :", StringComparison.Ordinal) && section <= 1)
                    {
                        stack = new StringBuilder();
                        section = 2;
                    }
                    else if (line.StartsWith("-- ", StringComparison.Ordinal) && section >= 1)
                    {
                        // After this point no line is captured until the next header.
                        section = 3;
                    }
                    else if (section == 1)
                    {
                        // Continuation lines are joined with a leading newline, so the message has
                        // no trailing newline.
                        message!.Append('\n').Append(line);
                    }
                    else if (section == 2)
                    {
                        // Each stack line gets a trailing newline, so a non-empty stack ends with
                        // '\n'.
                        stack!.Append(line).Append('\n');
                    }
                }
            }
            // A file without any header yields null even when it is not empty.
            if (!found)
            {
                return null;
            }
            return new EntryDetails(
                string.IsNullOrEmpty(type) ? null : type,
                message?.ToString(),
                stack?.ToString());
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>ペイロード中の最初の例外型名を返す。見つからなければ "unknown"。</summary>
    public static string SummarizeForComment(string payload)
    {
        // Splitting on '\n' leaves any '\r' on the line, and Trim removes it from the result; the
        // first match is returned, so for several entries this is the earliest in the payload.
        foreach (string line in payload.Split('\n', StringSplitOptions.None))
        {
            if (line.StartsWith("Type  :", StringComparison.Ordinal))
            {
                return line.Substring("Type  :".Length).Trim();
            }
        }
        return "unknown";
    }

    /// <summary>
    /// Type, message or stack is null when that part was missing from the last entry.
    /// </summary>
    public readonly record struct EntryDetails(string? Type, string? Message, string? Stack);
}
