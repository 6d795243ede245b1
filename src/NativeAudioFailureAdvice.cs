/*
 * Builds user-facing title and message strings for a NativeAudioStartException, choosing the text
 * from its failure code, role and backend and filling in the device names configured in
 * AppSetting. BroadcastLine and TelemetryId reduce the same information to a single line and to an
 * identifier string.
 */
using System;

namespace PribeZa
{
    /// <summary>native 音声起動失敗の利用者向け説明。</summary>
    public static class NativeAudioFailureAdvice
    {
        /// <summary>共通の「WASAPI へ切り替える」案内。</summary>
        internal const string WasapiAlternative =
            "ASIO 対応の機器が無い・うまく動かない場合は、設定で方式を「WASAPI」(Windows 標準) に切り替えると、" +
            "PC のマイクやスピーカーで参加できます。";

        internal const string ReinstallAdvice =
            "アプリを入れ直してください。exe だけを差し替えると、音声エンジン (CalletroAudioCore.dll) と版が食い違って読み込めません。" +
            "セキュリティソフトが DLL を隔離していないかも確かめてください。";

        public static string Title(NativeAudioStartException ex)
        {
            // The core_load_failed code takes priority over role and backend in both Title and
            // Message.
            if (ex.Code == "core_load_failed")
                return "音声エンジンを読み込めません";
            return ex.Role == AudioRoleId.Broadcast
                ? "配信・録音の出力を開始できません"
                : "音声機器を開始できません";
        }

        public static string Message(NativeAudioStartException ex)
        {
            if (ex.Code == "core_load_failed")
            {
                return
                    "音の処理をする部品 (音声エンジン) を読み込めなかったため、音声を開始できません。\n\n" +
                    ReinstallAdvice;
            }

            AppSetting settings = AppSetting.Instance;
            string asioHint = AsioHint(ex.Detail);

            // The broadcast ASIO message does not append the WASAPI alternative. Only the
            // non-broadcast ASIO branch does.
            if (ex.Role == AudioRoleId.Broadcast)
            {
                if (ex.Kind == AudioBackendKind.Asio)
                {
                    string detail = Named("配信用の ASIO 機器", settings.broadcastAudioSetting.asio.deviceName) + "を開けませんでした。";
                    detail += "\n\n別のアプリ (DAW など) がこの機器を使っていないか、サンプルレートの設定を確かめてください。配信にはモニターと別の機器を選んでください。";
                    if (asioHint != null)
                        detail += "\n\n" + asioHint;
                    return detail;
                }

                // A non-blank WASAPI device name wins. Otherwise the broadcast role's render
                // device name is used, and if that is blank too, Named falls back to the
                // default-device wording.
                string device = string.IsNullOrWhiteSpace(settings.wasapiSetting.deviceName)
                    ? settings.broadcastAudioSetting.wasapi.renderDeviceName
                    : settings.wasapiSetting.deviceName;
                return
                    Named("配信・録音の出力デバイス", device, "既定の出力デバイス") + "を開けませんでした。\n\n" +
                    "機器が接続されているか、Windows のサウンド設定で無効になっていないかを確かめてください。" +
                    "設定画面の「配信・録音出力」で別のデバイスを選ぶこともできます。";
            }

            // Any backend other than WASAPI goes to the ASIO branch.
            if (ex.Kind == AudioBackendKind.Wasapi)
            {
                AppSetting.RoleWasapiParams monitor = settings.monitorAudioSetting.wasapi;
                string capture = Named("マイク", monitor.captureDeviceName, "既定のマイク");
                string render = Named("スピーカー", monitor.renderDeviceName, "既定のスピーカー");
                return
                    $"Windows 標準の方式 (WASAPI) で、{capture} と {render} を開けませんでした。\n\n" +
                    "機器が接続されているか、Windows のサウンド設定で無効になっていないか、別のアプリが排他モードで使っていないかを確かめてください。設定画面で別の機器を選ぶこともできます。";
            }
            else
            {
                string detail = Named("ASIO 機器", settings.asioSetting.asioDeviceName) + "を開けませんでした。";
                detail += "\n\n別のアプリ (DAW など) がこの機器を使っていないか、サンプルレートの設定を確かめてください。";
                if (asioHint != null)
                    detail += "\n\n" + asioHint;
                detail += "\n\n" + WasapiAlternative;
                return detail;
            }
        }

        /// <summary>
        /// Blank-line separators become spaces so the message fits on a single line after the
        /// title.
        /// </summary>
        public static string BroadcastLine(NativeAudioStartException ex) =>
            Title(ex) + ": " + Message(ex).Replace("\n\n", " ");

        /// <summary>
        /// Any role other than Broadcast is labelled monitor. The result is audio_native_, the
        /// role, the lower-cased KindName and the code, joined by underscores.
        /// </summary>
        public static string TelemetryId(NativeAudioStartException ex) =>
            "audio_native_" +
            (ex.Role == AudioRoleId.Broadcast ? "broadcast" : "monitor") + "_" +
            NativeAudioStartException.KindName(ex.Kind).ToLowerInvariant() + "_" +
            ex.Code;

        public static string AsioHint(string detail)
        {
            if (string.IsNullOrEmpty(detail))
                return null;
            // Only the first ASE_ token in the detail is looked up. Example: a detail containing
            // "ASE_NotPresent" passes that token to AsioManager.AsioErrorCodeHint. An empty detail
            // or no match gives null.
            var m = System.Text.RegularExpressions.Regex.Match(detail, @"\bASE_[A-Za-z]+\b");
            return m.Success ? AsioManager.AsioErrorCodeHint(m.Value) : null;
        }

        /// <summary>
        /// A blank name yields the fallback, or the bare label if no fallback is given. Otherwise
        /// the name is quoted after the label.
        /// </summary>
        private static string Named(string what, string name, string fallback = null) =>
            string.IsNullOrWhiteSpace(name)
                ? (fallback ?? what)
                : what + "「" + name + "」";
    }
}
