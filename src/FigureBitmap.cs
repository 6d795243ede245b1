namespace PribeZa;

/// <summary>
/// One decoded figure image (an avatar figure or one frame of an animated one): premultiplied BGRA
/// bytes at <see cref="Width"/> x <see cref="Height"/>, and the size of the image it was scaled from.
/// </summary>
public sealed class FigureBitmap
{
    public byte[] Pixels { get; init; } = [];
    public int Width { get; init; }
    public int Height { get; init; }
    public int SourceWidth { get; init; }
    public int SourceHeight { get; init; }
}
