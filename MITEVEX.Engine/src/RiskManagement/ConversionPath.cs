/*
 * Data types for risk calculations. ConversionPath describes how to reach one asset from another,
 * either through a single direct pair, optionally read backwards, or through a chain of
 * intermediate pairs that each carry their own inversion flag. Its ToString checks that exactly
 * one of these forms is set and renders it. ConversionPathOption wraps a path with a primary IBob
 * and derives its length. The remaining classes carry portfolio risk figures and position values.
 */
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.RiskManagement
{
    public class ConversionPath
    {
        public string DirectPair { get; set; }
        public bool Invert { get; set; }
        public List<string> IntermediatePairs { get; set; } = new List<string>();
        /// <summary>
        /// Parallel to IntermediatePairs: entry i says whether pair i is read backwards. ToString
        /// requires both lists to have the same length.
        /// </summary>
        public List<bool> IntermediateInversions { get; set; } = new List<bool>();
        public BobReference? BobReference { get; set; }
        public List<BobReference> BobReferences { get; set; } = new();
        
        /// <summary>
        /// Throws ArgumentException when both forms or neither form is set, or when the pair and
        /// inversion counts differ.
        /// </summary>
        public override string ToString()
        {
            if (!string.IsNullOrEmpty(DirectPair) && IntermediatePairs.Count > 0)
            {
                throw new ArgumentException("Path cannot have both direct pair and intermediate pairs");
            }

            if (string.IsNullOrEmpty(DirectPair) && IntermediatePairs.Count == 0)
            {
                throw new ArgumentException("Path must have either direct pair or intermediate pairs");
            }

            if (!string.IsNullOrEmpty(DirectPair))
            {
                if (!Invert)
                {
                    return $"{DirectPair}";
                }

                // Handle backwards direct pair - reverse the asset code part properly
                var basePart = DirectPair.Substring(3);
                var quotePart = DirectPair.Substring(0, 3);
                
                return $"{basePart}{quotePart}";
            }

            // Handle intermediate pairs
            if (IntermediatePairs.Count != IntermediateInversions.Count)
            {
                throw new ArgumentException("Number of intermediate pairs must match number of inversions");
            }

            var pathSteps = new List<string>();
            
            // Add each intermediate pair with proper formatting
            for (int i = 0; i < IntermediatePairs.Count; i++)
            {
                string pair = IntermediatePairs[i];
                
                if (IntermediateInversions[i])
                {
                    // Backwards pair - reverse the asset and quote parts
                    string basePart = pair.Substring(3);
                    string quotePart = pair.Substring(0, 3);
                    pathSteps.Add($"{basePart}{quotePart}");
                }
                else
                {
                    // Forward pair - use as is
                    pathSteps.Add(pair);
                }
            }

            // Example: pairs ["BTCUSD", "EURUSD"] with inversions [false, true] render as "BTCUSD
            // → USDEUR".
            return string.Join(" → ", pathSteps);
        }
    }
    public class BobReference
    {
        public ExchangeName BobName { get; set; }
        public ExchangeSite BobSite { get; set; }
    }
    public class PortfolioRiskResult
    {
        private string ApiKeyUniqueID { get; set; }
        public int HoldingPeriodDays { get; set; }
        public double HistoricalVaR { get; set; }
        public double ParametricVaR { get; set; }
        public double ModifiedVaR { get; set; }
        public double HistoricalES { get; set; }
        public double ParametricES { get; set; }
        public Dictionary<string, double> VaRContributions { get; set; }
        public string UserCurrency { get; set; }
        
        public double[] DailyReturns { get; set; }
        public DateTime[] Dates { get; set; }
        public double[] PortfolioValues { get; set; }
    }
    public class HistoricalPosition
    {
        public string Symbol { get; set; }
        public decimal Quantity { get; set; }
        public decimal Price { get; set; }
        public string QuoteCurrency { get; set; }
        public decimal ConversionRate { get; set; }
        public decimal ValueInUser { get; set; }
    }
    public class ConversionPathOption
    {
        public ConversionPath Path { get; set; }
        /// <summary>
        /// A direct path counts as length 1. Otherwise the length is the number of intermediate
        /// pairs, so a chain of exactly one pair also reports 1.
        /// </summary>
        public int PathLength => Path.IntermediatePairs.Count > 0 ? Path.IntermediatePairs.Count : 1;
        /// <summary>
        /// True for a direct pair and also for a single intermediate pair, since both give a
        /// PathLength of 1.
        /// </summary>
        public bool IsDirectConversion => PathLength == 1;
        public MITEVEX.Models.Interfaces.IBob PrimaryBob { get; set; }
    }
}
