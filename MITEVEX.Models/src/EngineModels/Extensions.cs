/*
 * Extension helpers: readable labels for instrument kinds and currency conversions, a sort
 * priority for exchange loading states, and a string hash that stays the same across runs, used to
 * hash an instrument from exchange, site and symbol.
 */
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.Logging;
using ConcurrentCollections;
using MITEVEX.WebService.Models;

namespace MITEVEX.Models.EngineModels;

public static class Extensions
{
    /// <summary>
    /// Underscore-named kinds get a spaced label; any other kind falls back to its enum name.
    /// </summary>
    public static string ToDisplayString(this InstrumentKindSW kind) =>
        kind switch
        {
            InstrumentKindSW.Inverse_Perp  => "Inverse Perp",
            InstrumentKindSW.Inverse_Future => "Inverse Future",
            InstrumentKindSW.Linear_Perp   => "Linear Perp",
            InstrumentKindSW.Linear_Future => "Linear Future",
            InstrumentKindSW.Quanto_Perp   => "Quanto Perp",
            InstrumentKindSW.Quanto_Future => "Quanto Future",
            _                              => kind.ToString(),
        };

    public static string ToDisplayString(this CurrencyConversion cc)
    {
        var from   = cc.Initialvalue  is null ? "null" : cc.Initialvalue.ToString();
        var to     = cc.ReturnedValue is null ? "null" : cc.ReturnedValue.ToString();
        var str    = $"from {from} {cc.From} to {to} {cc.To} using:";
        // An empty Path prints a dash after "using:" so the text never ends on the colon.
        if (cc.Path.Keys.Count == 0) str += " -";
        foreach (var c in cc.Path.Keys)
        {
            str += " " + c.ToString();
            // A key missing at lookup simply adds no rates instead of throwing.
            if (cc.Path.TryGetValue(c, out ConcurrentHashSet<ExchangeRate> cer))
                str += " " + string.Join(" ", cer.Select(p => p.ToString()));
        }
        return str;
    }

    /// <summary>
    /// Done ranks 0 and Error 5; unlisted states also map to 0, the same as Done.
    /// </summary>
    public static int GetPriority(this SWExchangeLoadingStatus loadingStatus) =>
        loadingStatus switch
        {
            SWExchangeLoadingStatus.Done             => 0,
            SWExchangeLoadingStatus.Loading          => 1,
            SWExchangeLoadingStatus.PartiallyLoaded  => 2,
            SWExchangeLoadingStatus.Initialising     => 3,
            SWExchangeLoadingStatus.Queued           => 4,
            SWExchangeLoadingStatus.Error            => 5,
            _                                        => 0,
        };

    /// <summary>
    ///     This function will return the same value across multiple runs of the
    ///     program, unlike the DefaultHashCode which will generate different values
    /// </summary>
    public static int GetDeterministicHashCode(this string str)
    {
        unchecked
        {
            // Two djb2-style hashes start from the same seed; hash1 takes even-index chars and
            // hash2 odd-index ones, each step multiplying by 33 through shift-and-add, then XOR
            // with the char.
            var hash1 = (5381 << 16) + 5381;
            var hash2 = hash1;

            for (var i = 0; i < str.Length; i += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ str[i];
                // On an odd-length string the last char has no partner, so the loop stops before
                // reading past the end.
                if (i == str.Length - 1)
                    break;
                hash2 = ((hash2 << 5) + hash2) ^ str[i + 1];
            }

            // Mixes hash2 into hash1; overflow wraps because of the unchecked block.
            return hash1 + (hash2 * 1566083941);
        }
    }

    /// <summary>
    /// Joins the three parts with "|" so the hash depends on all of them in order.
    /// </summary>
    public static int GetSWInstrumentHash(this ExchangeName exchangeName, ExchangeSite exchangeSite, string symbolSW)
    {
        return GetDeterministicHashCode($"{exchangeName}|{exchangeSite}|{symbolSW}");
    }
}
