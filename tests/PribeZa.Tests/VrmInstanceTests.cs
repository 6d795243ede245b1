/*
 * Builds a mesh-less humanoid VRM skeleton in memory and poses it frame by frame through
 * WorldVrmInstance's test hooks, checking that a placed hand is reached, that clips lift a foot or
 * kneel, that a low reach leans and comes back, and that captured face and head input drive the
 * pose. Skeleton turns a parent-linked bone list into glTF nodes with a VRMC_vrm humanoid map,
 * encodes it with VrmModelTests.Glb, parses it with WorldVrmModel.Parse and wraps it in an
 * instance with no device and no images. Each test fills a WorldVrmMotionOverlay and Play feeds it
 * as 60 fps pose inputs. Each test ends by checking the pose holds no NaN.
 */
using System.Numerics;
using PribeZa;
using Xunit;

namespace PribeZa.Tests;

// The avatar's posing, reached without a GPU: a skeleton with nothing to draw needs no device.
public class VrmInstanceTests
{
    // A humanoid skeleton facing +Z (VRM 1.0), arms out in a T, with toes; no meshes.
    private static WorldVrmInstance Skeleton()
    {
        // Parent is an index into this same list, so a bone can only be added after its parent;
        // the arms hang off index 3 (upperChest) and the legs off index 0 (hips).
        var bones = new List<(string Name, int Parent, Vector3 At)>
        {
            ("hips", -1, new(0, 0.95f, 0)), ("spine", 0, new(0, 0.1f, 0)), ("chest", 1, new(0, 0.15f, 0)),
            ("upperChest", 2, new(0, 0.1f, 0)), ("neck", 3, new(0, 0.15f, 0)), ("head", 4, new(0, 0.1f, 0)),
        };
        // x is +1 for the left side and -1 for the right, which mirrors every X offset so the
        // right limbs lie on -X.
        foreach (var (side, x) in new[] { ("left", 1f), ("right", -1f) })
        {
            // shoulder keeps this side's first index so the chain below can name each parent by
            // offset; with six trunk bones and nine bones per side, the left shoulder is 6 and the
            // right is 15.
            int shoulder = bones.Count;
            bones.Add(($"{side}Shoulder", 3, new(0.05f * x, 0.08f, 0)));
            bones.Add(($"{side}UpperArm", shoulder, new(0.1f * x, 0, 0)));
            bones.Add(($"{side}LowerArm", shoulder + 1, new(0.25f * x, 0, 0)));
            bones.Add(($"{side}Hand", shoulder + 2, new(0.22f * x, 0, 0)));
            bones.Add(($"{side}MiddleProximal", shoulder + 3, new(0.08f * x, 0, 0)));
            // leg plays the same part for the leg chain: the left upper leg is 11 and the right is
            // 20, both parented to the hips.
            int leg = bones.Count;
            bones.Add(($"{side}UpperLeg", 0, new(0.09f * x, -0.05f, 0)));
            bones.Add(($"{side}LowerLeg", leg, new(0, -0.42f, 0)));
            bones.Add(($"{side}Foot", leg + 1, new(0, -0.4f, 0)));
            // Only the toes step forward along +Z, the facing direction, so the foot has a forward
            // axis.
            bones.Add(($"{side}Toes", leg + 2, new(0, -0.05f, 0.12f)));
        }
        // Each node lists as children every bone whose Parent is its index, which turns the parent
        // links into glTF child lists; translations stay relative to the parent.
        var nodes = bones.Select((b, i) => (object)new
        {
            name = b.Name,
            translation = new[] { b.At.X, b.At.Y, b.At.Z },
            children = Enumerable.Range(0, bones.Count).Where(c => bones[c].Parent == i).ToArray(),
        }).ToArray();
        // Only node 0 (hips) is a scene root, and the bone names double as the humanoid keys, each
        // mapped to its node index.
        var json = new Dictionary<string, object>
        {
            ["asset"] = new { version = "2.0" },
            ["scene"] = 0,
            ["scenes"] = new[] { new { nodes = new[] { 0 } } },
            ["nodes"] = nodes,
            ["extensions"] = new Dictionary<string, object>
            {
                ["VRMC_vrm"] = new
                {
                    specVersion = "1.0",
                    meta = new { name = "Skeleton", authors = new[] { "T" } },
                    humanoid = new { humanBones = bones.Select((b, i) => (b.Name, i)).ToDictionary(b => b.Name, b => (object)new { node = b.i }) },
                },
                ["VRMC_springBone"] = new { springs = Array.Empty<object>() },
            },
        };
        var model = WorldVrmModel.Parse(VrmModelTests.Glb(json));
        return new WorldVrmInstance(null!, new WorldVrmAsset { Model = model, Images = [] });
    }

    /// <summary>
    /// Springs are off and the remaining arguments are held fixed, so frames differ only in time
    /// and overlay; a call without an overlay passes null on through the null-forgiving operator.
    /// </summary>
    private static WorldVrmPoseInput At(double time, WorldVrmMotionOverlay? overlay = null) =>
        new(time, 0f, false, 7, Springs: false, Motion: overlay!);

    private static WorldVrmMotionOverlay Overlay()
    {
        // Clear puts the overlay into its neutral state, so each test sets only the fields it
        // cares about.
        var overlay = new WorldVrmMotionOverlay();
        overlay.Clear();
        return overlay;
    }

