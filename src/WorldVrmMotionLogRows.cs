/*
 * Two mutable record types hold logged motion data: an input row per frame with pointer, button
 * and grab state, and a row per frame and avatar with display geometry, pose input, bone points
 * and the idle state being shown. Neither has behavior; callers write the public fields directly.
 */
using System.Numerics;

namespace PribeZa;

internal sealed class WorldVrmMotionInputRow
{
    public long Frame;
    public double TickMs,QpcMs;
    public float PointerX,PointerY;
    public bool LeftButton,RightButton,Shift;
    public float HandDepth;
    public bool Grab,GrabLockHead;
    public float GrabPointX,GrabPointY;
    /// <summary>
    /// Readonly fixes only the array references, so each two-slot array is filled in place rather
    /// than replaced.
    /// </summary>
    public readonly bool[] HandKey=new bool[2];
    public readonly int[] HandMode=new int[2];
    public readonly Vector3[] HandTarget={new(),new()};
    public readonly float[] WristTwist=new float[2],WristBend=new float[2],WristSwing=new float[2];
    public readonly bool[] ReachOutside=new bool[2];
    public int GrabAvatar=-1,GrabNode=-1;
}

internal sealed class WorldVrmMotionAvatarRow
{
    public long Frame;
    public int Avatar;
    public bool Self,Extra;
    public double TickMs,QpcMs,RenderMs;
    public double DisplayX,DisplayY,DisplayWidth,DisplayHeight;
    public int SurfaceWidth,SurfaceHeight;
    public float PadLeft,PadTop,PadRight;
    public WorldVrmPoseInput Input;
    /// <summary>
    /// Sized from WorldVrmMotionLog.Bones, so each entry of that table gets one Vector2 slot here.
    /// </summary>
    public readonly Vector2[] Bones=new Vector2[WorldVrmMotionLog.Bones.Length];
    public bool HasOverlay;
    public readonly WorldVrmMotionOverlay Overlay=new();
    public bool PenetrationGuard,VertexPush,SkirtFollow;
    public WorldVrmIdlePose ShownPose;
    public double ShownPoseSince,ShownFidgetSince;
    public int ShownFidget=-1;
    public WorldVrmMotion.IdleQuirk ShownQuirk;
    public double ShownQuirkSince,ShownBlinkSince;
    public bool ShownGlanceLeft;
    public float ShownWeightTarget;
}
