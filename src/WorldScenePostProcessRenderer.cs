/*
 * Runs a scene image through an optional chain of Win2D effects (exposure, contrast, saturation,
 * temperature and tint, a thresholded glow, blur, vignette) and returns either a reused render
 * target holding the result or the untouched source. Render normalizes the settings and skips all
 * work when the chain would change nothing. Otherwise EnsureResources builds the effect objects
 * for the device and source size, Configure links only the active stages and writes their
 * per-frame values, and the result is drawn into the output target. Other than device loss,
 * failures release every resource and are held for one later TryTakeFailure call.
 */
using System;
using System.Globalization;
using System.Numerics;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.Text;
using Windows.Foundation;
using Windows.Graphics.Effects;
using Windows.UI;

namespace PribeZa;

/// <summary>Post chain: 色補正 / Glow / Blur / Vignette.</summary>
internal sealed class WorldScenePostProcessRenderer : IDisposable
{
    /// <summary>
    /// One bit per stage; ActiveStages combines them to describe which effect nodes sit in this
    /// frame's graph.
    /// </summary>
    [Flags]
    internal enum Stage
    {
        None = 0, Exposure = 1, Contrast = 2, Saturation = 4, Temperature = 8,
        Glow = 16, Blur = 32, Vignette = 64,
    }

    /// <summary>
    /// All bits set is a value ActiveStages never returns, so the first Configure after creation or
    /// release always rewires.
    /// </summary>
    private Stage wiredStages = (Stage)(-1);
    private CanvasDevice? device;
    private CanvasRenderTarget? output;
    private ExposureEffect? exposure;
    private ContrastEffect? contrast;
    private SaturationEffect? saturation;
    private TemperatureAndTintEffect? temperature;
    private LuminanceToAlphaEffect? luminance;
    private LinearTransferEffect? threshold;
    private GaussianBlurEffect? glowBlur;
    private ColorSourceEffect? glowColor;
    private AlphaMaskEffect? glowMask;
    private ArithmeticCompositeEffect? glowComposite;
    private GaussianBlurEffect? blur;
    private VignetteEffect? vignette;
    /// <summary>
    /// The earliest unreported failure; later ones are dropped until TryTakeFailure clears it.
    /// </summary>
    private Exception? pendingFailure;
    private long resourceCreateCount;
    private long resourceReleaseCount;
    private CanvasRenderTarget? wiredSource;
    private ICanvasImage? wiredLast;
    /// <summary>
    /// Last parsed color strings and their values, so CachedColor parses only when the text
    /// changes.
    /// </summary>
    private string? glowColorText;
    private Color glowColorValue;
    private string? vignetteColorText;
    private Color vignetteColorValue;
    private const float NeutralEpsilon = 0.0001f;

    public CanvasRenderTarget Render(CanvasDevice targetDevice, CanvasRenderTarget source, WorldScenePostProcessSettings settings, bool bypass)
    {
        settings ??= WorldScenePostProcessSettings.Disabled;
        settings.Normalize();
        // IsNeutral holds exactly when ActiveStages would return None, so Configure never runs
        // with an empty stage set.
        if (bypass || !settings.Enabled || IsNeutral(settings))
        {
            // Releasing here — not merely bypassing — means an inactive
            // post chain holds no render target or effect resources.
            if (output is not null) ReleaseResources();
            return source;
        }
        try
        {
            EnsureResources(targetDevice, source);
            ICanvasImage last = Configure(source, settings);
            using var session = output!.CreateDrawingSession();
            // Without clearing to transparent, DrawImage blends over the previous frame's pixels
            // wherever the chain's output is not fully opaque.
            session.Clear(Color.FromArgb(0, 0, 0, 0));
            session.DrawImage(last);
            return output;
        }
        catch (Exception exception) when (!targetDevice.IsDeviceLost(exception.HResult))
        {
            // The frame still shows the unprocessed source, and the next Render rebuilds
            // everything from scratch.
            pendingFailure ??= exception;
            ReleaseResources();
            return source;
        }
    }

    /// <summary>
    /// Hands out the stored failure once and clears it.
    /// </summary>
    public bool TryTakeFailure(out Exception? exception)
    {
        exception = pendingFailure;
        pendingFailure = null;
        return exception is not null;
    }

    public void Dispose() => ReleaseResources();

