/*
 * Appends six looping dance clips, numbered 22 to 27, to the list it is given, then passes the
 * same list to AddPlayful so further clips follow them. Each clip is assembled from pose vectors
 * declared just before it, plus arm key tracks, per-bone rotation tracks, an optional beat bounce
 * and expression keys. Two local functions build arm tracks, so a clip's two arms either differ
 * only in key order or share one shape.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace PribeZa;

internal static partial class WorldVrmClips
{
    /// <summary>
    /// Mutates the list in place, adding clips in ascending Number order before AddPlayful adds its
    /// own.
    /// </summary>
    private static void AddDances(List<WorldVrmClip> list)
    {
        // ステップ: 2拍ごとに足を踏み替え、腕は低い位置と高い位置を入れ替える
        Vector3 footIn = new(0.12f, 0f, 0f);
        Vector3 footOut = new(-0.05f, 0f, 0.02f);
        // The lifted midpoint of a step: x 0.035 is the mean of footIn's 0.12 and footOut's -0.05,
        // z 0.01 is the mean of 0 and 0.02, and y is raised to 0.06.
        Vector3 footMid = new(0.035f, 0.06f, 0.01f);
        // These hand poses go through V, unlike the foot vectors above, which are used as written.
        Vector3 handLow = V(0.12f, -0.62f, 0.34f);
        Vector3 handHigh = V(0.32f, -0.56f, 0.30f);
        // The feet take turns. The left foot steps out and back through footMid between times 0
        // and 1 while the right holds footIn. The right steps between 1 and 1.75 and returns
        // toward footIn by the loop point at 2. Arms swap low and high between 0.9 and 1.1, at the
        // same times the hips and chest flip their tilt.
        list.Add(new WorldVrmClip
        {
            Id = "step", Number = 22, Label = "ステップ", Duration = 2f, Loop = true, BeatsPerCycle = 4f,
            FootRight = new[] { (0f, footIn), (1f, footIn), (1.25f, footMid), (1.5f, footOut), (1.75f, footMid) },
            FootLeft = new[] { (0f, footIn), (0.25f, footMid), (0.5f, footOut), (0.75f, footMid), (1f, footIn) },
            Arms = new[]
            {
                new WorldVrmArmTrack { Keys = new[] { (0.1f, handLow), (0.9f, handLow), (1.1f, handHigh), (1.9f, handHigh) } },
                new WorldVrmArmTrack { Keys = new[] { (0.1f, handHigh), (0.9f, handHigh), (1.1f, handLow), (1.9f, handLow) } }
            },
            // 足を踏み替える拍で腰と胸が左右に傾く
            Body = new[]
            {
                BodyTrack(WorldVrmBone.Hips, (0.1f, E(0f, 4f, -4f)), (0.9f, E(0f, 4f, -4f)), (1.1f, E(0f, -4f, 4f)), (1.9f, E(0f, -4f, 4f))),
                BodyTrack(WorldVrmBone.UpperChest, (0.1f, E(0f, -3f, 2f)), (0.9f, E(0f, -3f, 2f)), (1.1f, E(0f, 3f, -2f)), (1.9f, E(0f, 3f, -2f))),
                BodyTrack(WorldVrmBone.Head, (0f, E(0f, 0f, 0f)), (0.5f, E(6f, 0f, -3f)), (1f, E(0f, 0f, 0f)), (1.5f, E(6f, 0f, 3f)))
            },
            Bounce = BeatBounce(4, 0.025f),
            Expressions = new[] { Expr(WorldVrmExpression.HappyMouth, (0f, 0.5f)) }
        });
        // ワイパー: 手のひらをカメラへ向け、両手を内と外へ交互に振る
        Vector3 wipeOut = V(0.55f, 0.7f, 0.22f);
        // wipeIn sits almost on the body's centre line at x 0.02, against 0.55 for wipeOut, so
        // each wipe sweeps across the chest.
        Vector3 wipeIn = V(0.02f, 0.92f, 0.18f);
        // outFirst only reverses the order of the two keys. Calling it with opposite flags puts
        // the arms in counter-phase, one moving in while the other moves out. Hand shape and aims
        // are identical for both.
        WorldVrmArmTrack Wiper(bool outFirst) => new()
        {
            Keys = outFirst
                ? new[] { (0f, wipeOut), (1f, wipeIn) }
                : new[] { (0f, wipeIn), (1f, wipeOut) },
            Shapes = new[] { (0f, WorldVrmHandShape.Open) }, PalmToCamera = true,
            FingerAim = new Vector3(0.1f, 1f, 0.05f), PalmAim = new Vector3(0f, 0f, 1f)
        };
        // Chest, hips and head each swing between opposite roll values at times 0 and 1, matching
        // the half-cycle swap of the arms.
        list.Add(new WorldVrmClip
        {
            Id = "wiper", Number = 23, Label = "ワイパー", Duration = 2f, Loop = true, BeatsPerCycle = 4f,
            Arms = new[]
            {
                Wiper(outFirst: false), Wiper(outFirst: true)
            },
            Body = new[]
            {
                BodyTrack(WorldVrmBone.UpperChest, (0f, E(0f, 0f, 5f)), (1f, E(0f, 0f, -5f))),
                BodyTrack(WorldVrmBone.Hips, (0f, E(0f, 0f, -3f)), (1f, E(0f, 0f, 3f))),
                BodyTrack(WorldVrmBone.Head, (0f, E(-4f, 0f, 6f)), (1f, E(-4f, 0f, -6f)))
            },
            Bounce = BeatBounce(4, 0.02f),
            Expressions = new[] { Expr(WorldVrmExpression.Happy, (0f, 1f)) }
        });
        // こぶしを突き上げる: 片手は胸の前で構え、もう片方のこぶしを拍ごとに上へ突き上げる
        Vector3 pumpTop = V(0.18f, 0.9f, 0.18f);
        // pumpTop and pumpLow give the travel of the pumping fist.
        Vector3 pumpLow = V(0.3f, 0.08f, 0.3f);
        // Two pumps per one-second cycle, one per beat. The fist holds pumpTop for 0.06, drops to
        // pumpLow by 0.26, holds until 0.34 and is back on top at 0.5, then repeats. The Aa mouth
        // and the head nod peak at 0 and 0.5, with the throw.
        list.Add(new WorldVrmClip
        {
            Id = "fist_pump", Number = 24, Label = "こぶしを突き上げる", Duration = 1f, Loop = true, BeatsPerCycle = 2f,
            Arms = new[]
            {
                new WorldVrmArmTrack
                {
                    // The guard fist only drifts slightly upward and forward between 0 and 0.5.
                    Shapes = new[] { (0f, WorldVrmHandShape.Fist) },
                    Keys = new[] { (0f, V(0.16f, -0.5f, 0.36f)), (0.5f, V(0.16f, -0.44f, 0.38f)) }
                },
                new WorldVrmArmTrack
                {
                    Shapes = new[] { (0f, WorldVrmHandShape.Fist) },
                    Keys = new[]
                    {
                        (0f, pumpTop), (0.06f, pumpTop), (0.26f, pumpLow), (0.34f, pumpLow),
                        (0.5f, pumpTop), (0.56f, pumpTop), (0.76f, pumpLow), (0.84f, pumpLow)
                    }
                }
            },
            Body = new[]
            {
                BodyTrack(WorldVrmBone.UpperChest, (0f, E(-4f, -4f, 0f)), (0.3f, E(2f, -2f, 0f)), (0.5f, E(-3f, -4f, 0f)), (0.8f, E(2f, -2f, 0f))),
                BodyTrack(WorldVrmBone.Head, (0f, E(-8f, 0f, 0f)), (0.3f, E(2f, 0f, 0f)), (0.5f, E(-6f, 0f, 0f)), (0.8f, E(2f, 0f, 0f)))
            },
            Bounce = BeatBounce(2, 0.035f),
            Expressions = new[]
            {
                Expr(WorldVrmExpression.Happy, (0f, 1f)),
                Expr(WorldVrmExpression.Aa, (0f, 0.5f), (0.2f, 0f), (0.5f, 0.35f), (0.7f, 0f))
            }
        });
        // shoulder: 肩を交互に上げ、こぶしを上下させる
        Vector3 puttUp = V(0.24f, -0.52f, 0.36f);
        // Each fist alternates between these two poses, which differ by 0.1 in height.
        Vector3 puttRest = V(0.25f, -0.42f, 0.38f);
        // Each arm and shoulder is keyed half a cycle apart from its partner. At 0 the left
        // shoulder is raised 9 while the right is level, and at 0.5 the right rolls -9 while the
        // left returns to 0.
        list.Add(new WorldVrmClip
        {
            Id = "shoulder", Number = 25, Label = "肩で乗る", Duration = 1f, Loop = true, BeatsPerCycle = 2f,
            Arms = new[]
            {
                new WorldVrmArmTrack { Shapes = new[] { (0f, WorldVrmHandShape.Fist) }, Keys = new[] { (0f, puttRest), (0.5f, puttUp) } },
                new WorldVrmArmTrack { Shapes = new[] { (0f, WorldVrmHandShape.Fist) }, Keys = new[] { (0f, puttUp), (0.5f, puttRest) } }
            },
            Body = new[]
            {
                BodyTrack(WorldVrmBone.LeftShoulder, (0f, E(0f, 0f, 9f)), (0.5f, E(0f, 0f, 0f))),
                BodyTrack(WorldVrmBone.RightShoulder, (0f, E(0f, 0f, 0f)), (0.5f, E(0f, 0f, -9f))),
                BodyTrack(WorldVrmBone.UpperChest, (0f, E(0f, 6f, -2f)), (0.5f, E(0f, -6f, 2f))),
                BodyTrack(WorldVrmBone.Hips, (0f, E(0f, -3f, 2f)), (0.5f, E(0f, 3f, -2f))),
                BodyTrack(WorldVrmBone.Head, (0f, E(5f, -3f, 4f)), (0.25f, E(0f, 0f, 0f)), (0.5f, E(5f, 3f, -4f)), (0.75f, E(0f, 0f, 0f)))
            },
            Bounce = BeatBounce(2, 0.025f),
            Expressions = new[] { Expr(WorldVrmExpression.HappyMouth, (0f, 0.5f)) }
        });
        // arm_roll: 両腕を半周ずらして体の中心から回す
        list.Add(new WorldVrmClip
        {
            Id = "arm_roll", Number = 26, Label = "腕を回す", Duration = 1f, Loop = true, BeatsPerCycle = 2f,
            Arms = new[]
            {
                new WorldVrmArmTrack { Shapes = new[] { (0f, WorldVrmHandShape.Fist) }, Keys = Circle(MathF.PI), FromBodyCenter = true },
                new WorldVrmArmTrack { Shapes = new[] { (0f, WorldVrmHandShape.Fist) }, Keys = Circle(0f), FromBodyCenter = true }
            },
            Body = new[]
            {
                BodyTrack(WorldVrmBone.Hips, (0f, E(0f, 3f, -3f)), (0.5f, E(0f, -3f, 3f))),
                BodyTrack(WorldVrmBone.UpperChest, (0f, E(3f, -2f, 2f)), (0.5f, E(3f, 2f, -2f))),
                BodyTrack(WorldVrmBone.Head, (0f, E(4f, 0f, -4f)), (0.25f, E(0f, 0f, 0f)), (0.5f, E(4f, 0f, 4f)), (0.75f, E(0f, 0f, 0f)))
            },
            Bounce = BeatBounce(2, 0.025f),
            Expressions = new[] { Expr(WorldVrmExpression.HappyMouth, (0f, 0.6f)) }
        });
        // 称賛の拍手: 体の中心で手のひらを素早く打ち合わせる
        Vector3 praiseClose = V(0.005f, -0.24f, 0.52f);
        // Close and open differ only in x, 0.005 against 0.085, so a clap is a short sideways
        // swing from the body centre.
        Vector3 praiseOpen = V(0.085f, -0.24f, 0.52f);
        // Four claps per 0.9-second loop. Closed keys fall every 0.225 (0, 0.225, 0.45, 0.675),
        // and each open key comes 0.09 after one.
        WorldVrmArmTrack Praise() => new()
        {
            Keys = new[]
            {
                (0f, praiseClose), (0.09f, praiseOpen), (0.225f, praiseClose), (0.315f, praiseOpen),
                (0.45f, praiseClose), (0.54f, praiseOpen), (0.675f, praiseClose), (0.765f, praiseOpen)
            },
            Shapes = new[] { (0f, WorldVrmHandShape.Open) }, FromBodyCenter = true,
            Contact = WorldVrmHandTouch.Palm, FingerAim = new Vector3(0f, 0.7f, 1f), PalmAim = new Vector3(-1f, 0f, 0f)
        };
        // Unlike the other clips here, applause sets FallbackEmote and has no BeatsPerCycle or
        // Bounce. Both arms use the same Praise track.
        list.Add(new WorldVrmClip
        {
            Id = "applause", Number = 27, Label = "称賛の拍手", Duration = 0.9f, Loop = true, FallbackEmote = 6,
            Arms = new[] { Praise(), Praise() },
            Body = new[]
            {
                BodyTrack(WorldVrmBone.UpperChest, (0f, E(4f, 0f, 0f)), (0.45f, E(5f, 0f, 0f))),
                BodyTrack(WorldVrmBone.Head, (0f, E(2f, 0f, 3f)), (0.45f, E(4f, 0f, -2f)))
            },
            Expressions = new[] { Expr(WorldVrmExpression.Happy, (0f, 1f)) }
        });
        // Runs last, so any clips it adds follow applause in the list.
        AddPlayful(list);
    }
}
