/*
 * Decides which chat messages are shown and turns each into display text; it also carries these
 * settings to and from the world configuration. Allows filters by message kind, audience role,
 * URLs and excluded words. ShapeParts and Shape build the text, and WriteTo and ReadFrom move the
 * fields. Revision goes up when NgWords changes, when Touch is called and on every ReadFrom, so a
 * renderer can compare it to decide when to rebuild. The excluded words are kept both as the raw
 * text and as a folded list that Allows uses.
 */
using System.Text;

namespace PribeZa;

/// <summary>
/// YouTube チャットの見せ方と、その設定。
/// 設定は世界ファイルを信じず、読み込んだ直後に必ず整える。
/// </summary>
internal sealed class YouTubeChatOptions
{
    public const int MinMaxChars = 10;
    public const int MaxMaxChars = 400;
    public const int MaxNgWordsLength = 2_000;

    public string Source { get; set; } = "";
    public YouTubeChatView View { get; set; } = YouTubeChatView.Top;
    public bool ShowNames { get; set; } = true;
    public bool HideUrls { get; set; } = true;
    public int MaxChars { get; set; } = 100;
    public bool ShowSuperChats { get; set; } = true;
    public bool ShowMemberships { get; set; } = true;
    public YouTubeChatAudience Audience { get; set; }

    private string ngWords = "";
    private string[] ngList = Array.Empty<string>();

    /// <summary>除外語。1 行 1 語、大文字小文字は問わない。</summary>
    public string NgWords
    {
        get => ngWords;
        set
        {
            var text = value ?? "";
            // The text is cut to 2,000 characters before the equality check, so a longer input
            // that equals the stored text once cut does not raise Revision.
            if (text.Length > MaxNgWordsLength) text = text[..MaxNgWordsLength];
            if (string.Equals(text, ngWords, StringComparison.Ordinal)) return;
            ngWords = text;
            var list = new List<string>();
            foreach (var raw in text.Split('\n'))
            {
                // Each line is trimmed, which also drops a trailing '\r', and then folded. Blank
                // lines are skipped.
                var word = Fold(raw.Trim());
                if (word.Length > 0) list.Add(word);
            }
            ngList = list.ToArray();
            Revision++;
        }
    }

    /// <summary>設定の変更番号。描画は前と違う時だけ組み直す。</summary>
    public int Revision { get; private set; }

    public void Touch() => Revision++;

    /// <summary>このメッセージを出すか。</summary>
    public bool Allows(YouTubeChatMessage message)
    {
        switch (message.Kind)
        {
            // Each case label has its own when guard. A kind whose display is still enabled falls
            // through to the audience check.
            case YouTubeChatKind.SuperChat or YouTubeChatKind.SuperSticker when !ShowSuperChats:
            case YouTubeChatKind.Membership or YouTubeChatKind.Gift when !ShowMemberships:
                return false;
        }

        switch (Audience)
        {
            case YouTubeChatAudience.MembersAndModerators:
                // MembersAndModerators lets owners, moderators and members through. All, and any
                // value not named here, lets everyone through.
                if ((message.Roles & (YouTubeChatRoles.Owner | YouTubeChatRoles.Moderator | YouTubeChatRoles.Member)) == 0) return false;
                break;
            case YouTubeChatAudience.ModeratorsAndOwner:
                if ((message.Roles & (YouTubeChatRoles.Owner | YouTubeChatRoles.Moderator)) == 0) return false;
                break;
        }

        if (HideUrls && ContainsUrl(message.Text)) return false;

        if (ngList.Length > 0)
        {
            // Text and author are folded the same way as the word list, so matching ignores letter
            // case and full-width versus half-width forms.
            var text = Fold(message.Text);
            var author = Fold(message.Author);
            foreach (var word in ngList)
            {
                if (text.Contains(word, StringComparison.Ordinal)) return false;
                if (author.Contains(word, StringComparison.Ordinal)) return false;
            }
        }

        // A plain text message with empty text is dropped, while other kinds pass and get
        // placeholder text when shaped.
        return message.Kind != YouTubeChatKind.Text || message.Text.Length > 0;
    }

    /// <summary>表示の材料を作る。名前は描く時に別に置き、本文は 1 行に収める。</summary>
    public string ShapeParts(YouTubeChatMessage message, out string name)
    {
        // The name goes out separately so it can be drawn apart from the body; it is empty when
        // names are hidden or the author is blank.
        name = ShowNames && message.Author.Length > 0
            ? WorldTextSafety.NormalizeForRendering(message.Author) : "";
        var text = message.Text;
        if (text.Length == 0)
            text = message.Kind switch
            {
                YouTubeChatKind.SuperSticker => "(ステッカー)",
                YouTubeChatKind.Membership => "(メンバーになりました)",
                YouTubeChatKind.Gift => "(メンバーシップのギフト)",
                _ => "",
            };
        text = WorldTextSafety.NormalizeForRendering(text.Replace('\n', ' '));
        // MaxChars is clamped again here, so a value set directly on the property outside 10
        // through 400 is still held in range.
        text = Truncate(text, Math.Clamp(MaxChars, MinMaxChars, MaxMaxChars));
        // The amount, when present, goes in front of the body with two spaces.
        return message.Amount.Length > 0 ? message.Amount + "  " + text : text;
    }

