using System;
using System.Collections.Generic;
using System.Linq;
namespace PribeZa
{
    // -----------------------------------------------------------------
    // The split of WorldMvLyrics — the transition track, and the font
    // choice for the lyric track.
    // -----------------------------------------------------------------
    /// <summary>
    /// The whole font-team decision — the single place a track's
    /// typeface is chosen.
    /// </summary>
    internal readonly record struct WorldMvLyricsFontPick(
        string? Family, string Category, int JapaneseCount,
        int CandidateCount, bool TelopPreferred, int EnabledCount = -1,
        int UsableCount = -1, bool CategoryFallback = false,
        WorldMvLyricsFamily StyleFamily = WorldMvLyricsFamily.None,
        int RecommendedCount = 0, int RecommendedUsable = 0, bool RecommendedApplied = false);
    /// <summary>One named font with its catalogue category.</summary>
    internal readonly record struct WorldMvLyricsFontCandidate(
        string Family, string Category, bool Telop);
    /// <summary>
    /// The font team's actual decision, testable without the UI or the live
    /// app-data catalogue: the style family's recommended fonts come first,
    /// otherwise the mood's category preference chooses the category, then the
    /// same deterministic seed chooses the name inside that category. When no
    /// preferred category is usable and an enabled list was given, the choice
    /// falls back to the whole enabled set.
    /// </summary>
    internal static class WorldMvLyricsFontChoice
    {
        public static WorldMvLyricsFontPick Explain(
            WorldSongMood mood, int seed,
            IReadOnlyList<WorldMvLyricsFontCandidate> available,
            IReadOnlyList<string>? enabled, WorldMvLyricsFamily family = WorldMvLyricsFamily.None)
        {
            int availableCount = available.Count;
            var usable = new List<WorldMvLyricsFontCandidate>(available.Count);
            foreach (var candidate in available)
            {
                // A null enabled list admits every available font; names are matched
                // case-insensitively.
                if (enabled == null || Contains(enabled, candidate.Family))
                    usable.Add(candidate);
            }
            int enabledCount = enabled?.Count ?? -1;
            // Both counts stay -1 when no enabled list was given, so a trace can tell "no filter"
            // apart from "a filter that let nothing through".
            int usableCount = enabled == null ? -1 : usable.Count;
            // The fixed style stock is a repertoire, not a request for exclusivity.
            // Keep it inside the same enabled+installed set and choose among the
            // first three usable recommendations.
            var recommended = WorldMvLyricsCatalog.RecommendedFonts(family);
            int recommendedUsable = 0;
            // Recommendations are only drawn from fonts that are already usable, so a style family
            // can never bring in a disabled or uninstalled font.
            if (recommended.Count > 0 && usable.Count > 0)
            {
                var recommendedPool = new List<WorldMvLyricsFontCandidate>(recommended.Count);
                // Outer loop over the recommendations keeps the pool in the style family's order,
                // and the break adds each wanted name at most once even if usable holds a
                // duplicate.
                foreach (var wanted in recommended)
                    foreach (var candidate in usable)
                        if (string.Equals(candidate.Family, wanted, StringComparison.OrdinalIgnoreCase))
                        { recommendedPool.Add(candidate); break; }
                recommendedUsable = recommendedPool.Count;
                if (recommendedPool.Count > 0)
                {
                    int pool = Math.Min(recommendedPool.Count, 3);
                    // Only the first three matches in the style family's order can be drawn; with
                    // five usable recommendations the seed picks among indexes 0 to 2. The hash is
                    // taken modulo the unsigned pool size, so a negative seed never yields a
                    // negative index.
                    var chosen = recommendedPool[(int)(WorldMvLyricsCatalog.Hash(seed, 24343) % (uint)pool)];
                    return new WorldMvLyricsFontPick(chosen.Family, chosen.Category,
                        availableCount, pool, false, enabledCount, usableCount,
                        false, family, recommended.Count, recommendedUsable, true);
                }
            }
            var preferred = WorldMvLyricsCatalog.PreferredFontCategories(mood);
            // An empty preference list or an empty usable set ends the choice here with no family,
            // before the enabled-set fallback is tried.
            if (preferred.Count == 0 || usable.Count == 0)
                return new WorldMvLyricsFontPick(null, "", availableCount, 0, false, enabledCount, usableCount, false, family, recommended.Count, recommendedUsable, false);
            foreach (var category in preferred)
            {
                var pool = new List<WorldMvLyricsFontCandidate>();
                foreach (var candidate in usable)
                    if (string.Equals(candidate.Category, category, StringComparison.OrdinalIgnoreCase))
                        pool.Add(candidate);
                // An empty category falls through to the next preference rather than failing the
                // pick.
                if (pool.Count == 0) continue;
                var selected = Choose(pool, seed);
                return new WorldMvLyricsFontPick(selected.Family, category,
                    availableCount, selected.Count, selected.TelopFarm, enabledCount, usableCount, false, family, recommended.Count, recommendedUsable, false);
            }
            // The whole-enabled-set fallback applies only when the user gave a list; with no list
            // and no preferred category present, the result has no family.
            if (enabled != null)
            {
                var starterSet = Choose(usable, seed);
                string category = "";
                // The category is taken from the last usable candidate with that exact family
                // name, and stays empty if none matches.
                foreach (var candidate in usable)
                    if (string.Equals(candidate.Family, starterSet.Family, StringComparison.Ordinal))
                        category = candidate.Category;
                return new WorldMvLyricsFontPick(
                    starterSet.Family, category, availableCount,
                    starterSet.Count, starterSet.TelopFarm, enabledCount, usableCount, true, family, recommended.Count, recommendedUsable, false);
            }
            return new WorldMvLyricsFontPick(null, "", availableCount, 0, false, enabledCount, usableCount, false, family, recommended.Count, recommendedUsable, false);
        }
        private static (string Family, int Count, bool TelopFarm) Choose(
            List<WorldMvLyricsFontCandidate> candidates, int seed)
        {
            var all = new List<string>(candidates.Count);
            var telop = new List<string>();
            foreach (var candidate in candidates)
            {
                all.Add(candidate.Family);
                if (candidate.Telop) telop.Add(candidate.Family);
            }
            // A category holding even one telop-tagged face draws only among telop faces; the
            // whole category is the pool only when none is tagged.
            bool useTelop = telop.Count > 0;
            var pool = useTelop ? telop : all;
            pool.Sort(StringComparer.Ordinal);
            // The same seed and salt as the recommended draw, over an ordinally sorted pool, so a
            // given seed names the same family on every run whatever order the candidates arrived
            // in. Example: a hash of 7 over a pool of 3 takes the entry at index 1.
            return (pool[(int)(WorldMvLyricsCatalog.Hash(seed, 24343) % (uint)pool.Count)],
                pool.Count, useTelop);
        }
        private static bool Contains(IReadOnlyList<string> names, string family)
        {
            foreach (var name in names)
                if (string.Equals(name, family, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }
    /// <summary>
    /// Which typeface the lyric track renders in.
    ///
    /// Fonts are an app asset rather than a Windows dependency: some ship
    /// inside PribeZa's data folder (see <c>AppFonts</c>) and others are
    /// installed into app-data (<c>FontLibrary</c>). Every candidate gets an
    /// explicit availability check — an unavailable family must never be
    /// handed to the canvas.
    /// </summary>
    internal static class WorldMvLyricsFontPicker
    {
        /// <summary>
        /// Just the family — what the renderer consumes.
        ///
        /// <paramref name="enabled"/> is the set of families the user
        /// permits: when supplied, a candidate outside it is never returned.
        /// <c>null</c> means every available font may be used.
        /// </summary>
        public static string? Pick(WorldSongMood mood, int seed,
                                   IReadOnlyList<string>? enabled = null,
                                   WorldMvLyricsFamily styleFamily = WorldMvLyricsFamily.None)
        {
            // This returns the same decision as Explain, keeping only the family, which may be
            // null when nothing can be picked.
            return Explain(mood, seed, enabled, styleFamily).Family;
        }
        /// <summary>
        /// Reports the same decision with enough context for support
        /// traces: the mood preference, the category catalogue, the
        /// enabled candidates, and the final installed Japanese-font pool.
        /// </summary>
        public static WorldMvLyricsFontPick Explain(
            WorldSongMood mood, int seed, IReadOnlyList<string>? enabled = null,
            WorldMvLyricsFamily styleFamily = WorldMvLyricsFamily.None)
        {
            var available = new List<WorldMvLyricsFontCandidate>();
            foreach (string family in Available())
            {
                available.Add(new WorldMvLyricsFontCandidate(
                    family, CategoryOf(family), IsTelopFont(family)));
            }
            // Availability is worked out here, so the choice itself can be tested against a fixed
            // candidate list.
            return WorldMvLyricsFontChoice.Explain(mood, seed, available, enabled, styleFamily);
        }
        /// <summary>
        /// Every font the picker may name, for the settings surface.
        ///
        /// This is the picker's own <c>Available</c> list, sorted ordinally,
        /// followed by the catalogue's Japanese fonts that are not installed yet
        /// and for which <see cref="WorldItemRules.Font"/> yields a face.
        /// </summary>
        public static IReadOnlyList<(string Family, string Display, bool Bundled)>
            ListForSettings()
        {
            var list = new List<(string, string, bool)>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Installed families come first, ordinally sorted; the shared seen set keeps a family
            // that appears again in the catalogue from being listed twice.
            foreach (string family in Available().OrderBy(x => x, StringComparer.Ordinal))
            {
                if (!seen.Add(family)) continue;
                string display = FontLibrary.GetByFamily(family)?.DisplayName ?? family;
                list.Add((family, display, true));
            }
            // Catalogue fonts suitable for a lyric card but not currently installed
            // are appended as non-bundled entries; installed families keep their
            // rows above.
            var catalog = FontCatalog.Current;
            if (catalog != null)
            {
                foreach (var manifest in catalog.Fonts.OrderBy(x => x.Family, StringComparer.Ordinal))
                {
                    if (string.IsNullOrWhiteSpace(manifest.Family) || seen.Contains(manifest.Family))
                        continue;
                    // A family already usable at weight 400 is skipped, so only fonts that still
                    // need installing are added with Bundled false.
                    if (FontLibrary.IsFamilyUsable(manifest.Family, 400))
                        continue;
                    // An entry is listed only if it counts as Japanese and the item rules give it
                    // a non-empty face for an empty key.
                    if (!IsJapaneseCatalogEntry(manifest) ||
                        WorldItemRules.Font(manifest.Family, "").Length == 0)
                        continue;
                    seen.Add(manifest.Family);
                    list.Add((manifest.Family,
                        string.IsNullOrWhiteSpace(manifest.DisplayName)
                            ? manifest.Family : manifest.DisplayName,
                        false));
                }
            }
            return list;
        }
        /// <summary>
        /// A catalogue entry the picker may name: the catalogue's own tags and
        /// category decide, so this never second-guesses its categorisation.
        /// </summary>
        private static bool IsJapaneseCatalogEntry(FontCatalog.Entry entry) =>
            entry.HasTag("japanese")
            || entry.Category is "gothic" or "rounded" or "mincho" or "display" or "handwriting";
        // Every family the picker is willing to name, in priority order: the
        // bundled pool first, then the user-installed fonts that support
        // Japanese.
        private static IEnumerable<string> Available()
        {
            // Case-insensitive so a bundled family and an installed one that differ only in case
            // are named once, with the bundled one taking priority.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in KnownFonts)
            {
                string family = pair.Key;
                // Bundled fonts only.
                if (!pair.Value.Bundled) continue;
                // Bundled fonts ship inside PribeZa's data folder and register
                // in-process (AppFonts).
                if (AppFonts.IsAvailable(family)
                    && seen.Add(family)) yield return family;
            }
            // Installed families without a Japanese face are dropped — a
            // Latin-only family must never be named.
            foreach (var f in FontLibrary.All())
            {
                if (string.IsNullOrWhiteSpace(f.Family)) continue;
                // Marking the family as seen before the Japanese check means a repeated family is
                // tested once, even when it fails the test.
                if (!seen.Add(f.Family)) continue;
                // Japanese support is checked on the weight-400 face only.
                if (FontLanguageSupport.SupportsJapanese(FontLibrary.FacePath(f, 400)))
                    yield return f.Family;
            }
        }
        private static string CategoryOf(string family)
        {
            FontCatalog.Entry? entry = FontCatalog.Current?.Fonts.FirstOrDefault(
                x => string.Equals(x.Family, family, StringComparison.OrdinalIgnoreCase));
            if (entry != null && !string.IsNullOrWhiteSpace(entry.Category))
                return entry.Category;
            // A family missing from both the catalogue and the known table counts as gothic.
            return KnownFonts.TryGetValue(family, out var known) ? known.Category : "gothic";
        }
        private static bool IsTelopFont(string family)
        {
            FontCatalog.Entry? entry = FontCatalog.Current?.Fonts.FirstOrDefault(
                x => string.Equals(x.Family, family, StringComparison.OrdinalIgnoreCase));
            // A font counts as telop only when the catalogue tags it telop or lyrics; families
            // with no catalogue entry never do.
            return entry != null && (entry.HasTag("telop") || entry.HasTag("lyrics"));
        }
        // family → (preference category, bundled?). Only bundled families are
        // offered, and only once AppFonts.IsAvailable confirms them at Pick time.
        private static readonly Dictionary<string, (string Category, bool Bundled)> KnownFonts =
            new(StringComparer.OrdinalIgnoreCase)
            {
                // Preferred JP default.
                ["LINE Seed JP"] = ("gothic", true),
                ["Yu Gothic UI"] = ("gothic", true),
                ["Meiryo"] = ("gothic", true),
                ["Segoe UI"] = ("gothic", false),
                ["Arial"] = ("gothic", false),
                // mono — glitch / hacker / techno.
                ["Consolas"] = ("mono", false),
            };
    }
}
