using System;
using System.Collections.Generic;
using System.IO;

namespace PribeZa
{
    // Drives SongTransferSender's offer/recipient member-calls in a fixed
    // order. The owner decides what to advertise and who hears it; this only
    // sequences the calls and memoizes the previously-applied values so
    // unchanged values are not sent again.
    //
    // Order:
    //   enable edge to off: SetEnabled(false) before the offers are cleared
    //   offer change:       SetOffers(current/next pair)
    //   enable edge to on:  SetEnabled(true) after the offers are set
    //   recipient change:   SetOfferRecipients(list)
    //   debug-held: Known drops to false, so everything is re-applied on release.
    internal sealed class FollowOfferDriver
    {
        private readonly SongTransferSender sender;

        private bool known;
        private bool appliedEnabled;
        private SongTransferOffer appliedCurrent;
        private SongTransferOffer appliedNext;
        private readonly List<SongTransferOffer> offerScratch = new(2);
        private readonly List<SongTransferPeer> appliedRecipients = new(8);

        public FollowOfferDriver(SongTransferSender sender)
        {
            this.sender = sender ?? throw new ArgumentNullException(nameof(sender));
        }

        // Member-call counters, for diagnostics.
        public long EnabledCalls { get; private set; }
        public long OfferCalls { get; private set; }
        public long RecipientCalls { get; private set; }

        // False until the first Apply and while debug holds are active; the
        // next Apply after that issues every call again.
        public bool Known => known;

        // Last-applied values, exposed for diagnostics. False, null or zero
        // while Known is false.
        public bool AppliedEnabled => known && appliedEnabled;
        public SongTransferOffer AppliedCurrent => known ? appliedCurrent : null;
        public SongTransferOffer AppliedNext => known ? appliedNext : null;
        public int AppliedRecipients => known ? appliedRecipients.Count : 0;

        public void Apply(
            bool enabled,
            SongTransferOffer current, SongTransferOffer next,
            List<SongTransferPeer> recipients,
            bool debugHolds, long nowUs)
        {
            // Debug holds skip every member-call; clearing known makes the first Apply after
            // release re-send enabled, offers and recipients even if unchanged.
            if (debugHolds)
            {
                known = false; // fresh enable on release
                return;
            }

            // While disabled the pair is always forced to null, so a disable also withdraws both
            // offers without the caller clearing them.
            if (!enabled)
            {
                current = null;
                next = null;
            }

            bool enabledChanged = !known || enabled != appliedEnabled;
            // Offers compare by reference, so an equal but newly built offer still counts as a
            // change and is sent again.
            bool offerChanged = !known
                || !ReferenceEquals(current, appliedCurrent)
                || !ReferenceEquals(next, appliedNext);

            // SetEnabled(false) is issued before SetOffers so the sender stops advertising before
            // its offer list is emptied.
            if (enabledChanged && !enabled)
            {
                // Feature off: withdraw before the pair clear.
                sender.SetEnabled(false, nowUs);
                EnabledCalls++;
            }
            if (offerChanged)
            {
                // Sent even when both are null, which clears the offers.
                offerScratch.Clear();
                if (current != null) { offerScratch.Add(current); }
                if (next != null) { offerScratch.Add(next); }
                // The scratch list is reused and cleared right after the call, so SetOffers must
                // not keep the list it is handed.
                sender.SetOffers(offerScratch, nowUs);
                offerScratch.Clear();
                appliedCurrent = current;
                appliedNext = next;
                OfferCalls++;
            }
            // SetEnabled(true) comes after SetOffers so the sender is never enabled with the
            // previous pair still set.
            if (enabledChanged && enabled)
            {
                // Feature on: enable once the pair is set.
                sender.SetEnabled(true, nowUs);
                EnabledCalls++;
            }
            appliedEnabled = enabled;

            // Recipients compare by reference, element by element and in order; a reordered list
            // counts as changed.
            if (!known || !SameRecipients(recipients))
            {
                appliedRecipients.Clear();
                // A copy is kept, so later edits to the caller's list are only noticed on the next
                // Apply, not lost.
                appliedRecipients.AddRange(recipients);
                sender.SetOfferRecipients(recipients);
                RecipientCalls++;
            }
            // Set only after all calls, so an exception part way through leaves known unchanged
            // and the next Apply re-checks from the same state.
            known = true;
        }

