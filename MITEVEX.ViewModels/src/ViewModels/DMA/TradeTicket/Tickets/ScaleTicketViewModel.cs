/*
 * View model for a scale algo ticket. It collects an upper and lower price bound, a number of
 * clips, a distribution factor and an off-book flag, and turns them into a ScaleParams trade
 * action. Reactive pipelines set up in the constructor rebuild the price pickers and clip helper
 * whenever TicketData is replaced. They also seed the bounds from the first available best bid and
 * recompute a ten-bucket preview of clip prices and quantities with a theoretical average price
 * whenever any input changes. Validation flags are cleared on edit, set false by TryGetTradeAction
 * on submit, and combined into IsTicketParametersValid.
 */
#nullable enable
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Threading.Tasks;
using ReactiveUI;
using ReactiveUI.Binding;
using MITEVEX.Core.Utilities;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.Models.UIModels;
using MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers;
using MITEVEX.ViewModels.ViewModels.PriceNVC;
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets;

public partial class ScaleTicketViewModel : AlgoTicketViewModelBase
{
    #region PROPERTIES

    public override TradeTicketType TicketType => TradeTicketType.Algo;

    public override OrderCreationSource? TicketCreationSource => OrderCreationSource.ScaleTicket;

    public override bool HasOwnTradeButtons => false;

    public override string TicketDescription { get; }

    public ObservableCollection<ScaleTicketPriceDistribtionViewModelItem> ScaleVisualItems { get; } = [];

    public ObservableCollection<decimal> QuickFillNumberOfClips { get; } = [5, 25, 50, 75, 100];

    /// <summary>
    /// The constructor fills ScaleVisualItems with this many items, and UpdateScaleItems builds the
    /// same number of groups, so the items and groups line up index by index.
    /// </summary>
    private readonly int _numberOfPriceGroupings = 10;

    public string OffBookInformation { get; } = "When enabled, only one limit order will be active on the order book at a time. " +
        "Subsequent orders will be placed only after the active order is fully executed.";

    public string UpperPriceBoundInformation { get; } = "Orders will be placed between this price range";

    public string LowerPriceBoundInformation { get; } = "Orders will be placed between this price range";

    public string PriceDistributionInformation { get; } = "Distribution factor for exponential distribution between - 1 and 1. \r\n\r\n" +
       "Moving the slider higher results in individual clips being bunched towards the Upper Price Bound and vice versa. \r\n\r\n" +
       "The theoretical average execution price for the order is displayed by the dotted line";

    [ObservableProperty]
    public partial PricePickerViewModel? UpperPriceBoundViewModel { get; private set; }

    [ObservableProperty]
    public partial PricePickerViewModel? LowerPriceBoundViewModel { get; private set; }

    [ObservableProperty]
    public partial decimal PriceDistribution { get; set; }

    [ObservableProperty]
    public partial decimal? UpperPriceBound { get; set; }

    [ObservableProperty]
    public partial bool IsUpperPriceBoundValid { get; private set; }

    [ObservableProperty]
    public partial decimal? LowerPriceBound { get; set; }

    [ObservableProperty]
    public partial bool IsLowerPriceBoundValid { get; private set; }

    [ObservableProperty]
    public partial AlgoNumberOfClipsConversionHelperFomattedValue? ClipHelper { get; private set; }

    [ObservableProperty]
    public partial bool IsOffBook { get; set; }

    /// <summary>
    /// UpdateScaleItems mutates this instance's properties in place rather than assigning a new
    /// one, so bindings to the same object see the updates.
    /// </summary>
    [ObservableProperty]
    public partial ScaleAveragePrice AveragePrice { get; private set; } = new();

    /// <summary>
    /// Holds the price of each generated clip, taken from the helper's price array. It is empty
    /// when the bounds are unusable or the quantity cannot be split into clips.
    /// </summary>
    [ObservableProperty]
    public partial IReadOnlyList<decimal> PreviewPriceLevels { get; private set; } = [];

