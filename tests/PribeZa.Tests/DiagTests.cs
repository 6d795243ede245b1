/*
 * Tests the diagnostics building blocks, each against its own temporary files or a loopback
 * server. The telemetry pending store is checked for batching, retry, reject, size cap and cancel.
 * The RTMP key file, the crash flight record parse and the OBS WebSocket client's connect and
 * scene-add planning are covered as well. The privacy masking and the MCP server's token and
 * mutation gate close the set. Classes that set AppSetting's settings folder or use the MCP server
 * join the AppSetting collection, so they do not run alongside each other.
 */
using System.Text;
using PribeZa;
using Xunit;

namespace PribeZa.Tests;

public class TelemetryPendingTests : IDisposable
{
    /// <summary>
    /// The folder is not created up front, so the store's Append has to produce the pending file
    /// and its folder itself.
    /// </summary>
    private readonly string dir = Path.Combine(Path.GetTempPath(), "pribeza-telemetry-" + Guid.NewGuid().ToString("N"));
    private string PendingPath => Path.Combine(dir, "telemetry-pending.jsonl");

    public void Dispose()
    {
        try { Directory.Delete(dir, recursive: true); } catch { }
    }

    /// <summary>
    /// The store holds one session "s1" with the given number of page views, stamped 0, 10, 20 and
    /// so on.
    /// </summary>
    private TelemetryPendingStore StoreWith(int events)
    {
        var buffer = new TelemetryBuffer(16);
        for (int i = 0; i < events; i++)
            buffer.Add(new TelemetryEntry { Event = TelemetryEvent.PageView, T = i * 10, S0 = "room" });
        var slice = new List<TelemetryEntry>();
        buffer.DrainTo(slice);
        var store = new TelemetryPendingStore(PendingPath);
        store.Append(slice, new TelemetrySessionHeader("s1", 1700000000, "1.0.0"));
        return store;
    }

    [Fact]
    public async Task BufferedEventsAreSentInOneBatchAndLeaveTheStore()
    {
        var store = StoreWith(3);
        Assert.True(store.HasPending());
        var bodies = new List<string>();

        // The uploader delegate gets the encoded body, the anon flag and a cancellation token; its
        // result decides what the store does with the lines.
        int sent = await store.UploadAsync("install-1", anon: false, dropped: 0, (body, anon, ct) =>
        {
            bodies.Add(Encoding.UTF8.GetString(body));
            return Task.FromResult(TelemetryUploadResult.Ok);
        }, CancellationToken.None);

        Assert.Equal(3, sent);
        // All three events go out in one call, because they share one session header.
        Assert.Single(bodies);
        Assert.Contains("install-1", bodies[0]);
        Assert.False(store.HasPending());
    }

    [Fact]
    public async Task RetryKeepsTheLinesForTheNextUploadAndRejectDropsThemUncounted()
    {
        var store = StoreWith(2);

        // Retry sends nothing and keeps the lines for the next upload.
        int sent = await store.UploadAsync("i", false, 0, (_, _, _) => Task.FromResult(TelemetryUploadResult.Retry), CancellationToken.None);
        Assert.Equal(0, sent);
        Assert.True(store.HasPending());

        // Reject also counts nothing as sent, but removes the lines from the store.
        sent = await store.UploadAsync("i", false, 0, (_, _, _) => Task.FromResult(TelemetryUploadResult.Reject), CancellationToken.None);
        Assert.Equal(0, sent);
        Assert.False(store.HasPending());
    }

    [Fact]
    public void AnAppendOverTheCapTrimsTheFileToWithinIt()
    {
        var buffer = new TelemetryBuffer(16);
        for (int i = 0; i < 10; i++)
            buffer.Add(new TelemetryEntry { Event = TelemetryEvent.PageView, T = i * 10, S0 = "room" });
        var slice = new List<TelemetryEntry>();
        buffer.DrainTo(slice);
        // A 600-byte cap, chosen so ten entries plus their header cannot all fit.
        var store = new TelemetryPendingStore(PendingPath, maxBytes: 600);

        // Append reports how many entries it had to drop to stay within the cap.
        int dropped = store.Append(slice, new TelemetrySessionHeader("s1", 1700000000, "1.0.0"));

        Assert.True(dropped > 0);
        // The lower bound of 1 shows the trim keeps what fits rather than emptying the file.
        Assert.InRange(new FileInfo(PendingPath).Length, 1, 600);
    }

