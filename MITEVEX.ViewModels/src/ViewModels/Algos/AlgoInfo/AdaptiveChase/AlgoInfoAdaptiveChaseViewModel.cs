/*
 * Drives an animated explainer for the adaptive chase algo. It builds an eight-row bid ladder and
 * an eight-row offer ladder around a mid price, places an example order at the best bid, and sets
 * a reference price the chase distance above that order. The constructor lays out and prices the
 * ladder, places the first order, and subscribes to the chase distance so that each change
 * restarts the demonstration from the default price. Two commands play out a fill or a market
 * rising past the reference, writing narration into Feedback and toggling row annotations between
 * timed delays. SimulatingFill and SimulatingMovingAway feed CanSimulate, which disables both
 * commands while either simulation runs.
 */
using System.Collections.ObjectModel;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ReactiveUI;
using MITEVEX.Core.Utilities;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.Enums;
using MITEVEX.Utilities;

namespace MITEVEX.ViewModels.ViewModels.Algos.AlgoInfo.AdaptiveChase;

public partial class AlgoInfoAdaptiveChaseViewModel : ViewModelBase, IDisposable
{
    #region constructor

    public AlgoInfoAdaptiveChaseViewModel()
    {
        // Custom and Unknown are left out of the selectable strategies; they also have no entry in
        // GetChaseDistanceStrategies.
        foreach (var availableStrategy in Enum.GetValues<AggressionLevel>().Where(x => x is not AggressionLevel.Custom and not AggressionLevel.Unknown))
        {
            AvailableStrategies.Add(availableStrategy);
        }

        // Row widths draw a depth profile mirrored around the spread: offers 0–2 get 200 and
        // offers 3–7 shrink by 25 down to 75, then bids 0–4 grow back from 75 to 175 and bids 5–7
        // stay at 200.
        double increaseChangeBy = 200;

        //3 showing Zero
        for (int i = 0; i < 3; i++)
        {
            Offers.Add(new ExampleOrderbookRow());
            Offers[i].Width = increaseChangeBy;
        }

        for (int i = 3; i < 8; i++)
        {
            // The decrement comes before the assignment, so offer 3 already gets 175.
            increaseChangeBy -= 25;
            Offers.Add(new ExampleOrderbookRow());
            Offers[i].Width = increaseChangeBy;
        }

        //5 main
        for (int i = 0; i < 5; i++)
        {
            // Bids start from the 75 left by the offers loop; the increment comes after the
            // assignment, which leaves 200 for the last three rows.
            Bids.Add(new ExampleOrderbookRow());
            Bids[i].Width = increaseChangeBy;
            increaseChangeBy += 25;
        }

        //8 descend
        for (int i = 5; i < 8; i++)
        {
            Bids.Add(new ExampleOrderbookRow());
            Bids[i].Width = increaseChangeBy;
        }

        // ChaseDistance must exist before the first PlaceOrder, which returns early when there is
        // no chase distance value.
        ChaseDistance = new AdaptiveChaseExplanationDistanceHelper(Price, GetChaseDistanceStrategies());

        UpdateBidsAndOffers();
        PlaceOrder();

        UpdateOrderVisibility();
        UpdateReferencePriceVisibility();

        // A change to either simulation flag recomputes CanSimulate from both flags, so the
        // commands stay disabled until neither simulation is running.
        this
            .WhenAnyValue(x => x.SimulatingFill)
            .Do(x => CanSimulate = !SimulatingFill && !SimulatingMovingAway).Subscribe()
            .DisposeWith(_disposeAll);
        this
            .WhenAnyValue(x => x.SimulatingMovingAway)
            .Do(x => CanSimulate = !SimulatingFill && !SimulatingMovingAway).Subscribe()
            .DisposeWith(_disposeAll);
        // WhenAnyValue emits the current value on subscription, so UpdateChaseDistance runs once
        // at construction and again on every change of the helper or its value. The async lambda
        // reaches Do as an Action, so the pipeline does not await its task.
        this
            .WhenAnyValue(x => x.ChaseDistance.ValueInQuoteCurrency)
            .Do(async x => await UpdateChaseDistance()).Subscribe()
            .DisposeWith(_disposeAll);
    }

    #endregion

    #region public properties and fields

