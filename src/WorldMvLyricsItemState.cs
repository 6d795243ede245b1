/*
 * Holds the state of one music-video lyrics item: the lyric line a host is syncing and its timing,
 * a single live style cue that users can request, a style held after playback passes a cue's line,
 * a recording lease, the enabled effect and font sets, and one pinned font per song. Host pushes
 * (PushLine, PushUpcoming, PushLineStyle, PushLineTiming) and cue or record requests change the
 * fields. CreateRuntimeState turns them into a runtime object and trims it to a byte budget with a
 * fixed shedding order. ApplyRuntimeState reads such an object back, bounding and shape-checking
 * every value. CreateConfiguration and ApplyConfiguration carry the saved settings, and edits that
 * grow the configuration drop the oldest song-font pins until it fits. Style choice itself is left
 * to WorldMvLyricsStyleRules.Decide, which reads this item together with the live cue and any
 * pushed next-line style.
 */
using System;
using System.Collections.Generic;

namespace PribeZa
{
    /// <summary>
    /// Extends WorldTextItemState, whose FontFamily, ItemId, TextConfiguration and
    /// ApplyTextConfiguration this class reads; the constructor replaces several of its text
    /// defaults with a lyrics look.
    /// </summary>
    internal sealed class WorldMvLyricsItemState : WorldTextItemState
    {
        /// <summary>
        /// The one live cue, for the current or the upcoming line, or null. Only ReplaceCue and
        /// ClearCue assign it, and every path that changes it goes through one of them.
        /// </summary>
        private WorldMvLyricsCue cue;
        /// <summary>
        /// The cue that was live before a cue on another line replaced it. CueFor still answers
        /// from it until PrunePreviousCue finds the display has moved past both lines involved.
        /// </summary>
        private WorldMvLyricsCue previousCue;
        /// <summary>
        /// Style carried forward after playback passed a cue's line: the last held effect and the
        /// last held font, each with the ordinal it started on. The two halves are held
        /// independently, so a later cue that names only a font keeps the earlier held effect.
        /// </summary>
        private WorldMvLyricsCueHold cueHold;

        /// <summary>
        /// Upper bound on saved effect names; both SetEffectsOn and ApplyEffectsOn stop adding at
        /// this count.
        /// </summary>
        public const int MaxEffectsOn = 128;
        /// <summary>
        /// Upper bound on saved font names, enforced in AddFontName, which every path that builds a
        /// font set uses.
        /// </summary>
        public const int MaxFontsOn = 64;

        /// <summary>
        /// Saved effect storage names, or null for the default full set. It may hold names the
        /// local catalog cannot parse. enabledEffectMask is derived from it and is recomputed after
        /// each assignment.
        /// </summary>
        private System.Collections.Generic.List<string> effectsOn;
        /// <summary>
        /// Saved font names, trimmed and unique ignoring case, or null, which IsFontOn treats as
        /// every font allowed.
        /// </summary>
        private System.Collections.Generic.List<string> fontsOn;

        /// <summary>
        /// The last omitted line text per slot, so the omitted copy is recomputed only when the
        /// drawn text or omit bits change.
        /// </summary>
        private WorldMvLyricsItemState.OmittedLine omittedCurrent;
        private WorldMvLyricsItemState.OmittedLine omittedNext;

        /// <summary>
        /// Cap on pinned song fonts; PinSongFont and ApplySongFonts drop the oldest entries beyond
        /// it.
        /// </summary>
        public const int MaxSongFonts = 64;
        /// <summary>
        /// ClampLine cuts the synced current line to this many characters. It is also the most
        /// element offsets PushLineTiming accepts, one per drawn element of that line.
        /// </summary>
        private const int MaxSyncedLineCharacters = 120;
        /// <summary>
        /// The synced next line is only forward context, so it is cut much shorter than the current
        /// line.
        /// </summary>
        private const int MaxSyncedNextCharacters = 40;
        /// <summary>
        /// Every line ordinal taken from a push, a request or a runtime is clamped or rejected
        /// against this bound.
        /// </summary>
        private const int MaxLineOrdinal = 100000;
        /// <summary>
        /// Ceiling for the upcoming-line wait and the published line dwell, in seconds.
        /// </summary>
        private const double MaxTransitionSeconds = 8d;
        /// <summary>
        /// The user id is clamped to this length before it is used as the rate-limit key or stored
        /// on a cue.
        /// </summary>
        private const int MaxCueUserIdCharacters = 64;
        /// <summary>
        /// Display names on cues are clamped to this length.
        /// </summary>
        private const int MaxCueUserNameCharacters = 20;
        /// <summary>
        /// Per-user gap between accepted cues. Example: a user accepted at 1000 ms who asks again
        /// at 1100 gets TooFast (100 &lt; 150), while asking at 1150 passes.
        /// </summary>
        private const long MinimumCueIntervalMs = 150;
        /// <summary>
        /// Longest font name IsFontNameShape accepts after trimming.
        /// </summary>
        private const int MaxFontNameCharacters = 64;
        /// <summary>
        /// Default byte budget FitRuntime trims a serialized runtime state down to.
        /// </summary>
        private const int MaximumRuntimeBytes = 1024;
        /// <summary>
        /// UTF-8 byte budget for the serialized configuration; TrimSongFontsToFit drops the oldest
        /// pins until it fits.
        /// </summary>
        private const int MaximumConfigurationBytes = 8192;
        /// <summary>
        /// Time of each user's last accepted cue or cancel, in the caller's millisecond clock,
        /// keyed by clamped user id and compared ordinally. Entries are overwritten but never
        /// removed in this class.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, long> cueAcceptedAtMs =
            new System.Collections.Generic.Dictionary<string, long>(StringComparer.Ordinal);
        /// <summary>The ordinal after the preceding cue, not the preceding cue's own ordinal.</summary>
        private int previousFollowedBy = -1;
        /// <summary>
        /// Identity of the last element-timing source: the karaoke section or synced offsets array
        /// by reference, plus ordinal, drawn text and start seconds. The UpdateElementTimingFrom
        /// methods return early when all of these match, so a per-frame call costs no work. The set
        /// flag tells a remembered null source apart from never having had one.
        /// </summary>
        private bool elementTimingSourceSet;
        private object elementTimingSource;
        private int elementTimingSourceOrdinal = int.MinValue;
        private string elementTimingSourceText;
        private double elementTimingSourceStart = double.NaN;
        /// <summary>
        /// The offsets computed for the remembered source; LineTimingToPublish hands them out only
        /// while ElementTiming still matches the synced line.
        /// </summary>
        private float[] elementTimingOffsets;
        /// <summary>
        /// The ElementTiming instance this source path installed, so an empty source clears only
        /// that timing and not one stored through SetElementTiming by another caller.
        /// </summary>
        private WorldMvLyricsElementTiming elementTimingApplied;
        /// <summary>
        /// -1 means no upcoming line is known. PushUpcoming and ApplyCueRuntime set it.
        /// </summary>
        public int SyncedNextLineOrdinal { get; private set; } = -1;
        /// <summary>
        /// Empty when nobody holds the recording lease; otherwise the holder's user id.
        /// </summary>
        public string RecordingBy { get; private set; } = "";
        public WorldMvLyricsCue Cue => cue;

        /// <summary>
        /// The cue for the requested line or its immediate predecessor.
        /// </summary>
        public WorldMvLyricsCue CueFor(int lineOrdinal)
        {
            if (lineOrdinal < 0) return null;
            WorldMvLyricsCue active = cue;
            if (active != null && active.LineOrdinal == lineOrdinal) return active;
            // A line keeps its cue after a newer cue took over on another line, until
            // PrunePreviousCue drops the older one.
            WorldMvLyricsCue previous = previousCue;
            return previous != null && previous.LineOrdinal == lineOrdinal ? previous : null;
        }
        public WorldMvLyricsCueHold CueHold => cueHold;
        /// <summary>The live or held cue effect and its ordinal for a displayed line.</summary>
        public (string EffectName, WorldMvLyricsEffect? Effect, int Ordinal) HeldEffectFor(int lineOrdinal)
        {
            if (lineOrdinal < 0) return (null, null, -1);
            WorldMvLyricsCue active = cue;
            if (active?.EffectName is { } activeName && active.LineOrdinal < lineOrdinal)
                return (activeName, active.Effect, active.LineOrdinal);
            WorldMvLyricsCueHold held = cueHold;
            return held?.EffectName is { } heldName && held.EffectOrdinal <= lineOrdinal
                ? (heldName, held.Effect, held.EffectOrdinal)
                : (null, null, -1);
        }

        /// <summary>The live or held cue song face and its ordinal for a displayed line.</summary>
        public (string Font, int Ordinal) HeldFontFor(int lineOrdinal)
        {
            if (lineOrdinal < 0) return (null, -1);
            WorldMvLyricsCue active = cue;
            // Same rule as HeldEffectFor. The font can be the literal "auto" that AcceptCue stores
            // for a reset request.
            if (active?.FontFamily is { } activeFont && active.LineOrdinal < lineOrdinal)
                return (activeFont, active.LineOrdinal);
            WorldMvLyricsCueHold held = cueHold;
            // Inclusive from the hold's font ordinal onward, matching the effect half.
            return held?.FontFamily is { } heldFont && held.FontOrdinal <= lineOrdinal
                ? (heldFont, held.FontOrdinal)
                : (null, -1);
        }

        private bool HoldCue(WorldMvLyricsCue passed)
        {
            WorldMvLyricsCueHold previous = cueHold;
            string effectName = previous?.EffectName;
            WorldMvLyricsEffect? effect = previous?.Effect;
            int effectOrdinal = previous?.EffectOrdinal ?? -1;
            string fontFamily = previous?.FontFamily;
            int fontOrdinal = previous?.FontOrdinal ?? -1;
            if (passed.EffectName != null)
            {
                effectName = passed.EffectName;
                effect = passed.Effect;
                effectOrdinal = passed.LineOrdinal;
            }
            if (passed.FontFamily != null)
            {
                fontFamily = passed.FontFamily;
                fontOrdinal = passed.LineOrdinal;
            }
            return SetHold(effectName, effect, effectOrdinal, fontFamily, fontOrdinal);
        }

        /// <summary>
        /// Normalizes and stores a hold. A missing effect name also drops the enum and sets its
        /// ordinal to -1, and a missing font sets its ordinal to -1. If both are missing the hold
        /// is removed. A hold equal to the current one (names compared ordinally, ordinals equal)
        /// reports false and keeps the existing object; otherwise a new hold object replaces it.
        /// </summary>
        private bool SetHold(string effectName, WorldMvLyricsEffect? effect,
            int effectOrdinal, string font, int fontOrdinal)
        {
            if (effectName == null)
            {
                effect = null;
                effectOrdinal = -1;
            }
            if (font == null) fontOrdinal = -1;
            WorldMvLyricsCueHold previous = cueHold;
            if (effectName == null && font == null)
            {
                if (previous == null) return false;
                cueHold = null;
                return true;
            }
            // The Effect enum is not part of this comparison; names and ordinals alone decide
            // whether anything changed.
            if (previous != null && string.Equals(previous.EffectName, effectName, StringComparison.Ordinal)
                && previous.EffectOrdinal == effectOrdinal
                && string.Equals(previous.FontFamily, font, StringComparison.Ordinal)
                && previous.FontOrdinal == fontOrdinal)
                return false;
            cueHold = new WorldMvLyricsCueHold(effect, effectName, effectOrdinal, font, fontOrdinal);
            return true;
        }

