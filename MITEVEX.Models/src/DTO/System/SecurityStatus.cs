/*
 * Records host security readings, each as a measured value paired with an optional status level,
 * so a check can store both what it found and how it rated it.
 */
namespace MITEVEX.Models.DTO.System
{
    /// <summary>
    /// This class holds the metrics for host system security tracking.
    /// </summary>
    public class SecuritySnapshot
    {
        #region Appbar
        public MetricStatusPair<string> WindowsUserName { get; set; } = new MetricStatusPair<string>();
        public MetricStatusPair<string> IxnorenUserName { get; set; } = new MetricStatusPair<string>();
        public MetricStatusPair<bool?> IsPasswordRequired { get; set; } = new MetricStatusPair<bool?>();
        public MetricStatusPair<DateTime?> PasswordLastChanged { get; set; } = new MetricStatusPair<DateTime?>();
        public MetricStatusPair<bool?> IsFirewalleEnabled { get; set; } = new MetricStatusPair<bool?>();
        public MetricStatusPair<int?> FailedLogins { get; set; } = new MetricStatusPair<int?>();
        public MetricStatusPair<int?> PendingUpdates { get; set; } = new MetricStatusPair<int?>();

        #endregion
    }

    /// <summary>
    /// Each SecuritySnapshot property starts as a fresh pair with Metric at default(T), null for
    /// these string and nullable types, and Status null; the pair is non-null unless a caller
    /// assigns null.
    /// </summary>
    public class MetricStatusPair<T>
    {
        public T Metric { get; set; }
        public NannyStatusLevel? Status { get; set; }
    }
}
