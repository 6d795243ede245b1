/*
 * Builds fixed tables of arm and body animation clips for talking and for holding a microphone,
 * once, in the static constructor. Every clip animates only the arm whose index equals its side,
 * and the other slot in its arm array is left null. Posture clips hold a single pose. Each Beat
 * clip starts from the same hand position and chest pitch as its Posture clip and returns to them
 * at BeatSeconds, so a beat can play over the posture without a jump at either end.
 */
namespace PribeZa;

using System.Numerics;

internal static class WorldVrmTalkClips
{
    // 身ぶり一拍(秒)。本体側の BeatEaseAt と対。
    public const float BeatSeconds = 0.45f;

    // 話す構え [3,2] (level, side)
    public static readonly WorldVrmClip[,] Posture;
    // 身ぶり [3,2] (level, side)
    public static readonly WorldVrmClip[,] Beat;
    // マイクを持つ [2] (side)
    public static readonly WorldVrmClip[] MicHold;

    /// <summary>
    /// Builds a hand position from components named outward, up and forward; E below packs pitch,
    /// yaw and roll in that order.
    /// </summary>
    private static Vector3 V(float outward, float up, float forward)
        => new(outward, up, forward);
    private static Vector3 E(float pitch, float yaw, float roll)
        => new(pitch, yaw, roll);

    /// <summary>
    /// Runs before the first use of the tables and fills every cell: two microphone clips and a 3×2
    /// grid each for Posture and Beat.
    /// </summary>
    static WorldVrmTalkClips()
    {
        Posture = new WorldVrmClip[3, 2];
        Beat = new WorldVrmClip[3, 2];
        MicHold = new WorldVrmClip[2];

        // === マイクを持つ ===
        for (var side = 0; side < 2; side++)
        {
            // The microphone position is the same for both sides; side only chooses which arm slot
            // gets the track and the Id suffix.
            Vector3 mic = V(0.04f, -0.10f, 0.42f);
            var arms = new WorldVrmArmTrack[2];
            arms[side] = new WorldVrmArmTrack
            {
                Keys = new[] { (0f, mic) },
                Shapes = new[] { (0f, WorldVrmHandShape.Grip) },
                PalmToBody = true, Anchor = WorldVrmHandAnchor.Mouth,
                AnchorOffset = V(0.02f, -0.16f, 0.10f), AnchorBase = mic,
                Contact = WorldVrmHandTouch.Palm,
                FingerAim = new Vector3(-0.50f, +0.25f, 0.85f),
                PalmAim = new Vector3(-0.75f, 0f, -0.65f),
            };
            MicHold[side] = new WorldVrmClip
            {
                Id = $"sing_mic_{side}",
                Number = 0, Label = "マイクを持つ", Duration = 1f,
                Arms = arms,
                Body = new[]
                {
                    new WorldVrmBodyTrack { Bone = WorldVrmBone.UpperChest, Keys = new[] { (0f, E(-2f, 0, 0)) } },
                    new WorldVrmBodyTrack { Bone = WorldVrmBone.Head, Keys = new[] { (0f, E(-3f, 0, 0)) } },
                },
            };
        }

        // === 話す構え・身ぶり ===
        const float BeatSpan = BeatSeconds;  // 本体の BeatEaseAt と対
        // Per-level arm scale k; level 0 gives small gestures and level 2 large ones.
        float[] arm = { 0.6f, 1.0f, 1.5f };
        for (var level = 0; level < 3; level++)
        for (var side = 0; side < 2; side++)
        {
            float k = arm[level];
            // Worked values: k=0.6 gives (0.224, -0.536, 0.53), k=1.0 gives (0.24, -0.52, 0.55),
            // and k=1.5 gives (0.26, -0.50, 0.575), so louder levels hold the hand further out,
            // higher and more forward.
            Vector3 h = V(0.20f + 0.04f * k, -0.56f + 0.04f * k, 0.50f + 0.05f * k);

            var arms = new WorldVrmArmTrack[2];
            arms[side] = new WorldVrmArmTrack
            {
                Keys = new[] { (0f, h) },
                Shapes = new[] { (0f, WorldVrmHandShape.Relaxed) },
            };
            Posture[level, side] = new WorldVrmClip
            {
                Id = $"talk_posture_{level}_{side}",
                Number = 0, Label = "話す構え", Duration = 1f,
                Arms = arms,
                Body = new[]
                {
                    new WorldVrmBodyTrack { Bone = WorldVrmBone.UpperChest, Keys = new[] { (0f, E(1f, 0, 0)) } },
                },
            };

            var beatArms = new WorldVrmArmTrack[2];
            // Offsets are scaled by k: the hand lifts slightly at 0.04, strikes down at 0.08,
            // settles at 0.2 and is back at h at BeatSpan (0.45). The hand shape opens to Palm
            // between 0.06 and 0.32.
            beatArms[side] = new WorldVrmArmTrack
            {
                Keys = new[] { (0f, h), (0.04f, h + V(0, 0.05f, 0.01f) * k),
                               (0.08f, h + V(0.01f, -0.09f, 0.03f) * k), (0.2f, h + V(0, -0.03f, 0.01f) * k),
                               (BeatSpan, h) },
                Shapes = new[] { (0f, WorldVrmHandShape.Relaxed), (0.06f, WorldVrmHandShape.Palm), (0.32f, WorldVrmHandShape.Relaxed) },
            };
            Beat[level, side] = new WorldVrmClip
            {
                Id = $"talk_beat_{level}_{side}",
                Number = 0, Label = "話す身ぶり", Duration = BeatSpan,
                Arms = beatArms,
                Body = new[]
                {
                    new WorldVrmBodyTrack
                    {
                        // Chest pitch starts at the posture's 1 and peaks at 1+1.5k near the
                        // downstroke (2.5 at k=1). The head peaks at 3k at 0.09, and both return
                        // to their start values by BeatSpan.
                        Bone = WorldVrmBone.UpperChest,
                        Keys = new[] { (0f, E(1f, 0, 0)), (0.08f, E(1f + 1.5f * k, 0, 0)), (BeatSpan, E(1f, 0, 0)) },
                    },
                    new WorldVrmBodyTrack
                    {
                        Bone = WorldVrmBone.Head,
                        Keys = new[] { (0f, E(0, 0, 0)), (0.09f, E(3f * k, 0, 0)), (BeatSpan, E(0, 0, 0)) },
                    },
                },
            };
        }
    }
}
