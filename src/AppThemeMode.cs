/*
 * Declares three theme modes, Auto, Light and Dark, with fixed values.
 */
#nullable enable

namespace PribeZa;

internal enum AppThemeMode
{
    Auto = 0,
    Light = 1,
    Dark = 2,
}
