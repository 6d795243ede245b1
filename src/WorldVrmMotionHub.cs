using System.Globalization;
using System.Numerics;
using System.Text;

namespace PribeZa;

/// <summary>
/// Owns the VRMAs being played on, and the captured motion arriving for, the world's avatars.
///
/// The overlay rides along with the current motion source. The avatar's own recipe still supplies
/// everything the overlay does not say and loses it the moment the overlay stops saying it, so a
/// participant without the VRM pair -- a phone client today, or anyone whose host has not been
/// updated yet -- is animated exactly as before.
/// </summary>
static class WorldVrmMotionHub
{
    public const int DefaultRemoteDelayMs = 100;
    /// <summary>A finger cannot usefully be stored further behind than this, whichever slider asks.</summary>
    public const int MaxDisplayDelayMs = 300;
    public const long StreamTimeoutMs = 1000;
    public const float ClipFadeIn = 0.25f;
    public const float ClipFadeOut = 0.30f;
    public const float FaceFade = 0.2f;
    /// <summary>Controller state keepalive interval.</summary>
    public const int StateKeepaliveMs = 1000;
    /// <summary>Keepalives continue this long after everything went idle.</summary>
    public const int StateTrailMs = 3000;
    /// <summary>Per-side ring of streamed frames.</summary>
    private const int RingSize = 32;

    /// <summary>
    /// The one per-client switch for the whole motion renderer. Set by whoever owns the WebView.
    /// </summary>
    public static volatile bool Blocked;

    /// <summary>Our own hand rig, resent even when nothing changed so a late joiner learns it.</summary>
    private const int SelfHandFrameMs = 45;

    public const int GrabIntervalMs = 45;
    public const long GrabTimeoutMs = 800;
    public const float GrabFadeIn = 0.1f;
    public const float GrabFadeOut = 0.5f;
    public const float HandFadeIn = 0.15f;
    public const float HandFadeOut = 0.6f;
    public const float GrabFollowTau = 0.05f;
    private const string SelfGrabber = "\0self";
    private const long IdleNowResyncMs = 250;
    public const long FollowFreshMs = 3500;
    private const long BlinkLateMs = 150;
    private const long BlinkSameMs = 120;
    private const long QuirkSendMs = 2600;
    private const long BlinkSendMs = 1000;
    public const long LookKeepaliveMs = 1000;
    public const long LookIntervalMs = 45;
    public const float LookMoveWorld = 2f;
    public const bool SingMicDefault = false;
    private const long TalkBeatSendMs = 600;
    private const int TurnFollowMs = 150;
    public const int TurnSlowMs = 1000;
    private const int SequenceRestartGap = 64;
    private const long SequenceStaleMs = 2000;

    public static readonly WorldVrmBone[] CaptureBones =
    [
        WorldVrmBone.Hips, WorldVrmBone.Spine, WorldVrmBone.Chest, WorldVrmBone.UpperChest,
        WorldVrmBone.Neck, WorldVrmBone.Head,
        WorldVrmBone.LeftShoulder, WorldVrmBone.LeftUpperArm, WorldVrmBone.LeftLowerArm, WorldVrmBone.LeftHand,
        WorldVrmBone.RightShoulder, WorldVrmBone.RightUpperArm, WorldVrmBone.RightLowerArm, WorldVrmBone.RightHand,
    ];

    public static readonly WorldVrmExpression[] CaptureExpressions =
    [
        WorldVrmExpression.Blink, WorldVrmExpression.BlinkLeft, WorldVrmExpression.BlinkRight,
        WorldVrmExpression.Aa, WorldVrmExpression.Ih, WorldVrmExpression.Ou, WorldVrmExpression.Ee, WorldVrmExpression.Oh,
        WorldVrmExpression.Happy, WorldVrmExpression.Angry, WorldVrmExpression.Sad, WorldVrmExpression.Relaxed,
        WorldVrmExpression.Surprised,
    ];

    private static readonly object sync = new();
    private static readonly Dictionary<string, Track> tracks = new(StringComparer.Ordinal);
    private static readonly Track self = new();
    private static string selfId = "";
    private static readonly Dictionary<string, Grab> grabs = new(StringComparer.Ordinal);

    private static ushort stateSequence;
    private static ushort handSequence;
    private static ushort captureSequence;
    private static long lastHandSentMs;
    private static Vector3 lastSentLeft;
    private static Vector3 lastSentRight;
    private static Vector4 lastSentWrist;
    private static Vector2 lastSentSwing;
    private static long lastCaptureSentMs;
    private static uint lastCaptureSentFrame;
    private static byte clipSequence;

    private static ushort grabSequence;
    private static long lastGrabSentMs;
    private static Vector3 lastGrabSentPosition;
    private static bool lastGrabSentLock;
    private static int grabReleaseRepeats;

    private static ushort lookSequence;
    private static long lastLookSentMs;
    private static bool lastLookSentHas;
    private static Vector2 lastLookSentPoint;

    /// <summary>
    /// How far behind the sender's own clock remote hands and captured frames are displayed.
    /// </summary>
    public static int RemoteDelayMs { get; private set; } = DefaultRemoteDelayMs;

    public static int SelfDelayMs { get; private set; }

    /// <summary>
    /// Zero places our own hands exactly where they are set, as they were before the per-client hand
    /// settings existed.
    /// </summary>
    public static void SetDisplayDelays(int selfMs, int remoteMs)
    {
        lock (sync)
        {
            SelfDelayMs = Math.Clamp(selfMs, 0, WorldVrmMotionHub.MaxDisplayDelayMs);
            RemoteDelayMs = Math.Clamp(remoteMs, 0, WorldVrmMotionHub.MaxDisplayDelayMs);
        }
    }

    public static void SetSelf(string userId)
    {
        lock (sync) selfId = userId ?? "";
    }

    static Grab GrabOf(string grabber)
    {
        if (!grabs.TryGetValue(grabber, out var existing))
            grabs[grabber] = existing = new Grab();
        return existing;
    }

    /// <summary>
    /// A new thing begins from rest: a grab of another node starts its weight over, and a grab that
    /// has fully faded must not inherit where the previous one trailed off to.
    /// </summary>
    static void BeginGrabIfNew(Grab grab, bool active, int node, long nowMs)
    {
        if (!active || grab.On && grab.Node == node &&
            nowMs - grab.LastHeardMs <= WorldVrmMotionHub.GrabTimeoutMs)
            return;
        // Weight is kept on the same node across a short gap, so a brief loss of packets does not
        // restart the reach.
        if (grab.Node != node) grab.Weight = 0f;
        if (grab.Weight <= 0f) grab.Known = false;
    }

    /// <summary>Copied, because the caller's buffer is a span over a frame being processed.</summary>
    static void SetGrabTarget(Grab grab, ReadOnlySpan<byte> target)
    {
        if (target.SequenceEqual(grab.TargetBytes)) return;
        grab.TargetBytes = target.ToArray();
        grab.Target = Encoding.UTF8.GetString(target);
        grab.Known = false;
        grab.Weight = 0f;
    }

    /// <summary>selfId is written under sync, so it is read under it too.</summary>
    static bool TargetRefuses(string target)
    {
        return target == selfId ? self.NoGrab : tracks.TryGetValue(target, out var t) && t.NoGrab;
    }

    /// <summary>
    /// Whether a grab toward this body is allowed: always for our own, otherwise unless it has refused.
    /// </summary>
    public static bool CanGrab(string target)
    {
        if (Blocked) return false;
        lock (sync) return target == selfId || !TargetRefuses(target);
    }

    /// <summary>What this client tells its host to broadcast, for the state packet's NoGrab flag.</summary>
    public static void SetLocalNoGrab(bool value, long nowMs)
    {
        lock (sync)
        {
            if (self.NoGrab == value) return;
            self.NoGrab = value;
            MarkStateDirty(nowMs);
        }
    }

    public static bool LocalNoGrab
    {
        get { lock (sync) return self.NoGrab; }
    }

    public static void SetLocalIdlePose(WorldVrmIdlePose pose, long nowMs)
    {
        // Values above 13 fall back to Auto.
        if ((byte)pose > 13) pose = WorldVrmIdlePose.Auto;
        lock (sync)
        {
            if (self.IdlePose == pose) return;
            self.IdlePose = pose;
            MarkStateDirty(nowMs);
        }
    }

    public static WorldVrmIdlePose LocalIdlePose
    {
        get { lock (sync) return self.IdlePose; }
    }

    public static void SetLocalIdleNow(WorldVrmIdlePose pose, int fidget,
        long poseStartMs, long fidgetStartMs, long nowMs)
    {
        lock (sync)
        {
            var changed = !self.IdleNowKnown || self.IdleNowPose != pose ||
                self.IdleNowFidget != fidget ||
                (fidget >= 0 && self.IdleNowFidgetStartMs != fidgetStartMs);
            self.IdleNowKnown = true;
            self.IdleNowPose = pose;
            self.IdleNowFidget = fidget;
            self.IdleNowPoseStartMs = poseStartMs;
            self.IdleNowFidgetStartMs = fidgetStartMs;
            // rides the same keepalive state packet as the movement preferences
            if (changed) MarkStateDirty(nowMs);
        }
    }

    public static bool TryIdleFollow(string userId, long nowMs,
        out WorldVrmIdleFollow follow)
    {
        follow = default;
        if (Blocked) return false;
        lock (sync)
        {
            if (userId.Length == 0 || userId == selfId ||
                !tracks.TryGetValue(userId, out var track) || !track.IdleNowKnown)
                return false;
            var fresh = nowMs - track.LastHeardMs <= FollowFreshMs;
            follow = new WorldVrmIdleFollow(track.IdleNowPose,
                fresh ? track.IdleNowFidget : -1,
                track.IdleNowPoseStartMs / 1000d,
                track.IdleNowFidgetStartMs / 1000d);
            return true;
        }
    }

