/*
 * Adds the prop clips to a shared clip list: it builds one four-second bat swing clip, then hands
 * the same list to AddIdol. The bat clip is a set of keyframe tracks with (time, value) pairs.
 * These cover the bat's direction and scale, a body turn, arm poses computed by Mlo, bone
 * rotations, foot offsets, bounce and face expressions. Clips are appended in call order, so
 * bat_swing lands before whatever AddIdol adds.
 */
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace PribeZa;

internal static partial class WorldVrmClips
{
        /// <summary>
        /// Only appends to the list. Entries that are already in it are left alone, and Id or
        /// Number values are not checked for duplicates.
        /// </summary>
        private static void AddProps(List<WorldVrmClip> list)
        {
                // The short alias is only used for the left foot's x offset from 1.78 to 3.45
                // seconds.
                const float C = BodyCenter;
                // Each key holds a time t plus two vectors, e and d; d becomes the bat's axis and
                // the full table goes to Mlo for both arms. From 0.45 to 1.6 seconds the d values
                // change only slightly. Between 1.6 and 2.3 they swing round: at 1.9 d is (0.93,
                // 0, 0.36) and at 2.3 it is (-0.45, 0.35, -0.82). The last two keys are equal, so
                // the end pose holds from 3.0 to 3.2.
                var swing = new (float t, Vector3 e, Vector3 d)[]
                {
                        (0.45f, V(0.24f, -0.06f, 0.31f), V(0.45f, 0.78f, -0.430f)),
                        (0.80f, V(0.25f, -0.04f, 0.30f), V(0.38f, 0.83f, -0.400f)),
                        (1.10f, V(0.24f, -0.06f, 0.31f), V(0.50f, 0.74f, -0.450f)),
                        (1.35f, V(0.25f, -0.04f, 0.30f), V(0.42f, 0.80f, -0.420f)),
                        (1.60f, V(0.31f, -0.02f, 0.27f), V(0.38f, 0.80f, -0.480f)),
                        (1.78f, V(0.26f, -0.18f, 0.37f), V(0.80f, 0.45f, -0.400f)),
                        (1.90f, V(0.06f, -0.40f, 0.42f), V(0.93f, 0.00f, 0.360f)),
                        (2.00f, V(-0.12f, -0.36f, 0.50f), V(0.25f, 0.02f, 0.970f)),
                        (2.12f, V(-0.26f, -0.10f, 0.48f), V(-0.70f, 0.30f, 0.650f)),
                        (2.30f, V(-0.24f, -0.02f, 0.42f), V(-0.45f, 0.35f, -0.820f)),
                        (3.00f, V(-0.23f, -0.04f, 0.42f), V(-0.42f, 0.30f, -0.860f)),
                        (3.20f, V(-0.23f, -0.04f, 0.42f), V(-0.42f, 0.30f, -0.860f)),
                };
                // Both Mlo calls share this one reference point, derived from Rest and BodyCenter.
                var restCenter = Rest + V(BodyCenter, 0, 0);
                // Seeds the axis with the first direction at time 0, so the bat already points
                // that way while PropScale grows it from 0.15 to 0.42 seconds.
                var axis = new List<(float, Vector3)> { (0f, swing[0].d) };
                // Keeps the table's times unchanged, so the axis keys line up with the arm keys
                // built from the same table.
                axis.AddRange(swing.Select(k => (k.t, k.d)));
                // Repeats the last direction at 4.0 so the axis track spans the whole Duration.
                // The bat is already scaled to 0 by 3.2.
                axis.Add((4.0f, swing[^1].d));
                // Turn, body, feet, bounce and expression tracks all end at zero at 4 seconds, so
                // the clip ends back in the neutral pose.
                list.Add(new WorldVrmClip
                {
                        Id = "bat_swing",
                        Number = 39,
                        Label = "バットを振る",
                        Duration = 4f,
                        FallbackEmote = 10,
                        Prop = WorldVrmProp.Bat,
                        PropAxis = axis.ToArray(),
                        PropScale = new[] { (0f, 0f), (0.15f, 0f), (0.42f, 1f), (3.0f, 1f), (3.2f, 0f) },
                        Turn = new[] { (0f, 0f), (0.45f, -35f), (3.2f, -35f), (4.0f, 0f) },
                        Arms =
                [
                        Mlo(false, swing, restCenter),
                        Mlo(true, swing, restCenter),
                ],
                        Body =
                [
                        BodyTrack(WorldVrmBone.Hips,
                                (0f, E(0, 0, 0)), (0.45f, E(5f, 0, 0)), (1.35f, E(5f, 0, 0)), (1.6f, E(5f, -12f, 0)),
                                (1.78f, E(5f, 5f, 0)), (1.9f, E(4f, 35f, 0)), (2.12f, E(3f, 50f, 0)), (2.3f, E(2f, 58f, 0)),
                                (3f, E(2f, 58f, 0)), (3.5f, E(1f, 22f, 0)), (4f, E(0, 0, 0))),
                        BodyTrack(WorldVrmBone.Spine,
                                (0f, E(0, 0, 0)), (0.45f, E(10f, 0, 0)), (1.35f, E(10f, 0, 0)), (1.6f, E(10f, -8f, 0)),
                                (1.78f, E(9f, 0, 0)), (1.9f, E(6f, 15f, 0)), (2.12f, E(4f, 19f, 0)), (2.3f, E(2f, 20f, -4f)),
                                (3f, E(2f, 20f, -4f)), (3.5f, E(1f, 7f, 0)), (4f, E(0, 0, 0))),
                        BodyTrack(WorldVrmBone.UpperChest,
                                (0f, E(0, 0, 0)), (0.45f, E(0f, -5f, 0)), (1.35f, E(0f, -5f, 0)), (1.6f, E(0f, -12f, 0)),
                                (1.78f, E(0f, -5f, 0)), (1.9f, E(0f, 15f, 0)), (2.12f, E(0f, 20f, 0)), (2.3f, E(-4f, 22f, -6f)),
                                (3f, E(-4f, 22f, -6f)), (3.5f, E(0, 7f, 0)), (4f, E(0, 0, 0))),
                        BodyTrack(WorldVrmBone.Neck,
                                (0f, E(0, 0, 0)), (0.45f, E(0f, 25f, 0)), (1.35f, E(0f, 25f, 0)), (1.6f, E(0f, 30f, 0)),
                                (1.78f, E(2f, 22f, 0)), (1.9f, E(4f, 0, 0)), (2.12f, E(0f, -4f, 0)), (2.3f, E(-5f, -5f, 0)),
                                (3f, E(-5f, -5f, 0)), (3.5f, E(0, 0, 0)), (4f, E(0, 0, 0))),
                        BodyTrack(WorldVrmBone.Head,
                                (0f, E(0, 0, 0)), (0.45f, E(3f, 40f, 0)), (1.35f, E(3f, 40f, 0)), (1.6f, E(3f, 48f, 0)),
                                (1.78f, E(6f, 30f, 0)), (1.9f, E(8f, 0, 0)), (2.12f, E(0f, -6f, 0)), (2.3f, E(-10f, -10f, 0)),
                                (3f, E(-12f, -10f, 0)), (3.5f, E(0, 0, 0)), (4f, E(0, 0, 0))),
                ],
                        FootLeft = [(0f, Vector3.Zero), (0.35f, new Vector3(.12f, 0, 0)), (1.35f, new Vector3(.12f, 0, 0)), (1.6f, new Vector3(.06f, .07f, .02f)), (1.78f, new Vector3(C, 0, 0)), (3.45f, new Vector3(C, 0, 0)), (4f, Vector3.Zero)],
                        FootRight = [(0f, Vector3.Zero), (0.35f, new Vector3(.10f, 0, -.02f)), (3.45f, new Vector3(.10f, 0, -.02f)), (4f, Vector3.Zero)],
                        Bounce = [(0f, 0f), (.45f, .10f), (1.35f, .10f), (1.6f, .08f), (1.78f, .12f), (1.9f, .10f), (2.3f, .05f), (3f, .05f), (3.45f, .04f), (4f, 0f)],
                        Expressions =
                        [
                                Expr(WorldVrmExpression.Ee, (0f, 0), (1.75f, 0), (1.88f, .5f), (2.1f, .5f), (2.3f, 0), (4f, 0)),
                                Expr(WorldVrmExpression.Happy, (0f, 0), (2.2f, 0), (2.45f, .7f), (3.1f, .7f), (3.6f, 0), (4f, 0)),
                                Expr(WorldVrmExpression.Aa, (0f, 0), (2.25f, 0), (2.45f, .4f), (3f, .4f), (3.3f, 0), (4f, 0)),
                        ],
                });
                // Runs after the bat clip is added, which fixes the order of the list entries.
                AddIdol(list);
        }
}
