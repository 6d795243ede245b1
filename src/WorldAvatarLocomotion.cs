/*
 * Simulates one avatar's walking, turning and jumping frame by frame, and relays that motion
 * between peers as compact move messages. WorldAvatarLocomotion.Step turns held keys into a
 * velocity in meters per second, sweeps the foot point through the environment and returns a
 * WorldLocomotionStep. WorldAvatarLocomotionHub.SetLocal takes such a step as a pending snapshot,
 * and TryBuildMove throttles and encodes it for sending. On receipt, ReceiveMove buffers each
 * remote user's samples in a per-user ring, and TrySample replays them a fixed delay behind,
 * interpolating or extrapolating positions. The hub keeps all its state in static fields guarded
 * by one lock.
 */
namespace PribeZa;

internal readonly record struct WorldLocomotionStep(
    WorldRect Rect, bool Moving, double VelocityX, double VelocityY,
    double JumpElapsed, double Lift, double Facing, bool FacingDriven,
    bool FaceFrontDue, bool CommitDue, bool Fast)
{
    /// <summary>
    /// A jump counts as activity even while standing still, because JumpElapsed is NaN only when no
    /// jump is running.
    /// </summary>
    public bool Active => Moving || double.IsFinite(JumpElapsed);
}

/// <summary>
/// Holds one avatar's motion state between frames; its timers compare now with stored times, so
/// every Step call must pass now in seconds on one steady clock.
/// </summary>
internal sealed class WorldAvatarLocomotion
{
    public const double WalkFroude = 0.25;
    public const double RunFroude = 0.9;
    public const double Gravity = 9.81;
    public const double AccelSeconds = 0.6;
    public const double DecelSeconds = 0.4;
    public const double DepthScale = 0.5;

    public const double TurnDegreesPerSecond = 180.0;
    public const double WalkTurnDegreesPerSecond = 120.0;
    public const double RunTurnDegreesPerSecond = 90.0;
    public const double FaceFrontDelaySeconds = 1.5;
    public const double CommitDelaySeconds = 0.3;

    private const double ThroughFrontMaxDegrees = 200.0;
    private const double JumpTotalSeconds = 0.8500000000000001;
    private const double CollisionInsetFraction = 0.15;

    /// <summary>
    /// ux and uz are velocity in meters per second along x and depth; facing is the heading in
    /// degrees, where 0 points along +z (Down) and 90 along +x (Right).
    /// </summary>
    private double ux, uz, speed, facing;
    private bool facingDriven;
    /// <summary>
    /// NaN means no jump is in progress.
    /// </summary>
    private double jumpStart = double.NaN;
    private bool jumpQueued;
    /// <summary>
    /// Velocity captured at takeoff and held while airborne.
    /// </summary>
    private double jumpUx, jumpUz;
    private bool movedSinceCommit;
    /// <summary>
    /// Time the avatar came to rest; NaN while it moves or still intends to.
    /// </summary>
    private double stoppedAt = double.NaN;
    private bool faceFrontPending;
    private bool fast;

    public double VelocityXMeters { get => ux; }
    public double VelocityZMeters { get => uz; }
    public bool Jumping => double.IsFinite(jumpStart);
    public bool MovedSinceCommit => movedSinceCommit;
    public bool Idle => ux == 0 && uz == 0 && !Jumping;

    /// <summary>
    /// Backdating stoppedAt by CommitDelaySeconds makes a commit due on the next Step if the avatar
    /// had moved, while the face-front turn still waits the remaining 1.2 s. An existing stop time
    /// is kept.
    /// </summary>
    public void Halt(double now)
    {
        ux = uz = speed = 0;
        jumpStart = double.NaN;
        jumpQueued = false;
        if (double.IsNaN(stoppedAt))
        {
            stoppedAt = now - CommitDelaySeconds;
        }
    }

