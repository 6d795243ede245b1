namespace PribeZa;

/// <summary>
/// Per-character start seconds for one line, written by
/// "Moji Stamper.ps1". Called once per line, so the per-character
/// tempo that makes a word drag or snap can come from a person's
/// contour rather than a formula. Lines without one keep that
/// formula, and nothing else changes.
/// </summary>
internal sealed class WorldMvLyricsElementTiming
{
    private readonly float[] seconds;

    public WorldMvLyricsElementTiming(
        int lineOrdinal,
        string text,
        ReadOnlySpan<float> seconds)
    {
        this.LineOrdinal = lineOrdinal;
        // A null text becomes empty, so IsFor compares ordinally without a null case.
        this.Text = text ?? "";
        // The span is copied, so later changes to the caller's buffer never move these starts.
        this.seconds = seconds.ToArray();
    }

    /// <summary>Position among the content lines, which is the ordinal
    /// the preview passes for the line on screen. The text rides along
    /// as a second check, since the guide is written independently of
    /// the component and the two can drift when a line is edited.</summary>
    public int LineOrdinal { get; }
    public string Text { get; }
    /// <summary>
    /// Read-only view over the private copy; callers can read the starts but not rewrite them.
    /// </summary>
    public ReadOnlySpan<float> Seconds => this.seconds;
    public int Count => this.seconds.Length;

    /// <summary>
    /// Ordinal comparison: a line that differs only in case or normalization is a different line
    /// and falls back to the formula.
    /// </summary>
    public bool IsFor(int lineOrdinal, string text) =>
        lineOrdinal == this.LineOrdinal
        && string.Equals(text, this.Text, StringComparison.Ordinal);

    /// <summary>The line on screen right now, in every way the pairing
    /// can be checked. Count is the one that matters, because a number
    /// written for one split of the line means nothing drawn against a
    /// different one.</summary>
    public bool AppliesTo(
        int lineOrdinal,
        string text,
        int elementCount) =>
        this.Count == elementCount && this.IsFor(lineOrdinal, text);

    /// <summary>Whether another guide already says the same thing, so
    /// the guides can be matched to lines however many there are of
    /// either rather than assuming they line up one for one.</summary>
    public bool SameAs(
        int lineOrdinal,
        string text,
        ReadOnlySpan<float> other) =>
        this.IsFor(lineOrdinal, text)
        && other.SequenceEqual(this.seconds);
}
