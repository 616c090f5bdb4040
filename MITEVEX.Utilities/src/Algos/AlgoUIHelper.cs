/*
 * Computes clip sizes, order-book price offsets and slippage in basis points from trading defaults
 * and order values, and formats prices, quantities, times, percentages and slippage as display
 * strings. The aggression-level lookups pick one per-level value from TradingDefaultsSettingsDTO;
 * the clip-size and order-book calculations then scale such values by order quantity or price.
 * Formatting relies on NumberUtils and TimeUtils for rounding and decimal counts.
 * WickCatcherPriceSensitivityDefaults maps a stalk distance and a sensitivity level to a price
 * sensitivity through fixed multipliers, and maps back by exact division. No member keeps state
 * between calls.
 */
using MITEVEX.Core.Utilities;
using MITEVEX.Models.DTO.Algo.Execution;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Settings;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.Enums;
using MITEVEX.Models.Interfaces.Algos.Execution;
using System;

namespace MITEVEX.Utilities.Algos
{
public static class AlgoUIHelper
{


    public static decimal DefaultPriceStepSize { get => 0.00001m; }
    public static decimal DefaultQuantityStepSize { get => 0.00001m; }

    /// <summary>
    /// Clip sizes used when the instrument gives no minimum to derive them from.
    /// </summary>
    public static decimal MinAlgoOrderSizeWorthXCurrencyIfMinSizeDoesNotExist { get => 1m; }
    public static decimal MaxAlgoOrderSizeWorthXCurrencyIfMinSizeDoesNotExist { get => 3m; }

	/// <summary>
	/// Scale relative to total order size
	/// </summary>
	public static decimal GetAdaptiveChaseMaxClipSizeFromAggressionLevel(TradingDefaultsSettingsDTO settings, AggressionLevel aggressionLevel)
    {
        // An enum value outside the four named levels, such as a cast integer, throws
        // ArgumentOutOfRangeException rather than falling back to a default size.
        return aggressionLevel switch
        {
            AggressionLevel.Passive => settings.AdaptiveChasePassiveMaxClipSize,
            AggressionLevel.Neutral => settings.AdaptiveChaseNeutralMaxClipSize,
            AggressionLevel.Aggressive => settings.AdaptiveChaseAggressiveMaxClipSize,
            AggressionLevel.Custom => settings.AdaptiveChaseCustomMaxClipSize,
            _ => throw new ArgumentOutOfRangeException(nameof(aggressionLevel), aggressionLevel, null),
        };
    }
	/// <summary>
	/// Scale relative to total order size
	/// </summary>
	public static decimal GetAdaptiveChaseMinClipSizeFromAggressionLevel(TradingDefaultsSettingsDTO settings, AggressionLevel aggressionLevel)
    {
        return aggressionLevel switch
        {
            AggressionLevel.Passive => settings.AdaptiveChasePassiveMinClipSize,
            AggressionLevel.Neutral => settings.AdaptiveChaseNeutralMinClipSize,
            AggressionLevel.Aggressive => settings.AdaptiveChaseAggressiveMinClipSize,
            AggressionLevel.Custom => settings.AdaptiveChaseCustomMinClipSize,
            _ => throw new ArgumentOutOfRangeException(nameof(aggressionLevel), aggressionLevel, null),
        };
    }
    
	public static decimal GetAdaptiveChaseOrderbookLevelFromAggressionLevel(TradingDefaultsSettingsDTO settings, AggressionLevel aggressionLevel)
    {
        return aggressionLevel switch
        {
            AggressionLevel.Passive => settings.AdaptiveChasePassiveOrderbookLevel,
			AggressionLevel.Neutral => settings.AdaptiveChaseNeutralOrderbookLevel,
			AggressionLevel.Aggressive => settings.AdaptiveChaseAggressiveOrderbookLevel,
			AggressionLevel.Custom => settings.AdaptiveChaseCustomOrderbookLevel,
			_ => throw new ArgumentOutOfRangeException(nameof(aggressionLevel), aggressionLevel, null),
        };
    }

