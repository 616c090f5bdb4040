/*
 * Dockable panel that follows the shared instrument selection and owns one
 * RecentTradesDataViewModel for the selected instrument. StartAsync subscribes to
 * SelectedInstrumentChanged, and every emission goes through Setup. Setup rebuilds the data view
 * model only when the instrument's HashCode changes. PauseAsync drops both the subscription and
 * the data. ResumeAsync resubscribes unless the panel is stopped or already subscribed. StopAsync
 * sets _stopped and then pauses, so a later ResumeAsync does nothing.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Docking;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.Instruments;
using System.Reactive.Linq;
using System.Runtime.Serialization;

namespace MITEVEX.ViewModels.ViewModels.DMA.RecentTrades;

[DataContract]
public partial class RecentTradesViewModel : ViewModelBase, IDockableContent
{
    private readonly InstrumentSelectionService _dmaSelection;
    private IDisposable? _selectedInstrumentDisposable;
    private bool _stopped;
    public const string Header = "Recent Trades";

    [ObservableProperty]
    public partial RecentTradesDataViewModel? RecentTradesData { get; private set; }

    [ObservableProperty]
    public partial string DefaultCurrency { get; private set; }

    public RecentTradesViewModel(InstrumentSelectionService dmaSelection)
    {
        _dmaSelection = dmaSelection;
    }

    private void Setup(InstrumentViewModel? instrument)
    {
        var current = RecentTradesData?.SelectedInstrument?.HashCode;
        var selected = instrument?.Instrument?.HashCode;

        // Instruments are matched by HashCode, not by reference. Two nulls count as equal, so a
        // null selection with no data does nothing. After a pause, RecentTradesData is null, so
        // any non-null selection triggers a rebuild.
        if (current == selected) return;

        // The old data view model is disposed first, so its trade feed is unsubscribed before the
        // new one subscribes.
        RecentTradesData?.Dispose();

        // Without an instrument, DefaultCurrency becomes an empty string, not null.
        DefaultCurrency = instrument?.Instrument?.GetDefaultQuantityCurrency() ?? "";
        RecentTradesData = new RecentTradesDataViewModel(instrument?.Instrument);
    }

    Task IDockableContent.InitializeAsync() => Task.CompletedTask;

    Task IDockableContent.StartAsync()
    {
        // Any existing subscription is disposed first, so a repeated start leaves only one handler
        // calling Setup.
        _selectedInstrumentDisposable?.Dispose();
        _selectedInstrumentDisposable = _dmaSelection.SelectedInstrumentChanged
            .Do(Setup)
            .Subscribe();

        return Task.CompletedTask;
    }

    Task IDockableContent.ResumeAsync()
    {
        // The non-null check prevents a second subscription. It relies on PauseAsync resetting the
        // field to null.
        if (_stopped || _selectedInstrumentDisposable != null) return Task.CompletedTask;

        _selectedInstrumentDisposable = _dmaSelection.SelectedInstrumentChanged
            .Do(Setup)
            .Subscribe();

        return Task.CompletedTask;
    }

    Task IDockableContent.PauseAsync()
    {
        _selectedInstrumentDisposable?.Dispose();
        _selectedInstrumentDisposable = null;

        RecentTradesData?.Dispose();
        RecentTradesData = null;

        return Task.CompletedTask;
    }

    async Task IDockableContent.StopAsync()
    {
        // The flag is set before pausing, so a resume that arrives afterwards is blocked.
        _stopped = true;

        await ((IDockableContent)this).PauseAsync();
    }
}
