/*
 * Turns a delay breakdown into tooltip text through static functions that share no state. Build
 * writes a headline from the delay actually applied, then takes one of two forms. In the basis
 * form, AppendBasis derives the align-to amount and the voice lag in tenths of a millisecond so
 * the displayed parts subtract exactly. Otherwise Term writes a flat list of signed items. Both
 * forms end with AppendRedistributionNote, which adds a line only while the headline and the
 * breakdown total differ in whole milliseconds.
 */
namespace PribeZa;

/// <summary>
/// SYNC 込み遅延ツールチップの本文を、内訳（<see cref="SyncCorrectionBreakdown"/>）から組み立てる。
///
/// 参照表現の方針：
/// 計測は「フルメッシュ待ち」ではなく**参照1本**（自分の声 or 基準の相手）に
/// 切り替わる（<see cref="SyncCorrectionBreakdown.AlignSamples"/> 参照）。
/// そのため内訳も「そろえる先：X（Xのマイク）− 自分の声：（自分のマイク＋ネット遅延）」
/// の形で書く — 全員観測・平均・集計は前提にしない。
///
/// UI 型には依存しない（単体テストから丸ごと検証できるように）。
/// </summary>
public static class SyncCorrectionToolTipText
{
    /// <summary>
    /// 補正の内訳が無い時の表示。
    /// 相手側にはまだ音が届いていない可能性も示す。
    /// </summary>
    public static string Unavailable(bool isSelf)
        => isSelf
            ? "【配信の SYNC が OFF なので遅らせていません】"
            : "【配信の SYNC が OFF か、まだ音が届いていないので遅らせていません】";

    /// <summary>
    /// ツールチップ本文を組み立てる（各 UI に共通、見出しは <paramref name="shownSamples"/>）。
    ///
    /// 参照表現（<see cref="SyncCorrectionBreakdown.HasBasis"/>）：
    ///   【音をそろえるため Xms遅らせて再生します（配信・録音出力）】
    ///   内訳：そろえる先X − 自分の声Y（基準）［＋ VC … ＋手動 …］
    ///   そろえる先：（どこが基準か）
    ///   自分の声：…
    ///   （内訳の合計 Xms へ切り替え待ち）※見出しと内訳の合計が食い違う間だけ
    ///
    /// フォールバック（Basis 無し）：
    ///   内訳：ネット遅延X（基準）［＋自分のマイク …］［＋VC …］…
    /// </summary>
    public static string Build(int shownSamples, in SyncCorrectionBreakdown b, int sampleRate)
    {
        var sb = new System.Text.StringBuilder(112);

        string shown = FormatMs(shownSamples, sampleRate);

        // Any amount under 0.05 ms in magnitude formats as "0"; at 48000 Hz, 2 samples is about
        // 0.04 ms and takes this branch.
        if (shown == "0")
        {
            sb.Append("【遅延補正なし（配信・録音出力）】");
            // 補正なしでも、内訳に載る候補があれば表示する：
            // ・到着そろえ（AlignSamples）
            // ・マイク補正（MicOff）などが乗っている
            // ・そろえる先（Basis が乗った時だけ）
            var anyCandidate = (b.AlignSamples != 0)
                || (!b.IsSelf && b.MicOffsetSamples != 0)
                || b.VoiceChangerSamples != 0
                || b.ManualSamples != 0
                || b.CommonSamples != 0
                || (b.HasBasis && b.AlignToSamples != 0);
            // With nothing to list, only the headline is returned, with no trailing newline.
            if (!anyCandidate)
                return sb.ToString();
            sb.Append('\n');
        }
        else
        {
            // 見出しは実際に掛かっている遅れと 1:1。
            sb.Append("【音をそろえるため ").Append(shown).Append("ms遅らせて再生します（配信・録音出力）】\n");
        }

        if (b.HasBasis)
        {
            AppendBasis(sb, in b, sampleRate);
            AppendRedistributionNote(sb, shownSamples, in b, sampleRate);
            return sb.ToString();
        }

        // Basis 無し：項目を順に積む表現
        sb.Append("内訳：");
        // first: true prints the align amount with its own sign instead of a ＋/− prefix.
        Term(sb, "ネット遅延", b.AlignSamples, sampleRate, first: true);
        sb.Append('（').Append(ReferenceLabel(in b)).Append('）');

        // The mic offset is shown only for peers, matching TargetSamples, which leaves it out on
        // the self side.
        if (!b.IsSelf)
            Term(sb, "自分のマイク", b.MicOffsetSamples, sampleRate);
        if (b.VoiceChangerSamples != 0)
            Term(sb, "ボイスチェンジャー", b.VoiceChangerSamples, sampleRate);
        if (b.ManualSamples != 0)
            Term(sb, "手動補正", b.ManualSamples, sampleRate);
        // Common is subtracted in TargetSamples, so it is passed negated and prints after −.
        if (b.CommonSamples != 0)
            Term(sb, "全員共通", -b.CommonSamples, sampleRate);

        AppendRedistributionNote(sb, shownSamples, in b, sampleRate);
        return sb.ToString();
    }

