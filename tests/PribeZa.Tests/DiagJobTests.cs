using System.Text;
using System.Text.Json.Nodes;
using PribeZa;
using PribeZa.Stubs;
using Xunit;

namespace PribeZa.Tests;

// The diag part's jobs as the program joins them: the MCP server answering a tool, a crash written and
// sent on the next start, telemetry sent to the cloud stand-in, the updater's version check, and remote
// diagnostics between cloud room members with its payload bound.
[Collection("AppSetting")]
public class DiagJobTests : IDisposable
{
    /// <summary>
    /// A new GUID per instance gives each test its own folder, since xunit builds the class once
    /// per test.
    /// </summary>
    private readonly string dir = Path.Combine(Path.GetTempPath(), "pribeza-diagjob-" + Guid.NewGuid().ToString("N"));

    public DiagJobTests()
    {
        Directory.CreateDirectory(dir);
        // From here on, files AppSetting writes, such as the mcp-token read below, land in this
        // folder.
        AppSetting.SetSettingDirOverride(dir);
    }

    public void Dispose()
    {
        // The server is one per process, so it is stopped before the override is cleared; a server
        // left listening would keep its port and token into the next test.
        PribeZa.Mcp.McpServer.Instance.Stop();
        AppSetting.SetSettingDirOverride("");
        // Deletion errors, such as a file still held open, are swallowed so cleanup cannot fail a
        // test that passed.
        try { Directory.Delete(dir, recursive: true); } catch { }
    }

