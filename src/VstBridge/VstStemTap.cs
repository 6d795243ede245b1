using PribeZa.VoiceChanger;
using System.Diagnostics;

namespace PribeZa.VstBridge;

/// <summary>
/// Taps mic, BGM, and member streams into each connected VST&#8217;s stem ring, by the track each
/// session declares. Lanes are snapshotted once per tick.
/// </summary>
public sealed class VstStemTap
{
    private static VstStemTap? instance;
    public static VstStemTap Instance => instance ??= new();

    private readonly object laneSyncLock = new();
    private readonly object slotLock = new();

    /// <summary>
    /// Counts all lanes, mic included. A value of zero makes BeginTick and WriteMicInput return at
    /// once.
    /// </summary>
    private volatile int laneCount;

    /// <summary>Count of lanes on tracks other than mic.</summary>
    private volatile int mixerLaneCount;

    /// <summary>
    /// Replaced as a whole array under laneSyncLock and never changed in place, so the audio
    /// threads can read it without a lock.
    /// </summary>
    private Lane[][] lanesByTrack = CreateEmptyLanes();
    /// <summary>
    /// Copy-on-write: readers use it without a lock, and writers publish a new dictionary under
    /// slotLock.
    /// </summary>
    private Dictionary<string, int> memberSlotByName = new(StringComparer.Ordinal);

    // ── Tick-local state ──
    private Lane[][] tickLanes = CreateEmptyLanes();
    private float tickMasterVolume = 1f;

    /// <summary>
    /// Sessions driven by the native tap. They keep their routing slot for rebuilds but have no
    /// lanes and contribute nothing to the mixer count.
    /// </summary>
    private HashSet<VstBridgeSession> nativeOwned = new();

    /// <summary>Last published stem sessions.</summary>
    private VstBridgeSession[] lastStemSessions = Array.Empty<VstBridgeSession>();

    private bool suppressWrites;
    /// <summary>
    /// Set to 1 while a tick, or a mic write, is writing. WaitForWritersIdle reads these flags
    /// together with the epochs.
    /// </summary>
    private int tickActive;
    private int micActive;

    /// <summary>
    /// Bumped when a tick's writes complete.
    /// </summary>
    private int tickEpoch;

    private int micEpoch;

    private readonly ChannelStrip micStrip = new();
    private volatile PlateReverb? micReverb;
    private volatile float micReverbSend;
    private float[] micScratch = Array.Empty<float>();
    private float[] silenceBuffer = Array.Empty<float>();
    private long micStemSerial;
    private volatile int micObservedSampleRate;

    /// <summary>
    /// Stream names with fixed meaning that never get a member slot.
    /// </summary>
    private static readonly HashSet<string> ReservedStreamNames = new(StringComparer.Ordinal)
    {
        "local", "bgm", "bgm_guide", "bgm_test",
        "mic", "reverb", "sfx", "click",
        "chime",
    };

    /// <summary>
    /// A connected VST&#8217;s ring on one track, with its per-source conversion state.
    /// </summary>
    private sealed class Lane
    {
        public Lane(VstBridgeSession session, int track, uint ringSampleRate, uint ringChannels, uint ringCapacityFrames)
        {
            Session = session;
            Track = track;
            RingSampleRate = ringSampleRate;
            RingChannels = ringChannels;
            RingCapacityFrames = ringCapacityFrames;
        }

        /// <summary>
        /// Whether the ring still needs its silence prefill before the first write.
        /// </summary>
        public bool NeedsPrefill = true;

        public VstBridgeSession Session { get; }
        public int Track { get; }
        public uint RingSampleRate { get; }
        public uint RingChannels { get; }
        public uint RingCapacityFrames { get; }

        /// <summary>Fractional input-frame position carried between this lane&#8217;s writes.</summary>
        public double ResamplePosition;

        /// <summary>This tick&#8217;s input frames, for padding the lane up to the request.</summary>
        public int InputFramesThisTick;

