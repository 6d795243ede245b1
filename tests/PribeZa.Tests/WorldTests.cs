/*
 * Exercises the world stage through the same calls the app uses: undo of item edits, snapshot save
 * and load, live sync between sessions, the fragmenting of large messages, dice, roulette, cheers,
 * the voice tap, and YouTube-fed items. ItemAdd turns an item into the ItemAdd operation that
 * seeds undo, snapshots and sync. Room connects two WorldSyncSession objects through an in-memory
 * queue, so sent packets are delivered in order without a network. Time is passed in or set
 * through clocks and seeds, which keeps each result repeatable. WorldYouTubeTests points the app
 * settings at a local YouTube server object and polls until the hub's feeds settle.
 */
using System.Collections.Concurrent;
using PribeZa;
using PribeZa.Stubs;
using Xunit;

namespace PribeZa.Tests;

/// <summary>The world stage: items, undo, layouts, sync between members, dice and roulette.</summary>
public class WorldTests
{
    /// <summary>
    /// Copies the item's kind, rectangle, configuration and runtime state into one operation
    /// credited to alice, so any item can be added to undo, a snapshot or a session.
    /// </summary>
    private static WorldSyncOperation ItemAdd(WorldItemState item) => new()
    {
        Kind = WorldSyncOperationKind.ItemAdd,
        ObjectId = item.ItemId,
        ItemKind = item.Kind,
        X = item.X, Y = item.Y, Width = item.Width, Height = item.Height,
        ConfigurationJson = WorldItemSerializer.SerializeConfiguration(item),
        RuntimeStateJson = WorldItemSerializer.SerializeRuntime(item),
        AuthorUserId = "alice",
    };

    // ---- job: an item is added, moved and undone --------------------------------------------

    [Fact]
    public void ItemAddedMovedAndUndone_UndoGivesTheOldPlaceAndRedoTheNew()
    {
        // The lambda reads `now` each time, so raising `now` later moves the undo manager's clock.
        long now = 1000;
        var undo = new WorldUndoManager(() => now);
        var scene = new WorldSceneModel();
        var item = WorldItemFactory.Create(WorldItemKind.Dice, "dice1", new WorldRect(100, 100, 240, 240));
        scene.Items.Add(item);
        Assert.True(undo.Observe(ItemAdd(item)));

        var reference = new WorldObjectRef(WorldObjectKind.Item, "dice1");
        // The scene is moved first because TransformOperation reads the new rectangle back from
        // the scene.
        scene.SetRect(reference, new WorldRect(600, 300, 240, 240));
        var move = WorldEditCommands.TransformOperation(scene, reference)!;
        move.AuthorUserId = "alice";
        // Five seconds later the move is recorded as its own step: the later undos need one call
        // for the move and another for the add.
        now += 5000;
        Assert.True(undo.Observe(move));

        Assert.True(undo.TryUndo(out var undone));
        // Undoing the move gives a transform back to the old place (100, 100).
        var back = undone!.ReverseSteps[0];
        Assert.Equal(WorldSyncOperationKind.ItemTransform, back.Kind);
        Assert.Equal((100d, 100d), (back.X, back.Y));
        Assert.True(undo.TryRedo(out var redone));
        Assert.Equal((600d, 300d), (redone!.ForwardSteps[0].X, redone.ForwardSteps[0].Y));
        // Undoing the add removes the item again.
        undo.TryUndo(out _);
        Assert.True(undo.TryUndo(out var add));
        Assert.Equal(WorldSyncOperationKind.ItemRemove, add!.ReverseSteps[0].Kind);
        Assert.False(undo.CanUndo);
    }

    // ---- job: a world layout is saved and loaded ----------------------------------------------

