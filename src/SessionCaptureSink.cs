/*
 * Hands captured audio to the SessionManager singleton: the send mixer and packet dispatch come
 * from there, while the 16-bit capture counter is kept here.
 */
using System.Threading;

namespace PribeZa;

/// <summary>
/// 録音した音声をセッションへ渡す受け口 (送信ミキサー・録音カウンタ・パケットの配送)
/// </summary>
public sealed class SessionCaptureSink : ICaptureSink
{
    private int captureCounter;

    public AudioMixer SendMixer => SessionManager.Instance.SendAudioMixer;

    /// <summary>
    /// The int increments atomically and is truncated to ushort, so the counter wraps from 65535 to
    /// 0.
    /// </summary>
    public ushort NextCaptureCounter() => (ushort)Interlocked.Increment(ref captureCounter);

    public ushort CurrentCaptureCounter => (ushort)Volatile.Read(ref captureCounter);

    public void AdoptCaptureCounter(ushort counter) => Volatile.Write(ref captureCounter, counter);

    public void DispatchCaptured(AudioPacket packet) => SessionManager.Instance.OnAudioCaptured?.Invoke(packet);
}
