/*
 * Keeps the saved state of a free-placed visual effect item: which effect kind it shows, its look
 * (speed, amount, size, opacity, colour mode and two colours), per-effect tuning values, and
 * pause, resume and shot timestamps. WorldEffectSpriteIds lists sprite ids and picks the ones each
 * kind draws, and WorldEffectPins reads and toggles lists of effect storage names. In
 * WorldEffectItemState, per-effect values, blend and bloom overrides, and the looks stashed for
 * kinds not currently shown all share one dictionary whose key bytes are budgeted, so a write can
 * be refused once it is full. Switching kinds through SelectEffect stashes the current look under
 * the old kind's keys and restores the new kind's, while CreateConfiguration and
 * ApplyConfiguration carry the whole state out and back in.
 */
#nullable enable
using System;

namespace PribeZa;

// 素材 id の名簿。
internal static class WorldEffectSpriteIds
{
    // 発色素材（加法）
    public const string GlowSoft = "fx.glow.soft";
    public const string GlowCore = "fx.glow.core";
    public const string Glint4 = "fx.glint.4";
    public const string Glint8 = "fx.glint.8";
    public const string Streak = "fx.streak";
    public const string StrokeSoft = "fx.stroke.soft";
    // レンズフレア系（加法）。
    public const string BokehRound = "fx.bokeh.round";
    public const string BokehHex = "fx.bokeh.hex";
    public const string FlareRing = "fx.flare.ring";
    public const string FlareStreak = "fx.flare.streak";
    // 放射光（加法）。
    public const string Rays = "fx.rays";
    public const string Shaft = "fx.shaft";
    /// <summary>
    /// Sprite families with several variants are arrays; For returns some of them whole and indexes
    /// others, so Moon uses Clouds[3], the fourth cloud, and Downpour and Blizzard use Fogs[0].
    /// </summary>
    public static readonly string[] Clouds = ["fx.cloud.1", "fx.cloud.2", "fx.cloud.3", "fx.cloud.4"];
    public static readonly string[] Fogs = ["fx.fog.1", "fx.fog.2", "fx.fog.3"];
    // 拡張の追加素材（003/004/006）。
    public const string Aurora = "fx.aurora";
    public const string MilkyWay = "fx.milkyway";
    public const string Nebula = "fx.nebula";
    public const string LightLeak = "fx.lightleak";
    public const string Rainbow = "fx.rainbow";
    public const string SynthSun = "fx.synth.sun";
    public const string Moon = "fx.moon";
    public static readonly string[] Lanterns = ["fx.lantern.1", "fx.lantern.2"];
    public const string Bubble = "fx.bubble";
    public const string Heart = "fx.heart";
    public static readonly string[] Notes = ["fx.note.1", "fx.note.2", "fx.note.3"];
    public static readonly string[] Petals = ["fx.petal.1", "fx.petal.2", "fx.petal.3"];
    public static readonly string[] Leaves = ["fx.leaf.1", "fx.leaf.2", "fx.leaf.3", "fx.leaf.4"];
    public const string Ember = "fx.ember";
    public const string SnowSoft = "fx.snow.soft";
    public const string SnowCrystal = "fx.snow.crystal";
    public const string Rain = "fx.rain";
    public const string Splash = "fx.splash";
    public static readonly string[] Feathers = ["fx.feather.1", "fx.feather.2", "fx.feather.3"];
    public static readonly string[] Candies = ["fx.candy.1", "fx.candy.2", "fx.candy.3", "fx.candy.4"];
    public const string Tarai = "fx.tarai";
    public const string MirrorBall = "fx.mirrorball";
    public static readonly string[] Smokes = ["fx.smoke.1", "fx.smoke.2"];
    public static readonly string[] Fires = ["fx.fire.1", "fx.fire.2"];
    public static readonly string[] Lightnings = ["fx.lightning.1", "fx.lightning.2"];
    public static readonly string[] Confettis = ["fx.confetti.1", "fx.confetti.2", "fx.confetti.3", "fx.confetti.4", "fx.confetti.5", "fx.confetti.6"];