    /// <summary>
    /// The caller's moment-by-moment idle state: whether a fidget or slouch is in progress and
    /// every roll it has already reached, in whole milliseconds.
    /// </summary>
    public static void SetLocalLively(WorldVrmMotion.IdleQuirk quirk, double quirkSince,
        bool glanceLeft, float weightTarget, double blinkSince, long nowMs)
    {
        // Converted to whole milliseconds so the change test compares exact values.
        var quirkStartMs = (long)Math.Round(quirkSince * 1000);
        // A blink more than 5 s back is treated as none and encoded as long.MinValue.
        var blinkStartMs = double.IsFinite(blinkSince) && blinkSince > -5
            ? (long)Math.Round(blinkSince * 1000) : long.MinValue;
        lock (sync)
        {
            // The weight target counts as changed only past 0.005, which is below the wire's
            // one-hundredth resolution.
            var changed = !self.LivelyKnown ||
                self.Quirk != quirk ||
                (quirk != WorldVrmMotion.IdleQuirk.None && self.QuirkStartMs != quirkStartMs) ||
                Math.Abs(self.WeightTarget - weightTarget) > 0.005f ||
                self.BlinkStartMs != blinkStartMs;
            self.LivelyKnown = true;
            self.Quirk = quirk;
            self.QuirkStartMs = quirkStartMs;
            self.GlanceLeft = glanceLeft;
            self.WeightTarget = weightTarget;
            self.BlinkStartMs = blinkStartMs;
            if (changed) MarkStateDirty(nowMs);
        }
    }

    /// <summary>
    /// The other body's idle motion, but only while its state is fresh: a host publishes no stop
    /// message when its idle pose is disabled, so without the freshness rule an idler who stepped
    /// away would keep nodding and glancing on this screen from the last thing heard forever.
    /// </summary>
    public static bool TryLivelyFollow(string userId, long nowMs, out WorldVrmLivelyFollow follow)
    {
        follow = default;
        if (Blocked) return false;
        lock (sync)
        {
            if (userId.Length == 0 || userId == selfId ||
                !tracks.TryGetValue(userId, out var track) || !track.LivelyKnown)
                return false;
            if (nowMs - track.LastHeardMs > FollowFreshMs)
            {
                follow = new WorldVrmLivelyFollow(WorldVrmMotion.IdleQuirk.None, 0,
                    false, track.WeightTarget, double.NaN, held: true);
                return true;
            }
            follow = new WorldVrmLivelyFollow(track.Quirk, track.QuirkStartMs / 1000d,
                track.GlanceLeft, track.WeightTarget,
                track.BlinkStartMs == long.MinValue ? double.NaN : track.BlinkStartMs / 1000d,
                held: false);
            return true;
        }
    }

    /// <summary>
    /// The caller's eye-target share. A held target survives gaps up to <see cref="FollowFreshMs"/>;
    /// an idle caller sends slow keepalives so a peer that joined before the first point learns it.
    /// </summary>
    public static void SetLocalLook(bool hasTarget, Vector2 point, long nowMs)
    {
        lock (sync)
        {
            self.LookKnown = true;
            self.LookHas = hasTarget;
            self.LookPoint = hasTarget ? point : default;
            self.LookHeardMs = nowMs;
        }
    }

    /// <summary>The remote's gaze decision, for the persistent aim actor.</summary>
    public static bool TryRemoteLook(string userId, long nowMs, out bool hasTarget, out Vector2 point)
    {
        hasTarget = false;
        point = default;
        if (Blocked) return false;
        lock (sync)
        {
            if (userId.Length == 0 || userId == selfId ||
                !tracks.TryGetValue(userId, out var track) || !track.LookKnown)
                return false;
            hasTarget = track.LookHas;
            point = track.LookPoint;
            return true;
        }
    }

    public static bool TryBuildLook(long nowMs, Span<byte> dest, out int length)
    {
        length = 0;
        if (Blocked) return false;
        lock (sync)
        {
            // the caller's own freshness, not the remote window: nothing has been "heard"
            if (!self.LookKnown || nowMs - self.LookHeardMs > FollowFreshMs) return false;
            var changed = self.LookHas != lastLookSentHas ||
                (self.LookHas && Vector2.Distance(self.LookPoint, lastLookSentPoint) >= LookMoveWorld);
            if (nowMs - lastLookSentMs < (changed ? LookIntervalMs : LookKeepaliveMs)) return false;
            lastLookSentMs = nowMs;
            lastLookSentHas = self.LookHas;
            lastLookSentPoint = self.LookPoint;
            length = AvatarMotionProtocol.EncodeLook(dest, ++lookSequence, self.LookHas, self.LookPoint);
            return true;
        }
    }

    public static void ReceiveLook(string userId, ushort sequence, bool hasTarget, Vector2 point, long nowMs)
    {
        lock (sync)
        {
            if (Remote(userId, nowMs) is not { } track) return;
            if (!AcceptSequence(track.LookSeen, sequence, track.LookSeq, track.LookHeardMs, nowMs)) return;
            track.LookSeen = true;
            track.LookSeq = sequence;
            track.LookKnown = true;
            track.LookHas = hasTarget;
            track.LookPoint = point;
            track.LookHeardMs = nowMs;
            track.LastHeardMs = nowMs;
        }
    }

    public static void SetLocalIdleSet(uint set, long nowMs)
    {
        // The 0x8000 bit is always set before normalizing.
        set = WorldVrmIdlePoses.NormalizeSet(set | 0x8000u);
        lock (sync)
        {
            if (self.IdleSet == set) return;
            self.IdleSet = set;
            MarkStateDirty(nowMs);
        }
    }

    public static uint LocalIdleSet
    {
        get { lock (sync) return WorldVrmIdlePoses.NormalizeSet(self.IdleSet); }
    }

    public static void SetLocalMotionStyle(WorldVrmMotionStyle style, long nowMs)
    {
        style = WorldVrmMotionStyles.FromWire((byte)style);
        lock (sync)
        {
            if (self.Style == style) return;
            self.Style = style;
            MarkStateDirty(nowMs);
        }
    }

    public static WorldVrmMotionStyle LocalMotionStyle
    {
        get { lock (sync) return self.Style; }
    }

    public static WorldVrmMotionStyle MotionStyle(string userId)
    {
        lock (sync)
            return userId.Length > 0 && userId == selfId ? self.Style :
                tracks.TryGetValue(userId, out var track) ? track.Style :
                WorldVrmMotionStyle.Neutral;
    }

    /// <summary>
    /// The beat clock stops being a grace window: the body conducts steadily the whole time the
    /// mic is open.
    /// </summary>
    public static bool LocalSingMic { get; set; } = false;

    public static bool LocalTalkGesture { get; set; } = true;

    /// <summary>
    /// Live while the local singer holds the note: the left hand's one-shot and posture.
    /// Pulses differing only in time are significant, but the keepalive carries no count.
    /// </summary>
    public static void SetLocalTalk(bool posture, bool leftHand, double beatSince, bool micMode, long nowMs)
    {
        var beatStartMs = double.IsFinite(beatSince)
            ? (long)Math.Round(beatSince * 1000) : long.MinValue;
        lock (sync)
        {
            var changed = !self.TalkKnown || self.TalkPosture != posture ||
                self.TalkLeft != leftHand || self.TalkBeatStartMs != beatStartMs ||
                self.TalkMic != micMode;
            self.TalkMic = micMode;
            self.TalkKnown = true;
            self.TalkPosture = posture;
            self.TalkLeft = leftHand;
            self.TalkBeatStartMs = beatStartMs;
            if (changed) MarkStateDirty(nowMs);
        }
    }

    /// <summary>
    /// The other body's conducting: its side of the rest pose and, only while fresh, its posture.
    /// </summary>
    public static bool TryTalkFollow(string userId, long nowMs, out WorldVrmTalkFollow follow)
    {
        follow = default;
        if (Blocked) return false;
        lock (sync)
        {
            if (userId.Length == 0 || userId == selfId ||
                !tracks.TryGetValue(userId, out var track) || !track.TalkKnown)
                return false;
            // posture and beat time are sender memory; hold a stale talk only the way lively is
            var fresh = nowMs - track.LastHeardMs <= FollowFreshMs;
            follow = new WorldVrmTalkFollow(
                fresh && track.TalkPosture, track.TalkLeft,
                track.TalkBeatStartMs == long.MinValue ? double.NaN : track.TalkBeatStartMs / 1000d,
                track.TalkMic);
            return true;
        }
    }

    public static WorldVrmIdlePose IdlePose(string userId)
    {
        return IdlePose(userId, out _);
    }

    public static WorldVrmIdlePose IdlePose(string userId, out uint set)
    {
        lock (sync)
        {
            if (userId.Length > 0 && userId == selfId)
            {
                set = self.IdleSet;
                return self.IdlePose;
            }
            if (tracks.TryGetValue(userId, out var track))
            {
                set = track.IdleSet;
                return track.IdlePose;
            }
        }
        set = 0;
        return WorldVrmIdlePose.Auto;
    }

    public static void ClearLocalGrab()
    {
        lock (sync)
        {
            if (!GrabOf(SelfGrabber).On) return;
            GrabOf(SelfGrabber).On = false;
            // A release is sent three times, so a single lost packet cannot leave peers showing
            // the hand as still holding.
            grabReleaseRepeats = 3;
        }
    }

    /// <summary>Our own grab, step by step while dragging; bend locks the head as the limb bends.</summary>
    public static void SetLocalGrab(string target, int node, Vector3 position, long nowMs, Vector3 offset, bool bend)
    {
        lock (sync)
        {
            var grab = GrabOf(SelfGrabber);
            SetGrabTarget(grab, Encoding.UTF8.GetBytes(target));
            BeginGrabIfNew(grab, true, node, nowMs);
            grab.Node = node;
            grab.Position = position;
            grab.Offset = offset;
            grab.On = true;
            grab.LastHeardMs = nowMs;
            grab.LockHead = bend;
        }
    }

    public static bool TryBuildGrab(long nowMs, Span<byte> dest, out int length)
    {
        length = 0;
        if (Blocked) return false;
        lock (sync)
        {
            if (!grabs.TryGetValue(SelfGrabber, out var grab) || grab.TargetBytes.Length == 0)
                return false;
            // Grab packets are sent at most every 45 ms.
            if (nowMs - lastGrabSentMs < GrabIntervalMs) return false;
            if (grab.On)
            {
                // resent on movement, otherwise only as a keepalive
                if (Vector3.DistanceSquared(grab.Position, lastGrabSentPosition) <= 1e-6f &&
                    grab.LockHead == lastGrabSentLock &&
                    nowMs - lastGrabSentMs < 250) return false;
            }
            else
            {
                if (grabReleaseRepeats <= 0) return false;
                grabReleaseRepeats--;
            }
            lastGrabSentMs = nowMs;
            lastGrabSentPosition = grab.Position;
            lastGrabSentLock = grab.LockHead;
            length = AvatarMotionProtocol.EncodeGrab(dest, ++grabSequence, grab.On,
                (ushort)grab.Node, grab.Position, grab.TargetBytes,
                grab.Offset, grab.On && grab.LockHead);
            return true;
        }
    }

