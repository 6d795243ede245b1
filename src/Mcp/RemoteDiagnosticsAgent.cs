/*
 * Fetches diagnostics snapshots and history from other room members and answers the same requests
 * from them, over either the client relay or an active cloud room session. A request gets a fresh
 * id and a waiting completion source in `pending`. The payload is sent, and the caller awaits
 * either the matching "response" message or a timeout that resolves the same entry. Incoming
 * "request" messages run on the thread pool. There they pass an address check, a consent check and
 * a per-requester rate limit before a snapshot or history is encoded and sent back. Payloads
 * travel as Base64 text of gzip-compressed JSON, and decoding stops at a fixed size limit.
 */
using System;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

/*
 * 멤버 로컬 진단 원격 조회 [역할: MCP/원격진단 계층]
 * [입력] SessionManager Client Diag,CloudRoom Diag AppSetting mcp
 * [출력] RemoteDiagnosticsResult RemoteDiagnosticsRequestNotice
 * [사용] LocalDiagnosticsCollector RemoteDiagnosticsConsent
 * [부작용] Diag relay 송수신, pending 컨테이너
 */
namespace PribeZa.Mcp;

/// <summary>
/// Requests local diagnostics snapshots from other room members over the existing relay.
/// Remote responders must be explicitly opted in.
/// </summary>
public sealed class RemoteDiagnosticsAgent
{
    /// <summary>
    /// Minimum gap between two served requests from one requester. The retry loop waits this long
    /// plus 100 ms, so a retry is not refused by the responder's rate limit.
    /// </summary>
    const int MinRequestIntervalMs = 2000;
    static RemoteDiagnosticsAgent? instance;