    // ファイルを持つ素材だけを一箇所に集める。
    public static readonly string[] All =
    [
        GlowSoft, GlowCore, Glint4, Glint8, Streak, StrokeSoft, BokehRound, BokehHex, FlareRing, FlareStreak, Rays, Shaft,
        .. Clouds, .. Fogs,
        Aurora, MilkyWay, Nebula, LightLeak, Rainbow, SynthSun, Moon,
        .. Lanterns, Bubble, Heart, .. Notes, .. Petals, .. Leaves,
        Ember, SnowSoft, SnowCrystal, Rain, Splash,
        .. Feathers, .. Candies, Tarai, MirrorBall,
        .. Smokes, .. Fires, .. Lightnings,
        .. Confettis
    ];

    /// <summary>
    /// Kinds not listed, and any value outside the enum, get an empty list. Arms written as
    /// collection expressions build a list on each call, while Confetti, Petals, Clouds, Fog,
    /// Leaves, Feathers and Candy return the shared static array itself.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<string> For(WorldEffectKind kind) => kind switch
    {
        WorldEffectKind.Twinkle => [Glint4, GlowSoft],
        WorldEffectKind.GlitterShower => [Glint4],
        WorldEffectKind.StarBurst => [Glint4, GlowSoft, Streak],
        WorldEffectKind.Bokeh => [BokehRound],
        WorldEffectKind.DiamondDust => [GlowCore, Glint4],
        WorldEffectKind.Halo => [Rays, Shaft, GlowSoft],
        WorldEffectKind.LensFlare => [GlowSoft, GlowCore, FlareRing, BokehHex, FlareStreak],
        WorldEffectKind.SparkleTrail => [Glint4, GlowSoft, GlowCore],
        WorldEffectKind.HeartFloat => [Heart, GlowSoft, Glint4],
        WorldEffectKind.Prism => [Rainbow],
        WorldEffectKind.Confetti => Confettis,
        WorldEffectKind.Embers => [Ember, GlowSoft],
        WorldEffectKind.Fireworks => [Streak, GlowCore, GlowSoft],
        WorldEffectKind.Vortex => [Streak, GlowSoft],
        WorldEffectKind.Bubbles => [Bubble, StrokeSoft],
        WorldEffectKind.Fireflies or WorldEffectKind.Fountain => [GlowSoft, GlowCore],
        WorldEffectKind.Shockwave => [StrokeSoft, GlowSoft, GlowCore],
        WorldEffectKind.Warp or WorldEffectKind.StarDrift => [Streak, GlowCore],
        WorldEffectKind.Petals => Petals,
        WorldEffectKind.Notes => [.. Notes, GlowSoft],
        WorldEffectKind.NeonGrid => [SynthSun, GlowSoft],
        WorldEffectKind.Circuit or WorldEffectKind.DataStream or WorldEffectKind.Sunburst
            or WorldEffectKind.LaserShow or WorldEffectKind.Lissajous => [GlowSoft],
        WorldEffectKind.PulseRings => [StrokeSoft],
        WorldEffectKind.ColorWash => [LightLeak],
        WorldEffectKind.StarrySky => [GlowCore, Glint8, GlowSoft],
        WorldEffectKind.ShootingStars => [Streak, Glint4],
        WorldEffectKind.MilkyWay => [MilkyWay, GlowCore, GlowSoft],
        WorldEffectKind.Constellation => [GlowCore, Glint4],
        WorldEffectKind.Moon => [Moon, GlowSoft, Clouds[3]],
        WorldEffectKind.Aurora => [Aurora],
        WorldEffectKind.Galaxy => [Nebula, GlowCore, GlowSoft],
        WorldEffectKind.SunRays => [Shaft, GlowCore],
        WorldEffectKind.Lanterns => [.. Lanterns, GlowSoft],
        WorldEffectKind.Rain => [Rain],
        WorldEffectKind.Thunder => [Rain, .. Lightnings],
        WorldEffectKind.Downpour => [Rain, Splash, Fogs[0]],
        WorldEffectKind.Snow => [SnowSoft, SnowCrystal],
        WorldEffectKind.Blizzard => [Streak, Fogs[0]],
        WorldEffectKind.Clouds => Clouds,
        WorldEffectKind.Fog => Fogs,
        WorldEffectKind.Rainbow => [Rainbow],
        WorldEffectKind.Leaves => Leaves,
        WorldEffectKind.Feathers => Feathers,
        WorldEffectKind.Meteor => [Streak, GlowSoft, GlowCore, StrokeSoft, Ember, .. Fires, .. Smokes],
        WorldEffectKind.Explosions => [GlowSoft, GlowCore, Streak, StrokeSoft, .. Fires, .. Smokes],
        WorldEffectKind.MirrorBall => [MirrorBall, GlowSoft, GlowCore, Glint4],
        WorldEffectKind.Tarai => [Tarai, Glint4, .. Smokes],
        WorldEffectKind.Sea => [Glint4, GlowSoft],
        WorldEffectKind.VjTunnel => [StrokeSoft, GlowSoft],
        WorldEffectKind.SpectrumRing => [GlowSoft],
        WorldEffectKind.Candy => Candies,
        _ => Array.Empty<string>()
    };
}

