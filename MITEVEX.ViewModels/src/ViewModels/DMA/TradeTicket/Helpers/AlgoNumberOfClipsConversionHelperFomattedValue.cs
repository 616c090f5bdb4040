/*
 * Lets the user choose a number of clips and derives the per-clip size from the order's total
 * default quantity. It also records how many clips that rounded size actually produces. It checks
 * the size and count against the ticket's minimum order size and value and against optional
 * clip-count bounds. It then shows either a warning or the base two-line text. A command runs the
 * reverse path, turning a typed clip size into a clip count.
 */
using MITEVEX.Core.Utilities;
using MITEVEX.Utilities;
using System.Reactive.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ReactiveUI;

namespace MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers
{
    public partial class AlgoNumberOfClipsConversionHelperFomattedValue : AlgoClipSizeConversionHelperFormattedValue
    {
        [ObservableProperty]
        public partial int? NumberOfClips { get; set; } = null;

        /// <summary>
        /// This is the count that the rounded clip size actually yields, which can differ from the
        /// requested NumberOfClips.
        /// </summary>
        [ObservableProperty]
        public partial int? NumberOfClipsToBeUsedInAlgo { get; private set; }

        [ObservableProperty]
        public partial bool ShowNumberOfClipsToBeUsedInAlgo { get; private set; }

        [ObservableProperty]
        public partial int? MaxNumberOfClips { get; set; } = null;

        [ObservableProperty]
        public partial int? MinNumberOfClips { get; set; } = null;

        public AlgoNumberOfClipsConversionHelperFomattedValue(TicketDataViewModel ticketData) : base(ticketData)
        {
            // The stream fires when either the total or the clip count changes. It updates the
            // size first, then validity, then text, so both later steps read the new size.
            this.WhenAnyValue(x => x.TicketData.QuantityDefault)
            .CombineLatest(this.WhenAnyValue(x => x.NumberOfClips).Select(x => x))
            .Do(x => UpdateClipSize(x.Item1, x.Item2))
            .Do(_ =>
            {
                IsParameterValid = IsClipSizeValid();
            })
            .Do(x =>
            {
                FormattedValue = GetFormattedText();
            })
            .Subscribe();
        }
        private void UpdateClipSize(decimal? totalQuantity, int? numberOfClips)
        {
            if (totalQuantity is null)
            {
                ValueInDefaultCurrency = null;
                NumberOfClipsToBeUsedInAlgo = null;
                ShowNumberOfClipsToBeUsedInAlgo = false;
                return;
            }

            // Zero clips is treated like no entry, which also keeps the division below from
            // dividing by zero.
            if (numberOfClips is null || numberOfClips == 0)
            {
                ValueInDefaultCurrency = null;
                NumberOfClipsToBeUsedInAlgo = null;
                ShowNumberOfClipsToBeUsedInAlgo = false;
                return;
            }

            var totalSizeInDefaultCurrency = NumberUtils.RoundToNearestValue(totalQuantity.Value / numberOfClips.Value, IncrementSizeDefaultCurrency ?? decimal.One);

            // A rounded size of zero gives a null count instead of dividing by zero. Example: if
            // 1000 over 7 clips rounds to a size of 100, then 1000/100 gives 10 clips, which
            // differs from 7, so the indicator shows.
            NumberOfClipsToBeUsedInAlgo = totalSizeInDefaultCurrency == decimal.Zero ? null : (int)Math.Round(totalQuantity.Value / totalSizeInDefaultCurrency);

            ShowNumberOfClipsToBeUsedInAlgo = NumberOfClipsToBeUsedInAlgo != NumberOfClips;

            ValueInDefaultCurrency = totalSizeInDefaultCurrency;
        }

