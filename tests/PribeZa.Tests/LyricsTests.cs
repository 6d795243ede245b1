/*
 * Exercises the lyrics side of the program: library files and links, the line matcher, staging
 * patterns, karaoke timing data, chunked messages between members, and the lyrics effect catalog
 * and cue rules. LyricsTests shares one temporary folder per test, created in the constructor and
 * deleted in Dispose; the other two classes touch no files. Most tests follow one path: lyrics
 * text is split into lines and tagged sections, a staging or karaoke document is resolved against
 * that text into a per-line map, and the map or data may be packed into chunks and rebuilt by a
 * receiver. Static state set during a test, such as the karaoke binding, is cleared before it
 * ends.
 */
using System.Text;
using PribeZa;
using Xunit;

namespace PribeZa.Tests;

/// <summary>
/// xUnit makes a new instance for each test, so each test gets its own empty folder and leaves
/// nothing for the next.
/// </summary>
public sealed class LyricsTests : IDisposable
{
    /// <summary>
    /// The "N" GUID format is 32 hex digits with no hyphens, so concurrent runs never share a
    /// folder.
    /// </summary>
    private readonly string dir = Path.Combine(Path.GetTempPath(), "pribeza-lyrics-" + Guid.NewGuid().ToString("N"));

    public LyricsTests() => Directory.CreateDirectory(dir);

    public void Dispose()
    {
        // A folder still held open is left behind instead of failing the test; only IOException is
        // caught, so other errors still surface.
        try { Directory.Delete(dir, true); } catch (IOException) { }
    }

    /// <summary>
    /// The key becomes "&lt;key&gt;.txt" in the test folder. UTF8Encoding(false) writes no
    /// byte-order mark.
    /// </summary>
    private void WriteLyrics(string key, string text) =>
        File.WriteAllText(Path.Combine(dir, key + ".txt"), text, new UTF8Encoding(false));

    // ── jobs ──

    [Fact]
    public void LyricsFileReadIntoTimedLinesAndLineAtTimeFound()
    {
        WriteLyrics("Song", "[00:01.00]はじまり\n\n[00:05.50]まんなか\nつづき\n[00:09.00]おわり\n");
        var library = new LyricsLibrary(dir);
        Assert.Equal(new[] { "Song" }, library.ListLyricsKeys());

        var lines = LyricsLineMatcher.SplitLines(library.ReadText("Song"));
        var starts = LyricsLineMatcher.SectionStarts(lines);
        Assert.Equal(new[] { 0, 2, 4 }, starts);

        // The line shown at 6.0 s is the last section that started at or before it.
        int at = -1;
        // Starts come in ascending order, so the last match wins: 1.0 ≤ 6 sets 0, 5.5 ≤ 6 sets 2,
        // and 9.0 > 6 leaves 2.
        foreach (var s in starts)
            if (LyricsTimestamp.Split(lines[s]).Seconds <= 6.0) at = s;
        Assert.Equal(2, at);
        // SectionText drops the tag and joins the section's lines, 2 and 3, with "\n".
        Assert.Equal("まんなか\nつづき", LyricsLineMatcher.SectionText(lines, at));
    }

    [Fact]
    public void LyricsMessageWrittenAndReadBackBetweenTwoMembers()
    {
        // Each line is 10 tag bytes, 6 Japanese characters at 3 UTF-8 bytes each, and a newline:
        // 29 bytes, so 1160 bytes for all 40.
        var text = string.Concat(Enumerable.Repeat("[00:01.00]歌詞の行です\n", 40));
        // The assertion below requires every chunk to fit in 300 minus the first argument's 100
        // bytes minus PacketOverhead.
        int payload = LyricsProtocol.ComputeChunkPayloadSize(new byte[100], 300);
        var chunks = LyricsProtocol.Pack(LyricsProtocol.ComputeSongHash("My Song"), text, payload);
        // 1160 bytes cannot fit under that limit of less than 200 bytes, so the text must be
        // split.
        Assert.True(chunks.Count > 1);
        Assert.All(chunks, c => Assert.True(c.Length <= 300 - 100 - LyricsProtocol.PacketOverhead));

        // The other member gets the chunks out of order and rebuilds the text once all are in.
        var receiver = new LyricsProtocol.Reassembler();
        string? combined = null;
        // Feeding in reverse means the first chunk arrives last. The null check above each Feed
        // proves no text is returned before the last chunk.
        foreach (var chunk in chunks.AsEnumerable().Reverse())
        {
            Assert.Null(combined);
            Assert.True(LyricsProtocol.TryParseHeader(chunk, out var header));
            // Song keys that differ only in case name the same song.
            Assert.Equal(LyricsProtocol.ComputeSongHash("my song"), header.SongHash);
            // All chunks carry the same sender name, so they belong to one message stream.
            combined = receiver.Feed(chunk, "member-a");
        }
        Assert.Equal(text, combined);
    }

