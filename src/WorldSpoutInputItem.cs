/*
 * Holds the per-item settings of a Spout video input in the world and converts them to and from
 * the string-valued item configuration. Every sender-name assignment passes through
 * NormalizeSenderName. The alpha and fit enums map to fixed lowercase storage strings, which parse
 * back with a fallback. Layout computes, for each fit mode, where a source frame is drawn and
 * which part of it is cut out. WorldSpoutInputStatus turns a receive state into a user-facing
 * sentence.
 */
using System;
using System.Text;

namespace PribeZa;

/// <summary>PC Native のワールドに表示する Spout 映像アイテムの状態。</summary>
internal sealed class WorldSpoutInputItemState : WorldItemState
{
    /// <summary>
    /// The limit is counted in UTF-8 bytes, not characters.
    /// </summary>
    public const int MaxSenderNameBytes = 255;

    private string senderName = "";

    public override WorldItemKind Kind => WorldItemKind.SpoutInput;
    public override bool AllowsFreeResize => true;

    /// <summary>この PC で選んだ Spout の送信元名。</summary>
    public string SenderName
    {
        get => senderName;
        // Every assignment, including one from configuration, is normalized, so the stored name
        // never holds control characters or exceeds 255 UTF-8 bytes.
        set => senderName = NormalizeSenderName(value);
    }

    public WorldSpoutAlphaMode AlphaMode { get; set; }
    public WorldSpoutFit Fit { get; set; }

    public override WorldItemConfiguration CreateConfiguration()
    {
        return WithBorder(new WorldItemConfiguration
        {
            SpoutSender = SenderName,
            SpoutAlpha = AlphaStorage(AlphaMode),
            SpoutFit = FitStorage(Fit),
        });
    }

    public override void ApplyConfiguration(WorldItemConfiguration config)
    {
        // A missing sender keeps the current name, and an unknown alpha or fit string keeps the
        // current enum value, so a partial configuration changes only what it names.
        if (config.SpoutSender is not null)
        {
            SenderName = config.SpoutSender;
        }
        AlphaMode = ParseAlpha(config.SpoutAlpha, AlphaMode);
        Fit = ParseFit(config.SpoutFit, Fit);
        ApplyBorder(config);
    }