    /// <summary>
    /// 見出し（<c>Xms遅らせて再生します</c>、実遅延）と内訳の合計が
    /// 食い違う間だけ添える説明（両方とも整数 ms へ丸めて比較）。
    /// </summary>
    private static void AppendRedistributionNote(
        System.Text.StringBuilder sb,
        int shownSamples,
        in SyncCorrectionBreakdown b,
        int sampleRate)
    {
        // Example at 48000 Hz: a total of 480 samples rounds to 10 ms, while a shown 504 samples
        // (10.5 ms) rounds away from zero to 11 ms, so the note is added.
        if (RoundMs(b.TargetSamples, sampleRate) != RoundMs(shownSamples, sampleRate))
            sb.Append("\n（内訳の合計 ").Append(FormatMs(b.TargetSamples, sampleRate))
              .Append("ms へ切り替え待ち）");
    }

    /// <summary>
    /// Basis 付きの内訳本体（最大 3 行）：
    ///   内訳：そろえる先12.3ms − 自分の声5ms（基準なし）＋手動補正1.7ms
    ///   そろえる先：相手の声（ネット遅延11.8ms＋相手のマイク0.5ms）
    ///   自分の声：ネット遅延4.5ms＋自分のマイク0.5ms
    ///
    /// そろえる先は退避（OriginShift）を差し引いた実効量、
    /// 声の遅れ＝そろえる先 − Core。VC・手動・全員共通は符号つきで後ろに足す。
    /// </summary>
    private static void AppendBasis(
        System.Text.StringBuilder sb,
        in SyncCorrectionBreakdown b,
        int sampleRate)
    {
        // 退避込みの実際のそろえる先（Core との差が声の遅れ）
        int target = System.Math.Max(0, Tenths(b.AlignToSamples, sampleRate) - Tenths(b.OriginShiftSamples, sampleRate));
        // Both amounts are converted to tenths before subtracting, so unless voiceLag is floored
        // at 0 the two figures on line one differ by exactly the core amount. Example at 48000 Hz:
        // AlignTo 590 samples → 123 tenths and Core 240 → 50, so the line reads 12.3ms − 7.3ms.
        int voiceLag = System.Math.Max(0, target - Tenths(b.CoreSamples, sampleRate));

        string selfLabel = b.IsSelf ? "自分の声" : "この人の声";
        string ownMic = b.IsSelf ? "自分のマイク" : "相手のマイク";

        // 1行目＝そろえる先と声の遅れ
        sb.Append("内訳：そろえる先").Append(FormatTenths(target)).Append("ms − ")
          .Append(selfLabel).Append(FormatTenths(voiceLag)).Append("ms");
        sb.Append('（').Append(ReferenceLabel(in b)).Append('）');

        if (b.VoiceChangerSamples != 0)
            Term(sb, "ボイスチェンジャー", b.VoiceChangerSamples, sampleRate);
        if (b.ManualSamples != 0)
            Term(sb, "手動補正", b.ManualSamples, sampleRate);
        if (b.CommonSamples != 0)
            Term(sb, "全員共通", -b.CommonSamples, sampleRate);

        // 2行目＝そろえる先の中身（この人自身が先ならトートロジーなので省略）
        if (!b.SlowestIsThis && target > 0)
        {
            // Reached only when the target is above 0 and this member is not itself the slowest
            // arrival; a slowest peer with no name gets a generic label.
            sb.Append("\nそろえる先：")
              .Append(b.SlowestIsSelf ? "自分の声" : (b.SlowestName ?? "相手") + "の声");
            sb.Append('（');
            AppendParts(sb, target, Tenths(b.SlowestMicSamples, sampleRate),
                b.SlowestIsSelf ? "自分のマイク" : "相手のマイク");
            sb.Append('）');
        }
        // 3行目＝声の中身。voiceLag が 0 なら出さない
        if (voiceLag > 0)
        {
            // The length is saved so the whole line, newline included, can be removed if
            // AppendParts writes nothing.
            int before = sb.Length;
            sb.Append('\n').Append(selfLabel).Append('：');
            if (!AppendParts(sb, voiceLag, Tenths(b.ArrivalMicSamples, sampleRate), ownMic))
                sb.Length = before; // 内訳が全部 0 なら行ごと捨てる
        }
    }

