namespace PribeZa;

/// <summary>
/// One opaque colour (R, G, B bytes) that the spectrum and voice changer painters blend into BGRA pixels.
/// </summary>
internal readonly record struct NoiseSpectrumColor(byte R, byte G, byte B);