    [Fact]
    public async Task ACancelAfterADeliveredBatchStillTakesThatBatchOutOfTheStore()
    {
        var store = StoreWith(2);
        var buffer = new TelemetryBuffer(16);
        buffer.Add(new TelemetryEntry { Event = TelemetryEvent.PageView, T = 5, S0 = "login" });
        var slice = new List<TelemetryEntry>();
        buffer.DrainTo(slice);
        // A second session header with its own event follows the first, so the store holds two
        // batches that are sent in separate calls.
        store.Append(slice, new TelemetrySessionHeader("s2", 1700000100, "1.0.0"));

        // The first session's batch is delivered, then the caller cancels during the second send.
        int calls = 0;
        // The counter makes the first call succeed and the second throw, as a cancel during the
        // second send would. The cancel surfaces to the caller.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => store.UploadAsync("i", false, 0, (_, _, _) =>
            ++calls == 1 ? Task.FromResult(TelemetryUploadResult.Ok) : throw new OperationCanceledException(), CancellationToken.None));

        var bodies = new List<string>();
        await store.UploadAsync("i", false, 0, (body, _, _) =>
        {
            bodies.Add(Encoding.UTF8.GetString(body));
            return Task.FromResult(TelemetryUploadResult.Ok);
        }, CancellationToken.None);
        // Only the "s2" batch is sent on the next upload, so the first batch was taken out of the
        // store before the cancel.
        Assert.Contains("\"s2\"", Assert.Single(bodies));
        Assert.False(store.HasPending());
    }
}

public class RtmpKeyFileTests : IDisposable
{
    private readonly string dir = Path.Combine(Path.GetTempPath(), "pribeza-rtmp-" + Guid.NewGuid().ToString("N"));

    public RtmpKeyFileTests() => Directory.CreateDirectory(dir);

    public void Dispose()
    {
        try { Directory.Delete(dir, recursive: true); } catch { }
    }

    // Stands in for DPAPI (Windows only): a reversible scramble so the plain key never reaches the disk.
    private sealed class XorProtector : IRtmpKeyProtector
    {
        public byte[] Protect(byte[] plain) => plain.Select(b => (byte)(b ^ 0x5A)).ToArray();
        public byte[] Unprotect(byte[] protectedBytes) => protectedBytes.Select(b => (byte)(b ^ 0x5A)).ToArray();
    }

    [Fact]
    public void ReplacedKeyIsStoredProtectedAndLeavesNoOlderCopy()
    {
        string path = Path.Combine(dir, RtmpKeyFile.FileName);
        var protector = new XorProtector();
        // Saving twice to the same path checks that a replaced key leaves no trace of the old one.
        RtmpKeyFile.Save(path, Encoding.ASCII.GetBytes("live_old_key"), protector);
        RtmpKeyFile.Save(path, Encoding.ASCII.GetBytes("live_new_key"), protector);

        // Neither key's plain prefix appears in the file bytes, so only protected bytes were
        // written.
        Assert.DoesNotContain("live_", Encoding.ASCII.GetString(File.ReadAllBytes(path)));
        // The folder holds only the key file, so no temporary or backup copy is left behind.
        Assert.Equal([path], Directory.GetFiles(dir));
        var key = RtmpKeyFile.Load(path, protector, out var state, out _);
        Assert.Equal(RtmpKeyState.Loaded, state);
        Assert.Equal("live_new_key", Encoding.ASCII.GetString(key!));
    }

    [Fact]
    public void MissingAndForeignFilesAreToldApart()
    {
        string path = Path.Combine(dir, RtmpKeyFile.FileName);
        // A missing file yields null with state Missing, not an error.
        Assert.Null(RtmpKeyFile.Load(path, new XorProtector(), out var state, out _));
        Assert.Equal(RtmpKeyState.Missing, state);

        // A file that exists but is not in the key file's format yields null with state Unreadable
        // and a detail message, telling it apart from Missing.
        File.WriteAllBytes(path, Encoding.ASCII.GetBytes("not a key file at all"));
        Assert.Null(RtmpKeyFile.Load(path, new XorProtector(), out state, out var detail));
        Assert.Equal(RtmpKeyState.Unreadable, state);
        Assert.NotNull(detail);
    }
}

[Collection("AppSetting")]
public class CrashFlightRecordTests : IDisposable
{
    private readonly string dir = Path.Combine(Path.GetTempPath(), "pribeza-flight-" + Guid.NewGuid().ToString("N"));

    public CrashFlightRecordTests() => Directory.CreateDirectory(dir);

    public void Dispose()
    {
        try { Directory.Delete(dir, recursive: true); } catch { }
    }

