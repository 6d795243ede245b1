/*
 * Turns a plain audio stream into a SharedAudioReader, picking a decoder from the file extension.
 * WAV is read directly and converted to PCM when needed, the other listed formats go through a
 * Media Foundation reader, and TempFile copies the data to disk first. On success the returned
 * reader owns the stream or the temporary file; on failure the stream is disposed before the
 * exception is rethrown.
 */
using NAudio.Wave;

namespace PribeZa;

internal sealed class SharedAudioException : Exception
{
	public SharedAudioException(SharedAudioOpenError error, string message,
		Exception inner = null) : base(message, inner)
	{
		Error = error;
	}

	public SharedAudioOpenError Error { get; }
}

internal static class SharedAudioDecoding
{
	public static readonly IReadOnlyList<string> SupportedExtensions =
		new[] { ".wav", ".mp3", ".flac", ".m4a", ".wma" };

	/// <summary>
	/// The match is ordinal and case-sensitive, so ".MP3" is rejected.
	/// </summary>
	public static bool IsSupportedExtension(string ext)
	{
		if (string.IsNullOrEmpty(ext)) return false;
		foreach (var e in SupportedExtensions)
			if (e == ext) return true;
		return false;
	}

	/// <summary>
	/// Never returns TempFile; callers must ask for that method explicitly.
	/// </summary>
	public static SharedAudioReadMethod MethodFor(string ext) => ext switch
	{
		".wav" => SharedAudioReadMethod.Wave,
		".mp3" or ".flac" or ".m4a" or ".wma" => SharedAudioReadMethod.MediaFoundationStream,
		_ => throw new SharedAudioException(SharedAudioOpenError.UnsupportedFormat,
			"読み込みの対象でない拡張子"),
	};

	internal static WaveStream CreateReaderStream(Stream plain, string ext,
		SharedAudioReadMethod method)
	{
		switch (method)
		{
			case SharedAudioReadMethod.Wave:
				{
					WaveStream r = new WaveFileReader(plain);
					if (r.WaveFormat.Encoding != WaveFormatEncoding.Pcm
						&& r.WaveFormat.Encoding != WaveFormatEncoding.IeeeFloat)
					{
						// Formats other than PCM or IEEE float are decoded to PCM, and the result
						// is wrapped to align reads to whole blocks.
						r = WaveFormatConversionStream.CreatePcmStream(r);
						r = new BlockAlignReductionStream(r);
					}
					return r;
				}
			case SharedAudioReadMethod.MediaFoundationStream:
				return new SharedAudioMediaFoundationReader(plain);
			default:
				throw new ArgumentOutOfRangeException(nameof(method));
		}
	}

	public static SharedAudioReader Open(Stream plain, string ext,
		SharedAudioReadMethod method, string tempDir)
	{
		if (method == SharedAudioReadMethod.TempFile) return OpenViaTempFile(plain, ext, tempDir);
		WaveStream r = null;
		try
		{
			r = CreateReaderStream(plain, ext, method);
			var reader = new SharedAudioReader(r, plain, method, null);
			// Ownership has passed to the reader, so the catch must not dispose it.
			r = null;
			return reader;
		}
		catch
		{
			r?.Dispose();
			plain.Dispose();
			throw;
		}
	}

	static SharedAudioReader OpenViaTempFile(Stream plain, string ext, string tempDir)
	{
		string path = null;
		AudioFileReader r = null;
		try
		{
			Directory.CreateDirectory(tempDir);
			path = Path.Combine(tempDir, Guid.NewGuid().ToString("N") + ext);
			using (var f = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None,
				1 << 16))
			{
				// Rewinds before copying, so the stream must be seekable.
				plain.Position = 0;
				plain.CopyTo(f, 1 << 16);
			}
			plain.Dispose();
			r = new AudioFileReader(path);
			var reader = new SharedAudioReader(r, path);
			r = null;
			// Cleared so the finally block neither disposes the reader nor deletes the file it now
			// uses.
			path = null;
			return reader;
		}
		finally
		{
			r?.Dispose();
			plain.Dispose();
			if (path != null) SharedAudioReader.TryDeleteTemp(path);
		}
	}
}