    public static void ReceiveGrab(string grabber, ushort sequence, bool active, ushort node,
        Vector3 position, ReadOnlySpan<byte> target, long nowMs,
        Vector3 offset = default, bool lockHead = false)
    {
        lock (sync)
        {
            // a flood of distinct names must not be able to grow this without bound
            if (!grabs.ContainsKey(grabber) && grabs.Count >= MaxTracks) ExpireGrabsLocked(nowMs);
            if (!grabs.ContainsKey(grabber) && grabs.Count >= MaxTracks) return;
            var grab = GrabOf(grabber);
            if (!AcceptSequence(grab.Seen, sequence, grab.Sequence, grab.LastHeardMs, nowMs)) return;
            grab.Seen = true;
            grab.Sequence = sequence;
            // The target changing resets the grab, so a grab on a new body starts from rest.
            SetGrabTarget(grab, target);
            // Runs before the node is written, because it compares the incoming node with the
            // stored one.
            BeginGrabIfNew(grab, active, node, nowMs);
            grab.Node = node;
            grab.Position = position;
            grab.Offset = offset;
            grab.On = active;
            grab.LastHeardMs = nowMs;
            // never honoured inactive
            grab.LockHead = active && lockHead;
        }
    }

    /// <summary>Drops remote grabs silent long enough to have timed out and faded.</summary>
    static void ExpireGrabsLocked(long nowMs)
    {
        List<string>? stale = null;
        foreach (var (id, g) in grabs)
            if (id != SelfGrabber && nowMs - g.LastHeardMs > SequenceStaleMs) (stale ??= []).Add(id);
        if (stale != null) foreach (var id in stale) grabs.Remove(id);
    }

    /// <summary>Whether someone other than this client currently holds the body.</summary>
    public static bool IsGrabbedByOthers(string userId, long nowMs)
    {
        if (string.IsNullOrEmpty(userId)) return false;
        lock (sync)
        {
            if (grabs.Count == 0 || TargetRefuses(userId)) return false;
            foreach (var (grabber, grab) in grabs)
                if (grabber != SelfGrabber && grab.Target == userId && grab.On &&
                    nowMs - grab.LastHeardMs <= GrabTimeoutMs)
                    return true;
            return false;
        }
    }

    static void FillGrabs(string userId, long nowMs, WorldVrmMotionOverlay overlay)
    {
        if (grabs.Count == 0) return;
        var refused = TargetRefuses(userId);
        foreach (var (grabber, grab) in grabs)
        {
            if (grab.Target != userId) continue;
            // A body that refuses grabs still shows our own, so the local grab is never hidden.
            if (refused && grabber != SelfGrabber) continue;
            var weightDt = grab.LastFillMs == 0
                ? 0f
                : Math.Clamp((nowMs - grab.LastFillMs) / 1000f, 0f, 0.25f);
            grab.LastFillMs = nowMs;
            var live = grab.On && (grabber == SelfGrabber ||
                nowMs - grab.LastHeardMs <= GrabTimeoutMs);
            grab.Weight = live
                ? MathF.Min(1f, grab.Weight + weightDt / GrabFadeIn)
                : MathF.Max(0f, grab.Weight - weightDt / GrabFadeOut);
            if (grab.Known)
            {
                // trails the wire rather than stepping with every packet
                var blend = 1f - MathF.Exp(-weightDt / GrabFollowTau);
                grab.Shown += (grab.Position - grab.Shown) * blend;
            }
            else
            {
                grab.Known = true;
                grab.Shown = grab.Position;
            }
            // A release has its own timeout and fade, but the body must not go back to walking
            // while its hands are still reaching. Zero and inactive is the exact path above.
            var weight = live && grab.Weight <= 0f ? 0.001f : grab.Weight;
            // The overlay holds at most four grabs; any beyond that are not drawn.
            if (weight <= 0f || overlay.GrabCount >= 4) continue;
            overlay.Grabs[overlay.GrabCount++] = new WorldVrmGrab
            {
                Node = grab.Node,
                Position = grab.Shown,
                Offset = grab.Offset,
                Weight = weight,
                LockHead = live && grab.LockHead,
            };
        }
    }

    /// <summary>
    /// One body's clip, promoted from a queued request once its offset has passed. Called from
    /// both the fill and the packet builder; the builder needs it because a state broadcast that
    /// samples a not-yet-started clip as absent holds the sender out of its window for that clip.
    /// </summary>
    static void Promote(Track t, long nowMs)
    {
        // A queued clip replaces the current one only once its start time has passed.
        if (t.NextClip == null || nowMs < t.NextStartMs) return;
        t.Clip = t.NextClip;
        t.ClipStartMs = t.NextStartMs;
        t.ClipSeq = t.NextSeq;
        t.ClipStopMs = 0;
        t.NextClip = null;
    }

    public static bool PlayLocalClip(WorldVrmClip clip, long nowMs, long unixNowMs)
    {
        // a family key resolves to one concrete variant before it is queued
        clip = WorldVrmClips.PickVariant(clip, null);
        lock (sync)
        {
            Promote(self, nowMs);
            // a second request for the looping clip already playing stops it
            if (ReferenceEquals(self.Clip, clip) && clip.Loop && self.ClipStopMs == 0 && self.NextClip == null)
            {
                self.ClipStopMs = nowMs;
                MarkStateDirty(nowMs);
                return false;
            }
            // the clip still playing fades out first; the new one starts 300 ms after it began stopping
            var start = nowMs;
            if (self.Clip != null)
            {
                if (self.ClipStopMs == 0) self.ClipStopMs = nowMs;
                start = Math.Max(start, self.ClipStopMs + 300);
            }
            // a looping clip with a declared period starts on the shared display clock's next phase
            // zero, so the avatar beats with the people who host a music bubble rather than with
            // the instant a menu was clicked
            if (clip.BeatsPerCycle > 0 && WorldBeatClock.TryBeatPhase(unixNowMs, out var phase) &&
                WorldBeatClock.Bpm > 0)
            {
                // Waits for the next beat boundary after the planned start. At 120 bpm a beat is
                // 500 ms; with phase 0.4 and a start 300 ms out, cycles is 0.4 + 0.6 = 1.0, so the
                // wait is a whole beat, which the next check rounds back down to zero.
                var beatMs = 60000.0 / WorldBeatClock.Bpm;
                var cycles = phase + (start - nowMs) / beatMs;
                var wait = (1 - (cycles - Math.Floor(cycles))) * beatMs;
                // A start already within a millisecond of a boundary would otherwise wait almost a
                // full beat.
                if (wait >= beatMs - 1) wait = 0;
                start += (long)wait;
            }
            self.NextClip = clip;
            self.NextStartMs = start;
            // The byte wraps from 255 to 0. Peers match a clip by the clip itself and this
            // sequence together, so a replay of the same clip counts as a new request.
            self.NextSeq = clipSequence = unchecked((byte)(clipSequence + 1));
            MarkStateDirty(nowMs);
            return true;
        }
    }

    public static void StopLocalClip(long nowMs)
    {
        lock (sync)
        {
            Promote(self, nowMs);
            self.NextClip = null;
            if (self.Clip != null && self.ClipStopMs == 0) self.ClipStopMs = nowMs;
            MarkStateDirty(nowMs);
        }
    }

    /// <summary>
    /// What this client asks its own hand rig to do -- a report about one body, not the command
    /// the world answers to.
    /// </summary>
    public static void SetLocalHand(int side, byte mode, Vector3 target, WorldVrmHandShape shape,
        WorldVrmPalm palm, long nowMs)
    {
        lock (sync)
        {
            var hand = self.Hands[side];
            // A hand-shape change alone is a rare explicit command, not per-frame motion.
            var changed = hand.Mode != mode || hand.Shape != shape || hand.Palm != palm
                || mode == 2 && hand.Target != target;
            // Leaving streamed mode, or entering it, empties the ring so interpolation never
            // blends across modes.
            if (mode != 1 || hand.Mode != mode) hand.Count = 0;
            // Frames are taken at the send rate, 45 ms apart, so the local ring matches what peers
            // receive.
            if (mode == 1 &&
                (hand.Count == 0 || nowMs - hand.LastFrameMs >= SelfHandFrameMs))
            {
                hand.Push(nowMs, target);
                hand.LastFrameMs = nowMs;
            }
            hand.Mode = mode;
            if (mode != 0) hand.Target = target;
            hand.Shape = shape;
            hand.Palm = palm;
            if (changed) MarkStateDirty(nowMs);
        }
    }

    /// <summary>
    /// The wrist's turn about the arm and its hinge bending, radians, held until replaced.
    /// </summary>
    public static void SetLocalWrist(int side, float twist, float bend, long nowMs, float swing = 0f)
    {
        lock (sync)
        {
            var hand = self.Hands[side];
            if (hand.WristTwist == twist && hand.WristBend == bend && hand.WristSwing == swing) return;
            hand.WristTwist = twist;
            hand.WristBend = bend;
            hand.WristSwing = swing;
            // a streamed hand carries its wrist in the hand packet
            if (hand.Mode != 1) MarkStateDirty(nowMs);
        }
    }

    /// <summary>What this client is doing with its hand rig, so its own renderer knows whether to blend toward the parsed targets.</summary>
    public static byte LocalHandMode(int side)
    {
        lock (sync) return self.Hands[side].Mode;
    }

    public static void SetLocalCapture(AvatarMotionCaptureWire frame, long nowMs)
    {
        lock (sync)
        {
            if (self.CaptureSource != 1)
            {
                self.CaptureSource = 1;
                MarkStateDirty(nowMs);
            }
            PushFrame(self, frame, nowMs);
            // The local ring is stamped with our own clock, so SelfDelayMs can read it back the
            // same way a remote ring is read on the sender's clock.
            self.FrameTimes[self.FrameHead] = nowMs;
        }
    }

    /// <summary>
    /// Stops the local capture source, so peers fade the captured body out.
    /// </summary>
    public static void ClearLocalCapture(long nowMs)
    {
        lock (sync)
        {
            if (self.CaptureSource == 0) return;
            self.CaptureSource = 0;
            self.FrameCount = 0;
            // ride the next state packet, so a late joiner learns too
            MarkStateDirty(nowMs);
        }
    }