    public string ChaseDistanceInformation { get; } = "The distance in quote currency from best bid/offer where a reference price gets struck.";
    public string MainDescription { get; } = $"Adaptive Chase follows the market price with the goal of filling as a maker. " +
                                             $"The algo reacts to real-time market events rather than fixed intervals, allowing it to respond quickly to fast market moves." +
                                             $"{Environment.NewLine}{Environment.NewLine}" +
                                             $"When the algo starts, it places an order at the best bid or offer (BBO) and sets a reference price at a defined chase distance from the BBO. This reference price is used to detect when the market moves away from the algo’s order." +
                                             $"{Environment.NewLine}{Environment.NewLine}" +
                                             $"The process continues until the order is fully filled or the algo is stopped.";
    public string Scenario1Text { get; } = $"• Place New Order at best bid.{Environment.NewLine}{Environment.NewLine}" +
                                           "• Set Reference price the chase distance away from best bid.";
    public string Scenario2Text { get; } = $"• Cancel old order.{Environment.NewLine}{Environment.NewLine}" +
                                           $"• Place new order at best bid.{Environment.NewLine}{Environment.NewLine}" +
                                           "• Set Reference price the chase distance away from best bid.";
    public string FinalOrderWarning { get; } = $"{Environment.NewLine}To guarantee completion, the final order may trade at market even if post-only or limit pricing is specified.";

    public ObservableCollection<AggressionLevel> AvailableStrategies { get; } = new ObservableCollection<AggressionLevel>();
    public ObservableCollection<ExampleOrderbookRow> Offers { get; } = new ObservableCollection<ExampleOrderbookRow>();
    public ObservableCollection<ExampleOrderbookRow> Bids { get; } = new ObservableCollection<ExampleOrderbookRow>();
    public ObservableCollection<AlgoInfoAdaptiveChaseFeedback> Feedback { get; } = new ObservableCollection<AlgoInfoAdaptiveChaseFeedback>();

    public static string StrategyInformation { get; } = $"Set how aggressive the algo will be.{Environment.NewLine}{Environment.NewLine}" +
                                                        $"The more aggressive the algo the smaller the chase distance will be.";

    #endregion

    #region private properties and fields

    /// <summary>
    /// Numbers the Feedback titles; both commands share it and it is never reset.
    /// </summary>
    private int _orderCount;
    /// <summary>
    /// Both delays are in milliseconds for Task.Delay.
    /// </summary>
    private const int _shortDelay = 1000;
    private const int _longDelay = 3000;
    /// <summary>
    /// Mid price the demonstration restarts from whenever the chase distance changes.
    /// </summary>
    private static readonly decimal _defaultPrice = 10000m;

    [ObservableProperty]
    public partial AggressionLevel AlgoStrategy { get; set; } = AggressionLevel.Balanced;
    [ObservableProperty]
    public partial AdaptiveChaseExplanationDistanceHelper ChaseDistance { get; private set; }
    [ObservableProperty]
    public partial decimal Quantity { get; private set; } = 1m;
    [ObservableProperty]
    public partial decimal ReferencePrice { get; private set; }
    [ObservableProperty]
    public partial decimal CurrentOrder { get; private set; }
    [ObservableProperty]
    public partial decimal BestBid { get; private set; }
    [ObservableProperty]
    public partial decimal BestOffer { get; private set; }
    [ObservableProperty]
    public partial decimal Price { get; private set; } = _defaultPrice;
    /// <summary>
    /// Price step between adjacent ladder rows; half of it separates the mid price from the best
    /// bid and the best offer.
    /// </summary>
    [ObservableProperty]
    public partial decimal Grouping { get; private set; } = 2m;

    /// <summary>
    /// Both commands are notified on every change so their CanExecute is re-read.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SimulateOrderFilledCommand))]
    [NotifyCanExecuteChangedFor(nameof(SimulateMarketMovingAwayCommand))]
    public partial bool CanSimulate { get; private set; } = true;
    [ObservableProperty]
    public partial bool ReferencePriceOffOrderbook { get; private set; }
    [ObservableProperty]
    public partial string ReferencePriceText { get; private set; } = "Reference";
    [ObservableProperty]
    public partial string OrderText { get; private set; } = "Current Order";
    [ObservableProperty]
    public partial bool SimulatingFill { get; private set; }
    [ObservableProperty]
    public partial bool SimulatingMovingAway { get; private set; }

    #endregion

    #region public methods and commands

    private readonly CompositeDisposable _disposeAll = new();

