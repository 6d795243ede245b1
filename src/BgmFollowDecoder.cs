/*
 * Opens a song for BGM-follow checking, either from a file path or through a shared audio store,
 * and wraps the reader's samples after passing them through PcmFileSource.Resample at the
 * requested rate. The reader becomes the owner, so disposing the decoder disposes it. SourceFrames
 * and SourceRate describe the reader before resampling.
 */
using System;
using System.IO;
using NAudio.Wave;

namespace PribeZa;

// BGM 合わせの判定用に曲を解読し、目標レートのサンプル列として渡す。
internal sealed class BgmFollowDecoder : IDisposable
{
	/// <summary>
	/// Disposed by Dispose; a null owner makes Dispose do nothing.
	/// </summary>
	private readonly IDisposable owner;

	public BgmFollowDecoder(ISampleProvider provider, double totalSeconds,
		IDisposable owner, long sourceFrames = 0, int sourceRate = 0)
	{
		Provider = provider;
		TotalSeconds = totalSeconds;
		this.owner = owner;
		SourceFrames = sourceFrames;
		SourceRate = sourceRate;
	}

	public ISampleProvider Provider { get; }

	// 総時間（秒）。
	public double TotalSeconds { get; }

	// 元の音源のフレーム数とサンプルレート。
	public long SourceFrames { get; } // 0 = 不明
	public int SourceRate { get; }    // 0 = 不明

	public void Dispose() => owner?.Dispose();

	// ファイルから開き、目標レートへ変換する。
	public static BgmFollowDecoder OpenFile(string path, int sampleRate)
	{
		var reader = new AudioFileReader(path);
		try
		{
			// Frames are the reader's Length in bytes divided by BlockAlign, the bytes per frame;
			// Max(1, ...) avoids dividing by zero. For example, Length 800 with 8-byte frames
			// gives 100.
			var wave = reader.WaveFormat;
			return new BgmFollowDecoder(
				PcmFileSource.Resample(reader, sampleRate),
				reader.TotalTime.TotalSeconds,
				reader,
				reader.Length / Math.Max(1, wave.BlockAlign),
				wave.SampleRate);
		}
		catch
		{
			// The decoder that would own the reader was never built, so the reader is closed here
			// before the exception goes on.
			reader.Dispose();
			throw;
		}
	}

	// 置き場の曲なら置き場の解読器から、そうでなければファイルから開く。
	public static BgmFollowDecoder Open(SongSourceRef source, int sampleRate,
		SharedAudioStore? store = null)
	{
		ArgumentNullException.ThrowIfNull(source);
		if (!source.IsStore)
			return OpenFile(source.Path, sampleRate);

		// A store-backed song cannot be opened without a store, and this case is reported as
		// NoKey.
		if (store == null)
			throw new SharedAudioException(SharedAudioOpenError.NoKey, "置き場を開いていない");

		var reader = store.OpenDecoder(source);
		try
		{
			var wave = reader.WaveFormat;
			return new BgmFollowDecoder(
				PcmFileSource.Resample(reader, sampleRate),
				reader.TotalTime.TotalSeconds,
				reader,
				reader.Length / Math.Max(1, wave.BlockAlign),
				wave.SampleRate);
		}
		catch
		{
			reader.Dispose();
			throw;
		}
	}
}
