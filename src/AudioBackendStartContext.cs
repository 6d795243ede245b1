namespace PribeZa;

/// <summary>
/// backend の Start に渡す起動情報 (役・描画元のミキサー・録音の受け口)
/// </summary>
public sealed class AudioBackendStartContext
{
    /// <summary>
    /// Role the backend is started for; RenderSource and CaptureSink may be null.
    /// </summary>
    public AudioRoleId Role;
    public AudioMixer? RenderSource;
    public ICaptureSink? CaptureSink;
}
