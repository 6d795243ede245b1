/*
 * Holds per-avatar motion state and turns it into a display position and transform.
 * WorldAvatarVoiceMotion is updated each frame from the voice envelope and produces offset
 * fractions, including a ballistic hop. WorldAvatarDisplayRules.Resolve reads the avatar's stored
 * offsets, locomotion fields and groove setting, then builds a matrix that pivots on the figure's
 * bottom centre. Strength percentages pass through WorldAvatarMotionAmount before they become
 * scale factors. WorldAvatarState carries all of these fields and creates its voice motion lazily,
 * seeded from a hash of UserId.
 */
namespace PribeZa;

/// <summary>
/// ノリと声の動き方の強さ。%で持つ。
/// </summary>
internal static class WorldAvatarMotionAmount
{
    public const int DefaultPercent = 100;
    public const int MinPercent = 0;
    public const int MaxPercent = 200;
    public const int StepPercent = 5;

    public const int WireLimit = 1_000;

    /// <summary>
    /// Ceiling on any strength factor, equal to MaxPercent / 100; both Pose and Update cap their
    /// amount here.
    /// </summary>
    public static double MaxScale => 2.0;

    public static int Clamp(int percent)
    {
        return Math.Clamp(percent, MinPercent, MaxPercent);
    }

    /// <summary>
    /// Converts a percentage to a factor after clamping: 150 gives 1.5, 250 gives 2.0 and -10 gives
    /// 0.
    /// </summary>
    public static float Scale(int percent)
    {
        return Clamp(percent) / 100f;
    }
}

internal readonly record struct WorldAvatarMotionStyle(
    WorldAvatarGroove Groove,
    WorldAvatarVoiceReaction VoiceReaction,
    int GrooveAmount = WorldAvatarMotionAmount.DefaultPercent,
    int VoiceReactionAmount = WorldAvatarMotionAmount.DefaultPercent)
{
    /// <summary>
    /// The default is no groove and the level reaction, with both amounts at 100%. IsDefault
    /// compares all four fields, so changing only an amount makes a style non-default.
    /// </summary>
    public static WorldAvatarMotionStyle Default => new(
        WorldAvatarGroove.None,
        WorldAvatarVoiceReaction.Level);

    public bool IsDefault => this == Default;
}

/// <summary>
/// 声の変化に応じて動かす姿勢の計算。
///
/// 声量を包絡して平滑した値を基準線にして、基準線からの上昇分が判定を抜けたら 1 度だけ跳ね、
/// 落ち着くと再び測る。
///
/// 揺れは「振動数・位相の異なる 2 つの正弦波の和」で作る。
/// 位相は参加者ごとに違うシードから作るので、同じ揺れにならない。
/// </summary>
internal sealed class WorldAvatarVoiceMotion
{
    /// <summary>
    /// 跳ねる: 安定した基準線からの上昇がこの量を超えたとき。
    /// </summary>
    public const float OnsetRise = 0.12f;

    /// <summary>
    /// 跳ねる: 次の 1 度を出すために、基準線からの上昇がこの量を下回らなければならない。
    /// </summary>
    public const float OnsetRearm = 0.04f;

    /// <summary>
    /// 声量の基準線の追従時定数。跳ねる判定はこの線からの上昇で測る。
    /// </summary>
    public const float BaselineAttackMs = 180f;

    /// <summary>
    /// The falling time constant is much shorter than the rising one. The baseline therefore drops
    /// quickly after a burst but lags behind a rise, and that lag is what lets a rise register.
    /// </summary>
    public const float BaselineReleaseMs = 40f;

    /// <summary>
    /// 跳ねる: 跳ね上がりの高さ(キャラクターの高さに対する割合)。
    /// </summary>
    public const float OnsetHopHeight = 0.16f;

    public const float OnsetHopMs = 320f;

    /// <summary>
    /// 跳ねる: 発火時の強さの下限。
    /// </summary>
    public const float OnsetMinStrength = 0.5f;

    /// <summary>
    /// 揺れる: 横揺れの最大値(キャラクター横幅に対する割合)。
    /// </summary>
    public const float ShakeAmountX = 0.045f;

    /// <summary>
    /// Ceiling for the vertical shake as a fraction of height, smaller than the horizontal ceiling.
    /// </summary>
    public const float ShakeAmountY = 0.018f;

    /// <summary>
    /// Seed 0 makes all four shake phases zero.
    /// </summary>
    public WorldAvatarVoiceMotion() : this(0)
    {
    }

