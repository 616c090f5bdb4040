/*
 * Turns the estimated buy and sell market fills into display text for a trade ticket: an average
 * sweep price rounded to the instrument's price step, an insufficient-liquidity marker, and
 * slippage in basis points. The constructor sets up four reactive pipelines, each watching
 * SweepBuy or SweepSell and writing its formatted text on the main thread. A CompositeDisposable
 * holds these subscriptions until Dispose. Quantity and SelectedInstrument are read only when a
 * fill changes, so changing either of them alone does not refresh the feedback text.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using MITEVEX.Core.ViewModels.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.Utilities;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.DTO.Public;

namespace MITEVEX.ViewModels.ViewModels.DMA.TradeTicket
{
    using ReactiveUI;
    public partial class PreTradeMetricsViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Holds every subscription made in the constructor, so a single Dispose call ends them
        /// all.
        /// </summary>
        private readonly CompositeDisposable _disposables = new();

        [ObservableProperty]
        public partial decimal? Quantity { get; set; }

        [ObservableProperty]
        public partial EstimatedMarketFill? SweepBuy { get; set; }

        [ObservableProperty]
        public partial EstimatedMarketFill? SweepSell { get; set; }

        [ObservableProperty]
        public partial decimal? PercentageOf24HourVolume { get; set; }

        [ObservableProperty]
        public partial string? BuySweepPriceFeedback { get; set; }

        [ObservableProperty]
        public partial string? SellSweepPriceFeedback { get; set; }

        [ObservableProperty]
        public partial string? BuySlippageFeedback { get; set; }

        [ObservableProperty]
        public partial string? SellSlippageFeedback { get; set; }

        [ObservableProperty]
        public partial SWInstrumentDTO? SelectedInstrument { get; set; }

        public string SlippageInformation { get; } = "The estimated slippage refers to the difference between the expected price of a trade and the price at which the trade is executed. \r\n\r\nThis is the difference between the prevailing best bid or offer price, depending on the trade direction, and the Sweep Price.";

        public string SweepPriceInformation { get; } = @"This is the estimated order execution price, based on the quantity entered and the prevailing orderbook, if the order were to execute immediately in its entirety.";

        public string PercentageOf24HourVolumeInformation { get; } = @"This is the order quantity entered as a proportion of the current 24-hour trade volume in the instrument.";

        /// <summary>
        /// WhenAnyValue emits the current value straight away, so each feedback property starts as
        /// the empty string while both sweeps are null.
        /// </summary>
        public PreTradeMetricsViewModel()
        {
            // Bind SweepBuy to BuySweepPriceFeedback
            this.WhenAnyValue(x => x.SweepBuy)
                .Select(GetSweepPriceFeedback)
                .ObserveOn(RxApp.MainThreadScheduler)
                .BindTo(this, x => x.BuySweepPriceFeedback)
                .DisposeWith(_disposables);

            // Bind SweepBuy to BuySlippageFeedback
            this.WhenAnyValue(x => x.SweepBuy)
                .Select(GetSlippageFeedback)
                .ObserveOn(RxApp.MainThreadScheduler)
                .BindTo(this, x => x.BuySlippageFeedback)
                .DisposeWith(_disposables);

            // Bind SweepSell to SellSweepPriceFeedback
            this.WhenAnyValue(x => x.SweepSell)
                .Select(GetSweepPriceFeedback)
                .ObserveOn(RxApp.MainThreadScheduler)
                .BindTo(this, x => x.SellSweepPriceFeedback)
                .DisposeWith(_disposables);

            // Bind SweepSell to SellSlippageFeedback
            this.WhenAnyValue(x => x.SweepSell)
                .Select(GetSlippageFeedback)
                .ObserveOn(RxApp.MainThreadScheduler)
                .BindTo(this, x => x.SellSlippageFeedback)
                .DisposeWith(_disposables);
        }

        private string GetSweepPriceFeedback(EstimatedMarketFill? marketFill)
        {
            if (marketFill is null)
            {
                return string.Empty;
            }

            if (SelectedInstrument is null)
            {
                return string.Empty;
            }

            if (Quantity is null)
            {
                return string.Empty;
            }

            // The fill is compared by its absolute size, whatever the sign of FilledSize. For
            // example, FilledSize -3 against a Quantity of 5 is reported as insufficient
            // liquidity.
            if (Math.Abs(marketFill.FilledSize) < Quantity.Value)
            {
                return "Insuf. Liq.";
            }

            // If the instrument has no price step size, a step of 1 is used. The same step sets
            // both the rounding and the number of decimals shown.
            var priceToUse = SelectedInstrument.PriceStepSize ?? 1m;
            var value = NumberUtils.RoundToNearestValue(marketFill.AveragePrice, priceToUse);
            return value.ToString($"N{NumberUtils.GetDecimals(priceToUse)}");
        }

        private string? GetSlippageFeedback(EstimatedMarketFill? marketFill)
        {
            if (marketFill is null)
            {
                return string.Empty;
            }

            if (SelectedInstrument is null)
            {
                return string.Empty;
            }

            if (Quantity is null)
            {
                return string.Empty;
            }

            // A partial fill shows no slippage, so the insufficient-liquidity marker on the price
            // line is the only signal for that case.
            if (Math.Abs(marketFill.FilledSize) < Quantity.Value)
            {
                return string.Empty;
            }

            if (marketFill.Slippage is null)
            {
                return string.Empty;
            }

            // Multiplying by 10000 turns a fractional slippage into basis points: 0.00123 becomes
            // "12.30 bps" under N2 formatting.
            return (marketFill.Slippage.Value * 10000).ToString("N2") + " bps";
        }

        public void Dispose()
        {
            // After disposal, changes to the sweeps no longer update any of the four feedback
            // properties.
            _disposables.Dispose();
        }
    }
}
