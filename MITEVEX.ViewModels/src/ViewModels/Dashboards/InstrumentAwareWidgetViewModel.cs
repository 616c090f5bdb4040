using System.ComponentModel;
using System.Windows.Input;
using ReactiveUI;
using MITEVEX.Core.ViewModels.ViewModels.Common;
using MITEVEX.Core.ViewModels.ViewModels.Dashboards;
using MITEVEX.Core.ViewModels.ViewModels.Docking;
using MITEVEX.ViewModels.Helpers;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.DataGrid;
using MITEVEX.ViewModels.VirtualDataGrid.Models;
using MITEVEX.WebService.Models;
using IMenuItemViewModel = VirtualGrid.Avalonia.ViewModels.Common.IMenuItemViewModel;

namespace MITEVEX.ViewModels.ViewModels.Dashboards;

/// <summary>
/// A widget that follows an instrument link colour. Its own selection service is redirected to
/// the link manager's service for the colour, so the content sees that colour's instrument; with
/// no colour it keeps its own selection. Instruments picked in the widget are published to the
/// linked selection, or offered to each colour from a menu.
/// </summary>
public abstract class InstrumentAwareWidgetViewModel : InstrumentWidgetViewModel, IInstrumentLinkMenuProvider
{
    private InstrumentLinkManager? _linkManager;

    protected InstrumentAwareWidgetViewModel(
        IServiceProvider provider,
        InstrumentSelectionService appSelection,
        InstrumentSelectionService localSelection,
        string title)
        : base(localSelection, title)
    {
        AppSelection = appSelection;
    }

    /// <summary>
    /// The program-wide selection, which the widget's content may also read.
    /// </summary>
    protected InstrumentSelectionService AppSelection { get; }

    public InstrumentLinkManager? LinkManager
    {
        get => _linkManager;
        set
        {
            _linkManager = value;
            ApplyLink();
        }
    }

    /// <summary>
    /// Rows picked in the widget are published to the link.
    /// </summary>
    public bool PublishSelection { get; set; }

    public bool EnableLinkStateOverlay { get; set; } = true;

    /// <summary>
    /// What the widget shows over its content while it is unlinked, or linked to a colour with no
    /// instrument yet. Widgets that set EnableLinkStateOverlay false never show it.
    /// </summary>
    public LinkedWidgetStateOverlayViewModel LinkStateOverlay => field ??= new LinkedWidgetStateOverlayViewModel(this);

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.PropertyName == nameof(LinkColor))
            ApplyLink();
    }

    private void ApplyLink()
    {
        var target = LinkColor == InstrumentLinkColor.None ? null : _linkManager?.GetService(LinkColor);
        if (!ReferenceEquals(InstrumentSelection.RedirectTarget, target))
            InstrumentSelection.RedirectTo(target);
    }

    /// <summary>
    /// Selects the instrument in the widget's selection, which passes it on to the linked one.
    /// </summary>
    public Task RequestInstrument(ExchangeName exchange, string symbolSW, string? apiKeyUniqueId) =>
        Publish(InstrumentSelection, exchange, symbolSW, apiKeyUniqueId);

    private static async Task Publish(InstrumentSelectionService selection, ExchangeName exchange, string symbolSW, string? apiKeyUniqueId)
    {
        var apiKey = !string.IsNullOrEmpty(apiKeyUniqueId) && DesktopServices.Subway.TryGetSWExchange(apiKeyUniqueId, out var swExchange)
            ? swExchange.SWExchangeInfo.KeyDTO
            : null;
        var instrument = await DesktopServices.InstrumentsService.GetInstrumentViewModel(symbolSW, exchange, apiKey);
        if (instrument is not null)
            await selection.Select(instrument);
    }

    /// <summary>
    /// One entry per link colour, each publishing the instrument to that colour.
    /// </summary>
    public IEnumerable<IMenuItemViewModel> BuildInstrumentLinkMenuItems(IRequestDMAParameters parameters)
    {
        if (_linkManager is null)
            return [];

        var colourItems = Enum.GetValues<InstrumentLinkColor>()
            .Where(color => color != InstrumentLinkColor.None && _linkManager.GetService(color) is not null)
            .Distinct()
            .Select(color => (IMenuItemViewModel)new MenuItemViewModel
            {
                Header = color.ToString(),
                IconResourceName = "iconLink",
                Command = ReactiveCommand.CreateFromTask(() =>
                    Publish(_linkManager.GetService(color)!, parameters.Exchange, parameters.SymbolSW, parameters.ApiKeyUniqueId))
            })
            .ToList();

        return [new MenuItemViewModel { Header = "Link", IconResourceName = "iconLink", MenuItems = colourItems }];
    }

    /// <summary>
    /// The command the content offers to trade an instrument when no link takes it.
    /// </summary>
    public virtual void SetFallbackTradeCommand(ICommand command, string header)
    {
    }
}

public abstract class InstrumentAwareWidgetViewModel<TContent> : InstrumentAwareWidgetViewModel, IDockableWidgetViewModel
    where TContent : IDockableContent
{
    protected InstrumentAwareWidgetViewModel(IServiceProvider provider, TContent content, InstrumentSelectionService instrumentSelection, string title)
        : this(provider, content, instrumentSelection, instrumentSelection, title)
    {
    }

    protected InstrumentAwareWidgetViewModel(
        IServiceProvider provider,
        TContent content,
        InstrumentSelectionService appSelection,
        InstrumentSelectionService localSelection,
        string title)
        : base(provider, appSelection, localSelection, title)
    {
        Content = content;
        if (content is GridViewModelBase grid)
            grid.InstrumentLinkMenuProvider = this;
    }

    public TContent Content { get; }

    public IDockableContent DockableContent => Content;

    public override void SetFallbackTradeCommand(ICommand command, string header)
    {
        if (Content is ICanRequestToTrade tradeable)
        {
            tradeable.RequestInstrumentCommand = command;
            tradeable.RequestInstrumentMenuHeader = header;
        }
    }

    protected override async Task OnInitialized()
    {
        if (Content is IHasDataGrid hasDataGrid && !DisableGridConfiguration)
            ConfigureGridAction?.Invoke(this, hasDataGrid.DataGrid);
        await Content.InitializeAsync();
    }

    protected override async Task OnOpened()
    {
        await base.OnOpened();
        await Content.StartAsync();
    }

    protected override async Task OnClosed()
    {
        await base.OnClosed();
        await Content.StopAsync();
    }
}
