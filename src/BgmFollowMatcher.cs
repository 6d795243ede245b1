/*
 * Estimates how far the follow channels trail the arrived channels in a stream of five-float tap
 * frames, and decides pass or fail from that. Push fills linear buffers. Each time the buffers
 * hold a window plus a lag margin on both sides, EvaluateWindow screens the window,
 * cross-correlates it by FFT, and finds and refines the best lag. Classify then updates the
 * counters, a ring-buffer history and the verdict. Once the verdict is Passed or Failed, Push
 * takes no more frames until Reset.
 */
using System;

namespace PribeZa;

// BGM 合わせの判定器。タップの到着側 (arrived) と follow 側を窓ごとに
// 相関させ、follow が arrived より何 frame 遅れるかを推定して合否を決める。
// 割り当てはコンストラクタだけ。フレームごとの処理は呼び手のスレッドで走る。
internal sealed class BgmFollowMatcher
{
	// タップ配列は [arrivedL, arrivedR, followL, followR, flags]。
	private const int Ch = 5;

	// 判定に要るフラグ。
	private const uint NeedFlags = 11u;

	// 立っていればそのフレームは使わない。
	private const uint ErrorFlag = 4u;

	private readonly BgmFollowMatchOptions options;
	private readonly int windowFrames;
	private readonly int lagFrames;
	private readonly int capacity;
	/// <summary>
	/// The real window length in ms after rounding to whole frames; all time totals add this value.
	/// </summary>
	private readonly double windowMs;

	// 窓と前後の遅延走査ぶんの連続バッファ。窓を評価したら窓長ぶん前へ詰める。
	private readonly float[] arrivedL;
	private readonly float[] arrivedR;
	private readonly float[] followL;
	private readonly float[] followR;
	private readonly uint[] flags;
	/// <summary>
	/// The number of frames now held in the buffers; a window is evaluated when it reaches
	/// capacity.
	/// </summary>
	private int count;

	// FFT 作業領域。サイズは capacity 以上で最小の 2 の冪。
	private readonly BgmFollowFft fft;
	private readonly double[] aRe;
	private readonly double[] aIm;
	private readonly double[] wRe;
	private readonly double[] wIm;

	// follow 側エネルギーの部分和。prefix[j + N] - prefix[j] が窓の follow エネルギー。
	private readonly double[] prefix;

	private BgmFollowMatchStats stats;

	// 判定した窓の履歴（リングバッファ）。
	private readonly BgmFollowMatchWindow[] histKind;
	/// <summary>
	/// The e3 and correlation of each window, parallel to histKind; SetPassAverages reads them.
	/// </summary>
	private readonly double[] histE3;
	private readonly double[] histCorr;
	private readonly int historyWindows;
	/// <summary>
	/// The number of Good windows needed since the last resetting window to pass.
	/// </summary>
	private readonly int passWindows;
	/// <summary>
	/// Give-up looks at the last giveUpWindows judged windows and fails if fewer than
	/// giveUpMinGoods of them were Good.
	/// </summary>
	private readonly int giveUpWindows;
	private readonly int giveUpMinGoods;
	private readonly int histCapacity;
	/// <summary>
	/// The next write index; the newest entry sits just before it.
	/// </summary>
	private int histHead;
	private int histCount;

	// 最後のリセット以来の窓数。
	private int sinceReset;

	public int SampleRate { get; }

	// サンプル単位の遅延走査範囲。
	public int LagRangeFrames => lagFrames;

	public int WindowFrames => windowFrames;

	public BgmFollowMatchVerdict Verdict => stats.Verdict;

	public BgmFollowMatchStats Stats => stats;

