/*
 * Appends six more avatar animation clips, numbered 33 to 38, to a shared list as keyframed data,
 * then hands the same list to AddProps. Each clip pairs arm, body-bone, turn, foot, bounce and
 * expression tracks made of (time, value) keys in seconds up to its Duration. Local functions
 * build repeated arm tracks and capture locals of AddMore, so some of those locals must be set
 * before the functions are called. The double_biceps and squat clips loop; the others play once
 * and return every track to its rest value at Duration.
 */
using System.Collections.Generic;
using System.Numerics;

namespace PribeZa;

internal static partial class WorldVrmClips
{
    /// <summary>
    /// Adds the clips in a fixed order: yoshi, double_biceps, squat, dogeza, ehhen, gakkari,
    /// followed by whatever AddProps adds. Clip times are absolute seconds, and keys within each
    /// track are listed in ascending time order.
    /// </summary>
    private static void AddMore(List<WorldVrmClip> list)
    {
        // Left unassigned here because the Dogeza local function captures lap, reach and
        // floorHands. C# requires them to be definitely assigned before Dogeza() is called, which
        // happens at the dogeza clip after the assignments further down.
        Vector3 lap;
        Vector3 reach;
        Vector3 floorHands;
        // Target hand position for OnHip; it serves both as the arm key and as AnchorBase, so the
        // anchor starts from the same point the arm moves to.
        var hipKey = V(0.16f, -0.64f, -0.04f);
        // Copied into a local so the local functions below capture one value instead of reading
        // Rest on each call.
        var rest = Rest;
        // pointJab differs from pointOut by only a few hundredths, so moving between them at 0.85
        // to 1.25 gives a short forward jab of the pointing hand.
        var pointOut = V(0.52f, -0.06f, 0.7f);
        var pointJab = V(0.54f, -0.04f, 0.71f);
        var otherHand = V(0.34f, -0.5f, 0.3f);
        // The pointing clip turns the body -65 by 0.55 and holds until 2.6, then returns to 0 by
        // 3.15. The head dips to pitch 8 at 1.0, at the same moment as the jab. The Oh, Ih and Aa
        // mouth shapes then peak one after another at 0.88, 1.02 and 1.25, and Aa holds until 2.6.
        list.Add(new WorldVrmClip
        {
            Id = "yoshi", Number = 33, Label = "指差し確認 (ヨシ!)", Duration = 3.2f, FallbackEmote = 7,
            Arms = new[]
            {
                new WorldVrmArmTrack
                {
                    // The first arm moves to otherHand and holds it from 0.45 to 2.6, while the
                    // second arm does the pointing. In both tracks AimKeys raises the aim weight
                    // from 0 to 1 over the same 0.45 s window, so FingerAim and PalmAim take full
                    // effect only during the hold.
                    Keys = new[]
                    {
                        (0f, rest), (0.45f, otherHand), (2.6f, otherHand), (3.2f, rest),
                    },
                    Shapes = new[]
                    {
                        (0f, WorldVrmHandShape.Open), (0.25f, WorldVrmHandShape.Relaxed), (2.75f, WorldVrmHandShape.Open),
                    },
                    FingerAim = new Vector3(0.2f, -0.45f, 0.85f),
                    PalmAim = new Vector3(0, -1, 0.1f),
                    AimKeys = new[]
                    {
                        (0f, 0f), (0.45f, 1f), (2.6f, 1f), (3.1f, 0f),
                    },
                },
                new WorldVrmArmTrack
                {
                    Keys = new[]
                    {
                        (0f, rest), (0.25f, V(0.4f, -0.45f, 0.4f)), (0.55f, pointOut), (0.85f, pointOut), (1f, pointJab), (1.25f, pointOut),
                        (2.6f, pointOut), (3.2f, rest),
                    },
                    Shapes = new[]
                    {
                        (0f, WorldVrmHandShape.Open), (0.3f, WorldVrmHandShape.Point), (2.75f, WorldVrmHandShape.Open),
                    },
                    FingerAim = new Vector3(0.6f, -0.05f, 0.8f),
                    PalmAim = new Vector3(-0.35f, -1, 0f),
                    AimKeys = new[]
                    {
                        (0f, 0f), (0.45f, 1f), (2.6f, 1f), (3.1f, 0f),
                    },
                },
            },
            Turn = new[] { (0f, 0f), (0.1f, 0f), (0.55f, -65f), (2.6f, -65f), (3.15f, 0f), (3.2f, 0f) },
            Body = new[]
            {
                BodyTrack(WorldVrmBone.UpperChest, (0f, E(0, 0, 0)), (0.55f, E(-2, 10, 2)), (2.6f, E(-2, 10, 2)),
                    (3.2f, E(0, 0, 0))),
                BodyTrack(WorldVrmBone.Neck, (0f, E(0, 0, 0)), (0.55f, E(0, 20, 0)), (2.6f, E(0, 20, 0)),
                    (3.2f, E(0, 0, 0))),
                BodyTrack(WorldVrmBone.Head, (0f, E(0, 0, 0)), (0.55f, E(-2, 32, 6)), (0.85f, E(-2, 32, 6)),
                    (1f, E(8, 32, 6)), (1.3f, E(-3, 32, 7)), (2.6f, E(-3, 32, 7)), (3.2f, E(0, 0, 0))),
            },
            FootRight = new[]
            {
                (0f, Vector3.Zero), (0.2f, Vector3.Zero), (0.4f, new Vector3(0.01f, 0.07f, 0.08f)),
                (0.6f, new Vector3(0.01f, 0.12f, 0.18f)), (2.6f, new Vector3(0.01f, 0.12f, 0.18f)), (2.85f, new Vector3(0.01f, 0.06f, 0.08f)),
                (3.1f, Vector3.Zero), (3.2f, Vector3.Zero),
            },
            Bounce = new[] { (0f, 0f), (0.5f, 0.05f), (0.9f, 0.05f), (1f, 0.07f), (1.3f, 0.05f), (2.6f, 0.05f), (3.2f, 0f) },
            Expressions = new[]
            {
                Hold(WorldVrmExpression.HappyMouth, 0.5f, 0.4f, 2.6f, 3.2f),
                Expr(
                    WorldVrmExpression.Oh,
                    (0f, 0f),
                    (0.8f, 0f),
                    (0.88f, 0.8f),
                    (1f, 0f),
                    (3.2f, 0f)),
                Expr(
                    WorldVrmExpression.Ih,
                    (0f, 0f),
                    (0.92f, 0f),
                    (1.02f, 0.7f),
                    (1.18f, 0f),
                    (3.2f, 0f)),
                Expr(
                    WorldVrmExpression.Aa,
                    (0f, 0f),
                    (1.05f, 0f),
                    (1.25f, 0.6f),
                    (2.6f, 0.6f),
                    (3f, 0f),
                    (3.2f, 0f)),
            },
        });
        // Arm targets for the four bodybuilder poses: biceps and flexed for the raised-arm poses,
        // lat and latWide for the lowered, widened pose.
        var biceps = V(0.52f, 0.28f, 0.02f);
        var flexed = V(0.48f, 0.32f, 0);
        var bicepsRise = V(0.55f, -0.1f, 0.18f);
        var lat = V(0.04f, -0.58f, 0.14f);
        var latWide = V(0.06f, -0.58f, 0.12f);

        // sideFront/sideBack pairs are chosen by Bodybuilder's flag, so the two arms take
        // different positions during the side pose; each Squeeze variant shifts by 0.02 per
        // component for the tensed moment at 7.25.
        var sideFront = V(-0.06f, -0.46f, 0.44f);
        var sideFrontSqueeze = V(-0.08f, -0.44f, 0.46f);

        var sideBack = V(-0.3f, -0.48f, 0.42f);
        var sideBackSqueeze = V(-0.32f, -0.46f, 0.44f);

        // Builds a hands-on-hips arm track. The hand reaches hipKey at from, stays until to and
        // returns to rest at total. AnchorKeys uses exactly these times for its 0→1→0 weight, so
        // the waist anchor blends in as the hand arrives and releases as it leaves. For ehhen,
        // with (0.45, 2.4, 3), the palm is fully anchored from 0.45 s to 2.4 s.
        WorldVrmArmTrack OnHip(float from, float to, float total) => new()
        {
            Keys = new[] { (0f, rest), (from, hipKey), (to, hipKey), (total, rest) },
            Anchor = WorldVrmHandAnchor.Waist,
            AnchorBase = hipKey,
            AnchorOffset = new Vector3(0.03f, 0, 0),
            AnchorTouch = WorldVrmHandTouch.Palm,
            AnchorKeys = new[] { (0f, 0f), (from, 1f), (to, 1f), (total, 0f) },
            Contact = WorldVrmHandTouch.Palm,
            FingerAim = new Vector3(-0.1f, -0.55f, 0.85f),
            PalmAim = new Vector3(-1, 0, 0),
        };
        // One arm for the 12.6 s bodybuilder loop. It starts at rest and returns to rest at 12.3,
        // and the loop holds rest until 12.6. The fist forms at 0.2 and opens at 12. AimKeys is
        // nonzero only from 0 to 3 and from 8.6 to 11.7, so the upward FingerAim applies only to
        // the two biceps poses. The flag only changes the side-pose keys from 6.2 to 8.2.
        WorldVrmArmTrack Bodybuilder(bool left) => new()
        {
            Keys = new[]
            {
                (0f, rest), (0.25f, bicepsRise), (0.6f, biceps), (1.5f, biceps), (1.75f, flexed), (2.6f, flexed),
                (2.95f, V(0.3f, -0.4f, 0.22f)), (3.3f, lat), (4.1f, lat), (4.35f, latWide), (5.2f, latWide),
                (5.7f, V(0.1f, -0.62f, 0.3f)), (6.2f, left ? sideFront : sideBack),
                (7f, left ? sideFront : sideBack), (7.25f, left ? sideFrontSqueeze : sideBackSqueeze),
                (8.2f, left ? sideFrontSqueeze : sideBackSqueeze), (8.65f, bicepsRise), (9.2f, biceps),
                (10f, biceps), (10.25f, flexed), (11.2f, flexed), (11.9f, V(0.3f, -0.7f, 0.18f)), (12.3f, rest),
                (12.6f, rest),
            },
            Shapes = new[]
            {
                (0f, WorldVrmHandShape.Open),
                (0.2f, WorldVrmHandShape.Fist),
                (12f, WorldVrmHandShape.Open),
            },
            FingerAim = new Vector3(-0.1f, 1f, -0.1f),
            PalmAim = new Vector3(-1, 0, -0.35f),
            AimKeys = new[]
            {
                (0f, 0f), (0.5f, 1f), (2.6f, 1f), (3f, 0f),
                (8.6f, 0f), (9.1f, 1f), (11.2f, 1f), (11.7f, 0f), (12.6f, 0f),
            },
        };
        // Takes no parameters, so both arms get identical keys. The hands go to lap at 1.5, reach
        // at 2.4, rest on floorHands from 2.9 to 4.4, then retrace. AimKeys and FloorKeys share
        // the same 2.4/2.9/4.4/4.9 times, so aim and floor weight reach 1 exactly while the hands
        // are on the floor.
        WorldVrmArmTrack Dogeza() => new()
        {
            Keys = new[]
            {
                (0f, rest), (0.9f, V(0.1f, -0.8f, 0.36f)), (1.5f, lap), (1.9f, lap),
                (2.4f, reach),
                (2.9f, floorHands), (4.4f, floorHands), (4.9f, reach),
                (5.3f, lap), (5.6f, V(0.1f, -0.8f, 0.36f)), (6.4f, rest),
            },
            Shapes = new[]
            {
                (0f, WorldVrmHandShape.Open), (2.5f, WorldVrmHandShape.Relaxed), (4.8f, WorldVrmHandShape.Open),
            },
            FingerAim = new Vector3(-0.45f, 1, 0),
            PalmAim = new Vector3(0, 0, 1),
            AimKeys = new[]
            {
                (0f, 0f), (2.4f, 0f), (2.9f, 1f), (4.4f, 1f), (4.9f, 0f), (6.4f, 0f),
            },
            FloorKeys = new[]
            {
                (0f, 0f), (2.4f, 0f), (2.9f, 1f), (4.4f, 1f), (4.9f, 0f), (6.4f, 0f),
            },
        };
        // The four poses run front biceps 0.6–2.6, lats 3.3–5.2, side 6.2–8.2 with Turn at -90,
        // and biceps again 9.2–11.2 with Turn at -180. Turn ends at -360 at 12.2, one full turn,
        // so the avatar faces its start direction when the loop restarts. The Ee pulses peak at
        // 1.75, 4.35 and 7.25, the moments of the flexed, latWide and squeeze keys.
        list.Add(new WorldVrmClip
        {
            Id = "double_biceps", Number = 34, Label = "ボディビル (4 ポーズ)", Duration = 12.6f, Loop = true,
            FallbackEmote = 10,
            Arms = new[] { Bodybuilder(true), Bodybuilder(false) },
            Turn = new[]
            {
                (0f, 0f), (5.2f, 0f), (6.2f, -90f), (8.2f, -90f), (9.2f, -180f), (11.2f, -180f), (12.2f, -360f),
                (12.6f, -360f),
            },
            Body = new[]
            {
                BodyTrack(WorldVrmBone.Spine, (0f, E(0, 0, 0)), (0.5f, E(-2, 0, 0)), (12f, E(-2, 0, 0)),
                    (12.6f, E(0, 0, 0))),
                BodyTrack(WorldVrmBone.UpperChest, (0f, E(0, 0, 0)), (0.5f, E(-6, 0, 0)), (1.75f, E(-8, 0, 0)),
                    (2.6f, E(-8, 0, 0)), (3.3f, E(-8, 0, 0)), (4.35f, E(-10, 0, 0)), (5.2f, E(-10, 0, 0)),
                    (6.2f, E(-6, 14, 0)), (7.25f, E(-8, 16, 0)), (8.2f, E(-8, 16, 0)), (9.2f, E(-4, 0, 0)),
                    (10.25f, E(-6, 0, 0)), (11.2f, E(-6, 0, 0)), (12f, E(0, 0, 0)), (12.6f, E(0, 0, 0))),
                BodyTrack(WorldVrmBone.Neck, (0f, E(0, 0, 0)), (5.2f, E(0, 0, 0)), (6.2f, E(0, 18, 0)),
                    (8.2f, E(0, 18, 0)), (9f, E(0, 0, 0)), (12.6f, E(0, 0, 0))),
                BodyTrack(WorldVrmBone.Head, (0f, E(0, 0, 0)), (0.5f, E(-3, 0, 0)), (5.2f, E(-3, 0, 0)),
                    (6.2f, E(-3, 26, 4)), (8.2f, E(-3, 26, 4)), (9f, E(0, 0, 0)), (12.6f, E(0, 0, 0))),
            },
            FootLeft = new[]
            {
                (0f, Vector3.Zero), (0.3f, Vector3.Zero), (0.6f, new Vector3(0.04f, 0, 0.02f)), (2.6f, new Vector3(0.04f, 0, 0.02f)),
                (3.1f, Vector3.Zero), (5.3f, Vector3.Zero), (6f, new Vector3(0, 0.035f, 0.08f)),
                (8.2f, new Vector3(0, 0.035f, 0.08f)), (8.8f, Vector3.Zero), (12.6f, Vector3.Zero),
            },
            FootRight = new[]
            {
                (0f, Vector3.Zero), (8.4f, Vector3.Zero), (9.2f, new Vector3(0, 0.03f, -0.1f)), (11.2f, new Vector3(0, 0.03f, -0.1f)),
                (11.8f, Vector3.Zero), (12.6f, Vector3.Zero),
            },
            Bounce =
            [
                (0f, 0f), (0.15f, 0.04f), (0.5f, 0.01f), ..RibbonChaseSteps(0.7f, 2.5f, 0.01f), ..RibbonChaseSteps(3.4f, 5f, 0.01f),
                (5.2f, 0.01f), ..RibbonChaseSteps(6.4f, 8f, 0.05f), (8.2f, 0.05f), ..RibbonChaseSteps(9.4f, 11f, 0.02f), (11.2f, 0.02f),
                (12.2f, 0f), (12.6f, 0f),
            ],
            Expressions = new[]
            {
                Expr(WorldVrmExpression.HappyMouth, (0f, 0.5f)),
                Expr(
                    WorldVrmExpression.Ee, (0f, 0f), (1.6f, 0f), (1.75f, 0.4f), (2.1f, 0f), (4.2f, 0f), (4.35f, 0.4f),
                    (4.7f, 0f), (7.1f, 0f), (7.25f, 0.4f), (7.6f, 0f), (12.6f, 0f)),
            },
        });
        // Only keys at 0 and 1 are given, although Duration is 2. At 1 the hips pitch 30, the
        // spine 12 and the head -34, and Bounce reaches 0.5. Both arms use the same keys.
        list.Add(new WorldVrmClip
        {
            Id = "squat", Number = 35, Label = "スクワット", Duration = 2f, Loop = true, BeatsPerCycle = 4f,
            Bounce = new[] { (0f, 0f), (1f, 0.5f) },
            Body = new[]
            {
                BodyTrack(WorldVrmBone.Hips, (0f, E(0, 0, 0)), (1f, E(30, 0, 0))),
                BodyTrack(WorldVrmBone.Spine, (0f, E(0, 0, 0)), (1f, E(12, 0, 0))),
                BodyTrack(WorldVrmBone.UpperChest, (0f, E(0, 0, 0)), (1f, E(2, 0, 0))),
                BodyTrack(WorldVrmBone.Head, (0f, E(0, 0, 0)), (1f, E(-34, 0, 0))),
            },
            Arms = new[]
            {
                new WorldVrmArmTrack
                {
                    // The hands swing from low in front (y -0.86) to raised forward (y 0.56) as
                    // the hips tip.
                    Keys = new[] { (0f, V(0.24f, -0.86f, 0.3f)), (1f, V(0.06f, 0.56f, 0.72f)) },
                    Shapes = new[] { (0f, WorldVrmHandShape.Open) },
                },
                new WorldVrmArmTrack
                {
                    Keys = new[] { (0f, V(0.24f, -0.86f, 0.3f)), (1f, V(0.06f, 0.56f, 0.72f)) },
                    Shapes = new[] { (0f, WorldVrmHandShape.Open) },
                },
            },
            Expressions = new[] { Expr(WorldVrmExpression.Ou, (0f, 0f), (1f, 0.25f)) },
        });
        // Assigned here, after the other clips and before the first Dogeza() call below, which is
        // the earliest point the captured values can be used.
        lap = V(0.02f, -0.62f, 0.4f);
        floorHands = V(-0.1f, 0.62f, 0.4f);
        reach = V(-0.02f, 0.1f, 0.66f);
        // Kneel rises over 0.2–1.4 s and holds until 5. The hips then bow to 56 from 2.9 to 4.4,
        // matching the floorHands hold in Dogeza. The Blink weight uses the same 2.4–4.9 window,
        // so it reaches 1 during the bow.
        list.Add(new WorldVrmClip
        {
            Id = "dogeza", Number = 36, Label = "土下座", Duration = 6.4f,
            Kneel = new[] { (0f, 0f), (0.2f, 0f), (1.4f, 1f), (5f, 1f), (6.4f, 0f) },
            Arms = new[] { Dogeza(), Dogeza() },
            Body = new[]
            {
                BodyTrack(
                    WorldVrmBone.Hips, (0f, E(0, 0, 0)), (0.8f, E(14, 0, 0)), (1.5f, E(0, 0, 0)), (1.9f, E(0, 0, 0)),
                    (2.9f, E(56, 0, 0)), (4.4f, E(56, 0, 0)), (5.2f, E(0, 0, 0)), (5.7f, E(12, 0, 0)), (6.4f, E(0, 0, 0))),
                BodyTrack(
                    WorldVrmBone.Spine, (0f, E(0, 0, 0)), (0.8f, E(6, 0, 0)), (1.5f, E(0, 0, 0)), (1.9f, E(0, 0, 0)),
                    (2.9f, E(26, 0, 0)), (4.4f, E(26, 0, 0)), (5.2f, E(0, 0, 0)), (6.4f, E(0, 0, 0))),
                BodyTrack(WorldVrmBone.Chest, (0f, E(0, 0, 0)), (1.9f, E(0, 0, 0)), (2.9f, E(16, 0, 0)),
                    (4.4f, E(16, 0, 0)), (5.2f, E(0, 0, 0)), (6.4f, E(0, 0, 0))),
                BodyTrack(WorldVrmBone.UpperChest, (0f, E(0, 0, 0)), (1.9f, E(0, 0, 0)), (2.9f, E(8, 0, 0)),
                    (4.4f, E(8, 0, 0)), (5.2f, E(0, 0, 0)), (6.4f, E(0, 0, 0))),
                BodyTrack(WorldVrmBone.Neck, (0f, E(0, 0, 0)), (1.5f, E(4, 0, 0)), (1.9f, E(4, 0, 0)), (2.9f, E(12, 0, 0)),
                    (4.4f, E(12, 0, 0)), (5.2f, E(0, 0, 0)), (6.4f, E(0, 0, 0))),
                BodyTrack(WorldVrmBone.Head, (0f, E(0, 0, 0)), (1.5f, E(8, 0, 0)), (1.9f, E(8, 0, 0)), (2.9f, E(22, 0, 0)),
                    (4.4f, E(22, 0, 0)), (5.2f, E(0, 0, 0)), (6.4f, E(0, 0, 0))),
            },
            Expressions = new[] { Hold(WorldVrmExpression.Sad, 0.6f, 0.8f, 5.2f, 6.4f), Expr(WorldVrmExpression.Blink, (0f, 0f), (2.4f, 0f), (2.9f, 1f), (4.4f, 1f), (4.8f, 0f), (6.4f, 0f)) },
        });
        // Both arms call OnHip with the same times, and every body track holds from about 0.5 to
        // 2.4. Spine, chest and neck lean back with negative pitch, and the head adds a small roll
        // of 4 to 5.
        list.Add(new WorldVrmClip
        {
            Id = "ehhen", Number = 37, Label = "えっへん", Duration = 3f,
            Arms = new[] { OnHip(0.45f, 2.4f, 3f), OnHip(0.45f, 2.4f, 3f) },
            Body = new[]
            {
                BodyTrack(
                    WorldVrmBone.Spine, (0f, E(0, 0, 0)), (0.5f, E(-4, 0, 0)), (2.4f, E(-4, 0, 0)), (3f, E(0, 0, 0))),
                BodyTrack(
                    WorldVrmBone.UpperChest, (0f, E(0, 0, 0)), (0.5f, E(-8, 0, 0)), (2.4f, E(-8, 0, 0)), (3f, E(0, 0, 0))),
                BodyTrack(
                    WorldVrmBone.Neck, (0f, E(0, 0, 0)), (0.55f, E(-5, 0, 0)), (2.4f, E(-5, 0, 0)), (3f, E(0, 0, 0))),
                BodyTrack(
                    WorldVrmBone.Head, (0f, E(0, 0, 0)), (0.6f, E(-10, 0, 4)), (1.2f, E(-7, 0, 4)), (1.5f, E(-12, 0, 5)),
                    (2.4f, E(-11, 0, 5)), (3f, E(0, 0, 0))),
            },
            Expressions = new[]
            {
                Hold(WorldVrmExpression.Relaxed, 0.85f, 0.45f, 2.4f, 3f), Hold(WorldVrmExpression.HappyMouth, 0.45f, 0.45f, 2.4f, 3f),
            },
        });
        // Shared by both arms, which sink to droop by 0.45 and hold until 2.8.
        var droop = V(0.17f, -0.92f, 0.2f);
        // LeftShoulder and RightShoulder roll in opposite directions (-7 and 7 on z) while spine,
        // chest, neck and head pitch forward. The head also swings yaw 7 at 1.8 and -7 at 2.3
        // before settling at 2.8, and every track returns to zero at 3.4.
        list.Add(new WorldVrmClip
        {
            Id = "gakkari", Number = 38, Label = "がっかり", Duration = 3.4f,
            Arms = new[]
            {
                new WorldVrmArmTrack
                {
                    // No Shapes or aim keys are given for these arms; only the position keys are
                    // set.
                    Keys = new[] { (0f, rest), (0.45f, droop), (2.8f, droop), (3.4f, rest) },
                },
                new WorldVrmArmTrack
                {
                    Keys = new[] { (0f, rest), (0.45f, droop), (2.8f, droop), (3.4f, rest) },
                },
            },
            Body = new[]
            {
                BodyTrack(
                    WorldVrmBone.LeftShoulder, (0f, E(0, 0, 0)), (0.4f, E(0, 0, -7)), (2.8f, E(0, 0, -7)),
                    (3.4f, E(0, 0, 0))),
                BodyTrack(
                    WorldVrmBone.RightShoulder, (0f, E(0, 0, 0)), (0.4f, E(0, 0, 7)), (2.8f, E(0, 0, 7)),
                    (3.4f, E(0, 0, 0))),
                BodyTrack(
                    WorldVrmBone.Spine, (0f, E(0, 0, 0)), (0.4f, E(7, 0, 0)), (2.8f, E(7, 0, 0)), (3.4f, E(0, 0, 0))),
                BodyTrack(
                    WorldVrmBone.UpperChest, (0f, E(0, 0, 0)), (0.4f, E(10, 0, 0)), (2.8f, E(10, 0, 0)),
                    (3.4f, E(0, 0, 0))),
                BodyTrack(
                    WorldVrmBone.Neck, (0f, E(0, 0, 0)), (0.5f, E(10, 0, 0)), (2.8f, E(10, 0, 0)), (3.4f, E(0, 0, 0))),
                BodyTrack(
                    WorldVrmBone.Head, (0f, E(0, 0, 0)), (0.5f, E(16, 0, 0)), (1.3f, E(18, 0, 0)), (1.8f, E(17, 7, -2)),
                    (2.3f, E(17, -7, 2)), (2.8f, E(16, 0, 0)), (3.4f, E(0, 0, 0))),
            },
            Bounce = new[] { (0f, 0f), (0.4f, 0.035f), (2.8f, 0.035f), (3.4f, 0f) },
            Expressions = new[]
            {
                Hold(WorldVrmExpression.Sad, 0.85f, 0.4f, 2.8f, 3.4f),
                Expr(
                    WorldVrmExpression.Oh,
                    (0f, 0f),
                    (0.6f, 0f),
                    (0.85f, 0.35f),
                    (1.3f, 0f),
                    (3.4f, 0f)),
            },
        });
        // Called last, so any clips it adds come after number 38 in the list.
        AddProps(list);
    }
}