    [Fact]
    public void WorldLayoutSavedAndLoaded_ItemsComeBackWithTheirSettings()
    {
        var dice = (WorldDiceItemState)WorldItemFactory.Create(WorldItemKind.Dice, "dice1", new WorldRect(10, 20, 240, 240));
        // 20 sides differs from the die's default, so the check below shows the setting was really
        // carried.
        dice.Sides = 20;
        var snapshot = new WorldSyncSnapshot
        {
            WorldId = "world1",
            WorldName = "ステージ",
            Revision = 3,
            Items = [ItemAdd(dice)],
        };

        byte[] saved = WorldSyncProtocol.SerializeSnapshot(snapshot);
        Assert.True(WorldSyncProtocol.TryDeserializeSnapshot(saved, out var loaded));

        Assert.Equal("ステージ", loaded.WorldName);
        var op = Assert.Single(loaded.Items);
        // The item is rebuilt from the operation's kind, id and rectangle, then its settings are
        // applied, which is the path a loaded layout takes.
        var restored = (WorldDiceItemState)WorldItemFactory.Create(op.ItemKind, op.ObjectId, new WorldRect(op.X, op.Y, op.Width, op.Height));
        Assert.True(WorldItemSerializer.TryApplyConfiguration(restored, op.ConfigurationJson));
        Assert.Equal(20, restored.Sides);
        Assert.Equal((10d, 20d), (restored.X, restored.Y));
    }

    // ---- job: a world change is written by one sync session and applied by another ----------

    /// <summary>Two members' sessions joined by an in-memory relay (sender id, target or null for everyone).</summary>
    private sealed class Room
    {
        /// <summary>
        /// Sessions by member id, packets waiting on the wire, and the operations each member
        /// applied.
        /// </summary>
        public readonly Dictionary<string, WorldSyncSession> Members = new();
        public readonly Queue<(string From, string? To, byte[] Packet)> Wire = new();
        public readonly List<(string Member, WorldSyncOperation Operation)> Applied = new();

        /// <summary>
        /// DispatchUi runs actions at once and VerifyActivation completes immediately, so a
        /// session's work finishes inside the call that started it.
        /// </summary>
        public WorldSyncSession Join(string id, string owner)
        {
            var session = new WorldSyncSession();
            session.DispatchUi = action => action();
            session.CaptureSnapshot = () => new WorldSyncSnapshot { WorldId = "world1" };
            session.ApplySnapshot = _ => { };
            session.ApplyOperation = (operation, _) => { Applied.Add((id, operation)); return true; };
            session.VerifyActivation = (_, _, _) => Task.FromResult(true);
            // Every packet the session sends is queued with its sender id and target.
            session.Configure(id, owner, (packet, to) => Wire.Enqueue((id, to, packet)));
            session.UpdateRoomMembers(["alice", "bob"]);
            session.OnWindowOpened();
            Members[id] = session;
            return session;
        }

        /// <summary>
        /// Pumps the queue until it is empty; replies queued during delivery are sent in the same
        /// call, and the 1000-packet guard stops a loop that would never end.
        /// </summary>
        public void Deliver()
        {
            for (int guard = 0; guard < 1000 && Wire.Count > 0; guard++)
            {
                var (from, to, packet) = Wire.Dequeue();
                foreach (var (id, member) in Members)
                    if (id != from && (to == null || to == id)) member.Receive(from, packet);
            }
        }
    }

    [Fact]
    public void WorldChangeWrittenByOneSessionIsAppliedByAnother()
    {
        var room = new Room();
        var alice = room.Join("alice", "alice");
        var bob = room.Join("bob", "alice");
        // alice owns the world and asks for activation; Deliver carries the result to bob, and
        // both then report an active session.
        alice.RequestActivation("world1", "proof");
        room.Deliver();
        Assert.True(alice.HasActiveSession);
        Assert.True(bob.HasActiveSession);

        var dice = WorldItemFactory.Create(WorldItemKind.Dice, "dice1", new WorldRect(100, 100, 240, 240));
        alice.SubmitCommittedOperation(ItemAdd(dice));
        room.Deliver();

        // Exactly one operation is recorded for bob, and it is alice's add.
        var (member, operation) = Assert.Single(room.Applied, x => x.Member == "bob");
        Assert.Equal(WorldSyncOperationKind.ItemAdd, operation.Kind);
        Assert.Equal("dice1", operation.ObjectId);
    }

