using System;
using System.Collections.Generic;
using System.Linq;

namespace PribeZa;

/// <summary>
/// Time-stamped room latency per peer, kept as samples so the window can be averaged
/// and its maximum taken instead of keeping one number.
/// </summary>
/// <remarks>
/// This one is the operator's widget, whose whole value is being glanceable — so it
/// carries only the windowed average and max.
/// </remarks>
internal sealed class PlcLatencyWindow
{
	/// <summary>
	/// Peer summaries come out in ascending peer order because the samples live in a
	/// SortedDictionary.
	/// </summary>
	internal readonly record struct PeerSummary(int Peer, double AverageMs, double MaxMs);

	internal readonly record struct Summary(int Peers, double AverageMs, double MaxMs);

	private readonly long windowMs;
	// Per peer, producer at the back, so pruning is popping the expired head.
	private readonly SortedDictionary<int, Queue<(long At, double Ms)>> samples = new();

	/// <summary>
	/// The default window is 3000 ms, so Prune keeps a sample until it is more than 3 seconds older
	/// than the time given.
	/// </summary>
	public PlcLatencyWindow(long windowMs = 3000)
	{
		this.windowMs = windowMs;
	}

	public void Add(int peer, long nowMs, double ms)
	{
		// NaN or negative readings are dropped here, so they can never pull an average or a max.
		if (double.IsNaN(ms) || ms < 0) return;
		if (!samples.TryGetValue(peer, out var queue)) samples[peer] = queue = new();
		queue.Enqueue((nowMs, ms));
	}

	/// <summary>Drops samples older than the window, and peers with nothing left.</summary>
	public void Prune(long nowMs)
	{
		List<int>? emptied = null;
		foreach (var (peer, queue) in samples)
		{
			// Samples must be added with non-decreasing times; pruning stops at the first head
			// still inside the window, so an older sample queued behind it would stay.
			while (queue.Count > 0 && nowMs - queue.Peek().At > windowMs)
				queue.Dequeue();
			// Peers whose queues emptied are removed after the loop, because removing them inside
			// it would change the dictionary while it is being enumerated.
			if (queue.Count == 0) (emptied ??= new()).Add(peer);
		}
		if (emptied is not null)
			foreach (var peer in emptied) samples.Remove(peer);
	}

	public void Clear() => samples.Clear();

	/// <summary>Per-peer average and max.</summary>
	public IReadOnlyList<PeerSummary> PerPeer()
		=> samples.Select(p => new PeerSummary(p.Key, p.Value.Average(s => s.Ms), p.Value.Max(s => s.Ms)))
			.ToList();

	/// <summary>
	/// The room summary, or false when there is nothing in the window. The average is
	/// the mean of each peer's own average, so a chatty peer does not outweigh a quiet
	/// one.
	/// </summary>
	public bool TrySummarize(out Summary summary)
	{
		var peers = PerPeer();
		// Average and Max throw on an empty sequence, so an empty room returns default instead of
		// calling them. Example: peers averaging 10 ms and 30 ms give 20 ms whatever their sample
		// counts.
		summary = peers.Count == 0 ? default : new Summary(
			Peers: peers.Count,
			AverageMs: peers.Average(p => p.AverageMs),
			MaxMs: peers.Max(p => p.MaxMs));
		return peers.Count > 0;
	}

	/// <summary>The readout: one peer is shown plainly, several say how many.</summary>
	public static string Format(Summary? summary)
	{
		// A null summary shows a dash rather than zeros, so an empty window does not look like
		// zero latency.
		if (summary is not { } s) return "—";
		return $"平均 {s.AverageMs:0.0} ms / 最大 {s.MaxMs:0.0} ms"
			+ (s.Peers > 1 ? $"（相手 {s.Peers} 人）" : "");
	}
}

/// <summary>
/// The trace kept for the history panel.
/// </summary>
/// <remarks>
/// <para>Kept apart from the window above because the two answer different questions:
/// that one is the always-on widget, which must stay cheap and side-effect
/// free; this one feeds a panel that is only open when someone is reading it.</para>
///
/// <para>It is one line per peer rather than the room's worst, so the panel shows where
/// one peer's value came from.</para>
///
/// <para>Each peer keeps at most <see cref="Capacity"/> points; the drawing covers
/// <see cref="WindowMs"/> ending at the present.</para>
/// </remarks>
internal sealed class PlcLatencyHistory
{
	internal const int Capacity = 256;

	/// <summary>
	/// A silence of this many milliseconds breaks the line: a sample back after it is a
	/// measurement with no link to what preceded it, so the two are not joined.
	/// </summary>
	internal const long GapBreakMs = 500;

	/// <summary>A PLC hold of at least this many milliseconds marks the sample as resolving.</summary>
	internal const double ResolvingMinMs = 1;

