namespace PribeZa;

/// <summary>Stable ids for names (a member's colour, a font entry): FNV-1a over the UTF-8 bytes.</summary>
internal static class ParticipantColors
{
    public static long Fnv1a(string text)
    {
        ulong hash = 14695981039346656037UL;
        foreach (byte b in System.Text.Encoding.UTF8.GetBytes(text ?? ""))
        {
            hash ^= b;
            hash *= 1099511628211UL;
        }
        return unchecked((long)hash);
    }
}
