/*
 * Defines the post-process settings (color grade, glow, blur, vignette), named sets of them, and a
 * library that holds the sets and an active one. Each class has a deep Copy and a Normalize that
 * repairs values in place. The library's Normalize ties them together: it forces a single standard
 * set with effects off, drops invalid or duplicate ids, and renumbers sort orders.
 * WorldPostProcessRules stores the library as size-capped JSON. Parsing falls back to the default
 * library rather than failing.
 */
using System.Text.Json.Serialization;
using MessagePack;

namespace PribeZa;

/// <summary>色補正。既定は無補正とし、音や背景へ一切依存しない。</summary>
[MessagePackObject]
internal sealed class WorldSceneColorGradeSettings
{
    /// <summary>
    /// The Key indices and JSON names map stored data onto these properties, so changing them makes
    /// previously written data land in different members.
    /// </summary>
    [Key(0), JsonPropertyName("exposure")] public float Exposure { get; set; }
    [Key(1), JsonPropertyName("contrast")] public float Contrast { get; set; }
    /// <summary>
    /// Saturation defaults to 1, and Normalize also falls back to 1 when it is not finite; the
    /// other grade values use 0.
    /// </summary>
    [Key(2), JsonPropertyName("saturation")] public float Saturation { get; set; } = 1;
    [Key(3), JsonPropertyName("temperature")] public float Temperature { get; set; }
    [Key(4), JsonPropertyName("tint")] public float Tint { get; set; }

    public WorldSceneColorGradeSettings Copy() => new()
    {
        Exposure = Exposure,
        Contrast = Contrast,
        Saturation = Saturation,
        Temperature = Temperature,
        Tint = Tint
    };

    /// <summary>
    /// Clamps each value to its range: Exposure 3 becomes 2, Contrast -5 becomes -1. A NaN or
    /// infinite value takes the fallback instead.
    /// </summary>
    public void Normalize()
    {
        Exposure = FiniteClamp(Exposure, -2, 2);
        Contrast = FiniteClamp(Contrast, -1, 1);
        Saturation = FiniteClamp(Saturation, 0, 2, 1);
        Temperature = FiniteClamp(Temperature, -1, 1);
        Tint = FiniteClamp(Tint, -1, 1);
    }

    /// <summary>
    /// Non-finite input is replaced, not clamped: NaN saturation gives the fallback 1, while 1.5
    /// stays 1.5.
    /// </summary>
    internal static float FiniteClamp(float value, float min, float max, float fallback = 0)
        => float.IsFinite(value) ? Math.Clamp(value, min, max) : fallback;
}

/// <summary>シーン全体グロー。</summary>
[MessagePackObject]
internal sealed class WorldSceneGlowSettings
{
    [Key(0), JsonPropertyName("enabled")] public bool Enabled { get; set; }
    [Key(1), JsonPropertyName("strength")] public float Strength { get; set; } = .5f;
    [Key(2), JsonPropertyName("spread")] public float Spread { get; set; } = 8;
    [Key(3), JsonPropertyName("threshold")] public float Threshold { get; set; } = .75f;
    [Key(4), JsonPropertyName("color")] public string Color { get; set; } = "#FFFFFFFF";

    public WorldSceneGlowSettings Copy() => new()
    {
        Enabled = Enabled,
        Strength = Strength,
        Spread = Spread,
        Threshold = Threshold,
        Color = Color
    };

    /// <summary>
    /// Enabled is left as is, and each fallback equals the property's initial value, so bad input
    /// reverts to the defaults.
    /// </summary>
    public void Normalize()
    {
        Strength = WorldSceneColorGradeSettings.FiniteClamp(Strength, 0, 2, .5f);
        Spread = WorldSceneColorGradeSettings.FiniteClamp(Spread, 0, 30, 8);
        Threshold = WorldSceneColorGradeSettings.FiniteClamp(Threshold, 0, 1, .75f);
        // An invalid color string reverts to opaque-style white, matching the initializer.
        Color = WorldPostProcessRules.NormalizeColor(Color, "#FFFFFFFF");
    }
}

/// <summary>画面ぼかし。</summary>
[MessagePackObject]
internal sealed class WorldSceneBlurSettings
{
    [Key(0), JsonPropertyName("enabled")] public bool Enabled { get; set; }
    [Key(1), JsonPropertyName("amount")] public float Amount { get; set; }

