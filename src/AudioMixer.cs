/*
 * Mixes many named audio streams into one PCM16 output and keeps each stream's buffering settings
 * in step with mixer-wide values. Writers feed streams through EnqueuePacket, AddSamples or
 * KeepStreamAlive, which create a network stream on first use, while EnsureLocalStream registers
 * local streams that get fixed, non-adaptive buffering. Each setting setter stores its value under
 * lockObj and pushes it to existing streams, and AddStream re-checks those values before insertion
 * so a new stream carries the values current at that moment. The stream list is republished as an
 * array snapshot on every add or remove, and lookups and the mix read that snapshot without
 * lockObj. Each read, serialized by readLock, pulls every stream through its strips and optional
 * reverb, feeds the recording and plugin taps, sums into a float bus, then runs the master strip
 * and limiter into PCM16.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
namespace PribeZa
{
	public partial class AudioMixer
	{
		public enum StreamName
		{
			MyVoice,
			Music,
			OtherVoice,
		}

		/// <summary>
		/// Every mixer-wide value a new network stream needs. As a record struct it compares field
		/// by field, which AddStream uses to detect a setter running between capture and insertion.
		/// </summary>
		private readonly record struct NetworkStreamSettings(
			string BufferLogMixerId,
			bool AdaptiveJitter,
			int MaxBufferSamples,
			int BaseBufferSamples,
			int AdaptiveMinSamples,
			float AdaptiveMultiplier,
			double MaxJitterWeight,
			bool AutoTuneEnabled,
			double AutoTuneTargetUnderrunRate,
			bool UseLpcPitchPlc,
			bool AggressiveDrain,
			bool LimitRebufferToAdaptive,
			bool AddPeerPacketFloor,
			bool LowWaterBufferGuard,
			bool QueueServoEnabled,
			int QueueServoMaxPpm,
			int HardQueueLimitSamples);

		/// <summary>
		/// Name-to-stream map, changed only under lockObj; every change is followed by
		/// PublishStreamSnapshotLocked so the snapshot matches it.
		/// </summary>
		private Dictionary<string, AudioStream> audioStreams;
		/// <summary>
		/// Guards audioStreams, localStreamNames, the overrides and every buffering setting field.
		/// </summary>
		private readonly object lockObj;
		/// <summary>
		/// Serializes mix reads, since the cached buffers, reverb phase, tick serial and pop
		/// counter are shared by every read.
		/// </summary>
		private readonly object readLock;
		/// <summary>
		/// Held across the whole of AddStream, so only one network stream is built at a time.
		/// </summary>
		private readonly object streamCreationLock = new();
		/// <summary>
		/// Copy-on-write view of the map: replaced wholesale and never edited in place, so
		/// GetStream and the mix loop scan it without a lock.
		/// </summary>
		private volatile KeyValuePair<string, AudioStream>[] streamSnapshot = Array.Empty<KeyValuePair<string, AudioStream>>();
		private string bufferLogMixerId;
		/// <summary>
		/// Names that get local settings; skipped when network settings are pushed and by the stale
		/// sweep.
		/// </summary>
		private readonly HashSet<string> localStreamNames;
		/// <summary>
		/// Per-stream base jitter buffer in samples, used instead of JitterBufferSamples for that
		/// name.
		/// </summary>
		private readonly Dictionary<string, int> peerJitterBufferOverrides;
		/// <summary>
		/// Must stay a power of two, because slot choice masks the round-robin counter with this
		/// minus one: counter 5 gives 5 &amp; 3 = 1.
		/// </summary>
		private const int CachedMixBufferSlotCount = 4;
		/// <summary>
		/// Output buffers kept by length. A read clears and reuses the one matching its length, so
		/// the array a read returns is overwritten by the next read of the same size.
		/// </summary>
		private readonly short[][] cachedMixBuffers = new short[CachedMixBufferSlotCount][];
		private int cachedMixBufferReplaceIndex;
		/// <summary>
		/// Reused list of keys that SweepStaleStreams removes after it finishes enumerating.
		/// </summary>
		private readonly List<string> staleKeyBuffer = new();

		/// <summary>
		/// Float reverb output of one stream, reused for each stream in turn within a read.
		/// </summary>
		private readonly float[][] cachedSendBuffers = new float[CachedMixBufferSlotCount][];

		private int cachedSendBufferReplaceIndex;

		public const string ReverbTrackName = "reverb";
		/// <summary>
		/// Summed reverb track handed to the multitrack recorder.
		/// </summary>
		private readonly short[][] cachedWetBuffers = new short[CachedMixBufferSlotCount][];

		private int cachedWetBufferReplaceIndex;
		/// <summary>
		/// Float sum bus that every stream's dry and wet signal is added into before the master
		/// strip.
		/// </summary>
		private readonly float[][] cachedAccumBuffers = new float[CachedMixBufferSlotCount][];
		private int cachedAccumBufferReplaceIndex;
		/// <summary>The plugin tap's dry-plus-wet copy of a stream that had no strip output.</summary>
		private short[] vstTapBuffer = Array.Empty<short>();

		private readonly MasterLimiter limiter = new();
		public MasterLimiter Limiter => limiter;

		private readonly ChannelStrip masterStrip = new();
		public ChannelStrip MasterStrip => masterStrip;

		public void ConfigureLimiter(
			bool enabled,
			float ceilingDb,
			float attackMs,
			float releaseMs)
		{
			limiter.Configure(enabled, ceilingDb, attackMs, releaseMs);
		}

		private volatile bool reverbEnabled;
		private volatile float reverbReturnGain;

		/// <summary>
		/// Mixer-wide modulation phase, advanced once per read and handed to each reverb so all
		/// streams share one modulation position.
		/// </summary>
		private double reverbModPhase;

		/// <summary>
		/// Incremented once per read and passed to PrepareRun, so a reverb can tell a new read from
		/// one it has already seen.
		/// </summary>
		private long reverbTickSerial;
		public float ReverbReturnGain
		{
			get => reverbReturnGain;
			set => reverbReturnGain = value;
		}

		/// <summary>
		/// ConfigureStreamReverb reads reverbEnabled to decide whether to build a reverb, so this
		/// should run before streams are configured.
		/// </summary>
		public void ConfigureReverb(
			bool enabled,
			float returnGain)
		{
			reverbReturnGain = returnGain;
			reverbEnabled = enabled;
		}

		/// <summary>
		/// Creates, drops or retunes a stream's reverb. An existing reverb is still retuned when it
		/// is no longer needed, so its tail keeps the current parameters.
		/// </summary>
		public void ConfigureStreamReverb(
			AudioStream stream,
			float decaySec,
			float damping,
			float bandwidth,
			float preDelayMs)
		{
			if (stream == null) return;
			// A non-positive rate falls back to 48000, the same fallback the mix loop uses for the
			// tail length.
			int effectiveRate = SampleRate > 0 ? SampleRate : 48000;

			PlateReverb rv = stream.Reverb;
			// A reverb built at another rate is discarded, together with its tail count, so a
			// fresh one can be built at the current rate.
			if (rv != null && rv.SampleRate != effectiveRate)
			{
				stream.Reverb = null;
				stream.ReverbTailRemaining = 0;
				rv = null;
			}

			bool needed = reverbEnabled && stream.ReverbSend > 0f;
			if (!needed)
			{
				if (rv == null) return;
			}
			else if (rv == null)
			{
				rv = new PlateReverb(effectiveRate);

				// Runs 64 silent frames through the new reverb, and Reset then discards whatever
				// state they left.
				for (int i = 0; i < 64; i++)
					rv.ProcessFrame(0f, out _, out _);
				rv.Reset();
				// Starts from the mixer's current modulation phase; Volatile.Read is used because
				// the read thread writes reverbModPhase.
				rv.ModulationPhase = Volatile.Read(ref reverbModPhase);
				stream.Reverb = rv;
			}

			rv.SetDecaySeconds(decaySec);
			rv.SetDamping(damping);
			rv.SetBandwidth(bandwidth);
			rv.SetPreDelayMs(preDelayMs);
		}

		public string BufferLogMixerId
		{
			get => bufferLogMixerId;
			set
			{
				// Null becomes an empty id, and every stream's log key is rebuilt from the id and
				// the stream's name.
				lock (lockObj)
				{
					bufferLogMixerId = value ?? "";
					foreach (var kv in audioStreams)
						kv.Value.BufferLogKey = BufferOpLog.MakeKey(bufferLogMixerId, kv.Key);
				}
			}
		}

		public byte Channels { get; set; }
		/// <summary>
		/// Final frame of the previous output, one sample per channel, used to count jumps at frame
		/// boundaries.
		/// </summary>
		private short[] lastFrameEndSamples = new short[2];
		private int frameBoundaryPopCount;
		public int FrameBoundaryPopCount => frameBoundaryPopCount;
		public const ushort Version = 2;

		private int maxBufferSamples;
		private int hardQueueLimitSamples;
		private int jitterBufferSamples;
		private int localStreamJitterBufferSamples;
		/// <summary>
		/// Applied only to network streams; local streams keep the 0 that ApplyLocalStreamSettings
		/// gives them.
		/// </summary>
		public int MaxBufferSamples
		{
			get => maxBufferSamples;
			set
			{
				lock (lockObj)
				{
					maxBufferSamples = value;
					foreach (var kv in audioStreams)
						if (!localStreamNames.Contains(kv.Key)) kv.Value.MaxBufferSamples = value;
				}
			}
		}

		/// <summary>
		/// Negative values become 0, and the limit is applied to every stream, local ones included.
		/// </summary>
		public int HardQueueLimitSamples
		{
			get => hardQueueLimitSamples;
			set
			{
				lock (lockObj)
				{
					hardQueueLimitSamples = Math.Max(0, value);
					foreach (var stream in audioStreams.Values)
						stream.HardQueueLimitSamples = hardQueueLimitSamples;
				}
			}
		}
		/// <summary>
		/// Re-applies the network buffer settings instead of setting one field, so a stream with a
		/// peer override keeps that override as its base.
		/// </summary>
		public int JitterBufferSamples
		{
			get => jitterBufferSamples;
			set
			{
				lock (lockObj)
				{
					jitterBufferSamples = value;
					foreach (var kv in audioStreams)
						if (!localStreamNames.Contains(kv.Key)) ApplyNetworkStreamBufferSettings(kv.Key, kv.Value);
				}
			}
		}

		/// <summary>
		/// Negative values become 0; every registered local stream that exists gets the full local
		/// settings again.
		/// </summary>
		public int LocalStreamJitterBufferSamples
		{
			get => localStreamJitterBufferSamples;
			set
			{
				lock (lockObj)
				{
					localStreamJitterBufferSamples = Math.Max(0, value);
					foreach (string name in localStreamNames)
					{
						if (audioStreams.TryGetValue(name, out var stream))
							ApplyLocalStreamSettings(stream);
					}
				}
			}
		}

		/// <summary>
		/// Puts a stream in local mode: no max buffer, a fixed base of
		/// LocalStreamJitterBufferSamples, no adaptation, LPC concealment, auto-tune, draining or
		/// peer floor, and the servo set by LocalStreamQueueServo. It reads the setting fields, so
		/// callers hold lockObj.
		/// </summary>
		private void ApplyLocalStreamSettings(AudioStream stream)
		{
			stream.MaxBufferSamples = 0;
			stream.HardQueueLimitSamples = hardQueueLimitSamples;
			stream.SetStaticBase(localStreamJitterBufferSamples);
			stream.AdaptiveJitter = false;
			stream.AdaptiveMinSamples = 0;
			stream.UseLpcPitchPlc = false;
			stream.AutoTuneEnabled = false;
			stream.AggressiveDrain = false;
			stream.LimitRebufferToAdaptive = false;
			stream.AddPeerPacketFloor = false;
			stream.LowWaterBufferGuard = LowWaterBufferGuard;
			stream.QueueServoEnabled = LocalStreamQueueServo;
			stream.QueueServoMaxPpm = QueueServoMaxPpm;
		}
		/// <summary>
		/// Raised from ApplyNetworkStreamBufferSettings with the stream name and its base buffer,
		/// while lockObj is held.
		/// </summary>
		public Action<string, int>? PeerJitterBufferChanged;
		
		/// <summary>
		/// Replaces the whole override set: null clears it, blank ids are skipped and negative
		/// values become 0. Every network stream is then re-applied, so a removed override falls
		/// back to JitterBufferSamples.
		/// </summary>
		public void SetPeerJitterBufferOverrides(IReadOnlyDictionary<string, int>? overrides)
		{
			lock (lockObj)
			{
				peerJitterBufferOverrides.Clear();
				if (overrides != null)
				{
					foreach (var (peerId, samples) in overrides)
					{
						if (string.IsNullOrWhiteSpace(peerId))
							continue;
						peerJitterBufferOverrides[peerId] = Math.Max(0, samples);
					}
				}

				foreach (var kv in audioStreams)
				{
					if (!localStreamNames.Contains(kv.Key))
						ApplyNetworkStreamBufferSettings(kv.Key, kv.Value);
				}
			}
		}

		public int GetConfiguredJitterBufferSamples(string streamName)
		{
			lock (lockObj)
				return GetBaseJitterBufferSamplesForStream(streamName);
		}

		public bool HasPeerJitterBufferOverride(string streamName)
		{
			lock (lockObj)
				return peerJitterBufferOverrides.ContainsKey(streamName);
		}
		/// <summary>
		/// Caller holds lockObj. With overrides {peerA→1920} and JitterBufferSamples 960, "peerA"
		/// gets 1920 and any other name gets 960.
		/// </summary>
		private int GetBaseJitterBufferSamplesForStream(string streamName)
		{
			return peerJitterBufferOverrides.TryGetValue(streamName, out int peerBuffer)
				? peerBuffer
				: jitterBufferSamples;
		}

		/// <summary>
		/// Pushes the base, max and adaptive minimum to one network stream. With an override the
		/// adaptive minimum is raised to at least the base: adaptiveMinSamples 960 and an override
		/// of 1920 give 1920. Without an override it stays 960 whatever the base.
		/// </summary>
		private void ApplyNetworkStreamBufferSettings(string streamName, AudioStream stream)
		{
			int baseBuffer = GetBaseJitterBufferSamplesForStream(streamName);
			bool hasPeerOverride = peerJitterBufferOverrides.ContainsKey(streamName);

			stream.MaxBufferSamples = maxBufferSamples;
			stream.SetStaticBase(baseBuffer);
			stream.AdaptiveMinSamples = hasPeerOverride
				? Math.Max(adaptiveMinSamples, baseBuffer)
				: adaptiveMinSamples;
			stream.AddPeerPacketFloor = ResolveAddPeerPacketFloor(streamName);

			PeerJitterBufferChanged?.Invoke(streamName, baseBuffer);
		}

		private bool adaptiveJitter;
		/// <summary>
		/// Sets the flag on each network stream and then re-applies its buffer settings.
		/// </summary>
		public bool AdaptiveJitter
		{
			get => adaptiveJitter;
			set
			{
				lock (lockObj)
				{
					adaptiveJitter = value;
					foreach (var kv in audioStreams)
					{
						if (!localStreamNames.Contains(kv.Key))
						{
							var stream = kv.Value;
							stream.AdaptiveJitter = value;
							ApplyNetworkStreamBufferSettings(kv.Key, stream);
						}
					}
				}
			}
		}

		private int adaptiveMinSamples;
		public int AdaptiveMinSamples
		{
			get => adaptiveMinSamples;
			set
			{
				lock (lockObj)
				{
					adaptiveMinSamples = value;
					foreach (var kv in audioStreams)
						if (!localStreamNames.Contains(kv.Key)) ApplyNetworkStreamBufferSettings(kv.Key, kv.Value);
				}
			}
		}

		private float adaptiveMultiplier;
		public float AdaptiveMultiplier
		{
			get => adaptiveMultiplier;
			set
			{
				lock (lockObj)
				{
					adaptiveMultiplier = value;
					foreach (var kv in audioStreams)
						if (!localStreamNames.Contains(kv.Key)) kv.Value.AdaptiveMultiplier = value;
				}
			}
		}

		private double maxJitterWeight;
		public double MaxJitterWeight
		{
			get => maxJitterWeight;
			set
			{
				lock (lockObj)
				{
					maxJitterWeight = value;
					foreach (var kv in audioStreams)
						if (!localStreamNames.Contains(kv.Key)) kv.Value.MaxJitterWeight = value;
				}
			}
		}

		private bool autoTuneEnabled;
		public bool AutoTuneEnabled
		{
			get => autoTuneEnabled;
			set
			{
				lock (lockObj)
				{
					autoTuneEnabled = value;
					foreach (var kv in audioStreams)
						if (!localStreamNames.Contains(kv.Key)) kv.Value.AutoTuneEnabled = value;
				}
			}
		}

		private double autoTuneTargetUnderrunRate;
		public double AutoTuneTargetUnderrunRate
		{
			get => autoTuneTargetUnderrunRate;
			set
			{
				lock (lockObj)
				{
					autoTuneTargetUnderrunRate = value;
					foreach (var kv in audioStreams)
						if (!localStreamNames.Contains(kv.Key)) kv.Value.AutoTuneTargetUnderrunRate = value;
				}
			}
		}

		private bool useLpcPitchPlc;
		/// <summary>
		/// Network streams are collected under lockObj, but the flag is assigned to them after the
		/// lock is released. The field is stored first, so streams added later capture the new
		/// value.
		/// </summary>
		public bool UseLpcPitchPlc
		{
			get => useLpcPitchPlc;
			set
			{
				var remote = new List<AudioStream>();
				lock (lockObj)
				{
					useLpcPitchPlc = value;
					foreach (var kv in audioStreams)
						if (!localStreamNames.Contains(kv.Key)) remote.Add(kv.Value);
				}
				foreach (var s in remote)
					s.UseLpcPitchPlc = value;
			}
		}

		private bool aggressiveDrain;
		public bool AggressiveDrain
		{
			get => aggressiveDrain;
			set
			{
				lock (lockObj)
				{
					aggressiveDrain = value;
					foreach (var kv in audioStreams)
						if (!localStreamNames.Contains(kv.Key)) kv.Value.AggressiveDrain = value;
				}
			}
		}
		private bool lowWaterBufferGuard;

		/// <summary>
		/// Applied to every stream, local included; ApplyLocalStreamSettings copies it as well.
		/// </summary>
		public bool LowWaterBufferGuard
		{
			get => lowWaterBufferGuard;
			set
			{
				lock (lockObj)
				{
					lowWaterBufferGuard = value;
					foreach (var kv in audioStreams)
						kv.Value.LowWaterBufferGuard = value;
				}
			}
		}

		private bool localStreamQueueServo;

		/// <summary>
		/// Servo switch for local streams only; network streams follow QueueServoForNetworkStreams.
		/// </summary>
		public bool LocalStreamQueueServo
		{
			get => localStreamQueueServo;
			set
			{
				lock (lockObj)
				{
					localStreamQueueServo = value;
					foreach (var kv in audioStreams)
					{
						if (localStreamNames.Contains(kv.Key))
							kv.Value.QueueServoEnabled = value;
					}
				}
			}
		}

		private bool queueServoForNetworkStreams;

		public bool QueueServoForNetworkStreams
		{
			get => queueServoForNetworkStreams;
			set
			{
				lock (lockObj)
				{
					queueServoForNetworkStreams = value;
					foreach (var kv in audioStreams)
					{
						if (!localStreamNames.Contains(kv.Key))
							kv.Value.QueueServoEnabled = value;
					}
				}
			}
		}

		private int queueServoMaxPpm;

		/// <summary>
		/// Clamped to 50..10000, so 20 becomes 50 and 20000 becomes 10000, then applied to every
		/// stream.
		/// </summary>
		public int QueueServoMaxPpm
		{
			get => queueServoMaxPpm;
			set
			{
				lock (lockObj)
				{
					queueServoMaxPpm = Math.Clamp(value, 50, 10000);
					foreach (var stream in audioStreams.Values)
						stream.QueueServoMaxPpm = queueServoMaxPpm;
				}
			}
		}

		private bool limitRebufferToAdaptive;
		public bool LimitRebufferToAdaptive
		{
			get => limitRebufferToAdaptive;
			set
			{
				lock (lockObj)
				{
					limitRebufferToAdaptive = value;
					foreach (var kv in audioStreams)
						if (!localStreamNames.Contains(kv.Key)) kv.Value.LimitRebufferToAdaptive = value;
				}
			}
		}

		private bool addPeerPacketFloor;
		public bool AddPeerPacketFloor
		{
			get => addPeerPacketFloor;
			set
			{
				lock (lockObj)
				{
					addPeerPacketFloor = value;
					foreach (var kv in audioStreams)
						if (!localStreamNames.Contains(kv.Key)) kv.Value.AddPeerPacketFloor = ResolveAddPeerPacketFloor(kv.Key);
				}
			}
		}

		private readonly HashSet<string> peerTotalTargetStreams = new(StringComparer.Ordinal);

		/// <summary>
		/// Stores the non-blank names, then resolves the packet floor again for each network
		/// stream.
		/// </summary>
		public void SetPeerTotalTargetStreams(IEnumerable<string> streamNames)
		{
			lock (lockObj)
			{
				peerTotalTargetStreams.Clear();
				if (streamNames != null)
				{
					foreach (string name in streamNames)
					{
						if (!string.IsNullOrWhiteSpace(name))
							peerTotalTargetStreams.Add(name);
					}
				}

				foreach (var kv in audioStreams)
				{
					if (!localStreamNames.Contains(kv.Key))
						kv.Value.AddPeerPacketFloor = ResolveAddPeerPacketFloor(kv.Key);
				}
			}
		}

		/// <summary>
		/// Returns the mixer-wide AddPeerPacketFloor value for any name.
		/// </summary>
		private bool ResolveAddPeerPacketFloor(string streamName)
		{
			return addPeerPacketFloor;
		}

		public bool MultiTrackTap { get; set; }

		public bool VstStemTapEnabled { get; set; }
		
		/// <summary>
		/// Static, so every mixer instance shares it; the reverb code reads it for rate and tail
		/// length.
		/// </summary>
		public static int SampleRate { get; set; } = 48000;
		public static byte BitsPerSample { get; set; } = 16;

		/// <summary>
		/// Get-or-create for a network stream. Settings are captured under lockObj and applied to
		/// the new stream outside it. They are then compared again under the lock before insertion.
		/// If a setter changed a value in between, and so could not reach a stream not yet in the
		/// map, the loop applies the newer values and retries. An entry found by either check, such
		/// as one made by EnsureLocalStream, is returned instead.
		/// </summary>
		public AudioStream AddStream(string userName, int channels = 1)
		{
			lock (streamCreationLock)
			{
				NetworkStreamSettings capturedSettings;
				lock (lockObj)
				{
					if (audioStreams.TryGetValue(userName, out var existing))
						return existing;

					capturedSettings = CaptureNetworkStreamSettings(userName);
				}

				var stream = new AudioStream(channels)
				{
					Name = userName,
				};

				while (true)
				{
					ApplyNetworkStreamSettings(stream, capturedSettings);

					lock (lockObj)
					{
						if (audioStreams.TryGetValue(userName, out var raced))
							return raced;

						var currentSettings = CaptureNetworkStreamSettings(userName);
						// Record equality: any field that differs, for example a changed
						// adaptiveMultiplier, sends the loop round again.
						if (currentSettings == capturedSettings)
						{
							audioStreams[userName] = stream;
							PublishStreamSnapshotLocked();
							return stream;
						}

						capturedSettings = currentSettings;
					}
				}
			}
		}

		/// <summary>
		/// Caller holds lockObj. Uses the same adaptive-minimum rule as
		/// ApplyNetworkStreamBufferSettings, so a new stream matches what a later re-apply would
		/// give it.
		/// </summary>
		private NetworkStreamSettings CaptureNetworkStreamSettings(string streamName)
		{
			int baseBuffer = GetBaseJitterBufferSamplesForStream(streamName);
			bool hasPeerOverride = peerJitterBufferOverrides.ContainsKey(streamName);
			return new NetworkStreamSettings(
				bufferLogMixerId,
				adaptiveJitter,
				maxBufferSamples,
				baseBuffer,
				hasPeerOverride ? Math.Max(adaptiveMinSamples, baseBuffer) : adaptiveMinSamples,
				adaptiveMultiplier,
				maxJitterWeight,
				autoTuneEnabled,
				autoTuneTargetUnderrunRate,
				useLpcPitchPlc,
				aggressiveDrain,
				limitRebufferToAdaptive,
				ResolveAddPeerPacketFloor(streamName),
				lowWaterBufferGuard,
				queueServoForNetworkStreams,
				queueServoMaxPpm,
				hardQueueLimitSamples);
		}

		/// <summary>
		/// Touches only the given stream, so it runs outside lockObj.
		/// </summary>
		private static void ApplyNetworkStreamSettings(AudioStream stream, NetworkStreamSettings settings)
		{
			stream.BufferLogKey = BufferOpLog.MakeKey(settings.BufferLogMixerId, stream.Name);
			stream.AdaptiveJitter = settings.AdaptiveJitter;
			stream.MaxBufferSamples = settings.MaxBufferSamples;
			stream.SetStaticBase(settings.BaseBufferSamples);
			stream.AdaptiveMinSamples = settings.AdaptiveMinSamples;
			stream.AdaptiveMultiplier = settings.AdaptiveMultiplier;
			stream.MaxJitterWeight = settings.MaxJitterWeight;
			stream.AutoTuneEnabled = settings.AutoTuneEnabled;
			stream.AutoTuneTargetUnderrunRate = settings.AutoTuneTargetUnderrunRate;
			stream.UseLpcPitchPlc = settings.UseLpcPitchPlc;
			stream.AggressiveDrain = settings.AggressiveDrain;
			stream.LimitRebufferToAdaptive = settings.LimitRebufferToAdaptive;
			stream.AddPeerPacketFloor = settings.AddPeerPacketFloor;
			stream.LowWaterBufferGuard = settings.LowWaterBufferGuard;
			stream.QueueServoEnabled = settings.QueueServoEnabled;
			stream.QueueServoMaxPpm = settings.QueueServoMaxPpm;
			stream.HardQueueLimitSamples = settings.HardQueueLimitSamples;
		}

		private int localTimelineDelaySamples;
		private int localTimelineMicOffsetSamples;

		public int LocalTimelineDelaySamples
		{
			get => Volatile.Read(ref localTimelineDelaySamples);
			// Negative values become 0; Volatile is used because these are read from other threads
			// without a lock.
			set => Volatile.Write(ref localTimelineDelaySamples, Math.Max(0, value));
		}

		public int LocalTimelineMicOffsetSamples
		{
			get => Volatile.Read(ref localTimelineMicOffsetSamples);
			set => Volatile.Write(ref localTimelineMicOffsetSamples, Math.Max(0, value));
		}

		/// <summary>
		/// Caller holds lockObj. Returns the delay of the first other local-timeline stream already
		/// present, in SyncAlignment's order, so the streams stay aligned. With none present it
		/// returns LocalTimelineDelaySamples.
		/// </summary>
		private int ResolveInitialLocalTimelineDelayLocked(string streamName)
		{
			foreach (string name in SyncAlignment.LocalTimelineStreamNames)
			{
				if (string.Equals(name, streamName, StringComparison.Ordinal))
					continue;
				if (audioStreams.TryGetValue(name, out AudioStream? existing))
					return existing.DelaySamples;
			}

			return LocalTimelineDelaySamples;
		}

		/// <summary>
		/// Get-or-create for local streams. Add returns true when the name is newly marked local,
		/// so an existing network stream with this name is switched to local settings too. A stream
		/// that is already local is left unchanged.
		/// </summary>
		public AudioStream EnsureLocalStream(string streamName)
		{
			lock (lockObj)
			{
				bool wasRegisteredLocal = localStreamNames.Add(streamName);
				bool created = false;
				if (!audioStreams.TryGetValue(streamName, out var stream))
				{
					stream = new AudioStream(Channels)
					{
						Name = streamName,
						BufferLogKey = BufferOpLog.MakeKey(bufferLogMixerId, streamName),
						MaxBufferSamples = 0,
						HardQueueLimitSamples = hardQueueLimitSamples,
						AdaptiveJitter = false,
						AdaptiveMinSamples = 0,
						UseLpcPitchPlc = false,
					};
					if (SyncAlignment.IsLocalTimelineStream(streamName))
						stream.SetDelaySamples(ResolveInitialLocalTimelineDelayLocked(streamName), false);
					audioStreams[streamName] = stream;
					PublishStreamSnapshotLocked();
					created = true;
				}

				if (created || wasRegisteredLocal)
					ApplyLocalStreamSettings(stream);
				return stream;
			}
		}

		/// <summary>
		/// Reads the snapshot once and scans it with ordinal comparison. A stream added
		/// concurrently is missed until its snapshot is published.
		/// </summary>
		public AudioStream? GetStream(string userName)
		{
			var snapshot = streamSnapshot;
			for (int i = 0; i < snapshot.Length; i++)
			{
				if (string.Equals(snapshot[i].Key, userName, StringComparison.Ordinal))
					return snapshot[i].Value;
			}

			return null;
		}

		/// <summary>
		/// Removes the name from both the map and the local set; an unknown name does nothing.
		/// </summary>
		public void RemoveStream(string userName)
		{
			lock (lockObj)
			{
				if (audioStreams.ContainsKey(userName))
				{
					audioStreams.Remove(userName);
					localStreamNames.Remove(userName);
					PublishStreamSnapshotLocked();
				}
			}
		}

		/// <summary>
		/// Drops network streams last updated more than one second ago. Streams never updated
		/// (LastUpdateTime still MinValue) and local streams are kept. Keys are gathered first and
		/// removed after the loop, so the map is not altered while enumerated. The snapshot is
		/// republished only when something was removed.
		/// </summary>
		public void SweepStaleStreams()
		{
			lock (lockObj)
			{
				staleKeyBuffer.Clear();
				var now = DateTime.Now;
				foreach (var kv in audioStreams)
				{
					if (localStreamNames.Contains(kv.Key))
						continue;

					if (kv.Value.LastUpdateTime != DateTime.MinValue && (now - kv.Value.LastUpdateTime).TotalSeconds > 1)
						staleKeyBuffer.Add(kv.Key);
				}

				if (staleKeyBuffer.Count > 0)
				{
					foreach (var key in staleKeyBuffer)
					{
						audioStreams.Remove(key);
					}

					PublishStreamSnapshotLocked();
				}
			}
		}

		private void PublishStreamSnapshotLocked()
		{
			// ToArray builds a new array each time, so an array already handed out never changes.
			streamSnapshot = audioStreams.ToArray();
		}
		public IEnumerable<AudioStream> GetAllStreams()
		{
			return streamSnapshot.Select(kv => kv.Value).ToArray();
		}

		/// <summary>
		/// Returns the published snapshot itself, not a copy. It is the same array GetStream scans,
		/// so callers must not write into it.
		/// </summary>
		public KeyValuePair<string, AudioStream>[] GetAllStreamsWithName()
		{
			return streamSnapshot;
		}

		/// <summary>
		/// Adds up each stream's queued samples before clearing it and returns the total discarded.
		/// </summary>
		public long ClearAllQueuedAudio()
		{
			long discarded = 0;
			var snapshot = streamSnapshot;
			for (int i = 0; i < snapshot.Length; i++)
			{
				var stream = snapshot[i].Value;
				discarded += stream.GetAllSampleCount();
				stream.ClearQueuedAudio();
			}

			return discarded;
		}

		public void CopyAllStreamsWithName(List<KeyValuePair<string, AudioStream>> destination)
		{
			var snapshot = streamSnapshot;
			destination.Clear();
			for (int i = 0; i < snapshot.Length; i++)
				destination.Add(snapshot[i]);
		}

		/// <summary>
		/// The returned array is a cached buffer that the next read of the same length clears and
		/// refills; copy it before reading again.
		/// </summary>
		public short[] ReadSamplesAsShort(int requestSamples)
		{
			lock (readLock)
			{
				return ReadSamplesAsShortCore(requestSamples);
			}
		}

		public long ReadCallCount { get; private set; }
		public long LastReadAtTick { get; private set; }

		private short[] ReadSamplesAsShortCore(int requestSamples)
		{
			ReadCallCount++;
			LastReadAtTick = Environment.TickCount64;
			long readAllocStart = AllocationDiagnostics.GetThreadAllocatedBytes();
			try
			{
				// Interleaved length: 480 frames in stereo gives 960.
				int mixLen = requestSamples * Channels;
				short[] mixed = GetCachedMixBuffer(mixLen);
				var snapshot = streamSnapshot;
				bool rv = reverbEnabled;

				reverbTickSerial++;

				MultiTrackRecorder mtr = MultiTrackRecorder.Instance;
				// A recording tick opens only when recording is on, the tap flag is set and
				// BeginTick accepts. The track count includes one extra for the reverb track when
				// reverb is on.
				bool mtrTick = mtr.IsRecording && MultiTrackTap && mtr.BeginTick(snapshot.Length + (rv ? 1 : 0), requestSamples);

				var vstTap = PribeZa.VstBridge.VstStemTap.Instance;
				bool vstTick = VstStemTapEnabled && vstTap.IsActive && vstTap.BeginTick(requestSamples);

				// Both buffers are fetched lazily, only when some stream first needs them.
				float[]? send = null;
				short[]? wet = null;

				float[] accum = GetCachedAccumBuffer(mixLen);
				foreach (var entry in snapshot)
				{
					var stream = entry.Value;
					long streamReadAllocStart = AllocationDiagnostics.GetThreadAllocatedBytes();
					short[] samples = stream.GetSamplesAsShort(requestSamples, Channels);
					AllocationDiagnostics.Record(AllocationDiagnostics.AudioMixerStreamRead, streamReadAllocStart);

					float[]? stripOut = null;
					if (samples.Length > 0)
					{
						long stripAllocStart = AllocationDiagnostics.GetThreadAllocatedBytes();
						var strip = stream.Strip;
						strip.SampleRate = AudioStream.SampleRate;
						int stripFrames = samples.Length / Channels;
						var pre = stream.PreStrip;
						// With a pre-strip, its float output feeds the main strip in place. The
						// meter reads the main strip when it is active and the pre-strip
						// otherwise. If the pre-strip yields no float result, the main strip runs
						// on the raw samples instead.
						if (pre != null)
						{
							pre.SampleRate = AudioStream.SampleRate;
							if (pre.ProcessToFloat(samples, stripFrames, Channels))
							{
								float[] buf = pre.LastFloatResult;
								strip.Process(buf, stripFrames, (int)Channels);
								stripOut = buf;
								var postForMeter = strip.IsActive ? strip : pre;
								stream.UpdateLevelFromStrip(
									postForMeter.LastPeak,
									postForMeter.LastPeakL,
									postForMeter.LastPeakR,
									Channels >= 2);
							}
							else if (strip.ProcessToFloat(samples, stripFrames, Channels))
							{
								stripOut = strip.LastFloatResult;
								stream.UpdateLevelFromStrip(
									strip.LastPeak,
									strip.LastPeakL,
									strip.LastPeakR,
									Channels >= 2);
							}
						}
						else if (strip.ProcessToFloat(samples, stripFrames, Channels))
						{
							stripOut = strip.LastFloatResult;
							stream.UpdateLevelFromStrip(
								strip.LastPeak,
								strip.LastPeakL,
								strip.LastPeakR,
								Channels >= 2);
						}
						AllocationDiagnostics.Record(AllocationDiagnostics.ChannelStripProcess, stripAllocStart);
					}
					else
					{
						// An empty read tells both strips about a gap of the full request length.
						stream.Strip.NotifyGap(requestSamples);
						stream.PreStrip?.NotifyGap(requestSamples);
					}

					float[]? streamWet = null;
					var streamRv = stream.Reverb;
					if (rv && streamRv != null)
					{
						float streamSend = stream.ReverbSend;
						if (streamSend > 0f)
						{
							// Any positive send rearms six seconds of tail, 288000 samples at 48
							// kHz. With send at 0 the count falls by the request length, e.g. 480
							// per read, so the reverb keeps running for about 600 more reads.
							stream.ReverbTailRemaining = SampleRate > 0 ? SampleRate * 6 : 48000 * 6;
						}
						else if (stream.ReverbTailRemaining > 0)
						{
							stream.ReverbTailRemaining = Math.Max(0, stream.ReverbTailRemaining - requestSamples);
						}

						if (streamSend > 0f || stream.ReverbTailRemaining > 0)
						{
							// When PrepareRun accepts this read's serial, the reverb takes the
							// shared modulation phase.
							if (streamRv.PrepareRun(reverbTickSerial))
								streamRv.ModulationPhase = reverbModPhase;

							long reverbAllocStart = AllocationDiagnostics.GetThreadAllocatedBytes();
							send ??= GetCachedSendBuffer(mixLen);
							// ProcessStreamReverb overwrites every frame of send. Sharing one
							// buffer across streams works because each stream's wet is consumed
							// before the next stream runs.
							ProcessStreamReverb(streamRv, stripOut, samples, streamSend, send, requestSamples);
							streamWet = send;
							AllocationDiagnostics.Record(AllocationDiagnostics.ReverbBusProcess, reverbAllocStart);
						}
					}

					// Taps need PCM16, so the strip output is written back into samples. The dry
					// mix below still reads stripOut, so this does not change what reaches the
					// master bus.
					if (stripOut != null && (mtrTick || vstTick))
						ChannelStrip.WriteToPcm16(stripOut, samples, samples.Length);
					if (mtrTick)
						mtr.WriteTrack(entry.Key, samples, Channels);
					if (vstTick && samples.Length > 0)
					{
						short[] tapSamples = samples;
						// With strip output, the dry mix no longer reads samples, so samples is
						// overwritten in place with strip plus wet, clamped to 16 bits.
						if (streamWet != null)
						{
							int copyLen = Math.Min(samples.Length, streamWet.Length);
							if (stripOut != null)
							{
								for (int i = 0; i < copyLen; i++)
									samples[i] = ToClampedShort(stripOut[i] + streamWet[i]);
							}
							else
							{
								// Without strip output the master mix below reads samples as the
								// dry signal, so the tap's dry-plus-wet goes to its own buffer.
								if (vstTapBuffer.Length != samples.Length) vstTapBuffer = new short[samples.Length];
								Array.Copy(samples, vstTapBuffer, samples.Length);
								for (int i = 0; i < copyLen; i++)
									vstTapBuffer[i] = ToClampedShort(samples[i] + streamWet[i]);
								tapSamples = vstTapBuffer;
							}
						}
						vstTap.WriteStream(entry.Key, tapSamples, Channels, stream.Volume);
					}

					// Adds each stream's unscaled wet into the reverb track, clamping to 16 bits
					// after each addition.
					if (mtrTick && streamWet != null)
					{
						wet ??= GetCachedWetBuffer(mixLen);
						int copyLen = Math.Min(mixLen, streamWet.Length);
						for (int i = 0; i < copyLen; i++)
							wet[i] = ToClampedShort(wet[i] + streamWet[i]);
					}

					long dryMixAllocStart = AllocationDiagnostics.GetThreadAllocatedBytes();
					float streamVol = stream.Volume;
					// Wet is added even when the stream returned no samples, so a tail keeps
					// sounding after its stream goes quiet. Both wet and dry are scaled by the
					// stream volume.
					if (streamWet != null)
					{
						int wetCopyLen = Math.Min(mixLen, streamWet.Length);
						for (int i = 0; i < wetCopyLen; i++)
							accum[i] += streamWet[i] * streamVol;
					}
					if (samples.Length == 0)
					{
						AllocationDiagnostics.Record(AllocationDiagnostics.AudioMixerMixLoop, dryMixAllocStart);
						continue;
					}

					// Caps the dry copy at the bus length, in case a stream returns more samples
					// than the bus holds.
					int copyLenD = Math.Min(samples.Length, accum.Length);
					if (stripOut != null)
					{
						for (int i = 0; i < copyLenD; i++)
							accum[i] += stripOut[i] * streamVol;
					}
					else
					{
						for (int i = 0; i < copyLenD; i++)
							accum[i] += samples[i] * streamVol;
					}
					AllocationDiagnostics.Record(AllocationDiagnostics.AudioMixerMixLoop, dryMixAllocStart);
				}

				// Advanced once per read, after all streams, so reverbs that take the phase on the
				// next read all get the same value.
				if (rv)
					reverbModPhase = PlateReverb.AdvanceModulationPhase(reverbModPhase, requestSamples, SampleRate);

				if (mtrTick && wet != null)
					mtr.WriteTrack(ReverbTrackName, wet, Channels);

				long masterStripAllocStart = AllocationDiagnostics.GetThreadAllocatedBytes();
				masterStrip.SampleRate = SampleRate;
				// Master strip, then limiter, then conversion of the float bus into the cached
				// PCM16 buffer, in that order.
				masterStrip.Process(accum, requestSamples, (int)Channels);
				AllocationDiagnostics.Record(AllocationDiagnostics.ChannelStripProcess, masterStripAllocStart);

				long limiterAllocStart = AllocationDiagnostics.GetThreadAllocatedBytes();
				limiter.Process(accum, requestSamples, Channels);
				limiter.ConvertToPcm16(accum, mixed, mixLen);
				AllocationDiagnostics.Record(AllocationDiagnostics.LimiterProcess, limiterAllocStart);

				if (mtrTick)
					mtr.EndTick(requestSamples);
				if (vstTick)
					vstTap.EndTick(requestSamples);

				if (mixed.Length > 0)
				{
					// Reallocated when the channel count changes, so the last-frame indices stay
					// in range.
					if (lastFrameEndSamples.Length != Channels)
						lastFrameEndSamples = new short[Channels];

					// Counts a pop when the first sample differs from the previous output's final
					// channel-0 sample by more than 8000; -4000 then 4500 is a jump of 8500 and
					// counts.
					if (Math.Abs(mixed[0] - lastFrameEndSamples[0]) > 8000)
						frameBoundaryPopCount++;

					// Keeps the final frame: with 960 stereo samples, indices 958 and 959.
					for (int ch = 0; ch < Channels; ch++)
						lastFrameEndSamples[ch] = mixed[mixed.Length - Channels + ch];
				}

				return mixed;
			}
			finally
			{
				AllocationDiagnostics.Record(AllocationDiagnostics.AudioMixerReadSamples, readAllocStart);
			}
		}

		/// <summary>
		/// Renders one read of a stream's reverb into wet. Each frame averages the channels of the
		/// strip output, or of the raw samples, and scales by the send: stereo 1000 and 3000 with
		/// send 0.5 gives 1000. Frames past the stream's samples, or with send 0, feed silence so
		/// the tail still decays.
		/// </summary>
		private void ProcessStreamReverb(
			PlateReverb rv,
			float[]? stripOut,
			short[] samples,
			float send,
			float[] wet,
			int requestSamples)
		{
			int ch = Channels;
			if (ch <= 0) return;

			float retGain = reverbReturnGain;
			int sampleCount = samples.Length;
			for (int frame = 0; frame < requestSamples; frame++)
			{
				int idx = frame * ch;
				// Stops at the first frame that would run past the wet buffer.
				if (idx + ch > wet.Length) break;

				float mono = 0f;
				if (send > 0f && idx + ch <= sampleCount)
				{
					if (stripOut != null)
					{
						for (int k = 0; k < ch; k++)
							mono += stripOut[idx + k];
					}
					else
					{
						for (int k = 0; k < ch; k++)
							mono += samples[idx + k];
					}
					if (ch > 1) mono /= ch;
					mono *= send;
				}

				float l, r;
				rv.ProcessFrame(mono, out l, out r);
				// Output is scaled by the return gain. Wider layouts take l and r on the first two
				// channels and their average on the rest; mono takes the average.
				l *= retGain;
				r *= retGain;

				if (ch >= 2)
				{
					wet[idx] = l;
					wet[idx + 1] = r;

					float bcast = (l + r) * 0.5f;
					for (int k = 2; k < ch; k++)
						wet[idx + k] = bcast;
				}
				else
				{
					wet[idx] = (l + r) * 0.5f;
				}
			}

			// Runs once after the whole block rather than per frame.
			rv.FlushDenormals();
		}

		/// <summary>
		/// Truncates toward zero before clamping: 40000.7 becomes 32767 and -1.9 becomes -1.
		/// </summary>
		private static short ToClampedShort(float v)
		{
			int i = (int)v;
			if (i > short.MaxValue) i = short.MaxValue;
			else if (i < short.MinValue) i = short.MinValue;
			return (short)i;
		}

		/// <summary>
		/// Returns a zeroed buffer of exactly len, reusing a cached one of that length. Otherwise
		/// it allocates one and stores it in the next round-robin slot, replacing what was there.
		/// Zero or negative len gives an empty array.
		/// </summary>
		private short[] GetCachedWetBuffer(int len)
		{
			if (len <= 0) return Array.Empty<short>();
			for (int i = 0; i < cachedWetBuffers.Length; i++)
			{
				var cand = cachedWetBuffers[i];
				if (cand?.Length == len) { Array.Clear(cand, 0, len); return cand; }
			}

			var buf = new short[len];
			int slot = cachedWetBufferReplaceIndex++ & (CachedMixBufferSlotCount - 1);
			cachedWetBuffers[slot] = buf;
			return buf;
		}

		/// <summary>
		/// Same reuse and round-robin replacement as the wet cache, for the float sum bus.
		/// </summary>
		private float[] GetCachedAccumBuffer(int len)
		{
			if (len <= 0) return Array.Empty<float>();
			for (int i = 0; i < cachedAccumBuffers.Length; i++)
			{
				var cand = cachedAccumBuffers[i];
				if (cand?.Length == len) { Array.Clear(cand, 0, len); return cand; }
			}

			var buf = new float[len];
			int slot = cachedAccumBufferReplaceIndex++ & (CachedMixBufferSlotCount - 1);
			cachedAccumBuffers[slot] = buf;
			return buf;
		}

		/// <summary>
		/// Same reuse and round-robin replacement, for the per-stream reverb output.
		/// </summary>
		private float[] GetCachedSendBuffer(int len)
		{
			if (len <= 0) return Array.Empty<float>();
			for (int i = 0; i < cachedSendBuffers.Length; i++)
			{
				var cand = cachedSendBuffers[i];
				if (cand?.Length == len) { Array.Clear(cand, 0, len); return cand; }
			}

			var buf = new float[len];
			int slot = cachedSendBufferReplaceIndex++ & (CachedMixBufferSlotCount - 1);
			cachedSendBuffers[slot] = buf;
			return buf;
		}
		/// <summary>
		/// Same scheme for the output buffer that ReadSamplesAsShort hands back to the caller.
		/// </summary>
		private short[] GetCachedMixBuffer(int mixLen)
		{
			if (mixLen <= 0)
				return Array.Empty<short>();

			for (int i = 0; i < cachedMixBuffers.Length; i++)
			{
				var candidate = cachedMixBuffers[i];
				if (candidate?.Length == mixLen)
				{
					Array.Clear(candidate, 0, mixLen);
					return candidate;
				}
			}

			var buffer = new short[mixLen];
			int slot = cachedMixBufferReplaceIndex++ & (CachedMixBufferSlotCount - 1);
			cachedMixBuffers[slot] = buffer;
			return buffer;
		}

		/// <summary>
		/// Same mix as ReadSamplesAsShort, copied into a new array of two bytes per sample in the
		/// machine's byte order.
		/// </summary>
		public byte[] ReadSamplesAsByte(int requestSamples)
		{
			lock (readLock)
			{
				var shorts = ReadSamplesAsShortCore(requestSamples);
				var data = new byte[shorts.Length * 2];
				Buffer.BlockCopy(shorts, 0, data, 0, data.Length);
				return data;
			}
		}

		/// <summary>
		/// Copies into the caller's buffer and zeroes any bytes past the mix; 480 stereo frames
		/// need 1920 bytes. When it throws for a short buffer, the mix has already been pulled from
		/// the streams.
		/// </summary>
		public int ReadSamplesAsByteInto(int requestSamples, byte[] destination)
		{
			lock (readLock)
			{
				var shorts = ReadSamplesAsShortCore(requestSamples);
				int byteCount = shorts.Length * 2;
				if (destination.Length < byteCount)
					throw new ArgumentException("Destination buffer is too small.", nameof(destination));

				Buffer.BlockCopy(shorts, 0, destination, 0, byteCount);
				if (destination.Length > byteCount)
					Array.Clear(destination, byteCount, destination.Length - byteCount);
				return byteCount;
			}
		}

		public void KeepStreamAlive(string streamName, int sourceChannels = 0)
		{
			// Creates a missing stream with the mixer's channel count.
			var stream = GetStream(streamName) ?? AddStream(streamName, Channels);
			stream.NoteAliveWithoutAudio(sourceChannels);
		}

		public void MarkReadAlive()
		{
			// Refreshes the read timestamp without mixing or counting a call.
			LastReadAtTick = Environment.TickCount64;
		}

		public void EnqueuePacket(string streamName, AudioPacket packet)
		{
			// Lock-free lookup first. AddStream returns any stream that appeared in the meantime,
			// so two concurrent callers end up with the same stream.
			var stream = GetStream(streamName);
			if (stream == null)
				stream = AddStream(streamName, Channels);

			stream.Enqueue(packet);
		}

		public void AddSamples(string streamName, byte[] data, int channels = 0)
		{
			// Same get-or-create as EnqueuePacket. The channels argument goes to the stream's
			// AddSamples and not to stream creation.
			var stream = GetStream(streamName);
			if (stream == null)
				stream = AddStream(streamName, Channels);

			stream.AddSamples(data, channels);
		}
	}
}
