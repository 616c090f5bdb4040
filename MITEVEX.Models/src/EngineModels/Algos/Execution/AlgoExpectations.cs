/*
 * Empty base type for expected algo results; the scale subtype exposes trade prices and quantities
 * as public fields, which JsonInclude brings into JSON.
 */
using System.Text.Json.Serialization;

namespace MITEVEX.Models.EngineModels.Algos.Execution;

public class AlgoExpectations
{
}

public class ScaleExpectations : AlgoExpectations
{
    [JsonInclude]
    public List<decimal> TradePrices;

    [JsonInclude]
    public List<decimal> TradeQuantities;
}
