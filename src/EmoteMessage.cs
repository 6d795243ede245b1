/*
 * Decoded emote packet: action, kind, repeat count, event id and target.
 */
namespace PribeZa;

public readonly record struct EmoteMessage(EmoteAction Action, EmoteKind Kind, byte Count, uint EventId, string TargetKey);
