/*
 * Registers the MCP server's tools in one table that maps each tool name to its handler, keeps its
 * definition in registration order, and records which tools mutate state. A separate map links
 * certain tool names to a notice text. The table is built once, on first use, by BuildToolTable.
 */
namespace PribeZa.Mcp;

/// <summary>
/// The tools the MCP server offers. Work on the world window runs on the UI thread through RunOnUi.
/// </summary>
public static partial class McpTools
{
    /// <summary>
    /// Lazy with its default mode runs BuildToolTable at most once, even when several threads read
    /// Value at the same time.
    /// </summary>
    private static readonly System.Lazy<ToolTable> tools = new System.Lazy<ToolTable>(BuildToolTable);

    /// <summary>
    /// Lookups are ordinal, so names must match exactly in case, for example "Start_recording"
    /// finds no entry.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, string> PrivacyNoticeTools = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal)
    {
        ["set_send_options"] = "マイク・送信の設定を変更しました",
        ["set_mic_noise_suppressor"] = "マイクのノイズ除去の設定を変更しました",
        ["set_plugin_insert"] = "マイクの VST の設定を変更しました",
        ["show_plugin_editor"] = "VST のエディターを開閉しました",
        ["set_app_audio"] = "他のアプリの音の取り込みの設定を変更しました",
        ["set_broadcast_mute"] = "配信のミュートを切り替えました",
        ["start_recording"] = "録音を始めました",
        ["join_room"] = "ルームに入室しました",
        ["join_cloud_room"] = "ルームに入室しました",
        ["create_cloud_room"] = "ルームを作成しました",
        ["start_bgm"] = "BGM を再生しました",
    };

    private static readonly System.Collections.Generic.HashSet<int> probeWindowIds = new System.Collections.Generic.HashSet<int>();

    private static string lastPageScrollForTest = "";

    /// <summary>Tool name to handler, its definition, and whether it mutates.</summary>
    private sealed partial class ToolTable
    {
        public readonly System.Collections.Generic.Dictionary<string, System.Func<System.Text.Json.JsonElement, object?>> Handlers = new System.Collections.Generic.Dictionary<string, System.Func<System.Text.Json.JsonElement, object?>>(System.StringComparer.Ordinal);
        public readonly System.Collections.Generic.List<(string, object)> Definitions = [];
        public readonly System.Collections.Generic.HashSet<string> Mutations = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);

        /// <summary>
        /// A duplicate name makes Handlers.Add throw before Definitions or Mutations change, so the
        /// three collections stay in step.
        /// </summary>
        public void Add(object definition, System.Func<System.Text.Json.JsonElement, object?> call, bool mutation = false)
        {
            // Reads a public "name" property by reflection, so any object with one works,
            // including an anonymous type; without it GetProperty returns null and the call
            // throws.
            var name = (string)definition.GetType().GetProperty("name")!.GetValue(definition)!;
            Handlers.Add(name, call);
            Definitions.Add((name, definition));
            if (mutation)
            {
                Mutations.Add(name);
            }
        }
    }

    /// <summary>
    /// A singly linked node whose Next field lets instances chain into a list, each carrying an
    /// arbitrary Payload and a long.
    /// </summary>
    private sealed class GcStressNode
    {
        public GcStressNode? Next;
        public object? Payload;
        public long Pad;
    }
}