    public static WorldVrmClip LocalClip
    {
        get
        {
            lock (sync) return self.NextClip ?? (self.ClipStopMs == 0 ? self.Clip : null);
        }
    }

    /// <summary>What this client sends out as its code-look limit, degrees on each axis.</summary>
    public static void SetLocalLookLimits(int yawDegrees, int pitchDegrees, long nowMs)
    {
        // The limits fit a byte and are capped at 70 and 40 degrees.
        var yaw = (byte)Math.Clamp(yawDegrees, 0, 70);
        var pitch = (byte)Math.Clamp(pitchDegrees, 0, 40);
        lock (sync)
        {
            // the client's picker may write the same limit repeatedly, and broadcasting state that
            // never changed would waste the wire
            if (self.LookYawDegrees == yaw && self.LookPitchDegrees == pitch) return;
            self.LookYawDegrees = yaw;
            self.LookPitchDegrees = pitch;
            MarkStateDirty(nowMs);
        }
    }

    public static (int Yaw, int Pitch) LocalLookLimits
    {
        get { lock (sync) return (self.LookYawDegrees, self.LookPitchDegrees); }
    }

    /// <summary>
    /// How its body answers someone else's gaze.
    /// </summary>
    public static void SetLocalBodyFollow(AvatarBodyFollow follow, long nowMs)
    {
        lock (sync)
        {
            if (self.BodyFollow == follow) return;
            self.BodyFollow = follow;
            MarkStateDirty(nowMs);
        }
    }

    public static AvatarBodyFollow LocalBodyFollow
    {
        get { lock (sync) return self.BodyFollow; }
    }

    /// <summary>What this client shows in its expressions.</summary>
    public static void SetLocalFace(WorldVrmFace face, long nowMs)
    {
        lock (sync)
        {
            if (self.Face == face) return;
            self.Face = face;
            self.FaceChangedMs = nowMs;
            MarkStateDirty(nowMs);
        }
    }

    public static WorldVrmFace LocalFace
    {
        get { lock (sync) return self.Face; }
    }

    /// <summary>What this client persistently faces toward, degrees, wrapped to (-180, 180]; eased when a duration is given.</summary>
    public static void SetLocalTurn(float degrees, long nowMs, int easeMs)
    {
        lock (sync)
        {
            var to = WrapDegrees(degrees);
            var current = TurnAt(self, nowMs);
            // The threshold is a tiny angle, 0.05 degrees. A new turn is taken
            // only when the target moves or the turn switches between eased and instant.
            if (MathF.Abs(WrapDegrees(to - self.TurnTo)) < 0.05f &&
                easeMs > 0 == self.TurnEaseMs > 0) return;
            self.TurnFrom = current;
            self.TurnTo = to;
            self.TurnStartMs = nowMs;
            self.TurnEaseMs = Math.Max(0, easeMs);
            MarkStateDirty(nowMs);
        }
    }

    public static float LocalTurnDegrees(long nowMs)
    {
        lock (sync) return TurnAt(self, nowMs);
    }

    /// <summary>
    /// Where the turn is right now, eased in and out over the turn's duration along the shorter arc.
    /// </summary>
    static float TurnAt(Track t, long nowMs)
    {
        if (t.TurnEaseMs <= 0) return t.TurnTo;
        var p = Math.Clamp((float)(nowMs - t.TurnStartMs) / t.TurnEaseMs, 0f, 1f);
        if (p >= 1f) return t.TurnTo;
        // A cubic ease in and out: half the time covers half the angle, and it is slow at both
        // ends.
        var eased = p < 0.5f ? 4f * p * p * p : 1f - MathF.Pow(-2f * p + 2f, 3) / 2f;
        // Eases along the shorter arc. From 170 to -170 the wrapped difference is -20, not 340, so
        // the avatar turns 20 degrees through 180.
        return WrapDegrees(t.TurnTo + WrapDegrees(t.TurnFrom - t.TurnTo) * (1f - eased));
    }

    static float WrapDegrees(float degrees)
    {
        // A NaN or infinite angle becomes 0 so it cannot spread through the turn state.
        if (!float.IsFinite(degrees)) return 0;
        degrees %= 360f;
        if (degrees > 180f) degrees -= 360f;
        else if (degrees <= -180f) degrees += 360f;
        return degrees;
    }

    /// <summary>A body that cannot be followed right now (Blocked, or not in the room) keeps the neutral default, which is what it is rendered as anyway.</summary>
    public static AvatarBodyFollow BodyFollow(string userId)
    {
        if (Blocked) return AvatarBodyFollow.Default;
        lock (sync) return (userId.Length > 0 && userId == selfId ? self :
            tracks.GetValueOrDefault(userId))?.BodyFollow ?? AvatarBodyFollow.Default;
    }

    /// <summary>The (yaw, pitch) code-look scales the director applies: input travel over output travel.</summary>
    public static (float Yaw, float Pitch) LookScales(string userId)
    {
        if (Blocked) return (1f, 1f);
        lock (sync)
        {
            var track = userId.Length > 0 && userId == selfId ? self :
                tracks.GetValueOrDefault(userId);
            if (track == null) return (1f, 1f);
            // Scales are relative to the defaults: a yaw limit of 70 gives 2.
            return (track.LookYawDegrees / 35f,
                track.LookPitchDegrees / 18f);
        }
    }

    private static bool stateDirty;
    private static long stateDirtyAtMs;
    private static int stateRepeats;
    private static long lastStateSentMs;
    private static long idleSinceMs;

    private static void MarkStateDirty(long nowMs)
    {
        stateDirty = true;
        stateDirtyAtMs = nowMs;
        stateRepeats = 0;
        idleSinceMs = 0;
    }

    /// <summary>
    /// The replaced-window freshness rule, for one per-sender sequence.
    ///
    /// Ahead is fresh. Equal-or-behind is stale -- unless it has gone past
    /// <see cref="SequenceRestartGap"/> back, which only a peer that restarted reads as. A stream
    /// silent for <see cref="SequenceStaleMs"/> is accepted again whatever its sequence.
    /// </summary>
    internal static bool AcceptSequence(bool seen, ushort sequence, ushort last, long lastHeardMs, long nowMs)
    {
        // A ushort sequence wraps, so a jump back is read as a signed 16-bit difference. Sequence
        // 10 after 65530 is ahead; sequence 5 after 100 is -95, past the gap of 64, and is taken
        // as a restarted peer rather than as a late packet.
        return !seen || AvatarMotionProtocol.IsNewer(sequence, last) ||
            unchecked((short)(sequence - last)) < -SequenceRestartGap ||
            nowMs - lastHeardMs > SequenceStaleMs;
    }

    static Track? Remote(string userId, long nowMs)
    {
        if (userId.Length == 0 || userId == selfId) return null;
        // A userId already known returns its track without looking at the limit.
        if (tracks.TryGetValue(userId, out var existing)) return existing;
        // Bounded, and cheaply: the stale ones go first, because that is exactly what a flood of
        // invented names cannot be and a collection of departed bodies is.
        if (tracks.Count >= MaxTracks) ExpireLocked(nowMs, FollowFreshMs);
        return tracks.Count >= MaxTracks ? null : tracks[userId] = new Track();
    }

