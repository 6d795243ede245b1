/*
 * Implements the bgm_follow_debug_request tool and a family of formatters that turn follow status
 * snapshots into nested anonymous objects for the tool results. The tool definition returns a
 * name, a description and a JSON input schema. BgmFollowDebugRequest checks its arguments in a
 * fixed order and throws ArgumentException at the first failure, so BgmFollowService.DebugRequest
 * is reached only when every check has passed. The Describe helpers read state from
 * BgmFollowService and from the native audio core, map raw integers and bit flags to names, round
 * floating values and return null for sections with nothing to show. Native data is read only when
 * FollowCore finds native monitoring active.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Microsoft.UI.Dispatching;

namespace PribeZa.Mcp
{
    public static partial class McpTools
    {
        /// <summary>
        /// Schema for the tool; only peer and action are required. The action enum lists the same
        /// six words that the switch in BgmFollowDebugRequest accepts, so a new action has to be
        /// added in both places.
        /// </summary>
        private static object BgmFollowDebugRequestToolDefinition()
        {
            // The property is written as @enum because enum is a C# keyword; the @ only escapes
            // the identifier and is not part of the member name.
            return new
            {
                name = "bgm_follow_debug_request",
                description =
                    "Test hook for BGM follow F2-1 (Doc/bgm_follow_playback_spec_2026-10.md \u00a76.2\u30fb\u00a715.5): act as the receiver (X) toward one member (R, the BGM player) and send FollowRequest (type 132). action=start: send now and resend every 300ms with the same requestId until R replies (accepted → continuing / declined → idle) or 2 s pass; continue: one continue now (new requestId), and every 500ms after that while autoContinue is on; stop: send now and resend every 300ms until R accepts or 3 s after the last start/continue; unable: once, with reason; cancel: stop sending; auto: only change autoContinue. With autoContinue=false R's 2 s lease expires and R silently goes back to mix (the expiry test). soundId and rev come from R's BgmState unless soundId (64 hex) is given (a wrong one makes R decline song-changed). R's grant shows in R's get_bgm_follow_status local.follow; R's reply shows in my peers[].follow.requester. Nothing is added back unless bgm_follow_debug_render (action=enable) prepared R's song first (F2-2 test hook; the F2-3 state machine does both). If the automatic flow (settings.followEnabled) has a requester for R, this replaces it and the automatic row steps back until this requester is idle again (they never drive R at the same time). Requires allowMutations.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        peer = new { type = "string", description = "Member name of the BGM player (R)." },
                        action = new { type = "string", @enum = new[] { "start", "continue", "stop", "unable", "cancel", "auto" } },
                        autoContinue = new
                        {
                            type = "boolean",
                            description = "Send continue every 500ms after R accepted (default: unchanged; initially false)."
                        },
                        reason = new
                        {
                            type = "string",
                            description = "For unable: prepare-failed / out-of-memory / format-mismatch / unsupported, or a number. Default prepare-failed."
                        },
                        soundId = new
                        {
                            type = "string",
                            description = "Override the sound ID (64 hex chars)."
                        }
                    },
                    required = new[] { "peer", "action" }
                }
            };
        }

        /// <summary>
        /// Validates the JSON arguments, sends one debug action through BgmFollowService and
        /// returns a summary: the sound ID and request ID the service actually used, plus the
        /// requester state after the action.
        /// </summary>
        private static object BgmFollowDebugRequest(JsonElement args)
        {
            // A missing, empty or whitespace-only peer is rejected before any session lookup
            // happens.
            string peer = TryGetString(args, "peer");
            if (string.IsNullOrWhiteSpace(peer))
            {
                throw new ArgumentException("peer is required.");
            }
            // Client is null when no session is joined; the throw expression turns that case into
            // the same argument error the caller sees for other bad input.
            var client = SessionManager.Instance.Client
                ?? throw new ArgumentException("not in a room.");
            ConnectionInfo conn = client.GetConnectionByName(peer);
            // Both an unknown name and our own connection are rejected, because the request has to
            // target another member.
            if (conn == null || conn.IsMe)
            {
                throw new ArgumentException("member '" + peer + "' not found.");
            }
            // Members without follow support are refused here, before the service is called at
            // all.
            if (!conn.SupportsBgmFollow)
            {
                throw new ArgumentException("member '" + peer + "' has not advertised capability 0x04 (BgmFollow); nothing would be sent.");
            }

            // A missing action becomes an empty string and falls through to the default branch.
            // Matching ignores case and surrounding spaces, so " Start " selects Start.
            string action = (TryGetString(args, "action") ?? "").Trim().ToLowerInvariant();
            BgmFollowService.DebugFollowAction parsedAction;
            switch (action)
            {
                case "start": parsedAction = BgmFollowService.DebugFollowAction.Start; break;
                case "continue": parsedAction = BgmFollowService.DebugFollowAction.Continue; break;
                case "stop": parsedAction = BgmFollowService.DebugFollowAction.Stop; break;
                case "unable": parsedAction = BgmFollowService.DebugFollowAction.Unable; break;
                case "cancel": parsedAction = BgmFollowService.DebugFollowAction.Cancel; break;
                // The auto action only carries the autoContinue flag; the check further down makes
                // sure that flag is present.
                case "auto": parsedAction = BgmFollowService.DebugFollowAction.SetAutoContinue; break;
                default: throw new ArgumentException("action must be start|continue|stop|unable|cancel|auto.");
            }

            // Default reason code, kept when reason is omitted. TryParseReason overwrites it
            // through its out parameter only when a text is given, and a failed parse throws
            // before the value is used.
            byte reason = 64;
            string reasonText = TryGetString(args, "reason");
            // An absent reason keeps the default. A reason that is present but cannot be parsed
            // throws, even for actions other than unable.
            if (reasonText != null && !BgmFollowRequestProtocol.TryParseReason(reasonText, out reason))
            {
                throw new ArgumentException("unknown reason '" + reasonText + "'.");
            }

            // null means no override, in which case the service picks the sound ID on its own.
            byte[] soundIdOverride = null;
            string soundIdText = TryGetString(args, "soundId");
            if (soundIdText != null)
            {
                // The text is trimmed before TryParseHex sees it. Whatever that parser rejects is
                // reported with the 64-hex-chars message.
                if (!SongIdentity.TryParseHex(soundIdText.Trim(), out byte[] parsed))
                {
                    throw new ArgumentException("soundId must be 64 hex chars.");
                }
                soundIdOverride = parsed;
            }

            // null means autoContinue was not given and the current setting is left as it is; only
            // action=auto insists on a value.
            bool? autoContinueFlag = TryGetBool(args, "autoContinue");
            if (parsedAction == BgmFollowService.DebugFollowAction.SetAutoContinue
                && autoContinueFlag == null)
            {
                throw new ArgumentException("action=auto needs autoContinue.");
            }

            // The service returns the requester snapshot after the action. The out parameters
            // report which sound ID and request ID were used, and soundIdUsed can be null.
            BgmFollowRequesterInfo info = BgmFollowService.Instance.DebugRequest(
                conn, parsedAction, autoContinueFlag, reason, soundIdOverride,
                out byte[] soundIdUsed, out uint requestIdUsed);
            // note is filled only when no sound ID was available, warning that R will decline.
            // soundId is shortened by ShortHex with a length of 8.
            return new
            {
                peer = conn.UserName,
                action,
                soundId = SongIdentity.ShortHex(soundIdUsed, 8),
                requestId = requestIdUsed,
                note = soundIdUsed == null
                    ? "no sound ID from this member's BgmState; R will decline (song-changed)"
                    : null,
                follow = DescribeFollowRequester(info)
            };
        }

        /// <summary>
        /// Returns the native core only while native monitoring is active, and null when ASIO is
        /// absent or monitoring is off. Every native read below goes through this, so those
        /// sections then come out null.
        /// </summary>
        private static PribeZa.NativeBridge.NativeAudioCoreBridge FollowCore(AsioManager asio)
        {
            return asio == null || !asio.IsNativeMonitorActive ? null : asio.NativeCore;
        }

        /// <summary>
        /// Maps the reader state number to a name. Values outside 0–4 fall back to their decimal
        /// text, so an unmapped state still shows up in the output.
        /// </summary>
        private static string FollowReaderStateName(int state)
        {
            switch (state)
            {
                case 0: return "idle";
                case 1: return "tracking";
                case 2: return "holding";
                case 3: return "no-bgm";
                case 4: return "fading";
                default: return state.ToString();
            }
        }

        /// <summary>
        /// Decodes the reader's event bitmask into names in bit order from bit 0 to bit 7. Higher
        /// bits are ignored and zero gives an empty list. For example, 5 (bits 0 and 2) yields
        /// drained and direct-join.
        /// </summary>
        private static System.Collections.Generic.List<string> FollowEventNames(uint events)
        {
            var list = new System.Collections.Generic.List<string>();
            if ((events & (1u << 0)) != 0) list.Add("drained");
            if ((events & (1u << 1)) != 0) list.Add("debt-repaid");
            if ((events & (1u << 2)) != 0) list.Add("direct-join");
            if ((events & (1u << 3)) != 0) list.Add("synthesized");
            if ((events & (1u << 4)) != 0) list.Add("rebuffering");
            if ((events & (1u << 5)) != 0) list.Add("broadcast-jump");
            if ((events & (1u << 6)) != 0) list.Add("known-gap");
            if ((events & (1u << 7)) != 0) list.Add("skipped");
            return list;
        }

        /// <summary>
        /// Formats one reader status; it is used for both the monitor and the broadcast reader.
        /// e2Frames stays null unless E2Valid is set. historySeconds divides HeadSongFrame by the
        /// sample rate, for example 96000 frames at 48000 Hz gives 2.0. It is null when the rate is
        /// zero or below, which happens when no native core supplied one. songTag is printed as 8
        /// lowercase hex digits.
        /// </summary>
        private static object DescribeFollowReader(
            in PribeZa.NativeBridge.NativeAudioCoreInterop.SsAudioFollowReaderStatus r,
            int sampleRate)
        {
            string state = FollowReaderStateName(r.State);
            return new
            {
                state,
                e2Frames = r.E2Valid == 0 ? null : (double?)Math.Round(r.E2Frames, 3),
                lastVoiceOnly = r.LastVoiceOnly != 0,
                blockRatePpm = Math.Round(r.RatePpm, 1),
                batchRatePpm = Math.Round(r.BlockRatePpm, 1),
                extraPpm = Math.Round(r.ExtraPpm, 1),
                correcting = r.Correcting != 0,
                historyFrames = Math.Round(r.HeadSongFrame, 2),
                historySeconds = sampleRate <= 0
                    ? null : (double?)Math.Round(r.HeadSongFrame / sampleRate, 4),
                envTrack = Math.Round(r.EnvTrack, 3),
                envAdd = Math.Round(r.EnvAdd, 3),
                songFrame = r.SegStart,
                songTag = $"{r.SongTag:x8}",
                revision = r.Rev,
                events = FollowEventNames(r.BlockEvents),
                holdFrames = r.HoldFrames,
                blocks = r.Blocks,
                jumps = new
                {
                    ring = r.RingJumps,
                    skipped = r.SkippedJumps,
                    segmentChanges = r.SegmentChanges,
                    residual = r.ResidualJumps,
                    resyncs = r.Resyncs
                },
                stoppedFrames = r.StoppedFrames,
                maxStoppedFrames = r.MaxStoppedFrames,
                frames = new
                {
                    added = r.AddedFrames,
                    noBgm = r.NoBgmFrames,
                    unknownSong = r.UnknownFrames,
                    foreignSong = r.ForeignFrames,
                    correction = r.CorrectionFrames
                },
                fadeOuts = r.FadeOuts
            };
        }

        /// <summary>
        /// Reads the native follow status for one peer slot. It returns null when there is no
        /// active core, when the read fails, or when the slot shows no activity, so idle peers add
        /// no follow section.
        /// </summary>
        private static object DescribeFollowNative(AsioManager asio, int peerIndex, int sampleRate)
        {
            var core = FollowCore(asio);
            if (core == null || !core.TryReadFollowStatus(peerIndex,
                out PribeZa.NativeBridge.NativeAudioCoreInterop.SsAudioFollowStatus s))
            {
                return null;
            }
            // All of these being zero means the slot has done nothing: no flags, not active, not
            // armed, nothing queued, and neither reader has counted a block.
            if (s.Flags == 0 && s.Active == 0 && s.ReceiveArmed == 0 && s.QueuePushed == 0
                && s.Monitor.Blocks == 0 && s.Broadcast.Blocks == 0)
            {
                return null;
            }
            // Flags bits 0, 1 and 2 become cutActive, tapActive and unknown. decodePrimed is true
            // only when bit 0 of ReceiveArmed is clear and bit 1 is set, so ReceiveArmed 2 gives
            // true and 3 gives false. pcmId is null for 0 and otherwise printed as 8 hex digits.
            return new
            {
                peerIndex,
                cutActive = (s.Flags & 1) != 0,
                tapActive = (s.Flags & 2) != 0,
                unknown = (s.Flags & 4) != 0,
                active = s.Active != 0,
                switching = s.Switching != 0,
                receiveArmed = s.ReceiveArmed != 0,
                decodePrimed = (s.ReceiveArmed & 1) == 0 && (s.ReceiveArmed & 2) != 0,
                pcmId = s.PcmId == 0 ? null : $"{s.PcmId:x8}",
                pcmPinned = s.PcmPinned != 0,
                pcmSongTag = $"{s.SongTag:x8}",
                pinFailures = s.PinFailures,
                plc = new
                {
                    cutActive = s.PlcCutActive != 0,
                    historySince = s.PlcHistorySinceCut,
                    cuts = s.PlcCuts,
                    mutedFrames = s.PlcMutedFrames,
                },
                queue = new
                {
                    pushed = s.QueuePushed,
                    dropped = s.QueueDropped,
                    tableWritten = s.TableWritten,
                    tableSkipped = s.TableSkipped,
                },
                tap = new { frames = s.TapFrames, overruns = s.TapOverruns },
                monitor = DescribeFollowReader(s.Monitor, sampleRate),
                broadcast = DescribeFollowReader(s.Broadcast, sampleRate)
            };
        }

        /// <summary>
        /// Describes one PCM entry from the managed side. When the entry has a nonzero Id and the
        /// native core reports it as found, the native pool state is added as well. Durations use
        /// the key's sample rate and are 0 when that rate is not positive; for example, 441000
        /// frames at 44100 Hz gives seconds 10.0.
        /// </summary>
        private static object DescribeFollowPcm(in BgmFollowPcmInfo p, AsioManager asio)
        {
            int sr = p.Key.SampleRate;
            object pool = null;
            var core = FollowCore(asio);
            // Id 0 means there is no native buffer, so the pool lookup is skipped and pool stays
            // null. Pool state numbers outside 1–4 are shown as their decimal text.
            if (p.Id != 0
                && core != null
                && core.TryReadFollowPcmStatus(p.Id, out PribeZa.NativeBridge.NativeAudioCoreInterop.SsAudioFollowPcmStatus u)
                && u.Found != 0)
            {
                string poolState;
                switch (u.State)
                {
                    case 1: poolState = "writing"; break;
                    case 2: poolState = "committed"; break;
                    case 3: poolState = "retired"; break;
                    case 4: poolState = "streaming"; break;
                    default: poolState = u.State.ToString(); break;
                }
                pool = new { state = poolState, pins = u.Pins, frames = u.Frames, capacityFrames = u.CapacityFrames };
            }
            string state;
            // Every state other than Loading or Ready is reported as failed.
            switch (p.State)
            {
                case BgmFollowPcmState.Loading: state = "loading"; break;
                case BgmFollowPcmState.Ready: state = "ready"; break;
                default: state = "failed"; break;
            }
            // soundId takes the first 8 characters of the hex key, or the whole text when it is
            // shorter, so Substring cannot throw. decodedSeconds uses ProgressFrames, seconds uses
            // the total Frames.
            return new
            {
                state,
                error = p.Error == BgmFollowPcmError.None ? null : BgmFollowPcmErrors.Name(p.Error),
                detail = p.Detail,
                fileName = p.FileName,
                soundId = p.Key.SoundIdHex.Length >= 8 ? p.Key.SoundIdHex.Substring(0, 8) : p.Key.SoundIdHex,
                kind = p.Key.Kind.ToString().ToLowerInvariant(),
                sampleRate = sr,
                id = p.Id == 0 ? null : $"{p.Id:x8}",
                channels = p.Channels,
                frames = p.Frames,
                seconds = sr <= 0 ? 0 : Math.Round(p.Frames / (double)sr, 3),
                decodedSeconds = sr <= 0 ? 0 : Math.Round(p.ProgressFrames / (double)sr, 2),
                holders = p.Holders,
                elapsedMs = Math.Round(p.ElapsedMs, 1),
                current = p.Current,
                pool
            };
        }

        /// <summary>
        /// Combines the service's render info for the member with the native follow status for that
        /// member's peer slot. It returns null only when both are absent; otherwise each missing
        /// half is null inside the result.
        /// </summary>
        private static object DescribeFollowRender(BgmFollowService service, RabbitHoleClient client,
            ConnectionInfo conn)
        {
            AsioManager asio = AsioManager.InstanceOrNull;
            BgmFollowService.RenderInfo r = service.GetRenderInfo(conn);
            // The sample rate comes from the native core and is 0 when the core is inactive, which
            // makes the reader historySeconds fields null.
            int monitorSampleRate = FollowCore(asio)?.SampleRate ?? 0;
            // The native slot index is looked up by user name; if there is no index, follow stays
            // null.
            object follow = client.TryGetNativePeerIndex(conn.UserName, out int idx)
                ? DescribeFollowNative(asio, idx, monitorSampleRate)
                : null;
            if (r == null && follow == null)
            {
                return null;
            }
            object peaksFile = null;
            if (r != null)
            {
                // Picks one failure detail in order. rate-mismatch shows both rates, for example
                // "R 48000 Hz / X 44100 Hz". format-mismatch shows the plan error. Otherwise a
                // failed phase shows the PCM detail, and any other case gives null.
                string failDetail = r.Reason == "rate-mismatch"
                    ? $"R {r.RemoteRate} Hz / X {r.LocalRate} Hz"
                    : r.Reason == "format-mismatch"
                        ? r.PlanError
                    : r.Phase == "failed"
                        ? r.Pcm?.Detail
                        : null;
                BgmFollowChannelPlan p = r.Plan;
                // release is null unless a release is in progress, and songTag is null without a
                // sound ID. configured appears only when Configured is set, with flag bits 0 and 1
                // as rockPeaks and rockPeaksLive. plan appears only when PlanValid is set, with
                // its four matrix values listed in order.
                peaksFile = new
                {
                    phase = r.Phase,
                    reason = r.Reason,
                    detail = failDetail,
                    addBack = r.AddBack,
                    request = new { drive = r.DriveRequest, sent = r.RequestStarted },
                    release = r.Releasing
                        ? new { ageMs = r.ReleaseAgeMs, awaitsMix = r.ReleaseAwaitsMix }
                        : null,
                    fileName = r.FileName,
                    fixedFile = r.FixedFile,
                    soundId = SongIdentity.ShortHex(r.SoundId, 8),
                    songTag = r.SoundId == null ? null : $"{r.SongTag:x8}",
                    peerIndex = r.PeerIndex,
                    configured = r.Configured ? new
                    {
                        goodIndex = r.ConfiguredIndex,
                        rockPeaks = (r.ConfiguredFlags & (1u << 0)) != 0,
                        rockPeaksLive = (r.ConfiguredFlags & (1u << 1)) != 0,
                        soundId = $"{r.ConfiguredPcmId:x8}",
                    } : null,
                    lastConfigureRc = r.LastConfigureRc,
                    plan = r.PlanValid ? new
                    {
                        songChannels = p.SongChannels,
                        programChannels = p.ProgramChannels,
                        sendChannels = p.SendChannels,
                        pcmKind = p.PcmKind.ToString().ToLowerInvariant(),
                        pcmChannels = p.PcmChannels,
                        m = new[] { p.M0, p.M1, p.M2, p.M3 },
                    } : null,
                    pcm = r.Pcm == null ? null : DescribeFollowPcm(r.Pcm.Value, asio),
                    transferSources = new
                    {
                        attached = r.IndexChanges,
                        tapRequests = r.PcmRequests,
                        lookups = r.Lookups,
                        songChanges = r.SongChanges
                    },
                    ageMs = r.AgeMs
                };
            }
            return new
            {
                peaksFile,
                follow
            };
        }

        /// <summary>
        /// Formats matcher stats. lastE3 and lastCorrelation are null until at least one window was
        /// judged good or bad. lastBgmRatio is null when Windows does not exceed FewFrames or when
        /// the ratio is infinite. The pass values appear only after a Passed verdict, and
        /// failWindow only after a Failed verdict.
        /// </summary>
        private static object DescribeFollowMatch(in BgmFollowMatchStats m)
        {
            return new
            {
                verdict = BgmFollowMatcher.VerdictName(m.Verdict),
                lastWindow = BgmFollowMatcher.WindowName(m.LastWindow),
                failWindow = m.Verdict == BgmFollowMatchVerdict.Failed
                    ? BgmFollowMatcher.WindowName(m.FailWindow) : null,
                windows = new
                {
                    total = m.Windows,
                    good = m.Good,
                    bad = m.Bad,
                    lagged = m.Lagged,
                    lowCorrelation = m.LowCorrelation,
                    fewFrames = m.FewFrames,
                    silent = m.Silent,
                    quiet = m.Quiet
                },
                goodMs = Math.Round(m.GoodMs),
                laggedMs = Math.Round(m.LaggedMs),
                judgedMs = Math.Round(m.JudgedMs),
                recentGoodMs = Math.Round(m.RecentGoodMs),
                lastE3 = m.Good + m.Bad <= 0 ? null : (double?)Math.Round(m.LastE3, 3),
                lastCorrelation = m.Good + m.Bad <= 0 ? null : (double?)Math.Round(m.LastCorrelation, 4),
                lastBgmRatio = m.Windows <= m.FewFrames || double.IsInfinity(m.LastBgmRatio)
                    ? null : (double?)Math.Round(m.LastBgmRatio, 3),
                passE3 = m.Verdict != BgmFollowMatchVerdict.Passed ? null : (double?)Math.Round(m.PassE3, 3),
                passCorrelation = m.Verdict != BgmFollowMatchVerdict.Passed
                    ? null : (double?)Math.Round(m.PassCorrelation, 4),
                lagRangeFrames = m.LagRangeFrames,
                framesPushed = m.FramesPushed,
                laggedE3 = DescribeLaggedE3(m.LaggedE3)
            };
        }

        /// <summary>
        /// Returns null when no lagged E3 values were recorded. Otherwise it lists eight buckets
        /// with their upper bound in frames, and Histogram must hold at least eight entries. An
        /// infinite bound is written as null, because JSON has no number for infinity.
        /// </summary>
        private static object DescribeLaggedE3(in BgmFollowLaggedE3 e)
        {
            if (e.Count == 0)
            {
                return null;
            }
            var buckets = new object[8];
            for (int i = 0; i < buckets.Length; i++)
            {
                double upper = BgmFollowLaggedE3.UpperFrames(i);
                buckets[i] = new
                {
                    upperFrames = double.IsInfinity(upper) ? null : (double?)upper,
                    count = e.Histogram[i]
                };
            }
            return new
            {
                count = e.Count,
                min = Math.Round(e.Min, 3),
                max = Math.Round(e.Max, 3),
                last = Math.Round(e.Last, 3),
                histogram = buckets
            };
        }

        /// <summary>
        /// Builds the receiver-side status from one ReceiverInfo snapshot, so every field reflects
        /// the same moment; it returns null when the service has no receiver for the member.
        /// prepare and songTag are null without a sound ID. configured is shown only when
        /// Configured is set, using the same flag bits as the render section. The transfer and
        /// segment sections come from their own helpers called with this snapshot.
        /// </summary>
        private static object DescribeFollowReceiver(BgmFollowService service, ConnectionInfo conn)
        {
            BgmFollowService.ReceiverInfo r = service.GetReceiverInfo(conn);
            if (r == null)
            {
                return null;
            }
            // WAV format fields mean something only after a successful read, so they are null in
            // every other state. localWav itself is null while the state is still its default
            // value.
            bool wavRead = r.LocalWav.State == BgmFollowLocalWavState.Read;
            // The release age and addBack are null unless the stage is Releasing. lastOutcome
            // stays null until at least one release has been counted.
            bool releasing = r.Stage == BgmFollowStage.Releasing;
            // match.attempt and match.stats stay null while MatchAttempt is 0, and lastFail stays
            // null while its At is 0. lastFail.at rebuilds a wall-clock time by subtracting the
            // age from the current local time; for example, an age of 90000 ms at 12:00:00 shows
            // 11:58:30. retry is null unless some time remains. The card notice monitor state
            // reuses the reader state names.
            return new
            {
                stage = BgmFollowReceiver.StageName(r.Stage),
                reason = r.Reason,
                stageAgeMs = r.StageAgeMs,
                soundId = SongIdentity.ShortHex(r.SoundId, 8),
                songTag = r.SoundId == null ? null : $"{r.SongTag:x8}",
                fileName = r.FileName,
                prepare = r.SoundId == null ? null : BgmFollowService.PrepareName(r.Prepare),
                prepareError = r.PrepareError,
                peerIndex = r.PeerIndex,
                configured = r.Configured ? new
                {
                    rockPeaks = (r.ConfiguredFlags & (1u << 0)) != 0,
                    rockPeaksLive = (r.ConfiguredFlags & (1u << 1)) != 0
                } : null,
                match = new
                {
                    wanted = r.WantMatch,
                    hasTap = r.HasTap,
                    skipped = r.MatchSkipped,
                    skipReason = r.MatchSkipReason,
                    sameSource = new
                    {
                        judged = r.SameSourceJudged,
                        block = r.SameSourceBlock,
                        localWav = r.LocalWav.State == default(BgmFollowLocalWavState) ? null : new
                        {
                            state = r.LocalWav.State.ToString().ToLowerInvariant(),
                            formatTag = wavRead ? (int?)(int)r.LocalWav.Format.FormatTag : null,
                            channels = wavRead ? (int?)r.LocalWav.Format.Channels : null,
                            sampleRate = wavRead ? (int?)r.LocalWav.Format.SampleRate : null,
                            bitsPerSample = wavRead ? (int?)r.LocalWav.Format.BitsPerSample : null
                        }
                    },
                    passed = r.PassedMatches,
                    attempt = r.MatchAttempt == 0 ? null : (long?)r.MatchAttempt,
                    stats = r.MatchAttempt == 0 ? null : DescribeFollowMatch(r.Match),
                    lastFail = r.LastMatchFail.At == 0 ? null : new
                    {
                        at = DateTime.Now.AddMilliseconds(-r.LastMatchFailAgeMs)
                            .ToString("HH:mm:ss", CultureInfo.InvariantCulture),
                        ageMs = r.LastMatchFailAgeMs,
                        soundId = SongIdentity.ShortHex(r.LastMatchFail.SoundId, 8),
                        failWindow = BgmFollowMatcher.WindowName(r.LastMatchFail.Stats.FailWindow),
                        lastE3 = Math.Round(r.LastMatchFail.Stats.LastE3, 3),
                        lastCorrelation = Math.Round(r.LastMatchFail.Stats.LastCorrelation, 4),
                        lastBgmRatio = double.IsFinite(r.LastMatchFail.Stats.LastBgmRatio)
                            ? (double?)Math.Round(r.LastMatchFail.Stats.LastBgmRatio, 3) : null,
                        windows = new
                        {
                            good = r.LastMatchFail.Stats.Good,
                            bad = r.LastMatchFail.Stats.Bad,
                            lagged = r.LastMatchFail.Stats.Lagged,
                            lowCorrelation = r.LastMatchFail.Stats.LowCorrelation,
                            fewFrames = r.LastMatchFail.Stats.FewFrames,
                            silent = r.LastMatchFail.Stats.Silent,
                            quiet = r.LastMatchFail.Stats.Quiet
                        },
                        laggedE3 = DescribeLaggedE3(r.LastMatchFail.Stats.LaggedE3)
                    },
                    tapReads = r.MatchTapReads,
                    tapDiscarded = r.MatchTapDiscarded
                },
                release = new
                {
                    active = releasing,
                    ageMs = releasing ? (long?)r.ReleaseAgeMs : null,
                    addBack = releasing ? (bool?)r.ReleaseAddBack : null,
                    lastReason = r.LastReleaseReason,
                    lastOutcome = r.Releases == 0 ? null : BgmFollowRelease.Name(r.LastReleaseOutcome)
                },
                retry = r.RetryRemainingMs <= 0 ? null : new
                {
                    reason = r.RetryReason,
                    remainingMs = r.RetryRemainingMs
                },
                pcm = r.Pcm == null ? null : DescribeFollowPcm(r.Pcm.Value, AsioManager.InstanceOrNull),
                transfer = DescribeFollowTransfer(r),
                segments = DescribeFollowSegments(r),
                cardNotice = r.CardNotice,
                cardNoticeState = new
                {
                    playing = r.CardNoticePlaying,
                    addBack = r.CardNoticeAddBack,
                    monitor = FollowReaderStateName(r.CardNoticeMonitorState),
                    monitorVoiceOnly = r.CardNoticeMonitorVoiceOnly,
                    falseForMs = r.CardNoticeFalseForMs
                },
                counts = new
                {
                    prepares = r.Prepares,
                    matches = r.Matches,
                    matchPasses = r.MatchPasses,
                    matchFails = r.MatchFails,
                    matchSkips = r.MatchSkips,
                    sameSourceSkips = r.SameSourceSkips,
                    requests = r.Requests,
                    follows = r.Follows,
                    releases = r.Releases,
                    unables = r.Unables
                },
                ageMs = r.AgeMs
            };
        }
    }
}