    /// <summary>表示する 1 行を作る。</summary>
    public string Shape(YouTubeChatMessage message)
    {
        var text = message.Text;
        if (text.Length == 0)
            text = message.Kind switch
            {
                YouTubeChatKind.SuperSticker => "(ステッカー)",
                YouTubeChatKind.Membership => "(メンバーになりました)",
                YouTubeChatKind.Gift => "(メンバーシップのギフト)",
                _ => "",
            };

        text = WorldTextSafety.NormalizeForRendering(text.Replace('\n', ' '));
        text = Truncate(text, Math.Clamp(MaxChars, MinMaxChars, MaxMaxChars));

        // Shape builds name, amount and text in that order, each separated by two spaces.
        var line = new System.Text.StringBuilder(text.Length + 32);
        if (ShowNames && message.Author.Length > 0)
        {
            line.Append(WorldTextSafety.NormalizeForRendering(message.Author));
            line.Append("  ");
        }
        if (message.Amount.Length > 0)
        {
            line.Append(message.Amount);
            line.Append("  ");
        }
        line.Append(text);
        return line.ToString();
    }

    public static bool ContainsUrl(string text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        var lower = Fold(text);
        // Folding first means full-width or upper-case forms of these prefixes are also found.
        if (lower.Contains("http://", StringComparison.Ordinal)
            || lower.Contains("https://", StringComparison.Ordinal)
            || lower.Contains("www.", StringComparison.Ordinal))
            return true;

        // 素のドメイン(xxx.com や a.b.c/path)
        return ContainsDomainLike(lower);
    }

    private static bool ContainsDomainLike(string text)
    {
        // Looks for a dot after an ASCII letter or digit, followed by 2 to 6 lowercase letters
        // that end the text or meet a '/'. For example "abc.com" and "a.io/x" match, but "v1.2"
        // and "abc.com!" do not.
        for (var i = 1; i < text.Length - 2; i++)
        {
            if (text[i] != '.' || !IsAsciiAlnum(text[i - 1])) continue;
            var start = i + 1;
            while (start < text.Length && text[start] is >= 'a' and <= 'z') start++;
            var length = start - i - 1;
            if (length < 2 || length > 6) continue;
            if (start == text.Length || text[start] == '/') return true;
        }
        return false;
    }

    private static bool IsAsciiAlnum(char c) => c is (>= 'a' and <= 'z') or (>= '0' and <= '9');

    public static string Fold(string text)
        => string.IsNullOrEmpty(text) ? "" : text.Normalize(NormalizationForm.FormKC).ToLowerInvariant();

    public static string Truncate(string text, int max)
    {
        if (text.Length <= max) return text;
        var cut = max;
        // If the cut would split a surrogate pair, one character fewer is kept. With the ellipsis
        // added, the result can be max + 1 characters long.
        if (char.IsHighSurrogate(text[max - 1])) cut = max - 1;
        return text[..cut] + "…";
    }

    /// <summary>世界の設定へ書き出す。</summary>
    public void WriteTo(WorldItemConfiguration c)
    {
        c.YouTubeSource = Source;
        c.YouTubeView = (int)View;
        c.YouTubeShowNames = ShowNames;
        c.YouTubeNgWords = NgWords;
        c.YouTubeHideUrls = HideUrls;
        c.YouTubeMaxChars = MaxChars;
        c.YouTubeAudience = (int)Audience;
        c.YouTubeShowSuperChats = ShowSuperChats;
        c.YouTubeShowMemberships = ShowMemberships;
    }

    /// <summary>世界の設定から読み込む。欠けているものは、今ある値を残す。</summary>
    public void ReadFrom(WorldItemConfiguration c)
    {
        Source = YouTubeSourceText(c.YouTubeSource, Source);
        // Only All and Top are accepted; other numbers keep the current view.
        View = c.YouTubeView == (int)YouTubeChatView.All ? YouTubeChatView.All
            : c.YouTubeView == (int)YouTubeChatView.Top ? YouTubeChatView.Top : View;
        ShowNames = c.YouTubeShowNames ?? ShowNames;
        NgWords = c.YouTubeNgWords ?? NgWords;
        HideUrls = c.YouTubeHideUrls ?? HideUrls;
        MaxChars = Math.Clamp(c.YouTubeMaxChars ?? MaxChars, MinMaxChars, MaxMaxChars);
        Audience = c.YouTubeAudience is >= (int)YouTubeChatAudience.All
            and <= (int)YouTubeChatAudience.ModeratorsAndOwner
            ? (YouTubeChatAudience)c.YouTubeAudience.Value : Audience;
        ShowSuperChats = c.YouTubeShowSuperChats ?? ShowSuperChats;
        ShowMemberships = c.YouTubeShowMemberships ?? ShowMemberships;
        // Revision goes up on every read, even when no value changed.
        Revision++;
    }

    /// <summary>世界の設定から取り出す配信欄。値が無いファイルは、今ある値を残し、長さを収める。</summary>
    public static string YouTubeSourceText(string? value, string fallback)
    {
        if (value is null) return fallback;
        // The value is trimmed first and line breaks are removed afterwards, so spaces that were
        // inside line breaks can remain. The result is cut to 512 characters.
        var text = value.Trim().Replace("\n", "").Replace("\r", "");
        return text.Length <= 512
            ? text : text[..512];
    }
}