    #endregion PROPERTIES

    /// <summary>
    /// Every pipeline below is added to _disposable, so disposing the base tears them all down
    /// together.
    /// </summary>
    public ScaleTicketViewModel(TicketDataViewModel ticketData, TicketsPurpose purpose, IExecutionAlgoHelper algoHelper) :
        base(ticketData, purpose, algoHelper)
    {
        TicketDescription = algoHelper.GetAlgoDescription(ExecutionAlgoName.Scale);

        // Runs on every TicketData replacement, including the initial value. ClipHelper is rebuilt
        // with the previous NumberOfClips carried over. The old pickers are disposed, and both
        // bounds are cleared so SetLimitPricesIfNotSet can seed them again for the new data. New
        // pickers are created before WhereNotNull, so they exist even without an instrument.
        // Minimums and reduce-only support are refreshed only when an instrument is present.
        this
        .WhenAnyValue(x => x.TicketData)
        .Do(x =>
        {
            ClipHelper = new AlgoNumberOfClipsConversionHelperFomattedValue(x)
            {
                NumberOfClips = ClipHelper?.NumberOfClips,
                MaxNumberOfClips = 100,
                MinNumberOfClips = 5
            };
        })
        .Select(x => x.SelectedInstrument?.Instrument)
        .Do(x => UpperPriceBoundViewModel?.Dispose())
        .Do(x => LowerPriceBoundViewModel?.Dispose())
        .Do(x => UpperPriceBound = null)
        .Do(x => LowerPriceBound = null)
        .Do(x => UpperPriceBoundViewModel = new PricePickerViewModel(x))
        .Do(x => LowerPriceBoundViewModel = new PricePickerViewModel(x))
        .WhereNotNull()
        .Do(x =>
        {
            MinOrderValue = _executionAlgoHelper.GetMinValueForAlgoInMinValueCurrency(
                ExecutionAlgoName.Scale,
                x);

            MinOrderQuantity = _executionAlgoHelper.GetMinQuantityForAlgoInDefaultQuantityCurrency(
                ExecutionAlgoName.Scale,
                x);
        })
        .Do(x => IsReduceOnlySupported = AlgoSupportsReduceOnly(ExecutionAlgoName.Scale, x))
        .Subscribe()
        .DisposeWith(_disposable);

        // Covers an instrument change inside the same TicketData, which the pipeline above does
        // not observe. It refreshes the minimums and reduce-only support but leaves the bounds and
        // pickers untouched.
        this
        .WhenAnyValue(x => x.TicketData.SelectedInstrument.Instrument)
        .WhereNotNull()
        .Do(x =>
        {
            MinOrderValue = _executionAlgoHelper.GetMinValueForAlgoInMinValueCurrency(
                ExecutionAlgoName.Scale,
                x);
            MinOrderQuantity = _executionAlgoHelper.GetMinQuantityForAlgoInDefaultQuantityCurrency(
                ExecutionAlgoName.Scale,
                x);
        })
        .Do(x => IsReduceOnlySupported = AlgoSupportsReduceOnly(ExecutionAlgoName.Scale, x))
        .Subscribe()
        .DisposeWith(_disposable);

        // The buckets are created once so the view binds to stable objects; UpdateScaleItems only
        // overwrites their values.
        for (int i = 0; i < _numberOfPriceGroupings; i++)
        {
            ScaleVisualItems.Add(new ScaleTicketPriceDistribtionViewModelItem());
        }

        var upperPriceBoundChanged = this.WhenAnyValue(x => x.UpperPriceBound);
        var lowerPriceBoundChanged = this.WhenAnyValue(x => x.LowerPriceBound);
        var quantityChanged = this.WhenAnyValue(x => x.TicketData.QuantityDefault);
        var numberOfClipsChanged = this.WhenAnyValue(x => x.ClipHelper.NumberOfClips);
        var priceDistributionChanged = this.WhenAnyValue(x => x.PriceDistribution);

        // Because WhenAnyValue emits the current value on subscription, CombineLatest fires
        // immediately and then on any later change. The buy/sell value is discarded; it only acts
        // as a trigger to recompute the preview.
        upperPriceBoundChanged
        .CombineLatest(lowerPriceBoundChanged, (upper, lower) => (upper, lower))
        .CombineLatest(quantityChanged, (priceBounds, quantity) => (priceBounds.upper, priceBounds.lower, quantity))
        .CombineLatest(numberOfClipsChanged, (values, clips) => (values.upper, values.lower, values.quantity, clips))
        .CombineLatest(priceDistributionChanged, (values, distribution) => (values.upper, values.lower, values.quantity, values.clips, distribution))
        .CombineLatest(this.WhenAnyValue(x => x.TicketData.SelectedBuySell), (values, _) => values)
        .Do(values => UpdateScaleItems(values.upper, values.lower, values.quantity, values.clips, values.distribution))
        .Subscribe()
        .DisposeWith(_disposable);

        // Best bid and offer are sampled at most every 250 ms and marshalled to the UI thread.
        // They only recolour the existing buckets and do not recompute the clips.
        this
        .WhenAnyValue(x => x.TicketData.BestBid)
        .CombineLatest(this.WhenAnyValue(x => x.TicketData.BestOffer))
        .Sample(TimeSpan.FromMilliseconds(250))
        .ObserveOn(RxApp.MainThreadScheduler)
        .Do(x => UpdateScaleItems(x.Item1, x.Item2))
        .Subscribe()
        .DisposeWith(_disposable);

        //Redo breakpoints if book changes
        Observable.Switch(this
        .WhenAnyValue(x => x.TicketData)
        .WhereNotNull()
        .Select(x => x.WhenAnyValue(e => e.BestBid)
                      .Where(e => e is not null)
                      .Take(1))) // RELEVANT ONLY FOR INITIAL LOAD!
        .ObserveOn(RxApp.MainThreadScheduler)
        .Do(SetLimitPricesIfNotSet)
        .Subscribe()
        .DisposeWith(_disposable);

        //Validation of price bounds
        this
        .WhenAnyValue(x => x.UpperPriceBound)
        .Do(_ => IsUpperPriceBoundValid = true)
        .Subscribe()
        .DisposeWith(_disposable);

        // Any edit to the lower bound marks it valid again, clearing the false flag
        // TryGetTradeAction sets. These flags reflect only the submit-time checks, not a live
        // range check.
        this
        .WhenAnyValue(x => x.LowerPriceBound)
        .Do(_ => IsLowerPriceBoundValid = true)
        .Subscribe()
        .DisposeWith(_disposable);

        // Parameters count as valid only when the clip helper and both bound flags are all true.
        this
        .WhenAnyValue(
            x => x.ClipHelper.IsParameterValid,
            x => x.IsUpperPriceBoundValid,
            x => x.IsLowerPriceBoundValid)
        .Do(x => IsTicketParametersValid = x.Property1 && x.Property2 && x.Property3)
        .Subscribe()
        .DisposeWith(_disposable);
    }

