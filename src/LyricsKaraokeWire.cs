/*
 * Holds small UI and protocol helpers. A confirmation dialog ends the world for everyone, and a
 * timed hook brings the main window forward when a dialog opens on it. The karaoke lyrics wire
 * format flows TryReadFile, then Encode, then TryPack on the sending side and TryDecode on the
 * receiving side. The frame is one format byte followed by deflated JSON, capped at 1 MiB
 * uncompressed and 255 chunks. The sync predicates decide support, acceptance of incoming packets
 * and resending.
 */
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.Storage.Pickers;
using Microsoft.UI.Dispatching;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.Windows.AppNotifications;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.IO;
using System.IO.Compression;
using System.Text;
using WinRT.Interop;

namespace PribeZa;

internal static class WorldEndForAllDialog
{
    /// <summary>
    /// True only for the primary button; the default button is Close, so the default action
    /// cancels.
    /// </summary>
    public static async Task<bool> ConfirmAsync(XamlRoot root)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = "ワールドを全員分終了しますか？",
            Content = "メンバーのワールドの窓も閉じます。いまの状態は保存されます。\n自分の画面だけ閉じるときは、ワールドの窓の × で閉じてください (メンバーのワールドは続きます)。",
            PrimaryButtonText = "全員分終了する",
            CloseButtonText = "キャンセル",
            DefaultButton = ContentDialogButton.Close,
        };
        return await DialogHost.ShowAsync(dialog, null) == ContentDialogResult.Primary;
    }
}

/// <summary>
/// Arm opens a 20-second window. The first dialog shown on the main window's XamlRoot within it
/// brings that window to the front and disarms.
/// </summary>
internal static class RoomMenuDialogFront
{
    static readonly TimeSpan ArmFor = TimeSpan.FromSeconds(20);
    static long armedUntil;
    static bool hooked;

    internal static void Arm()
    {
        // Calling Arm again extends the window; TickCount64 is monotonic, so clock changes do not
        // affect it.
        armedUntil = Environment.TickCount64 + (long)ArmFor.TotalMilliseconds;
        // The handler is subscribed at most once and is never removed.
        if (hooked) return;
        hooked = true;
        DialogHost.Showing += OnShowing;
    }

    static void OnShowing(ContentDialog dialog)
    {
        if (Environment.TickCount64 > armedUntil) return;
        var main = App.MainWindow;
        if (main is null || dialog.XamlRoot is null
            || !ReferenceEquals(dialog.XamlRoot, main.Content?.XamlRoot)) return;
        // Zeroing makes later dialogs fail the expiry check, so each Arm triggers at most once.
        armedUntil = 0;
        string result = MainWindowForeground.BringToFront();
        AppLog.Info("World", "room menu dialog: bring room window to front (" + result + ")");
    }
}

internal static class LyricsKaraokeWire
{
    public const byte FormatDeflateJson = 1;
    /// <summary>
    /// The limit applies both to the file read here and to the decompressed JSON in TryDecode.
    /// </summary>
    public const int MaxJsonBytes = 1024 * 1024;
    public const int MaxChunks = 255;