    public WorldLocomotionStep Step(double now, double dt, WorldLocomotionKeys keys, bool jumpPressed,
        WorldRect rect, WorldLocomotionBody body, IWorldLocomotionEnvironment environment, double currentTurn)
    {
        // Negative or non-finite frame times become zero, and long frames are capped at 0.1 s, so
        // one stalled frame moves the avatar by at most 0.1 s worth of velocity.
        if (!double.IsFinite(dt) || dt < 0)
        {
            dt = 0;
        }
        dt = Math.Min(dt, 0.1);
        if (!body.IsValid)
        {
            body = WorldLocomotionBody.Picture;
        }

        // Opposite keys cancel, so dx and dz are each -1, 0 or 1.
        int dx = (keys.HasFlag(WorldLocomotionKeys.Right) ? 1 : 0) - (keys.HasFlag(WorldLocomotionKeys.Left) ? 1 : 0);
        int dz = (keys.HasFlag(WorldLocomotionKeys.Down) ? 1 : 0) - (keys.HasFlag(WorldLocomotionKeys.Up) ? 1 : 0);
        bool moving = dx != 0 || dz != 0;

        // At rest and not key-steered, the heading follows the supplied turn, so the next key
        // press starts turning from that heading.
        if (Idle && !facingDriven)
        {
            facing = Wrap(currentTurn);
        }

        // A press during a jump is only remembered in the landing phase; it relaunches as soon as
        // the current 0.85 s jump ends.
        if (jumpPressed)
        {
            var phase = WorldJumpTimeline.PhaseAt(now - jumpStart, out _);
            if (!Jumping)
            {
                StartJump(now);
            }
            else if (phase == WorldJumpPhase.Land)
            {
                jumpQueued = true;
            }
        }
        // Ending and restarting in the same frame lets a queued jump chain on without a grounded
        // frame between.
        if (Jumping && now - jumpStart >= JumpTotalSeconds)
        {
            jumpStart = double.NaN;
            if (jumpQueued)
            {
                jumpQueued = false;
                StartJump(now);
            }
        }
        var jumpPhase = Jumping ? WorldJumpTimeline.PhaseAt(now - jumpStart, out _) : WorldJumpPhase.None;
        // Only the Air phase locks velocity and steering; the other phases still accept input.
        bool airborne = jumpPhase is WorldJumpPhase.Air;

        double walk = body.Speed(false);
        double run = body.Speed(true);
        // The angle is 0 for Down and ±180 for Up; 180 / π converts the radians
        // to degrees.
        double desired = moving ? Math.Atan2(dx, dz) * 180.0 / Math.PI : facing;
        if (moving && !airborne)
        {
            // Turn rate falls linearly from 180°/s at rest to 120°/s at walk speed, then to 90°/s
            // at run speed. Example: walk 1.4 m/s and speed 0.7 gives 180 − 30 = 150°/s. The 1e-6
            // floors avoid dividing by zero.
            double rate = speed <= walk
                ? TurnDegreesPerSecond - 60.0 * speed / Math.Max(walk, 1e-6)
                : WalkTurnDegreesPerSecond - 30.0 * Math.Clamp((speed - walk) / Math.Max(run - walk, 1e-6), 0.0, 1.0);
            facing = TurnToward(facing, desired, rate * dt);
            facingDriven = true;
            // Owes a turn to face front once the avatar has stood still long enough.
            faceFrontPending = true;
        }

        if (airborne)
        {
            ux = jumpUx;
            uz = jumpUz;
        }
        else
        {
            // Fast is only read on the ground, so pressing it mid-air takes effect on landing.
            fast = keys.HasFlag(WorldLocomotionKeys.Fast);
            double target = 0;
            if (moving)
            {
                // The speed target shrinks with the squared cosine of the gap between wanted and
                // actual heading: 60° off gives 0.25 of full speed, 90° or more gives zero.
                double deviation = Math.Abs(Wrap(desired - facing)) * Math.PI / 180.0;
                double align = Math.Max(0.0, Math.Cos(deviation));
                target = body.Speed(fast) * align * align;
            }
            // Both gaits use walk speed as the rate base: rest to walk takes 0.6 s, walk to rest
            // 0.4 s, and reaching run speed takes proportionally longer.
            double rateMps = walk / (target > speed ? AccelSeconds : DecelSeconds);
            double step = rateMps * dt;
            speed = target > speed ? Math.Min(target, speed + step) : Math.Max(target, speed - step);
            // Residual speed is snapped to zero once keys are released so Idle can become true.
            if (!moving && speed < 0.001)
            {
                speed = 0;
            }
            // Velocity points along facing, not along the keys.
            double header = facing * Math.PI / 180.0;
            ux = Math.Sin(header) * speed;
            uz = Math.Cos(header) * speed;
        }

        // Meters become world units at the body's scale for this rect height, and depth is then
        // halved: 1 m/s at 100 units per meter moves 100 units/s across but 50 in depth.
        double metersToWorld = body.WorldPerMeter(rect.Height);
        double moveX = ux * metersToWorld;
        double moveZ = uz * metersToWorld * DepthScale;

        // The sweep moves the foot point at the rect's bottom centre, with a collision box inset
        // by 15% of the rect's width and height.
        var start = new WorldPoint(rect.X + rect.Width / 2.0, rect.Y + rect.Height);
        var foot = start;
        if (moveX != 0 || moveZ != 0)
        {
            var sweep = environment.Sweep(start, new WorldPoint(start.X + moveX * dt, start.Y + moveZ * dt),
                rect.Width * CollisionInsetFraction,
                rect.Height * CollisionInsetFraction);
            foot = sweep.To;
            // A blocked axis also clears the takeoff velocity, so an airborne avatar stops
            // pressing into the obstacle on later frames, and the reported world velocity on that
            // axis is zero.
            if (sweep.HitX)
            {
                ux = 0;
                jumpUx = 0;
                moveX = 0;
            }
            if (sweep.HitZ)
            {
                uz = 0;
                jumpUz = 0;
                moveZ = 0;
            }
        }

        var resulting = rect;
        if (foot != start)
        {
            // The rect is rebuilt from the new foot point and clamped by the environment; only an
            // actual change marks unsaved movement.
            resulting = environment.ClampAvatar(new WorldRect(foot.X - rect.Width / 2.0, foot.Y - rect.Height, rect.Width, rect.Height));
            if (resulting != rect)
            {
                movedSinceCommit = true;
            }
        }

        bool faceFrontDue = false;
        // Leftover velocity or a running jump counts as intent, so the stop timer does not start
        // during deceleration.
        bool intend = ux != 0 || uz != 0 || Jumping;
        if (intend || moving)
        {
            stoppedAt = double.NaN;
        }
        else if (double.IsNaN(stoppedAt))
        {
            stoppedAt = now;
        }

        bool commitDue = false;
        // Both delayed actions measure from the same stop time and fire once each: commit after
        // 0.3 s if the avatar moved, face-front after 1.5 s if a key-driven turn happened.
        if (!intend && !moving && double.IsFinite(stoppedAt))
        {
            if (movedSinceCommit && now - stoppedAt >= CommitDelaySeconds)
            {
                movedSinceCommit = false;
                commitDue = true;
            }
            if (faceFrontPending && now - stoppedAt >= FaceFrontDelaySeconds)
            {
                faceFrontPending = false;
                facingDriven = false;
                // Facing snaps to 0 either way; faceFrontDue is set only when the heading was more
                // than 0.05° away from it.
                faceFrontDue = Math.Abs(Wrap(facing)) > 0.05;
                facing = 0;
            }
        }

        double jumpElapsed = Jumping ? now - jumpStart : double.NaN;
        // Lift is jump height as a fraction of rect height plus the environment's ground lift at
        // the new foot point.
        double lift = (Jumping ? WorldJumpTimeline.LiftFraction(jumpElapsed) * rect.Height : 0)
            + environment.GroundLift(foot.X, foot.Y);

        // VelocityX and VelocityY are world units per second after collisions, not meters.
        return new WorldLocomotionStep(resulting, ux != 0 || uz != 0, moveX, moveZ,
            jumpElapsed, lift, facing, facingDriven, faceFrontDue, commitDue, fast);
    }