    [Fact]
    public void StagingRecordSavedAndLoaded()
    {
        var text = "[00:01.00]一行目\n[00:03.00]二行目\n[00:05.00]一行目\n";
        var path = Path.Combine(dir, "Song.staging.json");
        var file = new LyricsStagingFile(path, "Song");
        var at = new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero);
        string? patternId = null;
        // While the song plays, the recorder keeps what each sung line was given.
        var recorder = new LyricsStagingRecorder();
        recorder.Observe(text, 1, "random", "Bad#Font", 0);
        recorder.Observe(text, 2, "fade", "auto", 1000);
        // At 1500 ms neither observation is due yet. TakeAll(4000) then takes both regardless,
        // ordered by ordinal.
        Assert.Empty(recorder.TakeDue(1500));
        var entries = recorder.TakeAll(4000);
        Assert.Equal(new[] { 1, 2 }, entries.Select(e => e.Ordinal));
        // TryUpdate runs the callback on the loaded document and saves only if it reports success.
        // Begin(doc, true, ...) opens a new pattern, and Apply writes the entries into it.
        Assert.True(file.TryUpdate(doc =>
        {
            var begun = LyricsStagingRecord.Begin(doc, true, at);
            patternId = begun.PatternId;
            var applied = LyricsStagingRecord.Apply(doc, begun.PatternId!, text, entries, at);
            return (applied.Ok, applied.Error);
        }, out var error), error);

        // A second file object on the same path proves the update reached disk.
        var reloaded = new LyricsStagingFile(path, "Song").Snapshot();
        Assert.Equal(patternId, reloaded.Active);
        Assert.Equal("ライブ記録 1/2 03:04", reloaded.ActivePattern!.Name);
        var map = LyricsStaging.Resolve(reloaded, text, null, null, 7);
        Assert.Equal("fade", map.FxAt(2));
        Assert.Equal("auto", map.FontAt(2));
        // "random" and a font name of the wrong shape are never recorded, and the first
        // "一行目" (line 0) is told apart from the second.
        Assert.Null(map.FxAt(1));
        Assert.Null(map.FxAt(0));
        Assert.Equal(1, map.LineCount);