    // Each large commit keeps a resend chain of its own; past 32 of them the oldest goes, never the new one.
    [Fact]
    public void ManyLargeCommitsInARowAreAllSent()
    {
        // A lone session with no peer: every packet it sends is kept for counting.
        var sent = new ConcurrentQueue<byte[]>();
        var alice = new WorldSyncSession();
        alice.DispatchUi = action => action();
        alice.CaptureSnapshot = () => new WorldSyncSnapshot { WorldId = "world1" };
        alice.VerifyActivation = (_, _, _) => Task.FromResult(true);
        alice.Configure("alice", "alice", (packet, _) => sent.Enqueue(packet));
        alice.UpdateRoomMembers(["alice", "bob"]);
        alice.OnWindowOpened();
        // With DispatchUi inline and VerifyActivation already done, activation completes before
        // the assert.
        alice.RequestActivation("world1", "proof");
        Assert.True(alice.HasActiveSession);

        // Forty commits go past the 32 chains held, and each text item gets its own id.
        for (int i = 0; i < 40; i++)
        {
            var operation = LongTextCommit().Operation;
            operation.ObjectId = $"text{i}";
            alice.SubmitCommittedOperation(operation);
        }
        // Each long commit splits into at least two packets, so all 40 sent means at least 80.
        Assert.True(sent.Count >= 40 * 2);
    }

    /// <summary>A commit carrying a text item with a long random text (too big for one packet).</summary>
    private static WorldSyncMessage LongTextCommit()
    {
        // Each character comes from Random(i) and lies within 20000 code points from U+4E00, so
        // the text is the same on every run.
        var text = WorldItemFactory.Create(WorldItemKind.Text, "text1", new WorldRect(0, 0, 640, 180));
        text.ApplyConfiguration(new WorldItemConfiguration
        {
            Content = new string(Enumerable.Range(0, 1500).Select(i => (char)(0x4E00 + new Random(i).Next(20000))).ToArray()),
        });
        return new WorldSyncMessage
        {
            MessageType = WorldSyncMessageType.CommitOperation,
            SenderId = "alice",
            SessionId = "s1",
            SessionEpoch = 1,
            SessionRevision = 1,
            OperationId = "op1",
            Operation = new WorldSyncOperation
            {
                Kind = WorldSyncOperationKind.ItemConfigure,
                ObjectId = "text1",
                ItemKind = WorldItemKind.Text,
                ConfigurationJson = WorldItemSerializer.SerializeConfiguration(text),
            },
        };
    }

    [Fact]
    public void LargeMessageIsFragmentedAndReassembledInAnyOrder()
    {
        var message = LongTextCommit();
        // The message has to split into more than one packet, or the reassembly below would prove
        // nothing.
        var packets = WorldSyncProtocol.Fragment(message);
        Assert.True(packets.Length > 1);

        var assembler = new WorldSyncFragmentAssembler();
        WorldSyncMessage? whole = null;
        // The fragments are fed last first; whole must stay null until the final missing piece
        // arrives.
        foreach (var packet in packets.Reverse())
        {
            Assert.True(WorldSyncProtocol.TryDecode(packet, out var fragment));
            Assert.Null(whole);
            assembler.TryAssemble("alice", fragment, out whole);
        }
        Assert.NotNull(whole);
        Assert.Equal(message.Operation.ConfigurationJson, whole!.Operation.ConfigurationJson);
    }

    [Fact]
    public void FragmentsFromAnotherSenderOrWithABadHashDoNotAssemble()
    {
        var message = LongTextCommit();
        // Each packet is decoded into its fragment message once, so the same fragments can be
        // given to two assemblers.
        var fragments = WorldSyncProtocol.Fragment(message)
            .Select(p => { WorldSyncProtocol.TryDecode(p, out var m); return m; }).ToArray();

        // A peer cannot complete (or inject into) someone else's transfer.
        var assembler = new WorldSyncFragmentAssembler();
        // The fragments are fed under a sender id other than the one that produced them, and none
        // completes a message.
        foreach (var fragment in fragments)
            Assert.False(assembler.TryAssemble("mallory", fragment, out _));

        // A chunk whose bytes do not match the hash spoils the transfer.
        var spoiled = new WorldSyncFragmentAssembler();
        // XOR with 0x5A changes each byte of the first chunk, so the chunk no longer matches its
        // hash.
        fragments[0].Payload = fragments[0].Payload.Select(b => (byte)(b ^ 0x5A)).ToArray();
        WorldSyncMessage? result = null;
        bool any = false;
        // any records whether any call reported a finished message.
        foreach (var fragment in fragments) any |= spoiled.TryAssemble("alice", fragment, out result);
        Assert.False(any);
        Assert.Null(result);
    }

