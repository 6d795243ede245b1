/*
 * Holds the per-instance state for posing, balancing, walking and drawing a skinned VRM model, and
 * works out the balance geometry the pose solver stands on. CenterOfMass builds a weighted mean of
 * posed bone positions read through Chain: mass segments, a head point at eye height, and any
 * reaching arm's share. CaptureStance records each foot's planted ankle, rotation and toe, and the
 * base of support those feet span in facing and side coordinates. It also records the ground and
 * knee heights, then the centre of mass over them, so it must run after the standing pose is in
 * place. PlantFeet bends each leg back onto the plantAnkle and plantFoot values CaptureStance
 * stored, so it relies on a capture for the same legs. Arm and leg indices in these methods are 0
 * for left and 1 for right.
 */
using System.Collections.Generic;
using System.Numerics;
using System.Threading.Tasks;
using Microsoft.Graphics.Canvas;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace PribeZa;

internal sealed partial class WorldVrmInstance : System.IDisposable {
    /// <summary>The head's mass, as a share of the body's. Inertia only.</summary>
    private const float HeadMass = 0.081f;

    /// <summary>The whole arm — upper arm, lower arm and hand together — as a share
    /// of the body's mass, used while an arm reaches.</summary>
    private const float ArmMass = 0.05f;

    /// <summary>Where along the arm, measured from the shoulder joint, a reaching
    /// arm's mass is put.</summary>
    private const float ArmMassAt = 0.4f;

    /// <summary>Per arm, how far it reaches (<c>0</c> not at all, <c>1</c> fully) and
    /// the point it reaches for.</summary>
    private readonly float[] reachArm;
    /// <summary>
    /// Indexed like reachArm, 0 for the left arm and 1 for the right; CenterOfMass reads the point
    /// only while that arm's reach is above zero.
    /// </summary>
    private readonly Vector3[] reachArmPoint;

    /// <summary>The standing pose taken before the balance is solved: ankles, feet,
    /// toes and leg lengths, and where the feet are planted.</summary>
    private bool stanceKnown;
    /// <summary>
    /// Reset to zero each time CaptureStance runs, whether or not the capture then succeeds.
    /// </summary>
    private float leanHeightDone;
    /// <summary>
    /// Per leg, 0 left and 1 right: the ankle position taken from the foot bone's posed transform
    /// when the stance was captured.
    /// </summary>
    private readonly Vector3[] stanceAnkle;
    private readonly Quaternion[] stanceFoot;
    /// <summary>
    /// Toe point per leg; when the model has no toes bone it is projected forward from the ankle
    /// along the facing by 8% of bodyHeight.
    /// </summary>
    private readonly Vector3[] stanceToe;
    /// <summary>
    /// Hip-to-ankle distance per leg in the captured pose, not the rest-pose length that LegLength
    /// measures.
    /// </summary>
    private readonly float[] stanceLeg;
    /// <summary>
    /// Targets that PlantFeet pulls each ankle back to; CaptureStance seeds them from stanceAnkle,
    /// so right after a capture they match the ankles as posed.
    /// </summary>
    private readonly Vector3[] plantAnkle;
    /// <summary>
    /// World foot rotation that PlantFeet restores after bending the leg; CaptureStance seeds it
    /// from stanceFoot.
    /// </summary>
    private readonly Quaternion[] plantFoot;

    /// <summary>The base of support the still body stands on — the feet, soles and
    /// toes — in two coordinates coming from the facing (forward-back) and the side
    /// (left-right).</summary>
    private float supportSideMin, supportSideMax, supportFrontMin, supportFrontMax;

    /// <summary>The centre of mass of the standing pose, on its own feet.</summary>
    private float stanceComSide, stanceComFront;
    /// <summary>
    /// stanceGround is the lower of the two captured ankle heights. stanceKnee is the mean knee
    /// height above that ground, floored at 5% of bodyHeight so it stays positive even when the
    /// knees sit at or below the ankles.
    /// </summary>
    private float stanceGround, stanceKnee;
    private const float BraceShare = 0.25f;
    private const float SquatDepth = 0.55f;
    private const float BraceDrop = 0.06f;   // × body height
    private const float RiseHeight = 0.045f;

    private const float LeanShiftTime = 0.07f;

    private Vector3 leanShiftNow;
    private Vector3 leanShiftVelocity;
    private bool leanShiftKnown;
    private double leanShiftAt;
    private (float side, float front, float balance, float squat, float depth) leanDebug;
    private Vector2 leanDebugCom;

    private readonly WorldVrmAsset asset;

    private readonly WorldVrmGpu gpu;
    private readonly ID3D11Texture2D[] textures;
    private readonly ID3D11ShaderResourceView[] textureViews;
    private bool texturesUploaded;

    /// <summary>One thing drawn from a material: where its triangles sit in the asset's
    /// one index list, with which material and which vertex set, and in which drawing
    /// order.</summary>
    private readonly List<Draw> draws;