        // Lines recorded against an older text land on the same line of the text now open.
        var edited = "[00:00.50]まえがき\n" + text;
        var late = new[] { new LyricsStagingRecordEntry(text, 1, "wave", "") };
        Assert.True(file.TryUpdate(doc => (LyricsStagingRecord.Apply(doc, patternId!, edited, late, at).Ok, null), out error), error);
        Assert.Equal("wave", LyricsStaging.Resolve(file.Snapshot(), edited, null, null, 0).FxAt(2));
    }

    [Fact]
    public void KaraokeTimesReadAndLineTagsWrittenBack()
    {
        var path = Path.Combine(dir, "Song.karaoke.json");
        File.WriteAllText(path, "{\"version\":1,\"song\":\"Song\",\"extra\":\"kept\",\"lines\":[" +
            "{\"text\":\"きみ\",\"tag\":1.0,\"units\":[\"き\",\"み\"],\"offsets\":[0,0.5],\"notes\":[[1,0.5,0.25,64]]}," +
            "{\"text\":\"ＡＢ\",\"units\":[\"Ａ\",\"Ｂ\"],\"offsets\":[0,0.2]}]}");
        var file = new KaraokeFile(path, "Song");
        file.Load();
        Assert.Equal(KaraokeFileState.Loaded, file.State);
        var doc = file.Document!;
        Assert.Equal(new[] { 0.0, 0.5 }, doc.Lines[0].Offsets);
        Assert.Equal(64, doc.Lines[0].Notes![0].Pitch);
        Assert.Null(doc.Lines[1].Tag);

        Assert.True(file.TryWriteTags(new[] { (1, 4.25) }, out var error), error);
        var reread = new KaraokeFile(path, "Song");
        reread.Load();
        Assert.Equal(4.25, reread.Document!.Lines[1].Tag);
        Assert.Contains("\"extra\"", File.ReadAllText(path));
        // Width and case are folded when units are compared.
        Assert.Equal(new[] { "a", "b" }, new KaraokeSection(1, 1, doc.Lines[1].Units, new[] { 4.25, 4.45 }, []).FoldedUnits);

        // A change made outside is never overwritten from the old copy.
        File.WriteAllText(path, File.ReadAllText(path) + " ");
        // The file object still holds the contents it last loaded or wrote, so the appended space
        // shows the file was changed outside and the write is refused.
        Assert.False(file.TryWriteTags(new[] { (0, 2.0) }, out error));
        Assert.NotNull(error);
    }

    private const string KaraokeJson = "{\"version\":1,\"audio_duration_ms\":200000,\"lines\":[" +
        "{\"text\":\"きみ\",\"tag\":10.0,\"start\":10.2,\"units\":[\"き\",\"み\"],\"offsets\":[0,0.5]}," +
        "{\"text\":\"おわり\",\"tag\":20.0,\"start\":20.0,\"units\":[\"お\",\"わ\",\"り\"],\"offsets\":[0,0.3,0.6]}]}";

    [Fact]
    public void KaraokeCharactersFollowTheLyricLines()
    {
        // Parse returns null when there is no error and gives the document through the out
        // parameter.
        Assert.Null(KaraokeData.Parse(KaraokeJson, out var doc, out _));
        // The first tag is 11.00 against the data's 10.0. The middle line "ないしょ" has no karaoke
        // line.
        var text = "[00:11.00]きみ\n[00:15.00]ないしょ\n[00:20.00]おわり";
        LyricsKaraokeState.Set(KaraokeData.Bind(doc!, text));

        // The first line was moved one second later in the lyrics: its characters move with it.
        var first = LyricsKaraokeState.SectionFor(text, 0)!;
        // The lyrics tag is 1.0 s later than the data tag, so start 10.2 becomes 11.2, and offsets
        // 0 and 0.5 give 11.2 and 11.7. Rounding to three places absorbs floating-point error.
        Assert.Equal(new[] { 11.2, 11.7 }, first.Times.Select(t => Math.Round(t, 3)));
        Assert.Null(LyricsKaraokeState.SectionFor(text, 1));
        // Tag 20.00 matches the data, so there is no shift: 20.0 plus offsets 0, 0.3 and 0.6.
        Assert.Equal(new[] { 20.0, 20.3, 20.6 }, LyricsKaraokeState.SectionFor(text, 2)!.Times.Select(t => Math.Round(t, 3)));
        // Another text never gets this binding's sections.
        Assert.Null(LyricsKaraokeState.SectionFor("[00:11.00]きみ", 0));
        // The karaoke state is static, so it is cleared to keep this binding out of other tests.
        LyricsKaraokeState.Set(null!);
    }

    [Fact]
    public void KaraokeSuggestionsBecomeTagEditsAndOnlyKeptTagsAreCommitted()
    {
        Assert.Null(KaraokeData.Parse(KaraokeJson, out var doc, out _));
        // A space after the tag, CRLF endings and a blank line make the indices 0, 1 (empty) and
        // 2.
        var text = "[00:11.00] きみ\r\n\r\n[00:25.00]おわり";
        var suggestions = KaraokeData.Suggest(doc!, text);
        Assert.Equal(new[] { (0, 10.2), (2, 20.0) }, suggestions.Select(s => (s.LineIndex, s.Estimated)));
        // The difference is the estimate minus the current tag: 10.2 − 11.0 = −0.8.
        Assert.Equal(-0.8, Math.Round(suggestions[0].Difference!.Value, 3));

        // The later edit is applied first, so the earlier edit's Start stays valid even when a
        // replacement changes the text's length.
        var edit2 = KaraokeData.BuildTagEdit(text, 2, 20.0)!.Value;
        var edit0 = KaraokeData.BuildTagEdit(text, 0, 10.2)!.Value;
        var edited = text.Remove(edit2.Start, edit2.Length).Insert(edit2.Start, edit2.Replacement);
        edited = edited.Remove(edit0.Start, edit0.Length).Insert(edit0.Start, edit0.Replacement);
        // Only the tag text is replaced; the space, CRLF endings and blank line stay as they were.
        Assert.Equal("[00:10.20] きみ\r\n\r\n[00:20.00]おわり", edited);
        // Every tag now equals its estimate, so nothing is left to suggest.
        Assert.Empty(KaraokeData.Suggest(doc!, edited));
        // A line without a tag gets one in the text's style; a line past the end gets none.
        Assert.Equal("[00:01.00] ", KaraokeData.BuildTagEdit("a\nb", 1, 1.0)!.Value.Replacement);
        Assert.Null(KaraokeData.BuildTagEdit(text, 5, 1.0));

        // A tag the user changed again before saving is not written into the data.
        var commit = KaraokeData.TagsToCommit(doc!, edited.Replace("[00:20.00]", "[00:21.00]"), new[] { (0, 10.2), (1, 20.0) });
        Assert.Equal(new[] { (0, 10.2) }, commit);

        // The duration of 200000 ms is 200 s. 190 counts as a mismatch and 201 does not, and a
        // missing duration is never a mismatch.
        Assert.True(KaraokeData.IsAudioDurationMismatch(200000, 190));
        Assert.False(KaraokeData.IsAudioDurationMismatch(200000, 201));
        Assert.False(KaraokeData.IsAudioDurationMismatch(null, 190));
    }

    [Fact]
    public void StagingMapSentToMembersArrivesWithItsEffectsAndFonts()
    {
        var text = "[00:01.00]A\n[00:02.00]B\n[00:03.00]C";
        var doc = LyricsStagingDocument.CreateEmpty("Song");
        // The song-level base gives the font. The pattern's base gives only an effect pool, so the
        // font is not taken from the pattern.
        doc.Base = new LyricsStagingBase { Font = "Song Font" };
        var pattern = LyricsStaging.AddPattern(doc, "ライブ", null, DateTimeOffset.Now)!;
        pattern.Base = new LyricsStagingBase { Pool = new List<string> { "wave", "fade" } };
        LyricsStaging.SetLine(pattern, text, 0, true, "zoom_in", true, "Line Font");
        LyricsStaging.SetLine(pattern, text, 2, true, "auto", false, null);
        doc.Active = pattern.Id;

        var map = LyricsStaging.Resolve(doc, text, null, null, 0).WithRev(3);
        // A 40-byte payload forces several chunks. Fed in order, body is non-null only after the
        // last chunk.
        var chunks = LyricsProtocol.PackBytes(LyricsProtocol.ComputeSongHash("Song"), LyricsStagingWire.Encode(map), 40);
        var receiver = new LyricsProtocol.Reassembler();
        byte[]? body = null;
        foreach (var chunk in chunks) body = receiver.FeedBytes(chunk, "member-a");
        Assert.True(LyricsStagingWire.TryDecode(body, out var received));

        Assert.True(received.ContentEquals(map));
        Assert.Equal(3, received.Rev);
        Assert.Equal("ライブ", received.PatternName);
        Assert.Equal("Song Font", received.Font);
        // The font came from the song base, not the pattern.
        Assert.False(received.FontFromPattern);
        Assert.Equal("zoom_in", received.FxAt(0));
        Assert.Equal("auto", received.FxAt(2));
        Assert.Equal((0, 0), received.FxBefore(2));
        // Fonts are listed once each: the song font, then the line's own font.
        Assert.Equal(new[] { "Song Font", "Line Font" }, received.FontsInUse());
    }

    [Fact]
    public void SetlistPatternChoiceAndFontsTheSongMayNotUse()
    {
        var text = "A\nB";
        var doc = LyricsStagingDocument.CreateEmpty("Song");
        var first = LyricsStaging.AddPattern(doc, "通常", null, DateTimeOffset.Now)!;
        // Adding a second pattern with the same name gives it the suffix " (2)".
        var second = LyricsStaging.AddPattern(doc, "通常", first, DateTimeOffset.Now)!;
        Assert.Equal("通常 (2)", second.Name);
        LyricsStaging.SetLine(second, text, 1, true, "wave", true, "Unknown Font");
        doc.Active = first.Id;

        // The setlist remembers a pattern by name; "none" means no pattern; an unknown name is missing.
        var byName = LyricsStagingSetlist.Resolve(doc, text, " 通常 (2) ", f => f != "Unknown Font", out var choice);
        Assert.Equal(second.Id, choice.PatternId);
        Assert.Equal("wave", byName.FxAt(1));
        Assert.Null(byName.FontAt(1));
        // "none" resolves to an empty map with an empty pattern id. An unknown name is flagged
        // Missing. A null name falls back to doc.Active.
        Assert.True(LyricsStagingSetlist.Resolve(doc, text, "none", null, out choice).IsEmpty);
        Assert.Equal("", choice.PatternId);
        LyricsStagingSetlist.Resolve(doc, text, "消したパターン", null, out choice);
        Assert.True(choice.Missing);
        Assert.Equal(first.Id, LyricsStagingSetlist.Resolve(doc, text, null, null, out choice).PatternId);

        // At 32 patterns no more are added, and recording into a new one is refused.
        while (doc.Patterns!.Count < 32) LyricsStaging.AddPattern(doc, "p", null, DateTimeOffset.Now);
        Assert.Null(LyricsStaging.AddPattern(doc, "p", null, DateTimeOffset.Now));
        Assert.False(LyricsStagingRecord.Begin(doc, true, DateTimeOffset.Now).Ok);
        // Begin without a new pattern still succeeds at the cap.
        Assert.True(LyricsStagingRecord.Begin(doc, false, DateTimeOffset.Now).Ok);
    }

    [Fact]
    public void RenamedSongsKeepTheirLyrics()
    {
        // The old key has both lyrics and a staging file; the move carries both to the new key.
        WriteLyrics("Old", "la");
        File.WriteAllText(Path.Combine(dir, "Old.staging.json"), "{}");
        var library = new LyricsLibrary(dir);
        // The fourth argument says whether the old name is kept. When it is, the new name is
        // linked instead of the files being moved.
        Assert.Equal(LyricsCarryOver.Moved, library.CarryOverRenamedSong("Old", "New", false, out _));
        Assert.True(library.HasText("New"));
        Assert.True(File.Exists(library.PathFor("New", ".staging.json")));

        // Kept under the old name too: the new name links to the old lyrics instead of moving them.
        Assert.Equal(LyricsCarryOver.LinkedToOld, library.CarryOverRenamedSong("New", "Newer", true, out _));
        Assert.Equal("New", library.Links.Resolve("Newer").LyricsKey);
        // A linked song renamed again carries its link; a name that has lyrics is never overwritten.
        Assert.Equal(LyricsCarryOver.LinkCopied, library.CarryOverRenamedSong("Newer", "Newest", false, out _));
        Assert.Equal("New", library.Links.Resolve("Newest").LyricsKey);
        // "New" already holds lyrics from the first move, so they are not overwritten.
        Assert.Equal(LyricsCarryOver.NewKeyHasLyrics, library.CarryOverRenamedSong("Newer", "New", false, out _));

        // Unlinking with a copy shifts the copy's tags by the link's offset.
        WriteLyrics("Base", "[00:10.00]a");
        // The copy's tag is 10.00 plus the 1.5 s offset, which gives 11.50.
        Assert.True(library.TryLinkSong("Cover", "Base", 1.5, out var error), error);
        Assert.True(library.TryUnlinkSong("Cover", true, out error), error);
        Assert.False(library.Links.IsLinkedSong("Cover"));
        Assert.Equal("[00:11.50]a", library.ReadText("Cover"));
    }

    [Fact]
    public void DrawnCharactersTakeTheirKaraokeUnitsTimes()
    {
        // Units "きゃ", "Ｏ" and "ー" start at 10.0, 10.5 and 11.0.
        var section = new KaraokeSection(0, 1, new[] { "きゃ", "Ｏ", "ー" }, new[] { 10.0, 10.5, 11.0 }, []);
        // Text is split into single drawn characters and the spaces are dropped.
        var elements = WorldMvLyricsCatalog.StaggerElements("きゃ o ー!");
        Assert.Equal(new[] { "き", "ゃ", "o", "ー", "!" }, elements);
        // A unit of two characters starts both; a character no unit holds keeps the previous start.
        Assert.Equal(new[] { 0f, 0f, 0.5f, 1f, 1f }, KaraokeData.ElementOffsets(section, 10.0, elements));
        // No element matches any unit, so there are no offsets at all.
        Assert.Null(KaraokeData.ElementOffsets(section, 10.0, new[] { "x" }));
    }

    // ── line matcher ──

    [Fact]
    public void RemapFollowsInsertedRemovedAndRepeatedLines()
    {
        // Each old index maps to its new index, or −1 if removed. With X inserted, B, A and C each
        // shift by one. In "A\nA\nC", B is gone and the second A becomes index 1.
        var oldText = "A\nB\nA\nC";
        Assert.Equal(new[] { 0, 2, 3, 4 }, LyricsLineMatcher.Remap(oldText, "A\nX\nB\nA\nC"));
        Assert.Equal(new[] { 0, -1, 1, 2 }, LyricsLineMatcher.Remap(oldText, "A\nA\nC"));
        // Timestamps and spacing do not make a line another line.
        Assert.Equal(new[] { 0, 1, 2, 3 }, LyricsLineMatcher.Remap(oldText, "[00:01.00] A\nB  \n[00:02.00]A\nC"));
    }

    [Fact]
    public void StagingFollowsEditedLyricsAndReportsOrphans()
    {
        var oldText = "A\nB\nC";
        var doc = LyricsStagingDocument.CreateEmpty("Song");
        var pattern = LyricsStaging.AddPattern(doc, "p", null, DateTimeOffset.Now)!;
        Assert.True(LyricsStaging.SetLine(pattern, oldText, 1, true, "zoom", false, null));
        Assert.True(LyricsStaging.SetLine(pattern, oldText, 2, true, "fade", false, null));
        Assert.False(LyricsStaging.SetLine(pattern, oldText, 2, true, "fade", false, null));

        // Entries follow their line's text, so an inserted line moves nothing; a reworded line
        // takes its entry along.
        Assert.False(LyricsStaging.Retarget(doc, oldText, "A\nNew\nB\nC"));
        Assert.True(LyricsStaging.Retarget(doc, oldText, "A\nB!\nC"));
        Assert.Equal("zoom", LyricsStaging.FindLine(pattern, "A\nB!\nC", 1)?.Fx);

        // A line removed outside the program leaves its entry as an orphan.
        var orphans = LyricsStaging.Orphans(pattern, "A\nC");
        Assert.Equal("B!", Assert.Single(orphans).Text);
        // Clearing both parts removes the entry.
        Assert.True(LyricsStaging.SetLine(pattern, "A\nC", 1, true, null, true, null));
        Assert.Single(pattern.Lines!);
    }

    // ── duplicate rules ──

    [Fact]
    public void DuplicatesGroupSameTextAndPreferSetsWithExtras()
    {
        // CRLF, trailing spaces and blank lines are ignored, so this matches "la la\nlu".
        WriteLyrics("Song", "la la\r\nlu  \n\n");
        WriteLyrics("Song (off vocal)", "la la\nlu");
        WriteLyrics("Other", "different");
        WriteLyrics("Linked", "la la\nlu");
        File.WriteAllText(Path.Combine(dir, "Song (off vocal).karaoke.json"), "{}");
        var library = new LyricsLibrary(dir);
        // Linking "Linked" to "Other" takes its own file out of the duplicate search.
        Assert.True(library.Links.TrySetLink("Linked", "Other", 0, out var error), error);

        // Linked songs are never candidates; the set with karaoke data comes first even though
        // its name looks instrumental.
        var group = Assert.Single(library.FindDuplicateGroups());
        Assert.Equal(new[] { "Song (off vocal)", "Song" }, group);
        // The key asked about is left out of its own results. Whitespace-only text matches
        // nothing.
        Assert.Equal(new[] { "Song (off vocal)" }, library.FindSameText("Song", "la la\nlu"));
        Assert.Empty(library.FindSameText("Song", " \n "));

        var plain = new[]
        {
            new LyricsSetInfo("Song (karaoke)", false, false, new DateTime(2026, 1, 1)),
            new LyricsSetInfo("Song", false, false, new DateTime(2025, 1, 1)),
        };
        // Neither set has extras, and "Song" is chosen over "Song (karaoke)" even though the
        // latter is newer.
        Assert.Equal("Song", LyricsDuplicates.ChooseParent(plain));
    }

    [Fact]
    public void MergeLinksChildrenAndKeepsTheirFilesInBackup()
    {
        WriteLyrics("Parent", "same");
        WriteLyrics("Child", "same");
        var library = new LyricsLibrary(dir);
        Assert.True(library.TryMerge("Parent", new[] { "Child", "parent" }, out var error, out _), error);

        var resolved = library.Links.Resolve("Child");
        Assert.True(resolved.IsLinked);
        Assert.Equal("Parent", resolved.LyricsKey);
        Assert.False(File.Exists(library.PathFor("Child")));
        // The merged child's file moves into BackupDir instead of being deleted.
        Assert.True(File.Exists(Path.Combine(library.BackupDir, "Child.txt")));
        Assert.Equal(2, library.Links.ShareCount("Parent"));

        // A song that sang the child's lyrics follows them to the parent when the child is merged.
        WriteLyrics("Child2", "same");
        // "Cover" is linked to Child2 with a 2.0 s offset. After the merge it points straight at
        // Parent, keeps the offset and has no ignored second hop.
        Assert.True(library.Links.TrySetLink("Cover", "Child2", 2.0, out error), error);
        Assert.True(library.TryMerge("Parent", new[] { "Child2" }, out error, out _), error);
        Assert.Equal(("Parent", 2.0, false), (library.Links.Resolve("Cover").LyricsKey, library.Links.Resolve("Cover").OffsetSeconds,
            library.Links.Resolve("Cover").SecondHopIgnored));

        // A new store on the same folder reads the same link back.
        Assert.Equal("Parent", new LyricsLinkStore(dir).Resolve("child").LyricsKey);
    }

    // ── error paths ──

    [Fact]
    public void UnreadableFilesAreNeverOverwritten()
    {
        var stagingPath = Path.Combine(dir, "Song.staging.json");
        // Broken JSON marks the file Corrupt. The refused update leaves its bytes exactly as
        // written.
        File.WriteAllText(stagingPath, "{ not json");
        var staging = new LyricsStagingFile(stagingPath, "Song");
        Assert.Equal(LyricsStagingFileState.Corrupt, staging.State);
        Assert.False(staging.TryUpdate(d => (true, null), out var error));
        Assert.NotNull(error);
        Assert.Equal("{ not json", File.ReadAllText(stagingPath));

        // A version above the one the store reads makes it read-only.
        File.WriteAllText(Path.Combine(dir, LyricsLinkStore.FileName), "{\"version\": 99}");
        var links = new LyricsLinkStore(dir);
        Assert.Equal(LyricsLinkFileState.NewerVersion, links.State);
        Assert.False(links.CanWrite);
        Assert.False(links.TrySetLink("a", "b", 0, out _));
    }

    [Fact]
    public void ReassemblerDropsUnfinishedMessagesAndOversizeBodiesAreRefused()
    {
        var receiver = new LyricsProtocol.Reassembler();
        // 30 bytes at 10 per chunk give several chunks for stream 1. "new" fits in one chunk and
        // completes at once.
        var first = LyricsProtocol.PackBytes(1, new byte[30], 10);
        var second = LyricsProtocol.PackBytes(1, Encoding.UTF8.GetBytes("new"), 10);
        Assert.Null(receiver.FeedBytes(first[0], "s"));
        // A newer message on the stream replaces the half-received one.
        Assert.Equal("new", Encoding.UTF8.GetString(receiver.FeedBytes(second[0], "s")!));
        // Once replaced, the old message's remaining chunks produce nothing. A 3-byte array is not
        // a readable chunk either.
        Assert.Null(receiver.FeedBytes(first[1], "s"));
        Assert.Null(receiver.FeedBytes(new byte[3], "s"));

        // 256 bytes at 1 byte per chunk would need 256 chunks, more than 255.
        Assert.Throws<InvalidOperationException>(() => LyricsProtocol.PackBytes(1, new byte[256], 1));
    }
}