        /// <summary>
        /// Goes through SetHold, so it reports false when there was no hold to clear.
        /// </summary>
        public bool ClearCueHold() => SetHold(null, null, -1, null, -1);

        /// <summary>
        /// Drop a held effect or font that is no longer on for this item.
        /// </summary>
        public bool PruneCueHold()
        {
            WorldMvLyricsCueHold held = cueHold;
            if (held == null) return false;
            // Only a parsed effect can be switched off. A held reset name, whose Effect is null,
            // is never pruned here.
            bool clearEffect = held.Effect is { } listed && !IsEffectOn(listed);
            // A reset font name is never pruned. A named font is dropped once the current font set
            // no longer allows it.
            bool clearFont = held.FontFamily != null && !LyricsStagingNames.IsReset(held.FontFamily)
                && !IsFontOn(held.FontFamily);
            if (!clearEffect && !clearFont) return false;
            // A null name makes SetHold drop that half and reset its ordinal, while the other half
            // keeps its name and ordinal.
            return SetHold(
                clearEffect ? null : held.EffectName,
                held.Effect,
                held.EffectOrdinal,
                clearFont ? null : held.FontFamily,
                held.FontOrdinal);
        }

        /// <summary>
        /// Swaps the live cue. When a live cue gives way to a cue on another line, the old one
        /// becomes previousCue and previousFollowedBy records the new line. Replacing with null, or
        /// with another cue on the same line, leaves previousCue as it was, and the old same-line
        /// cue is simply discarded.
        /// </summary>
        private void ReplaceCue(WorldMvLyricsCue next)
        {
            WorldMvLyricsCue previous = cue;
            if (ReferenceEquals(previous, next)) return;
            if (previous != null && next != null && previous.LineOrdinal != next.LineOrdinal)
            {
                previousCue = previous;
                previousFollowedBy = next.LineOrdinal;
            }
            // A new cue on previousCue's own line supersedes it, so CueFor never has two cues for
            // one line.
            if (next != null && previousCue != null && previousCue.LineOrdinal == next.LineOrdinal)
                previousCue = null;
            cue = next;
        }

        private void PrunePreviousCue(int currentOrdinal)
        {
            WorldMvLyricsCue previous = previousCue;
            if (previous == null || currentOrdinal < 0) return;
            if (currentOrdinal == previous.LineOrdinal || currentOrdinal == previousFollowedBy)
                return;
            previousCue = null;
        }

        public float SyncedNextLineSeconds { get; private set; }

        public bool PushUpcoming(int ordinal, double seconds)
        {
            // The ordinal is clamped to -1..100000. The seconds become 0 when there is no next
            // line or the value is NaN; otherwise they are clamped to 0..8 and rounded to two
            // decimals, so tiny jitter does not count as a change. Example: (12, 3.14159) stores
            // 12 and 3.14, and a repeat with 3.1401 rounds equal and returns false.
            int boundedOrdinal = System.Math.Clamp(ordinal, -1, MaxLineOrdinal);
            float boundedSeconds = boundedOrdinal < 0 || double.IsNaN(seconds)
                ? 0f : (float)System.Math.Round(System.Math.Clamp(seconds, 0d,
                    MaxTransitionSeconds), 2);
            if (boundedOrdinal == SyncedNextLineOrdinal && boundedSeconds == SyncedNextLineSeconds)
                return false;
            SyncedNextLineOrdinal = boundedOrdinal;
            SyncedNextLineSeconds = boundedSeconds;
            return true;
        }

        /// <summary>
        /// Judges one cue request in a fixed order: shape, lyrics present, target line, no-op, rate
        /// limit, then cancel or effect and font checks. Only Cancelled and Accepted stamp the
        /// user's time, so rejected requests do not use up the interval.
        /// </summary>
        public WorldMvLyricsCueVerdict AcceptCue(in WorldMvLyricsCueRequest request, string userId,
            string userName, int currentOrdinal, int upcomingOrdinal, long nowMs)
        {
            // The clamped id is the identity used from here on. If it is empty, the request is
            // Malformed.
            string cleanUserId = WorldMvLyricsCueRules.ClampText(
                userId, MaxCueUserIdCharacters);
            int line = request.LineOrdinal;
            if (line < 0 || line > MaxLineOrdinal || cleanUserId.Length == 0)
                return WorldMvLyricsCueVerdict.Malformed;
            // Both ordinals negative means nothing is shown and nothing is coming.
            if (currentOrdinal < 0 && upcomingOrdinal < 0)
                return WorldMvLyricsCueVerdict.NoLyrics;
            if (line != upcomingOrdinal && line != currentOrdinal)
                return currentOrdinal >= 0 && line < currentOrdinal
                    ? WorldMvLyricsCueVerdict.Late : WorldMvLyricsCueVerdict.NotNextLine;
            WorldMvLyricsCue active = cue;
            bool hasLiveOnLine = active != null && active.LineOrdinal == line;
            // Unchanged covers a cancel with no live cue on that line, and a repeat by the same
            // user with the same effect name and a font SameFont treats as equal. The same style
            // from a different user is not Unchanged, so it replaces the cue and its owner.
            if (request.IsCancel
                ? !hasLiveOnLine
                : hasLiveOnLine && string.Equals(active.UserId, cleanUserId, StringComparison.Ordinal)
                    && string.Equals(active.EffectName, request.EffectName, StringComparison.Ordinal)
                    && WorldMvLyricsCueRules.SameFont(active.FontFamily, request.FontFamily))
                return WorldMvLyricsCueVerdict.Unchanged;
            // Checked after the no-op test, so an idle repeat never counts against the limit.
            if (cueAcceptedAtMs.TryGetValue(cleanUserId, out long acceptedAt)
                && nowMs - acceptedAt < MinimumCueIntervalMs)
                return WorldMvLyricsCueVerdict.TooFast;

            if (request.IsCancel)
            {
                // A cancel drops the live cue without moving it into the hold.
                if (cue != null && cue.LineOrdinal == line) ReplaceCue(null);
                cueAcceptedAtMs[cleanUserId] = nowMs;
                return WorldMvLyricsCueVerdict.Cancelled;
            }

            WorldMvLyricsEffect? effect = null;
            // A reset name leaves the enum null, but the cue still stores the request's name text.
            if (request.EffectName != null && !LyricsStagingNames.IsReset(request.EffectName))
            {
                // Random serves as the not-found fallback, so any name that parses to Random is
                // rejected as UnknownEffect.
                WorldMvLyricsEffect parsed = WorldMvLyricsCatalog.Parse(request.EffectName, WorldMvLyricsEffect.Random);
                if (parsed == WorldMvLyricsEffect.Random) return WorldMvLyricsCueVerdict.UnknownEffect;
                if (!IsEffectOn(parsed)) return WorldMvLyricsCueVerdict.EffectNotOn;
                effect = parsed;
            }

            string font = null;
            // A reset font request is stored as the literal "auto". Any other name goes through
            // WorldItemRules.Font with an empty fallback, and an empty result or a font outside
            // the allowed set is FontNotOn.
            if (request.FontFamily != null && LyricsStagingNames.IsReset(request.FontFamily.Trim()))
                font = "auto";
            else if (request.FontFamily != null)
            {
                font = WorldItemRules.Font(request.FontFamily.Trim(), "");
                if (font.Length == 0 || !IsFontOn(font)) return WorldMvLyricsCueVerdict.FontNotOn;
                // Takes the allowed set's own spelling, matched ignoring case. Example: a request
                // for "noto sans" with "Noto Sans" allowed stores "Noto Sans".
                if (FontsOn != null)
                    foreach (string allowed in FontsOn)
                        if (string.Equals(allowed, font, StringComparison.OrdinalIgnoreCase))
                            font = allowed;
            }
            // A live cue on another line is folded into the hold only when its line is at or
            // before the current line, meaning playback reached it. A cue still on the upcoming
            // line is replaced without holding. Example: current 10, a live cue on 10, and a new
            // request for 11 moves the cue on 10 into the hold.
            WorldMvLyricsCue previous = cue;
            if (previous != null && previous.LineOrdinal != line
                && currentOrdinal >= 0 && previous.LineOrdinal <= currentOrdinal)
                HoldCue(previous);
            // ReplaceCue also keeps the old cue as previousCue when the line differs, so CueFor
            // can still answer for it.
            ReplaceCue(new WorldMvLyricsCue(line, effect, request.EffectName, font,
                cleanUserId, WorldMvLyricsCueRules.ClampText(userName,
                    MaxCueUserNameCharacters)));
            // Stamped only once the cue is stored, the second of the two successful paths that set
            // the user's time.
            cueAcceptedAtMs[cleanUserId] = nowMs;
            return WorldMvLyricsCueVerdict.Accepted;
        }

        /// <summary>
        /// Called as lines advance. It first prunes previousCue, then removes the live cue once its
        /// line is neither current nor upcoming. Returns true only when the live cue was removed.
        /// </summary>
        public bool ExpireCue(int currentOrdinal, int upcomingOrdinal)
        {
            PrunePreviousCue(currentOrdinal);
            WorldMvLyricsCue active = cue;
            if (active == null || active.LineOrdinal == currentOrdinal
                || active.LineOrdinal == upcomingOrdinal) return false;
            // Once playback has moved past the cue's line, its style is held for the lines after it.
            if (currentOrdinal > active.LineOrdinal
                || (currentOrdinal < 0 && upcomingOrdinal > active.LineOrdinal))
                HoldCue(active);
            // A cue whose line was never reached is dropped without holding. Example: a cue on 7
            // with current 9 is held at 7 and then cleared, while current -1 with upcoming 5
            // clears it unheld.
            ReplaceCue(null);
            return true;
        }

        /// <summary>Clear the live cue, the previous cue and the held style.</summary>
        public bool ClearCue()
        {
            previousCue = null;
            bool changed = ClearCueHold();
            // Reports true when either the hold or the live cue went. Clearing only previousCue
            // does not count, and previousFollowedBy is left as it was.
            if (cue == null) return changed;
            cue = null;
            return true;
        }