        private bool SameRecipients(List<SongTransferPeer> recipients)
        {
            if (recipients.Count != appliedRecipients.Count) { return false; }
            for (int i = 0; i < recipients.Count; i++)
            {
                if (!ReferenceEquals(recipients[i], appliedRecipients[i])) { return false; }
            }
            return true;
        }

        // --- Offer prep result + pure preparation ---

        internal static string PrepResultName(FollowOfferPrepResult r)
        {
            switch (r)
            {
                case FollowOfferPrepResult.Ok: return "ok";
                case FollowOfferPrepResult.StoreSong: return "store-song";
                case FollowOfferPrepResult.Incomplete: return "incomplete";
                case FollowOfferPrepResult.Unreadable: return "unreadable";
                case FollowOfferPrepResult.Changed: return "changed";
                case FollowOfferPrepResult.FormatMismatch: return "format-mismatch";
                default: return "unknown";
            }
        }

        // Builds an offer for a local file: refuses store and partial files,
        // requires complete identity info, then checks that the file's length
        // and LastWriteTimeUtc still match the recorded values before the
        // format is sniffed. A fresh FileInfo instance is used so no cached
        // Length/LastWriteTimeUtc is reused.
        public static FollowOfferPrepResult Prepare(
            SongTransferSlot slot, string path, string ext,
            long fileLength, long lastWriteTicks, long soundBytes,
            byte[] audioId, byte[] soundId, string storeDir,
            out SongTransferOffer offer)
        {
            offer = null;
            // Checks run cheapest first: path and identity info need no disk access, then file
            // metadata, then the content sniff.
            if (!FollowTransferPolicy.IsOfferablePath(path, storeDir))
            {
                return FollowOfferPrepResult.StoreSong;
            }
            if (!FollowTransferPolicy.InfoComplete(
                    audioId, soundId, ext, fileLength, soundBytes))
            {
                return FollowOfferPrepResult.Incomplete;
            }
            try
            {
                var info = new FileInfo(path); // instance-fresh, no shared cache
                if (!info.Exists)
                {
                    return FollowOfferPrepResult.Unreadable;
                }
                // Length or timestamp drift means the file was edited after its identity was
                // recorded, so the recorded ids no longer describe it.
                if (info.Length != fileLength
                    || info.LastWriteTimeUtc.Ticks != lastWriteTicks)
                {
                    return FollowOfferPrepResult.Changed;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
                || ex is ArgumentException || ex is NotSupportedException)
            {
                return FollowOfferPrepResult.Unreadable;
            }
            // A file whose content does not match its extension is terminal.
            if (!SharedAudioFormatSniff.MatchesFile(path, ext))
            {
                return FollowOfferPrepResult.FormatMismatch;
            }
            offer = new SongTransferOffer(
                slot, path, ext, fileLength, soundBytes,
                SongId256.FromBytes(audioId), SongId256.FromBytes(soundId),
                new DateTime(lastWriteTicks, DateTimeKind.Utc), 0);
            return FollowOfferPrepResult.Ok;
        }

        // Same copy, other slot: the offer itself when the slot already
        // matches, otherwise a new offer with the same entry values.
        public static SongTransferOffer Reslot(SongTransferOffer offer, SongTransferSlot slot)
        {
            // Returning the same instance keeps the driver's reference comparison from seeing a
            // change when the slot is already right.
            if (offer.Entry.Slot == slot)
            {
                return offer;
            }
            SongTransferOfferEntry e = offer.Entry;
            return new SongTransferOffer(
                slot, offer.Path, e.Ext, e.ByteSize, e.SoundBytes,
                e.AudioId, e.SoundId, offer.LastWriteUtc, e.Retention);
        }
    }
}
