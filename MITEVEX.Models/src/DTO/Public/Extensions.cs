/*
 * Extension methods that classify ISWInstrument values by kind and settlement style, resolve their
 * currency codes, format prices to the instrument's step size, time REST request feedback and
 * decide whether a candle has closed. Classification starts from DerivativeInstrumentKinds. For a
 * derivative, a private guard throws unless base, quote and settlement currencies are all
 * non-empty. After that, settlement equal to quote means linear, settlement equal to base means
 * inverse, and anything else means quanto, with linear always tested first. GetInstrumentKindSW
 * applies the same order to perps and futures, while spot and option map directly without the
 * currency guard.
 */
using MITEVEX.Models.EngineModels;
using MITEVEX.WebService;

namespace MITEVEX.Models.DTO.Public;

public static class Extensions
{
    #region Public methods
    /// <summary>
    /// Maps a CurrencyType to a code: base, quote and settlement take the instrument's own strings,
    /// Contracts gives the fixed label "cont", and None or any unlisted value gives an empty
    /// string.
    /// </summary>
    public static string GetCurrencyString(this ISWInstrument swi, CurrencyType currencyType)
    {
        return currencyType switch
        {
            CurrencyType.None => "",
            CurrencyType.BaseCurrency => swi.BaseCurrency,
            CurrencyType.QuoteCurrency => swi.QuoteCurrency,
            CurrencyType.SettlementCurrency => swi.SettlementCurrency,
            CurrencyType.Contracts => "cont",
            _ => "",
        };
    }

