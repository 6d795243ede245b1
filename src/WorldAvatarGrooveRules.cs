/*
 * Turns a song's cycle phase into a pose for each groove style, and maps groove and voice-reaction
 * values to menu labels and saved strings. TryCyclePhase gives a 0–1 position within a two-beat
 * cycle. It takes the phase from WorldBeatClock when that can supply one, and otherwise uses a
 * fixed tempo. Pose turns that phase, the figure size and a strength factor into offsets, tilt,
 * skew and scale. TryParse reads back exactly the strings StorageName writes, so the two must
 * change together.
 */
namespace PribeZa;

/// <summary>
/// ワールドで歌っている間だけ適用するノリ方の設定。
/// </summary>
internal static class WorldAvatarGrooveRules
{
    /// <summary>
    /// One cycle spans two beats, so Pose treats the first half of the phase as beat one and the
    /// second half as beat two; the alternating styles flip sign at phase 0.5.
    /// </summary>
    public const float BeatsPerCycle = 2f;

    public const double VerticalAmplitude = 0.1;

    /// <summary>
    /// Angles are in degrees and distances are fractions of the figure's width or height, and Pose
    /// multiplies every one of them by amount.
    /// </summary>
    public const float SwingDegrees = 7f;
    public const float SwayDegrees = 9f;
    public const float BounceSkewDegrees = 7f;
    public const double BounceSquash = 0.07;
    public const double StepAmplitude = 0.08;
    public const double StepHop = 0.06;
    public const float StepLeanDegrees = 6f;
    public const double StepSquash = 0.08;
    /// <summary>
    /// StepTravelStart and TurnStart are fractions of one beat: the figure holds its position until
    /// that point and moves during the rest of the beat.
    /// </summary>
    public const double StepTravelStart = 0.45;
    public const double TurnStart = 0.78;
    public const double TurnHop = 0.04;
    public const double TurnSquash = 0.06;
    /// <summary>
    /// Lowest horizontal scale magnitude allowed during a turn, so the figure never collapses to
    /// zero width mid-flip.
    /// </summary>
    public const double MinTurnScale = 0.06;

    /// <summary>
    /// 曲のテンポを取れないとき 1 周期をこの BPM に見立てて刻む。
    /// </summary>
    public const float FallbackBpm = 120f;

    /// <summary>
    /// Returns false only when no song is playing; otherwise a phase always comes back, from the
    /// beat clock if possible, else from the wall clock.
    /// </summary>
    public static bool TryCyclePhase(long unixNowMs, bool songPlaying, out float phase)
    {
        phase = 0f;
        if (!songPlaying)
        {
            return false;
        }

        if (WorldBeatClock.TryCyclePhase(unixNowMs, BeatsPerCycle, out phase))
        {
            return true;
        }

        // The fallback cycle is 60000 * 2 / 120 = 1000 ms, so at unixNowMs 12345 the position is
        // 12.345 and the phase is 0.345.
        var cycleMs = 60000d * BeatsPerCycle / FallbackBpm;
        var position = unixNowMs / cycleMs;
        phase = (float)(position - Math.Floor(position));
        return true;
    }