	/// <summary>
	/// Adaptive chase max clip size is a percentage of the total order size.
	/// </summary> 
	/// <param name="maxOrderSizePercentageOfTotal"></param>
	/// <param name="qty"></param>
	/// <param name="minValueInDefaultQuantityCurrency"></param>
	/// <param name="accountInstrument"></param>
	/// <returns></returns>
	public static decimal GetMaxClipSizeFromMaxOrderSizePercentageOfTotal(decimal maxOrderSizePercentageOfTotal, decimal qty, decimal minValueInDefaultQuantityCurrency, AccountInstrumentDTO accountInstrument)
    {
        // A negative qty is treated as its magnitude, so both signs give the same clip size.
        qty = Math.Abs(qty);

        // The floor is three times the larger of the instrument minimum (0 when MinQuantity is
        // null) and the currency-based minimum, so the max clip sits at three times the floor that
        // the min-clip calculation uses.
        var minClipSize = Math.Max(accountInstrument.MinQuantity ?? 0, minValueInDefaultQuantityCurrency) * 3;

		// Ensure maxClipSize doesn't go below minValidClipSize
		var maxClipSize = Math.Max(qty * maxOrderSizePercentageOfTotal, minClipSize);

		// Ensure maxClipSize doesn't exceed the remaining quantity
		maxClipSize = Math.Min(maxClipSize, qty);

		// Example: qty 10, percentage 0.1, MinQuantity 0.5 and minValue 0.2 give a floor of 1.5
		// and a raw value of 1.0, so the result is 1.5. With qty 1 the cap returns 1, so the
		// result never exceeds qty even when the floor does.
		return maxClipSize;
	}

	/// <summary>
	/// Adaptive chase min clip size is a percentage of the total order size.
	/// </summary> 
	/// <param name="minOrderSizePercentageOfTotal"></param>
	/// <param name="qty"></param>
	/// <param name="minValueInDefaultQuantityCurrency"></param>
	/// <param name="accountInstrument"></param>
	/// <returns></returns>
	public static decimal GetMinClipSizeFromAggressionLevel(decimal minOrderSizePercentageOfTotal, decimal qty, decimal minValueInDefaultQuantityCurrency, AccountInstrumentDTO accountInstrument)
    {
        qty = Math.Abs(qty);

		// Unlike the max-clip calculation, the floor here is the larger minimum itself, with no
		// factor of three.
		var minClipSize = Math.Max(accountInstrument.MinQuantity ?? 0, minValueInDefaultQuantityCurrency);

		// Ensure minClipSize doesn't go below minValidClipSize
		var calculatedMinClipSize = Math.Max(qty * minOrderSizePercentageOfTotal, minClipSize);

		// Ensure calculatedMinClipSize doesn't exceed the remaining quantity
		calculatedMinClipSize = Math.Min(calculatedMinClipSize, qty);

		// Example: qty 10, percentage 0.05, MinQuantity null and minValue 0.2 give max(0.5, 0.2) =
		// 0.5. With qty 0.1 the floor of 0.2 wins and is then capped to 0.1.
		return calculatedMinClipSize;
	}

    /// <summary>
    /// Converts orderbook level from AggressionLevel basis points to decimal price
    /// </summary>
    /// <param name="orderbookLevelInBps"></param>
    /// <param name="price"></param>
    /// <returns></returns>
    public static decimal GetOrderbookLevelFromAgressionLevel(decimal orderbookLevelInBps, decimal price)
    {
        // A basis point is a hundredth of a percent, so price 50,000 at 20 bps gives 50,000 * 20 /
        // 10,000 = 100.
        return price * orderbookLevelInBps / 10_000;
    }

    public static decimal? CalculateSlippageInBasisPoints(decimal? avgEntry, decimal? price, BuySell buySell)
    {
        // Missing inputs give null instead of throwing, and the zero check below keeps the
        // division from throwing.
        if (avgEntry == null || price == null) return null;

        var divideBy = price.Value;

        if (divideBy == 0) return null;

        if (avgEntry == price) return 0;

        // Example: a buy with avgEntry 101 against price 100 gives (101 - 100) / 100 * 10000 = 100
        // bps. A sell at 99 against 100 gives -100, which the flip turns into +100, so positive
        // means the fill was on the unfavourable side of price for both directions.
        decimal toReturn = (avgEntry.Value - price.Value) / divideBy * 10000;

        if (buySell == BuySell.Sell) toReturn *= -1;

        return toReturn;

    }

    public static string GetIndividualQuantityStringWihCurrency(decimal individualOrderQuantity, decimal quantityStepSize, string currency) => GetIndividualQuantityString(individualOrderQuantity, quantityStepSize) + " " + currency;

    public static string GetIndividualQuantityString(decimal individualOrderQuantity, decimal quantityStepSize)
    {
		// The magnitude is rounded to the nearest step first, and the displayed precision comes
		// from the rounded value rather than from the step size itself.
		var qtyToDisplay = NumberUtils.RoundToNearestValue(Math.Abs(individualOrderQuantity), quantityStepSize);
        var decimals = NumberUtils.GetDecimals(qtyToDisplay);

        // The N specifier adds group separators and uses the current culture's decimal symbol.
        return $"≈{qtyToDisplay.ToString($"N{decimals}")}";
	}

