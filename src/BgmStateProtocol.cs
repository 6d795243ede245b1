/*
 * Turns BGM playback state into UDP datagrams and back, and checks each received field. On the
 * send side, BuildDatagram calls Encode, which shortens the title until the MessagePack payload
 * fits the budget, then wraps that payload in an AudioPacket behind a route byte. On the receive
 * side, TryDecode takes only the inner payload. It checks the payload's size and array header,
 * deserializes it with depth-limited untrusted options, and turns every out-of-range optional
 * field into null instead of clamping it. ContentEquals and the metronome, voice-lag and build-rev
 * helpers then read the normalized values, and only the read-only serializer options are shared.
 */
using MessagePack;

namespace PribeZa;

/// <summary>
/// BGM 再生状態を同室へ複製するための wire 形式。
///
/// wire 形: UDP datagram = route 1 byte + MessagePack の AudioPacket
/// { Kind = 131, Payload = BgmStateMessage の MessagePack }。
/// 値域・上限・正規化・同等性は下記に固定する (純関数)。
/// </summary>
public static class BgmStateProtocol
{
    /// <summary>
    /// 応答機の welcome capability bit: BGM Follow 対応の表示。
    /// </summary>
    public const byte CapabilityBgmFollow = 4;

    /// <summary>受信ペイロードのバイト数上限。</summary>
    public const int MaxPayloadBytes = 1400;

    /// <summary>UDP datagram のバイト予算。超過時はタイトルを切り詰める。</summary>
    public const int DatagramBudgetBytes = 1200;

    /// <summary>送信側タイトル上限 — 受信上限 (<see cref="MaxTitleChars"/>) より控えめに保つ。</summary>
    public const int MaxSendTitleChars = 120;

    /// <summary>タイトル文字数の上限。</summary>
    public const int MaxTitleChars = 256;

    /// <summary>拡張子ドット込みの上限文字数。</summary>
    public const int MaxExtLength = 12;

    /// <summary>フレーム数の上限。</summary>
    private const long MaxFrames = 66_355_200_000L;

    /// <summary>ファイル容量上限 (1 TiB)。</summary>
    private const long MaxFileBytes = 1_099_511_627_776L;

    /// <summary>Build revs kept per segment nibble and per VC nibble (4 bits each, see <see cref="BuildRevByte"/>).</summary>
    public const int SegModulo = 16;
    /// <summary>
    /// Matches the 4-bit VC nibble: a VC rev of 16 wraps to 0 in BuildRevByte and VcNibble, because
    /// 16 &amp; 0xF is 0.
    /// </summary>
    public const int VcModulo = 16;

    /// <summary>build 入力種別 — 不明。</summary>
    public const byte BuildInputInexact = 0;
    /// <summary>build 入力種別 — 復号済みバッファ。</summary>
    public const byte BuildInputDecoded = 1;
    /// <summary>build 入力種別 — 復号前ストリーム。</summary>
    public const byte BuildInputFreshStream = 2;

    /// <summary>
    /// capability 上の追従対応判定 (純関数)。capabilities が既知で、
    /// BGM Follow ビットが立っている場合だけ true。
    /// </summary>
    public static bool SupportsBgmFollow(bool capabilitiesKnown, byte capabilities)
        => capabilitiesKnown && (capabilities & CapabilityBgmFollow) != 0;

    /// <summary>
    /// 受信側が応答するのは v2 以上かつ追従を許可した送信機からの <c>follow_req</c> だけ。
    /// </summary>
    public static bool AnswersFollowRequests(BgmStateMessage message)
        => message.Version is >= 2 && message.FollowAllowed;

