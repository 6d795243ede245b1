/*
 * Decides, for one lyric line, which display effect and which font to use, and records where each
 * came from. Candidates are tried in a fixed order: live cue, the song's staging pattern or the
 * values pushed by the deciding client, earlier held settings, item settings, and finally an
 * automatic pick. Each candidate that is refused only sets a note flag, so the next rule can still
 * apply. The returned style carries the source, the line a held value or reset began on, and the
 * flags; EffectSourceText, FontSourceText and Describe turn these into Japanese explanation text.
 * CacheOf parses each staging map's names once and stores the result on the map, so later lines
 * reuse it.
 */
using System;
using System.Text;

namespace PribeZa;

// 行ごとの「演出」と「書体」を決める規則と、その決め手を読める文にする説明。
// 先に挙げたものほど先に効く。
// 演出:
//   1. ライブ指定（「ここからおまかせ」なら、そこから自分で決める）
//   2. 演出パターンのこの行の指定（歌に従うアイテムだけ）
//      歌詞を受け取っていないときは、確定役が配った演出
//   3. 前の指定のまま（ライブ指定と演出パターンの、新しい方）
//   4. アイテムで固定した演出
//   5. 自分で決める — 種と行番号で決まる抽選
// 書体:
//   1. ライブ指定
//   2. 演出パターンのこの行の指定／歌詞を受け取っていないときは確定役が配った書体
//   3. 前の指定のまま
//   4. 演出パターンの書体、または曲全体の書体（曲の演出ファイル）
//   5. このワールドの「この曲のフォント」
//   6. アイテムの書体
// 使える書体の一覧に無い書体は使わず、次のものへ進む。
static class WorldMvLyricsStyleRules
{
    /// <summary>
    /// A null staging map means this client has no lyrics file, and only then are the pushed values
    /// consulted. A reset decides no value itself: it blocks the later pattern and held steps. The
    /// effect then falls to the item-fixed effect or the automatic pick, and the font falls to the
    /// base, world and item fonts.
    /// </summary>
    public static WorldMvLyricsLineStyle Decide(WorldMvLyricsItemState item, in WorldMvLyricsLineInput line,
        LyricsStagingMap? staging, WorldMvLyricsLiveCue? live = null, WorldMvLyricsPushedStyle? pushed = null)
    {
        // Flags from both the effect pass and the font pass are OR-ed into this one value.
        var notes = WorldMvLyricsStyleNotes.None;
        // Stays null without staging. Every later cache! dereference sits behind a staging check
        // or followSong.
        var cache = staging is null ? null : CacheOf(staging);
        // followSong is false whenever staging is null, so it also guards the staging!
        // dereferences further down.
        var followSong = staging is not null && item.FollowSong;
        // Name shown in the unknown/vertical warnings. The held steps assign with ??=, so a skip
        // already recorded on the pattern line is kept.
        string? skippedEffect = null;

        // 演出
        var effect = WorldMvLyricsEffect.Random;
        var effectSource = WorldMvLyricsEffectSource.Auto;
        WorldMvLyricsPick pick = default;
        string? liveBy = null;
        WorldMvLyricsEffectSource? resetBy = null;
        // The 0-based line on which a reset or held effect started. It stays -1 when the effect
        // belongs to this line alone or was picked automatically.
        int effectFrom = -1;

        if (live is { } c)
        {
            // A live reset chooses no effect, but it still records the sender in liveBy for the
            // explanation.
            if (c.EffectReset)
            {
                resetBy = WorldMvLyricsEffectSource.Live;
                effectFrom = line.Ordinal;
                liveBy = c.ByName;
            }
            else if (c.Effect is { } liveEffect and not WorldMvLyricsEffect.Random)
            {
                // A vertical effect on a line that cannot be set vertically is refused with a
                // note. effect stays Random, so lower rules may still choose.
                if (IsVertical(liveEffect) && !line.VerticalFriendly)
                {
                    notes |= WorldMvLyricsStyleNotes.LiveEffectVertical;
                }
                else
                {
                    effect = liveEffect;
                    effectSource = WorldMvLyricsEffectSource.Live;
                    liveBy = c.ByName;
                }
            }
        }

        var pushedEffectApplied = false;
        if (staging is not null)
        {
            // ------ 歌詞ファイル ------
            var patternFx = effect == WorldMvLyricsEffect.Random && resetBy is null
                ? staging.FxIndexAt(line.Ordinal)
                : -1;
            // An item that does not follow the song skips the entry but notes that the song asked
            // for something.
            if (patternFx >= 0 && !followSong)
            {
                notes |= WorldMvLyricsStyleNotes.SongIgnored;
            }
            else if (patternFx >= 0 && patternFx == cache!.FxReset)
            {
                resetBy = WorldMvLyricsEffectSource.Pattern;
                effectFrom = line.Ordinal;
            }
            else if (patternFx >= 0)
            {
                var patternEffect = cache!.Effects[patternFx];
                // CacheOf fills Effects with Parse results, so Random here means the catalog did
                // not recognise the name, not automatic.
                if (patternEffect == WorldMvLyricsEffect.Random)
                {
                    notes |= WorldMvLyricsStyleNotes.PatternEffectUnknown;
                    skippedEffect = staging.FxNames[patternFx];
                }
                else if (IsVertical(patternEffect) && !line.VerticalFriendly)
                {
                    notes |= WorldMvLyricsStyleNotes.PatternEffectVertical;
                    skippedEffect = staging.FxNames[patternFx];
                }
                else
                {
                    effect = patternEffect;
                    effectSource = WorldMvLyricsEffectSource.Pattern;
                }
            }
        }
        else if (effect == WorldMvLyricsEffect.Random && resetBy is null or WorldMvLyricsEffectSource.Live
            && pushed is { Effect: { } pushedEffectName })
        {
            // 歌を持っていないので歌詞の規則は使えず、確定役が配った演出を使う。
            var name = WorldMvLyricsCatalog.Parse(pushedEffectName);
            // An unrecognised pushed name is noted, and the line goes on to the held and automatic
            // steps.
            if (name == WorldMvLyricsEffect.Random)
            {
                notes |= WorldMvLyricsStyleNotes.PushedEffectUnknown;
                skippedEffect = pushedEffectName;
            }
            else
            {
                effect = name;
                effectSource = WorldMvLyricsEffectSource.Pushed;
                pushedEffectApplied = true;
            }
        }

        // Looks back for the latest earlier setting. This is skipped after any reset, after a
        // pushed effect was applied, and for negative ordinals.
        if (effect == WorldMvLyricsEffect.Random && resetBy is null && !pushedEffectApplied && line.Ordinal >= 0)
        {
            // Without staging this pair is (-1, -1), so only the item's own held cues can apply.
            var (patternBeforeFx, patternBeforeLine) = staging?.FxBefore(line.Ordinal) ?? (-1, -1);
            var songFx = patternBeforeFx;
            var songFxLine = patternBeforeLine;
            // A non-following item drops the earlier pattern entry but keeps its own held cues.
            if (songFx >= 0 && !followSong)
            {
                notes |= WorldMvLyricsStyleNotes.SongIgnored;
                songFx = -1;
            }
            var (songCue, cueEffect, songCueLine) = item.HeldEffectFor(line.Ordinal);
            if (songCue is not null && (songFx < 0 || songCueLine >= songFxLine))
            {
                if (LyricsStagingNames.IsReset(songCue))
                {
                    resetBy = WorldMvLyricsEffectSource.LiveHeld;
                    effectFrom = songCueLine;
                }
                else if (cueEffect is { } songHeldEffect and not WorldMvLyricsEffect.Random)
                {
                    if (IsVertical(songHeldEffect) && !line.VerticalFriendly)
                    {
                        notes |= WorldMvLyricsStyleNotes.HeldEffectVertical;
                        // ??= keeps any name already recorded from the pattern line.
                        skippedEffect ??= songCue;
                    }
                    else
                    {
                        effect = songHeldEffect;
                        effectSource = WorldMvLyricsEffectSource.LiveHeld;
                        effectFrom = songCueLine;
                    }
                }
                else
                {
                    notes |= WorldMvLyricsStyleNotes.HeldEffectUnknown;
                    skippedEffect ??= songCue;
                }
            }
            else if (songFx >= 0)
            {
                // songFx >= 0 only comes from a non-null staging, so cache is set here.
                var songEffect = cache!.Effects[songFx];
                if (songFx == cache.FxReset)
                {
                    resetBy = WorldMvLyricsEffectSource.PatternHeld;
                    effectFrom = songFxLine;
                }
                else if (songEffect == WorldMvLyricsEffect.Random)
                {
                    notes |= WorldMvLyricsStyleNotes.HeldEffectUnknown;
                    skippedEffect ??= staging!.FxNames[songFx];
                }
                else if (IsVertical(songEffect) && !line.VerticalFriendly)
                {
                    notes |= WorldMvLyricsStyleNotes.HeldEffectVertical;
                    skippedEffect ??= staging!.FxNames[songFx];
                }
                else
                {
                    effect = songEffect;
                    effectSource = WorldMvLyricsEffectSource.PatternHeld;
                    effectFrom = songFxLine;
                }
            }
        }

        // Also reached after a reset, because a reset leaves effect Random.
        if (effect == WorldMvLyricsEffect.Random && item.Effect != WorldMvLyricsEffect.Random)
        {
            effect = item.Effect;
            effectSource = WorldMvLyricsEffectSource.ItemFixed;
        }
        if (effect == WorldMvLyricsEffect.Random)
        {
            // When following the song, the pattern's candidate pool is passed to narrow the pick;
            // CacheOf makes it 0 for an empty pool.
            var fixedMask = followSong ? cache!.PoolMask : 0;
            var previousEffect = WorldMvLyricsEffect.Random;
            // Only the previous line's own pattern entry counts, not what that line actually
            // showed. It stays Random when PreviousLineOf gives a negative ordinal or that line
            // has no entry.
            if (followSong)
            {
                var previousOrdinal = staging!.PreviousLineOf(line.Ordinal);
                var previousPattern = previousOrdinal >= 0 ? staging.FxIndexAt(previousOrdinal) : -1;
                if (previousPattern >= 0) previousEffect = cache!.Effects[previousPattern];
            }
            // Mood is passed only when AutoStyle is on. The returned pick also carries the counts
            // and flags that Describe prints.
            pick = WorldMvLyricsCatalog.Explain(item.Seed, line.Ordinal, line.AvailableSeconds,
                line.CharacterCount, item.AutoStyle ? line.Mood : WorldSongMood.Unknown, line.VerticalFriendly,
                item.EnabledEffectMask, fixedMask, previousEffect, item.FamilyFor(line.Mood));
            effect = pick.Effect;
            effectSource = WorldMvLyricsEffectSource.Auto;
        }
        else if (effectSource is WorldMvLyricsEffectSource.Pattern or WorldMvLyricsEffectSource.PatternHeld
                 or WorldMvLyricsEffectSource.Live or WorldMvLyricsEffectSource.LiveHeld
                 && WorldMvLyricsCatalog.RequiredSeconds(effect, line.CharacterCount) > line.AvailableSeconds)
        {
            notes |= WorldMvLyricsStyleNotes.EffectTooShort;
        }

        // 書体
        string? font = null;
        var fontSource = WorldMvLyricsFontSource.Item;
        WorldMvLyricsFontSource? fontResetBy = null;
        int fontFrom = -1;
        // The live FontReset flag is read only when the cue also carries a font name.
        if (live is { Font: { } liveFont } liveForFont)
        {
            if (liveForFont.FontReset)
            {
                fontResetBy = WorldMvLyricsFontSource.Live;
                fontFrom = line.Ordinal;
                // ??= keeps the name already set by the live effect.
                liveBy ??= liveForFont.ByName;
            }
            else if (FontAllowed(liveFont))
            {
                // Trimmed so the stored name matches the trimmed form that FontAllowed checked.
                font = liveFont.Trim();
                fontSource = WorldMvLyricsFontSource.Live;
                liveBy ??= liveForFont.ByName;
            }
            else
            {
                notes |= WorldMvLyricsStyleNotes.LiveFontRejected;
            }
        }

        var pushedFontApplied = false;
        if (staging is not null)
        {
            // Consulted only when following and no live font or reset was taken.
            if (followSong && font is null && fontResetBy is null)
            {
                var fontIndex = staging.FontIndexAt(line.Ordinal);
                if (fontIndex >= 0 && fontIndex == cache!.FontReset)
                {
                    fontResetBy = WorldMvLyricsFontSource.PatternLine;
                    fontFrom = line.Ordinal;
                }
                else if (fontIndex >= 0)
                {
                    if (cache!.FontAllowed[fontIndex])
                    {
                        font = staging.FontNames[fontIndex];
                        fontSource = WorldMvLyricsFontSource.PatternLine;
                    }
                    else
                    {
                        notes |= WorldMvLyricsStyleNotes.PatternFontRejected;
                    }
                }
            }
            else if (!followSong && font is null && (staging.Font is not null
                     || staging.FontIndexAt(line.Ordinal) >= 0 || (line.Ordinal >= 0 && staging.FontBefore(line.Ordinal).index >= 0)))
            {
                notes |= WorldMvLyricsStyleNotes.SongIgnored;
            }
        }
        else if (font is null && fontResetBy is null or WorldMvLyricsFontSource.Live
                 && pushed is { Font: { } pushedFont } && FontAllowed(pushedFont))
        {
            font = pushedFont.Trim();
            fontSource = WorldMvLyricsFontSource.Pushed;
            pushedFontApplied = true;
        }

        if (font is null && fontResetBy is null && !pushedFontApplied && line.Ordinal >= 0)
        {
            // The pattern's earlier font counts only when following; otherwise only the item's
            // held cues apply.
            var (songFont, songFontLine) = followSong
                ? staging!.FontBefore(line.Ordinal)
                : (-1, -1);
            var (songCue, songFontLine2) = item.HeldFontFor(line.Ordinal);
            // Same newer-wins rule as for effects, with ties going to the held cue.
            if (songCue is not null && (songFont < 0 || songFontLine2 >= songFontLine))
            {
                if (LyricsStagingNames.IsReset(songCue))
                {
                    fontResetBy = WorldMvLyricsFontSource.LiveHeld;
                    fontFrom = songFontLine2;
                }
                else if (FontAllowed(songCue))
                {
                    font = songCue.Trim();
                    fontSource = WorldMvLyricsFontSource.LiveHeld;
                    fontFrom = songFontLine2;
                }
                else
                {
                    notes |= WorldMvLyricsStyleNotes.HeldFontRejected;
                }
            }
            else if (songFont >= 0)
            {
                if (songFont == cache!.FontReset)
                {
                    fontResetBy = WorldMvLyricsFontSource.PatternHeld;
                    fontFrom = songFontLine;
                }
                else if (cache!.FontAllowed[songFont])
                {
                    // Pattern font names are used as stored; whether they are allowed comes from
                    // the cached flags.
                    font = staging!.FontNames[songFont];
                    fontSource = WorldMvLyricsFontSource.PatternHeld;
                    fontFrom = songFontLine;
                }
                else
                {
                    notes |= WorldMvLyricsStyleNotes.HeldFontRejected;
                }
            }
        }

        // A font reset does not block this step: resets skip only the line and held steps.
        if (font is null && followSong && staging!.Font is not null)
        {
            if (cache!.BaseFontAllowed)
            {
                font = staging.Font;
                // FontFromPattern only chooses which source label the explanation shows.
                fontSource = staging.FontFromPattern ? WorldMvLyricsFontSource.PatternBase
                    : WorldMvLyricsFontSource.SongFile;
            }
            else
            {
                notes |= WorldMvLyricsStyleNotes.BaseFontRejected;
            }
        }
        // The world's song font is taken without the allowlist check.
        if (font is null && item.CurrentSongFont is { } songFontName)
        {
            font = songFontName;
            fontSource = WorldMvLyricsFontSource.WorldSongFont;
        }
        if (font is null)
        {
            font = item.FontFamily;
            // Last resort. AutoFont changes only the source label, not the font.
            fontSource = item.AutoFont ? WorldMvLyricsFontSource.ItemAuto : WorldMvLyricsFontSource.Item;
        }

        // PatternName is empty when not following. Pattern sources cannot occur then, so the texts
        // never show an empty pattern name.
        return new WorldMvLyricsLineStyle(effect, effectSource, font, fontSource, pick,
            followSong ? staging!.PatternName : string.Empty, liveBy,
            notes, skippedEffect, effectFrom, resetBy, fontFrom, fontResetBy);
    }

