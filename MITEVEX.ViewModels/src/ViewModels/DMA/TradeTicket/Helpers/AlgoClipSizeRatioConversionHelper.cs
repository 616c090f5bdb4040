/*
 * Sets the clip size as a fraction of the order's total default quantity. Whenever the fraction or
 * the ticket's QuantityDefault changes, the size is recomputed, clamped, and pushed into
 * SyncClipSizeValues in the default unit. The max-clip-size variant uses a larger lower bound.
 */
using MITEVEX.Core.Utilities;
using System.Reactive.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using ReactiveUI;

namespace MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers
{
    public partial class AlgoClipSizeRatioConversionHelper : AlgoClipSizeConversionHelper
    {
        private readonly bool _isMaxClipSize;

        [ObservableProperty]
        public partial decimal PercentageOfTotalQuantity { get; set; } = 0;

        public AlgoClipSizeRatioConversionHelper(TicketDataViewModel ticketData, bool isMaxClipSize) : base(ticketData)
        {
            _isMaxClipSize = isMaxClipSize;

            this.WhenAnyValue(x => x.PercentageOfTotalQuantity)
                .CombineLatest(ticketData.WhenAnyValue(x => x.QuantityDefault))
                .Select(x => GetClipSizeBasedOffAlgoDefault(x.Item1, x.Item2))
                .Select(async x => await SyncClipSizeValues(DefaultCurrency, x))
                .Subscribe();
        }
        private decimal? GetClipSizeBasedOffAlgoDefault(decimal percentageOfTotalQuantity, decimal? totalQuantityDefault)
        {
            if (totalQuantityDefault is null)
                return null;

            // The lower bound is the larger of the instrument minimum quantity and the ticket
            // minimum-value quantity. That bound is tripled for a max clip size.
            var minKnownSlices = _isMaxClipSize ? 3 : 1;
            var minDefaultSize = Math.Max(TicketData.SelectedInstrument?.Instrument?.MinQuantity ?? 0, TicketData.MinValueInDefaultQuantityCurrency ?? 0) * minKnownSlices;

            var newValues = percentageOfTotalQuantity * totalQuantityDefault.Value;
            var roundedValues = NumberUtils.RoundToNearestValue(newValues, IncrementSizeDefaultCurrency ?? decimal.One);
            // Worked example: fraction 0.1, total 1000 and minimum 100 give 100 before rounding.
            // The max-clip-size variant raises this to 300. The result is never above the total,
            // 1000.
            return Math.Min(Math.Max(roundedValues, minDefaultSize), totalQuantityDefault.Value);
        }
    }
}