    /// <summary>
    /// Clears the stop time so stop delays restart after landing, and a running takeoff marks
    /// unsaved movement.
    /// </summary>
    private void StartJump(double now)
    {
        jumpStart = now;
        jumpUx = ux;
        jumpUz = uz;
        stoppedAt = double.NaN;
        movedSinceCommit |= ux != 0 || uz != 0;
    }

    /// <summary>
    /// Turns from toward to by at most maxStep degrees, returning a heading in (-180, 180]. When
    /// the short way crosses the back (±180) and the way through the front (0) is at most 200°, the
    /// front route wins. Example: from 20 to −170 the short way is +170, so it turns −190 through
    /// 0; from 170 to −170 the front route would be 340°, so it keeps +20.
    /// </summary>
    internal static double TurnToward(double from, double to, double maxStep)
    {
        from = Wrap(from);
        to = Wrap(to);
        double delta = Wrap(to - from);
        double near = from + delta;
        if (near > 180.0 || near < -180.0)
        {
            double through = delta - Math.Sign(delta) * 360.0;
            if (Math.Abs(through) <= ThroughFrontMaxDegrees)
            {
                delta = through;
            }
        }
        // Within one step the exact target is returned instead of overshooting.
        if (Math.Abs(delta) <= maxStep)
        {
            return to;
        }
        return Wrap(from + Math.Sign(delta) * maxStep);
    }