public sealed class WorldMvLyricsCatalogTests
{
    /// <summary>
    /// The mask is built from storage names, so it goes through name parsing the same way as a list
    /// of names.
    /// </summary>
    private static UInt128 Mask(params WorldMvLyricsEffect[] effects) =>
        WorldMvLyricsCatalog.EffectMask(effects.Select(WorldMvLyricsCatalog.StorageName));

    [Fact]
    public void EffectNamesAndMasksRoundTrip()
    {
        // Every effect's storage name must pass the staging name check and parse back to the same
        // effect.
        foreach (var effect in WorldMvLyricsCatalog.Effects)
        {
            var name = WorldMvLyricsCatalog.StorageName(effect);
            Assert.True(LyricsStagingNames.IsEffectNameShape(name), name);
            Assert.Equal(effect, WorldMvLyricsCatalog.Parse(name, WorldMvLyricsEffect.Random));
        }
        Assert.Equal("karaoke_wipe", WorldMvLyricsCatalog.StorageName(WorldMvLyricsEffect.KaraokeWipe));
        // An unknown name gives the fallback. "random" always gives Random, whatever the fallback.
        Assert.Equal(WorldMvLyricsEffect.Fade, WorldMvLyricsCatalog.Parse("not_an_effect", WorldMvLyricsEffect.Fade));
        Assert.Equal(WorldMvLyricsEffect.Random, WorldMvLyricsCatalog.Parse("random", WorldMvLyricsEffect.Fade));

        // A null list means every effect; unknown names add nothing.
        Assert.Equal(WorldMvLyricsCatalog.Effects.Count, WorldMvLyricsCatalog.CountOf(WorldMvLyricsCatalog.EffectMask(null)));
        var mask = WorldMvLyricsCatalog.EffectMask(new[] { "fade", "wave", "from_the_future" });
        // "from_the_future" is unknown and sets no bit, so only two effects count.
        Assert.Equal(2, WorldMvLyricsCatalog.CountOf(mask));
        Assert.True(WorldMvLyricsCatalog.Contains(mask, WorldMvLyricsEffect.Wave));
        Assert.False(WorldMvLyricsCatalog.Contains(mask, WorldMvLyricsEffect.Random));
    }

