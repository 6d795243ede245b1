/*
 * Collects the effect and font of each sung line and hands them out in batches. Observe is fed
 * each sample, and when the line number or lyrics text changes it commits the previous line to the
 * pending list. An entry for the same line and text replaces the earlier one. TakeDue releases the
 * list once it is BatchMs old, and TakeAll also commits the current line. One lock guards all
 * state.
 */
namespace PribeZa;

// いま歌っている行の演出・字体を、行が切り替わるごとに溜めておき、まとめて渡す。
internal sealed class LyricsStagingRecorder
{
    public const long BatchMs = 2000;
    private readonly object gate = new();
    private readonly List<LyricsStagingRecordEntry> pending = new();
    private string currentText = "";
    private int currentOrdinal = -1;
    private long firstPendingAtMs;
    private bool hasCurrent;
    private string? currentFx;
    private string? currentFont;

    // 積み残しの件数 (診断用)
    public int PendingCount { get { lock (gate) return pending.Count; } }
    public long FirstPendingAtMs { get { lock (gate) return firstPendingAtMs; } }

    // いま歌っている行 (無ければ -1)
    public int CurrentOrdinal { get { lock (gate) return hasCurrent ? currentOrdinal : -1; } }

    // 行か歌詞の文面が変わったら、前の行を確定して積み、いまの行の値を覚える。
    public void Observe(string lyricsText, int ordinal, string fx, string? font, long nowMs)
    {
        var text = lyricsText ?? "";
        lock (gate)
        {
            // The reference check is only a shortcut before the full ordinal comparison. A null
            // text has already become an empty string.
            if (hasCurrent && (ordinal != currentOrdinal
                || (!ReferenceEquals(text, currentText) && !string.Equals(text, currentText, StringComparison.Ordinal))))
                CommitCurrentLocked(nowMs);
            // A negative ordinal means no line, so after the commit nothing is tracked.
            if (ordinal < 0) { hasCurrent = false; return; }
            hasCurrent = true;
            currentText = text;
            currentOrdinal = ordinal;
            currentFx = string.IsNullOrEmpty(fx) ? null : fx;
            currentFont = string.IsNullOrWhiteSpace(font) ? null : font;
        }
    }

    // 溜め始めから BatchMs 経っていれば、溜めた分を渡して空にする
    public List<LyricsStagingRecordEntry> TakeDue(long nowMs)
    {
        lock (gate)
            return pending.Count > 0 && nowMs - firstPendingAtMs >= BatchMs
                ? TakeLocked()
                : new List<LyricsStagingRecordEntry>();
    }

    // いまの行も確定して、溜めた分を全部渡す
    public List<LyricsStagingRecordEntry> TakeAll(long nowMs)
    {
        lock (gate)
        {
            if (hasCurrent) CommitCurrentLocked(nowMs);
            hasCurrent = false;
            return TakeLocked();
        }
    }

    private List<LyricsStagingRecordEntry> TakeLocked()
    {
        var out2 = new List<LyricsStagingRecordEntry>(pending);
        pending.Clear();
        return out2;
    }

    private void CommitCurrentLocked(long nowMs)
    {
        hasCurrent = false;
        // A line with neither effect nor font is dropped, but hasCurrent is still cleared.
        if (currentFx == null && currentFont == null) return;
        var entry = new LyricsStagingRecordEntry(currentText, currentOrdinal, currentFx, currentFont);
        for (var i = 0; i < pending.Count; i++)
            if (pending[i].Ordinal == currentOrdinal)
            {
                if (string.Equals(pending[i].LyricsText, currentText, StringComparison.Ordinal))
                { pending[i] = entry; return; }
                // 同じ番号でも別の歌詞なら別の行
            }
        // The batch clock starts only when the list was empty, and replacements don't move it. An
        // entry added at 10000 is due from 12000 on.
        if (pending.Count == 0) firstPendingAtMs = nowMs;
        pending.Add(entry);
    }
}
