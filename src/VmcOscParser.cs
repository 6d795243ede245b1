using System;
using System.Buffers.Binary;
using System.Numerics;
using System.Text;

namespace PribeZa;

/// <summary>VMC (Virtual Motion Capture) OSC receiver. The decoder follows OSC 1.0: raw or #bundle datagram, padded address, ,-tag string (only what VMC sends), big-endian values. BoneNames are Unity HumanBodyBones names; the matched index is what is handed to IVmcSink.</summary>
internal static class VmcOscParser
{
    // The 46 Unity HumanBodyBones names recognised in VMC bone messages; the index is the bone number passed to the sink.
    public static readonly string[] BoneNames =
    {
        "Hips","Spine","Chest","UpperChest","Neck","Head","LeftEye","RightEye",
        "LeftShoulder","LeftUpperArm","LeftLowerArm","LeftHand","RightShoulder","RightUpperArm","RightLowerArm","RightHand",
        "LeftThumbProximal","LeftThumbIntermediate","LeftThumbDistal","LeftIndexProximal","LeftIndexIntermediate","LeftIndexDistal",
        "LeftMiddleProximal","LeftMiddleIntermediate","LeftMiddleDistal","LeftRingProximal","LeftRingIntermediate","LeftRingDistal",
        "LeftLittleProximal","LeftLittleIntermediate","LeftLittleDistal","RightThumbProximal","RightThumbIntermediate","RightThumbDistal",
        "RightIndexProximal","RightIndexIntermediate","RightIndexDistal","RightMiddleProximal","RightMiddleIntermediate","RightMiddleDistal",
        "RightRingProximal","RightRingIntermediate","RightRingDistal","RightLittleProximal","RightLittleIntermediate","RightLittleDistal"
    };

    /// <summary>
    /// Names are kept as ASCII bytes so addresses can be matched without decoding strings.
    /// </summary>
    private static readonly byte[][] boneNameBytes = Array.ConvertAll(BoneNames, Encoding.ASCII.GetBytes);
    /// <summary>
    /// Eight bytes including the NUL, matching the padded OSC bundle identifier.
    /// </summary>
    private static readonly byte[] bundleTag = Encoding.ASCII.GetBytes("#bundle\0");
    private static readonly byte[] bonePos = Encoding.ASCII.GetBytes("/VMC/Ext/Bone/Pos");
    private static readonly byte[] blendVal = Encoding.ASCII.GetBytes("/VMC/Ext/Blend/Val");
    private static readonly byte[] blendApply = Encoding.ASCII.GetBytes("/VMC/Ext/Blend/Apply");
    private static readonly byte[] ok = Encoding.ASCII.GetBytes("/VMC/Ext/OK");

    public const int FirstFinger = 16; // index of LeftThumbProximal, the first finger bone
    public const int LeftEye = 6, RightEye = 7;

    /// <summary>Decodes one datagram (a raw message or a recursive bundle) into sink calls. Returns how many VMC messages it carried.</summary>
    public static int Parse(ReadOnlySpan<byte> datagram, IVmcSink sink) => ParseElement(datagram, sink, 0);

    private static int ParseElement(ReadOnlySpan<byte> data, IVmcSink sink, int depth)
    {
        // 16 bytes are the minimum for a bundle: the 8-byte identifier plus the 8-byte time tag.
        if (data.Length >= 16 && data[..8].SequenceEqual(bundleTag))
        {
            // Recursion depth is capped at five bundle levels.
            if (depth > 4) return 0;                              // nested bundles don't occur; the bound defends a hostile one
            int count = 0;
            int position = 16;                                    // past the tag and the 8-byte time tag
            while (position + 4 <= data.Length)
            {
                // Each bundle element is prefixed by its big-endian byte size.
                int size = BinaryPrimitives.ReadInt32BigEndian(data.Slice(position, 4));
                position += 4;
                // OSC elements are 4-byte aligned. Elements parsed before a bad size still count.
                if (size <= 0 || size > data.Length - position || size % 4 != 0) break; // malformed → stop, keep what parsed
                count += ParseElement(data.Slice(position, size), sink, depth + 1);
                position += size;
            }
            return count;
        }
        return ParseMessage(data, sink) ? 1 : 0;
    }

