/*
 * Mutable pair of a long TMs and a double Value, copied whole on each assignment.
 */
namespace PribeZa.Mcp;

public struct MetricSample
{
	public long TMs;
	public double Value;
}