    public static void ReceiveState(string userId, ushort sequence, in AvatarMotionStateWire state, long nowMs)
    {
        lock (sync)
        {
            if (Remote(userId, nowMs) is not { } t) return;
            if (!AcceptSequence(t.StateSeen, sequence, t.StateSeq, t.LastHeardMs, nowMs)) return;
            t.StateSeen = true;
            t.StateSeq = sequence;
            t.LastHeardMs = nowMs;
            t.LookYawDegrees = state.LookYawDegrees;
            t.LookPitchDegrees = state.LookPitchDegrees;
            t.BodyFollow = state.BodyFollow;
            t.NoGrab = state.NoGrab;
            t.IdlePose = (WorldVrmIdlePose)state.IdlePose;
            t.IdleSet = state.IdleSet | ((uint)state.IdleSetMore << 16);
            t.Style = WorldVrmMotionStyles.FromWire(state.Style);
            if (state.TalkKnown)
            {
                t.TalkPosture = state.TalkPosture;
                t.TalkLeft = state.TalkLeft;
                t.TalkMic = state.TalkMic;
                // rebased once per new pulse: a resent one-shot maps to nearly the same start, so
                // the epsilon spares every real beat and only refuses the repeat
                if (state.TalkBeatMs != ushort.MaxValue)
                {
                    // The wire carries how long ago the pulse began, so its start on our clock is
                    // now minus that age. The same pulse resent in later packets maps to within
                    // 120 ms of the start it already has and is refused.
                    var sent = nowMs - state.TalkBeatMs;
                    if (t.TalkBeatSentStartMs == long.MinValue ||
                        Math.Abs(sent - t.TalkBeatSentStartMs) > 120)
                    {
                        t.TalkBeatSentStartMs = sent;
                        // A pulse heard late (over 150 ms) keeps its age and is not restarted, so
                        // a duplicate arriving after the beat has ended cannot play it again.
                        t.TalkBeatStartMs = state.TalkBeatMs <= 150 ? nowMs : sent;
                    }
                }
                t.TalkKnown = true;
            }
            else t.TalkKnown = false;
            if ((byte)t.Face != state.Face) t.FaceChangedMs = nowMs;
            // packets from before this field leave it where it was
            if (state.TurnKnown)
            {
                // The turn arrives in tenths of a degree: 1800 is 180 degrees.
                var turn = WrapDegrees(state.TurnTenths / 10f);
                // A change below 0.05 degrees is ignored so restated state packets do not restart
                // the ease.
                if (MathF.Abs(WrapDegrees(turn - t.TurnTo)) >= 0.05f)
                {
                    t.TurnFrom = TurnAt(t, nowMs);
                    t.TurnTo = turn;
                    t.TurnStartMs = nowMs;
                    t.TurnEaseMs = state.TurnSlow ? TurnSlowMs : TurnFollowMs;
                }
            }
            t.Face = (WorldVrmFace)state.Face;
            // absent is 0
            if (state.IdleNowPose != 0)
            {
                var pose = (WorldVrmIdlePose)state.IdleNowPose;
                var poseStart = nowMs - state.IdleNowPoseMs;
                // The pose start is resynced only when the pose changes or drifts more than 250
                // ms, so the follower's animation is not jolted by every packet.
                if (!t.IdleNowKnown || t.IdleNowPose != pose ||
                    Math.Abs(t.IdleNowPoseStartMs - poseStart) > IdleNowResyncMs)
                    t.IdleNowPoseStartMs = poseStart;
                t.IdleNowPose = pose;
                // On the wire 0 means no fidget, so each fidget index is sent one higher.
                // Subtracting 1 turns a 0 back into -1.
                var fidget = state.IdleNowFidget - 1;
                var fidgetStart = nowMs - state.IdleNowFidgetMs;
                if (fidget >= 0)
                {
                    if (t.IdleNowFidget != fidget ||
                        Math.Abs(t.IdleNowFidgetStartMs - fidgetStart) > IdleNowResyncMs)
                        t.IdleNowFidgetStartMs = fidgetStart;
                }
                t.IdleNowFidget = fidget;
                t.IdleNowKnown = true;
            }
            else t.IdleNowKnown = false;
            if (state.LivelyKnown)
            {
                var quirk = (WorldVrmMotion.IdleQuirk)state.Quirk;
                var quirkStart = nowMs - state.QuirkMs;
                if (quirk != WorldVrmMotion.IdleQuirk.None)
                {
                    if (!t.LivelyKnown || t.Quirk != quirk ||
                        Math.Abs(t.QuirkStartMs - quirkStart) > IdleNowResyncMs)
                        t.QuirkStartMs = quirkStart;
                }
                t.Quirk = quirk;
                t.GlanceLeft = state.GlanceLeft;
                t.WeightTarget = state.WeightTarget / 100f;
                if (state.BlinkMs != ushort.MaxValue)
                {
                    // the per-packet delta rebases the clock only once when it moves -- the
                    // epsilon here is what stops every packet's quantization error from
                    // re-blinking the player; the late allowance keeps a duplicate that arrives
                    // after its blink has ended from restarting it
                    var sentStart = nowMs - state.BlinkMs;
                    // Each state packet restates the blink with its age. Only a start more than
                    // 120 ms from the last one counts as a new blink, which keeps quantization
                    // noise from re-blinking the avatar.
                    if (t.BlinkSentStartMs == long.MinValue ||
                        Math.Abs(sentStart - t.BlinkSentStartMs) > BlinkSameMs)
                    {
                        t.BlinkSentStartMs = sentStart;
                        // Only a blink that is still young starts here; an older one updates the
                        // memory without blinking, so a blink that has already ended is not
                        // replayed.
                        if (state.BlinkMs <= BlinkLateMs) t.BlinkStartMs = nowMs;
                    }
                }
                t.LivelyKnown = true;
            }
            else t.LivelyKnown = false;
            var remoteClip = state.ClipSource == 1
                ? WorldVrmClips.Find(state.ClipNumber) : null;
            // A clip number not found locally is treated like no clip.
            if (remoteClip is null)
            {
                // cleared only by what the host explicitly sends
                t.NextClip = null;
                if (t.Clip != null && t.ClipStopMs == 0) t.ClipStopMs = nowMs;
            }
            else
            {
                var start = nowMs - state.ElapsedMs;
                var stopStart = state.Stopping ? nowMs - state.StoppedForMs : 0;
                // The same clip under the same request only has its start moved, and only when it
                // drifts more than 250 ms. Small timing noise from each state packet would
                // otherwise make the remote clip jitter.
                if (ReferenceEquals(t.Clip, remoteClip) && t.ClipSeq == state.ClipSequence)
                {
                    if (Math.Abs(t.ClipStartMs - start) > IdleNowResyncMs) t.ClipStartMs = start;
                    if (state.Stopping && t.ClipStopMs == 0) t.ClipStopMs = stopStart;
                }
                else if (ReferenceEquals(t.NextClip, remoteClip) && t.NextSeq == state.ClipSequence)
                {
                    // still waiting and still the same request: track the host's restated offset
                    if (Math.Abs(t.NextStartMs - start) > IdleNowResyncMs)
                        t.NextStartMs = start;
                }
                else if (state.Stopping && state.StoppedForMs >= ClipFadeOut * 1000)
                {
                    // already faded out on the host; nothing to start
                }
                else if (remoteClip.Loop || state.ElapsedMs < remoteClip.Duration * 1000f)
                {
                    if (t.Clip != null && t.ClipStopMs == 0) t.ClipStopMs = nowMs;
                    t.NextClip = remoteClip;
                    t.NextStartMs = start;
                    t.NextSeq = state.ClipSequence;
                }
            }
            ApplyHandState(t.Hands[0], in state.Left, nowMs);
            ApplyHandState(t.Hands[1], in state.Right, nowMs);
            t.CaptureSource = state.CaptureSource;
            // A cleared capture source drops the buffered frames so a later capture cannot blend
            // from stale poses.
            if (state.CaptureSource == 0) t.FrameCount = 0;
        }
    }

    static void ApplyHandState(HandTrack hand, in AvatarMotionHandWire wire, long nowMs)
    {
        hand.Mode = wire.Mode;
        hand.Shape = ShapeOf(wire.Shape);
        hand.Palm = PalmOf(wire);
        // The wire quantizes the wrist at half scale; doubling restores radians.
        hand.WristTwist = wire.WristTwist * 2f;
        hand.WristBend = wire.WristBend * 2f;
        hand.WristSwing = wire.WristSwing * 2f;
        if (wire.Mode == 2)
        {
            hand.Target = wire.Target;
            hand.Count = 0;
            return;
        }
        // A stale streamed hand (silent 300 ms) or one with no frames takes the state's target
        // directly until hand packets resume.
        if (wire.Mode == 1 &&
            (hand.Count == 0 || nowMs - hand.LastFrameMs > 300))
        {
            hand.Target = wire.Target;
            hand.Count = 0;
        }
    }

    /// <summary>The hand packet: the sender's own claimed clock and a target per hand.</summary>
    public static void ReceiveHand(string userId, ushort sequence, uint senderMs,
        in AvatarMotionHandWire left, in AvatarMotionHandWire right, long nowMs)
    {
        lock (sync)
        {
            if (Remote(userId, nowMs) is not { } t) return;
            if (!AcceptSequence(t.HandSeen, sequence, t.HandSeq, t.LastHeardMs, nowMs)) return;
            t.HandSeen = true;
            t.HandSeq = sequence;
            t.LastHeardMs = nowMs;
            t.NoteSenderTime(nowMs, senderMs);
            ReceiveHandFrame(t.Hands[0], in left, senderMs, nowMs);
            ReceiveHandFrame(t.Hands[1], in right, senderMs, nowMs);
        }
    }

    /// <summary>
    /// One hand's frame, timed on the <i>sender's</i> clock; a passive hand keeps no frame.
    /// </summary>
    static void ReceiveHandFrame(HandTrack hand, in AvatarMotionHandWire wire, uint senderMs, long nowMs)
    {
        hand.Mode = wire.Mode;
        hand.Shape = ShapeOf(wire.Shape);
        hand.Palm = PalmOf(wire);
        hand.WristTwist = wire.WristTwist * 2f;
        hand.WristBend = wire.WristBend * 2f;
        hand.WristSwing = wire.WristSwing * 2f;
        // A passive hand keeps no frames, so its ring and the last frame time are left as they
        // were.
        if (wire.Mode == 0) return;
        hand.Target = wire.Target;
        hand.Push(senderMs, wire.Target);
        hand.LastFrameMs = nowMs;
    }

    public static void ReceiveCapture(string userId, ushort sequence, AvatarMotionCaptureWire frame, long nowMs)
    {
        lock (sync)
        {
            if (Remote(userId, nowMs) is not { } t) return;
            if (!AcceptSequence(t.CaptureSeen, sequence, t.CaptureSeq, t.LastHeardMs, nowMs)) return;
            t.CaptureSeen = true;
            t.CaptureSeq = sequence;
            t.LastHeardMs = nowMs;
            t.NoteSenderTime(nowMs, frame.SenderMs);
            if (t.CaptureSource == 0)
                t.CaptureSource = 1;
            PushFrame(t, frame, nowMs);
        }
    }

    private static void PushFrame(Track t, AvatarMotionCaptureWire frame, long nowMs)
    {
        // The head advances before writing, so the head always holds the newest frame.
        t.FrameHead = (t.FrameHead + 1) % RingSize;
        frame.CopyTo(t.Frames[t.FrameHead]);
        t.FrameTimes[t.FrameHead] = frame.SenderMs;
        t.FrameCount = Math.Min(t.FrameCount + 1, RingSize);
        t.FrameCounter++;
        t.LastFrameMs = nowMs;
    }

    static WorldVrmHandShape ShapeOf(byte value)
    {
        // Shape values above 7 fall back to Relaxed.
        return value > 7
            ? WorldVrmHandShape.Relaxed : (WorldVrmHandShape)value;
    }

    static void ExpireLocked(long nowMs, long olderThanMs)
    {
        List<string>? stale = null;
        foreach (var (id, t) in tracks)
        {
            // Entries heard within olderThanMs are kept.
            if (nowMs - t.LastHeardMs <= olderThanMs) continue;
            (stale ??= []).Add(id);    // the common case -- a full room, nothing stale -- allocates nothing
        }
        if (stale != null) foreach (var id in stale) tracks.Remove(id);
    }

    /// <summary>
    /// Builds the overlay for <paramref name="userId"/> at <paramref name="nowMs"/>.
    /// Returns false when there is nothing to show, so the caller can skip a call that would
    /// otherwise cost more than the motion it is contributing.
    /// </summary>
    public static bool Fill(string userId, long nowMs, long unixNowMs, WorldVrmMotionOverlay overlay)
    {
        overlay.Clear();
        if (Blocked) return false;
        lock (sync)
        {
            FillGrabs(userId, nowMs, overlay);
            var t = userId.Length > 0 && userId == selfId ? self :
                tracks.GetValueOrDefault(userId);
            if (t == null) return overlay.Any;
            var remote = !ReferenceEquals(t, self);
            // The step is capped, so after a long gap between fills the fades
            // advance by no more than 0.25 s at once rather than jumping.
            var dt = t.LastFillMs == 0 ? 0f : Math.Clamp((nowMs - t.LastFillMs) / 1000f, 0, 0.25f);
            t.LastFillMs = nowMs;
            // a silent remote's last captured state would otherwise hold the body in the air
            var stale = remote && nowMs - t.LastHeardMs > StreamTimeoutMs * 3;

            FillClip(t, nowMs, unixNowMs, overlay);
            for (var i = 0; i < 2; i++) FillHand(t, i, nowMs, dt, remote, stale, overlay.Hands[i]);
            FillCapture(t, nowMs, dt, remote, overlay);
            FillFace(t, dt, stale, overlay);
            overlay.TurnDegrees = TurnAt(t, nowMs);
        }
        return overlay.Any;
    }

