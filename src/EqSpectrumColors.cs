/*
 * Holds the pre-EQ and post-EQ spectrum colours as plain RGB byte triples.
 */
namespace PribeZa;

/// <summary>EQ 前後の音を1枚に描くうえで、画面向けの色の種類と、静止画向けに素の 3 色で持つ形を分ける。</summary>
internal readonly record struct EqSpectrumColor(byte R, byte G, byte B);

internal readonly record struct EqSpectrumColors(EqSpectrumColor Pre, EqSpectrumColor Post);
