namespace PribeZa;

/// <summary>
/// ノイズキャンセラーの点検図を塗る色。Xamlを知らない。
/// </summary>
internal readonly record struct NoiseSpectrumColors(
    NoiseSpectrumColor Grid, NoiseSpectrumColor Input, NoiseSpectrumColor Output, NoiseSpectrumColor Removed, NoiseSpectrumColor Noise);
