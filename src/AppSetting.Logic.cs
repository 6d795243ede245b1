using System.Xml.Serialization;
using Microsoft.UI.Xaml;

namespace PribeZa;

// The behaviour of the settings store: buffer presets, per-peer values, window placement.
public partial class AppSetting
{
    private static readonly Dictionary<AudioPreset, int> PresetBufferMs = new()
    {
        [AudioPreset.A] = 50,
        [AudioPreset.B] = 20,
        [AudioPreset.C] = 10,
        [AudioPreset.D] = 3,
        // Auto starts at its ceiling and tunes itself down (1..20 ms).
        [AudioPreset.Auto] = 20,
    };

    /// <summary>The receive buffer of a preset, in samples at the given rate.</summary>
    public static int AudioPresetBufferSamples(AudioPreset preset, int sampleRate)
    {
        int sr = sampleRate > 0 ? sampleRate : 48000;
        return PresetBufferMs[preset] * sr / 1000;
    }

    /// <summary>Sets the receive buffer of a preset.</summary>
    public static void ApplyAudioPreset(SessionSetting s, AudioPreset preset, int sampleRate)
    {
        s.bufferPreset = preset.ToString();
        s.jitterBufferSize = AudioPresetBufferSamples(preset, sampleRate);
        s.maxBufferSize = Math.Max(s.maxBufferSize, s.jitterBufferSize);
        s.autoTuneJitter = preset == AudioPreset.Auto;
    }

    /// <summary>"A".."D", "Auto", or "Custom" when the values no longer match a preset.</summary>
    public static string ResolveBufferPresetName(SessionSetting s, int sampleRate)
    {
        if (!Enum.TryParse(s.bufferPreset, ignoreCase: false, out AudioPreset preset)) return "Custom";
        if (preset == AudioPreset.Auto) return s.autoTuneJitter ? "Auto" : "Custom";
        return s.jitterBufferSize == AudioPresetBufferSamples(preset, sampleRate) ? preset.ToString() : "Custom";
    }

    /// <summary>How long the broadcast input holds packets (ms): the broadcast receive buffer.</summary>
    public int BroadcastPacketHoldMs() => Math.Clamp(sessionSetting.broadcastReceiveBufferMs, 10, 500);

    public RoleAudioSetting EffectiveMonitorRole() => monitorAudioSetting;

    /// <summary>The broadcast output, or the monitor's when the broadcast has no backend of its own.</summary>
    public RoleAudioSetting EffectiveBroadcastRole() =>
        string.IsNullOrEmpty(broadcastAudioSetting.backend) ? monitorAudioSetting : broadcastAudioSetting;

    [XmlIgnore]
    public string ResolvedMonitorBackend =>
        string.IsNullOrEmpty(monitorAudioSetting.backend) ? (asioSetting.useAsio ? "ASIO" : "WASAPI") : monitorAudioSetting.backend;

    [XmlIgnore]
    public string ResolvedBroadcastBackend =>
        string.IsNullOrEmpty(broadcastAudioSetting.backend) ? ResolvedMonitorBackend : broadcastAudioSetting.backend;

    [XmlIgnore]
    public bool IsVstAudioInputMode => string.Equals(ResolvedMonitorBackend, "VST", StringComparison.OrdinalIgnoreCase);

    /// <summary>First start: no settings file yet.</summary>
    [XmlIgnore]
    public bool NeedsSetupWizard => LoadedWithoutFile;

    /// <summary>Puts the volumes of the metronome and the chimes back into range and gives every sound pad its setting.</summary>
    public void NormalizeAuxSoundSettings()
    {
        metronomeSetting.volume = Math.Clamp(metronomeSetting.volume, 0f, 1f);
        chimeSetting.volume = Math.Clamp(chimeSetting.volume, 0f, 1f);
        while (sfxSetting.pads.Count < SfxPlayer.PadCount) sfxSetting.pads.Add(new SfxSetting.SfxPadSetting());
    }

    /// <summary>Puts the WASAPI buffer values back into range.</summary>
    public void NormalizeWasapiBufferSettings()
    {
        wasapiSetting.bufferMs = Math.Clamp(wasapiSetting.bufferMs, 1, 500);
        wasapiSetting.appBufferMs = Math.Clamp(wasapiSetting.appBufferMs, 0, 500);
    }

