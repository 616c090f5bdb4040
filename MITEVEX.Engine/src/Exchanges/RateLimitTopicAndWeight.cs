namespace MITEVEX.Engine.Exchanges
{
    /// <summary>
    /// One rate-limit topic a request is charged to and how many units it costs there. Shared marks
    /// the exchange-wide topic every request of the exchange counts against.
    /// </summary>
    public class RateLimitTopicAndWeight
    {
        public string Topic { get; set; } = string.Empty;
        public int Weight { get; set; } = 1;
        public bool Shared { get; set; }
    }
}
