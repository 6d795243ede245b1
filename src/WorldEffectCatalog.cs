/*
 * Builds the fixed table of extra World background effects and answers lookups over it. Each entry
 * holds a storage name, a display name and description, three packed colors, a glow flag and its
 * tunable parameters. The helpers C, Num, Toggle, Pick, Wind and E build the entries, and E
 * prefixes every parameter key and the glow, blend and bloom keys with the entry's storage name.
 * Info indexes the array by the integer value of a Kind, and byStorage maps storage names back to
 * kinds from the same array. The switch methods at the end give per-kind defaults for linger time,
 * blend, bloom and gain.
 */
using System.Collections.Frozen;

namespace PribeZa;

/// <summary>
/// World の追加背景エフェクトの一覧。
/// 項目の並び順は Kind の値と対応するため動かさない。新しい項目は必ず末尾へ足す。
/// </summary>
internal static class WorldEffectCatalog
{
    /// <summary>
    /// Equals the largest parameter count in the table: Explosions and Penlights each pass five
    /// parameters to E, and every other entry passes two to four. Nothing in this class compares an
    /// entry's parameter count with this value.
    /// </summary>
    public const int MaxParameters = 5;

    /// <summary>
    /// Splits a packed 32-bit literal into four bytes, passed highest byte first. For example,
    /// 0xFFFFF2B0 becomes 0xFF, 0xFF, 0xF2, 0xB0 in that order. Each cast to byte keeps only the
    /// low 8 bits of the shifted value, so no masking is needed.
    /// </summary>
    private static WorldColor C(uint argb) =>
        new((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);

    /// <summary>
    /// Builds a numeric slider parameter. The default value and the min–max range are stored as
    /// given, and choices is null. Suffix is empty unless a unit such as "%" or "°" is passed. Some
    /// count parameters pass "" explicitly, which gives the same result as omitting it. This helper
    /// does not check that value lies within min and max.
    /// </summary>
    private static WorldEffectParameter Num(string key, string label, float value, float min, float max,
        string suffix = "") =>
        new(key, label, WorldEffectParameterKind.Number, value, min, max, null, suffix);

    /// <summary>
    /// Encodes the boolean default as 1 or 0 over a fixed 0–1 range, so toggles share the float
    /// value slot used by numbers and choices. Unlike Num, it passes one fewer argument to the
    /// constructor, so the suffix is left at whatever default the parameter record declares.
    /// </summary>
    private static WorldEffectParameter Toggle(string key, string label, bool value) =>
        new(key, label, WorldEffectParameterKind.Toggle, value ? 1f : 0f, 0f, 1f, null);

    /// <summary>
    /// The default value is an index into choices, and the range is 0 to choices.Length - 1. For
    /// example, Pick with BeatIntervals3 and value 1 gives a range of 0–2 and starts on the second
    /// option, "2拍ごと". The choices array itself is stored on the parameter, so the order of the
    /// labels defines what each index means.
    /// </summary>
    private static WorldEffectParameter Pick(string key, string label, int value, params string[] choices) =>
        new(key, label, WorldEffectParameterKind.Choice, value, 0f, choices.Length - 1, choices);

    /// <summary>
    /// This single array instance is shared by StarBurst, Shockwave, Explosions, ShapeBurst and
    /// TileFlip. All of them therefore see the same three beat options, with the same index
    /// meaning. Fireworks and Meteor write out a four-option list inline instead, so their index 3
    /// ("8拍ごと") has no counterpart here.
    /// </summary>
    private static readonly string[] BeatIntervals3 = ["1拍ごと", "2拍ごと", "4拍ごと"];

    /// <summary>
    /// Shared horizontal wind slider with key "wind", a -100 to 100 percent range and a default of
    /// 0. Petals (30), Leaves (35), Embers and Feathers (15) and Snow (10) pass their own defaults.
    /// Blizzard builds a separate "wind" Num with a 20–100 range instead, so the same key can carry
    /// different ranges in different effects.
    /// </summary>
    private static WorldEffectParameter Wind(float value = 0f) =>
        Num("wind", "風（左右）", value, -100f, 100f, "%");
    /// <summary>
    /// The three colors go through C before the WorldEffectInfo is constructed. Each parameter is
    /// copied with a `with` expression whose FullKey is the storage name, a dot and the parameter
    /// key. For example, Twinkle's "spin" becomes "twinkle.spin", so equal keys in different
    /// effects, such as "angle" or "sway", stay distinct. ToArray materializes the copies once, so
    /// the Select is not rerun on each access.
    /// </summary>
    private static WorldEffectInfo E(
        WorldEffectKind kind, WorldEffectCategory category, string storage, string name, string description,
        uint c0, uint c1, uint c2, bool glow, params WorldEffectParameter[] parameters) =>
        new(kind, category, storage, name, description, C(c0), C(c1), C(c2), glow,
            parameters.Select(p => p with { FullKey = storage + "." + p.Key }).ToArray())
        {
            // Derives three per-effect keys from the storage name. For Rain these are "rain.glow",
            // "rain._blend" and "rain._bloom". No parameter in the table is named "glow" or starts
            // with an underscore, so these keys do not collide with any FullKey built above.
            GlowKey = storage + ".glow",
            BlendKey = storage + "._blend",
            BloomKey = storage + "._bloom"
        };

    /// <summary>
    /// Position in this array equals the integer value of the entry's Kind, because Info indexes it
    /// directly. Entries are therefore not grouped by category: Feathers, Meteor and later Particle
    /// entries sit after Weather ones. Storage names must be unique, because byStorage is built
    /// from this array with ToDictionary, and a duplicate key would throw during static
    /// initialization of the class.
    /// </summary>
    private static readonly WorldEffectInfo[] infos =
    [
        E(WorldEffectKind.Twinkle, WorldEffectCategory.Sparkle, "twinkle", "キラキラ",
            "十字の光がきらめいては消える", 0xFFFFF2B0, 0xFFFFFFFF, 0xFFFFB8E8, true,
            Toggle("spin", "光芒を回す", true),
            Num("vary", "大きさのばらつき", 60, 0, 100, "%")),
        E(WorldEffectKind.GlitterShower, WorldEffectCategory.Sparkle, "glitter", "グリッターシャワー",
            "ひらひら回るラメが降りそそぐ", 0xFFFFD86B, 0xFFFF8FD0, 0xFF9FE6FF, true,
            Wind(), Num("fall", "落ちる速さ", 100, 25, 300, "%")),
        E(WorldEffectKind.StarBurst, WorldEffectCategory.Sparkle, "star_burst", "星のはじけ",
            "拍ごとに光の粒がはじけて広がる", 0xFFFFE680, 0xFFFF9AD5, 0xFF8FD8FF, true,
            Pick("interval", "はじける間隔", 1, BeatIntervals3),
            Num("sparks", "粒の数", 20, 8, 48, "")),
        E(WorldEffectKind.Bokeh, WorldEffectCategory.Sparkle, "bokeh", "玉ボケ",
            "ぼんやりした光の玉が漂う", 0xFFFFC27A, 0xFFFF8AB8, 0xFF8AB8FF, true,
            Pick("drift", "動き方", 0, "漂う", "上へ昇る", "横へ流れる"),
            Toggle("rim", "縁を光らせる", false)),
        E(WorldEffectKind.DiamondDust, WorldEffectCategory.Sparkle, "diamond_dust", "ダイヤモンドダスト",
            "細かな光の粒が流れながらきらめく", 0xFFE8F6FF, 0xFFB8E0FF, 0xFFFFFFFF, true,
            Num("angle", "流れる向き（度）", 20, -90, 90, "°"),
            Num("glint", "きらめきの頻度", 50, 0, 100, "%")),
        E(WorldEffectKind.Halo, WorldEffectCategory.Sparkle, "halo", "後光",
            "放射状の光がゆっくり回る", 0xFFFFE9A8, 0xFFFFC870, 0xFFFFFFFF, true,
            Num("rays", "光の本数", 16, 6, 36, ""),
            Pick("center", "光の中心", 1, "上", "中央", "下"),
            Toggle("spin", "回転させる", true)),
        E(WorldEffectKind.LensFlare, WorldEffectCategory.Sparkle, "lens_flare", "レンズフレア",
            "光源と光の輪が画面を横切る", 0xFFFFF0C8, 0xFF8FD0FF, 0xFFFF9AE0, true,
            Pick("path", "光源の動き", 0, "弧を描いて横切る", "左右に往復", "止める"),
            Toggle("streak", "横の光の筋", true)),
        E(WorldEffectKind.SparkleTrail, WorldEffectCategory.Sparkle, "sparkle_trail", "きらめく軌跡",
            "光が飛び回って光の粒の尾を残す", 0xFFFFE07A, 0xFF9AF0FF, 0xFFFF9AD8, true,
            Num("comets", "軌跡の数", 3, 1, 8, ""),
            Num("trail", "尾の長さ", 100, 20, 200, "%")),
        E(WorldEffectKind.HeartFloat, WorldEffectCategory.Sparkle, "hearts", "ハートのきらめき",
            "ハートがふわふわ昇っていく", 0xFFFF7AB0, 0xFFFFB8D8, 0xFFFF5A8A, true,
            Num("sway", "揺れ幅", 100, 0, 200, "%"),
            Toggle("glints", "小さな光を添える", true)),
        E(WorldEffectKind.Prism, WorldEffectCategory.Sparkle, "prism", "プリズム",
            "虹色の光の帯が斜めに差し込む", 0xFFFF7A9A, 0xFF7AE0FF, 0xFFFFE07A, true,
            Num("angle", "光の角度", 30, -80, 80, "°"),
            Num("bands", "光の帯の数", 4, 2, 8, "")),
        E(WorldEffectKind.Confetti, WorldEffectCategory.Sparkle, "confetti", "紙吹雪",
            "色とりどりの紙片が舞い落ちる", 0xFFFF5A7A, 0xFF4CC8FF, 0xFFFFD84C, false,
            Wind(),
            Pick("shape", "紙片の形", 2, "四角", "丸", "混ぜる"),
            Toggle("lift", "拍で舞い上がる", false)),
        E(WorldEffectKind.Embers, WorldEffectCategory.Particle, "embers", "火の粉",
            "揺らめく火の粉が下から舞い上がる", 0xFFFF8A2A, 0xFFFFC24A, 0xFFFF4A1A, true,
            Num("height", "昇る高さ", 80, 20, 100, "%"),
            Wind(15),
            Num("flicker", "揺らぎ", 100, 0, 200, "%")),
        E(WorldEffectKind.Fireworks, WorldEffectCategory.Particle, "fireworks", "花火",
            "打ち上がって大きく開く", 0xFFFF6A8A, 0xFFFFD86A, 0xFF7AD8FF, true,
            Pick("interval", "打ち上げの間隔", 1, "1拍ごと", "2拍ごと", "4拍ごと", "8拍ごと"),
            Num("sparks", "火花の数", 40, 16, 80, ""),
            Num("gravity", "重さ", 100, 0, 200, "%")),
        E(WorldEffectKind.Bubbles, WorldEffectCategory.Particle, "bubbles", "シャボン玉",
            "虹色のシャボン玉が昇っていく", 0xFFB8F0FF, 0xFFFFB8F0, 0xFFFFF0B8, true,
            Num("wobble", "揺れ", 100, 0, 200, "%"),
            Toggle("pop", "最後にはじける", true)),
        E(WorldEffectKind.Fireflies, WorldEffectCategory.Particle, "fireflies", "蛍",
            "ゆらゆら飛びながら明滅する光", 0xFFC8FF7A, 0xFFFFF07A, 0xFF8AFFB0, true,
            Num("blink", "明滅の速さ", 100, 25, 300, "%"),
            Num("range", "飛び回る範囲", 100, 20, 100, "%")),
        E(WorldEffectKind.Fountain, WorldEffectCategory.Particle, "fountain", "光の噴水",
            "光の粒が噴き上がって落ちる", 0xFF7AD8FF, 0xFFFFFFFF, 0xFFB08AFF, true,
            Num("spread", "広がり（度）", 35, 10, 90, "°"),
            Pick("emitter", "噴き出し口", 0, "中央", "左右から", "3か所"),
            Num("height", "高さ", 80, 20, 120, "%")),
        E(WorldEffectKind.Vortex, WorldEffectCategory.Particle, "vortex", "渦",
            "光の粒が渦を巻いて流れる", 0xFFB07AFF, 0xFF7AF0FF, 0xFFFF7AD8, true,
            Pick("direction", "向き", 0, "吸い込む", "吐き出す"),
            Num("arms", "腕の数", 3, 1, 6, "")),
        E(WorldEffectKind.Shockwave, WorldEffectCategory.Particle, "shockwave", "衝撃波",
            "拍ごとに輪が広がり破片が散る", 0xFF7AF0FF, 0xFFFFFFFF, 0xFFFF7AB0, true,
            Pick("interval", "広がる間隔", 0, BeatIntervals3),
            Pick("center", "中心", 0, "中央", "下"),
            Toggle("debris", "破片を散らす", true)),
        E(WorldEffectKind.Warp, WorldEffectCategory.Particle, "warp", "ワープ",
            "星が手前へ飛んでくる", 0xFFFFFFFF, 0xFF9AD0FF, 0xFFD0A8FF, true,
            Num("streak", "光の尾の長さ", 100, 0, 200, "%"),
            Num("center", "中心の高さ", 50, 20, 80, "%")),
        E(WorldEffectKind.Petals, WorldEffectCategory.Particle, "petals", "花びら",
            "桜の花びらがひらひら舞う", 0xFFFFC8D8, 0xFFFFE0EA, 0xFFFFA8C4, false,
            Wind(30),
            Num("flutter", "ひらひら", 100, 0, 200, "%")),
        E(WorldEffectKind.SpeedLines, WorldEffectCategory.Particle, "speed_lines", "集中線",
            "周りから中心へ向かう線がちらつく", 0xFFFFFFFF, 0xFFE0F0FF, 0xFFFFE8C8, true,
            Num("hole", "中央の空き", 35, 0, 80, "%"),
            Num("flicker", "ちらつき", 60, 0, 100, "%")),
        E(WorldEffectKind.Notes, WorldEffectCategory.Particle, "notes", "音符",
            "音符がゆらゆら昇っていく", 0xFFFFE07A, 0xFF7AD8FF, 0xFFFF8AC8, true,
            Num("sway", "揺れ幅", 100, 0, 200, "%"),
            Toggle("beamed", "連符を混ぜる", true)),
        E(WorldEffectKind.NeonGrid, WorldEffectCategory.Cyber, "neon_grid", "ネオングリッド",
            "地平線へ続く格子が流れる (シンセウェーブ)", 0xFFFF3AD0, 0xFF3AE0FF, 0xFFFFB03A, true,
            Num("horizon", "地平線の高さ", 55, 20, 80, "%"),
            Toggle("sun", "太陽を描く", true),
            Num("columns", "縦の線の数", 18, 6, 40, "")),
        E(WorldEffectKind.DigitalRain, WorldEffectCategory.Cyber, "digital_rain", "デジタルレイン",
            "光る符号が列になって流れ落ちる", 0xFF3AFF8A, 0xFFB8FFD0, 0xFF1AC85A, true,
            Num("column", "列の幅", 22, 8, 60, ""),
            Num("fall", "落ちる速さ", 100, 25, 300, "%")),
        E(WorldEffectKind.Circuit, WorldEffectCategory.Cyber, "circuit", "回路",
            "基板の配線を信号が走る", 0xFF3AE0FF, 0xFF8AFFD0, 0xFF3A8AFF, true,
            Num("grid", "格子の大きさ", 48, 20, 120, ""),
            Num("signals", "信号の数", 2, 1, 4, "")),
        E(WorldEffectKind.HexGrid, WorldEffectCategory.Cyber, "hex_grid", "ヘックスグリッド",
            "六角形の格子に光の波が走る", 0xFF3AD0FF, 0xFFB07AFF, 0xFFFFFFFF, true,
            Num("cell", "六角形の大きさ", 60, 20, 160, ""),
            Pick("pattern", "光り方", 0, "波紋", "ランダム", "走査")),
        E(WorldEffectKind.Glitch, WorldEffectCategory.Cyber, "glitch", "グリッチ",
            "映像が乱れたような色ずれのブロック", 0xFFFF3A6A, 0xFF3AE8FF, 0xFFFFFFFF, true,
            Num("intensity", "乱れの強さ", 60, 0, 100, "%"),
            Toggle("scanlines", "走査線", true),
            Toggle("split", "色ずれ", true)),
        E(WorldEffectKind.Hud, WorldEffectCategory.Cyber, "hud", "HUD",
            "目盛りの輪が回る照準画面", 0xFF3AE8FF, 0xFF8AFFC8, 0xFFFFB03A, true,
            Num("rings", "輪の数", 4, 1, 6, ""),
            Toggle("crosshair", "照準を描く", true)),
        E(WorldEffectKind.DataStream, WorldEffectCategory.Cyber, "data_stream", "データストリーム",
            "データの粒がレーンを流れる", 0xFF3AE0FF, 0xFFFF3AD0, 0xFFFFFFFF, true,
            Pick("direction", "流れる向き", 2, "右へ", "左へ", "交互"),
            Num("lanes", "レーンの数", 16, 4, 40, "")),
        E(WorldEffectKind.LaserScan, WorldEffectCategory.Cyber, "laser_scan", "レーザースキャン",
            "光の線が画面をなめるように走る", 0xFFFF3A5A, 0xFF3AE8FF, 0xFFFFFFFF, true,
            Pick("direction", "走る向き", 2, "横線が上下", "縦線が左右", "両方"),
            Toggle("dots", "格子の点", true)),
        E(WorldEffectKind.WireTunnel, WorldEffectCategory.Cyber, "wire_tunnel", "ワイヤートンネル",
            "多角形の輪が奥から迫るトンネル", 0xFF3AE8FF, 0xFFFF3AD0, 0xFF8A7AFF, true,
            Num("sides", "角の数", 6, 3, 12, ""),
            Num("twist", "ねじれ", 30, -100, 100, "%")),
        E(WorldEffectKind.Equalizer, WorldEffectCategory.Cyber, "equalizer", "イコライザー",
            "音に合わせて伸び縮みする棒", 0xFF3AE8FF, 0xFFFF3AD0, 0xFFFFE03A, true,
            Num("bars", "本数", 24, 8, 64, ""),
            Pick("layout", "伸びる向き", 0, "下から", "中央から上下", "上から"),
            Toggle("peaks", "ピークを残す", true)),
        E(WorldEffectKind.Radar, WorldEffectCategory.Cyber, "radar", "レーダー",
            "回る走査線に反応が浮かぶ", 0xFF3AFF8A, 0xFFB8FFD0, 0xFFFFE03A, true,
            Num("blips", "反応の数", 8, 0, 30, ""),
            Num("rings", "目盛りの輪", 4, 1, 6, "")),
        E(WorldEffectKind.Kaleidoscope, WorldEffectCategory.Vj, "kaleidoscope", "万華鏡",
            "図形が鏡写しに回る", 0xFFFF5AC8, 0xFF5AE8FF, 0xFFFFE05A, true,
            Num("segments", "分割数", 8, 4, 16, ""),
            Pick("shapes", "図形", 3, "円", "四角", "線", "混ぜる"),
            Num("width", "線の太さ", 100, 30, 300, "%")),
        E(WorldEffectKind.Strobe, WorldEffectCategory.Vj, "strobe", "ストロボ",
            "拍に合わせて画面が光る (光の点滅に注意)", 0xFFFFFFFF, 0xFFFF5AC8, 0xFF5AE8FF, true,
            Pick("interval", "光る間隔", 1, "1拍に2回", "1拍ごと", "2拍ごと", "4拍ごと"),
            Toggle("color", "色を付ける", false),
            Num("decay", "残光", 30, 0, 100, "%")),
        E(WorldEffectKind.PulseRings, WorldEffectCategory.Vj, "pulse_rings", "波紋パルス",
            "中心から輪が次々に広がる", 0xFF5AE8FF, 0xFFFF5AC8, 0xFFFFFFFF, true,
            Pick("shape", "輪の形", 0, "円", "四角", "ひし形", "六角形"),
            Num("spacing", "輪の間隔", 100, 20, 200, "%")),
        E(WorldEffectKind.SpinShapes, WorldEffectCategory.Vj, "spin_shapes", "回転図形",
            "重ねた多角形が互い違いに回る", 0xFFFF5AC8, 0xFF5AE8FF, 0xFFFFE05A, true,
            Num("sides", "角の数", 3, 3, 8, ""),
            Num("layers", "重ねる数", 6, 2, 12, "")),
        E(WorldEffectKind.Stripes, WorldEffectCategory.Vj, "stripes", "ストライプ",
            "斜めの帯が流れる", 0xFFFF5AC8, 0xFF5AE8FF, 0xFFFFE05A, false,
            Num("angle", "角度", 30, -90, 90, "°"),
            Num("width", "帯の幅", 60, 10, 200, "")),
        E(WorldEffectKind.Checker, WorldEffectCategory.Vj, "checker", "チェッカー",
            "市松模様のマスが拍で明滅する", 0xFFFF5AC8, 0xFF5AE8FF, 0xFFFFFFFF, false,
            Num("cell", "マスの大きさ", 90, 20, 240, ""),
            Pick("pattern", "光り方", 0, "波", "市松で交互", "ランダム")),
        E(WorldEffectKind.Sunburst, WorldEffectCategory.Vj, "sunburst", "サンバースト",
            "放射状の光線が回る", 0xFFFFD84C, 0xFFFF7A3A, 0xFFFFFFFF, true,
            Num("rays", "光線の数", 20, 6, 48, ""),
            Pick("center", "中心", 0, "中央", "下", "上")),
        E(WorldEffectKind.LaserShow, WorldEffectCategory.Vj, "laser_show", "レーザーショー",
            "細いレーザーが扇状に振れる", 0xFF5AFF7A, 0xFFFF3A5A, 0xFF3AB0FF, true,
            Num("emitters", "光源の数", 3, 1, 6, ""),
            Num("beams", "1つあたりの本数", 4, 1, 8, ""),
            Pick("from", "光源の位置", 0, "下から", "上から")),
        E(WorldEffectKind.Moire, WorldEffectCategory.Vj, "moire", "モアレ",
            "線の重なりが揺らめく干渉縞", 0xFF5AE8FF, 0xFFFF5AC8, 0xFFFFFFFF, true,
            Pick("pattern", "模様", 0, "同心円", "平行線"),
            Num("spacing", "線の間隔", 22, 8, 60, "")),
        E(WorldEffectKind.ZoomBoxes, WorldEffectCategory.Vj, "zoom_boxes", "ズームボックス",
            "図形の枠が中心から迫ってくる", 0xFFFF5AC8, 0xFF5AE8FF, 0xFFFFE05A, true,
            Num("twist", "ねじれ（度）", 8, -45, 45, "°"),
            Pick("shape", "形", 0, "四角", "円", "ひし形")),
        E(WorldEffectKind.Lissajous, WorldEffectCategory.Vj, "lissajous", "リサージュ",
            "オシロスコープのような光の曲線", 0xFF5AFF9A, 0xFF5AE8FF, 0xFFFFFFFF, true,
            Pick("ratio", "形 (周波数の比)", 1, "1:2", "2:3", "3:4", "3:5", "5:4"),
            Num("trail", "線の長さ", 45, 10, 100, "%"),
            Num("width", "太さ", 100, 30, 250, "%")),
        E(WorldEffectKind.ColorWash, WorldEffectCategory.Vj, "color_wash", "カラーウォッシュ",
            "大きな色のかたまりがゆっくり混ざり合う", 0xFFFF5AC8, 0xFF5A8AFF, 0xFF5AFFD8, false,
            Num("blobs", "色のかたまり", 5, 2, 10, ""),
            Num("motion", "動きの大きさ", 100, 0, 200, "%")),
        E(WorldEffectKind.StarrySky, WorldEffectCategory.Sky, "starry_sky", "星空",
            "またたく星が散らばる", 0xFFFFFFFF, 0xFFFFF0C8, 0xFFC8DCFF, true,
            Num("twinkle", "明滅の強さ", 70, 0, 100, "%"),
            Num("bright", "明るい星の割合", 15, 0, 100, "%")),
        E(WorldEffectKind.ShootingStars, WorldEffectCategory.Sky, "shooting_stars", "流れ星",
            "ときどき星が流れる", 0xFFFFFFFF, 0xFFC8E0FF, 0xFFFFE8B0, true,
            Num("frequency", "頻度", 100, 10, 300, "%"),
            Num("angle", "流れる角度", 35, 0, 80, "°")),
        E(WorldEffectKind.MilkyWay, WorldEffectCategory.Sky, "milky_way", "天の川",
            "星が帯になって輝く", 0xFFE0E8FF, 0xFFFFE0F0, 0xFFB8C8FF, true,
            Num("angle", "傾き", -25, -80, 80, "°"),
            Num("width", "帯の幅", 35, 10, 80, "%")),
        E(WorldEffectKind.Constellation, WorldEffectCategory.Sky, "constellation", "星座",
            "近くの星どうしが線で結ばれる", 0xFFFFFFFF, 0xFF8AD0FF, 0xFFFFE8B0, true,
            Num("link", "つなぐ距離", 18, 5, 40, "%"),
            Toggle("move", "ゆっくり動く", true)),
        E(WorldEffectKind.Moon, WorldEffectCategory.Sky, "moon", "月",
            "光の輪をまとった月", 0xFFFFF4D8, 0xFFFFE6A8, 0xFFC8D8FF, true,
            Pick("position", "位置", 0, "右上", "左上", "中央"),
            Toggle("clouds", "薄い雲をかける", true),
            Toggle("ring", "光の輪", true)),
        E(WorldEffectKind.Aurora, WorldEffectCategory.Sky, "aurora", "オーロラ",
            "光の幕がゆらめく", 0xFF5AFFA8, 0xFF5AD8FF, 0xFFB07AFF, true,
            Num("wave", "揺れの大きさ", 100, 0, 200, "%"),
            Num("height", "幕の長さ", 60, 20, 90, "%")),
        E(WorldEffectKind.StarDrift, WorldEffectCategory.Sky, "star_drift", "星の流れ",
            "奥行きのある星がゆっくり流れる", 0xFFFFFFFF, 0xFFC8DCFF, 0xFFFFE8C8, true,
            Pick("direction", "流れる向き", 0, "左へ", "右へ", "下へ", "上へ"),
            Num("layers", "奥行きの段", 3, 1, 4, "")),
        E(WorldEffectKind.Galaxy, WorldEffectCategory.Sky, "galaxy", "銀河",
            "渦巻く星の腕がゆっくり回る", 0xFFB8A8FF, 0xFFFFC8E8, 0xFF8AD8FF, true,
            Num("arms", "腕の数", 3, 2, 6, ""),
            Num("tilt", "傾き（度）", 55, 0, 80, "°")),
        E(WorldEffectKind.SunRays, WorldEffectCategory.Sky, "sun_rays", "光の筋",
            "斜めに差し込む光と漂う塵 (木漏れ日)", 0xFFFFF0C0, 0xFFFFE0A0, 0xFFFFFFFF, true,
            Pick("source", "光の入る位置", 0, "左上", "上", "右上"),
            Toggle("dust", "漂う塵", true),
            Num("rays", "光の本数", 6, 3, 12, "")),
        E(WorldEffectKind.Lanterns, WorldEffectCategory.Sky, "lanterns", "ランタン",
            "灯りのともったランタンが空へ昇る", 0xFFFFB04A, 0xFFFFD87A, 0xFFFF8A3A, true,
            Num("sway", "揺れ幅", 100, 0, 200, "%"),
            Num("vary", "大きさのばらつき", 60, 0, 100, "%")),
        E(WorldEffectKind.Rain, WorldEffectCategory.Weather, "rain", "雨",
            "細い雨が降る", 0xFF8FB0D0, 0xFFB0CCE4, 0xFF7A9CC0, false,
            Num("angle", "傾き（度）", 10, -60, 60, "°"),
            Num("length", "雨粒の長さ", 100, 30, 300, "%")),
        E(WorldEffectKind.Downpour, WorldEffectCategory.Weather, "downpour", "豪雨",
            "激しい雨と足もとの波紋", 0xFF88A8C8, 0xFFA8C4DC, 0xFF7090B4, false,
            Num("angle", "傾き（度）", 15, -60, 60, "°"),
            Toggle("ripples", "波紋", true)),
        E(WorldEffectKind.Snow, WorldEffectCategory.Weather, "snow", "雪",
            "雪がしんしんと降る", 0xFFFFFFFF, 0xFFE8F0FF, 0xFFD8E8FF, false,
            Wind(10),
            Num("sway", "揺れ", 100, 0, 200, "%")),
        E(WorldEffectKind.Blizzard, WorldEffectCategory.Weather, "blizzard", "吹雪",
            "横なぐりの雪と風のかすみ", 0xFFFFFFFF, 0xFFE0ECFF, 0xFFC8D8F0, false,
            Num("wind", "風の強さ", 70, 20, 100, "%"),
            Toggle("haze", "かすみ", true)),
        E(WorldEffectKind.Thunder, WorldEffectCategory.Weather, "thunder", "雷",
            "稲妻が走って空が光る (光の点滅に注意)", 0xFFE8E0FF, 0xFFB8C8FF, 0xFFFFFFFF, true,
            Pick("interval", "落ちる間隔", 1, "2拍ごと", "4拍ごと", "8拍ごと", "16拍ごと"),
            Toggle("flash", "空が光る", true),
            Toggle("rain", "雨を降らせる", false)),
        E(WorldEffectKind.Clouds, WorldEffectCategory.Weather, "clouds", "雲",
            "ふわふわの雲が流れる", 0xFFFFFFFF, 0xFFE8EEF8, 0xFFD0DAE8, false,
            Pick("height", "雲の高さ", 0, "上だけ", "全体"),
            Pick("direction", "流れる向き", 1, "左へ", "右へ"),
            Num("thickness", "雲の厚み", 60, 20, 100, "%")),
        E(WorldEffectKind.Fog, WorldEffectCategory.Weather, "fog", "霧",
            "もやがゆっくり漂う", 0xFFE8EEF4, 0xFFD8E0EA, 0xFFFFFFFF, false,
            Pick("where", "漂う場所", 0, "下に溜まる", "全体"),
            Num("patchy", "濃さのむら", 60, 0, 100, "%")),
        E(WorldEffectKind.Rainbow, WorldEffectCategory.Weather, "rainbow", "虹",
            "淡い虹がかかる", 0xFFFF5A5A, 0xFF5AFF8A, 0xFF5A8AFF, true,
            Num("height", "弧の高さ", 70, 20, 100, "%"),
            Toggle("shimmer", "ゆらめく", true)),
        E(WorldEffectKind.Leaves, WorldEffectCategory.Weather, "leaves", "落ち葉",
            "色づいた葉がくるくる舞い落ちる", 0xFFE8742A, 0xFFD8A82A, 0xFFB8462A, false,
            Wind(35),
            Num("spin", "くるくる回る", 100, 0, 200, "%")),
        E(WorldEffectKind.Feathers, WorldEffectCategory.Particle, "feathers", "羽根",
            "白い羽根がゆらゆらと舞い落ちる", 0xFFFFFFFF, 0xFFFFFFFF, 0xFFFFFFFF, false,
            Wind(15),
            Num("flutter", "ゆらめき", 70, 0, 100, "%"),
            Num("fall", "落ちる速さ", 100, 25, 300, "%")),
        E(WorldEffectKind.Meteor, WorldEffectCategory.Particle, "meteor", "メテオ",
            "炎の尾を引く隕石が降ってきて、地表で炸裂する (光の点滅に注意)", 0xFFFFB040, 0xFFFF6A20, 0xFFFFE8A0, true,
            Pick("interval", "落ちる間隔", 1, "1拍ごと", "2拍ごと", "4拍ごと", "8拍ごと"),
            Num("angle", "落ちる角度（度）", 30, -60, 60, "°"),
            Num("blast", "炸裂の大きさ", 100, 30, 200, "%")),
        E(WorldEffectKind.Explosions, WorldEffectCategory.Particle, "explosions", "爆発",
            "あちこちで爆発が起きる (光の点滅に注意)", 0xFFFFC060, 0xFFFF6A28, 0xFF8A8A90, true,
            Pick("interval", "爆発の間隔", 1, BeatIntervals3),
            Num("count", "一度に爆発する数", 1, 1, 4, ""),
            Num("size", "爆発の大きさ", 100, 30, 200, "%"),
            Toggle("smoke", "煙を出す", true),
            Toggle("ring", "衝撃の輪", false)),
        E(WorldEffectKind.MirrorBall, WorldEffectCategory.Vj, "mirror_ball", "ミラーボール",
            "上のミラーボールが回り、反射した光の粒が壁を流れる", 0xFFFFFFFF, 0xFFFF9AD8, 0xFF8AD8FF, true,
            Num("spin", "回る速さ", 100, 0, 300, "%"),
            Num("spots", "光の粒の数", 80, 10, 240, ""),
            Toggle("beams", "光の筋", true),
            Num("ball", "ボールの大きさ", 100, 40, 200, "%")),
        E(WorldEffectKind.Tarai, WorldEffectCategory.Particle, "tarai", "タライ",
            "上からタライが落ちてくる (選んだとき・再開したとき・曲が始まったときに 1 回だけ)", 0xFFFFD890, 0xFFE8E8F0, 0xFFFFFFFF, false,
            Pick("where", "落ちる場所", 0, "中央", "左", "右", "ランダム"),
            Num("size", "タライの大きさ", 100, 40, 200, "%"),
            Toggle("bounce", "はね返る", true),
            Toggle("impact", "衝撃の線", true)),
        E(WorldEffectKind.Sea, WorldEffectCategory.Weather, "sea", "海",
            "波打つ水面がうねる", 0xFF1E5A9A, 0xFF2A8AB8, 0xFFE8F6FF, false,
            Num("waves", "波の高さ", 60, 0, 100, "%"),
            Num("horizon", "水平線の高さ", 45, 0, 90, "%"),
            Toggle("glints", "水面のきらめき", true)),
        E(WorldEffectKind.VjTunnel, WorldEffectCategory.Vj, "vj_tunnel", "トンネル",
            "光の輪のトンネルを奥へ進む", 0xFFFF3AC8, 0xFF3AD8FF, 0xFFFFE03A, true,
            Pick("shape", "輪の形", 0, "円", "四角", "六角", "星"),
            Num("twist", "ねじれ", 40, 0, 100, "%"),
            Num("curve", "うねり", 40, 0, 100, "%"),
            Num("width", "線の太さ", 100, 30, 300, "%")),
        E(WorldEffectKind.Waveform, WorldEffectCategory.Cyber, "waveform", "波形",
            "鳴っている BGM の波形がうねる (BGM が鳴っていないときは静かに揺れる)", 0xFF3AF0FF, 0xFFFF4AD8, 0xFFFFFFFF, true,
            Pick("style", "形", 0, "線", "上下の棒", "帯"),
            Num("gain", "揺れの大きさ", 100, 20, 300, "%"),
            Num("width", "線の太さ", 100, 30, 300, "%"),
            Pick("place", "位置", 0, "中央", "下")),
        E(WorldEffectKind.SpectrumRing, WorldEffectCategory.Cyber, "spectrum_ring", "円形スペクトラム",
            "BGM の音の高さごとの大きさを円に並べた棒で見せる", 0xFF3AD8FF, 0xFFB84AFF, 0xFFFF4A9A, true,
            Num("bars", "棒の数", 64, 16, 128, ""),
            Num("radius", "円の大きさ", 100, 40, 160, "%"),
            Pick("style", "形", 0, "棒", "点", "線"),
            Toggle("mirror", "左右対称", true)),
        E(WorldEffectKind.Candy, WorldEffectCategory.Particle, "candy", "キャンディー",
            "色とりどりのキャンディーが降ってくる", 0xFFFF8AC8, 0xFFFFE07A, 0xFF8AF0C8, false,
            Wind(),
            Num("fall", "落ちる速さ", 100, 25, 300, "%"),
            Num("spin", "くるくる回る", 100, 0, 200, "%")),
        E(WorldEffectKind.Ribbons, WorldEffectCategory.Particle, "ribbons", "リボン",
            "尾を引くリボンが軌道を描いて飛び回る", 0xFFFF5A9A, 0xFF5AC8FF, 0xFFFFD85A, false,
            Num("count", "本数", 4, 1, 12, ""),
            Pick("path", "軌道", 0, "8の字", "円", "波", "ランダム"),
            Num("speed", "速さ", 100, 25, 400, "%"),
            Num("width", "太さ", 100, 30, 300, "%")),
        E(WorldEffectKind.Penlights, WorldEffectCategory.Particle, "penlights", "サイリウム",
            "客席でたくさんのサイリウムが拍に合わせて振られる", 0xFFFF5AC8, 0xFF5AE8FF, 0xFFFFE05A, true,
            Num("count", "本数", 80, 10, 240, ""),
            Pick("swing", "振り方", 0, "左右", "前後", "回す", "ばらばら"),
            Num("sync", "揃い具合", 85, 0, 100, "%"),
            Num("spread", "客席の奥行き", 100, 0, 200, "%"),
            Num("rows", "段数", 4, 1, 8, "")),
        E(WorldEffectKind.ShapePop, WorldEffectCategory.Vj, "shape_pop", "図形ポップ",
            "円・四角・十字などが拍ごとに弾むように出て消える", 0xFFFF5A7A, 0xFF5AC8FF, 0xFFFFD84C, false,
            Num("count", "数", 6, 2, 20, ""),
            Pick("shape", "形", 0, "混ぜる", "円", "四角", "輪", "十字", "三角"),
            Num("size", "大きさ", 100, 30, 250, "%")),
        E(WorldEffectKind.LineSweep, WorldEffectCategory.Vj, "line_sweep", "ラインスイープ",
            "太い帯が順にずれて画面を横切る", 0xFFFF5A7A, 0xFF5AC8FF, 0xFFFFD84C, false,
            Num("bars", "本数", 5, 1, 12, ""),
            Num("angle", "角度", -15, -60, 60, "°"),
            Num("width", "太さ", 100, 30, 250, "%"),
            Pick("pattern", "動き方", 0, "ワイプ", "一方向", "中央から", "中央へ", "往復", "交互", "V字", "ランダム", "流れ続ける", "ブラインド")),
        E(WorldEffectKind.DotWave, WorldEffectCategory.Vj, "dot_wave", "ドットウェーブ",
            "並んだ点の大きさが波のように変わる", 0xFF5AE8FF, 0xFFFF5AC8, 0xFFFFE05A, false,
            Num("spacing", "間隔", 54, 20, 150, ""),
            Pick("pattern", "波の形", 0, "同心円", "斜め", "らせん"),
            Num("size", "点の大きさ", 100, 30, 200, "%")),
        E(WorldEffectKind.ArcRings, WorldEffectCategory.Vj, "arc_rings", "回る弧",
            "同心円の弧が伸び縮みしながら互い違いに回る", 0xFF5AE8FF, 0xFFFF5AC8, 0xFFFFE05A, true,
            Num("rings", "輪の数", 6, 2, 12, ""),
            Num("width", "太さ", 100, 30, 200, "%"),
            Num("speed", "回る速さ", 100, 0, 300, "%")),
        E(WorldEffectKind.ShapeBurst, WorldEffectCategory.Vj, "shape_burst", "シェイプバースト",
            "図形の輪が広がりながら細くなって消える", 0xFFFF5AC8, 0xFF5AE8FF, 0xFFFFE05A, true,
            Pick("interval", "間隔", 1, BeatIntervals3),
            Num("count", "一度に出る数", 2, 1, 6, ""),
            Pick("shape", "形", 0, "円", "四角", "ひし形", "三角", "混ぜる"),
            Num("size", "大きさ", 100, 30, 200, "%")),
        E(WorldEffectKind.Squiggles, WorldEffectCategory.Vj, "squiggles", "ジグザグと波線",
            "ジグザグ・波線・らせんが描かれては消えていく", 0xFFFF5A7A, 0xFF5AC8FF, 0xFFFFD84C, false,
            Num("count", "数", 10, 2, 30, ""),
            Pick("shape", "形", 0, "混ぜる", "ジグザグ", "波線", "らせん"),
            Num("width", "線の太さ", 100, 30, 300, "%")),
        E(WorldEffectKind.TileFlip, WorldEffectCategory.Vj, "tile_flip", "タイルフリップ",
            "並んだタイルが波のようにめくれて色が変わる", 0xFFFF5AC8, 0xFF5AE8FF, 0xFFFFE05A, false,
            Num("cell", "タイルの大きさ", 120, 40, 300, ""),
            Pick("direction", "めくれる向き", 0, "斜め", "横", "中心から", "ランダム"),
            Pick("interval", "間隔", 1, BeatIntervals3)),
        E(WorldEffectKind.Orbits, WorldEffectCategory.Vj, "orbits", "軌道",
            "傾いた楕円の軌道を光の粒が尾を引いて回る", 0xFF5AE8FF, 0xFFFF5AC8, 0xFFFFE05A, true,
            Num("orbits", "軌道の数", 3, 1, 8, ""),
            Num("dots", "1つの軌道の粒", 2, 1, 6, ""),
            Num("size", "大きさ", 100, 30, 200, "%"),
            Num("speed", "速さ", 100, 0, 300, "%")),
        E(WorldEffectKind.GeoFloat, WorldEffectCategory.Particle, "geo_float", "幾何学の粒",
            "三角・四角・六角・円の輪郭が回りながら昇っていく", 0xFF5AE8FF, 0xFFFF5AC8, 0xFFFFFFFF, true,
            Num("count", "数", 40, 5, 160, ""),
            Pick("shape", "形", 0, "混ぜる", "三角", "四角", "六角", "円"),
            Num("stroke", "線の太さ", 100, 30, 300, "%"),
            Num("speed", "昇る速さ", 100, 25, 300, "%")),
        E(WorldEffectKind.WireSolids, WorldEffectCategory.Particle, "wire_solids", "ワイヤー多面体",
            "線で描いた立体が回りながら漂う", 0xFF5AE8FF, 0xFFFF5AC8, 0xFFFFE05A, true,
            Num("count", "数", 6, 1, 24, ""),
            Pick("shape", "形", 0, "混ぜる", "四面体", "立方体", "八面体", "二十面体"),
            Num("spin", "回る速さ", 100, 0, 300, "%"),
            Num("size", "大きさ", 100, 30, 250, "%")),
        E(WorldEffectKind.Plexus, WorldEffectCategory.Particle, "plexus", "プレクサス",
            "漂う点どうしが近づくと線でつながる", 0xFF5AE8FF, 0xFF8A7AFF, 0xFFFFFFFF, true,
            Num("count", "点の数", 80, 10, 160, ""),
            Num("reach", "つながる距離", 100, 40, 200, "%"),
            Num("speed", "動きの速さ", 100, 0, 300, "%")),
        E(WorldEffectKind.Formation, WorldEffectCategory.Particle, "formation", "図形の隊列",
            "粒が集まって円・三角・四角・星・六角・ハートと形を変える", 0xFFFF5AC8, 0xFF5AE8FF, 0xFFFFE05A, true,
            Num("count", "粒の数", 180, 40, 500, ""),
            Pick("interval", "形が変わる間隔", 1, "2拍ごと", "4拍ごと", "8拍ごと"),
            Num("size", "大きさ", 100, 30, 200, "%"),
            Num("dot", "粒の大きさ", 100, 30, 300, "%")),
    ];

    /// <summary>
    /// Fixed display order of the six categories, kept separately from the order of the effect
    /// table. CategoryName has a label for each of these six. A category added to the enum but not
    /// to this list would not be listed here, even if InCategory would return entries for it.
    /// </summary>
    public static IReadOnlyList<WorldEffectCategory> Categories { get; } =
    [
        WorldEffectCategory.Sparkle,
        WorldEffectCategory.Particle,
        WorldEffectCategory.Cyber,
        WorldEffectCategory.Vj,
        WorldEffectCategory.Sky,
        WorldEffectCategory.Weather
    ];

    /// <summary>
    /// Returns the backing array itself, typed as a read-only list and not copied. Index i
    /// therefore matches the Kind whose integer value is i, in the same order Info uses.
    /// </summary>
    public static IReadOnlyList<WorldEffectInfo> All => infos;
    /// <summary>
    /// Number of table entries. Kinds whose integer values fall from 0 to Count - 1 have their own
    /// entry in Info; values at Count or above do not.
    /// </summary>
    public static int Count => infos.Length;

    /// <summary>
    /// An integer value at or beyond the table length falls back to the first entry, Twinkle,
    /// instead of throwing. For example, if the table has N entries, a Kind cast from N returns
    /// Twinkle's info. This keeps a kind with no table entry from breaking callers that need some
    /// info.
    /// </summary>
    public static WorldEffectInfo Info(WorldEffectKind kind) =>
        (int)kind < infos.Length ? infos[(int)kind] : infos[0];

    /// <summary>
    /// Static field initializers run in textual order, so this must stay below infos; declared
    /// above it, infos would still be null here. The comparer is ordinal, so the lookup is exact
    /// and case-sensitive: "Rain" does not match "rain". Freezing pays a one-time build cost in
    /// exchange for faster repeated lookups.
    /// </summary>
    private static readonly FrozenDictionary<string, WorldEffectKind> byStorage =
        infos.ToDictionary(info => info.StorageName, info => info.Kind, StringComparer.Ordinal).ToFrozenDictionary();

    /// <summary>
    /// Maps a storage name such as "digital_rain" back to its Kind. It returns false for null and
    /// for any name not in the table.
    /// </summary>
    public static bool TryParse(string storage, out WorldEffectKind kind)
    {
        // The out parameter must be assigned on every path, and the null check short-circuits
        // before TryGetValue can assign it. This value is therefore only what callers see when
        // storage is null.
        kind = WorldEffectKind.Twinkle;
        // On a miss, TryGetValue overwrites kind with the enum's default value. After a false
        // return, callers should read only the result and not the value of kind.
        return storage != null && byStorage.TryGetValue(storage, out kind);
    }

    /// <summary>
    /// Evaluated lazily on each enumeration, in table order and not in any per-category order. For
    /// example, Weather yields Rain through Leaves and then Sea, because Sea was appended later.
    /// Particle yields Embers through Notes, then Feathers, Meteor and the other later Particle
    /// entries down to Formation.
    /// </summary>
    public static IEnumerable<WorldEffectKind> InCategory(WorldEffectCategory category) =>
        infos.Where(info => info.Category == category).Select(info => info.Kind);

    /// <summary>
    /// Display label for each category. Any enum value not listed falls through to an empty string
    /// instead of throwing. The Sparkle label reads the same as Twinkle's display name, and the Sky
    /// label the same as StarrySky's.
    /// </summary>
    public static string CategoryName(WorldEffectCategory category) => category switch
    {
        WorldEffectCategory.Sparkle => "キラキラ",
        WorldEffectCategory.Particle => "パーティクル",
        WorldEffectCategory.Cyber => "サイバー",
        WorldEffectCategory.Vj => "VJ",
        WorldEffectCategory.Sky => "星空",
        WorldEffectCategory.Weather => "天候",
        _ => ""
    };

    /// <summary>
    /// 一時停止してからこの種類が完全に消えるまでに要る拍数。
    /// </summary>
    public static float PauseLingerBeats(WorldEffectKind kind) => kind switch
    {
        WorldEffectKind.Twinkle => 7,
        WorldEffectKind.GlitterShower or WorldEffectKind.Confetti or WorldEffectKind.Petals => 18,
        WorldEffectKind.StarBurst => 4,
        WorldEffectKind.Bokeh => 26,
        WorldEffectKind.DiamondDust => 34,
        WorldEffectKind.HeartFloat => 14,
        WorldEffectKind.Embers => 10,
        WorldEffectKind.Fireworks => 5,
        WorldEffectKind.Bubbles => 18,
        WorldEffectKind.Fountain => 4,
        WorldEffectKind.Vortex => 9,
        WorldEffectKind.Shockwave or WorldEffectKind.PulseRings => 4,
        WorldEffectKind.Warp => 5,
        WorldEffectKind.Notes => 15,
        WorldEffectKind.DigitalRain => 12,
        WorldEffectKind.Strobe or WorldEffectKind.Thunder => 2,
        WorldEffectKind.ShootingStars => 3,
        WorldEffectKind.Lanterns => 28,
        WorldEffectKind.Rain or WorldEffectKind.Downpour => 4,
        WorldEffectKind.Snow => 20,
        WorldEffectKind.Blizzard => 7,
        WorldEffectKind.Leaves => 22,
        WorldEffectKind.Feathers or WorldEffectKind.Candy => 22,
        WorldEffectKind.Meteor => 12,
        WorldEffectKind.Explosions => 6,
        WorldEffectKind.GeoFloat => 14,
        _ => 0
    };

    /// <summary>
    /// BGM の波形を直接見る種類。
    /// </summary>
    public static bool ShowsBgm(WorldEffectKind kind) =>
        kind is WorldEffectKind.Waveform or WorldEffectKind.SpectrumRing;

    /// <summary>種類ごとの合成方法の既定値。</summary>
    public static WorldEffectBlend DefaultBlend(WorldEffectKind kind) =>
        kind == WorldEffectKind.Strobe ? WorldEffectBlend.Additive : WorldEffectBlend.Normal;

    /// <summary>
    /// Three tiers of default bloom. Flat or soft-edged kinds such as Rain, Fog or Stripes get 0, a
    /// middle group such as Thunder or Plexus gets 0.3, and every kind not named gets 0.6. For
    /// example, Twinkle is not listed, so it returns 0.6. A newly appended kind also gets 0.6
    /// unless it is added to one of these lists. Strobe is in the zero tier, while DefaultBlend
    /// gives it Additive.
    /// </summary>
    public static float DefaultBloom(WorldEffectKind kind) => kind switch
    {
        WorldEffectKind.HeartFloat or WorldEffectKind.Confetti or WorldEffectKind.Petals or WorldEffectKind.Notes
            or WorldEffectKind.Strobe or WorldEffectKind.Stripes or WorldEffectKind.Checker or WorldEffectKind.ColorWash
            or WorldEffectKind.Rain or WorldEffectKind.Downpour or WorldEffectKind.Snow or WorldEffectKind.Blizzard
            or WorldEffectKind.Clouds or WorldEffectKind.Fog or WorldEffectKind.Leaves or WorldEffectKind.Feathers
            or WorldEffectKind.Tarai or WorldEffectKind.Sea or WorldEffectKind.Candy or WorldEffectKind.Ribbons
            or WorldEffectKind.ShapePop or WorldEffectKind.LineSweep or WorldEffectKind.DotWave or WorldEffectKind.Squiggles
            or WorldEffectKind.TileFlip => 0f,
        WorldEffectKind.Bokeh or WorldEffectKind.Prism or WorldEffectKind.Bubbles or WorldEffectKind.SpeedLines
            or WorldEffectKind.NeonGrid or WorldEffectKind.Glitch or WorldEffectKind.Equalizer or WorldEffectKind.Moire
            or WorldEffectKind.ZoomBoxes or WorldEffectKind.Lissajous or WorldEffectKind.Thunder or WorldEffectKind.Rainbow
            or WorldEffectKind.VjTunnel or WorldEffectKind.SpectrumRing or WorldEffectKind.ArcRings
            or WorldEffectKind.ShapeBurst or WorldEffectKind.GeoFloat or WorldEffectKind.WireSolids or WorldEffectKind.Plexus => 0.3f,
        _ => 0.6f
    };

    /// <summary>
    /// 通常の合成のまま持ち上げる係数。
    /// </summary>
    public static float NormalGainBoost(WorldEffectKind kind) => kind switch
    {
        WorldEffectKind.StarBurst or WorldEffectKind.Bokeh or WorldEffectKind.Halo or WorldEffectKind.LensFlare
            or WorldEffectKind.Embers or WorldEffectKind.Fireworks or WorldEffectKind.Fireflies or WorldEffectKind.Fountain
            or WorldEffectKind.Vortex or WorldEffectKind.Shockwave or WorldEffectKind.Warp or WorldEffectKind.SpeedLines
            or WorldEffectKind.Kaleidoscope or WorldEffectKind.PulseRings or WorldEffectKind.SpinShapes
            or WorldEffectKind.Stripes or WorldEffectKind.Moire or WorldEffectKind.MilkyWay or WorldEffectKind.Galaxy => 1.7f,
        WorldEffectKind.Twinkle or WorldEffectKind.GlitterShower or WorldEffectKind.SparkleTrail or WorldEffectKind.DigitalRain
            or WorldEffectKind.DataStream or WorldEffectKind.Checker or WorldEffectKind.Sunburst or WorldEffectKind.StarrySky
            or WorldEffectKind.ShootingStars or WorldEffectKind.Blizzard or WorldEffectKind.Thunder or WorldEffectKind.Fog
            or WorldEffectKind.Meteor or WorldEffectKind.Explosions or WorldEffectKind.Waveform => 1.5f,
        WorldEffectKind.HeartFloat or WorldEffectKind.Bubbles or WorldEffectKind.Petals or WorldEffectKind.Notes
            or WorldEffectKind.Glitch or WorldEffectKind.Equalizer or WorldEffectKind.Snow => 1.3f,
        WorldEffectKind.Circuit or WorldEffectKind.HexGrid or WorldEffectKind.LaserScan or WorldEffectKind.WireTunnel
            or WorldEffectKind.SunRays or WorldEffectKind.Rain => 2.4f,
        WorldEffectKind.DiamondDust or WorldEffectKind.Hud or WorldEffectKind.Radar or WorldEffectKind.LaserShow
            or WorldEffectKind.Constellation or WorldEffectKind.Aurora or WorldEffectKind.StarDrift or WorldEffectKind.Downpour => 2.0f,
        _ => 1.0f
    };
}
