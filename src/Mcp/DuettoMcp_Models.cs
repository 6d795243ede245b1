/*
 * Flattens per-member link diagnostics and app-audio capture state into simple property bags for
 * machine-readable output. LinkPeerView.From copies one MemberDiagnostics and derives a
 * receiving-audio flag. AppAudioDiagnostics.From merges the app-audio setting with a capture
 * snapshot, counting sources per run state. LinkDiagnosisFinding has no logic and is only filled
 * in by callers. Nothing here holds shared state, so the factories can be called in any order.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;

namespace PribeZa.Mcp {
    /// <summary>メンバー1人分の推定ビュー（machine-output.md §4.17 相当）。</summary>
    public sealed class LinkPeerView {
        /// <summary>
        /// Defaults to false, so a view built without From stands for an absent member; From always
        /// sets it to true.
        /// </summary>
        public bool Exists { get; set; }
        public string Name { get; set; } = "";
        /// <summary>音声パケットを受信済みで、最終到着から 3000ms 以内か（到着時刻不明なら true）。</summary>
        public bool IsReceivingAudio { get; set; }
        /// <summary>最終パケット到着からの経過ms（到達自体が無ければ null）。</summary>
        public long? LastPlaybackPacketAgeMs { get; set; }
        /// <summary>pong ベースの RTT（ms）。無ければ null。</summary>
        public double? PingMs { get; set; }
        /// <summary>
        /// Kept separate from PingMs and copied through unchanged.
        /// </summary>
        public double? ProbeRttMs { get; set; }
        /// <summary>
        /// The flag and the two split values are copied independently, and nothing here checks that
        /// they agree.
        /// </summary>
        public bool HasSplitLatency { get; set; }
        public double? ForwardMs { get; set; }
        public double? BackwardMs { get; set; }
        public long LastMemberListUpdateAgeMs { get; set; }
        public long? PlaybackPacketsReceived { get; set; }

        public static LinkPeerView From(MemberDiagnostics member) {
            // A null member yields a null view, not a view with Exists false, so callers must
            // handle null.
            if (member == null) return null;
            // IsReceivingAudio is false when PlaybackStream is null, because the lifted comparison
            // null > 0 is false. With 12 packets it is false at an age of 4000 ms and true at 3000
            // ms.
            var v = new LinkPeerView {
                Name = member.Name,
                Exists = true,
                IsReceivingAudio = member.PlaybackStream?.ObservedPacketsReceived > 0
                                   && (member.LastPlaybackPacketAgeMs ?? 0) <= 3000,
                LastPlaybackPacketAgeMs = member.LastPlaybackPacketAgeMs,
                PingMs = member.PingMs,
                ProbeRttMs = member.ProbeRttMs,
                HasSplitLatency = member.HasSplitLatency,
                ForwardMs = member.ForwardMs,
                BackwardMs = member.BackwardMs,
                LastMemberListUpdateAgeMs = member.LastMemberListUpdateAgeMs,
                PlaybackPacketsReceived = member.PlaybackStream?.ObservedPacketsReceived,
            };
            return v;
        }
    }

    /// <summary>link_diagnose の診断項目（machine-output.md §4.18）。</summary>
    public sealed class LinkDiagnosisFinding {
        /// <summary>
        /// All text fields default to empty strings rather than null.
        /// </summary>
        public string Severity { get; set; } = "";
        public string Code { get; set; } = "";
        public string Title { get; set; } = "";
        public string Detail { get; set; } = "";
        public string SuggestedAction { get; set; } = "";
    }

    /// <summary>アプリ音声（app_audio_state）。正本は v3（machine-output.md §4.54）。</summary>
    public sealed class AppAudioDiagnostics {
        public int SelectedApps { get; set; }
        public string Mode { get; set; } = "";
        public bool NativeReady { get; set; }
        public string Unavailable { get; set; } = "";
        public int Sources { get; set; }
        public int SourcesRunning { get; set; }
        public int SourcesFailed { get; set; }
        /// <summary>
        /// Each state count is computed separately, so the three add up to Sources only if no other
        /// state occurs.
        /// </summary>
        public int SourcesNoProcess { get; set; }
        /// <summary>
        /// Empty when no source has failed.
        /// </summary>
        public string FirstFailureHr { get; set; } = "";
        public bool ToPeers { get; set; }
        public bool ToBroadcast { get; set; }
        public bool ToMonitor { get; set; }
        public bool PeersSuppressedForAll { get; set; }
        public bool LoopStopped { get; set; }
        public float LoopCorrelation { get; set; }
        public int LoopLagMs { get; set; }
        /// <summary>
        /// Total underruns summed over every source.
        /// </summary>
        public long FifoUnderruns { get; set; }

        /// <summary><see cref="AppSetting.AppAudioSetting"/> と <see cref="AppAudioCapture.Snapshot"/>
        /// から作る。設定が無効なら null。</summary>
        internal static AppAudioDiagnostics From(AppSetting.AppAudioSetting setting, AppAudioCapture.Snapshot snap) {
            // A disabled setting returns null without reading the snapshot.
            if (!setting.enabled) return null;
            // Only the first failed source in list order is reported.
            var firstFail = snap.Sources.FirstOrDefault(x => x.State == AppAudioCapture.SourceRunState.Failed);
            // Both HRESULTs use 8 uppercase hex digits, so ActivateHr 5 and InitializeHr 0 give
            // "0x00000005 / 0x00000000".
            return new AppAudioDiagnostics {
                Mode = snap.Mode,
                SelectedApps = setting.apps.Count,
                NativeReady = snap.NativeReady,
                Unavailable = snap.Unavailable,
                Sources = snap.Sources.Count,
                SourcesRunning = snap.Sources.Count(x => x.State == AppAudioCapture.SourceRunState.Running),
                SourcesFailed = snap.Sources.Count(x => x.State == AppAudioCapture.SourceRunState.Failed),
                SourcesNoProcess = snap.Sources.Count(x => x.State == AppAudioCapture.SourceRunState.NoProcess),
                FirstFailureHr = firstFail == null ? "" : $"0x{firstFail.ActivateHr:X8} / 0x{firstFail.InitializeHr:X8}",
                ToPeers = snap.ToPeers, ToBroadcast = snap.ToBroadcast, ToMonitor = snap.ToMonitor,
                PeersSuppressedForAll = snap.PeersSuppressedForAll,
                LoopStopped = snap.LoopStopped,
                LoopCorrelation = snap.LoopCorrelation, LoopLagMs = snap.LoopLagMs,
                FifoUnderruns = snap.Sources.Sum(x => x.FifoUnderruns),
            };
        }
    }
}
