using System.ComponentModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MITEVEX.Core.ViewModels.ViewModels.Dashboards;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.ViewModels.VirtualDataGrid.Models;

namespace MITEVEX.ViewModels.ViewModels.Dashboards;

/// <summary>
/// What a link-aware widget shows over its content while it has nothing to show: a widget with no
/// link colour and no instrument of its own offers the link colours (with the instrument each one
/// holds); a linked widget whose colour holds no instrument offers to select one; a linked widget
/// whose colour is still restoring its saved instrument says so. Otherwise the overlay is hidden.
/// </summary>
public sealed partial class LinkedWidgetStateOverlayViewModel : ViewModelBase, IDisposable
{
    private readonly InstrumentAwareWidgetViewModel _widget;
    private readonly Func<InstrumentLinkColor, Task>? _selectInstrument;

    public LinkedWidgetStateOverlayViewModel(InstrumentAwareWidgetViewModel widget, Func<InstrumentLinkColor, Task>? selectInstrument = null)
    {
        _widget = widget;
        _selectInstrument = selectInstrument;
        _widget.PropertyChanged += OnWidgetPropertyChanged;
        Refresh();
    }

    [ObservableProperty] public partial bool IsAwaitingLink { get; private set; }
    [ObservableProperty] public partial bool IsLinkedWithoutInstrument { get; private set; }
    [ObservableProperty] public partial bool IsRestoringInstrument { get; private set; }
    [ObservableProperty] public partial bool IsOverlayVisible { get; private set; }
    [ObservableProperty] public partial InstrumentLinkColor LinkColor { get; private set; }
    [ObservableProperty] public partial IReadOnlyList<LinkColorRowViewModel> LinkColorRows { get; private set; } = [];

    /// <summary>
    /// Joins the widget to a link colour.
    /// </summary>
    [RelayCommand]
    private void AssignLinkColor(InstrumentLinkColor color)
    {
        _widget.LinkColor = color;
        Refresh();
    }

    /// <summary>
    /// Asks the owner to pick an instrument for the colour; without an owner's picker it does
    /// nothing.
    /// </summary>
    [RelayCommand]
    private Task SelectInstrument(InstrumentLinkColor color) => _selectInstrument?.Invoke(color) ?? Task.CompletedTask;

    private void OnWidgetPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(WidgetViewModel.LinkColor) or nameof(InstrumentWidgetViewModel.HasSelection)
            or nameof(InstrumentWidgetViewModel.IsRestoring) or nameof(InstrumentWidgetViewModel.SelectedInstrument) or null or "")
        {
            Refresh();
        }
    }

    /// <summary>
    /// Reads the widget and its link manager again.
    /// </summary>
    public void Refresh()
    {
        LinkColor = _widget.LinkColor;
        var linked = LinkColor != InstrumentLinkColor.None && _widget.LinkManager?.GetService(LinkColor) is not null;
        var restoring = linked && _widget.IsRestoring;
        var hasInstrument = _widget.HasSelection;

        IsRestoringInstrument = restoring;
        IsLinkedWithoutInstrument = linked && !restoring && !hasInstrument;
        IsAwaitingLink = !linked && !hasInstrument;
        IsOverlayVisible = _widget.EnableLinkStateOverlay && (IsAwaitingLink || IsLinkedWithoutInstrument || IsRestoringInstrument);

        LinkColorRows = IsAwaitingLink && _widget.LinkManager is { } manager
            ? Enum.GetValues<InstrumentLinkColor>()
                .Where(color => color != InstrumentLinkColor.None)
                .Distinct()
                .Select(color => (color, service: manager.GetService(color)))
                .Where(x => x.service is not null)
                .Select(x => new LinkColorRowViewModel(x.color, x.service!.HasSelection, x.service.IsActiveInstrumentAccount,
                    x.service.ActiveAccountSymbolDisplay, x.service.ActiveSymbolDisplay))
                .ToList()
            : [];
    }

    public void Dispose() => _widget.PropertyChanged -= OnWidgetPropertyChanged;
}

/// <summary>
/// One link colour offered by the overlay, with the instrument the colour holds, if any.
/// </summary>
public sealed record LinkColorRowViewModel(
    InstrumentLinkColor LinkColor,
    bool HasInstrument,
    bool IsAccountInstrument,
    AccountSymbolDisplayValue AccountInstrument,
    SymbolDisplayValue Instrument);
