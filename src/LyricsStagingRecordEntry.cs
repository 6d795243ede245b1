/*
 * Immutable value holding lyric text, an ordinal, and Fx and Font strings.
 */
namespace PribeZa;

internal readonly record struct LyricsStagingRecordEntry(string LyricsText, int Ordinal, string Fx, string Font);