    /// <summary>The rest pose: each bone's local rotation and world position/rotation.</summary>
    private readonly Quaternion[] restRotations;
    private readonly Quaternion[] restWorldRotations;
    private readonly Vector3[] restWorldPositions;

    /// <summary>The current pose: each bone's local rotation, and frame scratch.</summary>
    private readonly Quaternion[] localRotations;
    private readonly Matrix4x4[] world;
    private readonly int[] order;

    /// <summary>Per-instance joint matrices, one array per skin; uploaded per frame.</summary>
    private readonly Matrix4x4[][] jointMatrices;

    /// <summary>Per-instance morph target weights, one array per morph composition.</summary>
    private readonly float[][] morphWeights;

    private readonly Quaternion rootYaw;
    private Vector3 turnPivot;
    private readonly Vector3 forward;
    private readonly WorldVrmSpringSystem springs;
    private readonly MaterialState[] materials;
    private readonly bool hasOwnOutline;
    private readonly ID3D11ShaderResourceView[] boundViews;

    private double lastTime;

    /// <summary>The offscreen surface the pose is drawn into.</summary>
    private CanvasRenderTarget? surface;
    private ID3D11Texture2D? surfaceTexture;
    /// <summary>The multisampled target the pose is drawn into, and its depth.</summary>
    private ID3D11Texture2D? msaaColor;
    private ID3D11RenderTargetView? msaaView;
    private ID3D11Texture2D? depth;
    private ID3D11DepthStencilView? depthView;
    private const uint SampleCount = 4u;

    public const bool ForceOutlineDefault = false;
    public const float ForcedOutlinePixels = 1f;
    private bool framed;
    private float frameAspect, frameWidth, frameHeight;
    /// <summary>
    /// Scales the stance fallbacks: the toe offset, the minimum foot length, the side margin of the
    /// support box and the minimum knee height.
    /// </summary>
    private float bodyHeight;

    private WorldVrmFraming framing;
    private WorldVrmMotion motion;

    /// <summary>Where the head sits on screen, in the 2D effect's pixel coordinates
    /// (x right, y down). Zero while the model is not framed yet.</summary>
    private Vector2 headOnScreen;
    /// <summary>
    /// eyeHeight is the offset up the head's own posed Y axis where CenterOfMass places the head's
    /// mass.
    /// </summary>
    private float eyeHeight, headTopHeight;
    private Matrix4x4 restHeadInverse;

    private Matrix4x4 viewProj;
    private Matrix4x4 view, frameLookAt, frameProj;
    private float appliedTurn, poseTurnDegrees;

    private readonly Quaternion leftArmDown, rightArmDown;

    private readonly List<VertexSet> vertexSets;

    /// <summary>Per skin, the joint buffer and view; sized for the widest skin, rewritten each frame.</summary>
    private readonly ID3D11Buffer[] jointBuffers;
    private readonly ID3D11ShaderResourceView[] jointViews;

    /// <summary>Each bone's first node, and its this-frame delta rotation around the
    /// rest pose's origin.</summary>
    private readonly int[] boneNodes;
    private readonly Quaternion[] bonePose;
    private readonly bool[] bonePosed;

    /// <summary>Each expression's weight this frame, clamped to [<c>0</c>, <c>1</c>], indexed
    /// by the asset's expression index.</summary>
    private readonly float[] expressions;

    private const float HandPickRadius = 0.2f;
    private const float SpringPickRadius = 0.06f;
    private const float BonePickRadius = 0.18f;
    private const float HeadPickRadius = 0.1f;
    private const float TrunkGrabMaxDegrees = 50f;
    private const float LegGrabMaxDegrees = 70f;

    #region Free-arm carrying
    private bool headTailActive;
    private Vector3 headTailOffset;
    private const float HeadGrabHalfWidth = 0.06f;

    /// <summary>The head's pose while it is held, restored before the new pose is
    /// built.</summary>
    private readonly Quaternion[] headDragSavedPose;
    private readonly bool[] headDragSavedPosed;

    private const float HeadSquatSmoothTime = 0.09f;   // seconds
    private const float HeadSquatMaxSpeed = 6f;                     // metres per second

    /// <summary>The squat's smoothed hip shift.</summary>
    private float headSquatNow;
    private float headSquatVelocity;
    private double headSquatTime;
    private float headGrabWeightBefore;

    private Quaternion headLockRotation;
    private bool headLockHeld;

    private (float reached, float squat, float applied, float bow, float tilt) headDebug;

    private const float HeadLockTime = 0.12f;
    private float headLockNow;
    private float headLockVelocity;
    private float headTrunkUse;

    private const float HeadDragTau = 0.15f;
    private const float HeadDragMaxSpeed = 4f;  // rad/s

    private float headBowNow, headTiltNow, headTurnNow;
    private float headBowVelocity, headTiltVelocity, headTurnVelocity;
    private double headDragTime;

