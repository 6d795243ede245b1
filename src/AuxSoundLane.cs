/*
 * Converts a float block to clamped 16-bit PCM, keeps that PCM and a lookahead-delayed copy for
 * the native writers to read, and queues one shared reference-counted packet to each managed mixer
 * stream that the route and session state allow. Streams are cached per mixer instance and
 * recreated when the session hands out a different mixer.
 */
using System;
using System.Threading;

namespace PribeZa
{
    /// <summary>
    /// AuxSoundEngine が持つ 1 車線。clickLane / sfxLane / chimeLane / worldLane で
    /// stream 名と stream 作成条件だけが違うため、同じ送出実装を置く。
    /// </summary>
    internal sealed class AuxSoundLane
    {
        readonly string streamName;
        readonly bool monitorOnly;

        /// <summary>
        /// Sample counts of the last fed block; 0 marks the lane idle, and readers compare these
        /// with the size they expect.
        /// </summary>
        int lastFloats;
        int lastDelayedFloats;
        /// <summary>
        /// Each mixer and stream pair is cached together so GetStream can spot a replaced mixer.
        /// </summary>
        AudioMixer cachedPlaybackMixer;
        AudioStream cachedPlaybackStream;
        AudioMixer cachedSendMixer;
        AudioStream cachedSendStream;
        AudioMixer cachedWasapiMixer;
        AudioStream cachedWasapiStream;
        /// <summary>native 側だけが読む車線か。managed のストリームには流さない。</summary>
        readonly bool nativeOnly;

        short[] pcm = Array.Empty<short>();
        readonly BlockDelayLine delay = new BlockDelayLine();
        short[] delayedPcm = Array.Empty<short>();
        /// <summary>
        /// -1 never matches a real target, so the first Feed always resets the delay line.
        /// </summary>
        int delayTargetFloats = -1;

        public AuxSoundLane(
            string streamName,
            bool monitorOnly = false,
            bool nativeOnly = false)
        {
            this.streamName = streamName;
            this.monitorOnly = monitorOnly;
            this.nativeOnly = nativeOnly;
        }

        /// <summary>この車線が作るストリーム名。</summary>
        public string StreamName => streamName;

        internal short[] LastPcm => pcm;
        internal int LastFloats => lastFloats;
        internal short[] LastDelayedPcm => delayedPcm;
        internal int LastDelayedFloats => lastDelayedFloats;

        /// <summary>
        /// この block では鳴っていないことを記録する。
        /// </summary>
        internal void MarkIdle()
        {
            // Only the counts are cleared; the buffers are kept for reuse.
            lastFloats = 0;
            lastDelayedFloats = 0;
        }

        /// <summary>
        /// 各 mixer に自分のストリームを先に作っておく。
        /// </summary>
        public void PrepareStreams()
        {
            // Native-only lanes open no streams, and monitor-only lanes stop after the playback
            // mixer.
            if (nativeOnly)
            {
                return;
            }

            var s = SessionManager.Instance;
            var pb = s.PlaybackAudioMixer;
            if (pb != null)
            {
                GetStream(pb, ref cachedPlaybackMixer, ref cachedPlaybackStream);
            }

            if (monitorOnly)
            {
                return;
            }

            var send = s.SendAudioMixer;
            if (send != null)
            {
                GetStream(send, ref cachedSendMixer, ref cachedSendStream);
            }

            var wasapi = s.BroadcastMixer;
            if (wasapi != null)
            {
                GetStream(wasapi, ref cachedWasapiMixer, ref cachedWasapiStream);
            }
        }

