/*
 * Holds and simulates a breakout game on a resizable world item, with ball, paddle and block
 * positions in coordinates normalized to 0..1. StartNewGame or ResetGame sizes the block grid from
 * the item's Width and Height. SetPaddle records per-user paddles, and Step advances the balls in
 * fixed sub-steps through StepOnce and StepBall. Broken blocks live in a bitset that is serialized
 * with the snapshot. Special blocks are rebuilt from Seed, Columns and Rows and cached.
 * CreateRuntimeState and ApplyRuntimeState exchange the whole game as a snapshot, with balls
 * packed into base64.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PribeZa;

internal sealed class WorldBreakoutItemState : WorldItemState
{
    /// <summary>
    /// Caps live balls and also bounds the encoded ball list (8 bytes per ball) and the ball count
    /// accepted when decoding.
    /// </summary>
    public const int MaxBalls = 64;
    /// <summary>
    /// Fraction of blocks that are special; e.g. 14x5 = 70 blocks gives 3.5, rounded away from zero
    /// to 4 special blocks.
    /// </summary>
    private const double SpecialBlockRate = 0.05;
    /// <summary>
    /// One bit per block: block i sits in byte i&gt;&gt;3, bit i&amp;7, and the array length
    /// follows RequiredBitBytes.
    /// </summary>
    private byte[] brokenBlockBits = [];
    /// <summary>
    /// Same bit layout as brokenBlockBits, but derived from Seed and the grid by
    /// EnsureSpecialBlockBits rather than carried in the snapshot.
    /// </summary>
    private byte[] specialBlockBits = [];
    /// <summary>
    /// These three fields record the inputs the special layout was last built from; the -1 column
    /// and row sentinels make the next EnsureSpecialBlockBits rebuild.
    /// </summary>
    private int specialLayoutSeed = int.MinValue;
    private int specialLayoutColumns = -1;
    private int specialLayoutRows = -1;
    public override WorldItemKind Kind => WorldItemKind.Breakout;
    public override bool AllowsFreeResize => true;
    public int GameSequence { get; set; }
    public int Seed { get; set; }
    public int Columns { get; set; } = 14;
    public int Rows { get; set; } = 5;
    /// <summary>
    /// Balls[0] is the primary ball exposed through BallX, BallY, VelocityX and VelocityY.
    /// </summary>
    public List<WorldBreakoutBallState> Balls { get; } = [new WorldBreakoutBallState()];
    /// <summary>
    /// When no ball remains the getter returns a fixed default, while the setter recreates a
    /// primary ball through EnsurePrimaryBall.
    /// </summary>
    public double BallX
    {
        get => Balls.Count > 0 ? Balls[0].X : 0.5;
        set => EnsurePrimaryBall().X = value;
    }
    public double BallY
    {
        get => Balls.Count > 0 ? Balls[0].Y : 0.72;
        set => EnsurePrimaryBall().Y = value;
    }
    public double VelocityX
    {
        get => Balls.Count > 0 ? Balls[0].VelocityX : 0.28;
        set => EnsurePrimaryBall().VelocityX = value;
    }
    public double VelocityY
    {
        get => Balls.Count > 0 ? Balls[0].VelocityY : -0.46;
        set => EnsurePrimaryBall().VelocityY = value;
    }
    public bool IsRunning { get; set; }
    public bool IsCompleted { get; set; }
    public bool IsGameOver { get; set; }
    public long StartedAtUnixMs { get; set; }
    public long CompletedAtUnixMs { get; set; }
    public int Score { get; set; }
    public int PaddleHitSequence { get; set; }
    public long LastSimulationUnixMs { get; set; }
    /// <summary>
    /// Keyed by user id with ordinal comparison; entries persist until ResetGame clears them.
    /// </summary>
    public Dictionary<string, WorldBreakoutPaddleState> Paddles { get; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Floored at 1 so the bit arrays hold at least one byte and SpecialBlockCount is positive even
    /// for a zero grid.
    /// </summary>
    public int BlockCount => Math.Max(1, Columns * Rows);
    public int SpecialBlockCount => Math.Max(1, (int)Math.Round(BlockCount * SpecialBlockRate, MidpointRounding.AwayFromZero));
    /// <summary>
    /// Zero while unfinished or if the timestamps are out of order; a game over sets
    /// CompletedAtUnixMs without IsCompleted, so it also reports zero.
    /// </summary>
    public long CompletionTimeMs => IsCompleted && CompletedAtUnixMs >= StartedAtUnixMs ? CompletedAtUnixMs - StartedAtUnixMs : 0;

    private WorldBreakoutBallState EnsurePrimaryBall()
    {
        if (Balls.Count == 0) Balls.Add(new WorldBreakoutBallState());
        return Balls[0];
    }

    public override WorldItemConfiguration CreateConfiguration() => new();

    public override void ApplyConfiguration(WorldItemConfiguration configuration)
    {
    }

    /// <summary>
    /// BreakoutBalls carries every ball; the rounded single-ball fields are what ApplyRuntimeState
    /// falls back to when that encoding cannot be decoded.
    /// </summary>
    public override WorldItemRuntimeState CreateRuntimeState() => new()
    {
        Running = IsRunning,
        Started = StartedAtUnixMs,
        Seed = Seed,
        GameSequence = GameSequence,
        Columns = Columns,
        Rows = Rows,
        BallX = Math.Round(BallX, 5),
        BallY = Math.Round(BallY, 5),
        VelocityX = Math.Round(VelocityX, 5),
        VelocityY = Math.Round(VelocityY, 5),
        BreakoutBalls = EncodeBalls(),
        BrokenBlocks = Convert.ToBase64String(brokenBlockBits),
        Score = Score,
        Completed = IsCompleted,
        GameOver = IsGameOver,
        CompletedAt = CompletedAtUnixMs,
        PaddleHitSequence = PaddleHitSequence
    };

    /// <summary>
    /// Each field falls back to its current value when null and is clamped to its range. Columns
    /// and Rows are set first, because Score is clamped to BlockCount and the block bytes are
    /// checked against RequiredBitBytes.
    /// </summary>
    public override void ApplyRuntimeState(WorldItemRuntimeState runtime)
    {
        GameSequence = Math.Max(0, runtime.GameSequence ?? GameSequence);
        Seed = runtime.Seed ?? Seed;
        Columns = Math.Clamp(runtime.Columns ?? Columns, 3, 40);
        Rows = Math.Clamp(runtime.Rows ?? Rows, 2, 16);
        // The fallback ball values are read before Balls is replaced, since BallX and the others
        // read Balls[0].
        var runtimeBallX = Math.Clamp(runtime.BallX ?? BallX, -0.1, 1.1);
        var runtimeBallY = Math.Clamp(runtime.BallY ?? BallY, -0.1, 1.2);
        var runtimeVelocityX = Math.Clamp(runtime.VelocityX ?? VelocityX, -1.5, 1.5);
        var runtimeVelocityY = Math.Clamp(runtime.VelocityY ?? VelocityY, -1.5, 1.5);
        // TryDecodeBalls leaves Balls untouched on failure; the list is then rebuilt as a single
        // ball from the clamped fallback fields.
        if (runtime.BreakoutBalls == null || !TryDecodeBalls(runtime.BreakoutBalls))
        {
            Balls.Clear();
            Balls.Add(new WorldBreakoutBallState { X = runtimeBallX, Y = runtimeBallY, VelocityX = runtimeVelocityX, VelocityY = runtimeVelocityY });
        }
        IsRunning = runtime.Running ?? IsRunning;
        IsCompleted = runtime.Completed ?? IsCompleted;
        IsGameOver = runtime.GameOver ?? IsGameOver;
        StartedAtUnixMs = Math.Max(0, runtime.Started ?? StartedAtUnixMs);
        CompletedAtUnixMs = Math.Max(0, runtime.CompletedAt ?? CompletedAtUnixMs);
        Score = Math.Clamp(runtime.Score ?? Score, 0, BlockCount);
        PaddleHitSequence = Math.Max(0, runtime.PaddleHitSequence ?? PaddleHitSequence);
        // A payload whose byte length does not match the grid is ignored, and EnsureBlockBits then
        // resizes the kept bits to the current grid.
        if (runtime.BrokenBlocks != null)
        {
            try
            {
                var bytes = Convert.FromBase64String(runtime.BrokenBlocks);
                if (bytes.Length == RequiredBitBytes()) brokenBlockBits = bytes;
            }
            catch (FormatException)
            {
                // Keep the latest compatible block state.
            }
        }
        EnsureBlockBits();
        EnsureSpecialBlockBits();
        // The next Step measures elapsed time from the moment this snapshot was applied.
        LastSimulationUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }

    public void StartNewGame(long unixNowMs)
    {
        // Wraps to 1 instead of overflowing.
        GameSequence = GameSequence == int.MaxValue ? 1 : GameSequence + 1;
        Seed = Random.Shared.Next();
        // Example: Width 696 gives (696-24)/48 = 14 columns, and Height 400 gives (200-72)/32 = 4
        // rows. Small items hit the floors of 144 and 64, giving 3 columns and 2 rows.
        Columns = Math.Clamp((int)Math.Floor(Math.Max(144, Width - 24) / 48), 3, 40);
        Rows = Math.Clamp((int)Math.Floor(Math.Max(64, Height * 0.5 - 72) / 32), 2, 16);
        brokenBlockBits = new byte[RequiredBitBytes()];
        // Invalidating forces a rebuild even if the new seed and grid happen to equal the cached
        // ones.
        InvalidateSpecialBlockBits();
        EnsureSpecialBlockBits();
        Balls.Clear();
        // Starts centred and heading up, moving randomly left or right.
        Balls.Add(new WorldBreakoutBallState { X = 0.5, Y = 0.72, VelocityX = Random.Shared.Next(0, 2) == 0 ? -0.3 : 0.3, VelocityY = -0.48 });
        IsRunning = true;
        IsCompleted = false;
        IsGameOver = false;
        StartedAtUnixMs = unixNowMs;
        CompletedAtUnixMs = 0;
        Score = 0;
        PaddleHitSequence = 0;
        LastSimulationUnixMs = unixNowMs;
    }

    /// <summary>
    /// Unlike StartNewGame, keeps GameSequence, leaves the game stopped with zeroed timestamps and
    /// removes all paddles.
    /// </summary>
    public void ResetGame()
    {
        Seed = Random.Shared.Next();
        Columns = Math.Clamp((int)Math.Floor(Math.Max(144, Width - 24) / 48), 3, 40);
        Rows = Math.Clamp((int)Math.Floor(Math.Max(64, Height * 0.5 - 72) / 32), 2, 16);
        brokenBlockBits = new byte[RequiredBitBytes()];
        InvalidateSpecialBlockBits();
        EnsureSpecialBlockBits();
        Balls.Clear();
        Balls.Add(new WorldBreakoutBallState());
        IsRunning = false;
        IsCompleted = false;
        IsGameOver = false;
        StartedAtUnixMs = 0;
        CompletedAtUnixMs = 0;
        Score = 0;
        PaddleHitSequence = 0;
        LastSimulationUnixMs = 0;
        Paddles.Clear();
    }

    public void SetPaddle(string userId, double x, double y, bool active, long unixNowMs)
    {
        // Blank ids are ignored; positions are clamped to the lower play area, x 0.09..0.91 and y
        // 0.68..0.95.
        if (string.IsNullOrWhiteSpace(userId)) return;
        if (!Paddles.TryGetValue(userId, out var paddle))
        {
            paddle = new WorldBreakoutPaddleState();
            Paddles[userId] = paddle;
        }
        paddle.X = Math.Clamp(x, 0.09, 0.91);
        paddle.Y = Math.Clamp(y, 0.68, 0.95);
        paddle.IsActive = active;
        paddle.UpdatedAtUnixMs = unixNowMs;
    }

    public WorldBreakoutStepResult Step(long unixNowMs)
    {
        // While stopped the clock still tracks now, so no backlog builds up.
        if (!IsRunning || IsCompleted || IsGameOver)
        {
            LastSimulationUnixMs = unixNowMs;
            return WorldBreakoutStepResult.None;
        }
        if (unixNowMs < StartedAtUnixMs)
        {
            // Before the start time the clock is parked at the start, so the first real step
            // measures from it.
            LastSimulationUnixMs = StartedAtUnixMs;
            return WorldBreakoutStepResult.None;
        }
        // Elapsed time is clamped to 1..80 ms and split into sub-steps of about 12 ms, at most 8.
        // For example, 50 ms gives ceil(4.17) = 5 steps of 10 ms, and 80 ms gives 7 steps.
        var elapsed = Math.Clamp((unixNowMs - LastSimulationUnixMs) / 1000d, 0.001, 0.08);
        LastSimulationUnixMs = unixNowMs;
        var steps = Math.Clamp((int)Math.Ceiling(elapsed / 0.012), 1, 8);
        var dt = elapsed / steps;
        var result = WorldBreakoutStepResult.BallMoved;
        // BallMoved is always reported while running; the loop stops early once a sub-step ends
        // the game.
        for (var index = 0; index < steps && IsRunning; index++) result |= StepOnce(dt, unixNowMs);
        return result;
    }

    public bool IsBlockBroken(int index)
    {
        EnsureBlockBits();
        return index >= 0 && index < BlockCount && (brokenBlockBits[index >> 3] & (1 << (index & 7))) != 0;
    }
    public bool IsSpecialBlock(int index)
    {
        EnsureSpecialBlockBits();
        return index >= 0 && index < BlockCount && (specialBlockBits[index >> 3] & (1 << (index & 7))) != 0;
    }

    /// <summary>
    /// Walks balls backward so RemoveAt does not shift balls not yet visited. Spawned balls are
    /// held back and appended afterwards, so they move from the next sub-step. The cap counts
    /// pending spawns too.
    /// </summary>
    private WorldBreakoutStepResult StepOnce(double dt, long unixNowMs)
    {
        var result = WorldBreakoutStepResult.None;
        var originalCount = Balls.Count;
        List<WorldBreakoutBallState>? spawnedBalls = null;
        for (var ballIndex = originalCount - 1; ballIndex >= 0 && IsRunning; ballIndex--)
        {
            var ball = Balls[ballIndex];
            result |= StepBall(ball, dt, unixNowMs, out var specialBlockIndex);
            if (ball.Y >= 0.988)
            {
                Balls.RemoveAt(ballIndex);
                result |= WorldBreakoutStepResult.BallLost;
            }
            else if (IsRunning && specialBlockIndex >= 0 && Balls.Count + (spawnedBalls?.Count ?? 0) < MaxBalls)
            {
                spawnedBalls ??= [];
                spawnedBalls.Add(CreateSpecialBall(ball, specialBlockIndex));
                result |= WorldBreakoutStepResult.BallSpawned;
            }
        }
        // If the game completed during this pass, pending spawns are dropped.
        if (IsRunning && spawnedBalls != null) Balls.AddRange(spawnedBalls);
        // Game over only happens when the last ball is lost while still running, so a completed
        // game is never turned into a loss.
        if (IsRunning && Balls.Count == 0)
        {
            IsRunning = false;
            IsGameOver = true;
            CompletedAtUnixMs = unixNowMs;
            result |= WorldBreakoutStepResult.GameOver;
        }
        return result;
    }

    /// <summary>
    /// Moves one ball by dt and then reflects it off walls, paddles and blocks in that order.
    /// specialBlockIndex is set when the broken block is special.
    /// </summary>
    private WorldBreakoutStepResult StepBall(WorldBreakoutBallState ball, double dt, long unixNowMs, out int specialBlockIndex)
    {
        specialBlockIndex = -1;
        var result = WorldBreakoutStepResult.None;
        var previousBallY = ball.Y;
        ball.X += ball.VelocityX * dt;
        ball.Y += ball.VelocityY * dt;
        // The walls sit one ball radius (0.012) inside the edges; the top wall is lower, at 0.102.
        if (ball.X <= 0.012)
        {
            ball.X = 0.012;
            ball.VelocityX = Math.Abs(ball.VelocityX);
        }
        else if (ball.X >= 0.988)
        {
            ball.X = 0.988;
            ball.VelocityX = -Math.Abs(ball.VelocityX);
        }
        if (ball.Y <= 0.102)
        {
            ball.Y = 0.102;
            ball.VelocityY = Math.Abs(ball.VelocityY);
        }
        // Only descending balls are caught. Inactive paddles and paddles not updated for 1200 ms
        // are skipped, and the first matching paddle wins.
        if (ball.VelocityY > 0)
        {
            foreach (var paddle in Paddles.Values)
            {
                if (!paddle.IsActive || unixNowMs - paddle.UpdatedAtUnixMs > 1200) continue;
                var halfWidth = 0.085;
                var paddleRadius = 0.012;
                if (ball.X < paddle.X - halfWidth - paddleRadius || ball.X > paddle.X + halfWidth + paddleRadius) continue;
                // The previous Y makes this a swept test: a fast ball that crosses the paddle band
                // within one sub-step still hits.
                if (previousBallY > paddle.Y + 0.014 || ball.Y < paddle.Y - 0.014 - paddleRadius) continue;
                ball.Y = paddle.Y - 0.014 - paddleRadius;
                // Example: a ball 0.0425 right of centre gives offset 0.5, so VelocityX 0.3
                // becomes 0.216 + 0.21 = 0.426. Upward speed is at least 0.44.
                var hitOffset = Math.Clamp((ball.X - paddle.X) / halfWidth, -1, 1);
                ball.VelocityX = Math.Clamp(ball.VelocityX * 0.72 + hitOffset * 0.42, -0.72, 0.72);
                ball.VelocityY = -Math.Max(0.44, Math.Abs(ball.VelocityY));
                PaddleHitSequence++;
                result |= WorldBreakoutStepResult.PaddleReflected;
                break;
            }
        }
        // Lost balls skip the block test; StepOnce removes them.
        if (ball.Y >= 0.988) return result;
        const double blockTop = 0.15;
        const double blockBottom = 0.50;
        const double ballRadius = 0.012;
        // The block band spans 0.15..0.50, widened by the ball radius, and the cell is picked from
        // the ball centre. With 14x5 blocks, a ball at (0.5, 0.3) gives column 7, row 2 and index
        // 35.
        if (ball.Y >= blockTop - ballRadius && ball.Y <= blockBottom + ballRadius)
        {
            var column = Math.Clamp((int)(ball.X * Columns), 0, Columns - 1);
            var row = Math.Clamp((int)((ball.Y - blockTop) / (blockBottom - blockTop) * Rows), 0, Rows - 1);
            var index = row * Columns + column;
            if (!IsBlockBroken(index))
            {
                MarkBlockBroken(index);
                Score++;
                // Only the vertical direction flips, and at most one block breaks per ball per
                // sub-step.
                ball.VelocityY = -ball.VelocityY;
                result |= WorldBreakoutStepResult.BlockBroken;
                if (IsSpecialBlock(index)) specialBlockIndex = index;
                // Score grows by one per newly broken block, and the game completes once it
                // reaches BlockCount.
                if (Score >= BlockCount)
                {
                    IsRunning = false;
                    IsCompleted = true;
                    CompletedAtUnixMs = unixNowMs;
                    result |= WorldBreakoutStepResult.Completed;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// The side is chosen from a hash of Seed, block index and Score rather than from a random
    /// source.
    /// </summary>
    private WorldBreakoutBallState CreateSpecialBall(WorldBreakoutBallState source, int blockIndex)
    {
        var sideSign = ((Seed * 397 ^ blockIndex * 7919 ^ Score * 104729) & 1) == 0 ? -1.0 : 1.0;
        var spawnedVelocityX = Math.Clamp(-source.VelocityX * 0.7 + sideSign * 0.22, -0.72, 0.72);
        // Example: source VelocityX 0.3 with side +1 gives -0.21 + 0.22 = 0.01, which is raised to
        // the minimum 0.16 so the ball does not fall nearly straight.
        if (Math.Abs(spawnedVelocityX) < 0.16) spawnedVelocityX = sideSign * 0.16;
        return new WorldBreakoutBallState
        {
            X = source.X,
            Y = source.Y,
            VelocityX = spawnedVelocityX,
            VelocityY = source.VelocityY
        };
    }

    private void MarkBlockBroken(int index)
    {
        EnsureBlockBits();
        // Out-of-range indices are ignored.
        if (index >= 0 && index < BlockCount) brokenBlockBits[index >> 3] |= (byte)(1 << (index & 7));
    }
    /// <summary>
    /// Example: 70 blocks need (70+7)/8 = 9 bytes.
    /// </summary>
    private int RequiredBitBytes() => (BlockCount + 7) / 8;
    /// <summary>
    /// Keeps existing bytes by position, truncating or zero-padding to the current size.
    /// </summary>
    private void EnsureBlockBits()
    {
        var required = RequiredBitBytes();
        if (brokenBlockBits.Length == required) return;
        var grown = new byte[required];
        Array.Copy(brokenBlockBits, grown, Math.Min(brokenBlockBits.Length, grown.Length));
        brokenBlockBits = grown;
    }
    private void InvalidateSpecialBlockBits()
    {
        specialLayoutSeed = int.MinValue;
        specialLayoutColumns = -1;
        specialLayoutRows = -1;
        specialBlockBits = [];
    }
    /// <summary>
    /// A partial Fisher-Yates shuffle seeded with Seed picks distinct indices, so a given seed and
    /// grid always yield the same layout. The cache fields skip the rebuild while these inputs are
    /// unchanged.
    /// </summary>
    private void EnsureSpecialBlockBits()
    {
        if (specialLayoutSeed == Seed && specialLayoutColumns == Columns && specialLayoutRows == Rows && specialBlockBits.Length == RequiredBitBytes()) return;
        specialBlockBits = new byte[RequiredBitBytes()];
        var indices = Enumerable.Range(0, BlockCount).ToArray();
        var random = new Random(Seed);
        var specialCount = Math.Min(BlockCount, SpecialBlockCount);
        for (var selected = 0; selected < specialCount; selected++)
        {
            var swapIndex = random.Next(selected, indices.Length);
            (indices[selected], indices[swapIndex]) = (indices[swapIndex], indices[selected]);
            var index = indices[selected];
            specialBlockBits[index >> 3] |= (byte)(1 << (index & 7));
        }
        specialLayoutSeed = Seed;
        specialLayoutColumns = Columns;
        specialLayoutRows = Rows;
    }
    /// <summary>
    /// Each ball takes 8 bytes: X, Y, VelocityX and VelocityY as little-endian Int16 values scaled
    /// by 10000. Balls beyond MaxBalls are not encoded.
    /// </summary>
    private string EncodeBalls()
    {
        var bytes = new byte[Math.Min(Balls.Count, MaxBalls) * 8];
        for (var index = 0; index < bytes.Length / 8; index++)
        {
            var offset = index * 8;
            WriteInt16(bytes, offset, Quantize(Balls[index].X));
            WriteInt16(bytes, offset + 2, Quantize(Balls[index].Y));
            WriteInt16(bytes, offset + 4, Quantize(Balls[index].VelocityX));
            WriteInt16(bytes, offset + 6, Quantize(Balls[index].VelocityY));
        }
        return Convert.ToBase64String(bytes);
    }
    /// <summary>
    /// Length and count are checked before clearing, so rejected input leaves Balls intact. An
    /// empty string decodes to zero balls and returns true.
    /// </summary>
    private bool TryDecodeBalls(string encoded)
    {
        try
        {
            var bytes = Convert.FromBase64String(encoded);
            if (bytes.Length % 8 != 0 || bytes.Length / 8 > MaxBalls) return false;
            Balls.Clear();
            for (var offset = 0; offset < bytes.Length; offset += 8)
            {
                Balls.Add(new WorldBreakoutBallState
                {
                    X = Math.Clamp(ReadInt16(bytes, offset) / 10000d, -0.1, 1.1),
                    Y = Math.Clamp(ReadInt16(bytes, offset + 2) / 10000d, -0.1, 1.2),
                    VelocityX = Math.Clamp(ReadInt16(bytes, offset + 4) / 10000d, -1.5, 1.5),
                    VelocityY = Math.Clamp(ReadInt16(bytes, offset + 6) / 10000d, -1.5, 1.5)
                });
            }
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }
    /// <summary>
    /// Example: 0.4567 becomes 4567; values beyond about ±3.2767 saturate.
    /// </summary>
    private static short Quantize(double value) => (short)Math.Clamp((int)Math.Round(value * 10000), short.MinValue, short.MaxValue);
    private static void WriteInt16(byte[] bytes, int offset, short value)
    {
        bytes[offset] = (byte)value;
        bytes[offset + 1] = (byte)(value >> 8);
    }
    /// <summary>
    /// The cast to short restores the sign of the high byte.
    /// </summary>
    private static short ReadInt16(byte[] bytes, int offset) => (short)(bytes[offset] | (bytes[offset + 1] << 8));
}
