/*
 * Holds the state of a setlist board, which falls into three groups. Display settings round-trip
 * through WorldItemConfiguration. Content lists, the played entries and the skipped titles, are
 * versioned by ContentSequence. Runtime state carries the now-playing title. Local edits
 * (TryAppend, Clear, Skip, Unskip) raise the sequence and trim old rows to fit an 8192-byte
 * serialized budget. ApplyContent accepts only incoming content whose sequence does not go
 * backwards. IsContentOnlyChange compares two serialized configurations while ignoring the content
 * keys.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PribeZa;

/// <summary>「タイトルつきの演出板」として作者ごとに更新・保存する派生状態。</summary>
internal sealed class WorldSetlistItemState : WorldTextItemState
{
    public const string DefaultTitle = "セットリスト";
    public const float MinFontSize = 8;
    public const float MaxFontSize = 200;
    public const float DefaultFontSize = 36;
    public const float MinScrollSpeed = 10;
    public const float MaxScrollSpeed = 1000;
    public const int MaxEntries = 200;
    public const int MaxSkippedSongs = 50;
    public const long StartConfirmMs = 2000;
    public const string RepeatReuse = "reuse";
    public const string RepeatAppend = "append";
    public override WorldItemKind Kind => WorldItemKind.Setlist;
    public string Title { get; set; } = DefaultTitle;
    public float FontSize { get; set; } = DefaultFontSize;
    public bool ReuseRepeatedSongs { get; set; } = true;
    public WorldItemTextHorizontalAlignment HorizontalAlignment { get; set; }
    public bool BorderBeatFlash { get; set; }
    public bool AutoScrollTour { get; set; }
    public float ScrollSpeed { get; set; } = 60;
    public WorldColor HighlightColor { get; set; } = new(255, 255, 216, 74);
    private readonly List<string> entries = new();
    public IReadOnlyList<string> Entries => entries;
    private readonly List<string> skippedSongs = new();
    public IReadOnlyList<string> SkippedSongs => skippedSongs;
    public int ContentSequence { get; private set; }
    public string NowPlayingTitle { get; private set; } = "";
    public bool PlaybackActive { get; private set; }
    public WorldSetlistItemState()
    {
        FontFamily = WorldItemRules.RecommendedFont(WorldItemKind.Setlist);
        BorderEnabled = true;
    }
    public override bool AllowsFreeResize => true;
    public bool HasTitle => !string.IsNullOrWhiteSpace(Title);
    public override WorldItemConfiguration CreateConfiguration()
    {
        var configuration = TextConfiguration();
        configuration.SetlistTitle = Title;
        configuration.FontSize = FontSize;
        configuration.HorizontalAlignment =
            WorldItemRules.HorizontalAlignmentStorage(HorizontalAlignment);
        configuration.ScrollSpeed = ScrollSpeed;
        configuration.BorderReact = BorderBeatFlash;
        configuration.SetlistRepeat = ReuseRepeatedSongs ? RepeatReuse : RepeatAppend;
        configuration.SetlistTour = AutoScrollTour;
        configuration.Accent = WorldItemSerializer.ColorText(HighlightColor);
        configuration.SetlistEntries = entries.ToList();
        configuration.SetlistSkipped = skippedSongs.ToList();
        configuration.SetlistSequence = ContentSequence;
        return configuration;
    }
    public override void ApplyConfiguration(WorldItemConfiguration c)
    {
        ApplyTextConfiguration(c);
        if (c.SetlistTitle != null) Title = TitleText(c.SetlistTitle);
        // Missing or non-finite values keep the current size, and the result is clamped to 8..200;
        // scroll speed below follows the same rule within 10..1000.
        FontSize = Math.Clamp(c.FontSize is { } fontSize && float.IsFinite(fontSize) ? fontSize : FontSize,
            MinFontSize, MaxFontSize);
        HorizontalAlignment = WorldItemRules.HorizontalAlignment(
            c.HorizontalAlignment, HorizontalAlignment);
        ScrollSpeed = Math.Clamp(c.ScrollSpeed is { } scrollSpeed && float.IsFinite(scrollSpeed) ? scrollSpeed : ScrollSpeed,
            MinScrollSpeed, MaxScrollSpeed);
        BorderBeatFlash = c.BorderReact ?? BorderBeatFlash;
        // An unknown or missing repeat string leaves the current policy unchanged.
        ReuseRepeatedSongs = c.SetlistRepeat switch
        {
            RepeatReuse => true,
            RepeatAppend => false,
            _ => ReuseRepeatedSongs
        };
        AutoScrollTour = c.SetlistTour ?? AutoScrollTour;
        HighlightColor = WorldItemSerializer.ParseColor(c.Accent) ?? HighlightColor;
        ApplyContent(c);
    }
    public bool ApplyContent(WorldItemConfiguration c)
    {
        // A missing or negative sequence counts as 0.
        var sequence = Math.Max(0, c.SetlistSequence ?? 0);
        // シーケンスの無い初期化情報では、受信済みの内容を空で上書きしない
        if (c.SetlistSequence == null && ContentSequence > 0) return false;
        // 中継の順序違いによる逆行パケットは破棄し、内容は作者の最終状態へ収束させる
        if (sequence < ContentSequence) return false;
        ContentSequence = sequence;
        // A null incoming list clears the local one, because ReadList always clears its target
        // first.
        ReadList(entries, c.SetlistEntries, MaxEntries);
        ReadList(skippedSongs, c.SetlistSkipped, MaxSkippedSongs);
        return true;
    }
    public override WorldItemRuntimeState CreateRuntimeState() => new()
    {
        Value = NowPlayingTitle.Length > 0 ? NowPlayingTitle : null,
        Running = PlaybackActive
    };
    public override void ApplyRuntimeState(WorldItemRuntimeState runtime)
    {
        NowPlayingTitle = WorldItemRules.DisplayText(runtime.Value);
        // A missing Running flag keeps the current playback state.
        PlaybackActive = runtime.Running ?? PlaybackActive;
    }
    public bool SetNowPlaying(string title, bool playing)
    {
        // When nothing is playing, the title is forced empty. The return value tells the caller
        // whether anything changed.
        title = playing ? WorldItemRules.DisplayText(title) : "";
        if (string.Equals(NowPlayingTitle, title, StringComparison.Ordinal)
            && PlaybackActive == playing) return false;
        NowPlayingTitle = title;
        PlaybackActive = playing;
        return true;
    }
    /// <summary>再生中の曲に当たる行（無ければ -1）。</summary>
    public int HighlightIndex
    {
        get
        {
            if (!PlaybackActive || NowPlayingTitle.Length == 0) return -1;
            // 同名の行が複数あれば、点灯は直近の行に付ける
            for (var i = entries.Count - 1; i >= 0; i--)
            {
                if (string.Equals(entries[i], NowPlayingTitle, StringComparison.Ordinal)) return i;
            }
            return -1;
        }
    }
    private bool Contains(string title)
    {
        foreach (var entry in entries)
        {
            if (string.Equals(entry, title, StringComparison.Ordinal)) return true;
        }
        return false;
    }
    public bool IsSkipped(string title)
    {
        foreach (var entry in skippedSongs)
        {
            if (string.Equals(entry, title, StringComparison.Ordinal)) return true;
        }
        return false;
    }
    /// <summary>本体専用: 再生開始を行へ送る。スキップ済みの曲は足さない。</summary>
    public bool TryAppend(string title)
    {
        title = WorldItemRules.DisplayText(title);
        // The comparison with skipped titles is ordinal, as with the entries.
        if (title.Length == 0 || skippedSongs.Contains(title))
        {
            return false;
        }
        // 表示書き込みの再試行で同じ曲を出さない
        if (entries.Count > 0
            && string.Equals(entries[^1], title, StringComparison.Ordinal))
        {
            return false;
        }
        // With reuse on, a title already anywhere in the list is not added again; with reuse off,
        // only an immediate repeat is refused.
        if (ReuseRepeatedSongs && Contains(title))
        {
            return false;
        }
        entries.Add(title);
        // The list is capped at 200 rows: a 201st entry removes the oldest row.
        if (entries.Count > MaxEntries)
        {
            entries.RemoveRange(0, entries.Count - MaxEntries);
        }
        ContentChanged();
        return true;
    }
    /// <summary>本体専用: 一覧を空にする。</summary>
    public bool Clear()
    {
        if (entries.Count == 0) return false;
        entries.Clear();
        ContentChanged();
        return true;
    }
    /// <summary>曲をスキップ一覧へ加え、その曲の行を一覧から除く。</summary>
    public bool Skip(string title)
    {
        title = WorldItemRules.DisplayText(title);
        if (title.Length == 0) return false;
        var changed = false;
        if (!IsSkipped(title))
        {
            skippedSongs.Add(title);
            // The skip list keeps its 50 newest titles; older ones are dropped from the front.
            if (skippedSongs.Count > MaxSkippedSongs)
            {
                skippedSongs.RemoveRange(0, skippedSongs.Count - MaxSkippedSongs);
            }
            changed = true;
        }
        // Every row with that title is removed, not only the last one.
        if (entries.RemoveAll(entry => string.Equals(entry, title, StringComparison.Ordinal)) > 0)
        {
            changed = true;
        }
        if (changed) ContentChanged();
        return changed;
    }
    public bool Unskip(string title)
    {
        title = WorldItemRules.DisplayText(title);
        if (skippedSongs.RemoveAll(skipped =>
            string.Equals(skipped, title, StringComparison.Ordinal)) == 0)
        {
            return false;
        }
        ContentChanged();
        return true;
    }
    private void ContentChanged()
    {
        // Wraps to 1 instead of overflowing past int.MaxValue.
        ContentSequence = ContentSequence == int.MaxValue ? 1 : ContentSequence + 1;
        FitConfigurationBudget();
    }
    // 設定の容量上限を超える間、古い行から捨てる。
    private void FitConfigurationBudget()
    {
        // Oldest entries go first, then oldest skipped titles. If both lists are empty and the
        // configuration is still over budget, the loop stops and leaves it as is.
        while (ConfigurationBytes() > 8192)
        {
            if (entries.Count > 0) entries.RemoveAt(0);
            else if (skippedSongs.Count > 0) skippedSongs.RemoveAt(0);
            else break;
        }
    }
    private int ConfigurationBytes()
        => System.Text.Encoding.UTF8.GetByteCount(
            WorldItemSerializer.SerializeConfiguration(this));
    public static string TitleText(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        // CRLF is replaced before the lone CR and LF, so a Windows line break becomes one space
        // rather than two.
        return WorldItemRules.DisplayText(value
            .Replace("\r\n", " ", StringComparison.Ordinal)
            .Replace('\r', ' ')
            .Replace('\n', ' '));
    }
    /// <summary>一覧の内容（行・スキップ・シーケンス）以外が変わっていなければ真。</summary>
    public static bool IsContentOnlyChange(string beforeJson, string afterJson)
    {
        var before = Document(beforeJson);
        var after = Document(afterJson);
        // Blank text, invalid JSON and a root that is not an object all count as a change.
        if (before == null || after == null) return false;
        foreach (var key in ContentKeys)
        {
            before.Remove(key);
            after.Remove(key);
        }
        // The parsed nodes are private to this call, so removing the keys alters neither input.
        return JsonNode.DeepEquals(before, after);
    }
    private static readonly string[] ContentKeys = { "setlist", "setlist_skip", "setlist_seq" };
    /// <summary>表示文書の一覧を、容量の範囲内で上書きするように読む。</summary>
    internal static void ReadList(List<string> target, List<string> source, int max)
    {
        target.Clear();
        if (source == null) return;
        // Only the last max items are read; for 250 source items and a max of 200, items 50 to 249
        // are read. Items that DisplayText empties are skipped, so the result can be shorter than
        // max.
        for (var i = Math.Max(0, source.Count - max); i < source.Count; i++)
        {
            var value = WorldItemRules.DisplayText(source[i]);
            if (value.Length > 0) target.Add(value);
        }
    }
    internal static JsonObject? Document(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            return JsonNode.Parse(json) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
