/*
 * Runs a desktop Google OAuth login with PKCE and a state check, and lets a second process hand a
 * scheme URL to the instance already running. BeginGoogleLoginAsync creates a verifier, a
 * challenge and a state, and stores them as the single pending flow. It then opens the browser and
 * waits on a task that HandleCallbackUrl, a timeout or the caller's cancellation completes. The
 * pending fields are shared under one lock, and starting a new flow fails the previous one. Static
 * helpers register the URL scheme under HKCU and find a scheme URL in the command-line arguments.
 * A named pipe lets another process reach the running instance: its name comes from the settings
 * directory, and the running instance must have called StartPipeServer for the clients to connect.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace PribeZa;

/// <summary>
/// クラウドの Google OAuth ログインフローのデスクトップ側。
/// 外部ブラウザでログインを開始し、syncuesong://auth/callback?code=...&amp;state=... が
/// このアプリに戻ることで完了する。
/// PKCE (S256) で認可コード横取りを防ぎ、state で CSRF を検証する。
/// スキームで起動された別プロセスは、受け取った URL を同一ユーザーの単一インスタンス
/// pipe server (StartPipeServer) へ渡す。
/// </summary>
public sealed class CloudOAuthBroker
{
    /// <summary>
    /// Successful result of a flow: the authorization code, the verifier needed to exchange it, and
    /// the state that was checked.
    /// </summary>
    public sealed class OAuthCallback
    {
        public string Code { get; init; } = "";
        public string CodeVerifier { get; init; } = "";
        public string State { get; init; } = "";
    }

    public sealed class OAuthException : Exception
    {
        /// <summary>timeout / canceled / state_mismatch / no_code / callback の error 値 (access_denied など)。</summary>
        public string Reason { get; }
        public OAuthException(string reason, string message) : base(message) => Reason = reason;
    }

    public const string UrlScheme = "syncuesong";
    private const string CallbackPrefix = "syncuesong://auth/callback";
    /// <summary>
    /// 300000 ms is five minutes.
    /// </summary>
    private const int LoginTimeoutMs = 300000;

    private static CloudOAuthBroker? instance;
    public static CloudOAuthBroker Instance => instance ??= new CloudOAuthBroker();

    /// <summary>
    /// Guards pendingState, pendingVerifier and pendingTcs, which are always set and cleared
    /// together.
    /// </summary>
    private readonly object sync = new();
    private string? pendingState;
    private string? pendingVerifier;
    private TaskCompletionSource<OAuthCallback>? pendingTcs;

    private CloudOAuthBroker() { }

    /// <summary>
    /// 外部ブラウザで Google ログインを開始し、callback の認可コードと code_verifier を
    /// 呼び出し元へ返す。タイムアウト 5 分。新しいフローの開始で先行フローは canceled で中断。
    /// </summary>
    public async Task<OAuthCallback> BeginGoogleLoginAsync(
        string apiBaseUrl, CancellationToken ct = default)
    {
        // 64 random bytes give 88 Base64 characters; with the two "=" removed that is 86, inside
        // the 43–128 length PKCE allows.
        string verifier = GenerateCodeVerifier();
        // The SHA-256 digest is 32 bytes, which encodes to a 43-character challenge.
        string challenge = ComputeCodeChallenge(verifier);
        string state = GenerateState();

        // Without this option the thread that completes the task, such as the callback handler or
        // the timer, would run the caller's continuation inline.
        var tcs = new TaskCompletionSource<OAuthCallback>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        lock (sync)
        {
            // Any waiting earlier flow fails with "canceled", so only one flow is pending at a
            // time; TrySetException does nothing if that task has already finished.
            pendingTcs?.TrySetException(new OAuthException("canceled", "新しいログインフローが開始されました"));
            pendingState = state;
            pendingVerifier = verifier;
            pendingTcs = tcs;
        }

        var startInfo = new ProcessStartInfo(
            $"{apiBaseUrl.TrimEnd('/')}/api/login/google?code_challenge={Uri.EscapeDataString(challenge)}"
            + $"&code_challenge_method=S256&state={Uri.EscapeDataString(state)}")
        {
            UseShellExecute = true
        };
        // The pending state is stored before the browser opens, so a fast callback still finds it;
        // UseShellExecute makes the default handler open the URL.
        Process.Start(startInfo);

        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(LoginTimeoutMs);
        // The linked token fires on caller cancellation or after five minutes. The caller's token
        // tells the two apart: if it is not cancelled, the timer fired and the reason is
        // "timeout".
        using var registration = timeoutCts.Token.Register(() =>
        {
            var reason = ct.IsCancellationRequested ? "canceled" : "timeout";
            var message = reason == "canceled"
                ? "ログインがキャンセルされました"
                : "ブラウザからの応答がありません (タイムアウト)";
            tcs.TrySetException(new OAuthException(reason, message));
        });

        try
        {
            return await tcs.Task.ConfigureAwait(false);
        }
        finally
        {
            // The flow clears the shared fields only if it still owns them, so it does not erase a
            // newer flow that replaced it.
            lock (sync)
            {
                // 新しいフローが始まっていれば (pendingTcs は別物に置き換わっている) 触らない。
                if (ReferenceEquals(pendingTcs, tcs))
                {
                    pendingTcs = null;
                    pendingState = null;
                    pendingVerifier = null;
                }
            }
        }
    }

    /// <summary>syncuesong://auth/callback?code=...&amp;state=... の着信を処理する。</summary>
    public void HandleCallbackUrl(string url)
    {
        // URLs for other paths of the scheme are ignored.
        if (!url.StartsWith(CallbackPrefix, StringComparison.OrdinalIgnoreCase)) return;
        string? code = null;
        string? state = null;
        string? error = null;
        try
        {
            var uri = new Uri(url);
            // Keys match case-sensitively, and a repeated key keeps its last value. Pairs with no
            // "=" or an empty key are skipped. UnescapeDataString leaves "+" as it is.
            foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                if (eq <= 0) continue;
                var key = pair[..eq];
                var value = Uri.UnescapeDataString(pair[(eq + 1)..]);
                switch (key)
                {
                    case "code": code = value; break;
                    case "state": state = value; break;
                    case "error": error = value; break;
                }
            }
        }
        catch (Exception)
        {
            // A URL that fails to parse or unescape is dropped, and the pending flow keeps waiting
            // until it times out.
            return;
        }

        TaskCompletionSource<OAuthCallback>? tcs;
        string? expectedState;
        string? verifier;
        // Takes a snapshot under the lock and completes the task outside it. A timeout or a new
        // flow racing in between is harmless because only the first TrySet takes effect.
        lock (sync)
        {
            tcs = pendingTcs;
            expectedState = pendingState;
            verifier = pendingVerifier;
        }
        if (tcs is null) return; // 待機中のフローなし (古い/再送のリダイレクト)

        // An error is checked before state, so ?error=access_denied fails the flow with that
        // reason even when no state is present.
        if (!string.IsNullOrEmpty(error))
        {
            tcs.TrySetException(new OAuthException(error!,
                error == "access_denied" ? "ログインがキャンセルされました" : $"認証エラー: {error}"));
            return;
        }
        // A missing or mismatched state ends the current flow; it is not simply ignored.
        if (string.IsNullOrEmpty(state) || state != expectedState)
        {
            tcs.TrySetException(new OAuthException("state_mismatch", "認証応答の検証に失敗しました (state 不一致)"));
            return;
        }
        if (string.IsNullOrEmpty(code))
        {
            tcs.TrySetException(new OAuthException("no_code", "認証応答に認可コードがありません"));
            return;
        }
        tcs.TrySetResult(new OAuthCallback { Code = code!, CodeVerifier = verifier ?? "", State = state! });
    }

    internal static string GenerateCodeVerifier() => Base64Url(RandomNumberGenerator.GetBytes(64));

    internal static string ComputeCodeChallenge(string verifier) =>
        Base64Url(SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(verifier)));

    internal static string GenerateState() => Base64Url(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// Base64url without padding: "+" becomes "-", "/" becomes "_", and trailing "=" are removed.
    /// </summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// syncuesong:// スキームを HKCU に登録する。既存の登録が別のコマンドを指していれば
    /// 診断ログに記録したうえで実行中のパスへ上書きする。
    /// </summary>
    public static void RegisterUrlScheme()
    {
        try
        {
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe)) return;
            // An empty "URL Protocol" value is what Windows uses to mark the key as a URL scheme
            // handler.
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + UrlScheme);
            key.SetValue("", "SyncueSong Protocol");
            key.SetValue("URL Protocol", "");
            using var cmd = key.CreateSubKey(@"shell\open\command");
            // The quoted executable path and a quoted "%1" let Windows pass the full URL as a
            // single argument.
            var value = $"\"{exe}\" \"%1\"";
            // A differing existing command is only logged; it is then overwritten with the running
            // executable's command.
            if (cmd.GetValue("") is string existing
                && !string.Equals(existing, value, StringComparison.OrdinalIgnoreCase))
            {
                InviteLinkDiagnostics.Record("scheme-owner-changed", $"{existing} -> {value}");
            }
            cmd.SetValue("", value);
        }
        catch (Exception ex)
        {
            // Failures are logged, never thrown.
            InviteLinkDiagnostics.Record("scheme-register-failed", $"{ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// HKCU の syncuesong:// 登録実体 (shell\open\command の値) を読む。
    /// </summary>
    public static string? ReadUrlSchemeCommand()
    {
        // Returns null when the key or its default value is absent.
        using var key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + UrlScheme + @"\shell\open\command");
        return key?.GetValue("") as string;
    }

    /// <summary>コマンドラインから syncuesong:// URL を探す。</summary>
    public static string? FindProtocolUrlInArgs()
    {
        foreach (var arg in Environment.GetCommandLineArgs())
        {
            // Returns the first matching argument; the scheme is compared case-insensitively.
            if (arg.StartsWith(UrlScheme + "://", StringComparison.OrdinalIgnoreCase)) return arg;
        }
        return null;
    }

    private static string BuildPipeName()
    {
        // The path is lower-cased so that case variants share one pipe. The first 8 hash bytes
        // become 16 hex characters, so each settings directory gets its own pipe.
        var settingDir = AppSetting.CurrentSettingDir.ToLowerInvariant();
        var hash = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(settingDir));
        return "SyncueSong.OAuth." + Convert.ToHexString(hash, 0, 8);
    }

    private Thread? pipeThread;

    /// <summary>他のプロセスから転送される URL をバックグラウンドスレッドの named pipe で受け付ける。</summary>
    public void StartPipeServer()
    {
        // A second call is ignored; the background thread does not keep the process alive.
        if (pipeThread != null) return;
        pipeThread = new Thread(PipeServerLoop) { IsBackground = true, Name = "OAuthUrlPipeServer" };
        pipeThread.Start();
    }

    private void PipeServerLoop()
    {
        var pipeName = BuildPipeName();
        while (true)
        {
            try
            {
                // Only one server instance exists, and a new one is made per connection. Each
                // connection delivers one line, and only the current user's processes can connect.
                using var server = new NamedPipeServerStream(
                    pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly);
                server.WaitForConnection();
                using var reader = new StreamReader(server, System.Text.Encoding.UTF8);
                var url = reader.ReadLine();
                if (!string.IsNullOrEmpty(url))
                {
                    InviteLinkDiagnostics.Record("pipe-received",
                        InviteLinkDiagnostics.DescribeUrl(url)
                        + " front(" + MainWindowForeground.BringToFront() + ")");
                    InviteLinkService.HandleProtocolUrl(url);
                }
            }
            catch (Exception ex)
            {
                // After an error the loop logs it and waits one second before retrying; the loop
                // never exits.
                InviteLinkDiagnostics.Record("pipe-error", $"{ex.GetType().Name}: {ex.Message}");
                Thread.Sleep(1000);
            }
        }
    }

    /// <summary>
    /// 既に稼働中のインスタンスのプロセス ID を pipe から取得する。
    /// </summary>
    public static int? FindExistingInstanceProcessId()
    {
        try
        {
            // Connects only to learn the server's process ID; a timeout or any other failure
            // returns null.
            using var client = new NamedPipeClientStream(".", BuildPipeName(), PipeDirection.Out,
                PipeOptions.CurrentUserOnly);
            client.Connect(1000);
            // The Win32 call returns false on failure, which also gives null.
            return GetNamedPipeServerProcessId(client.SafePipeHandle, out var pid) ? (int)pid : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint serverProcessId);

    /// <summary>
    /// Writes the URL as one UTF-8 line after waiting up to three seconds to connect. The result
    /// text records the elapsed milliseconds for diagnostics.
    /// </summary>
    public static bool SendUrlToExistingInstance(string url, out string result)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            using var client = new NamedPipeClientStream(".", BuildPipeName(),
                PipeDirection.Out, PipeOptions.CurrentUserOnly);
            client.Connect(3000);
            using var writer = new StreamWriter(client, System.Text.Encoding.UTF8);
            writer.WriteLine(url);
            writer.Flush();
            result = $"ok ({sw.ElapsedMilliseconds}ms)";
            return true;
        }
        catch (Exception ex)
        {
            result = $"failed after {sw.ElapsedMilliseconds}ms {ex.GetType().Name}: {ex.Message}";
            return false;
        }
    }
}