    static void FillFace(Track t, float dt, bool silent, WorldVrmMotionOverlay o)
    {
        // A silent remote fades its face out along with its hands.
        var target = silent ? null : WorldVrmFaces.Expression(t.Face);
        var any = false;
        for (var i = 0; i < t.FaceWeights.Length; i++)
        {
            var step = dt / FaceFade;
            t.FaceWeights[i] = target == (WorldVrmExpression)i
                ? MathF.Min(1f, t.FaceWeights[i] + step)
                : MathF.Max(0f, t.FaceWeights[i] - step);
            o.FaceExpressions[i] = t.FaceWeights[i];
            any |= t.FaceWeights[i] > 0f;
        }
        o.FaceActive = any;
        // Expressions override the clip's face only when the face changed after the clip began.
        o.FaceOverClip = t.Clip != null && t.FaceChangedMs != long.MinValue &&
            t.FaceChangedMs >= t.ClipStartMs;
    }

    static void FillClip(Track t, long nowMs, long unixNowMs, WorldVrmMotionOverlay o)
    {
        Promote(t, nowMs);
        if (t.Clip is not { } clip) return;
        var elapsed = (nowMs - t.ClipStartMs) / 1000f;
        if (elapsed < 0) return;
        // Smoothstep over 0.25 s of fade-in.
        var weight = Smooth(elapsed / ClipFadeIn);
        if (!clip.Loop)
        {
            // A one-shot past its length is dropped, and so is the clip after its stop fade.
            if (elapsed >= clip.Duration) { t.Clip = null; return; }
            // a non-looping clip fades out over its own tail
            weight = MathF.Min(weight, Smooth((clip.Duration - elapsed) / ClipFadeOut));
        }
        if (t.ClipStopMs != 0)
        {
            // The fade-out runs for 0.3 s from the stop time and then clears the clip.
            var fade = (nowMs - t.ClipStopMs) / 1000f;
            if (fade >= ClipFadeOut) { t.Clip = null; return; }
            weight = MathF.Min(weight, 1f - Smooth(fade / ClipFadeOut));
        }
        var time = elapsed;
        if (clip.BeatsPerCycle > 0)
        {
            // A looping clip with a period is sampled from the shared beat clock, so every client
            // shows the same pose at the same moment.
            if (WorldBeatClock.TryCyclePhase(unixNowMs, clip.BeatsPerCycle, out var phase))
                time = phase * clip.Duration;
        }
        o.Clip = clip;
        o.ClipTime = time;
        o.ClipWeight = weight;
    }

    static void FillHand(Track t, int side, long nowMs, float dt, bool remote, bool silent,
        WorldVrmArmTarget o)
    {
        var hand = t.Hands[side];
        var engaged = hand.Mode != 0 && !silent;
        hand.Weight = engaged
            ? MathF.Min(1f, hand.Weight + dt / HandFadeIn)
            : MathF.Max(0f, hand.Weight - dt / HandFadeOut);
        if (hand.Weight <= 0f) return;

        // captured frames are timestamped on the sender's clock, so display time has to be too
        var target = hand.Target;
        // Only a streamed hand reads from the ring; a placed hand shows its target as it stands.
        if (hand.Mode == 1 && hand.Count > 0)
        {
            if (remote
                ? t.OffsetKnown
                : SelfDelayMs > 0)
            {
                // Remote frames are read at our time minus the clock offset minus the display
                // delay, which maps onto the sender's own clock so the ring can be read.
                target = Interpolate(hand, remote
                    ? nowMs - t.OffsetMs - RemoteDelayMs
                    : nowMs - SelfDelayMs);
            }
        }

        o.Weight = hand.Weight;
        o.Target = target;
        o.Shape = hand.Shape;
        o.Palm = hand.Palm;
        o.WristTwist = hand.WristTwist;
        o.WristBend = hand.WristBend;
        o.WristSwing = hand.WristSwing;
    }

    /// <summary>
    /// Linear blend between the ring entries straddling <paramref name="senderTime"/>.
    /// Holds the boundary value when asked for a time outside the buffered window rather than
    /// extrapolating: these packets stop entirely when a stretch does, and a value invented past
    /// the last one heard is exactly how a dead stretch gets replayed.
    /// </summary>
    static Vector3 Interpolate(HandTrack hand, long senderTime)
    {
        // Walks the ring oldest to newest on the sender's clock. With Count 3 and Head 1 the
        // oldest slot is (1 - 3 + 1 + 32) % 32 = 31, so the pair straddling a time is found
        // without the ring ever being unrolled.
        var newest = hand.Head;
        var oldest = (hand.Head - hand.Count + 1 + RingSize) % RingSize;
        if (senderTime >= hand.Times[newest]) return hand.Targets[newest];
        if (senderTime <= hand.Times[oldest]) return hand.Targets[oldest];
        for (var i = 0; i < hand.Count - 1; i++)
        {
            var a = (oldest + i) % RingSize;
            var b = (a + 1) % RingSize;
            if (senderTime > hand.Times[b]) continue;
            var span = hand.Times[b] - hand.Times[a];
            var t = span > 0 ? (float)(senderTime - hand.Times[a]) / span : 1f;
            return Vector3.Lerp(hand.Targets[a], hand.Targets[b], t);
        }
        return hand.Targets[newest];
    }

    /// <summary>
    /// The captured body's latest frame for one avatar, or -- when a display delay is on --
    /// the pair bracketing that time on the <i>sender's</i> own clock.
    /// </summary>
    static void FillCapture(Track t, long nowMs, float dt, bool remote, WorldVrmMotionOverlay o)
    {
        var capturing = t.CaptureSource != 0 &&
            t.FrameCount > 0 && nowMs - t.LastFrameMs < StreamTimeoutMs;
        // The capture fades in over ClipFadeIn and out over half a second once frames stop for
        // StreamTimeoutMs.
        t.CaptureWeight = capturing
            ? MathF.Min(1f, t.CaptureWeight + dt / ClipFadeIn)
            : MathF.Max(0f, t.CaptureWeight - dt / 0.5f);
        if (t.CaptureWeight <= 0 || t.FrameCount == 0) return;

        var newest = t.Frames[t.FrameHead];
        AvatarMotionCaptureWire? next = null;
        var blend = 0f;
        // The blended pair needs at least two frames and a clock mapping; otherwise the newest
        // frame is shown.
        if ((remote
                ? t.OffsetKnown
                : SelfDelayMs > 0) && t.FrameCount > 1)
        {
            var target = remote
                ? nowMs - t.OffsetMs - RemoteDelayMs
                : nowMs - SelfDelayMs;
            var oldest = (t.FrameHead - t.FrameCount + 1 + RingSize) % RingSize;
            // A time older than the buffered window holds the oldest frame. A time newer than all
            // of them finds no pair and keeps the newest, so nothing is extrapolated.
            if (target <= t.FrameTimes[oldest])
            {
                newest = t.Frames[oldest];
            }
            else
            {
                for (var i = 0; i < t.FrameCount - 1; i++)
                {
                    var a = (oldest + i) % RingSize;
                    var b = (a + 1) % RingSize;
                    if (target > t.FrameTimes[b]) continue;
                    var span = t.FrameTimes[b] - t.FrameTimes[a];
                    newest = t.Frames[a];
                    next = t.Frames[b];
                    blend = span > 0 ? (float)(target - t.FrameTimes[a]) / span : 1f;
                    break;
                }
            }
        }

        o.CaptureWeight = t.CaptureWeight;

        for (var i = 0; i < CaptureBones.Length; i++)
        {
            // A bone missing from the frame's mask leaves the overlay untouched, so the avatar's
            // own recipe supplies it.
            if ((newest.BoneMask & (1u << i)) == 0) continue;
            var rotation = newest.Rotations[i];
            // slerp only ever toward a quaternion that was actually part of a frame
            if (next is not null && (next.BoneMask & (1u << i)) != 0)
                rotation = Quaternion.Slerp(rotation, next.Rotations[i], blend);
            var bone = (byte)CaptureBones[i];
            o.CaptureRotations[bone] = rotation;
            o.CaptureHasBone[bone] = true;
        }

        for (var i = 0; i < 10; i++)
        {
            // 255 marks a finger that was not captured; curl is otherwise 0..254 mapped to 0..1.
            if (newest.FingerCurl[i] == 255) continue;
            var curl = newest.FingerCurl[i] / 254f;
            if (next is not null && next.FingerCurl[i] != 255)
                curl += (next.FingerCurl[i] / 254f - curl) * blend;
            o.CaptureFingerCurl[i] = curl;
        }

        for (var i = 0; i < CaptureExpressions.Length; i++)
        {
            if ((newest.ExpressionMask & (1u << i)) == 0) continue;
            var weight = newest.Expressions[i] / 255f;
            if (next is not null && (next.ExpressionMask & (1u << i)) != 0)
                weight += (next.Expressions[i] / 255f - weight) * blend;
            var expression = (byte)CaptureExpressions[i];
            o.CaptureExpressions[expression] = weight;
            o.CaptureHasExpression[expression] = true;
        }

        if (newest.HasEyes)
        {
            o.CaptureHasEyes = true;
            o.CaptureEyeYaw = next is { HasEyes: true } ? newest.EyeYaw + (next.EyeYaw - newest.EyeYaw) * blend : newest.EyeYaw;
            o.CaptureEyePitch = next is { HasEyes: true } ? newest.EyePitch + (next.EyePitch - newest.EyePitch) * blend : newest.EyePitch;
        }
    }

    /// <summary>The same ease /vrm uses to take over the copied body.</summary>
    static float Smooth(float x)
    {
        // Inputs outside 0..1 are clamped; 0.5 gives 0.5, 0.25 gives about 0.16.
        x = Math.Clamp(x, 0f, 1f);
        return x * x * (3f - 2f * x);
    }