    private static bool ParseMessage(ReadOnlySpan<byte> data, IVmcSink sink)
    {
        if (!ReadString(data, 0, out var address, out int position)) return false;
        // The type tag string must begin with ','. The comma is stripped so the checks below
        // compare only argument types.
        if (!ReadString(data, position, out var types, out position) || types.Length == 0 || types[0] != (byte)',') return false;
        types = types[1..];

        if (address.SequenceEqual(bonePos))
        {
            // One string plus seven floats. The 28 bytes are 3 position floats plus 4 quaternion
            // floats.
            if (!types.SequenceEqual("sfffffff"u8)) return false;
            if (!ReadString(data, position, out var boneName, out position) || position + 28 > data.Length) return false;
            int bone = FindBone(boneName);
            // Returning true still counts the message in Parse's total.
            if (bone < 0) return true;                            // unknown bone name: skipped, but the message was valid
            var loc = new Vector3(F(data, position), F(data, position + 4), F(data, position + 8));
            var quaternion = new Quaternion(F(data, position + 12), F(data, position + 16), F(data, position + 20), F(data, position + 24));
            // Normalizing a near-zero quaternion would produce NaN, so such rotations are dropped.
            if (!float.IsFinite(quaternion.X) || !float.IsFinite(quaternion.Y) || !float.IsFinite(quaternion.Z) || !float.IsFinite(quaternion.W) || quaternion.LengthSquared() < 1e-6f) return true; // a broken feed must not put NaN into the joints
            sink.OnBone(bone, loc, Quaternion.Normalize(quaternion));
            return true;
        }
        if (address.SequenceEqual(blendVal))
        {
            if (!types.SequenceEqual("sf"u8)) return false;
            if (!ReadString(data, position, out var name, out position) || position + 4 > data.Length) return false;
            float value = F(data, position);
            if (float.IsFinite(value)) sink.OnBlend(name, value); // a non-finite weight is dropped
            return true;
        }
        // Apply carries no arguments, so its type tags are not checked.
        if (address.SequenceEqual(blendApply)) { sink.OnBlendApply(); return true; }
        if (address.SequenceEqual(ok))
        {
            // Only an int first argument is reported. OK messages with other arguments are still
            // counted.
            if (types.Length >= 1 && types[0] == (byte)'i' && position + 4 <= data.Length)
                sink.OnOk(BinaryPrimitives.ReadInt32BigEndian(data.Slice(position, 4)));
            return true;
        }
        return true;                                              // other VMC addresses (e.g. RootPos) are accepted and ignored
    }

    /// <summary>Resolves a VMC blend name to an expression slot, matching the VRM0 preset names exactly and accepting VRM1 preset names (aa/ih/ou/ee/oh, happy, …) and face-tracking names (jawOpen, eyeBlinkLeft, eyeBlinkRight) as aliases.</summary>
    internal static int ExpressionIndex(ReadOnlySpan<byte> name)
    {
        // Matching is case-sensitive, and results fall in 0..12. -1 means no match.
        if (Eq(name, "Blink") || Eq(name, "blink")) return 0;
        if (Eq(name, "Blink_L") || Eq(name, "blinkLeft") || Eq(name, "eyeBlinkLeft")) return 1;
        if (Eq(name, "Blink_R") || Eq(name, "blinkRight") || Eq(name, "eyeBlinkRight")) return 2;
        if (Eq(name, "A") || Eq(name, "aa") || Eq(name, "jawOpen")) return 3;
        if (Eq(name, "I") || Eq(name, "ih")) return 4;
        if (Eq(name, "U") || Eq(name, "ou")) return 5;
        if (Eq(name, "E") || Eq(name, "ee")) return 6;
        if (Eq(name, "O") || Eq(name, "oh")) return 7;
        if (Eq(name, "Joy") || Eq(name, "happy")) return 8;
        if (Eq(name, "Angry") || Eq(name, "angry")) return 9;
        if (Eq(name, "Sorrow") || Eq(name, "sad")) return 10;
        if (Eq(name, "Fun") || Eq(name, "relaxed")) return 11;
        if (Eq(name, "Surprised") || Eq(name, "surprised")) return 12;
        return -1;
    }

    private static bool Eq(ReadOnlySpan<byte> name, string text)
    {
        // Compares each byte against a char. This is exact because every name passed in is plain
        // ASCII.
        if (name.Length != text.Length) return false;
        for (int index = 0; index < name.Length; index++) if (name[index] != text[index]) return false;
        return true;
    }

    private static int FindBone(ReadOnlySpan<byte> name)
    {
        for (int index = 0; index < boneNameBytes.Length; index++)
            if (name.SequenceEqual(boneNameBytes[index])) return index;
        return -1;
    }

    private static float F(ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadSingleBigEndian(data.Slice(offset, 4));

    /// <summary>Reads a NUL-terminated OSC string; next lands on the 4-byte boundary the spec pads to. A string running past the datagram is malformed.</summary>
    private static bool ReadString(ReadOnlySpan<byte> data, int offset, out ReadOnlySpan<byte> value, out int next)
    {
        value = default;
        next = offset;
        if (offset >= data.Length) return false;
        int nul = data[offset..].IndexOf((byte)0);
        if (nul < 0) return false;
        value = data.Slice(offset, nul);
        // Example: a 4-char string (nul = 4) takes 8 bytes, and a 3-char string takes 4.
        next = offset + ((nul + 4) & ~3);                        // the terminator plus padding to the next multiple of 4
        // Padding that would run past the datagram makes the string malformed.
        return next <= data.Length;
    }
}