    // The flight record is one per process: this test starts it, and reads it back as the next start would.
    [Fact]
    public void RecordOfASessionThatDidNotExitCleanlyIsFoundAgainAndCleanOrTornOnesAreNot()
    {
        AppSetting.SetSettingDirOverride(dir);
        // Start creates the process's record file in the overridden folder. Note and SetStage
        // write into it, so the bytes read next already hold the event and stage.
        CrashFlightRecorder.Start("9.9.9");
        CrashFlightRecorder.Note("joined room".AsSpan());
        CrashFlightRecorder.SetStage(CrashFlightRecorder.Stage.WorldDraw);
        var bytes = File.ReadAllBytes(CrashFlightRecorder.FilePath);

        // Parsing the live file, whose clean-exit flag is not set, returns the session as a
        // previous start would see it after a crash.
        var previous = CrashFlightRecorder.PreviousSession.TryParse(bytes);
        Assert.NotNull(previous);
        Assert.Equal("9.9.9", previous!.AppVersion);
        Assert.Equal(Environment.ProcessId, previous.ProcessId);
        Assert.Equal(CrashFlightRecorder.Stage.WorldDraw, previous.Stage);
        Assert.Contains(previous.Events, e => e.Text == "joined room");

        var clean = (byte[])bytes.Clone();
        clean[12] = 1; // the clean-exit flag a normal shutdown sets
        Assert.Null(CrashFlightRecorder.PreviousSession.TryParse(clean));
        // Dropping the last byte makes the record torn, and TryParse returns null instead of a
        // partial session.
        Assert.Null(CrashFlightRecorder.PreviousSession.TryParse(bytes[..^1]));
    }
}

public class ObsWebSocketTests
{
    /// <summary>
    /// Each connect attempt is bounded by five seconds.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    [Fact]
    public async Task ConnectsWithThePasswordAndAddsTheAudioSourceToTheCurrentScene()
    {
        using var obs = new PribeZa.Stubs.ObsWebSocketStandIn("secret");
        await using var client = new ObsWebSocketClient();

        var (failure, _) = await client.ConnectAsync(obs.Port, "secret", Timeout);
        Assert.Equal(ObsWebSocketClient.ConnectFailure.None, failure);
        Assert.Equal("5.5.0", client.ObsWebSocketVersion);
        Assert.Equal("30.2.0", await client.GetObsVersionAsync());

        var plan = await client.PlanAddToCurrentSceneAsync("pribeza_audio", "PribeZa");
        Assert.Equal(new ObsWebSocketClient.AddPlan(ObsWebSocketClient.AddKind.CreateNew, "Scene", "PribeZa"), plan);
        await client.ApplyAddAsync(plan, "pribeza_audio", new System.Text.Json.Nodes.JsonObject());
        Assert.Equal("pribeza_audio", obs.Inputs["PribeZa"]);

        // Asked again, the source is already in the scene: nothing more is created.
        plan = await client.PlanAddToCurrentSceneAsync("pribeza_audio", "PribeZa");
        Assert.Equal(ObsWebSocketClient.AddKind.AlreadyInScene, plan.Kind);
    }

    [Fact]
    public async Task NameTakenByAnotherKindGetsANumberAndAnInputOfOurKindIsReused()
    {
        using var obs = new PribeZa.Stubs.ObsWebSocketStandIn();
        // The wanted name already belongs to an input of another kind.
        obs.Inputs["PribeZa"] = "wasapi_input_capture";
        await using var client = new ObsWebSocketClient();
        Assert.Equal(ObsWebSocketClient.ConnectFailure.None, (await client.ConnectAsync(obs.Port, "", Timeout)).Failure);

        var plan = await client.PlanAddToCurrentSceneAsync("pribeza_audio", "PribeZa");
        // The taken name gets " 2" appended, rather than reusing the other kind's input.
        Assert.Equal("PribeZa 2", plan.SourceName);

        obs.Inputs["Ours"] = "pribeza_audio";
        plan = await client.PlanAddToCurrentSceneAsync("pribeza_audio", "PribeZa");
        // Once an input of the requested kind exists under any name, the plan adds that one to the
        // scene instead of creating another.
        Assert.Equal(new ObsWebSocketClient.AddPlan(ObsWebSocketClient.AddKind.AddExisting, "Scene", "Ours"), plan);
    }

