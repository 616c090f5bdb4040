namespace MITEVEX.Engine.Exchanges
{
    /// <summary>
    /// A private (per API key) rate-limit topic a requestor registers with its sync context, so a
    /// model for it is made for every key the exchange loads. UniqueId tells registrations apart.
    /// </summary>
    public class BasicPrivateTopic
    {
        public string Topic { get; set; } = string.Empty;
        public string HttpRequestorId { get; set; } = string.Empty;
        public int Limit { get; set; }
        public virtual string UniqueId => $"{HttpRequestorId}|{Topic}";
    }

    /// <summary>
    /// A token bucket: Limit tokens at most, TokensPerInterval added every
    /// TimeIntervalInMilliseconds.
    /// </summary>
    public class TokenBucketPrivateTopic : BasicPrivateTopic
    {
        public int TokensPerInterval { get; set; }
        public int TimeIntervalInMilliseconds { get; set; }
    }

    /// <summary>
    /// A bucket that refills to Limit at the end of every TimeSpan.
    /// </summary>
    public class EndOfPeriodTokenBucketPrivateTopic : BasicPrivateTopic
    {
        public TimeSpan TimeSpan { get; set; }
    }
}
