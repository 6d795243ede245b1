namespace PribeZa;

/// <summary>
/// Rules for sending the broadcast mix straight to OBS through the bundled plug-in: the name of the
/// receiving channel, where the plug-in goes, which OBS versions it supports, and the status lines
/// the settings page shows.
/// </summary>
public static class ObsDirectPolicy
{
    public const string DefaultChannel = "SyncueSong";
    const string PluginName = "syncuesong-obs-audio";
    /// <summary>The input kind the plug-in registers in OBS: the audio source that reads the channel.</summary>
    public static readonly string SourceKind = PluginName.Replace('-', '_');
    /// <summary>The plug-in is built against the OBS 28 (Qt 6) plug-in interface.</summary>
    static readonly Version MinimumObsVersion = new(28, 0);

    public enum PluginState { BundleMissing, NotInstalled, Outdated, Current }

    /// <summary>Letters, digits, '_' and '-' only.</summary>
    public static bool IsValidChannel(string? name) =>
        !string.IsNullOrEmpty(name) && name.All(c => char.IsAsciiLetterOrDigit(c) || c is '_' or '-');

    /// <summary>The channel to use: the trimmed name, or the default when it is empty or not valid.</summary>
    public static string NormalizeChannel(string? name)
    {
        string trimmed = name?.Trim() ?? "";
        return IsValidChannel(trimmed) ? trimmed : DefaultChannel;
    }

    public static string Describe(string? channel) => $"OBS ({NormalizeChannel(channel)})";

    public static string BusyMessage(string channel) =>
        $"OBS の受け口「{channel}」は別の送り手が使っています。もう一つの PribeZa を閉じるか、受け口の名前を変えてください";

    /// <summary>Plug-in folder under ProgramData, where OBS loads plug-ins for every user.</summary>
    public static string PluginTargetDir(string programDataDir) =>
        Path.Combine(programDataDir, "obs-studio", "plugins", PluginName);

    /// <summary>The leading "major.minor[.build]" of a ProductVersion such as "30.1.2" or "31.0.0-rc1".</summary>
    public static Version? ParseObsVersion(string? productVersion)
    {
        if (string.IsNullOrWhiteSpace(productVersion)) return null;
        string s = productVersion.Trim();
        int end = 0;
        while (end < s.Length && (char.IsAsciiDigit(s[end]) || s[end] == '.')) end++;
        string head = s[..end].Trim('.');
        if (!head.Contains('.')) head += ".0";
        return Version.TryParse(head, out var v) ? v : null;
    }

    public static bool IsSupportedObsVersion(Version? version) => version != null && version >= MinimumObsVersion;

    /// <summary>Bundled and installed copies compared by content: same is false when either is missing.</summary>
    public static PluginState DecidePluginState(bool bundled, bool installed, bool same) =>
        !bundled ? PluginState.BundleMissing
        : !installed ? PluginState.NotInstalled
        : same ? PluginState.Current
        : PluginState.Outdated;

    public static string ObsLine(bool found, Version? version, bool running)
    {
        if (!found) return running ? "OBS: 起動中 (インストール先は不明)" : "OBS: 見つかりません";
        string ver = version == null ? "版不明" : version.ToString();
        string support = version != null && !IsSupportedObsVersion(version) ? $"・{MinimumObsVersion.Major} 以上が必要" : "";
        return $"OBS {ver}{support} ({(running ? "起動中" : "停止中")})";
    }

    public static string PluginLine(PluginState state) => state switch
    {
        PluginState.Current => "プラグイン: 最新",
        PluginState.Outdated => "プラグイン: 古い版 (ガイドから入れ直してください)",
        PluginState.NotInstalled => "プラグイン: 未導入",
        _ => "プラグイン: 同梱ファイルがありません",
    };

    public static string StatusLine(bool running, bool receiving, bool readerSeen, double readerLatencyMs, long readerDropFrames, int sampleRate)
    {
        if (!running) return "OBS への送り: 停止中";
        if (!readerSeen) return "OBS への送り: 待機中 (OBS 側で受け取っていません)";
        string drops = readerDropFrames > 0 && sampleRate > 0
            ? $"、取りこぼし {readerDropFrames * 1000.0 / sampleRate:0} ms" : "";
        return receiving
            ? $"OBS への送り: 受信中 (遅れ {readerLatencyMs:0.0} ms{drops})"
            : $"OBS への送り: 止まっています{drops}";
    }
}