    [Fact]
    public async Task MissingWrongAndUnansweredConnectionsAreToldApart()
    {
        using var obs = new PribeZa.Stubs.ObsWebSocketStandIn("secret");
        await using (var noPassword = new ObsWebSocketClient())
            Assert.Equal(ObsWebSocketClient.ConnectFailure.AuthRequired, (await noPassword.ConnectAsync(obs.Port, "", Timeout)).Failure);
        await using (var wrong = new ObsWebSocketClient())
            Assert.Equal(ObsWebSocketClient.ConnectFailure.AuthFailed, (await wrong.ConnectAsync(obs.Port, "nope", Timeout)).Failure);

        // The probe's port is released at once, so nothing listens there and the connection is
        // actively refused rather than timing out.
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        int closedPort = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        await using var refused = new ObsWebSocketClient();
        Assert.Equal(ObsWebSocketClient.ConnectFailure.Refused, (await refused.ConnectAsync(closedPort, "", Timeout)).Failure);
    }
}

public class DiagnosticsPrivacyTests
{
    [Fact]
    public void CredentialsLinksAndAddressesAreMaskedBeforeAnythingIsSent()
    {
        // Invite link, bearer token, JSON refresh token, password, e-mail address, RTMP stream
        // path and stream_key are mixed in one line. An ordinary phrase with a number is included
        // as the control.
        string text = "join https://app.example/invite/AbC123 | Authorization: Bearer abc.def-ghi | "
            + "{\"refresh_token\":\"rt-1\"} password=hunter2; mail ren@example.com | "
            + "rtmp://live.example/app/sk_live_123 stream_key=sk2 | buffer 256 frames";

        string masked = DiagnosticsPrivacy.Sanitize(text);

        // Every secret value must be gone from the masked text.
        foreach (var secret in new[] { "AbC123", "abc.def-ghi", "rt-1", "hunter2", "ren@example.com", "sk_live_123", "sk2" })
            Assert.DoesNotContain(secret, masked);
        Assert.Contains("<invite-url>", masked);
        Assert.Contains("Bearer <token>", masked);
        Assert.Contains("\"refresh_token\":\"<secret>\"", masked);
        // For an RTMP URL the host and app path stay and only the last path part, the key, is
        // replaced.
        Assert.Contains("rtmp://live.example/app/***", masked);
        // Text without secrets, numbers included, passes through unchanged.
        Assert.Contains("buffer 256 frames", masked);
    }
}

[Collection("AppSetting")]
public class McpServerTests : IDisposable
{
    private readonly string dir = Path.Combine(Path.GetTempPath(), "pribeza-mcp-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        PribeZa.Mcp.McpServer.Instance.Stop();
        AppSetting.SetSettingDirOverride("");
        try { Directory.Delete(dir, recursive: true); } catch { }
    }

    [Fact]
    public async Task EnabledServerListsItsToolsToItsOwnTokenAndRefusesMutationsUntilAllowed()
    {
        AppSetting.SetSettingDirOverride(dir);
        var mcp = AppSetting.Instance.mcpSetting;
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        // The probed port goes into the settings, which StartIfEnabled reads to choose where to
        // listen.
        mcp.port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        mcp.enabled = true;
        // With mutations not allowed, mutating tools must be hidden from the list and refused when
        // called.
        mcp.allowMutations = false;
        var server = PribeZa.Mcp.McpServer.Instance;
        server.StartIfEnabled();
        Assert.True(server.IsRunning);
        // The token the server wrote into the overridden folder is the only bearer it accepts.
        string token = File.ReadAllText(Path.Combine(dir, "mcp-token"));
        using var http = new HttpClient();

        // Sends one JSON-RPC 2.0 call with id 1 and returns the status code and raw body. @params
        // serializes as "params".
        async Task<(System.Net.HttpStatusCode Status, string Body)> Rpc(string bearer, string method, object? args = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{mcp.port}/mcp/")
            {
                Content = new StringContent(System.Text.Json.JsonSerializer.Serialize(new { jsonrpc = "2.0", id = 1, method, @params = args }), Encoding.UTF8, "application/json"),
            };
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + bearer);
            using var response = await http.SendAsync(request);
            return (response.StatusCode, await response.Content.ReadAsStringAsync());
        }

        // A wrong bearer is rejected with 401 before the method runs.
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, (await Rpc("not-the-token", "tools/list")).Status);
        var list = await Rpc(token, "tools/list");
        Assert.Contains("\"get_vr_cursor_bridge\"", list.Body);
        // With mutations off, the read tool get_vr_cursor_bridge is listed but set_window_pin is
        // not.
        Assert.DoesNotContain("\"set_window_pin\"", list.Body);
        var refused = await Rpc(token, "tools/call", new { name = "set_window_pin", arguments = new { } });
        // Calling the hidden tool directly is still answered, with a message naming the
        // allowMutations setting.
        Assert.Contains("allowMutations", refused.Body);
    }
}
