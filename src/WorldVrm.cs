/*
 * Enumerations for a humanoid avatar's bones, expressions, hand shapes and penetration handling,
 * all byte-backed. Bones and expressions take implicit values in declaration order (bones 0 to 54,
 * expressions 0 to 18). Inserting or reordering members therefore changes every later value.
 */
using System.Numerics;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace PribeZa;

/// <summary>
/// Fifty-five bones: body and limbs first, then the fingers of the left hand and then the right.
/// Each finger runs outward from proximal, and each thumb starts at its metacarpal.
/// </summary>
internal enum WorldVrmBone : byte
{
	Hips, Spine, Chest, UpperChest, Neck, Head, LeftEye, RightEye, Jaw,
	LeftUpperLeg, LeftLowerLeg, LeftFoot, LeftToes,
	RightUpperLeg, RightLowerLeg, RightFoot, RightToes,
	LeftShoulder, LeftUpperArm, LeftLowerArm, LeftHand,
	RightShoulder, RightUpperArm, RightLowerArm, RightHand,
	LeftThumbMetacarpal, LeftThumbProximal, LeftThumbDistal,
	LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal,
	LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal,
	LeftRingProximal, LeftRingIntermediate, LeftRingDistal,
	LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
	RightThumbMetacarpal, RightThumbProximal, RightThumbDistal,
	RightIndexProximal, RightIndexIntermediate, RightIndexDistal,
	RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal,
	RightRingProximal, RightRingIntermediate, RightRingDistal,
	RightLittleProximal, RightLittleIntermediate, RightLittleDistal,
}

internal enum WorldVrmExpression : byte
{
	Blink, LookLeft, LookRight, LookUp, LookDown, Aa, BlinkLeft, BlinkRight,
	Ih, Ou, Ee, Oh, Happy, Angry, Sad, Relaxed, Surprised, HappyMouth, RelaxedMouth,
}

/// <summary>
/// The eight primary shapes take implicit values, from Relaxed = 0 to Heart = 7.
/// </summary>
internal enum WorldVrmHandShape : byte { Relaxed, Open, Fist, Peace, Point, ThumbsUp, Ok, Heart,
	// Names the clips use for shapes the eight-row finger table already holds (same values, so the
	// wire byte and the table index stay as they are).
	Two = Peace, Three = Ok, Four = Open, Five = Open, Grip = Fist, Palm = Open, RelaxedOpen = Relaxed,
	Thumb = ThumbsUp, TrophyPalm = Open, Shoot = Point, Air = Open,
}

/// <summary>
/// Standard is 0, the value of an unset field.
/// </summary>
internal enum WorldVrmPenetration : byte { Standard, Weak, Off }