    /// <summary>Auto buffer for WASAPI: the device and app buffers go back to their defaults.</summary>
    public void ApplyWasapiAutoBufferDefaults()
    {
        var d = new WasapiSetting();
        wasapiSetting.autoBuffer = true;
        wasapiSetting.bufferMs = d.bufferMs;
        wasapiSetting.appBufferMs = d.appBufferMs;
    }

    /// <summary>Leaves the managed (C#) audio path for the native audio core.</summary>
    public void ReturnAudioToNative()
    {
        asioSetting.useNativeAudioCore = true;
        asioSetting.useNativeWasapiMonitor = true;
        asioSetting.allowManagedAudioFallback = false;
    }

    /// <summary>
    /// After the monitor backend was chosen outside the settings window (MCP), writes the input
    /// mode the settings window stores beside it, as its Apply does, and saves both.
    /// </summary>
    public void ApplyAllObjectSetting()
    {
        asioSetting.audioInputMode = ResolvedMonitorBackend;
        Save();
    }

    public partial class RoleAudioSetting
    {
        /// <summary>Chooses the backend by the name of the caller's backend kind (ASIO, WASAPI, VST...).</summary>
        public void SetBackend<TKind>(TKind kind, string? instanceName) where TKind : struct, Enum
        {
            string name = kind.ToString().ToUpperInvariant();
            backend = name switch
            {
                "ASIO" => "ASIO",
                "WASAPI" => "WASAPI",
                "VSTBRIDGE" or "VST_INTERNAL_STUB" => "VST",
                _ => kind.ToString(),
            };
            if (backend == "ASIO" && instanceName != null) asio.deviceName = instanceName;
        }
    }

    public partial class SessionSetting
    {
        // The buffer settings kept before switching to Auto, so the user can go back.
        public string? bufferPresetBackup;
        public int bufferPresetBackupSamples;
        public int bufferPresetBackupSampleRate;
        public bool bufferPresetBackupAutoTune;

        [XmlIgnore]
        public bool IsBufferAuto => bufferPreset == nameof(AudioPreset.Auto) && autoTuneJitter;

        public void CaptureBufferPresetBackup(int sampleRate)
        {
            // Switching from Auto to Auto would keep nothing worth going back to.
            if (IsBufferAuto) return;
            bufferPresetBackup = ResolveBufferPresetName(this, sampleRate);
            bufferPresetBackupSamples = jitterBufferSize;
            bufferPresetBackupSampleRate = sampleRate;
            bufferPresetBackupAutoTune = autoTuneJitter;
        }

        /// <summary>The kept settings' name for a button ("A", "12 ms"), or null when none is kept.</summary>
        public string? BufferPresetBackupLabel()
        {
            if (bufferPresetBackup == null) return null;
            if (bufferPresetBackup != "Custom") return bufferPresetBackup;
            int sr = bufferPresetBackupSampleRate > 0 ? bufferPresetBackupSampleRate : 48000;
            return $"{bufferPresetBackupSamples * 1000.0 / sr:0.#} ms";
        }

        /// <summary>Goes back to the kept settings; false when none is kept.</summary>
        public bool RestoreBufferPresetBackup()
        {
            if (bufferPresetBackup == null) return false;
            bufferPreset = bufferPresetBackup == "Custom" ? "Custom" : bufferPresetBackup;
            jitterBufferSize = bufferPresetBackupSamples;
            autoTuneJitter = bufferPresetBackupAutoTune;
            bufferPresetBackup = null;
            return true;
        }

        /// <summary>The kept settings lapse once Auto is left; true when something was dropped.</summary>
        public bool DropStaleBufferPresetBackup()
        {
            if (bufferPresetBackup == null || IsBufferAuto) return false;
            bufferPresetBackup = null;
            return true;
        }

        public int ResolvedDrainMode() => aggressiveDrain ? Math.Max(1, drainMode) : 0;

        public MonitorSyncMode ResolvedMonitorSyncMode() =>
            Enum.TryParse(monitorSyncMode, ignoreCase: true, out MonitorSyncMode m) ? m : MonitorSyncMode.Full;