	public BgmFollowMatcher(int sampleRate, BgmFollowMatchOptions? options = null)
	{
		if (sampleRate <= 0)
			throw new ArgumentOutOfRangeException(nameof(sampleRate));

		this.options = options ?? BgmFollowMatchOptions.Default;
		SampleRate = sampleRate;
		// The window is at least 64 frames and the lag range at least 1 frame, whatever the
		// options say.
		windowFrames = Math.Max(64, (int)Math.Round(sampleRate * this.options.WindowMs / 1000.0));
		lagFrames = Math.Max(1, (int)Math.Round(sampleRate * this.options.MaxLagMs / 1000.0));
		// For example, 48000 Hz with WindowMs 20 and MaxLagMs 5 gives windowFrames 960 and
		// lagFrames 240, so capacity is 960 + 480 = 1440 and the FFT size is 2048.
		capacity = windowFrames + 2 * lagFrames;
		windowMs = windowFrames * 1000.0 / sampleRate;
		arrivedL = new float[capacity];
		arrivedR = new float[capacity];
		followL = new float[capacity];
		followR = new float[capacity];
		flags = new uint[capacity];

		// capacity 以上で最小の 2 の冪。
		int size = 1;
		while (size < capacity) size <<= 1;
		fft = new BgmFollowFft(size);
		aRe = new double[size];
		aIm = new double[size];
		wRe = new double[size];
		wIm = new double[size];
		prefix = new double[capacity + 1];

		// The 1e-6 keeps an exact multiple at its value: PassMs 200 over windowMs 20 stays at 10
		// windows even if the floating division lands slightly above 10.
		passWindows = Math.Max(1, (int)Math.Ceiling(
			this.options.PassMs / windowMs - 1e-6));
		// The history spans at least passWindows. The 1,000,000 cap keeps the int cast in range
		// for very large option values.
		historyWindows = Math.Max(passWindows, (int)Math.Min(
			1_000_000.0, Math.Round(this.options.PassHistoryMs / windowMs)));
		giveUpWindows = Math.Max(1, (int)Math.Min(
			1_000_000.0, Math.Ceiling(this.options.GiveUpMs / windowMs - 1e-6)));
		// There is no lower clamp here, so GiveUpMinGoodMs of 0 gives 0, and then the give-up rule
		// can never fire.
		giveUpMinGoods = (int)Math.Ceiling(this.options.GiveUpMinGoodMs / windowMs - 1e-6);

		// 履歴は pass と give-up の判定に要るぶんだけ持つ（上限 4096）。
		histCapacity = Math.Min(Math.Max(historyWindows, giveUpWindows), 4096);
		histKind = new BgmFollowMatchWindow[histCapacity];
		histE3 = new double[histCapacity];
		histCorr = new double[histCapacity];

		Reset();
	}

	public void Reset()
	{
		// Old history entries stay in the arrays, but histCount = 0 hides them from RecentGoods
		// and SetPassAverages.
		count = 0;
		stats = new BgmFollowMatchStats { LagRangeFrames = lagFrames };
		histHead = histCount = sinceReset = 0;
	}

	/// <summary>
	/// Writes one judged window at histHead and advances histHead circularly; once the buffer is
	/// full, the oldest entry is overwritten. If resets is true, sinceReset becomes 0, so this
	/// window and older ones stop counting toward a pass; otherwise sinceReset grows by one.
	/// </summary>
	private void PushHistory(BgmFollowMatchWindow kind, double e3, double corr, bool resets)
	{
		histKind[histHead] = kind;
		histE3[histHead] = e3;
		histCorr[histHead] = corr;
		histHead = histHead + 1 == histCapacity ? 0 : histHead + 1;
		if (histCount < histCapacity)
			histCount++;
		sinceReset = resets ? 0 : sinceReset + 1;
	}

	/// <summary>
	/// Counts Good entries among the newest n, walking backward from histHead with wrap-around; n
	/// is limited to the entries present.
	/// </summary>
	private int RecentGoods(int n)
	{
		n = Math.Min(n, histCount);
		int goods = 0;
		for (int k = 0, i = histHead; k < n; k++)
		{
			i = i == 0 ? histCapacity - 1 : i - 1;
			if (histKind[i] == BgmFollowMatchWindow.Good)
				goods++;
		}

		return goods;
	}

	// 最後のリセット以来の pass 履歴のうち、Good 窓の平均。
	private void SetPassAverages()
	{
		double sumE3 = 0, sumCorr = 0;
		int n = 0;
		// Only windows since the last resetting window, and within historyWindows, are averaged;
		// this is the same span that produced the pass.
		int window = Math.Min(Math.Min(sinceReset, historyWindows), histCount);
		for (int k = 0, i = histHead; k < window; k++)
		{
			i = i == 0 ? histCapacity - 1 : i - 1;
			if (histKind[i] == BgmFollowMatchWindow.Good)
			{
				sumE3 += histE3[i];
				sumCorr += histCorr[i];
				n++;
			}
		}

		stats.PassE3 = n > 0 ? sumE3 / n : 0;
		stats.PassCorrelation = n > 0 ? sumCorr / n : 0;
	}