// 演出のピン。
internal static class WorldEffectPins
{
    /// <summary>
    /// Turns stored names into kinds in first-seen order: a null sequence gives an empty list,
    /// names TryParse rejects are skipped, and a later name parsing to a kind already present is
    /// dropped.
    /// </summary>
    public static System.Collections.Generic.List<WorldEffectKind> Known(System.Collections.Generic.IEnumerable<string> names)
    {
        var result = new System.Collections.Generic.List<WorldEffectKind>();
        if (names == null) return result;
        foreach (var name in names)
        {
            if (WorldEffectCatalog.TryParse(name, out var kind) && !result.Contains(kind)) result.Add(kind);
        }
        return result;
    }

    /// <summary>
    /// Adds or removes one kind's storage name. The output drops empty names and repeats, leaves
    /// the target out if it was present, or appends it at the end if not; ["a","b","b"] with target
    /// "b" gives ["a"], with target "c" gives ["a","b","c"]. Matching is plain string equality with
    /// StorageName, not parsing.
    /// </summary>
    public static System.Collections.Generic.List<string> Toggle(System.Collections.Generic.IEnumerable<string> names, WorldEffectKind kind)
    {
        var target = WorldEffectCatalog.Info(kind).StorageName;
        var result = new System.Collections.Generic.List<string>();
        var found = false;
        if (names != null)
        {
            foreach (var name in names)
            {
                if (string.IsNullOrEmpty(name) || result.Contains(name)) continue;
                if (name == target) found = true;
                else result.Add(name);
            }
        }
        if (!found) result.Add(target);
        return result;
    }
}

// フリー演出部品の状態。
internal sealed class WorldEffectItemState : WorldItemState
{
    public override WorldItemKind Kind => WorldItemKind.Effect;
    public override bool AllowsFreeResize => true;

