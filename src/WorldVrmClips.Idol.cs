/*
 * AddIdol appends clips 40 through 47, in that order, to a list the caller passes in. Each clip is
 * a WorldVrmClip initializer whose tracks are arrays of (time, value) keys in seconds within its
 * Duration: foot offsets, arm targets with hand shapes and anchors, BodyTrack rotations per bone,
 * Bounce, and expression weights. Vector3 locals declared just before a clip, and small local
 * functions (BoxCheer, Poke, Paw, HeartTop, HeartShot), build each clip's arm tracks. This lets
 * two arms share one set of poses with swapped or shifted timing. The method keeps no state
 * between clips except these locals.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace PribeZa;

/// アイドル系のクリップ (40-47)。
internal static partial class WorldVrmClips
{
    /// <summary>
    /// The method only appends; it never clears the list or checks for repeated Id or Number, so a
    /// second call adds all eight clips again. A null list throws at the first Add.
    /// </summary>
    static void AddIdol(List<WorldVrmClip> list)
    {
        // ---- アイドルステップ --------------------------------------
        Vector3 up = new(+0.10f, 0f, 0f), down = new(-0.13f, +0.03f, -0.09f);
        // lf and lb are in-between foot offsets. Each foot runs up, lf, down, down, lb, up. The
        // left foot does this in the first second (0.04 to 1.00) while the right holds up, and the
        // right foot repeats it one second later (1.04 to 1.82).
        Vector3 lf = new(-0.03f, +0.07f, -0.04f), lb = new(+0.03f, +0.04f, -0.03f);
        // home is the shared hand pose. armA and armB are the two offsets from it that the arms
        // trade at the half cycle.
        Vector3 home = V(0.13f, -0.16f, 0.40f);
        Vector3 armA = home + V(0.08f, 0.05f, 0f), armB = home + V(-0.06f, -0.03f, 0f);
        // dip is added only to the middle key of each half (0.50 and 1.50), so the hand leaves its
        // pose and comes back at 0.85 or 1.85.
        Vector3 dip = V(0f, 0.025f, 0f);
        // A Duration of 2.0 over 4 beats gives 0.5 s per beat. The Hips and UpperChest keys hold
        // one set of values from 0.2 to 0.8, then flip the signs from 1.2 to 1.8. In each half
        // their values have opposite signs to each other.
        list.Add(new WorldVrmClip
        {
            Id = "idol_step", Number = 40, Label = "アイドルステップ",
            Duration = 2.0f, Loop = true, BeatsPerCycle = 4,

            FootRight = [(0.0f, up), (1.04f, up), (1.27f, lf), (1.50f, down), (1.64f, down), (1.82f, lb)],
            FootLeft = [(0.04f, up), (0.27f, lf), (0.50f, down), (0.64f, down), (0.82f, lb), (1.00f, up)],

            Arms =
            [
                new WorldVrmArmTrack
                {
                    // This arm holds armB in the first half and armA in the second. The other
                    // track below has the same times with armA and armB swapped, so the two arms
                    // always sit on opposite poses.
                    Keys = [(0.15f, armB), (0.50f, armB + dip), (0.85f, armB), (1.15f, armA), (1.50f, armA + dip), (1.85f, armA)],
                    Shapes = [(0f, WorldVrmHandShape.Point)],
                },
                new WorldVrmArmTrack
                {
                    Keys = [(0.15f, armA), (0.50f, armA + dip), (0.85f, armA), (1.15f, armB), (1.50f, armB + dip), (1.85f, armB)],
                    Shapes = [(0f, WorldVrmHandShape.Point)],
                },
            ],

            Body =
            [
                BodyTrack(WorldVrmBone.Hips,
                    (0.2f, E(0f, 8f, -6f)), (0.8f, E(0f, 8f, -6f)), (1.2f, E(0f, -8f, 6f)), (1.8f, E(0f, -8f, 6f))),
                BodyTrack(WorldVrmBone.UpperChest,
                    (0.2f, E(0f, -7f, 4f)), (0.8f, E(0f, -7f, 4f)), (1.2f, E(0f, 7f, -4f)), (1.8f, E(0f, 7f, -4f))),
                BodyTrack(WorldVrmBone.Head,
                    (0.15f, E(0f, -3f, 9f)), (0.50f, E(4f, -3f, 10f)), (0.85f, E(0f, -3f, 9f)),
                    (1.15f, E(0f, 3f, -9f)), (1.50f, E(4f, 3f, -10f)), (1.85f, E(0f, 3f, -9f))),
            ],
            Bounce = Hops(4, 0.030f),
            Expressions = [Expr(WorldVrmExpression.HappyMouth, (0f, 0.7f))],
        });

        // ---- ボックスステップ --------------------------------------
        Vector3 bRight = new(-0.24f, 0f, 0.13f), bLeft = new(0f, 0f, -0.13f);
        // The right foot trades between bRight and bJump and the left between Zero and bLeft,
        // giving the four corners of the box.
        Vector3 bJump = new(0f, 0f, -0.03f);
        Vector3 boxCheer = V(0.30f, -0.84f, 0.06f);   // 両脇で握る
        // boxCheerUp and boxCheerDown are small offsets on either side of boxCheer. BoxCheer
        // alternates between them every 0.5 s.
        Vector3 boxCheerUp = boxCheer + V(0.04f, 0.07f, 0f);
        Vector3 boxCheerDown = boxCheer + V(-0.02f, -0.02f, 0f);
        // upFirst only picks which pose the keys start on at time 0. The clip passes false for the
        // first arm and true for the second, so at every key one fist is up while the other is
        // down.
        WorldVrmArmTrack BoxCheer(bool upFirst) => new()
        {
            Keys = upFirst
                ? [(0f, boxCheerUp), (0.5f, boxCheerDown), (1.0f, boxCheerUp), (1.5f, boxCheerDown)]
                : [(0f, boxCheerDown), (0.5f, boxCheerUp), (1.0f, boxCheerDown), (1.5f, boxCheerUp)],
            Shapes = [(0f, WorldVrmHandShape.Fist)],
            FingerAim = new Vector3(1f, 0.15f, 0.10f), PalmAim = new Vector3(0, -1, 0),
        };

        // Each foot passes through a raised in-between key on the way to its next hold. For the
        // left foot these keys are at 0.27 and 1.27, and for the right foot at 0.76 and 1.76. The
        // feet therefore take turns stepping in quarter-second moves. The Hips and UpperChest keys
        // step through four values, one every 0.5 s.
        list.Add(new WorldVrmClip
        {
            Id = "box_step", Number = 41, Label = "ボックスステップ",
            Duration = 2.0f, Loop = true, BeatsPerCycle = 4,
            FootRight = [(0.0f, bRight), (0.52f, bRight), (0.76f, new(-0.10f, 0.07f, 0.06f)),
                         (1.0f, bJump), (1.52f, bJump), (1.76f, new(-0.13f, 0.07f, 0.07f))],
            FootLeft = [(0.0f, Vector3.Zero), (0.04f, Vector3.Zero), (0.27f, new(0f, 0.06f, -0.06f)),
                        (0.5f, bLeft), (1.04f, bLeft), (1.27f, new(0f, 0.06f, -0.07f)), (1.5f, Vector3.Zero)],

            Arms = [BoxCheer(upFirst: false), BoxCheer(upFirst: true)],

            Body =
            [
                BodyTrack(WorldVrmBone.Hips,
                    (0f, E(0f, 12f, 0f)), (0.5f, E(0f, 6f, 0f)), (1.0f, E(0f, -4f, 0f)), (1.5f, E(0f, 0f, 0f))),
                BodyTrack(WorldVrmBone.UpperChest,
                    (0f, E(0f, -8f, 0f)), (0.5f, E(0f, -4f, 0f)), (1.0f, E(0f, 3f, 0f)), (1.5f, E(0f, 0f, 0f))),
                BodyTrack(WorldVrmBone.Head,
                    (0f, E(0f, -4f, 6f)), (0.5f, E(3f, 0f, 0f)), (1.0f, E(0f, 4f, -6f)), (1.5f, E(3f, 0f, 0f))),
            ],
            Bounce = Dips(4, 0.030f),
            Expressions = [Expr(WorldVrmExpression.HappyMouth, (0f, 0.6f))],
        });

        // ---- ぴょこぴょこ（かかとキック） --------------------------
        Vector3 kRight = new(0.03f, 0.25f, -0.27f), kLeft = new(0.015f, 0.11f, -0.12f);
        // kickHome is the hand base for the kick clip. kickHandL and kickHandR are the two offsets
        // from it that the arms swap at each kick.
        Vector3 kickHome = V(0.2f, -0.22f, 0.34f);
        Vector3 kickHandL = kickHome + V(0.03f, 0.07f, 0f);
        Vector3 kickHandR = kickHome + V(0f, -0.05f, 0.02f);
        // In a 1.0 s cycle the right foot kicks between 0.06 and 0.47 and the left between 0.56
        // and 0.97. Each kick goes kLeft, kRight, kLeft, and kRight is the larger offset. Every
        // kick peak (0.27 and 0.77) is also where Bounce reaches 0 and where the arm and body keys
        // sit. Bounce reaches 0.05 just before each kick.
        list.Add(new WorldVrmClip
        {
            Id = "heel_kick", Number = 42, Label = "ぴょこぴょこ (かかとキック)",
            Duration = 1.0f, Loop = true, BeatsPerCycle = 2,

            FootRight = [(0f, Vector3.Zero), (0.06f, Vector3.Zero), (0.16f, kLeft), (0.27f, kRight), (0.38f, kLeft), (0.47f, Vector3.Zero)],
            FootLeft = [(0f, Vector3.Zero), (0.56f, Vector3.Zero), (0.66f, kLeft), (0.77f, kRight), (0.88f, kLeft), (0.97f, Vector3.Zero)],
            Bounce = [(0.05f, 0.05f), (0.27f, 0f), (0.55f, 0.05f), (0.77f, 0f)],

            Arms =
            [
                new WorldVrmArmTrack
                {
                    // Each arm has only two keys, one at each kick peak, and the other arm has the
                    // same two poses swapped.
                    Keys = [(0.27f, kickHandR), (0.77f, kickHandL)],
                    Shapes = [(0f, WorldVrmHandShape.Point)],
                },
                new WorldVrmArmTrack
                {
                    Keys = [(0.27f, kickHandL), (0.77f, kickHandR)],
                    Shapes = [(0f, WorldVrmHandShape.Point)],
                },
            ],

            Body =
            [
                BodyTrack(WorldVrmBone.UpperChest, (0.27f, E(2f, 0f, -3f)), (0.77f, E(2f, 0f, 3f))),
                BodyTrack(WorldVrmBone.Head, (0.27f, E(0f, 0f, -9f)), (0.77f, E(0f, 0f, 9f))),
            ],

            Expressions = [Expr(WorldVrmExpression.HappyMouth, (0f, 0.7f))],
        });

        // ---- ほっぺつん --------------------------------------------
        Vector3 pokeKey = V(0.06f, -0.20f, 0.36f);        // 頬へ来る側
        // pokeAway is the brief pull-back between two pokes. The hand leaves pokeKey at offset
        // 0.25 and comes back at 0.50.
        Vector3 pokeAway = pokeKey + V(0.02f, -0.01f, 0.03f);
        Vector3 pokeLow = V(0.24f, -0.70f, 0.2f);  // 腕を下げる
        // Poke builds one arm's poke cycle, moved by at seconds inside the 2 s loop. The clip
        // gives the two arms values 1.0 apart, so they poke in turns.
        WorldVrmArmTrack Poke(float at)
        {
            // T wraps a shifted time back into 0 to 2. With at = 1.0, T(1.00) is 2.0 % 2 = 0 and
            // T(1.70) is 0.70. All sums used here are non-negative, which matters because C# %
            // keeps the sign of a negative left operand.
            float T(float by) => (by + at) % 2f;
            // The cycle is: poke at 0, pull back at 0.25, poke again at 0.50, hold to 0.70, drop
            // to pokeLow by 1.00, and hold there to 1.70.
            var keys = new[]
            {
                (T(0f), pokeKey), (T(0.25f), pokeAway), (T(0.50f), pokeKey),
                (T(0.70f), pokeKey), (T(1.00f), pokeLow), (T(1.70f), pokeLow),
            };
            // The anchor value is 1 from offset 0 to 0.7, falls to 0 by 0.95 and stays 0 through
            // 1.8, so the anchor only holds during the poke.
            var anchor = new[]
            {
                (T(0f), 1f), (T(0.7f), 1f), (T(0.95f), 0f), (T(1.8f), 0f),
            };
            // Wrapping breaks time order. With at = 1.0 the keys come out as 1.0, 1.25, 1.5, 1.7,
            // 0.0, 0.7, and sorting gives 0.0 and 0.7 at pokeLow, then the poke from 1.0 on. The
            // anchor array becomes 0.8→0, 1.0→1, 1.7→1, 1.95→0. Sorting leaves both arrays
            // ascending, like every other key array here.
            Array.Sort(keys, (a, b) => a.Item1.CompareTo(b.Item1));
            Array.Sort(anchor, (a, b) => a.Item1.CompareTo(b.Item1));
            // Shapes are not moved by T. Instead, at < 0.5 picks one of two fixed lists. With at =
            // 0 the hand is TrophyPalm while poking (0 to 0.9) and Open after; with at = 1.0 it is
            // Open first and TrophyPalm from 0.85, matching its poke from 1.0.
            return new WorldVrmArmTrack
            {
                Keys = keys,
                Shapes = at < 0.5f
                    ? [(0f, WorldVrmHandShape.TrophyPalm), (0.90f, WorldVrmHandShape.Open), (1.85f, WorldVrmHandShape.TrophyPalm)]
                    : [(0f, WorldVrmHandShape.Open), (0.85f, WorldVrmHandShape.TrophyPalm), (1.90f, WorldVrmHandShape.Open)],
                Anchor = WorldVrmHandAnchor.CheekLow,
                AnchorKeys = anchor,
                AnchorTouch = WorldVrmHandTouch.Fingertip,
                AnchorOffset = new Vector3(0.035f, 0.015f, 0.010f),
                AnchorBase = pokeKey,
                Contact = WorldVrmHandTouch.Fingertip,
                FingerAim = new Vector3(-0.35f, +0.55f, -0.75f),
                PalmAim = new Vector3(-0.6f, 0.1f, -0.8f),
            };
        }

        // Poke(0.0) makes the second arm poke from 0 to 0.7, and Poke(1.0) makes the first arm
        // poke from 1.0 to 1.7. Every body track switches between its held values from 0.8 to 1.0,
        // at the handover between arms. BlinkLeft closes fully from 1.12 to 1.5, during the first
        // arm's poke.
        list.Add(new WorldVrmClip
        {
            Id = "cheek_poke", Number = 43, Label = "ほっぺつん",
            Duration = 2.0f, Loop = true, BeatsPerCycle = 4,
            Arms = [Poke(1.0f), Poke(0.0f)],
            Body =
            [
                BodyTrack(WorldVrmBone.Hips,
                    (0f, E(0f, 0f, -4f)), (0.8f, E(0f, 0f, -4f)), (1.0f, E(0f, 0f, 4f)), (1.8f, E(0f, 0f, 4f))),
                BodyTrack(WorldVrmBone.UpperChest,
                    (0f, E(0f, 0f, 2f)), (0.8f, E(0f, 0f, 2f)), (1.0f, E(0f, 0f, -2f)), (1.8f, E(0f, 0f, -2f))),
                BodyTrack(WorldVrmBone.Neck,
                    (0f, E(0f, 0f, 4f)), (0.8f, E(0f, 0f, 4f)), (1.0f, E(0f, 0f, -4f)), (1.8f, E(0f, 0f, -4f))),
                BodyTrack(WorldVrmBone.Head,
                    (0f, E(2f, 3f, 12f)), (0.8f, E(2f, 3f, 12f)), (1.0f, E(2f, -3f, -12f)), (1.8f, E(2f, -3f, -12f))),
            ],
            Bounce = Dips(4, 0.025f),
            Expressions =
            [
                Expr(WorldVrmExpression.HappyMouth, (0f, 0.7f)),
                Expr(WorldVrmExpression.BlinkLeft, (0f, 0f), (1.0f, 0f), (1.12f, 1f), (1.5f, 1f), (1.65f, 0f)),
            ],
        });

        // ---- ねこのポーズ ------------------------------------------
        Vector3 pawBase = V(0.14f, 0f, 0.38f);           // 胸の前
        Vector3 pawDown = pawBase + V(0f, -0.08f, 0.07f);
        // pawDown and pawUp are offsets from pawBase in opposite directions. The paws pat down on
        // the first three beats and rise together on the last one.
        Vector3 pawUp = pawBase + V(0.03f, 0.04f, 0f);
        // 手を反らせない: 掌は体幹に向けて、指先は頭へ伸ばす
        WorldVrmArmTrack Paw(bool right) => new()
        {
            Keys = right
                ? [(0.00f, pawDown), (0.30f, pawBase), (0.80f, pawBase), (1.00f, pawDown),
                   (1.30f, pawBase), (1.50f, pawUp), (1.80f, pawBase)]
                : [(0.00f, pawBase), (0.30f, pawBase), (0.50f, pawDown), (0.80f, pawBase),
                   (1.30f, pawBase), (1.50f, pawUp), (1.80f, pawBase)],
            Shapes = [(0f, WorldVrmHandShape.Point)],
            Anchor = WorldVrmHandAnchor.Cheek, AnchorOffset = new Vector3(0.11f, -0.11f, 0.15f), AnchorBase = pawBase,
            FingerAim = new Vector3(0, -0.35f, 1.0f), PalmAim = new Vector3(0, -1, -0.35f),
        };

        // The right paw (Paw(true)) dips at 0.0 and 1.0 and the left at 0.5, so the paws take
        // turns on the first three beats. Both reach pawUp at 1.5. Bounce peaks at 0.030 on each
        // pat and then at 0.05 at 1.4, Aa opens to 0.6 at 1.52, and the Head key at 1.5 has a
        // first value of the opposite sign. Together these mark the shared raise.
        list.Add(new WorldVrmClip
        {
            Id = "nyan", Number = 44, Label = "ねこのポーズ",
            Duration = 2.0f, Loop = true, BeatsPerCycle = 4,
            Arms = [Paw(false), Paw(true)],
            Body =
            [
                BodyTrack(WorldVrmBone.Hips,
                    (0f, E(0f, 0f, 3f)), (0.5f, E(0f, 0f, -3f)), (1.0f, E(0f, 0f, 3f)), (1.5f, E(0f, 0f, 0f))),
                BodyTrack(WorldVrmBone.UpperChest,
                    (0f, E(2f, 0f, 2f)), (0.5f, E(2f, 0f, -2f)), (1.0f, E(2f, 0f, 2f)), (1.5f, E(-2f, 0f, 0f))),
                BodyTrack(WorldVrmBone.Head,
                    (0f, E(3f, -3f, 8f)), (0.5f, E(3f, 3f, -8f)), (1.0f, E(3f, -3f, 8f)),
                    (1.5f, E(-5f, 0f, 0f)), (1.8f, E(0f, 0f, 0f))),
            ],
            Bounce = [(0f, 0.030f), (0.25f, 0f), (0.5f, 0.030f), (0.75f, 0f), (1.0f, 0.030f), (1.25f, 0f), (1.4f, 0.05f), (1.6f, 0f)],

            Expressions =
            [
                Expr(WorldVrmExpression.HappyMouth, (0f, 0.6f)),
                Expr(WorldVrmExpression.Aa, (0f, 0f), (1.4f, 0f), (1.52f, 0.6f), (1.8f, 0f)),
            ],
        });

        // ---- 大きなハート ------------------------------------------
        // 頭の位置と上向きは body frame で読む。
        Vector3 heartTop = V(0.015f, 0.52f, 0.020f);
        // heartTopPulse offsets heartTop. The hands move out on the off-beats at 0.5 and 1.5 and
        // come back on 1.0.
        Vector3 heartTopPulse = heartTop + V(0f, 0.02f, 0f);

        // Each call returns a new track. big_heart calls it once per arm, so both arms get the
        // same data but separate objects.
        WorldVrmArmTrack HeartTop() => new()
        {
            Keys = [(0f, heartTop), (0.5f, heartTopPulse), (1.0f, heartTop), (1.5f, heartTopPulse)],
            Shapes = [(0f, WorldVrmHandShape.Fist)],
            FromBodyCenter = true,
            Anchor = WorldVrmHandAnchor.HeadTop,
            AnchorTouch = WorldVrmHandTouch.Fingertip,
            AnchorOffset = new Vector3(0.015f, 0.030f, 0f),
            AnchorBase = heartTop,
            Contact = WorldVrmHandTouch.Fingertip,
            FingerAim = new Vector3(-0.8f, -0.6f, 0), PalmAim = new Vector3(0.45f, -0.9f, 0),
        };

        // Every body track here has only two keys, at 0 and 1.0, each with the opposite sign of
        // the other, so the upper body sways between two leans. FallbackEmote stores
        // EmoteKind.Heart cast to byte.
        list.Add(new WorldVrmClip
        {
            Id = "big_heart", Number = 45, Label = "大きなハート",
            Duration = 2.0f, Loop = true, BeatsPerCycle = 4, FallbackEmote = (byte)EmoteKind.Heart,
            Arms = [HeartTop(), HeartTop()],
            Body =
            [
                BodyTrack(WorldVrmBone.Hips, (0f, E(0f, 0f, -4f)), (1.0f, E(0f, 0f, 4f))),
                BodyTrack(WorldVrmBone.Spine, (0f, E(0f, 0f, 3f)), (1.0f, E(0f, 0f, -3f))),
                BodyTrack(WorldVrmBone.UpperChest, (0f, E(0f, 0f, 6f)), (1.0f, E(0f, 0f, -6f))),
                BodyTrack(WorldVrmBone.Head, (0f, E(-3f, 0f, 5f)), (1.0f, E(-3f, 0f, -5f))),
            ],
            Bounce = Dips(4, 0.025f),
            Expressions = [Expr(WorldVrmExpression.Happy, (0f, 0.8f))],
        });

        // ---- ハートを飛ばす ----------------------------------------
        Vector3 shotHeart = V(0.06f, -0.20f, 0.55f);     // 手は少し引いてからバーストする
        // shotPulse, used at 0.65 and 1.05, is the beat pulse. shotBack sits closer in than
        // shotHeart, so the hand draws back at 1.50 before pushing out to shotOut at 1.72.
        Vector3 shotPulse = shotHeart + V(0f, 0.02f, 0.06f);
        Vector3 shotBack = V(0.06f, -0.20f, 0.46f);
        Vector3 shotOut = V(0.07f, -0.06f, 0.86f);
        // shotRest adds BodyCenter to Rest because this track sets FromBodyCenter. idol_turn,
        // whose arms leave that flag unset, uses Rest as it is.
        Vector3 shotRest = Rest + V(BodyCenter, 0f, 0f);
        // shotKick is a right-foot lift. It is reached at 1.78, just after the throw, and held
        // until 2.5.
        Vector3 shotKick = new(0.02f, 0.26f, -0.30f);
        // The track runs from rest to shotHeart by 0.45, pulses twice, draws back, and throws at
        // 1.72. It holds shotOut until 2.60 and returns to rest at 3.40, which equals Duration.
        // AimKeys ramps from 0 to 1 while the hand rises, stays at 1 through the hold, and drops
        // to 0 by 3.20, before the hand reaches rest.
        WorldVrmArmTrack HeartShot()
        {
            return new()
            {
                Keys =
                [
                    (0.00f, shotRest), (0.45f, shotHeart), (0.65f, shotPulse), (0.85f, shotHeart), (1.05f, shotPulse),
                    (1.25f, shotHeart), (1.50f, shotBack), (1.72f, shotOut),
                    // 飛ばした位置に残す
                    (2.60f, shotOut), (3.40f, shotRest),
                ],
                Shapes = [(0f, WorldVrmHandShape.Open), (0.25f, WorldVrmHandShape.Shoot), (2.90f, WorldVrmHandShape.Open)],
                FromBodyCenter = true,
                Contact = WorldVrmHandTouch.Palm, FingerAim = new Vector3(-0.5f, 0.85f, 0.15f), PalmAim = new Vector3(0, 0, -1),
                AimKeys = [(0f, 0f), (0.45f, 1f), (2.60f, 1f), (3.20f, 0f)],
            };
        }

        // This clip sets neither Loop nor BeatsPerCycle, and every track ends by 3.4, which equals
        // Duration. Many tracks change around 1.75: UpperChest reaches 9 at 1.75, BlinkRight
        // closes by 1.75, Aa peaks at 1.78 and the right foot kicks at 1.78. All of them hold
        // until 2.4 to 2.6 and clear by 3.4.
        list.Add(new WorldVrmClip
        {
            Id = "heart_shot", Number = 46, Label = "ハートを飛ばす",
            Duration = 3.4f, FallbackEmote = (byte)EmoteKind.Heart,
            Arms = [HeartShot(), HeartShot()],
            Body =
            [
                BodyTrack(WorldVrmBone.UpperChest,
                    (0f, E(0f, 0f, 0f)), (1.25f, E(0f, 0f, 0f)), (1.5f, E(-3f, 0f, 0f)), (1.75f, E(9f, 0f, 0f)),
                    (2.6f, E(9f, 0f, 0f)), (3.4f, E(0f, 0f, 0f))),
                BodyTrack(WorldVrmBone.Head,
                    (0f, E(0f, 0f, 0f)), (0.65f, E(2f, 0f, 7f)), (1.05f, E(2f, 0f, -7f)), (1.5f, E(0f, 0f, 0f)),
                    (1.75f, E(-4f, 0f, 9f)), (2.6f, E(-4f, 0f, 9f)), (3.4f, E(0f, 0f, 0f))),
            ],
            FootRight = [(0.0f, Vector3.Zero), (1.5f, Vector3.Zero), (1.78f, shotKick), (2.5f, shotKick), (2.9f, Vector3.Zero), (3.4f, Vector3.Zero)],
            Bounce = [(0f, 0f), (0.45f, 0f), (0.65f, 0.03f), (0.85f, 0f), (1.05f, 0.03f), (1.25f, 0f), (1.5f, 0.06f), (1.75f, 0f), (3.4f, 0f)],
            Expressions =
            [
                Hold(WorldVrmExpression.HappyMouth, 0.80f, 0.4f, 2.7f, 3.4f),
                Expr(WorldVrmExpression.BlinkRight, (0f, 0f), (1.6f, 0f), (1.75f, 1f), (2.4f, 1f), (2.6f, 0f), (3.4f, 0f)),
                Expr(WorldVrmExpression.Aa, (0f, 0f), (1.65f, 0f), (1.78f, 0.5f), (2.1f, 0.2f), (2.6f, 0f), (3.4f, 0f)),
            ],
        });

        // ---- くるっとターン ----------------------------------------
        Vector3 turnOpen = V(0.52f, -0.58f, 0.10f);
        // turnOpen is the wide pose both arms hold from 0.35 to 1.30. That is most of the spin,
        // which Turn keys from 0 to -360 between 0.35 and 1.45.
        Vector3 turnShy = V(0.12f, 0.30f, 0.30f);                // 頬の前で手をそろえる
        Vector3 turnBack = V(0.16f, -0.64f, -0.04f);             // 片手だけ背中へ下ろす
        Vector3 legLift = new(-0.10f, 0.03f, 0.09f);             // 遠い方の足
        // Each phase starts after the one before it ends. The right foot takes small steps up to
        // 0.80 before the spin, and the left foot lifts once at 1.00 during it. After the spin,
        // from 1.30 to 1.70, the arms move to their end poses while AnchorKeys ramps from 0 to 1,
        // and Hips, UpperChest and Head take their pose values. The right foot reaches legLift at
        // 1.75. The pose holds until 3.10, and everything returns to rest or zero by 3.80.
        list.Add(new WorldVrmClip
        {
            Id = "idol_turn", Number = 47, Label = "くるっとターン",
            Duration = 3.8f,
            Turn = [(0f, 0f), (0.35f, 0f), (1.45f, -360f), (3.80f, -360f)],

            Arms =
            [
                new WorldVrmArmTrack
                {
                    // 片手だけ背中へ。
                    Keys = [(0f, Rest), (0.35f, turnOpen), (1.30f, turnOpen),
                            (1.70f, turnBack), (3.10f, turnBack), (3.80f, Rest)],
                    Shapes = [(0f, WorldVrmHandShape.Open), (0.2f, WorldVrmHandShape.Fist), (1.4f, WorldVrmHandShape.Open)],
                    // 掌の向きは背中でズラす: -X = フレームの後ろ。
                    Anchor = WorldVrmHandAnchor.Waist, AnchorBase = turnBack,
                    AnchorOffset = new Vector3(0.03f, 0f, 0f), AnchorTouch = WorldVrmHandTouch.Palm,
                    AnchorKeys = [(0f, 0f), (1.3f, 0f), (1.7f, 1f), (3.1f, 1f), (3.80f, 0f)],
                    Contact = WorldVrmHandTouch.Palm,
                    FingerAim = new Vector3(-0.10f, -0.55f, 0.85f), PalmAim = new Vector3(-1f, 0, 0),
                },
                new WorldVrmArmTrack
                {
                    // 畳む: 頬へ残る (cheek)
                    Keys = [(0f, Rest), (0.35f, turnOpen), (1.30f, turnOpen),
                            (1.70f, turnShy), (3.10f, turnShy), (3.80f, Rest)],
                    Shapes = [(0f, WorldVrmHandShape.Open), (0.2f, WorldVrmHandShape.Fist), (1.4f, WorldVrmHandShape.Air), (3.3f, WorldVrmHandShape.Open)],
                    PalmToCamera = true,
                    Anchor = WorldVrmHandAnchor.Cheek,
                    AnchorKeys = [(0f, 0f), (1.3f, 0f), (1.7f, 1f), (3.1f, 1f), (3.80f, 0f)],
                    AnchorOffset = new Vector3(0.14f, 0.02f, 0.06f), AnchorBase = turnShy,
                    Contact = WorldVrmHandTouch.Palm, FingerAim = new Vector3(0.05f, 1f, 0.05f), PalmAim = new Vector3(0, 0, 1),
                },
            ],

            Body =
            [
                BodyTrack(WorldVrmBone.Hips,
                    (0f, E(0f, 0f, 0f)), (1.3f, E(0f, 0f, 0f)), (1.7f, E(0f, -10f, 5f)), (3.1f, E(0f, -10f, 5f)), (3.80f, E(0f, 0f, 0f))),
                BodyTrack(WorldVrmBone.UpperChest,
                    (0f, E(0f, 0f, 0f)), (1.3f, E(0f, 0f, 0f)), (1.7f, E(-3f, 6f, -3f)), (3.1f, E(-3f, 6f, -3f)), (3.80f, E(0f, 0f, 0f))),
                BodyTrack(WorldVrmBone.Head,
                    (0f, E(0f, 0f, 0f)), (1.3f, E(0f, 0f, 0f)), (1.7f, E(0f, 4f, 10f)), (3.1f, E(0f, 4f, 10f)), (3.80f, E(0f, 0f, 0f))),
            ],
            FootRight =
            [
                (0.00f, Vector3.Zero), (0.12f, new(0f, 0.05f, -0.05f)), (0.30f, new(0f, 0f, -0.10f)),
                (0.60f, new(0f, 0.05f, -0.04f)), (0.80f, Vector3.Zero),
                (1.35f, Vector3.Zero), (1.55f, new(-0.05f, 0.06f, 0.04f)), (1.75f, legLift),
                (3.10f, legLift), (3.40f, new(-0.04f, 0.05f, 0.04f)), (3.65f, Vector3.Zero), (3.80f, Vector3.Zero),
            ],
            FootLeft = [(0f, Vector3.Zero), (0.85f, Vector3.Zero), (1.00f, new(0f, 0.05f, 0f)), (1.20f, Vector3.Zero), (3.80f, Vector3.Zero)],
            Bounce = [(0f, 0f), (0.30f, 0.05f), (0.60f, 0.010f), (1.45f, 0.010f), (1.60f, 0.05f), (1.80f, 0.02f), (3.10f, 0.02f), (3.80f, 0f)],
            Expressions =
            [
                Hold(WorldVrmExpression.HappyMouth, 0.80f, 1.50f, 3.20f, 3.80f),
                Expr(WorldVrmExpression.BlinkLeft, (0f, 0f), (1.7f, 0f), (1.85f, 1f), (2.6f, 1f), (2.8f, 0f), (3.8f, 0f)),
            ],
        });
    }
}