        /// <summary>Track-rate conversion buffer, grown on demand.</summary>
        public float[] ConvertBuffer = Array.Empty<float>();
    }

    private VstStemTap()
    {
    }

    private static Lane[][] CreateEmptyLanes()
    {
        var lanes = new Lane[VstTrack.TrackCount][];
        for (int i = 0; i < lanes.Length; i++)
        {
            lanes[i] = Array.Empty<Lane>();
        }
        return lanes;
    }

    public bool IsActive => laneCount > 0;
    public bool HasMixerLanes => mixerLaneCount > 0;

    /// <summary>
    /// While set, nothing is written.
    /// </summary>
    public void SetSuppressWrites(bool suppress)
    {
        suppressWrites = suppress;
    }

    /// <summary>
    /// Rebuilds lanes from connected sessions and their learned tracks.
    /// </summary>
    public void SyncLanes(IReadOnlyList<VstBridgeSession> stemSessions)
    {
        lock (laneSyncLock)
        {
            var snapshot = new VstBridgeSession[stemSessions.Count];
            for (int i = 0; i < snapshot.Length; i++)
            {
                snapshot[i] = stemSessions[i];
            }
            Volatile.Write(ref lastStemSessions, snapshot);
            RebuildLanesLocked();
        }
    }

    /// <summary>
    /// Sets the sessions the native tap drives; they get no lanes.
    /// </summary>
    public void SetNativeOwned(IEnumerable<VstBridgeSession> sessions)
    {
        lock (laneSyncLock)
        {
            Volatile.Write(ref nativeOwned, new HashSet<VstBridgeSession>(sessions));
            RebuildLanesLocked();
        }
    }

    public bool IsNativeOwned(VstBridgeSession session) => Volatile.Read(ref nativeOwned).Contains(session);

    internal VstBridgeSession[] StemSessionsSnapshot => Volatile.Read(ref lastStemSessions);

    /// <summary>
    /// Blocks until any write that was in progress before the call has finished, so a caller can
    /// safely release the audio it hands to the stem ring. Returns false on timeout.
    /// </summary>
    public bool WaitForWritersIdle(int timeoutMs)
    {
        Interlocked.MemoryBarrier();

        bool tickBusy = Volatile.Read(ref tickActive) != 0;
        bool micBusy = Volatile.Read(ref micActive) != 0;
        int initialTickEpoch = Volatile.Read(ref tickEpoch);
        int initialMicEpoch = Volatile.Read(ref micEpoch);
        long deadline = Environment.TickCount64 + Math.Max(0, timeoutMs);
        // It keeps waiting only while a writer that was busy at entry is still on that same pass.
        // A later tick bumps the epoch and ends the wait, so new writers never extend it.
        while ((tickBusy && Volatile.Read(ref tickEpoch) == initialTickEpoch && Volatile.Read(ref tickActive) != 0) ||
               (micBusy && Volatile.Read(ref micEpoch) == initialMicEpoch && Volatile.Read(ref micActive) != 0))
        {
            if (Environment.TickCount64 >= deadline)
            {
                return false;
            }
            Thread.Sleep(1);
        }

        return true;
    }

