using MITEVEX.ViewModels.Models;
using MITEVEX.Core.ViewModels.ViewModels.Common;
using MITEVEX.WebService.Models;
using MITEVEX.Utilities;
using VirtualGrid.Avalonia.ViewModels.Common;
using MITEVEX.Models.Interfaces;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using VirtualGrid.Avalonia.ViewModels.DataGrid;
using VirtualGrid.Common;
using MITEVEX.ViewModels.Services;
using ReactiveUI;
using ReactiveUI.Binding.Observables;

namespace MITEVEX.ViewModels.ViewModels.SocketSummary;

/// <summary>
/// BosSocket DataGrid row view model.
/// </summary>
public sealed class BosSocketModelViewModel : VirtualizedRowViewModel<BosSocketModel, Guid>, IMenuItemsProvider
{
    // Cached column references.
    private static readonly DisplayColumn<BosSocketModel, Guid, Guid> __SocketIdColumn = BosSocketGridMetaData.Columns.SocketId;
    /// <summary>
    /// The third type argument of each cached column must match the type of the property it is
    /// assigned to in ApplyPresentationCore.
    /// </summary>
    private static readonly DisplayColumn<BosSocketModel, Guid, ExchangeName?> __ExchangeColumn = BosSocketGridMetaData.Columns.Exchange;
    private static readonly DisplayColumn<BosSocketModel, Guid, string> __AccountNameColumn = BosSocketGridMetaData.Columns.AccountName;
    private static readonly DisplayColumn<BosSocketModel, Guid, ExchangeSite?> __SiteColumn = BosSocketGridMetaData.Columns.Site;
    private static readonly DisplayColumn<BosSocketModel, Guid, bool?> __IsOnlineColumn = BosSocketGridMetaData.Columns.IsOnline;
    private static readonly DisplayColumn<BosSocketModel, Guid, bool?> __IsAuthenticatedColumn = BosSocketGridMetaData.Columns.IsAuthenticated;
    private static readonly DisplayColumn<BosSocketModel, Guid, bool?> __IsConnectedColumn = BosSocketGridMetaData.Columns.IsConnected;
    private static readonly DisplayColumn<BosSocketModel, Guid, bool?> __IsOpenColumn = BosSocketGridMetaData.Columns.IsOpen;
    private static readonly DisplayColumn<BosSocketModel, Guid, int> __NumberOfSubscriptionsColumn = BosSocketGridMetaData.Columns.NumberOfSubscriptions;
    private static readonly DisplayColumn<BosSocketModel, Guid, int> __MessagesInLastMinuteColumn = BosSocketGridMetaData.Columns.MessagesInLastMinute;
    private static readonly DisplayColumn<BosSocketModel, Guid, int> __MessageQueueCountColumn = BosSocketGridMetaData.Columns.MessageQueueCount;
    private static readonly DisplayColumn<BosSocketModel, Guid, int> __DataPacketsInLastMinuteColumn = BosSocketGridMetaData.Columns.DataPacketsInLastMinute;
    private static readonly DisplayColumn<BosSocketModel, Guid, int> __DataQueueCountColumn = BosSocketGridMetaData.Columns.DataQueueCount;
    private static readonly DisplayColumn<BosSocketModel, Guid, string> __NameColumn = BosSocketGridMetaData.Columns.Name;
    private static readonly DisplayColumn<BosSocketModel, Guid, string> __DescriptionColumn = BosSocketGridMetaData.Columns.Description;
    private static readonly DisplayColumn<BosSocketModel, Guid, string> __WsBaseUrlColumn = BosSocketGridMetaData.Columns.WsBaseUrl;

    /// <summary>
    /// Static, so every row shares one tracker and the last SetServices call wins for all
    /// instances.
    /// </summary>
    private static IBosSocketTracker? _bosSocketTracker;

    /// <summary>
    /// Must be called before any "Show Socket Detail" command runs. Until then the tracker is null
    /// and the command fails inside its catch, which only logs.
    /// </summary>
    public static void SetServices(IBosSocketTracker bosSocketTracker)
    {
        _bosSocketTracker = bosSocketTracker;
    }