        public override string GetFormattedText()
        {
            // The checks run in order and the first failure sets the message. IsClipSizeValid
            // repeats the same checks, so change both together.
            if (ValueInDefaultCurrency < TicketData.MinOrderQuantity && ValueInDefaultCurrency is not null && TicketData.MinOrderQuantity is not null)
                return "< Min Order Size";

            if (ValueInDefaultCurrency < TicketData.MinValueInDefaultQuantityCurrency && ValueInDefaultCurrency is not null && TicketData.MinValueInDefaultQuantityCurrency is not null)
                return "< Min Order Value";

            if (MinNumberOfClips is not null && NumberOfClips < MinNumberOfClips)
                return "< Min No. Clips";

            if (MaxNumberOfClips is not null && NumberOfClips > MaxNumberOfClips)
                return "> Max No. Clips";

            // This uses the exact quotient, not the rounded ValueInDefaultCurrency. For example,
            // 1000 over 11 clips is about 90.9, which falls below a minimum order quantity of 100.
            if (NumberOfClips is not null && NumberOfClips != 0 && TicketData.QuantityDefault is not null)
            {
                var totalSize = TicketData.QuantityDefault.Value;
                var sizePerClip = totalSize / NumberOfClips.Value;

                if (sizePerClip < TicketData.MinOrderQuantity && TicketData.MinOrderQuantity is not null)
                    return "< Min Order Size";
            }

            return base.GetFormattedText();
        }

        /// <summary>
        /// Mirrors GetFormattedText check for check, returning false where that method returns a
        /// warning.
        /// </summary>
        private bool IsClipSizeValid()
        {
            if (ValueInDefaultCurrency < TicketData.MinOrderQuantity && ValueInDefaultCurrency is not null && TicketData.MinOrderQuantity is not null)
                return false;

            if (ValueInDefaultCurrency < TicketData.MinValueInDefaultQuantityCurrency && ValueInDefaultCurrency is not null && TicketData.MinValueInDefaultQuantityCurrency is not null)
                return false;

            if (MinNumberOfClips is not null && NumberOfClips < MinNumberOfClips)
                return false;

            if (MaxNumberOfClips is not null && NumberOfClips > MaxNumberOfClips)
                return false;

            if (NumberOfClips is not null && NumberOfClips != 0 && TicketData.QuantityDefault is not null)
            {
                var totalSize = TicketData.QuantityDefault.Value;
                var sizePerClip = totalSize / NumberOfClips.Value;

                if (sizePerClip < TicketData.MinOrderQuantity && TicketData.MinOrderQuantity is not null)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Generates a command that converts a clip size typed in the selected unit into the
        /// default unit and derives NumberOfClips from it. That assignment then drives the stream
        /// set up in the constructor.
        /// </summary>
        [RelayCommand]
        private async Task UpdateNumberOfClipsFromClipSize(decimal? fromValue)
        {
            try
            {
                // A zero size is ignored. A null size goes on to the conversion and stops at the
                // null check if no value comes back.
                if (TicketData.QuantityDefault is null || fromValue == 0)
                    return;

                var selectedCurrency = TicketData.GetTypeFromCurrency(SelectedCurrency);
                var clipSizeInDefaultCurrency = (await TicketData.ConvertCurrency(selectedCurrency, TicketData.CurrencyTypeDefault, fromValue)).ReturnedValue;

                if (clipSizeInDefaultCurrency is null)
                    return;

                // Convert.ToInt32 rounds to the nearest integer, with ties going to the even
                // number. For example, 1000/300 gives 3 and 1000/400 gives 2, and the result is at
                // least one.
                var numberOfClips = Math.Max(Convert.ToInt32(TicketData.QuantityDefault.Value / clipSizeInDefaultCurrency.Value), 1);

                // The maximum is applied before the minimum, so if the minimum exceeds the
                // maximum, the minimum wins.
                if (MaxNumberOfClips is not null)
                    numberOfClips = Math.Min(numberOfClips, MaxNumberOfClips.Value);

                if (MinNumberOfClips is not null)
                    numberOfClips = Math.Max(numberOfClips, MinNumberOfClips.Value);

                NumberOfClips = numberOfClips;
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown, so the command finishes without changing
                // NumberOfClips.
                await GlobalServices.Logger.Error(ex, nameof(UpdateNumberOfClipsFromClipSize));
            }
        }
    }
}