    private void RebuildLanesLocked()
    {
        var oldLanes = Volatile.Read(ref lanesByTrack);
        var newLanes = CreateEmptyLanes();
        int mixLaneCount = 0;
        int fanoutLaneCount = 0;
        var owned = Volatile.Read(ref nativeOwned);

        // Mix-track sessions and out-of-range tracks get no lane, and neither do sessions without
        // a ring format.
        foreach (var session in lastStemSessions)
        {
            int track = session.Track;
            if (track <= VstTrack.Mix || track >= VstTrack.TrackCount)
            {
                continue;
            }
            if (owned.Contains(session))
            {
                continue;
            }
            var format = session.GetStemRingFormat();
            if (format == null)
            {
                continue;
            }

            // Reusing the old lane keeps its resample position, prefill state and buffer. A
            // session that moved tracks gets a new lane that is prefilled again.
            var existing = FindLane(oldLanes, session, track);
            var lane = existing ?? new Lane(session, track, format.Value.Item1, format.Value.Item2, format.Value.Item3);
            var trackLanes = newLanes[track];
            Array.Resize(ref trackLanes, trackLanes.Length + 1);
            trackLanes[trackLanes.Length - 1] = lane;
            newLanes[track] = trackLanes;
            mixLaneCount++;
            if (track != VstTrack.Mic)
            {
                fanoutLaneCount++;
            }
        }

        Volatile.Write(ref lanesByTrack, newLanes);
        laneCount = mixLaneCount;
        mixerLaneCount = fanoutLaneCount;
    }

    private static Lane? FindLane(Lane[][] lanes, VstBridgeSession session, int track)
    {
        if (track < 0 || track >= lanes.Length)
        {
            return null;
        }
        foreach (var lane in lanes[track])
        {
            if (ReferenceEquals(lane.Session, session))
            {
                return lane;
            }
        }
        return null;
    }

    // ── Member slot registry ──

    public int AssignMemberSlot(string name)
    {
        // The fast path reads without the lock. The name is looked up again under the lock because
        // another thread may have added it in between.
        if (Volatile.Read(ref memberSlotByName).TryGetValue(name, out int existing))
        {
            return existing;
        }

        lock (slotLock)
        {
            var map = Volatile.Read(ref memberSlotByName);
            if (map.TryGetValue(name, out existing))
            {
                return existing;
            }
            // Index 0 stays unused so the array can be indexed by slot directly.
            Span<bool> used = stackalloc bool[VstTrack.MemberSlotCount + 1];
            foreach (var kv in map)
            {
                if (kv.Value >= 1 && kv.Value <= VstTrack.MemberSlotCount)
                {
                    used[kv.Value] = true;
                }
            }
            int freeSlot = -1;
            for (int slot = 1; slot <= VstTrack.MemberSlotCount; slot++)
            {
                if (!used[slot])
                {
                    freeSlot = slot;
                    break;
                }
            }

            // Once all 64 slots are taken, the name is stored with -1, and ResolveTrack then drops
            // that stream.
            var next = new Dictionary<string, int>(map, StringComparer.Ordinal) { [name] = freeSlot };
            Volatile.Write(ref memberSlotByName, next);
            return freeSlot;
        }
    }

    /// <summary>
    /// Reserves stable member lanes before a mixer connects. Repeated calls preserve existing names.
    /// </summary>
    public void EnsureMemberSlots(ReadOnlySpan<string> memberNames)
    {
        foreach (string name in memberNames)
        {
            if (!string.IsNullOrEmpty(name) && !ReservedStreamNames.Contains(name))
            {
                AssignMemberSlot(name);
            }
        }
    }

    public Dictionary<string, int> GetMemberSlotSnapshot() => Volatile.Read(ref memberSlotByName);

    /// <summary>
    /// Clears the name-to-slot reservations, so the next start numbers members fresh.
    /// </summary>
    public void ResetMemberSlots()
    {
        lock (slotLock)
        {
            Volatile.Write(ref memberSlotByName, new Dictionary<string, int>(StringComparer.Ordinal));
        }
    }

