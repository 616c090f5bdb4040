/*
 * Checks the TimeUtils conversions between Unix milliseconds or seconds and DateTime, the
 * averaging of two or three times, and short span strings. It also checks that BuildConfiguration
 * defaults to Unknown.
 */
using MITEVEX.Core.Utilities;

namespace MITEVEX.Core.Utilities.Tests;

public class TimeUtilsTests
{
    [Fact]
    public void Milliseconds_round_trip_through_the_unix_epoch()
    {
        var time = TimeUtils.DateTimeFromMilliseconds(1_500);

        // 1,500 ms after the epoch is 00:00:01.500 on 1 January 1970.
        Assert.Equal(new DateTime(1970, 1, 1, 0, 0, 1, 500), time);
        Assert.Equal(1_500, TimeUtils.MillisecondsFromDateTimeUTC(time));
        Assert.Equal(1, TimeUtils.SecondsFromDateTimeUTC(TimeUtils.DateTimeFromSeconds(1)));
    }

    [Fact]
    public void Averages_round_toward_the_earlier_time_in_either_order()
    {
        var early = TimeUtils.DateTimeFromMilliseconds(1_000);
        var late = TimeUtils.DateTimeFromMilliseconds(1_003);

        // The mean of 1,000 and 1,003 ms is 1,001.5, which lands on 1,001 in both argument orders.
        Assert.Equal(TimeUtils.DateTimeFromMilliseconds(1_001), TimeUtils.GetAverageDateTime(early, late));
        Assert.Equal(TimeUtils.DateTimeFromMilliseconds(1_001), TimeUtils.GetAverageDateTime(late, early));
        // The times 13, 10 and 11 ms average to about 11.33 ms, which becomes 11.
        Assert.Equal(TimeUtils.DateTimeFromMilliseconds(11),
            TimeUtils.GetAverageDateTime(TimeUtils.DateTimeFromMilliseconds(13), TimeUtils.DateTimeFromMilliseconds(10), TimeUtils.DateTimeFromMilliseconds(11)));
    }

    [Fact]
    public void Span_strings_keep_the_largest_unit_or_every_nonzero_part()
    {
        // Ninety minutes keeps only the hour and drops the 30 minutes, while a negative span keeps
        // its sign.
        Assert.Equal("1h", TimeUtils.GetRoundedTimeStringFromSpan(TimeSpan.FromMinutes(90)));
        Assert.Equal("-5s", TimeUtils.GetRoundedTimeStringFromSpan(TimeSpan.FromSeconds(-5)));
        Assert.Equal("1d5m", TimeUtils.GetTimeStringFromSpan(new TimeSpan(1, 0, 5, 0)));
        // Parts below one second are not shown, so 999 ms gives an empty string.
        Assert.Equal("", TimeUtils.GetTimeStringFromSpan(TimeSpan.FromMilliseconds(999)));
    }

    [Fact]
    public void An_unset_build_configuration_reads_as_unknown()
    {
        // Unknown is the enum's zero value, so an unset field reads as Unknown.
        Assert.Equal(BuildConfiguration.Unknown, default(BuildConfiguration));
    }
}
