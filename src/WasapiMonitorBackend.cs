using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace PribeZa;

/// <summary>
/// The WASAPI monitor's C# route, taken without the native audio core, after its native start failed
/// or on the user's choice: the mic from the monitor role's capture device (NAudio's WasapiCapture at
/// the app's rate and mic channels), each 10 ms block through the TestPump's mic and mix path
/// (<see cref="AsioManager.MixMicBlock"/>), and the monitor mix that returns out through NAudio's
/// WasapiOut in shared mode, event-driven or else polled, as the WASAPI broadcast output opens.
/// Also finds the endpoints the monitor settings name, for both routes.
/// </summary>
internal sealed class WasapiMonitorBackend : IAudioBackend, IWaveProvider
{
    private WasapiCapture? capture;
    private WasapiOut? output;
    private BufferedWaveProvider? mix;   // the monitor mix between the capture and the render thread
    private byte[] block = [];
    private int blockFill;
    private int blockFrames;
    private int latencyMs;
    private bool eventDriven;
    private long blocksMixed;
    private long renderDryEvents;   // the render asked for more than was mixed, after the first block
    private string? openedDeviceName;
    private string? openedDeviceHow;

    public AudioBackendKind Kind => AudioBackendKind.Wasapi;
    public bool IsRunning => capture?.CaptureState == CaptureState.Capturing && output?.PlaybackState == PlaybackState.Playing;

