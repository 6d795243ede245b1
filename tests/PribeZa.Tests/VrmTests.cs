/*
 * Checks the avatar side piece by piece with no rendering: VRM files are encoded by hand and
 * parsed, springs are stepped under gravity, clips are sampled and looked up, capture packets
 * round-trip through the motion protocol, and VMC messages are parsed. Glb and Avatar build
 * minimal glTF binaries that the parser reads and that VrmInstanceTests reuses for its skeleton.
 * VmcOscTests encodes OSC messages and bundles by hand and records what VmcOscParser hands to its
 * sink. The idle, lively-motion and wrist-drag tests step their players with chosen times and
 * seeds and read back the shown state.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Text;
using System.Text.Json;
using PribeZa;
using Xunit;

namespace PribeZa.Tests;

/// <summary>
/// Besides its own tests this class hosts Glb and Avatar, which other test classes call to get a
/// parseable model.
/// </summary>
public class VrmModelTests
{
    // A glTF binary: 12-byte header, then one JSON chunk padded to 4 bytes (no BIN chunk).
    internal static byte[] Glb(object json)
    {
        var text = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(json));
        // Rounds up to a multiple of 4, since GLB chunks must be 4-byte aligned: 13 bytes of JSON
        // become 16.
        int padded = (text.Length + 3) & ~3;
        // The 12-byte file header, the 8-byte chunk header (length and type), then the padded
        // JSON.
        var glb = new byte[12 + 8 + padded];
        // The GLB magic number, followed by container version 2.
        BinaryPrimitives.WriteUInt32LittleEndian(glb, 0x46546C67);
        BinaryPrimitives.WriteUInt32LittleEndian(glb.AsSpan(4), 2);
        // The header's total length has to match the array, or the file would be read as
        // truncated.
        BinaryPrimitives.WriteUInt32LittleEndian(glb.AsSpan(8), (uint)glb.Length);
        // The chunk length counts the padding as well, so it is padded rather than text.Length.
        BinaryPrimitives.WriteInt32LittleEndian(glb.AsSpan(12), padded);
        // The chunk type that marks this chunk as JSON.
        BinaryPrimitives.WriteUInt32LittleEndian(glb.AsSpan(16), 0x4E4F534A);
        text.CopyTo(glb, 20);
        // The padding is filled with spaces, which glTF requires for a JSON chunk and which a JSON
        // parser skips as whitespace.
        for (int i = 20 + text.Length; i < glb.Length; i++) glb[i] = (byte)' ';
        return glb;
    }

    // Hips -> Head, and Hips -> Hair -> HairTip with one spring along the hair.
    internal static object Avatar(bool vrm = true, bool spring = false) => new Dictionary<string, object>
    {
        ["asset"] = new { version = "2.0" },
        ["scene"] = 0,
        ["scenes"] = new[] { new { nodes = new[] { 0 } } },
        ["nodes"] = new object[]
        {
            new { name = "Hips", translation = new[] { 0f, 1f, 0f }, children = new[] { 1, 2 } },
            new { name = "Head", translation = new[] { 0f, 0.6f, 0f } },
            new { name = "Hair", translation = new[] { 0f, 0.7f, -0.05f }, children = new[] { 3 } },
            new { name = "HairTip", translation = new[] { 0f, 0f, -0.2f } },
        },
        ["extensions"] = vrm
            ? new Dictionary<string, object>
            {
                ["VRMC_vrm"] = new
                {
                    specVersion = "1.0",
                    meta = new { name = "Test Figure", authors = new[] { "A", "B" } },
                    humanoid = new { humanBones = new { hips = new { node = 0 }, head = new { node = 1 } } },
                },
                ["VRMC_springBone"] = spring
                    ? new { springs = new[] { new { joints = new object[]
                        {
                            new { node = 2, stiffness = 0.5f, gravityPower = 1f, dragForce = 0.4f },
                            new { node = 3, stiffness = 0.5f, gravityPower = 1f, dragForce = 0.4f },
                        } } } }
                    : new { springs = Array.Empty<object>() },
            }
            : new Dictionary<string, object>(),
    };

    [Fact]
    public async Task LoadsVrmFileWithItsBones()
    {
        // A fresh GUID name keeps concurrent runs from sharing a file; the finally deletes it even
        // when loading throws.
        var path = Path.Combine(Path.GetTempPath(), $"vrm-test-{Guid.NewGuid():N}.vrm");
        File.WriteAllBytes(path, Glb(Avatar()));
        WorldVrmModel model;
        try { model = (await WorldVrmAsset.LoadAsync(path)).Model; }
        finally { File.Delete(path); }

        // The "1.0" specVersion is read as major version 1.
        Assert.Equal(1, model.SpecVersion);
        Assert.Equal("Test Figure", model.Title);
        // The two authors are joined with a comma and a space.
        Assert.Equal("A, B", model.Author);
        Assert.Equal(0, model.HumanBones["hips"]);
        Assert.Equal(1, model.HumanBones["head"]);
        Assert.Equal(4, model.Nodes.Count);
        // Parents are derived from the children lists: Head is a child of Hips (0) and HairTip a
        // child of Hair (2).
        Assert.Equal(0, model.Nodes[1].Parent);
        Assert.Equal(2, model.Nodes[3].Parent);
        Assert.Equal(new[] { 0 }, model.SceneRoots);
        // Depth counts the steps from the root: Hips 0, Head and Hair 1, HairTip 2.
        Assert.Equal(new[] { 0, 1, 1, 2 }, RotationUtils.DepthOf(model));
    }

    [Fact]
    public void RefusesFilesThatAreNotVrm()
    {
        // A plain glTF, a broken chunk length and a file that is not glTF at all.
        Assert.Throws<InvalidDataException>(() => WorldVrmModel.Parse(Glb(Avatar(vrm: false))));
        // The broken file gets a chunk length equal to the whole file, so the chunk would run past
        // its end.
        var broken = Glb(Avatar());
        BinaryPrimitives.WriteInt32LittleEndian(broken.AsSpan(12), broken.Length);
        Assert.Throws<InvalidDataException>(() => WorldVrmModel.Parse(broken));
        // Thirty-two zero bytes lack the GLB magic number.
        Assert.Throws<InvalidDataException>(() => WorldVrmModel.Parse(new byte[32]));
    }

    [Fact]
    public void SpringSettlesUnderGravity()
    {
        // spring: true adds one spring with joints on Hair (node 2) and HairTip (node 3).
        var model = WorldVrmModel.Parse(Glb(Avatar(spring: true)));
        Assert.Single(model.Springs);
        var local = new Quaternion[model.Nodes.Count];
        var world = new Matrix4x4[model.Nodes.Count];
        // World matrices are built parent first, which works here because every parent index is
        // lower than its child's (0, 0, 0, 2).
        for (int i = 0; i < model.Nodes.Count; i++)
        {
            var n = model.Nodes[i];
            local[i] = n.Rotation;
            // System.Numerics multiplies row vectors, so the local matrix is rotation then
            // translation, and it goes on the left of the parent's world matrix.
            var m = Matrix4x4.CreateFromQuaternion(n.Rotation) * Matrix4x4.CreateTranslation(n.Translation);
            world[i] = n.Parent >= 0 ? m * world[n.Parent] : m;
        }
        var springs = new WorldVrmSpringSystem(model, local, world);
        Assert.False(springs.Generated);
        Assert.Equal(1, springs.JointCount);

        // One step before the baseline is sampled, so that `before` is a simulated tail position.
        springs.Update(1 / 60f, Vector3.Zero);
        Vector3 before = springs.TailForTest(2);
        // 600 steps at 1/60 s are ten simulated seconds, long enough for the drag to damp the
        // swing.
        for (int i = 0; i < 600; i++) springs.Update(1 / 60f, Vector3.Zero);
        Vector3 settled = springs.TailForTest(2);
        // One more step after `settled`: if the tail hardly moves, it has come to rest.
        springs.Update(1 / 60f, Vector3.Zero);

        // Gravity pulled the hair tip down from where it started, and it has come to rest there,
        // still one bone length from the hair root.
        Assert.True(settled.Y < before.Y - 0.01f, $"{before} -> {settled}");
        Assert.True(Vector3.Distance(settled, springs.TailForTest(2)) < 1e-4f);
        // 0.2 is the length of HairTip's translation (0, 0, -0.2), so the spring keeps the bone
        // length while it swings.
        Assert.Equal(0.2f, Vector3.Distance(settled, world[2].Translation), 3);
    }
}

public class VrmClipTests
{
    [Fact]
    public void ClipSampledAtATimeGivesThePoseItHolds()
    {
        // Arms[0] is the left arm track; its first key is the pose the test expects held.
        var step = WorldVrmClips.Find("step")!;
        var left = step.Arms[0];
        var held = left.Keys[0].Value;

        // Between two equal keys the hand holds still; a looping clip wraps past its end.
        Assert.Equal(held, WorldVrmClipSampler.Sample(left.Keys, 0.5f, step.Loop, step.Duration));
        // A looping clip wraps time by its duration, so 0.5 + Duration samples the same point as
        // 0.5.
        Assert.Equal(held, WorldVrmClipSampler.Sample(left.Keys, 0.5f + step.Duration, step.Loop, step.Duration));
        // A clip that does not loop stays on its last key.
        var bow = WorldVrmClips.Find("bow")!;
        var chest = bow.Body[0].Keys;
        // Five seconds past the end of a non-looping clip still gives the rotation of the last
        // key.
        Assert.Equal(chest[^1].Rotation, WorldVrmClipSampler.Sample(chest, bow.Duration + 5f, bow.Loop, bow.Duration));
    }

    [Fact]
    public void LookupsAndStyleVariantsFindTheirClips()
    {
        // A name lookup ignores case, and the clip's number 22 finds the same clip object.
        Assert.Same(WorldVrmClips.Find("STEP"), WorldVrmClips.Find((ushort)22));
        Assert.Null(WorldVrmClips.Find("no_such_clip"));
        // A random group name finds one of its members; picking keeps to the group.
        var janken = WorldVrmClips.Find("janken")!;
        // A seeded Random makes the pick repeatable, and whichever variant comes back stays in the
        // janken group.
        Assert.Equal("janken", WorldVrmClips.PickVariant(janken, new Random(1)).RandomGroup);

        var wave = WorldVrmClips.Find("wave")!;
        var cute = WorldVrmStyleClips.Variant(wave, WorldVrmMotionStyle.Cute);
        // The Cute variant's id is the base id with "@c" appended.
        Assert.Equal("wave@c", cute.Id);
        // Asking a variant for Neutral gives back the very base clip object.
        Assert.Same(wave, WorldVrmStyleClips.Variant(cute, WorldVrmMotionStyle.Neutral));
    }
}

public class VrmMotionWireTests
{
    [Fact]
    public void CaptureMessageWrittenAndReadBack()
    {
        // The masks mark bones 0 and 5 and expression 3 as present, which are the slots filled
        // below.
        var sent = new AvatarMotionCaptureWire { SenderMs = 123456, BoneMask = (1u << 0) | (1u << 5), ExpressionMask = 1 << 3, HasEyes = true, EyeYaw = -12, EyePitch = 7 };
        sent.Rotations[0] = Quaternion.Normalize(new Quaternion(0.1f, 0.2f, 0.3f, 0.9f));
        sent.Rotations[5] = Quaternion.CreateFromAxisAngle(Vector3.UnitY, 0.5f);
        sent.FingerCurl[4] = 200;
        sent.Expressions[3] = 180;
        var packet = new byte[AvatarMotionProtocol.MaxPacketBytes];
        // 9 is the sequence number the header carries; the return value is the number of bytes
        // written.
        int length = AvatarMotionProtocol.EncodeCapture(packet, 9, sent);

        var got = new AvatarMotionCaptureWire();
        Assert.True(AvatarMotionProtocol.TryDecodeCapture(packet.AsSpan(0, length), got));
        Assert.True(AvatarMotionProtocol.TryReadHeader(packet, out byte type, out ushort sequence));
        Assert.Equal((AvatarMotionProtocol.TypeCapture, (ushort)9), (type, sequence));
        Assert.Equal(sent.SenderMs, got.SenderMs);
        Assert.Equal(sent.BoneMask, got.BoneMask);
        foreach (int bone in new[] { 0, 5 })
            Assert.True(MathF.Abs(Quaternion.Dot(sent.Rotations[bone], got.Rotations[bone])) > 0.9999f);
        Assert.Equal(200, got.FingerCurl[4]);
        Assert.Equal(180, got.Expressions[3]);
        Assert.Equal((true, (sbyte)-12, (sbyte)7), (got.HasEyes, got.EyeYaw, got.EyePitch));

        // A packet cut short inside the rotations is refused.
        Assert.False(AvatarMotionProtocol.TryDecodeCapture(packet.AsSpan(0, 16), new AvatarMotionCaptureWire()));
    }
}

public class VmcOscTests
{
    /// <summary>
    /// Records each callback it receives; Ok stays -1 until OnOk is called.
    /// </summary>
    private sealed class Sink : IVmcSink
    {
        public readonly List<(int Bone, Vector3 Position, Quaternion Rotation)> Bones = new();
        public readonly List<(string Name, float Value)> Blends = new();
        public int Applies;
        public int Ok = -1;
        public void OnBone(int bone, Vector3 position, Quaternion rotation) => Bones.Add((bone, position, rotation));
        public void OnBlend(ReadOnlySpan<byte> name, float value) => Blends.Add((Encoding.ASCII.GetString(name), value));
        public void OnBlendApply() => Applies++;
        public void OnOk(int loaded) => Ok = loaded;
    }

    /// <summary>
    /// OSC strings end in at least one NUL and are padded to 4 bytes: "Hips" takes 8 bytes and ","
    /// takes 4.
    /// </summary>
    private static void Str(List<byte> b, string s)
    {
        b.AddRange(Encoding.ASCII.GetBytes(s));
        do b.Add(0); while (b.Count % 4 != 0);
    }

    /// <summary>
    /// Writes the address, then a type-tag string that starts with a comma, then each argument
    /// big-endian; arguments of any other type are skipped.
    /// </summary>
    private static byte[] Message(string address, string tags, params object[] args)
    {
        var b = new List<byte>();
        Str(b, address);
        Str(b, "," + tags);
        foreach (var a in args)
        {
            if (a is string s) Str(b, s);
            else if (a is float f) { var x = new byte[4]; BinaryPrimitives.WriteSingleBigEndian(x, f); b.AddRange(x); }
            else if (a is int i) { var x = new byte[4]; BinaryPrimitives.WriteInt32BigEndian(x, i); b.AddRange(x); }
        }
        return b.ToArray();
    }

    /// <summary>
    /// A bundle is "#bundle" padded to 8 bytes and an 8-byte time tag (here zero), followed by each
    /// element after its big-endian 4-byte size.
    /// </summary>
    private static byte[] Bundle(params byte[][] elements)
    {
        var b = new List<byte>();
        Str(b, "#bundle");
        b.AddRange(new byte[8]);
        foreach (var e in elements)
        {
            var size = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(size, e.Length);
            b.AddRange(size);
            b.AddRange(e);
        }
        return b.ToArray();
    }

    [Fact]
    public void VmcPacketsParsedIntoBonePoses()
    {
        var sink = new Sink();
        int count = VmcOscParser.Parse(Bundle(
            Message("/VMC/Ext/Bone/Pos", "sfffffff", "LeftUpperArm", 0.1f, 0.2f, 0.3f, 0f, 0f, 0f, 2f),
            Message("/VMC/Ext/Blend/Val", "sf", "A", 0.75f),
            Message("/VMC/Ext/Blend/Apply", ""),
            Message("/VMC/Ext/OK", "i", 1)), sink);

        // All four messages in the bundle are counted, including Apply and OK, which carry no
        // pose.
        Assert.Equal(4, count);
        var (bone, position, rotation) = Assert.Single(sink.Bones);
        // The bone index passed to the sink is the name's position in VmcOscParser.BoneNames.
        Assert.Equal(Array.IndexOf(VmcOscParser.BoneNames, "LeftUpperArm"), bone);
        Assert.Equal(new Vector3(0.1f, 0.2f, 0.3f), position);
        Assert.Equal(Quaternion.Identity, rotation); // (0,0,0,2) normalised
        Assert.Equal(("A", 0.75f), Assert.Single(sink.Blends));
        // The blend name "A" maps to expression slot 3.
        Assert.Equal(3, VmcOscParser.ExpressionIndex("A"u8));
        Assert.Equal(1, sink.Applies);
        Assert.Equal(1, sink.Ok);
    }

    [Fact]
    public void BrokenOrUnknownVmcMessagesAreDropped()
    {
        var sink = new Sink();
        // Wrong argument types, an unknown bone, a zero rotation and a NaN weight reach no pose.
        Assert.Equal(0, VmcOscParser.Parse(Message("/VMC/Ext/Bone/Pos", "sfff", "Hips", 0f, 0f, 0f), sink));
        // These three are counted as messages, yet none reaches the sink, which the Empty checks
        // below confirm.
        Assert.Equal(1, VmcOscParser.Parse(Message("/VMC/Ext/Bone/Pos", "sfffffff", "Tail", 0f, 0f, 0f, 0f, 0f, 0f, 1f), sink));
        Assert.Equal(1, VmcOscParser.Parse(Message("/VMC/Ext/Bone/Pos", "sfffffff", "Hips", 0f, 0f, 0f, 0f, 0f, 0f, 0f), sink));
        Assert.Equal(1, VmcOscParser.Parse(Message("/VMC/Ext/Blend/Val", "sf", "A", float.NaN), sink));
        // A bundle element with a bad size stops the bundle but keeps what came before it.
        var bundle = Bundle(Message("/VMC/Ext/Blend/Apply", ""), Message("/VMC/Ext/Blend/Apply", ""));
        // Offset 48 is the second element's size: a 16-byte bundle header, a 4-byte size and a
        // 28-byte first message ("/VMC/Ext/Blend/Apply" padded to 24, "," padded to 4). A size of
        // 3 breaks the second element.
        BinaryPrimitives.WriteInt32BigEndian(bundle.AsSpan(16 + 4 + 28), 3);
        Assert.Equal(1, VmcOscParser.Parse(bundle, sink));
        Assert.Empty(sink.Bones);
        Assert.Empty(sink.Blends);
        // Only the Apply before the broken element is delivered.
        Assert.Equal(1, sink.Applies);
    }
}

public class VrmIdleTests
{
    [Fact]
    public void IdlesInAStanceFromItsSetAndPlaysAFidgetOnce()
    {
        // The set allows only the HandsBehind stance and fidget 1; ChosenBit marks it as a chosen
        // set rather than the default.
        uint set = WorldVrmIdlePoses.ChosenBit | WorldVrmIdlePoses.PoseBit(WorldVrmIdlePose.HandsBehind) | WorldVrmIdlePoses.FidgetBit(1);
        // The seed makes the stance choice and fidget timing repeatable.
        var idle = new WorldVrmIdlePlayer(7);
        idle.Update(0, WorldVrmIdlePose.Selected, false, set, WorldVrmMotionStyle.Neutral);
        Assert.Equal(WorldVrmIdlePose.HandsBehind, idle.ShownPose);
        Assert.Same(WorldVrmIdlePoses.Clip(WorldVrmIdlePose.HandsBehind), idle.Current);
        Assert.True(idle.Active);

        // Stepping on, the stance eases in and the one allowed fidget plays and then ends.
        int fidgetSeen = -1;
        double fidgetEnd = double.NaN;
        // Forty seconds in 0.1 s steps; fidgetEnd records the first step after a fidget was seen
        // at which none is shown.
        for (double t = 0.1; t < 40; t += 0.1)
        {
            idle.Update(t, WorldVrmIdlePose.Selected, false, set, WorldVrmMotionStyle.Neutral);
            if (idle.ShownFidget >= 0) fidgetSeen = idle.ShownFidget;
            else if (fidgetSeen >= 0 && double.IsNaN(fidgetEnd)) fidgetEnd = t;
        }
        // By the end the stance has fully eased in.
        Assert.Equal(1f, idle.Blend);
        Assert.Equal(1, fidgetSeen);
        Assert.False(double.IsNaN(fidgetEnd));
    }

    [Fact]
    public void BusyAvatarStartsNoFidgetAndFollowerShowsThePublishedIdle()
    {
        // The busy flag is on for each of the 240 steps, so no fidget ever starts.
        var busy = new WorldVrmIdlePlayer(3);
        for (double t = 0; t < 60; t += 0.25)
            busy.Update(t, WorldVrmIdlePose.HandsFront, true, WorldVrmIdlePoses.DefaultSet, WorldVrmMotionStyle.Neutral);
        Assert.Equal(-1, busy.ShownFidget);
        Assert.Equal(WorldVrmIdlePose.HandsFront, busy.ShownPose);

        var other = new WorldVrmIdlePlayer(99);
        // The published fidget 0 started at 10.0, so at 10.5 its time is 0.5 s.
        other.Follow(10.5, new WorldVrmIdleFollow(WorldVrmIdlePose.ArmsCrossed, 0, 2.0, 10.0));
        Assert.Equal(WorldVrmIdlePose.ArmsCrossed, other.ShownPose);
        Assert.Same(WorldVrmIdlePoses.Fidgets[0], other.Fidget);
        Assert.Equal(0.5f, other.FidgetTime, 3);
        // A fidget number this side does not know is shown as none.
        other.Follow(11, new WorldVrmIdleFollow(WorldVrmIdlePose.ArmsCrossed, 99, 2.0, 10.0));
        Assert.Null(other.Fidget);
    }

    [Fact]
    public void IdleSetsSurviveTheSettingsTextAndUnchosenSetsMeanDefault()
    {
        uint set = WorldVrmIdlePoses.ChosenBit | WorldVrmIdlePoses.PoseBit(WorldVrmIdlePose.ToeStand) | WorldVrmIdlePoses.FidgetBit(2);
        // The text form round-trips: encoding the set and reading it back gives the same bits.
        Assert.Equal(set, WorldVrmIdlePoses.SetFromText(WorldVrmIdlePoses.SetToText(set)));
        // A chosen set with no stances or fidgets is written as "none" and read back as ChosenBit
        // alone.
        Assert.Equal("none", WorldVrmIdlePoses.SetToText(WorldVrmIdlePoses.ChosenBit));
        Assert.Equal(WorldVrmIdlePoses.ChosenBit, WorldVrmIdlePoses.SetFromText("none"));
        // A zero set and empty text both stand for the default set.
        Assert.Equal(WorldVrmIdlePoses.DefaultSet, WorldVrmIdlePoses.NormalizeSet(0));
        Assert.Equal(WorldVrmIdlePoses.DefaultSet, WorldVrmIdlePoses.SetFromText(""));
        // The two ways of choosing are not stances and take no bit.
        Assert.Equal(0u, WorldVrmIdlePoses.PoseBit(WorldVrmIdlePose.Auto));
        Assert.DoesNotContain(WorldVrmIdlePose.Selected, WorldVrmIdlePoses.SelectablePoses);
        Assert.True(WorldVrmIdlePoses.RaisesArms(WorldVrmIdlePoses.Fidgets[0]));
        Assert.False(WorldVrmIdlePoses.RaisesArms(WorldVrmIdlePoses.Fidgets[1]));
    }

    [Fact]
    public void LivelyMotionBlinksAndFollowsAnotherMembersQuirk()
    {
        // Ten seconds at 60 fps with seed 5; the highest blink value seen has to pass 0.9.
        var own = new WorldVrmMotion(5);
        float maxBlink = 0f;
        for (double t = 0; t < 10; t += 1 / 60.0)
            maxBlink = MathF.Max(maxBlink, own.Update(t, 0, 0, false, false, 1, 1, 1, AvatarBodyFollow.Default).Blink);
        Assert.True(maxBlink > 0.9f);

        // The follower copies a Glance quirk from another member and holds it with weight target
        // 0.5.
        var follower = new WorldVrmMotion(6)
        {
            Follow = new WorldVrmLivelyFollow(WorldVrmMotion.IdleQuirk.Glance, 1.0, true, 0.5f, double.NaN, held: true),
        };
        // At 1.8 s the followed glance has turned the head more than 5 degrees.
        var frame = follower.Update(1.8, 0, 0, false, false, 1, 1, 1, AvatarBodyFollow.Default);
        Assert.Equal(WorldVrmMotion.IdleQuirk.Glance, follower.ShownQuirk);
        Assert.True(frame.HeadYaw > 5f, $"{frame.HeadYaw}");
        Assert.Equal(0.5f, follower.ShownWeightTarget);
        // The look turns the head and the body only as far as the body follow allows.
        var looking = new WorldVrmMotion(8);
        WorldVrmMotionFrame last = default;
        for (double t = 0; t < 5; t += 1 / 60.0)
            last = looking.Update(t, 60, 0, true, true, 1, 1, 1, new AvatarBodyFollow(100, 5, 0, 0));
        Assert.Equal(5f, last.BodyYaw, 3);
        Assert.True(last.HeadYaw > 20f);
    }
}

public class VrmWristDragTests
{
    // Twist about screen X (a vertical drag), bend about Y (a sideways drag), swing about Z.
    private static WorldVrmWristFrame Frame(float twist, float bend, float swing)
        => new(Vector3.UnitX, Vector3.UnitY, Vector3.UnitZ, Quaternion.Identity, twist, bend, swing);

    [Fact]
    public void SidewaysDragBendsTheWristAlongTheMatchingAxisOnly()
    {
        var state = new WorldVrmWristDragState();
        float twist = 0, bend = 0, swing = 0;
        // A drag of (20, 0) is purely sideways, so it goes to bend alone.
        WorldVrmWristDrag.Drag(Frame(0, 0, 0), new Vector2(20, 0), ref state, ref twist, ref bend, ref swing);

        // 20 units at half a degree each: 10 degrees of bend, nothing on the other axes.
        Assert.Equal(10f, bend, 2);
        Assert.Equal(0f, twist, 3);
        Assert.Equal(0f, swing, 3);
        // The first drag marks the state as started.
        Assert.True(state.Started);
    }

    [Fact]
    public void WristStopsAtItsLimitAndTheDragBaseFollowsBack()
    {
        var state = new WorldVrmWristDragState();
        float twist = 0, bend = 0, swing = 0;
        // Swing is aligned with no screen drag, so a frame already near its limit stays put there,
        // while bend is clamped at BendMax however far the drag goes.
        var frame = Frame(0, WorldVrmWristDrag.BendMax - 1f, 0);
        WorldVrmWristDrag.Drag(frame, new Vector2(60, 0), ref state, ref twist, ref bend, ref swing);
        Assert.Equal(WorldVrmWristDrag.BendMax, bend, 3);

        // The part of the drag the wrist could not take is dropped from the base (beyond the
        // slack), so dragging back acts at once.
        var unreached = WorldVrmWristDrag.RotationVector(WorldVrmWristDrag.Target(in state));
        Assert.True(unreached.Length() * 180f / MathF.PI < 5f, $"{unreached}");
    }
}
