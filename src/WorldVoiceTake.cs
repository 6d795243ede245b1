namespace PribeZa;

/// <summary>
/// A sung take as pitch frames every <see cref="IntervalMs"/>: a MIDI pitch (NaN when unvoiced)
/// and a peak level per frame. Encode packs it into a short text for the item's configuration or
/// runtime state (two bytes a frame, base64), cut to fit the given character budget.
/// </summary>
internal sealed class WorldVoiceTake
{
    private readonly List<float> midi = new();
    private readonly List<float> level = new();

    public int IntervalMs => 50;
    public int Count => midi.Count;
    public bool IsEmpty => midi.Count == 0;
    public bool IsComplete { get; set; }
    public double DurationSeconds => Count * IntervalMs / 1000.0;

    public float MidiAt(int index) => midi[index];
    public float LevelAt(int index) => level[index];
    public bool IsVoiced(int index) => float.IsFinite(midi[index]);
    public double SecondsAt(int index) => index * IntervalMs / 1000.0;

    public void Append(float pitch, float peak)
    {
        midi.Add(pitch);
        level.Add(peak);
    }

    public void SetUnvoiced(int index) => midi[index] = float.NaN;

    public void Clear()
    {
        midi.Clear();
        level.Clear();
        IsComplete = false;
    }

    public void CopyFrom(WorldVoiceTake source)
    {
        if (ReferenceEquals(source, this)) return;
        midi.Clear();
        level.Clear();
        midi.AddRange(source.midi);
        level.AddRange(source.level);
        IsComplete = source.IsComplete;
    }

    /// <summary>
    /// Pitch is stored in half semitones (0 = unvoiced), level in 1/255 steps. Frames past the
    /// budget are dropped from the end.
    /// </summary>
    public string Encode(int maxChars)
    {
        int frames = Math.Min(Count, Math.Max(0, maxChars / 4 * 3 / 2));
        var bytes = new byte[frames * 2];
        for (int i = 0; i < frames; i++)
        {
            bytes[i * 2] = IsVoiced(i) ? (byte)Math.Clamp((int)MathF.Round(midi[i] * 2f), 1, 255) : (byte)0;
            bytes[i * 2 + 1] = (byte)Math.Clamp((int)MathF.Round(level[i] * 255f), 0, 255);
        }
        return Convert.ToBase64String(bytes);
    }

    /// <summary>Reads an encoded take into target; false (target untouched) when the text is broken.</summary>
    public static bool TryDecode(string? text, WorldVoiceTake target)
    {
        if (string.IsNullOrEmpty(text)) return false;
        byte[] bytes;
        try { bytes = Convert.FromBase64String(text); }
        catch (FormatException) { return false; }
        if (bytes.Length % 2 != 0) return false;
        target.midi.Clear();
        target.level.Clear();
        for (int i = 0; i < bytes.Length; i += 2)
            target.Append(bytes[i] == 0 ? float.NaN : bytes[i] / 2f, bytes[i + 1] / 255f);
        return true;
    }
}
