/*
 * Holds the identifier, start time and version of one telemetry session as an immutable value set
 * only through its constructor.
 */
using System;

namespace PribeZa;

/// <summary>セッションの識別子・開始時刻 (Unix 秒)・バージョン。</summary>
readonly struct TelemetrySessionHeader
{
    public readonly string SessionId;
    public readonly long StartUnixSec;
    public readonly string Version;

    public TelemetrySessionHeader(string sid, long st, string v)
    {
        SessionId = sid;
        StartUnixSec = st;
        Version = v;
    }
}
