/*
 * Builds and refreshes the per-peer buffer list in the settings window. For each remote peer it
 * gathers the applied size (manual override, session default, or an accepted peer request) and the
 * measured effective buffer, then lets SettingsValuePolicy decide whether the section shows. Row
 * controls are rebuilt only when a signature of peer names and flags changes. Otherwise only the
 * label texts are rewritten in place, matched to rows by index through peerBufferRowTexts. Static
 * helpers format a mixer-wide buffer target and find the largest effective buffer across streams.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace PribeZa;

public sealed partial class LSSS_Setting : Window
{
    private void RefreshPeerBufferOverridesStatus()
    {
        SessionManager session = SessionManager.Instance;
        AppSetting.SessionSetting s = appSetting.sessionSetting;
        // Falls back to 48000 when the mixer reports no positive rate, so row formatting always
        // receives a positive sample rate.
        int sampleRate = AudioMixer.SampleRate > 0 ? AudioMixer.SampleRate : 48000;
        // The native path is taken whenever an ASIO manager exists with a native core; effective
        // values then come from nativePeerBufferSamples instead of mixer streams.
        bool nativeOn = AsioManager.InstanceOrNull?.NativeCore is not null;

        var rows = new List<(string PeerName, int Applied, int? Effective, bool AutoTune, bool Manual, bool Accepted)>();
        // Skips the own connection and blank names, and collapses duplicate names into one row.
        // Ordinal sorting keeps row order stable between refreshes, which the index-based text
        // update below relies on.
        foreach (string peerName in session.Client.GetConnections()
            .Where(conn => !conn.IsMe && !string.IsNullOrWhiteSpace(conn.UserName))
            .Select(conn => conn.UserName)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(name => name, StringComparer.Ordinal))
        {
            int? manual = s.GetPeerBufferOverrideSamples(peerName);
            // Precedence is the manual override, else the session jitterBufferSize. An accepted
            // peer request then replaces both the size and the auto-tune flag.
            int applied = manual ?? s.jitterBufferSize;
            bool autoTune = s.autoTuneJitter;
            bool accepted = session.AcceptedPeerBufferRequests.TryGet(peerName, out AcceptedPeerBufferRequest? ar);
            if (accepted) { applied = ar!.AppliedFrames; autoTune = ar.AutoTune; }
            // Per-target buffer level. Native: the snapshot's per-peer
            // PeerBuffers. Managed: the stream's jitter buffer plus delay.
            // Present only once the peer has received audio.
            int? effective = null;
            if (nativeOn)
            {
                if (nativePeerBufferSamples.TryGetValue(peerName, out int nativeBuf)) effective = nativeBuf;
            }
            else
            {
                AudioStream? stream = session.PlaybackAudioMixer?.GetStream(peerName);
                // Summed as long and clamped so large values cannot overflow int, with negatives
                // counted as 0. For example, jitter 960 plus delay -5 gives 960.
                if (stream is not null && stream.LastSeqCounter > 0)
                    effective = (int)Math.Clamp((long)Math.Max(0, stream.JitterBufferSamples) + Math.Max(0, stream.DelaySamples), 0, int.MaxValue);
            }
            rows.Add((peerName, applied, effective, autoTune, manual is not null, accepted));
        }

        var badgeRows = rows
            .Select(row => (row.Manual, row.Accepted, row.Effective))
            .ToList();
        // Visibility depends only on the manual, accepted and effective values, not on names or
        // sizes.
        bool visible = SettingsValuePolicy.ShowsPeerBufferBreakdown(badgeRows);
        PeerBufferOverridesBorder.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        if (!visible) return;

        // Encodes each name with its manual and accepted flags. For example, a peer "A" with only
        // a manual override gives "A:10", so a flag change forces new badges.
        string signature = string.Join("|", rows.Select(row => $"{row.PeerName}:{(row.Manual ? 1 : 0)}{(row.Accepted ? 1 : 0)}"));
        if (signature != peerBufferRowsSignature)
        {
            peerBufferRowsSignature = signature;
            // Clearing both collections together keeps panel children and peerBufferRowTexts
            // aligned index for index with rows.
            PeerBufferOverridesPanel.Children.Clear();
            peerBufferRowTexts.Clear();
            foreach (var row in rows)
            {
                var grid = new Grid { ColumnSpacing = 8.0 };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(1.0, Microsoft.UI.Xaml.GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = Microsoft.UI.Xaml.GridLength.Auto });

                var label = new TextBlock { TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap, VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center };

                var badgeStack = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 4.0,
                    VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
                };

                if (row.Manual)
                {
                    badgeStack.Children.Add(CreatePeerBufferBadge(
                        "個別のバッファサイズ設定中",
                        "BadgePeerBufferBackgroundBrush",
                        "このメンバーだけ全体とは別のバッファサイズにしています。変えるときはメンバーカードの「遅延・音質の調整」の「この相手だけ個別の値にする」から。"));
                }

                if (row.Accepted)
                {
                    badgeStack.Children.Add(CreatePeerBufferBadge(
                        "相手の依頼で調整中",
                        "BadgeWarningBackgroundBrush",
                        "相手からの調整リクエストを受け入れている間は、その値を使います。下の「このセッションで受け入れている調整」で元に戻せます。"));
                }

                // Badges sit in the auto-width column 1, while the label fills the star column 0
                // and wraps.
                Grid.SetColumn(badgeStack, 1);
                grid.Children.Add(label);
                grid.Children.Add(badgeStack);
                PeerBufferOverridesPanel.Children.Add(grid);
                peerBufferRowTexts.Add(label);
            }
        }

        // Runs on every refresh, even without a rebuild. The matching signature guarantees the
        // same count and order, so index i stays valid. Text is assigned only when it differs.
        for (int i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            string text = SettingsValuePolicy.PeerBufferRowText(
                row.PeerName, row.Applied, row.Effective, row.AutoTune, sampleRate);
            if (peerBufferRowTexts[i].Text != text) peerBufferRowTexts[i].Text = text;
        }
    }

    /// <summary>
    /// Builds a small badge whose foreground and background follow the theme brushes named by
    /// resource key, with the tooltip attached to the border.
    /// </summary>
    private static Border CreatePeerBufferBadge(string label, string backgroundKey, string tooltip)
    {
        var text = UiStyles.Text(label, TextRole.Micro);
        text.Foreground = ThemeBrushes.Follow("BadgeForegroundBrush");
        text.TextWrapping = Microsoft.UI.Xaml.TextWrapping.NoWrap;
        var border = new Border
        {
            Background = ThemeBrushes.Follow(backgroundKey),
            CornerRadius = UiStyles.ControlCorner,
            Padding = new Microsoft.UI.Xaml.Thickness(6.0, 1.0, 6.0, 2.0),
            Child = text,
        };
        ToolTipService.SetToolTip(border, tooltip);
        return border;
    }

    private static string FormatEffectiveBufferSize(int? samples, int sampleRate)
    {
        return SettingsValuePolicy.EffectiveBufferText(samples, sampleRate);
    }

    // Largest jitter+delay across streams that have actually received audio,
    // or null when none.
    private static int? GetManagedEffectiveBufferSamples(AudioMixer mixer)
    {
        int? best = null;
        if (mixer is null) return null;
        foreach (KeyValuePair<string, AudioStream> kv in mixer.GetAllStreamsWithName())
        {
            AudioStream stream = kv.Value;
            if (stream.LastSeqCounter > 0)
            {
                int eff = (int)Math.Clamp(
                    (long)Math.Max(0, stream.JitterBufferSamples) +
                    Math.Max(0, stream.DelaySamples), 0, int.MaxValue);
                // The first qualifying stream starts from 0. The result stays null only when no
                // stream has LastSeqCounter above 0.
                best = Math.Max(best ?? 0, eff);
            }
        }
        return best;
    }

    // Jitter buffer target of the first stream that has received audio.
    // The auto-tune share is shown only when it exceeds 0.5 ms.
    private static string FormatMixerBufferTarget(AudioMixer mixer)
    {
        if (mixer == null) return "停止";
        int sr = AudioMixer.SampleRate;
        if (sr <= 0) return "n/a";
        AudioStream? stream = null;
        foreach (var kv in mixer.GetAllStreamsWithName())
        {
            if (kv.Value.LastSeqCounter > 0) { stream = kv.Value; break; }
        }
        if (stream == null)
        {
            // With no stream carrying audio, the mixer-level static size is shown. For example,
            // 480 samples at 48000 Hz is 10 ms; a value that rounds to 0 reports no peer
            // connected.
            int msStatic = (int)Math.Round(mixer.JitterBufferSamples * 1000.0 / sr);
            return msStatic <= 0 ? "なし (peer 未接続)" : $"{msStatic}ms (静的)";
        }
        double targetMs = stream.JitterBufferSamples * 1000.0 / sr;
        // Base = adaptive target in adaptive mode, else the static size.
        double staticMs = stream.AdaptiveJitter
            ? stream.AdaptiveTargetSamples * 1000.0 / sr
            : stream.StaticBaseJitterSamples * 1000.0 / sr;
        double extraMs = stream.AutoTuneExtraSamples * 1000.0 / sr;
        const double AutoTuneExtraThresholdMs = 0.5;
        // Example at 48000 Hz: target 576, base 528 and extra 48 samples give "12ms (base 11 +
        // auto 1)", since 1 ms exceeds the 0.5 ms threshold.
        if (stream.AutoTuneEnabled && extraMs > AutoTuneExtraThresholdMs)
            return $"{targetMs:0.#}ms (base {staticMs:0.#} + auto {extraMs:0.#})";
        return $"{targetMs:0.#}ms";
    }
}
