namespace PribeZa;

/// <summary>
/// What other members report about a peer: how long the reporter has not heard the target,
/// and when that report arrived. Witnesses tell whose line a silence is on.
/// </summary>
public interface ILinkWitnessSource
{
    bool TryGetWitness(string reporter, string target, out int silentMs, out long receivedAtTick);
}