    /// <summary>
    /// BgmStateMessage を MessagePack に符号化する。サイズ予算はタイトルで調整する。
    /// </summary>
    public static byte[] Encode(BgmStateMessage message)
    {
        // 送信上限へ先に切り詰めてから符号化する。
        message.Title = NormalizeTitle(message.Title, MaxSendTitleChars);
        // Encode writes the trimmed title back into the caller's message, so the caller's Title
        // changes too.
        var array = MessagePackSerializer.Serialize(message);
        // 予算に収まるまでタイトルを半分ずつ切り詰める。
        while (array.Length > DatagramBudgetBytes - 64 && message.Title.Length > 0)
        {
            // Halving keeps a title's shape when a long title only slightly overflows. For
            // example, if 120 chars serialize to 1300 bytes, the title drops to 60 chars, then 30,
            // and so on until it fits.
            message.Title = message.Title[..(message.Title.Length / 2)];
            // The whole message is serialized again on each pass, because only the new byte count
            // shows whether the budget is met.
            array = MessagePackSerializer.Serialize(message);
        }
        // If the title is already empty and the message is still over 1136 bytes, the oversized
        // array is returned anyway.
        return array;
    }

    /// <summary>送信する datagram 一式 (route 1 byte + AudioPacket MessagePack, Kind=131)。</summary>
    public static byte[] BuildDatagram(BgmStateMessage message)
    {
        // Encode may shorten message.Title before the packet is built.
        var payload = Encode(message);
        // The encoded state goes in as the payload of an AudioPacket of kind 131, stamped with
        // AudioPacket.NowUs, and that packet is serialized as a whole.
        var packet = MessagePackSerializer.Serialize(new AudioPacket(131, payload, 0, 0, AudioPacket.NowUs));
        var datagram = new byte[packet.Length + 1];
        // The datagram is one byte longer than the packet, and the route byte takes index 0, ahead
        // of the copied packet.
        datagram[0] = 97;
        Buffer.BlockCopy(packet, 0, datagram, 1, packet.Length);
        return datagram;
    }

    /// <summary>
    /// wire を復号して正規化する。形式違反は false を返す。
    /// 値域外のフィールドは null に落とす。
    /// </summary>
    public static bool TryDecode(ReadOnlyMemory<byte> data, out BgmStateMessage? message)
    {
        message = null;
        // The lower bound rejects a lone header byte. The 1400-byte limit is above the 1200-byte
        // send budget, so payloads a little larger than this code sends are still accepted.
        if (data.Length < 2 || data.Length > MaxPayloadBytes)
            return false;
        var bytes = data.Span;
        var lead = bytes[0];
        // data must be the inner payload, not the datagram. Its first byte must be a MessagePack
        // fixarray (0x90–0x9f) or array16 (0xdc) header, and any other lead byte, including
        // array32, is rejected before deserialization.
        if (!((lead >= 0x90 && lead <= 0x9f) || lead == 0xdc))
            return false;
        BgmStateMessage? value;
        int consumed;
        try
        {
            // consumed reports how many bytes the deserializer read, and the next line uses it to
            // reject trailing bytes.
            value = MessagePackSerializer.Deserialize<BgmStateMessage?>(data, UntrustedOptions, out consumed);
            if (consumed != data.Length) return false;
        }
        catch
        {
            // Any deserializer exception, such as a depth-limit hit or malformed data, makes the
            // decode fail instead of being thrown.
            return false;
        }
        // A version below 1 makes the whole message invalid, not just one field.
        if (value is null || value.Version < 1) return false;
        // A wrong-sized ID rejects the whole message, while every other bad field only becomes
        // null.
        if (!IsIdOrEmpty(value.AudioId) || !IsIdOrEmpty(value.SoundId)) return false;
        // Empty IDs become null so that later code sees a single "no ID" form.
        if (value.AudioId is { Length: 0 }) value.AudioId = null;
        if (value.SoundId is { Length: 0 }) value.SoundId = null;
        value.Ext = NormalizeExt(value.Ext);
        value.Title = NormalizeTitle(value.Title, MaxTitleChars);
        // A size of 0 is treated as unknown.
        value.ByteSize = InRange(value.ByteSize, 1, MaxFileBytes);
        value.SoundBytes = InRange(value.SoundBytes, 1, MaxFileBytes);
        value.DurationFrames = InRange(value.DurationFrames, 0, MaxFrames);
        value.SegStart = InRange(value.SegStart, 0, MaxFrames);
        // SampleRate must be normalized before the voice-lag check, which depends on it. At 48000
        // Hz the lag limit is 550 × 48000 / 1000 = 26400 frames, and with no valid rate the limit
        // is -1, so every lag is dropped.
        value.SampleRate = InRange(value.SampleRate, 8_000, 384_000);
        // 声ラグは 0〜550ms 相当のフレーム数のみ受理する (サンプルレート不明なら捨てる)。
        value.VoiceLagFrames = InRange(value.VoiceLagFrames, 0, value.SampleRate is { } sr ? (int)MaxVoiceLagFrames(sr) : -1);
        // Only bases 0, 1 and 2 are kept.
        value.VoiceLagBasis = value.VoiceLagBasis is < 3 ? value.VoiceLagBasis : null;
        // NaN and infinity fail IsFinite, so they become null like any speed outside 0.25–4.
        value.Speed = value.Speed is { } sp && double.IsFinite(sp) && sp >= 0.25 && sp <= 4
            ? sp : (double?)null;
        value.KeySemitones = InRange(value.KeySemitones, -24, 24);
        // Unit allows values up to 4, not only up to 1.
        value.VcAmount = Unit(value.VcAmount);
        value.VcFundamental = Unit(value.VcFundamental);
        value.VcCore = Unit(value.VcCore);
        value.VcPresence = Unit(value.VcPresence);
        value.VcSide = Unit(value.VcSide);
        value.SongChannels = InRange(value.SongChannels, 1, 64);
        value.ProgramChannels = InRange(value.ProgramChannels, 1, 64);
        value.SendChannels = InRange(value.SendChannels, 1, 64);
        value.BuildChainStart = InRange(value.BuildChainStart, 0, MaxFrames);
        // BuildLap only has to be non-negative.
        value.BuildLap = InRange(value.BuildLap, 0, int.MaxValue);
        // Only the three known build input kinds are kept.
        value.BuildInput = value.BuildInput is <= 2 ? value.BuildInput : null;
        value.MetronomeBpm = value.MetronomeBpm is { } bpm && double.IsFinite(bpm) && bpm >= 30 && bpm <= 300
            ? bpm : (double?)null;
        // The start time must lie between 0 and one day, measured in seconds.
        value.MetronomeStartSec = value.MetronomeStartSec is { } at && double.IsFinite(at) && at >= 0 && at <= 86_400
            ? at : (double?)null;
        value.MetronomeBeatsPerBar = InRange(value.MetronomeBeatsPerBar, 1, 8);
        value.MetronomeVolume = value.MetronomeVolume is { } mv && float.IsFinite(mv) && mv >= 0 && mv <= 1
            ? mv : (float?)null;
        // message is set only here, so on every false return it stays null.
        message = value;
        return true;
    }

