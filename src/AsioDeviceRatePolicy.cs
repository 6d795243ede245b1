/*
 * Keeps the audio core fixed at 48 kHz and treats only the device rate as a choice. Helpers map
 * that choice to UI indices and labels, migrate older settings and format latency and mismatch
 * messages. Only 44.1, 88.2 and 96 kHz count as convertible device rates.
 */
using System.Globalization;

namespace PribeZa;

/// <summary>
/// 音声コアの出力サンプリングレートを、どのデバイスでも 48kHz に固定する方針の判断。
///
/// 音声コアを 44.1kHz など別のレートへ変えると、Opus のエンコーダ・デコーダ
/// (48kHz 固定) を含むすべての経路へリサンプル処理を入れることになり、
/// 遅れとサンプルずれの原因になる。そのため 48kHz だけで動くようにしている。
///
/// ただし機器を 48kHz にできないケースがあるので、そのときは機器のレートで開いたものを
/// 48kHz へ変換して取り込む。変換は数 ms の遅れになる。
/// </summary>
public static class AsioDeviceRatePolicy
{
    /// <summary>音声コアの出力サンプリングレート (Hz)。</summary>
    public const int AppSampleRate = 48000;

    /// <summary>
    /// 機器のレートで開いて 48kHz に変換できるレートか。
    /// </summary>
    public static bool IsConvertible(int rate)
        => rate == 44100 || rate == 88200 || rate == 96000;

    /// <summary>設定値 (0 = 自動、48000、44100、96000、88200) から選択肢の番号へ直す。</summary>
    public static int ChoiceToIndex(int rate)
    {
        int i = System.Array.IndexOf(Choices, rate);
        // An unknown rate maps to index 0, the automatic choice.
        return i >= 0 ? i : 0;
    }

    /// <summary>
    /// An out-of-range index yields 0, which means automatic.
    /// </summary>
    public static int IndexToChoice(int index) => index >= 0 && index < Choices.Length ? Choices[index] : 0;

    public static string ChoiceLabel(int rate) => rate switch
    {
        0 => "自動 (48kHz を優先、駄目なら機器に合わせて変換)",
        48000 => "48kHz",
        var r => FormatKHz(r) + " (48kHz へ変換、数 ms 遅れる)",
    };

    /// <summary>
    /// 設定値と、最後に開けたデバイスのレートから、音声コアへ要求するレートと
    /// 機器と音声コアの間を固定で変換するレートを決め直す。
    /// 旧実装は設定で機器のレートを選んでいたので、そのキーが残っている設定は
    /// キーを置き換えて取り込んでいた。
    /// </summary>
    public static (int sampleRate, int deviceSampleRate) MigrateLegacy(int sampleRate, int deviceSampleRate)
    {
        // 最後に開けた機器のレートが情報として残っているときだけ復元する
        int device = System.Array.IndexOf(Choices, deviceSampleRate) >= 0 ? deviceSampleRate : 0;
        // The returned core rate is always AppSampleRate. Examples: (48000, 96000) keeps device
        // 96000, (44100, 0) becomes (48000, 44100), and a device rate not in Choices is dropped to
        // 0.
        if (sampleRate == AppSampleRate) return (AppSampleRate, device);
        // 自動以外 (44.1 / 88.2 / 96k) を手で選んでいたなら、そのレートの機器を使っていた
        // ケースが多いので、機器はそのレートで開く
        if (device == 0 && IsConvertible(sampleRate)) device = sampleRate;
        return (AppSampleRate, device);
    }

    public static double LatencyMs(double latencyCoreFrames, int coreRate)
        => coreRate <= 0 ? 0 : latencyCoreFrames * 1000.0 / coreRate;

    /// <summary>診断画面向けの短い説明。</summary>
    public static string Describe(int deviceRate, int coreRate, bool convert, double latencyCoreFrames)
    {
        if (deviceRate <= 0) return "";
        if (!convert) return FormatKHz(deviceRate) + " で開いています (変換なし)";
        double ms = LatencyMs(latencyCoreFrames, coreRate);
        return $"{FormatKHz(deviceRate)} で開いて {FormatKHz(coreRate)} へ変換しています (遅れ +{ms.ToString("0.0", CultureInfo.InvariantCulture)} ms)";
    }

    /// <summary>
    /// ドライバ・コントロールパネル側のサンプルレートが 48kHz でないときの案内。
    /// <paramref name="conversionAllowed"/> が true なら変換経路が使える場合を案内する。
    /// </summary>
    public static string MismatchAdvice(double current, bool conversionAllowed)
    {
        int cur = (int)System.Math.Round(current);
        // Within 1 Hz of 48000 counts as a match, and null means no advice is shown.
        if (System.Math.Abs(current - AppSampleRate) <= 1.0) return null;

        string head = "▶ ドライバは現在 " + FormatKHz(cur) + " で動作しています。";
        // The convertible wording is used only when conversion is allowed and the rounded rate is
        // 44.1, 88.2 or 96 kHz.
        if (conversionAllowed && IsConvertible(cur))
            return head + FormatKHz(cur) + " の機器はネイティブ音声コアで 48kHz へ変換して開けますが、今回はネイティブ音声コアで開けませんでした。\n" +
                   "\u3000 機器を 48kHz にすると、ネイティブ音声コアを使わない経路でも開けます";
        string allowed = conversionAllowed ? "44.1 / 48 / 88.2 / 96kHz" : "48kHz";
        return head + "SyncueSong が ASIO を開けるのは " + allowed + " です。デバイス側を 48kHz に変更してください" +
               (conversionAllowed ? " (44.1kHz などでも開けますが、48kHz のほうが遅れが少なくなります)" : "");
    }

    /// <summary>イベントログ向けの遅延表記。</summary>
    public static double? BufferMs(int frames, int rate)
        => frames > 0 && rate > 0 ? frames * 1000.0 / rate : null;

    public static string FormatKHz(int hz)
    {
        if (hz <= 0) return "不明";
        // Whole kHz values print without decimals; others print with up to three decimals in
        // invariant culture, e.g. 44100 → 44.1kHz and 88200 → 88.2kHz.
        return hz % 1000 == 0
            ? (hz / 1000).ToString(CultureInfo.InvariantCulture) + "kHz"
            : (hz / 1000.0).ToString("0.###", CultureInfo.InvariantCulture) + "kHz";
    }

    /// <summary>
    /// UI の選択肢。
    /// </summary>
    public static readonly int[] Choices = { 0, 48000, 44100, 96000, 88200 };
}
