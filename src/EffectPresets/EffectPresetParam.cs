/*
 * Describes one preset parameter; Clamp bounds values to Min..Max or snaps booleans to 0/1.
 */
using System;

namespace PribeZa.EffectPresets;

/// <summary>プリセットとして取り込むパラメータ 1 つのメタ情報。</summary>
public sealed record EffectPresetParam(string Key, float Min, float Max, bool IsBool = false) {
    public float Clamp(float v) => IsBool ? (v >= 0.5f ? 1f : 0f) : Math.Clamp(v, Min, Max);
}