    /// <summary>
    /// 状態の等価判定。version は比較しない。
    /// </summary>
    public static bool ContentEquals(BgmStateMessage a, BgmStateMessage b) =>
        a.State == b.State
        && BytesEqual(a.AudioId, b.AudioId)
        && BytesEqual(a.SoundId, b.SoundId)
        && a.Ext == b.Ext
        && a.ByteSize == b.ByteSize
        && a.SoundBytes == b.SoundBytes
        && a.Title == b.Title
        && a.DurationFrames == b.DurationFrames
        && a.SampleRate == b.SampleRate
        && a.Speed == b.Speed
        && a.KeySemitones == b.KeySemitones
        && a.VcAmount == b.VcAmount
        && a.VcFundamental == b.VcFundamental
        && a.VcCore == b.VcCore
        && a.VcPresence == b.VcPresence
        && a.VcSide == b.VcSide
        && a.SongChannels == b.SongChannels
        && a.ProgramChannels == b.ProgramChannels
        && a.SendChannels == b.SendChannels
        && a.SegStart == b.SegStart
        && a.FollowAllowed == b.FollowAllowed
        && a.OfferTransfer == b.OfferTransfer
        && a.VoiceLagFrames == b.VoiceLagFrames
        && (byte?)a.VoiceLagBasis == (byte?)b.VoiceLagBasis
        && a.BuildRev == b.BuildRev
        && a.BuildChainStart == b.BuildChainStart
        && a.BuildLap == b.BuildLap
        && (byte?)a.BuildInput == (byte?)b.BuildInput
        && a.MetronomeBpm == b.MetronomeBpm
        && a.MetronomeStartSec == b.MetronomeStartSec
        && a.MetronomeBeatsPerBar == b.MetronomeBeatsPerBar
        && a.MetronomeVolume == b.MetronomeVolume
        && a.MetronomeAudible == b.MetronomeAudible;