    /// <summary>
    /// Maps any angle into (-180, 180] and non-finite values to 0. C# % keeps the sign, so −350
    /// stays −350 and is lifted to 10, while 540 gives exactly 180.
    /// </summary>
    internal static double Wrap(double degrees)
    {
        if (!double.IsFinite(degrees))
        {
            return 0;
        }
        degrees %= 360.0;
        if (degrees > 180.0)
        {
            degrees -= 360.0;
        }
        if (degrees <= -180.0)
        {
            degrees += 360.0;
        }
        return degrees;
    }
}

/// <summary>
/// Process-wide exchange of move samples: one local sender plus remote tracks keyed by user id, all
/// guarded by sync.
/// </summary>
internal static class WorldAvatarLocomotionHub
{
    /// <summary>
    /// Remote motion is shown this many milliseconds behind the sender's clock, so a newer sample
    /// is usually on hand to interpolate toward.
    /// </summary>
    public const int DisplayDelayMs = 100;
    public const long StaleMs = 1000;
    public const int ExtrapolateMs = 150;
    /// <summary>
    /// After going idle the stop message is sent three times, 100 ms apart.
    /// </summary>
    public const int StopRepeats = 3;
    public const int StopRepeatMs = 100;

    private const int RingSize = 16;
    private const long DuplicateWindowMs = 2000;
    /// <summary>
    /// Same jump length as WorldAvatarLocomotion uses.
    /// </summary>
    private const double JumpTotalSeconds = 0.8500000000000001;

    private const byte FlagMoving = 1;
    private const byte FlagAirborne = 2;
    private const byte FlagFast = 4;
    private const byte FlagStop = 8;

    private static readonly object sync = new();
    private static bool localActive;
    private static AvatarMotionMoveWire localWire;
    private static int stopRepeatsLeft;
    /// <summary>
    /// Starts far in the past so the first send is never throttled, halved so nowMs − lastSentMs
    /// cannot overflow.
    /// </summary>
    private static long lastSentMs = long.MinValue / 2;
    private static ushort sequence;
    /// <summary>
    /// Time of the last SetLocal, used to age the jump timer when sending.
    /// </summary>
    private static long localSetMs;

    /// <summary>
    /// Ring of the last 16 samples; Head is the newest slot and Times holds each sample's sender
    /// clock.
    /// </summary>
    private sealed class Track
    {
        public readonly AvatarMotionMoveWire[] Samples = new AvatarMotionMoveWire[RingSize];
        public readonly long[] Times = new long[RingSize];
        public int Count;
        public int Head;
        /// <summary>
        /// Estimated receiver-minus-sender clock difference, network delay included.
        /// </summary>
        public long OffsetMs;
        public bool OffsetKnown;
        public ushort Sequence;
        public bool SequenceKnown;
        public long LastHeardMs;
        public uint LastSenderMs;
    }