    public WorldEffectKind Effect { get; set; }
    public bool SyncToBgm { get; set; }
    public WorldEffectColorMode ColorMode { get; set; }
    public bool VolumeReact { get; set; }
    public System.Collections.Generic.IReadOnlyDictionary<string, float> StoredParameters => parameters;
    /// <summary>
    /// Budget for the parameters dictionary: each distinct key costs its UTF-8 byte count plus 14
    /// and values cost nothing, so a 20-byte key costs 34 and at most 188 such keys fit.
    /// </summary>
    public const int MaxParameterBytes = 6400;
    private const int ParameterOverheadBytes = 14;
    private const float DefaultAmount = 1f;
    private const float DefaultSize = 1f;
    private const float DefaultOpacity = 1f;
    /// <summary>
    /// Running total of ParameterSize over the keys in parameters; it stays correct only because
    /// keys enter through TryStore, leave through Unstore, or are cleared together with a reset to
    /// zero.
    /// </summary>
    private int parameterBytes;
    private static int ParameterSize(string key) => System.Text.Encoding.UTF8.GetByteCount(key) + ParameterOverheadBytes;
    // ここは演出ごとのキーを無制限に貯めないための、最後の壁です（013）。
    private bool TryStore(string key, float value)
    {
        // Overwriting an existing key costs nothing and always succeeds; only a new key is checked
        // against the budget, and a refusal leaves the dictionary untouched.
        if (!parameters.ContainsKey(key))
        {
            var size = ParameterSize(key);
            if (parameterBytes + size > MaxParameterBytes) return false;
            parameterBytes += size;
        }
        parameters[key] = value;
        return true;
    }
    private void Unstore(string key)
    {
        // Subtracts only when the key was present, so removing an absent key leaves the total as
        // it was.
        if (parameters.Remove(key)) parameterBytes -= ParameterSize(key);
    }
    public int StoredParameterBytes => parameterBytes;
    public WorldEffectInfo Info => WorldEffectCatalog.Info(Effect);

    /// <summary>
    /// Stored values pass through Clamp on every read, because ApplyConfiguration bounds incoming
    /// values only to ±100000; an absent key means the default.
    /// </summary>
    public float Parameter(WorldEffectParameter parameter) =>
        parameters.TryGetValue(parameter.FullKey, out var value) ? parameter.Clamp(value) : parameter.Default;

    /// <summary>
    /// Playback speed steps: NearestSpeed snaps every incoming speed to one of these, and
    /// SpeedText's thresholds sit between them.
    /// </summary>
    public static readonly double[] Speeds = [0.25, 0.5, 1, 2, 4];

    public void SetParameter(WorldEffectParameter parameter, float value)
    {
        value = parameter.Clamp(value);
        // Defaults are never kept, which frees budget; a new non-default value that does not fit
        // is dropped silently, so reads keep returning the default.
        if (value == parameter.Default)
        {
            Unstore(parameter.FullKey);
        }
        else TryStore(parameter.FullKey, value);
    }

    /// <summary>
    /// Resolves in three steps: a finite BlendKey value that rounds to 1 means Additive and to 0 or
    /// 2 means Normal; anything else falls through to the GlowKey flag, where 0.5 or more is
    /// Additive; with neither, the kind's catalog default applies. A stored 1.4 rounds to 1 and
    /// gives Additive.
    /// </summary>
    public WorldEffectBlend Blend(WorldEffectInfo info)
    {
        if (parameters.TryGetValue(info.BlendKey, out var value))
        {
            var mode = float.IsFinite(value) ? (int)MathF.Round(value) : -1;
            if (mode == 1) return WorldEffectBlend.Additive;
            if (mode is 0 or 2) return WorldEffectBlend.Normal;
        }
        // 列挙追加前の系列は発光の初期値から合成方式を読み、再評価で見た目を変えない（032）。
        if (parameters.TryGetValue(info.GlowKey, out var legacyGlow))
            return legacyGlow >= 0.5f ? WorldEffectBlend.Additive : WorldEffectBlend.Normal;
        return WorldEffectCatalog.DefaultBlend(info.Kind);
    }
    /// <summary>
    /// Both keys are cleared first, so returning to the default leaves nothing stored. Otherwise
    /// BlendKey holds the enum's numeric value and GlowKey is written only when the additive flag
    /// differs from info.Glow; if BlendKey is refused, GlowKey is not written either.
    /// </summary>
    public void SetBlend(WorldEffectInfo info, WorldEffectBlend value)
    {
        Unstore(info.BlendKey);
        Unstore(info.GlowKey);
        if (value == WorldEffectCatalog.DefaultBlend(info.Kind)) return;
        if (!TryStore(info.BlendKey, (float)value)) return;
        var additive = value != WorldEffectBlend.Normal;
        if (additive != info.Glow) TryStore(info.GlowKey, additive ? 1f : 0f);
    }

