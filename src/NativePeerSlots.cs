// マルチ同期 UI の各操作が占める native worker runtime peer slot。
//
// UI/receiver は native peer に委譲する。名前解決はこのモジュールに依存しない。
using System;
using System.Collections.Generic;

namespace PribeZa;

/// <summary>
/// Keeps a lease table from identity to slot index between Assign calls, so a member present in
/// consecutive rosters keeps its index; TryGetSlot reads the table left by the latest Assign.
/// </summary>
internal sealed class NativePeerSlots
{
    private readonly int maxPeers;
    private readonly Dictionary<string, int> lease = new(StringComparer.Ordinal);

    public NativePeerSlots(int maxPeers)
    {
        // A zero or negative size becomes 1, so every taken array and index scan below covers at
        // least one slot.
        this.maxPeers = maxPeers > 0 ? maxPeers : 1;
    }

    // 現在のソース解決と同じ身元キー。userId → UID、Relay → key、UID空 → Discord key。
    public static string IdentityOf(string? userId, string key)
        => string.IsNullOrEmpty(userId) ? "key:" + key : "uid:" + userId;

    public bool TryGetSlot(string identity, out int index) => lease.TryGetValue(identity, out index);

    public Result Assign(IReadOnlyList<Member> members)
    {
        var result = new Result();
        var taken = new bool[maxPeers];
        var waitingList = new List<Member>();

        // 1) 再接続・状態更新では前回の index を優先し、native バッファを捨てない。
        foreach (var member in members)
        {
            // The taken check also settles duplicate identities: the first member in list order
            // keeps the leased index, and a later duplicate goes to the waiting list.
            if (lease.TryGetValue(member.Identity, out var previous) &&
                previous >= 0 && previous < maxPeers && !taken[previous])
            {
                taken[previous] = true;
                result.Assignments.Add(new Assignment(member.Identity, member.DisplayName,
                    member.Key, previous, NeedsReset: false));
            }
            else
            {
                waitingList.Add(member);
            }
        }

        // 2) 未所有は空き index の順に割り当てる。到達のレイテンシ抑制はこの順で決まる。
        foreach (var member in waitingList)
        {
            int index = -1;
            // The scan from 0 takes the lowest free index. With maxPeers 4 and slots 0 and 2 kept,
            // two waiting members get 1 and then 3, and a third goes to Overflow.
            for (int i = 0; i < maxPeers; i++)
            {
                if (!taken[i]) { index = i; break; }
            }
            if (index < 0)
            {
                result.Overflow.Add(member);
                continue;
            }

            // 離脱で空いた slot でも native の per-peer 状態を必ず消す。
            taken[index] = true;
            result.Assignments.Add(new Assignment(member.Identity, member.DisplayName,
                member.Key, index, NeedsReset: true));
        }

        // 所有表は生存者だけ。
        lease.Clear();
        // Rebuilding the table from Assignments drops departed and overflowed members, so when
        // they return they get a fresh lease with NeedsReset true.
        foreach (var a in result.Assignments) lease[a.Identity] = a.Index;

        // 今回の割り当て後に空いた index を列挙する。
        // 離脱直後は直前まで送信していた native slot へリセットを即配信する。
        // まだ再割り当てされない index は、再接続時の NeedsReset でも回収される。
        for (int i = 0; i < maxPeers; i++)
        {
            // Freed holds every index left untaken this round, including indexes that were never
            // assigned.
            if (!taken[i]) result.Freed.Add(i);
        }
        return result;
    }

    // DVI2 の influence key ごとに native utterance key 用 slot を割り当てる。
    // ユーザー名衝突は保存済みメディアのゲインまたはミュート適用を決して分けない。
    public static Dictionary<string, int> BuildAliasMap(IReadOnlyList<Assignment> assignments)
    {
        var aliases = new Dictionary<string, int>();
        var ambiguous = new HashSet<string>(StringComparer.Ordinal);

        // Keys go in first, so the pass over display names can find and remove an entry that a key
        // put there.
        foreach (var assignment in assignments)
        {
            if (!string.IsNullOrEmpty(assignment.Key))
                aliases[assignment.Key] = assignment.Index;
        }

        foreach (var assignment in assignments)
        {
            if (string.IsNullOrEmpty(assignment.DisplayName) || ambiguous.Contains(assignment.DisplayName))
                continue;
            // A name already mapped to a different index is removed and barred. For example, "A"
            // at index 0 and "A" at index 2 leave no "A" entry. A name mapped to the same index is
            // kept.
            if (aliases.TryGetValue(assignment.DisplayName, out var existing) && existing != assignment.Index)
            {
                aliases.Remove(assignment.DisplayName);
                ambiguous.Add(assignment.DisplayName);
            }
            else
            {
                aliases[assignment.DisplayName] = assignment.Index;
            }
        }
        return aliases;
    }

    // 現在のロスターに必要な割り当て。列挙順が優先順になる高速パス用。
    public readonly record struct Member(string Identity, string DisplayName, string Key);

    // index はクロック補正と native slot の双方に使われる。
    // NeedsReset は初回または再利用スロットで、旧ユーザーの PLC/NetEq 状態を消す。
    public readonly record struct Assignment(string Identity, string DisplayName,
        string Key, int Index, bool NeedsReset);

    // 生存者には安定した slot。離脱で空いた分は末尾へ詰めず Freed として返す。
    // 満席超過分は receiver へ渡さず Overflow に残す。
    public sealed class Result
    {
        /// <summary>
        /// Entries that kept their previous index come first, in roster order, followed by new
        /// entries in waiting order.
        /// </summary>
        public List<Assignment> Assignments { get; } = new();
        public List<int> Freed { get; } = new();
        public List<Member> Overflow { get; } = new();
    }
}