    private static readonly Dictionary<string, Track> tracks =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Up to 4 peers sends every 45 ms, up to 8 every 66 ms, more every 100 ms.
    /// </summary>
    public static int IntervalMs(int peers)
    {
        if (peers <= 4)
        {
            return 45;
        }
        if (peers <= 8)
        {
            return 66;
        }
        return 100;
    }

    /// <summary>
    /// Only replaces the pending snapshot; encoding happens later in TryBuildMove.
    /// </summary>
    public static void SetLocal(in WorldLocomotionStep step, WorldPoint foot, long nowMs)
    {
        lock (sync)
        {
            bool active = step.Active;
            byte flags = 0;
            if (step.Moving)
            {
                flags |= FlagMoving;
            }
            if (double.IsFinite(step.JumpElapsed) && WorldJumpTimeline.Airborne(step.JumpElapsed))
            {
                flags |= FlagAirborne;
            }
            if (step.Fast)
            {
                flags |= FlagFast;
            }
            if (!active)
            {
                flags |= FlagStop;
            }

            // Only the switch from active to idle arms the stop repeats; any active step cancels
            // them.
            if (localActive && !active)
            {
                stopRepeatsLeft = StopRepeats;
            }
            if (active)
            {
                stopRepeatsLeft = 0;
            }
            localActive = active;
            localSetMs = nowMs;

            // SenderMs keeps the low 32 bits of the clock; JumpMs is capped at 65534, and
            // ushort.MaxValue is written when no jump is running.
            localWire = new AvatarMotionMoveWire
            {
                Flags = flags,
                SenderMs = (uint)nowMs,
                FootX = foot.X,
                FootY = foot.Y,
                VelocityX = active ? step.VelocityX : 0,
                VelocityY = active ? step.VelocityY : 0,
                JumpMs = double.IsFinite(step.JumpElapsed)
                    ? (ushort)Math.Clamp(Math.Round(step.JumpElapsed * 1000.0), 0.0, 65534.0)
                    : ushort.MaxValue,
                GroundLift = 0
            };
        }
    }

    public static bool LocalSending
    {
        get { lock (sync) return localActive || stopRepeatsLeft > 0; }
    }

    public static bool TryBuildMove(long nowMs, int peers, Span<byte> dest, out int length)
    {
        length = 0;
        lock (sync)
        {
            // While active, sends are throttled to the peer-dependent interval; once idle, only
            // the remaining stop repeats go out, each using one up.
            if (localActive)
            {
                if (nowMs - lastSentMs < IntervalMs(peers))
                {
                    return false;
                }
            }
            else if (stopRepeatsLeft > 0)
            {
                if (nowMs - lastSentMs < StopRepeatMs)
                {
                    return false;
                }
                stopRepeatsLeft--;
            }
            else
            {
                return false;
            }

            lastSentMs = nowMs;
            // The copy is restamped so each message carries its own send time.
            var wire = localWire;
            wire.SenderMs = (uint)nowMs;
            if (wire.Jumping)
            {
                // Ages the jump timer by the time since SetLocal: a send 30 ms after a step with
                // JumpMs 200 carries 230.
                wire.JumpMs = (ushort)Math.Clamp(wire.JumpMs + Math.Max(0L, nowMs - localSetMs),
                    0L, 65534L);
            }
            // Wraps from 65535 to 0; receivers compare in 16-bit serial order.
            ushort seq = unchecked(++sequence);
            length = AvatarMotionProtocol.EncodeMove(dest, seq, in wire);
            return true;
        }
    }