    /// <summary>
    /// No BOM preamble, and it throws on invalid bytes instead of substituting characters.
    /// </summary>
    static readonly UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>
    /// An empty path or a missing file returns false with problem still null, so callers can tell
    /// absence from an unreadable or oversized file.
    /// </summary>
    public static bool TryReadFile(string path, out byte[] json, out string? problem)
    {
        json = Array.Empty<byte>();
        problem = null;
        if (string.IsNullOrEmpty(path)) return false;
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists) return false;
            if (info.Length > MaxJsonBytes)
            {
                problem = $"大きすぎます ({info.Length / 1024}KB、上限 {MaxJsonBytes / 1024}KB)";
                return false;
            }
            byte[] bytes = File.ReadAllBytes(path);
            // Checked again after reading because the file can change between the size check and
            // the read.
            if (bytes.Length > MaxJsonBytes)
            {
                problem = $"大きすぎます ({bytes.Length / 1024}KB、上限 {MaxJsonBytes / 1024}KB)";
                return false;
            }
            if (bytes.Length == 0)
            {
                problem = "空のファイルです";
                return false;
            }
            json = bytes;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or NotSupportedException or ArgumentException or System.Security.SecurityException)
        {
            problem = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// The output is the format byte followed by a raw deflate stream. The deflate stream is
    /// disposed before ToArray so its final block is flushed into the buffer.
    /// </summary>
    public static byte[] Encode(ReadOnlySpan<byte> json)
    {
        using var buffer = new MemoryStream();
        buffer.WriteByte(FormatDeflateJson);
        using (var deflate = new DeflateStream(buffer, CompressionLevel.Optimal, leaveOpen: true))
            deflate.Write(json);
        return buffer.ToArray();
    }

    /// <summary>
    /// Ceiling division with a minimum of one chunk; for example 1000 bytes at 300 per chunk gives
    /// (1000+299)/300 = 4. A non-positive size returns int.MaxValue so TryPack rejects it.
    /// </summary>
    public static int ChunkCount(int bodyLength, int chunkPayloadSize)
    {
        if (chunkPayloadSize <= 0) return int.MaxValue;
        return Math.Max(1, (bodyLength + chunkPayloadSize - 1) / chunkPayloadSize);
    }

    public static bool TryPack(uint songHash, byte[] body, int chunkPayloadSize, out List<byte[]> chunks)
    {
        chunks = new List<byte[]>();
        if (body is null || body.Length == 0 || chunkPayloadSize <= 0) return false;
        // At 1000 bytes per chunk, bodies above 255,000 bytes fail here; on failure chunks stays
        // an empty list.
        if (ChunkCount(body.Length, chunkPayloadSize) > MaxChunks) return false;
        chunks = LyricsProtocol.PackBytes(songHash, body, chunkPayloadSize);
        return true;
    }

    public static bool TryDecode(ReadOnlySpan<byte> body, out string json)
    {
        json = "";
        // Needs the format byte plus at least one compressed byte.
        if (body.Length < 2 || body[0] != FormatDeflateJson) return false;
        using var output = new MemoryStream();
        try
        {
            using var input = new MemoryStream(body[1..].ToArray());
            using var deflate = new DeflateStream(input, CompressionMode.Decompress);
            var chunk = new byte[16384];
            int read;
            while ((read = deflate.Read(chunk, 0, chunk.Length)) > 0)
            {
                // Checked before each write, so a body that inflates past 1 MiB is rejected
                // without buffering beyond the limit.
                if (output.Length + read > MaxJsonBytes) return false;
                output.Write(chunk, 0, read);
            }
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or NotSupportedException)
        {
            return false;
        }
        ReadOnlySpan<byte> text = output.GetBuffer().AsSpan(0, (int)output.Length);
        // A UTF-8 BOM is stripped before the strict decode; content that is only a BOM is then
        // rejected as empty.
        if (text.Length >= 3 && text[0] == 0xEF && text[1] == 0xBB && text[2] == 0xBF)
            text = text[3..];
        if (text.IsEmpty) return false;
        try
        {
            json = StrictUtf8.GetString(text);
        }
        catch (DecoderFallbackException)
        {
            return false;
        }
        return true;
    }
}

internal static class LyricsKaraokeSync
{
    public static bool SupportsKaraokeData(bool capabilitiesKnown, byte capabilities)
    {
        // Requires known capabilities and the 0x10 bit; unknown capabilities always mean no
        // support.
        return capabilitiesKnown && (capabilities & 0x10) != 0;
    }

    public static bool ShouldAccept(bool isReceiver, bool fromActiveSender, Guid? activeSessionId,
        ulong activeLyricsRevision, Guid packetSessionId, ulong packetLyricsRevision)
    {
        // Every condition must hold; a null active session rejects all packets, and a differing
        // revision rejects even from the right sender.
        return isReceiver && fromActiveSender
            && activeSessionId.HasValue && activeSessionId.Value == packetSessionId
            && activeLyricsRevision == packetLyricsRevision;
    }

    public static bool ShouldResendInSession(bool isReceiver, bool hasOutboundSession, bool isEditing,
        string outboundText, string currentText)
    {
        // Only a sender, not a receiver, with an outbound session and not editing resends. It does
        // so when the sent and current text are equal, with null treated as empty.
        if (!isReceiver && hasOutboundSession && !isEditing)
            return string.Equals(outboundText ?? "", currentText ?? "", StringComparison.Ordinal);
        return false;
    }
}