    private const float HeadSquatStart = 0.2f;
    private const float HeadSquatSpan = 0.6f;
    private const float HeadSinkStart = 15f * System.MathF.PI / 180f;
    private const float HeadSinkSpan = 60f * System.MathF.PI / 180f;
    private const float HeadSinkShare = 0.75f;
    private const float HeadSinkInSolve = 0.5f;
    private const float HeadSinkKnee = 0.08f;
    private const float HeadTiltSearch = 1.4f;
    private const float HeadBowSearch = 2.5f;
    private const float HeadNeckKnee = 0.75f;
    private const float HeadBowBodyStartDegrees = 7.5f;
    private const float HeadBowBodyShare = 0.35f;
    private const float HeadBowBodyRampDegrees = 6f;
    private const float HeadHeavyGain = 0.45f;
    private const float HeadHeavyWidth = 1.5f;   // metres
    private readonly float[] headLeverBow;
    private readonly float[] headLeverTilt;
    #endregion

    private WorldVrmStyleShape styleShape;
    private WorldVrmMotionStyle styleNow;
    private WorldVrmStyleShape styleFrom;
    private double styleChangedAt;
    private const float StyleBlendSeconds = 0.8f;

    private float groundBounce;
    private float poseGrooveBounce;
    /// <summary>Where each foot was put by the ground work last frame.</summary>
    private readonly Vector3[] groundFoot;
    private bool groundFootMoved;

    private Vector3 groundHipShift;

    private float groundKneel;
    private const float KneelAnkleHeight = 0.035f;
    private const float KneelHipAbove = 0.085f;
    private const float KneelKneeHeight = 0.03f;
    private const float KneelToeClear = 0.008f;          // metres
    private const float KneelTuckDegrees = 60f;
    private const float KneelToeDegrees = 168f;
    private const float KneelDownShare = 0.55f;          // of the model's height
    private const int BalanceRate = 100;            // Hz, both filters
    private const float BalanceLead = 0.2f;              // body lean, seconds
    private const float BalanceLag = 0.2f;               // whole-pose centre, seconds
    private const float BalanceAverage = 0.03f;

    private readonly float[] groundBalance;

    private readonly float[] walkHeelExtra, walkHeelExtraSpeed;
    private readonly double[] walkHeelExtraTime;

    /// <summary>The body's rest centre of mass — lateral, and front-back.</summary>
    private float restComSide, restComFront;
    private bool restComKnown;

    /// <summary>Each bone's rotation and world position with the motion applied.</summary>
    private readonly Quaternion[] chainRotation;
    private readonly Vector3[] chainPosition;
    private readonly bool[] chainKnown;

    private Vector3[] fingerAxes;

    private readonly Vector3[] lastShoulder;
    private Quaternion lastChestRotation;
    private Quaternion lastHeadRotation;
    private bool lastChainValid;
    private double poseTimeSeconds;
    private WorldVrmIdlePlayer idle;
    private readonly WorldVrmMotionOverlay noOverlay;
    private readonly OtherAnchor[] lastOtherAnchor;

    #region Carrying an arm over what is in the way of the hand
    private const float LowerFrontGap = 0.01f;

    private const float PalmSkin = 0.025f;
    private const float KnuckleSkin = 0.015f;

    private const float WristAimMax = 78f;
    private const float ReachBeyondStart = 0.9f;
    private const float ReachClavicleMax = 20f;
    private const float ReachTrunkMax = 25f;
    private const float ReachBodyMax = 35f;
    private const float ReachSquatSpan = 0.3f;
    private const float ReachBraceFull = 0.6f;
    private const float ReachRiseStart = 0.1f;
    private const float ReachRiseSpan = 0.4f;
    private const float ReachRiseTau = 0.12f;
    private const float ReachFallTau = 0.3f;
    private const float ReachMaxSpeed = 1.5f;
    private const float ReachTimeTau = 0.1f;
    private readonly float[] reachNow;
    private readonly float[] reachVelocity;
    private readonly float[] reachTimeNow;
    private readonly float[] reachPullBefore;
    private readonly Vector3[] reachPoint;
    private double reachTime;
    private float stackPairWeight;
    private Quaternion solvedChestRotation;
    private bool solvedChestKnown;

