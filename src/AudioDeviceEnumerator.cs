/*
 * Lists and looks up audio devices: ASIO driver names through NAudio, and active WASAPI endpoints
 * through MMDeviceEnumerator. Each method catches failures and returns an empty array or null
 * instead of throwing. ResolveEffectiveWasapiId chains the lookups: it tries a saved Id, then a
 * saved FriendlyName, then the default console endpoint.
 */
using System;
using System.Collections.Generic;
using NAudio.Wave;
using NAudio.CoreAudioApi;

namespace PribeZa
{
    public static class AudioDeviceEnumerator
    {
        // ASIO ドライバ名の列挙。失敗時は空配列。
        public static string[] GetDriverNames()
        {
            try
            {
                // Any exception from the driver listing, such as a missing registry key, gives an
                // empty list.
                return AsioOut.GetDriverNames();
            }
            catch
            {
                return Array.Empty<string>();
            }
        }

        /// <summary>ドライバが独自のコントロールパネルを持つかどうか (ドライバ名で判定)。</summary>
        public static bool HasInAppControlPanel(string driverName)
        {
            if (string.IsNullOrWhiteSpace(driverName)) return false;
            // Matching is by case-insensitive substring, so any driver name that contains either
            // word counts.
            return driverName.Contains("Yamaha", StringComparison.OrdinalIgnoreCase)
                || driverName.Contains("Steinberg", StringComparison.OrdinalIgnoreCase);
        }

        // WASAPI
        public readonly record struct WasapiDeviceInfo(string Id, string Name);

        public static WasapiDeviceInfo[] GetWasapiCaptureDevices()
            => GetWasapiDevices(DataFlow.Capture);

        public static WasapiDeviceInfo[] GetWasapiRenderDevices()
            => GetWasapiDevices(DataFlow.Render);

        /// <summary>
        /// Entries keep the enumerator's order, and duplicate FriendlyNames stay as separate
        /// entries with distinct Ids.
        /// </summary>
        private static WasapiDeviceInfo[] GetWasapiDevices(DataFlow flow)
        {
            try
            {
                var enumerator = new MMDeviceEnumerator();
                // 名前だけでなく Id も返す。同名デバイスがあっても Id で一意に開ける。
                var devices = enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active);
                var infos = new List<WasapiDeviceInfo>();
                foreach (var d in devices)
                {
                    infos.Add(new WasapiDeviceInfo(d.ID, d.FriendlyName));
                }
                return infos.ToArray();
            }
            catch
            {
                return Array.Empty<WasapiDeviceInfo>();
            }
        }

        /// <summary>既定の出力デバイスの Id。</summary>
        public static string? GetDefaultWasapiRenderDeviceId() => GetDefaultWasapiDeviceId(DataFlow.Render);
        /// <summary>既定の入力 (マイク) デバイスの Id。</summary>
        public static string? GetDefaultWasapiCaptureDeviceId() => GetDefaultWasapiDeviceId(DataFlow.Capture);

        private static string? GetDefaultWasapiDeviceId(DataFlow flow)
        {
            try
            {
                var enumerator = new MMDeviceEnumerator();
                using var device = enumerator.GetDefaultAudioEndpoint(flow, Role.Console);
                return device.ID; // デバイスを破棄する前に ID を文字列で取り出して返す
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Id (MMDevice.ID) でデバイスを探す。有効な状態のものだけ返す。</summary>
        public static MMDevice? FindWasapiDeviceById(string? id, DataFlow flow)
        {
            if (string.IsNullOrEmpty(id)) return null;
            try
            {
                var enumerator = new MMDeviceEnumerator();
                var device = enumerator.GetDevice(id); // 存在しない Id は例外
                // The device must also match the requested flow and be active. For example, a
                // render Id passed with DataFlow.Capture returns null.
                if (device != null && device.DataFlow == flow && device.State == DeviceState.Active)
                    return device;
            }
            catch (Exception)
            {
                // 存在しない Id / 未接続ドライバ
            }
            return null;
        }

        /// <summary>名前 (FriendlyName) でデバイスを探す。同名デバイスが並ぶと先頭の 1 個を返す。</summary>
        public static MMDevice? FindWasapiDeviceByName(string? name, DataFlow flow)
        {
            if (string.IsNullOrEmpty(name)) return null;
            try
            {
                var enumerator = new MMDeviceEnumerator();
                var devices = enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active);
                foreach (var d in devices)
                {
                    // == on strings is ordinal and case-sensitive, and the first match wins.
                    if (d.FriendlyName == name) return d;
                }
            }
            catch (Exception)
            {
                // 列挙に失敗
            }
            return null;
        }

        /// <summary>実際に使うデバイスの Id。保存 Id → 保存名 → 既定デバイスの順に解決する。</summary>
        public static string? ResolveEffectiveWasapiId(string? id, string? name, DataFlow flow)
        {
            // The name is used only when the Id is empty, unknown, of the wrong flow, or inactive.
            var device = FindWasapiDeviceById(id, flow) ?? FindWasapiDeviceByName(name, flow);
            if (device != null) return device.ID;
            try
            {
                // Falls back to the Console-role default endpoint, the same role
                // GetDefaultWasapiDeviceId uses.
                return new MMDeviceEnumerator().GetDefaultAudioEndpoint(flow, Role.Console).ID;
            }
            catch (Exception)
            {
                return null; // 有効なデバイスがない
            }
        }

        /// <summary>入力デバイスの FriendlyName 一覧。</summary>
        public static string[] GetWasapiCaptureDeviceNames()
        {
            try
            {
                var enumerator = new MMDeviceEnumerator();
                var devices = enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active);
                var names = new List<string>();
                foreach (var d in devices)
                {
                    names.Add(d.FriendlyName);
                }
                return names.ToArray();
            }
            catch
            {
                return Array.Empty<string>();
            }
        }
        /// <summary>出力デバイスの FriendlyName 一覧。</summary>
        public static string[] GetWasapiDeviceNames()
        {
            try
            {
                var enumerator = new MMDeviceEnumerator();
                var devices = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);
                var names = new List<string>();
                foreach (var d in devices)
                {
                    names.Add(d.FriendlyName);
                }
                return names.ToArray();
            }
            catch
            {
                return Array.Empty<string>();
            }
        }
    }
}
