/*
 * Holds one item's settings as a flat bag of nullable properties that System.Text.Json reads and
 * writes, with each JsonPropertyName attribute mapping a short stored key onto a longer C#
 * property name. Every property is nullable, so a key that is missing from the JSON deserializes
 * to null, and readers can tell "not set" apart from false, zero or an empty string. The class has
 * no methods, constructors or shared state, so there is no required call order. Any defaults,
 * ranges or links between related values are left to the code that reads these properties.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PribeZa;

// World部品の設定

internal sealed class WorldItemConfiguration
{
    /// <summary>
    /// The quoted string is the key that is stored and read, not the C# name. A property can be
    /// renamed freely, but changing a string such as "analog" makes values saved under the old key
    /// read back as null.
    /// </summary>
    [JsonPropertyName("analog")] public bool? Analog { get; set; }
    /// <summary>
    /// A bool? has three states: true, false, and null when "h24" is absent or written as JSON
    /// null. A reader can therefore tell an option that was never set from one that was switched
    /// off.
    /// </summary>
    [JsonPropertyName("h24")] public bool? H24 { get; set; }
    /// <summary>
    /// The stored key is "sec" while the property is Seconds. Searching saved JSON for the property
    /// name will not find it.
    /// </summary>
    [JsonPropertyName("sec")] public bool? Seconds { get; set; }
    [JsonPropertyName("font")] public string? Font { get; set; }
    /// <summary>
    /// FontSize and AutoFontSize are independent values. Nothing in this class makes one override
    /// the other, so both can be set in the same JSON.
    /// </summary>
    [JsonPropertyName("font_size")] public float? FontSize { get; set; }
    [JsonPropertyName("font_size_auto")] public bool? AutoFontSize { get; set; }
    /// <summary>
    /// Weight and Style accept any JSON string. No list of allowed values is enforced during
    /// deserialization.
    /// </summary>
    [JsonPropertyName("weight")] public string? Weight { get; set; }
    [JsonPropertyName("style")] public string? Style { get; set; }
    [JsonPropertyName("thick")] public float? Thickness { get; set; }
    /// <summary>
    /// Colors are kept as plain strings and their format is not checked here. A malformed color
    /// deserializes without error and is only interpreted where a reader parses it.
    /// </summary>
    [JsonPropertyName("fg")] public string? Foreground { get; set; }
    [JsonPropertyName("bg")] public string? Background { get; set; }
    [JsonPropertyName("text")] public string? Text { get; set; }
    [JsonPropertyName("sun")] public bool? Sunday { get; set; }
    /// <summary>
    /// With default serializer options, an int? accepts "duration": 30. Both 30.5 and the quoted
    /// "30" throw JsonException, which fails deserialization of the whole object, not just this
    /// property.
    /// </summary>
    [JsonPropertyName("duration")] public int? Duration { get; set; }
    [JsonPropertyName("next")] public bool? Next { get; set; }
    [JsonPropertyName("content")] public string? Content { get; set; }
    [JsonPropertyName("mv_effect")] public string? MvEffect { get; set; }
    [JsonPropertyName("accent")] public string? Accent { get; set; }
    [JsonPropertyName("outline_enabled")] public bool? OutlineEnabled { get; set; }
    [JsonPropertyName("outline")] public float? Outline { get; set; }
    [JsonPropertyName("outline_color")] public string? OutlineColor { get; set; }
    [JsonPropertyName("auto_style")] public bool? AutoStyle { get; set; }
    [JsonPropertyName("auto_font")] public bool? AutoFont { get; set; }
    [JsonPropertyName("dyn_inout")] public bool? DynamicInOut { get; set; }
    [JsonPropertyName("beat_react")] public bool? BeatReact { get; set; }
    [JsonPropertyName("omit_emoji")] public bool? OmitEmoji { get; set; }
    [JsonPropertyName("omit_brackets")] public bool? OmitBrackets { get; set; }
    [JsonPropertyName("omit_arrows")] public bool? OmitArrows { get; set; }
    /// <summary>
    /// Binds to a JSON array of string arrays, for example [["a","b"],["c"]]. The inner arrays may
    /// differ in length because no shape is imposed here.
    /// </summary>
    [JsonPropertyName("song_fonts")] public List<string[]>? SongFonts { get; set; }

    // エフェクトと描画効果の設定

    [JsonPropertyName("fx_on")] public List<string>? EffectsOn { get; set; }
    /// <summary>
    /// This is a separately stored number. Nothing here ties it to the length of EffectsOn.
    /// </summary>
    [JsonPropertyName("fx_known")] public int? EffectsKnown { get; set; }
    /// <summary>
    /// "font_on": [] gives an empty list, while a missing key gives null. Readers that treat the
    /// two differently rely on this distinction.
    /// </summary>
    [JsonPropertyName("font_on")] public List<string>? FontsOn { get; set; }
    [JsonPropertyName("fx_family")] public string? EffectFamily { get; set; }
    [JsonPropertyName("line_x")] public bool? LineTransitions { get; set; }
    [JsonPropertyName("cam_move")] public bool? CameraMotion { get; set; }
    [JsonPropertyName("follow_song")] public bool? FollowSong { get; set; }
    [JsonPropertyName("song_bg")] public bool? SongBackdrop { get; set; }
    [JsonPropertyName("song_bg_color")] public string? SongBackdropColor { get; set; }
    [JsonPropertyName("front")] public bool? FrontOfAvatars { get; set; }

    // 対戦ゲーム側が持つ設定

    [JsonPropertyName("grid_size")] public int? GridSize { get; set; }
    /// <summary>
    /// Any relation between WinLength and GridSize, such as one not exceeding the other, is not
    /// enforced in this class.
    /// </summary>
    [JsonPropertyName("win_length")] public int? WinLength { get; set; }
    [JsonPropertyName("fix_players")] public bool? FixPlayers { get; set; }
    [JsonPropertyName("match_wins")] public int? MatchWins { get; set; }
    /// <summary>
    /// BallSpeed and PaddleSize are double, unlike the float values elsewhere. A stored 0.1 keeps
    /// full double precision here but would be rounded to the nearest float (about 0.100000001) in
    /// a float property.
    /// </summary>
    [JsonPropertyName("ball_speed")] public double? BallSpeed { get; set; }
    [JsonPropertyName("paddle_size")] public double? PaddleSize { get; set; }

    // 枠、寄せ方、切り抜きの設定

    [JsonPropertyName("border")] public bool? Border { get; set; }
    [JsonPropertyName("border_color")] public string? BorderColor { get; set; }
    [JsonPropertyName("border_thick")] public float? BorderThickness { get; set; }
    /// <summary>
    /// Both alignment values and Overflow are free strings. Their accepted words are decided by the
    /// reading code.
    /// </summary>
    [JsonPropertyName("align_h")] public string? HorizontalAlignment { get; set; }
    [JsonPropertyName("align_v")] public string? VerticalAlignment { get; set; }
    [JsonPropertyName("overflow")] public string? Overflow { get; set; }
    [JsonPropertyName("time_format")] public string? TimeFormat { get; set; }

    // 背景や画像の扱い方

    [JsonPropertyName("bpm_label")] public bool? BpmLabel { get; set; }
    [JsonPropertyName("bg_react")] public bool? BackgroundReact { get; set; }
    [JsonPropertyName("bg_accent")] public string? BackgroundAccent { get; set; }
    /// <summary>
    /// Fit is a string mode, while KeepAspect is a separate bool?. Both can be present together,
    /// and this class does not decide which one applies.
    /// </summary>
    [JsonPropertyName("fit")] public string? Fit { get; set; }
    [JsonPropertyName("aspect")] public bool? KeepAspect { get; set; }
    [JsonPropertyName("pad")] public string? PadColor { get; set; }

    // 図形パネルの面と線の作り方

    [JsonPropertyName("shape")] public string? Shape { get; set; }
    /// <summary>
    /// ShapeVersion is a plain integer stored next to Shape. Its meaning is left to whatever code
    /// reads it.
    /// </summary>
    [JsonPropertyName("shape_v")] public int? ShapeVersion { get; set; }
    [JsonPropertyName("fill_enabled")] public bool? FillEnabled { get; set; }
    [JsonPropertyName("fill")] public string? Fill { get; set; }
    [JsonPropertyName("corner_radius")] public float? CornerRadius { get; set; }
    /// <summary>
    /// The ratio values are not clamped to any range during deserialization. A stored 1.5 or -0.2
    /// reads back unchanged.
    /// </summary>
    [JsonPropertyName("trap_top")] public float? TrapezoidTopRatio { get; set; }
    [JsonPropertyName("trap_bottom")] public float? TrapezoidBottomRatio { get; set; }
    [JsonPropertyName("para_ratio")] public float? ParallelogramEdgeRatio { get; set; }
    /// <summary>
    /// The edge choice and the slant direction are strings, not enums. Any value round-trips,
    /// including ones a reader does not recognise.
    /// </summary>
    [JsonPropertyName("para_edges")] public string? ParallelogramParallelEdges { get; set; }
    [JsonPropertyName("para_slant")] public string? ParallelogramSlantDirection { get; set; }
    [JsonPropertyName("tri_apex")] public float? TriangleApexRatio { get; set; }
    [JsonPropertyName("tri_dir")] public string? TriangleDirection { get; set; }
    [JsonPropertyName("line_thickness")] public float? LineThickness { get; set; }
    [JsonPropertyName("line_pattern")] public string? LinePattern { get; set; }
    [JsonPropertyName("line_angle")] public float? LineAngle { get; set; }
    [JsonPropertyName("gradient")] public string? Gradient { get; set; }
    [JsonPropertyName("gradient_color")] public string? GradientColor { get; set; }
    [JsonPropertyName("gradient_angle")] public float? GradientAngle { get; set; }
    [JsonPropertyName("scratch")] public bool? Scratch { get; set; }
    [JsonPropertyName("scratch_color")] public string? ScratchColor { get; set; }

    [JsonPropertyName("slideshow")] public bool? Slideshow { get; set; }
    /// <summary>
    /// The two durations use different units by key: "slide_sec" is whole seconds and
    /// "transition_ms" is milliseconds. So 5 and 500 describe very different lengths of time.
    /// </summary>
    [JsonPropertyName("slide_sec")] public int? SlideSeconds { get; set; }
    [JsonPropertyName("transition")] public string? Transition { get; set; }
    [JsonPropertyName("transition_ms")] public int? TransitionMilliseconds { get; set; }
    [JsonPropertyName("scroll")] public bool? Scroll { get; set; }
    [JsonPropertyName("scroll_speed")] public float? ScrollSpeed { get; set; }

    [JsonPropertyName("clipboard_monitor")] public bool? ClipboardMonitoringEnabled { get; set; }
    [JsonPropertyName("topic_change_sound")] public bool? TopicChangeSoundEnabled { get; set; }
    [JsonPropertyName("counter_sound")] public bool? CounterSoundEnabled { get; set; }
    /// <summary>
    /// CountdownSound is a string, unlike the bool? sound switches just above it, so it can carry a
    /// choice rather than only on or off.
    /// </summary>
    [JsonPropertyName("countdown_sound")] public string? CountdownSound { get; set; }
    [JsonPropertyName("countdown_emote")] public string? CountdownEmote { get; set; }

    [JsonPropertyName("mount")] public string? Mount { get; set; }
    [JsonPropertyName("swing_rate")] public float? SwingRate { get; set; }
    /// <summary>
    /// LightCount is an int? and is read under the same default rule, so a fractional count such as
    /// 2.5 makes deserialization throw.
    /// </summary>
    [JsonPropertyName("light_count")] public int? LightCount { get; set; }
    [JsonPropertyName("swing_angle")] public float? SwingAngle { get; set; }
    [JsonPropertyName("beam_angle")] public float? BeamAngle { get; set; }
    [JsonPropertyName("mirror")] public bool? Mirror { get; set; }
    [JsonPropertyName("light_bright")] public float? LightBrightness { get; set; }
    [JsonPropertyName("vary_hue")] public bool? VaryHue { get; set; }
    [JsonPropertyName("mood_color")] public bool? MoodColor { get; set; }
    [JsonPropertyName("vol_react")] public bool? VolumeReact { get; set; }
    /// <summary>
    /// ReactBand is an open string, and ReactDepth is a float with no range applied here.
    /// </summary>
    [JsonPropertyName("react_band")] public string? ReactBand { get; set; }
    [JsonPropertyName("react_depth")] public float? ReactDepth { get; set; }
    [JsonPropertyName("beat_strobe")] public bool? BeatStrobe { get; set; }
    [JsonPropertyName("light_pool")] public bool? LightPool { get; set; }

    [JsonPropertyName("fx")] public string? EffectName { get; set; }
    [JsonPropertyName("fx_bgm")] public bool? EffectSyncBgm { get; set; }
    [JsonPropertyName("fx_speed")] public float? EffectSpeed { get; set; }
    [JsonPropertyName("fx_amount")] public float? EffectAmount { get; set; }
    [JsonPropertyName("fx_size")] public float? EffectSize { get; set; }
    [JsonPropertyName("fx_opacity")] public float? EffectOpacity { get; set; }
    [JsonPropertyName("fx_color")] public string? EffectColorMode { get; set; }
    [JsonPropertyName("fx_beat")] public float? EffectBeatReact { get; set; }
    /// <summary>
    /// Binds to a JSON object such as {"speed": 1.5}. Under default options, every value must be a
    /// JSON number, and a string value such as "1.5" throws.
    /// </summary>
    [JsonPropertyName("fx_params")] public Dictionary<string, float>? EffectParameters { get; set; }

    // Spout入力と同梱ブラウザの設定

    [JsonPropertyName("spout_sender")] public string? SpoutSender { get; set; }
    [JsonPropertyName("spout_alpha")] public string? SpoutAlpha { get; set; }
    [JsonPropertyName("spout_fit")] public string? SpoutFit { get; set; }
    [JsonPropertyName("browser_home")] public string? BrowserHome { get; set; }
    [JsonPropertyName("browser_width")] public int? BrowserWidth { get; set; }
    /// <summary>
    /// An empty allow list and a missing one (null) arrive as different values. Readers must decide
    /// how each is treated.
    /// </summary>
    [JsonPropertyName("browser_allow")] public List<string>? BrowserAllow { get; set; }
    /// <summary>
    /// BrowserOperators is an int stored independently of BrowserOperatorIds. Its value is not
    /// derived from that list's length.
    /// </summary>
    [JsonPropertyName("browser_ops")] public int? BrowserOperators { get; set; }
    [JsonPropertyName("browser_ops_ids")] public List<string>? BrowserOperatorIds { get; set; }
    [JsonPropertyName("browser_clicks")] public bool? BrowserReplayClicks { get; set; }
    [JsonPropertyName("browser_show_url")] public bool? BrowserShowUrl { get; set; }

    /// <summary>
    /// VoiceRecordSeconds and VoiceBeatsPerBar are int?, whereas VoiceBpm is a float?, so a tempo
    /// like 92.5 is accepted but a fractional beat count is not.
    /// </summary>
    [JsonPropertyName("voice_len")] public int? VoiceRecordSeconds { get; set; }
    [JsonPropertyName("voice_bpm_auto")] public bool? VoiceBpmAuto { get; set; }
    [JsonPropertyName("voice_bpm")] public float? VoiceBpm { get; set; }
    [JsonPropertyName("voice_beats")] public int? VoiceBeatsPerBar { get; set; }
    [JsonPropertyName("voice_gate")] public bool? VoiceStartOnSound { get; set; }
    [JsonPropertyName("voice_metro")] public bool? VoiceMetronome { get; set; }
    [JsonPropertyName("voice_range")] public string? VoiceRange { get; set; }
    [JsonPropertyName("voice_staff")] public bool? VoiceShowStaff { get; set; }
    [JsonPropertyName("voice_grid")] public bool? VoiceShowGrid { get; set; }
    [JsonPropertyName("voice_names")] public bool? VoiceShowNoteNames { get; set; }
    [JsonPropertyName("voice_level")] public bool? VoiceShowLevel { get; set; }
    [JsonPropertyName("voice_pitch_color")] public string? VoicePitchColor { get; set; }
    [JsonPropertyName("voice_guide_color")] public string? VoiceGuideColor { get; set; }
    [JsonPropertyName("voice_level_color")] public string? VoiceLevelColor { get; set; }
    [JsonPropertyName("voice_take")] public string? VoiceTake { get; set; }
    /// <summary>
    /// The take fields are separate keys, and this class does not keep them consistent with one
    /// another. A sequence number, tempo and owner can each be present or null independently.
    /// </summary>
    [JsonPropertyName("voice_take_seq")] public int? VoiceTakeSequence { get; set; }
    [JsonPropertyName("voice_take_bpm")] public float? VoiceTakeBpm { get; set; }
    [JsonPropertyName("voice_take_beat")] public float? VoiceTakeBeat { get; set; }
    [JsonPropertyName("voice_take_by")] public string? VoiceTakeUserId { get; set; }
    [JsonPropertyName("voice_take_name")] public string? VoiceTakeUserName { get; set; }
    /// <summary>
    /// A long holds values past Int32.MaxValue (2,147,483,647). A millisecond count passes that
    /// limit after about 24.8 days, which an int could not hold.
    /// </summary>
    [JsonPropertyName("voice_take_at")] public long? VoiceTakeUnixMs { get; set; }
    [JsonPropertyName("setlist_title")] public string? SetlistTitle { get; set; }
    [JsonPropertyName("border_react")] public bool? BorderReact { get; set; }
    [JsonPropertyName("setlist_repeat")] public string? SetlistRepeat { get; set; }
    [JsonPropertyName("setlist_tour")] public bool? SetlistTour { get; set; }
    /// <summary>
    /// SetlistEntries and SetlistSkipped are separate lists. Nothing here requires skipped items to
    /// appear in the entries list.
    /// </summary>
    [JsonPropertyName("setlist")] public List<string>? SetlistEntries { get; set; }
    [JsonPropertyName("setlist_skip")] public List<string>? SetlistSkipped { get; set; }
    [JsonPropertyName("setlist_seq")] public int? SetlistSequence { get; set; }
    [JsonPropertyName("dice_sides")] public int? DiceSides { get; set; }
    [JsonPropertyName("dice_together")] public bool? DiceRollTogether { get; set; }
    /// <summary>
    /// DiceShape100 is a string, while DiceSides is an int?, so the value here is kept as text
    /// instead of a count.
    /// </summary>
    [JsonPropertyName("dice_d100")] public string? DiceShape100 { get; set; }
    [JsonPropertyName("dice_body")] public string? DiceBody { get; set; }
    [JsonPropertyName("dice_ink")] public string? DiceInk { get; set; }
    /// <summary>
    /// RouletteCells is stored on its own. It is not computed from the number of RouletteItems or
    /// RouletteCustom entries.
    /// </summary>
    [JsonPropertyName("rl_cells")] public int? RouletteCells { get; set; }
    [JsonPropertyName("rl_labels")] public string? RouletteLabels { get; set; }
    [JsonPropertyName("rl_items")] public List<string>? RouletteItems { get; set; }
    [JsonPropertyName("rl_kind")] public string? RouletteKind { get; set; }
    [JsonPropertyName("rl_custom")] public List<string>? RouletteCustom { get; set; }
    [JsonPropertyName("rl_color_a")] public string? RouletteColorA { get; set; }
    [JsonPropertyName("rl_color_b")] public string? RouletteColorB { get; set; }
    [JsonPropertyName("rl_auto_ink")] public bool? RouletteAutoInk { get; set; }

    // YouTubeコメント表示と画面調整

    [JsonPropertyName("yt_src")] public string? YouTubeSource { get; set; }
    [JsonPropertyName("yt_view")] public int? YouTubeView { get; set; }
    [JsonPropertyName("yt_names")] public bool? YouTubeShowNames { get; set; }
    /// <summary>
    /// The NG words are one string, not a list, so any splitting into separate words is done by the
    /// reader.
    /// </summary>
    [JsonPropertyName("yt_ng")] public string? YouTubeNgWords { get; set; }
    [JsonPropertyName("yt_nourl")] public bool? YouTubeHideUrls { get; set; }
    [JsonPropertyName("yt_max")] public int? YouTubeMaxChars { get; set; }
    [JsonPropertyName("yt_who")] public int? YouTubeAudience { get; set; }
    [JsonPropertyName("yt_sc")] public bool? YouTubeShowSuperChats { get; set; }
    [JsonPropertyName("yt_mem")] public bool? YouTubeShowMemberships { get; set; }
    [JsonPropertyName("yt_hide")] public bool? YouTubeHidden { get; set; }
    [JsonPropertyName("yt_head")] public bool? YouTubeHeader { get; set; }
    [JsonPropertyName("yt_label")] public string? YouTubeLabel { get; set; }
    [JsonPropertyName("yt_fmt")] public int? YouTubeNumberFormat { get; set; }
    [JsonPropertyName("yt_rain_n")] public int? YouTubeRainMax { get; set; }
    [JsonPropertyName("yt_rain_s")] public double? YouTubeRainSeconds { get; set; }
    [JsonPropertyName("yt_author")] public string? YouTubeAuthor { get; set; }
    [JsonPropertyName("yt_layout")] public int? YouTubeLayout { get; set; }
    [JsonPropertyName("yt_icons")] public bool? YouTubeIcons { get; set; }
    /// <summary>
    /// YouTubeNameScale is an int?, so a stored value must be a whole number. A fraction throws
    /// under default options.
    /// </summary>
    [JsonPropertyName("yt_name_pct")] public int? YouTubeNameScale { get; set; }
    [JsonPropertyName("yt_name_color")] public string? YouTubeNameColor { get; set; }
    [JsonPropertyName("yt_wrap")] public bool? YouTubeWrap { get; set; }
    [JsonPropertyName("yt_wrap_w")] public int? YouTubeWrapWidth { get; set; }
    [JsonPropertyName("yt_photo")] public string? YouTubePhoto { get; set; }
    [JsonPropertyName("yt_expire")] public bool? YouTubeExpire { get; set; }
    [JsonPropertyName("yt_expire_s")] public int? YouTubeExpireSeconds { get; set; }
    /// <summary>
    /// The commenter display mode, speed and line are integers whose meanings are assigned by the
    /// reading code, not by this class.
    /// </summary>
    [JsonPropertyName("yt_cm_mode")] public int? YouTubeCommentersMode { get; set; }
    [JsonPropertyName("yt_cm_speed")] public int? YouTubeCommentersSpeed { get; set; }
    [JsonPropertyName("yt_cm_twinkle")] public bool? YouTubeCommentersTwinkle { get; set; }
    [JsonPropertyName("yt_cm_hi")] public string? YouTubeCommentersHighlight { get; set; }
    [JsonPropertyName("yt_cm_line")] public int? YouTubeCommentersLine { get; set; }
    [JsonPropertyName("yt_cm_auto")] public bool? YouTubeCommentersAutoStart { get; set; }
    [JsonPropertyName("yt_head_t")] public string? YouTubeHeaderText { get; set; }
    [JsonPropertyName("yt_head_x")] public bool? YouTubeHeaderExtra { get; set; }
    [JsonPropertyName("yt_cbg")] public string? YouTubeCommentBackground { get; set; }
    [JsonPropertyName("yt_cbd")] public bool? YouTubeCommentBorder { get; set; }
    [JsonPropertyName("yt_cbd_c")] public string? YouTubeCommentBorderColor { get; set; }
    /// <summary>
    /// Border thickness is a float? like BorderThickness above, and any value, including zero or a
    /// negative number, is kept as stored.
    /// </summary>
    [JsonPropertyName("yt_cbd_t")] public float? YouTubeCommentBorderThickness { get; set; }
}
