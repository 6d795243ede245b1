/*
 * Holds shared compile-time values: a loopback server address pair and a retired address pair,
 * millisecond timings for peer buffer requests, a pad set file extension, and the delegate
 * signature for the mic auto setup renderer.
 */
namespace PribeZa {

    public static class LegacyServerDefaults {
        public const string Address = "127.0.0.1";
        public const string AddressV6 = "::1";
        public const string RetiredAddress = "203.0.113.10";
        public const string RetiredAddressV6 = "2001:db8::10";
    }

    /// <summary>
    /// All values are milliseconds except the two counts; for example NoReplyTimeoutMs of 20000
    /// spans ten ResendIntervalMs periods of 2000.
    /// </summary>
    public static class PeerBufferRequestTiming {
        public const int ResendIntervalMs = 2000;
        public const int AppliedRefreshIntervalMs = 10000;
        public const int NoReplyTimeoutMs = 20000;
        public const int UnreachableRetryIntervalMs = 10000;
        public const int PendingSilenceTimeoutMs = 10000;
        public const int ConsentTimeoutMs = 20000;
        public const int ReplyRepeatCount = 3;
        public const int ReplyRepeatIntervalMs = 1000;
        public const int WithdrawRepeatCount = 3;
        public const int WithdrawRepeatIntervalMs = 1000;
    }

    internal static class SfxPadSetFormat {
        public const string Extension = ".sepad";
    }

    public delegate bool MicAutoSetupNsRenderer(float[] io, int frames, int sampleRate, float reductionDb, int blockFrames);
}
