namespace PribeZa;

/// <summary>運動の法がこの時刻で見る値の全て。<para/>
/// 法は状態の持ち主を直接読まず、この値を受け取って計算する。</para></summary>
internal readonly record struct WorldVrmLocomotionInput(
    // 身を現す法
    bool Present,

    // 接地の法
    double FootX,           // 足の画面上の横位置
    double FootY,           // 足の画面上の高さ
    double RectHeight,      // 足が置かれた矩形の高さ

    // 跳ねる芸
    bool HasJump,
    double JumpElapsed,     // 芸の経過時間
    float Weight,           // 0..1 の重み
    bool Fast               // 速い芸か
)
{
    /// <summary>この時刻に法を回すか。姿があり、矩形に高さがあり、重みか芸を持つときに真。</summary>
    public bool Wants => Present && RectHeight > 0 && (Weight > 0 || HasJump);
}