	// タップのフレーム列を受ける。判定が決まった後は何もしない。
	public void Push(ReadOnlySpan<float> tap)
	{
		// Trailing floats that do not make a whole five-float frame are ignored.
		int frames = tap.Length / Ch;
		for (int i = 0; i < frames; i++)
		{
			// This is checked on every frame, so frames that come after a decision made partway
			// through a chunk are not buffered.
			if (stats.Verdict is BgmFollowMatchVerdict.Passed or BgmFollowMatchVerdict.Failed)
				return;

			int f = i * Ch;
			arrivedL[count] = tap[f];
			arrivedR[count] = tap[f + 1];
			followL[count] = tap[f + 2];
			followR[count] = tap[f + 3];
			float fl = tap[f + 4];
			// Flag values outside 1..255, including negatives and NaN, become 0, which fails the
			// NeedFlags test. Fractions are truncated by the cast.
			flags[count] = fl > 0 && fl < 256 ? (uint)fl : 0;
			count++;
			stats.FramesPushed++;

			if (count == capacity)
			{
				EvaluateWindow();

				// Keeps the last 2 * lagFrames frames and drops the first windowFrames, so the
				// next arrived window starts right where this one ended. For example, 1440 - 960 =
				// 480 frames are kept, and the next evaluation comes after 960 more frames.
				int shift = capacity - windowFrames;
				Array.Copy(arrivedL, windowFrames, arrivedL, 0, shift);
				Array.Copy(arrivedR, windowFrames, arrivedR, 0, shift);
				Array.Copy(followL, windowFrames, followL, 0, shift);
				Array.Copy(followR, windowFrames, followR, 0, shift);
				Array.Copy(flags, windowFrames, flags, 0, shift);
				count = shift;
			}
		}
	}

