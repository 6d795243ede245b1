using System;

namespace PribeZa;

/// <summary>
/// The pure standard-int-stereo upmix/fold maps between the song's PCM and the running
/// program's channel count, given an explicit <c>(songChannels, programChannels)</c> pair.
/// Also records which program channel receives the song's left/right when observed by a
/// one-frame impulse, so the send can route by the program channel indices 0/1.
/// </summary>
internal readonly struct BgmFollowChannelPlan
{
    public BgmFollowChannelPlan(int songChannels, int programChannels, int sendChannels,
        BgmFollowPcmKind kind, float m0, float m1, float m2, float m3)
    {
        SongChannels = songChannels;
        ProgramChannels = programChannels;
        SendChannels = sendChannels;
        PcmKind = kind;
        M0 = m0;
        M1 = m1;
        M2 = m2;
        M3 = m3;
    }

    public int SongChannels { get; }
    public int ProgramChannels { get; }
    public int SendChannels { get; }
    public BgmFollowPcmKind PcmKind { get; }

    /// <summary>M[0,0]: song L routed to sender return 0.</summary>
    public float M0 { get; }
    /// <summary>M[0,1]: song R routed to sender return 0.</summary>
    public float M1 { get; }
    /// <summary>M[1,0]: song L routed to sender return 1.</summary>
    public float M2 { get; }
    /// <summary>M[1,1]: song R routed to sender return 1.</summary>
    public float M3 { get; }

    /// <summary>False when the observed impulse routing is not a supported pattern.</summary>
    public bool IsValid => PcmKind != BgmFollowPcmKind.None;

    /// <summary>PCM channels on the singing render: 1 mono, 2 stereo-preserved, 1 downmix.</summary>
    public int PcmChannels => PcmKind == BgmFollowPcmKind.Stereo ? 2 : 1;

    public void CopyMatrix(Span<float> dst)
    {
        dst[0] = M0;
        dst[1] = M1;
        dst[2] = M2;
        dst[3] = M3;
    }

    public bool SameAs(in BgmFollowChannelPlan o)
        => SongChannels == o.SongChannels && ProgramChannels == o.ProgramChannels
           && SendChannels == o.SendChannels && PcmKind == o.PcmKind
           && M0 == o.M0 && M1 == o.M1 && M2 == o.M2 && M3 == o.M3;
}

internal static class BgmFollowChannelMap
{
    public const int MaxSongChannels = 2;
    public const int MaxChannels = 64;

    /// <summary>
    /// Builds the per-program-channel routing maps from one-frame impulses: which program
    /// channels carry the song's L and R, the fold-down kind, and the scalar matrix M[k,c]
    /// from the send weights and ring weights for returns 0/1.
    /// Reason-coded: song-channels / program-channels / send-channels / layout.
    /// </summary>
    public static bool TryBuild(int songChannels, int programChannels, int sendChannels,
        out BgmFollowChannelPlan plan, out string reason)
    {
        plan = default;
        if (songChannels is < 1 or > MaxSongChannels) { reason = "song-channels"; return false; }
        if (programChannels is < 1 or > MaxChannels) { reason = "program-channels"; return false; }
        if (sendChannels is < 1 or > MaxChannels) { reason = "send-channels"; return false; }

        int s = songChannels;
        int p = programChannels;
        int q = sendChannels;
        // The rows are laid out as [programChannel*2 + songChannel] with a fixed stride of 2, even
        // for a mono song. The second slot stays 0 from Clear, which Classify and PcmChannelOf
        // rely on.
        Span<float> rows = stackalloc float[MaxChannels * MaxSongChannels];
        rows.Clear();
        float[] frame = new float[s];
        for (int probe = 0; probe < p; probe++)
        for (int ch = 0; ch < s; ch++)
        {
            Array.Clear(frame);
            frame[ch] = 1f;
            // Each probe feeds a unit impulse on one song channel and records what program channel
            // `probe` receives. The result is the converter's own map, so the plan follows it
            // exactly.
            rows[probe * 2 + ch] = NativeBgmProgramConverter.Map(frame, 0, s, p, probe);
        }

        var kind = Classify(rows, s, p);
        if (kind == BgmFollowPcmKind.None) { reason = "layout"; return false; }

        float m0 = 0f, m1 = 0f, m2 = 0f, m3 = 0f;
        for (int c = 0; c < p; c++)
        {
            // Program channels that receive neither song channel are skipped. Every other channel
            // adds its ring/send weight to the L or R column.
            int channel = PcmChannelOf(kind, rows, c);
            if (channel < 0) continue;
            for (int k = 0; k < 2; k++)
            {
                float v = 0f;
                for (int u = 0; u < q; u++)
                    v += RingWeight(q, k, u) * SendWeight(p, q, u, c);
                if (k == 0)
                {
                    if (channel == 0) m0 += v; else m1 += v;
                }
                else if (channel == 0) m2 += v;
                else m3 += v;
            }
        }

        plan = new BgmFollowChannelPlan(s, p, q, kind, m0, m1, m2, m3);
        reason = "";
        return true;
    }

