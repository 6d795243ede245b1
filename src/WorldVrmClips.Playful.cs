/*
 * Builds several playful motion clips and appends them to the caller's list, then passes the same
 * list on to AddMore. Each clip is made of keyframe arrays of (time, value) pairs for arm targets,
 * hand shapes, bone tracks, bounce and expressions. The looping hip-circle track is sampled from
 * sine and cosine at setup time. The three hand-game clips come from one builder that differs only
 * in the final hand shape, and they share a random group.
 */
using System.Numerics;

namespace PribeZa;

internal static partial class WorldVrmClips
{
    private static void AddPlayful(List<WorldVrmClip> list)
    {
        // Sixteen samples cover one cycle, and the last key sits at t = 15/16, not 1. Because the
        // clip loops, the path wraps from that key back to the first one.
        int steps = 16;
        var hipX = new (float, Vector3)[steps];
        var hipsZ = new (float, Vector3)[steps];
        var spineZ = new (float, Vector3)[steps];
        var chestZ = new (float, Vector3)[steps];
        var headZ = new (float, Vector3)[steps];
        for (int i = 0; i < steps; i++)
        {
            // Duration is 1, so t doubles as seconds. For example, i = 4 gives t = 0.25 and th =
            // π/2, so hipX = (0.035, 0, 0) and hipsZ = E(0, 0, 12).
            float t = 1f * i / steps, th = MathF.Tau * i / steps;
            // The hip shift traces an ellipse that is twice as deep in Z (0.07) as it is wide in X
            // (0.035).
            hipX[i] = (t, new(0.035f * MathF.Sin(th), 0, 0.07f * MathF.Cos(th)));
            hipsZ[i] = (t, E(-11 * MathF.Cos(th), 0, 12 * MathF.Sin(th)));
            // Spine and chest take the opposite signs of the hips, with smaller amplitudes. The
            // head gets only a small Z term.
            spineZ[i] = (t, E(7 * MathF.Cos(th), 0, -8 * MathF.Sin(th)));
            chestZ[i] = (t, E(3 * MathF.Cos(th), 0, -4 * MathF.Sin(th)));
            headZ[i] = (t, E(0, 0, -1.5f * MathF.Sin(th)));
        }
        // Both arm tracks start from the same base point and swap the same offset in time. While
        // one is at the raised point, the other is at the base.
        var left = V(0.30f, 0.74f, 0.14f);
        list.Add(new WorldVrmClip
        {
            Id = "hula", Number = 28, Label = "腰を回す (フラフープ)", Duration = 1f,
            Loop = true, BeatsPerCycle = 2f, HipShift = hipX, Bounce = [(0, 0.03f)],
            Arms =
            [
                new() { Keys = [(0, left), (0.5f, left + V(0.02f, 0.02f, 0))], Shapes = [(0, WorldVrmHandShape.Relaxed)] },
                new() { Keys = [(0, left + V(0.02f, 0.02f, 0)), (0.5f, left)], Shapes = [(0, WorldVrmHandShape.Relaxed)] },
            ],
            Body = [new() { Bone = WorldVrmBone.Hips, Keys = hipsZ }, new() { Bone = WorldVrmBone.Spine, Keys = spineZ },
                    new() { Bone = WorldVrmBone.UpperChest, Keys = chestZ }, new() { Bone = WorldVrmBone.Head, Keys = headZ }],
            Expressions = [Expr(WorldVrmExpression.HappyMouth, (0, 0.5f))],
        });

        var fistUp = V(0.50f, 0.40f, 0.04f);
        // A local function is used here so that each call creates a fresh track. This way the two
        // arms do not share one instance.
        WorldVrmArmTrack Victory() => new()
        {
            Keys = [(0, Rest), (0.2f, V(0.44f, 0.02f, 0.22f)), (0.45f, fistUp), (2.3f, fistUp), (2.9f, Rest)],
            Shapes = [(0, WorldVrmHandShape.Relaxed), (0.15f, WorldVrmHandShape.Peace), (2.5f, WorldVrmHandShape.Relaxed)],
            FingerAim = new Vector3(0.05f, 1, 0.05f), PalmAim = new Vector3(-0.35f, 0, 1),
            AimKeys = [(0, 0f), (0.35f, 1), (2.3f, 1), (2.8f, 0f)],
        };
        list.Add(new WorldVrmClip
        {
            Id = "colombia", Number = 29, Label = "コロンビア",
            Duration = 2.9f, FallbackEmote = 10,
            Arms = [Victory(), Victory()],
            Body =
            [
                BodyTrack(WorldVrmBone.Spine, (0f, E(0, 0, 0)), (0.4f, E(-2, 0, 0)), (2.3f, E(-2, 0, 0)), (2.9f, E(0, 0, 0))),
                BodyTrack(WorldVrmBone.UpperChest, (0f, E(0, 0, 0)), (0.4f, E(-5, 0, 0)), (2.3f, E(-5, 0, 0)), (2.9f, E(0, 0, 0))),
                BodyTrack(WorldVrmBone.Neck, (0f, E(0, 0, 0)), (0.45f, E(-4, 0, 6)), (2.3f, E(-4, 0, 6)), (2.9f, E(0, 0, 0))),
                BodyTrack(WorldVrmBone.Head, (0f, E(0, 0, 0)), (0.5f, E(-6, -4f, 12)), (2.3f, E(-5, -4f, 13)), (2.9f, E(0, 0, 0))),
            ],
            Bounce = [(0, 0), (0.12f, 0.04f), (0.4f, 0), (2.9f, 0)],
            Expressions = [Hold(WorldVrmExpression.Relaxed, 0.75f, 0.35f, 2.3f, 2.9f), Hold(WorldVrmExpression.HappyMouth, 0.35f, 0.35f, 2.3f, 2.9f)],
        });

        // These three clips differ only in id, number and final hand shape.
        list.Add(Janken("janken_rock", 30, WorldVrmHandShape.Fist));
        list.Add(Janken("janken_scissors", 31, WorldVrmHandShape.Peace));
        list.Add(Janken("janken_paper", 32, WorldVrmHandShape.Open));
        AddMore(list);
    }