    private static int FreePort()
    {
        // Binding to port 0 makes the OS pick a free loopback port. The listener is stopped at
        // once and only the number is returned, so the port is known free only at the moment of
        // the probe.
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    // --mcp-enable / --mcp-port end in mcpSetting; App.OnLaunched calls StartIfEnabled. A read tool answers.
    [Fact]
    public async Task McpServerAnswersAReadToolWithTheAppsRecentLogLines()
    {
        var mcp = AppSetting.Instance.mcpSetting;
        // Port and enabled flag are set on the shared settings object before StartIfEnabled, so
        // the server it starts listens on the probed port.
        mcp.port = FreePort();
        mcp.enabled = true;
        PribeZa.Mcp.McpServer.Instance.StartIfEnabled();
        // Starting the server left its bearer token in the overridden settings folder; a request
        // without it is refused (see McpServerTests).
        string token = File.ReadAllText(Path.Combine(dir, "mcp-token"));
        // A distinctive marker line, so the assertion can find it among any other lines the
        // process has logged into the shared buffer.
        PribeZa.Mcp.LogRingBuffer.Instance.Append("[Test] mcp probe line 4711");

        using var http = new HttpClient();
        var request = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{mcp.port}/mcp/")
        {
            Content = new StringContent("{\"jsonrpc\":\"2.0\",\"id\":7,\"method\":\"tools/call\",\"params\":{\"name\":\"get_recent_logs\",\"arguments\":{\"limit\":5}}}",
                Encoding.UTF8, "application/json"),
        };
        // TryAddWithoutValidation sets the raw header value without the typed header parser.
        request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
        using var response = await http.SendAsync(request);
        var reply = JsonNode.Parse(await response.Content.ReadAsStringAsync())!;

        // The JSON-RPC reply echoes the request's id 7, which shows this reply belongs to this
        // call.
        Assert.Equal(7, (int)reply["id"]!);
        // The tool's text sits at result.content[0].text; limit 5 still includes the line appended
        // just before.
        Assert.Contains("mcp probe line 4711", reply["result"]!["content"]![0]!["text"]!.GetValue<string>());
    }

    // App's crash handlers call CrashReport.Write; on the next start CrashReportUploadUi sends the pending report
    // with UploadDiagnosticsAsync and marks it processed, so it is not offered again; a newer crash is.
    [Fact]
    public async Task CrashReportSentOnTheNextStartReachesTheCloudMaskedAndIsNotOfferedAgain()
    {
        using var server = new CloudApiStandIn();
        // RateLimitDelay is replaced by an already completed task, so a rate-limit wait in the
        // client returns immediately.
        var client = new CloudApiClient(server.BaseUrl, new CloudAuthStore()) { RateLimitDelay = (_, _) => Task.CompletedTask };
        await client.EnsureAuthenticatedAsync();
        string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The message carries a path under the user profile so the upload can be checked for
        // masking below.
        CrashReport.Write("UnhandledException", new InvalidOperationException("first boom in " + Path.Combine(profile, "song.wav")), null);

        string payload = CrashReport.TryGetPendingReport()!;
        var receipt = await client.UploadDiagnosticsAsync(payload, null, "[crash] " + CrashReport.SummarizeForComment(payload));
        CrashReport.MarkProcessed();

        var sent = Assert.Single(server.DiagnosticsUploads);
        Assert.NotEmpty(receipt.Id);
        Assert.Contains("first boom", (string)sent["payload"]!);
        Assert.Contains("System.InvalidOperationException", (string)sent["payload"]!);
        // With an empty profile path, Path.Combine gives just "song.wav", which may legitimately
        // remain, so the check only runs when there is a profile.
        if (profile.Length > 0)
            Assert.DoesNotContain(Path.Combine(profile, "song.wav"), (string)sent["payload"]!);
        Assert.StartsWith("[crash] ", (string)sent["comment"]!);
        Assert.Null(CrashReport.TryGetPendingReport());

        // A crash written after the first was processed is pending again. It holds only the new
        // exception and is reported as the latest entry.
        CrashReport.Write("TaskScheduler", new TimeoutException("second boom"), null);
        string? pending = CrashReport.TryGetPendingReport();
        Assert.Contains("second boom", pending);
        Assert.DoesNotContain("first boom", pending);
        Assert.Equal("System.TimeoutException", CrashReport.TryGetLatestEntry()?.Type);
    }

    // Telemetry.UploadAsync hands the pending store CloudApiClient.PostTelemetryAsync: the batch reaches the
    // stand-in (anonymously before sign-in) and leaves the store.
    [Fact]
    public async Task BufferedTelemetryReachesTheCloudStandInAndLeavesTheStore()
    {
        using var server = new CloudApiStandIn();
        var client = new CloudApiClient(server.BaseUrl, new CloudAuthStore()) { RateLimitDelay = (_, _) => Task.CompletedTask };
        var buffer = new TelemetryBuffer(16);
        buffer.Add(new TelemetryEntry { Event = TelemetryEvent.PageView, T = 5, S0 = "login" });
        buffer.Add(new TelemetryEntry { Event = TelemetryEvent.PageView, T = 9, S0 = "room" });
        var slice = new List<TelemetryEntry>();
        // DrainTo collects the buffered entries into a list, the form Append takes.
        buffer.DrainTo(slice);
        var store = new TelemetryPendingStore(Path.Combine(dir, "telemetry-pending.jsonl"));
        store.Append(slice, new TelemetrySessionHeader("s1", 1700000000, "1.0.0"));

        int sent = await store.UploadAsync("install-7", anon: !client.HasVerifiedSession, dropped: 0,
            client.PostTelemetryAsync, CancellationToken.None);

        Assert.Equal(2, sent);
        Assert.Equal("POST api/events/anon", server.Requests[^1]);
        Assert.Contains("install-7", Assert.Single(server.TelemetryBatches));
        Assert.False(store.HasPending());
    }

    // The login page's AppUpdateNotice.EnsureCheckStarted asks the server; only an https installer on the
    // allowed host with a sound hash and size becomes an automatic update.
    [Fact]
    public async Task UpdaterCheckFindsTheNewVersionAndPlansOnlyASafeInstaller()
    {
        using var server = new CloudApiStandIn { LatestVersion = "9.1.0", UpdateAvailable = true };
        string sha = new string('a', 64);
        JsonObject Installer(string url, string hash, long size) =>
            new() { ["kind"] = "msi", ["url"] = url, ["sha256"] = hash, ["size"] = size };
        server.Installer = Installer($"https://{AppUpdater.AllowedHost}/LansaNor-9.1.0.msi", sha.ToUpperInvariant(), 1000);
        var client = new CloudApiClient(server.BaseUrl, new CloudAuthStore()) { RateLimitDelay = (_, _) => Task.CompletedTask };

        var info = await AppUpdateNotice.RecheckAsync(client);
        Assert.NotNull(info);
        Assert.Equal("9.1.0", AppUpdateNotice.Result?.LatestVersion);
        Assert.True(AppUpdater.TryPlan(info!, out var plan, out _));
        Assert.Equal(("9.1.0", sha, "LansaNor-9.1.0.msi"), (plan.Version, plan.Sha256, plan.FileName));

        // Each case changes one field of the good installer: plain http, a different host, non-hex
        // leading characters, or zero size. Each case expects the reason string TryPlan gives for
        // it.
        var cases = new[]
        {
            (Installer($"http://{AppUpdater.AllowedHost}/a.msi", sha, 1000), "url_not_allowed"),
            (Installer("https://evil.example/a.msi", sha, 1000), "url_not_allowed"),
            (Installer($"https://{AppUpdater.AllowedHost}/a.msi", "zz" + sha[2..], 1000), "bad_sha256"),
            (Installer($"https://{AppUpdater.AllowedHost}/a.msi", sha, 0), "bad_size"),
        };
        foreach (var (installer, problem) in cases)
        {
            server.Installer = installer;
            // Checking again fetches the update info anew, so the changed server.Installer is what
            // TryPlan sees.
            info = await AppUpdateNotice.RecheckAsync(client);
            Assert.False(AppUpdater.TryPlan(info!, out _, out var why));
            Assert.Equal(problem, why);
        }
    }

    /// <summary>
    /// Gzip then base64, the encoding DecodePayloadBounded reads. leaveOpen keeps the MemoryStream
    /// usable after the GZipStream is disposed, and that disposal writes the gzip trailer before
    /// ToArray.
    /// </summary>
    private static string Pack(byte[] raw)
    {
        using var ms = new MemoryStream();
        using (var gzip = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionLevel.Fastest, leaveOpen: true))
            gzip.Write(raw);
        return Convert.ToBase64String(ms.ToArray());
    }