    // ---- job: a die and a roulette settle on a result --------------------------------------

    [Fact]
    public void DieRollSettlesOnAFaceThatAnotherMemberSeesToo()
    {
        // The die is created without a rectangle.
        var die = (WorldDiceItemState)WorldItemFactory.Create(WorldItemKind.Dice, "d");
        die.Sides = 12;
        // The seeded roll starts at 10 000 ms; halfway through it is rolling, and by 10 000 +
        // RollMs it has stopped.
        die.Roll(new Random(7), 10_000);
        Assert.True(die.IsRolling(10_500));
        Assert.False(die.IsRolling(10_000 + WorldDiceItemState.RollMs));
        // The face lies between 1 and Sides, 12 here.
        Assert.InRange(die.Face, 1, 12);

        var copy = (WorldDiceItemState)WorldItemFactory.Create(WorldItemKind.Dice, "d");
        // The copy gets the settings and then the runtime state, the same two parts a member
        // receives.
        Assert.True(WorldItemSerializer.TryApplyConfiguration(copy, WorldItemSerializer.SerializeConfiguration(die)));
        Assert.True(WorldItemSerializer.TryApplyRuntime(copy, WorldItemSerializer.SerializeRuntime(die)));
        Assert.Equal(die.Face, copy.DisplayFace);
    }

    [Fact]
    public void RouletteSpinStopsUnderTheNeedleOnItsResultOnEverySurface()
    {
        var clock = WorldRouletteItemState.Clock;
        long now = 50_000;
        // Clock is static, so the old one is saved and put back in the finally for the tests that
        // follow.
        WorldRouletteItemState.Clock = () => now;
        try
        {
            var wheel = (WorldRouletteItemState)WorldItemFactory.Create(WorldItemKind.Roulette, "r");
            wheel.CellCount = 10;
            // The first spin is accepted; a second one while the wheel turns is refused.
            Assert.True(wheel.Spin(new Random(3), now));
            Assert.True(wheel.IsSpinning(now + 1000));
            Assert.False(wheel.Spin(new Random(4), now + 1000));
            // No label is shown while the wheel is still turning.
            Assert.Null(wheel.ResultLabel(now + 1000));

            // Another member receives the spin 2 s in and sees the same stop.
            now += 2000;
            var other = (WorldRouletteItemState)WorldItemFactory.Create(WorldItemKind.Roulette, "r");
            Assert.True(WorldItemSerializer.TryApplyConfiguration(other, WorldItemSerializer.SerializeConfiguration(wheel)));
            Assert.True(WorldItemSerializer.TryApplyRuntime(other, WorldItemSerializer.SerializeRuntime(wheel)));

            // The stop time is the spin start plus the fixed motion length, the same on every
            // member.
            long stop = 50_000 + WorldRouletteMotion.TotalMs;
            Assert.Equal(wheel.Result, wheel.IndexUnderNeedle(stop));
            // Cells are labelled from 1, so result 0 shows "1".
            Assert.Equal((wheel.Result + 1).ToString(), wheel.ResultLabel(stop));
            // The member who received the spin 2 s late shows the same label shortly after the
            // stop.
            Assert.Equal(wheel.ResultLabel(stop), other.ResultLabel(stop + 5));
            Assert.False(wheel.IsSpinning(stop));

            // Reset leaves the wheel where it stopped and allows the next spin.
            Assert.True(wheel.ClearResult(stop));
            Assert.False(wheel.HasSpun);
            // After the reset, the wheel's angle still points at the result cell.
            Assert.Equal(wheel.Result, WorldRouletteMotion.IndexAt(wheel.AngleAt(stop + 10), wheel.Cells));
        }
        finally { WorldRouletteItemState.Clock = clock; }
    }

    // ---- job: two mugs clink in the cheers item ----------------------------------------------

