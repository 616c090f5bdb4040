/*
 * Turns algo order-placement feedback into a high-priority banner. Each feedback callback from the
 * algo manager is pushed into a subject and sampled at most once a second. Each sample is resolved
 * to its session algo and, on the main thread, shows the banner only when that algo's failure
 * count is above the count last shown.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ReactiveUI;
using MITEVEX.Core.Utilities;
using MITEVEX.Models.Enums;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.Interfaces.Algos.Execution;
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;

namespace MITEVEX.ViewModels.ViewModels.Banner.BannerItemViewModels;

public partial class AlgoOrderFailureBannerViewModel : BannerItemBaseViewModel
{
    [ObservableProperty] public partial string FeedbackMessage { get; private set; } = "Order Placement Error";
    [ObservableProperty] public partial string? AlgoName { get; private set; }
    [ObservableProperty] public partial int FailedOrderCount { get; private set; }

    /// <summary>
    /// Bridges the task-returning callback into an Rx stream, so that bursts of feedback can be
    /// sampled instead of each being handled.
    /// </summary>
    private readonly Subject<AlgoOrderPlacementFeedback> _algoFeedback = new();

    public AlgoOrderFailureBannerViewModel(IExecutionAlgoManager algoManager)
    {
        Priority = BannerPriority.High;

        // Sample keeps only the latest feedback in each one-second window, and WhereNotNull drops
        // feedback for algos that TryGetSessionAlgo cannot find.
        _algoFeedback.Sample(TimeSpan.FromSeconds(1))
                     .Select(x => algoManager.TryGetSessionAlgo(x.AlgoGuid, out var algo) ? algo : null)
                     .WhereNotNull()
                     .ObserveOn(ReactiveUI.RxApp.MainThreadScheduler)
                     .Do(x =>
                     {
                         int numberOfFailedOrders = x.GetFeedbackBase().NumberOfFailedOrders;

                         // The count is compared against the last shown count, whichever algo that
                         // came from. For example, if 3 is showing, a later 3 or 2 is ignored,
                         // while 5 updates the name and the count.
                         if (numberOfFailedOrders <= FailedOrderCount)
                            return;

                         AlgoName = x.GetAlgoInfo().AlgoName.SeparateOnCapitalLetters();
                         FailedOrderCount = numberOfFailedOrders;
                         IsVisible = true;
                     }).Subscribe();

        algoManager.SubscribeToAlgoTradeFeedbackNotifications(MITEVEX.Models.EngineModels.SWSubscribeType.Subscribe, OnAlgoTradeFeedback);
    }

    private Task OnAlgoTradeFeedback(AlgoOrderPlacementFeedback algoFeedback)
    {
        _algoFeedback.OnNext(algoFeedback);

        return Task.CompletedTask;
    }
}
