namespace PribeZa;

/// <summary>
/// 音声の「出力先」1 種類分。
///
/// <para>
/// 全部で 3 種類。音声の出所ごとに、どの出力先へ出すかを選びます。
/// </para>
/// </summary>
public enum AudioOutputTarget
{
    /// <summary>自分のヘッドホン / スピーカーで自分の耳に聴かせる。</summary>
    Monitor,

    /// <summary>配信・録音。OBS などへ渡す音 &amp; 録音元「配信」の録音に載せる。</summary>
    Broadcast,

    /// <summary>同じルームの他のメンバーへ送る。ネットワーク分遅れる。</summary>
    Others,
}

/// <summary>
/// 音声出力先 3 種類の on/off。3 つとも立てられる ([モニター] [配信・録音] [他のメンバー])。
///
/// <para>
/// 音声の「出所」ごとに 1 つ持ちます。
/// </para>
/// </summary>
public readonly record struct AudioOutputRoute(bool Monitor, bool Broadcast, bool Others)
{
    /// <summary>3 つとも出す (既定)。</summary>
    public static AudioOutputRoute All => new(true, true, true);

    /// <summary>
    /// 旧設定の 2 項目 ([ローカル再生] と [参加者に送る]) から引き継ぐ。
    /// ローカル再生は 「モニター」と 「配信・録音」、参加者に送るは 「他のメンバー」に当たります。
    /// </summary>
    public static AudioOutputRoute FromLegacy(bool localPlayback, bool sendToOthers) =>
        new(localPlayback, localPlayback, sendToOthers);

    /// <summary>自分の機械に出る先 (耳または配信・録音) があるか。</summary>
    public bool Local => Monitor || Broadcast;

    /// <summary>どこかへ出ているか。</summary>
    public bool Any => Monitor || Broadcast || Others;

    /// <summary>既定 (3 つとも出す) から出力先を変えているか。</summary>
    public bool IsChanged => !Monitor || !Broadcast || !Others;

    /// <summary>
    /// Returns a copy with one destination switched; the record is immutable, so callers must store
    /// the result. An unknown target returns the route unchanged.
    /// </summary>
    public AudioOutputRoute With(AudioOutputTarget target, bool on) => target switch
    {
        AudioOutputTarget.Monitor => this with { Monitor = on },
        AudioOutputTarget.Broadcast => this with { Broadcast = on },
        AudioOutputTarget.Others => this with { Others = on },
        _ => this,
    };

    /// <summary>
    /// Reads one destination's flag. An unknown target reads as off, so a menu item for it would
    /// show unchecked.
    /// </summary>
    public bool Get(AudioOutputTarget target) => target switch
    {
        AudioOutputTarget.Monitor => Monitor,
        AudioOutputTarget.Broadcast => Broadcast,
        AudioOutputTarget.Others => Others,
        _ => false,
    };

    /// <summary>
    /// Builds a compact log form such as "monitor+others", or "none" when nothing is on.
    /// </summary>
    public override string ToString()
    {
        if (!Any) return "none";
        // The first name takes no "+" prefix, so each later name checks whether text is already
        // there.
        string s = "";
        if (Monitor) s = "monitor";
        if (Broadcast) s += (s.Length > 0 ? "+" : "") + "broadcast";
        if (Others) s += (s.Length > 0 ? "+" : "") + "others";
        return s;
    }
}