    /// <summary>S[u,o]: identity when the counts match, 1 for a mono program, otherwise
    /// 1/count for the program channels with o mod q == u; else 0.</summary>
    public static float SendWeight(int programChannels, int sendChannels, int u, int o)
    {
        if (u < 0 || u >= sendChannels || o < 0 || o >= programChannels) return 0f;
        if (programChannels == sendChannels)
            return u == o ? 1f : 0f;
        if (programChannels == 1)
            return 1f;
        if (o % sendChannels != u) return 0f;
        int count = 0;
        // count is the number of program channels that share send u modulo q. For example, with
        // p=6, q=4: send 0 gets channels 0 and 4, so each weighs 1/2, while send 2 gets only
        // channel 2, so it weighs 1.
        for (int channel = u; channel < programChannels; channel += sendChannels) count++;
        return count > 0 ? 1f / count : 0f;
    }

    /// <summary>The ring matrix R[k,u]: send 0 → return 0, send 1 → return 1;
    /// a single send feeds both returns.</summary>
    public static float RingWeight(int sendChannels, int k, int u)
    {
        if (k is < 0 or > 1 || u < 0 || u >= sendChannels) return 0f;
        // A single send feeds both returns at weight 1.
        if (sendChannels < 2) return 1f;
        return u == k ? 1f : 0f;
    }

    /// <summary>PCM fold coefficient for row j and song channel c.</summary>
    public static float PcmRowWeight(BgmFollowPcmKind kind, int j, int c)
        => kind switch
        {
            BgmFollowPcmKind.Mono => j == 0 && c == 0 ? 1f : 0f,
            BgmFollowPcmKind.Downmix => j == 0 && (c == 0 || c == 1) ? 0.5f : 0f,
            BgmFollowPcmKind.Stereo => j == c && (c == 0 || c == 1) ? 1f : 0f,
            _ => 0f,
        };

    /// <summary>Folds the song's PCM into <paramref name="dst"/> as 16-bit samples: mono,
    /// downmix to one channel, or stereo preserved.</summary>
    public static void Fold(float[] source, int srcOffset, int frames, int songChannels,
        BgmFollowPcmKind kind, Span<short> dst)
    {
        switch (kind)
        {
            case BgmFollowPcmKind.Mono:
                // dst must hold frames samples for Mono and Downmix, and frames*2 for Stereo. The
                // source stride is always songChannels.
                for (int frame = 0; frame < frames; frame++)
                    dst[frame] = ToInt16(NativeBgmProgramConverter.MainSample(
                        source, srcOffset + frame * songChannels, 1, 1, 0));
                return;
            case BgmFollowPcmKind.Stereo:
                for (int frame = 0; frame < frames; frame++)
                {
                    int off = srcOffset + frame * songChannels;
                    dst[frame * 2] = ToInt16(NativeBgmProgramConverter.MainSample(source, off, 2, 2, 0));
                    dst[frame * 2 + 1] = ToInt16(NativeBgmProgramConverter.MainSample(source, off, 2, 2, 1));
                }
                return;
            case BgmFollowPcmKind.Downmix:
                for (int frame = 0; frame < frames; frame++)
                    dst[frame] = ToInt16(NativeBgmProgramConverter.MainSample(
                        source, srcOffset + frame * songChannels, 2, 1, 0));
                return;
            default:
                // None and any unknown kind throw, so callers must check IsValid before folding.
                throw new ArgumentOutOfRangeException(nameof(kind));
        }
    }

    public static short ToInt16(float v)
    {
        // NaN maps to silence. Values outside the range saturate after rounding, so 32767.6
        // becomes 32767 and not a wrapped negative value.
        if (float.IsNaN(v)) return 0;
        float r = MathF.Round(v);
        if (r > 32767f) return 32767;
        if (r < -32768f) return -32768;
        return (short)r;
    }

    /// <summary>Classify the song's matrix rows across the exact program map.</summary>
    private static BgmFollowPcmKind Classify(ReadOnlySpan<float> rows, int s, int p)
    {
        bool perfect1 = false;
        bool perfect2 = false;
        bool split = false;
        bool uniform = false;
        bool bad = false;
        for (int c = 0; c < p; c++)
        {
            float a = rows[c * 2];
            float b = s >= 2 ? rows[c * 2 + 1] : 0f;
            // Silent program channels do not affect the verdict. Any non-silent channel with a
            // gain other than 1, or a 0.5/0.5 pair, marks the layout unsupported.
            if (a == 0f && b == 0f) continue;
            if (s == 1 && a == 1f) perfect1 = true;
            else if (s == 2 && a == 0.5f && b == 0.5f) perfect2 = true;
            else if (s == 2 && a == 1f && b == 0f) split = true;
            else if (s == 2 && a == 0f && b == 1f) uniform = true;
            else bad = true;
        }
        if (bad) return BgmFollowPcmKind.None;
        if (s == 1) return perfect1 ? BgmFollowPcmKind.Mono : BgmFollowPcmKind.None;
        // Downmix requires every non-silent channel to be an even 0.5/0.5 mix, with no pure L or R
        // channel alongside.
        if (perfect2 && !split && !uniform) return BgmFollowPcmKind.Downmix;
        // Stereo requires at least one pure-L and at least one pure-R channel and no mixed
        // channel. A layout that carries only L, or only R, is rejected.
        if (!perfect2 && split && uniform) return BgmFollowPcmKind.Stereo;
        return BgmFollowPcmKind.None;
    }

    private static int PcmChannelOf(BgmFollowPcmKind kind, ReadOnlySpan<float> rows, int c)
    {
        float l = rows[c * 2];
        float r = rows[c * 2 + 1];
        if (l == 0f && r == 0f) return -1;
        // In a Downmix plan every carrying channel maps to column 0, even though both a and b are
        // nonzero.
        return kind == BgmFollowPcmKind.Stereo && r != 0f ? 1 : 0;
    }
}