    public WorldSceneBlurSettings Copy() => new() { Enabled = Enabled, Amount = Amount };
    /// <summary>
    /// Blur amount is kept within 0–20, and NaN becomes 0.
    /// </summary>
    public void Normalize() => Amount = WorldSceneColorGradeSettings.FiniteClamp(Amount, 0, 20);
}

[MessagePackObject]
internal sealed class WorldSceneVignetteSettings
{
    [Key(0), JsonPropertyName("enabled")] public bool Enabled { get; set; }
    [Key(1), JsonPropertyName("amount")] public float Amount { get; set; }
    [Key(2), JsonPropertyName("curve")] public float Curve { get; set; } = .5f;
    [Key(3), JsonPropertyName("color")] public string Color { get; set; } = "#FF000000";

    public WorldSceneVignetteSettings Copy() => new()
    {
        Enabled = Enabled,
        Amount = Amount,
        Curve = Curve,
        Color = Color
    };

    public void Normalize()
    {
        Amount = WorldSceneColorGradeSettings.FiniteClamp(Amount, 0, 1);
        Curve = WorldSceneColorGradeSettings.FiniteClamp(Curve, 0, 1, .5f);
        Color = WorldPostProcessRules.NormalizeColor(Color, "#FF000000");
    }
}

/// <summary>1セットの全項目。BeatFlash/Chromatic/Parallax/Motion Blur等は持たない。</summary>
[MessagePackObject]
internal sealed class WorldScenePostProcessSettings
{
    /// <summary>
    /// Returns a new instance on each access, so a caller that mutates it does not change what
    /// later callers get.
    /// </summary>
    public static WorldScenePostProcessSettings Disabled => new() { Enabled = false };

    [Key(0), JsonPropertyName("enabled")] public bool Enabled { get; set; } = true;
    [Key(1), JsonPropertyName("grade")] public WorldSceneColorGradeSettings Grade { get; set; } = new();
    [Key(2), JsonPropertyName("glow")] public WorldSceneGlowSettings Glow { get; set; } = new();
    [Key(3), JsonPropertyName("blur")] public WorldSceneBlurSettings Blur { get; set; } = new();
    [Key(4), JsonPropertyName("vignette")] public WorldSceneVignetteSettings Vignette { get; set; } = new();

    /// <summary>
    /// Copies each nested settings object too, so editing the copy never touches the source.
    /// </summary>
    public WorldScenePostProcessSettings Copy() => new()
    {
        Enabled = Enabled,
        Grade = Grade.Copy(),
        Glow = Glow.Copy(),
        Blur = Blur.Copy(),
        Vignette = Vignette.Copy()
    };

    /// <summary>
    /// Deserialized JSON such as "glow": null leaves a nested object null; those are recreated with
    /// defaults before normalizing. Enabled itself is not changed.
    /// </summary>
    public void Normalize()
    {
        Grade ??= new();
        Glow ??= new();
        Blur ??= new();
        Vignette ??= new();
        Grade.Normalize();
        Glow.Normalize();
        Blur.Normalize();
        Vignette.Normalize();
    }
}

[MessagePackObject]
internal sealed class WorldScenePostProcessSet
{
    /// <summary>
    /// An empty id fails IsValidId, so a non-standard set keeping this default is dropped by the
    /// library's Normalize.
    /// </summary>
    [Key(0), JsonPropertyName("id")] public string Id { get; set; } = "";
    [Key(1), JsonPropertyName("name")] public string Name { get; set; } = "効果セット";
    [Key(2), JsonPropertyName("sort_order")] public int SortOrder { get; set; }
    [Key(3), JsonPropertyName("is_standard")] public bool IsStandard { get; set; }
    [Key(4), JsonPropertyName("revision")] public long Revision { get; set; }
    [Key(5), JsonPropertyName("settings")] public WorldScenePostProcessSettings Settings { get; set; } = new();

    public WorldScenePostProcessSet Copy() => new()
    {
        Id = Id,
        Name = Name,
        SortOrder = SortOrder,
        IsStandard = IsStandard,
        Revision = Revision,
        Settings = Settings.Copy()
    };
}

[MessagePackObject]
internal sealed class WorldScenePostProcessLibrary
{
    public const string StandardSetId = "fx_standard";