        public PeerChannelStrip? GetPeerChannelStrip(string userName) =>
            peerChannelStrips.Find(x => x.userName == userName);

        public PeerChannelStrip GetOrCreatePeerChannelStrip(string userName)
        {
            var st = GetPeerChannelStrip(userName);
            if (st == null)
            {
                st = new PeerChannelStrip { userName = userName };
                peerChannelStrips.Add(st);
            }
            return st;
        }

        /// <summary>Drops a member's strip when it holds nothing but defaults.</summary>
        public void PrunePeerChannelStrip(string userName)
        {
            var st = GetPeerChannelStrip(userName);
            if (st == null) return;
            var blank = new PeerChannelStrip { userName = userName };
            var ser = new XmlSerializer(typeof(PeerChannelStrip));
            string Text(PeerChannelStrip p) { var w = new StringWriter(); ser.Serialize(w, p); return w.ToString(); }
            if (Text(st) == Text(blank)) peerChannelStrips.Remove(st);
        }

        public int GetPeerDelayCorrectionMs(string userName) =>
            peerDelayCorrections.Find(x => x.userName == userName)?.delayCorrectionMs ?? 0;

        public void SetPeerDelayCorrectionMs(string userName, int ms)
        {
            peerDelayCorrections.RemoveAll(x => x.userName == userName);
            if (ms != 0) peerDelayCorrections.Add(new PeerDelayCorrectionEntry { userName = userName, delayCorrectionMs = ms });
        }

        public int? GetPeerBufferOverrideSamples(string userName) =>
            peerBufferOverrides.Find(x => x.userName == userName)?.jitterBufferSize;

        public void SetPeerBufferOverrideSamples(string userName, int? samples)
        {
            peerBufferOverrides.RemoveAll(x => x.userName == userName);
            if (samples.HasValue) peerBufferOverrides.Add(new PeerBufferOverrideEntry { userName = userName, jitterBufferSize = samples.Value });
        }