	/// <summary>
	/// Resolving defaults to false, so a point built without it counts as an exact measurement.
	/// </summary>
	internal readonly record struct Point(long At, float Ms, bool BreakBefore, bool Resolving = false)
	{
		public long At { get; init; } = At;

		public float Ms { get; init; } = Ms;

		/// <summary>
		/// What was drawn against the previous point would be a line through
		/// no measurement, so it is not drawn at all; the two around it become
		/// the ends of an interval.
		/// </summary>
		public bool BreakBefore { get; init; } = BreakBefore;

		/// <summary>
		/// The sample could only be resolved to a range. The drawing gives it the top
		/// of the axis and fills the strip between consecutive ones at that level.
		/// </summary>
		public bool Resolving { get; init; } = Resolving;
	}

	/// <summary>One peer's trace, in time order.</summary>
	internal sealed class Series
	{
		private readonly Point[] points = new Point[Capacity];
		private int start;
		private int count;

		/// <summary>One of the peer's addresses, to the right of its line.</summary>
		public string Label { get; internal set; } = "";

		/// <summary>A break waiting for the next sample to make its mark.</summary>
		internal bool PendingBreak;

		internal Series(int peer)
		{
			Peer = peer;
		}

		public int Peer { get; }

		public int Count => count;

		public Point this[int index] => points[(start + index) % Capacity];

		internal void Add(in Point point)
		{
			// When the ring is full, the oldest point is overwritten, so a series never holds more
			// than Capacity points.
			if (count == Capacity) { start = (start + 1) % Capacity; count--; }
			points[(start + count) % Capacity] = point;
			count++;
		}

		internal void DropFirst()
		{
			start = (start + 1) % Capacity;
			// The caller must make sure the series is not empty; nothing here stops count from
			// going negative.
			count--;
		}
	}

	internal readonly record struct Span(long From, long To);

	private readonly List<Series> series = new();

	// The gaps that were not repaired. Kept as times, not as levels: it is never a
	// latency, so the y axis has nothing to say about it. Bounded like the series.
	internal const int SpanCapacity = 64;
	private readonly Span[] spans = new Span[SpanCapacity];
	private int spanStart, spanCount;

	// Last unrepaired counter seen per peer and the time of it, between two samples.
	private readonly List<(int Peer, int Counter, long At)> unrepairedSeen = new();

	public PlcLatencyHistory(long windowMs = 5000)
	{
		WindowMs = windowMs;
	}

	public long WindowMs { get; }

	public IReadOnlyList<Series> All => series;

	/// <summary>The kept gaps, for the drawing to read through <see cref="UnrepairedSpan"/>.</summary>
	public int UnrepairedSpanCount => spanCount;

	public Span UnrepairedSpan(int index) => spans[(spanStart + index) % SpanCapacity];

	/// <summary>
	/// Notes a peer's unrepaired counter, once per sample, whether or not that sample
	/// resolved to something.
	///
	/// A counter that moved forward since the last reading (compared mod 2^32) marks a
	/// span from that reading to now, but only when the gap is short enough to be one
	/// continuous stall.
	/// </summary>
	public void NoteUnrepaired(int peer, long nowMs, int counter)
	{
		for (var i = 0; i < unrepairedSeen.Count; i++)
		{
			var (p, c, at) = unrepairedSeen[i];
			if (p != peer) continue;
			unrepairedSeen[i] = (peer, counter, nowMs);
			// The subtraction wraps, so a counter that rolls over from int.MaxValue to
			// int.MinValue still counts as moving forward. A gap over GapBreakMs, or a time that
			// did not advance, updates the reading but adds no span.
			if (unrepeated(counter, c) && nowMs - at <= GapBreakMs && nowMs > at)
				AddSpan(at, nowMs);
			return;
		}
		// A peer's first reading has nothing to compare against, so it only sets the baseline.
		unrepairedSeen.Add((peer, counter, nowMs));

		static bool unrepeated(int Counter, int PreviousCounter)
			=> unchecked(Counter - PreviousCounter) > 0;
	}

	private void AddSpan(long from, long to)
	{
		if (spanCount > 0)
		{
			// Overlapping or touching spans merge into the last one.
			ref var last = ref spans[(spanStart + spanCount - 1) % SpanCapacity];
			// Spans are assumed to arrive in time order; only the newest span is checked for a
			// merge, so one older than it is appended instead of merged.
			if (from <= last.To) { last = new(Math.Min(last.From, from), Math.Max(last.To, to)); return; }
		}
		// When the span ring is full, the oldest gap is discarded to make room.
		if (spanCount == SpanCapacity) { spanStart = (spanStart + 1) % SpanCapacity; spanCount--; }
		spans[(spanStart + spanCount) % SpanCapacity] = new(from, to);
		spanCount++;
	}

