/*
 * Immutable record holding a world effect's kind, category, names, description, three colors, glow
 * flag and parameters, plus three optional init-only keys.
 */
namespace PribeZa;

internal sealed record WorldEffectInfo(
    WorldEffectKind Kind,
    WorldEffectCategory Category,
    string StorageName,
    string DisplayName,
    string Description,
    WorldColor Color0,
    WorldColor Color1,
    WorldColor Color2,
    bool Glow,
    WorldEffectParameter[] Parameters)
{
    /// <summary>
    /// Set only in an object initializer after the positional constructor; fixed afterwards.
    /// </summary>
    public string GlowKey { get; init; } = "";
    public string BlendKey { get; init; } = "";
    public string BloomKey { get; init; } = "";
}