    /// <summary>
    /// はみ出さない量に抑えた姿勢を返す。
    /// 入力は周期内の位相(0〜1)、width/height はキャラクターの表示サイズ。
    /// amount はノリの強さの割合で、100% のときは従来どおりの値を返す。
    /// 大きすぎる倍率は <see cref="WorldAvatarMotionAmount.MaxScale" /> で抑える。
    /// </summary>
    public static WorldAvatarGroovePose Pose(
        WorldAvatarGroove groove,
        float phase,
        double width,
        double height,
        double amount = 1.0)
    {
        // Out-of-range groove values, None, non-finite inputs and a non-positive amount all give
        // the rest pose.
        if (!IsValid(groove)
            || groove == WorldAvatarGroove.None
            || !float.IsFinite(phase)
            || !double.IsFinite(width)
            || !double.IsFinite(height)
            || !double.IsFinite(amount)
            || amount <= 0.0)
        {
            return WorldAvatarGroovePose.Rest;
        }

        amount = Math.Min(amount, WorldAvatarMotionAmount.MaxScale);

        // Phase is clamped, not wrapped. norm runs from 0 to 2, and strong is 0 in the first beat
        // and 1 in the second. local is the 0–1 position within the current beat. For example,
        // phase 0.75 gives strong 1 and local 0.5, and phase 1.0 gives strong 1 and local 1.
        var clamped = Math.Clamp(phase, 0f, 1f);
        var angle = clamped * 2 * Math.PI;
        var beat = Math.Cos(angle);
        var norm = clamped * BeatsPerCycle;
        var strong = Math.Min((int)norm, 1);
        var local = norm - strong;

        switch (groove)
        {
            case WorldAvatarGroove.Vertical:
                // One upward arc per cycle: at phase 0.5 with height 256 and amount 1, OffsetY is
                // -25.6, and the caller adds it to y, so the figure rises.
                return WorldAvatarGroovePose.Rest with
                {
                    OffsetY = -Math.Sin(clamped * Math.PI) * height * VerticalAmplitude * amount,
                };
            case WorldAvatarGroove.Swing:
                return WorldAvatarGroovePose.Rest
                    with
                    {
                        // Cosine gives +7 degrees at the start and end of the cycle and -7 at
                        // mid-cycle when amount is 1.
                        TiltDegrees = (float)(beat * SwingDegrees * amount),
                    };
            case WorldAvatarGroove.Sway:
                return WorldAvatarGroovePose.Rest
                    with
                    {
                        SkewDegrees = (float)(beat * SwayDegrees * amount),
                    };
            case WorldAvatarGroove.Bounce:
            {
                // The squash decays quadratically across each beat: at local 0 with amount 1,
                // accent 0.07 gives scale 1.042 wide by 0.93 tall, and both ease back to 1 by the
                // end of the beat.
                var accent = BounceSquash * amount * Math.Pow(1 - local, 2);
                return new WorldAvatarGroovePose(
                    0,
                    0,
                    0f,
                    (float)(beat * BounceSkewDegrees * amount),
                    (float)(1 + accent * 0.6),
                    (float)(1 - accent));
            }
            case WorldAvatarGroove.SideStep:
            {
                // sign alternates per beat, and travel stays 0 until 45% of the beat has passed.
                // After that, smoothstep carries the offset from sign to -sign. With width 256 and
                // amount 1, the figure goes from +20.48 to -20.48 in beat one and back in beat
                // two, hopping and leaning along the sine arc.
                var sign = strong == 0 ? 1.0 : -1.0;
                var travel = Math.Clamp(
                    (local - StepTravelStart) / (1 - StepTravelStart),
                    0.0,
                    1.0);
                var smooth = travel * travel * (3 - 2 * travel);
                var arc = Math.Sin(travel * Math.PI);
                // A cubic decay makes the squash fade sooner within the beat than Bounce's
                // quadratic one.
                var accent = StepSquash * amount * Math.Pow(1 - local, 3);
                return new WorldAvatarGroovePose(
                    sign * (1 - 2 * smooth) * width * StepAmplitude * amount,
                    -arc * height * StepHop * amount,
                    (float)(-sign * arc * StepLeanDegrees * amount),
                    0f,
                    (float)(1 + accent * 0.7),
                    (float)(1 - accent));
            }
            case WorldAvatarGroove.Turn:
            {
                // In the last 22% of each beat, cos(travel*π) swings the horizontal scale from
                // sign to -sign, which mirrors the figure. The next beat swings it back, so the
                // pose stays continuous across beats.
                var sign = strong == 0 ? 1.0 : -1.0;
                var travel = Math.Clamp((local - TurnStart) / (1 - TurnStart), 0.0, 1.0);
                var accent = TurnSquash * amount * Math.Pow(1 - local, 2);
                var scaleX = sign * Math.Cos(travel * Math.PI) * (1 + accent * 0.6);
                // Near travel 0.5 the cosine passes through zero. The magnitude is held at 0.06
                // and keeps its sign, and an exact zero becomes +0.06.
                if (Math.Abs(scaleX) < MinTurnScale)
                {
                    scaleX = scaleX < 0 ? -MinTurnScale : MinTurnScale;
                }

                return new WorldAvatarGroovePose(
                    0,
                    -Math.Sin(travel * Math.PI) * height * TurnHop * amount,
                    0f,
                    0f,
                    (float)scaleX,
                    (float)(1 - accent));
            }
            default:
                return WorldAvatarGroovePose.Rest;
        }
    }

    /// <summary>
    /// メニューと詳細設定に出す名前。保存値ではない。
    /// </summary>
    public static string DisplayName(WorldAvatarGroove groove)
    {
        // Out-of-range values get the same stopped label as None.
        switch (groove)
        {
            case WorldAvatarGroove.Vertical:
                return "曲にあわせて縦ノリ";
            case WorldAvatarGroove.Swing:
                return "曲にあわせてスイング";
            case WorldAvatarGroove.Sway:
                return "曲にあわせてゆらゆら";
            case WorldAvatarGroove.Bounce:
                return "曲にあわせてグルーヴ";
            case WorldAvatarGroove.SideStep:
                return "曲にあわせてサイドステップ";
            case WorldAvatarGroove.Turn:
                return "曲にあわせて振り向き";
            default:
                return "停止";
        }
    }

