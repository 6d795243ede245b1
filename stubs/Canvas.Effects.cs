// Stand-in for Win2D (Microsoft.Graphics.Canvas.Effects), which no registry here serves.
// Effects keep their inputs and settings; none is computed or drawn.
using Windows.UI;

namespace Microsoft.Graphics.Canvas.Effects;

public enum EffectBorderMode { Soft, Hard }
public enum EffectOptimization { Speed, Balanced, Quality }

public struct Matrix5x4
{
    public float M11, M12, M13, M14;
    public float M21, M22, M23, M24;
    public float M31, M32, M33, M34;
    public float M41, M42, M43, M44;
    public float M51, M52, M53, M54;
}

/// <summary>
/// Dispose does nothing, and no effect here produces pixels, unlike Win2D, where an effect builds a
/// Direct2D effect graph and disposing it releases that.
/// </summary>
public abstract class CanvasEffectBase : ICanvasImage
{
    public void Dispose() { }
}

public sealed class GaussianBlurEffect : CanvasEffectBase
{
    public ICanvasImage? Source { get; set; }
    public float BlurAmount { get; set; } = 3f;
    public EffectBorderMode BorderMode { get; set; }
    public EffectOptimization Optimization { get; set; } = EffectOptimization.Balanced;
}

public sealed class PremultiplyEffect : CanvasEffectBase
{
    public ICanvasImage? Source { get; set; }
}

public sealed class ColorMatrixEffect : CanvasEffectBase
{
    public ICanvasImage? Source { get; set; }
    /// <summary>
    /// This starts as an all-zero matrix, so a caller that never sets it gets every channel
    /// multiplied by zero, unlike Win2D, whose ColorMatrixEffect starts with the identity matrix.
    /// </summary>
    public Matrix5x4 ColorMatrix { get; set; }
    public CanvasAlphaMode AlphaMode { get; set; }
    public bool ClampOutput { get; set; }
}

public sealed class VignetteEffect : CanvasEffectBase
{
    public ICanvasImage? Source { get; set; }
    public float Amount { get; set; } = 0.1f;
    public float Curve { get; set; } = 0.5f;
    public Color Color { get; set; } = Color.FromArgb(255, 0, 0, 0);
}

public sealed class TemperatureAndTintEffect : CanvasEffectBase
{
    public ICanvasImage? Source { get; set; }
    public float Temperature { get; set; }
    public float Tint { get; set; }
}

public sealed class SaturationEffect : CanvasEffectBase
{
    public ICanvasImage? Source { get; set; }
    public float Saturation { get; set; } = 0.5f;
}

public sealed class LuminanceToAlphaEffect : CanvasEffectBase
{
    public ICanvasImage? Source { get; set; }
}

public sealed class LinearTransferEffect : CanvasEffectBase
{
    public ICanvasImage? Source { get; set; }
    public float RedOffset { get; set; }
    public float RedSlope { get; set; } = 1f;
    public bool RedDisable { get; set; }
    public float GreenOffset { get; set; }
    public float GreenSlope { get; set; } = 1f;
    public bool GreenDisable { get; set; }
    public float BlueOffset { get; set; }
    public float BlueSlope { get; set; } = 1f;
    public bool BlueDisable { get; set; }
    public float AlphaOffset { get; set; }
    public float AlphaSlope { get; set; } = 1f;
    public bool AlphaDisable { get; set; }
    public bool ClampOutput { get; set; }
}

public sealed class ExposureEffect : CanvasEffectBase
{
    public ICanvasImage? Source { get; set; }
    public float Exposure { get; set; }
}

public sealed class ContrastEffect : CanvasEffectBase
{
    public ICanvasImage? Source { get; set; }
    public float Contrast { get; set; }
    public bool ClampSource { get; set; }
}

public sealed class ColorSourceEffect : CanvasEffectBase
{
    public Color Color { get; set; } = Color.FromArgb(255, 255, 255, 255);
}

public sealed class ArithmeticCompositeEffect : CanvasEffectBase
{
    public ICanvasImage? Source1 { get; set; }
    public ICanvasImage? Source2 { get; set; }
    public float MultiplyAmount { get; set; } = 1f;
    public float Source1Amount { get; set; }
    public float Source2Amount { get; set; }
    public float Offset { get; set; }
    public bool ClampOutput { get; set; }
}

public sealed class AlphaMaskEffect : CanvasEffectBase
{
    public ICanvasImage? Source { get; set; }
    public ICanvasImage? AlphaMask { get; set; }
}