    /// <summary>
    /// 位相を明示するのは決定的な試験のため。運用では参加者ごとのシードを引く。
    /// </summary>
    public WorldAvatarVoiceMotion(uint seed)
    {
        // Each byte of the seed picks one phase, in 256 steps over a full turn; a low byte of 128
        // gives phaseX1 = π.
        phaseX1 = (seed & 0xFF) * (Math.PI * 2 / 256.0);
        phaseX2 = ((seed >> 8) & 0xFF) * (Math.PI * 2 / 256.0);
        phaseY1 = ((seed >> 16) & 0xFF) * (Math.PI * 2 / 256.0);
        phaseY2 = ((seed >> 24) & 0xFF) * (Math.PI * 2 / 256.0);
    }

    /// <summary>
    /// いまの声量から求めた横方向のずれ。値はキャラクター横幅に対する割合。
    /// </summary>
    public float OffsetXFraction { get; private set; }

    /// <summary>
    /// いまの声量から求めた縦方向のずれ。値はキャラクター高さに対する割合。
    /// </summary>
    public float OffsetYFraction { get; private set; }

    /// <summary>
    /// Counts only launches that raised the hop velocity, not every detected onset.
    /// </summary>
    public int HopCount { get; private set; }

    public static uint SeedOf(string userId)
    {
        // Applies xor and then multiply for each UTF-16 char, with wraparound allowed. The same
        // UserId therefore always gives the same seed, and so the same shake phases.
        unchecked
        {
            var hash = 2166136261u;
            foreach (var ch in userId)
            {
                hash ^= ch;
                hash *= 16777619;
            }

            return hash;
        }
    }

    /// <summary>
    /// amount はこの設定の割合を渡す。
    /// </summary>
    public void Update(
        WorldAvatarVoiceReaction reaction,
        float envelope,
        float levelOffsetFraction,
        float dtMs,
        long nowMs,
        float amount = 1f)
    {
        // NaN, zero and negative steps become 0, and stalls are capped at 250 ms, so the baseline
        // filter and the hop integration cannot jump far in one call.
        if (!(dtMs > 0f))
        {
            dtMs = 0f;
        }

        if (dtMs > 250f)
        {
            dtMs = 250f;
        }

        var level = float.IsFinite(envelope) ? Math.Clamp(envelope, 0f, 1f) : 0f;
        // A non-finite amount falls back to 1; any other amount is clamped to 0–2.
        var scale = float.IsFinite(amount) ? Math.Clamp(amount, 0f, (float)WorldAvatarMotionAmount.MaxScale) : 1f;
        // Exponential smoothing uses 180 ms when the level is rising and 40 ms when it is falling.
        // For example, at dt 16 ms, level 0.6 and baseline 0.1, the factor is about 0.085. The
        // baseline then becomes about 0.1425 and rise is about 0.4575, enough to fire.
        var constant = level > baseline ? BaselineAttackMs : BaselineReleaseMs;
        baseline += (level - baseline) * (1f - MathF.Exp(-dtMs / constant));

        var rise = level - baseline;
        var fired = false;
        // Hysteresis allows one fire per rise above 0.12, then no new fire until rise drops below
        // 0.04. This runs for every reaction, so the armed state stays current when the reaction
        // changes.
        if (armed)
        {
            if (rise > OnsetRise)
            {
                fired = true;
                armed = false;
            }
        }
        else if (rise < OnsetRearm)
        {
            armed = true;
        }

        switch (reaction)
        {
            case WorldAvatarVoiceReaction.None:
                // Every reaction except Onset calls Land, so switching reactions drops any
                // unfinished hop instead of resuming it later.
                Land();
                OffsetXFraction = 0f;
                OffsetYFraction = 0f;
                break;
            case WorldAvatarVoiceReaction.Onset:
                if (fired)
                {
                    // A fire only gives the hop its launch velocity; StepHop then advances the hop
                    // every frame until it lands, even after the voice quiets.
                    Launch(rise);
                }

                StepHop(dtMs);
                OffsetXFraction = 0f;
                OffsetYFraction = hopHeight * scale;
                break;
            case WorldAvatarVoiceReaction.Shake:
            {
                Land();
                // Shake runs from absolute time rather than dt. Each axis sums two sines at
                // unrelated frequencies, weighted 0.6 and 0.4 so the sum stays within ±1. The
                // sideways offset is therefore at most level * scale * 0.045 of the width.
                var t = nowMs / 1000.0;
                OffsetXFraction = (float)(level * scale * ShakeAmountX *
                    (0.6 * Math.Sin(2 * Math.PI * 11.3f * t + phaseX1) +
                     0.4 * Math.Sin(2 * Math.PI * 17.9f * t + phaseX2)));
                OffsetYFraction = (float)(level * scale * ShakeAmountY *
                    (0.6 * Math.Sin(2 * Math.PI * 13.7f * t + phaseY1) +
                     0.4 * Math.Sin(2 * Math.PI * 19.3f * t + phaseY2)));
                break;
            }
            // Level and any unlisted reaction pass the caller's offset through, scaled by amount.
            default:
                Land();
                OffsetXFraction = 0f;
                OffsetYFraction = float.IsFinite(levelOffsetFraction)
                    ? levelOffsetFraction * scale
                    : 0f;
                break;
        }
    }

