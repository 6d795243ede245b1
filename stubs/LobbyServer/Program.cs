// Runs the lobby stand-in by itself for a manual session on this machine:
//   dotnet run --project stubs/LobbyServer -- --port 7000
// (7000 on 127.0.0.1 is where the settings point the client by default.)
namespace PribeZa.Stubs;

public static class Program
{
    public static void Main(string[] args)
    {
        int port = 7000;
        int at = Array.IndexOf(args, "--port");
        if (at >= 0 && at + 1 < args.Length) port = int.Parse(args[at + 1]);
        using var server = new LobbyServer(port);
        Console.WriteLine($"lobby stand-in on 127.0.0.1:{server.Port}; Ctrl+C to stop");
        using var done = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.Set(); };
        done.Wait();
    }
}
