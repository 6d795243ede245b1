namespace PribeZa;

/// <summary>
/// The pitch scale of the voice graph: MIDI notes placed on staff positions (one position per
/// natural note, a sharp half way up), the note names, and the note range a graph shows.
/// </summary>
internal static class WorldVoiceGraphScale
{
    private static readonly float[] StepOfPitchClass = [0, 0.5f, 1, 1.5f, 2, 3, 3.5f, 4, 4.5f, 5, 5.5f, 6];
    private static readonly int[] NaturalPitchClass = [0, 2, 4, 5, 7, 9, 11];
    private static readonly string[] Names = ["C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B"];

    /// <summary>The MIDI notes the staff lines stand on, C4 up to A5.</summary>
    public static readonly int[] StaffLineMidi = [60, 64, 67, 71, 74, 77, 81];

    /// <summary>The staff position of a pitch: seven per octave, counted from C-1; a pitch
    /// between notes lies proportionally between their positions.</summary>
    public static float StaffPosition(float midi)
    {
        float below = MathF.Floor(midi);
        float at = NotePosition((int)below);
        return below == midi ? at : at + (NotePosition((int)below + 1) - at) * (midi - below);
    }

    private static float NotePosition(int midi)
    {
        int octave = Math.DivRem(midi, 12, out int pitchClass);
        if (pitchClass < 0) { pitchClass += 12; octave--; }
        return octave * 7 + StepOfPitchClass[pitchClass];
    }

    /// <summary>The natural note on a staff position.</summary>
    public static int MidiForStaffPosition(int position)
    {
        int octave = (int)Math.Floor(position / 7.0);
        return octave * 12 + NaturalPitchClass[position - octave * 7];
    }

    /// <summary>The note name with its octave, C4 for MIDI 60.</summary>
    public static string NoteName(int midi)
    {
        int pitchClass = ((midi % 12) + 12) % 12;
        return Names[pitchClass] + ((midi - pitchClass) / 12 - 1);
    }

    /// <summary>The nearest MIDI note of a pitch, or -1 for an unvoiced (non-finite) sample.</summary>
    public static int NearestNote(float midi)
        => float.IsFinite(midi) && midi >= 0 ? (int)MathF.Round(midi) : -1;

    /// <summary>The lowest and highest notes a fixed range shows.</summary>
    public static (int Lower, int Upper) Bounds(WorldVoiceGraphRange range) => range switch
    {
        WorldVoiceGraphRange.Low => (40, 64),
        WorldVoiceGraphRange.High => (60, 84),
        WorldVoiceGraphRange.Wide => (40, 84),
        _ => (48, 72),
    };

    /// <summary>The range around the voiced notes of a take, two semitones either side and at
    /// least an octave; the middle range when the take has no voiced sample.</summary>
    public static (int Lower, int Upper) AutoBounds(WorldVoiceTake take)
    {
        int lower = int.MaxValue, upper = int.MinValue;
        for (int i = 0; i < take.Count; i++)
        {
            int note = NearestNote(take.MidiAt(i));
            if (note < 0) continue;
            lower = Math.Min(lower, note);
            upper = Math.Max(upper, note);
        }
        if (lower > upper) return Bounds(WorldVoiceGraphRange.Mid);
        lower -= 2;
        upper += 2;
        if (upper - lower < 12)
        {
            int grow = 12 - (upper - lower);
            lower -= grow / 2;
            upper += grow - grow / 2;
        }
        return (lower, upper);
    }
}
