/*
 * Turns order book depth into per-quantity rows of sweep prices, slippage and spreads. Prepare
 * fills a caller-owned snapshot in place. It feeds each configured quantity to one Sweep over
 * offers for buying and one over bids for selling, and each sweep carries its progress from one
 * quantity to the next. A second pass scales each row's slippage against the widest row spread.
 */
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.ViewModels.Orderbook.Infrastructure;

namespace MITEVEX.ViewModels.ViewModels.DMA.QuantityOrderbook;

public sealed record QuantityOrderbookOrderOption(
    string DisplayName,
    QuantityOrderbookOrderKind Kind,
    TimeInForce TimeInForce = TimeInForce.NotSet,
    Guid? TemplateId = null,
    ExecutionAlgoName AlgoName = ExecutionAlgoName.NotSet)
{
    /// <summary>
    /// Key that tells options apart: limit options differ by time in force and algo options by
    /// template id, while any other kind falls back to its display name.
    /// </summary>
    public string Identity => Kind switch
    {
        QuantityOrderbookOrderKind.Market => "Market",
        QuantityOrderbookOrderKind.Limit => $"Limit:{TimeInForce}",
        QuantityOrderbookOrderKind.AlgoTemplate => $"Algo:{TemplateId}",
        _ => DisplayName,
    };

    public override string ToString() => DisplayName;
}

internal sealed record QuantityOrderbookSettings(SWInstrumentDTO Instrument, decimal[] Quantities);

internal readonly record struct QuantityFill(decimal? AveragePrice, decimal? Slippage, decimal? WorstPrice);

internal sealed class QuantityOrderbookSnapshot
{
    public QuantityOrderbookSettings Settings = null!;
    public QuantityRowSnapshot[] Rows = Array.Empty<QuantityRowSnapshot>();
    public decimal? BestBid;
    public decimal? BestOffer;
    public decimal? Spread;
    public bool IsLargePrice;
    public int SignificantDigits;
}

internal static class QuantityOrderbookProjection
{
    public static void Prepare(
        OwnedOrderbookDepth depth,
        QuantityOrderbookSettings settings,
        QuantityOrderbookSnapshot result)
    {
        const int largePriceThreshold = 1000;
        result.Settings = settings;
        // Rows only grows, and the loops below touch only the first Quantities.Length entries.
        if (result.Rows.Length < settings.Quantities.Length) Array.Resize(ref result.Rows, settings.Quantities.Length);
        result.BestBid = depth.Bids.Count > 0 ? depth.Bids[0].Price : null;
        result.BestOffer = depth.Offers.Count > 0 ? depth.Offers[0].Price : null;
        result.Spread = Spread(result.BestOffer, result.BestBid);
        result.IsLargePrice = result.BestBid is > largePriceThreshold;
        result.SignificantDigits = result.IsLargePrice
            ? Math.Max(0, 4 - (int)Math.Ceiling(Math.Log10((double)result.BestBid!.Value)))
            : 0;

        // Averages are right only when Quantities is non-decreasing, since a sweep never revisits
        // levels it has consumed.
        var buy = new Sweep(depth.Offers);
        var sell = new Sweep(depth.Bids);
        var maximumSpread = 100m;
        for (var i = 0; i < settings.Quantities.Length; i++)
        {
            var quantity = settings.Quantities[i];
            var buyFill = buy.Fill(quantity);
            var sellFill = sell.Fill(quantity);
            // Buy averages round up and sell averages round down to the price step, and slippage
            // fractions become basis points, so 0.005 becomes 50.
            result.Rows[i] = new QuantityRowSnapshot
            {
                BuyPrice = buyFill.AveragePrice is { } buyAverage ? InstrumentHelper.RoundPriceStepSizeUp(settings.Instrument, buyAverage) : null,
                SellPrice = sellFill.AveragePrice is { } sellAverage ? InstrumentHelper.RoundPriceStepSizeDown(settings.Instrument, sellAverage) : null,
                BuySlippage = buyFill.Slippage is { } buySlippage ? buySlippage * 10_000 : null,
                SellSlippage = sellFill.Slippage is { } sellSlippage ? sellSlippage * 10_000 : null,
                BuyWorstPrice = buyFill.WorstPrice,
                SellWorstPrice = sellFill.WorstPrice,
            };
            result.Rows[i].Spread = Spread(result.Rows[i].BuyPrice, result.Rows[i].SellPrice);
            maximumSpread = Math.Max(maximumSpread, result.Rows[i].Spread ?? 0);
        }

        for (var i = 0; i < settings.Quantities.Length; i++)
        {
            // Depth is a row's slippage over the widest row spread, with that divisor floored at
            // 100 bps; with row spreads of 40 and 250, a slippage of 50 bps gives 50 / 250 = 0.2.
            result.Rows[i].BuyDepth = result.Rows[i].BuySlippage is { } b ? (double)(b / maximumSpread) : null;
            result.Rows[i].SellDepth = result.Rows[i].SellSlippage is { } s ? (double)(s / maximumSpread) : null;
        }
    }

    /// <summary>
    /// Spread in basis points of the mid: offer 101 and bid 99 give (2 / 100) × 10,000 = 200. A
    /// missing side or a zero mid gives null.
    /// </summary>
    private static decimal? Spread(decimal? offer, decimal? bid)
    {
        const int basisPointMultiplier = 10_000;
        const int spreadCenterDivisor = 2;
        var midpoint = offer + bid;
        var divisor = (decimal)spreadCenterDivisor;
        var center = midpoint / divisor;
        return center is null or 0 ? null : (offer - bid) / center * basisPointMultiplier;
    }

    internal struct Sweep
    {
        private readonly List<OrderbookLevel> _levels;
        private int _index;
        private decimal _size;
        private decimal _cost;
        private decimal? _worstPrice;

        public Sweep(List<OrderbookLevel> levels)
        {
            _levels = levels;
            _index = 0;
            _size = 0;
            _cost = 0;
            _worstPrice = null;
        }

        /// <summary>
        /// Levels with no price or a non-positive size are skipped. Example with offers 2 @ 100 and
        /// 3 @ 101 and quantity 4: the first level is taken whole (cost 200) and the second covers
        /// the remaining 2, giving an average of (200 + 202) / 4 = 100.5 and a worst price of 101.
        /// </summary>
        public QuantityFill Fill(decimal quantity)
        {
            if (quantity <= 0) return default;
            while (_index < _levels.Count)
            {
                var level = _levels[_index];
                if (level.Price is not { } price || level.Size <= 0) { _index++; continue; }
                var remaining = quantity - _size;
                if (remaining <= level.Size)
                {
                    // The partly used level is not consumed, so the next larger quantity starts
                    // from it again.
                    return Result((_cost + remaining * price) / quantity, price);
                }

                _size += level.Size;
                _cost += level.Size * price;
                _worstPrice = price;
                _index++;
            }

            // The book ran out, so the fill is accepted only if the shortfall is within a tiny
            // tolerance; otherwise every field is null.
            var visibilityTolerance = Math.Min(quantity * 0.000000000001m, 0.00000001m);
            return _size > 0 && quantity - _size <= visibilityTolerance
                ? Result(_cost / _size, _worstPrice!.Value)
                : default;
        }

        private QuantityFill Result(decimal average, decimal worstPrice)
        {
            // Slippage is measured from the first level, and if that level has no price or a zero
            // price, slippage is null.
            var bestPrice = _levels[0].Price;
            return new(
                average,
                bestPrice is null or 0 ? null : Math.Abs((average - bestPrice.Value) / bestPrice.Value),
                worstPrice);
        }
    }
}
