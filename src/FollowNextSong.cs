/*
 * Decides, per peer, whether the song that peer offers next should be fetched. Each Tick reads the
 * peer's next-song offer from a FollowTransferWants table and moves a phase from None to Same,
 * Invalid, Local, Searching or Asked. Searching waits until OnLookupDone is called with the
 * LookupGeneration it started under. Reset bumps that generation when the song changes or
 * following stops, so late lookup results are dropped. Asked re-asks, at most once per
 * RestartMinIntervalMs, when the request has ended in a failure that is final on the peer side.
 */
namespace PribeZa;

/// <summary>相手の次曲を受けて進めるすじ: 次曲の窓を見て、置き場にあれば印だけつけ、
/// 無ければ相手に問い合わせる。問い合わせが相手側で失敗に終わったら間を置いて開き直す。</summary>
internal sealed class FollowNextSong
{
    /// <summary>
    /// The first re-ask is not delayed, because restarted starts false.
    /// </summary>
    public const int RestartMinIntervalMs = 2000;
    /// <summary>
    /// For 60000 ms after a not-found lookup, guarded builds ask the peer directly for that sound
    /// instead of searching again.
    /// </summary>
    public const int LookupMissMemoMs = 60000;

    /// <summary>
    /// Legacy is set only by FollowNextSongBuild.Legacy and guarded only by Current, so any other
    /// build value leaves both false.
    /// </summary>
    private readonly bool legacy;
    private readonly bool guarded;
    /// <summary>
    /// Reset does not touch the throttle state, so the interval also holds across a change of song.
    /// </summary>
    private long lastRestartMs;
    private bool restarted;
    /// <summary>
    /// OnLookupDone writes the miss memo in every build, but Start reads it only when guarded.
    /// </summary>
    private bool missKnown;
    private SongId256 missSound;
    private long missAtMs;

    public FollowNextSong(FollowNextSongBuild build = FollowNextSongBuild.Current)
    {
        legacy = build == FollowNextSongBuild.Legacy;
        guarded = build == FollowNextSongBuild.Current;
    }

    public FollowNextSongPhase Phase { get; private set; }

    /// <summary>最後に判定した次曲の ID ([audio_id:32])。</summary>
    public SongId256 Audio { get; private set; }

    /// <summary>
    /// Tracks whether a want is registered in the table, so SetWantNext(…, false) is sent only
    /// while one is.
    /// </summary>
    public bool Wanted { get; private set; }

    /// <summary>最後に見た次曲の窓。</summary>
    public SongTransferOfferEntry Offer { get; private set; }

    /// <summary>置き場を探す世代 (古い探しの結果を捨てるため)。</summary>
    public long LookupGeneration { get; private set; }

    /// <summary>問い合わせを開き直した回数。</summary>
    public long Restarts { get; private set; }

    /// <summary>置き場を探し始めた回数。</summary>
    public long Lookups { get; private set; }

    public void Tick(
        FollowTransferWants table, string peerKey, SongTransferPeer peer,
        bool eligible, in SongId256 heldSound, SharedAudioStore store, long nowMs)
    {
        // A store that FollowTransferPolicy says cannot receive here is handled like an ineligible
        // peer, which withdraws the want.
        if (guarded && !FollowTransferPolicy.StoreReceivesHere(store))
        {
            eligible = false;
        }
        if (!eligible || peer is null)
        {
            if (Wanted)
            {
                table.SetWantNext(peerKey, null, false);
                Wanted = false;
            }
            // Non-legacy builds forget the song and bump the generation, which discards a running
            // search. Legacy keeps the phase and resumes from it.
            if (!legacy)
            {
                Reset();
            }
            return;
        }
        if (!Wanted)
        {
            table.SetWantNext(peerKey, peer, true);
            Wanted = true;
        }
        if (!table.TryGetNextOffer(peerKey, out var offer))
        {
            if (!legacy)
            {
                Reset();
            }
            return;
        }
        // Example: Audio is A and the offer now carries B. Phase becomes None and Audio becomes B,
        // so Start runs on this same Tick.
        if (offer.AudioId != Audio)
        {
            Reset(); // 次曲が替わった
            Audio = offer.AudioId;
        }
        Offer = offer;
        // Same, Searching, Local and Invalid have no case, so they hold until the audio ID changes
        // or a reset happens.
        switch (Phase)
        {
            case FollowNextSongPhase.None:
                Start(table, peerKey, peer, in heldSound, store, nowMs);
                break;
            case FollowNextSongPhase.Asked:
                if (legacy)
                {
                    return;
                }
                var audio = Audio;
                // A missing view counts as a dead request and leads to a re-ask, just like a
                // peer-side final failure.
                if (table.TryView(peerKey, in audio, out var seen)
                    && (seen.State != FollowTransferState.Failed
                        || !FollowTransferPolicy.IsPeerSideFinal(seen.Error)))
                {
                    return; // 問い合わせはまだ生きている
                }
                // Example: the last re-ask was at 10000 ms. A dead request seen at 11500 waits
                // (1500 < 2000), and one seen at 12000 re-asks.
                if (restarted && nowMs - lastRestartMs < RestartMinIntervalMs)
                {
                    return; // 開き直しは間を置く
                }
                restarted = true;
                lastRestartMs = nowMs;
                Restarts++;
                // Going back through Start lets a song that has reached the store meanwhile become
                // Local instead of being asked for again.
                Phase = FollowNextSongPhase.None;
                Start(table, peerKey, peer, in heldSound, store, nowMs);
                break;
        }
    }