    public static void ReceiveMove(string userId, ushort seq, in AvatarMotionMoveWire wire, long nowMs)
    {
        if (string.IsNullOrEmpty(userId))
        {
            return;
        }
        lock (sync)
        {
            if (!tracks.TryGetValue(userId, out var track))
            {
                // Once more than 256 tracks exist, all are cleared before the new one is added.
                if (tracks.Count > 256)
                {
                    tracks.Clear();
                }
                tracks[userId] = track = new Track();
            }

            // Within 2 s of the last message, a sequence not newer in wrapping 16-bit order is
            // dropped. Example: last 65535, new 2 gives (short)(2 − 65535) = 3, so it is accepted.
            if (track.SequenceKnown && nowMs - track.LastHeardMs < DuplicateWindowMs
                && unchecked((short)(seq - track.Sequence)) <= 0)
            {
                return;
            }
            // A sender clock that ran backwards in wrapping 32-bit order empties the ring, as old
            // samples would misorder against new ones.
            if (track.Count > 0 && unchecked((int)(wire.SenderMs - track.LastSenderMs)) < 0)
            {
                track.Count = 0;
            }
            track.Sequence = seq;
            track.SequenceKnown = true;

            // The smallest offset seen is adopted at once as the least-delayed estimate; larger
            // ones move it only 1/64 of the way, and the first message or 3 s of silence resets it
            // outright.
            long offset = nowMs - wire.SenderMs;
            if (!track.OffsetKnown || nowMs - track.LastHeardMs > 3000)
            {
                track.OffsetMs = offset;
                track.OffsetKnown = true;
            }
            else if (offset < track.OffsetMs)
            {
                track.OffsetMs = offset;
            }
            else
            {
                track.OffsetMs += (offset - track.OffsetMs) / 64;
            }
            track.LastHeardMs = nowMs;
            track.LastSenderMs = wire.SenderMs;

            track.Head = (track.Head + 1) % RingSize;
            track.Samples[track.Head] = wire;
            track.Times[track.Head] = wire.SenderMs;
            track.Count = Math.Min(track.Count + 1, RingSize);
        }
    }

    /// <summary>
    /// Returns false when the user is unknown, has no samples or is stale; final is true only for
    /// the settled stop sample.
    /// </summary>
    public static bool TrySample(string userId, long nowMs,
        out WorldRemoteLocomotion state, out bool final)
    {
        state = default;
        final = false;
        lock (sync)
        {
            if (!tracks.TryGetValue(userId, out var track) || track.Count == 0)
            {
                return false;
            }
            // Silence past StaleMs discards the samples so a resumed stream starts fresh.
            if (nowMs - track.LastHeardMs > StaleMs)
            {
                track.Count = 0;
                return false;
            }
            // The sender-clock time to show: now converted to sender time, minus the display
            // delay.
            long at = nowMs - track.OffsetMs - DisplayDelayMs;
            int newest = track.Head;
            var newestSample = track.Samples[newest];
            var newestTime = track.Times[newest];
            // Once playback reaches a stop message the avatar rests at its foot point with zero
            // velocity and the ring empties, so later calls return false until new samples arrive.
            if (newestSample.Stopped && at >= newestTime)
            {
                state = new WorldRemoteLocomotion(true, newestSample.FootX, newestSample.FootY,
                    0, 0, double.NaN, newestSample.GroundLift, newestSample.Fast);
                final = true;
                track.Count = 0;
                return true;
            }

            // Scans newest to oldest for the newest sample at or before at; oldestIndex ends on
            // the sample just after it in time, or on the oldest if all are newer than at.
            int pick = -1;
            int oldestIndex = newest;
            for (int i = 0; i < track.Count; i++)
            {
                int index = ((newest - i) % RingSize + RingSize) % RingSize;
                if (track.Times[index] <= at)
                {
                    pick = index;
                    break;
                }
                oldestIndex = index;
            }

            double x, footY, vx, vy;
            long t0, t1;
            AvatarMotionMoveWire s0, s1;
            if (pick < 0)
            {
                // Playback is earlier than every buffered sample, so it holds at the oldest.
                s0 = track.Samples[oldestIndex];
                x = s0.FootX;
                footY = s0.FootY;
                vx = s0.VelocityX;
                vy = s0.VelocityY;
                t0 = t1 = track.Times[oldestIndex];
                s1 = s0;
            }
            else if (pick == newest)
            {
                s0 = s1 = newestSample;
                t0 = t1 = newestTime;
                // Past the newest sample, position is extrapolated along its velocity for at most
                // 150 ms: 400 ms past gives x + vx × 0.15.
                double youngerSpan = Math.Min(at - newestTime, ExtrapolateMs) / 1000.0;
                x = newestSample.FootX + newestSample.VelocityX * youngerSpan;
                footY = newestSample.FootY + newestSample.VelocityY * youngerSpan;
                vx = newestSample.VelocityX;
                vy = newestSample.VelocityY;
            }
            else
            {
                s0 = track.Samples[pick];
                s1 = track.Samples[oldestIndex];
                t0 = track.Times[pick];
                t1 = track.Times[oldestIndex];
                // Span is in seconds and at least 1 ms. Example: t0 = 1000, t1 = 1045, at = 1030
                // gives span 0.045 and u ≈ 0.667.
                double span = Math.Max(1, t1 - t0) / 1000.0;
                double u = Math.Clamp((at - t0) / 1000.0 / span, 0.0, 1.0);
                (x, vx) = Hermite(s0.FootX, s0.VelocityX, s1.FootX, s1.VelocityX, span, u);
                (footY, vy) = Hermite(s0.FootY, s0.VelocityY, s1.FootY, s1.VelocityY, span, u);
            }
            // Jump time comes from both bracketing samples and stays NaN if neither has a jump
            // running at at.
            double jump = double.NaN;
            Accumulate(in s0, t0, at, ref jump);
            Accumulate(in s1, t1, at, ref jump);
            state = new WorldRemoteLocomotion(true, x, footY, vx, vy, jump, s1.GroundLift, s1.Fast || s0.Fast);
            return true;
        }
    }

