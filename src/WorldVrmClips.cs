/*
 * Builds a fixed set of keyframe clips once and indexes them by number and by case-insensitive id,
 * so clips can be looked up either way. Clips that share a RandomGroup act as variants of one
 * move: a lookup by group name returns one of them, PickVariant chooses among them at random, and
 * the genre listing shows each group only once. The small helpers turn inline tuples into body and
 * expression tracks.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace PribeZa;

/// <summary>キーフレームクリップ。</summary>
internal static partial class WorldVrmClips
{
    /// <summary>休み姿勢。</summary>
    private static readonly Vector3 Rest = new(0.28f, -0.93f, 0.18f);

    /// <summary>体の中心の高さ。</summary>
    public const float BodyCenter = 0.2f;

    /// <summary>既定のクリップ。</summary>
    public static readonly WorldVrmClip[] All = Build();

    /// <summary>
    /// Filled by the static constructor; if two clips share a number or id, the later one in All
    /// wins.
    /// </summary>
    private static readonly Dictionary<ushort, WorldVrmClip> byNumber = new();
    private static readonly Dictionary<string, WorldVrmClip> byId = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>一覧に出しやすい絞り方で分けた既製の振り。</summary>
    public static readonly (string Genre, string[] Ids)[] Genres =
    [
        ("あいさつ・合図", ["wave", "bow", "raise_hand", "call", "nod", "step_in", "yoshi", "dogeza", "heart_shot", "idol_turn"]),
        ("気持ち", ["glad", "heart", "kiss", "shy", "surprised", "tilt", "think", "please", "ehhen", "gakkari"]),
        ("盛り上げる", ["peace", "guts", "banzai", "applause", "colombia", "janken", "double_biceps", "bat_swing"]),
        ("曲に乗る (くり返す)", ["clap", "cyalume", "beat", "march", "step", "wiper", "fist_pump", "shoulder", "arm_roll", "hula", "squat"]),
        ("アイドルの振り付け", ["idol_step", "box_step", "heel_kick", "cheek_poke", "nyan", "big_heart"]),
    ];

    /// <summary>
    /// Static field initializers run in textual order before this body, so All and both
    /// dictionaries already exist here.
    /// </summary>
    static WorldVrmClips()
    {
        foreach (var c in All)
        {
            byNumber[c.Number] = c;
            byId[c.Id] = c;
        }
    }

    /// <summary>番号で探す。</summary>
    public static WorldVrmClip? Find(ushort number) =>
        byNumber.TryGetValue(number, out var c) ? c : null;

    /// <summary>id で探す。見つからなければ RandomGroup の名前で探す。</summary>
    public static WorldVrmClip? Find(string id) =>
        byId.TryGetValue(id, out var c) ? c :
        Array.Find(All, x => string.Equals(x.RandomGroup, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>同じ RandomGroup の振りから 1 つを選ぶ。グループがなければそのまま返す。</summary>
    public static WorldVrmClip PickVariant(WorldVrmClip clip, Random? random = null)
    {
        var group = clip.RandomGroup;
        if (group is null) return clip;
        // A clip taken from All matches its own group, so options is normally non-empty; the empty
        // check covers clips that are not in All.
        var options = Array.FindAll(All, x => x.RandomGroup == group);
        return options.Length == 0 ? clip : options[(random ?? Random.Shared).Next(options.Length)];
    }

    /// <summary>ジャンルごとの並び。</summary>
    public static List<(string Genre, WorldVrmClip[] Clips)> ByGenre()
    {
        var result = new List<(string, WorldVrmClip[])>();
        // Holds the ids already shown, so no clip appears in two genres and a later repeat of an
        // id is skipped.
        var listed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, ids) in Genres)
        {
            var bucket = new List<WorldVrmClip>();
            foreach (var id in ids)
            {
                var c = Find(id);
                if (c is null || !listed.Add(c.Id)) continue;
                bucket.Add(c);
                // Marks every member of the group as listed, so the group shows up once, through
                // whichever member was named first.
                if (c.RandomGroup is { } g)
                    foreach (var x in All)
                        if (x.RandomGroup == g) listed.Add(x.Id);
            }
            // A genre whose ids all missed or were already listed is left out.
            if (bucket.Count > 0) result.Add((name, bucket.ToArray()));
        }
        // どのジャンルにも載らなかった振りは「その他」に入れる。
        var rest = Array.FindAll(All, c => !listed.Contains(c.Id) &&
            (c.RandomGroup is null || Array.Find(All, x => x.RandomGroup == c.RandomGroup) == c));
        // The leftovers are clips that were never listed: every ungrouped clip, plus only the
        // first member in All of each group.
        if (rest.Length != 0) result.Add(("その他", rest));
        return result;
    }

    private static WorldVrmBodyTrack BodyTrack(WorldVrmBone bone, params (float t, Vector3 v)[] keys) =>
        new() { Bone = bone, Keys = keys };

    private static WorldVrmExpressionTrack Expr(WorldVrmExpression e, params (float t, float v)[] keys) =>
        new() { Expression = e, Keys = keys };

    /// <summary>ピッチ・ヨー・ロールをまとめる。</summary>
    private static Vector3 E(float pitch, float yaw, float roll) => new(pitch, yaw, roll);

    /// <summary>(outward, up, forward) をまとめる。</summary>
    private static Vector3 V(float outward, float up, float forward) => new(outward, up, forward);

    /// <summary>
    /// Makes a hold envelope; for example, weight 1, from 0.2, to 0.8 and total 1 gives the keys
    /// (0,0), (0.2,1), (0.8,1) and (1,0).
    /// </summary>
    private static WorldVrmExpressionTrack Hold(WorldVrmExpression e, float weight, float from, float to, float total) =>
        Expr(e, (0, 0), (from, weight), (to, weight), (total, 0));
}
