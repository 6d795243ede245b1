namespace PribeZa
{
	public partial class AudioMixer
	{
		/// <summary>A mixer of <paramref name="channels"/> output channels; its buffer sizes are set by the session.</summary>
		public AudioMixer(int channels)
		{
			Channels = (byte)channels;
			audioStreams = new Dictionary<string, AudioStream>();
			lockObj = new object();
			readLock = new object();
			bufferLogMixerId = "";
			localStreamNames = new HashSet<string>();
			peerJitterBufferOverrides = new Dictionary<string, int>();
		}
	}
}
