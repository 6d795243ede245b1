using System.Buffers;
using System.Text;
using System.Text.Json;
using MessagePack;

namespace PribeZa;

// The pending telemetry file: one JSON object per line carrying the session header and one event.
// Lines that cannot be parsed are dropped on the next upload.
internal sealed class TelemetryPendingStore
{
    // Batch bounds: authed 250 events / 56 KB of event lines, anonymous 150 / 28 KB.
    public const int AuthedBatchMax = 250;
    public const int AnonBatchMax   = 150;
    public const int AnonBatchBytes = 28 * 1024;
    public const int AuthedBatchBytes = 56 * 1024;

    private readonly string path;
    private readonly long maxBytes;
    // Guards reads and rewrites of the pending file.
    public SemaphoreSlim FileLock { get; } = new(1, 1);

    public TelemetryPendingStore(string path, long maxBytes = 1L << 20)
    {
        this.path = path;
        this.maxBytes = maxBytes;
    }

    public string FilePath => path;

    // Writes a whole finalized slice in one sequential append,
    // trimming the oldest complete lines afterward so the file stays within the size cap.
    public int Append(List<TelemetryEntry> entries, in TelemetrySessionHeader header)
    {
        if (entries.Count == 0) return 0;
        var sw = new ArrayBufferWriter<byte>(entries.Count * 128);
        foreach (var e in entries) { WriteLine(sw, e, header); sw.Write("\n"u8); }
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // FileShare.Read lets the pending file be read while the append is in progress; the whole
        // slice goes out in one Write so lines from one slice are not split across calls.
        using (var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read))
            stream.Write(sw.WrittenSpan);
        // The stream is closed first, so the trim measures, reads and replaces the whole file.
        // Returns how many lines the trim dropped, zero when the file is still within the cap.
        return TrimToLimit();
    }

    // Trims oldest complete lines only when the cap is exceeded (never on steady-state appends).
    private int TrimToLimit()
    {
        var info = new FileInfo(path);
        if (!info.Exists || info.Length <= maxBytes) return 0;
        var lines = File.ReadAllLines(path, Encoding.UTF8);   // decodes whole lines only
        long size = info.Length;
        int drop = 0;
        // Trims down to 80% of the cap, not just below it, so the next few appends do not trigger
        // another full rewrite. Each line costs its UTF-8 bytes plus one for the newline; with a 1
        // MiB cap the loop stops once the total is at most 838,860 bytes.
        while (drop < lines.Length && size > maxBytes * 8L / 10) { size -= Encoding.UTF8.GetByteCount(lines[drop]) + 1; drop++; }
        // All lines can be dropped here, in which case the file is deleted rather than left empty.
        WriteLinesAtomically(lines.AsSpan(drop));
        return drop;
    }

    private static void WriteLine(ArrayBufferWriter<byte> buffer, in TelemetryEntry e, in TelemetrySessionHeader h)
    {
        using var writer = new Utf8JsonWriter(buffer);
        writer.WriteStartObject();
        writer.WriteString("sid", h.SessionId);
        writer.WriteNumber("st", h.StartUnixSec);
        writer.WriteString("v", h.Version);
        writer.WriteString("e", TelemetrySchema.Names[(int)e.Event]);
        writer.WriteNumber("t", e.T);
        writer.WriteNumber("seq", e.Seq);
        writer.WritePropertyName("p");
        WritePayload(writer, e);
        writer.WriteEndObject();
    }

    // Payload object of closed primitives ordered as in the event's key table, optional keys
    // omitted when absent; non-finite and Na sentinels treated as absent. Text is sanitized.
    internal static void WritePayload(Utf8JsonWriter w, in TelemetryEntry e)
    {
        w.WriteStartObject();
        int ti = 0; int ni = 0;
        foreach (var key in TelemetrySchema.Keys[(int)e.Event])
        {
            if (key.IsText)
            {
                // Text and number slots are consumed in separate sequences, so the key table order
                // must match how the entry stores each kind.
                var text = e.Text(ti++);
                if (text != null)
                    w.WriteString(key.Name, key.Kind == TelemetryValueKind.LongText
                        ? TelemetrySchema.SanitizeLong(text) : TelemetrySchema.Sanitize(text));
            }
            else
            {
                double v = e.Number(ni++);
                // NaN is the "absent" sentinel, and infinity cannot be written as a JSON number,
                // so both skip the key.
                if (double.IsNaN(v) || double.IsInfinity(v)) continue;   // sentinel or non-finite
                if (key.Kind == TelemetryValueKind.Bool) w.WriteBoolean(key.Name, v != 0);
                else w.WriteNumber(key.Name, Math.Round(v));
            }
        }
        w.WriteEndObject();
    }

    public bool HasPending()
    {
        var info = new FileInfo(path);
        return info.Exists && info.Length > 0;
    }

    // Discards the file whole.
    public void Delete()
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (IOException) { }
    }

    // Reads under the lock, sends grouped batches (one attempt each) with no lock held, then
    // removes every line not held back for a retry, preserving order.
    public async Task<int> UploadAsync(
        string installId, bool anon, long dropped,
        Func<byte[], bool, CancellationToken, Task<TelemetryUploadResult>> send,
        CancellationToken ct)
    {
        await FileLock.WaitAsync(ct).ConfigureAwait(false);
        string[] lines;
        // Lines are only read under the lock; the sends run unlocked so appends are not blocked by
        // network calls.
        try { if (!HasPending()) return 0; lines = File.ReadAllLines(path, Encoding.UTF8); }
        finally { FileLock.Release(); }

        var order = new List<string>();
        var groups = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        var parsed = new JsonDocument[lines.Length];
        var lineBytes = new int[lines.Length];
        try
        {
            for (int i = 0; i < lines.Length; i++)
            {
                // Empty and unparseable lines are never marked kept, so the rewrite drops them.
                if (lines[i].Length == 0) continue;
                lineBytes[i] = Encoding.UTF8.GetByteCount(lines[i]);
                JsonDocument doc;
                try { doc = JsonDocument.Parse(lines[i]); } catch (JsonException) { continue; }
                parsed[i] = doc;
                // Lines without a string sid are parsed but never grouped, so they are neither
                // sent nor kept.
                if (doc.RootElement.TryGetProperty("sid", out var sid) && sid.GetString() is { } sidKey)
                {
                    // order records each session's first appearance, so batches go out in file
                    // order of sessions.
                    if (!groups.TryGetValue(sidKey, out var idxs)) { groups[sidKey] = idxs = []; order.Add(sidKey); }
                    idxs.Add(i);
                }
            }

            int max = anon ? AnonBatchMax : AuthedBatchMax;
            int budget = anon ? AnonBatchBytes : AuthedBatchBytes;
            var keep = new bool[lines.Length];
            int sent = 0;
            bool stop = false;
            Exception? failure = null;
            foreach (var sid in order)
            {
                var idxs = groups[sid];
                int n = 0;
                for (int pos = 0; pos < idxs.Count; pos += n)
                {
                    n = BatchCount(lineBytes, idxs, pos, max, budget);
                    // After a Retry, no further sends are tried; every later batch is kept in full
                    // for the next upload.
                    if (stop) { for (int j = 0; j < n; j++) keep[idxs[pos + j]] = true; continue; }
                    var body = BuildBatch(installId, parsed, idxs, pos, n, dropped);
                    TelemetryUploadResult result;
                    // A send that throws (the caller cancelled) is kept like a Retry; the rewrite below
                    // still runs, and the exception is rethrown after it.
                    try { result = await send(body, anon, ct).ConfigureAwait(false); }
                    catch (Exception ex) { failure = ex; result = TelemetryUploadResult.Retry; }
                    if (result == TelemetryUploadResult.Retry) { for (int j = 0; j < n; j++) keep[idxs[pos + j]] = true; stop = true; continue; }
                    // Results other than Delivered and Retry still drop the lines, since they are
                    // not kept, but they are not counted as sent.
                    if (result == TelemetryUploadResult.Ok) sent += n;
                    // Reset after any attempted batch, so the dropped count is reported only once
                    // even when that batch is not delivered.
                    dropped = 0;   // attached to the first batch sent
                }
            }

            // Rewrite with a fresh read so lines appended mid-flight are never lost; kept lines keep order.
            var remaining = new List<string>();
            for (int i = 0; i < lines.Length; i++) if (keep[i]) remaining.Add(lines[i]);
            // CancellationToken.None: once batches have gone out, the rewrite must happen even if
            // the caller cancels, or delivered lines would be sent again.
            await FileLock.WaitAsync(CancellationToken.None).ConfigureAwait(false);
            try
            {
                var fresh = File.Exists(path) ? File.ReadAllLines(path, Encoding.UTF8) : [];
                // New lines are carried over only when the file still starts with exactly the
                // lines read; if it was trimmed or replaced meanwhile, only kept lines survive.
                if (fresh.Length > lines.Length && fresh.AsSpan(0, lines.Length).SequenceEqual(lines))
                    remaining.AddRange(fresh.AsSpan(lines.Length).ToArray());
                WriteLinesAtomically(remaining.ToArray());
            }
            finally { FileLock.Release(); }
            if (failure != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(failure);
            return sent;
        }
        finally { foreach (var d in parsed) d?.Dispose(); }
    }

    // Consecutive occurrence lines from pos: a batch holds at most max (250 authed / 150 anon) and
    // at most budget bytes of event lines; at least one line is always taken.
    internal static int BatchCount(int[] lineBytes, List<int> list, int start, int max, int budget)
    {
        int n = 0; long bytes = 0;
        while (start + n < list.Count && n < max)
        {
            int b = lineBytes[list[start + n]];
            // A single line larger than the budget still forms a batch of one, so the loop in
            // UploadAsync always advances.
            if (n > 0 && bytes + b > budget) break;
            bytes += b; n++;
        }
        return n;
    }

    private static byte[] BuildBatch(string installId, JsonDocument[] parsed, List<int> indexes, int start, int n, long dropped)
    {
        // The session header comes from the first line; every line in the group shares the same
        // sid, so this is representative.
        var head = parsed[indexes[start]].RootElement;
        var buffer = new ArrayBufferWriter<byte>(n * 128 + 256);
        using (var w = new Utf8JsonWriter(buffer))
        {
            w.WriteStartObject();
            w.WriteString("iid", installId);
            w.WriteString("sid", head.GetProperty("sid").GetString());
            w.WriteNumber("st", head.GetProperty("st").GetInt64());
            w.WriteString("v", head.GetProperty("v").GetString());
            w.WriteNumber("dropped", dropped);
            w.WritePropertyName("events");
            w.WriteStartArray();
            for (int j = 0; j < n; j++)
            {
                var e = parsed[indexes[start + j]].RootElement;
                w.WriteStartObject();
                w.WritePropertyName("e");   e.GetProperty("e").WriteTo(w);
                w.WritePropertyName("t");   e.GetProperty("t").WriteTo(w);
                w.WritePropertyName("seq"); e.GetProperty("seq").WriteTo(w);
                if (e.TryGetProperty("p", out var payload))
                { w.WritePropertyName("p"); payload.WriteTo(w); }
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteEndObject();
        }
        return buffer.WrittenSpan.ToArray();
    }

    private void WriteLinesAtomically(ReadOnlySpan<string> lines)
    {
        if (lines.Length == 0) { Delete(); return; }
        string temp = path + ".tmp";
        using (var stream = new StreamWriter(temp, false, new UTF8Encoding(false)))
        { foreach (var line in lines) { stream.Write(line); stream.Write('\n'); } }
        // Writing to a temp file then replacing means a crash leaves either the old or the new
        // file, never a half-written one.
        File.Move(temp, path, true);
    }
}
