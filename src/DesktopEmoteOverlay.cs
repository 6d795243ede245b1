/*
 * Animates emote windows that fly from one on-screen anchor to another, and keeps pinned emotes
 * above anchors. Anchors are named by string keys and resolved through the supplied callback,
 * which may return null when an anchor cannot be placed. TrySpawn queues particles, and Tick must
 * be called repeatedly to position, fade and retire them. Retired or unpinned windows go onto a
 * stack for reuse. Dispose disposes every window, after which the other methods do nothing.
 */
namespace PribeZa;

// デスクトップ上の流れるエモート。
// 描画窓の生成・配置・回転・不透明度はすべてこのクラスが行う。

/// <summary>
/// デスクトップ上の流れるエモートの管理者。生成済みの窓をプールして使い回し、
/// 同時に動く数は <see cref="MaxActive"/> までに抑える。
/// </summary>
internal sealed class DesktopEmoteOverlay : IDisposable {
    /// <summary>
    /// Cap on flying particles; pinned windows are not counted.
    /// </summary>
    const int MaxActive = 48;

    /// <summary>
    /// Maps a key to its centre and size in pixels, or null when it cannot be placed right now.
    /// </summary>
    readonly Func<string, (EmotePoint Center, float SizePx)?> anchorProvider;
    bool disposed;

    /// <summary>
    /// Kept in spawn order, since entries are only appended and removal keeps order, so index 0 is
    /// the oldest particle.
    /// </summary>
    readonly List<Particle> active = new();
    readonly Stack<EmoteParticleWindow> pool = new();
    // 固定表示。キーごとに一つのエントリ
    readonly Dictionary<string, PinnedParticle> pinned = new(StringComparer.Ordinal);

    public DesktopEmoteOverlay(Func<string, (EmotePoint Center, float SizePx)?> anchorProvider) {
        this.anchorProvider = anchorProvider;
    }

    /// <summary>
    /// 流れる表示を発射する。戻り値は発射を受け付けたか。
    /// count は 1〜16 に丸め、最大数に達していれば一番古いものから外して差し替える。
    /// </summary>
    public bool TrySpawn(string sourceKey, string targetKey, EmoteKind kind, int count, uint seed) {
        if (disposed) return false;
        var source = anchorProvider(sourceKey);
        var target = anchorProvider(targetKey);
        if (source is null || target is null) return false;

        var self = string.Equals(sourceKey, targetKey, StringComparison.Ordinal);
        var now = Environment.TickCount64;
        // A count of 0 or less becomes 1, and anything above 16 becomes 16.
        count = Math.Clamp(count, 1, 16);
        for (var i = 0; i < count; i++) {
            // At the cap the oldest particle is released first, so a burst never fails. Example:
            // with 47 active and count 3, the first fits and each of the next two evicts the
            // oldest.
            if (active.Count >= MaxActive) ReleaseAt(0);
            var window = pool.Count > 0 ? pool.Pop() : new EmoteParticleWindow();
            window.SetKind(kind);
            window.Hide();
            // Start times are staggered. With now = 1000 and count 3 they are 1000, 1055 and 1110;
            // a self emote lasts 1250 ms and others 1050 ms.
            active.Add(new Particle {
                Window = window,
                SourceKey = sourceKey,
                TargetKey = targetKey,
                LastSource = source.Value.Center,
                LastTarget = target.Value.Center,
                LastSourceSize = source.Value.SizePx,
                LastTargetSize = target.Value.SizePx,
                // まとまり内の開始はずらして出現感を作る (0.055 秒)
                StartMs = now + i * 55L,
                DurationMs = self ? 1250 : 1050,
                Variation = EmoteMotion.Variation(seed, i),
                Self = self,
                Rotates = EmoteCatalog.IsCyalume(kind),
            });
        }
        return true;
    }

    /// <summary>targetKey の位置に固定表示を出す (既にあれば種類を差し替える)</summary>
    public bool TryPin(string targetKey, EmoteKind kind) {
        if (disposed) return false;
        var target = anchorProvider(targetKey);
        if (target is null) return false;
        // One entry per key. A repeat call reuses the window and only updates its kind and
        // position.
        if (!pinned.TryGetValue(targetKey, out var entry)) {
            entry = new PinnedParticle { Window = pool.Count > 0 ? pool.Pop() : new EmoteParticleWindow(), Kind = kind };
            pinned[targetKey] = entry;
        } else if (entry.Kind != kind) {
            entry.Kind = kind;
        }
        entry.Window.SetKind(kind);
        // Placed 46 pixels above the anchor centre, fully opaque, unscaled and unrotated; Tick
        // repeats this placement every frame.
        entry.Window.ShowAt(target.Value.Center.X, target.Value.Center.Y - 46f,
            255, 1f, 0f);
        return true;
    }