    private const float SolvedArmSmoothTime = 0.05f;
    private const float SolvedArmMaxSpeed = 5f;
    private const float ElbowTurnTime = 0.14f;
    private const float ElbowTurnMaxSpeed = 10f;
    private const float ElbowJumpAngle = 0.20943952f;
    private const float ElbowFreeSpeed = 4f;
    private readonly Vector3[] armElbowRaw;
    private readonly float[] armElbowLag;
    private readonly float[] armElbowVelocity;
    private readonly bool[] armElbowOn;
    private const float SoftKnee = 0.15f;
    private const float TrunkTurnTime = 0.08f;
    private const float TrunkTurnMaxSpeed = 6f;
    private readonly Vector3[] trunkTurnNow;
    private readonly Vector3[] trunkTurnVelocity;
    private readonly bool[] trunkTurnKnown;
    private readonly bool[] trunkTurnSeen;
    private const float TwistBalanceFull = 0.15f;
    private const float ReachBalanceFull = 0.1f;
    private const float HandInputSmoothTime = 0.035f;
    private const float HandInputMaxSpeed = 6f;
    private readonly Vector3[] handInput;
    private readonly Vector3[] handInputVelocity;
    private readonly bool[] handInputOn;
    private readonly double[] handInputTime;
    private readonly Vector3[] solvedArm;
    private readonly Vector3[] solvedArmVelocity;
    private readonly Vector3[] solvedArmRawBefore;
    private readonly Vector3[] solvedArmTargetBefore;
    private readonly float[] solvedArmJump;
    private readonly bool[] solvedArmOn;
    private const float SolvedArmJumpSmoothTime = 0.16f;
    private const float SolvedArmJumpFade = 0.3f;
    private const float SolvedArmJumpFull = 0.02f;
    private const float SolvedArmJumpIgnore = 0.005f;
    private const float SolvedArmJumpRise = 0.05f;
    private const float TwistStart = 0.1f;
    private const float TwistSpan = 0.6f;
    private const float TwistMax = 0.6108653f;
    private const float TwistTime = 0.25f;
    private const float TwistMaxSpeed = 1.5f;
    private float twistNow;
    private float twistVelocity;
    private bool armBaseKnown;
    private const float BodyFollowPower = 4f;
    private (WorldVrmBone bone, float share)[] bodyFollowShares;
    private Vector3[] nodeMove;
    private bool bodyMoved;

    private const int TorsoBands = 8;
    private const float ArmRadius = 0.09f;
    private const float HandLength = 0.35f;
    private const float FloorWristHeight = 0.024f;
    private const float FistLength = 0.55f;
    private readonly float[] torsoWidth;
    private readonly float[] torsoFront;
    private readonly float[] torsoBack;
    private float torsoLow;
    private float torsoHigh;
    private bool torsoKnown;
    private float headWidth;
    private float headFront;
    private float headBack;
    private float headMiddle;
    private float headHalfHeight;
    private bool headKnown;
    private float neckRadius;
    private bool neckKnown;
    internal bool IgnoreNeckForTest;
    private const int LowerBands = 10;
    private readonly float[] lowerBandFront;
    private float lowerThigh;
    private bool lowerFrontKnown;
    private float lowerFront;

    private const float ArmClearDepth = 0.02f;
    private const float ArmStopDepth = 0.04f;
    private const int ArmStopSearchSteps = 5;
    private const float ArmSwivelStep = 0.10471976f;
    private const int ArmSwivelSteps = 15;
    private const float ArmPushStep = 0.1f;
    private const int ArmPushSteps = 5;
    private const float ArmAvoidTau = 0.06f;
    private const float ArmPushMaxSpeed = 8f;
    private const float ArmSwivelMaxSpeed = 25f;
    private readonly float[] armPushVelocity;
    private readonly float[] armSwivelVelocity;
    private const float ArmTwistTau = 0.12f;
    private const float FirmTwistTau = 0.035f;
    private const float FirmTwistMaxSpeed = 40f;
    private const float ArmTwistMax = 2.6f;
    private const float WristBendMax = 1.308997f;
    private const float UpperTurnMax = 1.0471976f;
    private const float ShoulderTurnMax = 0.2617994f;
    private readonly float[] armPushNow;
    private readonly float[] armSwivelNow;
    private readonly float[] armTwistNow;
    private readonly float[] armTwistVelocity;
    private readonly float[] armTwistTarget;
    private readonly Vector3[] armTwistRef;
    private const float TwistCarryMin = 0.35f;
    private const float ArmTwistMaxSpeed = 12f;
    private readonly float[] armWristTwistNow;
    private readonly float[] armWristBendNow;
    private readonly float[] armWristSwingNow;
    internal const float WristSwingMax = 0.5235988f;
    private readonly Vector3[] armWristAxisTwist;
    private readonly Vector3[] armWristAxisBend;
    private readonly Vector3[] armWristAxisSwing;
    private readonly bool[] armWristAxesKnown;
    private readonly Vector3[] armWristAnglesTarget;
    private readonly Quaternion[] armWristHandTarget;
    private readonly Vector3[] armPalmNormal;
    private readonly double[] armAvoidTime;
    private readonly Vector3[] armReach;
    private readonly bool[] armReachValid;

    private const float SoftArmReachWidth = 0.06f;
    private const int ArmPushRefineSteps = 4;    // interval halvings after the coarse scan
    private const float ArmPushRefineMargin = 0.3f;
    private const int ArmSlideIterations = 2;
    private const float ArmSlideProbe = 0.03f;

    private const float RangeFront = 0.36f;
    private const float HandShapeTau = 0.07f;
    private const double HandShapeRestartSeconds = 0.1;
    private readonly float[,] fingerCurlNow, fingerSpreadNow;
    private readonly float[,] fingerCurlVelocity, fingerSpreadVelocity;
    private readonly double[] handShapeTime;
    private const float ReachMargin = 1.35f;
    private const float ReachExtra = 0.1f;
    private const int MaxReachSurfaceSide = 2048;
    private float reachLeft, reachTop, reachRight;
    private float propReachLeft, propReachTop, propReachRight;

