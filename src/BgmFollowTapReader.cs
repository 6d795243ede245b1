/*
 * Pulls tap frames from a selected source and feeds them to a BgmFollowMatcher. Begin selects a
 * peer and restarts the settle timing. Pump is then called repeatedly; it reads chunks into one
 * scratch buffer and drops the data while the source is settling. End deselects the source by
 * selecting -1.
 */
using System;

namespace PribeZa;

// タップ源から Select → Read を繰り返し、フレームを判定器へ渡す読み手。
// 自分でタイマーを持たず、フレームコールバック上でポンプする。
// - 選んだ直後の SettleMs の間と、最初のブロックは捨てる。
// - ポンプ 1 回あたり最大 64 回読む。
internal sealed class BgmFollowTapReader
{
	public const int ChunkFrames = 4096;

	private const int Ch = 5;

	/// <summary>
	/// Reused for every read; it holds ChunkFrames frames of five floats each.
	/// </summary>
	private readonly float[] scratch = new float[ChunkFrames * Ch];
	private IBgmFollowTapSource? source;
	private long selectedAt;
	private bool firstDataPending;

	public int SettleMs { get; init; } = 100;

	public bool DiscardFirstBlock { get; init; } = true;

	public int PeerIndex { get; private set; } = -1;

	public long Selects { get; private set; }

	public long Reads { get; private set; }

	public long UsedFrames { get; private set; }

	public long DiscardedFrames { get; private set; }

	// peer を選んで読み始める。Select の結果を返す。
	public int Begin(IBgmFollowTapSource src, int peerIndex, long nowMs)
	{
		source = src;
		PeerIndex = peerIndex;
		selectedAt = nowMs;
		firstDataPending = DiscardFirstBlock;
		Selects++;
		return src.Select(peerIndex);
	}

	public void End()
	{
		source?.Select(-1);
		source = null;
		PeerIndex = -1;
	}

	// フレームコールバック上で呼ぶ。判定器へ渡した frame 数を返す。
	public int Pump(long nowMs, BgmFollowMatcher matcher)
	{
		var src = source;
		if (src == null)
			return 0;

		int used = 0;
		for (int loops = 0; loops < 64; loops++)
		{
			// Read returns a frame count; counts above ChunkFrames are clamped so the span stays
			// inside scratch.
			int got = src.Read(scratch);
			if (got <= 0)
				break;

			if (got > ChunkFrames)
				got = ChunkFrames;

			Reads++;
			// nowMs stays the same for the whole pump, so every chunk read in one call is judged
			// against the same settle time.
			if (firstDataPending || nowMs - selectedAt < SettleMs)
			{
				// 読んだぶんは捨てる。
				firstDataPending = false;
				DiscardedFrames += got;
			}
			else
			{
				matcher.Push(scratch.AsSpan(0, got * Ch));
				UsedFrames += got;
				used += got;
			}

			// A short read means the source had nothing more. A full read may mean more is
			// waiting, up to 64 × 4096 = 262144 frames per pump.
			if (got < ChunkFrames)
				break; // 読み尽くした。
		}

		return used;
	}
}
