using System.IO;

namespace PribeZa;

internal static partial class SharedAudioFormatSniff
{
    /// <summary>
    /// Reads the head of the stream, more as needed (ID3 tags, leading zeros), until the format is
    /// decided; a head that stays undecided at the end of the stream does not match.
    /// </summary>
    public static bool Matches(string ext, Stream stream)
    {
        var head = new byte[HeadBytes];
        int have = 0;
        while (true)
        {
            int n = stream.ReadAtLeast(head.AsSpan(have), head.Length - have, false);
            have += n;
            var verdict = CheckHead(ext, head.AsSpan(0, have));
            if (verdict != SharedAudioSniff.Undecided) return verdict == SharedAudioSniff.Match;
            if (have < head.Length || head.Length >= 4 * MaxLeadingZeroBytes) return false;
            Array.Resize(ref head, head.Length * 2);
        }
    }
}