    /// <summary>UI で入力された送信元名を制御文字のない UTF-8 表示名に正規化する。</summary>
    public static string NormalizeSenderName(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "";
        }
        var builder = new StringBuilder(value.Length);
        int bytes = 0;
        // Control runes are dropped. The first rune that would pass 255 bytes ends the loop, so a
        // name is never cut inside a character; for example, 100 three-byte characters keep 85 of
        // them, which is 255 bytes.
        foreach (var rune in value.EnumerateRunes())
        {
            if (Rune.IsControl(rune))
            {
                continue;
            }
            int runeBytes = rune.Utf8SequenceLength;
            if (bytes + runeBytes > MaxSenderNameBytes)
            {
                break;
            }
            bytes += runeBytes;
            builder.Append(rune.ToString());
        }
        return builder.ToString();
    }

    public static string AlphaStorage(WorldSpoutAlphaMode mode)
    {
        // Any mode other than Premultiplied or Opaque is stored as "straight".
        return mode switch
        {
            WorldSpoutAlphaMode.Premultiplied => "premultiplied",
            WorldSpoutAlphaMode.Opaque => "opaque",
            _ => "straight",
        };
    }

    public static WorldSpoutAlphaMode ParseAlpha(
        string? value,
        WorldSpoutAlphaMode fallback)
    {
        // Matching is exact and case-sensitive; null or unknown text returns the fallback.
        return value switch
        {
            "straight" => WorldSpoutAlphaMode.Straight,
            "premultiplied" => WorldSpoutAlphaMode.Premultiplied,
            "opaque" => WorldSpoutAlphaMode.Opaque,
            _ => fallback,
        };
    }

    public static string FitStorage(WorldSpoutFit fit)
    {
        // Any fit other than Outside or Stretch is stored as "inside".
        return fit switch
        {
            WorldSpoutFit.Outside => "outside",
            WorldSpoutFit.Stretch => "stretch",
            _ => "inside",
        };
    }

    public static WorldSpoutFit ParseFit(string? value, WorldSpoutFit fallback)
    {
        return value switch
        {
            "inside" => WorldSpoutFit.Inside,
            "outside" => WorldSpoutFit.Outside,
            "stretch" => WorldSpoutFit.Stretch,
            _ => fallback,
        };
    }

    /// <summary>表示方法に応じた描画先と切り出し矩形の計算。</summary>
    public static void Layout(
        WorldSpoutFit fit,
        double x,
        double y,
        double width,
        double height,
        int sourceWidth,
        int sourceHeight,
        out (double X, double Y, double Width, double Height) destination,
        out (double X, double Y, double Width, double Height) source)
    {
        // Sizes are raised to at least 1, so the scale divisions below never divide by zero.
        double sourceW = Math.Max(1, sourceWidth);
        double sourceH = Math.Max(1, sourceHeight);
        width = Math.Max(1, width);
        height = Math.Max(1, height);
        // Stretch and the default inside mode keep the whole source frame; only Outside replaces
        // it.
        source = (0, 0, sourceW, sourceH);

        switch (fit)
        {
            case WorldSpoutFit.Outside:
            {
                // Outside fills the target and crops the centred excess. For example, a 400×400
                // source in a 200×100 target gets scale 0.5 and the source rect (0, 100, 400,
                // 200).
                double scale = Math.Max(width / sourceW, height / sourceH);
                double cropWidth = Math.Min(sourceW, width / scale);
                double cropHeight = Math.Min(sourceH, height / scale);
                source = (
                    (sourceW - cropWidth) / 2,
                    (sourceH - cropHeight) / 2,
                    cropWidth,
                    cropHeight);
                destination = (x, y, width, height);
                break;
            }
            case WorldSpoutFit.Stretch:
                destination = (x, y, width, height);
                break;
            default:
            {
                // Inside shows the whole frame, centred. For example, 400×400 into 200×100 gives
                // scale 0.25 and a 100×100 destination at (x+50, y).
                double scale = Math.Min(width / sourceW, height / sourceH);
                double fittedW = sourceW * scale;
                double fittedH = sourceH * scale;
                destination = (
                    x + (width - fittedW) / 2,
                    y + (height - fittedH) / 2,
                    fittedW,
                    fittedH);
                break;
            }
        }
    }
}

internal readonly record struct WorldSpoutInputStatus(
    WorldSpoutInputState State,
    string SenderName = "",
    int Width = 0,
    int Height = 0,
    string Detail = "")
{
    /// <summary>
    /// Every field holds its default value.
    /// </summary>
    public static readonly WorldSpoutInputStatus Unknown = new(
        WorldSpoutInputState.Unknown,
        "",
        0,
        0,
        "");

    /// <summary>受信状態を説明する文を返す。</summary>
    public string Describe()
    {
        // Unlisted states, including Unknown, give an empty string. Unavailable appends Detail
        // only when Detail is non-empty.
        return State switch
        {
            WorldSpoutInputState.Receiving =>
                $"受信中: {SenderName}（{Width}×{Height}）",
            WorldSpoutInputState.NoSenders =>
                "この PC に Spout の送信元がありません",
            WorldSpoutInputState.SenderNotFound =>
                "送信元「" + SenderName + "」が見つかりません",
            WorldSpoutInputState.SelfOutput =>
                "このワールドの Spout 出力は取り込めません",
            WorldSpoutInputState.OtherAdapter =>
                "「" + SenderName + "」の映像を開けません。同じ GPU で動かしてください",
            WorldSpoutInputState.UnsupportedFormat =>
                "「" + SenderName + "」の映像の形式には対応していません",
            WorldSpoutInputState.Unavailable =>
                Detail.Length > 0 ? "Spout を使えません: " + Detail : "Spout を使えません",
            _ => "",
        };
    }
}
