/*
 * Holds the state and rules for three shared world items: a two-sided Pong match, a Cheers board
 * of movable mugs, and a Jukebox title display. Each item writes its synchronized state into the
 * runtime Value string (JSON for Pong, a pipe-separated record for Cheers, the title for Jukebox)
 * and clamps everything it reads back. Pong advances when Step is called with the current time. It
 * moves the ball contact by contact and returns serve, hit, goal and game-over flags, with paddle
 * positions supplied through SetPaddle. Cheers raises a sequence number whenever two live mugs
 * first touch. WorldPongEffects derives repeatable spark and fire values from the item id, hit
 * count and speed, and the jukebox scrolls long titles as a cached marquee.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PribeZa;

/// <summary>
/// Pong field in unit coordinates, with x and y running from 0 to 1 and velocity in field units per
/// second. Paddles are kept per user and are not part of the runtime state this class writes.
/// </summary>
internal sealed class WorldPongItemState : WorldItemState
{
    public override WorldItemKind Kind => WorldItemKind.Pong;
    public override bool AllowsFreeResize => true;

    // Contact confirmation should resolve simultaneous paddle/wall contacts in one update; the cap is a loop guard for invalid input.
    private const int MaxContactsPerStep = 64;
    /// <summary>
    /// ApplyConfiguration clamps these to 1–15 wins, a ball speed of 0.25–1.40, and a paddle length
    /// of 0.10–0.50 of the field height.
    /// </summary>
    public int WinsToFinish { get; set; } = 3;
    public double BallSpeed { get; set; } = 0.58;
    public double PaddleSize { get; set; } = 0.24;
    public bool IsRunning { get; set; }
    public bool IsGameOver { get; set; }
    public int LeftScore { get; set; }
    public int RightScore { get; set; }
    /// <summary>
    /// WinnerSide is -1 for left, 1 for right, and 0 while the game is undecided.
    /// </summary>
    public int WinnerSide { get; set; }
    public double BallX { get; set; } = 0.5;
    public double BallY { get; set; } = 0.5;
    public double VelocityX { get; set; } = 0.5;
    public double VelocityY { get; set; } = 0.18;
    /// <summary>
    /// Counts the reflections in the current game; ApplyRuntimeState compares the old and new
    /// counts to detect fresh hits.
    /// </summary>
    public int PaddleHitSequence { get; set; }
    public int RallyHits { get; set; }
    /// <summary>
    /// LastHitUnixMs is the sender's hit time. LastHitLocalUnixMs is the local clock value used for
    /// the spark animation: ResolveHitTime sets it on receivers, and on the simulating side it
    /// equals the hit time.
    /// </summary>
    public long LastHitUnixMs { get; set; }
    public long LastHitLocalUnixMs { get; set; }
    public double LastHitX { get; set; }
    public double LastHitY { get; set; }
    /// <summary>
    /// Until ServeAtUnixMs, Step leaves the ball still. LastSimulationUnixMs is the time of the
    /// last Step, and the next time slice is measured from it.
    /// </summary>
    public long ServeAtUnixMs { get; set; }
    public long LastSimulationUnixMs { get; set; }
    public Dictionary<string, WorldPongPaddleState> Paddles { get; } = new(StringComparer.Ordinal);

    /// <summary>Returns the hit clock used for local spark timing, ignoring host timestamps that are too old or far ahead.</summary>
    public static long ResolveHitTime(long reportedHitUnixMs, long localNowUnixMs)
    {
        // Keeps the reported time only if it lies 0 to 300 ms in the past. With now at 10,000, a
        // report of 9,800 is kept, while 9,500 (too old) and 10,100 (ahead) both give 10,000.
        long difference = localNowUnixMs - reportedHitUnixMs;
        return difference is >= 0 and <= HitClockTolerance ? reportedHitUnixMs : localNowUnixMs;
    }

    // Keep effect timers local, otherwise sender heartbeat deltas would compress or stretch the animation.
    private const long HitClockTolerance = 300;
    /// <summary>
    /// Hit time that last produced a spark here, so a repeated state carrying the same HitAt does
    /// not spark twice; TryReflect also sets it for hits simulated locally.
    /// </summary>
    private long sparkHitUnixMs;

    public override WorldItemConfiguration CreateConfiguration() => new()
    {
        MatchWins = WinsToFinish,
        BallSpeed = BallSpeed,
        PaddleSize = PaddleSize
    };

    public override void ApplyConfiguration(WorldItemConfiguration configuration)
    {
        // Null configuration fields keep their current values.
        double previousBallSpeed = BallSpeed;
        WinsToFinish = Math.Clamp(configuration.MatchWins ?? WinsToFinish, 1, 15);
        BallSpeed = Math.Clamp(configuration.BallSpeed ?? BallSpeed, 0.25, 1.40);
        PaddleSize = Math.Clamp(configuration.PaddleSize ?? PaddleSize, 0.10, 0.50);
        double speed = Math.Sqrt(VelocityX * VelocityX + VelocityY * VelocityY);
        // Preserve the current vector direction while adopting the configured speed.
        if (IsRunning && previousBallSpeed != BallSpeed && speed > 0.001)
        {
            // The new magnitude is BallSpeed times the current rally scale. For example, with
            // RallyHits 0, a speed of 0.6 and BallSpeed changed to 1.0, SpeedScale is 1, and the
            // factor 1/0.6 brings the speed to 1.0.
            double scale = BallSpeed * SpeedScale / speed;
            VelocityX *= scale;
            VelocityY *= scale;
        }
    }

    /// <summary>
    /// Packs the synchronized fields as JSON inside Value. Positions and velocities are rounded to
    /// 5 decimals and hit coordinates to 4; paddles, LastHitLocalUnixMs and LastSimulationUnixMs
    /// are not included.
    /// </summary>
    public override WorldItemRuntimeState CreateRuntimeState() => new()
    {
        Value = System.Text.Json.JsonSerializer.Serialize(new RuntimeData
        {
            Running = IsRunning,
            Over = IsGameOver,
            Left = LeftScore,
            Right = RightScore,
            Winner = WinnerSide,
            X = Math.Round(BallX, 5),
            Y = Math.Round(BallY, 5),
            Vx = Math.Round(VelocityX, 5),
            Vy = Math.Round(VelocityY, 5),
            Hits = PaddleHitSequence,
            Serve = ServeAtUnixMs,
            Rally = RallyHits,
            HitAt = LastHitUnixMs,
            Hx = Math.Round(LastHitX, 4),
            Hy = Math.Round(LastHitY, 4)
        })
    };

    public override void ApplyRuntimeState(WorldItemRuntimeState runtime)
    {
        try
        {
            // A null Value becomes an empty string, which the deserializer rejects with
            // JsonException. The state is then ignored and no field changes.
            RuntimeData? parsed = System.Text.Json.JsonSerializer.Deserialize<RuntimeData>(runtime.Value ?? "");
            if (parsed is null) return;
            IsRunning = parsed.Running;
            IsGameOver = parsed.Over;
            // Scores are clamped against the WinsToFinish this instance holds at that moment.
            // Positions are clamped to slightly widened field bounds, and velocities to 1.5 ×
            // MaxRallySpeed = 3.3.
            LeftScore = Math.Clamp(parsed.Left, 0, WinsToFinish);
            RightScore = Math.Clamp(parsed.Right, 0, WinsToFinish);
            WinnerSide = Math.Clamp(parsed.Winner, -1, 1);
            BallX = Math.Clamp(parsed.X, -0.1, 1.1);
            BallY = Math.Clamp(parsed.Y, 0.01, 0.99);
            VelocityX = Math.Clamp(parsed.Vx, -MaxRallySpeed * 1.5, MaxRallySpeed * 1.5);
            VelocityY = Math.Clamp(parsed.Vy, -MaxRallySpeed * 1.5, MaxRallySpeed * 1.5);
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            int oldHitSequence = PaddleHitSequence;
            PaddleHitSequence = Math.Max(0, parsed.Hits);
            ServeAtUnixMs = Math.Max(0, parsed.Serve);
            RallyHits = Math.Clamp(parsed.Rally, 0, 200);
            LastHitX = Math.Clamp(parsed.Hx, -0.1, 1.1);
            LastHitY = Math.Clamp(parsed.Hy, 0, 1);
            LastHitUnixMs = Math.Max(0, parsed.HitAt);
            // A rise of 1 or 2 counts as a fresh hit. A larger jump, such as state received far
            // into a rally, updates the counters without a spark.
            int hitDelta = PaddleHitSequence - oldHitSequence;
            // Only an increment is a paddle-hit event. A heartbeat can also go
            // backwards when the host recovers from a stale serve or receives a
            // replayed authoritative state. Backward corrections must not create
            // hit sparks.
            if (hitDelta is > 0 and <= 2 && parsed.HitAt > 0 && parsed.HitAt != sparkHitUnixMs)
            {
                sparkHitUnixMs = parsed.HitAt;
                LastHitLocalUnixMs = ResolveHitTime(parsed.HitAt, now);
            }
            // Resetting the local clock here makes the next Step measure its slice from the moment
            // this state arrived.
            LastSimulationUnixMs = now;
        }
        catch (System.Text.Json.JsonException)
        {
        }
    }

    /// <summary>
    /// Shape of the JSON inside Value. It is serialized without options, so the JSON keys are the
    /// property names exactly as written.
    /// </summary>
    private sealed class RuntimeData
    {
        public bool Running { get; set; }
        public bool Over { get; set; }
        public int Left { get; set; }
        public int Right { get; set; }
        public int Winner { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Vx { get; set; }
        public double Vy { get; set; }
        public int Hits { get; set; }
        public long Serve { get; set; }
        public int Rally { get; set; }
        public long HitAt { get; set; }
        public double Hx { get; set; }
        public double Hy { get; set; }
    }

    /// <summary>
    /// The ball edge meets a paddle line at 0.065 + 0.016 = 0.081 on the left and 0.935 − 0.016 =
    /// 0.919 on the right; these are the planes Advance tests.
    /// </summary>
    public const double BallRadius = 0.016;
    public const double LeftPaddleX = 0.065;
    public const double RightPaddleX = 0.935;

    /// <summary>
    /// Clears scores and the hit count but keeps the existing paddles. The first serve goes in a
    /// random direction 500 ms from now, and until then Step holds the ball still.
    /// </summary>
    public void StartNewGame(long unixNowMs)
    {
        IsRunning = true;
        IsGameOver = false;
        LeftScore = 0;
        RightScore = 0;
        WinnerSide = 0;
        PaddleHitSequence = 0;
        ResetBall(System.Random.Shared.Next(0, 2) == 0 ? -1 : 1, unixNowMs + 500);
        LastSimulationUnixMs = unixNowMs;
    }

    /// <summary>
    /// Stops play and restores the fixed vector (BallSpeed, 0.18) with no serve scheduled. Unlike
    /// StartNewGame, it also forgets every paddle.
    /// </summary>
    public void ResetGame()
    {
        IsRunning = false;
        IsGameOver = false;
        LeftScore = 0;
        RightScore = 0;
        WinnerSide = 0;
        BallX = 0.5;
        BallY = 0.5;
        VelocityX = BallSpeed;
        VelocityY = 0.18;
        PaddleHitSequence = 0;
        RallyHits = 0;
        ServeAtUnixMs = 0;
        LastSimulationUnixMs = 0;
        Paddles.Clear();
    }

    public void SetPaddle(string userId, int side, double y, bool active, long unixNowMs)
    {
        // Ignores blank ids and creates a paddle on first use. Any side below 0 is left;
        // everything else, 0 included, is right. The y clamp keeps the whole paddle in the field:
        // with PaddleSize 0.24 its center stays within 0.12–0.88.
        if (string.IsNullOrWhiteSpace(userId)) return;
        if (!Paddles.TryGetValue(userId, out WorldPongPaddleState? state))
        {
            state = new WorldPongPaddleState();
            Paddles[userId] = state;
        }
        state.Side = side < 0 ? -1 : 1;
        state.Y = Math.Clamp(y, PaddleSize / 2, 1 - PaddleSize / 2);
        state.IsActive = active;
        state.UpdatedAtUnixMs = unixNowMs;
    }

    public WorldPongStepResult Step(long unixNowMs)
    {
        // Nothing moves unless a game is running. While the serve is still pending, only the clock
        // moves forward.
        if (!IsRunning || IsGameOver) return WorldPongStepResult.None;
        if (unixNowMs < ServeAtUnixMs)
        {
            LastSimulationUnixMs = unixNowMs;
            return WorldPongStepResult.None;
        }
        // True only on the first Step at or after the serve time, because the waiting branch has
        // kept LastSimulationUnixMs before it.
        bool serveJustStarted = ServeAtUnixMs > 0 && LastSimulationUnixMs < ServeAtUnixMs;
        // Keep float position continuity across small mouse/network gaps.
        double dt = Math.Clamp((unixNowMs - LastSimulationUnixMs) / 1000.0, 0.001, 0.08);
        LastSimulationUnixMs = unixNowMs;
        // A 500 ms gap advances the ball by only 0.08 s, and a repeated timestamp by 0.001 s.
        // Playing is set on every step past the serve check, Serve is added on the first moving
        // step, and Advance contributes the hit, goal and game-over flags.
        return WorldPongStepResult.Playing | (serveJustStarted ? WorldPongStepResult.Serve : 0) | Advance(dt, unixNowMs);
    }

    /// <summary>
    /// Moves the ball through the slice one event at a time. Each pass finds the time to the
    /// nearest wall and to the paddle line ahead, moves there, then bounces or tests a paddle, and
    /// leaves the rest of the slice to the next pass. A fast ball therefore cannot skip past a
    /// paddle plane within one step.
    /// </summary>
    private WorldPongStepResult Advance(double dt, long unixNowMs)
    {
        WorldPongStepResult result = WorldPongStepResult.None;
        double remaining = dt;
        for (int contact = 0; contact < MaxContactsPerStep && remaining > 0; contact++)
        {
            // Time until the ball edge reaches the top or bottom. With BallY 0.5 and VelocityY
            // 0.18, that is (1 − 0.016 − 0.5) / 0.18 ≈ 2.69 s.
            double wallT = VelocityY < 0
                ? (BallRadius - BallY) / VelocityY
                : VelocityY > 0
                    ? (1 - BallRadius - BallY) / VelocityY
                    : double.PositiveInfinity;
            int side = VelocityX < 0 ? -1 : 1;
            double paddleX = side < 0
                ? 0.081
                : 0.919;
            // Counts only while the ball is still on the field side of the paddle line it is
            // heading for. Once the ball sits on or past that line the time is infinite, so a
            // missed ball flies on to the goal test.
            double paddleT = (side < 0 ? BallX > paddleX : BallX < paddleX) && VelocityX != 0 ? (paddleX - BallX) / VelocityX : double.PositiveInfinity;
            double nextTime = Math.Min(wallT, paddleT);
            // No event falls within the slice, so the ball moves for the full remainder and the
            // loop ends.
            if (nextTime > remaining)
            {
                BallX += VelocityX * remaining;
                BallY += VelocityY * remaining;
                remaining = 0;
            }
            else
            {
                // A negative time, from a ball already beyond the wall edge, is treated as an
                // immediate event.
                nextTime = Math.Max(0, nextTime);
                BallX += VelocityX * nextTime;
                BallY += VelocityY * nextTime;
                remaining -= nextTime;
                // On a tie the paddle takes precedence, so a corner contact is tested against
                // paddles first.
                if (paddleT <= wallT)
                {
                    // Keep the contact on the paddle line so host-local render and reach use the same plane.
                    BallX = paddleX;
                    // Back-dates the hit by the part of the slice not yet spent, giving the moment
                    // of contact rather than the end of the step.
                    long hitAt = unixNowMs - (long)Math.Round(remaining * 1000d);
                    if (TryReflect(side, unixNowMs, hitAt)) result |= WorldPongStepResult.PaddleReflected;
                }
                else
                {
                    // Snaps the ball to the wall edge and flips the vertical velocity; horizontal
                    // speed is unchanged.
                    BallY = VelocityY < 0 ? BallRadius : 1 - BallRadius;
                    VelocityY = -VelocityY;
                }
            }
            // Leaving past the left edge scores for the right side (Goal(1)), and past the right
            // edge for the left; the rest of the slice is dropped.
            if (BallX < -BallRadius)
                return result | Goal(1, unixNowMs);
            if (BallX > 1 + BallRadius)
                return result | Goal(-1, unixNowMs);
        }
        // This clamp keeps the ball inside the walls after small rounding drift.
        BallY = Math.Clamp(BallY, BallRadius, 1 - BallRadius);
        return result;
    }

    /// <summary>
    /// Reflects off the first paddle, in dictionary order, that is active, on the given side,
    /// updated within the last 1200 ms and close enough to the ball.
    /// </summary>
    private bool TryReflect(int side, long unixNowMs, long hitAtUnixMs)
    {
        foreach (WorldPongPaddleState paddle in Paddles.Values)
        {
            if (!paddle.IsActive || paddle.Side != side || unixNowMs - paddle.UpdatedAtUnixMs > 1200) continue;
            double reach = PaddleSize / 2;
            if (Math.Abs(BallY - paddle.Y) > reach + BallRadius) continue;
            // Offset from the paddle center in units of half the paddle. A ball up to BallRadius
            // beyond the paddle end still hits and clamps to ±1.
            double normalized = Math.Clamp((BallY - paddle.Y) / reach, -1, 1);
            double oldScale = SpeedScale;
            // RallyHits rises before the new scale is read, so each hit multiplies the speed by
            // the growth factor until the cap is reached.
            RallyHits++;
            double newScale = SpeedScale;
            // Dividing by the old scale removes the rally speed-up from the vertical part, so it
            // can be blended with the new aim before the new scale is applied.
            double oldVerticalUnit = VelocityY / oldScale;
            // A center hit returns at full BallSpeed horizontally, and an edge hit at √0.45 ≈ 0.67
            // of it. Example: BallSpeed 0.58, RallyHits going from 0 to 1, old VelocityY 0.18. A
            // center hit on the left paddle gives VelocityX 0.58 × 1.1 = 0.638 and VelocityY (0.18
            // × 0.28) × 1.1 ≈ 0.055.
            double horizontal = Math.Sqrt(Math.Max(0.12, 1 - normalized * normalized * 0.55)) * BallSpeed;
            VelocityX = (side < 0 ? horizontal : -horizontal) * newScale;
            VelocityY = Math.Clamp(normalized * BallSpeed * 0.78 + oldVerticalUnit * 0.28, -BallSpeed, BallSpeed) * newScale;
            // Every hit timestamp and the spark guard take the same back-dated time, so state
            // carrying this HitAt does not spark again here.
            PaddleHitSequence++;
            LastHitUnixMs = hitAtUnixMs;
            LastHitLocalUnixMs = hitAtUnixMs;
            sparkHitUnixMs = hitAtUnixMs;
            LastHitX = BallX;
            LastHitY = BallY;
            return true;
        }
        return false;
    }

    private WorldPongStepResult Goal(int scoringSide, long unixNowMs)
    {
        // A scoringSide of −1 means the left side scored. Reaching WinsToFinish ends the game and
        // centers the ball with no new serve; otherwise the next serve starts 650 ms later.
        if (scoringSide < 0) LeftScore++; else RightScore++;
        RallyHits = 0;
        if (LeftScore >= WinsToFinish || RightScore >= WinsToFinish)
        {
            IsRunning = false;
            IsGameOver = true;
            WinnerSide = LeftScore > RightScore ? -1 : 1;
            BallX = 0.5;
            BallY = 0.5;
            return WorldPongStepResult.Goal | WorldPongStepResult.GameOver;
        }
        // Passing −scoringSide aims the serve at the side that conceded: after a right-side goal,
        // the ball heads left.
        ResetBall(-scoringSide, unixNowMs + 650);
        return WorldPongStepResult.Goal;
    }

    private void ResetBall(int direction, long serveAt)
    {
        BallX = 0.5;
        BallY = 0.5;
        RallyHits = 0;
        // The angle is drawn evenly from −0.35 to 0.35 rad. The speed is exactly BallSpeed,
        // because RallyHits was just reset and the rally scale is 1.
        double angle = System.Random.Shared.NextDouble() * 0.7 - 0.35;
        VelocityX = Math.Cos(angle) * BallSpeed * (direction < 0 ? -1 : 1);
        VelocityY = Math.Sin(angle) * BallSpeed;
        ServeAtUnixMs = serveAt;
    }

    /// <summary>
    /// Grows by a factor of 1.1 per rally hit, but never beyond the factor that brings the base
    /// speed to MaxRallySpeed, and never below 1. With base 0.58 the cap is 2.2 / 0.58 ≈ 3.79,
    /// reached at 14 hits (1.1^14 ≈ 3.80). With base 1.4 the cap is about 1.57. A base speed of
    /// zero or less gets a cap of 1.
    /// </summary>
    public static double RallySpeedScale(int rallyHits, double baseSpeed)
    {
        double uncappedScale = Math.Pow(RallySpeedGrowth, Math.Clamp(rallyHits, 0, 200));
        double capScale = baseSpeed > 0 ? Math.Max(1, MaxRallySpeed / baseSpeed) : 1;
        return Math.Min(uncappedScale, capScale);
    }

    public const double RallySpeedGrowth = 1.1;
    public const double MaxRallySpeed = 2.2;
    public const double FireSpeedRatio = 1.5;

    public double SpeedScale => RallySpeedScale(RallyHits, BallSpeed);
    /// <summary>
    /// Fire starts at 5 hits (1.1^5 ≈ 1.61 &gt; 1.5), provided the cap allows that, which needs a
    /// BallSpeed below about 1.47.
    /// </summary>
    public bool IsOnFire => IsRunning && SpeedScale > FireSpeedRatio;
}

/// <summary>
/// Pure functions for hit effects, so every client derives the same sparks and fire from the same
/// item id, hit count and speed without sending them.
/// </summary>
internal static class WorldPongEffects
{
    public const long SparkLifeMs = 650;

    public const int MinSparks = 8;
    public const int MaxSparks = 36;

    /// <summary>
    /// 8 sparks at the base speed plus 12 per unit of scale above 1, clamped to 8–36. A scale of 2
    /// gives 20, and a scale of 3.79 gives 42, which is clamped to 36.
    /// </summary>
    public static int SparkCount(double speedScale) =>
        Math.Clamp((int)Math.Round(MinSparks + 12 * (speedScale - 1)), MinSparks, MaxSparks);

    /// <summary>
    /// Zero up to FireSpeedRatio; just above it the strength jumps to 0.4, then rises linearly to
    /// 1.0 at a scale of 3.0. A scale of 2.25 gives 0.4 + 0.6 × 0.5 = 0.7.
    /// </summary>
    public static float FireStrength(double speedScale)
    {
        const double start = WorldPongItemState.FireSpeedRatio, range = 1.5;
        return speedScale <= start
            ? 0
            : 0.4f + 0.6f * (float)Math.Clamp((speedScale - start) / range, 0, 1);
    }

    /// <summary>
    /// Hashes the id's UTF-16 units by xor and multiply with wrapping arithmetic, then xors in the
    /// hit sequence times a constant. Multiplication binds tighter than ^, so only the sequence is
    /// multiplied. The same id and hit give the same seed on every client.
    /// </summary>
    public static uint Seed(string itemId, int hitSequence)
    {
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in itemId) { h ^= c; h *= 16777619; }
            return h ^ (uint)hitSequence * 0x9E3779B1;
        }
    }

    public static float Random01(uint seed, int index, int salt)
    {
        // Mixes seed, index and salt with 64-bit multiplies and scrambles the result with two
        // xor-shift steps. It keeps the top 24 bits and divides by 2^24, giving a value in [0, 1).
        ulong x = seed * 6364136223846793005UL + (uint)index * 1442695040888963407UL + (uint)salt * 11400714819323198485UL;
        ulong y = (x ^ (x >> 33)) * 0xff51afd7ed558ccdUL;
        return ((y ^ (y >> 29)) >> 40) / 16777216f;
    }
}

/// <summary>
/// Per-user mug: its position in unit coordinates, a drink level counting down from 3, a size
/// multiplier, and whether it is pinned in place.
/// </summary>
internal sealed class WorldCheersParticipantState
{
    public string UserId { get; set; } = "";
    public bool IsActive { get; set; }
    public bool IsPinned { get; set; }
    public double X { get; set; } = 0.5;
    public double Y { get; set; } = 0.55;
    public int DrinkLevel { get; set; } = 3;
    public double SizeScale { get; set; } = 1;
    /// <summary>True when the host should trigger the "gulug gulug" SFX the next time this participant's mug reaches its desk.</summary>
    public bool PourPending { get; set; } = true;
    public long UpdatedAtUnixMs { get; set; }
}

/// <summary>
/// The runtime state carries only the latest cheers (sequence, position and time). Participants and
/// touching pairs stay on the instance that receives the pointer calls.
/// </summary>
internal sealed class WorldCheersItemState : WorldItemState
{
    public override WorldItemKind Kind => WorldItemKind.Cheers;
    public override bool AllowsFreeResize => true;
    public Dictionary<string, WorldCheersParticipantState> Participants { get; } = new(StringComparer.Ordinal);
    // A pair triggers one cheers when the two mugs first close within this distance.
    private const double TouchDistance = 0.17;
    // A touching pair separates again once the mugs move at least this far apart.
    private const double ReleaseDistance = 0.22;
    /// <summary>
    /// Each pair key is the two ids joined by a newline, with the smaller id first in ordinal
    /// order, so a pair has one key no matter which user moves.
    /// </summary>
    private readonly HashSet<string> touchingPairs = new(StringComparer.Ordinal);
    public int CheersSequence { get; private set; }
    public long LastCheersAtUnixMs { get; private set; }
    public double LastCheersX { get; private set; } = 0.5;
    public double LastCheersY { get; private set; } = 0.5;

    public override WorldItemConfiguration CreateConfiguration() => new();
    public override void ApplyConfiguration(WorldItemConfiguration configuration) { }

    /// <summary>
    /// Value is seq|x|y|at in invariant culture, with the position rounded to 4 decimals.
    /// </summary>
    public override WorldItemRuntimeState CreateRuntimeState() => new()
    {
        Value = string.Join("|",
            CheersSequence.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Math.Round(LastCheersX, 4).ToString(System.Globalization.CultureInfo.InvariantCulture),
            Math.Round(LastCheersY, 4).ToString(System.Globalization.CultureInfo.InvariantCulture),
            LastCheersAtUnixMs.ToString(System.Globalization.CultureInfo.InvariantCulture))
    };

    public override void ApplyRuntimeState(WorldItemRuntimeState runtime)
    {
        string[] parts = (runtime.Value ?? "").Split('|');
        // All four parts must parse, or the whole state is ignored; the parsed values are then
        // clamped.
        if (parts.Length != 4
            || !int.TryParse(parts[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int sequence)
            || !double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double cheersX)
            || !double.TryParse(parts[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double cheersY)
            || !long.TryParse(parts[3], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out long at))
            return;
        CheersSequence = Math.Max(0, sequence);
        LastCheersX = Math.Clamp(cheersX, 0, 1);
        LastCheersY = Math.Clamp(cheersY, 0, 1);
        LastCheersAtUnixMs = Math.Max(0, at);
    }

    public bool UpdatePointer(string userId, double x, double y, long unixNowMs)
    {
        // Moves the caller's mug and reports whether it touched any other mug. A pinned mug is
        // only marked active and never triggers a cheers from here.
        WorldCheersParticipantState state = Participant(userId);
        if (state.IsPinned)
        {
            state.IsActive = true;
            return false;
        }
        state.X = Math.Clamp(x, 0.08, 0.92);
        state.Y = Math.Clamp(y, 0.12, 0.90);
        state.IsActive = true;
        state.UpdatedAtUnixMs = unixNowMs;
        bool triggered = false;
        foreach (WorldCheersParticipantState other in Participants.Values)
        {
            // Unpinned mugs not updated for 1.5 s cannot clink, though they stay active.
            if (other.UserId == userId || !other.IsActive || (!other.IsPinned && unixNowMs - other.UpdatedAtUnixMs > 1500)) continue;
            string key = string.CompareOrdinal(userId, other.UserId) < 0
                ? userId + "\n" + other.UserId
                : other.UserId + "\n" + userId;
            // Distance is measured in unit coordinates, while reach comes from mug heights. Two 1x
            // mugs touch at 0.17 or closer and release at 0.22 or farther; between the two,
            // nothing changes.
            double distance = Math.Sqrt(Math.Pow(state.X - other.X, 2) + Math.Pow(state.Y - other.Y, 2));
            double reach = TouchReach(state.SizeScale, other.SizeScale);
            // Add returns false for a pair that is already touching, so staying close does not
            // repeat the cheers. Several new pairs in one call each raise the sequence, and the
            // last midpoint is kept.
            if (distance <= TouchDistance * reach && touchingPairs.Add(key))
            {
                TriggerCheers((state.X + other.X) / 2, (state.Y + other.Y) / 2, unixNowMs);
                triggered = true;
            }
            else if (distance >= ReleaseDistance * reach)
                touchingPairs.Remove(key);
        }
        return triggered;
    }

    public void TriggerCheers(string userId, long unixNowMs)
    {
        // Cheers at the user's mug. An unknown user is created first and fires at the default
        // position 0.5, 0.55.
        WorldCheersParticipantState state = Participant(userId);
        TriggerCheers(state.X, state.Y, unixNowMs);
    }

    public bool Drink(string userId, long unixNowMs)
    {
        WorldCheersParticipantState state = Participant(userId);
        // Returns false once the mug is empty; only Leave refills it.
        if (state.DrinkLevel <= 0) return false;
        state.DrinkLevel--;
        state.UpdatedAtUnixMs = unixNowMs;
        return true;
    }

    public bool IsPinned(string userId) => Participants.TryGetValue(userId, out WorldCheersParticipantState? state) && state.IsPinned;

    /// <summary>
    /// A mug counts as out for 1600 ms after its last update unless pinned, a little longer than
    /// the 1500 ms window UpdatePointer allows for clinking.
    /// </summary>
    public bool HasMugOut(string userId, long unixNowMs) =>
        Participants.TryGetValue(userId, out WorldCheersParticipantState? state) && state.IsActive && (state.IsPinned || unixNowMs - state.UpdatedAtUnixMs <= 1600);

    public double SizeScale(string userId) => Participants.TryGetValue(userId, out WorldCheersParticipantState? state) ? state.SizeScale : 1;

    public const double MinSizeScale = 0.5;
    public const double MaxSizeScale = 4.00;

    public void SetSize(string userId, double scale, long unixNowMs)
    {
        WorldCheersParticipantState state = Participant(userId);
        // The scale is clamped to 0.5–4, and the mug is marked active as well.
        state.SizeScale = Math.Clamp(scale, MinSizeScale, MaxSizeScale);
        state.IsActive = true;
        state.UpdatedAtUnixMs = unixNowMs;
    }

    public void SetPinned(string userId, bool pinned, double x, double y, long unixNowMs)
    {
        WorldCheersParticipantState state = Participant(userId);
        // Unpinning also moves the mug to the given point.
        state.X = Math.Clamp(x, 0.08, 0.92);
        state.Y = Math.Clamp(y, 0.12, 0.90);
        state.IsPinned = pinned;
        state.IsActive = true;
        state.UpdatedAtUnixMs = unixNowMs;
    }

    public void Leave(string userId, long unixNowMs)
    {
        WorldCheersParticipantState state = Participant(userId);
        // A pinned mug stays out. Otherwise the mug is put away, an empty mug is refilled to 3
        // with its pour pending again, and every pair that includes the user is cleared, so a
        // later touch can clink.
        if (state.IsPinned) { state.IsActive = true; return; }
        state.IsActive = false;
        state.UpdatedAtUnixMs = unixNowMs;
        if (state.DrinkLevel == 0)
        {
            state.DrinkLevel = 3;
            state.PourPending = true;
        }
        touchingPairs.RemoveWhere(x => x.StartsWith(userId + "\n", StringComparison.Ordinal) || x.EndsWith("\n" + userId, StringComparison.Ordinal));
    }

    private WorldCheersParticipantState Participant(string userId)
    {
        // Get-or-create; a new participant starts inactive at the default position.
        if (!Participants.TryGetValue(userId, out WorldCheersParticipantState? state))
        {
            state = new WorldCheersParticipantState { UserId = userId };
            Participants[userId] = state;
        }
        return state;
    }

    private void TriggerCheers(double x, double y, long unixNowMs)
    {
        // Wraps from int.MaxValue to 1, so the sequence stays positive and always differs from its
        // previous value.
        CheersSequence = CheersSequence == int.MaxValue ? 1 : CheersSequence + 1;
        LastCheersX = Math.Clamp(x, 0, 1);
        LastCheersY = Math.Clamp(y, 0, 1);
        LastCheersAtUnixMs = unixNowMs;
    }

    /// <summary>World-space mug height, identical to the on-screen size and the touch-distance basis.</summary>
    public double MugHeight(double sizeScale) => Math.Clamp(Math.Min(Width * 0.26, Height * 0.48) * sizeScale, 40, 460);

    /// <summary>Touch reach multiplier for a mug pair; equal 1x mugs keep the base distance, bigger pairs reach proportionally farther.</summary>
    public double TouchReach(double scaleA, double scaleB)
    {
        // The 1x mug height is the base. Example: an item 800 by 400 gives a 1x height of min(208,
        // 192) = 192. Mugs at 1x and 3x give (192 + 460) / 384 ≈ 1.70, because 3x would be 576 and
        // MugHeight caps at 460.
        double unit = MugHeight(1);
        if (unit <= 0.01) return 1;
        return Math.Clamp((MugHeight(scaleA) + MugHeight(scaleB)) / (2 * unit), 1, 4);
    }

    /// <summary>
    /// Maps the 0.5–4 scale range onto 0–1 and back; a scale of 1 encodes as 0.5 / 3.5 ≈ 0.143.
    /// </summary>
    public static double EncodeSizeScale(double scale) => Math.Clamp((scale - MinSizeScale) / (MaxSizeScale - MinSizeScale), 0, 1);
    public static double DecodeSizeScale(double value) => MinSizeScale + Math.Clamp(value, 0, 1) * (MaxSizeScale - MinSizeScale);

    public bool ConsumePour(string userId)
    {
        // One-shot: true once per pending pour, then false until Leave refills an empty mug.
        if (!Participants.TryGetValue(userId, out WorldCheersParticipantState? state) || !state.PourPending) return false;
        state.PourPending = false;
        return true;
    }
}

/// <summary>
/// Shows a synchronized title and playing flag. The title is cut to 64 units on receipt and scrolls
/// as a marquee when it is wider than the space available.
/// </summary>
internal sealed class WorldJukeboxItemState : WorldItemState
{
    public string SynchronizedTitle { get; set; } = "";
    public override WorldItemKind Kind => WorldItemKind.Jukebox;
    public bool PlaybackActive { get; set; }

    public override WorldItemConfiguration CreateConfiguration() => new();
    public override void ApplyConfiguration(WorldItemConfiguration configuration) { }
    public override WorldItemRuntimeState CreateRuntimeState() => new() { Running = PlaybackActive, Value = SynchronizedTitle };
    public override void ApplyRuntimeState(WorldItemRuntimeState runtime)
    {
        SynchronizedTitle = WorldItemRules.DisplayText(runtime.Value);
        // A missing Running flag is inferred from the title: a non-empty title means playing.
        PlaybackActive = runtime.Running ?? SynchronizedTitle.Length > 0;
    }

    /// <summary>
    /// Single-entry cache shared by every jukebox item; a call with a different title or width
    /// rebuilds it.
    /// </summary>
    private static string marqueeCacheTitle = "";
    private static double marqueeCacheWidth = -1;
    private static long marqueeCacheStep = -1;
    private static string marqueeCacheText = "";

    internal static string MarqueeText(string title, long unixNowMs, double widthEm)
    {
        // At 170 ms per step, the marquee moves one cell each step, and calls within the same step
        // reuse the cached text.
        long step = unixNowMs / 170;
        if (step == marqueeCacheStep && marqueeCacheWidth == widthEm && string.Equals(marqueeCacheTitle, title, StringComparison.Ordinal))
            return marqueeCacheText;
        string result = BuildMarqueeText(title, unixNowMs, widthEm);
        marqueeCacheTitle = title;
        marqueeCacheWidth = widthEm;
        marqueeCacheStep = step;
        marqueeCacheText = result;
        return result;
    }

    private static string BuildMarqueeText(string title, long unixNowMs, double widthEm)
    {
        // Splits the title into runes so that surrogate pairs stay whole.
        string[] source = title.EnumerateRunes().Select(rune => rune.ToString()).ToArray();
        if (source.Length == 0) return "";
        // The width is clamped to 1–64 em, and NaN or infinity is treated as 1.
        double maxWidth = double.IsFinite(widthEm) ? Math.Clamp(widthEm, 1d, 64d) : 1d;
        // Three ideographic spaces separate the repeated title; CJK and emoji are measured wider than Latin text.
        string[] source2 = [.. source, "\u3000", "\u3000", "\u3000"];
        string[] cells = source2;
        double[] widths = new double[cells.Length];
        double sourceWidth = 0;
        for (int index = 0; index < cells.Length; index++)
        {
            widths[index] = CellWidthEm(cells[index]);
            if (index < source.Length) sourceWidth += widths[index];
        }
        // Only the title's own width is compared, without the spacers, and a title that fits is
        // returned unchanged.
        if (sourceWidth <= maxWidth) return title;

        // The window starts one cell later each step and wraps over the title plus spacers.
        // Example: a 10-letter Latin title is 5.5 em wide; in 3 em the window shows 5 letters
        // (2.75 em), since a sixth would make 3.3.
        int first = (int)(Math.Max(0, unixNowMs / 170) % cells.Length);
        var result = new System.Text.StringBuilder();
        double used = 0;
        for (int offset = 0; offset < cells.Length; offset++)
        {
            int index = (first + offset) % cells.Length;
            if (used + widths[index] > maxWidth) break;
            result.Append(cells[index]);
            used += widths[index];
        }
        // If even the first cell is too wide, such as a 1.4 em emoji in a 1 em space, it is shown
        // alone rather than nothing.
        if (result.Length == 0) result.Append(cells[first]);
        return result.ToString();
    }

    private static double CellWidthEm(string cell) => TextWidthEm(cell);
    /// <summary>
    /// Sums per-rune width estimates in em; no font metrics are involved.
    /// </summary>
    internal static double TextWidthEm(string text)
    {
        double width = 0;
        foreach (System.Text.Rune rune in text.EnumerateRunes()) width += RuneWidthEm(rune.Value);
        return width;
    }
    /// <summary>
    /// Emoji ranges are checked first and count as 1.4 em, wide East Asian ranges as 1.0 em, and
    /// everything else as 0.55 em.
    /// </summary>
    private static double RuneWidthEm(int codePoint) =>
        IsEmoji(codePoint) ? 1.4 : IsFullWidth(codePoint) ? 1.0 : 0.55;

    private static bool IsEmoji(int codePoint) =>
        codePoint is >= 0x2600 and <= 0x27BF or >= 0x1F300 and <= 0x1FAFF;

    private static bool IsFullWidth(int codePoint) =>
        codePoint is
            >= 0x1100 and <= 0x115F
            or >= 0x2E80 and <= 0x303E
            or >= 0x3041 and <= 0x33FF
            or >= 0x3400 and <= 0x4DBF
            or >= 0x4E00 and <= 0xA4CF
            or >= 0xAC00 and <= 0xD7A3
            or >= 0xF900 and <= 0xFAFF
            or >= 0xFE30 and <= 0xFE6F
            or >= 0xFF00 and <= 0xFF60
            or >= 0xFFE0 and <= 0xFFE6
            or >= 0x1F300 and <= 0x1FAFF;
}
