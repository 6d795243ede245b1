namespace PribeZa;

/// <summary>A rectangle in client (window or frame) pixels; empty when either side is not positive.</summary>
internal readonly record struct WorldClientRect(double X, double Y, double Width, double Height)
{
    public double Right => X + Width;
    public double Bottom => Y + Height;
    public bool IsEmpty => !(Width > 0) || !(Height > 0);
}
