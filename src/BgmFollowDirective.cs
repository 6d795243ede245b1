/*
 * Immutable value pairing a PCM preparation stage with four flags, HoldSong, Arm, AddBack and
 * WantMatch, all set once through the constructor.
 */
namespace PribeZa;

/// <summary>
/// 自由再生の段階と、番犬への指示をまとめた値。
/// </summary>
internal readonly struct BgmFollowDirective
{
    /// <summary>PCM の用意段階。</summary>
    public readonly BgmFollowStage Stage;

    /// <summary>曲を持ち続けるか。</summary>
    public readonly bool HoldSong;

    /// <summary>番犬を立てるか。</summary>
    public readonly bool Arm;

    /// <summary>番犬へ戻しを加えるか。</summary>
    public readonly bool AddBack;

    /// <summary>照合を求めるか。</summary>
    public readonly bool WantMatch;

    public BgmFollowDirective(BgmFollowStage stage, bool holdSong, bool arm, bool addBack, bool wantMatch)
    {
        // Every field is readonly, so a changed directive means building a new value.
        Stage = stage; HoldSong = holdSong; Arm = arm; AddBack = addBack; WantMatch = wantMatch;
    }
}