    /// <summary>
    /// Gets or sets the SocketId. Read-only — updated via ApplyPresentation.
    /// </summary>
    public Guid SocketId { get; private set; }

    /// <summary>
    /// Gets or sets the Exchange. Read-only — updated via ApplyPresentation.
    /// </summary>
    public ExchangeName? Exchange { get; private set; }

    /// <summary>
    /// Gets or sets the AccountName. Read-only — updated via ApplyPresentation.
    /// </summary>
    public string? AccountName { get; private set; }

    /// <summary>
    /// Gets or sets the Site. Read-only — updated via ApplyPresentation.
    /// </summary>
    public ExchangeSite? Site { get; private set; }

    /// <summary>
    /// Gets or sets the IsOnline. Read-only — updated via ApplyPresentation.
    /// </summary>
    public bool? IsOnline { get; private set; }

    /// <summary>
    /// Gets or sets the IsAuthenticated. Read-only — updated via ApplyPresentation.
    /// </summary>
    public bool? IsAuthenticated { get; private set; }

    /// <summary>
    /// Gets or sets the IsConnected. Read-only — updated via ApplyPresentation.
    /// </summary>
    public bool? IsConnected { get; private set; }

    /// <summary>
    /// Gets or sets the IsOpen. Read-only — updated via ApplyPresentation.
    /// </summary>
    public bool? IsOpen { get; private set; }

    /// <summary>
    /// Gets or sets the NumberOfSubscriptions. Read-only — updated via ApplyPresentation.
    /// </summary>
    public int NumberOfSubscriptions { get; private set; }

    /// <summary>
    /// Gets or sets the MessagesInLastMinute. Read-only — updated via ApplyPresentation.
    /// </summary>
    public int MessagesInLastMinute { get; private set; }

    /// <summary>
    /// Gets or sets the MessageQueueCount. Read-only — updated via ApplyPresentation.
    /// </summary>
    public int MessageQueueCount { get; private set; }

    /// <summary>
    /// Gets or sets the DataPacketsInLastMinute. Read-only — updated via ApplyPresentation.
    /// </summary>
    public int DataPacketsInLastMinute { get; private set; }

    /// <summary>
    /// Gets or sets the DataQueueCount. Read-only — updated via ApplyPresentation.
    /// </summary>
    public int DataQueueCount { get; private set; }

    /// <summary>
    /// Gets or sets the Name. Read-only — updated via ApplyPresentation.
    /// </summary>
    public string? Name { get; private set; }

    /// <summary>
    /// Gets or sets the Description. Read-only — updated via ApplyPresentation.
    /// </summary>
    public string? Description { get; private set; }

    /// <summary>
    /// Gets or sets the WsBaseUrl. Read-only — updated via ApplyPresentation.
    /// </summary>
    public string? WsBaseUrl { get; private set; }

    // ------------------------------------------------------------------ //
    //  IObservable<T> accessors                                              //
    // ------------------------------------------------------------------ //

    /// <summary>
    /// Returns an observable that tracks changes to the SocketId value.
    /// </summary>
    public IObservable<Guid> ObserveSocketId() => new PropertyObservable<Guid>(this, nameof(SocketId), static source => ((BosSocketModelViewModel)source).SocketId, true);

    /// <summary>
    /// Returns an observable that tracks changes to the Exchange value.
    /// </summary>
    public IObservable<ExchangeName?> ObserveExchange() => new PropertyObservable<ExchangeName?>(this, nameof(Exchange), static source => ((BosSocketModelViewModel)source).Exchange, true);

    /// <summary>
    /// Returns an observable that tracks changes to the AccountName value.
    /// </summary>
    public IObservable<string?> ObserveAccountName() => new PropertyObservable<string?>(this, nameof(AccountName), static source => ((BosSocketModelViewModel)source).AccountName, true);