    public static string GetPriceString(decimal? price, decimal stepSize, string currency)
    {
        if (price == null)
        {
            return "-";
        }
        // Decimal places come from the step size, so a step of 0.01 formats 1234.5 as "1,234.50
        // USD" under an English culture.
        return $"{price.Value.ToString($"N{NumberUtils.GetDecimals(stepSize)}")} {currency}";
    }
	public static string RoundToPriceLimitWithCurrency(decimal? price, decimal priceStepSize, string currency)
	{
		if (price == null)
		{
			return "-";
		}
		return $"{RoundToPriceLimit(price, priceStepSize)} {currency}";
	}

	public static string RoundToPriceLimit(decimal? price, decimal priceStepSize)
	{
		if (price == null)
		{
			return "-";
		}

		// The only rounding is done by the N specifier, to the decimal count derived from
		// priceStepSize.
		return price.Value.ToString($"N{NumberUtils.GetDecimals(priceStepSize)}");
	}

	public static string GetMaxSlippageString(decimal? dontMoveBookByMoreThanXPercent)
	{
		if (dontMoveBookByMoreThanXPercent == null)
		{
			return "Any";
		}
		// P2 multiplies by 100, so 0.015 displays as roughly "1.50 %", depending on culture.
		return dontMoveBookByMoreThanXPercent.Value.ToString("P2");
	}

	public static string GetTimeToTimeSpanString(DateTime? time)
	{
		// A null time leaves this zero span, so it shows "-", as does a time equal to now to the
		// tick.
		TimeSpan timespan = default;

		if (time != null)
        {
            // DateTime subtraction ignores Kind, so time must already be UTC; past times give a
            // negative span.
            timespan = time.Value - DateTime.UtcNow;
		}

		if (timespan.Ticks == 0)
		{
			return "-";
		}

		return TimeUtils.GetTimeStringFromSpan(timespan);
	}

	public static string GetTimeAgoString(DateTime time)
	{
		// ToLocalTime treats an Unspecified Kind as UTC, and the date is then compared with the
		// local calendar day.
		if(time.ToLocalTime().Date == DateTime.Today)
		{
			return $"Today";
		}

		if (time.ToLocalTime().Date == DateTime.Today.AddDays(-1))
		{
			return $"Yesterday";
		}

		string caret = "";
		int i = 2;
		for(; i <= 9; i++)
		{
			if (time.ToLocalTime().Date == DateTime.Today.AddDays(-1*i))
			{
				// caret is still empty here, so the result reads like "3 days ago".
				return caret += $"{i} days ago";
			}
        }

		// If no day from 2 to 9 matched, the loop leaves i at 10, so anything older reads ">10
		// days ago".
		caret = ">";
		return caret += $"{i} days ago";
	}

	public static string GetTimeString(DateTime? time)
	{
		if (time == null)
		{
			return "-";
		}

		// "T" is the culture's long time pattern, giving for example "14:05:09 Today".
		return time.Value.ToLocalTime().ToString("T") + " " + GetTimeAgoString(time.Value);

	}

	/// <summary>
	/// [0.0 - 1.0]
	/// </summary>
	public static string GetVariabilityFromDecimal(decimal? value)
	{
		// The bounds are inclusive: 0.01 gives Little, 0.03 gives Moderate and 0.06 gives
		// Significant, and zero or negative values give Little.
		if (value == null)
		{
			return "None";
		}
		if (value.Value <= 0.01m)
		{
			return "Little";
		}
		if (value.Value <= 0.05m)
		{
			return "Moderate";
		}
		return "Significant";
	}

    public static bool CanGetFeedBackAndParamsFromCachedAlgo(ISessionAlgo cachedAlgo, out ExecutionAlgoFeedbackDTO feedBack, out ExecutionAlgoParameters parameters)
    {
        // Both getters run before the null check, so both out values are set even when false is
        // returned.
        parameters = cachedAlgo.GetParamsBase();

        feedBack = cachedAlgo.GetFeedbackBase();

        if(parameters == null || feedBack == null)
        {
            return false;
        }

        return true;
    }
    /// <summary>
    /// Returns + if long you bought for more than the price, or you are short and you sold for less than the price
    /// </summary>
    /// <param name="avgEntry"></param>
    /// <param name="price"></param>
    /// <param name="buySell"></param>
    /// <returns></returns>
    public static string FormatSlippage(decimal? avgEntry, decimal? price, BuySell buySell)
    {
	    return FormatSlippage(CalculateSlippageInBasisPoints(avgEntry, price, buySell));
    }