    /// <summary>
    /// Returns false when there is nothing worth sending, which is most ticks and every room that
    /// has never been used, so idle hosts do not broadcast.
    /// </summary>
    public static bool TryBuildState(long nowMs, Span<byte> dest, out int length)
    {
        length = 0;
        if (Blocked) return false;
        lock (sync)
        {
            var state = LocalStateLocked(nowMs);
            // 35 and 18 are the default look limits, the same numbers LookScales divides by; only
            // a change from them counts as active.
            var active = state.ClipSource != 0 ||
                state.Left.Mode != 0 || state.Right.Mode != 0 ||
                state.CaptureSource != 0 || state.Face != 0 ||
                state.TurnTenths != 0 || state.NoGrab || state.IdlePose != 0 ||
                state.Style != 0 || state.TalkPosture ||
                state.LookYawDegrees != 35 ||
                state.LookPitchDegrees != 18 ||
                state.BodyFollow != AvatarBodyFollow.Default ||
                state.IdleNowPose != 0;
            if (active) idleSinceMs = 0; else if (idleSinceMs == 0) idleSinceMs = nowMs;

            bool send;
            if (stateDirty)
            {
                // the change itself, then one repeat at least 100 ms after it
                send = stateRepeats == 0 || nowMs - stateDirtyAtMs >= 100;
                if (send && ++stateRepeats >= 2) stateDirty = false;
            }
            else
            {
                // keepalive once a second while anything is shown, and for a short trail after
                // everything went idle
                send = nowMs - lastStateSentMs >= StateKeepaliveMs &&
                    (active || nowMs - idleSinceMs < StateTrailMs);
            }
            if (!send) return false;
            lastStateSentMs = nowMs;
            length = AvatarMotionProtocol.EncodeState(dest, ++stateSequence, in state);
            return true;
        }
    }

    /// <summary>
    /// The authoritative state packet. A zero-filled struct is exactly the absent state -- mode 0
    /// per hand, mask 0 -- so nothing below restates it.
    /// </summary>
    private static AvatarMotionStateWire LocalStateLocked(long nowMs)
    {
        AvatarMotionStateWire state = default;
        Promote(self, nowMs);
        var source = self.NextClip ?? self.Clip;
        if (source != null)
        {
            var queued = self.NextClip != null;
            var start = queued ? self.NextStartMs : self.ClipStartMs;
            // A finished clip is left out, so peers see no clip rather than one that has already
            // ended.
            var finished = (!queued && !source.Loop && nowMs - start >= source.Duration * 1000f) ||
                (!queued && self.ClipStopMs != 0 && nowMs - self.ClipStopMs >= ClipFadeOut * 1000);
            if (!finished)
            {
                state.ClipSource = 1;
                state.ClipNumber = source.Number;
                state.ClipSequence = queued ? self.NextSeq : self.ClipSeq;
                // A queued clip has a negative elapsed time, which tells peers how long to wait
                // before starting it.
                state.ElapsedMs = (int)Math.Clamp(nowMs - start, int.MinValue, int.MaxValue);
                state.Stopping = !queued && self.ClipStopMs != 0;
                state.StoppedForMs = state.Stopping ? (int)(nowMs - self.ClipStopMs) : 0;
            }
        }
        state.Left = HandWire(self.Hands[0]);
        state.Right = HandWire(self.Hands[1]);
        state.CaptureSource = self.CaptureSource;
        state.LookYawDegrees = self.LookYawDegrees;
        state.LookPitchDegrees = self.LookPitchDegrees;
        state.BodyFollow = self.BodyFollow;
        state.Face = (byte)self.Face;
        state.TurnKnown = true;
        // Tenths in a short, clamped to a half turn either way: 90.04 degrees goes out as 900.
        state.TurnTenths = (short)Math.Clamp(MathF.Round(self.TurnTo * 10f), -1800, 1800);
        // The slow flag is sent only while a long ease is still running, so peers ease over
        // TurnSlowMs only for a turn that is still underway.
        state.TurnSlow = self.TurnEaseMs >= TurnSlowMs &&
            nowMs - self.TurnStartMs < self.TurnEaseMs;
        state.NoGrab = self.NoGrab;
        state.IdlePose = (byte)self.IdlePose;
        state.IdleSet = (ushort)(self.IdleSet & 0xFFFF);
        state.IdleSetMore = (ushort)(self.IdleSet >> 16);
        state.Style = (byte)self.Style;
        state.TalkBeatMs = ushort.MaxValue;
        if (self.TalkKnown)
        {
            state.TalkKnown = true;
            state.TalkPosture = self.TalkPosture;
            state.TalkLeft = self.TalkLeft;
            state.TalkMic = self.TalkMic;
            // a pulse still inside its window is repeated with its growing age; once past it
            // the packet simply leaves the mapping where it has settled
            var age = self.TalkBeatStartMs == long.MinValue
                ? long.MaxValue : nowMs - self.TalkBeatStartMs;
            // A pulse is sent with its age for 600 ms, then dropped, and receivers keep the start
            // they have already mapped.
            if (age >= 0 && age < TalkBeatSendMs)
                state.TalkBeatMs = (ushort)age;
        }
        // what this model is doing right now, only for poses that are shown
        if (self.IdleNowKnown && WorldVrmIdlePoses.IsShownPose(self.IdleNowPose))
        {
            state.IdleNowPose = (byte)self.IdleNowPose;
            state.IdleNowPoseMs = (ushort)Math.Clamp(nowMs - self.IdleNowPoseStartMs, 0, 65535);
            // A fidget index must fit the +1 encoding in a byte; only indices 0 to 9 are sent.
            if (self.IdleNowFidget >= 0 && self.IdleNowFidget < 10)
            {
                state.IdleNowFidget = (byte)(self.IdleNowFidget + 1);
                state.IdleNowFidgetMs = (ushort)Math.Clamp(nowMs - self.IdleNowFidgetStartMs, 0, 65535);
            }
        }
        state.BlinkMs = ushort.MaxValue;
        if (self.LivelyKnown)
        {
            state.LivelyKnown = true;
            var quirkAge = nowMs - self.QuirkStartMs;
            if (self.Quirk != WorldVrmMotion.IdleQuirk.None &&
                quirkAge >= 0 && quirkAge < QuirkSendMs)
            {
                state.Quirk = (byte)self.Quirk;
                state.QuirkMs = (ushort)quirkAge;
                state.GlanceLeft = self.GlanceLeft;
            }
            state.WeightTarget = (sbyte)Math.Clamp(
                MathF.Round(self.WeightTarget * 100f), -100f, 100f);
            var blinkAge = self.BlinkStartMs == long.MinValue
                ? long.MaxValue : nowMs - self.BlinkStartMs;
            // The blink age rides each packet for one second, long enough that a lost packet is
            // covered by the next keepalive.
            if (blinkAge >= 0 && blinkAge < BlinkSendMs)
                state.BlinkMs = (ushort)blinkAge;
        }
        return state;
    }

    private static AvatarMotionHandWire HandWire(HandTrack hand)
    {
        AvatarMotionHandWire wire = default;
        wire.Mode = hand.Mode;
        wire.Target = hand.Mode == 0 ? default : hand.Target;
        wire.Shape = (byte)hand.Shape;
        wire.PalmToCamera = hand.Palm switch
        {
            WorldVrmPalm.Camera => true,
            WorldVrmPalm.Auto => hand.Target.Y > 0.1f,
            WorldVrmPalm.AutoFlipped => hand.Target.Y <= 0.1f,
            _ => false
        };
        wire.PalmAuto = hand.Palm is WorldVrmPalm.Auto or WorldVrmPalm.AutoFlipped;
        wire.PalmFlipped = hand.Palm == WorldVrmPalm.AutoFlipped;
        wire.WristTwist = hand.Mode == 0 ? (sbyte)0 : AvatarMotionProtocol.QuantizeWrist(hand.WristTwist);
        wire.WristBend = hand.Mode == 0 ? (sbyte)0 : AvatarMotionProtocol.QuantizeWrist(hand.WristBend);
        wire.WristSwing = hand.Mode == 0 ? (sbyte)0 : AvatarMotionProtocol.QuantizeWrist(hand.WristSwing);
        return wire;
    }

    /// <summary>
    /// Decodes the sender's palm bits. The to-camera bit alone cannot tell the four combinations
    /// apart, which is why the auto variants carry their own bits.
    /// </summary>
    internal static WorldVrmPalm PalmOf(in AvatarMotionHandWire wire)
    {
        if (!wire.PalmAuto) return wire.PalmToCamera ? WorldVrmPalm.Camera : WorldVrmPalm.Free;
        return wire.PalmFlipped ? WorldVrmPalm.AutoFlipped : WorldVrmPalm.Auto;
    }

    /// <summary>
    /// Returns false when no hand is in the streamed mode, or the one that is has nothing new
    /// to send -- so a host with nothing to relay spends nothing on it.
    /// </summary>
    public static bool TryBuildHand(long nowMs, Span<byte> dest, out int length)
    {
        length = 0;
        if (Blocked) return false;
        lock (sync)
        {
            var left = self.Hands[0];
            var right = self.Hands[1];
            // Only mode 1, the streamed hand, uses hand packets; other modes ride the state
            // packet.
            if (left.Mode != 1 && right.Mode != 1) return false;
            if (nowMs - lastHandSentMs < SelfHandFrameMs) return false;

            var wrist = new Vector4(left.WristTwist, left.WristBend, right.WristTwist, right.WristBend);
            var swing = new Vector2(left.WristSwing, right.WristSwing);
            // An unchanged hand is resent every 250 ms, so a late joiner still learns it.
            if (Vector3.DistanceSquared(left.Target, lastSentLeft) <= 1e-6f &&
                Vector3.DistanceSquared(right.Target, lastSentRight) <= 1e-6f &&
                wrist == lastSentWrist && swing == lastSentSwing && nowMs - lastHandSentMs < 250) return false;

            lastHandSentMs = nowMs;
            lastSentLeft = left.Target;
            lastSentRight = right.Target;
            lastSentWrist = wrist;
            lastSentSwing = swing;
            length = AvatarMotionProtocol.EncodeHand(
                dest, ++handSequence, (uint)nowMs, HandWire(left), HandWire(right));
            return true;
        }
    }

    public static bool TryBuildCapture(long nowMs, int intervalMs, Span<byte> dest, out int length)
    {
        length = 0;
        if (Blocked) return false;
        lock (sync)
        {
            // a new frame goes out at the given interval; the last frame is repeated only every
            // 500 ms, so a late joiner still learns it
            if (self.CaptureSource == 0 || self.FrameCount == 0) return false;
            // A capture with no new frame for a second stops sending, so peers time it out and
            // fade it.
            if (nowMs - self.LastFrameMs > StreamTimeoutMs) return false;
            var fresh = self.FrameCounter != lastCaptureSentFrame;
            // The 5 ms margin keeps a tick that lands a little early from slipping a whole
            // interval.
            if (nowMs - lastCaptureSentMs < (fresh ? intervalMs - 5 : 500)) return false;
            lastCaptureSentMs = nowMs;
            lastCaptureSentFrame = self.FrameCounter;
            var frame = self.Frames[self.FrameHead];
            // Stamped at send time so each peer's offset measures the path from this send.
            frame.SenderMs = (uint)nowMs;   // what our peers' offsets are computed against
            length = AvatarMotionProtocol.EncodeCapture(dest, ++captureSequence, frame);
            return true;
        }
    }