    /// <summary>
    /// Returns an observable that tracks changes to the Site value.
    /// </summary>
    public IObservable<ExchangeSite?> ObserveSite() => new PropertyObservable<ExchangeSite?>(this, nameof(Site), static source => ((BosSocketModelViewModel)source).Site, true);

    /// <summary>
    /// Returns an observable that tracks changes to the IsOnline value.
    /// </summary>
    public IObservable<bool?> ObserveIsOnline() => new PropertyObservable<bool?>(this, nameof(IsOnline), static source => ((BosSocketModelViewModel)source).IsOnline, true);

    /// <summary>
    /// Returns an observable that tracks changes to the IsAuthenticated value.
    /// </summary>
    public IObservable<bool?> ObserveIsAuthenticated() => new PropertyObservable<bool?>(this, nameof(IsAuthenticated), static source => ((BosSocketModelViewModel)source).IsAuthenticated, true);

    /// <summary>
    /// Returns an observable that tracks changes to the IsConnected value.
    /// </summary>
    public IObservable<bool?> ObserveIsConnected() => new PropertyObservable<bool?>(this, nameof(IsConnected), static source => ((BosSocketModelViewModel)source).IsConnected, true);

    /// <summary>
    /// Returns an observable that tracks changes to the IsOpen value.
    /// </summary>
    public IObservable<bool?> ObserveIsOpen() => new PropertyObservable<bool?>(this, nameof(IsOpen), static source => ((BosSocketModelViewModel)source).IsOpen, true);

    /// <summary>
    /// Returns an observable that tracks changes to the NumberOfSubscriptions value.
    /// </summary>
    public IObservable<int> ObserveNumberOfSubscriptions() => new PropertyObservable<int>(this, nameof(NumberOfSubscriptions), static source => ((BosSocketModelViewModel)source).NumberOfSubscriptions, true);

    /// <summary>
    /// Returns an observable that tracks changes to the MessagesInLastMinute value.
    /// </summary>
    public IObservable<int> ObserveMessagesInLastMinute() => new PropertyObservable<int>(this, nameof(MessagesInLastMinute), static source => ((BosSocketModelViewModel)source).MessagesInLastMinute, true);

    /// <summary>
    /// Returns an observable that tracks changes to the MessageQueueCount value.
    /// </summary>
    public IObservable<int> ObserveMessageQueueCount() => new PropertyObservable<int>(this, nameof(MessageQueueCount), static source => ((BosSocketModelViewModel)source).MessageQueueCount, true);

    /// <summary>
    /// Returns an observable that tracks changes to the DataPacketsInLastMinute value.
    /// </summary>
    public IObservable<int> ObserveDataPacketsInLastMinute() => new PropertyObservable<int>(this, nameof(DataPacketsInLastMinute), static source => ((BosSocketModelViewModel)source).DataPacketsInLastMinute, true);

    /// <summary>
    /// Returns an observable that tracks changes to the DataQueueCount value.
    /// </summary>
    public IObservable<int> ObserveDataQueueCount() => new PropertyObservable<int>(this, nameof(DataQueueCount), static source => ((BosSocketModelViewModel)source).DataQueueCount, true);

    /// <summary>
    /// Returns an observable that tracks changes to the Name value.
    /// </summary>
    public IObservable<string?> ObserveName() => new PropertyObservable<string?>(this, nameof(Name), static source => ((BosSocketModelViewModel)source).Name, true);

    /// <summary>
    /// Returns an observable that tracks changes to the Description value.
    /// </summary>
    public IObservable<string?> ObserveDescription() => new PropertyObservable<string?>(this, nameof(Description), static source => ((BosSocketModelViewModel)source).Description, true);

    /// <summary>
    /// Returns an observable that tracks changes to the WsBaseUrl value.
    /// </summary>
    public IObservable<string?> ObserveWsBaseUrl() => new PropertyObservable<string?>(this, nameof(WsBaseUrl), static source => ((BosSocketModelViewModel)source).WsBaseUrl, true);

    // ------------------------------------------------------------------ //
    //  ApplyPresentation                                                     //
    // ------------------------------------------------------------------ //

