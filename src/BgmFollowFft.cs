/*
 * Performs an in-place iterative radix-2 FFT on separate real and imaginary arrays. The
 * constructor precomputes a bit-reversal table and the cosines and sines for half a turn.
 * Transform reorders the input, then runs butterfly passes of doubling length. Forward and inverse
 * differ only in the sign of the sine, and the inverse scales by 1/n.
 */
using System;

namespace PribeZa;

// 判定器が使う最小の基数 2 FFT。サイズは 2 の冪。
internal sealed class BgmFollowFft
{
	private readonly int[] reverse;
	private readonly double[] cos;
	private readonly double[] sin;

	public BgmFollowFft(int size)
	{
		if (size < 2 || (size & (size - 1)) != 0)
			throw new ArgumentOutOfRangeException(nameof(size));

		Size = size;

		// bits is log2(size); for example, size 8 gives 3, so reverse[1] = 4 and reverse[3] = 6.
		int bits = 0;
		while (1 << bits < size) bits++;

		reverse = new int[size];
		for (int i = 0; i < size; i++)
		{
			int r = 0;
			for (int b = 0; b < bits; b++)
				if ((i & (1 << b)) != 0)
					r |= 1 << (bits - 1 - b);
			reverse[i] = r;
		}

		cos = new double[size / 2];
		sin = new double[size / 2];
		for (int i = 0; i < size / 2; i++)
		{
			double a = 2 * Math.PI * i / size;
			cos[i] = Math.Cos(a);
			sin[i] = Math.Sin(a);
		}
	}

	public int Size { get; }

	// inverse では 1/n で正規化する。
	public void Transform(double[] re, double[] im, bool inverse)
	{
		int n = Size;
		for (int i = 0; i < n; i++)
		{
			int r = reverse[i];
			// Swapping only when r > i exchanges each pair once; swapping on both visits would
			// undo the swap.
			if (r > i)
			{
				(re[i], re[r]) = (re[r], re[i]);
				(im[i], im[r]) = (im[r], im[i]);
			}
		}

		for (int len = 2; len <= n; len <<= 1)
		{
			int half = len >> 1;
			int step = n / len;
			for (int start = 0; start < n; start += len)
			{
				for (int k = 0; k < half; k++)
				{
					// k * step picks the angle 2πk/len out of the table of 2πi/size, since step =
					// size/len.
					double c = cos[k * step];
					double s = inverse ? sin[k * step] : -sin[k * step];
					int a = start + k;
					int b = a + half;
					double tr = re[b] * c - im[b] * s;
					double ti = re[b] * s + im[b] * c;
					re[b] = re[a] - tr;
					im[b] = im[a] - ti;
					re[a] += tr;
					im[a] += ti;
				}
			}
		}

		if (inverse)
		{
			double norm = 1.0 / n;
			for (int i = 0; i < n; i++)
			{
				re[i] *= norm;
				im[i] *= norm;
			}
		}
	}
}
