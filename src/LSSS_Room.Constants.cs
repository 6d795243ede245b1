using Microsoft.UI.Xaml;

namespace PribeZa;

// The room page's constants, the sync state it publishes for the MCP tools, and event handlers the
// generated Connect names.
public sealed partial class LSSS_Room
{
    // Timing (ms) and limits.
    private const int MicFxStripSettleMs = 3000;       // after entering, member list changes reopen the mic FX strip this long
    private const int SelfTailBgmHoldMs = 1500;        // the self card keeps its BGM tail this long after BGM stops
    private const double SelfTailLabelWidth = 44;      // width of the self card's tail label column
    private const int InviteLinkToastMs = 2000;
    private const int CopyRoomNameToastMs = 2000;
    private const int MaxRoomEmotes = 50;              // emotes shown at once on the room
    private const int RecommendedAsioBufferSamples = 128;
    private const double AudioQualityWindowSec = 10;   // audio quality is reported once per window
    private const double BroadcastFlowingLevel = 0.001; // a member's broadcast level above this counts as sound
    private const int FigureResendMs = 1000;
    private const int UploadMaxChars = 200_000;        // diagnosis report upload limits
    private const int UploadMaxUtf8Bytes = 512 * 1024;
    private const int SyncBlinkHalfPeriodMs = 500;     // the sync button blinks with this half period (matches syncBlinkTimer)
    private const int EmoteResendMs = 120;
    private const string SiteBaseUrl = "https://localhost/";
    private const float MonitorLatchQuietLevel = 0.01f; // monitor output below this counts as quiet
    private const double BgmTitleScrollPixelsPerSecond = 30;
    private const double PanHideReverbWidth = 80;      // the pan bar hides when the reverb column is narrower
    private const int CaptureSendBufferBytes = 4096;
    private const int FecMaxCombinedPayloadBytes = PribeZa.Mcp.ReceiveLossAdvice.FecMaxCombinedPayloadBytes;

    private string? lastNotifiedRoleWarning;

    // What the room shows about sync, read by the MCP tools and the monitor window.
    internal static string? CurrentAutoSyncStatus { get; private set; }
    internal static string? CurrentAutoHeldLabel { get; private set; }
    internal static string? CurrentEffectiveSyncPeer { get; private set; }
    internal static string? CurrentSyncBlinkMember { get; private set; }

    private void StatusTimer_Tick(object? sender, object e) => RunStatusTick();

    // The monitor sync warning explains the added monitor delay; its button opens the sync monitor.
    private void MonitorSyncWarning_Click(object sender, RoutedEventArgs e) => SyncMonButton_Click(sender, e);
}
