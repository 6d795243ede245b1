/*
 * Picks the grid that gives quick-control cells the largest usable size for a given item count and
 * panel area. Every column count from 1 to count is tried, and the best layout is returned so that
 * rendering and hit testing share the same geometry.
 */
namespace PribeZa;

/// <summary>
/// Grid geometry and optional member-strip height for quick mode
/// collapsed into one value record.
/// </summary>
internal readonly record struct QuickPanelLayout(int Columns, int Rows, double CellWidth, double CellHeight, double StripHeight);

/// <summary>Uniform quick-control grid selection shared by rendering and hit testing.</summary>
internal static class QuickControlPanelLayout
{
    internal static QuickPanelLayout Choose(int count, double width, double height, double gap, bool memberStrip)
    {
        if (count <= 0 || width <= 0 || height <= 0) return default;
        var best = new QuickPanelLayout(1, count, 0, 0, 0);
        double bestArea = -1;
        int bestHole = int.MaxValue;
        for (int cols = 1; cols <= count; cols++)
        {
            // Ceiling division: 5 items in 2 columns need 3 rows, leaving 1 empty cell.
            int rows = (count + cols - 1) / cols;
            double cellWidth = (width - gap * 2 - gap * (cols - 1)) / cols;
            // With a member strip, one extra gap and half a cell height are reserved, so the strip
            // is half a cell tall.
            double cellHeight = memberStrip
                ? (height - gap * 3 - gap * (rows - 1)) / (rows + 0.5)
                : (height - gap * 2 - gap * (rows - 1)) / rows;
            double area = System.Math.Min(cellWidth, cellHeight);
            int hole = cols * rows - count;
            // A candidate replaces the best one only if it is more than 0.5 larger. Near-ties go
            // to fewer empty cells. The -1 start lets the first candidate always win.
            if (area > bestArea + 0.5 || (System.Math.Abs(area - bestArea) <= 0.5 && hole < bestHole))
            {
                bestArea = area;
                bestHole = hole;
                best = new QuickPanelLayout(cols, rows, cellWidth, cellHeight, memberStrip ? cellHeight / 2 : 0);
            }
        }
        return best;
    }
}
