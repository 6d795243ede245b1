/*
 * Small types for avatar hand interaction: wrist drag state, props, touch and grip kinds, fade
 * constants and a grab record.
 */
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Vortice.Mathematics;

namespace PribeZa;

/// <summary>
/// Started is false by default, and a default Base quaternion is all zeros rather than identity.
/// </summary>
internal struct WorldVrmWristDragState { public bool Started; public Vector2 Offset; public Quaternion Base; }

internal enum WorldVrmProp : byte { None, Bat }

internal enum WorldVrmHandTouch : byte
{
	None,
	Fingertip,
	Palm,
	Knuckle,
	Grip,
}

internal enum WorldVrmGrip : int { Wrist, Palm, Fingertip }

/// <summary>
/// Each In value is smaller than its Out value: 0.15 against 0.6 for hands, and 0.1 against 0.5 for
/// grabs.
/// </summary>
internal static class WorldVrmFades
{
	public const float HandIn = 0.15f;
	public const float HandOut = 0.6f;
	public const float GrabIn = 0.1f;
	public const float GrabOut = 0.5f;
}

/// <summary>
/// A default grab has Node 0, zero vectors and Weight 0.
/// </summary>
internal struct WorldVrmGrab
{
	public int Node;
	public Vector3 Position;
	public Vector3 Offset;
	public float Weight;
	public bool LockHead;
}
