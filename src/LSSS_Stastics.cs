/*
 * Shows one member's connection figures, refreshed by a one-second dispatcher timer that stops
 * when the window closes. Each refresh finds the member by name in the session client's connection
 * snapshot, skipping the local entry. It then writes latencies and the receive and send rates into
 * one selectable monospace text.
 */
using System.Globalization;
using System.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace PribeZa;

/// <summary>
/// One member's figures (opened from the member card): latency and what arrives in each direction,
/// read from the member's connection once a second and shown as one text.
/// </summary>
public sealed class LSSS_Stastics : Window
{
    /// <summary>
    /// Matched by user name on every refresh, so a reconnection under the same name is picked up
    /// again; if names repeat, the first non-local match wins.
    /// </summary>
    private readonly string memberName;
    private readonly TextBlock text = new() { FontFamily = AppFonts.XamlFontFamily(FontRole.Monospace), IsTextSelectionEnabled = true };

    public LSSS_Stastics(string memberName)
    {
        this.memberName = memberName;
        Title = $"{memberName} の統計";
        Content = new ScrollViewer { Content = text, Padding = new Thickness(12) };
        WindowGroup.Register(this);

        var timer = DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromSeconds(1);
        timer.Tick += (_, _) => Refresh();
        WindowEventHooks.AddClosed(this, (_, _) => timer.Stop());
        timer.Start();
        // Runs once right away so the text is filled before the first tick, a second later.
        Refresh();
    }

    private void Refresh()
    {
        ConnectionInfo? conn = null;
        // A null client gives an empty sequence, so the window shows the not-connected text.
        foreach (var c in SessionManager.Instance.Client?.GetConnectionSnapshot() ?? [])
            if (!c.IsMe && c.UserName == memberName) { conn = c; break; }
        if (conn == null)
        {
            text.Text = "接続していません";
            return;
        }

        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var rx = conn.GetLocalRate(now, 10_000);
        var tx = conn.GetRemoteRate(now, 10_000);
        var sb = new StringBuilder();
        sb.AppendLine(CultureInfo.InvariantCulture, $"ping            {conn.PingTime:F1} ms");
        sb.AppendLine(CultureInfo.InvariantCulture, $"音声の往復      {conn.ProbeRttMs:F1} ms");
        sb.AppendLine(CultureInfo.InvariantCulture, $"回線の往復      {conn.NetRttMs:F1} ms");
        sb.AppendLine(CultureInfo.InvariantCulture, $"自分→相手      {conn.ForwardLatencyMs:F1} ms");
        sb.AppendLine(CultureInfo.InvariantCulture, $"相手→自分      {conn.BackwardLatencyMs:F1} ms");
        sb.AppendLine();
        AppendRate(sb, "受信 (相手→自分)", rx);
        AppendRate(sb, "送信 (自分→相手)", tx);
        text.Text = sb.ToString();
    }

    private static void AppendRate(StringBuilder sb, string label, ConnectionInfo.RemoteRateSnapshot r)
    {
        sb.AppendLine(label);
        // Until a snapshot is valid only the label and a waiting line print, never figures from
        // it.
        if (!r.Valid)
        {
            sb.AppendLine("  計測待ち");
            return;
        }
        sb.AppendLine(CultureInfo.InvariantCulture, $"  パケット        {r.PacketsPerSec:F0} /s");
        // P2 with invariant culture turns a fraction into a percent: 0.0123 prints as "1.23 %".
        sb.AppendLine(CultureInfo.InvariantCulture, $"  途切れ          {r.UnderrunRate:P2}");
        sb.AppendLine(CultureInfo.InvariantCulture, $"  抜け            {r.SeqSkipRate:P2}");
    }
}
