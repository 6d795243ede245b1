/*
 * Warns when the chosen broadcast (WASAPI) render device is probably the same hardware as the
 * monitor ASIO driver, by comparing word sets taken from the two device names. ModelWords splits a
 * name into lowercase words and drops generic words. SharedModelWord first excludes render devices
 * that BroadcastCableGuide.Classify recognises as cables, then returns an ASIO word that also
 * appears in the render name. LikelySameHardware, ComboLabel and WarningMessage build on that
 * result.
 */
using System;
using System.Collections.Generic;

namespace PribeZa;

/// <summary>
/// 「配信出力 (WASAPI) はモニターと同じ機器ですか？」の警告の純粋判定。
/// モニターと同じ機器を配信出力に選ぶと、自分の声や BGM が 2 重に (配信側だけ遅れて)
/// 聞こえる。一致の判定は機器名の型番らしい語の一致だけで行い、仮想ケーブル類
/// (VB-CABLE / SYNCROOM / Voicemeeter) は対象外。
/// </summary>
internal static class BroadcastSameHardwareGuide
{
    public const string ComboLabel = "モニターと同じ機器かも";

    /// <summary>
    /// 機器名どうしが共有する型番語 (ASIO 側の語の並びで最初の共有語)。語は ASCII 英字
    /// 3 字以上の連続から汎用語 (<see cref="StopWords"/>) を除いたもの。
    /// WASAPI 側が仮想ケーブル類のとき、または一致が無ければ null。
    /// </summary>
    public static string? SharedModelWord(
        string asioDriverName, string wasapiRenderName)
    {
        if (string.IsNullOrEmpty(asioDriverName) ||
            string.IsNullOrEmpty(wasapiRenderName)) return null;
        // ケーブル/SYNCROOM/Voicemeeter は別機器 (共有語があっても対象外)。
        if (BroadcastCableGuide.Classify(wasapiRenderName) != BroadcastCableKind.Unknown)
            return null;
        // The render words are built once as a set, so each ASIO word costs one lookup. Example:
        // "Kestrel USB ASIO" and "Speakers (Kestrel USB Audio)" share only "kestrel", which is
        // returned.
        var renderWords = ModelWords(wasapiRenderName);
        foreach (var word in ModelWords(asioDriverName))
            if (renderWords.Contains(word)) return word;
        return null;
    }

    public static bool LikelySameHardware(
        string asioDriverName, string wasapiRenderName) =>
        SharedModelWord(asioDriverName, wasapiRenderName) is not null;

    /// <summary>警告文 (1 行)。</summary>
    public static string WarningMessage(string wasapiRenderName, string asioDriverName) =>
        $"「{wasapiRenderName}」はモニターの「{asioDriverName}」と同じ機器のようです。" +
        "配信の音も同じヘッドホンに出ると、" +
        "自分の声や BGM が 2 回 (配信の方が 50ms ほど遅れて) 聞こえます。" +
        "OBS などへ送るなら VB-CABLE などの仮想ケーブルを選んでください。" +
        "機器の設定 (TotalMix のループバックなど) でヘッドホンと別の出力へ回しているなら、このままで構いません。";

    /// <summary>一致を決める語の集合。英字 (ASCII) の連続で 3 字以上から、ドライバー・
    /// 端子種・汎用語 (<see cref="StopWords"/>) を除き、小文字にしたもの。</summary>
    internal static HashSet<string> ModelWords(string name)
    {
        var words = new HashSet<string>(StringComparer.Ordinal);
        int start = -1;
        // The loop runs one step past the end, so a word that reaches the end of the name is still
        // closed and checked when i == name.Length.
        for (int i = 0; i <= name.Length; i++)
        {
            // Only ASCII letters count, and digits end a word. For example, "XR18" gives no word
            // at all, because "XR" is only two letters.
            bool letter = i < name.Length && name[i] < 128 && char.IsLetter(name[i]);
            if (letter)
            {
                if (start < 0) start = i;
                continue;
            }
            // Runs shorter than three letters are dropped. Kept words are lowercased with the
            // invariant culture, so matching ignores case.
            if (start >= 0 && i - start >= 3)
            {
                string w = name[start..i].ToLowerInvariant();
                if (Array.IndexOf(StopWords, w) < 0) words.Add(w);
            }
            start = -1;
        }
        return words;
    }

    /// <summary>
    /// Entries must be lowercase, because they are compared ordinally against words that have
    /// already been lowercased.
    /// </summary>
    private static readonly string[] StopWords =
    [
        "asio", "usb", "audio", "driver", "drivers", "device", "devices", "speaker",
        "speakers", "headphone", "headphones", "headset", "output", "outputs", "input",
        "inputs", "line", "digital", "analog", "analogue", "interface", "series", "virtual",
        "built", "generic", "low", "latency", "high", "definition", "sound", "wdm", "wasapi",
        "for", "and", "the", "pro", "out", "monitor", "monitors", "main", "mix", "microsoft",
        "windows", "channel", "channels", "stereo", "multi", "bit", "khz",
    ];
}
