/*
 * Base for dashboard widgets that follow an instrument selection. While the widget is open, it
 * subscribes on the UI scheduler to the active selection service's instrument and exchange-account
 * streams. It mirrors those values into observable properties, re-raises notifications for the
 * display properties derived from the service, and then calls virtual hooks for subclasses. It
 * also watches the selected instrument's own PropertyChanged, so the symbol displays refresh when
 * that instrument's account symbol changes. Closing removes the subscriptions and the instrument
 * handler, disposes disposable header content, and disposes the selection service only if this
 * widget created it. The generic subclass adds content that is initialized, started and stopped
 * along with the widget.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using ReactiveUI;
using MITEVEX.Core.ViewModels.ViewModels.Dashboards;
using MITEVEX.Core.ViewModels.ViewModels.Docking;
using MITEVEX.Models.DTO.Private;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.Instruments;
using MITEVEX.ViewModels.VirtualDataGrid.Models;
namespace MITEVEX.ViewModels.ViewModels.Dashboards;
public abstract partial class InstrumentWidgetViewModel : WidgetViewModel
{
    /// <summary>
    /// Assigned from the selection stream in OnOpened rather than by callers.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection))]
    [NotifyPropertyChangedFor(nameof(IsRestoring))]
    private InstrumentViewModel? _selectedInstrument;
    [ObservableProperty]
    private (ApiKeyDTO Account, MITEVEX.WebService.Models.ExchangeName Exchange)? _selectedExchangeAccount;
    protected InstrumentSelectionService InstrumentSelection { get; }
    public InstrumentSelectionService WidgetInstrumentSelection => InstrumentSelection;
    /// <summary>
    /// Holds both stream subscriptions made in OnOpened; it is null before the first open and after
    /// close.
    /// </summary>
    private CompositeDisposable? _instrumentSelectionSubscription;
    /// <summary>
    /// The instrument whose PropertyChanged is currently hooked, kept so that the handler can be
    /// removed when the selection changes or the widget closes.
    /// </summary>
    private InstrumentViewModel? _observedSelectedInstrument;
    /// <summary>
    /// True only when the title-only constructor created the service; OnClosed uses it to decide
    /// whether to dispose the service.
    /// </summary>
    private readonly bool _ownsInstrumentSelection;
    /// <summary>
    /// Subclasses may override this to follow another service. The subscriptions and display
    /// getters read this, while the ownership disposal in OnClosed always targets
    /// InstrumentSelection.
    /// </summary>
    protected virtual InstrumentSelectionService ActiveSelectionService => InstrumentSelection;
    public bool HasSelection => ActiveSelectionService.HasSelection;
    public bool IsRestoring => ActiveSelectionService.IsRestoring;
    public bool IsActiveInstrumentAccount => ActiveSelectionService.IsActiveInstrumentAccount;
    public AccountSymbolDisplayValue? ActiveAccountSymbolDisplay => ActiveSelectionService.ActiveAccountSymbolDisplay;
    public SymbolDisplayValue? ActiveSymbolDisplay => ActiveSelectionService.ActiveSymbolDisplay;
    /// <summary>
    /// Creates a private selection service that this widget owns and disposes on close.
    /// </summary>
    public InstrumentWidgetViewModel(string title) : this(new InstrumentSelectionService(), title, ownsInstrumentSelection: true)
    {
    }
    /// <summary>
    /// Uses a service supplied by the caller, which this widget never disposes.
    /// </summary>
    public InstrumentWidgetViewModel(InstrumentSelectionService instrumentSelection, string title) : this(instrumentSelection, title, ownsInstrumentSelection: false)
    {
    }
    protected InstrumentWidgetViewModel(
            InstrumentSelectionService instrumentSelection,
            string title,
            bool ownsInstrumentSelection)
            : base(title)
    {
        InstrumentSelection = instrumentSelection;
        _ownsInstrumentSelection = ownsInstrumentSelection;
    }
    protected virtual void OnInstrumentSelectionChanged(InstrumentViewModel? instrument)
    {
    }
    protected virtual void OnSelectedAccountChanged((ApiKeyDTO, MITEVEX.WebService.Models.ExchangeName)? account)
    {
    }
    protected override Task OnOpened()
    {
        // Disposing any earlier subscriptions first means that opening again does not leave
        // duplicate handlers feeding the same properties.
        _instrumentSelectionSubscription?.Dispose();
        _instrumentSelectionSubscription = new();
        ActiveSelectionService.SelectedInstrumentChanged
            .ObserveOn(RxApp.MainThreadScheduler)
            .Do(
                     inst =>
                     {
                         // The handler moves to the new instrument before the property is set, so
                         // the symbol refresh follows the instrument being shown.
                         ObserveSelectedInstrument(inst);
                         SelectedInstrument = inst;
                         // These getters read the service directly instead of stored fields, so
                         // change notifications are raised by hand to make bindings re-read them.
                         OnPropertyChanged(nameof(HasSelection));
                         OnPropertyChanged(nameof(IsRestoring));
                         OnPropertyChanged(nameof(IsActiveInstrumentAccount));
                         OnPropertyChanged(nameof(ActiveAccountSymbolDisplay));
                         OnPropertyChanged(nameof(ActiveSymbolDisplay));
                     })
            .Do(OnInstrumentSelectionChanged)
            .Subscribe()
            .DisposeWith(_instrumentSelectionSubscription);
        // The account stream is mirrored into SelectedExchangeAccount first and then passed to the
        // subclass hook.
        ActiveSelectionService.SelectedExchangeAccountChanged
            .ObserveOn(RxApp.MainThreadScheduler)
            .Do(acc => SelectedExchangeAccount = acc)
            .Do(OnSelectedAccountChanged)
            .Subscribe()
            .DisposeWith(_instrumentSelectionSubscription);
        return base.OnOpened();
    }
    protected override Task OnClosed()
    {
        // Subscriptions are dropped before the instrument handler is detached, so a late emission
        // cannot hook an instrument again after close.
        _instrumentSelectionSubscription?.Dispose();
        _instrumentSelectionSubscription = null;
        ObserveSelectedInstrument(null);
        if (HeaderContent is IDisposable headerDisposable)
            headerDisposable.Dispose();
        // A service passed in by the caller is left undisposed because this widget did not create
        // it.
        if (_ownsInstrumentSelection)
            InstrumentSelection.Dispose();
        return base.OnClosed();
    }
    private void ObserveSelectedInstrument(InstrumentViewModel? instrument)
    {
        // The old instrument is unhooked before the new one is hooked, so selecting the same
        // instrument again does not add the handler twice.
        if (_observedSelectedInstrument is not null)
            _observedSelectedInstrument.PropertyChanged -= SelectedInstrumentPropertyChanged;
        _observedSelectedInstrument = instrument;
        if (_observedSelectedInstrument is not null)
            _observedSelectedInstrument.PropertyChanged += SelectedInstrumentPropertyChanged;
    }
    private void SelectedInstrumentPropertyChanged(object? sender, global::System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only a change to the instrument's account symbol affects the two symbol display
        // properties.
        if (e.PropertyName != nameof(InstrumentViewModel.AccountSymbolDisplay))
            return;
        OnPropertyChanged(nameof(ActiveAccountSymbolDisplay));
        OnPropertyChanged(nameof(ActiveSymbolDisplay));
    }
}
public abstract partial class InstrumentWidgetViewModel<T> : InstrumentWidgetViewModel, IDockableWidgetViewModel
        where T : IDockableContent
{
    /// <summary>
    /// Content is assigned in the constructor and may be replaced by subclasses; the DataMember
    /// attribute marks it for data-contract serialization.
    /// </summary>
    [DataMember]
    public T Content { get; protected set; } = default!;
    public IDockableContent DockableContent => Content;
    public InstrumentWidgetViewModel(
            T content,
            InstrumentSelectionService instrumentSelection,
            string title) : base(instrumentSelection, title)
    {
        Content = content;
    }
    protected override async Task OnInitialized()
    {
        // Grid configuration runs before the content initializes, and only for content that
        // exposes a data grid while DisableGridConfiguration is false.
        if (Content is IHasDataGrid hdg && !DisableGridConfiguration)
            ConfigureGridAction?.Invoke(this, hdg.DataGrid);
        await Content.InitializeAsync();
    }
    protected override async Task OnOpened()
    {
        // Selection subscriptions are in place before the content starts.
        await base.OnOpened();
        await Content.StartAsync();
    }
    protected override async Task OnClosed()
    {
        // Base teardown runs before the content stops, including disposal of an owned selection
        // service.
        await base.OnClosed();
        await Content.StopAsync();
    }
}
