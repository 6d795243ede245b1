using System.Text.Json.Nodes;

namespace PribeZa;

/// <summary>
/// The guide's OBS step over obs-websocket: connects with the port and password from OBS's own
/// WebSocket config, checks that OBS has loaded the plug-in, and puts the plug-in's audio source for
/// the receiving channel into the scene OBS is showing (or finds it already there).
/// </summary>
internal static class ObsSourceSetup
{
    public static async Task<string> AddToCurrentSceneAsync(string? channel)
    {
        var config = ObsStudioLocator.ReadWebSocketConfig();
        if (!config.Enabled)
            return "OBS の WebSocket サーバーが無効です (OBS の「ツール」→「WebSocket サーバー設定」で有効にしてください)";
        await using var client = new ObsWebSocketClient();
        var (failure, detail) = await client.ConnectAsync(config.Port, ObsStudioLocator.ReadWebSocketPassword() ?? "", TimeSpan.FromSeconds(5));
        if (failure != ObsWebSocketClient.ConnectFailure.None) return detail;
        try
        {
            if (!await client.HasInputKindAsync(ObsDirectPolicy.SourceKind))
                return "OBS がプラグインを読み込んでいません。プラグインを入れた後は OBS を起動し直してください";
            var plan = await client.PlanAddToCurrentSceneAsync(ObsDirectPolicy.SourceKind, ObsDirectPolicy.DefaultChannel);
            await client.ApplyAddAsync(plan, ObsDirectPolicy.SourceKind,
                new JsonObject { ["channel"] = ObsDirectPolicy.NormalizeChannel(channel) });
            return plan.Kind == ObsWebSocketClient.AddKind.AlreadyInScene
                ? $"シーン「{plan.Scene}」には「{plan.SourceName}」がもうあります"
                : $"シーン「{plan.Scene}」に「{plan.SourceName}」を加えました";
        }
        catch (Exception ex) when (ex is ObsWebSocketClient.ObsRequestException or TimeoutException or IOException)
        {
            return ex.Message;
        }
    }
}
