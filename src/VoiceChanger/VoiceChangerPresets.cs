/*
 * Defines named pitch and formant shifts in semitones, and finds one by its exact name.
 */
namespace PribeZa.VoiceChanger;

/// <summary>
/// 好みの声へ一発で合わせるためのプリセット。
/// </summary>
public sealed record VoiceChangerPreset(string Name, float PitchSemitones, float FormantSemitones, string Description);

public static class VoiceChangerPresets
{
    public const string NeutralName = "無変換";

    /// <summary>一覧から名前で引く。見つからなければ null。</summary>
    public static VoiceChangerPreset? Find(string? name)
    {
        // A null or empty name returns null without scanning.
        if (string.IsNullOrEmpty(name)) return null;
        // Entries are checked in order using exact ordinal comparison, so if two names were the
        // same, the first would be returned.
        foreach (var p in All)
        {
            if (string.Equals(p.Name, name, StringComparison.Ordinal)) return p;
        }
        return null;
    }

    /// <summary>選べるプリセットの一覧。先頭が無変換。</summary>
    public static readonly VoiceChangerPreset[] All =
    [
        new(NeutralName, 0f, 0f, "音程も声質も変えません。音はそのまま通り、遅延だけが乗ります。"),
        new("男声化", -5f, -4f, "音程を下げ、声を太くします。"),
        new("女声化", 5f, 4f, "音程を上げ、声を細くします。"),
        new("子供", 7f, 6f, "音程とフォルマントを大きく上げます。"),
        new("低い声", -4f, -2f, "音程を下げます。声質の変化は控えめです。"),
        new("匿名", -3f, 5f, "音程と声質を逆向きに動かして、元の声から遠ざけます。")
    ];
}