    /// <summary>
    /// How often to send a captured frame for this many peers: the more peers, the less often.
    /// </summary>
    public static int CaptureIntervalMs(int peers) => peers <= 4 ? 50 : peers <= 8 ? 66 : 100;

    /// <summary>A one-line rendering of the hub's state, for diagnostics only.</summary>
    public static string Describe(long nowMs)
    {
        var s = new StringBuilder();
        lock (sync)
        {
            s.Append("blocked=").Append(Blocked).Append(" self=").Append(selfId).Append(' ');
            Append(s, "self", self, nowMs);
            foreach (var (id, t) in tracks) Append(s, id, t, nowMs);
            foreach (var (grabber, g) in grabs)
                s.Append(grabber == SelfGrabber ? "[grab self -> " : $"[grab {grabber} -> ")
                    .Append(g.Target)
                    .Append(" node=").Append(g.Node)
                    .Append(g.On ? " on" : " off")
                    .Append($" w{g.Weight:F2}")
                    .Append($" ({g.Position.X:F2},{g.Position.Y:F2},{g.Position.Z:F2})] ");
        }
        return s.ToString();
    }

    private static void Append(StringBuilder sb, string id, Track t, long nowMs)
    {
        sb.Append('[').Append(id).Append(": clip=").Append(t.Clip?.Id ?? "-");
        if (t.Clip != null) sb.Append('@').Append(nowMs - t.ClipStartMs)
            .Append("ms").Append(t.ClipStopMs != 0 ? " stopping" : "");
        if (t.NextClip != null) sb.Append(" next=").Append(t.NextClip.Id)
            .Append(" in ").Append(t.NextStartMs - nowMs).Append("ms");
        for (var side = 0; side < 2; side++)
        {
            var hand = t.Hands[side];
            sb.Append(side == 0 ? " L=" : " R=")
                .Append(hand.Mode)
                .Append('/').Append(hand.Shape)
                .Append($"({hand.Target.X:F2},{hand.Target.Y:F2},{hand.Target.Z:F2})w{hand.Weight:F2}");
        }
        sb.Append(" look=").Append(t.LookYawDegrees).Append('/').Append(t.LookPitchDegrees);
        sb.Append(" body=").Append(t.BodyFollow.AngleResponse).Append('/').Append(t.BodyFollow.AngleMax)
            .Append('/').Append(t.BodyFollow.MoveResponse).Append('/').Append(t.BodyFollow.MoveMax);
        sb.Append(" face=").Append(t.Face).Append(" turn=")
            .Append(t.TurnTo.ToString("0.#", CultureInfo.InvariantCulture))
            .Append(" idle=").Append(t.IdlePose);
        if (t.Style != 0) sb.Append(" style=").Append(t.Style);
        if (t.IdlePose == WorldVrmIdlePose.Selected) sb.Append($"/{t.IdleSet:X8}");
        if (t.IdleNowKnown)
        {
            // the age is the number that says whether the model is falling behind someone else's pose
            sb.Append(" idleNow=").Append(t.IdleNowPose).Append('@')
                .Append(nowMs - t.IdleNowPoseStartMs).Append("ms")
                .Append(t.IdleNowFidget >= 0
                    ? $" fidget={WorldVrmIdlePoses.Fidgets[t.IdleNowFidget].Id}@{nowMs - t.IdleNowFidgetStartMs}ms"
                    : "");
        }
        if (t.LivelyKnown)
        {
            sb.Append(t.Quirk != WorldVrmMotion.IdleQuirk.None
                ? $" quirk={t.Quirk}@{nowMs - t.QuirkStartMs}ms" : "")
                .Append($" weight={t.WeightTarget:F2}")
                .Append(t.BlinkStartMs != long.MinValue ? $" blink@{nowMs - t.BlinkStartMs}ms" : "");
        }
        if (t.LookKnown)
        {
            // how long ago the look state arrived
            sb.Append(t.LookHas
                ? $" lookAt=({t.LookPoint.X:F0},{t.LookPoint.Y:F0})"
                : " lookAt=camera")
              .Append($" lookHeard={nowMs - t.LookHeardMs}ms");
        }
        sb.Append(t.NoGrab ? " nograb" : "");
        sb.Append(" capture=").Append(t.CaptureSource).Append($" frames={t.FrameCounter} w{t.CaptureWeight:F2}");
        if (!ReferenceEquals(t, self)) sb.Append(" heard=").Append(nowMs - t.LastHeardMs).Append("ms");
        sb.Append("] ");
    }

    /// <summary>Upper bound on remembered bodies and grabs, so invented names cannot grow them without limit.</summary>
    private const int MaxTracks = 64;

    private sealed class Track
    {
        public byte LookYawDegrees = 35;
        public byte LookPitchDegrees = 18;
        public AvatarBodyFollow BodyFollow = AvatarBodyFollow.Default;
        public bool NoGrab;
        public WorldVrmIdlePose IdlePose;
        public uint IdleSet;
        public WorldVrmMotionStyle Style;
        public bool TalkKnown;
        public bool TalkPosture;
        public bool TalkLeft;
        public bool TalkMic;
        public long TalkBeatStartMs = long.MinValue;
        // the sent memory of TalkBeatStartMs: a rebase fires once per new pulse
        public long TalkBeatSentStartMs = long.MinValue;
        public WorldVrmFace Face;
        public long FaceChangedMs = long.MinValue;
        public readonly float[] FaceWeights = new float[19];
        public float TurnFrom;
        public float TurnTo;
        public long TurnStartMs;
        public int TurnEaseMs;

        public WorldVrmClip? Clip;
        public long ClipStartMs;
        public long ClipStopMs;
        public byte ClipSeq;

        // the next clip, queued while the current one still fades
        public WorldVrmClip? NextClip;
        public long NextStartMs;
        public byte NextSeq;

        public readonly HandTrack[] Hands = [new(), new()];

        public byte CaptureSource;
        public readonly AvatarMotionCaptureWire[] Frames = NewFrames();
        public readonly long[] FrameTimes = new long[RingSize];
        public int FrameCount;
        public int FrameHead;
        public uint FrameCounter;
        public long LastFrameMs;
        public float CaptureWeight;

        public long LastFillMs;
        public long LastHeardMs;

        /// <summary>Our clock minus this peer's claimed clock: roughly one-way packet latency plus how far its clock reads behind ours.</summary>
        public long OffsetMs;
        public bool OffsetKnown;

        // Per-sequence freshness for each stream, so a late hand packet or capture frame cannot
        // resurrect older state.
        public bool StateSeen;
        public bool HandSeen;
        public bool CaptureSeen;
        public ushort StateSeq;
        public ushort HandSeq;
        public ushort CaptureSeq;

        public bool IdleNowKnown;
        public WorldVrmIdlePose IdleNowPose;
        public long IdleNowPoseStartMs;
        public int IdleNowFidget = -1;
        public long IdleNowFidgetStartMs;

        public bool LivelyKnown;
        public WorldVrmMotion.IdleQuirk Quirk;
        public long QuirkStartMs;
        public bool GlanceLeft;
        public float WeightTarget;
        public long BlinkStartMs = long.MinValue;
        public long BlinkSentStartMs = long.MinValue;

        public bool LookKnown;
        public bool LookHas;
        public Vector2 LookPoint;
        public long LookHeardMs;
        public bool LookSeen;
        public ushort LookSeq;

        /// <summary>
        /// Follows the lowest offset seen at once, and drifts slowly toward higher ones, so the
        /// estimate stays near latency plus clock difference without chasing per-packet jitter.
        /// </summary>
        public void NoteSenderTime(long nowMs, uint senderMs)
        {
            // The sender's clock is a uint of its own milliseconds, so the offset mixes latency
            // with clock difference. Only the minimum is trusted at once, and a rise moves it by
            // one sixty-fourth per packet: an offset 640 ms higher adds 10 ms on the next packet.
            var offset = nowMs - senderMs;
            // A sudden drop is taken whole because a smaller offset can only mean a faster packet.
            // Following the jitter upward at once would make remote hands and frames jump with
            // every slow packet.
            if (!OffsetKnown || offset < OffsetMs) OffsetMs = offset;
            else OffsetMs += (offset - OffsetMs) / 64;
            OffsetKnown = true;
        }

        private static AvatarMotionCaptureWire[] NewFrames()
        {
            var frames = new AvatarMotionCaptureWire[RingSize];
            for (var i = 0; i < frames.Length; i++) frames[i] = new AvatarMotionCaptureWire();
            return frames;
        }
    }

    /// <summary>One grabber's live grab, mirrored into the overlay of the body it holds.</summary>
    private sealed class Grab
    {
        public int Node;
        public Vector3 Position;
        public Vector3 Shown;
        public Vector3 Offset;
        /// <summary>Stored copy; callers' slices are reused buffers.</summary>
        public string Target = "";
        /// <summary>The raw name bytes, compared without decoding every rebuild.</summary>
        public byte[] TargetBytes = [];
        public bool On;
        public bool Known;
        public bool LockHead;
        public float Weight;
        public long LastHeardMs;
        public long LastFillMs;
        public bool Seen;
        public ushort Sequence;
    }

    /// <summary>One hand's state and its ring of streamed targets.</summary>
    private sealed class HandTrack
    {
        public byte Mode;
        public Vector3 Target;
        public WorldVrmHandShape Shape;
        public WorldVrmPalm Palm;
        public float WristTwist, WristBend, WristSwing;

        public float Weight;

        public readonly long[] Times = new long[RingSize];
        public readonly Vector3[] Targets = new Vector3[RingSize];
        public int Count;
        public int Head;
        public long LastFrameMs;

        public void Push(long senderMs, Vector3 target)
        {
            Head = (Head + 1) % RingSize;
            Times[Head] = senderMs;
            Targets[Head] = target;
            Count = Math.Min(Count + 1, RingSize);
        }
    }
}