    private void Launch(float rise)
    {
        // Strength grows by 2 per unit of rise above the threshold. A rise of 0.2 gives strength
        // 0.66 and a 0.1056 hop, and any rise of 0.37 or more gives the full 0.16.
        var strength = Math.Clamp(
            OnsetMinStrength + (rise - OnsetRise) * 2f,
            OnsetMinStrength,
            1f);
        var targetHeight = OnsetHopHeight * strength;
        // A new onset can only raise a hop that is already under way, never cut it short.
        if (hopHeight >= targetHeight)
        {
            return;
        }

        // Launch speed comes from v² = 2gh for the remaining height. From the ground to 0.16 at
        // gravity 12.5, that is 2.0 per second and a 0.32 s flight, the same length as OnsetHopMs.
        var launch = MathF.Sqrt(2 * Gravity * (targetHeight - hopHeight));
        if (launch <= hopVelocity)
        {
            return;
        }

        hopVelocity = launch;
        HopCount++;
    }

    private void StepHop(float dtMs)
    {
        // At rest, the state resets to exact zeros so that no drift builds up.
        if (hopHeight <= 0f && hopVelocity <= 0f)
        {
            Land();
            return;
        }

        var seconds = dtMs / 1000f;
        // Constant-gravity position update, exact over a fixed step.
        hopHeight += hopVelocity * seconds - 0.5f * Gravity * seconds * seconds;
        hopVelocity -= Gravity * seconds;
        if (hopHeight <= 0f)
        {
            Land();
        }
    }

    private void Land()
    {
        hopHeight = 0f;
        hopVelocity = 0f;
    }

    /// <summary>
    /// Measured in figure-height fractions per second squared.
    /// </summary>
    private const float Gravity = 12.5f;
    private readonly double phaseX1;
    private readonly double phaseX2;
    private readonly double phaseY1;
    private readonly double phaseY2;
    private float baseline;
    /// <summary>
    /// Starts armed so the first rise can fire.
    /// </summary>
    private bool armed = true;
    private float hopHeight;
    private float hopVelocity;
}

/// <summary>
/// 伝達と表示に使う変形。
/// </summary>
internal readonly record struct WorldAvatarDisplayTransform(
    double X,
    double Y,
    System.Numerics.Matrix3x2 Transform)
{
    public bool Deforms => !Transform.IsIdentity;
}

/// <summary>
/// ノリ方と声の動き方から、表示に使う変形を決める。
/// </summary>
internal static class WorldAvatarDisplayRules
{
    internal const float PictureStepHop = 0.02f;
    internal const float PictureLeanDegrees = 4f;
    internal const float PictureSquash = 0.06f;

