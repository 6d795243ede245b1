/*
 * Plays in-world game sound effects and pitch tones through one shared WorldGameSoundPlayer.
 * Windows call Enable and Disable to keep a reference count. Play requests are dropped unless that
 * count is positive, sound is unmuted and volume is above zero. Before each play, EnsureConfigured
 * rebuilds the player's clips if the mixer sample rate or the asset generation has moved since the
 * last configure. Each enum value's asset file is decoded through a cache keyed on file state. The
 * mixer then pulls samples through MixInto or MixSplitInto.
 */
namespace PribeZa;

internal static class WorldGameSounds
{
    private static readonly object ConfigureLock = new();
    private static readonly WorldGameSoundPlayer Player = new();
    /// <summary>
    /// Number of callers that have enabled sound. Only the first Enable configures and prepares the
    /// engine, and only the last Disable stops playback.
    /// </summary>
    private static int enabledWindows;

    // インワールドのアセット編集が起きた世代。WorldItemAssets の Changed でインクリメント。
    private static int assetGeneration;
    /// <summary>
    /// Starts at -1 so the first EnsureConfigured always configures, because assetGeneration starts
    /// at 0 and only increments.
    /// </summary>
    private static int configuredAssetGeneration = -1;

    static WorldGameSounds()
    {
        // The Changed handler may run on another thread, so the bump is atomic. The next play then
        // sees a new generation and reloads the clips.
        WorldItemAssets.Changed += () => Interlocked.Increment(ref assetGeneration);
        PribeZa.NativeBridge.NativeAuxSound.HookWorld(Player);
    }

    /// <summary>
    /// Volatile because Audible and IsMuted read this flag without any lock.
    /// </summary>
    private static volatile bool muted;

    /// <summary>既定の音量。</summary>
    internal const int DefaultVolumePercent = 100;

    /// <summary>ネイティブ側から直接鳴らすために渡す。</summary>
    internal static WorldGameSoundPlayer PlayerForNative { get { return Player; } }

    /// <summary>ピッチ音が鳴っているかどうか。</summary>
    internal static bool IsPitchActive { get { return IsEnabled && Player.IsPitchActive; } }

    internal static bool IsEnabled { get { return Thread.VolatileRead(ref enabledWindows) > 0; } }

    internal static bool IsMuted { get { return muted; } }

    /// <summary>設定値 (0〜100)。</summary>
    internal static int VolumePercent { get { return (int)Math.Round(Player.Volume * 100.0f); } }

    internal static void LoadSetting(bool isMuted, int volumePercent)
    {
        // The percent is clamped before scaling, so 150 becomes 1.0 and -5 becomes 0.0.
        Player.Volume = Math.Clamp(volumePercent, 0, 100) / 100.0f;
        muted = isMuted;
    }

    internal static void SetMuted(bool value)
    {
        // Unmuting does not restart anything; it only lets later plays through.
        if (muted == value)
        {
            return;
        }
        muted = value;
        if (value)
        {
            Player.StopAll();
        }
    }

    internal static void SetVolumePercent(int percent)
    {
        Player.Volume = Math.Clamp(percent, 0, 100) / 100.0f;
    }

    private static bool Audible { get { return !muted && Player.Volume > 0.0f; } }

    internal static void Enable()
    {
        // Only the 0→1 transition does setup, and any failure is swallowed so Enable never throws.
        if (Interlocked.Increment(ref enabledWindows) != 1)
        {
            return;
        }
        try
        {
            EnsureConfigured();
            AuxSoundEngine.Prepare();
        }
        catch
        {
        }
    }

    internal static void Disable()
    {
        int remaining = Interlocked.Decrement(ref enabledWindows);
        if (remaining > 0)
        {
            return;
        }
        // Extra Disable calls push the count below zero. Resetting it to 0 lets the next Enable
        // reach 1 and configure again.
        if (remaining < 0)
        {
            Interlocked.Exchange(ref enabledWindows, 0);
        }
        Player.StopAll();
    }

    internal static void Play(WorldGameSound sound)
    {
        if (!IsEnabled || !Audible)
        {
            return;
        }
        try
        {
            // Runs on every play so a rate or asset change is picked up. When nothing changed, it
            // returns on the fast path without locking.
            EnsureConfigured();
            AuxSoundEngine.Prepare();
            Player.Trigger(sound);
        }
        catch
        {
        }
    }

    /// <summary>
    /// 音量を振幅に掛けてピッチトラックを鳴らす。
    /// </summary>
    internal static void PlayPitch(WorldPitchTrack track)
    {
        if (!IsEnabled || !Audible)
        {
            return;
        }
        try
        {
            EnsureConfigured();
            AuxSoundEngine.Prepare();
            float volume = Player.Volume;
            // At full volume the track passes through unchanged. At volume 0.5, an amplitude of
            // 0.8 becomes 0.4.
            if (volume < 1.0f)
            {
                track = new WorldPitchTrack(track.Frequencies, track.IntervalMs, track.Amplitude * volume);
            }
            Player.PlayPitch(track);
        }
        catch
        {
        }
    }

    internal static void StopPitch()
    {
        Player.StopPitch();
    }

    /// <summary>Knock3 を乱数のピッチで鳴らす。</summary>
    internal static void PlayKnock3RandomPitch()
    {
        if (!IsEnabled || !Audible)
        {
            return;
        }
        try
        {
            EnsureConfigured();
            AuxSoundEngine.Prepare();
            Player.TriggerKnock3RandomPitch();
        }
        catch
        {
        }
    }