    /// <summary>
    /// Open requests keyed by request id. Whichever path removes an entry first wins: response,
    /// relay error, timeout, or the `finally` block. Any later message for that id is dropped.
    /// </summary>
    readonly ConcurrentDictionary<string, TaskCompletionSource<RemoteDiagnosticsResult>> pending = new();
    /// <summary>
    /// Last served time per requester, in `Environment.TickCount64` milliseconds. A value of 0
    /// means the requester has no earlier served request.
    /// </summary>
    readonly ConcurrentDictionary<string, long> lastRequestByRequester = new();
    /// <summary>
    /// Shared by encode and decode. Null members are still written, and NaN or Infinity doubles
    /// round-trip as named literals instead of failing serialization.
    /// </summary>
    readonly JsonSerializerOptions jsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };
    /// <summary>
    /// Set to 1 by the first `Start` call, so relay handlers are attached only once.
    /// </summary>
    int started;

    /// <summary>
    /// Created lazily on first access. Callers reach the agent only through this property because
    /// the constructor is private.
    /// </summary>
    public static RemoteDiagnosticsAgent Instance => instance ??= new RemoteDiagnosticsAgent();

    /// <summary>
    /// Fires on a background thread when a diagnostics request addressed to this client arrives,
    /// whether or not it is allowed. Consumers (Settings UI) should marshal onto the UI thread.
    /// </summary>
    public event Action<RemoteDiagnosticsRequestNotice>? DiagnosticsRequestReceived;

    private RemoteDiagnosticsAgent() { }

    public void Start()
    {
        // `Exchange` returns the old value, so only the call that flips 0 to 1 subscribes.
        // `InspectMemberAsync` and the relay handler can both call `Start` freely.
        if (Interlocked.Exchange(ref started, 1) == 1)
            return;
        SessionManager.Instance.Client.OnReceiveDiagnosticsRelay += OnReceiveDiagnosticsRelay;
        SessionManager.Instance.CloudRoom.OnDiag += OnReceiveCloudDiag;
    }

    // Cloud rooms deliver diag through the cloud room session, normalized into
    // DiagnosticsRelayMessage so the request/response state machine is transport-agnostic.
    // Source name/room are display/attribution only.
    private void OnReceiveCloudDiag(string fromUserId, string requestId, string kind, string payload)
    {
        RabbitHoleClient client = SessionManager.Instance.Client;
        ConnectionInfo? my = client.GetMyConnection();
        // A cloud "error" message carries no snapshot. It resolves the waiting request at once
        // with `Received` and `TimedOut` both false, instead of letting it wait for the timeout.
        if (string.Equals(kind, "error", StringComparison.OrdinalIgnoreCase))
        {
            if (pending.TryRemove(requestId, out TaskCompletionSource<RemoteDiagnosticsResult>? cloudTcs))
                cloudTcs.TrySetResult(new RemoteDiagnosticsResult
                { RequestId = requestId, Requester = my?.UserName ?? "", Target = "", Received = false, TimedOut = false, Error = "relay error: " + payload });
            return;
        }
        // Falls back to the raw user id when no current connection has that id. `Source` is then
        // the id, and replies and the rate limit use it as the name.
        string sourceName = fromUserId;
        foreach (ConnectionInfo c in client.GetConnections())
            if (c.UserId == fromUserId) { sourceName = c.UserName; break; }

        // `Target` is set to this client's own name, so the address check in `ReplySnapshot`
        // passes for every cloud delivery.
        OnReceiveDiagnosticsRelay(new DiagnosticsRelayMessage
        {
            RoomName = my?.RoomName ?? "",
            Source = sourceName,
            SourceUserId = fromUserId,
            Target = my?.UserName ?? "",
            RequestId = requestId,
            Kind = kind,
            Payload = payload
        });
    }

    private void SendRelay(RabbitHoleClient client, string roomName, string myName, string targetName, string targetUserId,
        string requestId, string kind, string payload)
    {
        // Active cloud rooms route diag through the cloud room session keyed by user id;
        // other rooms keep the relay.
        CloudRoomSession cloud = SessionManager.Instance.CloudRoom;
        // The cloud path needs the target's user id. An empty id falls through to the name-based
        // relay even while a cloud room is active.
        if (cloud.IsActive && !string.IsNullOrEmpty(targetUserId))
        {
            // Not awaited, so `SendRelay` returns before the cloud send completes.
            TaskExtensions.Forget(cloud.SendDiagAsync(targetUserId, requestId, kind, payload), "RemoteDiagnostics.SendDiag");
            return;
        }
        client.SendDiagnosticsRelay(roomName, myName, targetName, requestId, kind, payload);
    }

    /// <summary>
    /// The result comes from the last attempt. A response, a relay error or a decode failure ends
    /// the loop at once; only timeouts are retried.
    /// </summary>
    public async Task<RemoteDiagnosticsResult> InspectMemberAsync(string memberName, int timeoutMs, int retryCount = 0, bool includeHistory = false, int historyWindowSec = 120)
    {
        Start();
        if (string.IsNullOrWhiteSpace(memberName))
            throw new ArgumentException("memberName is required.");

        RabbitHoleClient client = SessionManager.Instance.Client;
        ConnectionInfo? my = client.GetMyConnection();
        if (my is null)
            throw new InvalidOperationException("Not connected to a room.");

        ConnectionInfo? target = client.GetConnectionByName(memberName);
        if (target is null)
            throw new ArgumentException("Member not found: " + memberName);
        // Inspecting yourself skips the relay. The snapshot is collected in-process, and the
        // request id stays empty.
        if (target.IsMe || string.Equals(target.UserName, my.UserName, StringComparison.Ordinal))
        {
            return new RemoteDiagnosticsResult
            {
                RequestId = "",
                Requester = my.UserName,
                Target = my.UserName,
                Received = true,
                TimedOut = false,
                AttemptCount = 1,
                Snapshot = LocalDiagnosticsCollector.Collect(true),
                History = includeHistory ? DiagnosticsHistory.Instance.Query(my.UserName, historyWindowSec) : null
            };
        }

        // Example: `retryCount` 5 is clamped to 3, giving 4 attempts; -1 is clamped to 0, giving 1
        // attempt.
        int attempts = Math.Clamp(retryCount, 0, 3) + 1;
        RemoteDiagnosticsResult? lastResult = null;
        for (int attempt = 1; attempt <= attempts; attempt++)
        {
            long attemptStarted = Environment.TickCount64;
            RemoteDiagnosticsResult result = await SendInspectRequestAsync(client, my, target, timeoutMs, includeHistory, historyWindowSec).ConfigureAwait(false);
            result.AttemptCount = attempt;
            lastResult = result;
            if (!result.TimedOut || attempt == attempts)
                return result;

            // Pads each attempt to 2100 ms from its start. An attempt that timed out after 1500 ms
            // waits 600 ms; one that took 3000 ms waits 0 ms.
            long remainingMs = Math.Max(0, MinRequestIntervalMs + 100 - (Environment.TickCount64 - attemptStarted));
            if (remainingMs > 0)
                await Task.Delay((int)remainingMs).ConfigureAwait(false);
        }
        return lastResult ?? new RemoteDiagnosticsResult { Requester = my.UserName, Target = target.UserName, Received = false, TimedOut = true, Error = "timeout", AttemptCount = attempts };
    }

    public Task<RemoteDiagnosticsResult> GetMemberHistoryAsync(string memberName, int windowSec, int timeoutMs, int retryCount = 0)
        => InspectMemberAsync(memberName, timeoutMs, retryCount, includeHistory: true, historyWindowSec: windowSec);

    private async Task<RemoteDiagnosticsResult> SendInspectRequestAsync(RabbitHoleClient client, ConnectionInfo my, ConnectionInfo target, int timeoutMs, bool includeHistory, int historyWindowSec)
    {
        string requestId = Guid.NewGuid().ToString("N");
        // Continuations run asynchronously, so the relay thread that completes the source does not
        // go on to run the awaiting caller's code inline.
        var tcs = new TaskCompletionSource<RemoteDiagnosticsResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The entry is registered before sending, so even an immediate response finds its waiter.
        if (!pending.TryAdd(requestId, tcs))
            throw new InvalidOperationException("Could not register diagnostics request.");

        try
        {
            var request = new DiagnosticsRequestPayload
            {
                Type = "get_snapshot",
                SchemaVersion = "local-diagnostics-v1",
                RequestedAtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                IncludeHistory = includeHistory,
                HistoryWindowSec = Math.Clamp(historyWindowSec, 1, 120)
            };
            string payload = EncodePayload(request);
            SendRelay(client, my.RoomName, my.UserName, target.UserName, target.UserId, requestId, "request", payload);

            // Example: 100 ms becomes 500 ms and 20000 ms becomes 15000 ms. The timer starts only
            // after the send call returns.
            using var cts = new CancellationTokenSource(Math.Clamp(timeoutMs, 500, 15000));
            using var registration = cts.Token.Register(() =>
            {
                // Only resolves if no response got there first. If `TryRemove` fails, the entry
                // was already claimed and its result stands.
                if (pending.TryRemove(requestId, out TaskCompletionSource<RemoteDiagnosticsResult>? remaining))
                    remaining.TrySetResult(new RemoteDiagnosticsResult { RequestId = requestId, Requester = my.UserName, Target = target.UserName, Received = false, TimedOut = true, Error = "timeout" });
            });
            return await tcs.Task.ConfigureAwait(false);
        }
        finally
        {
            // Removes the entry when encoding or sending throws. After a normal completion the
            // entry is already gone and this does nothing.
            pending.TryRemove(requestId, out _);
        }
    }

    private void OnReceiveDiagnosticsRelay(DiagnosticsRelayMessage message)
    {
        Start();
        if (string.Equals(message.Kind, "request", StringComparison.OrdinalIgnoreCase))
        {
            // Collecting and sending the reply runs off the receiving thread, so a slow snapshot
            // does not hold up relay delivery.
            TaskExtensions.Forget(Task.Run(() => ReplySnapshot(message)), "RemoteDiagnostics.ReplySnapshot");
            return;
        }

        if (!string.Equals(message.Kind, "response", StringComparison.OrdinalIgnoreCase))
            return;
        // Unknown or late ids, such as responses arriving after a timeout, are ignored.
        if (!pending.TryRemove(message.RequestId, out TaskCompletionSource<RemoteDiagnosticsResult>? tcs))
            return;

        try
        {
            var response = DecodePayload<DiagnosticsResponsePayload>(message.Payload);
            tcs.TrySetResult(new RemoteDiagnosticsResult
            {
                RequestId = message.RequestId,
                Requester = message.Target,
                Target = message.Source,
                Received = response.Ok,
                TimedOut = false,
                Error = response.Error,
                Snapshot = response.Snapshot,
                History = response.History
            });
        }
        catch (Exception ex)
        {
            // A payload that fails Base64, gzip, size or JSON decoding still completes the waiter,
            // carrying the exception message.
            tcs.TrySetResult(new RemoteDiagnosticsResult { RequestId = message.RequestId, Requester = message.Target, Target = message.Source, Received = false, TimedOut = false, Error = ex.Message });
        }
    }

    private void ReplySnapshot(DiagnosticsRelayMessage request)
    {
        RabbitHoleClient client = SessionManager.Instance.Client;
        ConnectionInfo? my = client.GetMyConnection();
        if (my is null)
            return;
        // Relay messages addressed to another member are ignored here, before any notice, consent
        // check or rate-limit update.
        if (!string.Equals(request.Target, my.UserName, StringComparison.Ordinal))
            return;

        // Consent is granted per room and requester key. The global setting allows every
        // requester.
        string requesterKey = RemoteDiagnosticsConsent.RequesterKey(request.SourceUserId, request.Source);
        bool allowed = AppSetting.Instance.mcpSetting.allowRemoteDiagnostics
                       || RemoteDiagnosticsConsent.IsGranted(request.RoomName, requesterKey);
        // Raised for denied requests too, and before the rate-limit check. Subscribers therefore
        // see every addressed request.
        DiagnosticsRequestReceived?.Invoke(new RemoteDiagnosticsRequestNotice
        {
            RoomName = request.RoomName,
            Requester = request.Source,
            RequesterKey = requesterKey,
            Target = request.Target,
            RequestId = request.RequestId,
            Allowed = allowed,
            ReceivedAt = DateTime.Now
        });
        DiagnosticsResponsePayload response;
        // Denied requests return before `IsRateLimited`, so they never update the requester's
        // timestamp.
        if (!allowed)
        {
            response = new DiagnosticsResponsePayload { Ok = false, Error = "remote diagnostics disabled" };
        }
        else if (IsRateLimited(request.Source))
        {
            response = new DiagnosticsResponsePayload { Ok = false, Error = "remote diagnostics rate limited" };
        }
        else
        {
            try
            {
                var requestPayload = DecodePayload<DiagnosticsRequestPayload>(request.Payload);
                // A "get_history" type sends history only. Any other type sends a snapshot, plus
                // history when `IncludeHistory` is set.
                bool includeHistory = requestPayload.IncludeHistory || string.Equals(requestPayload.Type, "get_history", StringComparison.OrdinalIgnoreCase);
                bool includeSnapshot = !string.Equals(requestPayload.Type, "get_history", StringComparison.OrdinalIgnoreCase);
                response = new DiagnosticsResponsePayload
                {
                    Ok = true,
                    Snapshot = includeSnapshot ? LocalDiagnosticsCollector.Collect(true) : null,
                    History = includeHistory ? DiagnosticsHistory.Instance.Query(request.Source, Math.Clamp(requestPayload.HistoryWindowSec, 1, 120)) : null
                };
            }
            catch (Exception ex)
            {
                response = new DiagnosticsResponsePayload { Ok = false, Error = ex.Message };
            }
        }

        // If encoding or sending the reply fails, a short error reply is tried once. A second
        // failure escapes into the background task.
        try
        {
            string payload = EncodePayload(response);
            SendRelay(client, request.RoomName, my.UserName, request.Source, request.SourceUserId, request.RequestId, "response", payload);
        }
        catch (Exception ex)
        {
            var errorResponse = new DiagnosticsResponsePayload { Ok = false, Error = ex.Message };
            string payload = EncodePayload(errorResponse);
            SendRelay(client, request.RoomName, my.UserName, request.Source, request.SourceUserId, request.RequestId, "response", payload);
        }
    }

    /// <summary>
    /// The timestamp moves only when a request is served. With last=10000, a request at 11500 is
    /// refused, and one at 12100 passes and records 12100.
    /// </summary>
    private bool IsRateLimited(string requester)
    {
        long now = Environment.TickCount64;
        long last = lastRequestByRequester.GetOrAdd(requester, 0);
        if (last != 0 && now - last < MinRequestIntervalMs)
            return true;
        lastRequestByRequester[requester] = now;
        return false;
    }

    /// <summary>
    /// JSON is UTF-8 encoded, gzip-compressed at the fastest level, then Base64-encoded so it
    /// travels as plain text.
    /// </summary>
    private string EncodePayload<T>(T value)
    {
        string json = JsonSerializer.Serialize(value, jsonOptions);
        byte[] raw = System.Text.Encoding.UTF8.GetBytes(json);
        using var ms = new System.IO.MemoryStream();
        // The gzip stream is disposed before `ToArray` so its trailing data is written.
        // `leaveOpen` keeps the memory stream readable afterwards.
        using (var gzip = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionLevel.Fastest, leaveOpen: true))
            gzip.Write(raw, 0, raw.Length);
        return Convert.ToBase64String(ms.ToArray());
    }

    private T DecodePayload<T>(string payload)
        => DecodePayloadBounded<T>(payload, jsonOptions);

    /// <summary>
    /// Reverses `EncodePayload`, reading in 80 KB chunks. Invalid Base64 or gzip input throws, and
    /// a JSON null becomes `InvalidOperationException`.
    /// </summary>
    internal static T DecodePayloadBounded<T>(string payload, JsonSerializerOptions options)
    {
        using var compressed = new System.IO.MemoryStream(Convert.FromBase64String(payload));
        using var gzip = new System.IO.Compression.GZipStream(compressed, System.IO.Compression.CompressionMode.Decompress);
        using var raw = new System.IO.MemoryStream();
        var buffer = new byte[81920];
        int read;
        while ((read = gzip.Read(buffer, 0, buffer.Length)) > 0)
        {
            // The limit is checked before each chunk is written, so the buffered output never
            // exceeds 16 MiB.
            if (raw.Length + read > MaxDecodedPayloadBytes)
                throw new System.IO.InvalidDataException("Diagnostics payload is too large after decompression.");
            raw.Write(buffer, 0, read);
        }
        string json = System.Text.Encoding.UTF8.GetString(raw.ToArray());
        return JsonSerializer.Deserialize<T>(json, options) ?? throw new InvalidOperationException("Empty diagnostics payload.");
    }

    internal const int MaxDecodedPayloadBytes = 16 * 1024 * 1024;
}

