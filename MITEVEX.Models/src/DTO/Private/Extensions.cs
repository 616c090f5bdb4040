/*
 * Extension methods that format fills as log and toast text, resolve an account instrument's
 * currency strings and leverage, and test exposure, balance and position DTOs for non-zero values.
 * Currency and instrument-kind lookups forward to Public.Extensions, and the three currency
 * getters pass the instrument's own currency-type properties through that lookup.
 */
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.WebService.Models;
using System;

namespace MITEVEX.Models.DTO.Private
{
    public static class Extensions
    {
        public static string ToLogString(this ISWFill swFill)
        {
            // Math.Abs drops the sign of FilledQuantity, so direction comes only from BuySell; the
            // log text uses SymbolSW while the toast text uses SymbolExchange.
            string logString = $"{swFill.BuySell.ToString()} {Math.Abs(swFill.FilledQuantity)} {swFill.QuantityExchangeUnit} of {swFill.SymbolSW} on {swFill.ExchangeName.ToString()}";

            // The suffix is added only when both the converted amount and the currency code are
            // present, rounded to two decimals, e.g. 123.456 with USD appends " in 123.46 USD".
            if (swFill.FilledQuantityUserCurrency.HasValue && !string.IsNullOrEmpty(swFill.UserCurrency))
            {
                logString += $" in {Math.Round(swFill.FilledQuantityUserCurrency.Value, 2)} {swFill.UserCurrency}";
            }

            return logString;
        }

        public static string ToToastString(this ISWFill swFill)
        {
            return $"{swFill.BuySell.ToString()} {Math.Abs(swFill.FilledQuantity)} {swFill.QuantityExchangeUnit} of {swFill.SymbolExchange} on {swFill.ExchangeName.ToString()}";
        }

        public static string GetCurrencyString(this IAccountInstrument ai, CurrencyType currencyType)
        {
            return Public.Extensions.GetCurrencyString(ai, currencyType);
        }

        public static InstrumentKindSW GetInstrumentKindSW(this IAccountInstrument ai)
        {
            return Public.Extensions.GetInstrumentKindSW(ai);
        }

        public static string GetMultiplierCurrency(this IAccountInstrument ai)
        {
            return ai.GetCurrencyString(ai.MultiplierCurrencyType);
        }

        public static string GetExposureCurrency(this IAccountInstrument ai)
        {
            return ai.GetCurrencyString(ai.ExposureCurrencyType);
        }

        public static string GetDefaultQuantityCurrency(this IAccountInstrument ai)
        {
            return ai.GetCurrencyString(ai.DefaultQuantityCurrencyType);
        }

        public static string ToString(this IAccountInstrument ai)
        {
            return ai.SymbolSW;
        }

        /// <summary>
        /// Any margin mode other than Cross or Isolated yields null, so callers must handle a
        /// missing leverage.
        /// </summary>
        public static decimal? GetLeverageForCurrentMarginMode(this IAccountInstrument ai)
        {
            switch (ai.MarginMode)
            {
                case MarginMode.Cross: return ai.CrossMarginLeverage;
                case MarginMode.Isolated: return ai.IsolatedMarginLeverage;
            }

            return null;
        }

        public static string GetSide(this SWExposureDTO swe)
        {
            switch (swe.DataType)
            {
                case SWDataType.Balances:
                    return "Long";

                case SWDataType.Positions:
                    // For positions the side follows the sign of EE_FromPositions, with zero
                    // counted as Long; balances are always Long and other data types give an empty
                    // string.
                    if (swe.EE_FromPositions >= 0)
                        return "Long";
                    return "Short";

                default:
                    return "";
            }
        }

        public static bool IsNonZero(this SWExposureDTO swExposure)
        {
            return swExposure.Effective_Exposure != 0;
        }

        /// <summary>
        /// A balance is non-zero when NAV is non-zero or Available holds a non-zero value; a null
        /// Available counts as zero.
        /// </summary>
        public static bool IsNonZero(this SWBalanceDTO swBalance)
        {
            if (swBalance.BaseCurrency_NAV != 0)
                return true;

            if (swBalance.BaseCurrency_Available.HasValue
                && swBalance.BaseCurrency_Available.Value != 0)
                return true;

            return false;
        }

        public static bool IsNonZero(this SWPositionDTO swPosition)
        {
            return swPosition.QuantityExchange != 0;
        }
    }
}
