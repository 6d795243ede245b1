/*
 * Turns the sync alignment status into a short label and a longer explanation for the user.
 * TryDescribe checks in order: whether the reference is still awaiting measurement, then the
 * stopped alignment states, then per-person counts of peers left unaligned. It returns false, with
 * both texts left empty, when there is nothing to report.
 */
using System;
using System.Text;

namespace PribeZa
{
    public static class SyncEffectivenessPolicy
    {
        public static bool TryDescribe(bool referenceAwaitingMeasurement, SyncAlignmentState state, int tooFarCount, int rateMismatchCount, int unmeasuredCount, double maxAlignmentMs, out string shortText, out string detail)
        {
            shortText = "";
            detail = "";

            // Awaiting measurement takes priority over any state or counts.
            if (referenceAwaitingMeasurement)
            {
                shortText = "（計測中・まだ揃えていません）";
                detail = "基準の人との遅れをまだ測れていないため、SYNC はまだ効いていません。\nしばらくたっても変わらないときは、基準の人の音が届いているか確かめてください。";
                return true;
            }

            switch (state)
            {
                case SyncAlignmentState.ReferenceUnmeasured:
                    shortText = "（遅れを測れず停止中）";
                    detail = "基準の人との遅れを測れなくなったため、揃えるのを止めています。\n手で入れた補正だけが効いています。";
                    return true;
                case SyncAlignmentState.ReferenceExcluded:
                    shortText = "（サンプルレート違いで停止中）";
                    detail = "基準の人とサンプルレートが違うため、揃えるのを止めています。\nどちらかの設定を変えて、同じサンプルレートにそろえてください。";
                    return true;
                // Inactive returns false without looking at the counts. Any state not listed here
                // falls through to the count checks.
                case SyncAlignmentState.Inactive:
                    return false;
            }

            // Negative counts are clamped to zero so they can't lower the total; for example,
            // counts of 2, -1 and 1 give 3.
            int tooFar = Math.Max(0, tooFarCount);
            int rateMismatch = Math.Max(0, rateMismatchCount);
            int unmeasured = Math.Max(0, unmeasuredCount);
            int partialCount = tooFar + rateMismatch + unmeasured;
            if (partialCount <= 0)
            {
                return false;
            }

            shortText = $"（{partialCount}人は揃えていません）";
            var builder = new StringBuilder();
            if (tooFar > 0)
            {
                // maxAlignmentMs is shown in seconds with at most one decimal, so 1500 becomes
                // 1.5.
                builder.Append($"{tooFar}人は遅れが {(maxAlignmentMs / 1000d):0.#} 秒を超えているため、揃える対象から外しています。\n");
            }
            if (rateMismatch > 0)
            {
                builder.Append($"{rateMismatch}人はサンプルレートが違うため、揃える対象から外しています。\n");
            }
            if (unmeasured > 0)
            {
                builder.Append($"{unmeasured}人はまだ遅れを測れていないため、揃えていません。\n");
            }
            // Each appended line ends with a newline, so the trailing one is trimmed.
            detail = builder.ToString().TrimEnd('\n');
            return true;
        }
    }
}
