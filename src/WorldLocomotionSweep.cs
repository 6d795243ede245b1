namespace PribeZa;

/// <summary>
/// One locomotion conclusion: where the move ended and which axes were stopped.
/// </summary>
internal readonly record struct WorldLocomotionSweep(
    WorldPoint To,
    bool HitX,
    bool HitZ);