    [Fact]
    public void LinePickIsSeededAndNarrowsOnlyWhileSomethingIsLeft()
    {
        var all = WorldMvLyricsCatalog.AllEffectsMask;
        var a = WorldMvLyricsCatalog.Explain(42, 3, 10, 8, WorldSongMood.Unknown, true, all, 0, WorldMvLyricsEffect.Random, WorldMvLyricsFamily.None);
        var b = WorldMvLyricsCatalog.Explain(42, 3, 10, 8, WorldSongMood.Unknown, true, all, 0, WorldMvLyricsEffect.Random, WorldMvLyricsFamily.None);
        // The same arguments always give the same pick, so the draw is seeded from them.
        Assert.Equal(a, b);

        // Vertical effects are taken out of a line that can't be set vertically.
        var vertical = Mask(WorldMvLyricsEffect.Vertical, WorldMvLyricsEffect.Fade);
        // With vertical layout not allowed, only Fade remains for every ordinal from 0 to 7.
        for (int ordinal = 0; ordinal < 8; ordinal++)
        {
            var pick = WorldMvLyricsCatalog.Explain(1, ordinal, 10, 4, WorldSongMood.Unknown, false, vertical, 0, WorldMvLyricsEffect.Random, WorldMvLyricsFamily.None);
            Assert.Equal(WorldMvLyricsEffect.Fade, pick.Effect);
            Assert.True(pick.VerticalExcluded && pick.VerticalKept);
        }

        // Nothing fits a very short line: every enabled effect stays a candidate.
        var tight = WorldMvLyricsCatalog.Explain(1, 0, 0.1, 30, WorldSongMood.Unknown, true, vertical, 0, WorldMvLyricsEffect.Random, WorldMvLyricsFamily.None);
        Assert.True(tight.FittingFallback);
        Assert.Equal(0, tight.FittingCount);

        // The pattern's pool narrows the draw; a pool with nothing enabled is dropped.
        var pooled = WorldMvLyricsCatalog.Explain(5, 1, 10, 4, WorldSongMood.Unknown, true, all, Mask(WorldMvLyricsEffect.Wave), WorldMvLyricsEffect.Random, WorldMvLyricsFamily.None);
        Assert.Equal(WorldMvLyricsEffect.Wave, pooled.Effect);
        var dropped = WorldMvLyricsCatalog.Explain(5, 1, 10, 4, WorldSongMood.Unknown, true, vertical, Mask(WorldMvLyricsEffect.Wave), WorldMvLyricsEffect.Random, WorldMvLyricsFamily.None);
        Assert.True(dropped.PoolDropped);

        // The previous line's effect is passed over while another is possible.
        var two = Mask(WorldMvLyricsEffect.Fade, WorldMvLyricsEffect.Wave);
        // Fade was the previous effect, so Wave wins for every ordinal. With only Fade enabled,
        // Fade repeats.
        for (int ordinal = 0; ordinal < 8; ordinal++)
            Assert.Equal(WorldMvLyricsEffect.Wave, WorldMvLyricsCatalog.Explain(9, ordinal, 10, 4, WorldSongMood.Unknown, true, two, 0, WorldMvLyricsEffect.Fade, WorldMvLyricsFamily.None).Effect);
        Assert.Equal(WorldMvLyricsEffect.Fade, WorldMvLyricsCatalog.Explain(9, 0, 10, 4, WorldSongMood.Unknown, true, Mask(WorldMvLyricsEffect.Fade), 0, WorldMvLyricsEffect.Fade, WorldMvLyricsFamily.None).Effect);
    }