    /// <summary>
    /// Returns false when nothing should be written this tick. When it returns true, the caller
    /// must call EndTick so tickActive is cleared.
    /// </summary>
    public bool BeginTick(int requestFrames)
    {
        if (laneCount == 0)
        {
            return false;
        }
        if (suppressWrites)
        {
            return false;
        }
        if (requestFrames <= 0)
        {
            return false;
        }
        if (!AudioEngine.Instance.IsMonitorVst)
        {
            return false;
        }

        Interlocked.Exchange(ref tickActive, 1);
        // The lanes are read once here, so a rebuild during the tick does not change which rings
        // this tick writes to.
        tickLanes = Volatile.Read(ref lanesByTrack);
        tickMasterVolume = MyWaveProvider.GetMasterOutputVolume(AudioRoleId.Monitor);
        // Mic lanes are skipped because they are filled by the microphone callback, not by the
        // tick.
        for (int t = VstTrack.Bgm; t < VstTrack.TrackCount; t++)
        {
            foreach (var lane in tickLanes[t])
            {
                lane.InputFramesThisTick = 0;
            }
        }
        return true;
    }

    /// <summary>
    /// Writes a source&#8217;s samples to its track, scaled by its volume and the monitor&#8217;s
    /// master volume.
    /// </summary>
    public void WriteStream(string streamName, short[] samples, int channels, float volume)
    {
        if (samples.Length == 0 || channels <= 0)
        {
            return;
        }
        int track = ResolveTrack(streamName);
        if (track < 0)
        {
            return;
        }
        var lanes = tickLanes[track];
        if (lanes.Length == 0)
        {
            return;
        }

        int inputFrames = samples.Length / channels;
        // The volume is applied through the gain. ReadSourceSample later divides by 32768, so the
        // samples come out at unit scale.
        float gain = volume * tickMasterVolume;
        foreach (var lane in lanes)
        {
            ConvertAndWrite(lane, samples, null, inputFrames, channels, gain, AudioMixer.SampleRate);
            lane.InputFramesThisTick += inputFrames;
        }
    }

    /// <summary>
    /// Pads every non-mic lane with silence up to the request. Mic carries its real microphone
    /// callback count.
    /// </summary>
    public void EndTick(int requestFrames)
    {
        for (int track = VstTrack.Bgm; track < VstTrack.TrackCount; track++)
        {
            foreach (var lane in tickLanes[track])
            {
                int shortfall = requestFrames - lane.InputFramesThisTick;
                if (shortfall <= 0)
                {
                    continue;
                }
                // Writing silence keeps every ring moving one request per tick, even when a source
                // has nothing to send.
                ConvertAndWrite(lane, null, null, shortfall, 1, 0f, AudioMixer.SampleRate);
            }
        }
        Volatile.Write(ref tickActive, 0);
        // The epoch is increased after tickActive is cleared, and a waiter watches both of them.
        Interlocked.Increment(ref tickEpoch);
    }

    private int ResolveTrack(string streamName)
    {
        if (streamName.Length == 0)
        {
            return -1;
        }
        // "bgm" is the only reserved name that maps to a track. The other reserved names are never
        // written.
        if (string.Equals(streamName, "bgm", StringComparison.Ordinal))
        {
            return VstTrack.Bgm;
        }
        if (ReservedStreamNames.Contains(streamName))
        {
            return -1;
        }
        if (!Volatile.Read(ref memberSlotByName).TryGetValue(streamName, out int slot))
        {
            // An unknown stream name takes a slot the first time it is written, so members get
            // numbers in the order they are first heard.
            slot = AssignMemberSlot(streamName);
        }
        if (slot < 1)
        {
            return -1;
        }
        return VstTrack.MemberBase + (slot - 1);
    }

    // ── Local microphone DSP → mic lane ──

