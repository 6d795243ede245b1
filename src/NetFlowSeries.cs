namespace PribeZa;

/// <summary>
/// Rolling 20-entry ring of one pipe's recent values, oldest first. It starts filled
/// with "no data" entries so a full lap is drawn and the strips are positioned from
/// the start.
/// </summary>
public sealed class NetFlowSeries
{
	private readonly NetFlowPipe.Second[] ring = Fill();
	public NetFlowPipe.Second Latest { get; private set; } = new(true, 0, 0);

	public ReadOnlySpan<NetFlowPipe.Second> Recent => ring;

	private static NetFlowPipe.Second[] Fill()
	{
		// The ring holds two laps, 20 entries, all starting as "no data".
		var r = new NetFlowPipe.Second[NetFlowRoom.DotsPerLap + NetFlowRoom.DotsPerLap];
		for (int i = 0; i < r.Length; i++) r[i] = new(true, 0, 0);
		return r;
	}

	public void Push(in NetFlowPipe.Second s)
	{
		// Every push shifts the whole ring left by one, dropping the oldest entry, so Recent stays
		// oldest first with a fixed length.
		Array.Copy(ring, 1, ring, 0, ring.Length - 1);
		ring[^1] = s;
		Latest = s;
	}
}