        /// <summary>
        /// Previews a line's style with no live cue passed to Decide, paired with a reason text for
        /// each part. The next-line style the host pushed is passed in only when no staging map is
        /// current.
        /// </summary>
        public WorldMvLyricsPlan PlannedStyleFor(int lineOrdinal, double availableSeconds,
            int characterCount, WorldSongMood mood, bool verticalFriendly)
        {
            LyricsStagingMap stagingMap = LyricsStagingState.Current;
            // Built only when a next effect or a next font was pushed; otherwise Decide gets null
            // for it.
            WorldMvLyricsPushedStyle? pushedNext =
                stagingMap == null && (SyncedNextEffect != null || SyncedNextFont != null)
                    ? new WorldMvLyricsPushedStyle(SyncedNextEffect, SyncedNextFont) : null;
            var style = WorldMvLyricsStyleRules.Decide(this, new WorldMvLyricsLineInput(
                lineOrdinal, availableSeconds, characterCount, verticalFriendly, mood),
                stagingMap, null, pushedNext);
            // The switch takes the first matching arm. The reset-by guard sits after the pattern,
            // held and pushed sources, so those keep their own text, and before ItemFixed and the
            // default.
            string effectReason = style.EffectSource switch
            {
                WorldMvLyricsEffectSource.Pattern => "演出パターン「" + style.PatternName + "」",
                WorldMvLyricsEffectSource.PatternHeld
                or WorldMvLyricsEffectSource.LiveHeld => WorldMvLyricsStyleRules.EffectSourceText(style),
                WorldMvLyricsEffectSource.Pushed => "確定役の予定",
                _ when style.EffectResetBy.HasValue
                    => WorldMvLyricsStyleRules.EffectSourceText(style),
                WorldMvLyricsEffectSource.ItemFixed => "アイテムで固定",
                _ => "おまかせ",
            };
            // Same arm order idea for fonts: the held and pushed sources come before the reset-by
            // guard, and pattern, song and item sources come after it.
            string fontReason = style.FontSource switch
            {
                WorldMvLyricsFontSource.Pushed => "確定役の予定",
                WorldMvLyricsFontSource.PatternHeld or WorldMvLyricsFontSource.LiveHeld
                    => WorldMvLyricsStyleRules.FontSourceText(style),
                _ when style.FontResetBy.HasValue
                    => WorldMvLyricsStyleRules.FontSourceText(style),
                WorldMvLyricsFontSource.PatternLine => "演出パターンの行指定",
                WorldMvLyricsFontSource.PatternBase => "演出パターンの書体",
                WorldMvLyricsFontSource.SongFile => "曲全体の書体",
                WorldMvLyricsFontSource.WorldSongFont => "この曲のフォント",
                WorldMvLyricsFontSource.ItemAuto => "曲調で自動",
                _ => "アイテムの書体",
            };
            return new WorldMvLyricsPlan(style.Effect, effectReason, style.Font, fontReason);
        }

        /// <summary>
        /// Arbitrates one recording lease. Both the sender and the requested id must pass
        /// IsUserIdShape (with different flags). Starting requires the request to name the sender
        /// itself and fails with Busy while someone else holds the lease. Stopping requires the
        /// sender to be the holder, and stopping with no holder is Unchanged.
        /// </summary>
        public WorldMvLyricsRecordVerdict AcceptRecord(
            in WorldMvLyricsRecordRequest request, string senderUserId)
        {
            string sender = senderUserId ?? "";
            if (!WorldMvLyricsRecordRules.IsUserIdShape(sender, false)
                || !WorldMvLyricsRecordRules.IsUserIdShape(request.UserId, true))
                return WorldMvLyricsRecordVerdict.Malformed;
            string holder = RecordingBy;
            if (request.On)
            {
                // A user can start recording only for themselves, never on another id's behalf.
                if (!string.Equals(request.UserId, sender, StringComparison.Ordinal))
                    return WorldMvLyricsRecordVerdict.NotOwner;
                if (string.Equals(holder, sender, StringComparison.Ordinal))
                    return WorldMvLyricsRecordVerdict.Unchanged;
                if (holder.Length > 0) return WorldMvLyricsRecordVerdict.Busy;
                RecordingBy = sender;
                return WorldMvLyricsRecordVerdict.Started;
            }
            // A stop request is judged against the holder, not against the id in the request.
            if (holder.Length == 0) return WorldMvLyricsRecordVerdict.Unchanged;
            if (!string.Equals(holder, sender, StringComparison.Ordinal))
                return WorldMvLyricsRecordVerdict.NotOwner;
            RecordingBy = "";
            return WorldMvLyricsRecordVerdict.Stopped;
        }

        /// <summary>
        /// Release the recording lease when its holder is no longer present.
        /// </summary>
        public bool ExpireRecording(bool recorderPresent)
        {
            // Keeps the lease while its holder is present or while nobody holds it; returns true
            // only when it actually released one.
            if (RecordingBy.Length == 0 || recorderPresent) return false;
            RecordingBy = "";
            return true;
        }

        /// <summary>
        /// Copies recording, upcoming line, hold and live cue into the runtime. Null marks an
        /// absent value: no recorder, a negative ordinal, a zero wait. A hold ordinal is written
        /// only with its name. With no live cue the cue fields are left as the runtime had them;
        /// CreateRuntimeState passes a new object, so they stay unset there.
        /// </summary>
        private void WriteCueRuntime(WorldItemRuntimeState runtime)
        {
            runtime.RecordingUserId = RecordingBy.Length == 0 ? null : RecordingBy;
            runtime.NextLineOrdinal = SyncedNextLineOrdinal >= 0 ? SyncedNextLineOrdinal : null;
            // Omit a zero wait.
            runtime.NextLineSeconds = SyncedNextLineOrdinal >= 0 && SyncedNextLineSeconds > 0f
                ? SyncedNextLineSeconds : null;
            // Hold halves are written independently, matching how ApplyHoldRuntime reads each half
            // back.
            WorldMvLyricsCueHold held = cueHold;
            runtime.HoldEffect = held?.EffectName;
            runtime.HoldEffectOrdinal = held?.EffectName != null ? held.EffectOrdinal : null;
            runtime.HoldFont = held?.FontFamily;
            runtime.HoldFontOrdinal = held?.FontFamily != null ? held.FontOrdinal : null;
            WorldMvLyricsCue active = cue;
            if (active == null) return;
            runtime.CueLineOrdinal = active.LineOrdinal;
            runtime.CueEffect = active.EffectName;
            runtime.CueFont = active.FontFamily;
            runtime.CueUserId = active.UserId;
            runtime.CueUserName = active.UserName.Length == 0 ? null : active.UserName;
        }

        /// <summary>
        /// Rebuilds cue state from a received runtime without trusting any field. The recorder id
        /// needs user-id shape, ordinals and seconds are clamped, and names are shape-checked. Any
        /// cue that fails a check is cleared rather than kept stale.
        /// </summary>
        private void ApplyCueRuntime(WorldItemRuntimeState runtime)
        {
            // An id without user-id shape clears the lease locally instead of being kept.
            RecordingBy = WorldMvLyricsRecordRules.IsUserIdShape(runtime.RecordingUserId, false)
                ? runtime.RecordingUserId : "";
            // Example: 250000 becomes 100000, and a negative or missing value becomes -1.
            SyncedNextLineOrdinal = runtime.NextLineOrdinal is { } upcoming && upcoming >= 0
                ? Math.Min(upcoming, MaxLineOrdinal) : -1;
            SyncedNextLineSeconds = SyncedNextLineOrdinal < 0 ? 0f
                : System.Math.Clamp(runtime.NextLineSeconds ?? 0f, 0f,
                    (float)MaxTransitionSeconds);
            // Prunes previousCue against the received displayed line, by the same rule ExpireCue
            // uses, before the cue is replaced.
            if (runtime.LineOrdinal is { } texted) PrunePreviousCue(texted);
            ApplyHoldRuntime(runtime);
            // A missing or out-of-range cue line means there is no live cue.
            if (runtime.CueLineOrdinal is not { } rawLine
                || rawLine < 0 || rawLine > MaxLineOrdinal)
            {
                ReplaceCue(null);
                return;
            }

            string effectName = WorldMvLyricsCatalog.IsStorageNameShape(runtime.CueEffect)
                ? runtime.CueEffect : null;
            string font = IsFontNameShape(runtime.CueFont)
                ? runtime.CueFont.Trim() : null;
            string userId = WorldMvLyricsCueRules.ClampText(
                runtime.CueUserId, MaxCueUserIdCharacters);
            // A cue must name at least an effect or a font and carry a user id, the same shape
            // AcceptCue produces.
            if ((effectName == null && font == null) || userId.Length == 0)
            {
                ReplaceCue(null);
                return;
            }
            string userName = WorldMvLyricsCueRules.ClampText(
                runtime.CueUserName, MaxCueUserNameCharacters);

            // An identical cue (line, names, user) keeps the same object, so ReplaceCue returns
            // early by reference. Only a new non-empty user name is patched in through a record
            // copy, so a runtime that shed cue_name leaves the known name in place.
            WorldMvLyricsCue existing = cue;
            if (existing != null && existing.LineOrdinal == rawLine
                && string.Equals(existing.EffectName, effectName, StringComparison.Ordinal)
                && string.Equals(existing.FontFamily, font, StringComparison.Ordinal)
                && string.Equals(existing.UserId, userId, StringComparison.Ordinal))
            {
                // A copy on the same line leaves previousCue as it was.
                if (userName.Length > 0 && existing.UserName != userName)
                    ReplaceCue(existing with { UserName = userName });
                return;
            }

            // A name that does not parse keeps its text on the cue while the enum stays null.
            WorldMvLyricsEffect? latestEffect = effectName == null
                ? null : WorldMvLyricsCatalog.Parse(effectName, WorldMvLyricsEffect.Random);
            if (latestEffect == WorldMvLyricsEffect.Random) latestEffect = null;
            ReplaceCue(new WorldMvLyricsCue(rawLine, latestEffect, effectName, font, userId, userName));
        }

        /// <summary>
        /// Each half of the hold needs a shape-valid name and an ordinal within 0..100000, and
        /// "random" is refused as a held effect. A refused half becomes null, and SetHold then
        /// resets its ordinal. Because SetHold compares with the existing hold, an unchanged hold
        /// keeps its object.
        /// </summary>
        private void ApplyHoldRuntime(WorldItemRuntimeState runtime)
        {
            string effectName = runtime.HoldEffect is { } savedEffect
                && WorldMvLyricsCatalog.IsStorageNameShape(savedEffect)
                && savedEffect != "random"
                && runtime.HoldEffectOrdinal is { } effectLine
                && effectLine >= 0 && effectLine <= MaxLineOrdinal
                    ? savedEffect : null;
            string font = IsFontNameShape(runtime.HoldFont) && runtime.HoldFontOrdinal is { } fontLine
                && fontLine >= 0 && fontLine <= MaxLineOrdinal
                    ? runtime.HoldFont.Trim() : null;
            WorldMvLyricsEffect? latestEffect = effectName == null
                ? null : WorldMvLyricsCatalog.Parse(effectName, WorldMvLyricsEffect.Random);
            if (latestEffect == WorldMvLyricsEffect.Random) latestEffect = null;
            // The raw ordinals are passed along; SetHold discards the one whose name was refused.
            SetHold(effectName, latestEffect, runtime.HoldEffectOrdinal ?? -1,
                font, runtime.HoldFontOrdinal ?? -1);
        }