    /// <summary>
    /// 「ネット遅延X＋マイクY」を書く。マイク分は合計を超えないようクランプし、
    /// 両方 0 なら何も書かずに false を返す。
    /// </summary>
    private static bool AppendParts(System.Text.StringBuilder sb,
        int arrivalTenths, int micTenths, string micLabel)
    {
        // 負のネット遅延が出ないよう、マイク分を arrivalTenths 以下にクランプする
        int m = System.Math.Clamp(micTenths, 0, System.Math.Max(0, arrivalTenths));
        // m has been clamped into 0..arrival, so net is never negative. Example: arrival 45 tenths
        // with mic 60 becomes mic 45 and net 0, while an arrival of 0 writes nothing and returns
        // false.
        int net = arrivalTenths - m;
        if (net <= 0 && m <= 0)
            return false;
        sb.Append("ネット遅延").Append(FormatTenths(net))
          .Append("ms＋").Append(micLabel).Append(FormatTenths(m)).Append("ms");
        return true;
    }

    /// <summary>
    /// 10分の1 ms の整数（AwayFromZero 丸め）。
    /// 足し算の照合はこの単位で行う。
    /// </summary>
    private static int Tenths(int samples, int sampleRate)
        => (int)System.Math.Round(samples * 10000.0 / sampleRate, System.MidpointRounding.AwayFromZero);

    /// <summary>10分の1 ms の整数 → 表示文字列（例: 119 → "11.9"、71 → "7.1"、0 → "0"）。</summary>
    private static string FormatTenths(int tenths)
    {
        // Splits the magnitude into whole and tenth digits, then prefixes the U+2212 minus sign
        // for negatives, e.g. −119 → "−11.9".
        var body = System.Math.Abs(tenths) % 10 == 0
            ? (System.Math.Abs(tenths) / 10).ToString(System.Globalization.CultureInfo.InvariantCulture)
            : (System.Math.Abs(tenths) / 10).ToString(System.Globalization.CultureInfo.InvariantCulture)
              + "." + (System.Math.Abs(tenths) % 10).ToString(System.Globalization.CultureInfo.InvariantCulture);
        return tenths < 0 ? "−" + body : body;
    }

    /// <summary>
    /// どの基準に合わせているかの短いラベル（内訳本体の中に溶かす）。
    /// </summary>
    internal static string ReferenceLabel(in SyncCorrectionBreakdown b)
        => b.ReferenceKind switch
        {
            SyncReferenceKind.Peer when b.IsReferenceMember => "この人が基準",
            SyncReferenceKind.Peer when !string.IsNullOrEmpty(b.ReferenceName)
                => b.ReferenceName + "に合わせる",
            SyncReferenceKind.SelfBgm => "自分のBGMに合わせる",
            SyncReferenceKind.SelfMic => b.IsSelf ? "自分の声が基準" : "自分の声に合わせる",
            _ when b.ReferenceWaiting && !string.IsNullOrEmpty(b.ReferenceName)
                => b.ReferenceName + "を計測中",
            _ => "基準なし",
        };

    /// <summary>
    /// 符号つき項目を1つ追加する（<paramref name="first"/> の時は符号を付けず、値を符号のまま表示する）。
    /// </summary>
    private static void Term(
        System.Text.StringBuilder sb, string label, int samples, int sampleRate, bool first = false)
    {
        // Later items print their magnitude after a ＋ or − sign, so a negative value reads as a
        // subtraction.
        if (!first)
            sb.Append(samples < 0 ? "−" : "＋");
        sb.Append(label).Append(FormatMs(first ? samples : System.Math.Abs(samples), sampleRate)).Append("ms");
    }

    /// <summary>サンプル数 → 整数 ms（AwayFromZero 丸め）。</summary>
    private static int RoundMs(int samples, int sampleRate)
        => (int)System.Math.Round(samples * 1000.0 / sampleRate, System.MidpointRounding.AwayFromZero);

    /// <summary>サンプル数 → 0.1 ms 単位の表示文字列（整数なら小数なし、負は "−"）。</summary>
    internal static string FormatMs(int samples, int sampleRate)
    {
        // Rounds to one decimal and prints without a decimal when the result is whole: at 48000
        // Hz, 480 samples → "10" and 500 samples → 10.416… → "10.4"; negatives get the U+2212
        // sign.
        var ms = System.Math.Round(samples * 1000.0 / sampleRate, 1, System.MidpointRounding.AwayFromZero);
        var body = System.Math.Abs(ms).ToString(ms == System.Math.Round(ms) ? "0" : "0.0",
            System.Globalization.CultureInfo.InvariantCulture);
        return ms < 0 ? "−" + body : body;
    }
}