    /// <summary>
    /// SideStep is saved as horizontal; TryParse maps that string back to SideStep.
    /// </summary>
    public static string StorageName(WorldAvatarGroove groove)
    {
        switch (groove)
        {
            case WorldAvatarGroove.Vertical:
                return "vertical";
            case WorldAvatarGroove.SideStep:
                return "horizontal";
            case WorldAvatarGroove.Swing:
                return "swing";
            case WorldAvatarGroove.Sway:
                return "sway";
            case WorldAvatarGroove.Bounce:
                return "bounce";
            case WorldAvatarGroove.Turn:
                return "turn";
            default:
                return "none";
        }
    }

    /// <summary>
    /// この値を知らない以前の版へ渡すときの保存名。
    /// </summary>
    public static string LegacyName(WorldAvatarGroove groove)
    {
        // Bounce and SideStep are written as swing, and Turn as vertical; every other value uses
        // its normal storage name.
        switch (groove)
        {
            case WorldAvatarGroove.Bounce:
            case WorldAvatarGroove.SideStep:
                return "swing";
            case WorldAvatarGroove.Turn:
                return "vertical";
            default:
                return StorageName(groove);
        }
    }

    public static bool TryParse(string value, out WorldAvatarGroove groove)
    {
        // Unknown strings and null match the discard arm and become byte 255, which makes TryParse
        // return false; on failure, groove holds that sentinel rather than a usable value.
        groove = value switch
        {
            "vertical" => WorldAvatarGroove.Vertical,
            "horizontal" => WorldAvatarGroove.SideStep,
            "swing" => WorldAvatarGroove.Swing,
            "sway" => WorldAvatarGroove.Sway,
            "bounce" => WorldAvatarGroove.Bounce,
            "turn" => WorldAvatarGroove.Turn,
            "none" => WorldAvatarGroove.None,
            _ => (WorldAvatarGroove)255,
        };
        return groove != (WorldAvatarGroove)255;
    }

    public static bool IsValid(WorldAvatarGroove groove)
    {
        // Accepts any value whose byte is at most Turn's; Pose depends on this to send
        // out-of-range values to the rest pose.
        return (byte)groove <= (byte)WorldAvatarGroove.Turn;
    }

    /// <summary>
    /// The menu order differs from the storage switch: SideStep and Turn come after Bounce.
    /// </summary>
    public static readonly WorldAvatarGroove[] MenuOrder =
    [
        WorldAvatarGroove.None,
        WorldAvatarGroove.Vertical,
        WorldAvatarGroove.Swing,
        WorldAvatarGroove.Sway,
        WorldAvatarGroove.Bounce,
        WorldAvatarGroove.SideStep,
        WorldAvatarGroove.Turn,
    ];
}

internal static class WorldAvatarVoiceReactionRules
{
    /// <summary>
    /// Level has no case of its own, so Level and any out-of-range value get the default label.
    /// </summary>
    public static string DisplayName(WorldAvatarVoiceReaction reaction)
    {
        switch (reaction)
        {
            case WorldAvatarVoiceReaction.None:
                return "動かない";
            case WorldAvatarVoiceReaction.Onset:
                return "音の変化でとびあがる";
            case WorldAvatarVoiceReaction.Shake:
                return "音量によって震える";
            default:
                return "音量によってとびあがる";
        }
    }

    /// <summary>
    /// Level and any out-of-range value are written as level, which TryParse reads back as Level.
    /// </summary>
    public static string StorageName(WorldAvatarVoiceReaction reaction)
    {
        switch (reaction)
        {
            case WorldAvatarVoiceReaction.None:
                return "none";
            case WorldAvatarVoiceReaction.Onset:
                return "onset";
            case WorldAvatarVoiceReaction.Shake:
                return "shake";
            default:
                return "level";
        }
    }

    public static bool TryParse(string value, out WorldAvatarVoiceReaction reaction)
    {
        reaction = value switch
        {
            "level" => WorldAvatarVoiceReaction.Level,
            "none" => WorldAvatarVoiceReaction.None,
            "onset" => WorldAvatarVoiceReaction.Onset,
            "shake" => WorldAvatarVoiceReaction.Shake,
            _ => (WorldAvatarVoiceReaction)255,
        };
        return reaction != (WorldAvatarVoiceReaction)255;
    }

    /// <summary>
    /// Saved text that cannot be parsed falls back to Level, the same reaction the default style
    /// uses.
    /// </summary>
    public static WorldAvatarVoiceReaction FromSaved(string value)
        => TryParse(value, out var parsed) ? parsed : WorldAvatarVoiceReaction.Level;

    public static bool IsValid(WorldAvatarVoiceReaction reaction)
    {
        return (byte)reaction <= (byte)WorldAvatarVoiceReaction.Shake;
    }

    public static readonly WorldAvatarVoiceReaction[] MenuOrder =
    [
        WorldAvatarVoiceReaction.None,
        WorldAvatarVoiceReaction.Level,
        WorldAvatarVoiceReaction.Onset,
        WorldAvatarVoiceReaction.Shake,
    ];
}
