/*
 * Holds the text and order for the output-target settings, with no WinUI dependency. It provides a
 * fixed title, a label, tooltip and key for each target, and a sentence that describes a route.
 * The Targets array sets the order in which the menu builder creates its toggles and later matches
 * them back to targets when it refreshes them.
 */
using System.Collections.Generic;

namespace PribeZa;

/// <summary>
/// 音声出力先の設定項目の文言と並び。WinUI を使わない側に置く。
/// </summary>
public static class AudioOutputRouteMenu
{
    public const string Title = "音声出力先";

    /// <summary>
    /// Values outside the three enum members map to an empty string here, as they do in ToolTip and
    /// Key.
    /// </summary>
    public static string Label(AudioOutputTarget target) => target switch
    {
        AudioOutputTarget.Monitor => "モニター（自分の耳に聴こえる）",
        AudioOutputTarget.Broadcast => "配信・録音（配信・録音にも載せる）",
        AudioOutputTarget.Others => "他のメンバー（同じルームのメンバーにも聴かせる）",
        _ => "",
    };

    public static string ToolTip(AudioOutputTarget target) => target switch
    {
        AudioOutputTarget.Monitor => "自分のヘッドホン・スピーカーに鳴らします。録音元が「モニター」の録音は、耳に聴こえる音をそのまま録ります",
        AudioOutputTarget.Broadcast => "配信 (OBS などへ渡す音) と、録音元が「配信」の録音に載せます",
        AudioOutputTarget.Others => "同じルームの他のメンバーへ送ります。ネットワークの遅れぶん相手には遅れて届きます",
        _ => "",
    };

    public static string Key(AudioOutputTarget target) => target switch
    {
        AudioOutputTarget.Monitor => "monitor",
        AudioOutputTarget.Broadcast => "broadcast",
        AudioOutputTarget.Others => "others",
        _ => "",
    };

    /// <summary>出所 <paramref name="what"/> が今どこへ出ているかを説明する文。</summary>
    public static string Describe(string what, AudioOutputRoute route)
    {
        if (!route.Any) return what + "は今どこにも出ていません (「…」→「音声出力先」で選べます)";

        // Destinations are listed in Monitor, Broadcast, Others order and joined with ・.
        var destinations = new List<string>(3);
        if (route.Monitor) destinations.Add("自分の耳");
        if (route.Broadcast) destinations.Add("配信・録音");
        if (route.Others) destinations.Add("他のメンバー");

        // The network-delay note is added only when Others is on; for example, Monitor plus Others
        // gives 自分の耳・他のメンバーに出ます followed by the note.
        string delayNote = route.Others ? "。ネットワークの遅れぶん相手には遅れて届きます" : "";
        return $"{what}は{string.Join("・", destinations)}に出ます{delayNote} (「…」→「{Title}」で変えられます)";
    }

    public static readonly AudioOutputTarget[] Targets =
    {
        AudioOutputTarget.Monitor,
        AudioOutputTarget.Broadcast,
        AudioOutputTarget.Others,
    };
}