	// 窓を 1 つ評価する。到着側は index=lagFrames からの窓を使い、
	// follow 側を遅延 j=0..2l で相関させる。
	private void EvaluateWindow()
	{
		stats.Windows++;
		int n = windowFrames;
		int l = lagFrames;

		// 使えるフレームのエネルギー。
		int need = 0;
		double ea = 0;
		double eb = 0;
		for (int j = 0; j < n; j++)
		{
			int idx = l + j;
			uint f = flags[idx];
			if ((f & NeedFlags) != NeedFlags || (f & ErrorFlag) != 0)
				continue;

			need++;
			ea += (double)arrivedL[idx] * arrivedL[idx]
				+ (double)arrivedR[idx] * arrivedR[idx];
			eb += (double)followL[idx] * followL[idx]
				+ (double)followR[idx] * followR[idx];
		}

		// The need == 0 test also guards the RMS division when MinValidFraction is 0 or less.
		if (need < options.MinValidFraction * n || need == 0)
		{
			Classify(BgmFollowMatchWindow.FewFrames);
			return;
		}

		// 両チャンネルをまとめた RMS で見る。
		double rmsArrived = Math.Sqrt(ea / (2 * need));
		double rmsFollow = Math.Sqrt(eb / (2 * need));
		stats.LastBgmRms = rmsFollow;
		// If the arrived RMS is zero, the ratio is +∞, which never falls below MinBgmRatio.
		stats.LastBgmRatio = rmsArrived > 0 ? rmsFollow / rmsArrived : double.PositiveInfinity;
		if (rmsFollow < options.MinRms)
		{
			Classify(BgmFollowMatchWindow.Silent);
			return;
		}

		if (stats.LastBgmRatio < options.MinBgmRatio)
		{
			Classify(BgmFollowMatchWindow.Quiet);
			return;
		}

		// 到着側は使えるフレームだけを L を実部、R を虚部として詰める。
		int bn = fft.Size;
		Array.Clear(aRe);
		Array.Clear(aIm);
		Array.Clear(wRe);
		Array.Clear(wIm);
		for (int j = 0; j < n; j++)
		{
			int idx = l + j;
			uint f = flags[idx];
			if ((f & NeedFlags) == NeedFlags && (f & ErrorFlag) == 0)
			{
				aRe[j] = arrivedL[idx];
				aIm[j] = arrivedR[idx];
			}
		}

		// follow 側はバッファ全体と、そのエネルギーの部分和。
		prefix[0] = 0;
		// The follow side keeps every frame, usable or not, so the eb computed in Ncc covers all
		// frames of the shifted window.
		for (int i = 0; i < capacity; i++)
		{
			wRe[i] = followL[i];
			wIm[i] = followR[i];
			prefix[i + 1] = prefix[i] + (double)followL[i] * followL[i]
				+ (double)followR[i] * followR[i];
		}

		fft.Transform(aRe, aIm, false);
		fft.Transform(wRe, wIm, false);
		// Multiplies conj(A) by W, so the inverse gives, at index j, the sum over t of arrived[l +
		// t] times follow[t + j]. Since t + j ≤ n - 1 + 2l = capacity - 1 < size, no product wraps
		// around.
		for (int k = 0; k < bn; k++)
		{
			double xr = aRe[k], xi = aIm[k], fr = wRe[k], fi = wIm[k];
			aRe[k] = xr * fr + xi * fi;
			aIm[k] = xr * fi - xi * fr;
		}

		fft.Transform(aRe, aIm, true);

		int j0 = -1;
		double best = double.NegativeInfinity;
		int span = 2 * l;
		// The strict > keeps the smallest j when values tie.
		for (int j = 0; j <= span; j++)
		{
			double v = Ncc(j, ea);
			if (v > best)
			{
				best = v;
				j0 = j;
			}
		}

		// If every value is NaN, no j wins and j0 stays -1.
		if (j0 < 0 || double.IsNaN(best))
		{
			stats.LastCorrelation = 0;
			Classify(BgmFollowMatchWindow.LowCorrelation);
			return;
		}

		// ピークを 2 次補間。端では補間しない。
		double frac = 0;
		// Fits a parabola through the values at j0 - 1, j0 and j0 + 1. For example, 0.6, 0.9 and
		// 0.8 give denom = -0.4 and frac = 0.5 * (-0.2) / -0.4 = 0.25.
		if (j0 > 0 && j0 < span)
		{
			double vm = Ncc(j0 - 1, ea);
			double vp = Ncc(j0 + 1, ea);
			double denom = vm - 2 * best + vp;
			if (Math.Abs(denom) > 1e-12)
				frac = Math.Clamp(0.5 * (vm - vp) / denom, -0.5, 0.5);
		}

		// e3 = l - j。遅延が走査範囲の中央ちょうどなら e3 = 0。
		double e3 = l - j0 - frac;
		// If the follow sample at index i + d repeats the arrived sample at index i, the peak lies
		// at j = l + d, so e3 = -d. For example, l = 240 and a peak at 250 give e3 = -10.
		stats.LastE3 = e3;
		stats.LastCorrelation = best;

		// A Good window needs both enough correlation and |e3| below MaxLagFrames + 0.5, so
		// MaxLagFrames 2 accepts e3 values up to just under 2.5.
		if (best >= options.MinCorrelation
			&& Math.Abs(e3) < options.MaxLagFrames + 0.5)
		{
			Classify(BgmFollowMatchWindow.Good, e3, best);
			return;
		}

		// A strong but misplaced peak is Lagged; a weak peak is LowCorrelation whatever its lag.
		Classify(best < options.MinCorrelation ? BgmFollowMatchWindow.LowCorrelation
			: BgmFollowMatchWindow.Lagged, e3, best);
	}

	// 遅延 j の正規化相互相関。
	private double Ncc(int j, double ea)
	{
		// Reads the follow energy over the n frames starting at j from prefix in constant time.
		// The 1e-9 floors return 0 rather than divide by a near-zero energy.
		double eb = prefix[j + windowFrames] - prefix[j];
		if (eb <= 1e-9 || ea <= 1e-9)
			return 0;

		// Dividing by both energies makes the value independent of the levels of the two sides.
		return aRe[j] / Math.Sqrt(ea * eb);
	}

