namespace PribeZa;

/// <summary>One route's planned vocal component settings.</summary>
internal readonly record struct BgmFollowVcRecipe(float Amount, float Fundamental, float Core, float Presence, float Side)
{
    public static readonly BgmFollowVcRecipe None = new(0f, 0f, 0f, 0f, 0f);

    /// <summary>
    /// Zero or negative Amount means no vocal component is applied.
    /// </summary>
    public bool Active => Amount > 0f;
}
