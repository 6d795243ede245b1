using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using PribeZa;
using Xunit;

namespace PribeZa.Tests;

// The motion hub is one static store, so everything that goes through it stays in this class
// (xunit runs one class's tests one after another).
public class VrmHubTests
{
    [Fact]
    public void ClipMotionSentToAMemberPlaysBackOnTheirSide()
    {
        long now = 5_000_000, unix = 1_700_000_000_000;
        WorldVrmMotionHub.SetSelf("me");
        var wave = WorldVrmClips.Find("wave")!;
        Assert.True(WorldVrmMotionHub.PlayLocalClip(wave, now, unix));

        var packet = new byte[AvatarMotionProtocol.MaxPacketBytes];
        Assert.True(WorldVrmMotionHub.TryBuildState(now + 10, packet, out int length));
        var sent = packet.AsSpan(0, length);
        Assert.True(AvatarMotionProtocol.TryReadHeader(sent, out byte type, out ushort sequence));
        Assert.Equal(AvatarMotionProtocol.TypeState, type);
        Assert.True(AvatarMotionProtocol.TryDecodeState(sent, out var state));

        // The member's side: the state arrives under the sender's id and their avatar plays the clip.
        WorldVrmMotionHub.ReceiveState("peer-a", sequence, in state, now + 40);
        var overlay = new WorldVrmMotionOverlay();
        WorldVrmMotionHub.Fill("peer-a", now + 100, unix, overlay);
        Assert.True(WorldVrmMotionHub.Fill("peer-a", now + 600, unix, overlay));
        Assert.Same(wave, overlay.Clip);
        Assert.True(overlay.ClipWeight > 0.5f);
        Assert.InRange(overlay.ClipTime, 0.4f, 0.8f);

        // An older packet (the same sequence again) changes nothing; an unknown member shows nothing.
        WorldVrmMotionHub.ReceiveState("peer-a", sequence, in state, now + 700);
        Assert.False(WorldVrmMotionHub.Fill("nobody", now + 700, unix, new WorldVrmMotionOverlay()));

        // The one-shot clip ends after its length.
        Assert.True(WorldVrmMotionHub.Fill("peer-a", now + 2000, unix, overlay));
        WorldVrmMotionHub.Fill("peer-a", now + 4000, unix, overlay);
        Assert.Null(overlay.Clip);
    }

    [Fact]
    public void VmcFromAnotherProgramDrivesTheOwnAvatar()
    {
        WorldVrmMotionHub.SetSelf("me");
        int port;
        using (var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
        {
            probe.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            port = ((IPEndPoint)probe.LocalEndPoint!).Port;
        }
        Assert.True(VmcReceiver.Start(port, out string error), error);
        try
        {
            // Unity's left-handed rotation about Y, as a VMC sender writes it.
            var turn = Quaternion.CreateFromAxisAngle(Vector3.UnitY, 0.5f);
            var datagram = Message("/VMC/Ext/Bone/Pos", "sfffffff", "Hips", 0f, 1f, 0f, turn.X, turn.Y, turn.Z, turn.W);
            using var sender = new UdpClient();
            sender.Send(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, port));
            var deadline = Environment.TickCount64 + 900;
            while (VmcReceiver.Current!.Messages == 0 && Environment.TickCount64 < deadline) Thread.Sleep(5);
            Assert.Equal(1, VmcReceiver.Current.Messages);

            // The receiver counts the datagram before it hands the pose on: wait for the pose too.
            var overlay = new WorldVrmMotionOverlay();
            bool filled;
            do
            {
                long now = Environment.TickCount64;
                WorldVrmMotionHub.Fill("me", now, 0, overlay);
                filled = WorldVrmMotionHub.Fill("me", now + 100, 0, overlay);
            } while (!filled && Environment.TickCount64 < deadline + 900 && Sleep());
            Assert.True(filled);
            Assert.True(overlay.CaptureWeight > 0f);
            Assert.True(overlay.CaptureHasBone[(int)WorldVrmBone.Hips]);
            // Turned into this program's right-handed space: Y and Z negated.
            var hips = overlay.CaptureRotations[(int)WorldVrmBone.Hips];
            Assert.True(MathF.Abs(Quaternion.Dot(hips, new Quaternion(turn.X, -turn.Y, -turn.Z, turn.W))) > 0.999f);
        }
        finally
        {
            VmcReceiver.Stop();
        }
        Assert.False(VmcReceiver.IsRunning);
    }

    [Fact]
    public void MotionPacketsOutOfOrderAreDroppedUnlessThePeerRestarted()
    {
        long now = 100_000;
        Assert.True(WorldVrmMotionHub.AcceptSequence(false, 7, 0, 0, now));          // first heard
        Assert.True(WorldVrmMotionHub.AcceptSequence(true, 10, 65530, now, now));     // ahead across the wrap
        Assert.False(WorldVrmMotionHub.AcceptSequence(true, 99, 100, now, now));      // late
        Assert.False(WorldVrmMotionHub.AcceptSequence(true, 100, 100, now, now));     // repeated
        Assert.True(WorldVrmMotionHub.AcceptSequence(true, 5, 100, now, now));        // far behind: restarted
        Assert.True(WorldVrmMotionHub.AcceptSequence(true, 99, 100, now - 60_000, now)); // silent long enough
    }

    // The hub keeps at most 64 members and 64 grabbers: the silent ones make room for a newcomer,
    // while those still heard stay.
    [Fact]
    public void NewcomerTakesTheRoomOfSilentMembersNotOfLiveOnes()
    {
        long now = 1_000_000;
        for (int i = 0; i < 64; i++)
        {
            WorldVrmMotionHub.ReceiveLook($"member-{i}", 1, true, new Vector2(i, 0), now);
            WorldVrmMotionHub.ReceiveGrab($"grabber-{i}", 1, true, 3, Vector3.Zero, "victim"u8, now);
        }
        WorldVrmMotionHub.ReceiveLook("newcomer", 1, true, Vector2.Zero, now + 10);
        Assert.True(WorldVrmMotionHub.TryRemoteLook("member-0", now + 10, out _, out _));

        WorldVrmMotionHub.ReceiveGrab("late", 1, true, 3, Vector3.Zero, "victim"u8, now + 5000);
        Assert.True(WorldVrmMotionHub.IsGrabbedByOthers("victim", now + 5000));
    }

    private static bool Sleep()
    {
        Thread.Sleep(5);
        return true;
    }

    private static byte[] Message(string address, string tags, params object[] args)
    {
        var b = new List<byte>();
        void Str(string s) { b.AddRange(Encoding.ASCII.GetBytes(s)); do b.Add(0); while (b.Count % 4 != 0); }
        Str(address);
        Str("," + tags);
        foreach (var a in args)
        {
            if (a is string s) Str(s);
            else { var x = new byte[4]; BinaryPrimitives.WriteSingleBigEndian(x, (float)a); b.AddRange(x); }
        }
        return b.ToArray();
    }
}
