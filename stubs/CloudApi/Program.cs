// Runs the cloud API stand-in by itself for a manual session on this machine:
//   dotnet run --project stubs/CloudApi -- --port 8080 [--fonts DIR]
// (8080 on 127.0.0.1 is where cloudSetting.apiBaseUrl, wssUrl and udpReflectorHost point by default.)
// Each line typed as "diag-N: text" is the operator's reply to that diagnostics upload.
namespace PribeZa.Stubs;

public static class Program
{
    public static void Main(string[] args)
    {
        string? Arg(string name) => Array.IndexOf(args, name) is var at and >= 0 && at + 1 < args.Length ? args[at + 1] : null;
        using var cloud = new CloudApiStandIn(port: int.Parse(Arg("--port") ?? "8080")) { FontsFolder = Arg("--fonts") };
        Console.WriteLine($"cloud API stand-in on {cloud.BaseUrl}, lobby {cloud.WsUrl}; type \"diag-N: text\" lines to reply to uploads, Ctrl+D to stop");
        while (Console.ReadLine() is { } line)
            if (line.Split(':', 2) is [var diagId, var text]) cloud.ReplyToDiagnostics(diagId.Trim(), text.Trim());
    }
}
