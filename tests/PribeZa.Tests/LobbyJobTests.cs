/*
 * Integration tests that drive the cloud lobby end to end against a CloudApiStandIn server on
 * loopback. Each test builds Player objects, each holding a CloudApiClient, a listening
 * RabbitHoleClient and a CloudRoomSession. Through them the test creates, lists, joins and leaves
 * rooms, edits room details, shares invites and uploads worlds and VRMs. xUnit builds the class
 * anew for every test, so the constructor and Dispose run for each one. The constructor points the
 * shared AppSetting at a fresh temp directory and at that test's server before any Player exists.
 * Peer connections appear asynchronously, so assertions on them poll through WaitFor. Tests that
 * use the SessionManager singleton call DiagJobTests.FreshStart before and after.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using PribeZa;
using PribeZa.Stubs;
using Xunit;

namespace PribeZa.Tests;

// The lobby job as LSSS_Login runs it: list rooms, create one, join it, meet, leave, through
// CloudApiClient and CloudRoomSession against the cloud API stand-in (HTTP + lobby WebSocket) on loopback.
[Collection("AppSetting")]
public class LobbyJobTests : IDisposable
{
    /// <summary>
    /// Each test gets its own settings directory under the temp path, so settings written by one
    /// test never carry into the next.
    /// </summary>
    private readonly string dir = Path.Combine(Path.GetTempPath(), "pribeza-lobby-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// A new server for every test, so users, rooms, invites, bans and worlds start empty each
    /// time.
    /// </summary>
    private readonly CloudApiStandIn server = new();

    public LobbyJobTests()
    {
        Directory.CreateDirectory(dir);
        // Set before the cloud settings are read and edited below, so those edits are made with
        // this test's directory in place.
        AppSetting.SetSettingDirOverride(dir);
        var cloud = AppSetting.Instance.cloudSetting;
        cloud.apiBaseUrl = server.BaseUrl;
        cloud.wssUrl = server.WsUrl;
        // The reflector host is loopback, so token datagrams reach this test's server on the same
        // machine; the first test asserts that no reflector_dns_failed error was reported.
        cloud.udpReflectorHost = "127.0.0.1";
    }

    public void Dispose()
    {
        // The server is stopped first; the directory delete swallows any exception, so a file
        // still held open cannot fail the test.
        server.Dispose();
        try { Directory.Delete(dir, recursive: true); } catch { }
    }

    /// <summary>
    /// One participant: an API client with its own CloudAuthStore, a RabbitHoleClient and the room
    /// session that ties the two together.
    /// </summary>
    private sealed class Player : IDisposable
    {
        public readonly CloudApiClient Api;
        public readonly RabbitHoleClient Client = new("", 0, 0, "", forceIPv4: true);
        public readonly CloudRoomSession Room;

        public Player(string baseUrl)
        {
            // The rate-limit delay hook returns a completed task, so any wait it would impose is
            // skipped and tests don't stall.
            Api = new CloudApiClient(baseUrl, new CloudAuthStore()) { RateLimitDelay = (_, _) => Task.CompletedTask };
            // Listen's task is discarded rather than awaited, so the constructor returns while the
            // client keeps listening.
            _ = Client.Listen();
            // The session gets the client through a delegate, which yields this Player's Client
            // each time it is called.
            Room = new CloudRoomSession(Api, () => Client);
        }

        /// <summary>
        /// Sorted user ids of every connection, the player's own included (a lone creator sees just
        /// itself), so comparisons don't depend on connection order.
        /// </summary>
        public string[] Seen() => Client.GetConnections().Select(c => c.UserId).OrderBy(u => u).ToArray();

        public void Dispose()
        {
            // The room session is disposed before the client it uses is shut down.
            Room.Dispose();
            Client.Shutdown();
        }
    }

    /// <summary>
    /// Polls every 5 ms until the condition holds or the time runs out; the closing Assert checks
    /// once more, so a timeout fails the test instead of hanging it.
    /// </summary>
    private static void WaitFor(Func<bool> condition, int seconds = 3)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition() && DateTime.UtcNow < until) Thread.Sleep(5);
        Assert.True(condition());
    }

    [Fact]
    public async Task CreatedRoomIsListedJoinedMembersMeetAndALeaverIsGone()
    {
        using var alice = new Player(server.BaseUrl);
        using var bob = new Player(server.BaseUrl);
        await alice.Api.EnsureAuthenticatedAsync();
        await bob.Api.EnsureAuthenticatedAsync();
        string aliceId = alice.Api.Store.UserId, bobId = bob.Api.Store.UserId;
        var errors = new ConcurrentQueue<string>();
        // A ConcurrentQueue, so both sessions' error callbacks can enqueue from whatever thread
        // they run on; it is checked after the members meet.
        alice.Room.OnError = bob.Room.OnError = (code, _) => errors.Enqueue(code);

        var created = await alice.Room.CreateAndEnterAsync("jam", null, isPrivate: false);
        // Right after creating the room, the owner's only connection is itself.
        WaitFor(() => alice.Seen().SequenceEqual(new[] { aliceId }));
        Assert.True(alice.Room.IsOwner);

        var listed = Assert.Single(await bob.Api.ListRoomsAsync());
        // Bob sees one room with one member, and IsMine is false because alice created it.
        Assert.Equal((created.RoomId, "jam", 1, false), (listed.RoomId, listed.Name, listed.MemberCount, listed.IsMine));

        bool bobLeft = false;
        // Set true only when the leave callback reports the code "leave"; any other code leaves it
        // false.
        bob.Room.OnLeft = (code, _) => bobLeft = code == "leave";
        await bob.Room.JoinAndEnterAsync(listed.RoomId, null);
        var both = new[] { aliceId, bobId }.OrderBy(u => u).ToArray();
        // Both members must list both ids, sorted the same way Seen sorts.
        WaitFor(() => alice.Seen().SequenceEqual(both) && bob.Seen().SequenceEqual(both));
        Assert.False(bob.Room.IsOwner);
        // Each member sees the other at the source of its token datagrams to the reflector ("udp_port" of "joined").
        foreach (var (viewer, member) in new[] { (alice, bobId), (bob, aliceId) })
            WaitFor(() => server.ReflectedFrom.TryGetValue(member, out var from)
                && viewer.Client.GetConnections().Single(c => c.UserId == member) is var c
                && (c.Address, c.Port) == (from.Address.ToString(), from.Port));
        // No DNS failure was reported while the members reached the reflector at 127.0.0.1.
        Assert.DoesNotContain("reflector_dns_failed", errors);

        await bob.Room.LeaveAsync();
        // Checked right after LeaveAsync returns, with no polling, so OnLeft has already run and
        // bob's connections are already cleared.
        Assert.True(bobLeft);
        Assert.Empty(bob.Client.GetConnections());
        // Alice drops bob and is back to seeing only herself.
        WaitFor(() => alice.Seen().SequenceEqual(new[] { aliceId }));

        await alice.Room.LeaveAsync();
        // Once the owner leaves, the room disappears from listings. The condition blocks on
        // .Result because WaitFor takes a synchronous condition.
        WaitFor(() => bob.Api.ListRoomsAsync().Result.Length == 0);
    }

    // The room details dialog (LSSS_Room.Menu*.cs) keeps each change and publishes it to the members; the
    // member list's kick (LSSS_Room.ExitAndWaitingRoom.cs) is the owner's only, and a ban keeps the member out.
    [Fact]
    public async Task OwnersMenuChangesReachTheMembersAndAKickedMemberIsBannedFromTheRoom()
    {
        using var alice = new Player(server.BaseUrl);
        using var bob = new Player(server.BaseUrl);
        await alice.Api.EnsureAuthenticatedAsync();
        await bob.Api.EnsureAuthenticatedAsync();
        string aliceId = alice.Api.Store.UserId, bobId = bob.Api.Store.UserId;
        var room = await alice.Room.CreateAndEnterAsync("jam", null, isPrivate: false);
        RabbitHoleV2Client.RoomMetadataInfo? seen = null;
        bob.Room.OnRoomMetadata = m => seen = m;
        await bob.Room.JoinAndEnterAsync(room.RoomId, null);
        // Alice seeing two connections means bob has entered too.
        WaitFor(() => seen != null && alice.Seen().Length == 2); // bob has read the room's details once

        // The rename returns the stored room, whose name is checked at once.
        Assert.Equal("jam 2", (await alice.Api.RenameRoomAsync(room.RoomId, "jam 2")).Name);
        await alice.Api.SetRoomPersistentAsync(room.RoomId, true);
        // The padded message is saved through the API, and its reply is what the session
        // publishes; bob later reads "tonight" with no spaces.
        var message = await alice.Api.SetRoomMessageAsync(room.RoomId, " tonight ", "#FFFF0000");
        // Each menu change is saved through the API first, and the session is then updated with
        // the value the API returned, so members get the stored state.
        alice.Room.UpdateRoomMessage(message.RoomMessage, message.RoomMessageColor);
        alice.Room.UpdatePrivacy((await alice.Api.SetRoomVisibilityAsync(room.RoomId, "private")).IsPrivate, "private");
        alice.Room.UpdateHasPassword((await alice.Api.SetRoomPasswordAsync(room.RoomId, "secret")).HasPassword);
        var world = await alice.Api.CreateWorldAsync(new CloudApiClient.WorldWriteRequest { Name = "stage" });
        await alice.Api.SetRoomWorldAsync(room.RoomId, world.Id);
        // Bob's SelectedWorldId changing to the new world signals that the publication arrived;
        // the other published fields are checked right after.
        await alice.Room.PublishRoomMetadataAsync(world.Id, updateWorld: true);
        WaitFor(() => bob.Room.SelectedWorldId == world.Id);
        Assert.Equal(("tonight", "#FFFF0000", true, true), (bob.Room.RoomMessage, bob.Room.RoomMessageColor, bob.Room.IsPrivate, bob.Room.HasPassword));
        var details = await bob.Api.GetRoomDetailsAsync(room.RoomId);
        // Details read by a member show every saved change, and IsOwner is false for bob.
        Assert.Equal(("jam 2", "private", true, true, false), (details.Name, details.Visibility, details.IsPersistent, details.HasPassword, details.IsOwner));
        var listed = Assert.Single(await alice.Api.ListRoomsAsync());
        Assert.Equal(("jam 2", "tonight", true, true), (listed.Name, listed.RoomMessage, listed.IsPersistent, listed.IsPrivate));

        // A member's kick of the owner is refused with a CloudApiException.
        var refused = await Assert.ThrowsAsync<CloudApiException>(() => bob.Api.KickMemberAsync(room.RoomId, aliceId));
        // KickErrorText turns the refusal's code and message into the owner-only text shown to the
        // user.
        Assert.Equal("この操作はルームのオーナーだけが行えます。", RoomScreenPolicy.KickErrorText(refused.ErrorCode, refused.Message));
        string? forcedOut = null;
        bob.Room.OnForcedOut = (code, _) => forcedOut = code;
        // A kick with "perm" bans bob; his session reports the forced exit with the code "banned".
        Assert.True((await alice.Api.KickMemberAsync(room.RoomId, bobId, "perm")).Kicked);
        WaitFor(() => forcedOut == "banned" && alice.Seen().SequenceEqual(new[] { aliceId }));
        // Even with the room's current password, "secret", set above, the ban refuses the rejoin
        // with the "banned" error code.
        var banned = await Assert.ThrowsAsync<CloudApiException>(() => bob.Room.JoinAndEnterAsync(room.RoomId, "secret"));
        Assert.Equal("banned", banned.ErrorCode);

        await alice.Api.CloseRoomSessionAsync(room.RoomId);
        // Closing the session removes the room from alice's listing.
        Assert.Empty(await alice.Api.ListRoomsAsync());
    }

    // A member shares the invite link (LSSS_Room.InvitesAndBanners.cs); the login page reads the pasted link's code, looks
    // the invite up and joins through it, password and all, a wrong one refused (LSSS_Login.xaml.cs).
    [Fact]
    public async Task PrivateRoomIsJoinedThroughItsInviteAndAnUnknownCodeIsRefused()
    {
        using var alice = new Player(server.BaseUrl);
        using var bob = new Player(server.BaseUrl);
        await alice.Api.EnsureAuthenticatedAsync();
        await bob.Api.EnsureAuthenticatedAsync();
        // A private room with a password, so bob cannot list it and can reach it only through an
        // invite.
        var room = await alice.Room.CreateAndEnterAsync("secret jam", "pass", isPrivate: true);
        Assert.Empty(await bob.Api.ListRoomsAsync());

        var invite = await alice.Api.CreateInviteAsync(room.RoomId);
        // ExtractCode finds the code inside surrounding text, as a pasted message would have; the
        // result is nullable, hence the !.
        string code = InviteLinkService.ExtractCode("join us: " + invite.Url)!;
        var info = await bob.Api.GetInviteAsync(code);
        // Invite lookup gives bob enough to show before joining: room, name, password flag and
        // owner.
        Assert.Equal((true, room.RoomId, "secret jam", true, alice.Api.Store.UserId), (info.Valid, info.RoomId, info.RoomName, info.HasPassword, info.OwnerId));
        // The wrong password is refused with wrong_password, and the same code still works
        // afterwards with the right one.
        var wrong = await Assert.ThrowsAsync<CloudApiException>(() => bob.Room.JoinByInviteAndEnterAsync(code, "guess"));
        Assert.Equal("wrong_password", wrong.ErrorCode);
        await bob.Room.JoinByInviteAndEnterAsync(code, "pass");
        WaitFor(() => alice.Seen().Length == 2 && bob.Seen().Length == 2);
        // The session records that it was entered through an invite.
        Assert.True(bob.Room.EnteredByInvite);

        // For an unknown code, lookup returns Valid false instead of throwing, while joining
        // throws.
        Assert.False((await bob.Api.GetInviteAsync("ZZZZZZZZZZ")).Valid);
        var unknown = await Assert.ThrowsAsync<CloudApiException>(() => bob.Api.JoinByInviteAsync("ZZZZZZZZZZ"));
        // DescribeApiError maps the failed join to the invalid-or-expired invite message.
        Assert.Equal("この招待リンクは無効か、有効期限が切れています。", CloudAccountUi.DescribeApiError(unknown));
    }

    // The login page's solo start (CloudRoomSession.CreateSoloAndEnterAsync) and its room search.
    [Fact]
    public async Task SoloRoomIsTheUsersUnlistedRoomAndSearchFindsRoomsByNameButNotIt()
    {
        using var alice = new Player(server.BaseUrl);
        using var bob = new Player(server.BaseUrl);
        await alice.Api.EnsureAuthenticatedAsync();
        await bob.Api.EnsureAuthenticatedAsync();
        // The solo room is created and entered, with alice as its owner and only connection.
        var solo = await alice.Room.CreateSoloAndEnterAsync();
        WaitFor(() => alice.Room.IsOwner && alice.Seen().SequenceEqual(new[] { alice.Api.Store.UserId }));
        // The solo room's visibility is "unlisted".
        Assert.Equal("unlisted", alice.Room.Visibility);
        // Asking for a solo room again returns the same room id instead of a second room.
        Assert.Equal(solo.RoomId, (await alice.Api.CreateSoloRoomAsync()).RoomId);

        await bob.Api.CreateRoomAsync("Friday Jam", null, isPrivate: false);
        await bob.Api.CreateRoomAsync("jam (closed)", null, isPrivate: true);
        // The search ignores case ("JAM" finds "jam") and returns private rooms too; Order sorts
        // the names so result order doesn't matter.
        Assert.Equal(new[] { "Friday Jam", "jam (closed)" }, (await alice.Api.SearchRoomsAsync("JAM")).Select(r => r.Name).Order());
        // Searching by the solo room's exact name finds nothing.
        Assert.Empty(await bob.Api.SearchRoomsAsync(solo.Name)); // the page says a my room is not found by name
    }

    // The world page saves its scene with CreateWorldAsync / UpdateWorldAsync and selects it for the room; the
    // room owner's WorldSyncSession checks an activation with VerifyWorldActivationAsync (WorldController).
    [Fact]
    public async Task WorldSavedToTheCloudReadsBackEqualAndOnlyTheRoomsWorldPassesTheActivationCheck()
    {
        using var alice = new Player(server.BaseUrl);
        using var bob = new Player(server.BaseUrl);
        await alice.Api.EnsureAuthenticatedAsync();
        await bob.Api.EnsureAuthenticatedAsync();
        var room = await alice.Room.CreateAndEnterAsync("stage", null, isPrivate: false);
        await bob.Room.JoinAndEnterAsync(room.RoomId, null);

        // The scene fills every part of a world, and its objects are given out of id order.
        var scene = new CloudApiClient.WorldWriteRequest
        {
            Name = "stage", BackgroundColor = "#FF102030", CanvasWidth = 2560, CanvasHeight = 1440,
            Objects = [new() { Id = "o2", AssetKey = "k", X = 10, Y = 20, Width = 30, Height = 40 }, new() { Id = "o1", ZIndex = 3 }],
            Items = [new() { Id = "i1", ItemKind = "clock", ConfigurationJson = "{\"f\":1}" }],
            Avatars = [new() { UserId = alice.Api.Store.UserId, FootX = 5, Height = 200 }],
            Groups = [new() { Id = "g1", Name = "front" }],
        };
        var created = await alice.Api.CreateWorldAsync(scene);
        scene.Name = "stage 2";
        // The update names the revision it was based on, the one the create returned.
        scene.BaseRevision = created.Revision;
        var updated = await alice.Api.UpdateWorldAsync(created.Id, scene);
        // A successful update moves the revision past the created one.
        Assert.True(updated.Revision > created.Revision);
        var other = await alice.Api.CreateWorldAsync(new CloudApiClient.WorldWriteRequest { Name = "other" });
        Assert.Equal(new[] { "other", "stage 2" }, (await alice.Api.ListWorldsAsync()).Select(w => w.Name).Order());
        // Selects the world by its create id, which now holds the updated "stage 2" content.
        await alice.Api.SetRoomWorldAsync(room.RoomId, created.Id);

        // A member finds the room's world, and it reads back as it was saved.
        var selected = await bob.Api.GetRoomWorldAsync(room.RoomId);
        // A world has been selected, so WorldId is asserted non-null.
        var detail = await bob.Api.GetWorldAsync(selected.WorldId!);
        Assert.Equal((alice.Api.Store.UserId, updated.Revision), (detail.OwnerId, detail.Revision));
        // Serializing the read model and deserializing it as a write request lets SameContent
        // compare it field by field with what was sent.
        var readBack = JsonSerializer.Deserialize<CloudApiClient.WorldWriteRequest>(JsonSerializer.Serialize(detail))!;
        Assert.True(CloudApiClient.WorldWriteRequest.SameContent(scene, readBack));

        // The activation check passes for the room's world and its owner only.
        string aliceId = alice.Api.Store.UserId;
        // Passes only with the room's world and its owner's id together with the proof read from
        // the world.
        Assert.True(await bob.Api.VerifyWorldActivationAsync(detail.Id, aliceId, detail.ActivationProof));
        // The same proof fails for alice's other world, and on the next line for a member who is
        // not the owner.
        Assert.False(await bob.Api.VerifyWorldActivationAsync(other.Id, aliceId, detail.ActivationProof));
        Assert.False(await bob.Api.VerifyWorldActivationAsync(detail.Id, bob.Api.Store.UserId, detail.ActivationProof));
        var missing = await Assert.ThrowsAsync<CloudApiException>(() => bob.Api.GetWorldAsync("no-such-world"));
        // An unknown world id fails with HTTP 404.
        Assert.Equal(404, missing.StatusCode);
    }

    // The world page (its calls on SessionManager's CloudApi) uploads a placed picture, a background and the
    // world's thumbnail; each reads back through WorldCloudAssetStore as uploaded, the picture and background
    // by a member. Only the world's owner deletes it, and the room it was selected for no longer has it.
    [Fact]
    public async Task WorldPicturesReadBackAsUploadedAndOnlyTheOwnerDeletesTheWorld()
    {
        // Resets the SessionManager singleton before the test; the finally does it again, so later
        // tests start clean.
        DiagJobTests.FreshStart();
        try
        {
            // The singleton's API client plays the world page's part; bob's Player is a separate
            // member.
            var page = SessionManager.Instance.CloudApi;
            using var bob = new Player(server.BaseUrl);
            await page.EnsureAuthenticatedAsync();
            await bob.Api.EnsureAuthenticatedAsync();
            byte[] picture = CloudClientTests.Png(64, 48, 3), backdrop = CloudClientTests.Png(1920, 1080, 4), thumbnail = CloudClientTests.Png(320, 180, 5);

            var placed = await page.UploadWorldAssetAsync(picture);
            // The upload reply reports the picture's own pixel size.
            Assert.Equal((64, 48), (placed.Width, placed.Height));
            var background = await page.UploadWorldBackgroundAsync(backdrop, "夜空");
            Assert.Equal(background.Id, Assert.Single(await page.ListWorldBackgroundsAsync()).Id);
            var world = await page.CreateWorldAsync(new CloudApiClient.WorldWriteRequest { Name = "stage", BackgroundId = background.Id });
            var uploaded = await page.UploadWorldThumbnailAsync(world.Id, thumbnail);
            // The reply's Sha256 is the lowercase hex SHA-256 of the uploaded thumbnail bytes.
            Assert.Equal(Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(thumbnail)), uploaded.Sha256);

            var detail = await bob.Api.GetWorldAsync(world.Id);
            Assert.Equal("夜空", detail.BackgroundName);
            // The asset store's file for the picture, fetched by a member by id and hash, holds
            // exactly the uploaded bytes.
            Assert.Equal(picture, File.ReadAllBytes((await WorldCloudAssetStore.GetAssetFileAsync(bob.Api, placed.Id, placed.Sha256, default))!));
            Assert.Equal(backdrop, File.ReadAllBytes((await WorldCloudAssetStore.GetBackgroundFileAsync(bob.Api, detail.BackgroundId!, detail.BackgroundPath, default))!));
            var listed = Assert.Single(await page.ListWorldsAsync());
            // The thumbnail is fetched by the owner's client using the hash the world listing
            // reports.
            Assert.Equal(thumbnail, File.ReadAllBytes((await WorldCloudAssetStore.GetWorldThumbnailFileAsync(page, listed.Id, listed.ThumbnailSha256, default))!));

            var room = await bob.Room.CreateAndEnterAsync("stage", null, isPrivate: false);
            await bob.Api.SetRoomWorldAsync(room.RoomId, world.Id);
            // Bob owns the room that selected the world but not the world itself, so his delete
            // fails with 403.
            var refused = await Assert.ThrowsAsync<CloudApiException>(() => bob.Api.DeleteWorldAsync(world.Id));
            Assert.Equal(403, refused.StatusCode);
            await page.DeleteWorldAsync(world.Id);
            Assert.Empty(await page.ListWorldsAsync());
            // Once the owner deletes the world, the room's selection is cleared.
            Assert.Null((await bob.Api.GetRoomWorldAsync(room.RoomId)).WorldId);

            // Changes the server's feature map, and the client reads youtube_live as disabled.
            server.AppFeatures = new() { ["youtube_live"] = new JsonObject { ["enabled"] = false } };
            Assert.False((await page.GetAppFeaturesAsync()).YouTubeLive!.Enabled);
        }
        finally
        {
            DiagJobTests.FreshStart();
        }
    }

    // A member's VRM, uploaded as WorldVrmRegistration sends it, is found by another member's WorldVrmShare in
    // their room and downloaded into the VRM cache as uploaded; someone not in the room is refused.
    [Fact]
    public async Task MembersActiveVrmIsFoundAndDownloadedByAnotherMemberOfTheRoom()
    {
        DiagJobTests.FreshStart();
        var session = SessionManager.Instance;
        try
        {
            using var alice = new Player(server.BaseUrl);
            // The singleton's client is started listening, just as a Player does in its
            // constructor.
            _ = session.Client.Listen();
            await alice.Api.EnsureAuthenticatedAsync();
            await session.CloudApi.EnsureAuthenticatedAsync();
            var room = await alice.Room.CreateAndEnterAsync("vrm", null, isPrivate: false);
            await session.CloudRoom.JoinAndEnterAsync(room.RoomId, null);

            var vrm = VrmModelTests.Glb(VrmModelTests.Avatar());
            var list = await alice.Api.UploadVrmAsync(vrm, true);
            // The stranger is a user id in no room, used to get a refusal.
            string sha = Assert.Single(list.Vrms).Sha256, aliceId = alice.Api.Store.UserId, stranger = "user_00000000000000ff";
            // The upload marked the VRM active, so the active id is the uploaded one.
            Assert.Equal(list.ActiveVrmId, list.Vrms[0].Id);

            // Off Windows DPAPI can't wrap the VRM cache's key: the first write fails and keeps the key for this run.
            try { WorldVrmCache.Write(new string('0', 64), []); } catch (PlatformNotSupportedException) { }
            var share = new WorldVrmShare();
            var scene = new WorldSceneModel();
            foreach (var id in new[] { aliceId, stranger })
                scene.Avatars.Add(new WorldAvatarState { UserId = id, Name = id, ConnName = id });
            // Returns both statuses as a task so CloudClientTests.Until can poll them together.
            Task<(string, string)> Statuses() => Task.FromResult((share.StatusOf(aliceId), share.StatusOf(stranger)));
            // The first Tick queues alice's VRM and fails the stranger's check with 403
            // not_in_room.
            share.Tick(scene, 0);
            Assert.Equal(("queued", "check-failed: 403 not_in_room"), await CloudClientTests.Until(Statuses, s => s.Item1 != "" && s.Item2 != ""));
            // A later Tick, with a larger second argument, moves alice's VRM on to "ready".
            share.Tick(scene, 1000);
            await CloudClientTests.Until(Statuses, s => s.Item1.StartsWith("ready"));
            Assert.Equal(("Test Figure", "A, B"), (share.InfoFor(aliceId)!.Title, share.InfoFor(aliceId)!.Author));
            // The cached VRM, found by its hash, holds exactly the uploaded bytes.
            Assert.Equal(vrm, WorldVrmCache.Read(sha));
        }
        finally
        {
            // The singleton's room and client are closed before the reset, so no connection
            // outlives the test.
            session.CloudRoom.Dispose();
            session.Client.Shutdown();
            DiagJobTests.FreshStart();
        }
    }

    [Fact]
    public async Task ForcedRelayIsAllocatedByTheCloudLobbyAndCarriesAudioBothWays()
    {
        // Set on the shared settings before either Player is built.
        AppSetting.Instance.debugSetting.forceRelay = true;
        using var alice = new Player(server.BaseUrl);
        using var bob = new Player(server.BaseUrl);
        // A BlockingCollection lets the test wait on each delivery with a timeout.
        var received = new BlockingCollection<(string At, string Text)>();
        alice.Client.OnReceivePlayerBinary = (_, bytes) => received.Add(("alice", Encoding.UTF8.GetString(bytes.Span)));
        bob.Client.OnReceivePlayerBinary = (_, bytes) => received.Add(("bob", Encoding.UTF8.GetString(bytes.Span)));
        await alice.Api.EnsureAuthenticatedAsync();
        await bob.Api.EnsureAuthenticatedAsync();
        var created = await alice.Room.CreateAndEnterAsync("relay", null, isPrivate: false);
        await bob.Room.JoinAndEnterAsync(created.RoomId, null);

        // The first connection that isn't the player itself; null until the peer appears.
        ConnectionInfo Peer(Player p) => p.Client.GetConnections().FirstOrDefault(c => !c.IsMe);
        // Up to six seconds, longer than WaitFor's default, for both sides to report relayed
        // connections.
        WaitFor(() => Peer(alice)?.IsRelayed == true && Peer(bob)?.IsRelayed == true, 6);
        // Whichever side asks first is relayed as forced; the other may take the pair's relay as the peer's.
        Assert.Contains(RelayPolicy.ReasonForced, new[] { Peer(alice).RelayReason, Peer(bob).RelayReason });

        // The direct path is cut both ways; only the cloud lobby's relay carries the audio now.
        alice.Client.SetTestBlackhole(5000, "", dropTx: true, dropRecv: true, directOnly: true);
        // Once both blackholes are set, a message can arrive only over the relay.
        bob.Client.SetTestBlackhole(5000, "", dropTx: true, dropRecv: true, directOnly: true);
        alice.Client.EnqueueSendBinary(Peer(alice), Encoding.UTF8.GetBytes("a-from-alice"));
        bob.Client.EnqueueSendBinary(Peer(bob), Encoding.UTF8.GetBytes("a-from-bob"));
        // Each Take waits up to two seconds; a missing message cancels it, which throws and fails
        // the test.
        var got = new[] { received.Take(new CancellationTokenSource(2000).Token), received.Take(new CancellationTokenSource(2000).Token) };
        Assert.Contains(("bob", "a-from-alice"), got);
        // One message arrived in each direction, each at the other player.
        Assert.Contains(("alice", "a-from-bob"), got);
    }
}
