/*
 * Reduces an audio start failure to a short code string. FromException first searches the whole
 * inner-exception chain for an ASIOError data entry. It then walks the chain again for native
 * start exceptions, COM errors and two known ArgumentException messages. Otherwise it names the
 * innermost exception's type. FromNativeText parses native exception text, and its fallback is
 * "other".
 */
using System.Text.RegularExpressions;

namespace PribeZa;

internal static class AudioStartErrorCode
{
    // ASE_InvalidBufferSize 等
    private static readonly Regex AsioCode = new(@"\bASE_[A-Za-z]+\b", RegexOptions.CultureInvariant);
    private static readonly Regex NativeRc = new(@"ss_audio_[a-z_]+ 失敗 \((-?\d+)\)", RegexOptions.CultureInvariant);

    public static string FromException(Exception error)
    {
        if (error is null) return "unknown";

        // An ASIOError data entry anywhere in the chain wins over every check in the second pass.
        for (Exception? e = error; e != null; e = e.InnerException)
        {
            if (e.Data.Contains("ASIOError") &&
                e.Data["ASIOError"] is { } raw &&
                raw.ToString() is { Length: > 0 } text)
                return TelemetrySchema.ToId(text.ToLowerInvariant());
        }

        for (Exception? e = error; e != null; e = e.InnerException)
        {
            if (e.GetType().Name == "NativeAudioStartException")
            {
                var m = FromNativeText(e.Message);
                // FromNativeText returns null only for blank text, so any other native message
                // yields a code, at worst "other".
                if (m != null) return m;
            }
            if (e is System.Runtime.InteropServices.COMException com)
                return $"hr_{(uint)com.HResult:x8}";
            if (e is ArgumentException && e.Message.Contains("doesn't exist", StringComparison.OrdinalIgnoreCase))
                return "driver_not_found";
            if (e is ArgumentException && e.Message.Contains("SampleRate", StringComparison.OrdinalIgnoreCase))
                return "rate_unsupported";
        }

        Exception tail = error;
        while (tail.InnerException != null) tail = tail.InnerException;
        var name = PrevCrashRow.NormalizeType(tail.GetType().Name) ?? "unknown";
        // ArgumentException, InvalidOperationException and a zero HResult get no suffix; any other
        // innermost exception gets one, e.g. a type FooException with HResult -2147467259 gives
        // exc_fooexception_80004005 before ToId.
        var hr = tail.HResult != 0 && tail is not ArgumentException && tail is not InvalidOperationException
            ? $"_{(uint)tail.HResult:x8}"
            : "";
        return TelemetrySchema.ToId($"exc_{name.ToLowerInvariant()}{hr}");
    }

    /// <summary>ネイティブ側が整形した Message の本文と末尾の rc から正規化する。
    /// rc は負のエラーコード</summary>
    public static string? FromNativeText(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;

        // An ASIO error name anywhere in the text takes priority over the fixed phrases and the
        // rc.
        var asio = AsioCode.Match(text);
        if (asio.Success) return TelemetrySchema.ToId(asio.Value.ToLowerInvariant());

        if (text.Contains("回り始めませんでした")) return "callback_not_running";
        if (text.Contains("試験用に失敗させました")) return "forced";

        var rc = NativeRc.Match(text);
        // The captured group keeps the sign, so "(-8)" parses to -8 and maps to
        // unsupported_buffer; an unlisted code such as -10 becomes native_rc_-10 without passing
        // through ToId.
        if (rc.Success && int.TryParse(rc.Groups[1].Value, out var v))
        {
            return v switch
            {
                -2 => "abi_mismatch",
                -3 => "invalid_state",
                -4 => "asio_already_active",
                -5 => "driver_not_found",
                -6 => "driver_init_failed",
                -7 => "unsupported_format",
                -8 => "unsupported_buffer",
                -9 => "timeout",
                -11 => "native_exception",
                -12 => "invalid_channel",
                -14 => "out_of_memory",
                _ => $"native_rc_{v}",
            };
        }
        return "other";
    }
}
