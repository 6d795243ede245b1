/*
 * Tests cover four jobs: keeping a world save the cloud refused as a local backup, encoding and
 * decoding emote packets, Othello turns that sync to another member and undo, and a talk gesture
 * driven by microphone level that a member copies. Only the backup tests touch disk, under a
 * per-instance temp folder that Dispose removes. The other tests build everything in memory.
 */
using System.Text;
using System.Text.Json;
using PribeZa;
using Xunit;

namespace PribeZa.Tests;

/// <summary>World and avatar jobs not yet covered: the local save backup of a world and the emote messages.</summary>
public class WorldVrmJobTests : IDisposable
{
    /// <summary>
    /// A new GUID-named folder for each test instance keeps runs from seeing each other's backups;
    /// the "N" format gives 32 hex digits and no dashes.
    /// </summary>
    private readonly string dir = Path.Combine(Path.GetTempPath(), "pribeza-worldvrm-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // The Exists check is needed because a test may never create the folder, for example after
        // a refused write; the recursive delete removes every backup written.
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }

    // ---- job: a world save the cloud refused is kept on this PC and restored on the next open ----

    [Fact]
    public void FailedWorldSaveIsKeptAndReadBackAsTheSameRequest()
    {
        var request = new CloudApiClient.WorldWriteRequest { Name = "ステージ", CanvasWidth = 2560, BaseRevision = 7 };
        // The body is the same serialized request the cloud would receive, stored as text in the
        // backup entry.
        var body = Encoding.UTF8.GetString(CloudApiClient.SerializeBody(request));
        var backups = WorldSaveBackup.DirectoryOf(dir);
        // The id contains a slash, yet Write and TryRead still round-trip it.
        Assert.True(WorldSaveBackup.Write(backups, new WorldSaveBackupEntry("world/1", "ステージ", DateTimeOffset.Now, "conflict", body)));

        Assert.True(WorldSaveBackup.TryRead(backups, "world/1", out var entry));
        var restored = JsonSerializer.Deserialize<CloudApiClient.WorldWriteRequest>(entry!.RequestJson)!;
        // Deserialization yields a new object, so equality is checked by content, not by
        // reference.
        Assert.True(CloudApiClient.WorldWriteRequest.SameContent(request, restored));
        Assert.Equal(("ステージ", "conflict"), (entry.WorldName, entry.Reason));
        // Another world finds nothing; after the restore the backup is gone.
        Assert.False(WorldSaveBackup.TryRead(backups, "world2", out _));
        WorldSaveBackup.Delete(backups, "world/1");
        Assert.False(WorldSaveBackup.TryRead(backups, "world/1", out _));
    }

    [Fact]
    public void BackupRefusesTextThatIsNotJsonAndKeepsOnlyTheNewestFiles()
    {
        var backups = WorldSaveBackup.DirectoryOf(dir);
        // A body that is not JSON is refused, and the next assertion shows the folder is not even
        // created.
        Assert.False(WorldSaveBackup.Write(backups, new WorldSaveBackupEntry("w", "", DateTimeOffset.Now, "", "not json")));
        Assert.False(Directory.Exists(backups));

        var now = DateTimeOffset.UtcNow;
        // MaxFiles + 2 entries get modification times i − 100 minutes before now, so w0 is the
        // oldest (now − 100 min) and the last entry the newest.
        for (int i = 0; i < WorldSaveBackup.MaxFiles + 2; i++)
        {
            Assert.True(WorldSaveBackup.Write(backups, new WorldSaveBackupEntry("w" + i, "", now, "", "{}")));
            File.SetLastWriteTimeUtc(Path.Combine(backups, WorldSaveBackup.FileNameOf("w" + i)), now.UtcDateTime.AddMinutes(i - 100));
        }
        // Two files over the limit must go; the test checks that the count ends at MaxFiles, the
        // oldest is removed and the newest stays.
        WorldSaveBackup.Prune(backups, now);
        Assert.Equal(WorldSaveBackup.MaxFiles, Directory.GetFiles(backups, "*.json").Length);
        Assert.False(WorldSaveBackup.TryRead(backups, "w0", out _));
        Assert.True(WorldSaveBackup.TryRead(backups, "w" + (WorldSaveBackup.MaxFiles + 1), out _));
    }

    // ---- job: an emote sent to a member is read back on their side -------------------------------

    [Fact]
    public void EmoteMessagesWrittenAndReadBack()
    {
        Assert.True(EmoteProtocol.TryDecode(EmoteProtocol.Encode(EmoteKind.Heart, 40, 9, "相手"), out var burst));
        // A count of 40 comes back as MaxCount.
        Assert.Equal(new EmoteMessage(EmoteAction.Burst, EmoteKind.Heart, EmoteProtocol.MaxCount, 9, "相手"), burst);
        Assert.True(EmoteProtocol.TryDecode(EmoteProtocol.EncodePinned(EmoteKind.Ok, 10, "me"), out var pin));
        // A decoded pin carries a count of 1.
        Assert.Equal((EmoteAction.Pin, EmoteKind.Ok, (byte)1), (pin.Action, pin.Kind, pin.Count));
        Assert.True(EmoteProtocol.TryDecode(EmoteProtocol.EncodeClearPinned(11, "me"), out var clear));
        // Clearing a pin still keeps its event id and target.
        Assert.Equal((EmoteAction.ClearPin, 11u, "me"), (clear.Action, clear.EventId, clear.TargetKey));
    }

