using System;
using System.Collections.Generic;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PribeZa;

/// <summary>
/// Three-way merge for an item configuration JSON object. It is a <em>pure</em>
/// function with no room state, I/O, or UI dependency, so it can be tested
/// directly.
///
/// The server answers a configuration save with the whole value it already
/// holds. Passing that on to the world without merging would overwrite every
/// key the host changed while the save was in flight. This merges the two
/// sides again, starting from the base that both were made against:
///
/// <list type="bullet">
///   <item><description>keys the server did not change since that base keep
///     the host's current value;</description></item>
///   <item><description>keys that changed only on the server side take the
///     server's value, or are removed if the server removed them;</description></item>
///   <item><description>keys that changed the same way on both sides stand;</description></item>
///   <item><description>keys that changed differently on both sides keep the
///     host's value and are reported as conflicts.</description></item>
/// </list>
/// </summary>
internal static class WorldItemConfigurationMerge
{
    private static readonly JsonSerializerOptions WriteOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public readonly record struct Result(
        string MergedJson,
        bool TookRemote,
        IReadOnlyList<string> Conflicts);

    /// <summary>
    /// Merge the host's current configuration (<paramref name="localJson"/>)
    /// with the server's (<paramref name="remoteJson"/>) relative to the value
    /// the host's last save was made against (<paramref name="baseJson"/>).
    /// If the local or remote input cannot be parsed, the server's value is
    /// returned unchanged.
    /// </summary>
    public static Result Merge(string baseJson, string localJson, string remoteJson)
    {
        JsonObject? baseObject = Parse(baseJson);
        JsonObject? localObject = Parse(localJson);
        JsonObject? remoteObject = Parse(remoteJson);
        // A missing or unparseable base still merges against an empty object; only a bad local or
        // remote side falls back to the server's text.
        if (localObject is null || remoteObject is null)
        {
            // TookRemote here compares raw text, so the same content with different spacing still
            // counts as taking the remote value.
            return new Result(remoteJson,
                TookRemote: !string.Equals(localJson, remoteJson, StringComparison.Ordinal),
                Array.Empty<string>());
        }

        // A missing base counts as an empty configuration.
        baseObject ??= [];

        // Start from a clone of the host's configuration so keys the server left untouched keep
        // the host's values without being copied one by one.
        var merged = (JsonObject)localObject.DeepClone();
        var conflicts = new List<string>();
        bool tookRemote = false;

        // Ordinal sorted keys make the conflict list come out in the same order on every run,
        // whatever order the inputs had.
        var keys = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var pair in baseObject)
        {
            keys.Add(pair.Key);
        }

        foreach (var pair in localObject)
        {
            keys.Add(pair.Key);
        }

        foreach (var pair in remoteObject)
        {
            keys.Add(pair.Key);
        }

        foreach (string key in keys)
        {
            JsonNode? baseNode = baseObject[key];
            JsonNode? localNode = localObject[key];
            JsonNode? remoteNode = remoteObject[key];
            if (JsonNode.DeepEquals(baseNode, remoteNode))
            {
                continue; // server unchanged: local stands
            }

            if (JsonNode.DeepEquals(baseNode, localNode))
            {
                // Server-only change: a removed key first becomes a JSON null here, which would
                // survive as "key": null, so the remove below is what drops it.
                merged[key] = remoteNode?.DeepClone();
                if (!remoteObject.ContainsKey(key))
                {
                    merged.Remove(key);
                }

                tookRemote = true;
                continue;
            }

            // Both sides changed: a local edit to the same value is no conflict; a different one
            // keeps the host's value and is reported.
            if (!JsonNode.DeepEquals(localNode, remoteNode))
            {
                conflicts.Add(key);
            }
        }

        return new Result(merged.ToJsonString(WriteOptions), tookRemote, conflicts);
    }

    /// <summary>
    /// Two values count as equal if their text is identical or if they parse
    /// to the same JSON object.
    /// </summary>
    public static bool AreEquivalent(string? left, string? right)
    {
        if (string.Equals(left, right, StringComparison.Ordinal))
        {
            return true;
        }

        JsonObject? leftObject = Parse(left);
        JsonObject? rightObject = Parse(right);
        // Text that is not a JSON object never counts as equivalent, unless the two strings are
        // identical.
        return leftObject is not null && rightObject is not null
            && JsonNode.DeepEquals(leftObject, rightObject);
    }

    private static JsonObject? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return JsonNode.Parse(json) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
