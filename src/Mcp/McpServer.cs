/*
 * Runs a loopback HTTP endpoint under /mcp/ that answers JSON-RPC requests for the Model Context
 * Protocol when the settings enable it. StartIfEnabled creates a random bearer token and writes it
 * to a file in the settings directory, then starts the listener and AcceptLoop. AcceptLoop hands
 * each request to HandleRequest on a pool task. HandleRequest checks the token and the POST
 * method, and DispatchJsonRpc routes initialize, ping, tools/list and tools/call to results or
 * JSON-RPC error objects. Allocation counts are recorded around dispatch, tool calls and
 * serialization, and Stop resets the state so a later start can run again.
 */
using System;
using System.Buffers;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace PribeZa.Mcp;

public class McpServer
{
	private static McpServer instance;
	public static McpServer Instance => instance ??= new McpServer();

	private static readonly JsonSerializerOptions JsonOpts = new()
	{
		DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.Never,
		NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals,
	};

	private HttpListener? listener;
	private CancellationTokenSource? cts;
	private int boundPort;
	private string token = "";

	public bool IsRunning => listener?.IsListening == true;

	public int BoundPort => boundPort;

	public void StartIfEnabled()
	{
		if (IsRunning) return;
		var s = AppSetting.Instance.mcpSetting;
		if (!s.enabled) return;
		try
		{
			// The token is made and written before the listener starts, and HandleRequest compares
			// against this same value; each start issues a new token.
			token = GenerateToken();
			WriteTokenFile(token);
			listener = new HttpListener();
			listener.Prefixes.Add($"http://127.0.0.1:{s.port}/mcp/");
			listener.Start();
			// boundPort is set only after Start succeeds, and Stop puts it back to 0.
			boundPort = s.port;
			cts = new CancellationTokenSource();
			Task.Run(() => AcceptLoop(cts.Token)).Forget("McpServer.AcceptLoop");
		}
		catch (HttpListenerException)
		{
			// ポート使用中
			Stop();
		}
		catch (Exception)
		{
			Stop();
		}
	}

	public void Stop()
	{
		// Each teardown step has its own try, so one failure does not skip the rest; this also
		// works when the fields are null after a failed start.
		try { cts?.Cancel(); } catch { }
		try { listener?.Stop(); } catch { }
		try { listener?.Close(); } catch { }
		listener = null;
		cts = null;
		boundPort = 0;
	}

	private async Task AcceptLoop(CancellationToken ct)
	{
		// The loop ends on cancellation, and also when the stopped or closed listener makes
		// GetContextAsync throw.
		while (!ct.IsCancellationRequested && listener?.IsListening == true)
		{
			HttpListenerContext ctx;
			try
			{
				ctx = await listener.GetContextAsync().ConfigureAwait(false);
			}
			catch (HttpListenerException)
			{
				break;
			}
			catch (ObjectDisposedException)
			{
				break;
			}
			// The request task is not awaited, so a slow request does not hold up accepting the
			// next one.
			Task.Run(() => HandleRequest(ctx)).Forget("McpServer.HandleRequest");
		}
	}

	private async Task HandleRequest(HttpListenerContext ctx)
	{
		try
		{
			// An exact string match on the header; a missing header is null, which never matches,
			// so the request gets 401.
			if (ctx.Request.Headers["Authorization"] != "Bearer " + token)
			{
				ctx.Response.StatusCode = 401;
				ctx.Response.Close();
				return;
			}
			if (ctx.Request.HttpMethod != "POST")
			{
				ctx.Response.StatusCode = 405;
				ctx.Response.Close();
				return;
			}

			string body;
			using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
			{
				body = await reader.ReadToEndAsync().ConfigureAwait(false);
			}

			var allocBefore = AllocationDiagnostics.GetThreadAllocatedBytes();
			string response;
			try
			{
				response = DispatchJsonRpc(body);
			}
			finally
			{
				AllocationDiagnostics.Record(AllocationDiagnostics.McpDispatchJsonRpc, allocBefore);
			}
			// An empty string from DispatchJsonRpc marks a notification, which is answered with
			// 202 and no body.
			if (response.Length == 0)
			{
				ctx.Response.StatusCode = 202;
				ctx.Response.Close();
				return;
			}

			var utf8Before = AllocationDiagnostics.GetThreadAllocatedBytes();
			var responseBytes = Encoding.UTF8.GetBytes(response);
			AllocationDiagnostics.Record(AllocationDiagnostics.McpJsonSerialize, utf8Before);
			ctx.Response.StatusCode = 200;
			ctx.Response.ContentType = "application/json";
			// The length comes from the UTF-8 byte count, not from the string length, because
			// non-ASCII characters take more than one byte.
			ctx.Response.ContentLength64 = responseBytes.Length;
			await ctx.Response.OutputStream.WriteAsync(responseBytes, 0, responseBytes.Length).ConfigureAwait(false);
			ctx.Response.Close();
		}
		catch (Exception)
		{
			try
			{
				ctx.Response.StatusCode = 500;
				ctx.Response.Close();
			}
			catch { }
		}
	}

