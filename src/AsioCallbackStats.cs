/*
 * Tracks ASIO callback timing in two ways. AsioServicePeriodTracker learns a smoothed service
 * period from the intervals between callbacks. AsioCallbackStatsBucket gathers counters for one
 * second. The tracker's estimate is seeded from the nominal period and is reported through
 * ReadyServicePeriodUs only after enough intervals have been accepted. A bucket's Reset clears
 * every counter first and writes Second last, with Volatile.Write.
 */
namespace PribeZa;

sealed class AsioServicePeriodTracker
{
    /// <summary>
    /// With a shift of 6, each accepted interval moves the estimate by 1/64 of its difference from
    /// the current estimate.
    /// </summary>
    public const int ServicePeriodEwmaShift = 6;
    public const double ServicePeriodOutlierFactor = 1.5;
    public const int ServicePeriodMinSamples = 32;
    public const int ServicePeriodLearningLimitFactor = 8;

    public int CallbackCount;
    public long ProcessingUs;
    public long ServicePeriodEstimateUs;
    public int ServicePeriodSamples;
    public int PreviousCallbackCount;
    public long ServiceCount;
    public bool MissRecorded;

    /// <summary>
    /// Yields 0 until 32 intervals have been accepted, so callers get 0 while the estimate is still
    /// being learned.
    /// </summary>
    public long ReadyServicePeriodUs
        => ServicePeriodSamples >= ServicePeriodMinSamples
            ? ServicePeriodEstimateUs
            : 0;

    /// <summary>
    /// Returns the ready estimate as it stood before this interval was applied, so the caller can
    /// compare the new interval against the earlier period.
    /// </summary>
    public long UpdateServicePeriod(long intervalUs, long nominalPeriodUs)
    {
        if (ServicePeriodEstimateUs <= 0)
            ServicePeriodEstimateUs = nominalPeriodUs;

        long previous = ReadyServicePeriodUs;
        // During learning, the limit is a wide multiple of the nominal period; after that, it is
        // 1.5 times the estimate. Example with a nominal period of 1000 µs: the limit is 8000 µs
        // while learning, and (long)1599.0 = 1599 µs once the estimate is 1066 µs.
        long learningLimitUs = ServicePeriodSamples < ServicePeriodMinSamples
            ? nominalPeriodUs * ServicePeriodLearningLimitFactor
            : (long)(ServicePeriodEstimateUs * ServicePeriodOutlierFactor);
        // Intervals of zero or less, and intervals at or above the limit, are dropped and not
        // counted as samples.
        if (intervalUs > 0 && intervalUs < learningLimitUs)
        {
            // Example: an estimate of 1000 and an interval of 1640 give (640 >> 6) = 10, so the
            // estimate becomes 1010. A negative difference shifts toward negative infinity, so -1
            // >> 6 is -1.
            ServicePeriodEstimateUs += (intervalUs - ServicePeriodEstimateUs) >> ServicePeriodEwmaShift;
            // The estimate is floored at the nominal period, so intervals shorter than nominal can
            // pull it down only as far as nominal.
            if (ServicePeriodEstimateUs < nominalPeriodUs)
                ServicePeriodEstimateUs = nominalPeriodUs;
            // The sample count saturates at int.MaxValue instead of wrapping to a negative number.
            if (ServicePeriodSamples < int.MaxValue)
                ServicePeriodSamples++;
        }

        return previous;
    }

    public void Reset()
    {
        CallbackCount = 0;
        ProcessingUs = 0;
        ServicePeriodEstimateUs = 0;
        ServicePeriodSamples = 0;
        PreviousCallbackCount = 0;
        ServiceCount = 0;
        MissRecorded = false;
    }
}

sealed class AsioCallbackStatsBucket
{
    public readonly long[]? IntervalRatioBins;

    public AsioCallbackStatsBucket(bool trackIntervalRatio = false)
    {
        if (trackIntervalRatio)
        {
            IntervalRatioBins = new long[AsioManager.AsioIntervalRatioBounds.Length];
        }
    }

    /// <summary>
    /// long.MinValue marks a bucket that Reset has not yet assigned to any second.
    /// </summary>
    public long Second = long.MinValue;
    public long CallbackCount;
    public long BurstContinuationCount;
    public long ProcessingTotalUs;
    public long ProcessingMaxUs;
    public long ProcessingDeadlineMissCount;
    public long ProcessingDeadlineMissMaxUs;
    public long ProcessingOver1MsCount;
    public long ProcessingOver2MsCount;
    public long ProcessingOver5MsCount;
    public long AllocationTotalBytes;
    public long AllocationMaxBytes;
    public long AllocatingCallbackCount;
    public long GcGen0Count;
    public long GcGen1Count;
    public long GcGen2Count;
    public long IntervalCount;
    public long IntervalTotalUs;
    public long IntervalMaxUs;
    public long IntervalOverBufferPeriodCount;
    public long IntervalOverBufferPeriodMaxUs;
    public long IntervalOver2xBufferPeriodCount;
    public long IntervalOver1MsCount;
    public long IntervalOver2MsCount;
    public long IntervalOver5MsCount;

    public void Reset(long second)
    {
        CallbackCount = 0;
        BurstContinuationCount = 0;
        // Array.Clear keeps the array and its length and only zeroes its contents.
        if (IntervalRatioBins != null) Array.Clear(IntervalRatioBins);
        ProcessingTotalUs = 0;
        ProcessingMaxUs = 0;
        ProcessingDeadlineMissCount = 0;
        ProcessingDeadlineMissMaxUs = 0;
        ProcessingOver1MsCount = 0;
        ProcessingOver2MsCount = 0;
        ProcessingOver5MsCount = 0;
        AllocationTotalBytes = 0;
        AllocationMaxBytes = 0;
        AllocatingCallbackCount = 0;
        GcGen0Count = 0;
        GcGen1Count = 0;
        GcGen2Count = 0;
        IntervalCount = 0;
        IntervalTotalUs = 0;
        IntervalMaxUs = 0;
        IntervalOverBufferPeriodCount = 0;
        IntervalOverBufferPeriodMaxUs = 0;
        IntervalOver2xBufferPeriodCount = 0;
        IntervalOver1MsCount = 0;
        IntervalOver2MsCount = 0;
        IntervalOver5MsCount = 0;
        // Second is published with a volatile write after all counters are zeroed, so this write
        // comes last.
        Volatile.Write(ref Second, second);
    }
}
