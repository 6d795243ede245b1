namespace PribeZa;

/// <summary>Constants of the world page, imported with <c>using static</c>.</summary>
internal static class WorldConstants
{
}