    /// <summary>
    /// Clamped to 0..1; missing or non-finite stored values fall back to the kind's default.
    /// </summary>
    public float Bloom(WorldEffectInfo info) =>
        parameters.TryGetValue(info.BloomKey, out var value) && float.IsFinite(value)
            ? Math.Clamp(value, 0f, 1f)
            : WorldEffectCatalog.DefaultBloom(info.Kind);
    public void SetBloom(WorldEffectInfo info, float value)
    {
        value = float.IsFinite(value) ? Math.Clamp(value, 0f, 1f) : WorldEffectCatalog.DefaultBloom(info.Kind);
        // Within 0.0001 of the default counts as the default, so the key is removed instead of
        // stored.
        if (MathF.Abs(value - WorldEffectCatalog.DefaultBloom(info.Kind)) < 0.0001f) Unstore(info.BloomKey);
        else TryStore(info.BloomKey, value);
    }

    /// <summary>
    /// Removes every key this kind owns: its declared parameters, the glow, blend and bloom
    /// overrides and any stashed look. LoadLook then runs only for the kind being shown, and with
    /// nothing left to read it puts Speed, Amount, Size, Opacity, ColorMode and both colours back
    /// to their defaults.
    /// </summary>
    public void ResetParameters(WorldEffectInfo info)
    {
        foreach (var parameter in info.Parameters)
            Unstore(parameter.FullKey);
        Unstore(info.GlowKey);
        Unstore(info.BlendKey);
        Unstore(info.BloomKey);
        // 速度や色の見た目を部屋に残さない約束は、今出ている種の色へも効かせます。
        // 種を切り替えた後は、次に入った種の記憶を戻すので触れません（033）。
        UnstoreLook(info);
        if (info.Kind == Effect) LoadLook(info);
    }

    // 見た目は種の補助値ではなく項目本来の入力値なので、使わない種のキーへ同居させます。
    private static readonly string[] LookSuffixes = ["_speed", "_amount", "_size", "_opacity", "_color", "_c1h", "_c1l", "_c2h", "_c2l"];
    /// <summary>
    /// A look key is the storage name, a dot, then the suffix, so "_speed" on a kind named "x"
    /// gives "x._speed"; these keys share the byte budget with ordinary parameters.
    /// </summary>
    private static string LookKey(WorldEffectInfo info, string suffix) => info.StorageName + "." + suffix;

    /// <summary>
    /// ReadColor rebuilds colours with 255 as the first argument, so only the three components that
    /// StashColor packs survive a stash.
    /// </summary>
    private static readonly WorldColor DefaultColor1 = new(255, 255, 122, 216);
    private static readonly WorldColor DefaultColor2 = new(255, 122, 216, 255);