    /// <summary>targetKey の固定表示だけを終了する</summary>
    public void ClearPin(string targetKey) {
        // Unknown keys are ignored. The window is hidden before it returns to the pool.
        if (!pinned.Remove(targetKey, out var entry)) return;
        entry.Window.Hide();
        pool.Push(entry.Window);
    }

    /// <summary>タイマーから定期的に呼ぶ</summary>
    public void Tick(long now) {
        if (disposed) return;
        // Pinned windows follow their anchor on each tick. A missing anchor only hides the window
        // and keeps the entry, so the emote reappears when the anchor returns.
        foreach (var (key, entry) in pinned) {
            var anchor = anchorProvider(key);
            if (anchor is null) {
                entry.Window.Hide();
                continue;
            }
            entry.Window.ShowAt(anchor.Value.Center.X, anchor.Value.Center.Y - 46f, 255, 1f, 0f);
        }
        // Walks backwards because ReleaseAt removes index i, which leaves the indices still to be
        // visited unchanged.
        for (var i = active.Count - 1; i >= 0; i--) {
            var particle = active[i];
            if (now < particle.StartMs) { particle.Window.Hide(); continue; } // 開始前は隠しておく
            // The elapsed fraction of the lifetime: 525 ms into a 1050 ms particle gives 0.5. At 1
            // or more the window is recycled.
            var progress = (float)(now - particle.StartMs) / particle.DurationMs;
            if (progress >= 1f) { ReleaseAt(i); continue; }
            var source = anchorProvider(particle.SourceKey);
            var target = anchorProvider(particle.TargetKey);
            // When an anchor disappears, the last known position and size are kept, so the
            // particle still finishes its path.
            if (source is not null) {
                particle.LastSource = source.Value.Center;
                particle.LastSourceSize = source.Value.SizePx;
            }
            if (target is not null) {
                particle.LastTarget = target.Value.Center;
                particle.LastTargetSize = target.Value.SizePx;
            }
            var sample = EmoteMotion.Sample(particle.LastSource, particle.LastTarget, progress,
                particle.Self, particle.Variation, particle.Rotates,
                particle.LastSourceSize, particle.LastTargetSize);
            // Opacity from 0 to 1 becomes a byte: 0.5 gives MathF.Round(127.5) = 128, and
            // out-of-range values are clamped to 0 or 255.
            particle.Window.ShowAt(sample.X, sample.Y, (byte)Math.Clamp((int)MathF.Round(sample.Opacity * 255f), 0, 255),
                sample.Scale, sample.RotationDegrees);
        }
    }

    void ReleaseAt(int index) {
        var particle = active[index];
        particle.Window.Hide();
        active.RemoveAt(index);
        pool.Push(particle.Window);
    }

    /// <summary>
    /// Safe to call more than once. It disposes the windows that are flying, pinned and pooled.
    /// </summary>
    public void Dispose() {
        if (disposed) return;
        disposed = true;
        foreach (var particle in active) particle.Window.Dispose();
        active.Clear();
        foreach (var entry in pinned.Values) entry.Window.Dispose();
        pinned.Clear();
        while (pool.Count > 0) pool.Pop().Dispose();
    }

    sealed class Particle {
        public EmoteParticleWindow Window = null!;
        public string SourceKey = "";
        public string TargetKey = "";
        public EmotePoint LastSource;
        public EmotePoint LastTarget;
        public float LastSourceSize = 96f;
        public float LastTargetSize = 96f;
        public long StartMs;
        public int DurationMs;
        /// <summary>
        /// A per-particle value taken from the seed and the burst index, passed on to the motion
        /// sampler.
        /// </summary>
        public float Variation;
        public bool Self;
        public bool Rotates;
    }

    sealed class PinnedParticle {
        public EmoteParticleWindow Window = null!;
        public EmoteKind Kind;
    }
}
