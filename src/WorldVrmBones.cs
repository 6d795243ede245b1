/*
 * Maps each skeleton bone value to a lower-camel-case name and to its parent, forming a tree
 * rooted at Hips. Finger bones take a fixed block starting at value 25: fifteen per hand, three
 * segments per finger. Their parent, side, finger and segment are therefore computed
 * arithmetically instead of listed. Names come from a table built once from the enum's own
 * identifiers.
 */
using System;

namespace PribeZa;

internal static class WorldVrmBones
{
    public const int Count = 55;

    public static string Name(WorldVrmBone bone) => names[(byte)bone];

    // Thumb names get Metacarpal/Proximal renamed to Proximal/Intermediate; all other names are unchanged.
    public static string Name0(WorldVrmBone bone)
    {
        var name = names[(byte)bone];
        // Proximal is renamed before Metacarpal; in the other order a Metacarpal name would end up
        // as Intermediate. Example: leftThumbMetacarpal becomes leftThumbProximal.
        return !name.Contains("Thumb", StringComparison.Ordinal)
            ? name
            : name.Replace("Proximal", "Intermediate", StringComparison.Ordinal)
                .Replace("Metacarpal", "Proximal", StringComparison.Ordinal);
    }

    public static WorldVrmBone? Parent(WorldVrmBone bone) => bone switch
    {
        WorldVrmBone.Hips => null,
        WorldVrmBone.Spine => WorldVrmBone.Hips,
        WorldVrmBone.Chest => WorldVrmBone.Spine,
        WorldVrmBone.UpperChest => WorldVrmBone.Chest,
        WorldVrmBone.Neck => WorldVrmBone.UpperChest,
        WorldVrmBone.Head => WorldVrmBone.Neck,
        WorldVrmBone.LeftEye or WorldVrmBone.RightEye or WorldVrmBone.Jaw => WorldVrmBone.Head,
        WorldVrmBone.LeftUpperLeg or WorldVrmBone.RightUpperLeg => WorldVrmBone.Hips,
        WorldVrmBone.LeftLowerLeg => WorldVrmBone.LeftUpperLeg,
        WorldVrmBone.LeftFoot => WorldVrmBone.LeftLowerLeg,
        WorldVrmBone.LeftToes => WorldVrmBone.LeftFoot,
        WorldVrmBone.RightLowerLeg => WorldVrmBone.RightUpperLeg,
        WorldVrmBone.RightFoot => WorldVrmBone.RightLowerLeg,
        WorldVrmBone.RightToes => WorldVrmBone.RightFoot,
        WorldVrmBone.LeftShoulder or WorldVrmBone.RightShoulder => WorldVrmBone.UpperChest,
        WorldVrmBone.LeftUpperArm => WorldVrmBone.LeftShoulder,
        WorldVrmBone.LeftLowerArm => WorldVrmBone.LeftUpperArm,
        WorldVrmBone.LeftHand => WorldVrmBone.LeftLowerArm,
        WorldVrmBone.RightUpperArm => WorldVrmBone.RightShoulder,
        WorldVrmBone.RightLowerArm => WorldVrmBone.RightUpperArm,
        WorldVrmBone.RightHand => WorldVrmBone.RightLowerArm,
        _ => FingerParent(bone),
    };

    private static WorldVrmBone FingerParent(WorldVrmBone bone)
    {
        var local = (int)bone - 25;
        var right = local >= 15;
        // Segment 0 attaches to its hand and later segments attach to the previous bone. For
        // example, local 16 is right-hand segment 1, so its parent is bone - 1.
        return local % 3 > 0 ? bone - 1 : right ? WorldVrmBone.RightHand : WorldVrmBone.LeftHand;
    }

    public static bool IsFinger(WorldVrmBone bone, out bool right, out int finger, out int segment)
    {
        // The out values are filled even when the bone lies outside the finger block and false is
        // returned. Example: bone 43 gives local 18, right hand, finger 1, segment 0.
        var local = (int)bone - 25;
        right = local >= 15;
        finger = local % 15 / 3;
        segment = local % 3;
        return local >= 0 && local < 30;
    }

    /// <summary>
    /// Inverse of IsFinger; the inputs are not range-checked.
    /// </summary>
    public static WorldVrmBone Finger(bool right, int finger, int segment)
        => (WorldVrmBone)(25 + (right ? 15 : 0) + finger * 3 + segment);

    private static string[] BuildNames()
    {
        var names = new string[Count];
        for (var i = 0; i < Count; i++)
        {
            var text = ((WorldVrmBone)i).ToString();
            // Only the first character is lowercased, so LeftUpperLeg becomes leftUpperLeg.
            names[i] = char.ToLowerInvariant(text[0]) + text[1..];
        }

        return names;
    }

    private static readonly string[] names = BuildNames();
}