	/// <summary>True when any point in the window was only resolved to a range.</summary>
	public bool AnyResolving(long nowMs)
	{
		var floor = nowMs - WindowMs;
		foreach (var s in series)
			for (var i = 0; i < s.Count; i++)
			{
				var p = s[i];
				if (p.Resolving && p.At >= floor) return true;
			}
		return false;
	}

	private Series? Find(int peer)
	{
		foreach (var s in series)
			if (s.Peer == peer) return s;
		return null;
	}

	/// <summary>
	/// One measured latency. Kept at the rate it arrives instead of being deduplicated;
	/// the oldest points of a peer give way past <see cref="Capacity"/>.
	/// </summary>
	public void Add(int peer, long nowMs, double ms, double plcHoldMs = 0)
	{
		if (double.IsNaN(ms) || ms < 0) return;
		var s = Find(peer);
		if (s is null)
		{
			s = new Series(peer);
			var at = 0;
			while (at < series.Count && series[at].Peer < peer) at++;
			series.Insert(at, s);
		}
		// A pending break or a silence of more than 500 ms marks the new point, so the panel
		// leaves no line across the gap.
		var breakBefore = s.PendingBreak || (s.Count > 0 && nowMs - s[s.Count - 1].At > GapBreakMs);
		s.PendingBreak = false;
		s.Add(new Point(nowMs, (float)ms, breakBefore, plcHoldMs >= ResolvingMinMs));
	}

	/// <summary>
	/// Whatever the peer sends next is not the same measurement, so it starts a new line
	/// instead of extending.
	/// </summary>
	public void Break(int peer)
	{
		var s = Find(peer);
		if (s is not null) s.PendingBreak = true;
	}

	/// <summary>Whether the label changed — the owner redraws what is static when it does.</summary>
	public bool SetLabel(int peer, string label)
	{
		var s = Find(peer);
		if (s is null || s.Label == label) return false;
		s.Label = label;
		return true;
	}

	/// <summary>Drops what has left the window, and peers with nothing left.</summary>
	public void Prune(long nowMs)
	{
		var floor = nowMs - WindowMs;
		for (var k = series.Count - 1; k >= 0; k--)
		{
			var s = series[k];
			// Everything before the last point that is still in the window goes,
			// so the curve always has somewhere to be left of the axis — what the
			// panel draws is interpolated at the edge, not stepped over it.
			while (s.Count >= 2 && s[1].At <= floor) s.DropFirst();
			// A series whose newest point is older than the window is removed, so a peer that has
			// gone quiet leaves the panel.
			if (s.Count > 0 && s[s.Count - 1].At < floor) series.RemoveAt(k);
		}
		// A span that ends on the window edge, or before it, is already out of view.
		while (spanCount > 0 && spans[spanStart].To <= floor)
		{
			spanStart = (spanStart + 1) % SpanCapacity;
			spanCount--;
		}
	}

	public void Clear()
	{
		series.Clear();
		spanStart = spanCount = 0;
		unrepairedSeen.Clear();
	}

	/// <summary>The room's worst latency in the window, and whose it is.</summary>
	public bool TryMax(long nowMs, out double maxMs, out Series? peer)
	{
		maxMs = 0;
		peer = null;
		var floor = nowMs - WindowMs;
		foreach (var s in series)
			for (var i = 0; i < s.Count; i++)
			{
				var p = s[i];
				if (p.At < floor) continue;
				// The first point inside the window is always taken, even at 0 ms, so a room at
				// zero latency still reports a peer.
				if (peer is not null && p.Ms <= maxMs) continue;
				maxMs = p.Ms;
				peer = s;
			}
		return peer is not null;
	}

	/// <summary>
	/// The plot's latency axis top: the smallest of these that clears the worst value
	/// with room for the line above it, or the last one past them all.
	/// </summary>
	private static readonly double[] AxisTops = { 10, 20, 50, 100, 200, 500, 1000 };
	public static double AxisTop(double maxMs)
	{
		foreach (var top in AxisTops)
			if (maxMs * 1.1 <= top) return top;
		return AxisTops[^1];
	}

	/// <summary>Where a stamp falls on the plot's time axis: 0 left edge, 1 now.</summary>
	public static double XFraction(long atMs, long nowMs, long windowMs)
		=> 1 - (nowMs - atMs) / (double)windowMs;

	/// <summary>
	/// The readout of the history's peak.
	/// </summary>
	public static string FormatStatus(double? maxMs, string peerLabel, int peers, bool roomHasPeers = true)
	{
		if (maxMs is not { } max) return roomHasPeers ? "相手の音を待っています。" : "ルームに相手が居ません。";
		// The text always says five seconds, whatever WindowMs the history was built with.
		return $"過去 5 秒の最大 {max:0.0} ms"
			+ (peers > 1 && !string.IsNullOrEmpty(peerLabel) ? "（" + peerLabel + "）" : "");
	}
}
