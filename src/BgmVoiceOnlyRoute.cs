/*
 * Writes a peer's voice-only state into a native transmit route: flag bit 0 with a TTL and song
 * tag while a live lease applies, and bit 1 with up to six ready builds once a ready table has
 * arrived. ReadyAllows reads the same bits back to decide whether a segment may be sent.
 */
using PribeZa.NativeBridge;

namespace PribeZa;

/// <summary>送信経路に voice-only 曲タグと相手の ready build 表を載せる。</summary>
internal static class BgmVoiceOnlyRoute
{
    public static void Apply(ref NativeAudioCoreInterop.SsAudioTxRoute route, long untilTick, uint songTag,
        long nowTick, bool peerSupportsFollow)
    {
        Apply(ref route, untilTick, songTag, nowTick, peerSupportsFollow, readyBuilds: null);
    }

    /// <summary>ready build 表付き（bit1）。<paramref name="readyBuilds"/> が null なら ready 未受領（ゲートなし）。</summary>
    public static void Apply(ref NativeAudioCoreInterop.SsAudioTxRoute route, long untilTick, uint songTag,
        long nowTick, bool peerSupportsFollow, byte[]? readyBuilds)
    {
        var remaining = untilTick - nowTick;
        // All four conditions must hold; otherwise every voice-only field and the ready slots are
        // reset.
        if (untilTick != 0 && remaining > 0 && songTag != 0 && peerSupportsFollow)
        {
            // Assigned rather than OR-ed, so no earlier flag bits survive.
            route.Flags = 1u;
            // The TTL is capped at 5000: untilTick 7000 at nowTick 1000 gives 5000, which also
            // keeps the cast in range.
            route.VoiceOnlyTtlMs = (int)Math.Min(remaining, 5000L);
            route.VoiceOnlySongTag = songTag;
            if (readyBuilds is not null)
            {
                route.Flags |= 2u;
                FillReady(ref route, readyBuilds);
            }
            else { ClearReady(ref route); }
        }
        else
        {
            route.Flags = 0;
            route.VoiceOnlyTtlMs = 0;
            route.VoiceOnlySongTag = 0;
            ClearReady(ref route);
        }
    }

    private static void FillReady(ref NativeAudioCoreInterop.SsAudioTxRoute route, byte[] builds)
    {
        ClearReady(ref route);
        if (builds.Length % 10 != 0) { return; } // 表形式でない入力は ready 未受領（閉）。
        // Only the first six entries fit the route's slots, and only bit 0 of each entry's flags
        // is copied.
        var count = Math.Min(BgmFollowReadyBuilds.Count(builds), 6);
        for (var index = 0; index < count; index++)
        {
            var entry = BgmFollowReadyBuilds.Get(builds, index);
            route.SetReady(index, new NativeAudioCoreInterop.SsAudioTxReadyBuild
            {
                SegStart = entry.SegStart,
                BaseFrame = entry.BaseFrame,
                Rev = entry.Rev,
                Flags = (byte)(entry.Flags & 1),
            });
        }
        route.ReadyCount = count;
    }

    private static void ClearReady(ref NativeAudioCoreInterop.SsAudioTxRoute route)
    {
        route.ReadyCount = 0;
        route.Ready0 = route.Ready1 = route.Ready2 = route.Ready3 = route.Ready4 = route.Ready5 = default;
    }

    public static bool IsVoiceOnly(in NativeAudioCoreInterop.SsAudioTxRoute route)
    {
        return (route.Flags & 1u) != 0;
    }

    public static bool HasReadyGate(in NativeAudioCoreInterop.SsAudioTxRoute route)
    {
        return (route.Flags & 2u) != 0;
    }

    /// <summary>送信前の判定：ready ゲートがなければ許可、あれば表のどれかに一致する時だけ許可。</summary>
    public static bool ReadyAllows(in NativeAudioCoreInterop.SsAudioTxRoute route, uint segStart, byte rev, uint offset)
    {
        if (!HasReadyGate(route)) { return true; } // ゲートなし=許可。
        // The clamp keeps a ReadyCount set elsewhere within the six slots.
        var count = Math.Clamp((int)route.ReadyCount, 0, 6);
        for (var index = 0; index < count; index++)
        {
            var b = route.GetReady(index);
            var build = new BgmFollowReadyBuild(b.SegStart, b.BaseFrame, b.Rev, b.Flags);
            if (BgmFollowReadyBuilds.Matches(build, segStart, rev, offset)) { return true; }
        }
        return false;
    }
}