    internal const float WalkPadBottom = 0.25f;
    internal const float HandPullLimit = 1.6f;
    private const float ReachLeadMax = 0.87266463f;

    private const float ReachCatchUpFaster = 4f;   // per second, per second behind

    private const float ReachCatchUpDone = 0.004f;   // metres
    #endregion

    private WorldVrmBodyProfile profile;

    #region Carrying a hand over its own body
    private const float OtherArmRadius = 0.07f;

    private readonly Vector3[] anchorCorrection;
    private readonly Vector3[] anchorCorrectionWant;
    private readonly Vector3[] anchorCorrectionVelocity;
    private readonly float[] anchorSeenWeight;
    private readonly WorldVrmHandAnchor[] anchorSeen;
    private readonly Vector3[] anchorWantOffset;
    private readonly WorldVrmHandTouch[] anchorTouch;
    private double anchorCorrectedAt;
    private const float AnchorSkinGap = 0.03f;
    private const float AnchorCorrectionMax = 0.15f;
    private const float AnchorCorrectionBack = 0.06f;
    private const float GripAlong = 0.86f;     // of the handle's length: mostly the butt

    private const float PropOutlinePixels = 1.3f;

    private bool propShown;
    private Matrix4x4 propMatrix;
    private float propLength;
    private ID3D11Buffer? propStream0, propStream1, propStream2, propIndices;
    private uint propIndexCount;
    private ID3D11Texture2D? propTexture;
    private ID3D11ShaderResourceView? propView;
    private readonly ID3D11ShaderResourceView[] propViews;

    private const float PushMargin = 0.002f;
    private const float LayerCell = 0.05f;
    private const float MaxLayer = 0.03f;
    private Task<Dictionary<VertexSet, PushVertex[]>>? pushTask;
    private Dictionary<VertexSet, PushVertex[]>? pushData;
    private readonly WorldVrmGpu.PushData[] pushConstants;
    private Vector4[] capsuleA = new Vector4[2], capsuleB = new Vector4[2];
    private uint groupLower, groupHead, groupUpper;
    private bool pushUploaded;
    #endregion

    #region Talk gestures
    private WorldVrmTalkGesture talk;
    #endregion

    private const float StackPairFull = 0.04f;         // radians, ~2.3 degrees
    private readonly Vector3[] armWantForTest;          // test builds only
    private readonly Vector3[] armSolvedForTest;        // test builds only

    #region Walking
    private double walkPerMeter;
    private float walkToeOffBack;              // metres
    private readonly Vector2[] walkFootVel;   // world-plane, per foot
    private readonly Vector2[] walkPrevFootWorld;
    private readonly Vector2[] walkSwingVel0;   // at this swing's start
    private readonly float[] walkLiftVel, walkPrevFootLift, walkSwingLiftVel0;
    private readonly float[] walkPitchVel, walkPrevFootPitch, walkSwingPitchVel0;
    private bool walkPrevFootKnown;
    private Vector2 walkPrevRoot;
    private float walkPelvisList, walkListSpeed;

    private readonly float[] walkToeFlat;

    private float walkShoulderGain;

    private bool walkKnown, walkActive;
    private double walkTime;
    private Vector2 walkRoot, walkVelocity;
    private readonly Vector2[] walkHold;
    private readonly float[] walkHoldYaw;
    /// <summary>Per foot: swinging or planted, when a swing began, and how long it takes.</summary>
    private readonly bool[] walkSwinging;
    private readonly double[] walkSwingStart, walkSwingLength;
    private readonly Vector2[] walkSwingFrom;
    private readonly float[] walkSwingFromYaw, walkSwingFromHeel;
    private readonly double[] walkLandedAt, walkAirLandedAt;
    private readonly Vector2[] walkAirRel;
    private readonly float[] walkAirLift0, walkAirPitch0, walkLandHeel;
    private bool walkWasAir, walkJumpAir;
    private int walkNextFoot;
    private double walkNextStepAt;

    private float walkShear, walkShearApplied;
    private Vector3 walkSpringOffset;
    private float walkBlend, walkBlendSmooth, walkFeetBlend;
    private float walkPrevTurn, walkPrevStateTurn;
    private float walkHipLower, walkHipLowerVelocity;
    private float walkDt;   // this frame's own delta, for the pelvis lag's rate

