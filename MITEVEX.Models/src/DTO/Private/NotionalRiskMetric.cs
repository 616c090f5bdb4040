/*
 * Per-account risk figures tagged by exchange, API key id and account name, with amounts in
 * UserCurrency; ResetToZero and MaxValue act on the numeric fields.
 */
using MITEVEX.Core.Utilities;
using MITEVEX.WebService.Models;
using System.Collections.Generic;
using System.Linq;

namespace MITEVEX.Models.DTO.Private
{
    [GenerateUpdateMethod(typeof(NotionalRiskMetric))]
    public class NotionalRiskMetric
    {
        public NotionalRiskMetric()
        {

        }

        public string UserCurrency { get; set; } = "";

        public ExchangeName ExchangeName { get; set; }
        public string ApiKeyUniqueId { get; set; }
        public string? AccountName { get; set; }

        public decimal DerivativeNotional { get; set; }
        public decimal SpotWalletBalance { get; set; }
        public decimal StableCoinWalletBalance { get; set; }
        public decimal FiatWalletBalance { get; set; }

        public decimal UPnL { get; set; }

        public decimal CustomLeverageNumber { get; set; }

        public decimal CrossMarginRatio { get; set; }

        public decimal CrossMaintenanceMargin { get; set; }

        public decimal CrossAccountLeverage { get; set; }

        /// <summary>
        /// Zeroes every numeric figure but keeps the identifying fields and UserCurrency, so the
        /// instance's identity survives the reset.
        /// </summary>
        public void ResetToZero()
        {
            DerivativeNotional = 0m;
            SpotWalletBalance = 0m;
            StableCoinWalletBalance = 0m;
            FiatWalletBalance = 0m;
            UPnL = 0m;
            CustomLeverageNumber = 0m;
            CrossMarginRatio = 0m;
            CrossMaintenanceMargin = 0m;
            CrossAccountLeverage = 0m;
        }

        public decimal MaxValue()
        {
            // Only the notional, the three wallet balances and UPnL are compared; leverage and
            // margin fields are ignored. Example: notional 500, balances 0, UPnL -20 gives 500.
            // The list always has five items, so Max cannot throw.
            return new List<decimal>() { DerivativeNotional, SpotWalletBalance, StableCoinWalletBalance, FiatWalletBalance, UPnL }.Max();
        }
    }
}