    [Fact]
    public void OmittedPartsLeaveTheDrawnText()
    {
        var omit = WorldMvLyricsOmit.Emoji | WorldMvLyricsOmit.Brackets | WorldMvLyricsOmit.Arrows;
        // With no omissions, only the timestamp is removed.
        Assert.Equal("きみと → 歩く 🌸 (Yeah)", WorldMvLyricsCatalog.DrawnText("[00:01.00]きみと → 歩く 🌸 (Yeah)", WorldMvLyricsOmit.None));
        // The arrow, emoji and brackets go, and the spaces left behind collapse to one.
        Assert.Equal("きみと 歩く Yeah", WorldMvLyricsCatalog.DrawnText("[00:01.00]きみと → 歩く 🌸 (Yeah)", omit));
        // Spaces and newlines are not counted. The emoji, two UTF-16 units, counts as one: き, み,
        // と, 🌸.
        Assert.Equal(4, WorldMvLyricsCatalog.CountCharacters("き み\nと🌸"));
        Assert.True(WorldMvLyricsCatalog.IsVerticalFriendly("さくら"));
        // Latin letters make a line unfit for vertical setting.
        Assert.False(WorldMvLyricsCatalog.IsVerticalFriendly("Love さくら"));
    }
}

public sealed class WorldMvLyricsCueTests
{
    [Fact]
    public void MemberCueWrittenAndReadBackOnlyWithKnownEffects()
    {
        // The family " Song Font " is read back trimmed.
        var cue = new WorldMvLyricsCueRequest(4, WorldMvLyricsCatalog.StorageName(WorldMvLyricsEffect.Wave), " Song Font ");
        Assert.True(WorldMvLyricsCueRequest.TryParse(cue.ToJson(), out var read));
        Assert.Equal((4, "wave", "Song Font"), (read.LineOrdinal, read.EffectName, read.FontFamily));
        // "auto" is accepted. An unknown effect or a negative ordinal is rejected.
        Assert.True(WorldMvLyricsCueRequest.TryParse(new WorldMvLyricsCueRequest(0, "auto", null).ToJson(), out _));
        Assert.False(WorldMvLyricsCueRequest.TryParse(new WorldMvLyricsCueRequest(1, "from_the_future", null).ToJson(), out _));
        Assert.False(WorldMvLyricsCueRequest.TryParse(new WorldMvLyricsCueRequest(-1, "wave", null).ToJson(), out _));
    }

