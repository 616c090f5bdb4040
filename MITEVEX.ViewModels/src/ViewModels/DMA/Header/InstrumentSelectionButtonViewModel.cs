/*
 * Backs a button that opens an instrument selector either as a toggling popup or, when
 * UseOverlayDialog is set, as a dialog in the dashboard's local overlay service. The selector view
 * model is built lazily by a factory that runs on a background task, and concurrent callers share
 * that single creation task. SelectedInstrument and the IsLoadingInstrument notifications follow
 * the InstrumentSelectionService through subscriptions observed on the main-thread scheduler.
 * Picking an instrument forwards it to the service and raises InstrumentSelected. Dispose ends the
 * subscriptions and disposes the created selector, and a selector that finishes creation after
 * Dispose is disposed at once.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ReactiveUI.Binding;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Dashboards;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.Instruments;
using MITEVEX.Utilities;
using MITEVEX.Models.Interfaces;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration;

namespace MITEVEX.ViewModels.ViewModels.DMA.Header
{
    using ReactiveUI;
    public partial class InstrumentSelectionButtonViewModel : ViewModelBase, IDisposable
    {
        private readonly CompositeDisposable _disposables = new();
        private readonly InstrumentSelectionService _selectionService;
        private readonly ApiKeyWithExchangeSource? _apiKeyViewModelProvider;
        private readonly DataGridConfigurationManager? _dataGridConfigurationManager;
        private readonly Func<Task<InstrumentSelectionViewModel>> _instrumentSelectionFactory;
        private readonly ILogger? _diagnosticLogger;
        /// <summary>
        /// Guards _instrumentSelectionCreation so that two callers racing into
        /// GetOrCreateInstrumentSelectionAsync start the factory only once and await the same task.
        /// </summary>
        private readonly object _instrumentSelectionCreationLock = new();
        /// <summary>
        /// Holds the pending or finished creation task. It is cleared after a failure so that the
        /// next call retries the factory instead of rethrowing the old fault.
        /// </summary>
        private Task<InstrumentSelectionViewModel>? _instrumentSelectionCreation;
        /// <summary>
        /// Is 0 while live and 1 after Dispose. It is an int so that Interlocked.Exchange and
        /// Volatile.Read can act on it across threads.
        /// </summary>
        private int _disposed;
        private InstrumentSelectionViewModel? _instrumentSelection;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsInstrumentSelectorOpen))]
        private bool isInstrumentsPopupOpen;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsInstrumentSelectorOpen))]
        public partial bool IsInstrumentsDialogOpen { get; private set; }

        [ObservableProperty]
        public partial bool IsInstrumentSelectorLoading { get; private set; }

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ShowsAccountSymbolDisplay))]
        public partial InstrumentViewModel? SelectedInstrument { get; private set; }

        [ObservableProperty]
        private DashboardViewModel? dashboard;

        [ObservableProperty]
        private bool isCompact;

        [ObservableProperty]
        private bool useOverlayDialog;

        public bool IsLoadingInstrument => _selectionService.IsRestoring;
        /// <summary>
        /// Has no backing field; the NotifyPropertyChangedFor attributes on both popup and dialog
        /// flags raise its change notification.
        /// </summary>
        public bool IsInstrumentSelectorOpen => IsInstrumentsPopupOpen || IsInstrumentsDialogOpen;
        /// <summary>
        /// Only the first constructor assigns these fields, so instances made with the other two
        /// constructors are never account aware.
        /// </summary>
        public bool IsAccountAware =>
            _apiKeyViewModelProvider is not null &&
            _dataGridConfigurationManager is not null;
        public bool ShowsAccountSymbolDisplay => UsesAccountSymbolDisplay(SelectedInstrument);

        internal static bool UsesAccountSymbolDisplay(InstrumentViewModel? instrument) =>
            instrument?.IsAccountInstrument == true;

        public InstrumentSelectionViewModel? InstrumentSelection
        {
            get => _instrumentSelection;
            private set
            {
                // Compares by reference, so assigning the instance already held raises no
                // PropertyChanged.
                if (!ReferenceEquals(_instrumentSelection, value))
                {
                    _instrumentSelection = value;
                    OnPropertyChanged(nameof(InstrumentSelection));
                }
            }
        }

        private InstrumentSelectionViewModel CreateInstrumentSelection()
        {
            // Picks the account-aware selector only when both optional dependencies exist. The
            // current Dashboard is read here, at creation time.
            if (_apiKeyViewModelProvider is not null && _dataGridConfigurationManager is not null)
            {
                return new InstrumentSelectionViewModel(
                    _selectionService,
                    SelectInstrumentCommand,
                    _apiKeyViewModelProvider,
                    _dataGridConfigurationManager,
                    Dashboard);
            }

            return new InstrumentSelectionViewModel(
                _selectionService,
                SelectInstrumentCommand,
                Dashboard);
        }

        /// <summary>
        /// Returns the cached selector if present, otherwise awaits the shared creation task. If
        /// the view model was disposed while waiting, it disposes the new selector and returns
        /// null, which callers treat as a stop signal. Racing callers receive the same task result,
        /// so ??= keeps one instance. On failure, the stored task is dropped and the exception is
        /// rethrown.
        /// </summary>
        public async Task<InstrumentSelectionViewModel?> GetOrCreateInstrumentSelectionAsync()
        {
            // ReSharper disable once ConvertIfStatementToReturnStatement
            if (InstrumentSelection is not null)
                return InstrumentSelection;

            Task<InstrumentSelectionViewModel> creation;
            lock (_instrumentSelectionCreationLock)
            {
                creation = _instrumentSelectionCreation ??= _instrumentSelectionFactory();
            }

            try
            {
                // Resumes on the captured context, so the InstrumentSelection change notification
                // below is raised there rather than on the factory's thread pool thread.
                var instrumentSelection = await creation.ConfigureAwait(true);
                if (Volatile.Read(ref _disposed) != 0)
                {
                    instrumentSelection.Dispose();
                    return null;
                }

                InstrumentSelection ??= instrumentSelection;

                return InstrumentSelection;
            }
            catch
            {
                lock (_instrumentSelectionCreationLock)
                {
                    // Clears the slot only if it still holds the task that failed, so a newer task
                    // started by another caller after the failure is left alone.
                    if (_instrumentSelectionCreation == creation)
                        _instrumentSelectionCreation = null;
                }

                throw;
            }
        }

        public InstrumentSelectionButtonViewModel(
            InstrumentSelectionService selectionService,
            ApiKeyWithExchangeSource apiKeyViewModelProvider,
            DataGridConfigurationManager dataGridConfigurationManager,
            DashboardViewModel? dashboard = null)
        {
            _selectionService = selectionService;
            _apiKeyViewModelProvider = apiKeyViewModelProvider;
            _dataGridConfigurationManager = dataGridConfigurationManager;
            // Task.Run moves construction off the calling thread. The lambda calls
            // CreateInstrumentSelection later, so a Dashboard assigned before the first open is
            // used.
            _instrumentSelectionFactory = () => Task.Run(CreateInstrumentSelection);
            Dashboard = dashboard;

            Setup();
        }

        public InstrumentSelectionButtonViewModel(
            InstrumentSelectionService selectionService,
            DashboardViewModel? dashboard = null)
        {
            _selectionService = selectionService;
            _instrumentSelectionFactory = () => Task.Run(CreateInstrumentSelection);
            Dashboard = dashboard;

            Setup();
        }

        /// <summary>
        /// Lets the caller supply the creation factory and a logger for the overlay-mode error. The
        /// account-aware fields stay null here.
        /// </summary>
        internal InstrumentSelectionButtonViewModel(
            InstrumentSelectionService selectionService,
            Func<Task<InstrumentSelectionViewModel>> instrumentSelectionFactory,
            ILogger? diagnosticLogger = null)
        {
            _selectionService = selectionService;
            _instrumentSelectionFactory = instrumentSelectionFactory;
            _diagnosticLogger = diagnosticLogger;
            Setup();
        }

        private void Setup()
        {
            // Seeds the current selection from the service before the subscriptions below start
            // delivering changes.
            SelectedInstrument = _selectionService.SelectedInstrument;

            OnPropertyChanged(nameof(IsLoadingInstrument));
            // Each change, on the main scheduler, first refreshes IsLoadingInstrument and then
            // binds the new instrument into SelectedInstrument. The subscription goes into
            // _disposables so that Dispose ends it.
            _selectionService.SelectedInstrumentChanged
                .ObserveOn(RxApp.MainThreadScheduler)
                .Do(_ => OnPropertyChanged(nameof(IsLoadingInstrument)))
                .BindTo(this, x => x.SelectedInstrument)
                .DisposeWith(_disposables);
            _selectionService.IsRestoringChanged
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ => OnPropertyChanged(nameof(IsLoadingInstrument)))
                .DisposeWith(_disposables);
        }

        /// <summary>
        /// Keeps an already created selector pointed at the new dashboard. Before creation,
        /// CreateInstrumentSelection reads Dashboard itself.
        /// </summary>
        partial void OnDashboardChanged(DashboardViewModel? value)
        {
            if (_instrumentSelection is not null)
                _instrumentSelection.Dashboard = value;
        }

        [RelayCommand]
        private async Task OpenInstrumentSelector()
        {
            // Without overlay mode, the command delegates to the popup command, which toggles open
            // and closed.
            if (!UseOverlayDialog)
            {
                await OpenInstrumentsPopup();
                return;
            }

            var overlayDialogService = Dashboard?.GetService<IOverlayDialogService>(OverlayScope.Local);
            if (overlayDialogService == null)
            {
                // Builds a reason that tells apart a missing dashboard from a dashboard lacking a
                // local overlay service, and then logs it instead of throwing.
                var reason = Dashboard == null
                    ? "no dashboard is assigned"
                    : "the dashboard has no registered local overlay dialog service";
                await (_diagnosticLogger ?? GlobalServices.Logger).Error(
                    $"Cannot open instrument selector in overlay mode: a local IOverlayDialogService is required, but {reason}.",
                    nameof(OpenInstrumentSelector));
                return;
            }

            await OpenInstrumentsDialog(overlayDialogService);
        }

        public async Task OpenInstrumentsDialog(IOverlayDialogService overlayDialogService)
        {
            // Re-entrancy guard, so a second open while the dialog is showing does nothing.
            if (IsInstrumentsDialogOpen)
                return;

            InstrumentSelectionViewModel? dialogVm = null;
            // Saves the service's three dismiss flags because the dialog forces all of them to
            // true; the finally block restores these saved values.
            var previousDismissOnOutsideClick = overlayDialogService.DismissDialogOnOutsideClick;
            var previousDismissOnEscape = overlayDialogService.DismissDialogOnEscape;
            var previousDismissOnWindowDeactivated = overlayDialogService.DismissDialogOnWindowDeactivated;

            try
            {
                IsInstrumentsDialogOpen = true;
                // The loading indicator is shown only when a selector still has to be created.
                IsInstrumentSelectorLoading = InstrumentSelection is null;
                dialogVm = await GetOrCreateInstrumentSelectionAsync();
                // Null means the view model was disposed during creation. The finally block still
                // restores the flags and clears both open and loading.
                if (dialogVm is null)
                    return;

                dialogVm.Reset();
                dialogVm.IsDialogMode = true;
                overlayDialogService.DismissDialogOnOutsideClick = true;
                overlayDialogService.DismissDialogOnEscape = true;
                overlayDialogService.DismissDialogOnWindowDeactivated = true;
                await dialogVm.ShowDialogAsync(overlayDialogService);
            }
            catch (OperationCanceledException)
            {
                // User closed the overlay.
            }
            catch (Exception e)
            {
                GlobalServices.Logger.Error_UI(e, nameof(OpenInstrumentsDialog));
            }
            finally
            {
                // dialogVm stays null if creation threw or returned null, so dialog mode is reset
                // only on a selector that was actually used.
                if (dialogVm is not null)
                    dialogVm.IsDialogMode = false;

                overlayDialogService.DismissDialogOnOutsideClick = previousDismissOnOutsideClick;
                overlayDialogService.DismissDialogOnEscape = previousDismissOnEscape;
                overlayDialogService.DismissDialogOnWindowDeactivated = previousDismissOnWindowDeactivated;
                IsInstrumentSelectorLoading = false;
                IsInstrumentsDialogOpen = false;
            }
        }

        [RelayCommand]
        private async Task OpenInstrumentsPopup()
        {
            try
            {
                // A second invocation while open closes the popup, which makes this command a
                // toggle.
                if (IsInstrumentsPopupOpen)
                {
                    IsInstrumentsPopupOpen = false;
                    return;
                }
                
                IsInstrumentsPopupOpen = true;
                
                if (InstrumentSelection is null)
                {
                    IsInstrumentSelectorLoading = true;
                    if (await GetOrCreateInstrumentSelectionAsync() is null)
                        return;
                }
                
                // Rechecks the flag because the popup may have been closed, for example by
                // SelectInstrument or another toggle, while creation was awaited.
                // InstrumentSelection is set at this point because creation returned non-null.
                if (IsInstrumentsPopupOpen)
                    InstrumentSelection.Reset();
            }
            catch (OperationCanceledException)
            {
                // Cancellation closes the popup without logging. Other errors close it and are
                // logged; the finally block always clears the loading indicator.
                IsInstrumentsPopupOpen = false;
            }
            catch (Exception e)
            {
                IsInstrumentsPopupOpen = false;
                GlobalServices.Logger.Error_UI(e, nameof(OpenInstrumentsPopup));
            }
            finally
            {
                IsInstrumentSelectorLoading = false;
            }
        }

        public event EventHandler<InstrumentViewModel>? InstrumentSelected;

        [RelayCommand]
        public Task SelectInstrument(InstrumentViewModel? instrument)
        {
            try
            {
                // A null instrument is a no-op and returns an already completed task.
                if (instrument == null)
                {
                    return Task.CompletedTask;
                }

                // Closes the popup before selecting. InstrumentSelected fires right after Select
                // returns its task, possibly before that task completes, and the caller awaits the
                // service's task.
                IsInstrumentsPopupOpen = false;
                var selection = _selectionService.Select(instrument);
                InstrumentSelected?.Invoke(this, instrument);
                return selection;
            }
            catch (Exception e)
            {
                // Synchronous failures are logged, and the logger's task is returned in place of
                // the selection task.
                return GlobalServices.Logger.Error_UI(e, nameof(SelectInstrument));
            }
        }

        public void Dispose()
        {
            // Atomically marks the view model disposed, so a repeated Dispose returns here and
            // does nothing.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
                return;

            // Disposes only a selector already assigned. One still being created is disposed by
            // GetOrCreateInstrumentSelectionAsync when it sees the flag.
            _instrumentSelection?.Dispose();
            _instrumentSelection = null;
            _disposables.Dispose();
        }
    }
}