    protected override void ApplyPresentationCore(
        RowPresentation<BosSocketModel, Guid> projection,
        bool replacedInstance)
    {
        // The base call stays first. The properties below are then copied from the projection
        // rather than read from Row. A new column needs a cached field, a property and a line
        // here, or it never reaches the row view model.
        base.ApplyPresentationCore(projection, replacedInstance);
        SocketId = projection.GetProjectedValue(__SocketIdColumn);
        Exchange = projection.GetProjectedValue(__ExchangeColumn);
        AccountName = projection.GetProjectedValue(__AccountNameColumn);
        Site = projection.GetProjectedValue(__SiteColumn);
        IsOnline = projection.GetProjectedValue(__IsOnlineColumn);
        IsAuthenticated = projection.GetProjectedValue(__IsAuthenticatedColumn);
        IsConnected = projection.GetProjectedValue(__IsConnectedColumn);
        IsOpen = projection.GetProjectedValue(__IsOpenColumn);
        NumberOfSubscriptions = projection.GetProjectedValue(__NumberOfSubscriptionsColumn);
        MessagesInLastMinute = projection.GetProjectedValue(__MessagesInLastMinuteColumn);
        MessageQueueCount = projection.GetProjectedValue(__MessageQueueCountColumn);
        DataPacketsInLastMinute = projection.GetProjectedValue(__DataPacketsInLastMinuteColumn);
        DataQueueCount = projection.GetProjectedValue(__DataQueueCountColumn);
        Name = projection.GetProjectedValue(__NameColumn);
        Description = projection.GetProjectedValue(__DescriptionColumn);
        WsBaseUrl = projection.GetProjectedValue(__WsBaseUrlColumn);
    }

    /// <summary>
    /// Builds the row's context menu. It holds a single entry that opens the subscription detail
    /// dialog for this socket.
    /// </summary>
    public IEnumerable<IMenuItemViewModel> BuildMenuItems(GridContext gridContext)
    {
        // The menu item and its command are built eagerly as the Append argument, so a failure
        // while constructing them is caught below.
        try
        {
            return Enumerable.Empty<IMenuItemViewModel>()
                .Append(new MenuItemViewModel
                {
                    Header = "Show Socket Detail",
                    IconResourceName = "iconSocketDetail",
                    Command = ReactiveCommand.CreateFromTask(async () =>
                    {
                        try
                        {
                            // Row is read when the command executes, not when the menu was built.
                            BosSocketModel currentBosSocketModel = Row;
                            
                            // Sockets are looked up by SocketId in the tracker's current set, not
                            // taken from the grid model.
                            if (!_bosSocketTracker!.GetConstructedBosSockets().TryGetValue(currentBosSocketModel.SocketId, out IBosSocket? bosSocket))
                            {
                                // If the tracker no longer holds this socket id, the command ends
                                // without opening anything or logging.
                                return;
                            }

                            // The detail view model is created per dialog and owned by this
                            // command.
                            var socketDetail = new BosSocketDetailViewModel(bosSocket);
                            // The dialog is awaited, so the code below runs only after it closes.
                            // Its title comes from the detail view model's Name.
                            await DesktopServices.WindowDialogService.Show(
                                socketDetail.Name,
                                socketDetail,
                                new DialogSize(1500, 1000),
                                new DialogSize(1000, 500));

                            // Released here because nothing else holds the detail view model once
                            // the dialog has closed.
                            socketDetail.Dispose();
                        }
                        catch (Exception ex)
                        {
                            // Errors are logged here so they do not surface through the
                            // ReactiveCommand's exception stream.
                            await GlobalServices.Logger.Error(ex, nameof(BuildMenuItems));
                        }
                    })
                });
        }
        catch (Exception ex)
        {
            // If building the menu fails, the error is logged and the empty list below is
            // returned. The context menu then opens without this entry.
            GlobalServices.Logger.Error_UI(ex, nameof(BuildMenuItems));
        }

        return Array.Empty<IMenuItemViewModel>();
    }
}