    /// <summary>
    /// Ignores any action that is not an AlgoTradeAction carrying ScaleParams. It relies on
    /// ClipHelper having been created by the constructor's first pipeline. Setting the bounds here
    /// also triggers the validation and preview pipelines. A null DistributionFactor keeps the
    /// current slider value.
    /// </summary>
    public override void SetupFromTradeAction(TradeAction tradeAction)
    {
        if ((tradeAction is not AlgoTradeAction ata) ||
            (ata.Parameters is not ScaleParams sp))
        {
            return;
        }

        ClipHelper!.NumberOfClips = sp.NumberOfClips;
        UpperPriceBound = sp.UpperPrice;
        LowerPriceBound = sp.LowerPrice;
        IsOffBook = sp.OffBook;

        if (sp.DistributionFactor is not null)
        {
            PriceDistribution = sp.DistributionFactor.Value;
        }
    }

    /// <summary>
    /// Failures to resolve the account instrument or account, or an invalid order side, return at
    /// once. The quantity, clip and bound checks instead accumulate, so all of them are counted in
    /// one message. errorMessage keeps the value returned by the last UpdateValidationMessage call.
    /// ValidateAlgoParams runs only when every local check passed.
    /// </summary>
    public override async Task<(bool IsValid, TradeAction? TradeAction)> TryGetTradeAction()
    {
        string errorMessage = string.Empty;
        int errorCount = 0;

        AccountInstrumentDTO? accountInstrument = await TryGetAccountInstrument();
        if (accountInstrument is null) { return (false, null!); }

        ISWExchange? account = await TryGetAccount();
        if (account is null) { return (false, null!); }

        ScaleParams algoParams = new();
        SetupDefaultAlgoParams(algoParams, accountInstrument, account);

        bool isOrderSideValid = await ValidateOrderSide(algoParams.OrderSide);
        if (!isOrderSideValid) { return (false, null!); }

        bool isTotalQuantityValid = ValidateQuantity(algoParams.TotalOrderQuantity);
        if (!isTotalQuantityValid)
        {
            errorMessage = UpdateValidationMessage(nameof(algoParams.TotalOrderQuantity));
            errorCount++;
        }

        // A missing or zero clip count fails; otherwise the per-order quantity comes from the clip
        // helper's clip size.
        if (!ClipHelper!.NumberOfClips.HasValue ||
            ClipHelper.NumberOfClips.Value == 0)
        {
            ClipHelper.IsParameterValid = false;
            errorMessage = UpdateValidationMessage(nameof(ClipHelper.NumberOfClips));
            errorCount++;
        }
        else
        {
            algoParams.IndividualOrderQuantity = ClipHelper.GetClipSizeToTrade()!;
        }

        // An upper bound of zero is treated as missing, whereas the lower bound below only needs a
        // value, so a lower bound of zero is accepted.
        if (!UpperPriceBound.HasValue ||
            UpperPriceBound.Value == 0)
        {
            IsUpperPriceBoundValid = false;
            errorMessage = UpdateValidationMessage(nameof(UpperPriceBound));
            errorCount++;
        }
        else
        {
            algoParams.UpperPrice = UpperPriceBound.Value;
        }

        if (!LowerPriceBound.HasValue)
        {
            IsLowerPriceBoundValid = false;
            errorMessage = UpdateValidationMessage(nameof(LowerPriceBound));
            errorCount++;
        }
        else
        {
            algoParams.LowerPrice = LowerPriceBound.Value;
        }

        // A factor of exactly 0 selects the linear distribution and any other value selects
        // exponential; the factor itself is sent in both cases.
        algoParams.DistributionFactor = PriceDistribution;
        algoParams.DistributionType = PriceDistribution == 0
            ? ScaleDistributionType.Linear
            : ScaleDistributionType.Exponential;
        algoParams.OffBook = IsOffBook;

        if (errorCount > 0)
        {
            SetValidationErrorMessage(errorMessage, errorCount);
            return (false, null!);
        }

        bool isAlgoParamsValid = await ValidateAlgoParams(ExecutionAlgoName.Scale, algoParams);
        if (!isAlgoParamsValid) { return (false, null!); }

        var tradeAction = new AlgoTradeAction(ExecutionAlgoName.Scale, algoParams, accountInstrument);
        return (true, tradeAction);
    }