        public Dictionary<string, int> GetPeerBufferOverrideMap()
        {
            var map = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var e in peerBufferOverrides)
                if (!string.IsNullOrEmpty(e.userName)) map[e.userName] = e.jitterBufferSize;
            return map;
        }
    }

    public partial class PlayListSetting
    {
        public SongVolumeEntry? GetSongEntry(string path) => songVolumes.Find(x => x.path == path);

        public void SetSongSettings(string path, float volume, bool repeat, int speedPercent, int keySemitones)
        {
            var e = GetSongEntry(path);
            if (e == null) songVolumes.Add(e = new SongVolumeEntry { path = path });
            e.volume = volume;
            e.repeat = repeat;
            e.speedPercent = speedPercent;
            e.keySemitones = keySemitones;
        }

        public string? GetGuidePair(string songPath) => guidePairs.Find(x => x.songPath == songPath)?.guidePath;

        public double GetGuideOffsetSec(string songPath) => guidePairs.Find(x => x.songPath == songPath)?.offsetSec ?? 0;

        /// <summary>Pairs a guide track with a song; a null guide removes the pair.</summary>
        public void SetGuidePair(string songPath, string? guidePath, double offsetSec)
        {
            guidePairs.RemoveAll(x => x.songPath == songPath);
            if (!string.IsNullOrEmpty(guidePath))
                guidePairs.Add(new GuidePairEntry { songPath = songPath, guidePath = guidePath, offsetSec = offsetSec });
        }

        public void SetGuideOffsetSec(string songPath, double offsetSec)
        {
            var e = guidePairs.Find(x => x.songPath == songPath);
            if (e != null) e.offsetSec = offsetSec;
        }

        public SongMetronome? GetMetronomeSong(string songPath) =>
            metronomeSongs.Find(x => x.songPath == songPath)?.metronome;

        public void SetMetronomeSong(string songPath, SongMetronome metronome)
        {
            metronomeSongs.RemoveAll(x => x.songPath == songPath);
            if (metronome != null) metronomeSongs.Add(new MetronomeSongEntry { songPath = songPath, metronome = metronome });
        }
    }

    public partial class AvatarOverlaySetting
    {
        public List<AvatarPlacement> placements = new();

        public partial class AvatarPlacement
        {
            public string userId;
            public int x = -1;
            public int y = -1;
            public int widthPx;
        }

        public AvatarPlacement? Find(string userId) => placements.Find(p => p.userId == userId);

        public void Remember(string userId, int x, int y, int widthPx)
        {
            var p = Find(userId);
            if (p == null) placements.Add(p = new AvatarPlacement { userId = userId });
            p.x = x;
            p.y = y;
            p.widthPx = widthPx;
        }

        public void Forget(string userId) => placements.RemoveAll(p => p.userId == userId);
    }

    public partial class FontRoleMap
    {
        public List<FontRoleEntry> entries = new();

        public partial class FontRoleEntry
        {
            public string role;
            public string family;
        }

        internal string Get(FontRole role) => entries.Find(e => e.role == role.ToString())?.family ?? "";

        internal void Set(FontRole role, string family)
        {
            entries.RemoveAll(e => e.role == role.ToString());
            if (!string.IsNullOrEmpty(family)) entries.Add(new FontRoleEntry { role = role.ToString(), family = family });
        }
    }

    public partial class FontSizeMap
    {
        public List<FontSizeEntry> entries = new();

        public partial class FontSizeEntry
        {
            public string role;
            public int size;
        }

        /// <summary>The stored size of a role, 0 when none is stored.</summary>
        internal int Get(FontRole role) => entries.Find(e => e.role == role.ToString())?.size ?? 0;

        internal void Set(FontRole role, int size)
        {
            entries.RemoveAll(e => e.role == role.ToString());
            if (size > 0) entries.Add(new FontSizeEntry { role = role.ToString(), size = size });
        }
    }

    public partial class WindowPlacement
    {
        // Every placement attached in this run, so "reset all" can reach them.
        private static readonly List<WindowPlacement> attached = new();

        /// <summary>
        /// Restores the window's saved position and size (or the default size) and saves them
        /// again when the window closes (saveOnClose) or is moved.
        /// </summary>
        public void AttachTo(Window window, int defaultWidth, int defaultHeight, bool saveOnClose = true, bool restoreSize = true)
        {
            lock (attached) if (!attached.Contains(this)) attached.Add(this);
            var appWindow = window.AppWindow;
            double scale = WindowDpi.ScaleFor(appWindow);
            bool sizeOk = restoreSize && WindowPlacementBounds.IsRestorableSize(width, height, dpi);
            // A saved size is in the pixels of the dpi it was saved at.
            int w = sizeOk ? (int)(width * scale * 96 / (dpi > 0 ? dpi : 96)) : (int)(defaultWidth * scale);
            int h = sizeOk ? (int)(height * scale * 96 / (dpi > 0 ? dpi : 96)) : (int)(defaultHeight * scale);
            if (WindowPlacementBounds.HasPosition(x, y))
            {
                var area = Microsoft.UI.Windowing.DisplayArea.GetFromPoint(
                    new Windows.Graphics.PointInt32(x, y), Microsoft.UI.Windowing.DisplayAreaFallback.Nearest).WorkArea;
                var r = WindowPlacementBounds.Clamp(x, y, w, h, area.X, area.Y, area.Width, area.Height);
                appWindow.MoveAndResize(new Windows.Graphics.RectInt32(r.X, r.Y, r.Width, r.Height));
            }
            else
            {
                appWindow.Resize(new Windows.Graphics.SizeInt32(w, h));
            }
            void Store()
            {
                x = appWindow.Position.X;
                y = appWindow.Position.Y;
                width = appWindow.Size.Width;
                height = appWindow.Size.Height;
                dpi = (int)Math.Round(WindowDpi.ScaleFor(appWindow) * 96);
            }
            appWindow.Changed += (_, e) => { if (e.DidPositionChange || e.DidSizeChange) { Store(); RequestSave(); } };
            window.Closed += (_, _) => { Store(); if (saveOnClose) Instance.Save(); else RequestSave(); };
        }

        /// <summary>Forgets every saved window place; returns how many were forgotten.</summary>
        public static int ResetAllToDefaults()
        {
            int n = 0;
            lock (attached)
            {
                foreach (var p in attached)
                {
                    if (p.width > 0 || WindowPlacementBounds.HasPosition(p.x, p.y)) n++;
                    p.x = p.y = -1;
                    p.width = p.height = p.dpi = 0;
                }
            }
            RequestSave();
            return n;
        }
    }
}