    /// <summary>
    /// Only the second arm is animated, because the first entry is null.
    /// </summary>
    private static WorldVrmClip Janken(string id, ushort number, WorldVrmHandShape shape)
    {
        return new WorldVrmClip
        {
            Id = id, Number = number, Label = "じゃんけん", Duration = 4.2f, RandomGroup = "janken",
            Arms =
            [
                null,
                new()
                {
                    Keys =
                    [
                        (0, Rest), (0.35f, V(0.16f, -0.22f, 0.46f)), (0.55f, V(0.16f, -0.04f, 0.44f)), (0.75f, V(0.16f, -0.32f, 0.48f)),
                        (0.95f, V(0.16f, -0.04f, 0.44f)), (1.15f, V(0.16f, -0.32f, 0.48f)), (1.35f, V(0.24f, 0.06f, 0.42f)), (3.6f, V(0.24f, 0.06f, 0.42f)), (4.2f, Rest),
                    ],
                    Shapes = [(0, WorldVrmHandShape.Relaxed), (0.2f, WorldVrmHandShape.Peace), (1.28f, shape), (3.8f, WorldVrmHandShape.Relaxed)],
                    PalmToCamera = true, FingerAim = new Vector3(0.05f, 1, 0.1f), PalmAim = Vector3.UnitZ, AimAtCamera = true,
                    AimKeys = [(0, 0f), (1.2f, 0f), (1.35f, 1), (3.6f, 1), (4.2f, 0f)],
                },
            ],
            Body =
            [
                BodyTrack(WorldVrmBone.UpperChest, (0f, E(0, 0, 0)), (0.75f, E(3, 0, 0)), (0.95f, E(0, 0, 0)),
                    (1.15f, E(3, 0, 0)), (1.4f, E(-2, 4f, 0)), (3.6f, E(-2, 4f, 0)), (4.2f, E(0, 0, 0))),
                BodyTrack(WorldVrmBone.Head, (0f, E(0, 0, 0)), (0.75f, E(5, 0, 0)), (0.95f, E(0, 0, 0)),
                    (1.15f, E(5, 0, 0)), (1.45f, E(2, 8f, 6)), (3.6f, E(2, 8f, 6)), (4.2f, E(0, 0, 0))),
            ],
            Expressions =
            [
                Expr(WorldVrmExpression.Aa, (0f, 0f), (0.5f, 0), (0.6f, 0.4f), (0.75f, 0), (0.9f, 0), (1, 0.4f), (1.15f, 0), (1.3f, 0), (1.4f, 0.6f), (1.6f, 0)),
                Expr(WorldVrmExpression.Surprised, (0f, 0f), (1.35f, 0), (1.55f, 0.6f), (1.9f, 0), (4.2f, 0)),
                Expr(WorldVrmExpression.HappyMouth, (0f, 0f), (0.3f, 0.4f), (1.35f, 0.4f), (1.6f, 0), (1.9f, 0.6f), (3.6f, 0.6f), (4.2f, 0)),
            ],
        };
    }
}
