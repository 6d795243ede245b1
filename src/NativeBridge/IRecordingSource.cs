/*
 * Interface for reading recorded samples, querying status and stopping, plus a native ABI version
 * constant.
 */
namespace PribeZa.NativeBridge;

internal interface IRecordingSource
{
	int Read(float[] samples, out NativeRecordingCapture.Block block);
	NativeRecordingCapture.Status GetStatus();
	void Stop();
}

internal static class NativeAudioCoreAbi
{
	/// <summary>
	/// This is a const, so every caller compiles the value into its own code.
	/// </summary>
	public const uint Version = 115u;
}
