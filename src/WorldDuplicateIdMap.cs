using System;
using System.Collections.Generic;

namespace PribeZa;

/// <summary>
/// Source-to-duplicate id rewriting for the duplicate command. Every known source object and item id
/// gets a fresh GUID, so a duplicate keeps object-to-object references internally consistent, while
/// unknown ids map to themselves.
/// </summary>
internal sealed class WorldDuplicateIdMap
{
	readonly Dictionary<string, string> objectIds = new(StringComparer.Ordinal);
	readonly Dictionary<string, string> itemIds = new(StringComparer.Ordinal);

	public WorldDuplicateIdMap(IEnumerable<string> sourceObjectIds, IEnumerable<string> sourceItemIds)
	{
		// Duplicate source ids collapse into one entry, the later GUID winning.
		foreach (var id in sourceObjectIds) objectIds[id] = Guid.NewGuid().ToString("N");
		foreach (var id in sourceItemIds) itemIds[id] = Guid.NewGuid().ToString("N");
	}

	/// <summary>
	/// Unknown ids return unchanged so references outside the duplicated set stay pointed at the
	/// originals.
	/// </summary>
	public string ObjectId(string source) => objectIds.TryGetValue(source, out var target) ? target : source;

	public string ItemId(string source) => itemIds.TryGetValue(source, out var target) ? target : source;

	/// <summary>
	/// Rewrites every known quoted source id occurrence in serialized state into its duplicate. The
	/// surrounding quotes keep ordinary substrings out of the match set, so an unrelated value that
	/// merely contains an id is not corrupted.
	/// </summary>
	public string StoredJson(string json)
	{
		var text = json;
		// Object ids are replaced before item ids; a string that is both an object and an item id
		// takes the object's mapping, and its fresh GUID no longer matches any item key.
		foreach (var pair in objectIds) text = text.Replace("\"" + pair.Key + "\"", "\"" + pair.Value + "\"", StringComparison.Ordinal);
		// Fresh GUIDs are 32 hex digits without hyphens, so a replacement can only collide with a
		// source id of the same form.
		foreach (var pair in itemIds) text = text.Replace("\"" + pair.Key + "\"", "\"" + pair.Value + "\"", StringComparison.Ordinal);
		return text;
	}
}