public sealed class RemoteDiagnosticsResult
{
    public string RequestId { get; set; } = "";
    public string Requester { get; set; } = "";
    public string Target { get; set; } = "";
    /// <summary>
    /// True only when a response arrived with `Ok` set, or for a local self-inspection.
    /// </summary>
    public bool Received { get; set; }
    public bool TimedOut { get; set; }
    /// <summary>
    /// Numbered from 1. Set by `InspectMemberAsync` after each attempt, and left at 0 on results
    /// built elsewhere.
    /// </summary>
    public int AttemptCount { get; set; }
    public string? Error { get; set; }
    public DiagnosticsSnapshot? Snapshot { get; set; }
    public DiagnosticsHistoryResult? History { get; set; }
}

public sealed class RemoteDiagnosticsRequestNotice
{
    public string RoomName { get; set; } = "";
    public string Requester { get; set; } = "";
    public string RequesterKey { get; set; } = "";
    public string Target { get; set; } = "";
    public string RequestId { get; set; } = "";
    /// <summary>
    /// True when the global setting or room consent permitted the request. Rate limiting may still
    /// refuse it afterwards.
    /// </summary>
    public bool Allowed { get; set; }
    public DateTime ReceivedAt { get; set; }
}

internal sealed class DiagnosticsRequestPayload
{
    public string Type { get; set; } = "";
    public string SchemaVersion { get; set; } = "";
    public long RequestedAtUnixMs { get; set; }
    public bool IncludeHistory { get; set; }
    /// <summary>
    /// Defaults to 120 when the field is missing from the received JSON.
    /// </summary>
    public int HistoryWindowSec { get; set; } = 120;
}

internal sealed class DiagnosticsResponsePayload
{
    /// <summary>
    /// False carries a reason in `Error`: denied, rate limited, or a decode or collection failure.
    /// </summary>
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public DiagnosticsSnapshot? Snapshot { get; set; }
    public DiagnosticsHistoryResult? History { get; set; }
}
