/*
 * Shows orderbook data for the selected instrument, swapping OrderbookDataViewModel instances as
 * selections pass through an OrderbookLifecycle queue. Choosing an instrument with the same
 * HashCode reuses the current data. Otherwise the old data is disposed, and a new one is created,
 * wired to click and loaded events, initialized and then given the instrument. Resume, pause and
 * stop go to the lifecycle; stop runs on the dispatcher and disposes the header afterwards.
 */
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.ViewModels.Services.Platform;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.Dashboards;
using MITEVEX.ViewModels.ViewModels.Orderbook.Infrastructure;
using DIContent = MITEVEX.Core.ViewModels.ViewModels.Docking.IDockableContent;

namespace MITEVEX.ViewModels.ViewModels.Orderbook
{
	[DataContract]
	public partial class OrderbookViewModel : ViewModelBase, DIContent
	{
		private readonly IObservable<SWInstrumentDTO> _selectedInstruments;
		private readonly Subject<Unit> _eventNewOrderbookLoaded = new();
		private readonly Action<OrderbookItemViewModel, OrderbookDataViewModel> _entryClicked;
		private readonly Func<OrderbookDataViewModel> _createData;
		private readonly IUiDispatcher _dispatcher;
		private CompositeDisposable? _dataSubscriptions;
		private readonly OrderbookLifecycle<SWInstrumentDTO> _lifecycle;
		private OrderbookDataViewModel? _retiringData;

		[ObservableProperty]
		public partial OrderbookDataViewModel? Data { get; set; }
		public IObservable<Unit> NewOrderbookLoaded => _eventNewOrderbookLoaded;
		public OrderbookHeaderViewModel Header { get; }

		/// <summary>
		/// Maps each selection change to its Instrument, null when nothing is selected, forwards
		/// clicks to NotifyDataClicked and logs lifecycle errors.
		/// </summary>
		public OrderbookViewModel(InstrumentSelectionService instrumentSelectionService, MITEVEX.Models.Interfaces.IClock clock)
			: this(
				instrumentSelectionService.SelectedInstrumentChanged.Select(x => x?.Instrument),
				entryClicked: (entry, data) => instrumentSelectionService.NotifyDataClicked(entry.Price, data.InstrumentQuoteCurrency, entry.Quantity,
					entry.Total, data.SelectedQuantityUnit?.QtyCurrency, entry.Side, source: InstrumentSelectionService.DataComponent.Orderbook,
					(InstrumentSelectionService.DataOrigin)entry.CellTypeClicked),
				createData: () => new OrderbookDataViewModel(clock),
				PlatformServices.Dispatcher,
				ex => GlobalServices.Logger.Error(ex, ".ctor"))
		{
		}

		internal OrderbookViewModel(
			IObservable<SWInstrumentDTO> selectedInstruments,
			Action<OrderbookItemViewModel, OrderbookDataViewModel> entryClicked,
			Func<OrderbookDataViewModel> createData,
			IUiDispatcher dispatcher,
			Func<Exception, Task> reportError)
		{
			_selectedInstruments = selectedInstruments;
			_entryClicked = entryClicked;
			_createData = createData;
			_dispatcher = dispatcher;
			Header = new OrderbookHeaderViewModel(dispatcher);
			_lifecycle = new OrderbookLifecycle<SWInstrumentDTO>(
				dispatcher,
				SelectCoreAsync,
				DisposeDataAsync,
				reportError);
		}

		public Task SelectNewInstrumentAsync(SWInstrumentDTO instrument) =>
			_lifecycle.EnqueueAsync(instrument);


		/// <summary>
		/// isCurrent is checked after the awaited disposal: if a newer selection has taken over, or
		/// the instrument is null, no new data is created and Data stays null.
		/// </summary>
		private async Task SelectCoreAsync(
			SWInstrumentDTO instrument,
			Func<bool> isCurrent)
		{
			var current = Data;
			if (current is not null && instrument is not null
				&& instrument.HashCode == current.SelectedInstrument?.HashCode)
			{
				await current.SelectInstrument(instrument);
				return;
			}

			// Read before disposal, which clears Data, so the shaded state carries over to the new
			// data.
			var shouldBeShaded = Data?.IsShaded == true;
			await DisposeDataAsync();
			if (!isCurrent() || instrument is null) return;

			var data = _createData();
			Data = data;
			Header.Data = data;
			data.IsShaded = shouldBeShaded;

			// Wired before InitializeAsync so loaded events raised during initialization are
			// forwarded; clicks on invisible entries are dropped.
			_dataSubscriptions = new CompositeDisposable(
				data.EntryClicked.Where(x => x.IsVisible)
					.Subscribe(entry => _entryClicked(entry, data)),
				data.OrderbookLoaded!.Subscribe(_ => _eventNewOrderbookLoaded.OnNext(Unit.Default))
			);
			await data.InitializeAsync();
			await data.SelectInstrument(instrument);
		}

		/// <summary>
		/// _retiringData keeps data whose disposal is still pending, so an overlapping call
		/// disposes it too rather than losing the reference. It is cleared only if no other call
		/// replaced it meanwhile.
		/// </summary>
		private async Task DisposeDataAsync()
		{
			_dataSubscriptions?.Dispose();
			_dataSubscriptions = null;
			_retiringData ??= Data;
			Data = null;
			Header.Data = null;
			if (_retiringData is { } data)
			{
				await data.DisposeAsync();
				if (ReferenceEquals(_retiringData, data)) _retiringData = null;
			}
		}

		Task DIContent.InitializeAsync() => Task.CompletedTask;

		Task DIContent.StartAsync() => Task.CompletedTask;

		Task DIContent.ResumeAsync() => _lifecycle.ResumeAsync(_selectedInstruments);

		Task DIContent.PauseAsync() => _lifecycle.PauseAsync();

		/// <summary>
		/// Runs StopCoreAsync directly on the UI thread, otherwise marshals it there; Unwrap turns
		/// the nested task into one the caller can await.
		/// </summary>
		Task DIContent.StopAsync() =>
			_dispatcher.CheckAccess()
				? StopCoreAsync()
				: _dispatcher.InvokeAsync(StopCoreAsync).Unwrap();

		private async Task StopCoreAsync()
		{
			// The header is disposed even if stopping the lifecycle throws.
			try { await _lifecycle.StopAsync(); }
			finally { Header.Dispose(); }
		}
	}

	/// <summary>
	/// Wraps OrderbookViewModel as an instrument widget, passing nameof(Orderbook) as its name.
	/// </summary>
	public class OrderbookWidgetViewModel : InstrumentWidgetViewModel<OrderbookViewModel>
	{
		public OrderbookWidgetViewModel(OrderbookViewModel content, InstrumentSelectionService instrumentSelection)
			: base(content, instrumentSelection, nameof(Orderbook)) { }
	}
}