    /// <summary>
    /// Fills only the bounds that are still null, so values the user or SetupFromTradeAction
    /// entered are kept. The caller feeds it the first non-null best bid of each TicketData. For a
    /// best bid of 100, the upper bound starts from 101 and the lower from 99 before rounding to
    /// the price increment.
    /// </summary>
    private void SetLimitPricesIfNotSet(decimal? bestBid)
    {
        if (!bestBid.HasValue) { return; }

        if (!UpperPriceBound.HasValue)
        {
            UpperPriceBound = NumberUtils.RoundUpToNearestValue(bestBid * 1.01M, TicketData!.IncrementsSizePrice);
        }

        if (!LowerPriceBound.HasValue)
        {
            LowerPriceBound = NumberUtils.RoundDownToNearestValue(bestBid * 0.99M, TicketData!.IncrementsSizePrice);
        }
    }

    /// <summary>
    /// Builds the preview from the raw inputs. It splits the total quantity into clips, asks the
    /// algo helper for each clip's price, and groups the clips into equal-width price buckets shown
    /// from highest to lowest. It also computes the average clip price.
    /// </summary>
    private void UpdateScaleItems(decimal? upperPriceBound, decimal? lowerPriceBound, decimal? totalOrderQuantity, int? numberOfClips, decimal? priceDistribution)
    {
        // With no instrument, a missing bound, or an upper bound not strictly above the lower,
        // every bucket is reset and the average is cleared.
        if (TicketData!.SelectedInstrument?.Instrument is null ||
            upperPriceBound is null ||
            lowerPriceBound is null ||
            upperPriceBound <= lowerPriceBound)
        {
            PreviewPriceLevels = [];

            foreach (var item in ScaleVisualItems) { item.Reset(); }
            AveragePrice.Price = null;
            AveragePrice.PriceRatio = null;
            return;
        }

        var orders = new List<OrderQuantityAndPrice>();

        // The clip count is clamped to the helper's maximum (100 as configured in the constructor)
        // before the quantity is split.
        if (numberOfClips is not null &&
            ClipHelper!.MaxNumberOfClips is not null)
        {
            numberOfClips = Math.Min(numberOfClips.Value, ClipHelper.MaxNumberOfClips.Value);
        }

        // For example, a total of 10 over 4 clips gives 2.5 per clip. A null input or a zero clip
        // count leaves this null, which skips the price calculation.
        decimal? individualQuantity = (totalOrderQuantity is not null && numberOfClips is not null && numberOfClips != 0)
            ? totalOrderQuantity / numberOfClips
            : null;

        if (totalOrderQuantity is not null && individualQuantity is not null && individualQuantity != 0)
        {
            // The helper's result is read as two parallel arrays: index 0 holds clip quantities
            // and index 1 holds clip prices, paired by position.
            var prices = _executionAlgoHelper.GetScaleAlgoTradeQuantitiesAndPrices(
                instrument: TicketData.SelectedInstrument.Instrument,
                totalOrderQty: totalOrderQuantity!.Value,
                individualOrderQty: individualQuantity!.Value,
                lowerPrice: lowerPriceBound!.Value,
                upperPrice: upperPriceBound!.Value,
                scaleFactor: priceDistribution ?? 0,
                minValueInDefaultCurrency: TicketData.MinValueInDefaultQuantityCurrency.GetValueOrDefault());

            PreviewPriceLevels = Array.AsReadOnly(prices[1].ToArray());

            for (int i = 0; i < prices[0].Length; i++)
            {
                orders.Add(new OrderQuantityAndPrice()
                {
                    Price = prices[1][i],
                    Quantity = prices[0][i]
                });
            }
        }
        else
        {
            PreviewPriceLevels = [];
        }

        // For a lower bound of 99 and an upper bound of 101, the range is 2 and each bucket is 0.2
        // wide. Bucket 0 covers [99, 99.2) and bucket 9 covers [100.8, 101). A clip priced exactly
        // at the upper bound falls in no bucket, so it is left out of the bucket quantities but
        // still counts in the average.
        decimal rangeSize = upperPriceBound.Value - lowerPriceBound.Value;
        decimal groupSize = rangeSize / _numberOfPriceGroupings;

        var sortedOrderGroups = Enumerable.Range(0, _numberOfPriceGroupings)
            .Select(groupIndex =>
            {
                decimal groupLowerBound = lowerPriceBound.Value + (groupIndex * groupSize);
                decimal groupUpperBound = groupLowerBound + groupSize;

                var groupOrders = orders
                    .Where(order =>
                        order.Price >= groupLowerBound && order.Price < groupUpperBound)
                    .ToList();

                return new ScaleOrderGroup(
                    groupOrders,
                    upperBound: groupUpperBound,
                    lowerBound: groupLowerBound);
            })
            .OrderByDescending(group => group.UpperBound)
            .ToList();

        // Groups are sorted by descending upper bound, so item 0 shows the top bucket. Each item's
        // Price is its bucket's upper edge, and QuantityRatio is the bucket's share of the total
        // quantity, or 0 when there is no total.
        for (int i = 0; i < _numberOfPriceGroupings; i++)
        {
            var itemToUpdate = ScaleVisualItems[i];
            var group = sortedOrderGroups[i];

            itemToUpdate.Price = group.UpperBound;
            itemToUpdate.PriceIncrement = NumberUtils.GetDecimals(TicketData.IncrementsSizePrice);
            itemToUpdate.Quantity = group.Orders.Sum(x => x.Quantity);
            itemToUpdate.QuantityIncrement = NumberUtils.GetDecimals(TicketData.IncrementSizeDefault);
            itemToUpdate.QuantityRatio = (totalOrderQuantity is not null && totalOrderQuantity.Value != 0)
                ? itemToUpdate.Quantity / totalOrderQuantity.Value
                : 0;

            // If BestBid or BestOffer is null, the lifted comparison yields false and the flag is
            // cleared.
            itemToUpdate.IsLessThanBestBid = itemToUpdate.Price <= TicketData.BestBid;
            itemToUpdate.IsGreaterThanBestOffer = itemToUpdate.Price >= TicketData.BestOffer;
        }

        // Average price updates
        AveragePrice.Price = orders.Any()
             ? orders.Average(x => x.Price)
             : null;
        // Measures the average's distance from the upper bound as a fraction of the range. For
        // example, an upper bound of 101, a lower bound of 99 and an average of 100.5 give 0.25. A
        // null average gives a null ratio.
        AveragePrice.PriceRatio = (upperPriceBound.Value - AveragePrice.Price) / (upperPriceBound.Value - lowerPriceBound.Value);
        AveragePrice.PriceIncrement = NumberUtils.GetDecimals(TicketData.IncrementsSizePrice);
    }