    /// <summary>Where each foot is put and turned this frame.</summary>
    private readonly Vector3[] walkFootOffset;
    private readonly float[] walkFootYaw, walkFootPitch, walkPlantWeight, walkPivot;
    private float walkBounce, walkComSide, walkArmLeft, walkArmRight, walkHipsYaw,
        walkLean, walkElbow, walkElbowLeft, walkElbowRight, walkRun, walkRise, walkSpineRoll, walkAccel, walkLastSpeed,
        walkPelvisLag, walkTurnRate;
    private readonly float[] walkArmAngle, walkArmSpeed, walkForeAngle, walkForeSpeed;
    private float walkArmInLeft, walkArmInRight;
    private float walkJumpOpen;
    private readonly float[] walkArmFree;
    private readonly Vector2[] walkSlip;
    private readonly float[] walkStrike, walkTrailing, walkLiftTrailing, walkReachLift;
    internal const float WalkMaxLower = 0.12f;   // metres
    internal const float StepLengthPerLeg = 0.82f;
    internal const float RunStepLengthPerLeg = 1.15f;
    private const float RunStepHeight = 0.32f;
    private const float RunArmOpen = 11f;
    private const float SwingEndSlope = 0.1f;
    private const double SlipSeconds = 0.08;

    private float walkLastRequired;
    #endregion

    /// <summary>Whether a bone belongs to an arm (upper arm, lower arm or hand), and
    /// which side: <c>1</c> for the right arm, <c>0</c> otherwise.</summary>
    private static bool IsArmSegment(WorldVrmBone bone, out int side) {
        // Only right-arm bones set side to 1; a left-arm bone and any non-arm bone both give 0, so
        // the return value must be checked before side is used.
        bool right = bone is WorldVrmBone.RightUpperArm or WorldVrmBone.RightLowerArm or WorldVrmBone.RightHand;
        side = right ? 1 : 0;
        return right || bone is WorldVrmBone.LeftUpperArm or WorldVrmBone.LeftLowerArm or WorldVrmBone.LeftHand;
    }

    /// <summary>The body's centre of mass in the current pose: the mass segments, the
    /// head at eye height, and a reaching arm's share moved out toward its target.</summary>
    private Vector3 CenterOfMass() {
        // Running mass-weighted position sum and total mass; dividing the first by the second at
        // the end gives the centre.
        Vector3 weighted = Vector3.Zero;
        float totalMass = 0f;

        // First pass: each reaching arm adds ArmMass times its reach weight at a point ArmMassAt
        // along the line from shoulder toward the target, the distance capped at the arm's length.
        // Example: target 1 away, arm 0.6 long, reach 0.5 puts the point 0.24 out from the
        // shoulder with mass 0.025.
        for (int side = 0; side < 2; side++) {
            float reach = reachArm[side];
            if (reach <= 0f) continue;
            WorldVrmBone upperArm = side == 1 ? WorldVrmBone.RightUpperArm : WorldVrmBone.LeftUpperArm;
            // Without the upper arm bone there is no shoulder to measure from, so this arm adds no
            // reach share.
            if (!HasBone(upperArm)) continue;
            Chain(upperArm, out _, out Vector3 shoulder);
            Vector3 toTarget = reachArmPoint[side] - shoulder;
            float distance = toTarget.Length();
            float armLength = ArmLength(side == 1);
            // A target on the shoulder gives no direction, so the arm's mass stays at the shoulder
            // instead of dividing by a near-zero distance.
            Vector3 armCentre = distance > 1e-05f
                ? shoulder + toTarget / distance * System.MathF.Min(distance, armLength) * ArmMassAt
                : shoulder;
            // Weighted by reach, so a half-reached arm puts half its mass here while the other
            // half stays with its segments in the pass below.
            weighted += armCentre * ArmMass * reach;
            totalMass += ArmMass * reach;
        }

        // Second pass: each MassSegments entry puts its mass at the fraction along the way from
        // its start bone to its end bone. Arm segments are scaled by one minus that arm's reach,
        // so at full reach their mass lives wholly in the reach share above and is not counted
        // twice.
        foreach (var (startBone, endBone, segmentMass, along) in MassSegments) {
            float mass = segmentMass;
            if (IsArmSegment(startBone, out int armSide)) {
                mass *= 1f - reachArm[armSide];
            }
            if (mass <= 0f) continue;

            // A missing end bone falls back to Head when the end is Neck; otherwise the segment's
            // mass sits at its start bone.
            WorldVrmBone? end = null;
            if (HasBone(endBone)) {
                end = endBone;
            } else if (endBone == WorldVrmBone.Neck && HasBone(WorldVrmBone.Head)) {
                end = WorldVrmBone.Head;
            }

            // Checked after the end lookup: a missing start bone drops the segment's mass from
            // both sums rather than moving it.
            if (!HasBone(startBone)) continue;
            Chain(startBone, out _, out Vector3 start);
            Vector3 centre = start;
            if (end is WorldVrmBone endFound) {
                Chain(endFound, out _, out Vector3 endPosition);
                centre = Vector3.Lerp(start, endPosition, along);
            }
            weighted += centre * mass;
            totalMass += mass;
        }

        // The head adds HeadMass at eyeHeight up its own posed Y axis rather than at the head
        // bone's origin, so tilting the head moves this point.
        if (HasBone(WorldVrmBone.Head)) {
            Chain(WorldVrmBone.Head, out Quaternion headRotation, out Vector3 headPosition);
            weighted += (headPosition + Vector3.Transform(Vector3.UnitY * eyeHeight, headRotation)) * HeadMass;
            totalMass += HeadMass;
        }

        // Zero total mass, with no arm, segment or head contributing, returns Vector3.Zero rather
        // than dividing by zero.
        return totalMass > 0f ? weighted / totalMass : Vector3.Zero;
    }