    private void PlaceOrder()
    {
        // Captured before the null check; narration is appended to whichever entry was added last,
        // whether by UpdateChaseDistance or by a command.
        var lastFeedback = Feedback.LastOrDefault();

        if (ChaseDistance?.ValueInQuoteCurrency == null)
        {
            return;
        }

        CurrentOrder = BestBid;

        if (lastFeedback != null)
        {
            lastFeedback.FeedbackText += $"{Environment.NewLine}{Environment.NewLine}" +
                                         $"Placing order at {NumberUtils.ToNiceNumber(CurrentOrder)}";
        }

        // The reference sits above the order by the chase distance; with the default ladder (best
        // bid 9999), a distance of 5 gives 10004.
        ReferencePrice = BestBid + ChaseDistance.ValueInQuoteCurrency.Value;

        if (lastFeedback != null)
        {
            lastFeedback.FeedbackText += $"{Environment.NewLine}{Environment.NewLine}" +
                                         $"Set Reference Price at {NumberUtils.ToNiceNumber(ReferencePrice)}";
        }
    }

    private void UpdateBidsAndOffers()
    {
        // With Price 10000 and Grouping 2, the best bid is 9999 and the best offer 10001.
        BestBid = Price - (Grouping / 2);
        BestOffer = Price + (Grouping / 2);

        var currentBid = BestBid;
        // Bids[0] is the best bid and each higher index steps down by Grouping: 9999, 9997, …
        // 9985.
        for (int i = 0; i < Bids.Count; i++)
        {
            Bids[i].Value = currentBid;
            currentBid -= Grouping;
        }

        var currentOffer = Price + (Grouping / 2);
        // Offers fill from the last index, so Offers[7] is the best offer (10001), next to the
        // bids, and Offers[0] is the highest (10015).
        for (int i = Offers.Count - 1; i >= 0; i--)
        {
            Offers[i].Value = currentOffer;
            currentOffer += Grouping;
        }
    }

    private async Task UpdateChaseDistance()
    {
        try
        {
            // The entry is added before the null check, so an untitled empty entry stays in
            // Feedback when no distance value exists.
            var feedback = new AlgoInfoAdaptiveChaseFeedback();
            Feedback.Add(feedback);

            // Price is reset so each new chase distance replays from the default ladder rather
            // than from wherever a simulation left it.
            Price = _defaultPrice;
            if (ChaseDistance?.ValueInQuoteCurrency == null)
            {
                return;
            }
            feedback.FeedbackText = $"Starting new Adaptive Chase with Chase distance: {NumberUtils.ToNiceNumber(ChaseDistance.ValueInQuoteCurrency)}";

            HideOrder();
            HideReferencePrice();
            UpdateBidsAndOffers();
            PlaceOrder();
            UpdateOrderVisibility(); //Shows how the initial thing is place.
            // The order shows first and the reference one second later.
            await Task.Delay(_shortDelay);
            UpdateReferencePriceVisibility();
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error(e);
        }
    }

    private void HideReferencePrice()
    {
        // Clears the off-book flag as well as every offer annotation.
        ReferencePriceOffOrderbook = false;

        for (int i = 0; i < Offers.Count; i++)
        {
            Offers[i].ShowAnnotation = false;
        }
    }

    private void UpdateReferencePriceVisibility()
    {
        //Show Reference Right Cell
        HideReferencePrice();
        // Scans upward from the best offer. With a reference of 10004, the scan skips 10001 and
        // 10003 and marks Offers[5] at 10005. A reference above 10015 marks no row and sets the
        // off-book flag instead.
        for (int i = Offers.Count - 1; i >= 0; i--)
        {
            //First row that is Greater than or equal to price we need to going out "column" (offer) that is where this reference price would be hit. Wants to go above the jumps.
            if (Offers[i].Value >= ReferencePrice)
            {
                Offers[i].ShowAnnotation = true;
                return;
            }
        }

        //Way off order book in balanced so we need to show where it is.
        ReferencePriceOffOrderbook = true;
    }

    private void HideOrder()
    {
        for (int i = 0; i < Bids.Count; i++)
        {
            Bids[i].ShowAnnotation = false;
        }
    }

    private void UpdateOrderVisibility()
    {
        HideOrder();

        // Marks the first bid at or below CurrentOrder, scanning down from the best bid. After a
        // one-step rise (best bid 10001), an order at 9999 lands on Bids[1], so the order appears
        // to slide down the ladder. If every bid is above the order, no row is marked.
        for (int i = 0; i < Bids.Count; i++)
        {
            if (Bids[i].Value <= CurrentOrder)
            {
                Bids[i].ShowAnnotation = true;
                return;
            }
        }
    }

    /// <summary>
    /// Per-level distances handed to the chase distance helper; Custom and Unknown have no entry.
    /// </summary>
    private Dictionary<AggressionLevel, decimal> GetChaseDistanceStrategies()
    {
        return new()
        {
            {AggressionLevel.Passive, 10 },
            {AggressionLevel.Balanced, 5 },
            {AggressionLevel.Aggressive, 1 },
        };
    }

    #region Commands