    /// <summary>アイテムがその行に持つ指定を、ライブ指定の形にする</summary>
    public static WorldMvLyricsLiveCue? LiveCueOf(WorldMvLyricsItemState item, int ordinal)
    {
        // No cue gives null. An empty user name becomes null, so the source text leaves out the
        // parenthesised name.
        var cue = item.CueFor(ordinal);
        return cue is null
            ? null
            : new WorldMvLyricsLiveCue(cue.Effect, cue.FontFamily, cue.UserName.Length > 0 ? cue.UserName : null,
                cue.EffectReset);
    }

    public static bool IsVertical(WorldMvLyricsEffect effect)
        => WorldMvLyricsCatalog.IsVerticalEffect(effect);

    /// <summary>書体として使えるもの — 使える書体の一覧にある名前だけ</summary>
    public static bool FontAllowed(string? family)
        => !string.IsNullOrWhiteSpace(family) && WorldItemRules.Font(family!.Trim(), "").Length > 0;

    /// <summary>
    /// Zero when there is no staging map.
    /// </summary>
    public static UInt128 PoolMaskOf(LyricsStagingMap? staging)
        => staging is null ? 0 : CacheOf(staging).PoolMask;

    /// <summary>
    /// Built on the first call for a map and stored on it; every later call returns the stored
    /// object. Array positions match FxNames and FontNames. If several names count as a reset, the
    /// loop keeps the last index.
    /// </summary>
    static RulesCache CacheOf(LyricsStagingMap staging)
    {
        if (staging.RulesCache is RulesCache cached)
        {
            return cached;
        }
        var made = new RulesCache
        {
            Effects = new WorldMvLyricsEffect[staging.FxNames.Count], FontAllowed = new bool[staging.FontNames.Count],
            BaseFontAllowed = FontAllowed(staging.Font),
        };
        for (var i = 0; i < made.Effects.Length; ++i)
        {
            made.Effects[i] = WorldMvLyricsCatalog.Parse(staging.FxNames[i]);
            if (LyricsStagingNames.IsReset(staging.FxNames[i]))
            {
                made.FxReset = i;
            }
        }
        for (var i = 0; i < made.FontAllowed.Length; ++i)
        {
            made.FontAllowed[i] = FontAllowed(staging.FontNames[i]);
            if (LyricsStagingNames.IsReset(staging.FontNames[i]))
            {
                made.FontReset = i;
            }
        }
        // An empty pool gives a zero mask instead of calling EffectMask.
        made.PoolMask = staging.Pool.Count == 0 ? (UInt128)0 : WorldMvLyricsCatalog.EffectMask(staging.Pool);
        staging.RulesCache = made;
        return made;
    }

