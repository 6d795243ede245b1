using System.Numerics;

namespace PribeZa;

/// <summary>Receives what VmcOscParser decodes from one VMC datagram.</summary>
internal interface IVmcSink
{
    void OnBone(int bone, Vector3 position, Quaternion rotation);
    void OnBlend(ReadOnlySpan<byte> name, float value);
    void OnBlendApply();
    void OnOk(int loaded);
}