        /// <summary>
        /// Runtime keys in the order they are dropped, least needed first; each Key names the field
        /// its trim clears. A trim returns false when its field is already absent, which moves
        /// FitRuntime to the next step. Dropping the font of a cue without an effect also clears
        /// the whole cue, because ApplyCueRuntime rejects a cue with neither. ShrinkNextLine is the
        /// one step that cuts part of a value and can run repeatedly.
        /// </summary>
        internal static readonly (string Key, System.Func<WorldItemRuntimeState, int, bool> Trim)[] RuntimeShedOrder = new (string, System.Func<WorldItemRuntimeState, int, bool>)[]
        {
            ("rec_by", (r, _) => { if (r.RecordingUserId == null) return false; r.RecordingUserId = null; return true; }),
            // The cue name is only a displayed decoration, so it goes early.
            ("cue_name", (r, _) => { if (r.CueUserName == null) return false; r.CueUserName = null; return true; }),
            ("next_font", (r, _) => { if (r.NextLineFont == null) return false; r.NextLineFont = null; return true; }),
            ("next_fx", (r, _) => { if (r.NextLineEffect == null) return false; r.NextLineEffect = null; return true; }),
            ("next_sec", (r, _) => { if (r.NextLineSeconds == null) return false; r.NextLineSeconds = null; return true; }),
            ("line_t", (r, _) => { if (r.LineTiming == null) return false; r.LineTiming = null; return true; }),
            ("next_line", ShrinkNextLine),
            ("font", (r, _) => { if (r.LineFont == null) return false; r.LineFont = null; return true; }),
            ("fx", (r, _) => { if (r.LineEffect == null) return false; r.LineEffect = null; return true; }),
            ("hold_font", (r, _) => { if (r.HoldFont == null && r.HoldFontOrdinal == null) return false; r.HoldFont = null; r.HoldFontOrdinal = null; return true; }),
            ("hold_fx", (r, _) => { if (r.HoldEffect == null && r.HoldEffectOrdinal == null) return false; r.HoldEffect = null; r.HoldEffectOrdinal = null; return true; }),
            ("cue_font", (r, _) => { if (r.CueFont == null) return false; r.CueFont = null; if (r.CueEffect == null) ClearCueKeys(r); return true; }),
            ("cue", (r, _) => { if (r.CueLineOrdinal == null && r.CueUserId == null && r.CueEffect == null) return false; ClearCueKeys(r); return true; }),
        };

        /// <summary>
        /// Deterministic shed: drop keys in a fixed order until the serialized runtime fits the
        /// budget, so sender and receiver arrive at the same bytes.
        /// </summary>
        internal static void FitRuntime(WorldItemRuntimeState runtime, int budget = MaximumRuntimeBytes)
        {
            // Measures once, then for each step trims and re-measures until the runtime fits or
            // the step has nothing left to drop, and returns as soon as it fits. Example: at 1100
            // bytes against 1024, rec_by goes first; if that leaves 1060, cue_name goes next.
            int bytes = WorldItemSerializer.RuntimeByteCount(runtime);
            foreach (var step in RuntimeShedOrder)
            {
                // The second argument is how many bytes are still over, which only ShrinkNextLine
                // uses.
                while (bytes > budget && step.Trim(runtime, bytes - budget))
                    bytes = WorldItemSerializer.RuntimeByteCount(runtime);
                if (bytes <= budget) return;
            }
        }
        private static bool ShrinkNextLine(WorldItemRuntimeState runtime, int overBytes)
        {
            string next = runtime.NextLine;
            if (next == null || next.Length <= 0) return false;
            // Cut at least as many characters as the overflow could take at three bytes each.
            int cut = Math.Max(1, (overBytes + 2) / 3);
            // Example: 10 bytes over gives a cut of (10 + 2) / 3 = 4, so a 30-character line
            // becomes 26 characters. FitRuntime keeps calling while it is still over budget.
            int target = Math.Max(0, next.Length - cut);
            // A high surrogate left at the end would serialize as U+FFFD.
            if (target > 0 && char.IsHighSurrogate(next[target - 1])) target--;
            // A fully cut line becomes null, so the next call returns false and shedding moves on.
            runtime.NextLine = target == 0 ? null : next[..target];
            return true;
        }
        /// <summary>
        /// Clears every cue field together, since ApplyCueRuntime treats a cue with missing parts
        /// as no cue.
        /// </summary>
        private static void ClearCueKeys(WorldItemRuntimeState runtime)
        {
            runtime.CueLineOrdinal = null;
            runtime.CueEffect = null;
            runtime.CueFont = null;
            runtime.CueUserId = null;
            runtime.CueUserName = null;
        }

        /// <summary>
        /// Counts only catalog effects set in the mask, so saved names the catalog cannot parse do
        /// not count.
        /// </summary>
        public int EnabledKnownEffectCount => WorldMvLyricsCatalog.CountOf(EnabledEffectMask);

        /// <summary>The style a line is shown in, and whether a live cue decided any part of it.</summary>
        public (WorldMvLyricsEffect Effect, string Font, bool Live) ShownStyleFor(int lineOrdinal,
            double availableSeconds, int characterCount, WorldSongMood mood, bool verticalFriendly)
        {
            // Unlike PlannedStyleFor, this passes the live cue for the line to Decide.
            LyricsStagingMap stagingMap = LyricsStagingState.Current;
            WorldMvLyricsPushedStyle? pushedNext =
                stagingMap == null && (SyncedNextEffect != null || SyncedNextFont != null)
                    ? new WorldMvLyricsPushedStyle(SyncedNextEffect, SyncedNextFont) : null;
            var style = WorldMvLyricsStyleRules.Decide(this, new WorldMvLyricsLineInput(
                lineOrdinal, availableSeconds, characterCount, verticalFriendly, mood),
                stagingMap, WorldMvLyricsStyleRules.LiveCueOf(this, lineOrdinal), pushedNext);
            // Live is true when the live cue chose either part or reset either part.
            bool live = style.EffectSource == WorldMvLyricsEffectSource.Live
                || style.FontSource == WorldMvLyricsFontSource.Live
                || style.EffectResetBy == WorldMvLyricsEffectSource.Live
                || style.FontResetBy == WorldMvLyricsFontSource.Live;
            return (style.Effect, style.Font, live);
        }

        /// <summary>
        /// Remove one selectable effect from this MV item and return a session undo token.
        /// </summary>
        public WorldMvLyricsTrashUndo RemoveEffectForPalette(WorldMvLyricsEffect effect)
        {
            // Refuses effects outside the catalog, effects already off, and removing the last
            // enabled one. The token keeps before and after snapshots of the names and known
            // counts for UndoPaletteTrash.
            if (WorldMvLyricsCatalog.IndexOf(effect) < 0 || !IsEffectOn(effect)
                || EnabledKnownEffectCount <= 1) return null;
            string name = WorldMvLyricsCatalog.StorageName(effect);
            // Snapshot before ApplyEffectsOn replaces the list, so the undo token can restore the
            // earlier names exactly, null included.
            var before = effectsOn == null ? null : new System.Collections.Generic.List<string>(effectsOn);
            int beforeKnown = EffectsKnown;

            System.Collections.Generic.List<string> after;
            int knownAfter;
            // With the default null set, the explicit list becomes every catalog effect but this
            // one, and the known count becomes the catalog size. Effects added to the catalog
            // later then count as added since saved.
            if (effectsOn == null)
            {
                after = new System.Collections.Generic.List<string>(WorldMvLyricsCatalog.Effects.Count - 1);
                foreach (var candidate in WorldMvLyricsCatalog.Effects)
                    if (candidate != effect) after.Add(WorldMvLyricsCatalog.StorageName(candidate));
                knownAfter = WorldMvLyricsCatalog.Effects.Count;
            }
            else
            {
                // With a saved set, only this name is removed; unknown names and the known count
                // stay as they were.
                after = new System.Collections.Generic.List<string>(effectsOn.Count);
                foreach (string saved in effectsOn)
                    if (!string.Equals(saved, name, StringComparison.Ordinal)) after.Add(saved);
                knownAfter = EffectsKnown;
            }
            ApplyEffectsOn(after, knownAfter);
            // A longer saved effect list makes the configuration bigger, so the oldest song-font
            // pins are trimmed back under the budget; keep 0 lets every pin go if needed.
            TrimSongFontsToFit(0);
            return new WorldMvLyricsTrashUndo(ItemId, false, name,
                WorldMvLyricsCatalog.DisplayName(effect), before, beforeKnown,
                CopyOf(effectsOn), EffectsKnown);
        }

        /// <summary>
        /// Removes one font from the set when it is listed, enabled and not the only enabled listed
        /// font. Example: listed A, B, C with the null set, removing B stores [A, C] through
        /// SetFontsOn.
        /// </summary>
        public WorldMvLyricsTrashUndo RemoveFontForPalette(
            string family, IReadOnlyList<string> listed)
        {
            // The name must be a valid font name that is currently allowed.
            if (!IsFontNameShape(family) || !IsFontOn(family)) return null;
            string name = family.Trim();
            // Counts how many listed fonts are on and checks the target is one of them, comparing
            // trimmed names ignoring case.
            int enabled = 0;
            bool found = false;
            foreach (string curated in listed)
            {
                if (!IsFontOn(curated)) continue;
                enabled++;
                if (string.Equals(curated.Trim(), name, StringComparison.OrdinalIgnoreCase)) found = true;
            }
            // Keeps at least one enabled listed font.
            if (!found || enabled <= 1) return null;
            var before = CopyOf(fontsOn);
            if (fontsOn == null)
            {
                var after = new System.Collections.Generic.List<string>(listed.Count - 1);
                foreach (string curated in listed)
                    if (!string.Equals(curated.Trim(), name, StringComparison.OrdinalIgnoreCase))
                        after.Add(curated);
                // SetFontsOn trims song fonts itself. With fontsOn still null no saved extras are
                // carried, and since B is missing the list is not every listed font, so it is
                // stored rather than collapsed to null.
                SetFontsOn(after, listed);
            }
            else
            {
                var after = new System.Collections.Generic.List<string>(fontsOn.Count);
                foreach (string saved in fontsOn)
                    if (!string.Equals(saved, name, StringComparison.OrdinalIgnoreCase))
                        after.Add(saved);
                ApplyFontsOn(after);
                TrimSongFontsToFit(0);
            }
            // Fonts have no known count, so both count fields are 0.
            return new WorldMvLyricsTrashUndo(ItemId, true, name, name,
                before, 0, CopyOf(fontsOn), 0);
        }

        /// <summary>
        /// Undo only while the item still has the exact after of this card; otherwise restore the
        /// one removed name into the current set, if it is still missing.
        /// </summary>
        public bool UndoPaletteTrash(WorldMvLyricsTrashUndo undo)
        {
            // A token only applies to the item that issued it.
            if (!string.Equals(undo.ItemId, ItemId, StringComparison.Ordinal)) return false;
            if (undo.Font)
            {
                // An exact match with the after snapshot means nothing else changed the set since
                // the removal, so the whole before snapshot is restored, null included.
                if (SameNames(fontsOn, undo.After))
                    ApplyFontsOn(undo.Before == null ? null
                        : new System.Collections.Generic.List<string>(undo.Before));
                else
                {
                    // Otherwise only the removed name is added back, and only when the set is
                    // restricted and the name is still off; a null set already allows it, so false
                    // is returned.
                    if (fontsOn == null || IsFontOn(undo.Name)) return false;
                    var restored = new System.Collections.Generic.List<string>(fontsOn) { undo.Name };
                    ApplyFontsOn(restored);
                }
            }
            else if (SameNames(effectsOn, undo.After) && EffectsKnown == undo.AfterKnown)
                ApplyEffectsOn(undo.Before == null ? null
                    : new System.Collections.Generic.List<string>(undo.Before), undo.BeforeKnown);
            else
            {
                // An authored family change made undo's absolute snapshot stale. Restore one effect
                // into the current box instead of overwriting family, mask or added-since history.
                if (effectsOn == null || effectsOn.Contains(undo.Name)) return false;
                var restored = new System.Collections.Generic.List<string>(effectsOn) { undo.Name };
                // A restored set holding every catalog effect and no unparseable name collapses to
                // null, the same all-on form SetEffectsOn uses. Otherwise the list is kept with
                // the current known count.
                bool wouldBeDefault = true;
                foreach (var effect in WorldMvLyricsCatalog.Effects)
                    if (!restored.Contains(WorldMvLyricsCatalog.StorageName(effect)))
                    wouldBeDefault = false;
                bool hasUnknownTextAfterUndo = false;
                foreach (string saved in restored)
                    if (WorldMvLyricsCatalog.Parse(saved, WorldMvLyricsEffect.Random) == WorldMvLyricsEffect.Random)
                        hasUnknownTextAfterUndo = true;
                ApplyEffectsOn(wouldBeDefault && !hasUnknownTextAfterUndo ? null : restored, EffectsKnown);
            }
            // Either branch can grow the configuration, so pins are trimmed back under the budget.
            TrimSongFontsToFit(0);
            return true;
        }

