namespace PribeZa;

/// <summary>The four song bands (as in <see cref="SongBandWindow"/>) and their display names.</summary>
internal static class SongBands
{
    public static string DisplayName(byte band) => band switch
    {
        0 => "低音",
        1 => "中低音",
        2 => "中高音",
        3 => "高音",
        _ => "?",
    };
}