    /// <summary>
    /// A lighter overload used by the sampled bid/offer pipeline. It only updates the
    /// market-relative flags against prices already set by the full overload.
    /// </summary>
    private void UpdateScaleItems(decimal? bestBid, decimal? bestOffer)
    {
        foreach (var item in ScaleVisualItems)
        {
            item.IsGreaterThanBestOffer = item.Price >= bestOffer;
            item.IsLessThanBestBid = item.Price <= bestBid;
        }
    }

    /// <summary>
    /// The pickers are created outside _disposable, so they are disposed here before the base
    /// disposes the subscriptions.
    /// </summary>
    public override void Dispose()
    {
        UpperPriceBoundViewModel?.Dispose();
        LowerPriceBoundViewModel?.Dispose();

        base.Dispose();
    }

    /// <summary>
    /// One generated clip, pairing the price and quantity read from the same index of the helper's
    /// arrays.
    /// </summary>
    private class OrderQuantityAndPrice
    {
        public decimal Price { get; set; }

        public decimal Quantity { get; set; }
    }

    /// <summary>
    /// One preview bucket holding the clips that fall in [LowerBound, UpperBound). Only UpperBound
    /// is read in this file, for sorting and display.
    /// </summary>
    private class ScaleOrderGroup
    {
        public List<OrderQuantityAndPrice> Orders { get; private set; } = [];

        public ScaleOrderGroup(List<OrderQuantityAndPrice> groupOrders, decimal upperBound, decimal lowerBound)
        {
            Orders = groupOrders;
            UpperBound = upperBound;
            LowerBound = lowerBound;
        }

        public decimal UpperBound { get; private set; }

        public decimal LowerBound { get; private set; }
    }
}