    /// <summary>
    /// Stashes the current look under the old kind's keys, switches, then loads the new kind's
    /// stash, or defaults if it has none. Returns false when the stash did not fit; the switch
    /// still happens and the old look is lost. Reselecting the current kind changes nothing and
    /// returns true.
    /// </summary>
    public bool SelectEffect(WorldEffectKind effect)
    {
        if (effect == Effect) return true;
        var stashed = StashLook(Info);
        Effect = effect;
        LoadLook(Info);
        return stashed;
    }
    private void UnstoreLook(WorldEffectInfo info)
    {
        foreach (var suffix in LookSuffixes) Unstore(LookKey(info, suffix));
    }
    // 既定値を一つでも落とす入力は置いて行かず、戻り値で知らせる（013）。
    private bool StashLook(WorldEffectInfo info)
    {
        // The old stash is cleared first so the budget check counts only what this stash needs.
        UnstoreLook(info);
        // Values equal to their defaults are skipped and count as success; && stops at the first
        // refused write, and the partial stash is then removed so no kind is left half-restored.
        var stored =
            StashValue(info, "_speed", (float)Speed, 1f) &&
            StashValue(info, "_amount", Amount, 1f) &&
            StashValue(info, "_size", Size, 1f) &&
            StashValue(info, "_opacity", Opacity, 1f) &&
            StashValue(info, "_color", (float)ColorMode, 0f) &&
            StashColor(info, "_c1", Color1, DefaultColor1) &&
            StashColor(info, "_c2", Color2, DefaultColor2);
        if (!stored) UnstoreLook(info);
        return stored;
    }
    private bool StashValue(WorldEffectInfo info, string suffix, float value, float fallback) =>
        MathF.Abs(value - fallback) < 0.0001f || TryStore(LookKey(info, suffix), value);
    /// <summary>
    /// Packs R and G into one float as R*256+G, at most 65535 and exact in a float, and B into a
    /// second key; R=10, G=20, B=30 gives 2580 and 30. Alpha is not kept, and a default colour
    /// writes nothing.
    /// </summary>
    private bool StashColor(WorldEffectInfo info, string suffix, WorldColor value, WorldColor fallback) =>
        value == fallback || TryStore(LookKey(info, suffix + "h"), value.R * 256 + value.G) && TryStore(LookKey(info, suffix + "l"), value.B);
    private void LoadLook(WorldEffectInfo info)
    {
        // Missing or non-finite entries fall back per field, and each value is then clamped to the
        // same range ApplyConfiguration uses.
        float Read(string suffix, float fallback) => parameters.TryGetValue(LookKey(info, suffix), out var v) && float.IsFinite(v) ? v : fallback;
        Speed = NearestSpeed(Read("_speed", 1));
        Amount = Math.Clamp(Read("_amount", 1), 0.1f, 3f);
        Size = Math.Clamp(Read("_size", 1), 0.25f, 3f);
        Opacity = Math.Clamp(Read("_opacity", 1), 0.05f, 1f);
        var color = (int)MathF.Round(Read("_color", 0));
        // A rounded mode outside 0..3 falls back to 0.
        ColorMode = (WorldEffectColorMode)(byte)(color is >= 0 and <= 3 ? color : 0);
        Color1 = ReadColor(info, "_c1", DefaultColor1);
        Color2 = ReadColor(info, "_c2", DefaultColor2);
        // The stash is removed once loaded, so the shown kind's look lives only in the properties
        // until the next StashLook writes it again.
        UnstoreLook(info);
    }
    private WorldColor ReadColor(WorldEffectInfo info, string suffix, WorldColor fallback)
    {
        if (!parameters.TryGetValue(LookKey(info, suffix + "h"), out var hi) ||
            !parameters.TryGetValue(LookKey(info, suffix + "l"), out var low) ||
            !float.IsFinite(hi) || !float.IsFinite(low)) return fallback;
        // The high byte is R and the low byte G, so 2580 reads back as 10 and 20; both keys must
        // be present and finite or the fallback is used.
        var h = Math.Clamp((int)hi, 0, 65535);
        return new WorldColor(255, (byte)(h >> 8), (byte)h, (byte)Math.Clamp((int)low, 0, 255));
    }

    public double Speed { get; set; } = 1;
    public float Amount { get; set; } = 1;
    public float Size { get; set; } = 1;
    public float Opacity { get; set; } = 1;
    public WorldColor Color1 { get; set; } = DefaultColor1;
    public WorldColor Color2 { get; set; } = DefaultColor2;
    public float BeatReact { get; set; } = 0.5f;
    public WorldMovingLightBand ReactBand { get; set; } = WorldMovingLightBand.Full;

    private readonly System.Collections.Generic.Dictionary<string, float> parameters = new(StringComparer.Ordinal);