    /// <summary>
    /// Finds how long the sample's jump had run at time at and keeps the smallest, most recent
    /// value; jumps launched after at or already past 0.85 s are ignored.
    /// </summary>
    private static void Accumulate(in AvatarMotionMoveWire s, long time, long at, ref double jump)
    {
        if (!s.Jumping)
        {
            return;
        }
        long launched = time - s.JumpMs;
        if (launched > at)
        {
            return;
        }
        double elapsed = (at - launched) / 1000.0;
        if (elapsed >= JumpTotalSeconds)
        {
            return;
        }
        if (double.IsNaN(jump) || elapsed < jump)
        {
            jump = elapsed;
        }
    }

    /// <summary>
    /// Cubic Hermite curve over u in [0, 1]: velocities are scaled by span to fit the normalised
    /// parameter, and the derivative is divided by span to give per-second velocity. u = 0 returns
    /// (p0, v0) and u = 1 returns (p1, v1).
    /// </summary>
    private static (double Position, double Velocity) Hermite(
        double p0, double v0, double p1, double v1, double span, double u)
    {
        double u2 = u * u, u3 = u2 * u;
        double h00 = 2 * u3 - 3 * u2 + 1, h10 = u3 - 2 * u2 + u;
        double h01 = -2 * u3 + 3 * u2, h11 = u3 - u2;
        double position = h00 * p0 + h10 * span * v0 + h01 * p1 + h11 * span * v1;

        double d00 = 6 * u2 - 6 * u, d10 = 3 * u2 - 4 * u + 1;
        double d01 = -6 * u2 + 6 * u, d11 = 3 * u2 - 2 * u;
        double velocity = (d00 * p0 + d10 * span * v0 + d01 * p1 + d11 * span * v1) / span;
        return (position, velocity);
    }

    /// <summary>
    /// Clears remote tracks and stops local sending; the sequence counter and last send time carry
    /// over.
    /// </summary>
    public static void Reset()
    {
        lock (sync)
        {
            tracks.Clear();
            localActive = false;
            stopRepeatsLeft = 0;
        }
    }
}
