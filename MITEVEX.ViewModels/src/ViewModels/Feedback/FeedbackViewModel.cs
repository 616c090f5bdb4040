/*
 * Keeps two lists of feedback items, fed by the notification service's app and trade streams on
 * the UI thread. Each new item is inserted at the front of its list, which is then reordered by
 * the current SortBy. Selecting, marking read, collapsing and switching tabs act on the items of
 * both lists or of the tab left. Dispose ends both subscriptions.
 */
using System.Collections.ObjectModel;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ReactiveUI;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.Interfaces;

namespace MITEVEX.ViewModels.ViewModels.Feedback;

/// <summary>
/// The feedback panel's two tabs: General takes the application's feedback, Trade the feedback
/// of orders and trades. New entries come first.
/// </summary>
public enum FeedbackKind
{
    General,
    Trade
}

public partial class FeedbackViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Holds both stream subscriptions so that Dispose ends them together.
    /// </summary>
    private readonly CompositeDisposable _subscriptions = new();

    public FeedbackViewModel(INotificationService notificationService)
    {
        // ObserveOn the main thread because Add changes collections that the view is bound to.
        _subscriptions.Add(notificationService.OnAppFeedback
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(n => Add(FeedbackKind.General, n.Info)));
        _subscriptions.Add(notificationService.OnTradeFeedback
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(n => Add(FeedbackKind.Trade, n.Info)));

        // The clear-all command only marks every item read and the clear-selected command
        // collapses every item; neither removes any item.
        CommandClearAllFeedbacks = new RelayCommand(MarkAllRead);
        CommandClearSelectedFeedback = new RelayCommand(CollapseAll);
    }

    public ObservableCollection<FeedbackItemViewModel> GeneralFeedbacks { get; } = [];

    public ObservableCollection<FeedbackItemViewModel> TradeFeedbacks { get; } = [];

    /// <summary>
    /// Both counts are computed, so Add raises their change notifications itself after inserting.
    /// </summary>
    public int GeneralFeedbackCount => GeneralFeedbacks.Count;

    public int TradeFeedbackCount => TradeFeedbacks.Count;

    [ObservableProperty]
    public partial int SelectedTab { get; set; }

    [ObservableProperty]
    public partial SortBy SortBy { get; private set; }

    public ICommand CommandClearAllFeedbacks { get; }

    public ICommand CommandClearSelectedFeedback { get; }

    private IEnumerable<FeedbackItemViewModel> All => GeneralFeedbacks.Concat(TradeFeedbacks);

    private void Add(FeedbackKind kind, NotificationInfo info)
    {
        var item = new FeedbackItemViewModel(kind, info.Severity, info.Exchange, info.Header, info.Description, info.TimeStamp, null!);
        item.UpdateTimeSpan();

        var list = kind == FeedbackKind.Trade ? TradeFeedbacks : GeneralFeedbacks;
        // The new item goes in at index 0 and Sort then moves it; under the default time sort, a
        // newest item stays first.
        list.Insert(0, item);
        Sort(list);
        OnPropertyChanged(kind == FeedbackKind.Trade ? nameof(TradeFeedbackCount) : nameof(GeneralFeedbackCount));
    }

    [RelayCommand]
    private void SelectFeedback(FeedbackItemViewModel item)
    {
        // Items on both tabs are deselected, so only one item is selected overall.
        foreach (var other in All.Where(x => x != item))
            other.MarkAsDeselected();

        item.IsSelected = true;
        item.ToggleExpansion();
    }

    [RelayCommand]
    private void SortByFeedback(SortBy sortBy)
    {
        SortBy = sortBy;
        Sort(GeneralFeedbacks);
        Sort(TradeFeedbacks);
    }

    private void Sort(ObservableCollection<FeedbackItemViewModel> list)
    {
        // Ties are broken by newest time first; any SortBy not listed falls back to time alone,
        // newest first.
        var sorted = (SortBy switch
        {
            SortBy.Severity => list.OrderByDescending(x => x.Severity).ThenByDescending(x => x.Time),
            SortBy.Exchange => list.OrderBy(x => x.ExchangeName.ToString()).ThenByDescending(x => x.Time),
            SortBy.MessageType => list.OrderBy(x => x.Header).ThenByDescending(x => x.Time),
            _ => list.OrderByDescending(x => x.Time)
        }).ToList();

        // Items are moved in place rather than the collection being replaced, so existing
        // instances stay bound. With [A,B,C] sorted to [C,A,B]: at i=0 C is found at 2 and moved
        // to 0, giving [C,A,B], and later positions already match.
        for (var i = 0; i < sorted.Count; i++)
        {
            var from = list.IndexOf(sorted[i]);
            if (from != i)
                list.Move(from, i);
        }
    }

    private void MarkAllRead()
    {
        foreach (var item in All)
            item.IsRead = true;
    }

    private void CollapseAll()
    {
        foreach (var item in All)
            item.CollapseAll();
    }

    partial void OnSelectedTabChanged(int oldValue, int newValue)
    {
        // Tab 0 stands for General; any other old value is treated as the Trade tab.
        foreach (var item in oldValue == 0 ? GeneralFeedbacks : TradeFeedbacks)
            item.TabFocusLost();
    }

    /// <summary>
    /// Only the stream subscriptions are released; the items stay in their lists.
    /// </summary>
    public void Dispose() => _subscriptions.Dispose();
}
