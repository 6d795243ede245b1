/*
 * Saves a snapshot of the voice changer's most recent seconds into a new timestamped folder under
 * a given root. Save trims the input and output sample arrays to at most Seconds worth at their
 * end and writes them as two mono 16-bit WAV files. It then writes a pitch CSV limited to slots
 * overlapping the same frame window, plus a JSON file with clip, track and settings values. Clip
 * and track frame numbers are absolute counters, and SlotStartFrame converts slot positions into
 * them so the CSV lines up with the WAVs. I/O failures propagate to the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace PribeZa;

/// <summary>
/// ボイチェンの直近 約 5 秒 を、入力 WAV・出力 WAV・ピッチ CSV・情報 JSON として
/// 1 つのフォルダに書き出す。置き場所は vc_logs/。
/// </summary>
internal static class VoiceChangerClipLog
{
    /// <summary>1 件あたりの長さ (秒)。</summary>
    public const double Seconds = 5.0;

    public static string Directory(string settingDir) => Path.Combine(settingDir, "vc_logs");

    /// <summary>
    /// 書き出したフォルダのパスを返す。失敗は例外のまま上に出す。
    /// </summary>
    public static string Save(string root, DateTime now,
        float[] pre, float[] post, int available, in VoiceChangerClipInfo clip,
        ReadOnlySpan<VoiceChangerPitchSlot> slots, in VoiceChangerPitchTrackInfo track,
        IReadOnlyDictionary<string, object> settings)
    {
        // A missing rate falls back to 48000; then frames = min(available, 240000), and offset
        // skips older samples so the last frames of pre and post are written.
        int sr = clip.SampleRate > 0 ? clip.SampleRate : 48000;
        int frames = Math.Min(available, (int)(Seconds * sr));
        int offset = available - frames;
        // Absolute frame number of the first written sample, taking pre and post to end at
        // clip.EndFrame.
        long recentStart = clip.EndFrame - frames;

        string dir = Path.Combine(root,
            "vc_" + now.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture));
        // CreateDirectory also succeeds when the folder already exists.
        System.IO.Directory.CreateDirectory(dir);

        WriteWav(Path.Combine(dir, "input.wav"), pre, offset, frames, sr);
        WriteWav(Path.Combine(dir, "output.wav"), post, offset, frames, sr);

        // The CSV window [recentStart, clip.EndFrame) is the same span as the WAVs; the returned
        // row count goes into info.json.
        int written = WriteCsv(Path.Combine(dir, "pitch.csv"), slots, in track,
            recentStart, clip.EndFrame, sr, clip.LatencyFrames);
        WriteInfo(Path.Combine(dir, "info.json"), now, frames, sr, in clip, in track,
            written, settings);
        return dir;
    }

    /// <summary>
    /// スロット i の開始フレーム。最後のスロットが track.EndFrame で終わるように数える。
    /// </summary>
    public static long SlotStartFrame(int i, int count, in VoiceChangerPitchTrackInfo track)
        => track.EndFrame - (long)(count - i) * track.SlotFrames;

    /// <summary>切り出し窓に掛かった行だけを書く。戻り値は書いた行数 (情報用)。</summary>
    static int WriteCsv(string path, ReadOnlySpan<VoiceChangerPitchSlot> slots,
        in VoiceChangerPitchTrackInfo track,
        long clipStart, long clipEnd, int sr, int latencyFrames)
    {
        StringBuilder sb = new();
        // The header lists 22 columns, and the Append chain below writes the same 22 in the same
        // order; a new column needs both changed.
        sb.Append("time_s,pitch_hz,note,cents,confidence,judgement,reason,activity,path,origin,")
          .Append("fresh,unsupported,analysed,cmndf_depth,mark_score,tracking,marks_periodic,pitchless,")
          .Append("alt_as_noise,aperiodic_state,legacy_aperiodic,output_time_s\n");

        // Invariant culture keeps '.' as the decimal mark, so numbers never contain a comma.
        CultureInfo inv = CultureInfo.InvariantCulture;
        float previous = 0f;
        int written = 0;
        for (int i = 0; i < slots.Length; i++)
        {
            VoiceChangerPitchSlot s = slots[i];
            // Confidence is evaluated for every slot, including those outside the window, because
            // each evaluation depends on the previous slot's pitch; filtering first would change
            // the first rows' values.
            float confidence = VoiceChangerPitchConfidence.Evaluate(in s, previous);
            string reason = VoiceChangerPitchConfidence.Reason(in s, previous);
            previous = s.HasPitch ? s.PitchHz : 0f;

            long start = SlotStartFrame(i, slots.Length, in track);
            // A slot is kept if any part of it overlaps the window, so the first row's time can be
            // negative. E.g. track.EndFrame 10000 and 4 slots of 480: slot 0 spans 8080..8560, and
            // with clipStart 8200 it is kept at -120 / 48000 = -0.0025 s.
            if (start + track.SlotFrames <= clipStart || start >= clipEnd) continue;

            double inputSeconds = (double)(start - clipStart) / sr;
            string note = "";
            int cents = 0;
            if (s.HasPitch && VoiceChangerScopePainter.TryNoteName(s.PitchHz, out string n, out int c))
            {
                note = n;
                cents = c;
            }
            sb.Append(inputSeconds.ToString("0.000", inv)).Append(',')
              .Append(s.HasPitch ? s.PitchHz.ToString("0.0", inv) : "").Append(',')
              .Append(note).Append(',')
              .Append(note.Length > 0 ? cents.ToString(inv) : "").Append(',')
              .Append(confidence >= 0 ? confidence.ToString("0.00", inv) : "").Append(',')
              .Append(Judgement(confidence)).Append(',')
              .Append(reason).Append(',')
              .Append(s.HasState ? s.Activity switch
              { 2 => "voiced", 1 => "unvoiced", _ => "silence" } : "").Append(',')
              .Append(s.HasState ? s.Path switch
              { VoiceChangerPath.Psola => "psola", VoiceChangerPath.Consonant => "consonant", _ => "off" } : "").Append(',')
              .Append(s.HasState ? s.Origin switch
              { 1 => "threshold", 2 => "fallback",
                3 => "stale", _ => "none" } : "").Append(',')
              .Append(Bit(in s, (s.Flags & 1) != 0)).Append(',')
              .Append(Bit(in s, (s.Flags & 2) != 0)).Append(',')
              .Append(Bit(in s, (s.Flags & 4) != 0)).Append(',')
              .Append(s.HasState ? s.CmndfDepth.ToString("0.000", inv) : "").Append(',')
              .Append(s.HasState ? s.MarkScore.ToString("0.000", inv) : "").Append(',')
              .Append(Bit(in s, s.Has(32))).Append(',')
              .Append(Bit(in s, s.Has(16))).Append(',')
              .Append(Bit(in s, s.Has(4))).Append(',')
              .Append(Bit(in s, s.Has(8))).Append(',')
              .Append(Bit(in s, s.Has(64))).Append(',')
              .Append(Bit(in s, s.Has(128))).Append(',')
              .Append((inputSeconds + (double)latencyFrames / sr).ToString("0.000", inv)).Append('\n');
            written++;
        }
        // Written as UTF-8 without a byte order mark.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        return written;
    }

    /// <summary>状態つき記録でない古い記録の欄は空にする。</summary>
    static string Bit(in VoiceChangerPitchSlot s, bool on) => !s.HasState ? "" : on ? "1" : "0";

    /// <summary>
    /// Judge results not listed here give an empty column.
    /// </summary>
    static string Judgement(float c) => VoiceChangerPitchConfidence.Judge(c) switch
    {
        VoiceChangerPitchJudgement.Good => "good",
        VoiceChangerPitchJudgement.Doubtful => "doubtful",
        VoiceChangerPitchJudgement.Bad => "bad",
        VoiceChangerPitchJudgement.Unknown => "unknown",
        _ => "",
    };

    /// <summary>
    /// 録音の条件と settings の値をそのまま JSON に書く。
    /// </summary>
    static void WriteInfo(string path, DateTime now, int frames, int sr,
        in VoiceChangerClipInfo clip, in VoiceChangerPitchTrackInfo track,
        int slotsWritten, IReadOnlyDictionary<string, object> settings)
    {
        using FileStream stream = File.Create(path);
        using Utf8JsonWriter w = new(stream, new JsonWriterOptions
        {
            Indented = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        });
        // trackMatchesAudio is true only when the clip and the pitch track carry the same epoch.
        w.WriteStartObject();
        w.WriteString("kind", "syncue-voice-changer-clip");
        w.WriteNumber("formatVersion", 1);
        w.WriteString("recordedAt", now.ToString("o", CultureInfo.InvariantCulture));
        w.WriteNumber("sampleRate", sr);
        w.WriteNumber("frames", frames);
        w.WriteNumber("seconds", Math.Round((double)frames / sr, 3));
        w.WriteNumber("latencyFrames", clip.LatencyFrames);
        w.WriteString("outputNote", "output.wav は input.wav より latencyFrames だけ遅れている (同じ時刻に callback を通った音)");
        w.WriteNumber("slotFrames", track.SlotFrames);
        w.WriteNumber("slots", slotsWritten);
        w.WriteBoolean("pitchStateAvailable", track.StateAvailable);
        w.WriteNumber("epoch", clip.Epoch);
        bool matched = clip.Epoch == track.Epoch;
        w.WriteBoolean("trackMatchesAudio", matched);
        w.WriteNumber("clipEndFrame", clip.EndFrame);
        w.WriteNumber("trackEndFrame", track.EndFrame);
        w.WriteStartObject("settings");
        // Values are written by runtime type: bool and whole numbers as JSON literals, float and
        // double rounded to 4 decimals, null as null, anything else as an invariant-culture
        // string.
        foreach ((string key, object? value) in settings)
        {
            switch (value)
            {
                case null: w.WriteNull(key); break;
                case bool b: w.WriteBoolean(key, b); break;
                case int i: w.WriteNumber(key, i); break;
                case long l: w.WriteNumber(key, l); break;
                case float f: w.WriteNumber(key, Math.Round(f, 4)); break;
                case double d: w.WriteNumber(key, Math.Round(d, 4)); break;
                default: w.WriteString(key, Convert.ToString(value, CultureInfo.InvariantCulture)); break;
            }
        }
        w.WriteEndObject();
        w.WriteEndObject();
    }

    /// <summary>
    /// float [-1..1] を 16-bit モノラル PCM の WAV で書く。範囲外は切り詰め、非数は 0 にする。
    /// </summary>
    static void WriteWav(string path, float[] samples, int offset, int frames, int sampleRate)
    {
        using FileStream stream = File.Create(path);
        using BinaryWriter w = new(stream);
        int dataBytes = frames * 2;
        w.Write(Encoding.ASCII.GetBytes("RIFF"));
        // RIFF size is the file length minus 8: the 36 header bytes that follow plus the data;
        // BinaryWriter writes these ints little-endian, as WAV requires.
        w.Write(36 + dataBytes);
        w.Write(Encoding.ASCII.GetBytes("WAVE"));
        w.Write(Encoding.ASCII.GetBytes("fmt "));
        w.Write(16);
        w.Write((short)1); // PCM
        w.Write((short)1); // mono
        w.Write(sampleRate);
        // Byte rate is rate * 2 and block align 2, since each mono frame is one 16-bit sample.
        w.Write(sampleRate * 2);
        w.Write((short)2);
        w.Write((short)16);
        w.Write(Encoding.ASCII.GetBytes("data"));
        w.Write(dataBytes);
        // At least 2 bytes so the array is never empty; only frames * 2 bytes are written, so zero
        // frames gives an empty data chunk.
        byte[] data = new byte[Math.Max(2, frames * 2)];
        for (int i = 0; i < frames; i++)
        {
            float s = samples[offset + i];
            if (!float.IsFinite(s)) s = 0;
            // Clamping to ±1 and scaling by 32767 gives -32767..32767; MathF.Round rounds halves
            // to even. E.g. -0.5 gives -16384, stored as low byte 0x00 then high byte 0xC0.
            int v = (int)MathF.Round(Math.Clamp(s, -1f, 1f) * 32767f);
            data[2 * i] = (byte)v;
            data[2 * i + 1] = (byte)(v >> 8);
        }
        w.Write(data, 0, frames * 2);
    }
}