    /// <summary>
    /// Leg helpers map index 1 to the right side and any other value to the left, matching the side
    /// values IsArmSegment gives.
    /// </summary>
    private static WorldVrmBone UpperLeg(int side) => side == 1 ? WorldVrmBone.RightUpperLeg : WorldVrmBone.LeftUpperLeg;
    private static WorldVrmBone LowerLeg(int side) => side == 1 ? WorldVrmBone.RightLowerLeg : WorldVrmBone.LeftLowerLeg;
    private static WorldVrmBone FootBone(int side) => side == 1 ? WorldVrmBone.RightFoot : WorldVrmBone.LeftFoot;
    private static WorldVrmBone ToesBone(int side) => side == 1 ? WorldVrmBone.RightToes : WorldVrmBone.LeftToes;

    /// <summary>The body's facing and its side direction, in world space.</summary>
    private Vector3 BodyForward => ToModel(Vector3.UnitZ);
    /// <summary>
    /// World up crossed with the facing gives a level axis perpendicular to the facing; for a
    /// facing of +Z it comes out as +X.
    /// </summary>
    private Vector3 BodySide => Vector3.Normalize(Vector3.Cross(Vector3.UnitY, BodyForward));

    /// <summary>Takes the standing pose: where the feet are planted, the base of support
    /// they span, the ground and knee height, and the centre of mass over it.</summary>
    private void CaptureStance() {
        // Cleared first so a capture that returns early leaves the stance marked unknown rather
        // than holding values from an older capture.
        stanceKnown = false;
        leanHeightDone = 0f;
        for (int leg = 0; leg < 2; leg++) {
            // Upper leg, lower leg and foot are needed on both legs; if any is missing, the method
            // returns before the support box or plant targets are touched.
            if (!HasBone(UpperLeg(leg)) || !HasBone(LowerLeg(leg)) || !HasBone(FootBone(leg))) return;
        }

        Vector3 facing = BodyForward;
        Vector3 sideways = BodySide;
        // Min and max start at the float extremes so the first edge seen sets each bound.
        supportSideMin = supportFrontMin = float.MaxValue;
        supportSideMax = supportFrontMax = float.MinValue;

        for (int leg = 0; leg < 2; leg++) {
            // Ankle and foot rotation come from the foot bone's posed world transform; the leg
            // length is measured from the upper leg bone's position to that ankle.
            Chain(FootBone(leg), out stanceFoot[leg], out stanceAnkle[leg]);
            Chain(UpperLeg(leg), out _, out Vector3 hip);
            stanceLeg[leg] = Vector3.Distance(hip, stanceAnkle[leg]);

            Vector3 ankle = stanceAnkle[leg];
            Vector3 toe;
            if (HasBone(ToesBone(leg))) {
                Chain(ToesBone(leg), out _, out toe);
            } else {
                // Fallback toe: 8% of bodyHeight ahead of the ankle, e.g. 0.136 ahead for a
                // bodyHeight of 1.7.
                toe = ankle + facing * 0.08f * bodyHeight;
            }
            stanceToe[leg] = toe;
            plantAnkle[leg] = ankle;
            plantFoot[leg] = stanceFoot[leg];

            // The foot line is flattened onto the ground so only its horizontal reach counts. Its
            // length is floored at 4% of bodyHeight, and a zero-length line takes the facing as
            // its direction.
            Vector3 footLine = toe - ankle;
            footLine.Y = 0f;
            float footLength = System.MathF.Max(footLine.Length(), 0.04f * bodyHeight);
            Vector3 footDirection = footLine.LengthSquared() > 1e-08f ? Vector3.Normalize(footLine) : facing;
            // Heel and toe edges extend the ankle-to-toe line by 35% of the foot length at each
            // end. Example: foot length 0.15 puts the heel edge 0.0525 behind the ankle and the
            // toe edge 0.0525 past the toe.
            Vector3 heelEdge = ankle - footDirection * footLength * 0.35f;
            Vector3 toeEdge = toe + footDirection * footLength * 0.35f;

            // Both edges of each foot widen the box. Along the side axis each adds a margin of 3%
            // of bodyHeight on either side; along the facing it adds its bare position. The values
            // are dot products of world positions with the axes, so the box is absolute in those
            // coordinates, not relative to the hips.
            for (int end = 0; end < 2; end++) {
                Vector3 edge = end == 0 ? heelEdge : toeEdge;
                float alongSide = Vector3.Dot(edge, sideways);
                float alongFront = Vector3.Dot(edge, facing);
                supportSideMin = System.MathF.Min(supportSideMin, alongSide - 0.03f * bodyHeight);
                supportSideMax = System.MathF.Max(supportSideMax, alongSide + 0.03f * bodyHeight);
                supportFrontMin = System.MathF.Min(supportFrontMin, alongFront);
                supportFrontMax = System.MathF.Max(supportFrontMax, alongFront);
            }
        }

        // The ground comes from the lower ankle, so a raised foot does not lift it.
        stanceGround = System.MathF.Min(stanceAnkle[0].Y, stanceAnkle[1].Y);
        Chain(LowerLeg(0), out _, out Vector3 leftKnee);
        Chain(LowerLeg(1), out _, out Vector3 rightKnee);
        stanceKnee = System.MathF.Max((leftKnee.Y + rightKnee.Y) * 0.5f - stanceGround, 0.05f * bodyHeight);

        // Computed last, once the stance pose is fully read, and projected on the same side and
        // facing axes as the support box so the two compare directly.
        Vector3 com = CenterOfMass();
        stanceComSide = Vector3.Dot(com, sideways);
        stanceComFront = Vector3.Dot(com, facing);
        // Set only after every stance value above has been written.
        stanceKnown = true;
    }

