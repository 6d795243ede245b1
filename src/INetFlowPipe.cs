using Microsoft.UI.Composition;

namespace PribeZa;

/// <summary>
/// One pipe of the net flow view (NetFlowPipe, NetFlowConveyorPipe, NetFlowKeyframePipe): fed
/// once a second with the last second and the recent ones. (Contracts.cs holds the same
/// interface among others that need the rest of the program.)
/// </summary>
public interface INetFlowPipe : IDisposable
{
    Visual Visual { get; }
    bool Active { get; }
    /// <summary>
    /// latest is passed by readonly reference, so the struct is not copied. recent is a span
    /// and can be empty.
    /// </summary>
    void Update(in NetFlowPipe.Second latest, ReadOnlySpan<NetFlowPipe.Second> recent, bool outage, bool calmWhenHealthy);
}