        private static System.Collections.Generic.List<string> CopyOf(IReadOnlyList<string> names)
            => names == null ? null : new System.Collections.Generic.List<string>(names);

        /// <summary>
        /// Order-sensitive and ordinal. Both null counts as equal, and exactly one null counts as
        /// different.
        /// </summary>
        private static bool SameNames(
            IReadOnlyList<string> left, IReadOnlyList<string> right)
        {
            if (left == null || right == null) return left == null && right == null;
            if (left.Count != right.Count) return false;
            for (int i = 0; i < left.Count; i++)
                if (!string.Equals(left[i], right[i], StringComparison.Ordinal)) return false;
            return true;
        }

        /// <summary>Per-element timings for one drawn line.</summary>
        public WorldMvLyricsElementTiming ElementTiming { get; private set; }

        /// <summary>Store element timings for a line, or clear them for an empty set.</summary>
        public bool SetElementTiming(int lineOrdinal, string text, ReadOnlySpan<float> seconds)
        {
            // An empty text or empty seconds means no timing, and the call becomes a clear.
            if (string.IsNullOrEmpty(text) || seconds.IsEmpty) return ClearElementTiming();
            WorldMvLyricsElementTiming existing = ElementTiming;
            // An equal timing keeps the existing object and reports false, so a caller comparing
            // references sees no change.
            if (existing != null && existing.SameAs(lineOrdinal, text, seconds)) return false;
            ElementTiming = new WorldMvLyricsElementTiming(lineOrdinal, text, seconds);
            return true;
        }

        /// <summary>Store a ready timing, or clear it for null.</summary>
        public bool SetElementTiming(WorldMvLyricsElementTiming timing)
        {
            // A reference match or an equal timing keeps the existing object.
            if (timing == null) return ClearElementTiming();
            WorldMvLyricsElementTiming existing = ElementTiming;
            if (ReferenceEquals(existing, timing)
                || existing != null && existing.SameAs(timing.LineOrdinal, timing.Text, timing.Seconds))
                return false;
            ElementTiming = timing;
            return true;
        }

        /// <summary>
        /// Returns whether a timing was actually removed.
        /// </summary>
        public bool ClearElementTiming()
        {
            if (ElementTiming == null) return false;
            ElementTiming = null;
            return true;
        }

        /// <summary>The line text a viewer counts elements in: with the omitted parts already dropped.</summary>
        public string DrawnLineOf(string line) => WorldMvLyricsCatalog.DrawnText(line, Omit);

        public override WorldItemKind Kind => WorldItemKind.MvLyrics;
        public override bool AllowsFreeResize => true;

        public WorldMvLyricsEffect Effect { get; set; }
        public WorldMvLyricsFamily FixedFamily { get; set; } = WorldMvLyricsFamily.None;
        public WorldColor AccentColor { get; set; } = new WorldColor(255, 79, 209, 255);
        public bool ShowNextLyrics { get; set; } = true;
        public bool AutoStyle { get; set; } = true;
        public bool UnifyFamily { get; set; } = true;
        public bool DynamicInOut { get; set; }
        public bool BeatReact { get; set; }
        public bool OmitEmoji { get; set; }
        public bool OmitBrackets { get; set; }
        public bool OmitArrows { get; set; }
        public bool LineTransitions { get; set; } = true;
        public bool CameraMotion { get; set; } = true;
        public bool AutoFont { get; set; } = true;
        public WorldColor SongBackdropColor { get; set; } = new WorldColor(153, 0, 0, 0);
        /// <summary>
        /// Bit mask of enabled catalog effects, derived from effectsOn. The default full mask
        /// matches a null effectsOn, and every assignment of effectsOn here is followed by
        /// recomputing it.
        /// </summary>
        private System.UInt128 enabledEffectMask = WorldMvLyricsCatalog.AllEffectsMask;

        /// <summary>
        /// The family effects are drawn from: the fixed one, one picked per seed and mood, or none
        /// when families mix or auto style is off.
        /// </summary>
        public WorldMvLyricsFamily FamilyFor(WorldSongMood mood)
            => !AutoStyle
                ? WorldMvLyricsFamily.None
                : FixedFamily != WorldMvLyricsFamily.None
                    ? FixedFamily
                    : UnifyFamily
                        ? WorldMvLyricsCatalog.FamilyFor(Seed, mood, enabledEffectMask)
                        : WorldMvLyricsFamily.None;

        /// <summary>
        /// Whether the item follows the song the host is playing.
        /// </summary>
        public bool FollowSong { get; set; } = true;
        public bool SongBackdrop { get; set; }
        public bool FrontOfAvatars { get; set; }

        // Playing when local playback is active or the host has published a song.
        public bool IsSongPlaying(bool localPlaybackActive) => localPlaybackActive || SongKey.Length > 0;
        public override bool DrawsInFrontOfAvatars => FrontOfAvatars;

        /// <summary>The omitted parts as the <c>Omit</c> the text seams take.</summary>
        public WorldMvLyricsOmit Omit => (WorldMvLyricsOmit)(
            (OmitEmoji ? 1 : 0) | (OmitBrackets ? 2 : 0) | (OmitArrows ? 4 : 0));

        /// <summary>
        /// The saved effect names. Null means every effect is on.
        /// </summary>
        public IReadOnlyList<string> EffectsOn => effectsOn;
        public bool RestrictsEffects => effectsOn != null;
        public System.UInt128 EnabledEffectMask => enabledEffectMask;
        /// <summary>The generation count known when the host saved this item.</summary>
        public int EffectsKnown { get; set; }

        /// <summary>
        /// Generation additions since this item was saved, if known.
        ///
        /// A <em>saved</em> set is only ever a subset, and only by choice: SetEffectsOn stores null
        /// the moment the box holds all of them, so a saved set without a known count means an older
        /// or foreign save that predates that rule.
        /// </summary>
        public int EffectsAddedSinceSaved
            => effectsOn != null && EffectsKnown > 0
                ? Math.Max(0, WorldMvLyricsCatalog.Effects.Count - EffectsKnown)
                : 0;

        /// <summary>
        /// Reads the mask, so saved names outside the catalog never make an effect count as on.
        /// </summary>
        public bool IsEffectOn(WorldMvLyricsEffect effect)
            => WorldMvLyricsCatalog.Contains(enabledEffectMask, effect);

        /// <summary>
        /// Replaces the effect set from a checkbox choice.
        /// </summary>
        public void SetEffectsOn(IEnumerable<WorldMvLyricsEffect> effects)
        {
            // Stamps the current catalog size as known even when the result is null.
            // ApplyEffectsOn instead zeroes it for null, and CreateConfiguration writes it only
            // alongside a saved set.
            EffectsKnown = WorldMvLyricsCatalog.Effects.Count;
            // Effects outside the catalog are skipped, and duplicates collapse in the set.
            var chosen = new HashSet<WorldMvLyricsEffect>();
            if (effects != null)
                foreach (var candidate in effects)
                    if (WorldMvLyricsCatalog.IndexOf(candidate) >= 0) chosen.Add(candidate);
            // A choice of every effect, or of none, is stored as null.
            if (chosen.Count == 0 || chosen.Count >= WorldMvLyricsCatalog.Effects.Count)
                effectsOn = null;   // nothing selected, or all: exactly the normal set
            else
            {
                // Stored in catalog order whatever the input order, so equal choices save as
                // identical lists.
                var stored = new System.Collections.Generic.List<string>(chosen.Count + 4);
                foreach (var effect in WorldMvLyricsCatalog.Effects)
                    if (chosen.Contains(effect))
                        stored.Add(WorldMvLyricsCatalog.StorageName(effect));
                // A name outside the current checkbox catalog is newer data, not stale data.
                // Keep it in the canonical saved set so ordinary saving does not destroy it above the
                // count written by the host that originally knew that name.
                if (effectsOn != null)
                    foreach (string saved in effectsOn)
                        if (WorldMvLyricsCatalog.Parse(saved, WorldMvLyricsEffect.Random) == WorldMvLyricsEffect.Random)
                        {
                            // Carried unknown names also stop at the effect cap.
                            if (stored.Count >= WorldMvLyricsItemState.MaxEffectsOn) break;
                            if (!stored.Contains(saved)) stored.Add(saved);
                        }
                effectsOn = stored;
            }
            // TrimSongFontsToFit follows because the saved list's length changes the configuration
            // size.
            enabledEffectMask = WorldMvLyricsCatalog.EffectMask(effectsOn);
            TrimSongFontsToFit(0);
        }

        /// <summary>
        /// The saved font names. Null means every font is on.
        /// </summary>
        public IReadOnlyList<string> FontsOn => fontsOn;
        public bool RestrictsFonts => fontsOn != null;