    public void Start(AudioBackendStartContext ctx)
    {
        if (capture != null) return;
        var settings = AppSetting.Instance;
        var wasapi = settings.monitorAudioSetting.wasapi;
        try
        {
            // A device the settings do not name, or no longer find, is the OS default endpoint.
            var (captureDevice, captureSel) = ResolveDevice(wasapi.captureDeviceId, wasapi.captureDeviceName, DataFlow.Capture);
            var (renderDevice, renderSel) = ResolveDevice(wasapi.renderDeviceId, wasapi.renderDeviceName, DataFlow.Render);
            using (var enumerator = new MMDeviceEnumerator())
            {
                captureDevice ??= enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, NAudio.CoreAudioApi.Role.Console);
                renderDevice ??= enumerator.GetDefaultAudioEndpoint(DataFlow.Render, NAudio.CoreAudioApi.Role.Console);
            }
            StartMix(ctx);
            try { output = OpenOutput(renderDevice, eventDriven = true); }
            catch (Exception ex)
            {
                AppLog.Warn("Audio", "WASAPI monitor (C#): event-driven output failed, polling", ex);
                output = OpenOutput(renderDevice, eventDriven = false);
            }
            capture = new WasapiCapture(captureDevice, true, latencyMs)
            {
                WaveFormat = new WaveFormat(settings.asioSetting.sampleRate, 16, settings.asioSetting.micChannels),
            };
            capture.DataAvailable += OnCaptured;
            openedDeviceName = $"{renderDevice.FriendlyName} / {captureDevice.FriendlyName}";
            openedDeviceHow = $"render={renderSel}/capture={captureSel}";
            output.Play();
            capture.StartRecording();
        }
        catch
        {
            Stop();
            throw;
        }
    }

    // The device-free part of the start: the monitor mix, the capture block and the mic and mix path.
    internal void StartMix(AudioBackendStartContext ctx)
    {
        var asio = AppSetting.Instance.asioSetting;
        latencyMs = Math.Clamp(AppSetting.Instance.monitorAudioSetting.wasapi.bufferMs, 10, 1000);
        blockFrames = asio.sampleRate / 100;
        mix = new BufferedWaveProvider(new WaveFormat(asio.sampleRate, 16, asio.playChannels))
        {
            BufferDuration = TimeSpan.FromMilliseconds(4 * latencyMs + 100),
            DiscardOnBufferOverflow = true,
        };
        block = new byte[blockFrames * asio.micChannels * sizeof(short)];
        blockFill = 0;
        AsioManager.Instance.StartMixBlocks(ctx, blockFrames);
    }

    private WasapiOut OpenOutput(MMDevice device, bool useEventSync)
    {
        var candidate = new WasapiOut(device, AudioClientShareMode.Shared, useEventSync, latencyMs);
        try { candidate.Init(this); }
        catch
        {
            candidate.Dispose();
            throw;
        }
        return candidate;
    }

    // The capture thread: whole blocks go through the mic and mix path, their monitor mix to the output.
    internal void OnCaptured(object? sender, WaveInEventArgs e)
    {
        for (int at = 0; at < e.BytesRecorded;)
        {
            int n = Math.Min(block.Length - blockFill, e.BytesRecorded - at);
            Buffer.BlockCopy(e.Buffer, at, block, blockFill, n);
            at += n;
            blockFill += n;
            if (blockFill < block.Length) continue;
            // The mic packets keep the block's array, so the next block gets a new one.
            byte[] full = block;
            block = new byte[full.Length];
            blockFill = 0;
            try
            {
                byte[]? played = AsioManager.Instance.MixMicBlock(full, blockFrames);
                if (played == null) continue;
                mix?.AddSamples(played, 0, played.Length);
                Interlocked.Increment(ref blocksMixed);
            }
            catch (Exception ex) { AppLog.Warn("Audio", "WASAPI monitor (C#) block error", ex); }
        }
    }

    WaveFormat IWaveProvider.WaveFormat => mix!.WaveFormat;

    // The render thread reads the mixed blocks; a read that finds fewer counts as a dropout.
    int IWaveProvider.Read(byte[] buffer, int offset, int count)
    {
        var m = mix;
        if (m == null)
        {
            Array.Clear(buffer, offset, count);
            return count;
        }
        if (m.BufferedBytes < count && Interlocked.Read(ref blocksMixed) > 0)
            Interlocked.Increment(ref renderDryEvents);
        return m.Read(buffer, offset, count);
    }

    public void Stop()
    {
        var c = capture;
        var o = output;
        capture = null;
        output = null;
        if (c != null)
        {
            c.DataAvailable -= OnCaptured;
            try { c.StopRecording(); }
            catch (Exception ex) { AppLog.Warn("Audio", "WASAPI monitor (C#) capture stop error", ex); }
            c.Dispose();
        }
        if (o != null)
        {
            try { o.Stop(); }
            catch (Exception ex) { AppLog.Warn("Audio", "WASAPI monitor (C#) output stop error", ex); }
            o.Dispose();
        }
        mix = null;
        openedDeviceName = null;
        openedDeviceHow = null;
    }

    private readonly BackendStatus status = new();
    public BackendStatus Status
    {
        get
        {
            int sampleRate = AppSetting.Instance.asioSetting.sampleRate;
            var m = mix;
            status.EffectiveSampleRate = sampleRate;
            status.EventDriven = eventDriven;
            status.Native = false;
            status.CaptureQuantumFrames = blockFrames;
            status.RenderQuantumFrames = blockFrames;
            status.EstimatedCaptureLatencyFrames = latencyMs * sampleRate / 1000;
            status.EstimatedRenderLatencyFrames = latencyMs * sampleRate / 1000;
            status.QueueCurrentFrames = m != null ? m.BufferedBytes / m.WaveFormat.BlockAlign : -1;
            status.QueueTargetFrames = 0;
            status.Xruns = Interlocked.Read(ref renderDryEvents);
            status.OpenedDeviceName = openedDeviceName;
            status.OpenedDeviceHow = openedDeviceHow;
            return status;
        }
    }

    /// <summary>
    /// Returns the device and how it was found ("id", "name"), or (null, "default") when the
    /// setting is empty or the named device is gone, so the OS default endpoint is used.
    /// </summary>
    public static (MMDevice? Device, string Selection) ResolveDevice(string? deviceId, string? deviceName, DataFlow flow)
    {
        if (string.IsNullOrEmpty(deviceId) && string.IsNullOrEmpty(deviceName)) return (null, "default");
        using var enumerator = new MMDeviceEnumerator();
        foreach (MMDevice device in enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active))
        {
            if (!string.IsNullOrEmpty(deviceId) && device.ID == deviceId) return (device, "id");
        }
        foreach (MMDevice device in enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active))
        {
            if (!string.IsNullOrEmpty(deviceName) && device.FriendlyName == deviceName) return (device, "name");
        }
        return (null, "default");
    }
}
