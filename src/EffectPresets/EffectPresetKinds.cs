/*
 * Defines one fixed table of effect kinds, each pairing an EffectPresetKind value with the string
 * id written into saved presets, a display name and an ordered list of parameters with their lower
 * and upper bounds. Get maps an enum value to its entry, and the store uses it to find a kind's id
 * and to walk its parameters. FindById goes the other way for ids read back from settings and
 * yields null for an id that no entry has. The order of each Params list is the order in which
 * normalized values are built and stored.
 */
using System.Collections.Generic;
using System.Linq;

namespace PribeZa.EffectPresets
{
    /// <summary>
    /// パラメータの定義を 1 か所だけに持つ。プリセットはキー付きの数値だから、
    /// 読めない kind は <see cref="EffectPresetKinds.FindById"/> が null を返す。
    /// </summary>
    public sealed record EffectPresetKindInfo(
        EffectPresetKind Kind, string Id, string DisplayName, IReadOnlyList<EffectPresetParam> Params)
    {
        /// <summary>key からパラメータを引く。無ければ null。</summary>
        public EffectPresetParam Find(string key) => Params.FirstOrDefault(p => p.Key == key);
    }

    public static class EffectPresetKinds
    {
        /// <summary>
        /// Each Id must stay distinct and unchanged, since saved presets refer to their kind only
        /// by this string and lookups match it exactly. Within a kind, parameter keys are matched
        /// ordinally and case-sensitively against stored and imported keys.
        /// </summary>
        public static readonly IReadOnlyList<EffectPresetKindInfo> All = new[]
        {
            new EffectPresetKindInfo(EffectPresetKind.Eq, "eq", "EQ", new[]
            {
                new EffectPresetParam("hpf_hz", 0f, 400f),
                new EffectPresetParam("low_gain_db", -12f, 12f),
                new EffectPresetParam("low_freq_hz", 40f, 600f),
                new EffectPresetParam("mid1_gain_db", -12f, 12f),
                new EffectPresetParam("mid1_freq_hz", 100f, 4000f),
                new EffectPresetParam("mid1_q", 0.3f, 8f),
                new EffectPresetParam("mid2_gain_db", -12f, 12f),
                new EffectPresetParam("mid2_freq_hz", 500f, 12000f),
                new EffectPresetParam("mid2_q", 0.3f, 8f),
                new EffectPresetParam("high_gain_db", -12f, 12f),
                new EffectPresetParam("high_freq_hz", 1500f, 16000f),
            }),
            new EffectPresetKindInfo(EffectPresetKind.Comp, "comp", "コンプ", new[]
            {
                new EffectPresetParam("threshold_db", -60f, 0f),
                new EffectPresetParam("ratio", 1f, 20f),
                new EffectPresetParam("attack_ms", 0.1f, 200f),
                new EffectPresetParam("release_ms", 5f, 2000f),
                new EffectPresetParam("knee_db", 0f, 24f),
                new EffectPresetParam("makeup_db", -12f, 24f),
            }),
            new EffectPresetKindInfo(EffectPresetKind.Enhancer, "enhancer", "エンハンサー", new[]
            {
                new EffectPresetParam("freq_hz", 1000f, 8000f),
                new EffectPresetParam("amount", 0f, 1f),
                new EffectPresetParam("character", 0f, 1f),
            }),
            new EffectPresetKindInfo(EffectPresetKind.Delay, "delay", "ディレイ", new[]
            {
                new EffectPresetParam("time_ms", 20f, 2000f),
                new EffectPresetParam("feedback", 0f, 0.9f),
                new EffectPresetParam("mix", 0f, 1f),
                new EffectPresetParam("low_cut_hz", 20f, 1000f),
                new EffectPresetParam("high_cut_hz", 1000f, 20000f),
                new EffectPresetParam("ping_pong", 0f, 1f, IsBool: true),
            }),
            new EffectPresetKindInfo(EffectPresetKind.Reverb, "reverb", "響き", new[]
            {
                new EffectPresetParam("decay_sec", 0.3f, 8f),
                new EffectPresetParam("damping", 0f, 0.95f),
                new EffectPresetParam("bandwidth", 0.05f, 1f),
                new EffectPresetParam("pre_delay_ms", 0f, 150f),
            }),
            new EffectPresetKindInfo(EffectPresetKind.VoiceChanger, "voice_changer", "ボイスチェンジャー", new[]
            {
                new EffectPresetParam("pitch_semitones", -12f, 12f),
                new EffectPresetParam("formant_semitones", -12f, 12f),
            }),
        };

        /// <summary>
        /// Uses First, so a kind with no entry in All throws InvalidOperationException rather than
        /// returning null; every enum value the store passes in must therefore have an entry here.
        /// </summary>
        public static EffectPresetKindInfo Get(EffectPresetKind kind) => All.First(k => k.Kind == kind);

        /// <summary>Id から引く。読めない kind は null（呼び出し側が無視する）。</summary>
        public static EffectPresetKindInfo? FindById(string id) => All.FirstOrDefault(k => k.Id == id);
    }
}