        /// <summary>A null set grants every font name.</summary>
        public bool IsFontOn(string family)
        {
            // A null set allows any name, even a blank one; a restricted set compares trimmed
            // names ignoring case.
            if (fontsOn == null) return true;
            if (string.IsNullOrWhiteSpace(family)) return false;
            string exact = family.Trim();
            foreach (string allowed in fontsOn)
                if (string.Equals(allowed, exact, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>A map that names only unavailable fonts is deliberately stricter than null.</summary>
        public IReadOnlyList<string> AllowedFontsOn()
        {
            // Keeps only names WorldItemRules.Font resolves to something non-empty. The result can
            // be an empty list, which the summary above treats as stricter than null.
            if (fontsOn == null) return null;
            var resolved = new System.Collections.Generic.List<string>(fontsOn.Count);
            foreach (string allowed in fontsOn)
                if (WorldItemRules.Font(allowed, "").Length > 0) resolved.Add(allowed);
            return resolved;
        }

        /// <summary>
        /// Builds the set from the chosen names (shape-checked, trimmed, deduplicated, capped at
        /// 64). It then adds saved names outside the listed catalogue, so fonts the list does not
        /// show survive an edit.
        /// </summary>
        public void SetFontsOn(
            IReadOnlyCollection<string> chosen, IReadOnlyCollection<string> listed)
        {
            // Four spare slots leave room for saved extras without growing the list.
            var stored = new System.Collections.Generic.List<string>(chosen.Count + 4);
            foreach (string family in chosen) AddFontName(stored, family);
            // Full catalogue is the sole spelling of all-font.
            bool includesEveryListed = true;
            foreach (string official in listed)
                if (!ContainsName(stored, official)) { includesEveryListed = false; break; }
            // Counts saved names outside the listed catalogue that were carried over; any carried
            // name keeps the set from collapsing to null. Example: listed A, B, choosing A and B
            // with saved [X] stores [A, B, X].
            int knownExtrasAfter = 0;
            if (fontsOn != null)
                foreach (string saved in fontsOn)
                    if (!ContainsName(listed, saved) && AddFontName(stored, saved))
                        knownExtrasAfter++;
            // An empty result also becomes null, so choosing nothing allows every font.
            fontsOn = stored.Count == 0 || (includesEveryListed && knownExtrasAfter == 0)
                    ? null : stored;
            TrimSongFontsToFit(0);
        }

        /// <summary>
        /// Compares ignoring case; only the probe is trimmed, and the candidates are used as given.
        /// </summary>
        private static bool ContainsName(IEnumerable<string> names, string name)
        {
            foreach (string candidate in names) if (string.Equals(candidate, name.Trim(), StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Returns true only when the name was added. A full list, a bad shape or a duplicate
        /// (ignoring case) returns false.
        /// </summary>
        private static bool AddFontName(List<string> names, string family)
        {
            if (names.Count >= MaxFontsOn || !IsFontNameShape(family)) return false;
            string stored = family.Trim();
            if (ContainsName(names, stored)) return false;
            names.Add(stored);
            return true;
        }

        /// <summary>
        /// Non-blank, at most 64 characters after trimming, with no control characters and none of
        /// the six listed symbols.
        /// </summary>
        internal static bool IsFontNameShape(string family)
        {
            if (string.IsNullOrWhiteSpace(family)) return false;
            string exact = family.Trim();
            if (exact.Length > MaxFontNameCharacters) return false;
            // Checks the trimmed name, so surrounding whitespace is allowed and dropped when
            // stored.
            foreach (char value in exact)
                if (char.IsControl(value) || value is '#' or '*' or '/' or ':' or '?' or '\\')
                    return false;
            return true;
        }

        /// <summary>
        /// Loads a saved name list as given: shape-checked, deduplicated, capped at 128. Unlike
        /// SetEffectsOn it keeps the input order and unknown names, and does not collapse a full
        /// list to null.
        /// </summary>
        private void ApplyEffectsOn(System.Collections.Generic.List<string> names, int? known)
        {
            System.Collections.Generic.List<string> accepted = null;
            if (names != null)
                foreach (var name in names)
                    if (WorldMvLyricsCatalog.IsStorageNameShape(name))
                    {
                        accepted ??= new System.Collections.Generic.List<string>(names.Count);
                        if (accepted.Count >= WorldMvLyricsItemState.MaxEffectsOn) break;
                        if (!accepted.Contains(name)) accepted.Add(name);
                    }
            // An empty or fully rejected list becomes null, the default all-on set.
            effectsOn = accepted != null && accepted.Count > 0 ? accepted : null;
            enabledEffectMask = WorldMvLyricsCatalog.EffectMask(effectsOn);
            // The known count is clamped to 0..4096 and is 0 whenever the set is null.
            EffectsKnown = effectsOn == null ? 0 : Math.Clamp(known ?? 0, 0, 4096);
        }
        /// <summary>
        /// Builds the font set through AddFontName, so names are trimmed, deduplicated ignoring
        /// case and capped.
        /// </summary>
        private void ApplyFontsOn(System.Collections.Generic.List<string> names)
        {
            List<string> accepted = null;
            if (names != null)
            {
                accepted = new(Math.Min(names.Count, MaxFontsOn));
                foreach (var name in names) AddFontName(accepted, name);
            }
            // An empty result becomes null, which IsFontOn treats as every font on.
            fontsOn = accepted != null && accepted.Count > 0 ? accepted : null;
        }

        /// <summary>The effect the body drew on the latest synced line. Runtime-only; null before a push.</summary>
        public string SyncedEffect { get; private set; }

        /// <summary>The song face the body drew on the latest synced line. Runtime-only; null before a push.</summary>
        public string SyncedFont { get; private set; }
        /// <summary>Peer-visible forward preview for the modeled next line's effect/font.</summary>
        public string SyncedNextEffect { get; private set; }
        public string SyncedNextFont { get; private set; }

        /// <summary>
        /// The song face pinned for the song the host is on, or null when none is pinned for it or
        /// nothing is playing.
        /// </summary>
        public string CurrentSongFont => songFonts.Count != 0 ? FindSongFont(SongKey) : null;

        /// <summary>
        /// Store the style the body drew for the current and the next line.
        ///
        /// Not a configuration field: it is runtime-only and resent on every push.
        /// </summary>
        public bool PushLineStyle(string effect, string font, string nextEffect, string nextFont)
        {
            // Each value is filtered first, so the comparison and the stored fields both see the
            // sanitized form. Returns false when all four match what is stored.
            effect = StyleEffectName(effect);
            font = StyleFontName(font);
            nextEffect = StyleEffectName(nextEffect);
            nextFont = StyleFontName(nextFont);
            if (effect == SyncedEffect && font == SyncedFont
                && nextEffect == SyncedNextEffect && nextFont == SyncedNextFont) return false;
            SyncedEffect = effect;
            SyncedFont = font;
            SyncedNextEffect = nextEffect;
            SyncedNextFont = nextFont;
            return true;
        }

        /// <summary>
        /// Only a well-formed storage name other than "random".
        /// An arbitrary mirror string must not become part of the next outbound patch.
        /// </summary>
        private static string StyleEffectName(string value)
            => WorldMvLyricsCatalog.IsStorageNameShape(value) && value != "random"
                ? value : null;

        /// <summary>
        /// A valid font name is stored trimmed; anything else becomes null.
        /// </summary>
        private static string StyleFontName(string value) => IsFontNameShape(value) ? value.Trim() : null;

        /// <summary>Runtime-shedding order shared by every synced item style key.</summary>
        internal static void FitStyleKeys(
            WorldItemRuntimeState runtime, int budgetBytes = MaximumRuntimeBytes)
            => FitRuntime(runtime, budgetBytes);

        /// <summary>
        /// 0 means no seed yet; RefreshSeedForSong replaces a new seed of 0 with 1.
        /// </summary>
        public int Seed { get; set; }
        /// <summary>Source sentence of the synced line.</summary>
        public string SyncedLine { get; private set; } = "";
        /// <summary>The line after it. Forward context only; may be empty on the last shared line.</summary>
        public string SyncedNextLine { get; private set; } = "";
        /// <summary>Global context ordinal of the drawn line, or -1 while standing by.</summary>
        public int SyncedLineOrdinal { get; private set; } = -1;

        /// <summary>The latest readable-line dwell the host published. 0 until one arrives.</summary>
        public float SyncedLineSeconds { get; private set; }

        /// <summary>When the current synced line was first seen, in Unix milliseconds.</summary>
        public long SyncedLineSeenAtMs { get; private set; }

        /// <summary>The drawn text with the omitted parts gone; the source text when nothing is omitted.</summary>
        public string DisplayLine(string text) => Omitted(text, ref omittedCurrent);
        /// <summary>
        /// A separate cache slot, so the current and next lines do not evict each other's results.
        /// </summary>
        public string DisplayNextLine(string text) => Omitted(text, ref omittedNext);

        /// <summary>
        /// Returns the text itself when nothing is omitted, and "" for null. Otherwise it reuses
        /// the slot's result when the omit bits and source match, and otherwise recomputes with
        /// OmitText and replaces the slot. Example: with Omit 2 the same line on consecutive frames
        /// is computed once; turning on OmitEmoji makes Omit 3 and forces a recompute.
        /// </summary>
        private string Omitted(string text, ref WorldMvLyricsItemState.OmittedLine slot)
        {
            WorldMvLyricsOmit omit = Omit;
            if (omit == WorldMvLyricsOmit.None || string.IsNullOrEmpty(text))
                return text ?? "";
            // Same reference first, then the same text.
            WorldMvLyricsItemState.OmittedLine held = slot;
            // A reference match avoids a full string compare for the same instance.
            if (held is not null && held.Omit == omit
                && (ReferenceEquals(held.Source, text) || string.Equals(held.Source, text, StringComparison.Ordinal)))
                return held.Result;
            // The slot keeps only the latest line, so going back to an earlier line recomputes it.
            string result = WorldMvLyricsCatalog.OmitText(text, omit);
            slot = new WorldMvLyricsItemState.OmittedLine(text, omit, result);
            return result;
        }
        /// <summary>
        /// The song the host is on, for values that have to follow each song (a pinned font).
        /// </summary>
        public string SongKey { get; set; } = "";

        /// <summary>
        /// One pinned face per distinct song, oldest first.
        /// </summary>
        private readonly System.Collections.Generic.List<WorldMvLyricsSongFont> songFonts = new();
        /// <summary>
        /// Read-only view over the pins, oldest first.
        /// </summary>
        public IReadOnlyList<WorldMvLyricsSongFont> SongFonts => songFonts;

        /// <summary>
        /// The song's own face, or null when none is pinned for it.
        /// </summary>
        public string SongFontFor(string songKey)
        {
            // The key is normalized with DisplayText, the same form PinSongFont and ApplySongFonts
            // store.
            if (songFonts.Count == 0) return null;
            return FindSongFont(WorldItemRules.DisplayText(songKey));
        }

        /// <summary>The face the participant render path reads every frame.</summary>
        public string EffectiveFontFamily
            => songFonts.Count != 0
                ? FindSongFont(SongKey) is { } songFont ? songFont : FontFamily
                : FontFamily;

        /// <summary>Whether a song face is pinned for the currently playing song, ignoring AutoFont.</summary>
        public bool HasSongFontForCurrentSong => songFonts.Count > 0 && FindSongFont(SongKey) != null;

        /// <summary>
        /// An empty key matches nothing. Keys are unique, because PinSongFont and ApplySongFonts
        /// remove an existing entry for the song first, so the first match is the only one.
        /// </summary>
        private string FindSongFont(string normalizedSongKey)
        {
            if (normalizedSongKey.Length == 0) return null;
            foreach (var entry in songFonts)
                if (string.Equals(entry.Song, normalizedSongKey, StringComparison.Ordinal))
                    return entry.Font;
            return null;
        }

        /// <summary>
        /// Pin a face to a song. Pinning the same song again moves it to the newest slot, so a song
        /// picked up twice does not count twice against the bound.
        /// </summary>
        public bool PinSongFont(string songKey, string family)
        {
            // Both the key and the font are normalized first, and an empty result for either
            // refuses the pin.
            string key = WorldItemRules.DisplayText(songKey);
            string value = WorldItemRules.Font(family, "");
            if (key.Length == 0 || value.Length == 0) return false;
            // Removing and re-adding moves an existing song to the newest end. Example: after
            // pinning S1..S64, pinning S65 drops S1, and pinning S3 again moves it to the end.
            songFonts.RemoveAll(entry => string.Equals(entry.Song, key, StringComparison.Ordinal));
            songFonts.Add(new WorldMvLyricsSongFont(key, value));
            while (songFonts.Count > MaxSongFonts) songFonts.RemoveAt(0);
            // Keep 1 means the pin just added is never trimmed, even if the configuration is still
            // over budget.
            TrimSongFontsToFit(1);
            return true;
        }

        /// <summary>
        /// Serializes the whole configuration on each pass and drops the oldest pin until the UTF-8
        /// size is at most 8192 bytes or only keep pins remain.
        /// </summary>
        private void TrimSongFontsToFit(int keep)
        {
            // The configuration is serialized again after each removal, so the cost grows with the
            // number of pins dropped.
            while (songFonts.Count > keep
                && System.Text.Encoding.UTF8.GetByteCount(WorldItemSerializer.SerializeConfiguration(this))
                    > MaximumConfigurationBytes)
                songFonts.RemoveAt(0);
        }

        /// <summary>
        /// Returns true only when a pin was removed. Removing one shrinks the configuration, so no
        /// trim follows.
        /// </summary>
        public bool UnpinSongFont(string songKey)
        {
            string key = WorldItemRules.DisplayText(songKey);
            return key.Length > 0 && songFonts.RemoveAll(
                entry => string.Equals(entry.Song, key, StringComparison.Ordinal)) > 0;
        }

        /// <summary>
        /// Move the lyrics to the host's current line. The moment a new line appears is stamped
        /// once, not on each resend of a line already shown.
        /// </summary>
        public bool PushLine(string current, string next, int lineOrdinal, double lineSeconds)
        {
            // The current line is cut to 120 characters, the next to 40, the ordinal clamped to
            // -1..100000 and the seconds to 0..8.
            string boundedCurrent = ClampLine(current, MaxSyncedLineCharacters);
            string boundedNext = ClampLine(next, MaxSyncedNextCharacters);
            int boundedOrdinal = Math.Clamp(
                lineOrdinal, -1, MaxLineOrdinal);
            float boundedSeconds = (float)Math.Clamp(
                lineSeconds, 0d, MaxTransitionSeconds);
            // The early return compares text and ordinal only, so a push that changes only the
            // seconds returns false and stores nothing.
            if (boundedCurrent == SyncedLine && boundedNext == SyncedNextLine
                && boundedOrdinal == SyncedLineOrdinal) return false;
            // Stamp when a new line appears, not on each resend of one already shown.
            if (boundedCurrent != SyncedLine || boundedOrdinal != SyncedLineOrdinal)
                SyncedLineSeenAtMs = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            SyncedLine = boundedCurrent;
            SyncedNextLine = boundedNext;
            SyncedLineOrdinal = boundedOrdinal;
            SyncedLineSeconds = boundedSeconds;
            return true;
        }

        // Driven explicitly by the body per rendered line, so the effect can depend on the visible
        // line instead of the coarse latest-item idea and stays deterministic across participants.
        public WorldMvLyricsEffect EffectFor(int lineOrdinal, double availableSeconds,
            int characterCount, WorldSongMood mood = WorldSongMood.Unknown,
            bool verticalFriendly = true)
        {
            // Passes no staging map and no pushed style, only the live cue, so the effect comes
            // from the item's own settings, seed and line input.
            var style = WorldMvLyricsStyleRules.Decide(this, new WorldMvLyricsLineInput(
                lineOrdinal, availableSeconds, characterCount, verticalFriendly, mood),
                null, WorldMvLyricsStyleRules.LiveCueOf(this, lineOrdinal), null);
            return style.Effect;
        }

        /// <summary>Why this line was given its effect.</summary>
        public WorldMvLyricsPick ExplainEffect(int lineOrdinal, double availableSeconds,
            int characterCount, WorldSongMood mood = WorldSongMood.Unknown,
            bool verticalFriendly = true)
            => WorldMvLyricsCatalog.Explain(
                Seed, lineOrdinal, availableSeconds,
                characterCount,
                AutoStyle ? mood : WorldSongMood.Unknown,
                verticalFriendly,
                enabledEffectMask,
                default(System.UInt128),
                WorldMvLyricsEffect.Random,
                FamilyFor(mood));

        /// <summary>
        /// Whether the song changed, or no seed was set yet; the item then takes a fresh seed.
        ///
        /// Also clears what the previous song left behind. The line resyncs on the next push,
        /// but <see cref="SyncedLineSeconds"/> must not outlive a song.
        /// </summary>
        public bool RefreshSeedForSong(string songKey, int newSeed)
        {
            // The same normalized song with a seed already set is no change.
            string normalized = WorldItemRules.DisplayText(songKey);
            if (normalized == SongKey && Seed != 0) return false;
            SongKey = normalized;
            // 0 stays reserved for "no seed yet".
            Seed = newSeed == 0 ? 1 : newSeed;
            SyncedLine = "";
            SyncedNextLine = "";
            SyncedNextEffect = SyncedNextFont = null;
            SyncedLineOrdinal = -1;
            SyncedLineSeconds = 0;
            SyncedEffect = null;
            SyncedFont = null;
            // Resets everything tied to the old song: lines, styles, live cue, hold, upcoming line
            // and element timing. The recording lease and song-font pins are kept. lineTiming is
            // not cleared, but SyncedLineTiming already returns null once SyncedLine is empty.
            ClearCue();
            PushUpcoming(-1, 0);
            ResetElementTimingSource();
            return true;
        }

        /// <summary>
        /// React to one drawn karaoke line becoming a different timing source, not to every frame.
        /// Reference identity is the key because the app replaces whole arrays when a line changes.
        /// </summary>
        public void UpdateElementTimingFromKaraoke(KaraokeSection section, double lineStartSeconds,
            int lineOrdinal, string drawnText)
        {
            // Skips when the section reference, ordinal, start seconds and text all match the
            // remembered source. double.Equals treats NaN as equal to NaN, so a NaN start still
            // matches.
            if (elementTimingSourceSet && ReferenceEquals(elementTimingSource, section)
                && elementTimingSourceOrdinal == lineOrdinal
                && elementTimingSourceStart.Equals(lineStartSeconds)
                && string.Equals(elementTimingSourceText, drawnText, StringComparison.Ordinal))
                return;

            // Remembered before computing, so an empty result is also cached and not retried every
            // frame.
            RememberElementTimingSource(section, lineOrdinal, drawnText, lineStartSeconds);
            // No section, no text or a NaN start gives null offsets, which clears only a timing
            // this path installed.
            float[] offsets = section == null || string.IsNullOrEmpty(drawnText)
                || double.IsNaN(lineStartSeconds) ? null
                : KaraokeData.ElementOffsets(
                    section, lineStartSeconds, WorldMvLyricsCatalog.StaggerElements(drawnText));
            ApplyElementTimingOffsets(lineOrdinal, drawnText, offsets);
        }

        /// <summary>
        /// Uses the host's synced offsets as the source.
        /// </summary>
        public void UpdateElementTimingFromSynced(int lineOrdinal, string drawnText)
        {
            // This array turns null once the synced line or ordinal changes, which counts as a new
            // source below.
            float[] timing = SyncedLineTiming;
            if (elementTimingSourceSet && ReferenceEquals(elementTimingSource, timing)
                && elementTimingSourceOrdinal == lineOrdinal
                && string.Equals(elementTimingSourceText, drawnText, StringComparison.Ordinal))
                return;
            // There is no start time for this source, so NaN is remembered.
            RememberElementTimingSource(timing, lineOrdinal, drawnText, double.NaN);
            ApplyElementTimingOffsets(lineOrdinal, drawnText, timing);
        }

        /// <summary>
        /// The offsets worth publishing: only those measured for the synced line and the given
        /// drawn text, otherwise null.
        /// </summary>
        public float[] LineTimingToPublish(string drawnText)
            => elementTimingOffsets != null && ElementTiming?.IsFor(SyncedLineOrdinal, drawnText) == true
                ? elementTimingOffsets : null;

        /// <summary>
        /// Forgets the source entirely and clears ElementTiming, even one stored directly through
        /// SetElementTiming.
        /// </summary>
        private void ResetElementTimingSource()
        {
            elementTimingSourceSet = false;
            elementTimingSource = null;
            elementTimingSourceOrdinal = int.MinValue;
            elementTimingSourceText = null;
            elementTimingSourceStart = double.NaN;
            elementTimingOffsets = null;
            elementTimingApplied = null;
            ClearElementTiming();
        }

        private void RememberElementTimingSource(object source, int lineOrdinal, string drawnText,
            double lineStartSeconds)
        {
            elementTimingSourceSet = true;
            elementTimingSource = source;
            elementTimingSourceOrdinal = lineOrdinal;
            elementTimingSourceText = drawnText;
            elementTimingSourceStart = lineStartSeconds;
        }

        /// <summary>
        /// Stores the offsets and installs or removes the matching ElementTiming.
        /// </summary>
        private void ApplyElementTimingOffsets(int lineOrdinal, string drawnText, float[] offsets)
        {
            elementTimingOffsets = offsets;
            if (offsets == null || offsets.Length == 0)
            {
                // Clears only when the current ElementTiming is the one this path set.
                if (ElementTiming != null && ReferenceEquals(ElementTiming, elementTimingApplied))
                    ClearElementTiming();
                elementTimingApplied = null;
                return;
            }
            // SetElementTiming may keep an equal existing object, so the applied reference is read
            // back from ElementTiming.
            SetElementTiming(lineOrdinal, drawnText, offsets);
            elementTimingApplied = ElementTiming;
        }

        // Per-line karaoke element cadence. The element count comes from the viewer's own
        // line text, so only the timings cross the wire - and they stop, the moment the host's
        // line is not the one this cadence was measured against.
        private float[] lineTiming;
        /// <summary>
        /// Encoded form of lineTiming. It is written to the runtime and compared on apply to skip
        /// decoding the same wire again.
        /// </summary>
        private string lineTimingWire;
        /// <summary>
        /// The ordinal and exact text the timing was measured against; SyncedLineTiming hides the
        /// timing once either differs.
        /// </summary>
        private int lineTimingOrdinal = -1;
        private string lineTimingLine = "";
        /// <summary>
        /// The timing for the synced line, tied to both its ordinal <i>and</i> the exact text the
        /// host was measuring; null for any other line.
        /// </summary>
        public float[] SyncedLineTiming
            => lineTiming != null && lineTimingOrdinal == SyncedLineOrdinal
                && string.Equals(lineTimingLine, SyncedLine, StringComparison.Ordinal)
                ? lineTiming : null;

        /// <summary>
        /// Empty or absent offsets, more than 120 of them, or no synced line clear the timing. New
        /// offsets that SameUnits judges equal to the visible timing are no change. Otherwise they
        /// are quantized, encoded once and bound to the current synced ordinal and text.
        /// </summary>
        public bool PushLineTiming(float[] offsets)
        {
            if (offsets == null || offsets.Length == 0
                || offsets.Length > MaxSyncedLineCharacters || SyncedLine.Length == 0)
            {
                // Measured through SyncedLineTiming, so clearing a timing that belonged to another
                // line reports false.
                bool cleared = SyncedLineTiming != null;
                ClearLineTiming();
                return cleared;
            }
            var current = SyncedLineTiming;
            // Compared against the visible timing only, so offsets for a new line are always
            // stored.
            if (current != null && KaraokeLineWire.SameUnits(current, offsets)) return false;
            // The quantized values are kept, not the raw input, so the local timing matches what
            // receivers decode.
            lineTiming = KaraokeLineWire.Quantize(offsets);
            lineTimingWire = KaraokeLineWire.Encode(lineTiming);
            lineTimingOrdinal = SyncedLineOrdinal;
            lineTimingLine = SyncedLine;
            return true;
        }

        private void ClearLineTiming()
        {
            lineTiming = null;
            lineTimingWire = null;
            lineTimingOrdinal = -1;
            lineTimingLine = "";
        }

        /// <summary>
        /// Written only while the timing still belongs to the synced line.
        /// </summary>
        private void WriteLineTimingRuntime(WorldItemRuntimeState runtime)
            => runtime.LineTiming = SyncedLineTiming != null ? lineTimingWire : null;

        /// <summary>
        /// ApplyRuntimeState calls this last, after SyncedLine and SyncedLineOrdinal are updated,
        /// so a decoded timing binds to the newly received line.
        /// </summary>
        private void ApplyLineTimingRuntime(WorldItemRuntimeState runtime)
        {
            string wire = runtime.LineTiming;
            // The same wire as the visible timing needs no decoding.
            if (wire != null && SyncedLineTiming != null && string.Equals(wire, lineTimingWire, StringComparison.Ordinal))
                return;
            // A wire that TryDecode rejects or decodes to null, or an empty synced line, clears
            // the timing.
            if (!KaraokeLineWire.TryDecode(wire, out var decoded) || decoded is null || SyncedLine.Length == 0)
            {
                ClearLineTiming();
                return;
            }
            lineTiming = decoded;
            lineTimingWire = wire;
            lineTimingOrdinal = SyncedLineOrdinal;
            lineTimingLine = SyncedLine;
        }

        /// <summary>
        /// Lyrics default look: the recommended lyrics font, bold, white text, an outline of
        /// thickness 5 and a background colour with every component zero.
        /// </summary>
        public WorldMvLyricsItemState()
        {
            FontFamily = WorldItemRules.RecommendedFont(WorldItemKind.MvLyrics);
            FontWeight = WorldItemFontWeight.Bold;
            TextColor = new WorldColor(255, 255, 255, 255);
            OutlineEnabled = true;
            OutlineThickness = 5f;
            BackgroundColor = new WorldColor(0, 0, 0, 0);
        }

        /// <summary>
        /// Writes the saved settings on top of the shared text configuration.
        /// </summary>
        public override WorldItemConfiguration CreateConfiguration()
        {
            var configuration = TextConfiguration();
            configuration.Next = ShowNextLyrics;
            configuration.MvEffect = WorldMvLyricsCatalog.StorageName(Effect);
            configuration.Accent = WorldItemSerializer.ColorText(AccentColor);
            configuration.AutoStyle = AutoStyle;
            configuration.AutoFont = AutoFont;
            configuration.DynamicInOut = DynamicInOut;
            configuration.BeatReact = BeatReact;
            configuration.OmitEmoji = OmitEmoji;
            configuration.OmitBrackets = OmitBrackets;
            configuration.OmitArrows = OmitArrows;
            // Pins are written as [song, font] pairs, oldest first, and as null when there are
            // none.
            configuration.SongFonts = songFonts.Count == 0 ? null
                : songFonts.ConvertAll(entry => new[] { entry.Song, entry.Font });
            // A copy, so the configuration does not share the live list.
            configuration.EffectsOn = effectsOn is null
                ? null : new System.Collections.Generic.List<string>(effectsOn);
            // The known count is written only alongside a saved set.
            configuration.EffectsKnown = effectsOn != null && EffectsKnown > 0 ? EffectsKnown : null;
            // A fixed family is written by its storage name; otherwise "auto" or "mixed" records
            // UnifyFamily, and ApplyConfiguration reads both forms back.
            configuration.EffectFamily = FixedFamily != WorldMvLyricsFamily.None
                ? WorldMvLyricsCatalog.FamilyStorageName(FixedFamily)
                : UnifyFamily ? "auto" : "mixed";
            configuration.LineTransitions = LineTransitions;
            configuration.CameraMotion = CameraMotion;
            configuration.FontsOn = fontsOn is null
                ? null : new System.Collections.Generic.List<string>(fontsOn);
            configuration.FollowSong = FollowSong;
            configuration.SongBackdrop = SongBackdrop;
            configuration.SongBackdropColor = WorldItemSerializer.ColorText(SongBackdropColor);
            configuration.FrontOfAvatars = FrontOfAvatars;
            return configuration;
        }

        /// <summary>
        /// Null values keep the current setting, so a partial configuration changes only what it
        /// names. Song fonts, the effect set and the font set are replaced outright, so a
        /// configuration without them resets to no pins and all effects and fonts.
        /// </summary>
        public override void ApplyConfiguration(WorldItemConfiguration configuration)
        {
            ApplyTextConfiguration(configuration);
            ShowNextLyrics = configuration.Next ?? ShowNextLyrics;
            Effect = WorldMvLyricsCatalog.Parse(configuration.MvEffect, Effect);
            AccentColor = WorldItemSerializer.ParseColor(configuration.Accent) ?? AccentColor;
            AutoStyle = configuration.AutoStyle ?? AutoStyle;
            AutoFont = configuration.AutoFont ?? AutoFont;
            DynamicInOut = configuration.DynamicInOut ?? DynamicInOut;
            BeatReact = configuration.BeatReact ?? BeatReact;
            OmitEmoji = configuration.OmitEmoji ?? OmitEmoji;
            OmitBrackets = configuration.OmitBrackets ?? OmitBrackets;
            OmitArrows = configuration.OmitArrows ?? OmitArrows;
            // No configuration-size trim runs here; only the 64-pin cap applies.
            ApplySongFonts(configuration.SongFonts);
            ApplyEffectsOn(configuration.EffectsOn, configuration.EffectsKnown);
            ApplyFontsOn(configuration.FontsOn);
            // Family settings change only when a family value is present. UnifyFamily is false
            // only for the literal "mixed", the form CreateConfiguration writes.
            if (configuration.EffectFamily is { } family)
            {
                FixedFamily = WorldMvLyricsCatalog.ParseFamily(family);
                UnifyFamily = family != "mixed";
            }
            LineTransitions = configuration.LineTransitions ?? LineTransitions;
            CameraMotion = configuration.CameraMotion ?? CameraMotion;
            FollowSong = configuration.FollowSong ?? FollowSong;
            SongBackdrop = configuration.SongBackdrop ?? SongBackdrop;
            SongBackdropColor = WorldItemSerializer.ParseColor(configuration.SongBackdropColor) ?? SongBackdropColor;
            FrontOfAvatars = configuration.FrontOfAvatars ?? FrontOfAvatars;
        }

        /// <summary>
        /// Each pair is a song and the face it is drawn in. A pair that is missing or named with
        /// letters that cannot be a song is skipped rather than breaking the pairs around it,
        /// so one damaged entry does not take the whole set with it.
        /// </summary>
        private void ApplySongFonts(System.Collections.Generic.List<string[]> entries)
        {
            // Starts from an empty list, so any pin missing from the configuration is gone.
            songFonts.Clear();
            if (entries == null) return;
            foreach (var pair in entries)
            {
                // Skips any entry that is not exactly a pair.
                if (pair == null || pair.Length != 2) continue;
                string key = WorldItemRules.DisplayText(pair[0]);
                string family = WorldItemRules.Font(pair[1], "");
                if (key.Length == 0 || family.Length == 0) continue;
                // A later pair for the same song replaces the earlier one and moves to the end;
                // once all pairs are read, only the newest 64 are kept.
                songFonts.RemoveAll(existing => string.Equals(existing.Song, key, StringComparison.Ordinal));
                songFonts.Add(new WorldMvLyricsSongFont(key, family));
            }
            while (songFonts.Count > MaxSongFonts) songFonts.RemoveAt(0);
        }

        /// <summary>
        /// Empty text and negative ordinals are written as null, and the cue, hold and timing
        /// fields are added next.
        /// </summary>
        public override WorldItemRuntimeState CreateRuntimeState()
        {
            var runtime = new WorldItemRuntimeState
            {
                Seed = Seed,
                Value = SongKey,
                Line = SyncedLine.Length == 0 ? null : SyncedLine,
                NextLine = SyncedNextLine.Length == 0 ? null : SyncedNextLine,
                LineEffect = SyncedEffect,
                LineFont = SyncedFont,
                NextLineEffect = SyncedNextEffect,
                NextLineFont = SyncedNextFont,
                LineOrdinal = SyncedLineOrdinal >= 0 ? SyncedLineOrdinal : null,
                // Seconds, not ticks: the host's session and the receiver's differ, so any
                // absolute timestamp would be wrong.
                LineSeconds = SyncedLineSeconds > 0 ? SyncedLineSeconds : null,
            };
            // Cue fields go onto this new object, so with no live cue they stay unset.
            WriteCueRuntime(runtime);
            WriteLineTimingRuntime(runtime);
            // Same order the host shed in, so sender and receiver always fit identical bytes.
            FitRuntime(runtime);
            return runtime;
        }

        /// <summary>
        /// Applies a received runtime in dependency order: cue state, then song and line, then
        /// styles, then line timing.
        /// </summary>
        public override void ApplyRuntimeState(WorldItemRuntimeState runtime)
        {
            // Cue state goes first because it prunes previousCue from runtime.LineOrdinal
            // directly, before SyncedLineOrdinal changes below.
            ApplyCueRuntime(runtime);
            // A missing seed keeps the current one.
            Seed = runtime.Seed ?? Seed;
            SongKey = WorldItemRules.DisplayText(runtime.Value);
            string incomingLine = ClampLine(runtime.Line, MaxSyncedLineCharacters);
            // Restamped only for a new text or a new ordinal; a missing ordinal counts as
            // unchanged.
            if (incomingLine != SyncedLine || (runtime.LineOrdinal ?? SyncedLineOrdinal) != SyncedLineOrdinal)
                SyncedLineSeenAtMs = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            SyncedLine = incomingLine;
            SyncedNextLine = ClampLine(runtime.NextLine, MaxSyncedNextCharacters);
            // A missing ordinal keeps the current one, and any value is clamped to -1..100000.
            SyncedLineOrdinal = Math.Clamp(runtime.LineOrdinal ?? SyncedLineOrdinal, -1,
                MaxLineOrdinal);
            SyncedLineSeconds = Math.Clamp(
                runtime.LineSeconds ?? SyncedLineSeconds, 0f, (float)MaxTransitionSeconds);
            // Style names are filtered as in PushLineStyle, and a missing or invalid one becomes
            // null.
            SyncedEffect = StyleEffectName(runtime.LineEffect);
            SyncedFont = StyleFontName(runtime.LineFont);
            SyncedNextEffect = StyleEffectName(runtime.NextLineEffect);
            SyncedNextFont = StyleFontName(runtime.NextLineFont);
            // Last, so the decoded timing binds to the line just applied.
            ApplyLineTimingRuntime(runtime);
        }

        /// <summary>Synced text is bounded before it reaches the body so a hostile client cannot choke drawing.</summary>
        private static string ClampLine(string value, int maxCharacters)
            => string.IsNullOrEmpty(value) ? "" : value.Length <= maxCharacters ? value : value[..maxCharacters];

        /// <summary>
        /// One cache entry: the source text, the omit bits it was computed with, and the resulting
        /// text.
        /// </summary>
        private sealed record OmittedLine(string Source, WorldMvLyricsOmit Omit, string Result);
    }
}