    /// <summary>
    /// Returns + if long you bought for more than the price, or you are short and you sold for less than the price
    /// </summary>
    /// <param name="slippage"></param>
    /// <returns></returns>
    public static string FormatSlippage(decimal? slippage)
	{
		if(slippage is null)
        {
            return "-";
        }

		// The sign comes from the unrounded value and the magnitude is rounded to two places, so
		// -12.346 becomes "-" plus ToNiceNumber(12.35) plus " bps". Zero counts as positive and
		// gets "+".
		return ((slippage < 0) ? "-" : "+") + NumberUtils.ToNiceNumber(Math.Round(Math.Abs(slippage.Value), 2)) + " bps";
    }

	public static string RoundPercentageForDisplay(decimal value)
	{
		value = Math.Round(value, 6);
		value = NumberUtils.TrimDecimal(value, out int numOfSignificantDigits);
		// The P specifier multiplies by 100 and so uses up two decimal places, which is why two
		// are taken off the count. A count of 4 would give P2, and counts below 2 give P0.
		return value.ToString($"P{Math.Max(0, numOfSignificantDigits - 2)}");
    }

    /// <summary>
    /// Enum aliases share their underlying values, so Cancel and Load also get the two-line texts,
    /// and Logging goes through ToString with the value of SendLogs.
    /// </summary>
    public static string GetDisplayText(this AlgoButtonText buttonText)
    {
		return buttonText switch
		{
			AlgoButtonText.CancelOrders => "Cancel\r\nOrders",
			AlgoButtonText.LoadAccount => "Load\r\nAccount",
			AlgoButtonText.Loading => "Loading...",
			AlgoButtonText.LoadError => "Loading\r\nFailed",
			_ => buttonText.ToString(),
		};
	}

}

public static class WickCatcherPriceSensitivityDefaults
{
    private static readonly decimal _passiveSensitivityMultiplier = 0.5M;
    private static readonly decimal _neutralSensitivityMultiplier = 0.25M;
    private static readonly decimal _aggressiveSensitivityMultiplier = 0.1M;

    /// <summary>
    /// Matching uses exact decimal equality. Stalk 200 with sensitivity 50 gives 0.25, which is
    /// Neutral. Any other ratio throws ArgumentException, and a stalkDistance of 0 throws
    /// DivideByZeroException.
    /// </summary>
    public static WickCatcherSensitivityLevel GetDefaultSensitivityLevel(decimal stalkDistance, decimal priceSensitivity)
    {
        var multiplier = priceSensitivity / stalkDistance;

        if (multiplier == _passiveSensitivityMultiplier)
            return WickCatcherSensitivityLevel.Passive;
        if (multiplier == _neutralSensitivityMultiplier)
            return WickCatcherSensitivityLevel.Neutral;
        if (multiplier == _aggressiveSensitivityMultiplier)
            return WickCatcherSensitivityLevel.Aggressive;
        else
            throw new ArgumentException($"{priceSensitivity} / {stalkDistance} = {multiplier} which is not a valid preset sensitivity multiplier");
    }

    public static decimal GetPriceSensitivity(decimal stalkDistance, WickCatcherSensitivityLevel level)
    {
        // Example: stalk 200 at Aggressive gives 200 * 0.1 = 20.
        return stalkDistance * GetPriceSensitivityMultiplier(level);
    }

    private static decimal GetPriceSensitivityMultiplier(WickCatcherSensitivityLevel level)
    {
        switch (level)
        {
            case WickCatcherSensitivityLevel.Passive:
                return _passiveSensitivityMultiplier;
            case WickCatcherSensitivityLevel.Neutral:
                return _neutralSensitivityMultiplier;
            case WickCatcherSensitivityLevel.Aggressive:
                return _aggressiveSensitivityMultiplier;
            default:
                throw new ArgumentOutOfRangeException(nameof(level), "Invalid sensitivity level");
        }
    }
}

public enum WickCatcherSensitivityLevel
{
    Passive,
    Neutral,
    Aggressive,
    /// <summary>
    /// Medium has the same value as Neutral, so it maps to the 0.25 multiplier, and
    /// GetDefaultSensitivityLevel can never return it as a separate level.
    /// </summary>
    Medium = Neutral
}
}