    /// <summary>
    /// Produces the text for the 決め手 line. The default case covers Auto.
    /// </summary>
    public static string EffectSourceText(in WorldMvLyricsLineStyle style)
    {
        switch (style.EffectSource)
        {
            case WorldMvLyricsEffectSource.Live:
                return string.IsNullOrEmpty(style.LiveBy) ? "ライブ指定" : "ライブ指定（" + style.LiveBy + "）";
            case WorldMvLyricsEffectSource.Pattern:
                return "演出パターン「" + style.PatternName + "」の指定";
            case WorldMvLyricsEffectSource.PatternHeld:
                return $"前の指定のまま（演出パターン「{style.PatternName}」の {LineNumber(style.EffectFrom)} 行目から）";
            case WorldMvLyricsEffectSource.LiveHeld:
                return $"前の指定のまま（ライブ指定の {LineNumber(style.EffectFrom)} 行目から）";
            case WorldMvLyricsEffectSource.Pushed:
                return "確定役が配った演出（歌詞を受け取っていないため）";
            case WorldMvLyricsEffectSource.ItemFixed:
                // A fixed effect reached after a reset says where the reset came from. LiveHeld
                // counts as live for this.
                if (style.EffectResetBy is not { } fixedReset)
                {
                    return "アイテムで固定";
                }
                return "アイテムで固定（"
                       + ResetOrigin(fixedReset is WorldMvLyricsEffectSource.Live or WorldMvLyricsEffectSource.LiveHeld, in style)
                       + "の「ここからおまかせ」から）";
            default:
                if (style.EffectResetBy is not { } autoReset)
                {
                    return "おまかせ";
                }
                return "ここからおまかせ（"
                       + ResetOrigin(autoReset is WorldMvLyricsEffectSource.Live or WorldMvLyricsEffectSource.LiveHeld, in style)
                       + "）";
        }
    }

