/*
 * Keeps the user's presets in a list owned by the caller, so every add, rename, reorder and delete
 * shows up directly in that list for whoever persists it. Names pass through CheckName, which
 * trims them, refuses empty, overlong, control-character and built-in names, and reports existing
 * user names as duplicates. Each lookup filters the shared list by kind id, so presets of
 * different kinds sit interleaved in one list and operations on one kind leave the others in
 * place.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PribeZa.EffectPresets
{
    /// <summary>名前を入れたときの判定。Ok と DuplicateUser 以外は保存しない。</summary>
    public sealed record EffectPresetNameCheck(EffectPresetNameStatus Status, string Name)
    {
        /// <summary>欄の下に出す文。Ok は空。</summary>
        public string Message => Status switch
        {
            EffectPresetNameStatus.Ok => "",
            EffectPresetNameStatus.DuplicateUser => "「" + Name + "」はもうあります。保存すると上書きします。",
            EffectPresetNameStatus.Empty => "名前を入れてください。",
            EffectPresetNameStatus.TooLong => $"名前は {EffectPresetStore.MaxNameLength} 文字までです。",
            EffectPresetNameStatus.InvalidChars => "改行やタブなどの制御文字は使えません。",
            EffectPresetNameStatus.BuiltIn => "「" + Name + "」は組み込みのプリセットの名前なので使えません。",
            _ => "",
        };
    }

    /// <summary>
    /// 利用者のプリセットを一覧として扱う。永続化先はコンストラクタへ渡した
    /// 一覧一つだけで、ファイルの読み書きは持たない。
    /// </summary>
    public sealed class EffectPresetStore
    {
        /// <summary>名前の上限。</summary>
        public const int MaxNameLength = 40;
        /// <summary>一つの型が持てる個数の上限。</summary>
        public const int MaxPerKind = 100;

        private readonly List<UserEffectPreset> list;
        private readonly Func<EffectPresetKind, IReadOnlyList<string>> builtInNames;

        public EffectPresetStore(List<UserEffectPreset> list, Func<EffectPresetKind, IReadOnlyList<string>> builtInNames)
        {
            this.list = list;
            this.builtInNames = builtInNames;
        }

        private static string Id(EffectPresetKind kind) => EffectPresetKinds.Get(kind).Id;

        /// <summary>この型で名前のある行だけ。</summary>
        private IEnumerable<UserEffectPreset> OfKind(EffectPresetKind kind)
        {
            var id = Id(kind);
            // Rows with a blank or whitespace-only name are hidden from every lookup, count and
            // move, though Delete can still remove them by that exact name.
            return list.Where(p => p.kind == id && !string.IsNullOrWhiteSpace(p.name));
        }

        public IReadOnlyList<string> Names(EffectPresetKind kind) => OfKind(kind).Select(p => p.name).ToList();

        public int Count(EffectPresetKind kind) => OfKind(kind).Count();

        public UserEffectPreset? Find(EffectPresetKind kind, string name)
            => OfKind(kind).FirstOrDefault(p => p.name == name);

        /// <summary>定義のキーだけに揃えた辞書。見つからなければ null。</summary>
        public IReadOnlyDictionary<string, float>? Values(EffectPresetKind kind, string name)
        {
            var p = Find(kind, name);
            return p is null ? null : Normalize(kind, p.ToDictionary(), false);
        }

        public static string NormalizeName(string name) => (name ?? "").Trim();

        /// <summary>
        /// 名前を判定する。renamingFrom と同じ名前は重複に数えない。
        /// </summary>
        public EffectPresetNameCheck CheckName(EffectPresetKind kind, string rawName, string renamingFrom = null)
        {
            var name = NormalizeName(rawName);
            // Checks run in a fixed order, so a name that is both too long and a duplicate reports
            // TooLong; length is counted after trimming, so "  Vocal  " is judged as the
            // five-character "Vocal".
            if (name.Length == 0) return new(EffectPresetNameStatus.Empty, name);
            if (name.Length > MaxNameLength) return new(EffectPresetNameStatus.TooLong, name);
            if (name.Any(char.IsControl)) return new(EffectPresetNameStatus.InvalidChars, name);
            if (builtInNames(kind).Contains(name, StringComparer.Ordinal))
                return new(EffectPresetNameStatus.BuiltIn, name);
            if (name != renamingFrom && Find(kind, name) != null)
                return new(EffectPresetNameStatus.DuplicateUser, name);
            return new(EffectPresetNameStatus.Ok, name);
        }

        /// <summary>
        /// 今の値を保存する。同名があれば値を置き換える（上書き）。
        /// 戻りは保存した名前（空白を外したもの）、失敗は null と <paramref name="error"/>。
        /// </summary>
        public string? Save(EffectPresetKind kind, string rawName,
            IReadOnlyDictionary<string, float> values, out string error)
        {
            error = "";
            var check = CheckName(kind, rawName);
            // DuplicateUser passes here, so saving under an existing name replaces that preset's
            // values in place and keeps its position in the list.
            if (check.Status != EffectPresetNameStatus.Ok && check.Status != EffectPresetNameStatus.DuplicateUser)
            {
                error = check.Message;
                return null;
            }

            var existing = Find(kind, check.Name);
            // The per-kind limit applies only when a new row would be added; overwriting an
            // existing preset still works when the kind already holds 100.
            if (existing is null && Count(kind) >= MaxPerKind)
            {
                error = $"自分のプリセットは 1 種類につき {MaxPerKind} 個までです。";
                return null;
            }
            // With requireAll false, keys missing from values are left out instead of failing the
            // save, so the result is never null here.
            var dict = Normalize(kind, values, requireAll: false);

            var p = existing ?? new UserEffectPreset { kind = Id(kind), name = check.Name };
            p.values = ToValues(kind, dict);

            if (existing is null) list.Add(p);
            return check.Name;
        }

        /// <summary>
        /// 値は動かさず名前だけ変える。成否は戻り値で、文言は <paramref name="error"/> に入る。
        /// </summary>
        public bool Rename(EffectPresetKind kind, string oldName, string rawNewName, out string error)
        {
            error = "";
            var p = Find(kind, oldName);
            if (p is null) { error = "プリセットが見つかりません。"; return false; }
            var check = CheckName(kind, rawNewName, renamingFrom: oldName);
            // Unlike Save, rename refuses duplicates, and gets its own message because CheckName's
            // text talks about overwriting. Passing oldName as renamingFrom lets a rename to the
            // same name succeed.
            if (check.Status == EffectPresetNameStatus.DuplicateUser)
            {
                error = "「" + check.Name + "」はもうあります。別の名前にしてください。";
                return false;
            }
            if (check.Status != EffectPresetNameStatus.Ok) { error = check.Message; return false; }
            p.name = check.Name;
            return true;
        }

        public int Delete(EffectPresetKind kind, IEnumerable<string> names)
        {
            var set = new HashSet<string>(names, StringComparer.Ordinal);
            var id = Id(kind);
            // Names are compared exactly, without trimming; a name matching several rows of this
            // kind removes all of them, and the return value is the number of rows removed.
            return list.RemoveAll(p => p.kind == id && set.Contains(p.name));
        }

        /// <summary>自分の並びの中で 1 つ動かす。動いたら true。</summary>
        public bool Move(EffectPresetKind kind, string name, int delta)
        {
            if (delta == 0) return false;
            // The neighbour is found among this kind's own rows and only one step is taken
            // whatever delta's size: delta 3 on the first of three rows swaps it with the second.
            // The two rows trade places in the shared list, so rows of other kinds between them
            // stay put.
            var own = OfKind(kind).ToList();
            var i = own.FindIndex(p => p.name == name);
            var j = i + Math.Sign(delta);
            if (i < 0 || j < 0 || j >= own.Count) return false;
            var a = list.IndexOf(own[i]);
            var b = list.IndexOf(own[j]);
            (list[a], list[b]) = (list[b], list[a]);
            return true;
        }

        /// <summary>
        /// 使える名前にする。空なら既定の名前、長すぎれば切り詰め、使えなければ " (n)" を足す。
        /// 足すと上限を超えるときは、先に本文を削る。
        /// </summary>
        public string UniqueName(EffectPresetKind kind, string rawName)
        {
            // Control characters are removed and the result trimmed again, so the name can never
            // fail CheckName for InvalidChars or for surrounding spaces.
            var original = NormalizeName(new string(NormalizeName(rawName).Where(c => !char.IsControl(c)).ToArray()));
            var name = original;
            if (name.Length == 0) name = "プリセット";
            if (name.Length > MaxNameLength) name = name[..MaxNameLength].TrimEnd();
            if (CheckName(kind, name).Status == EffectPresetNameStatus.Ok) return name;
            for (var n = 2; ; n++)
            {
                var suffix = $" ({n})";
                // The base is cut so base plus suffix fits the limit: a 40-character name with "
                // (2)" keeps its first 36 characters, drops trailing spaces, and ends up at most
                // 40 long.
                var baseName = name.Length + suffix.Length > MaxNameLength
                    ? name[..(MaxNameLength - suffix.Length)].TrimEnd() : name;
                var candidate = baseName + suffix;
                if (CheckName(kind, candidate).Status == EffectPresetNameStatus.Ok) return candidate;
            }
        }

        /// <summary>
        /// 読み込んだプリセットを取り込む。取り込んだ名前（直したあと）を返し、
        /// 上限で入らなかった件数は <paramref name="overLimit"/> に入る。
        /// </summary>
        public IReadOnlyList<string> AddImported(EffectPresetKind kind,
            IEnumerable<EffectPresetFile.Entry> entries, out int overLimit)
        {
            var added = new List<string>();
            overLimit = 0;
            foreach (var e in entries)
            {
                // Count is taken again for each entry and includes those just added, and
                // UniqueName sees them too, so two imported entries named "A" become "A" and "A
                // (2)" when "A" is free.
                if (Count(kind) >= MaxPerKind) { overLimit++; continue; }
                var name = UniqueName(kind, e.Name);
                list.Add(new UserEffectPreset { kind = Id(kind), name = name, values = ToValues(kind, e.Values) });
                added.Add(name);
            }
            return added;
        }

        /// <summary>定義のキーだけに揃え、範囲に収めた辞書にする。requireAll なら一つでも欠けると null。</summary>
        public static Dictionary<string, float>? Normalize(EffectPresetKind kind,
            IReadOnlyDictionary<string, float> values, bool requireAll)
        {
            var info = EffectPresetKinds.Get(kind);
            var d = new Dictionary<string, float>(StringComparer.Ordinal);
            foreach (var p in info.Params)
            {
                // A value that is missing or not finite is dropped, or makes the whole result null
                // when requireAll is set; a present value goes through the parameter's Clamp.
                if (values.TryGetValue(p.Key, out var v) && float.IsFinite(v)) d[p.Key] = p.Clamp(v);
                else if (requireAll) return null;
            }
            return d;
        }

        private static List<UserEffectPresetValue> ToValues(EffectPresetKind kind, IReadOnlyDictionary<string, float> values)
        {
            var list = new List<UserEffectPresetValue>();
            // Walks the definition rather than the input, so unknown keys are dropped and stored
            // values follow the parameter order of EffectPresetKinds.
            foreach (var p in EffectPresetKinds.Get(kind).Params)
                if (values.TryGetValue(p.Key, out var v)) list.Add(new UserEffectPresetValue { key = p.Key, value = v });
            return list;
        }
    }
}