    public long PausedAtMs { get; private set; }
    public long ResumedAtMs { get; private set; }
    /// <summary>
    /// Paused means a pause time exists and no resume came after it; zero stands for never.
    /// </summary>
    public bool IsPaused => PausedAtMs > 0 && ResumedAtMs < PausedAtMs;
    /// <summary>
    /// Each pause is forced after the last resume and each resume after the last pause, so the
    /// order holds even when nowMs repeats or goes back: ResumedAtMs 5000 and Pause(4990) give
    /// PausedAtMs 5001.
    /// </summary>
    public void Pause(long nowMs) { if (!IsPaused) PausedAtMs = Math.Max(nowMs, ResumedAtMs + 1); }
    public void Resume(long nowMs) { if (IsPaused) ResumedAtMs = Math.Max(nowMs, PausedAtMs + 1); }
    public long ShotAtMs { get; private set; }
    /// <summary>
    /// Every call raises ShotAtMs by at least 1, so two shots in the same millisecond still give
    /// distinct values.
    /// </summary>
    public void Shoot(long nowMs) => ShotAtMs = Math.Max(nowMs, ShotAtMs + 1);

    /// <summary>
    /// Zero timestamps go out as null, and the resume time is written only when a pause time
    /// exists.
    /// </summary>
    public override WorldItemRuntimeState CreateRuntimeState() => new()
    {
        EffectPausedAt = PausedAtMs > 0 ? PausedAtMs : null,
        EffectResumedAt = PausedAtMs > 0 && ResumedAtMs > 0 ? ResumedAtMs : null,
        EffectShotAt = ShotAtMs > 0 ? ShotAtMs : null
    };

    public override void ApplyRuntimeState(WorldItemRuntimeState runtime)
    {
        // Null or negative values become 0, which reads as never happened.
        PausedAtMs = Math.Max(0, runtime.EffectPausedAt ?? 0);
        ResumedAtMs = Math.Max(0, runtime.EffectResumedAt ?? 0);
        ShotAtMs = Math.Max(0, runtime.EffectShotAt ?? 0);
    }

    /// <summary>
    /// The parameter dictionary is written as a new copy, or null when empty, so the configuration
    /// holds no reference to the live one.
    /// </summary>
    public override WorldItemConfiguration CreateConfiguration() => WithBorder(new WorldItemConfiguration
    {
        EffectName = WorldEffectCatalog.Info(Effect).StorageName,
        EffectSyncBgm = SyncToBgm,
        EffectSpeed = (float)Speed,
        EffectAmount = Amount,
        EffectSize = Size,
        EffectOpacity = Opacity,
        EffectColorMode = ColorModeStorage(ColorMode),
        Foreground = WorldItemSerializer.ColorText(Color1),
        Accent = WorldItemSerializer.ColorText(Color2),
        EffectBeatReact = BeatReact,
        VolumeReact = VolumeReact,
        ReactBand = WorldMovingLightItemState.BandStorage(ReactBand),
        EffectParameters = parameters.Count == 0 ? null : new System.Collections.Generic.Dictionary<string, float>(parameters, StringComparer.Ordinal)
    });