    /// <summary>
    /// drawingVisual.Transform に置く変形を組み立てる。
    /// 変形はキャラクターの下端の中央を支点にする。
    /// </summary>
    public static WorldAvatarDisplayTransform Resolve(
        WorldAvatarState avatar,
        long unixNowMs,
        bool songPlaying)
    {
        // Offset fractions scale with the figure size; a positive MotionOffsetFraction moves the
        // figure up because it is subtracted from y.
        var x = avatar.X + avatar.MotionOffsetXFraction * avatar.Width;
        var y = avatar.Y - avatar.MotionOffsetFraction * avatar.Height;

        // Locomotion takes precedence over grooves. Non-VRM figures get the walking picture and
        // never groove, and VRM figures above half weight stand undeformed. Lighter VRM locomotion
        // still falls through to the groove.
        if (avatar.LocomotionActive)
        {
            y -= avatar.LocomotionLift;
            if (!avatar.LocomotionVrm)
            {
                return WalkingPicture(avatar, x, y);
            }

            if (avatar.LocomotionWeight > 0.5f)
            {
                return new WorldAvatarDisplayTransform(x, y, System.Numerics.Matrix3x2.Identity);
            }
        }

        // With no groove, or no phase because no song is playing, only the offset position is
        // returned.
        if (avatar.Groove == WorldAvatarGroove.None
            || !WorldAvatarGrooveRules.TryCyclePhase(unixNowMs, songPlaying, out var phase))
        {
            return new WorldAvatarDisplayTransform(x, y, System.Numerics.Matrix3x2.Identity);
        }

        // The avatar's percentage is clamped to a 0–2 factor before Pose uses it.
        var groove = WorldAvatarGrooveRules.Pose(
            avatar.Groove,
            phase,
            avatar.Width,
            avatar.Height,
            WorldAvatarMotionAmount.Scale(avatar.GrooveAmount));

        x += groove.OffsetX;
        y += groove.OffsetY;
        // Offsets alone need no matrix, and returning identity keeps Deforms false.
        if (!groove.Deforms)
        {
            return new WorldAvatarDisplayTransform(x, y, System.Numerics.Matrix3x2.Identity);
        }

        // The pivot is the bottom centre after offsets: x 100, y 50 and a 256-square figure give
        // (228, 306).
        var pivot = new System.Numerics.Vector2(
            (float)(x + avatar.Width / 2.0),
            (float)(y + avatar.Height));

        // System.Numerics multiplies row vectors on the left, so the steps apply left to right.
        // The matrix moves the pivot to the origin, then scales, skews horizontally, rotates, and
        // moves the pivot back.
        var transform =
            System.Numerics.Matrix3x2.CreateTranslation(-pivot)
            * System.Numerics.Matrix3x2.CreateScale(groove.ScaleX, groove.ScaleY)
            * System.Numerics.Matrix3x2.CreateSkew(-ToRadians(groove.SkewDegrees), 0f)
            * System.Numerics.Matrix3x2.CreateRotation(ToRadians(groove.TiltDegrees))
            * System.Numerics.Matrix3x2.CreateTranslation(pivot);

        return new WorldAvatarDisplayTransform(x, y, transform);
    }

    private static float ToRadians(float degrees) => degrees * (float)Math.PI / 180f;

    private static WorldAvatarDisplayTransform WalkingPicture(
        WorldAvatarState avatar,
        double x,
        double y)
    {
        var weight = Math.Clamp(avatar.LocomotionWeight, 0f, 1f);
        var phase = avatar.LocomotionStepPhase;
        var fast = avatar.LocomotionFast ? 1f : 0f;
        // The step hop peaks mid-step: phase 0.5 with fast set and weight 1 gives 0.02 * 2.5 =
        // 0.05, which is 12.8 px on a 256-tall figure.
        var hop = (float)Math.Abs(Math.Sin(Math.PI * phase))
            * PictureStepHop
            * (1f + 1.5f * fast)
            * weight;
        // The step hop is skipped while the jump timeline reports airborne; a NaN elapsed time
        // means there is no jump.
        if (!(double.IsFinite(avatar.LocomotionJumpElapsed)
              && WorldJumpTimeline.Airborne(avatar.LocomotionJumpElapsed)))
        {
            y -= hop * avatar.Height;
        }

        // Horizontal velocity is measured in figure heights and clamped to ±1, and the divisor
        // floor of 1 keeps a zero height from dividing. Full lean is 4 degrees, or 6.4 degrees
        // when fast.
        var normalized = avatar.LocomotionVelocityX / Math.Max(1.0, avatar.Height);
        var lean = PictureLeanDegrees
            * (1f + 0.6f * fast)
            * (float)Math.Clamp(normalized, -1.0, 1.0)
            * weight;

        var squash = 0f;
        if (double.IsFinite(avatar.LocomotionJumpElapsed))
        {
            var action = WorldJumpTimeline.PhaseAt(
                avatar.LocomotionJumpElapsed,
                out var fraction);
            // Crouch eases in to a squash of 0.06, and the first 15% of the air phase stretches,
            // starting at -0.03. Landing rises and falls back to 0 once fraction reaches about
            // 0.77. A squash of -0.03 gives scale 0.982 wide by 1.03 tall.
            squash = action switch
            {
                WorldJumpPhase.Crouch => PictureSquash * (float)Math.Sin(Math.PI / 2 * fraction),
                WorldJumpPhase.Air => fraction < 0.15
                    ? PictureSquash * (float)(1 - fraction / 0.15) * -0.5f
                    : 0f,
                WorldJumpPhase.Land => PictureSquash
                    * (float)Math.Sin(Math.PI * Math.Min(1, fraction * 1.3)),
                _ => 0f,
            };
        }

        // When lean and squash are both negligible the result is identity, so Deforms stays false.
        if (Math.Abs(lean) < 0.01f && Math.Abs(squash) < 0.0001f)
        {
            return new WorldAvatarDisplayTransform(x, y, System.Numerics.Matrix3x2.Identity);
        }

        var pivot = new System.Numerics.Vector2(
            (float)(x + avatar.Width / 2.0),
            (float)(y + avatar.Height));
        // Uses the same pivot order as Resolve, without the skew step.
        var transform =
            System.Numerics.Matrix3x2.CreateTranslation(-pivot)
            * System.Numerics.Matrix3x2.CreateScale(1f + squash * 0.6f, 1f - squash)
            * System.Numerics.Matrix3x2.CreateRotation(ToRadians(lean))
            * System.Numerics.Matrix3x2.CreateTranslation(pivot);
        return new WorldAvatarDisplayTransform(x, y, transform);
    }
}

