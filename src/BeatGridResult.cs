/*
 * Holds the result of one beat grid analysis: tempo, start offset, meter, confidence values,
 * fit-quality measures, music start, duration, a revision number and a detail string, all as
 * immutable init-only values. The explicit constructor and Deconstruct take the same fifteen
 * values in the same order, so the struct can be built and taken apart positionally. None builds
 * the result for a track with no grid.
 */
using WinRT;

namespace PribeZa
{
    internal readonly record struct BeatGridResult
    {
        /// <summary>
        /// Parameter order matches Deconstruct exactly, so callers that use positional construction
        /// or deconstruction depend on it; reordering either one breaks them silently whenever
        /// neighbouring parameters share a type.
        /// </summary>
        public BeatGridResult(bool HasGrid, double Bpm, double StartSec, int BeatsPerBar,
            float BpmConfidence, float DownbeatConfidence, float MeterConfidence,
            bool TempoStable, float ResidualStdMs, float DriftMs, float InlierRatio,
            double MusicStartSec, double DurationSec, int Rev, string Detail)
        {
            this.HasGrid = HasGrid;
            this.Bpm = Bpm;
            this.StartSec = StartSec;
            this.BeatsPerBar = BeatsPerBar;
            this.BpmConfidence = BpmConfidence;
            this.DownbeatConfidence = DownbeatConfidence;
            this.MeterConfidence = MeterConfidence;
            this.TempoStable = TempoStable;
            this.ResidualStdMs = ResidualStdMs;
            this.DriftMs = DriftMs;
            this.InlierRatio = InlierRatio;
            this.MusicStartSec = MusicStartSec;
            this.DurationSec = DurationSec;
            this.Rev = Rev;
            this.Detail = Detail;
        }

        public bool HasGrid { get; init; }
        public double Bpm { get; init; }
        public double StartSec { get; init; }
        /// <summary>
        /// A result without a grid still carries 4 here, because None fills it in.
        /// </summary>
        public int BeatsPerBar { get; init; }
        public float BpmConfidence { get; init; }
        public float DownbeatConfidence { get; init; }
        public float MeterConfidence { get; init; }

        public bool TempoStable { get; init; }

        /// <summary>拟合残差标准差（ms）。</summary>
        public float ResidualStdMs { get; init; }

        /// <summary>首尾一致性残差（ms）。</summary>
        public float DriftMs { get; init; }

        /// <summary>内点比例。</summary>
        public float InlierRatio { get; init; }

        public double MusicStartSec { get; init; }
        public double DurationSec { get; init; }
        /// <summary>
        /// None sets this to 1.
        /// </summary>
        public int Rev { get; init; }
        /// <summary>
        /// A non-nullable string; None passes the caller's detail through unchanged.
        /// </summary>
        public string Detail { get; init; }

        /// <summary>
        /// Keeps the caller's duration and detail, marks HasGrid and TempoStable false, zeroes the
        /// tempo, offsets, confidences and fit measures, and uses 4 beats per bar and revision 1.
        /// </summary>
        public static BeatGridResult None(double durationSec, string detail)
            => new(false, 0, 0, 4, 0, 0, 0, false, 0, 0, 0, 0, durationSec, 1, detail);

        /// <summary>
        /// Allows a tuple-style deconstruction such as var (hasGrid, bpm, ...) = result, with all
        /// fifteen outputs in constructor order.
        /// </summary>
        public void Deconstruct(out bool HasGrid, out double Bpm, out double StartSec, out int BeatsPerBar,
            out float BpmConfidence, out float DownbeatConfidence, out float MeterConfidence,
            out bool TempoStable, out float ResidualStdMs, out float DriftMs, out float InlierRatio,
            out double MusicStartSec, out double DurationSec, out int Rev, out string Detail)
        {
            HasGrid = this.HasGrid;
            Bpm = this.Bpm;
            StartSec = this.StartSec;
            BeatsPerBar = this.BeatsPerBar;
            BpmConfidence = this.BpmConfidence;
            DownbeatConfidence = this.DownbeatConfidence;
            MeterConfidence = this.MeterConfidence;
            TempoStable = this.TempoStable;
            ResidualStdMs = this.ResidualStdMs;
            DriftMs = this.DriftMs;
            InlierRatio = this.InlierRatio;
            MusicStartSec = this.MusicStartSec;
            DurationSec = this.DurationSec;
            Rev = this.Rev;
            Detail = this.Detail;
        }
    }
}
