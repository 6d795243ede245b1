/*
 * Renders recent records as text lines. Each line gives the age relative to nowT, the event name,
 * and the payload JSON written by TelemetryPendingStore.WritePayload into a reused byte buffer.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace PribeZa;

/// <summary>
/// 直近の記録を「-経過秒 イベント名 ペイロード(JSON)」の行に整形する。
/// </summary>
static class TelemetryRecentFormatter
{
    public static string Format(IReadOnlyList<TelemetryEntry> entries, long nowT)
    {
        var sb = new StringBuilder(entries.Count * 80);
        var buffer = new ArrayBufferWriter<byte>(256);
        foreach (var entry in entries)
        {
            buffer.Clear();
            // Disposing the writer flushes it, so WrittenSpan holds the complete JSON before it is
            // read below.
            using (var writer = new Utf8JsonWriter(buffer))
            {
                TelemetryPendingStore.WritePayload(writer, in entry);
            }

            // A future timestamp is clamped to zero. For example, nowT 5000 and T 3800 give 1.2,
            // shown as "-1.2s".
            double agoSec = Math.Max(0L, nowT - entry.T) / 1000d;
            sb.Append('-').Append(agoSec.ToString("0.0", CultureInfo.InvariantCulture)).Append("s ")
              .Append(TelemetrySchema.Names[(int)entry.Event]).Append(' ')
              .Append(Encoding.UTF8.GetString(buffer.WrittenSpan)).Append('\n');
        }
        return sb.ToString();
    }
}
