/*
 * Keeps the header's layout flag and price grouping in step with the current book data.
 * SetLayoutCommand sets Layout, and a binding turns that into IsStacked. Price grouping is
 * mirrored both ways: a header change is posted through the dispatcher into Data, and Data's own
 * grouping is bound back into SelectedGrouping. Dispose ends every subscription and the command,
 * then clears Data.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using ReactiveUI.Binding;
using ReactiveUI;
using MITEVEX.Core.ViewModels.Services.Platform;
using MITEVEX.Core.ViewModels.ViewModels;

namespace MITEVEX.ViewModels.ViewModels.Orderbook;

public partial class OrderbookHeaderViewModel : ViewModelBase, IDisposable
{
    [ObservableProperty] public partial OrderbookLayout Layout { get; set; }

    [ObservableProperty] public partial bool IsStacked { get; set; }

    [ObservableProperty] public partial OrderbookDataViewModel? Data { get; set; }

    [ObservableProperty] public partial PriceGroupingViewModel? SelectedGrouping { get; set; }

    public OrderbookHeaderViewModel()
        : this(PlatformServices.Dispatcher)
    {
    }

    private readonly CompositeDisposable _subscriptions = new();

    internal OrderbookHeaderViewModel(IUiDispatcher dispatcher)
    {
        SetLayoutCommand = ReactiveCommand.Create<OrderbookLayout>(x =>
        {
            Layout = x;
        });

        IsStacked = Layout == OrderbookLayout.Stacked;

        _subscriptions.Add(this.WhenAnyValue(x => x.Layout)
            .Select(x => x == OrderbookLayout.Stacked)
            .BindTo(this, x => x.IsStacked));

        _subscriptions.Add(this.WhenAnyValue(x => x.SelectedGrouping).Subscribe(grouping =>
        {
            // Capture the book as it is now, so the posted action can tell whether Data was
            // swapped before it ran.
            var data = Data;
            dispatcher.Post(() =>
            {
                // Drop a stale post: if the view model was disposed, or Data or the grouping
                // changed while the post waited, the newer state wins.
                if (!_subscriptions.IsDisposed
                    && ReferenceEquals(Data, data)
                    && ReferenceEquals(SelectedGrouping, grouping)
                    && data is not null
                    && grouping is not null)
                    data.SelectedGrouping = grouping;
            });
        }));

        // Fires when Data is replaced or its grouping changes, copying that grouping into the
        // header.
        _subscriptions.Add(
            this.WhenAnyValue(x => x.Data!.SelectedGrouping).BindTo(this, x => x.SelectedGrouping));
    }

    public ICommand SetLayoutCommand { get; }

    public void Dispose()
    {
        _subscriptions.Dispose();
        (SetLayoutCommand as IDisposable)?.Dispose();
        // Cleared after the subscriptions end, so this change reaches no binding.
        Data = null;
    }
}
