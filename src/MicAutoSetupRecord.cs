/*
 * Holds one automatic microphone setup result for MessagePack serialization: settings before and
 * after, applied time, skipped stages and measured levels.
 */
using MessagePack;
namespace PribeZa;
[MessagePackObject]
public sealed class MicAutoSetupRecord
{
    /// <summary>
    /// Integer keys fix each field's position in the serialized data, so renumbering them stops
    /// older stored records from reading correctly.
    /// </summary>
    [Key(0)] public int style;
    [Key(1)] public MicAutoSetupValues before = null!;
    [Key(2)] public MicAutoSetupValues after = null!;
    [Key(3)] public string appliedAt = "";
    [Key(4)] public string skippedStages = "";

    /// <summary>
    /// Levels start as NaN until set; any comparison with NaN is false, so test with float.IsNaN.
    /// </summary>
    [Key(5)] public float noiseFloorDryDb = float.NaN;
    [Key(6)] public float l10Db = float.NaN;
    [Key(7)] public float l50Db = float.NaN;
    [Key(8)] public float l95Db = float.NaN;
    [Key(9)] public float f0LowHz = float.NaN;
    [Key(10)] public float sibilanceDb = float.NaN;
    [Key(11)] public float outputL50Db = float.NaN;
}