    /// <summary>
    /// Loads the local-mic strip parameters and creates or refreshes the mic stem reverb.
    /// </summary>
    public void EnsureMicStemDsp()
    {
        AppSetting app = AppSetting.Instance;
        AppSetting.SessionSetting setting = app.sessionSetting;
        micStrip.SetParams(ChannelStripSettings.BuildParams(
            setting.micChannelStrip, true));

        float toMonitor = Math.Clamp(setting.micReverbSendToMonitor, 0f, 1f);
        micReverbSend = toMonitor;

        // Recreate the long-lived engine when the rate is wrong.
        int observed = micObservedSampleRate;
        PlateReverb? reverb = micReverb;
        // The plate is built for one sample rate, so a change in the microphone rate causes it to
        // be rebuilt; with the monitor reverb off it is dropped.
        if (reverb != null && (reverb.SampleRate != observed || setting.monitorReverb.enabled != true))
        {
            micReverb = null;
            reverb = null;
        }

        // No plate is ever built for a send with nothing routed to it.
        var roomReverb = setting.monitorReverb;
        if (reverb == null && observed > 0 &&
            toMonitor > 0f &&
            roomReverb.enabled == true)
        {
            var plate = new PlateReverb(observed);
            // The plate is run on silence and then reset before use. It is built only when the
            // monitor reverb is on and the send is above zero.
            for (int i = 0; i < 64; i++)
            {
                plate.ProcessFrame(0f, out _, out _);
            }
            plate.Reset();
            reverb = plate;
            micReverb = plate;
        }

        if (reverb != null)
        {
            // DSP settings are refreshed here, beside the strip.
            var reverbParams = MicStemReverbParams(app);
            reverb.SetDecaySeconds(reverbParams.decaySeconds);
            reverb.SetDamping(reverbParams.damping);
            reverb.SetBandwidth(reverbParams.bandwidth);
            reverb.SetPreDelayMs(reverbParams.preDelayMs);
        }
    }

    /// <summary>
    /// Resolves the mic stem reverb parameters from the monitor reverb and the local stream&#8217;s
    /// reverb settings, clamped to range.
    /// </summary>
    internal static (bool enabled, float sendToMonitor, float decaySeconds, float damping, float bandwidth, float preDelayMs)
        MicStemReverbParams(AppSetting app)
    {
        AppSetting.SessionSetting session = app.sessionSetting;
        var monitor = session.monitorReverb;
        var resolved = ChannelStripSettings.ResolveStreamReverb(app, "local", monitor);
        var send = session.micReverbSendToMonitor;
        return (
            monitor.enabled == true,
            Math.Clamp(send, 0f, 1f),
            Math.Clamp(resolved.Item1, 0.2f, 12f),
            Math.Clamp(resolved.Item2, 0f, 0.95f),
            Math.Clamp(resolved.Item3, 0.05f, 1f),
            Math.Clamp(resolved.Item4, 0f, 190f));
    }

    /// <summary>
    /// Writes the local microphone to the mic lane including the strip and reverb send.
    /// </summary>
    public void WriteMicInput(float[] interleaved, int frames, int channels, int sourceSampleRate,
        bool muted, float micVolume)
    {
        if (frames <= 0 || channels <= 0)
        {
            return;
        }
        if (laneCount == 0)
        {
            return;
        }
        if (suppressWrites)
        {
            return;
        }

        Interlocked.Exchange(ref micActive, 1);
        try
        {
            // Reads the current lanes rather than tickLanes, because this runs on the microphone
            // callback and not inside a tick.
            var lanes = Volatile.Read(ref lanesByTrack)[VstTrack.Mic];
            if (lanes.Length == 0)
            {
                return;
            }

            // The rate is recorded here so the next EnsureMicStemDsp builds the plate at this
            // rate.
            micObservedSampleRate = sourceSampleRate;
            var processed = ProcessMicStem(interleaved, frames, channels, sourceSampleRate, muted, micVolume);

            if (processed != null)
            {
                // This same buffer goes to every mic lane.
                foreach (var lane in lanes)
                {
                    ConvertAndWrite(lane, null, processed, frames, channels, 1f, sourceSampleRate);
                }
                return;
            }

            float gain = muted ? 0f : micVolume;
            foreach (var lane in lanes)
            {
                // When muted, no source buffer is passed, so the lanes are still written, with
                // silence.
                ConvertAndWrite(lane, null, muted ? null : interleaved, frames, channels, gain, sourceSampleRate);
            }
        }
        finally
        {
            Volatile.Write(ref micActive, 0);
            Interlocked.Increment(ref micEpoch);
        }
    }