    [Key(0), JsonPropertyName("v")] public int Version { get; set; } = 2;
    [Key(1), JsonPropertyName("active_set_id")] public string ActiveSetId { get; set; } = StandardSetId;
    [Key(2), JsonPropertyName("sets")] public List<WorldScenePostProcessSet> Sets { get; set; } = [];

    /// <summary>
    /// Falls back to the first set when the id is not found. This needs at least one set, which
    /// Normalize provides by inserting the standard set.
    /// </summary>
    [IgnoreMember, JsonIgnore]
    public WorldScenePostProcessSet ActiveSet =>
        Sets.FirstOrDefault(x => x.Id == ActiveSetId) ?? Sets[0];

    public static WorldScenePostProcessLibrary CreateDefault() => new()
    {
        Sets = { StandardSet() }
    };

    /// <summary>
    /// Normalizes the copy only; the original library is left unchanged.
    /// </summary>
    public WorldScenePostProcessLibrary Copy()
    {
        var copy = new WorldScenePostProcessLibrary
        {
            Version = Version,
            ActiveSetId = ActiveSetId,
            Sets = Sets.Select(x => x.Copy()).ToList()
        };
        copy.Normalize();
        return copy;
    }

    /// <returns>追加された項目。上限に達している場合は例外を送出する。</returns>
    public WorldScenePostProcessSet AddFrom(WorldScenePostProcessSet source, string? name = null)
    {
        // Normalizes first so the limit check counts the cleaned list. The new set gets a fresh
        // 35-character id, revision 1, and a sort order after every existing one (sets at 0, 10
        // and 20 give 30). It also becomes the active set.
        Normalize();
        if (Sets.Count >= WorldPostProcessRules.MaxSets)
        {
            throw new InvalidOperationException(
                $"効果セットは{WorldPostProcessRules.MaxSets}個までです。");
        }
        var set = source.Copy();
        set.Id = "fx_" + Guid.NewGuid().ToString("N");
        set.Name = WorldPostProcessRules.NormalizeName(name ?? NextName(source.Name));
        set.IsStandard = false;
        set.Revision = 1;
        set.SortOrder = Sets.Count == 0 ? 0 : Sets.Max(x => x.SortOrder) + 10;
        Sets.Add(set);
        ActiveSetId = set.Id;
        return set;
    }

    public bool Remove(string id)
    {
        // The standard set can never be removed. If the removed set was active, the standard set
        // becomes active, and Normalize renumbers the remaining sort orders.
        if (id == StandardSetId) return false;
        var index = Sets.FindIndex(x => x.Id == id && !x.IsStandard);
        if (index < 0) return false;
        if (ActiveSetId == id) ActiveSetId = StandardSetId;
        Sets.RemoveAt(index);
        Normalize();
        return true;
    }

    /// <summary>
    /// Walks the sets in sort order. Any set flagged standard takes the standard id, so only the
    /// first one survives. Sets with invalid or already-seen ids are skipped, and the walk stops
    /// adding at MaxSets.
    /// </summary>
    public void Normalize()
    {
        Version = 2;
        Sets ??= [];
        var output = new List<WorldScenePostProcessSet>(WorldPostProcessRules.MaxSets);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var set in Sets.OrderBy(x => x.SortOrder))
        {
            if (set is null || output.Count >= WorldPostProcessRules.MaxSets) continue;
            var id = set.IsStandard ? StandardSetId : set.Id;
            if (!WorldPostProcessRules.IsValidId(id) || !seen.Add(id)) continue;
            set.Id = id;
            set.IsStandard = id == StandardSetId;
            set.Name = set.IsStandard ? "標準（効果なし）" : WorldPostProcessRules.NormalizeName(set.Name);
            set.Revision = Math.Max(0, set.Revision);
            set.Settings ??= new();
            set.Settings.Normalize();
            // Whatever effects were stored on the standard set are replaced, so it always renders
            // with effects off.
            if (set.IsStandard) set.Settings = WorldScenePostProcessSettings.Disabled;
            output.Add(set);
        }
        if (output.All(x => x.Id != StandardSetId))
            output.Insert(0, StandardSet());
        // Puts the standard set first, then renumbers all sets by tens. For example, standard at
        // 50 with others at 5 and 7 become 0, 10 and 20.
        Sets = output
            .OrderByDescending(x => x.IsStandard)
            .ThenBy(x => x.SortOrder)
            .Select((x, index) => { x.SortOrder = index * 10; return x; })
            .ToList();
        // An active id naming no remaining set falls back to the standard set.
        if (Sets.All(x => x.Id != ActiveSetId)) ActiveSetId = StandardSetId;
    }

    /// <summary>
    /// Appends the lowest free number to the source name: "Foo" gives "Foo 1", or "Foo 2" if "Foo
    /// 1" exists. The standard set's name uses the generic base name instead.
    /// </summary>
    private string NextName(string source)
    {
        var baseName = string.IsNullOrWhiteSpace(source) || source == "標準（効果なし）"
            ? "効果セット"
            : source;
        for (var i = 1; i <= WorldPostProcessRules.MaxSets; i++)
        {
            var candidate = $"{baseName} {i}";
            if (Sets.All(x => x.Name != candidate)) return candidate;
        }
        return "効果セット";
    }

    private static WorldScenePostProcessSet StandardSet() => new()
    {
        Id = StandardSetId,
        Name = "標準（効果なし）",
        IsStandard = true,
        Settings = WorldScenePostProcessSettings.Disabled
    };
}

