/*
 * Declares the timing metrics that database code shares. Each metric has the category "Database",
 * a metric name, a log message template with placeholders, a log level, and a slowness threshold.
 * Lock waits use a one-second threshold, and queries, deletes and change notifications use five
 * seconds.
 */
using System;
using TEMImage.Shared.Logging;
using Microsoft.Extensions.Logging;

namespace TEMImage.Shared.Database;

internal static class DatabaseMetrics
{
    public static readonly TimeSpan SlowLockWait = TimeSpan.FromSeconds(1);
    public static readonly TimeSpan SlowTransactionWait = TimeSpan.FromMinutes(1);
    public static readonly TimeSpan SlowStatement = TimeSpan.FromSeconds(5);

    public static readonly TimingMetric LockWait = new(
        "Database", "lock_wait", "Acquired the {TableName} table lock",
        LogLevel.Trace, SlowLockWait);

    public static readonly TimingMetric Query = new(
        "Database", "query", "Queried the {TableName} table",
        LogLevel.Trace, SlowStatement);

    public static readonly TimingMetric Delete = new(
        "Database", "delete", "Deleted from the {TableName} table",
        LogLevel.Trace, SlowStatement);

    public static readonly TimingMetric ChangeNotification = new(
        "Database", "change_notification", "Notified subscribers of a change to the {TableName} table",
        LogLevel.Trace, SlowStatement);

    /// <summary>
    /// Migration is the only metric here logged at Information, and it passes null where the others
    /// pass a threshold.
    /// </summary>
    public static readonly TimingMetric Migration = new(
        "Database", "migration", "Migrated the database schema from version {FromVersion} to {ToVersion}",
        LogLevel.Information, null);
}