    private static void Play(WorldVrmInstance avatar, WorldVrmMotionOverlay overlay, double from, int frames)
    {
        // Frames are spaced 1/60 s from `from`: from 0 with 30 frames covers 0 to 29/60 s, which
        // gives eased motion that many steps to settle.
        for (int i = 0; i < frames; i++) avatar.PoseForTest(At(from + i / 60.0, overlay));
    }

    [Fact]
    public void PlacedHandIsReachedByTheArm()
    {
        var avatar = Skeleton();
        var overlay = Overlay();
        overlay.Hands[1].Weight = 1f;
        overlay.Hands[1].Target = new Vector3(0.3f, 0.2f, 0.5f);
        Play(avatar, overlay, 0, 30);

        // Hands[1] and arm 1 are both the right side; the pair is the wrist position the arm aimed
        // for and the one the solved chain reached.
        var (want, solved) = avatar.ArmSolveForTest(1);
        // The target is from the shoulder in arm lengths (0.47), mirrored for the right arm.
        var expected = avatar.RestBoneForTest(WorldVrmBone.RightUpperArm) + new Vector3(-0.3f, 0.2f, 0.5f) * 0.47f;
        // The arm length is 0.25 (upper to lower arm) plus 0.22 (lower arm to hand) = 0.47, so the
        // expected offset is (-0.141, 0.094, 0.235); the 0.02 tolerance allows for easing over 30
        // frames.
        Assert.True(Vector3.Distance(want, expected) < 0.02f, $"{want} {expected}");
        // The solved chain must land within 1 mm of its own target, which shows the target was
        // reachable.
        Assert.True(Vector3.Distance(want, solved) < 1e-3f, $"{want} {solved}");
        Assert.False(avatar.PoseHasNaN());
    }

    [Fact]
    public void ClipLiftsOneFootAndKneelsBoth()
    {
        var avatar = Skeleton();
        var overlay = Overlay();
        overlay.ClipWeight = 1f;
        overlay.ClipTime = 0.5f;
        overlay.Clip = new WorldVrmClip
        {
            Id = "lift", Number = 1, Label = "lift", Duration = 2f,
            FootLeft = [(0f, new Vector3(0, 0.1f, 0)), (2f, new Vector3(0, 0.1f, 0))],
        };
        // The left foot is held 0.1 body heights up for the whole 2 s clip, so after 10 frames the
        // ankles differ by 0.1 × 1.6 = 0.16.
        Play(avatar, overlay, 0, 10);
        // The lift is in body heights (1.6 here: no mesh gives the default height).
        Assert.Equal(0.16f, avatar.PlantAnkleForTest(0).Y - avatar.PlantAnkleForTest(1).Y, 3);

        overlay.Clip = new WorldVrmClip { Id = "kneel", Number = 2, Label = "kneel", Duration = 2f, Kneel = [(0f, 1f), (2f, 1f)] };
        // Time continues from 1 s with the kneel weight held at 1 across the whole clip.
        Play(avatar, overlay, 1, 10);
        // Knelt fully, both ankles lie low behind, at the same height.
        Assert.Equal(avatar.PlantAnkleForTest(0).Y, avatar.PlantAnkleForTest(1).Y, 4);
        Assert.True(avatar.PlantAnkleForTest(0).Y < 0.08f);
        Assert.False(avatar.PoseHasNaN());
    }

    [Fact]
    public void LowReachLeansTheBodyAndReturnsWhenLetGo()
    {
        var avatar = Skeleton();
        var overlay = Overlay();
        overlay.Hands[0].Weight = 1f;
        // The target lies far below the shoulder, out of reach of a straight arm, which is what
        // makes the body lean.
        overlay.Hands[0].Target = new Vector3(0.2f, -1.6f, 0.6f);
        Play(avatar, overlay, 0, 30);
        Assert.True(avatar.ReachReturning);
        Assert.Contains("moved=True", avatar.ReachDebugForTest());

        // Clearing drops the hand weight to none; 120 more frames (2 s) give the lean time to ease
        // back.
        overlay.Clear();
        Play(avatar, overlay, 0.5, 120);
        Assert.False(avatar.ReachReturning);
        Assert.False(avatar.PoseHasNaN());
    }

    [Fact]
    public void CapturedBodyAndFaceDriveThePose()
    {
        // Two skeletons get the same face input and differ only in the head bone, so any
        // fingerprint difference comes from the captured head turn.
        var faceOnly = Skeleton();
        var driven = Skeleton();
        var overlay = Overlay();
        overlay.CaptureWeight = 1f;
        overlay.CaptureHasExpression[(int)WorldVrmExpression.Happy] = true;
        overlay.CaptureExpressions[(int)WorldVrmExpression.Happy] = 0.8f;
        // faceOnly is posed before the head bone is marked, so it never sees the head rotation.
        Play(faceOnly, overlay, 0, 5);
        overlay.CaptureHasBone[(int)WorldVrmBone.Head] = true;
        overlay.CaptureRotations[(int)WorldVrmBone.Head] = Quaternion.CreateFromAxisAngle(Vector3.UnitY, 0.5f);
        Play(driven, overlay, 0, 5);

        // With CaptureWeight 1 the captured value passes through unchanged: 0.8 in, 0.8 out.
        Assert.Equal(0.8f, driven.ExpressionWeight(WorldVrmExpression.Happy), 4);
        // The captured head turn changes the pose beyond the face.
        Assert.NotEqual(faceOnly.PoseFingerprint(), driven.PoseFingerprint());
        Assert.False(driven.PoseHasNaN());
    }
}
