namespace PribeZa;

/// <summary>One follow profile's resolved input/pitch. Equality is value semantics, used for change detection.</summary>
internal readonly record struct BgmFollowSegRecipe(
    uint SegRev, double Speed, int Key, long ChainStart, int Lap, byte Input)
{
    /// <summary>True when a key shift or a speed other than 1.0 needs the time-stretch path.</summary>
    public bool Wsola => Key != 0 || !(Math.Abs(Speed - 1.0) < 1e-9);
}