    // A fresh start: SessionManager and the agent bound to it are built again from the settings.
    internal static void FreshStart()
    {
        // Reflection nulls each type's private static "instance" field, so the next Instance
        // access builds a new object from the current settings. Renaming that field breaks this
        // helper.
        foreach (var type in new[] { typeof(SessionManager), typeof(PribeZa.Mcp.RemoteDiagnosticsAgent) })
            type.GetField("instance", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, null);
    }

    // In a cloud room the room page's RemoteDiagnosticsAgent sends its request through SessionManager's
    // CloudRoomSession. The agent is one per process, so the member asked answers through its own session here.
    [Fact]
    public async Task RemoteDiagnosticsRequestInACloudRoomGetsTheMembersAnswer()
    {
        using var server = new CloudApiStandIn();
        var cloud = AppSetting.Instance.cloudSetting;
        (cloud.apiBaseUrl, cloud.wssUrl, cloud.udpReflectorHost) = (server.BaseUrl, server.WsUrl, "127.0.0.1");
        FreshStart();
        var session = SessionManager.Instance;
        var bobApi = new CloudApiClient(server.BaseUrl, new CloudAuthStore()) { RateLimitDelay = (_, _) => Task.CompletedTask };
        // The second member is built by hand with its own API client, RabbitHoleClient and room
        // session, independent of SessionManager.
        var bobClient = new RabbitHoleClient("", 0, 0, "", forceIPv4: true);
        var bobRoom = new CloudRoomSession(bobApi, () => bobClient);
        // A thread-safe collection, since OnDiag may be called from the room session's receive
        // path rather than the test thread.
        var asked = new System.Collections.Concurrent.BlockingCollection<string>();
        bobRoom.OnDiag = (from, requestId, kind, payload) =>
        {
            asked.Add(from + " " + kind);
            // The answer is sent without awaiting, as a packed JSON payload of kind "response"
            // addressed back to the asker's id.
            _ = bobRoom.SendDiagAsync(from, requestId, "response", Pack("{\"Ok\":true}"u8.ToArray()));
        };
        try
        {
            // Both clients' Listen tasks are started and left running; Shutdown in the finally
            // block ends them.
            _ = session.Client.Listen();
            _ = bobClient.Listen();
            await session.CloudApi.EnsureAuthenticatedAsync();
            await bobApi.EnsureAuthenticatedAsync();
            var room = await session.CloudRoom.CreateAndEnterAsync("diag", null, isPrivate: false);
            await bobRoom.JoinAndEnterAsync(room.RoomId, null);
            // This polls every 5 ms for up to 3 seconds until the first session sees two
            // connections. Without it the lookup below could run before the second member appears.
            var until = DateTime.UtcNow.AddSeconds(3);
            while (session.Client.GetConnections().Length < 2 && DateTime.UtcNow < until) Thread.Sleep(5);
            // The connection that is not IsMe is the second member, whose user name the agent is
            // asked about.
            string bobName = session.Client.GetConnections().Single(c => !c.IsMe).UserName;

            // The agent reaches the second member through SessionManager's CloudRoom; the second
            // argument bounds how long it waits for the answer.
            var result = await PribeZa.Mcp.RemoteDiagnosticsAgent.Instance.InspectMemberAsync(bobName, 3000);
            Assert.True(result.Received, result.Error);
            Assert.Equal(bobName, result.Target);
            // OnDiag receives the asker's user id as from and "request" as kind, so exactly one
            // request arrived from the first session.
            Assert.Equal(session.CloudApi.Store.UserId + " request", Assert.Single(asked));
        }
        finally
        {
            bobRoom.Dispose();
            bobClient.Shutdown();
            session.CloudRoom.Dispose();
            session.Client.Shutdown();
            // The rebuilt session is thrown away again, so later tests do not reuse this one's
            // room or settings.
            FreshStart();
        }
    }