    /// <summary>
    /// Each field that is absent or invalid keeps its current value, and an unparseable EffectName
    /// keeps the current Effect. Unlike SelectEffect, the look comes straight from the
    /// configuration and no stash is loaded.
    /// </summary>
    public override void ApplyConfiguration(WorldItemConfiguration c)
    {
        if (WorldEffectCatalog.TryParse(c.EffectName, out var effect)) Effect = effect;
        SyncToBgm = c.EffectSyncBgm ?? SyncToBgm;
        Speed = NearestSpeed(c.EffectSpeed ?? (float)Speed);
        Amount = Finite(c.EffectAmount, Amount, 0.1f, 3f);
        Size = Finite(c.EffectSize, Size, 0.25f, 3f);
        Opacity = Finite(c.EffectOpacity, Opacity, 0.05f, 1f);
        ColorMode = ParseColorMode(c.EffectColorMode, ColorMode);
        Color1 = WorldItemSerializer.ParseColor(c.Foreground) ?? Color1;
        Color2 = WorldItemSerializer.ParseColor(c.Accent) ?? Color2;
        BeatReact = Finite(c.EffectBeatReact, BeatReact, 0f, 1f);
        VolumeReact = c.VolumeReact ?? VolumeReact;
        ReactBand = WorldMovingLightItemState.ParseBand(c.ReactBand, ReactBand);
        // 演出ごとのキーは自由名だが、持ち込む量と値はこの下で抑える（013）。
        parameters.Clear();
        // Parameters are replaced, not merged: empty keys, keys over 48 chars and non-finite
        // values are skipped, values are clamped to ±100000, and the first key the budget refuses
        // ends the loop, so every entry after it is dropped even if smaller.
        parameterBytes = 0;
        if (c.EffectParameters != null)
            foreach (var (key, value) in c.EffectParameters)
                if (!string.IsNullOrEmpty(key) && key.Length <= 48 && float.IsFinite(value) &&
                    !TryStore(key, Math.Clamp(value, -100000f, 100000f))) break;
        ApplyBorder(c);
    }
    private static float Finite(float? value, float fallback, float min, float max) =>
        value is { } found && float.IsFinite(found) ? Math.Clamp(found, min, max) : fallback;

    /// <summary>
    /// Picks the step closest in ratio, measured as |ln(value/step)|; non-finite or non-positive
    /// input gives 1. For 3 the distance to 2 is ln 1.5 ≈ 0.41 and to 4 is ln(4/3) ≈ 0.29, so 4
    /// wins, and 0.7 lands on 0.5. On an exact tie the earlier, slower step stays.
    /// </summary>
    public static double NearestSpeed(double value)
    {
        if (!double.IsFinite(value) || value <= 0) return 1;
        var result = 1d;
        var difference = double.MaxValue;
        foreach (var speed in Speeds)
        {
            var distance = Math.Abs(Math.Log(value / speed));
            if (distance >= difference) continue;
            difference = distance;
            result = speed;
        }
        return result;
    }
    /// <summary>
    /// Thresholds fall between the steps, so each value in Speeds maps to its own label.
    /// </summary>
    public static string SpeedText(double speed) => speed switch
    {
        <= 0.3 => "とてもゆっくり（1/4）",
        <= 0.6 => "ゆっくり（1/2）",
        <= 1.5 => "ふつう",
        <= 3 => "速い（2倍）",
        _ => "とても速い（4倍）"
    };
    /// <summary>
    /// Effect and any unlisted value are stored as "effect"; ParseColorMode reads these four
    /// strings back and keeps the fallback for anything else, null included.
    /// </summary>
    public static string ColorModeStorage(WorldEffectColorMode mode) => mode switch
    {
        WorldEffectColorMode.Mood => "mood",
        WorldEffectColorMode.Fixed => "fixed",
        WorldEffectColorMode.Rainbow => "rainbow",
        _ => "effect"
    };
    public static WorldEffectColorMode ParseColorMode(string? value, WorldEffectColorMode fallback) => value switch
    {
        "effect" => WorldEffectColorMode.Effect,
        "mood" => WorldEffectColorMode.Mood,
        "fixed" => WorldEffectColorMode.Fixed,
        "rainbow" => WorldEffectColorMode.Rainbow,
        _ => fallback
    };
    public static string ColorModeDisplayName(WorldEffectColorMode mode) => mode switch
    {
        WorldEffectColorMode.Mood => "曲の調子に合わせる（曲が鳴っていないときは演出の色）",
        WorldEffectColorMode.Fixed => "指定した 2 色",
        WorldEffectColorMode.Rainbow => "虹色",
        _ => "演出の色"
    };
}
