/*
 * Pairs a weight and a value, each with its own currency code, and aggregates a sequence into a
 * weighted average whose weight is the total of the absolute weights. Aggregate returns Empty when
 * the input is null or empty, when codes differ across items, when the absolute weights sum to
 * zero, or when an exception is thrown.
 */
using MITEVEX.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using VirtualGrid.Common;

namespace MITEVEX.ViewModels.VirtualDataGrid.Models
{
    [Cell(
        AggregatorMethodName = nameof(Aggregate),
        GenerateWrapper = true)]
    public readonly struct CurrencyValueWeighted
    {
        public string? WeightCurrency { get; init; }
        public decimal? Weight { get; init; }
        public string? ValueCurrency { get; init; }
        public decimal? Value { get; init; }

        public static CurrencyValueWeighted Empty { get; } = new (null, 0, null, 0);

        public CurrencyValueWeighted(string? weightCurrency, decimal? weight, string? valueCurrency, decimal? value)
        {
            WeightCurrency = weightCurrency;
            Weight = weight;
            ValueCurrency = valueCurrency;
            Value = value;
        }
        public static CurrencyValueWeighted From(string? weightCurrency, decimal? weight, string? valueCurrency, decimal? value)
            => new(weightCurrency, weight ?? 0, valueCurrency, value ?? 0);
        public static CurrencyValueWeighted Aggregate(IEnumerable<CurrencyValueWeighted> weightedCurrencyValues)
        {
            try
            {
                if (weightedCurrencyValues is null || !weightedCurrencyValues.Any())
                    return Empty;

                var weightCurrency = weightedCurrencyValues.First().WeightCurrency;
                var valueCurrency = weightedCurrencyValues.First().ValueCurrency;

                // Codes are compared with != and ==, so the match is case-sensitive and null only
                // matches null.
                if (weightedCurrencyValues.Any(x => x.WeightCurrency != weightCurrency) ||
                    weightedCurrencyValues.Any(x => x.ValueCurrency != valueCurrency))
                    return Empty;

                var weightsAggregated = weightedCurrencyValues.Sum(x => Math.Abs(x.Weight ?? 0));

                if (weightsAggregated == 0)
                    return Empty;

                // Each value is weighted by its absolute weight. For example, values 10 (weight 2)
                // and 20 (weight -6) give a total weight of 8 and a value of 10*2/8 + 20*6/8 =
                // 17.5. Null values drop out of the sum.
                var valuesAggregated = weightedCurrencyValues.Sum(x => (x.Value * Math.Abs(x.Weight ?? 0) / weightsAggregated));

                return From(weightCurrency, weightsAggregated, valueCurrency, valuesAggregated);
            }
            catch (Exception ex) 
            {
                // Exceptions such as decimal overflow are logged and yield Empty.
                GlobalServices.Logger.LogErrorMessageOnce(ex.Message, nameof(Aggregate));
                return Empty;
            }
        }
    }
}