        /// <summary>
        /// block を PCM 化して遅延をかけ、出力路が通っている mixer のストリームへ流す。
        /// PCM 化は路が無くても常に行う。
        /// </summary>
        public void Feed(
            float[] block,
            int frames,
            int channels,
            float volume,
            AudioOutputRoute route,
            long timestampUs,
            int delayFrames)
        {
            // Counts are cleared first, so any early return leaves the lane looking idle to
            // readers.
            lastFloats = 0;
            lastDelayedFloats = 0;
            if (block == null || frames <= 0 || channels <= 0)
            {
                return;
            }

            var total = frames * channels;
            if (total > block.Length)
            {
                return;
            }

            var session = SessionManager.Instance;
            var mixer = session.PlaybackAudioMixer;
            var sendMixer = session.SendAudioMixer;
            var wasapiMixer = session.BroadcastMixer;
            var sendNative = AsioManager.Instance.IsNativeSendActive;
            // Others is dropped while EchoReturn is active or on a monitor-only lane. Send also
            // requires that native send is not active, and Broadcast requires that the engine
            // wants the managed broadcast mixer fed.
            var wantsOthers =
                route.Others && !EchoReturn.IsActive && !monitorOnly;
            var wantsMonitor =
                route.Monitor && mixer != null && !ManagedPeerDemand.LightActive;
            var wantsSend = wantsOthers && sendMixer != null && !sendNative;
            var wantsBroadcast =
                route.Broadcast && !monitorOnly && wasapiMixer != null &&
                AudioEngine.Instance.ShouldFeedManagedBroadcastMixer;
            // One packet reference per consumer; a native-only lane has none.
            var consumers = nativeOnly
                ? 0
                : (wantsMonitor ? 1 : 0) + (wantsSend ? 1 : 0) + (wantsBroadcast ? 1 : 0);

            if (pcm.Length < total)
            {
                pcm = new short[total];
            }

            // Samples are clamped to ±1 and then scaled with truncation: 0.5 becomes 16383, 1.5
            // becomes 32767 and -1 becomes -32767.
            for (int i = 0; i < total; i++)
            {
                var sample = block[i];
                if (sample > 1f)
                {
                    sample = 1f;
                }
                else if (sample < -1f)
                {
                    sample = -1f;
                }

                pcm[i] = (short)(sample * 32767f);
            }

            lastFloats = total;

            // The target is in samples: 256 frames × 2 channels is 512. Any change clears the
            // delay line so older audio is not played at the new offset.
            var target = delayFrames > 0 ? delayFrames * channels : 0;
            if (target != delayTargetFloats)
            {
                delay.Reset();
                delayTargetFloats = target;
            }

            if (delayTargetFloats <= 0)
            {
                // With no delay, the delayed view points at the same array as pcm.
                delayedPcm = pcm;
                lastDelayedFloats = total;
            }
            else
            {
                if (delay.EnsureCapacity(delayTargetFloats + total * 2))
                {
                    delayTargetFloats = delayFrames * channels;
                }

                delay.Push(pcm, total);
                // A separate array is allocated when the delayed view still points at pcm, so
                // popping delayed samples cannot overwrite the current block.
                if (delayedPcm.Length < total || ReferenceEquals(delayedPcm, pcm))
                {
                    delayedPcm = new short[Math.Max(total, pcm.Length)];
                }

                if (!delay.TryPop(delayedPcm, total, delayTargetFloats))
                {
                    // Until the line holds enough history, the delayed copy is silence.
                    Array.Clear(delayedPcm, 0, total);
                }

                lastDelayedFloats = total;
            }

            // With no managed consumers the PCM is still kept, so the native writers can read it.
            if (consumers == 0)
            {
                return;
            }

            // The packet starts with one reference, and the loop adds one for each further
            // consumer.
            var packet = LocalPcmPacket.Create(
                delayedPcm, total * 2, channels, timestampUs);
            for (int i = 1; i < consumers; i++)
            {
                packet.Retain();
            }

            int queued = 0;
            try
            {
                if (wantsMonitor)
                {
                    var stream = GetStream(
                        mixer,
                        ref cachedPlaybackMixer,
                        ref cachedPlaybackStream);
                    stream.Volume = volume;
                    stream.Enqueue(packet);
                    queued++;
                }
                if (wantsSend)
                {
                    var stream = GetStream(
                        sendMixer,
                        ref cachedSendMixer,
                        ref cachedSendStream);
                    stream.Volume = volume;
                    stream.Enqueue(packet);
                    queued++;
                }
                if (wantsBroadcast)
                {
                    var stream = GetStream(
                        wasapiMixer,
                        ref cachedWasapiMixer,
                        ref cachedWasapiStream);
                    stream.Volume = volume;
                    stream.Enqueue(packet);
                    queued++;
                }
            }
            finally
            {
                // If an enqueue throws, references for the consumers that were not reached are
                // released so the packet's count stays balanced.
                for (int i = queued; i < consumers; i++)
                {
                    packet.Release();
                }
            }
        }

        AudioStream GetStream(
            AudioMixer mixer,
            ref AudioMixer cachedMixer,
            ref AudioStream cachedStream)
        {
            // Recreated when the session hands out a different mixer instance or no stream has
            // been cached yet.
            if (!ReferenceEquals(cachedMixer, mixer) || cachedStream == null)
            {
                cachedMixer = mixer;
                cachedStream = mixer.EnsureLocalStream(streamName);
            }

            return cachedStream;
        }
    }
}
