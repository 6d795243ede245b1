using System.Buffers.Binary;

namespace PribeZa;

internal static partial class FontLanguageSupport
{
    /// <summary>
    /// Finds a table in the font's table directory (the first font of a collection). Gives its
    /// offset and length from the start of the file.
    /// </summary>
    private static bool TryFindTable(FileStream input, uint tag, out long offset, out long length)
    {
        offset = 0;
        length = 0;
        Span<byte> header = stackalloc byte[12];
        long start = 0;
        if (!ReadAt(input, 0, header)) return false;
        if (BinaryPrimitives.ReadUInt32BigEndian(header) == 0x74746366) // 'ttcf'
        {
            if (!ReadAt(input, 12, header[..4])) return false;
            start = BinaryPrimitives.ReadUInt32BigEndian(header);
            if (!ReadAt(input, start, header)) return false;
        }
        var count = BinaryPrimitives.ReadUInt16BigEndian(header[4..]);
        Span<byte> record = stackalloc byte[16];
        for (var i = 0; i < count; i++)
        {
            if (!ReadAt(input, start + 12 + i * 16L, record)) return false;
            if (BinaryPrimitives.ReadUInt32BigEndian(record) != tag) continue;
            offset = BinaryPrimitives.ReadUInt32BigEndian(record[8..]);
            length = BinaryPrimitives.ReadUInt32BigEndian(record[12..]);
            return true;
        }
        return false;
    }
}