    /// <summary>
    /// Applies the mic volume, the channel strip and the reverb send to the mic stem.
    ///
    /// Returns null when neither the strip nor an enabled return has anything to add, keeping the
    /// unprocessed path byte-identical.
    /// </summary>
    private float[]? ProcessMicStem(float[] interleaved, int frames, int channels, int sourceSampleRate,
        bool muted, float micVolume)
    {
        // The counter goes up on every call, muted ones included, and is passed to the plate's
        // PrepareRun.
        micStemSerial++;
        if (muted)
        {
            return null;
        }

        var reverb = micReverb;
        float send = micReverbSend;
        bool returnActive = reverb != null && send > 0f;

        // No strip DSP *and* no reverb return: the unprocessed bypass stands.
        if (!micStrip.IsActive && !returnActive)
        {
            return null;
        }

        int sampleCount = frames * channels;
        if (micScratch.Length < sampleCount)
        {
            // The buffer is shared across calls and is reused by the next write, so it is only
            // valid until the next microphone callback.
            micScratch = new float[Math.Max(sampleCount, 2048)];
        }
        float[] stem = micScratch;
        // The stem is scaled to 16-bit range for the strip and the reverb, and is scaled back at
        // the end.
        float gain = micVolume * 32767f;
        for (int i = 0; i < sampleCount; i++)
        {
            stem[i] = (i < interleaved.Length ? interleaved[i] : 0f) * gain;
        }

        micStrip.SampleRate = sourceSampleRate;
        micStrip.Process(stem, frames, channels);

        if (returnActive)
        {
            reverb!.PrepareRun(micStemSerial);
            for (int frame = 0; frame < frames; frame++)
            {
                int b = frame * channels;
                float mono = 0f;
                for (int c = 0; c < channels; c++)
                {
                    mono += stem[b + c];
                }
                // Average the channels into the mono send.
                if (channels > 1) mono /= channels;

                reverb.ProcessFrame(mono * send, out float wetLeft, out float wetRight);
                if (channels >= 2)
                {
                    stem[b] += wetLeft;
                    stem[b + 1] += wetRight;
                    // Center is the midpoint of L and R.
                    float center = (wetLeft + wetRight) * 0.5f;
                    for (int ch = 2; ch < channels; ch++)
                    {
                        stem[b + ch] += center;
                    }
                }
                else
                {
                    stem[b] += (wetLeft + wetRight) * 0.5f;
                }
            }
            reverb.FlushDenormals();
        }

        // Undo the 32767 scaling so the stem is back at unit scale.
        const float UnitScale = 1f / 32767f;
        for (int i = 0; i < sampleCount; i++)
        {
            stem[i] *= UnitScale;
        }
        return stem;
    }