    [Fact]
    public void MugBroughtToAPinnedMugClinksLongAfterItWasPinned()
    {
        var cheers = (WorldCheersItemState)WorldItemFactory.Create(WorldItemKind.Cheers, "c");
        // alice's mug is pinned at the middle (0.5, 0.5) at 1000 ms.
        cheers.SetPinned("alice", true, 0.5, 0.5, 1_000);
        // bob at (0.9, 0.9) is too far away to clink.
        Assert.False(cheers.UpdatePointer("bob", 0.9, 0.9, 10_000));
        // 9.1 s after the pin, bob at 0.02 from the pinned mug clinks, and the count goes to 1.
        Assert.True(cheers.UpdatePointer("bob", 0.52, 0.5, 10_100));
        Assert.Equal(1, cheers.CheersSequence);
    }

    // ---- job: the world voice tap resamples what it is fed to 16 kHz --------------------------

    [Fact]
    public void VoiceTapFedAt8kHzWritesTwoSamplesForEachOne()
    {
        // The capture is static, so it is switched off again in the finally.
        WorldVoiceCapture.SetEnabled(true);
        try
        {
            var start = WorldVoiceCapture.WritePosition;
            // One second of 8 kHz mono silence becomes 16 000 samples at 16 kHz, two for each
            // sample fed.
            WorldVoiceCapture.Feed(new float[8000], 8000, 1, 8000);
            Assert.Equal(16000, WorldVoiceCapture.WritePosition - start);
            // The whole resampled second can be read back from where writing began.
            Assert.True(WorldVoiceCapture.TryRead(start, new float[16000]));
        }
        finally { WorldVoiceCapture.SetEnabled(false); }
    }

    // ---- rules the jobs rest on ---------------------------------------------------------------

    [Fact]
    public void UndoCoalescesQuickSettingEditsOfOneAuthorButNotOthers()
    {
        // The clock is set by hand: alice edits at 10 000, 11 500 and 13 000 ms, and bob at 13
        // 500.
        long now = 0;
        var undo = new WorldUndoManager(() => now);
        WorldSyncOperation Configure(string author, string json) => new()
        {
            Kind = WorldSyncOperationKind.ItemConfigure, ObjectId = "dice1", ItemKind = WorldItemKind.Dice,
            ConfigurationJson = json, AuthorUserId = author,
        };
        var dice = WorldItemFactory.Create(WorldItemKind.Dice, "dice1", new WorldRect(0, 0, 240, 240));
        // The add records the die with its default of 6 sides, the value one undo of alice's burst
        // returns to.
        undo.Observe(ItemAdd(dice));
        now = 10_000;
        undo.Observe(Configure("alice", "{\"dice_sides\":8}"));
        now += 1500;
        undo.Observe(Configure("alice", "{\"dice_sides\":10}"));
        now += 1500;
        undo.Observe(Configure("alice", "{\"dice_sides\":12}"));
        now += 500;
        undo.Observe(Configure("bob", "{\"dice_sides\":20}"));

        // bob's edit is undone on its own, since edits from another author are not merged into
        // alice's.
        Assert.True(undo.TryUndo(out var bobs));
        Assert.Equal("bob", bobs!.AuthorUserId);
        Assert.True(undo.TryUndo(out var burst));
        // One undo takes alice's whole burst back to the sides before it.
        Assert.Contains("\"dice_sides\":6", burst!.Reverse.ConfigurationJson);
        Assert.Contains("\"dice_sides\":12", burst.Forward.ConfigurationJson);
    }

    /// <summary>
    /// 16 × 16 is accepted, while a width of 15 or 3841 and a NaN width are refused.
    /// </summary>
    [Theory]
    [InlineData(16, 16, true)]
    [InlineData(15, 40, false)]
    [InlineData(3841, 100, false)]
    [InlineData(double.NaN, 100, false)]
    public void TransformsOutsideTheReceiveLimitsAreRejected(double width, double height, bool valid)
    {
        var operation = new WorldSyncOperation
        {
            Kind = WorldSyncOperationKind.ItemTransform, ObjectId = "dice1", X = 10, Y = 10, Width = width, Height = height,
        };
        Assert.Equal(valid, WorldSyncProtocol.ValidateOperation(operation));
    }