internal sealed class WorldAvatarState
{
    public required string UserId { get; init; }

    public required string Name { get; set; }

    public required string ConnName { get; set; }

    public bool IsSelf { get; set; }

    public double X { get; set; }

    public double Y { get; set; }

    public float MotionOffsetFraction { get; set; }

    public float MotionOffsetXFraction { get; set; }

    public WorldAvatarGroove Groove { get; set; }

    public WorldAvatarVoiceReaction VoiceReaction { get; set; }

    public WorldAvatarMotionStyle MotionStyle
        => new(Groove, VoiceReaction, GrooveAmount, VoiceReactionAmount);

    /// <summary>
    /// The voice motion is created on first read and then kept. Its baseline, armed state and hop
    /// therefore persist across frames, and its shake phases follow UserId.
    /// </summary>
    public WorldAvatarVoiceMotion VoiceMotion
        => voiceMotion ?? (voiceMotion = new WorldAvatarVoiceMotion(
            WorldAvatarVoiceMotion.SeedOf(UserId)));

    private WorldAvatarVoiceMotion? voiceMotion;

    public long PlacedAtMs { get; init; }

    public int GrooveAmount { get; set; } = WorldAvatarMotionAmount.DefaultPercent;

    public int VoiceReactionAmount { get; set; } = WorldAvatarMotionAmount.DefaultPercent;

    public float MicLevel { get; set; }

    public double LocomotionLift { get; set; }

    public double LocomotionVelocityX { get; set; }

    public double LocomotionVelocityY { get; set; }

    public float LocomotionWeight { get; set; }

    public double LocomotionStepPhase { get; set; }

    public bool LocomotionVrm { get; set; }

    public bool LocomotionFast { get; set; }

    /// <summary>
    /// True while walking, while a jump is in progress (finite elapsed time), or while lifted.
    /// </summary>
    public bool LocomotionActive
        => LocomotionWeight > 0f
            || double.IsFinite(LocomotionJumpElapsed)
            || LocomotionLift != 0.0;

    public bool IsVisible { get; set; } = true;

    public bool IsInWorld { get; set; } = true;

    public float Opacity { get; set; } = 1f;

    public string FigureUrl { get; set; } = "";

    public string IconUrl { get; set; } = "";

    public string AssetKey { get; set; } = "";

    public string CursorIconKey { get; set; } = "";

    public FigureKind FigureKind { get; set; } = FigureKind.Preset;

    public double Width { get; set; } = 256;

    public double Height { get; set; } = 256;

    public int SourceWidth { get; set; } = 256;

    public int SourceHeight { get; set; } = 256;

    public AvatarMotion Motion { get; } = new();

    /// <summary>
    /// NaN marks that no jump is in progress; the display code checks IsFinite before it uses this
    /// value.
    /// </summary>
    public double LocomotionJumpElapsed { get; set; } = double.NaN;
}

internal sealed class WorldMouseCursorState
{
    public required string UserId { get; init; }

    public bool IsVisible { get; set; }

    public bool HasPosition { get; set; }

    public double X { get; set; }

    public double Y { get; set; }

    public long LastMovedUnixMs { get; set; }

    public bool FacingRight { get; set; } = true;
}