    private void EnsureResources(CanvasDevice targetDevice, CanvasRenderTarget source)
    {
        // Reuse requires the same device object, identical pixel size and a DPI within 0.01; any
        // other change rebuilds every effect.
        if (device == targetDevice && output is not null &&
            output.SizeInPixels.Width == source.SizeInPixels.Width &&
            output.SizeInPixels.Height == source.SizeInPixels.Height &&
            Math.Abs(output.Dpi - source.Dpi) <= 0.01f)
        {
            return;
        }
        ReleaseResources();
        device = targetDevice;
        output = new CanvasRenderTarget(targetDevice, source.SizeInPixels.Width, source.SizeInPixels.Height, source.Dpi);
        resourceCreateCount++;
        exposure = new ExposureEffect();
        // These Source links form a default chain; Configure overwrites the Source of each stage
        // it includes.
        contrast = new ContrastEffect { Source = exposure };
        saturation = new SaturationEffect { Source = contrast };
        temperature = new TemperatureAndTintEffect { Source = saturation };
        // Glow branch: luminance becomes alpha, the threshold remaps it, the blur spreads it, and
        // the result masks a solid glow color.
        luminance = new LuminanceToAlphaEffect { Source = temperature };
        threshold = new LinearTransferEffect { Source = luminance, ClampOutput = true };
        glowBlur = new GaussianBlurEffect { Source = threshold };
        glowColor = new ColorSourceEffect();
        glowMask = new AlphaMaskEffect { Source = glowColor, AlphaMask = glowBlur };
        // The arithmetic composite gives Source1 + Source2Amount × Source2; with strength 0.5,
        // half the masked glow color is added onto the graded image.
        glowComposite = new ArithmeticCompositeEffect { Source1 = temperature, Source2 = glowMask, Source1Amount = 1, MultiplyAmount = 0, Offset = 0 };
        blur = new GaussianBlurEffect { Source = glowComposite };
        vignette = new VignetteEffect { Source = blur };
    }

    /// <summary>Which stages this frame actually draws — used by
    /// <see cref="Configure"/> so per-frame writes only ever target a stage
    /// that is wired.</summary>
    internal static Stage ActiveStages(WorldScenePostProcessSettings settings)
    {
        var grade = settings.Grade;
        var stages = Stage.None;
        if (Math.Abs(grade.Exposure) >= NeutralEpsilon) stages |= Stage.Exposure;
        if (Math.Abs(grade.Contrast) >= NeutralEpsilon) stages |= Stage.Contrast;
        // Saturation is neutral at 1, not at 0 like the other grade values.
        if (Math.Abs(grade.Saturation - 1.0f) >= NeutralEpsilon) stages |= Stage.Saturation;
        if (Math.Abs(grade.Temperature) >= NeutralEpsilon || Math.Abs(grade.Tint) >= NeutralEpsilon) stages |= Stage.Temperature;
        // Same conjuncts `IsNeutral` consults — including whether Glow/Blur/
        // Vignette contribute anything — so the wired graph and the ran graph
        // agree on which stages exist this frame.
        if (settings.Glow.Enabled && settings.Glow.Strength > 0f) stages |= Stage.Glow;
        if (settings.Blur.Enabled && settings.Blur.Amount > 0f) stages |= Stage.Blur;
        if (settings.Vignette.Enabled && settings.Vignette.Amount > 0f) stages |= Stage.Vignette;
        return stages;
    }

    private ICanvasImage Configure(CanvasRenderTarget source, WorldScenePostProcessSettings settings)
    {
        // Graph topology rarely changes (only on a stage going on/off or a new
        // source), so rewire only on change; the scalar and color writes
        // below run every frame.
        var stage = ActiveStages(settings);
        // Rewire only when the stage set changes, a different source target arrives, or after a
        // release has cleared wiredLast.
        if (stage != wiredStages || !ReferenceEquals(source, wiredSource) || wiredLast is null)
        {
            ICanvasImage last = source;
            // Each active stage takes the previous node as its source, so inactive stages are left
            // out of the graph entirely. With only Contrast and Vignette active, the chain is
            // source → contrast → vignette.
            if ((stage & Stage.Exposure) != 0) { exposure!.Source = last; last = exposure!; }
            if ((stage & Stage.Contrast) != 0) { contrast!.Source = last; last = contrast!; }
            if ((stage & Stage.Saturation) != 0) { saturation!.Source = last; last = saturation!; }
            if ((stage & Stage.Temperature) != 0) { temperature!.Source = last; last = temperature!; }
            if ((stage & Stage.Glow) != 0)
            {
                // The glow reads the current image twice: once to extract bright areas and once as
                // the base the glow is added onto.
                luminance!.Source = last;
                glowComposite!.Source1 = last;
                last = glowComposite!;
            }
            // Blur follows glow, so it also softens the glow halo.
            if ((stage & Stage.Blur) != 0) { blur!.Source = last; last = blur!; }
            if ((stage & Stage.Vignette) != 0) { vignette!.Source = last; last = vignette!; }
            wiredStages = stage;
            wiredSource = source;
            wiredLast = last;
        }

        var grade = settings.Grade;
        if ((stage & Stage.Exposure) != 0) exposure!.Exposure = grade.Exposure;
        if ((stage & Stage.Contrast) != 0) contrast!.Contrast = grade.Contrast;
        if ((stage & Stage.Saturation) != 0) saturation!.Saturation = grade.Saturation;
        if ((stage & Stage.Temperature) != 0) { temperature!.Temperature = grade.Temperature; temperature.Tint = grade.Tint; }
        if ((stage & Stage.Glow) != 0)
        {
            // Maps value x to (x − t)/(1 − t), clamped to 0..1. With threshold 0.75 the slope is 4
            // and the offset is −3, so luminance 0.8 gives 0.2 and anything at or below 0.75 gives
            // 0. The 0.01 floor caps the slope at 100 when the threshold reaches 1.
            float denominator = Math.Max(0.01f, 1.0f - settings.Glow.Threshold);
            // The alpha channel is included because the luminance stage stores brightness in
            // alpha.
            threshold!.RedSlope = threshold.GreenSlope = threshold.BlueSlope = threshold.AlphaSlope = 1.0f / denominator;
            float offset = -settings.Glow.Threshold / denominator;
            threshold.RedOffset = threshold.GreenOffset = threshold.BlueOffset = threshold.AlphaOffset = offset;
            glowBlur!.BlurAmount = settings.Glow.Spread;
            // An unparseable glow color falls back to opaque white; the vignette falls back to
            // opaque black.
            glowColor!.Color = CachedColor(settings.Glow.Color, ref glowColorText, ref glowColorValue, Color.FromArgb(255, 255, 255, 255));
            glowComposite!.Source2Amount = settings.Glow.Strength;
        }
        if ((stage & Stage.Blur) != 0) blur!.BlurAmount = settings.Blur.Amount;
        if ((stage & Stage.Vignette) != 0)
        {
            vignette!.Amount = settings.Vignette.Amount;
            vignette.Curve = settings.Vignette.Curve;
            vignette.Color = CachedColor(settings.Vignette.Color, ref vignetteColorText, ref vignetteColorValue, Color.FromArgb(255, 0, 0, 0));
        }
        // After a rewire this is the node just stored; otherwise it is the node kept from an
        // earlier frame.
        return wiredLast!;
    }

