#nullable enable

using VirtualGrid.Common;
using MITEVEX.Models.EngineModels;
using MITEVEX.ViewModels.Models;
using MITEVEX.WebService.Models;
using ReactiveUI.Binding.Observables;

namespace MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyGrid;

/// <summary>
/// The row's column values, one property each, taken from its presentation as the other grid
/// rows' generated parts do.
/// </summary>
public sealed partial class ApiKeyWithExchangeViewModel
{
    public MITEVEX.Models.DTO.Private.ApiKeyExcludingPublicAndSecret? ApiKey => Row?.ApiKey;

    private static readonly DisplayColumn<ApiKeyWithExchange, string, string> __UniqueIdColumn = ApiKeyWithExchangeGridMetadata.Columns.UniqueId;
    public string UniqueId { get; private set; } = default!;
    public IObservable<string> ObserveUniqueId() => new PropertyObservable<string>(this, nameof(UniqueId), source => ((ApiKeyWithExchangeViewModel)source).UniqueId, true);

    private static readonly DisplayColumn<ApiKeyWithExchange, string, ExchangeName?> __ExchangeNameColumn = ApiKeyWithExchangeGridMetadata.Columns.ExchangeName;
    public ExchangeName? ExchangeName { get; private set; } = default!;
    public IObservable<ExchangeName?> ObserveExchangeName() => new PropertyObservable<ExchangeName?>(this, nameof(ExchangeName), source => ((ApiKeyWithExchangeViewModel)source).ExchangeName, true);

    private static readonly DisplayColumn<ApiKeyWithExchange, string, string> __AccountColumn = ApiKeyWithExchangeGridMetadata.Columns.Account;
    public string Account { get; private set; } = default!;
    public IObservable<string> ObserveAccount() => new PropertyObservable<string>(this, nameof(Account), source => ((ApiKeyWithExchangeViewModel)source).Account, true);

    private static readonly DisplayColumn<ApiKeyWithExchange, string, bool?> __ApiKeyIsValidColumn = ApiKeyWithExchangeGridMetadata.Columns.ApiKeyIsValid;
    public bool? ApiKeyIsValid { get; private set; } = default!;
    public IObservable<bool?> ObserveApiKeyIsValid() => new PropertyObservable<bool?>(this, nameof(ApiKeyIsValid), source => ((ApiKeyWithExchangeViewModel)source).ApiKeyIsValid, true);

    private static readonly DisplayColumn<ApiKeyWithExchange, string, string> __EditColumn = ApiKeyWithExchangeGridMetadata.Columns.Edit;
    public string Edit { get; private set; } = default!;
    public IObservable<string> ObserveEdit() => new PropertyObservable<string>(this, nameof(Edit), source => ((ApiKeyWithExchangeViewModel)source).Edit, true);

    private static readonly DisplayColumn<ApiKeyWithExchange, string, SWExchangeLoadingStatus?> __LoadUnloadColumn = ApiKeyWithExchangeGridMetadata.Columns.LoadUnload;
    public SWExchangeLoadingStatus? LoadUnload { get; private set; } = default!;
    public IObservable<SWExchangeLoadingStatus?> ObserveLoadUnload() => new PropertyObservable<SWExchangeLoadingStatus?>(this, nameof(LoadUnload), source => ((ApiKeyWithExchangeViewModel)source).LoadUnload, true);

    private static readonly DisplayColumn<ApiKeyWithExchange, string, ExchangeSite?> __ExchangeSiteColumn = ApiKeyWithExchangeGridMetadata.Columns.ExchangeSite;
    public ExchangeSite? ExchangeSite { get; private set; } = default!;
    public IObservable<ExchangeSite?> ObserveExchangeSite() => new PropertyObservable<ExchangeSite?>(this, nameof(ExchangeSite), source => ((ApiKeyWithExchangeViewModel)source).ExchangeSite, true);

    private static readonly DisplayColumn<ApiKeyWithExchange, string, string> __DescriptionColumn = ApiKeyWithExchangeGridMetadata.Columns.Description;
    public string Description { get; private set; } = default!;
    public IObservable<string> ObserveDescription() => new PropertyObservable<string>(this, nameof(Description), source => ((ApiKeyWithExchangeViewModel)source).Description, true);

    private static readonly DisplayColumn<ApiKeyWithExchange, string, IEnumerable<string>> __TagsColumn = ApiKeyWithExchangeGridMetadata.Columns.Tags;
    public IEnumerable<string> Tags { get; private set; } = default!;
    public IObservable<IEnumerable<string>> ObserveTags() => new PropertyObservable<IEnumerable<string>>(this, nameof(Tags), source => ((ApiKeyWithExchangeViewModel)source).Tags, true);

    private static readonly DisplayColumn<ApiKeyWithExchange, string, string> __PermissionsColumn = ApiKeyWithExchangeGridMetadata.Columns.Permissions;
    public string Permissions { get; private set; } = default!;
    public IObservable<string> ObservePermissions() => new PropertyObservable<string>(this, nameof(Permissions), source => ((ApiKeyWithExchangeViewModel)source).Permissions, true);

    private static readonly DisplayColumn<ApiKeyWithExchange, string, string> __ValidationResultColumn = ApiKeyWithExchangeGridMetadata.Columns.ValidationResult;
    public string ValidationResult { get; private set; } = default!;
    public IObservable<string> ObserveValidationResult() => new PropertyObservable<string>(this, nameof(ValidationResult), source => ((ApiKeyWithExchangeViewModel)source).ValidationResult, true);

