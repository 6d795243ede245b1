/*
 * Decodes audio through Media Foundation from a caller's stream. The stream is set back to
 * position 0 before the base class builds each source reader, including the first one, which the
 * base constructor builds before source is assigned.
 */
using NAudio.MediaFoundation;
using NAudio.Wave;

namespace PribeZa;

/// <summary>
/// リーダーを作るたびに原本ストリームを先頭へ戻す <see cref="StreamMediaFoundationReader"/>。
/// </summary>
internal sealed class SharedAudioMediaFoundationReader : StreamMediaFoundationReader
{
    private readonly Stream source;

    public SharedAudioMediaFoundationReader(Stream stream) : base(Rewind(stream))
    {
        source = stream;
    }

    private static Stream Rewind(Stream s)
    {
        // Setting Position requires a seekable stream; a stream that cannot seek throws here.
        s.Position = 0;
        return s;
    }

    // 基底のコンストラクターから最初に呼ばれる時点では source はまだ null。
    // そのときは Rewind で先頭に戻してある。
    protected override IMFSourceReader CreateReader(MediaFoundationReaderSettings settings)
    {
        if (source is not null)
            source.Position = 0;
        return base.CreateReader(settings);
    }
}