    /// <summary>Bends each leg so its ankle lands back on its planted point, the knee
    /// bending toward the body's facing, and turns the foot back to its planted
    /// rotation.</summary>
    private void PlantFeet() {
        // Two-bone leg solve per leg: thigh, then shin, then foot, each step reading the pose the
        // previous step left behind.
        Vector3 facing = BodyForward;
        for (int leg = 0; leg < 2; leg++) {
            WorldVrmBone upper = UpperLeg(leg);
            WorldVrmBone lower = LowerLeg(leg);
            WorldVrmBone foot = FootBone(leg);
            // Bone lengths come from the rest pose, so the solve keeps the model's own proportions
            // however the current pose is stretched.
            float thigh = Vector3.Distance(RestPosition(lower), RestPosition(upper));
            float shin = Vector3.Distance(RestPosition(foot), RestPosition(lower));

            Chain(upper, out _, out Vector3 hip);
            Chain(lower, out _, out Vector3 knee);
            Vector3 target = plantAnkle[leg];
            Vector3 toTarget = target - hip;
            float distance = toTarget.Length();
            // Degenerate cases leave the leg as it is: an ankle target on the hip, or a
            // zero-length thigh or shin.
            if (distance < 1e-05f || thigh <= 0f || shin <= 0f) continue;

            Vector3 axis = toTarget / distance;
            // The distance is clamped to what the two bones can span so the triangle always
            // closes: at least the length difference plus 0.001, at most 99.95% of the full length
            // so the knee never locks straight. Example: thigh 0.42 and shin 0.40 allow 0.021 to
            // about 0.8196.
            distance = System.Math.Clamp(distance, System.MathF.Abs(thigh - shin) + 0.001f, (thigh + shin) * 0.9995f);
            // The knee bends toward the part of the facing perpendicular to the hip-to-ankle line.
            // If the leg points along the facing, the current knee offset sets the bend instead,
            // and if that too lies on the line the leg is skipped.
            Vector3 bend = facing - axis * Vector3.Dot(facing, axis);
            if (bend.LengthSquared() < 1e-06f) {
                bend = knee - hip - axis * Vector3.Dot(knee - hip, axis);
            }
            if (bend.LengthSquared() < 1e-06f) continue;
            bend = Vector3.Normalize(bend);

            // ElbowPosition places the knee for the clamped distance on the bend side; the thigh
            // is then swung from where the knee is now to that point.
            Vector3 kneeTarget = ElbowPosition(hip, axis, bend, distance, thigh, shin);
            RotateBoneInWorld(upper, WorldVrmSpringSystem.FromTo(knee - hip, kneeTarget - hip));

            // Knee and ankle are re-read because turning the thigh carried both, before the shin
            // is aimed at the planted ankle.
            Chain(lower, out _, out Vector3 kneeNow);
            Chain(foot, out _, out Vector3 ankleNow);
            RotateBoneInWorld(lower, WorldVrmSpringSystem.FromTo(ankleNow - kneeNow, target - kneeNow));

            // Turning the thigh and shin has carried the foot, so it is turned by the difference
            // back to its planted world rotation.
            Chain(foot, out Quaternion footRotation, out _);
            RotateBoneInWorld(foot, plantFoot[leg] * Quaternion.Inverse(footRotation));
        }
    }

    /// <summary>The mean rest length of the two legs, hip to ankle.</summary>
    private float LegLength() {
        // Adds the thigh and shin rest lengths of both legs and halves the sum; unlike stanceLeg
        // it ignores the current pose. Example: legs of 0.82 and 0.80 give 0.81.
        float total = 0f;
        for (int leg = 0; leg < 2; leg++) {
            total += Vector3.Distance(RestPosition(LowerLeg(leg)), RestPosition(UpperLeg(leg)))
                + Vector3.Distance(RestPosition(FootBone(leg)), RestPosition(LowerLeg(leg)));
        }
        return total * 0.5f;
    }
}
