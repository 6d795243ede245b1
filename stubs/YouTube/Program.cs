// Runs the YouTube stand-in by itself for a manual session on this machine:
//   dotnet run --project stubs/YouTube -- --port 7400 [--viewers N]
// With worldClientSetting.youTubeBaseUrl set to http://127.0.0.1:7400, a world source of
// https://www.youtube.com/watch?v=standInLive (or @standin) reads it. Each line typed as
// "name: text" is a chat message.
namespace PribeZa.Stubs;

public static class Program
{
    public static void Main(string[] args)
    {
        string? Arg(string name) => Array.IndexOf(args, name) is var at and >= 0 && at + 1 < args.Length ? args[at + 1] : null;
        using var youTube = new YouTubeStandIn(port: int.Parse(Arg("--port") ?? "7400"));
        if (Arg("--viewers") is { } viewers) youTube.Viewers = long.Parse(viewers);
        Console.WriteLine($"YouTube stand-in on {youTube.BaseUrl}, live video {youTube.VideoId} (@{youTube.Handle}); type \"name: text\" lines, Ctrl+D to stop");
        while (Console.ReadLine() is { } line)
            if (line.Split(':', 2) is [var name, var text]) youTube.AddMessage(name.Trim(), text.Trim());
    }
}
