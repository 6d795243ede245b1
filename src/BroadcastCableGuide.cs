using System;
using System.Collections.Generic;

namespace PribeZa;

/// <summary>
/// 配信出力 (WASAPI 選択) の機器が「仮想オーディオケーブル / SYNCROOM に受け渡す機器か」を
/// 判定し、設定画面の案内文を作る。判定は渡された名前だけで行う純粋ヘルパー。
///
/// 分類は 3 つ:
/// - VB-CABLE: "CABLE Input (VB-Audio Virtual Cable)" 系。送り側は「CABLE Input」、
///   受け側は「CABLE Output」。
/// - Voicemeeter: "Voicemeeter" を含む名前の機器。受け側の名前は名前規則から作れない。
/// - SYNCROOM: SYNCROOM のドライバー。同じ名前を送り側・受け側の両方に使う。
/// </summary>
internal static class BroadcastCableGuide
{
    public const string VbCableUrl = "https://vb-audio.com/Cable/";

    /// <summary>案内文から飛ぶマニュアル項目への参照。</summary>
    public const string ManualAnchor = "ほかのアプリワールドへ音を送る";

    /// <summary>列挙結果に該当無しのときの案内文。error ではなく「まずはこれ」の案内。</summary>
    public const string NotFoundMessage =
        "仮想オーディオケーブルが見つかりません。VB-CABLE (無料) を入れてから選んでください。" +
        "入れた後は「戻る」→「次へ」で一覧を読み直します (PC の再起動が要ることがあります)。" +
        "SYNCROOM を入れている場合は、そのドライバーも使えます。";

    public static BroadcastCableKind Classify(string? name)
    {
        // Null and empty names fall into Unknown, so callers can pass unfiltered device names.
        if (string.IsNullOrEmpty(name)) return BroadcastCableKind.Unknown;

        // SYNCROOM のドライバーは名前に「SYNCROOM Driver」を含むので、大文字小文字を
        // 問わず入っていれば当てる。
        if (name.Contains("SYNCROOM Driver", StringComparison.OrdinalIgnoreCase))
            return BroadcastCableKind.Syncroom;

        // Voicemeeter の機器名は「Voicemeeter Input」「Voicemeeter Out B1」など。
        if (name.Contains("Voicemeeter", StringComparison.OrdinalIgnoreCase))
            return BroadcastCableKind.Voicemeeter;

        // Both words are needed, so a name holding only "Cable" or only "VB-Audio" stays Unknown.
        // Syncroom and Voicemeeter are tested first, so a name matching them never reaches this
        // check.
        if (name.Contains("VB-Audio", StringComparison.OrdinalIgnoreCase) &&
            name.Contains("Cable", StringComparison.OrdinalIgnoreCase))
            return BroadcastCableKind.VbCable;

        return BroadcastCableKind.Unknown;
    }

    /// <summary>送り側 (描画機器) の名前から受け側 (録音機器) の名前を作る。
    /// VB-CABLE は「 (」より前の部分の最後の「Input」(大文字小文字を問わない) を「Output」に
    /// 1 か所だけ置き換え、末尾の「 (…)」はそのまま残す。
    /// SYNCROOM は役割を兼ねるので同名のまま。それ以外は null。</summary>
    public static string? ReceiveSideName(string? renderName)
    {
        // The null case is covered here: Classify returns Unknown for null, which returns null
        // below, so the null-forgiving use further down only runs on a VbCable name.
        BroadcastCableKind kind = Classify(renderName);
        if (kind == BroadcastCableKind.Syncroom) return renderName;
        // Voicemeeter の受け側 (Voicemeeter Out B1 など) は名前規則から作れないので作らない。
        if (kind != BroadcastCableKind.VbCable) return null;

        // Only the part before the first " (" is searched, so an "Input" inside the bracketed
        // suffix is never replaced.
        int lineSuffix = renderName!.IndexOf(" (", StringComparison.Ordinal);
        string baseName = lineSuffix >= 0 ? renderName[..lineSuffix] : renderName;
        // The last match is used, so for "CABLE Input" the result is "CABLE Output". A VB-Audio
        // name with no "Input" yields null.
        int i = baseName.LastIndexOf("Input", StringComparison.OrdinalIgnoreCase);
        if (i < 0) return null;

        // Example: "CABLE Input (VB-Audio Virtual Cable)" becomes "CABLE Output (VB-Audio Virtual
        // Cable)". The casing of the rest of the name is kept.
        return baseName[..i] + "Output" + baseName[(i + "Input".Length)..] +
            (lineSuffix >= 0 ? renderName[lineSuffix..] : "");
    }

    /// <summary>「使う」を押したあとの 1 行案内。受け側名が作れないときは一般的な読み方を書く。
    /// Voicemeeter だけ名前規則から受け側を作れないので、読み方の案内に分ける。</summary>
    public static string ReceiveSideMessage(string? renderName)
    {
        // This check must come before ReceiveSideName, because that method returns null for
        // Voicemeeter and would otherwise pick the generic text.
        if (Classify(renderName) == BroadcastCableKind.Voicemeeter)
            return "受け取る側のアプリでは、Voicemeeter の出力 (「Voicemeeter Out B1」など。" +
                "Voicemeeter のルーティングによります) を入力 (マイク) に選びます。";
        string? receiveName = ReceiveSideName(renderName);
        return receiveName != null
            ? $"受け取る側のアプリでは「{receiveName}」を入力 (マイク) に選びます。"
            : "受け取る側のアプリでは、ここで選んだ機器の受け取り側 (仮想ケーブルの出口) を入力 (マイク) に選びます。";
    }

    /// <summary>列挙された機器から「あれば勧める 1 つ」を index で返す。お勧めの順は
    /// 「CABLE Input」で始まる VB-CABLE → その他の VB-CABLE → SYNCROOM。
    /// 再生機器だけを対象にし、見つからなければ -1。devices = (名前, 再生機器か) の列。</summary>
    public static int RecommendIndex(IReadOnlyList<(string Name, bool IsRender)> devices)
    {
        int best = -1;
        int bestRank = int.MaxValue;
        for (int i = 0; i < devices.Count; i++)
        {
            var (name, isRender) = devices[i];
            // 送り側 (再生機器) 以外はお勧めに出さない (選んでも配信に使えないので)。
            if (!isRender) continue;
            // Lower rank wins. Unknown and Voicemeeter get int.MaxValue, which never beats the
            // initial bestRank, so they are never recommended.
            int rank = Classify(name) switch
            {
                BroadcastCableKind.VbCable =>
                    name.StartsWith("CABLE Input", StringComparison.OrdinalIgnoreCase) ? 0 : 1,
                BroadcastCableKind.Syncroom => 2,
                _ => int.MaxValue,
            };
            // The comparison is strict, so on equal rank the earliest device in the list is kept.
            if (rank < bestRank) { best = i; bestRank = rank; }
        }
        return best;
    }

    /// <summary>見つかった機器の 1 行案内 (正常系なので error にしない)。</summary>
    public static string SuggestMessage(string name) =>
        Classify(name) == BroadcastCableKind.Syncroom
            ? $"SYNCROOM のドライバー「{name}」が見つかりました。仮想オーディオケーブルとして使えます。"
            : $"仮想オーディオケーブル「{name}」が見つかりました。";
}