    private static Color CachedColor(string value, ref string? cachedText, ref Color cachedValue, Color fallback)
    {
        // The ordinal match on the previous text avoids reparsing the same string every frame.
        if (string.Equals(value, cachedText, StringComparison.Ordinal)) return cachedValue;
        cachedText = value;
        cachedValue = ParseColor(value, fallback);
        return cachedValue;
    }

    private static bool IsNeutral(WorldScenePostProcessSettings settings)
    {
        var grade = settings.Grade;
        return Math.Abs(grade.Exposure) < NeutralEpsilon &&
            Math.Abs(grade.Contrast) < NeutralEpsilon &&
            Math.Abs(grade.Saturation - 1.0f) < NeutralEpsilon &&
            Math.Abs(grade.Temperature) < NeutralEpsilon &&
            Math.Abs(grade.Tint) < NeutralEpsilon &&
            (!settings.Glow.Enabled || settings.Glow.Strength <= 0.0f) &&
            (!settings.Blur.Enabled || settings.Blur.Amount <= 0.0f) &&
            (!settings.Vignette.Enabled || settings.Vignette.Amount <= 0.0f);
    }

    /// <summary>
    /// Accepts only '#' followed by eight hex digits in AARRGGBB order. For example, "#80FF0000"
    /// gives alpha 0x80, red 255, green 0, blue 0. Any other length or content returns the
    /// fallback.
    /// </summary>
    internal static Color ParseColor(string? value, Color fallback)
    {
        if (value is null || value.Length != 9 || value[0] != '#' ||
            !uint.TryParse(value.AsSpan(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint packed))
        {
            return fallback;
        }
        return Color.FromArgb((byte)(packed >> 24), (byte)(packed >> 16), (byte)(packed >> 8), (byte)packed);
    }

    internal string DiagnosticSummary()
    {
        // Reports "none" when no output target exists, otherwise width x height in pixels.
        string size = output is null ? "none" : $"{output.SizeInPixels.Width}x{output.SizeInPixels.Height}";
        return $"postProcess={size} postCreate={resourceCreateCount} postRelease={resourceReleaseCount}";
    }

    private void ReleaseResources()
    {
        // Release is counted only when something existed, so repeated calls after a release leave
        // the counter unchanged.
        bool hadResources = output is not null || exposure is not null || vignette is not null;
        // Effects are disposed from the end of the chain back to the start, and the output target
        // last.
        vignette?.Dispose();
        blur?.Dispose();
        glowComposite?.Dispose();
        glowMask?.Dispose();
        glowColor?.Dispose();
        glowBlur?.Dispose();
        threshold?.Dispose();
        luminance?.Dispose();
        temperature?.Dispose();
        saturation?.Dispose();
        contrast?.Dispose();
        exposure?.Dispose();
        output?.Dispose();
        vignette = null; blur = null; glowComposite = null; glowMask = null; glowColor = null;
        glowBlur = null; threshold = null; luminance = null; temperature = null; saturation = null;
        contrast = null; exposure = null; output = null; device = null;
        // Resetting the wiring state forces a full rewire against the new effect objects after the
        // next EnsureResources.
        wiredStages = (Stage)(-1); wiredSource = null; wiredLast = null;
        if (hadResources) resourceReleaseCount++;
    }
}