    public void OnLookupDone(long generation, bool found, bool cancelled, FollowTransferWants table, string peerKey, SongTransferPeer peer, long nowMs)
    {
        if (generation != LookupGeneration || Phase != FollowNextSongPhase.Searching)
        {
            return;
        }
        if (found)
        {
            Phase = FollowNextSongPhase.Local; // 窓も開かない
            return;
        }
        // Returning to None makes the next Tick call Start again.
        if (cancelled || peer is null)
        {
            Phase = FollowNextSongPhase.None;
            return;
        }
        missKnown = true; // 置き場に無かった曲をしばらく覚えておく
        missSound = Offer.SoundId;
        missAtMs = nowMs;
        AskNext(table, peerKey, peer, nowMs);
    }

    private void AskNext(FollowTransferWants table, string peerKey, SongTransferPeer peer, long nowMs)
    {
        var offer = Offer;
        var part = new SongTransferPartInfo(
            in offer.AudioId, in offer.SoundId, offer.Ext, offer.ByteSize, offer.SoundBytes,
            0,
            SongTransferSlot.Next);
        table.Ask(peer, peerKey, in part, nowMs);
        Phase = FollowNextSongPhase.Asked;
    }

    public void Drop(FollowTransferWants table, string peerKey)
    {
        Reset();
        if (Wanted)
        {
            table.SetWantNext(peerKey, null, false);
            Wanted = false;
        }
    }

    private void Reset()
    {
        // Skipping here leaves LookupGeneration unchanged, so repeated resets while idle
        // invalidate nothing.
        if (Phase == FollowNextSongPhase.None && Audio.IsZero)
        {
            return;
        }
        Phase = FollowNextSongPhase.None;
        Audio = default;
        Offer = default;
        LookupGeneration++; // 走っている探しの結果を捨てる
    }

    private void Start(FollowTransferWants table, string peerKey, SongTransferPeer peer, in SongId256 heldSound, SharedAudioStore store, long nowMs)
    {
        var offer = Offer;
        if (offer.SoundId == heldSound)
        {
            Phase = FollowNextSongPhase.Same; // いまの曲と同じ
            return;
        }
        // Rejects a zero ID, an empty or unsupported extension, a ByteSize of 0 or above
        // 1073741824 (1 GiB), or SoundBytes outside 1..ByteSize.
        if (offer.AudioId.IsZero || offer.SoundId.IsZero
            || string.IsNullOrEmpty(offer.Ext) || !SharedAudioDecoding.IsSupportedExtension(offer.Ext)
            || offer.ByteSize <= 0 || offer.ByteSize > 1073741824L
            || offer.SoundBytes <= 0 || offer.SoundBytes > offer.ByteSize)
        {
            Phase = FollowNextSongPhase.Invalid;
            return;
        }
        if (store is not null && store.TryFindUsable(offer.SoundId.ToString(), out _))
        {
            Phase = FollowNextSongPhase.Local; // すでに置き場にある
            return;
        }
        // The final failure is consumed before either path below, so the table no longer reports
        // it as failed.
        if (!legacy && table.TryView(peerKey, in offer.AudioId, out var seen)
            && seen.State == FollowTransferState.Failed
            && FollowTransferPolicy.IsPeerSideFinal(seen.Error))
        {
            table.Consume(peerKey, in offer.AudioId); // 相手側で終わった失敗は片付けてから問い合わせ直す
        }
        if (guarded && missKnown && offer.SoundId == missSound && nowMs - missAtMs < LookupMissMemoMs)
        {
            AskNext(table, peerKey, peer, nowMs); // 少し前に置き場に無かった曲は探さずに問い合わせる
            return;
        }
        // The new generation identifies this search, and it must be passed back to OnLookupDone
        // for the result to count.
        LookupGeneration++;
        Lookups++;
        Phase = FollowNextSongPhase.Searching;
    }

    public static string PhaseName(FollowNextSongPhase p) => p switch
    {
        FollowNextSongPhase.None => "none",
        FollowNextSongPhase.Same => "same-as-current",
        FollowNextSongPhase.Searching => "searching",
        FollowNextSongPhase.Local => "local",
        FollowNextSongPhase.Asked => "asked",
        FollowNextSongPhase.Invalid => "invalid",
        _ => "unknown",
    };
}
