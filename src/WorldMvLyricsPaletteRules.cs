namespace PribeZa;

/// <summary>
/// The cue palette's rules that need no window: how the chosen cue is described, the "おまかせに戻す"
/// toggle, the order of pinned cards, and when and why the trash can't be used.
/// </summary>
internal static class WorldMvLyricsPaletteRules
{
    public static WorldMvLyricsPaletteLayout ParseLayout(string? name) =>
        string.Equals(name?.Trim(), "side", StringComparison.OrdinalIgnoreCase) ? WorldMvLyricsPaletteLayout.Side : WorldMvLyricsPaletteLayout.Stacked;

    public static string LayoutName(WorldMvLyricsPaletteLayout layout) =>
        layout == WorldMvLyricsPaletteLayout.Side ? "side" : "stacked";

    /// <summary>A cue that resets both axes: the lines from here on go back to the item's own choice.</summary>
    public static bool IsResetCue(WorldMvLyricsCue? cue) => cue != null && cue.EffectReset && cue.FontReset;

    /// <summary>Pressing "おまかせに戻す": sets a reset cue on the line, or takes it off when it is one already.</summary>
    public static WorldMvLyricsCueRequest ResetToggle(WorldMvLyricsCue? cue, int lineOrdinal) =>
        IsResetCue(cue)
            ? new WorldMvLyricsCueRequest(lineOrdinal, null, null)
            : new WorldMvLyricsCueRequest(lineOrdinal, LyricsStagingNames.Reset, LyricsStagingNames.Reset);

    /// <summary>What the cue chose, for the "選んだもの" row ("" with no cue).</summary>
    public static string ChosenText(WorldMvLyricsCue? cue)
    {
        if (cue == null) return "";
        if (IsResetCue(cue)) return "おまかせに戻す";
        var parts = new List<string>(2);
        if (cue.EffectReset) parts.Add("演出はおまかせ");
        else if (cue.Effect is { } effect) parts.Add(WorldMvLyricsCatalog.DisplayName(effect));
        if (cue.FontReset) parts.Add("書体はアイテムのまま");
        else if (!string.IsNullOrWhiteSpace(cue.FontFamily)) parts.Add(cue.FontFamily.Trim());
        return string.Join(" / ", parts);
    }

    /// <summary>The font the cue chose, or null when it chose none (or reset the font).</summary>
    public static string? ChosenFontFamily(WorldMvLyricsCue? cue) =>
        cue == null || cue.FontReset || string.IsNullOrWhiteSpace(cue.FontFamily) ? null : cue.FontFamily.Trim();

    /// <summary>The note beside the font header about the chosen font.</summary>
    public static string ChosenFontNote(WorldMvLyricsCue? cue)
    {
        if (cue?.FontReset == true) return "書体はアイテムのままに戻します";
        var font = ChosenFontFamily(cue);
        if (font == null) return "";
        return AppFonts.IsAvailable(font) ? $"「{font}」を選んでいます" : $"「{font}」を選んでいます (この PC には無いので、アイテムの書体で見せています)";
    }

    /// <summary>Pinned effects first (fitting before too short), then the fitting ones, then the too short ones.</summary>
    public static void ArrangeEffects(List<WorldMvLyricsEffect> fitting, List<WorldMvLyricsEffect> tooShort, WorldMvLyricsPins pins,
        List<WorldMvLyricsEffect> shown, List<bool> shownTooShort)
    {
        shown.Clear();
        shownTooShort.Clear();
        foreach (bool pinnedPass in new[] { true, false })
        {
            foreach (var effect in fitting)
                if (pins.IsPinned(effect) == pinnedPass) { shown.Add(effect); shownTooShort.Add(false); }
            foreach (var effect in tooShort)
                if (pins.IsPinned(effect) == pinnedPass) { shown.Add(effect); shownTooShort.Add(true); }
        }
    }

    /// <summary>Pinned fonts first, each group in the order given.</summary>
    public static IReadOnlyList<T> ArrangeFonts<T>(IReadOnlyList<T> candidates, Func<T, string> familyOf, WorldMvLyricsPins pins)
    {
        var pinned = new List<T>();
        var rest = new List<T>();
        foreach (var candidate in candidates)
            (pins.IsFontPinned(familyOf(candidate)) ? pinned : rest).Add(candidate);
        pinned.AddRange(rest);
        return pinned;
    }

    public static int CountPinned(IEnumerable<WorldMvLyricsEffect> shown, WorldMvLyricsPins pins) => shown.Count(pins.IsPinned);

    public static string PinToolTip(bool pinned, bool font) => pinned
        ? "ピン留めを外す"
        : font ? "この書体を一覧の先頭にピン留めする (この PC に覚えます)" : "この演出を一覧の先頭にピン留めする (この PC に覚えます)";

    /// <summary>Why the trash can't be used now: broadcast mode, a locked item, or only one candidate left.</summary>
    public static WorldMvLyricsTrashBlock TrashBlockFor(bool broadcastMode, bool locked, int remaining) =>
        broadcastMode ? WorldMvLyricsTrashBlock.BroadcastMode
        : locked ? WorldMvLyricsTrashBlock.Locked
        : remaining <= 1 ? WorldMvLyricsTrashBlock.LastOne
        : WorldMvLyricsTrashBlock.None;

    public static string TrashToolTip(WorldMvLyricsTrashBlock block, bool font)
    {
        string what = font ? "書体" : "演出";
        return block switch
        {
            WorldMvLyricsTrashBlock.BroadcastMode => $"配信中は使う{what}を変えられません",
            WorldMvLyricsTrashBlock.Locked => $"アイテムがロックされているので、使う{what}を変えられません",
            WorldMvLyricsTrashBlock.LastOne => $"使う{what}が 1 つだけなので外せません",
            _ => $"この{what}をアイテムの「使う{what}」から外す (全員に効きます)",
        };
    }

    public static string TrashedMessage(bool font, string displayName) =>
        font ? $"「{displayName}」を使う書体から外しました" : $"「{displayName}」を使う演出から外しました";
}