    private void ConvertAndWrite(Lane lane, short[]? shortSource, float[]? floatSource,
        int inputFrames, int sourceChannels, float gain, int sourceRate)
    {
        if (inputFrames <= 0)
        {
            return;
        }

        int dstRate = Math.Max(1, (int)lane.RingSampleRate);
        int dstChannels = Math.Max(1, (int)lane.RingChannels);
        int srcRate = Math.Max(1, sourceRate);

        int outputFrames;
        if (srcRate == dstRate)
        {
            outputFrames = inputFrames;
            EnsureBuffer(lane, outputFrames * dstChannels);
            var buf = lane.ConvertBuffer;
            for (int frame = 0; frame < outputFrames; frame++)
            {
                int b = frame * dstChannels;
                for (int ch = 0; ch < dstChannels; ch++)
                {
                    buf[b + ch] = ReadSourceSample(shortSource, floatSource, frame, ch, sourceChannels, gain);
                }
            }
        }
        else
        {
            double step = (double)srcRate / dstRate;
            double position = lane.ResamplePosition;
            // Worst-case output frames plus two spare frames. For example, 480 frames at 48000 Hz
            // written to a 44100 Hz ring gives step ≈ 1.088 and at most 443 frames.
            int worstCase = Math.Max(1, (int)Math.Ceiling((inputFrames - position) / step) + 2);
            EnsureBuffer(lane, worstCase * dstChannels);
            var buf = lane.ConvertBuffer;

            outputFrames = 0;
            while (position < inputFrames)
            {
                int frame0 = (int)position;
                // The last frame is paired with itself, so the step never reads past this buffer.
                int frame1 = Math.Min(frame0 + 1, inputFrames - 1);
                float frac = (float)(position - frame0);
                int b = outputFrames * dstChannels;
                for (int ch = 0; ch < dstChannels; ch++)
                {
                    float s0 = ReadSourceSample(shortSource, floatSource, frame0, ch, sourceChannels, gain);
                    float s1 = ReadSourceSample(shortSource, floatSource, frame1, ch, sourceChannels, gain);
                    buf[b + ch] = s0 + (s1 - s0) * frac;
                }
                outputFrames++;
                position += step;
            }
            // The leftover fraction carries the phase into the next write, so buffer edges do not
            // jump.
            position -= inputFrames;
            lane.ResamplePosition = position < 0 ? 0 : position;
        }

        if (outputFrames <= 0)
        {
            return;
        }

        if (lane.NeedsPrefill)
        {
            // Before the first real write, a delay of up to 60 ms is written as silence to give
            // the ring room for jitter.
            int prefillMs = Math.Clamp(AppSetting.Instance.sessionSetting.vstReturnBufferMs, 0, 60);
            int prefillFrames = VstBridgeSession.CalculateAppToVstTargetFillFrames(
                outputFrames,
                dstRate,
                (int)lane.RingCapacityFrames,
                prefillMs);
            WriteSilenceFrames(lane, prefillFrames, dstChannels);
            lane.NeedsPrefill = false;
        }

        lane.Session.TryWriteStemToRing(lane.ConvertBuffer, outputFrames);
    }

    private static float ReadSourceSample(short[]? shortSource, float[]? floatSource,
        int frame, int channel, int sourceChannels, float gain)
    {
        // A zero gain short-circuits the read, so padding and muted writes may pass a null or
        // short source.
        if (gain == 0f)
        {
            return 0f;
        }
        // Sources with fewer channels than the ring repeat their last channel.
        int ch = Math.Min(channel, sourceChannels - 1);
        int i = frame * sourceChannels + ch;
        if (shortSource != null)
        {
            if (i >= shortSource.Length)
            {
                return 0f;
            }
            return shortSource[i] * (gain / 32768f);
        }
        if (floatSource != null)
        {
            if (i >= floatSource.Length)
            {
                return 0f;
            }
            return floatSource[i] * gain;
        }
        return 0f;
    }

    private void WriteSilenceFrames(Lane lane, int frames, int targetChannels)
    {
        if (frames <= 0)
        {
            return;
        }
        int needed = 4096 * targetChannels;
        if (silenceBuffer.Length < needed)
        {
            silenceBuffer = new float[needed];
        }
        int remaining = frames;
        // Silence is written in chunks no larger than 4096 frames, however long the prefill is.
        int maxFrames = silenceBuffer.Length / targetChannels;
        while (remaining > 0)
        {
            int chunk = Math.Min(remaining, maxFrames);
            lane.Session.TryWriteStemToRing(silenceBuffer, chunk);
            remaining -= chunk;
        }
    }

    private static void EnsureBuffer(Lane lane, int sampleCount)
    {
        if (lane.ConvertBuffer.Length < sampleCount)
        {
            // The buffer only grows, with at least 2048 samples, so it is never reallocated on
            // every call.
            lane.ConvertBuffer = new float[Math.Max(sampleCount, 2048)];
        }
    }
}
