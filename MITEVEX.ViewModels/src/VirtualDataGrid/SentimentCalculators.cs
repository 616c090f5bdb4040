/*
 * Maps signed amounts and trade directions to a Sentiment. All the amount overloads follow one
 * rule. PositiveNegative gives Positive above zero and Negative below zero,
 * InversePositiveNegative swaps the two, and zero gives Neutral. Wrapper types are first reduced
 * to their number (Value or Amount), and a null input of any kind gives Neutral. Order sides and
 * buy/sell values are classified by switch statements, and any value not listed is Neutral.
 */
using VirtualGrid.Common;
using MITEVEX.Models.EngineModels;
using MITEVEX.ViewModels.VirtualDataGrid.Models;

namespace MITEVEX.ViewModels.VirtualDataGrid;

public static class SentimentCalculators
{
    /// <summary>
    /// Null skips both checks and reaches Neutral, as does exactly zero; -0.5 gives Negative.
    /// </summary>
    public static Sentiment PositiveNegative(decimal? value)
    {
        if (value is not null)
        {
            if (value > 0) { return Sentiment.Positive; }
            else if (value < 0) { return Sentiment.Negative; }
        }
        return Sentiment.Neutral;
    }

    /// <summary>
    /// Mirror of PositiveNegative: 3 gives Negative, -3 gives Positive, and 0 or null gives
    /// Neutral.
    /// </summary>
    public static Sentiment InversePositiveNegative(decimal? value)
    {
        if (value is not null)
        {
            if (value > 0) { return Sentiment.Negative; }
            else if (value < 0) { return Sentiment.Positive; }
        }
        return Sentiment.Neutral;
    }

    /// <summary>
    /// Chosen by overload resolution for plain decimal arguments; the sign alone decides, so 0.0001
    /// is Positive.
    /// </summary>
    public static Sentiment PositiveNegative(decimal value)
    {
        if (value > 0) { return Sentiment.Positive; }
        else if (value < 0) { return Sentiment.Negative; }

        return Sentiment.Neutral;
    }

    public static Sentiment InversePositiveNegative(decimal value)
    {
        if (value > 0) { return Sentiment.Negative; }
        else if (value < 0) { return Sentiment.Positive; }

        return Sentiment.Neutral;
    }

    /// <summary>
    /// The null check comes first because reading Value of an empty nullable throws; value.Value is
    /// the CurrencyValue and its Value is the amount whose sign is tested.
    /// </summary>
    public static Sentiment PositiveNegative(CurrencyValue? value)
    {
        if (value is not null)
        {
            return PositiveNegative(value.Value.Value);
        }
        return Sentiment.Neutral;
    }

    public static Sentiment InversePositiveNegative(CurrencyValue? value)
    {
        if (value is not null)
        {
            return InversePositiveNegative(value.Value.Value);
        }
        return Sentiment.Neutral;
    }

    /// <summary>
    /// Only the wrapped Value decides; no other member of CurrencyValue is read.
    /// </summary>
    public static Sentiment PositiveNegative(CurrencyValue value)
    {
        return PositiveNegative(value.Value);
    }

    public static Sentiment InversePositiveNegative(CurrencyValue value)
    {
        return InversePositiveNegative(value.Value);
    }

    /// <summary>
    /// EditableCurrencyValue holds its number in Amount instead of Value; the sign rules are the
    /// same.
    /// </summary>
    public static Sentiment PositiveNegative(EditableCurrencyValue? value)
    {
        if (value is not null)
        {
            return PositiveNegative(value.Value.Amount);
        }
        return Sentiment.Neutral;
    }

    public static Sentiment InversePositiveNegative(EditableCurrencyValue? value)
    {
        if (value is not null)
        {
            return InversePositiveNegative(value.Value.Amount);
        }
        return Sentiment.Neutral;
    }

    public static Sentiment PositiveNegative(EditableCurrencyValue value)
    {
        return PositiveNegative(value.Amount);
    }

    public static Sentiment InversePositiveNegative(EditableCurrencyValue value)
    {
        return InversePositiveNegative(value.Amount);
    }

    /// <summary>
    /// CurrencyValueWeighted is classified by its Value just like CurrencyValue; no other member is
    /// read.
    /// </summary>
    public static Sentiment PositiveNegative(CurrencyValueWeighted? value)
    {
        if (value is not null)
        {
            return PositiveNegative(value.Value.Value);
        }
        return Sentiment.Neutral;
    }

    public static Sentiment InversePositiveNegative(CurrencyValueWeighted? value)
    {
        if (value is not null)
        {
            return InversePositiveNegative(value.Value.Value);
        }
        return Sentiment.Neutral;
    }

    public static Sentiment PositiveNegative(CurrencyValueWeighted value)
    {
        return PositiveNegative(value.Value);
    }

    public static Sentiment InversePositiveNegative(CurrencyValueWeighted value)
    {
        return InversePositiveNegative(value.Value);
    }

    /// <summary>
    /// Buy, LongIncrease and LongClose count as Positive, and Sell, ShortIncrease and ShortClose as
    /// Negative; LongShortOff, Hedge and any unlisted or out-of-range value reach Neutral.
    /// </summary>
    public static Sentiment OrderSideSentiment(OrderSide side)
    {
        switch (side)
        {
            case OrderSide.Buy:
            case OrderSide.LongIncrease:
            case OrderSide.LongClose:
                return Sentiment.Positive;

            case OrderSide.Sell:
            case OrderSide.ShortIncrease:
            case OrderSide.ShortClose:
                return Sentiment.Negative;

            case OrderSide.LongShortOff:
            case OrderSide.Hedge:
            default:
                return Sentiment.Neutral;
        }
    }

    /// <summary>
    /// Same mapping as the non-nullable overload, repeated inline; a value outside the listed cases
    /// leaves the switch and reaches the final Neutral, as null does.
    /// </summary>
    public static Sentiment OrderSideSentiment(OrderSide? side)
    {
        if (side is not null)
        {
            // After the null check, GetValueOrDefault returns the side that is held.
            switch (side.GetValueOrDefault())
            {
                case OrderSide.Buy:
                case OrderSide.LongIncrease:
                case OrderSide.LongClose:
                    return Sentiment.Positive;

                case OrderSide.Sell:
                case OrderSide.ShortIncrease:
                case OrderSide.ShortClose:
                    return Sentiment.Negative;

                case OrderSide.LongShortOff:
                case OrderSide.Hedge:
                    return Sentiment.Neutral;
            }
        }

        return Sentiment.Neutral;
    }

    /// <summary>
    /// Buy gives Positive and Sell gives Negative; any other value, such as an undefined integer
    /// cast to BuySell, gives Neutral.
    /// </summary>
    public static Sentiment BuySellSentiment(BuySell value)
    {
        switch (value)
        {
            case BuySell.Buy:
                return Sentiment.Positive;

            case BuySell.Sell:
                return Sentiment.Negative;

            default:
                return Sentiment.Neutral;
        }
    }

    /// <summary>
    /// Null returns Neutral before the switch; otherwise the mapping matches the non-nullable
    /// overload.
    /// </summary>
    public static Sentiment BuySellSentiment(BuySell? value)
    {
        if (value is not null)
        {
            switch (value.GetValueOrDefault())
            {
                case BuySell.Buy:
                    return Sentiment.Positive;

                case BuySell.Sell:
                    return Sentiment.Negative;

                default:
                    return Sentiment.Neutral;
            }
        }

        return Sentiment.Neutral;
    }
}