    [Fact]
    public void BrokenEmotePacketsAreRefused()
    {
        var good = EmoteProtocol.Encode(EmoteKind.Laugh, 3, 1, "member");
        // Decoding requires the exact length: one byte short or one byte extra fails.
        Assert.False(EmoteProtocol.TryDecode(good.AsSpan(0, good.Length - 1), out _));   // target cut short
        Assert.False(EmoteProtocol.TryDecode([.. good, 0], out _));                       // trailing byte
        var pinWithCount = EmoteProtocol.EncodePinned(EmoteKind.Laugh, 2, "member");
        // Setting byte 4 to 2 makes the pin packet invalid.
        pinWithCount[4] = 2;
        Assert.False(EmoteProtocol.TryDecode(pinWithCount, out _));
        var blank = EmoteProtocol.Encode(EmoteKind.Laugh, 1, 3, "  ");
        // A target of only spaces can be encoded but is refused on decode.
        Assert.False(EmoteProtocol.TryDecode(blank, out _));
        // A target of 61 characters, each three bytes in UTF-8, is refused when encoding.
        Assert.Throws<ArgumentException>(() => EmoteProtocol.Encode(EmoteKind.Laugh, 1, 4, new string('あ', 61)));
    }

    // ---- job: a board game runs: moves by turn, handed to another member, undone ----------------

    private static (double, double) Cell(int row, int column) => ((column + 0.5) / 8, (row + 0.5) / 8);

    [Fact]
    public void OthelloMovesByTurnReachAnotherMemberAndUndoOneMove()
    {
        var board = (WorldOthelloItemState)WorldItemFactory.Create(WorldItemKind.Othello, "othello1", new WorldRect(0, 0, 400, 400));
        // Cell maps a grid square to its centre in 0..1 coordinates; row 3, column 3 gives
        // (0.4375, 0.4375).
        var (x, y) = Cell(3, 3);
        // Moves before Start are ignored.
        Assert.Equal(WorldBoardMoveResult.Ignored, board.Place("alice", "Alice", x, y));   // not started
        board.Start();
        (x, y) = Cell(2, 3);
        Assert.Equal(WorldBoardMoveResult.Placed, board.Place("alice", "Alice", x, y));
        // One opening move flips one stone: 4 black, 1 white, and the turn passes.
        Assert.Equal((4, 1, 2), (board.BlackCount, board.WhiteCount, board.Turn));
        // Black's owner can't take white's turn; another member can.
        (x, y) = Cell(2, 2);
        Assert.Equal(WorldBoardMoveResult.Ignored, board.Place("alice", "Alice", x, y));
        // The player who took black is ignored on white's turn; a different member claims white.
        Assert.Equal(WorldBoardMoveResult.Placed, board.Place("bob", "Bob", x, y));
        Assert.Equal(("Alice", "Bob", 1), (board.BlackPlayerName, board.WhitePlayerName, board.Turn));

        var other = (WorldOthelloItemState)WorldItemFactory.Create(WorldItemKind.Othello, "othello1", new WorldRect(0, 0, 400, 400));
        // A second item with the same id gets the runtime state; board, turn and white player must
        // match.
        Assert.True(WorldItemSerializer.TryApplyRuntime(other, WorldItemSerializer.SerializeRuntime(board)));
        Assert.Equal((board.Board, board.Turn, board.WhitePlayerId), (other.Board, other.Turn, other.WhitePlayerId));

        Assert.True(other.Undo());
        // Undo returns to the state after the first move, and a second Undo then returns false.
        Assert.Equal((4, 1, 2), (other.BlackCount, other.WhiteCount, other.Turn));
        Assert.False(other.Undo());
    }

    // ---- job: the avatar talks: the voice raises a posture, a loud syllable plays a beat, a member follows ----

    [Fact]
    public void TalkingRaisesThePostureBeatsAndAMemberFollowsThenItRests()
    {
        // The test relies on a beat starting within 0.1 s of full-level input.
        var host = new WorldVrmTalkGesture(1) { BeatChance = 1 };
        var member = new WorldVrmTalkGesture(2);
        double t = 0;
        void Run(double seconds, float mic)
        {
            // Steps at 60 Hz. t is shared, so each Run continues from where the last one stopped,
            // and the member follows the host's state after every step.
            for (double end = t + seconds; t < end; t += 1 / 60.0)
            {
                host.Update(t, mic, blocked: false);
                member.Follow(t, new WorldVrmTalkFollow(host.PostureOn, host.LeftHand, host.BeatStart, host.MicMode));
            }
        }

        Run(1.5, .2f);
        // 1.5 s of quiet speech raises the posture weight above 0.9.
        Assert.True(host.Weight > .9f);
        Assert.Same(host.Clip(WorldVrmMotionStyle.Neutral, out _), member.Clip(WorldVrmMotionStyle.Neutral, out _));
        Run(.1, 1f);
        Assert.True(double.IsFinite(host.BeatStart));
        // Full level for 0.1 s starts a beat whose playback time falls within 0 to 0.45 s.
        var beat = host.Clip(WorldVrmMotionStyle.Neutral, out float beatTime);
        Assert.InRange(beatTime, 0f, .45f);
        Assert.Same(beat, member.Clip(WorldVrmMotionStyle.Neutral, out _));
        // The beat clip differs from the posture clip that matches the host's hand.
        Assert.NotSame(beat, WorldVrmTalkClips.Posture[1, host.LeftHand ? 0 : 1]);

        // Five seconds of silence leave both host and member inactive.
        Run(5, 0);
        Assert.False(host.Active);
        Assert.False(member.Active);
    }
}
