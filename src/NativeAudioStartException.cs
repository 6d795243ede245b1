/*
 * Defines the exception thrown when a native audio path fails to open. It carries the role, the
 * backend kind, a code and a detail string, and it builds a user-facing message from them. It also
 * holds test hooks: ForceFail reads a comma-separated list of failure points from an environment
 * variable, and ForcedDetail formats the detail text for a forced failure. AllowFallback exposes
 * the setting that allows managed audio to be used instead.
 */
using System;

namespace PribeZa;

/// <summary>
/// ネイティブ音声が開けなかったことを示す例外（無音起動の防止）。
/// 配信／モニターのどちらが落ちたかを、起動失敗の記録に残るように報告する。
/// </summary>
public sealed class NativeAudioStartException : Exception
{
    /// <summary>
    /// 起動失敗を人工的に作る試験用の環境変数。
    /// 値はカンマ区切りで、monitor_asio / monitor_wasapi / broadcast_asio / broadcast_wasapi を指定する。
    /// 設定されていなければ動作には影響しない。
    /// </summary>
    internal const string ForceFailEnv = "SYNCUE_NATIVE_FORCE_FAIL";

    // 試験用の失敗地点の名前。
    internal const string PointMonitorAsio = "monitor_asio";
    internal const string PointMonitorWasapi = "monitor_wasapi";
    internal const string PointBroadcastAsio = "broadcast_asio";
    internal const string PointBroadcastWasapi = "broadcast_wasapi";

    public AudioRoleId Role { get; }
    public AudioBackendKind Kind { get; }
    public string Code { get; }
    public string Detail { get; }

    /// <summary>
    /// The message is built from the raw detail, while the Detail property stores null as an empty
    /// string.
    /// </summary>
    public NativeAudioStartException(AudioRoleId role, AudioBackendKind kind, string code, string detail)
        : base(BuildMessage(role, kind, code, detail))
    {
        Role = role;
        Kind = kind;
        Code = code;
        Detail = detail ?? "";
    }

    private static string BuildMessage(AudioRoleId role, AudioBackendKind kind, string code, string detail)
    {
        // Every role other than Broadcast is labelled as the monitor.
        var label = role == AudioRoleId.Broadcast
            ? "配信・録音 (" + KindName(kind) + ")"
            : "モニター (" + KindName(kind) + ")";
        // Only the code "core_load_failed" gets the engine-load reason, and every other code gets
        // the generic one.
        var reason = code == "core_load_failed"
            ? "音声エンジンを読み込めません"
            : "ネイティブ経路で開けません";
        // Example: Broadcast, Asio, code "x", detail "timeout" gives "配信・録音 (ASIO): ネイティブ経路で開けません
        // (timeout)". A blank detail drops the parenthesised part.
        return string.IsNullOrWhiteSpace(detail) ? $"{label}: {reason}" : $"{label}: {reason} ({detail})";
    }

    /// <summary>
    /// Kinds not listed fall back to their enum name.
    /// </summary>
    internal static string KindName(AudioBackendKind kind) => kind switch
    {
        AudioBackendKind.Wasapi => "WASAPI",
        AudioBackendKind.Asio => "ASIO",
        AudioBackendKind.VstBridge => "VST",
        _ => kind.ToString(),
    };

    /// <summary>
    /// 緊急復旧のために、ネイティブ音声ではなく従来の音声経路で再生を続けることを許可するか。
    /// </summary>
    public static bool AllowFallback => AppSetting.Instance.asioSetting.allowManagedAudioFallback;

    /// <summary>試験用の故意の失敗が、この地点に指定されているか。</summary>
    internal static bool ForceFail(string point)
    {
        // The variable is read on every call and is not cached.
        var raw = Environment.GetEnvironmentVariable(ForceFailEnv);
        if (string.IsNullOrEmpty(raw)) return false;
        // Entries are trimmed and compared case-insensitively. For example, " Monitor_ASIO
        // ,broadcast_wasapi" matches monitor_asio, and empty entries never match a non-empty
        // point.
        foreach (var p in raw.Split(','))
            if (string.Equals(p.Trim(), point, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    /// <summary>試験用の故意の失敗の詳細。</summary>
    internal static string ForcedDetail(string point)
        => $"試験用に失敗させました ({ForceFailEnv}={point})";
}
