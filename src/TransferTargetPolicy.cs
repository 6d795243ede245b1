/*
 * Chooses whether a transfer piece goes over IPv4, over IPv6, or not yet. The choice depends on
 * which routes exist, whether v6 is allowed and which route is active. TransferTarget carries the
 * result to the sender.
 */
namespace PribeZa {
  // 送信先 (v4 / v6) の決定結果。Tx タスクはこの決定を読むだけで、
  // v4/v6 を誰が選ぶかは TransferTargetPolicy だけが知る。
  public readonly struct TransferTarget {
    public readonly TransferTargetKind Kind;
    // Kind == V4 のときだけ意味がある。
    public readonly V4Target V4;

    public TransferTarget(TransferTargetKind kind, V4Target v4 = V4Target.None) {
      Kind = kind;
      V4 = v4;
    }

    /// <summary>
    /// None and Undecided both give false, so no piece is sent for them.
    /// </summary>
    public bool CanSend => Kind == TransferTargetKind.V4 || Kind == TransferTargetKind.V6;

    /// <summary>
    /// For V4, the chosen V4Target is appended after "v4:"; every other kind prints its enum name.
    /// </summary>
    public override string ToString() =>
      Kind == TransferTargetKind.V4 ? "v4:" + V4 : Kind.ToString();
  }

  public static class TransferTargetPolicy {
    // v6 を常に許可するとして決める。
    public static TransferTarget Decide(bool hasV6, in V4SendPlan v4Plan, int activeRoute) =>
      Decide(hasV6, true, in v4Plan, activeRoute);

    // AllowV6 と両経路の可否から送信先を決める。片方の経路しか無ければそれを使う。
    // 両方あるときは activeRoute==4 なら v4、6 なら v6 を選び、activeRoute が
    // 未確定なら Undecided を返して断片を送らない。v4 の計画が毎パケット
    // secondary を要するときも Undecided とする。
    public static TransferTarget Decide(bool hasV6Candidate, bool allowV6,
        in V4SendPlan v4Plan, int activeRoute) {
      // Example: with a v6 candidate but allowV6 false, and a v4 primary, the call goes straight
      // to V4OrUndecided and never looks at activeRoute.
      bool hasV6 = allowV6 && hasV6Candidate;
      bool hasV4 = v4Plan.Primary != V4Target.None;
      if (!hasV6) return hasV4 ? V4OrUndecided(v4Plan)
                               : new TransferTarget(TransferTargetKind.None);
      if (!hasV4) return new TransferTarget(TransferTargetKind.V6);

      switch (activeRoute) {
        case 4: return V4OrUndecided(v4Plan);
        case 6: return new TransferTarget(TransferTargetKind.V6);
        default: return new TransferTarget(TransferTargetKind.Undecided);
      }
    }

    /// <summary>
    /// Only a plan without the every-packet secondary yields a V4 target, which carries
    /// plan.Primary.
    /// </summary>
    private static TransferTarget V4OrUndecided(in V4SendPlan plan) =>
      plan.SecondaryEveryPacket
        ? new TransferTarget(TransferTargetKind.Undecided)
        : new TransferTarget(TransferTargetKind.V4, plan.Primary);
  }
}
