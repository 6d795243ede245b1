namespace PribeZa;

/// 軽量モードから全処理へ戻した直後の、C# 側ミキサー統計の鮮度。
///
/// 軽量モード中は playback / wasapi の統計が更新されないため、
/// 解除直後の読み値を画面に出さないよう、ここで判定する。
public static class ManagedStatsFreshness
{
    /// 全処理へ戻ってから読み値が落ち着くまでの時間 (ms)。
    public const int SettleMs = 2000;

    /// 軽量モードを実際に解除するとき、読み値を取る直前に挟む待ち (ms)。
    public const int WaitAfterLiftMs = 300;

    /// C# 側で読み値を持つミキサーか。
    public static bool AffectedMixer(string mixerName)
        => mixerName is "playback" or "wasapi";

    /// 軽量モードを解除する直前に挟む待ち時間 (ms)。
    ///
    /// <paramref name="liftedByThisCall"/> が false (もともと全処理) や、
    /// 対象外の mixer なら 0。
    public static int WaitBeforeReadMs(bool liftedByThisCall, string mixerName)
    {
        // A wait is only needed when this call actually left light mode and the mixer keeps C#
        // side readings.
        if (!liftedByThisCall || !AffectedMixer(mixerName))
            return 0;
        return WaitAfterLiftMs;
    }

    /// 今この mixer の値を古いものとして扱うか。
    ///
    /// <paramref name="lightActive"/>: いま軽量モード中。
    /// <paramref name="resumedAtTick"/>: 前回に全処理へ戻した時刻
    /// (Environment.TickCount64)。0 は「戻ったことがない」。
    public static bool IsStale(string mixerName, bool lightActive,
        long nowTick, long resumedAtTick)
    {
        if (!AffectedMixer(mixerName))
            return false;
        // During light mode the affected mixers are always stale, whatever the tick values.
        if (lightActive)
            return true;
        // A resumedAtTick of 0 means no resume has happened, so values are fresh. Otherwise they
        // are stale for 2000 ms, e.g. 1500 ms after the resume.
        return resumedAtTick > 0 && nowTick - resumedAtTick < SettleMs;
    }

    /// 表示に添える一文。古くないときは null。
    public static string? StaleReason(string mixerName, bool lightActive,
        long nowTick, long resumedAtTick)
    {
        if (!IsStale(mixerName, lightActive, nowTick, resumedAtTick))
            return null;
        if (lightActive)
            return "軽量モード中のため C# のストリームは更新されていません" +
                   " (相手の値はネイティブの診断を見てください)";
        // Clamped at 0 so a tick that runs backwards does not print a negative time.
        var secAfter = Math.Max(0, nowTick - resumedAtTick);
        return $"軽量モードから全処理へ戻って {secAfter}ms です。" +
               $"キューとジッタは約 {SettleMs / 1000} 秒で今の値になります。" +
               "累積カウンタは軽量モード中のぶんを含みません";
    }
}
