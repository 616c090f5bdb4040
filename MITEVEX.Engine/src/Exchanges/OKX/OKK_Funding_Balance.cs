/*
 * Holds one currency's funding-account balances, each JSON field mapped by its attribute to a
 * nullable decimal or string, plus one timestamp that never comes from the payload.
 */
using System;
using System.Text.Json.Serialization;

namespace MITEVEX.Engine.Exchanges.OKX
{
    public class OKK_Funding_Balance
    {
        /// <summary>
        /// Skipped by the serializer, so it stays null unless the caller sets it after
        /// deserializing.
        /// </summary>
        [JsonIgnore]
        public DateTime? RestRequestTimeUTC { get; set; }
        /// <summary>
        /// Available balance
        /// </summary>
        [JsonPropertyName("availBal")]
        public decimal? AvailableBalance { get; set; }
        /// <summary>
        /// Balance
        /// </summary>
        [JsonPropertyName("bal")]
        public decimal? Balance { get; set; }

        /// <summary>
        /// Currency
        /// </summary>
        [JsonPropertyName("ccy")]
        public string Currency { get; set; }
        /// <summary>
        /// Frozen balance
        /// </summary>
        [JsonPropertyName("frozenBal")]
        public decimal? FrozenBalance { get; set; }
    }
}