internal static class WorldPostProcessRules
{
    public const int MaxSets = 16;
    /// <summary>
    /// The limit is counted in UTF-8 bytes, where each Japanese character in a name takes three
    /// bytes.
    /// </summary>
    public const int MaxJsonBytes = 32 * 1024;

    /// <summary>DB保存用のJSON設定。</summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    public static string Serialize(WorldScenePostProcessLibrary library)
    {
        // Serializes a normalized copy, so the caller's library is neither modified nor stored
        // unnormalized.
        library = library.Copy();
        var json = System.Text.Json.JsonSerializer.Serialize(library, JsonOptions);
        if (System.Text.Encoding.UTF8.GetByteCount(json) > MaxJsonBytes)
            throw new InvalidOperationException("ポストプロセス設定が保存上限を超えています。");
        return json;
    }

    /// <summary>
    /// 保存値を境界として検証する。未知キーは System.Text.Json が無視する。
    /// 解析失敗・上限超過・空値は既定値へ縮退する。
    /// </summary>
    public static WorldScenePostProcessLibrary Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return WorldScenePostProcessLibrary.CreateDefault();
        try
        {
            // The size is checked before deserializing, so oversized input never reaches the
            // parser.
            if (System.Text.Encoding.UTF8.GetByteCount(json) > MaxJsonBytes)
                return WorldScenePostProcessLibrary.CreateDefault();
            // The JSON literal null deserializes to null and is replaced by the default library.
            // Only JsonException is caught.
            var library = System.Text.Json.JsonSerializer.Deserialize<WorldScenePostProcessLibrary>(
                json,
                JsonOptions) ?? WorldScenePostProcessLibrary.CreateDefault();
            library.Normalize();
            return library;
        }
        catch (System.Text.Json.JsonException)
        {
            return WorldScenePostProcessLibrary.CreateDefault();
        }
    }

    /// <summary>IDが1〜64文字の英数字・ハイフン・アンダースコアだけで構成されることを検証する。</summary>
    public static bool IsValidId(string? value)
    {
        // A null value yields length 0 and returns false, so the later dereference only sees
        // non-null strings.
        if ((value?.Length ?? 0) is <= 0 or > 64) return false;
        return value!.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');
    }

    public static string NormalizeName(string? value)
    {
        // Trims, then cuts to the first 32 UTF-16 characters.
        var name = string.IsNullOrWhiteSpace(value) ? "効果セット" : value.Trim();
        return name.Length <= 32 ? name : name[..32];
    }

    public static string NormalizeColor(string? value, string fallback)
    {
        // Accepts '#' followed by exactly eight hex digits. Lowercase digits are uppercased
        // ("#ff00aa00" becomes "#FF00AA00"), and anything else takes the fallback.
        if (value is null || value.Length != 9 || value[0] != '#') return fallback;
        var lowerCase = false;
        for (var i = 1; i < value.Length; i++)
        {
            var c = value[i];
            if (!Uri.IsHexDigit(c)) return fallback;
            if (c is >= 'a' and <= 'f') lowerCase = true;
        }
        return lowerCase ? value.ToUpperInvariant() : value;
    }
}