    [Fact]
    public void EffectsSplitIntoFittingAndTooShortForTheLine()
    {
        var item = new WorldMvLyricsItemState { ItemId = "mv" };
        var fitting = new List<WorldMvLyricsEffect>();
        var tooShort = new List<WorldMvLyricsEffect>();
        // With vertical layout not allowed, Vertical lands in neither list. Effects needing more
        // than 1.0 s for 20 go to tooShort.
        WorldMvLyricsCueRules.SplitEffects(item, 1.0, 20, false, fitting, tooShort);
        Assert.DoesNotContain(WorldMvLyricsEffect.Vertical, fitting.Concat(tooShort));
        Assert.All(fitting, e => Assert.True(WorldMvLyricsCatalog.RequiredSeconds(e, 20) <= 1.0));
        Assert.NotEmpty(tooShort);
        Assert.InRange(WorldMvLyricsCueRules.SettledSeconds(WorldMvLyricsEffect.Fade, 200), 1.2f, 3.3f);
    }

    [Fact]
    public void KaraokeDataSentInChunksIsRebuiltByTheReceiver()
    {
        // Forty numbered Japanese entries give a body that needs many 16-byte chunks.
        string sent = "{\"lines\":[\"" + string.Join("\",\"", Enumerable.Range(0, 40).Select(i => "歌詞 " + i * 7919)) + "\"]}";
        var body = LyricsKaraokeWire.Encode(Encoding.UTF8.GetBytes(sent));
        Assert.True(LyricsKaraokeWire.TryPack(LyricsProtocol.ComputeSongHash("song"), body, 16, out var chunks));
        Assert.True(chunks.Count > 1);
        var receiver = new LyricsProtocol.Reassembler();
        byte[]? rebuilt = null;
        // ??= keeps the first non-null result, which arrives with the last chunk in reversed
        // order.
        foreach (var chunk in Enumerable.Reverse(chunks)) rebuilt ??= receiver.FeedBytes(chunk, "ren");
        Assert.True(LyricsKaraokeWire.TryDecode(rebuilt, out var json));
        Assert.Equal(sent, json);
        // An unknown format byte, a body of more than 255 chunks and broken deflate data are refused.
        Assert.False(LyricsKaraokeWire.TryDecode(new byte[] { 2, 0, 0 }, out _));
        Assert.False(LyricsKaraokeWire.TryPack(1, new byte[256], 1, out _));
        // The deflate format byte followed by 0xFF 0xFF cannot be inflated, so decoding fails.
        Assert.False(LyricsKaraokeWire.TryDecode(new byte[] { LyricsKaraokeWire.FormatDeflateJson, 0xFF, 0xFF }, out _));
    }
}
