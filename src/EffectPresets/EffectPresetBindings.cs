/*
 * Translates between effect presets, stored as string-keyed float dictionaries, and the live
 * settings they describe. For eq, comp, enhancer, delay and reverb, a per-kind table of key,
 * getter and setter drives both capture and apply against a PeerChannelStrip. The voice changer
 * and the room reverb have their own hand-written paths using the same key style. Capturing reads
 * current values into a new ordinal-keyed dictionary. Applying skips keys that are absent or hold
 * NaN or infinity, and clamps the rest through the kind's EffectPresetParam metadata before
 * writing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PribeZa.VoiceChanger;

namespace PribeZa.EffectPresets;

/// <summary>
/// エフェクトプリセットの保存/適用と、eq/comp/enhancer/delay/reverb の各 PeerChannelStrip フィールドおよび
/// voicechanger の VoiceChangerSetting プロパティとの対応表。
/// </summary>
internal static class EffectPresetBindings {
    /// <summary>
    /// One preset key bound to a strip property, so capture and apply walk the same table in the
    /// same order.
    /// </summary>
    sealed record Field(string Key, Func<AppSetting.SessionSetting.PeerChannelStrip, float> Get, Action<AppSetting.SessionSetting.PeerChannelStrip, float> Set);

    static Field F(string key, Func<AppSetting.SessionSetting.PeerChannelStrip, float> get, Action<AppSetting.SessionSetting.PeerChannelStrip, float> set)
        => new(key, get, set);

    /// <summary>kindごとの PeerChannelStrip のプロパティマップ。voicechanger は別経路。</summary>
    static readonly Dictionary<EffectPresetKind, Field[]> StripFields = new() {
        [EffectPresetKind.Eq] = new[] {
            F("hpf_hz", s => s.hpfHz, (s, v) => s.hpfHz = v),
            F("low_gain_db", s => s.lowGainDb, (s, v) => s.lowGainDb = v),
            F("low_freq_hz", s => s.lowFreqHz, (s, v) => s.lowFreqHz = v),
            F("mid1_gain_db", s => s.mid1GainDb, (s, v) => s.mid1GainDb = v),
            F("mid1_freq_hz", s => s.mid1FreqHz, (s, v) => s.mid1FreqHz = v),
            F("mid1_q", s => s.mid1Q, (s, v) => s.mid1Q = v),
            F("mid2_gain_db", s => s.mid2GainDb, (s, v) => s.mid2GainDb = v),
            F("mid2_freq_hz", s => s.mid2FreqHz, (s, v) => s.mid2FreqHz = v),
            F("mid2_q", s => s.mid2Q, (s, v) => s.mid2Q = v),
            F("high_gain_db", s => s.highGainDb, (s, v) => s.highGainDb = v),
            F("high_freq_hz", s => s.highFreqHz, (s, v) => s.highFreqHz = v),
        },
        [EffectPresetKind.Comp] = new[] {
            F("threshold_db", s => s.compThresholdDb, (s, v) => s.compThresholdDb = v),
            F("ratio", s => s.compRatio, (s, v) => s.compRatio = v),
            F("attack_ms", s => s.compAttackMs, (s, v) => s.compAttackMs = v),
            F("release_ms", s => s.compReleaseMs, (s, v) => s.compReleaseMs = v),
            F("knee_db", s => s.compKneeDb, (s, v) => s.compKneeDb = v),
            F("makeup_db", s => s.compMakeupDb, (s, v) => s.compMakeupDb = v),
        },
        [EffectPresetKind.Enhancer] = new[] {
            F("freq_hz", s => s.enhancerFreqHz, (s, v) => s.enhancerFreqHz = v),
            F("amount", s => s.enhancerAmount, (s, v) => s.enhancerAmount = v),
            F("character", s => s.enhancerCharacter, (s, v) => s.enhancerCharacter = v),
        },
        [EffectPresetKind.Delay] = new[] {
            F("time_ms", s => s.delayTimeMs, (s, v) => s.delayTimeMs = v),
            F("feedback", s => s.delayFeedback, (s, v) => s.delayFeedback = v),
            F("mix", s => s.delayMix, (s, v) => s.delayMix = v),
            F("low_cut_hz", s => s.delayLowCutHz, (s, v) => s.delayLowCutHz = v),
            F("high_cut_hz", s => s.delayHighCutHz, (s, v) => s.delayHighCutHz = v),
            F("ping_pong", s => s.delayPingPong ? 1f : 0f, (s, v) => s.delayPingPong = v >= 0.5f),
        },
        [EffectPresetKind.Reverb] = new[] {
            F("decay_sec", s => s.reverbDecaySec, (s, v) => s.reverbDecaySec = v),
            F("damping", s => s.reverbDamping, (s, v) => s.reverbDamping = v),
            F("bandwidth", s => s.reverbBandwidth, (s, v) => s.reverbBandwidth = v),
            F("pre_delay_ms", s => s.reverbPreDelayMs, (s, v) => s.reverbPreDelayMs = v),
        },
    };

    /// <summary>
    /// Builds a fresh store on every access over the saved presets in AppSetting, passing
    /// BuiltInNames as the lookup for each kind's built-in preset names.
    /// </summary>
    public static EffectPresetStore Store => new(AppSetting.Instance.effectPresetSetting.presets, BuiltInNames);

    /// <summary>
    /// Lists the names of a kind's built-in presets from the static preset tables; a kind not
    /// matched here yields an empty list.
    /// </summary>
    public static IReadOnlyList<string> BuiltInNames(EffectPresetKind kind) => kind switch {
        EffectPresetKind.Eq => ChannelStripSettings.Presets.Select(p => p.Name).ToArray(),
        EffectPresetKind.Comp => ChannelStripSettings.CompPresets.Select(p => p.Name).ToArray(),
        EffectPresetKind.Enhancer => ChannelStripSettings.EnhancerPresets.Select(p => p.Name).ToArray(),
        EffectPresetKind.Delay => ChannelStripSettings.DelayPresets.Select(p => p.Name).ToArray(),
        EffectPresetKind.Reverb => ChannelStripSettings.ReverbPresets.Select(p => p.Name).ToArray(),
        EffectPresetKind.VoiceChanger => VoiceChangerPresets.All.Select(p => p.Name).ToArray(),
        _ => Array.Empty<string>(),
    };

    // ---- 保存 ----

    public static Dictionary<string, float> CaptureStrip(EffectPresetKind kind, AppSetting.SessionSetting.PeerChannelStrip st) {
        // Ordinal comparison keeps keys case-sensitive, matching the exact snake_case keys in the
        // table.
        var d = new Dictionary<string, float>(StringComparer.Ordinal);
        // The indexer throws for a kind with no table, such as VoiceChanger, which uses
        // CaptureVoiceChanger instead; boolean fields come out as 1 or 0.
        foreach (var f in StripFields[kind]) d[f.Key] = f.Get(st);
        return d;
    }

    /// <summary>
    /// Only pitch and formant are captured, under the keys ApplyVoiceChanger reads back.
    /// </summary>
    public static Dictionary<string, float> CaptureVoiceChanger(AppSetting.SessionSetting.VoiceChangerSetting vc)
        => new(StringComparer.Ordinal) { ["pitch_semitones"] = vc.pitchSemitones, ["formant_semitones"] = vc.formantSemitones };

    // ---- 適用（未知キー・非有限値は無視し、範囲内に丸める） ----

    public static void ApplyStrip(EffectPresetKind kind, AppSetting.SessionSetting.PeerChannelStrip st, IReadOnlyDictionary<string, float> values) {
        // Range metadata for the kind; the null-forgiving Find below expects every table key to be
        // listed here.
        var info = EffectPresetKinds.Get(kind);
        foreach (var f in StripFields[kind]) {
            // A missing key or a NaN or infinite value leaves the field unchanged, so a partial
            // preset only updates what it holds.
            if (!values.TryGetValue(f.Key, out var v) || !float.IsFinite(v)) continue;
            // Clamping runs before the setter, so out-of-range values land on the nearest bound;
            // for ping_pong, 0.7 clamps to 1 and the setter turns that into true.
            f.Set(st, info.Find(f.Key)!.Clamp(v));
        }
    }

    public static Dictionary<string, float> CaptureRoomReverb() {
        // Reads from the monitor reverb only, while ApplyRoomReverb writes the same values to both
        // monitor and send.
        var rv = AppSetting.Instance.sessionSetting.monitorReverb;
        return new(StringComparer.Ordinal) {
            ["decay_sec"] = rv.decaySec, ["damping"] = rv.damping, ["bandwidth"] = rv.bandwidth, ["pre_delay_ms"] = rv.preDelayMs,
        };
    }

    public static void ApplyRoomReverb(IReadOnlyDictionary<string, float> values) {
        // Room reverb reuses the Reverb kind's ranges because it shares the decay, damping,
        // bandwidth and pre-delay keys.
        var info = EffectPresetKinds.Get(EffectPresetKind.Reverb);
        var s = AppSetting.Instance.sessionSetting;
        foreach (var rv in new[] { s.monitorReverb, s.sendReverb }) {   // モニター／送出の両方に同値を適用
            // Each value is looked up and clamped again for each target; a null result leaves that
            // field as it was.
            if (Get(values, info, "decay_sec") is { } decay) rv.decaySec = decay;
            if (Get(values, info, "damping") is { } damp) rv.damping = damp;
            if (Get(values, info, "bandwidth") is { } bw) rv.bandwidth = bw;
            if (Get(values, info, "pre_delay_ms") is { } pd) rv.preDelayMs = pd;
        }
    }

    public static void ApplyVoiceChanger(AppSetting.SessionSetting.VoiceChangerSetting vc, IReadOnlyDictionary<string, float> values) {
        var info = EffectPresetKinds.Get(EffectPresetKind.VoiceChanger);
        // A missing or non-finite entry falls back to the current value, so SetConversion is
        // called once and always gets both numbers.
        var pitch = Get(values, info, "pitch_semitones") ?? vc.pitchSemitones;
        var formant = Get(values, info, "formant_semitones") ?? vc.formantSemitones;
        vc.SetConversion(pitch, formant);
    }

    /// <summary>
    /// Shared lookup for the hand-written paths: returns null for an absent or non-finite value,
    /// otherwise the value clamped to the key's range, so a pitch above Max returns Max.
    /// </summary>
    static float? Get(IReadOnlyDictionary<string, float> values, EffectPresetKindInfo info, string key) {
        if (!values.TryGetValue(key, out var v) || !float.IsFinite(v)) return null;
        return info.Find(key)!.Clamp(v);
    }
}