    private static readonly DisplayColumn<ApiKeyWithExchange, string, DateTime?> __ExpiryColumn = ApiKeyWithExchangeGridMetadata.Columns.Expiry;
    public DateTime? Expiry { get; private set; } = default!;
    public IObservable<DateTime?> ObserveExpiry() => new PropertyObservable<DateTime?>(this, nameof(Expiry), source => ((ApiKeyWithExchangeViewModel)source).Expiry, true);

    private static readonly DisplayColumn<ApiKeyWithExchange, string, long?> __UserIdColumn = ApiKeyWithExchangeGridMetadata.Columns.UserId;
    public long? UserId { get; private set; } = default!;
    public IObservable<long?> ObserveUserId() => new PropertyObservable<long?>(this, nameof(UserId), source => ((ApiKeyWithExchangeViewModel)source).UserId, true);

    private static readonly DisplayColumn<ApiKeyWithExchange, string, string> __NameColumn = ApiKeyWithExchangeGridMetadata.Columns.Name;
    public string Name { get; private set; } = default!;
    public IObservable<string> ObserveName() => new PropertyObservable<string>(this, nameof(Name), source => ((ApiKeyWithExchangeViewModel)source).Name, true);

    private static readonly DisplayColumn<ApiKeyWithExchange, string, DateTime?> __CreatedColumn = ApiKeyWithExchangeGridMetadata.Columns.Created;
    public DateTime? Created { get; private set; } = default!;
    public IObservable<DateTime?> ObserveCreated() => new PropertyObservable<DateTime?>(this, nameof(Created), source => ((ApiKeyWithExchangeViewModel)source).Created, true);

    private static readonly DisplayColumn<ApiKeyWithExchange, string, bool?> __LastLoadedColumn = ApiKeyWithExchangeGridMetadata.Columns.LastLoaded;
    public bool? LastLoaded { get; private set; } = default!;
    public IObservable<bool?> ObserveLastLoaded() => new PropertyObservable<bool?>(this, nameof(LastLoaded), source => ((ApiKeyWithExchangeViewModel)source).LastLoaded, true);

    private static readonly DisplayColumn<ApiKeyWithExchange, string, SWExchangeLoadingStatus?> __LoadStatusColumn = ApiKeyWithExchangeGridMetadata.Columns.LoadStatus;
    public SWExchangeLoadingStatus? LoadStatus { get; private set; } = default!;
    public IObservable<SWExchangeLoadingStatus?> ObserveLoadStatus() => new PropertyObservable<SWExchangeLoadingStatus?>(this, nameof(LoadStatus), source => ((ApiKeyWithExchangeViewModel)source).LoadStatus, true);

    private static readonly DisplayColumn<ApiKeyWithExchange, string, int?> __OpenOrdersColumn = ApiKeyWithExchangeGridMetadata.Columns.OpenOrders;
    public int? OpenOrders { get; private set; } = default!;
    public IObservable<int?> ObserveOpenOrders() => new PropertyObservable<int?>(this, nameof(OpenOrders), source => ((ApiKeyWithExchangeViewModel)source).OpenOrders, true);

    private static readonly DisplayColumn<ApiKeyWithExchange, string, int?> __OpenPositionsColumn = ApiKeyWithExchangeGridMetadata.Columns.OpenPositions;
    public int? OpenPositions { get; private set; } = default!;
    public IObservable<int?> ObserveOpenPositions() => new PropertyObservable<int?>(this, nameof(OpenPositions), source => ((ApiKeyWithExchangeViewModel)source).OpenPositions, true);

    private static readonly DisplayColumn<ApiKeyWithExchange, string, string> __LoadErrorMessageColumn = ApiKeyWithExchangeGridMetadata.Columns.LoadErrorMessage;
    public string LoadErrorMessage { get; private set; } = default!;
    public IObservable<string> ObserveLoadErrorMessage() => new PropertyObservable<string>(this, nameof(LoadErrorMessage), source => ((ApiKeyWithExchangeViewModel)source).LoadErrorMessage, true);

    protected override void ApplyPresentationCore(
        RowPresentation<ApiKeyWithExchange, string> projection,
        bool replacedInstance)
    {
        base.ApplyPresentationCore(projection, replacedInstance);
        UniqueId = projection.GetProjectedValue(__UniqueIdColumn);
        ExchangeName = projection.GetProjectedValue(__ExchangeNameColumn);
        Account = projection.GetProjectedValue(__AccountColumn);
        ApiKeyIsValid = projection.GetProjectedValue(__ApiKeyIsValidColumn);
        Edit = projection.GetProjectedValue(__EditColumn);
        LoadUnload = projection.GetProjectedValue(__LoadUnloadColumn);
        ExchangeSite = projection.GetProjectedValue(__ExchangeSiteColumn);
        Description = projection.GetProjectedValue(__DescriptionColumn);
        Tags = projection.GetProjectedValue(__TagsColumn);
        Permissions = projection.GetProjectedValue(__PermissionsColumn);
        ValidationResult = projection.GetProjectedValue(__ValidationResultColumn);
        Expiry = projection.GetProjectedValue(__ExpiryColumn);
        UserId = projection.GetProjectedValue(__UserIdColumn);
        Name = projection.GetProjectedValue(__NameColumn);
        Created = projection.GetProjectedValue(__CreatedColumn);
        LastLoaded = projection.GetProjectedValue(__LastLoadedColumn);
        LoadStatus = projection.GetProjectedValue(__LoadStatusColumn);
        OpenOrders = projection.GetProjectedValue(__OpenOrdersColumn);
        OpenPositions = projection.GetProjectedValue(__OpenPositionsColumn);
        LoadErrorMessage = projection.GetProjectedValue(__LoadErrorMessageColumn);
    }
}
