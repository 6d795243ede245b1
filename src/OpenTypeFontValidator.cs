/*
 * Validates a font by reading only fixed spots through ReadAt: the 12-byte offset table (for a
 * collection, that of its first font), then the 16-byte table records it announces. Every record's
 * range must lie inside the file and the tags seen must cover Required. A short read or an I/O
 * failure gives false, not an exception.
 */
using System.Buffers.Binary;

namespace PribeZa;

/// <summary>
/// Checks that a file is a sound OpenType / TrueType font (or collection) before it is handed to
/// XAML or Win2D: a known signature, a table directory inside the file, and the tables every font
/// needs (cmap, head, hhea, hmtx, maxp, name).
/// </summary>
internal static class OpenTypeFontValidator
{
    /// <summary>
    /// Files above 64 MiB are refused before they are opened.
    /// </summary>
    private const long MaxBytes = 64L * 1024 * 1024;
    private static readonly uint[] Required = { Tag("cmap"), Tag("head"), Tag("hhea"), Tag("hmtx"), Tag("maxp"), Tag("name") };

    public static bool IsValid(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length < 12 || info.Length > MaxBytes) return false;
            using var stream = File.OpenRead(path);
            var header = new byte[12];
            if (!ReadAt(stream, 0, header)) return false;
            long start = 0;
            // A ttcf header keeps the first font's offset at byte 12, after its version and font
            // count; that font's offset table is then read into the same 12-byte buffer.
            if (BinaryPrimitives.ReadUInt32BigEndian(header) == Tag("ttcf"))
            {
                // A collection: check its first font.
                if (!ReadAt(stream, 12, header.AsSpan(0, 4))) return false;
                start = BinaryPrimitives.ReadUInt32BigEndian(header);
                if (!ReadAt(stream, start, header)) return false;
            }
            uint version = BinaryPrimitives.ReadUInt32BigEndian(header);
            if (version is not (0x00010000u or 0x4F54544Fu /* OTTO */ or 0x74727565u /* true */)) return false;
            int count = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(4));
            // The table count sits at bytes 4–5 of the offset table; capping it at 512 bounds the
            // record buffer to 8192 bytes.
            if (count == 0 || count > 512) return false;
            var records = new byte[count * 16];
            if (!ReadAt(stream, start + 12, records)) return false;
            var found = new HashSet<uint>();
            for (int i = 0; i < count; i++)
            {
                var r = records.AsSpan(i * 16, 16);
                uint offset = BinaryPrimitives.ReadUInt32BigEndian(r[8..]);
                uint length = BinaryPrimitives.ReadUInt32BigEndian(r[12..]);
                // Widening to long stops offset + length from wrapping: 0xFFFFFFF0 + 0x20 would
                // overflow a uint and pass the check.
                if ((long)offset + length > info.Length) return false;
                found.Add(BinaryPrimitives.ReadUInt32BigEndian(r));
            }
            return Required.All(found.Contains);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    private static bool ReadAt(Stream stream, long offset, Span<byte> destination)
    {
        // Refuses any range past the end instead of reading a partial buffer; the loop is needed
        // because Stream.Read may return fewer bytes than asked.
        if (offset < 0 || offset + destination.Length > stream.Length) return false;
        stream.Position = offset;
        int total = 0;
        while (total < destination.Length)
        {
            int read = stream.Read(destination[total..]);
            if (read == 0) return false;
            total += read;
        }
        return true;
    }

    /// <summary>
    /// Packs four ASCII characters big-endian, so Tag("head") equals a record's first four bytes
    /// read with ReadUInt32BigEndian.
    /// </summary>
    private static uint Tag(string value) =>
        (uint)value[0] << 24 | (uint)value[1] << 16 | (uint)value[2] << 8 | value[3];
}
