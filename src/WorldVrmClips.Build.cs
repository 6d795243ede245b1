using System;
using System.Collections.Generic;
using System.Numerics;

namespace PribeZa;

// The clip list's start and the small key builders the clip files call.
internal static partial class WorldVrmClips
{
    private static WorldVrmClip[] Build()
    {
        var list = new List<WorldVrmClip>();
        AddBasics(list);
        // AddDances chains on to the playful, more, prop and idol groups.
        AddDances(list);
        return list.ToArray();
    }

    /// <summary>The greetings and cheers the motion styles take their variants from.</summary>
    private static void AddBasics(List<WorldVrmClip> list)
    {
        var waveHigh = V(0.36f, 0.16f, 0.30f);
        var waveLow = V(0.24f, 0.18f, 0.32f);
        list.Add(new WorldVrmClip
        {
            Id = "wave", Number = 1, Label = "手を振る", Duration = 2.6f, FallbackEmote = (byte)EmoteKind.RaiseHand,
            Arms =
            [
                null!,
                new()
                {
                    Keys = [(0, Rest), (.45f, waveHigh), (.7f, waveLow), (.95f, waveHigh), (1.2f, waveLow),
                            (1.45f, waveHigh), (1.7f, waveLow), (1.95f, waveHigh), (2.6f, Rest)],
                    Shapes = [(0, WorldVrmHandShape.Open)],
                    PalmToCamera = true,
                },
            ],
            Body = [BodyTrack(WorldVrmBone.Head, (0, E(0, 0, 0)), (.6f, E(2, 0, 6)), (2f, E(2, 0, 6)), (2.6f, E(0, 0, 0)))],
            Expressions = [Hold(WorldVrmExpression.Happy, 1, .5f, 2.1f, 2.6f)],
        });
        list.Add(new WorldVrmClip
        {
            Id = "bow", Number = 2, Label = "おじぎ", Duration = 2.6f, FallbackEmote = (byte)EmoteKind.Ok,
            Body =
            [
                BodyTrack(WorldVrmBone.Spine, (0, E(0, 0, 0)), (.6f, E(22, 0, 0)), (1.5f, E(22, 0, 0)), (2.2f, E(0, 0, 0)), (2.6f, E(0, 0, 0))),
                BodyTrack(WorldVrmBone.Chest, (0, E(0, 0, 0)), (.6f, E(10, 0, 0)), (1.5f, E(10, 0, 0)), (2.2f, E(0, 0, 0)), (2.6f, E(0, 0, 0))),
                BodyTrack(WorldVrmBone.Head, (0, E(0, 0, 0)), (.6f, E(8, 0, 0)), (1.5f, E(8, 0, 0)), (2.2f, E(0, 0, 0)), (2.6f, E(0, 0, 0))),
            ],
            Arms =
            [
                new() { Keys = [(0, Rest), (.5f, V(.06f, -.80f, .30f)), (1.7f, V(.06f, -.80f, .30f)), (2.4f, Rest)], PalmToBody = true },
                new() { Keys = [(0, Rest), (.5f, V(.06f, -.80f, .30f)), (1.7f, V(.06f, -.80f, .30f)), (2.4f, Rest)], PalmToBody = true },
            ],
        });
        list.Add(new WorldVrmClip
        {
            Id = "guts", Number = 3, Label = "ガッツポーズ", Duration = 1.9f, FallbackEmote = (byte)EmoteKind.Fanfare,
            Arms =
            [
                null!,
                new()
                {
                    Keys = [(0, Rest), (.3f, V(.30f, -.30f, .30f)), (.5f, V(.22f, -.16f, .28f)), (1.45f, V(.22f, -.16f, .28f)), (1.9f, Rest)],
                    Shapes = [(0, WorldVrmHandShape.Fist)],
                },
            ],
            Body = [BodyTrack(WorldVrmBone.UpperChest, (0, E(0, 0, 0)), (.5f, E(-4, 0, 0)), (1.45f, E(-4, 0, 0)), (1.9f, E(0, 0, 0)))],
            Expressions = [Hold(WorldVrmExpression.Happy, 1, .4f, 1.5f, 1.9f)],
        });
        var up = V(.24f, .55f, .10f);
        list.Add(new WorldVrmClip
        {
            Id = "banzai", Number = 4, Label = "ばんざい", Duration = 2.4f, FallbackEmote = (byte)EmoteKind.Fanfare,
            Arms =
            [
                new() { Keys = [(0, Rest), (.35f, up), (.7f, up - V(0, .15f, 0)), (1.05f, up), (1.4f, up - V(0, .15f, 0)), (1.75f, up), (2.4f, Rest)], Shapes = [(0, WorldVrmHandShape.Open)] },
                new() { Keys = [(0, Rest), (.35f, up), (.7f, up - V(0, .15f, 0)), (1.05f, up), (1.4f, up - V(0, .15f, 0)), (1.75f, up), (2.4f, Rest)], Shapes = [(0, WorldVrmHandShape.Open)] },
            ],
            Body = [BodyTrack(WorldVrmBone.Head, (0, E(0, 0, 0)), (.35f, E(-6, 0, 0)), (1.75f, E(-6, 0, 0)), (2.4f, E(0, 0, 0)))],
            Expressions = [Hold(WorldVrmExpression.Happy, 1, .3f, 1.9f, 2.4f)],
        });
    }

    /// <summary>A dip of the given depth on each half-second beat, back up a quarter second later.</summary>
    private static (float T, float Value)[] BeatBounce(int beats, float depth)
    {
        var keys = new (float, float)[beats * 2];
        for (int b = 0; b < beats; b++) { keys[b * 2] = (b * 0.5f, depth); keys[b * 2 + 1] = (b * 0.5f + 0.25f, 0f); }
        return keys;
    }

    /// <summary>Down on each beat: the same keys as BeatBounce.</summary>
    private static (float T, float Value)[] Dips(int beats, float depth) => BeatBounce(beats, depth);

    /// <summary>Up on each beat, down by the depth between the beats.</summary>
    private static (float T, float Value)[] Hops(int beats, float depth)
    {
        var keys = new (float, float)[beats * 2];
        for (int b = 0; b < beats; b++) { keys[b * 2] = (b * 0.5f, 0f); keys[b * 2 + 1] = (b * 0.5f + 0.25f, depth); }
        return keys;
    }

    /// <summary>One turn of a fist rolling in front of the chest in one second, starting at the given angle.</summary>
    private static (float T, Vector3 Value)[] Circle(float phase)
    {
        var keys = new (float, Vector3)[8];
        for (int k = 0; k < 8; k++)
        {
            float angle = phase + k * MathF.Tau / 8f;
            keys[k] = (k / 8f, V(0.06f, -0.30f + 0.07f * MathF.Sin(angle), 0.40f + 0.07f * MathF.Cos(angle)));
        }
        return keys;
    }

    /// <summary>One hand's grip track along a bat swing: the swing centre and the bat direction of each key.</summary>
    private static WorldVrmArmTrack Mlo(bool right, (float t, Vector3 e, Vector3 d)[] swing, Vector3 restCenter)
    {
        var m = new Csr { RestCenter = restCenter, Swing = Array.ConvertAll(swing, k => (k.t, k.e, k.d)) };
        return BellyArmOf(right, ref m);
    }
}
