using System.Globalization;
using System.Text;

namespace PribeZa;

/// <summary>
/// A voice graph's take written out as notes: the pitch frames are read on a sixteenth-note grid at
/// the graph's tempo (the frame at the middle of each step, rounded to a semitone; unvoiced is a
/// rest) and equal neighbours joined. MML and a standard MIDI file (format 0, 480 ticks a beat)
/// are made from the same notes.
/// </summary>
internal static class WorldVoiceGraphExport
{
    private const int TicksPerBeat = 480;
    private static readonly string[] NoteNames = ["c", "c+", "d", "d+", "e", "f", "f+", "g", "g+", "a", "a+", "b"];

    /// <summary>"name_yyyyMMdd_HHmmss.ext" (the singer's name), made safe for a file ("ボイスグラフ" when empty).</summary>
    public static string BuildFileName(string name, DateTime recordedAt, string extension = "png")
    {
        var invalid = Path.GetInvalidFileNameChars();
        string safe = new string((name ?? "").Trim().Select(c => invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray()).TrimEnd('.', ' ');
        if (safe.Length == 0) safe = "ボイスグラフ";
        if (safe.Length > 64) safe = safe[..64];
        return $"{safe}_{recordedAt.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture)}.{extension}";
    }

    /// <summary>MIDI note (or -1 for a rest) and length in sixteenths.</summary>
    private static List<(int Note, int Steps)> Notes(WorldVoiceTake take, float bpm)
    {
        var notes = new List<(int Note, int Steps)>();
        double stepMs = 60000.0 / WorldVoiceGraphItemState.SanitizeBpm(bpm) / 4;
        int steps = (int)Math.Ceiling(take.Count * take.IntervalMs / stepMs);
        for (int s = 0; s < steps; s++)
        {
            int frame = Math.Min(take.Count - 1, (int)((s + 0.5) * stepMs / take.IntervalMs));
            int note = take.IsVoiced(frame) ? Math.Clamp((int)MathF.Round(take.MidiAt(frame)), 0, 127) : -1;
            if (notes.Count > 0 && notes[^1].Note == note) notes[^1] = (note, notes[^1].Steps + 1);
            else notes.Add((note, 1));
        }
        return notes;
    }

    /// <summary>MML with o4 c as middle C (MIDI 60); longer notes are tied whole/half/... lengths.</summary>
    public static string BuildMml(WorldVoiceTake take, float bpm)
    {
        var mml = new StringBuilder();
        mml.Append('t').Append((int)MathF.Round(WorldVoiceGraphItemState.SanitizeBpm(bpm)));
        int octave = -1;
        foreach (var (note, steps) in Notes(take, bpm))
        {
            if (note >= 0 && note / 12 - 1 != octave)
            {
                octave = note / 12 - 1;
                mml.Append(" o").Append(octave);
            }
            string name = note < 0 ? "r" : NoteNames[note % 12];
            mml.Append(' ');
            bool first = true;
            // 16 sixteenths is a whole note (1), 8 a half (2), 4 a quarter, 2 an eighth, 1 a sixteenth.
            for (int rest = steps, size = 16; rest > 0; size /= 2)
            {
                for (; rest >= size; rest -= size)
                {
                    if (!first) mml.Append(note < 0 ? "" : "&");
                    mml.Append(name).Append(16 / size);
                    first = false;
                }
            }
        }
        return mml.ToString();
    }

    /// <summary>
    /// Writes the take as a MIDI file in the temp folder and returns its path; mml is the same
    /// notes as MML.
    /// </summary>
    public static string BuildMidiForFile(WorldVoiceTake take, float bpm, out string mml)
    {
        mml = BuildMml(take, bpm);
        var track = new List<byte>();
        int tempo = (int)(60000000 / WorldVoiceGraphItemState.SanitizeBpm(bpm));
        track.AddRange([0x00, 0xFF, 0x51, 0x03, (byte)(tempo >> 16), (byte)(tempo >> 8), (byte)tempo]);
        int pending = 0;
        foreach (var (note, steps) in Notes(take, bpm))
        {
            int ticks = steps * TicksPerBeat / 4;
            if (note < 0) { pending += ticks; continue; }
            WriteVarLength(track, pending);
            track.AddRange([0x90, (byte)note, 100]);
            WriteVarLength(track, ticks);
            track.AddRange([0x80, (byte)note, 0]);
            pending = 0;
        }
        WriteVarLength(track, pending);
        track.AddRange([0xFF, 0x2F, 0x00]);

        var file = new List<byte>();
        file.AddRange("MThd"u8.ToArray());
        file.AddRange([0, 0, 0, 6, 0, 0, 0, 1, TicksPerBeat >> 8, TicksPerBeat & 0xFF]);
        file.AddRange("MTrk"u8.ToArray());
        file.AddRange([(byte)(track.Count >> 24), (byte)(track.Count >> 16), (byte)(track.Count >> 8), (byte)track.Count]);
        file.AddRange(track);
        string path = Path.Combine(Path.GetTempPath(), $"voicegraph_{Guid.NewGuid():N}.mid");
        File.WriteAllBytes(path, file.ToArray());
        return path;
    }

    /// <summary>Moves the built MIDI file to destination and returns destination.</summary>
    public static string SaveMidi(string builtPath, string destination)
    {
        File.Move(builtPath, destination, overwrite: true);
        return destination;
    }

    private static void WriteVarLength(List<byte> bytes, int value)
    {
        // Seven bits a byte, highest first; every byte but the last has its top bit set.
        var groups = new Stack<byte>();
        groups.Push((byte)(value & 0x7F));
        while ((value >>= 7) > 0) groups.Push((byte)(0x80 | (value & 0x7F)));
        bytes.AddRange(groups);
    }
}
