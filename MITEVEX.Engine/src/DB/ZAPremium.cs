namespace MITEVEX.Engine.DB
{
    /// <summary>
    /// The rand premium on bitcoin for one candle: the BTCZAR price over the perpetual's dollar
    /// price in rand, less one.
    /// </summary>
    public class ZAPremium
    {
        public DateTime StartDateTimeUTC { get; set; }
        public decimal Premium { get; set; }
    }
}