    /// <summary>
    /// メトロノームの拍グリッド取得。無効・欠損・サンプルレート不明は false。
    /// gain は音量の二乗。
    /// </summary>
    public static bool TryGetMetronomeGrid(BgmStateMessage m, int sampleRate, out double startFrame, out double framesPerBeat, out int beatsPerBar, out float gain)
    {
        // The outputs are zero, with 4 beats per bar, whenever the grid is unavailable.
        startFrame = 0;
        framesPerBeat = 0;
        beatsPerBar = 4;
        gain = 0;
        // MetronomeAudible must be exactly true, so null counts as off, and all four metronome
        // fields must be present.
        if (m.MetronomeAudible != true || m.MetronomeBpm is not { } bpm || m.MetronomeStartSec is not { } at
            || m.MetronomeBeatsPerBar is not { } bar || m.MetronomeVolume is not { } volume || sampleRate <= 0) return false;
        // For example, a start at 2.5 s at 48000 Hz gives frame 120000.
        startFrame = at * sampleRate;
        // At 120 BPM and 48000 Hz, 48000 × 60 / 120 = 24000 frames per beat. The value stays a
        // double, so fractional beat lengths keep their precision.
        framesPerBeat = sampleRate * 60d / bpm;
        beatsPerBar = bar;
        // Squaring the volume makes low settings quieter: a volume of 0.5 gives a gain of 0.25.
        gain = volume * volume;
        return true;
    }

    /// <summary>
    /// 声ラグの上限 = 550ms のフレーム数。sampleRate 不明は -1。
    /// </summary>
    public static long MaxVoiceLagFrames(int sampleRate) => sampleRate <= 0
        ? -1
        : 550L * sampleRate / 1000;

    /// <summary>
    /// 声ラグ (ms) をフレーム数に変換する — 値域外 (0〜550ms 以外) やサンプルレート不明は null。
    /// </summary>
    public static int? VoiceLagFramesFromMs(int lagMs, int sampleRate) => lagMs < 0 || lagMs > 550 || sampleRate <= 0
        ? null
        : (int)Math.Round(lagMs * (double)sampleRate / 1000.0, MidpointRounding.AwayFromZero);

    /// <summary>
    /// 送信機が宣言した声ラグ (ms)。basis=1 かつ 550ms 以内のフレーム数のみを受理し、
    /// それ以外は false。
    /// </summary>
    public static bool TryGetDeclaredVoiceLagMs(BgmStateMessage message, out double lagMs)
    {
        // -1 is the value returned on every failure.
        lagMs = -1d;
        // Only basis 1 is accepted, and the frame count is checked against the same 550 ms limit
        // that TryDecode uses.
        if (message.VoiceLagBasis is not 1
            || message.VoiceLagFrames is not { } frames || frames < 0
            || message.SampleRate is not { } sampleRate || sampleRate <= 0
            || frames > (int)MaxVoiceLagFrames(sampleRate)) return false;
        // For example, 24000 frames at 48000 Hz gives 500 ms.
        lagMs = frames * 1000.0 / sampleRate;
        return true;
    }

    /// <summary>
    /// build 入力種別の表示名 (0/1/2 以外は unknown)。
    /// </summary>
    public static string BuildInputName(byte? input) => input switch
    {
        BuildInputInexact => "inexact",
        BuildInputDecoded => "decoded",
        BuildInputFreshStream => "fresh-stream",
        _ => "unknown",
    };

    /// <summary>
    /// Unlike BuildRevByte, segRev keeps all its bits above the low nibble. With seg 18 and vc 3
    /// the result is 291, yet SegNibble(291) reads back 2.
    /// </summary>
    public static uint ComposeBuildRev(uint segRev, uint vcRev) => (segRev << 4) | (vcRev & 0xFu);