    /// <summary>
    /// This check needs no currencies, so it never throws; spot and any kind outside
    /// DerivativeInstrumentKinds return false.
    /// </summary>
    public static bool IsDerivative(this ISWInstrument swi)
    {
        if (DerivativeInstrumentKinds.Contains(swi.InstrumentKind))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Non-derivatives return false before the currency guard, so a spot instrument with missing
    /// currencies never throws here, while a derivative with any of the three blank does throw.
    /// </summary>
    public static bool IsLinear(this ISWInstrument swi)
    {
        if (!swi.IsDerivative())
        {
            return false;
        }

        swi.CheckThatDerivativeCurrenciesHaveBeenSet();

        if (swi.IsLinearAfterDerivativeCurrenciesHaveBeenChecked())
        {
            return true;
        }

        return false;
    }

    public static bool IsInverse(this ISWInstrument swi)
    {
        if (!swi.IsDerivative())
        {
            return false;
        }

        swi.CheckThatDerivativeCurrenciesHaveBeenSet();

        if (swi.IsInverseAfterDerivativeCurrenciesHaveBeenChecked())
        {
            return true;
        }

        return false;
    }

    public static bool IsQuanto(this ISWInstrument swi)
    {
        if (!swi.IsDerivative())
        {
            return false;
        }

        swi.CheckThatDerivativeCurrenciesHaveBeenSet();

        // Quanto is the leftover case: with base BTC, quote USD and settlement ETH, neither test
        // matches and this returns true; an instrument whose base, quote and settlement are all
        // equal counts as linear, not quanto.
        if (swi.IsLinearAfterDerivativeCurrenciesHaveBeenChecked())
        {
            return false;
        }

        if (swi.IsInverseAfterDerivativeCurrenciesHaveBeenChecked())
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Spot and option map without touching currencies, and any kind other than spot, option, perp
    /// or future maps to None.
    /// </summary>
    public static InstrumentKindSW GetInstrumentKindSW(this ISWInstrument swi)
    {
        if (swi.InstrumentKind == InstrumentKind.Spot)
        {
            return InstrumentKindSW.Spot;
        }

        if (swi.InstrumentKind == InstrumentKind.Option)
        {
            return InstrumentKindSW.Option;
        }

        if (swi.InstrumentKind == InstrumentKind.Perp)
        {
            // Perps and futures need all three currencies; the linear test runs before the inverse
            // one, so settlement equal to both quote and base yields a linear kind.
            swi.CheckThatDerivativeCurrenciesHaveBeenSet();

            if (swi.IsLinearAfterDerivativeCurrenciesHaveBeenChecked())
            {
                return InstrumentKindSW.Linear_Perp;
            }
            
            if (swi.IsInverseAfterDerivativeCurrenciesHaveBeenChecked())
            {
                return InstrumentKindSW.Inverse_Perp;
            }

            return InstrumentKindSW.Quanto_Perp;
        }

        if (swi.InstrumentKind == InstrumentKind.Future)
        {
            swi.CheckThatDerivativeCurrenciesHaveBeenSet();

            if (swi.IsLinearAfterDerivativeCurrenciesHaveBeenChecked())
            {
                return InstrumentKindSW.Linear_Future;
            }

            if (swi.IsInverseAfterDerivativeCurrenciesHaveBeenChecked())
            {
                return InstrumentKindSW.Inverse_Future;
            }

            return InstrumentKindSW.Quanto_Future;
        }

        return InstrumentKindSW.None;
    }

    /// <summary>
    /// Guards every settlement classification by throwing a plain Exception when base, quote or
    /// settlement is null or empty.
    /// </summary>
    private static void CheckThatDerivativeCurrenciesHaveBeenSet(this ISWInstrument swi)
    {
        if (string.IsNullOrEmpty(swi.BaseCurrency) || string.IsNullOrEmpty(swi.QuoteCurrency) || string.IsNullOrEmpty(swi.SettlementCurrency))
        {
            throw new Exception("Base, Quote and Settlement currencies need to be set on this instrument.");
        }
    }

    private static bool IsLinearAfterDerivativeCurrenciesHaveBeenChecked(this ISWInstrument swi)
    {
        // String == is an ordinal, case-sensitive comparison, so "USDT" and "usdt" count as
        // different currencies.
        if (swi.SettlementCurrency == swi.QuoteCurrency)
        {
            return true;
        }

        return false;
    }

    private static bool IsInverseAfterDerivativeCurrenciesHaveBeenChecked(this ISWInstrument swi)
    {
        if (swi.SettlementCurrency == swi.BaseCurrency)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// These three getters resolve one of the instrument's CurrencyType properties into a code
    /// through GetCurrencyString.
    /// </summary>
    public static string GetMultiplierCurrency(this ISWInstrument swi)
    {
        return swi.GetCurrencyString(swi.MultiplierCurrencyType);
    }

    public static string GetExposureCurrency(this ISWInstrument swi)
    {
        return swi.GetCurrencyString(swi.ExposureCurrencyType);
    }

    public static string GetDefaultQuantityCurrency(this ISWInstrument swi)
    {
        return swi.GetCurrencyString(swi.DefaultQuantityCurrencyType);
    }

    public static string ToString(this ISWInstrument swi)
    {
        return swi.SymbolSW;
    }

    public static string FormatPrice(this ISWInstrument swi, decimal? price)
    {
        // Null and zero prices both render as a dash.
        if (price == null || price == decimal.Zero)
        {
            return "-";
        }
        
        // The digit count for the N format is derived from the step size by
        // NumberUtils.GetDecimals.
        int decimals = MITEVEX.Core.Utilities.NumberUtils.GetDecimals(swi.PriceStepSize);

        decimal p;
        if (swi.PriceStepSize != null)
        {
            // Snaps the price to the nearest multiple of the step, because Convert.ToInt64 rounds
            // the quotient to the nearest integer with ties to even; for example, 100.37 with step
            // 0.05 gives 2007.4, then 2007, then 100.35, and a quotient outside the long range
            // throws.
            p = (decimal)Convert.ToInt64(price / swi.PriceStepSize) * swi.PriceStepSize.Value;
        }
        else
        {
            p = price.Value;
        }
        
        // The N format adds group separators and follows the current culture.
        return $"{p.ToString($"N{decimals}")}";
    }

    /// <summary>
    /// Returns 0 when either timestamp is missing; otherwise it returns end minus start, which is
    /// negative if the end comes before the start.
    /// </summary>
    public static double DurationInMilliseconds(this RestRequestFeedbackDTO rrfdto)
    {
        if (rrfdto.StartTime == null || rrfdto.StartTime == null)
        {
            return 0d;
        }

        if (rrfdto.EndTime == null || rrfdto.EndTime == null)
        {
            return 0d;
        }

        return (rrfdto.EndTime.Value - rrfdto.StartTime.Value).TotalMilliseconds;
    }

    /// <summary>
    /// A candle is final once its end (start plus one interval) is at or before utcNow; for
    /// example, a one-minute candle starting at 12:00:00 is final at exactly 12:01:00.
    /// </summary>
    public static bool CandleIsFinal(this IMarketCandle candle, DateTime utcNow)
    {
        DateTime candlesEndDateTimeUTC;
        switch (candle.Interval)
        {
            case Interval.OneSecond:
                candlesEndDateTimeUTC = candle.StartDateTimeUTC.AddSeconds(1);
                break;
            case Interval.OneMinute:
                candlesEndDateTimeUTC = candle.StartDateTimeUTC.AddMinutes(1);
                break;
            case Interval.ThreeMinute:
                candlesEndDateTimeUTC = candle.StartDateTimeUTC.AddMinutes(3);
                break;
            case Interval.FiveMinute:
                candlesEndDateTimeUTC = candle.StartDateTimeUTC.AddMinutes(5);
                break;
            case Interval.TenMinute:
                candlesEndDateTimeUTC = candle.StartDateTimeUTC.AddMinutes(10);
                break;
            case Interval.FifteenMinute:
                candlesEndDateTimeUTC = candle.StartDateTimeUTC.AddMinutes(15);
                break;
            case Interval.ThirtyMinute:
                candlesEndDateTimeUTC = candle.StartDateTimeUTC.AddMinutes(30);
                break;
            case Interval.OneHour:
                candlesEndDateTimeUTC = candle.StartDateTimeUTC.AddHours(1);
                break;
            case Interval.TwoHours:
                candlesEndDateTimeUTC = candle.StartDateTimeUTC.AddHours(2);
                break;
            case Interval.FourHours:
                candlesEndDateTimeUTC = candle.StartDateTimeUTC.AddHours(4);
                break;
            case Interval.SixHours:
                candlesEndDateTimeUTC = candle.StartDateTimeUTC.AddHours(6);
                break;
            case Interval.EightHours:
                candlesEndDateTimeUTC = candle.StartDateTimeUTC.AddHours(8);
                break;
            case Interval.TwelveHours:
                candlesEndDateTimeUTC = candle.StartDateTimeUTC.AddHours(12);
                break;
            case Interval.OneDay:
                candlesEndDateTimeUTC = candle.StartDateTimeUTC.AddDays(1);
                break;
            case Interval.TwoDays:
                candlesEndDateTimeUTC = candle.StartDateTimeUTC.AddDays(2);
                break;
            case Interval.ThreeDays:
                candlesEndDateTimeUTC = candle.StartDateTimeUTC.AddDays(3);
                break;
            case Interval.OneWeek:
                candlesEndDateTimeUTC = candle.StartDateTimeUTC.AddDays(7);
                break;
            case Interval.OneMonth:
                // AddMonths clamps to the last day of the target month, so a candle starting on
                // the 31st and followed by a 30-day month ends on the 30th.
                candlesEndDateTimeUTC = candle.StartDateTimeUTC.AddMonths(1);
                break;
            case Interval.ThreeMonths:
                candlesEndDateTimeUTC = candle.StartDateTimeUTC.AddMonths(3);
                break;
            default:
                // Any interval without a case throws rather than yielding an end time.
                throw new Exception($"Candle interval {candle.Interval} not handled yet.");
        }

        if (candlesEndDateTimeUTC <= utcNow)
        {
            return true;
        }

        return false;
    }
    #endregion

    #region Private fields
    /// <summary>
    /// Of the kinds this file names, spot is the only one left out, which is what makes
    /// IsDerivative false for spot.
    /// </summary>
    private static InstrumentKind[] DerivativeInstrumentKinds = { InstrumentKind.Future, InstrumentKind.Perp, InstrumentKind.Option };
    #endregion
}
