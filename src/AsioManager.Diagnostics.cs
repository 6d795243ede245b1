using System.Text;

namespace PribeZa;

// AsioManager's readouts for the diagnostics and the MCP tools, the driver's control panel, and the
// text of a failed start with the advice for its ASIO error code.
public partial class AsioManager
{
    /// <summary>Callbacks left out of the statistics during the start-up warm-up window.</summary>
    public long ObservedAsioWarmupSkippedCallbacks => Interlocked.Read(ref asioWarmupSkippedCallbacks);

    /// <summary>The learned service period of the driver callbacks; null until it is learned.</summary>
    public double? ObservedAsioServicePeriodMs
    {
        get
        {
            long us = asioCallbackServicePeriod.ReadyServicePeriodUs;
            return us > 0 ? us / 1000.0 : null;
        }
    }

    /// <summary>Average number of buffer callbacks the driver delivers per service period.</summary>
    public double? ObservedAsioBlocksPerService
    {
        get
        {
            long services = asioCallbackServicePeriod.ServiceCount;
            long callbacks = Interlocked.Read(ref asioCallbackTotalForService);
            return services > 0 && callbacks > 0 ? (double)callbacks / services : null;
        }
    }

    /// <summary>Opens the driver's control panel for the configured ASIO device on its own thread.</summary>
    public void QueueControlPanelOpen()
    {
        var deviceName = appSetting.asioSetting.asioDeviceName;
        if (string.IsNullOrWhiteSpace(deviceName))
        {
            AppLog.Warn("Audio", "ASIO control panel requested without a device");
            return;
        }
        ShowControlPanel(deviceName);
    }

    /// <summary>Advice for one ASIO error code (ASE_...); null for codes without advice.</summary>
    public static string? AsioErrorCodeHint(string code) => code switch
    {
        "ASE_NotPresent" => "ASIO ドライバが機器を見つけられません (ASE_NotPresent)。機器の接続と電源、ドライバのインストールを確かめてください。",
        "ASE_HWMalfunction" => "機器が正しく応答しません (ASE_HWMalfunction)。機器をつなぎ直すか、再起動してください。",
        "ASE_InvalidParameter" => "ドライバが設定値を受け付けません (ASE_InvalidParameter)。バッファサイズやチャンネルの設定を見直してください。",
        "ASE_InvalidMode" => "ドライバが今の動作モードを受け付けません (ASE_InvalidMode)。サンプルレートやクロック源の設定を確かめてください。",
        "ASE_SPNotAdvancing" => "機器のサンプル位置が進みません (ASE_SPNotAdvancing)。クロック源の設定か、別のアプリが機器を使っていないかを確かめてください。",
        "ASE_NoClock" => "機器のクロックが得られません (ASE_NoClock)。サンプルレートとクロック源の設定を確かめてください。",
        "ASE_NoMemory" => "ドライバのメモリが足りません (ASE_NoMemory)。バッファサイズを小さくするか、PC を再起動してください。",
        _ => null,
    };

    /// <summary>
    /// Text for a failed start: the device, each message of the exception chain, and the advice for
    /// the first ASIO error code found in it.
    /// </summary>
    public static string FormatStartError(Exception error, string? instanceName = null)
    {
        var sb = new StringBuilder();
        var device = instanceName ?? AppSetting.Instance.asioSetting.asioDeviceName;
        if (!string.IsNullOrWhiteSpace(device))
            sb.Append("ASIO 機器: ").Append(device).Append('\n');
        string? hint = null;
        for (Exception? e = error; e != null; e = e.InnerException)
        {
            sb.Append(e.GetType().Name).Append(": ").Append(e.Message).Append('\n');
            var text = e.Data.Contains("ASIOError") ? e.Data["ASIOError"]?.ToString() + " " + e.Message : e.Message;
            var m = System.Text.RegularExpressions.Regex.Match(text ?? "", @"\bASE_[A-Za-z]+\b");
            if (hint == null && m.Success)
                hint = AsioErrorCodeHint(m.Value);
        }
        if (hint != null)
            sb.Append('\n').Append(hint);
        return sb.ToString().TrimEnd();
    }
}