    /// <summary>
    /// Builds the font source text. When a reset happened, the reset origin is put in front of it.
    /// </summary>
    public static string FontSourceText(in WorldMvLyricsLineStyle style)
    {
        string text;
        switch (style.FontSource)
        {
            case WorldMvLyricsFontSource.Live:
                text = string.IsNullOrEmpty(style.LiveBy) ? "ライブ指定" : "ライブ指定（" + style.LiveBy + "）";
                break;
            case WorldMvLyricsFontSource.PatternLine:
                text = "演出パターン「" + style.PatternName + "」の行指定";
                break;
            case WorldMvLyricsFontSource.PatternHeld:
                text = $"前の指定のまま（演出パターン「{style.PatternName}」の {LineNumber(style.FontFrom)} 行目から）";
                break;
            case WorldMvLyricsFontSource.LiveHeld:
                text = $"前の指定のまま（ライブ指定の {LineNumber(style.FontFrom)} 行目から）";
                break;
            case WorldMvLyricsFontSource.PatternBase:
                text = "演出パターン「" + style.PatternName + "」の書体";
                break;
            case WorldMvLyricsFontSource.SongFile:
                text = "曲全体の書体（曲の演出ファイル）";
                break;
            case WorldMvLyricsFontSource.WorldSongFont:
                text = "このワールドの「この曲のフォント」";
                break;
            case WorldMvLyricsFontSource.Pushed:
                text = "確定役が配った書体（歌詞を受け取っていないため）";
                break;
            case WorldMvLyricsFontSource.ItemAuto:
                text = "アイテムの書体（曲調で自動）";
                break;
            default:
                text = "アイテムの書体";
                break;
        }

        // For example, a live font reset on ordinal 2 followed by the item font gives
        // "ここからおまかせ（ライブ指定の 3 行目）→ アイテムの書体". Pushed fonts get no prefix even after a live reset.
        if (style.FontResetBy is { } reset && style.FontSource != WorldMvLyricsFontSource.Pushed)
        {
            var origin = ResetOrigin(reset is WorldMvLyricsFontSource.Live or WorldMvLyricsFontSource.LiveHeld,
                in style, style.FontFrom);
            return "ここからおまかせ（" + origin + "）→ " + text;
        }
        return text;
    }