    [Fact]
    public void SnapshotWithAnUnknownItemKindLoadsWithoutIt()
    {
        var dice = WorldItemFactory.Create(WorldItemKind.Dice, "dice1", new WorldRect(0, 0, 240, 240));
        var future = ItemAdd(dice);
        future.ObjectId = "future";
        // 250 is a kind this build does not define.
        future.ItemKind = (WorldItemKind)250;
        var bytes = WorldSyncProtocol.SerializeSnapshot(new WorldSyncSnapshot { Items = [ItemAdd(dice), future] });
        Assert.True(WorldSyncProtocol.TryDeserializeSnapshot(bytes, out var loaded));
        // Loading keeps the known die and leaves the unknown item out.
        Assert.Equal("dice1", Assert.Single(loaded.Items).ObjectId);

        // Half a snapshot fails to load instead of giving partial items.
        Assert.False(WorldSyncProtocol.TryDeserializeSnapshot(bytes.Take(bytes.Length / 2).ToArray(), out _));
    }
}


/// <summary>
/// The world's YouTube chat, commenters and count items, read through YouTubeLiveHub from the
/// YouTube stand-in (the settings' YouTube address points at it).
/// </summary>
[Collection("AppSetting")]
public class WorldYouTubeTests : IDisposable
{
    /// <summary>
    /// A fresh settings directory for each test instance, deleted in Dispose.
    /// </summary>
    private readonly string dir = Path.Combine(Path.GetTempPath(), "pribeza-youtube-" + Guid.NewGuid().ToString("N"));
    // A video of its own for each test: the hub keeps one feed per source.
    private readonly YouTubeStandIn youTube = new(Guid.NewGuid().ToString("N")[..11]) { TimeoutMs = 50 };
    /// <summary>
    /// The world's YouTube source is the watch address of this test's own video.
    /// </summary>
    private readonly WorldYouTubeSettings world;

    /// <summary>
    /// The settings override and base URL are shared static state, which is why the class belongs
    /// to the AppSetting collection, whose classes xUnit runs one after another.
    /// </summary>
    public WorldYouTubeTests()
    {
        Directory.CreateDirectory(dir);
        AppSetting.SetSettingDirOverride(dir);
        AppSetting.Instance.worldClientSetting.youTubeBaseUrl = youTube.BaseUrl;
        world = new WorldYouTubeSettings("https://www.youtube.com/watch?v=" + youTube.VideoId, false);
    }

    /// <summary>
    /// Login is static on the hub, so it is cleared before the next test; a failure to delete the
    /// directory is ignored.
    /// </summary>
    public void Dispose()
    {
        YouTubeLiveHub.Login = null;
        youTube.Dispose();
        try { Directory.Delete(dir, recursive: true); } catch { }
    }

    /// <summary>
    /// Polls every 20 ms until done holds or 5 s pass, and returns the last value either way, so
    /// the following asserts report what was actually seen.
    /// </summary>
    private static async Task<T> Until<T>(Func<T> read, Func<T, bool> done)
    {
        var deadline = Environment.TickCount64 + 5000;
        T value;
        while (!done(value = read()) && Environment.TickCount64 < deadline) await Task.Delay(20);
        return value;
    }

    [Fact]
    public async Task ChatItemGetsTheLiveChatInOrderWithoutRepeatsAndLosesARemovedMessage()
    {
        youTube.AddMessage("あお", "こんばんは");
        var second = youTube.AddMessage("みどり", "はじまった");
        var item = (WorldYouTubeChatItemState)WorldItemFactory.Create(WorldItemKind.YouTubeChat, "chat1", new WorldRect(0, 0, 440, 860));
        // The same call the renderer makes: the item's source resolved through the world settings,
        // then its view.
        YouTubeChatSnapshot Read() => WorldSceneRenderer.YouTubeChatSource(world.SourceFor(item.Options.Source), item.Options.View)!;

        var chat = await Until(Read, s => s.Messages.Count == 2);
        Assert.Equal(YouTubeFeedStatus.Live, chat.Status);
        // Two messages read at start give a backlog sequence of 2.
        Assert.Equal(2, chat.BacklogSeq);

        youTube.AddMessage("あか", "888");
        var polls = youTube.Polls;
        // Two answers that hand out the new message (each overlaps the last by it) have been read.
        await Until(() => youTube.Polls, p => p >= polls + 3);
        chat = Read();
        Assert.Equal(["こんばんは", "はじまった", "888"], chat.Messages.Select(m => m.Text));
        // Sequences run 1, 2, 3, so the overlapping answers added no repeats.
        Assert.Equal([1L, 2, 3], chat.Messages.Select(m => m.Seq));
        Assert.Equal("あか", chat.Messages[2].Author);

        youTube.RemoveMessage(second);
        // Once the server drops the second message, the chat shows only the other two.
        chat = await Until(Read, s => s.Messages.Count == 2);
        Assert.Equal(["こんばんは", "888"], chat.Messages.Select(m => m.Text));
    }

