using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace PribeZa.Mcp;

// The tool files register their tools in three forms: an anonymous definition object with a
// handler (ToolTable.Add in McpTools.ToolTable.cs), a ToolEntry record, and name/description/schema
// arguments. The last two are joined here to the one table; Schema builds the inputSchema object.
public static partial class McpTools
{
    private sealed record ToolEntry(string Name, string Description, object InputSchema, Func<JsonElement, object?> Handler)
    {
        public bool Mutating { get; init; }
    }

    private sealed partial class ToolTable
    {
        public void Add(ToolEntry e) => Add(e.Name, e.Description, e.InputSchema, e.Handler, e.Mutating);

        public void Add(string name, string description, object inputSchema, Func<JsonElement, object?> call, bool mutating = false)
            => Add(new { name, description, inputSchema }, call, mutating);
    }

    private static object Schema(Dictionary<string, object?>? properties = null, string[]? required = null)
        => required is null
            ? new { type = "object", properties = properties ?? new Dictionary<string, object?>() }
            : new { type = "object", properties = properties ?? new Dictionary<string, object?>(), required };

    /// <summary>Properties given as (name, type) or (name, type, description) tuples.</summary>
    private static object Schema(ITuple first, params ITuple[] rest)
    {
        var props = new Dictionary<string, object?>();
        foreach (var p in rest.Prepend(first))
        {
            props[(string)p[0]!] = p.Length > 2
                ? new { type = (string)p[1]!, description = (string?)p[2] }
                : new { type = (string)p[1]! };
        }
        return Schema(props);
    }

    /// <summary>The first element of type T under root (root included) that matches.</summary>
    private static T? FindWithTag<T>(DependencyObject? root, Func<T, bool> match) where T : DependencyObject
    {
        if (root is null) return null;
        if (root is T t && match(t)) return t;
        int n = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < n; i++)
        {
            if (FindWithTag(VisualTreeHelper.GetChild(root, i), match) is { } found) return found;
        }
        return null;
    }

    /// <summary>A number property the caller must give: missing or not a number throws.</summary>
    private static double GetExplicitNumberProperty(JsonElement obj, string name)
        => obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
            ? v.GetDouble()
            : throw new ArgumentException($"position.{name} must be a number.");

    /// <summary>
    /// Answers the capture-short confirmation like the room dialog: switch the monitor to the
    /// managed route, or keep it native.
    /// </summary>
    private static object CaptureShortAnswer(bool switchSilence)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        if (switchSilence) AudioEngine.Instance.SwitchMonitorToManagedForCaptureShort();
        else AudioEngine.Instance.KeepMonitorNativeForCaptureShort();
        return AudioSwitchStatus(null, sw.ElapsedMilliseconds);
    }

    /// <summary>Whether a member of that stream name is in the open room.</summary>
    private static bool IsRoomMember(string name) =>
        App.MainWindow?.CurrentPage is LSSS_Room room && room.Members.Any(m => string.Equals(m.Name, name, StringComparison.Ordinal));
}
