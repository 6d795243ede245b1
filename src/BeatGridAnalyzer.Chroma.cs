namespace PribeZa;

internal sealed partial class BeatGridAnalyzer
{
    /// <summary>
    /// One chroma frame from the last <c>FftSize</c> samples: the Hann-windowed spectrum's power
    /// summed into the twelve pitch classes (100 Hz to 5 kHz), scaled to sum 1, stamped with the
    /// time of the window's centre in seconds.
    /// </summary>
    private void ComputeChroma()
    {
        for (int n = 0; n < FftSize; n++)
        {
            fftRe[n] = ring[(ringPos + n) & (FftSize - 1)] * window[n];
            fftIm[n] = 0;
        }
        Fft(fftRe, fftIm);
        Span<double> pcs = stackalloc double[12];
        pcs.Clear();
        double total = 0;
        for (int b = 0; b < 2048; b++)
        {
            int pc = binPitchClass[b];
            if (pc < 0) continue;
            double p = fftRe[b] * fftRe[b] + fftIm[b] * fftIm[b];
            pcs[pc] += p;
            total += p;
        }
        for (int pc = 0; pc < 12; pc++) chroma.Add(total > 1e-12 ? (float)(pcs[pc] / total) : 0f);
        chromaTime.Add((float)((samplesSeen - FftSize / 2) / (double)sampleRate));
    }
}
