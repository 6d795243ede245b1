// Stand-in for NAudio's AudioFileReader (NAudio meta-package, not restorable here): reads WAV and
// AIFF through NAudio.Core, anything else through Media Foundation, and gives float samples.
using NAudio.Wave.SampleProviders;

namespace NAudio.Wave;

public class AudioFileReader : WaveStream, ISampleProvider
{
    private readonly WaveStream reader;
    private readonly ISampleProvider samples;
    private readonly int sourceBytesPerFrame;
    private readonly int destBytesPerFrame;

    public AudioFileReader(string fileName)
    {
        FileName = fileName;
        string ext = Path.GetExtension(fileName).ToLowerInvariant();
        reader = ext switch
        {
            ".wav" => new WaveFileReader(fileName),
            ".aif" or ".aiff" => new AiffFileReader(fileName),
            _ => new MediaFoundationReader(fileName),
        };
        if (reader.WaveFormat.Encoding is not (WaveFormatEncoding.Pcm or WaveFormatEncoding.IeeeFloat))
            reader = new BlockAlignReductionStream(WaveFormatConversionStream.CreatePcmStream(reader));
        var channel = new SampleChannel(reader, false);
        samples = channel;
        sourceBytesPerFrame = reader.WaveFormat.BlockAlign;
        destBytesPerFrame = 4 * channel.WaveFormat.Channels;
        WaveFormat = channel.WaveFormat;
    }

    public string FileName { get; }
    public override WaveFormat WaveFormat { get; }
    public override long Length => reader.Length / sourceBytesPerFrame * destBytesPerFrame;

    public override long Position
    {
        get => reader.Position / sourceBytesPerFrame * destBytesPerFrame;
        set => reader.Position = value / destBytesPerFrame * sourceBytesPerFrame;
    }

    public float Volume { get; set; } = 1f;

    public int Read(float[] buffer, int offset, int count)
    {
        int n = samples.Read(buffer, offset, count);
        if (Volume != 1f) for (int i = 0; i < n; i++) buffer[offset + i] *= Volume;
        return n;
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        var wb = new WaveBuffer(buffer);
        return Read(wb.FloatBuffer, offset / 4, count / 4) * 4;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) reader.Dispose();
        base.Dispose(disposing);
    }
}
