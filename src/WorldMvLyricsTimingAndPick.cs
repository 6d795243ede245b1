namespace PribeZa;

/// <summary>
/// One record of how an effect is scheduled. Every timing question about
/// an effect - how soon it begins, how long the line takes to climb into
/// it, how much each character gets - is answered out of here, because
/// that is the only thing the offline composite and the preview share.
/// </summary>
internal readonly record struct WorldMvLyricsTiming(
    float PerCharacter,
    float Span,
    float Lead = 0f,
    float Tail = 0f,
    float Minimum = 0f);

/// <summary>
/// What an effect select resolved to and threw out, so the panel can show
/// why a line came out the way it did.
/// </summary>
internal readonly record struct WorldMvLyricsPick(
    WorldMvLyricsEffect Effect,
    /// <summary>Whole library, for the since-set-up counter.</summary>
    int TotalCount,
    int EnabledCount,
    /// <summary>Enabled effects whose rules accept this layout.</summary>
    int FittingCount,
    /// <summary>What survived the album's mood band.</summary>
    int MoodCount,
    bool MoodApplied,
    /// <summary>What the random drew from.</summary>
    int CandidateCount,
    /// <summary>Nothing enabled fit at all, so every enabled effect was
    /// considered regardless. The mood band still decides.</summary>
    bool FittingFallback = false,
    /// <summary>The page did not allow an up-and-down effect, so they
    /// were taken out before anything else decided; VerticalKept is
    /// whether any remained to be taken out.</summary>
    bool VerticalExcluded = false,
    bool VerticalKept = false,
    /// <summary>The in-play pool is switched on and the draw used it;
    /// when it would leave nothing it is dropped, with PoolDropped set,
    /// the way the mood band is when mood leaves nothing.</summary>
    bool PoolApplied = false,
    /// <summary>What the pool holds, whether or not the draw used it.</summary>
    int PoolCount = 0,
    bool PoolDropped = false,
    /// <summary>The drawn effect is the one the previous line just used and
    /// another was still possible, so the repeat was passed over.</summary>
    bool AvoidedPrevious = false,
    /// <summary>The category the line drew from;
    /// <see cref="FamilyApplied"/> is whether that draw is what this
    /// result used.</summary>
    WorldMvLyricsFamily Family = WorldMvLyricsFamily.None,
    /// <summary>How many effects the chosen category holds.</summary>
    int FamilyCount = 0,
    bool FamilyApplied = false);