public partial class AppSetting
{
    public partial class SessionSetting
    {
        /// <summary>
        /// Settings from before member cards had their own modes: turns the member mode on and
        /// starts every broadcast volume at its monitor volume, so what the user hears stays the same.
        /// </summary>
        public void NormalizeMemberCardModes()
        {
            if (!memberIndividualFxModeInitialized)
            {
                memberIndividualFxEnabled = true;
                memberIndividualFxModeInitialized = true;
            }
            if (!selfBroadcastVolumeInitialized)
            {
                selfBroadcastVolume = selfMonitorVolume;
                selfBroadcastVolumeInitialized = true;
            }
            foreach (var p in peerChannelStrips)
            {
                if (p.broadcastVolumeInitialized) continue;
                p.broadcastVolume = p.volume;
                p.broadcastVolumeInitialized = true;
            }
        }

        public partial class NoiseSuppressorSetting
        {
            /// <summary>How much each strength (weak, middle, strong) lowers the noise, in dB.</summary>
            public static readonly float[] StrengthReductionDb = { 6f, 12f, 18f };

            [XmlIgnore]
            public float ReductionDb => StrengthReductionDb[Math.Clamp(strength, 0, StrengthReductionDb.Length - 1)];
        }

        public partial class PeerChannelStrip
        {
            /// <summary>True when the EQ would not change the sound (all gains 0, no low cut).</summary>
            public bool IsEqCurveFlat() =>
                lowGainDb == 0 && mid1GainDb == 0 && mid2GainDb == 0 && highGainDb == 0 && hpfHz <= 0;

            public bool HasActiveEffect() =>
                (eqEnabled && !IsEqCurveFlat()) || gateEnabled || enhancerEnabled || deEsserEnabled
                || compEnabled || delayEnabled || limiterEnabled || reverbEnabled;

            /// <summary>Turns every effect of the strip off; volume and pan stay.</summary>
            public void ResetEffects()
            {
                eqEnabled = gateEnabled = enhancerEnabled = deEsserEnabled = false;
                compEnabled = delayEnabled = limiterEnabled = reverbEnabled = false;
            }
        }

        public partial class VoiceChangerSetting
        {
            public const int BankCount = 3;

            public partial class VoiceChangerBank
            {
                public string name;
                public float pitchSemitones;
                public float formantSemitones;
            }

            /// <summary>Fills the bank list up to BankCount (bank n is named "n").</summary>
            public void EnsureBanks()
            {
                while (banks.Count < BankCount)
                    banks.Add(new VoiceChangerBank { name = (banks.Count + 1).ToString() });
                selectedBank = Math.Clamp(selectedBank, 0, banks.Count - 1);
            }

            public VoiceChangerBank SelectedBank()
            {
                EnsureBanks();
                return banks[selectedBank];
            }

            /// <summary>The selected bank's conversion becomes the current one.</summary>
            public void NotifyBankSelected()
            {
                var b = SelectedBank();
                pitchSemitones = b.pitchSemitones;
                formantSemitones = b.formantSemitones;
            }

            /// <summary>Sets the conversion and keeps it in the selected bank.</summary>
            public void SetConversion(float pitch, float formant)
            {
                pitchSemitones = pitch;
                formantSemitones = formant;
                var b = SelectedBank();
                b.pitchSemitones = pitch;
                b.formantSemitones = formant;
            }

            public bool HasNoConversion() => ToRuntimeParams().HasNoConversion;

            public VoiceChanger.VoiceChangerParams ToRuntimeParams() => new()
            {
                Enabled = enabled,
                PitchSemitones = pitchSemitones,
                FormantSemitones = formantSemitones,
                PitchSmoothing = (float)pitchSmoothing,
                VoiceSensitivity = voiceSensitivity,
                ResponseMode = responseMode,
                VoiceRange = voiceRange,
                AnalysisBlockSize = analysisBlockSize,
                AperiodicGate = aperiodicGate,
                EpochVeto = epochVeto,
            };
        }
    }

    public partial class SfxSetting
    {
        public partial class SfxPadSetting
        {
            public string filePath;
            public float volume = 1f;
        }
    }
}