    /// <summary>
    /// Turns a 0-based ordinal into the 1-based line number shown to users: ordinal 4 becomes 5.
    /// </summary>
    public static int LineNumber(int ordinal) => ordinal + 1;

    static string ResetOrigin(bool live, in WorldMvLyricsLineStyle style, int from = int.MinValue)
    {
        // int.MinValue marks "no line given", which means EffectFrom. Font callers pass FontFrom.
        var at = from == int.MinValue ? style.EffectFrom : from;
        return live
            ? $"ライブ指定の {LineNumber(at)} 行目"
            : $"演出パターン「{style.PatternName}」の {LineNumber(at)} 行目";
    }

    /// <summary>
    /// Builds a multi-line explanation: the effect and its source, extra lines for automatic or
    /// fixed effects, the warnings, then the font line with no trailing newline.
    /// </summary>
    public static string Describe(in WorldMvLyricsLineStyle style, WorldMvLyricsItemState item, in WorldMvLyricsLineInput line)
    {
        var text = new StringBuilder();
        text.AppendLine($"演出\u3000\u3000: {WorldMvLyricsCatalog.DisplayName(style.Effect)}");
        text.Append("決め手\u3000: ").AppendLine(EffectSourceText(in style));
        if (style.EffectSource == WorldMvLyricsEffectSource.Auto)
        {
            var pick = style.Pick;
            // Ideographic spaces indent the follow-up lines under the label column.
            var how = new StringBuilder("\u3000\u3000\u3000\u3000  ");
            // Shows the enabled count only when the item has turned some effects off.
            how.Append(pick.EnabledCount < pick.TotalCount
                ? $"使う演出 {pick.EnabledCount} 種"
                : $"全 {pick.TotalCount} 種");
            if (pick.FittingFallback)
            {
                // A Fade result while the item has Fade off means nothing was usable. Any other
                // fallback is the single effect that finishes fastest.
                how.Append(pick.Effect == WorldMvLyricsEffect.Fade && !item.IsEffectOn(WorldMvLyricsEffect.Fade)
                    ? " → この行で使えるものが無いのでフェードイン"
                    : " → どれもこの行の長さでは出し切れないので、いちばん早く出し切れる 1 種");
            }
            else
            {
                how.Append($" → この行の長さで出し切れる {pick.FittingCount} 種");
            }

            if (pick.VerticalExcluded)
            {
                how.Append("（縦書きは外した）");
            }
            else if (pick.VerticalKept)
            {
                how.Append("（使う演出が縦書きだけなので外さない）");
            }

            if (pick.PoolApplied)
            {
                how.Append($" → パターンの候補 {pick.PoolCount} 種");
            }
            else if (pick.PoolDropped)
            {
                how.Append(" → パターンの候補は使う演出と重ならないので外した");
            }

            if (pick.FamilyApplied)
            {
                how.Append($" → 系統（{WorldMvLyricsCatalog.FamilyDisplayName(pick.Family)}）の {pick.FamilyCount} 種");
            }
            else if (pick.Family != WorldMvLyricsFamily.None && !pick.PoolApplied && !pick.FittingFallback)
            {
                how.Append($" → 系統（{WorldMvLyricsCatalog.FamilyDisplayName(pick.Family)}）は {pick.FamilyCount} 種しか残らないので系統では絞らない");
            }

            // Mood narrowing is described only when neither the pool nor the family narrowed the
            // list.
            if (!pick.PoolApplied && !pick.FamilyApplied)
            {
                if (pick.MoodApplied)
                {
                    how.Append($" → 曲調（{SongMoodAnalyzer.DisplayName(line.Mood)}）に合う {pick.MoodCount} 種");
                }
                else if (item.AutoStyle && line.Mood != WorldSongMood.Unknown && !pick.FittingFallback)
                {
                    how.Append($" → 曲調に合うのは {pick.MoodCount} 種なので曲調では絞らない");
                }
            }
            text.AppendLine(how.ToString());
            // Shows the raw 0-based ordinal that went into the pick, not the 1-based line number.
            text.AppendLine($"\u3000\u3000\u3000\u3000  → この {pick.CandidateCount} 種から、種 {item.Seed} と行番号 {line.Ordinal} で決定"
                            + (pick.AvoidedPrevious ? "（直前の行の指定と同じなので 1 つ先へ）" : ""));
        }
        else if (style.EffectSource == WorldMvLyricsEffectSource.ItemFixed)
        {
            text.AppendLine("\u3000\u3000\u3000\u3000  （1 つに固定しているので、行の長さや曲調では変えません。使う演出も効きません）");
        }

        // Warnings go between the effect lines and the font line.
        AppendNotes(text, in style);
        text.Append($"書体\u3000\u3000: {style.Font}（{FontSourceText(in style)}）");
        return text.ToString();
    }