    internal static bool MixInto(float[] destination, int frames, int channels)
    {
        // Returns false without rendering while disabled.
        return IsEnabled && Player.RenderAdditive(destination, frames, channels);
    }

    /// <summary>効果音とピッチ音の寄与を別々のバッファに書く。</summary>
    internal static void MixSplitInto(float[] clipsDestination, float[] pitchDestination, int frames, int channels)
    {
        if (!IsEnabled)
        {
            return;
        }
        // The two calls differ only in their two flags, which split clip output into the first
        // buffer and pitch output into the second, as the summary states.
        Player.RenderAdditive(clipsDestination, frames, channels, true, false);
        Player.RenderAdditive(pitchDestination, frames, channels, false, true);
    }

    internal static string AssetIdOf(WorldGameSound sound)
    {
        // For example, Knock3 gives "sound.knock_3".
        return "sound." + ToSnakeCase(sound.ToString());
    }

    // Knock3 → knock_3，LetBegin → let_begin
    private static string ToSnakeCase(string name)
    {
        var builder = new System.Text.StringBuilder(name.Length + 4);
        for (int i = 0; i < name.Length; i++)
        {
            char ch = name[i];
            if (char.IsUpper(ch))
            {
                if (i > 0)
                {
                    builder.Append('_');
                }
                builder.Append(char.ToLowerInvariant(ch));
            }
            else if (char.IsAsciiDigit(ch))
            {
                // An underscore goes only before the first digit of a run and never after an
                // existing underscore. So "Ab12" gives "ab_12", and "A_1" gives "a_1".
                if (i > 0 && !char.IsAsciiDigit(name[i - 1]) && builder[builder.Length - 1] != '_')
                {
                    builder.Append('_');
                }
                builder.Append(ch);
            }
            else
            {
                builder.Append(ch);
            }
        }
        return builder.ToString();
    }

    private static void EnsureConfigured()
    {
        // Falls back to 48000 while the mixer reports no positive rate.
        int sampleRate = AudioMixer.SampleRate > 0 ? AudioMixer.SampleRate : 48000;
        int generation = Thread.VolatileRead(ref assetGeneration);
        // Unlocked check first; the same test repeats under the lock so concurrent callers
        // configure only once.
        if (Player.SampleRate == sampleRate && configuredAssetGeneration == generation)
        {
            return;
        }
        lock (ConfigureLock)
        {
            // Re-read inside the lock so the stored generation matches the assets actually
            // decoded.
            generation = Thread.VolatileRead(ref assetGeneration);
            if (Player.SampleRate == sampleRate && configuredAssetGeneration == generation)
            {
                return;
            }
            Player.Configure(sampleRate, DecodeAvailableSounds(sampleRate));
            configuredAssetGeneration = generation;
        }
    }

    /// <summary>
    /// Holds one entry per sound. An entry is reused only when its DecodeKey is equal, and it is
    /// only touched inside ConfigureLock.
    /// </summary>
    private static readonly Dictionary<WorldGameSound, (DecodeKey Key, float[] Samples)> DecodeCache = new();

    private static float[][] DecodeAvailableSounds(int sampleRate)
    {
        WorldGameSound[] values = Enum.GetValues<WorldGameSound>();
        // Indexed by the enum's integer value, so the values must run from 0 without gaps. A slot
        // stays null when its sound has no path or fails to decode.
        var sounds = new float[values.Length][];
        foreach (WorldGameSound sound in values)
        {
            string path = WorldItemAssets.PathOf(AssetIdOf(sound));
            if (path.Length == 0)
            {
                continue;
            }
            try
            {
                var info = new FileInfo(path);
                // A missing file gets length -1 and ticks 0, so its key never equals one built
                // from an existing file.
                var key = new DecodeKey(path, info.Exists ? info.Length : -1, info.Exists ? info.LastWriteTimeUtc.Ticks : 0, sampleRate);
                if (DecodeCache.TryGetValue(sound, out var cached) && cached.Key == key)
                {
                    sounds[(int)sound] = cached.Samples;
                    continue;
                }
                if (!SfxDecoder.TryDecode(path, sampleRate, out float[] decoded, out int channels, out _))
                {
                    continue;
                }
                // Multichannel audio is averaged down to one channel, and the mono result is what
                // gets cached.
                float[] mono = channels <= 1 ? decoded : ToMono(decoded, channels);
                sounds[(int)sound] = mono;
                DecodeCache[sound] = (key, mono);
            }
            catch (Exception ex)
            {
                // One unreadable file only leaves its own slot null. Failures are not cached, so
                // the next configure tries again.
                AppLog.Warn("world-sound", $"読めません ({sound})", ex);
            }
        }
        return sounds;
    }

    private static float[] ToMono(float[] interleaved, int channels)
    {
        // A trailing partial frame is dropped. For example, 7 stereo samples give 3 frames.
        int frames = interleaved.Length / channels;
        var mono = new float[frames];
        for (int f = 0; f < frames; f++)
        {
            float sum = 0.0f;
            int start = f * channels;
            for (int c = 0; c < channels; c++)
            {
                sum += interleaved[start + c];
            }
            mono[f] = sum / channels;
        }
        return mono;
    }

    // 音が替わる変更のたびに再デコードしないよう、ファイルの状態からキーを作って判定する。
    private readonly record struct DecodeKey(string Path, long Length, long WriteTicks, int SampleRate);
}