    // The operator's reply to an uploaded report reaches its sender through DiagReplyInbox (polled from the
    // start), and DiagReplyUi marks it read once shown; another account's inbox holds none of it.
    [Fact]
    public async Task OperatorsReplyToAReportReachesItsSendersInboxAndIsMarkedRead()
    {
        using var server = new CloudApiStandIn();
        AppSetting.Instance.cloudSetting.apiBaseUrl = server.BaseUrl;
        FreshStart();
        try
        {
            var api = SessionManager.Instance.CloudApi;
            await api.EnsureAuthenticatedAsync();
            // An empty JSON report with the comment "no sound"; its receipt id is what the
            // operator's reply is attached to.
            var receipt = await api.UploadDiagnosticsAsync("{}", null, "no sound");
            server.ReplyToDiagnostics(receipt.Id, "check the cable");

            // RefreshAsync fetches the inbox through SessionManager's API client, the one that
            // uploaded, so exactly one thread with one reply appears.
            var thread = Assert.Single((await DiagReplyInbox.RefreshAsync())!.Threads);
            var reply = Assert.Single(thread.Messages);
            Assert.Equal((receipt.Id, "no sound", receipt.CreatedAt, "check the cable"), (thread.DiagId, thread.Report.Comment, thread.Report.CreatedAt, reply.Body));
            Assert.True(DiagReplyInbox.ShouldShowNotice);

            // A separately authenticated client is a different account. It sees no threads, and
            // marking the reply read through it updates nothing.
            var other = new CloudApiClient(server.BaseUrl, new CloudAuthStore()) { RateLimitDelay = (_, _) => Task.CompletedTask };
            Assert.Empty((await other.GetDiagRepliesAsync()).Threads);
            Assert.Equal(0, (await other.MarkDiagRepliesReadAsync([reply.Id])).Updated);

            await api.MarkDiagRepliesReadAsync([reply.Id]);
            DiagReplyInbox.MarkAllRead();
            var read = await DiagReplyInbox.RefreshAsync();
            Assert.NotNull(Assert.Single(read!.Threads[0].Messages).ReadAt);
            Assert.Equal((0, false), (DiagReplyInbox.UnreadCount, DiagReplyInbox.ShouldShowNotice));
        }
        finally
        {
            FreshStart();
        }
    }

    // A member's diagnostics reply comes gzip+base64 through the session; a reply that inflates past the
    // bound is refused instead of filling memory.
    [Fact]
    public void RemoteDiagnosticsPayloadIsDecodedAndAnOversizedOneRefused()
    {
        var options = new System.Text.Json.JsonSerializerOptions();

        // A small packed object decodes into the requested dictionary type.
        var ok = PribeZa.Mcp.RemoteDiagnosticsAgent.DecodePayloadBounded<Dictionary<string, string>>(
            Pack("{\"kind\":\"snapshot\"}"u8.ToArray()), options);
        Assert.Equal("snapshot", ok["kind"]);

        // One byte past the bound. Zeros compress to a tiny packed string, so the refusal shows
        // the limit is applied to the inflated size, not to the size sent.
        var bomb = new byte[PribeZa.Mcp.RemoteDiagnosticsAgent.MaxDecodedPayloadBytes + 1];
        Assert.Throws<InvalidDataException>(() =>
            PribeZa.Mcp.RemoteDiagnosticsAgent.DecodePayloadBounded<Dictionary<string, string>>(Pack(bomb), options));
    }

    // InviteLinkDiagnostics.Record also writes to the app's log (the lines the MCP server hands out): a
    // detail with an address reaches it masked, as it does the invite-link.log.
    [Fact]
    public void InviteLinkRecordReachesTheAppLogMasked()
    {
        // The test uses its own log buffer and trace listener, so the assertion does not depend on
        // lines other tests put into the shared instance.
        var log = new PribeZa.Mcp.LogRingBuffer(1000);
        var listener = new PribeZa.Mcp.DebugTraceListener(log);
        System.Diagnostics.Trace.Listeners.Add(listener);
        try
        {
            InviteLinkDiagnostics.Record("lookup", "login failed for ren@example.com");
        }
        finally
        {
            // The listener is removed even if Record throws, so it does not keep collecting trace
            // output for later tests.
            System.Diagnostics.Trace.Listeners.Remove(listener);
        }

        // Snapshot with int.MaxValue and null returns every line, and exactly one must come from
        // this Record call.
        var line = Assert.Single(log.Snapshot(int.MaxValue, null), e => e.Message.Contains("[Invite] lookup"));
        Assert.Contains("<email>", line.Message);
        Assert.DoesNotContain("ren@example.com", line.Message);
        // ReadRecent reads the invite-link log itself, which must hold the masked form too.
        Assert.DoesNotContain("ren@example.com", InviteLinkDiagnostics.ReadRecent());
    }
}