    /// <summary>seg/vc の下位 4bit を 1 byte に詰める。</summary>
    public static byte BuildRevByte(uint segRev, uint vcRev) =>
        (byte)(((segRev & 0xF) << 4) | (vcRev & 0xF));

    /// <summary>build rev の seg 側 4bit。</summary>
    public static int SegNibble(uint buildRev) => (int)((buildRev >> 4) & 0xF);

    /// <summary>
    /// Reads bits 0–3, the nibble where both packers place vcRev.
    /// </summary>
    public static int VcNibble(uint buildRev) => (int)(buildRev & 0xF);

    /// <summary>
    /// Unknown state values include the raw number, so they stay visible.
    /// </summary>
    public static string StateName(byte state) => state switch
    {
        0 => "stopped",
        1 => "playing",
        2 => "paused",
        3 => "fading",
        _ => $"unknown({state})",
    };

    /// <summary>
    /// タイトル正規化: Trim → 制御文字除去 → 文字数上限で切る。
    /// maxChars は送信側が上限を下げたい場合に指定する。
    /// </summary>
    public static string NormalizeTitle(string title, int maxChars = MaxTitleChars)
    {
        // Null, empty and all-whitespace titles all become "".
        if (string.IsNullOrWhiteSpace(title)) return "";
        var builder = new System.Text.StringBuilder(Math.Min(title.Length, maxChars));
        // Trimming first means leading spaces do not count against maxChars.
        var trimmed = title.Trim();
        for (var i = 0; i < trimmed.Length; i++)
        {
            var ch = trimmed[i];
            // Control characters such as tab and newline are removed, not replaced.
            if (char.IsControl(ch)) continue;
            builder.Append(ch);
            // The limit counts UTF-16 code units, not user-visible characters.
            if (builder.Length >= maxChars) break;
        }
        // If the cut left a lone high surrogate at the end, it is dropped so no half of a
        // surrogate pair is sent. This can make the result one unit shorter than maxChars.
        if (builder.Length > 0 && char.IsHighSurrogate(builder[^1]))
            builder.Length--;
        // The second trim removes spaces that the cut or the removed control characters left at
        // either end.
        return builder.ToString().Trim();
    }

    /// <summary>
    /// Accepts only a dot followed by 1–11 ASCII letters or digits, and returns it in lower case.
    /// For example, ".MP3" becomes ".mp3", while "." and ".tar.gz" become "".
    /// </summary>
    private static string NormalizeExt(string? ext)
    {
        if (string.IsNullOrEmpty(ext) || ext.Length > MaxExtLength || ext[0] != '.') return "";
        for (var i = 1; i < ext.Length; i++)
        {
            var c = ext[i];
            if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')))
                return "";
        }
        return ext.Length >= 2 ? ext.ToLowerInvariant() : "";
    }

    /// <summary>
    /// IDs must be absent, empty, or exactly 32 bytes long.
    /// </summary>
    private static bool IsIdOrEmpty(byte[]? id) => id is null || id.Length == 0 || id.Length == 32;

    /// <summary>
    /// Values out of range become null; they are not clamped.
    /// </summary>
    private static long? InRange(long? v, long min, long max) => v is { } x && x >= min && x <= max ? v : null;

    private static int? InRange(int? v, int min, int max) => v is { } x && x >= min && x <= max ? v : null;

    private static float? Unit(float? v) => v is { } f && float.IsFinite(f) && f >= 0 && f <= 4 ? v : null;

    private static bool BytesEqual(byte[]? a, byte[]? b)
    {
        // Null and empty IDs are treated as equal, so locally built messages that use either form
        // still compare equal.
        if (a is null || a.Length == 0) return b is null || b.Length == 0;
        // Compares the bytes' contents, not the array references.
        return b is not null && a.AsSpan().SequenceEqual(b);
    }

    /// <summary>
    /// Uses MessagePack's untrusted-data mode with nesting capped at 4 levels. Deeper input throws,
    /// and TryDecode's catch turns that into a failed decode.
    /// </summary>
    private static readonly MessagePackSerializerOptions UntrustedOptions = MessagePackSerializerOptions.Standard
        .WithSecurity(MessagePackSecurity.UntrustedData.WithMaximumObjectGraphDepth(4));
}