    [Fact]
    public async Task CountItemShowsTheLiveViewers()
    {
        var count = (WorldYouTubeCountItemState)WorldItemFactory.Create(WorldItemKind.YouTubeViewers, "viewers1", new WorldRect(0, 0, 300, 100));
        // The stats are read once the feed has left Starting.
        var stats = await Until(() => YouTubeLiveHub.Instance.GetStats(world.SourceFor(count.Source), false), s => s.Status != YouTubeFeedStatus.Starting);

        Assert.Equal(YouTubeFeedStatus.Live, stats.Status);
        Assert.True(count.SetReading(count.Pick(stats), stats.StatusText));
        // The viewer count is shown with thousands grouping.
        Assert.Equal("視聴者 1,234", count.DisplayText);
        Assert.Equal((56L, 7890L), (stats.Likes, stats.Subscribers));
    }

    [Fact]
    public async Task CommenterWithoutANameIsNamedFromTheirChannel()
    {
        // The message is served without an author name, so the name has to come from the channel.
        youTube.AddMessage("きいろ", "やあ", withoutName: true);
        var chat = await Until(() => WorldSceneRenderer.YouTubeCommentersSource(world.Source)!, s => s.Commenters.Count == 1);

        Assert.Equal("きいろ", chat.Commenters.Single().Name);
        Assert.Equal("きいろ", chat.Messages.Single().Author);
    }

    [Fact]
    public async Task SourceThatIsNotYouTubeIsInvalidAndA500IsTheHttpFailure()
    {
        var failures = new ConcurrentQueue<YouTubeLiveFailure>();
        // The gate is switched on and every failure it reports is queued for the final check.
        YouTubeLiveGate.Configure(_ => Task.FromResult(new YouTubeLiveGate.Settings(true, 0, "", "")), failures.Enqueue);
        var hub = YouTubeLiveHub.Instance;
        // An address on another host is marked Invalid at once, without waiting.
        Assert.Equal(YouTubeFeedStatus.Invalid, hub.GetChat("https://example.com/watch?v=" + youTube.VideoId, YouTubeChatView.Top, false).Status);

        // From now on every request to the server answers with HTTP 500.
        youTube.FailWith = 500;
        var chat = await Until(() => hub.GetChat(world.Source, YouTubeChatView.Top, false), s => s.Status != YouTubeFeedStatus.Starting);
        Assert.Equal(YouTubeFeedStatus.Error, chat.Status);
        Assert.Contains("500", chat.StatusText);
        Assert.Contains(YouTubeLiveFailure.Http, failures);
    }

    [Fact]
    public async Task AccountNameIsReadWithTheSignInsHeaders()
    {
        youTube.Sapisid = "sapisid-1";
        youTube.AccountName = "はいしんしゃ";
        // The sign-in file lives in this test's directory; the two identity functions pass the
        // stored bytes through unchanged.
        var login = new YouTubeLogin(() => Path.Combine(dir, YouTubeLogin.FileName), b => b, b => b);
        YouTubeLiveHub.Login = login;
        var hub = YouTubeLiveHub.Instance;

        // With no cookies no auth headers are sent, and the name comes back empty.
        Assert.Equal("", await hub.ReadAccountNameAsync(CancellationToken.None)); // not signed in: no headers
        login.SetCookies([new("SAPISID", "other")]);
        // A SAPISID that differs from the server's is answered with 401.
        Assert.Equal("", await hub.ReadAccountNameAsync(CancellationToken.None));
        Assert.Equal(401, hub.LastAuthedHttpStatus);
        login.SetCookies([new("SAPISID", "sapisid-1")]);
        // The matching SAPISID gets a 200 and the account name.
        Assert.Equal("はいしんしゃ", await hub.ReadAccountNameAsync(CancellationToken.None));
        Assert.Equal(200, hub.LastAuthedHttpStatus);
    }
}