    /// <summary>
    /// Appends one line per flag in a fixed order. SkippedEffect holds a single name, shared by all
    /// the unknown-effect messages.
    /// </summary>
    static void AppendNotes(StringBuilder text, in WorldMvLyricsLineStyle style)
    {
        if (style.Has(WorldMvLyricsStyleNotes.EffectTooShort))
        {
            text.AppendLine("⚠ 短くて出し切れない演出ですが、指定どおりに描きます");
        }
        if (style.Has(WorldMvLyricsStyleNotes.LiveEffectVertical))
        {
            text.AppendLine("⚠ ライブ指定の縦書きは、縦書きにできない行なので使いませんでした");
        }
        if (style.Has(WorldMvLyricsStyleNotes.PatternEffectVertical))
        {
            text.AppendLine("⚠ パターンの縦書きの指定は、縦書きにできない行なので使いませんでした");
        }
        if (style.Has(WorldMvLyricsStyleNotes.PatternEffectUnknown))
        {
            text.AppendLine($"⚠ パターンの演出「{style.SkippedEffect}」はこの版では描けないので使いませんでした");
        }
        if (style.Has(WorldMvLyricsStyleNotes.PushedEffectUnknown))
        {
            text.AppendLine($"⚠ 確定役が配った演出「{style.SkippedEffect}」はこの版では描けないので、自分で決めました");
        }
        if (style.Has(WorldMvLyricsStyleNotes.HeldEffectVertical))
        {
            text.AppendLine("⚠ 前の指定の縦書きは、縦書きにできない行なのでこの行では使いませんでした（縦書きにできる行では続きます）");
        }
        if (style.Has(WorldMvLyricsStyleNotes.HeldEffectUnknown))
        {
            text.AppendLine($"⚠ 前の指定の演出「{style.SkippedEffect}」はこの版では描けないので使いませんでした");
        }
        // The four font-rejection flags are passed as one mask to a single message.
        if (style.Has(WorldMvLyricsStyleNotes.LiveFontRejected | WorldMvLyricsStyleNotes.PatternFontRejected
                      | WorldMvLyricsStyleNotes.BaseFontRejected | WorldMvLyricsStyleNotes.HeldFontRejected))
        {
            text.AppendLine("⚠ 指定の書体が使える書体の一覧に無いので、次の書体で描きます");
        }
        if (style.Has(WorldMvLyricsStyleNotes.SongIgnored))
        {
            text.AppendLine("・曲の演出パターンに指定がありますが、このアイテムは従わない設定です");
        }
    }

    /// <summary>
    /// Per-staging-map lookup tables, filled by CacheOf and kept on the map.
    /// </summary>
    sealed class RulesCache
    {
        public WorldMvLyricsEffect[] Effects = Array.Empty<WorldMvLyricsEffect>();
        public bool[] FontAllowed = Array.Empty<bool>();
        public bool BaseFontAllowed;
        public UInt128 PoolMask;
        /// <summary>
        /// -1 means the list has no reset name.
        /// </summary>
        public int FxReset = -1;
        public int FontReset = -1;
    }
}
