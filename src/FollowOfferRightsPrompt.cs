using System.Threading.Tasks;

namespace PribeZa
{
    // Single-flight async state machine for the Follow-song toggle's one-time
    // confirmation dialog. Holds the in-flight flag that carries the async gap so a
    // second CheckedChanged cannot open a second dialog. When no confirmation
    // is asked for, the turn-on goes through as NotAsked.
    internal sealed class FollowOfferRightsPrompt
    {
        public bool Confirming { get; private set; }

        public async Task<FollowOfferRightsOutcome> TurnOnAsync(
            bool ask, System.Func<Task<bool>> confirm)
        {
            // Checked before ask, so even an unasked turn-on reports Busy while a dialog is open.
            if (Confirming)
            {
                // A confirmation is already in flight: ignore this toggle edge.
                return FollowOfferRightsOutcome.Busy;
            }
            if (!ask)
            {
                return FollowOfferRightsOutcome.NotAsked;
            }

            // Set before the await so a second toggle edge arriving during the dialog sees it;
            // finally clears it even if confirm throws.
            Confirming = true;
            try
            {
                return await confirm() ? FollowOfferRightsOutcome.Confirmed
                                       : FollowOfferRightsOutcome.Declined;
            }
            finally
            {
                Confirming = false;
            }
        }

        // Setting stays on only for a turn-on that was Confirmed or not asked.
        public static bool TurnsOn(FollowOfferRightsOutcome o)
        {
            return o == FollowOfferRightsOutcome.Confirmed
                || o == FollowOfferRightsOutcome.NotAsked;
        }

        // Only a real confirmation records rights; an unasked turn-on does not.
        public static bool RecordsConfirmation(FollowOfferRightsOutcome o)
        {
            return o == FollowOfferRightsOutcome.Confirmed;
        }

        // A declined turn-on reverts the toggle to off.
        public static bool Reverts(FollowOfferRightsOutcome o)
        {
            return o == FollowOfferRightsOutcome.Declined;
        }
    }
}