    [RelayCommand(CanExecute = nameof(CanSimulate))]
    private async Task SimulateOrderFilled()
    {
        try
        {
            var feedback = new AlgoInfoAdaptiveChaseFeedback();

            // The titled entry is added before PlaceOrder runs, so its placement narration is
            // appended here.
            _orderCount++;
            feedback.Title = $"Order {_orderCount}:";
            Feedback.Add(feedback);
            // Setting the flag clears CanSimulate through the constructor subscription, disabling
            // both commands until the finally block runs.
            SimulatingFill = true;

            // Moving the mid price onto the filled bid drops the ladder by half a step. From
            // 10000, Price becomes 9999, so the best bid becomes 9998 and the new order goes
            // there. Ladder values only change at UpdateBidsAndOffers, after the old order is
            // hidden.
            Price = BestBid;
            // CurrentOrder still holds the filled order here, because PlaceOrder has not run yet.
            feedback.FeedbackText = $"Order Filled at " + NumberUtils.ToNiceNumber(CurrentOrder);
            OrderText = "Order filled";
            await Task.Delay(_longDelay);
            HideOrder();
            await Task.Delay(_shortDelay);
            HideReferencePrice();
            UpdateBidsAndOffers();
            PlaceOrder();
            OrderText = "New Order placed";
            ReferencePriceText = "New Reference set";
            await Task.Delay(_shortDelay);
            UpdateOrderVisibility();
            await Task.Delay(_shortDelay);
            UpdateReferencePriceVisibility();
            await Task.Delay(_longDelay);
            OrderText = "Current Order";
            ReferencePriceText = "Reference";
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error_UI(e);
        }
        finally
        {
            // The flag is reset in finally so that a logged failure still re-enables the commands.
            SimulatingFill = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanSimulate))]
    private async Task SimulateMarketMovingAway()
    {
        try
        {
            var feedback = new AlgoInfoAdaptiveChaseFeedback();

            _orderCount++;
            feedback.Title = $"Order {_orderCount}:";
            Feedback.Add(feedback);
            SimulatingMovingAway = true;

            // Raises Price one Grouping per second; the step that would reach or pass the
            // reference lands exactly on it instead. Example: Price 10000 and reference 10004 move
            // to 10002, then to 10004, making the best bid 10003. If Price already starts at or
            // above the reference, the loop is skipped and no "moved past" narration is written.
            while (Price < ReferencePrice)
            {
                if (Price + Grouping >= ReferencePrice)
                {
                    Price = ReferencePrice;
                    feedback.FeedbackText = $"Market moved past reference price " +
                                            NumberUtils.ToNiceNumber(ReferencePrice) +
                                            $"{Environment.NewLine}{Environment.NewLine}";
                    // The second assignment appends to the first, so both sentences end up in one
                    // entry.
                    feedback.FeedbackText = feedback.FeedbackText + "Cancelling Order at " +
                                            NumberUtils.ToNiceNumber(CurrentOrder);
                    ReferencePriceText = "Reference Price Reached";
                    OrderText = "Order Cancelled";
                    HideOrder();
                    HideReferencePrice();
                    UpdateBidsAndOffers();
                    UpdateReferencePriceVisibility();
                    UpdateOrderVisibility();
                    await Task.Delay(_longDelay);
                    break;
                }

                // After each step the order keeps its old price, so it drops to lower bid rows as
                // the ladder rises.
                Price += Grouping;
                HideOrder();
                HideReferencePrice();
                UpdateBidsAndOffers();
                UpdateReferencePriceVisibility();
                UpdateOrderVisibility();
                await Task.Delay(_shortDelay);
            }

            // After the rise, a new order is placed at the current best bid with a new reference
            // the chase distance above it, the same as after a fill.
            HideOrder();
            await Task.Delay(_shortDelay);
            HideReferencePrice();
            UpdateBidsAndOffers();
            PlaceOrder();
            OrderText = "New Order placed";
            ReferencePriceText = "New Reference set";
            await Task.Delay(_shortDelay);
            UpdateOrderVisibility();
            await Task.Delay(_shortDelay);
            UpdateReferencePriceVisibility();
            await Task.Delay(_longDelay);
            OrderText = "Current Order";
            ReferencePriceText = "Reference";
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error_UI(e);
        }
        finally
        {
            // The flag is reset in finally so that a logged failure still re-enables the commands.
            SimulatingMovingAway = false;
        }
    }

    #endregion

    /// <summary>
    /// Disposes the helper first, then every subscription made in the constructor.
    /// </summary>
    public void Dispose()
    {
        ChaseDistance.Dispose();
        _disposeAll.Dispose();
    }

    #endregion
}