	// 窓を 1 つ数え、判定器の状態（verdict・履歴）を進める。
	private void Classify(BgmFollowMatchWindow kind, double e3 = 0, double corr = 0)
	{
		stats.LastWindow = kind;
		switch (kind)
		{
			case BgmFollowMatchWindow.FewFrames: stats.FewFrames++; break;
			case BgmFollowMatchWindow.Silent: stats.Silent++; break;
			case BgmFollowMatchWindow.Quiet: stats.Quiet++; break;
			case BgmFollowMatchWindow.Good:
				stats.Good++;
				// Any Good window clears the accumulated lag time, so failing takes FailMs worth
				// of resetting bad windows with no Good window between them.
				stats.LaggedMs = 0;
				PushHistory(kind, e3, corr, false);
				break;
			case BgmFollowMatchWindow.Lagged:
				stats.Bad++;
				stats.Lagged++;
				stats.LaggedE3.Add(e3);
				// Only bad windows whose kind resets the pass run add to LaggedMs. For example,
				// with windowMs 20 and FailMs 100, the fifth such window fails.
				if (options.LaggedResets)
					stats.LaggedMs += windowMs;

				PushHistory(kind, e3, corr, options.LaggedResets);
				break;
			default:
				stats.Bad++;
				stats.LowCorrelation++;
				if (options.LowCorrelationResets)
					stats.LaggedMs += windowMs;

				PushHistory(kind, e3, corr, options.LowCorrelationResets);
				break;
		}

		// FewFrames, Silent and Quiet windows are only counted: they add no history and leave
		// sinceReset, LaggedMs and JudgedMs unchanged.
		if (kind is BgmFollowMatchWindow.FewFrames or BgmFollowMatchWindow.Silent
			or BgmFollowMatchWindow.Quiet)
		{
			// The verdict is never Passed or Failed at this point, because Push stops once either
			// one is set.
			stats.Verdict = stats.Good + stats.Bad > 0
				? BgmFollowMatchVerdict.Measuring : BgmFollowMatchVerdict.Waiting;
			return;
		}

		stats.JudgedMs += windowMs;
		// recent counts Good windows since the last reset, limited to historyWindows and to what
		// the ring buffer holds. For example, with passWindows 10, the tenth Good window after a
		// reset passes even with non-resetting bad windows between them, as long as all of them
		// fit within historyWindows.
		int recent = RecentGoods(Math.Min(sinceReset, historyWindows));
		int giveRecent = RecentGoods(giveUpWindows);
		stats.GoodMs = recent * windowMs;
		stats.RecentGoodMs = giveRecent * windowMs;
		if (recent >= passWindows)
		{
			stats.Verdict = BgmFollowMatchVerdict.Passed;
			SetPassAverages();
			return;
		}

		// 遅れの累積時間が FailMs に達したら失敗。
		if (stats.LaggedMs >= options.FailMs - 0.000001)
		{
			stats.Verdict = BgmFollowMatchVerdict.Failed;
			stats.FailWindow = kind;
			return;
		}

		// 判定窓が十分あるのに Good が少なければ諦める。
		if (stats.Good + stats.Bad >= giveUpWindows && giveRecent < giveUpMinGoods)
		{
			stats.Verdict = BgmFollowMatchVerdict.Failed;
			stats.FailWindow = BgmFollowMatchWindow.LowCorrelation;
			return;
		}

		stats.Verdict = BgmFollowMatchVerdict.Measuring;
	}

	// ログ用の名前。
	public static string VerdictName(BgmFollowMatchVerdict v) => v switch
	{
		BgmFollowMatchVerdict.Waiting => "waiting",
		BgmFollowMatchVerdict.Measuring => "measuring",
		BgmFollowMatchVerdict.Passed => "passed",
		BgmFollowMatchVerdict.Failed => "failed",
		_ => v.ToString(),
	};

	/// <summary>
	/// Unknown values fall back to the enum's ToString.
	/// </summary>
	public static string WindowName(BgmFollowMatchWindow w) => w switch
	{
		BgmFollowMatchWindow.None => "none",
		BgmFollowMatchWindow.FewFrames => "few-frames",
		BgmFollowMatchWindow.Silent => "silent",
		BgmFollowMatchWindow.Quiet => "quiet",
		BgmFollowMatchWindow.Good => "good",
		BgmFollowMatchWindow.Lagged => "lagged",
		BgmFollowMatchWindow.LowCorrelation => "low-correlation",
		_ => w.ToString(),
	};
}