	private string DispatchJsonRpc(string body)
	{
		JsonElement root;
		try
		{
			root = JsonDocument.Parse(body).RootElement;
		}
		catch
		{
			// The id cannot be read from an unparsable body, so the error is written with a null
			// id.
			return JsonRpcError(default, -32700, "Parse error");
		}
		if (root.ValueKind != JsonValueKind.Object)
			return JsonRpcError(default, -32600, "Invalid Request");

		// The id is kept as a raw JsonElement so that WriteId echoes string and number ids back
		// unchanged.
		var id = root.TryGetProperty("id", out var idElem) ? idElem : (JsonElement?)null;
		var method = root.TryGetProperty("method", out var methodElem) && methodElem.ValueKind == JsonValueKind.String
			? (methodElem.GetString() ?? "")
			: "";
		var rpcParams = root.TryGetProperty("params", out var paramsElem) ? paramsElem : default;

		// JSON-RPC 通知（id 無し or null）は処理対象外
		if (id is null or { ValueKind: JsonValueKind.Null })
			return "";

		try
		{
			// Every known method gives a non-null object, so null here means only an unknown
			// method, which becomes -32601.
			object? result = method switch
			{
				"initialize" => HandleInitialize(rpcParams),
				"ping" => new { },
				"tools/list" => new { tools = McpTools.ToolDefinitions() },
				"tools/call" => HandleToolsCall(rpcParams),
				_ => null,
			};
			if (result == null)
				return JsonRpcError(id, -32601, "Method not found: " + method);
			return JsonRpcResult(id, result);
		}
		catch (ArgumentException ex)
		{
			// Any ArgumentException raised during dispatch becomes -32602 with its message; every
			// other exception becomes -32603.
			return JsonRpcError(id, -32602, ex.Message);
		}
		catch (Exception ex)
		{
			return JsonRpcError(id, -32603, "Internal error: " + ex.Message);
		}
	}

	private static object HandleInitialize(JsonElement args)
	{
		return new
		{
			protocolVersion = "2025-06-18",
			capabilities = new { tools = new { } },
			serverInfo = new { name = "lsss-mcp", version = "1.0.0" },
		};
	}

	private static object HandleToolsCall(JsonElement args)
	{
		// MCP 仕様では isError は tool 実行失敗を表す bool（プロトコル層ではなく
		// tool 出力）。例外はここで catch せず上位層に伝播させ、DispatchJsonRpc の
		// catch ArgumentException/Exception で JSON-RPC error 応答に変換する
		var nameStr = args.TryGetProperty("name", out var nameElem) && nameElem.ValueKind == JsonValueKind.String
			? (nameElem.GetString() ?? "")
			: "";
		// Without "arguments" a default JsonElement with Undefined kind is passed on to
		// McpTools.Call.
		var toolArgs = args.TryGetProperty("arguments", out var argsElem) ? argsElem : default;
		var debugBefore = AllocationDiagnostics.GetThreadAllocatedBytes();
		object result;
		try
		{
			result = McpTools.Call(nameStr, toolArgs);
		}
		finally
		{
			AllocationDiagnostics.Record(AllocationDiagnostics.McpToolsCall, debugBefore);
		}
		var jsonBefore = AllocationDiagnostics.GetThreadAllocatedBytes();
		// The result is serialized here as compact text for content, and again as
		// structuredContent when JsonRpcResult writes the whole response.
		string compact = JsonSerializer.Serialize(result, JsonOpts);
		AllocationDiagnostics.Record(AllocationDiagnostics.McpJsonSerialize, jsonBefore);
		return new
		{
			content = new[]
			{
				new { type = "text", text = compact },
			},
			structuredContent = result,
		};
	}

	private static string JsonRpcResult(JsonElement? id, object result)
	{
		var allocBefore = AllocationDiagnostics.GetThreadAllocatedBytes();
		using var stream = new MemoryStream();
		using (var writer = new Utf8JsonWriter(stream))
		{
			writer.WriteStartObject();
			writer.WriteString("jsonrpc", "2.0");
			WriteId(writer, id);
			writer.WritePropertyName("result");
			JsonSerializer.Serialize(writer, result, JsonOpts);
			writer.WriteEndObject();
		}
		// The writer's using block closes first so that it is flushed before the stream bytes are
		// read.
		var response = Encoding.UTF8.GetString(stream.ToArray());
		AllocationDiagnostics.Record(AllocationDiagnostics.McpJsonSerialize, allocBefore);
		return response;
	}

	private static string JsonRpcError(JsonElement? id, int code, string message)
	{
		using var stream = new MemoryStream();
		using (var writer = new Utf8JsonWriter(stream))
		{
			writer.WriteStartObject();
			writer.WriteString("jsonrpc", "2.0");
			WriteId(writer, id);
			writer.WritePropertyName("error");
			writer.WriteStartObject();
			writer.WriteNumber("code", code);
			writer.WriteString("message", message);
			writer.WriteEndObject();
			writer.WriteEndObject();
		}
		return Encoding.UTF8.GetString(stream.ToArray());
	}

	private static void WriteId(Utf8JsonWriter w, JsonElement? id)
	{
		w.WritePropertyName("id");
		// A missing id is written as JSON null, as in parse and invalid-request errors.
		if (id is not { } v) { w.WriteNullValue(); return; }
		v.WriteTo(w);
	}

	private static string GenerateToken()
	{
		var bytes = new byte[24];
		System.Security.Cryptography.RandomNumberGenerator.Fill(bytes);
		// 24 bytes encode to exactly 32 Base64 characters with no padding, and '+' and '/' are
		// swapped for '-' and '_'.
		return Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');
	}

	private static void WriteTokenFile(string token)
	{
		try
		{
			var dir = AppSetting.CurrentSettingDir;
			System.IO.Directory.CreateDirectory(dir);
			// Write failures are swallowed, so the server still starts even if the token file was
			// not written.
			File.WriteAllText(Path.Combine(dir, "mcp-token"), token);
		}
		catch (Exception) { }
	}
}
