/*
 * Integer rectangle value whose right and bottom edges are computed from origin plus size.
 */
namespace PribeZa;

internal readonly record struct PickerRect(int X, int Y, int Width, int Height)
{
    /// <summary>
    /// For X 10 and Width 5, Right is 15.
    /// </summary>
    public int Right => X + Width;
    public int Bottom => Y + Height;
}
