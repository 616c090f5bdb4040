/*
 * Turns one row's projection from the virtualized exposure grid into typed, bindable properties
 * for that row. A set of static column descriptors, taken once from
 * SWExposureGridMetadata.Columns, is shared by every row instance. When the grid hands a row a
 * RowPresentation, ApplyPresentationCore first runs the base logic and then copies the projected
 * value of each column into the matching property. The ObserveX methods turn each property into an
 * IObservable, reading the current value through a selector on this instance. Adding or renaming a
 * column touches four places that must agree: the property, its ObserveX method and string, its
 * static column field, and its assignment.
 */
#nullable enable

using System;
using System.Reactive.Linq;
using VirtualGrid.Common;


namespace MITEVEX.ViewModels.ViewModels.Exposures;
/// <summary>
/// Row view model for one SWExposureDTO in the virtualized exposure grid, keyed by int. It holds no
/// logic of its own. Every displayed value is copied out of the row's projection in
/// ApplyPresentationCore, and each property has a matching ObserveX method for change tracking.
/// </summary>
public sealed class SWExposureDTOViewModel : VirtualizedRowViewModel<MITEVEX.Models.DTO.Private.SWExposureDTO, int>
{
	/// <summary>
	/// All setters are private, and in this class only ApplyPresentationCore assigns them. Outside
	/// code can read or observe a row's values but cannot set them.
	/// </summary>
	public int UniqueId { get; private set; }
	/// <summary>
	/// Exchange is declared nullable. It is filled only from __ExchangeColumn, so a row whose
	/// Exchange column projects nothing shows null here, and binding code and subscribers to
	/// ObserveExchange must accept a null value.
	/// </summary>
	public global::MITEVEX.WebService.Models.ExchangeName? Exchange { get; private set; }
	/// <summary>
	/// SymbolSW and SymbolExchange share the SymbolValue type but come from two different columns,
	/// __SymbolSWColumn and __SymbolExchangeColumn. Within one row the two can hold different
	/// values, or one can be null while the other is set.
	/// </summary>
	public MITEVEX.ViewModels.VirtualDataGrid.Models.SymbolValue? SymbolSW { get; private set; }
	/// <summary>
	/// Site is read from its own column with no reference to Exchange. Any agreement between a
	/// row's exchange and site comes from the projection, not from this class.
	/// </summary>
	public global::MITEVEX.WebService.Models.ExchangeSite? Site { get; private set; }
	/// <summary>
	/// Until the first projection is applied, the string properties (Coin, Classification,
	/// Underlying, AccountName, UserCurrency, AssetType, ApiKeyUniqueId) hold null even though they
	/// are declared non-nullable.
	/// </summary>
	public string Coin { get; private set; }
	/// <summary>
	/// DataType keeps its nullable marker in three places: this property, ObserveDataType's element
	/// type and the __DataTypeColumn type argument. Removing it from one place and not the others
	/// puts the generic arguments out of step.
	/// </summary>
	public global::MITEVEX.Models.EngineModels.SWDataType? DataType { get; private set; }
	public string Classification { get; private set; }
	/// <summary>
	/// Exposure figures come in pairs. Each plain property has a twin ending in Uc or UC that holds
	/// the user-currency figure. A column added for one side needs its twin added the same way:
	/// property, observer, column field and assignment.
	/// </summary>
	public MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue EffectiveExposure { get; private set; }
	/// <summary>
	/// Like Coin and Classification, Underlying is assigned directly from the projection with no
	/// check or trimming. It shows exactly the string the column yields.
	/// </summary>
	public string Underlying { get; private set; }
	/// <summary>
	/// EeFromWalletBalance is the base figure. Its user-currency twin is EeFromWalletBalanceUC,
	/// with an upper-case UC suffix, unlike most other twins.
	/// </summary>
	public MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue EeFromWalletBalance { get; private set; }
	/// <summary>
	/// EEFromNav pairs with EeFromNavUc. Each is read from its own column, and neither is computed
	/// from the other in this class.
	/// </summary>
	public MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue EEFromNav { get; private set; }
	public MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue EeFromWalletBalanceUC { get; private set; }
	/// <summary>
	/// Side is nullable and comes straight from __SideColumn. When the column projects no side, the
	/// property is null rather than any particular PositionSide member.
	/// </summary>
	public MITEVEX.Models.EngineModels.PositionSide? Side { get; private set; }
	/// <summary>
	/// EEFromUPnLUc is the user-currency twin of EeFromUPnL. Properties are declared in no grouped
	/// order, and that order has no effect, since each one is set by name in ApplyPresentationCore.
	/// </summary>
	public MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue EEFromUPnLUc { get; private set; }
	public MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue EeFromNavUc { get; private set; }
	/// <summary>
	/// EeFromPositions and EeFromPositionsUc are separate columns. Changing one projection does not
	/// touch the other unless the projection itself supplies both.
	/// </summary>
	public MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue EeFromPositions { get; private set; }
	public MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue EeFromPositionsUc { get; private set; }
	/// <summary>
	/// AccountName is copied as projected. Several rows can show the same account name, since row
	/// identity comes from the int key, not from this value.
	/// </summary>
	public string AccountName { get; private set; }
	public MITEVEX.ViewModels.VirtualDataGrid.Models.SymbolValue? SymbolExchange { get; private set; }
	/// <summary>
	/// UserCurrency is read from its own string column. The Uc and UC figures are not converted or
	/// labelled with it here, so any link between this string and those values comes from the
	/// projection.
	/// </summary>
	public string UserCurrency { get; private set; }
	/// <summary>
	/// EeFromUPnL is the base figure, with lower-case Ee. Its twin EEFromUPnLUc uses upper-case EE.
	/// </summary>
	public MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue EeFromUPnL { get; private set; }
	/// <summary>
	/// EffectiveExposureUc is the user-currency twin of EffectiveExposure. Both are read
	/// separately, so a view that shows them side by side reflects whatever the two columns yield
	/// on the same call.
	/// </summary>
	public MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue EffectiveExposureUc { get; private set; }
	/// <summary>
	/// Perc_EE is not derived from EffectiveExposure or any other property here. It is copied from
	/// __Perc_EEColumn as is: a projected 12.5m becomes 12.5m, with no scaling.
	/// </summary>
	public decimal? Perc_EE { get; private set; }
	/// <summary>
	/// AssetType is a free string read from its column. This class applies no set of allowed
	/// values.
	/// </summary>
	public string AssetType { get; private set; }
	/// <summary>
	/// ApiKeyUniqueId is a string column and is separate from the int UniqueId. The two are read
	/// from different columns and are not checked against each other.
	/// </summary>
	public string ApiKeyUniqueId { get; private set; }

    /// <summary>
    /// Each ObserveX call builds a new PropertyObservable, so two calls give two separate
    /// observables. The property is named by a string that must match the member exactly. If a
    /// property is renamed and the string is not, the selector lambda still compiles but the string
    /// names a member the class no longer has.
    /// </summary>
    public global::System.IObservable<int> ObserveUniqueId()
    {
        // The selector receives its source without this class's type and casts it back. Because
        // this same instance is passed as the source, the cast matches. The final true argument is
        // passed the same way by every ObserveX method in this class.
        return new global::ReactiveUI.Binding.Observables.PropertyObservable<int>(this, "UniqueId", source => ((global::MITEVEX.ViewModels.ViewModels.Exposures.SWExposureDTOViewModel)source).UniqueId, true);
    }

    public global::System.IObservable<global::MITEVEX.WebService.Models.ExchangeName?> ObserveExchange()
    {
        // The element type ExchangeName? must match the Exchange property exactly. The selector
        // returns the property, so a type mismatch would stop this line from compiling.
        return new global::ReactiveUI.Binding.Observables.PropertyObservable<global::MITEVEX.WebService.Models.ExchangeName?>(this, "Exchange", source => ((global::MITEVEX.ViewModels.ViewModels.Exposures.SWExposureDTOViewModel)source).Exchange, true);
    }

    public global::System.IObservable<global::MITEVEX.ViewModels.VirtualDataGrid.Models.SymbolValue?> ObserveSymbolSW()
    {
        // ObserveSymbolSW and ObserveSymbolExchange return observables of the same SymbolValue?
        // type. Because only the string and the selector tell them apart, swapping either one
        // would still compile but observe the wrong column.
        return new global::ReactiveUI.Binding.Observables.PropertyObservable<global::MITEVEX.ViewModels.VirtualDataGrid.Models.SymbolValue?>(this, "SymbolSW", source => ((global::MITEVEX.ViewModels.ViewModels.Exposures.SWExposureDTOViewModel)source).SymbolSW, true);
    }

    public global::System.IObservable<global::MITEVEX.WebService.Models.ExchangeSite?> ObserveSite()
    {
        return new global::ReactiveUI.Binding.Observables.PropertyObservable<global::MITEVEX.WebService.Models.ExchangeSite?>(this, "Site", source => ((global::MITEVEX.ViewModels.ViewModels.Exposures.SWExposureDTOViewModel)source).Site, true);
    }

    public global::System.IObservable<string> ObserveCoin()
    {
        // The element type is the non-nullable string, yet the selector returns Coin unchanged.
        // Subscribers therefore see whatever value Coin holds at the time it is read.
        return new global::ReactiveUI.Binding.Observables.PropertyObservable<string>(this, "Coin", source => ((global::MITEVEX.ViewModels.ViewModels.Exposures.SWExposureDTOViewModel)source).Coin, true);
    }

    public global::System.IObservable<global::MITEVEX.Models.EngineModels.SWDataType?> ObserveDataType()
    {
        return new global::ReactiveUI.Binding.Observables.PropertyObservable<global::MITEVEX.Models.EngineModels.SWDataType?>(this, "DataType", source => ((global::MITEVEX.ViewModels.ViewModels.Exposures.SWExposureDTOViewModel)source).DataType, true);
    }

    public global::System.IObservable<string> ObserveClassification()
    {
        return new global::ReactiveUI.Binding.Observables.PropertyObservable<string>(this, "Classification", source => ((global::MITEVEX.ViewModels.ViewModels.Exposures.SWExposureDTOViewModel)source).Classification, true);
    }

    public global::System.IObservable<global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> ObserveEffectiveExposure()
    {
        // A view that shows both currencies needs two subscriptions, ObserveEffectiveExposure and
        // ObserveEffectiveExposureUc. Each call returns a new observable that tracks only its own
        // property.
        return new global::ReactiveUI.Binding.Observables.PropertyObservable<global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue>(this, "EffectiveExposure", source => ((global::MITEVEX.ViewModels.ViewModels.Exposures.SWExposureDTOViewModel)source).EffectiveExposure, true);
    }

    public global::System.IObservable<string> ObserveUnderlying()
    {
        return new global::ReactiveUI.Binding.Observables.PropertyObservable<string>(this, "Underlying", source => ((global::MITEVEX.ViewModels.ViewModels.Exposures.SWExposureDTOViewModel)source).Underlying, true);
    }

    public global::System.IObservable<global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> ObserveEeFromWalletBalance()
    {
        return new global::ReactiveUI.Binding.Observables.PropertyObservable<global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue>(this, "EeFromWalletBalance", source => ((global::MITEVEX.ViewModels.ViewModels.Exposures.SWExposureDTOViewModel)source).EeFromWalletBalance, true);
    }

    public global::System.IObservable<global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> ObserveEEFromNav()
    {
        // Casing is not uniform across these names. EEFromNav sits next to EeFromNavUc, and
        // EeFromWalletBalanceUC next to EeFromPositionsUc. Copy the string from the property
        // declaration rather than retyping it.
        return new global::ReactiveUI.Binding.Observables.PropertyObservable<global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue>(this, "EEFromNav", source => ((global::MITEVEX.ViewModels.ViewModels.Exposures.SWExposureDTOViewModel)source).EEFromNav, true);
    }

    public global::System.IObservable<global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> ObserveEeFromWalletBalanceUC()
    {
        // The method name ObserveEeFromWalletBalanceUC also carries the upper-case UC, so callers
        // must use that exact casing, unlike ObserveEeFromNavUc.
        return new global::ReactiveUI.Binding.Observables.PropertyObservable<global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue>(this, "EeFromWalletBalanceUC", source => ((global::MITEVEX.ViewModels.ViewModels.Exposures.SWExposureDTOViewModel)source).EeFromWalletBalanceUC, true);
    }

    public global::System.IObservable<global::MITEVEX.Models.EngineModels.PositionSide?> ObserveSide()
    {
        // Side is nullable, so this observable can emit null for a row whose Side column projects
        // nothing.
        return new global::ReactiveUI.Binding.Observables.PropertyObservable<global::MITEVEX.Models.EngineModels.PositionSide?>(this, "Side", source => ((global::MITEVEX.ViewModels.ViewModels.Exposures.SWExposureDTOViewModel)source).Side, true);
    }

    public global::System.IObservable<global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> ObserveEEFromUPnLUc()
    {
        // The string keeps the capital EE of EEFromUPnLUc, while its base-currency twin is
        // EeFromUPnL.
        return new global::ReactiveUI.Binding.Observables.PropertyObservable<global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue>(this, "EEFromUPnLUc", source => ((global::MITEVEX.ViewModels.ViewModels.Exposures.SWExposureDTOViewModel)source).EEFromUPnLUc, true);
    }

    public global::System.IObservable<global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> ObserveEeFromNavUc()
    {
        return new global::ReactiveUI.Binding.Observables.PropertyObservable<global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue>(this, "EeFromNavUc", source => ((global::MITEVEX.ViewModels.ViewModels.Exposures.SWExposureDTOViewModel)source).EeFromNavUc, true);
    }

    public global::System.IObservable<global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> ObserveEeFromPositions()
    {
        // ObserveEeFromPositions and ObserveEeFromPositionsUc both emit CurrencyValue. Nothing in
        // the type tells the base figure from the user-currency figure.
        return new global::ReactiveUI.Binding.Observables.PropertyObservable<global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue>(this, "EeFromPositions", source => ((global::MITEVEX.ViewModels.ViewModels.Exposures.SWExposureDTOViewModel)source).EeFromPositions, true);
    }

    public global::System.IObservable<global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> ObserveEeFromPositionsUc()
    {
        return new global::ReactiveUI.Binding.Observables.PropertyObservable<global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue>(this, "EeFromPositionsUc", source => ((global::MITEVEX.ViewModels.ViewModels.Exposures.SWExposureDTOViewModel)source).EeFromPositionsUc, true);
    }

    public global::System.IObservable<string> ObserveAccountName()
    {
        return new global::ReactiveUI.Binding.Observables.PropertyObservable<string>(this, "AccountName", source => ((global::MITEVEX.ViewModels.ViewModels.Exposures.SWExposureDTOViewModel)source).AccountName, true);
    }

    public global::System.IObservable<global::MITEVEX.ViewModels.VirtualDataGrid.Models.SymbolValue?> ObserveSymbolExchange()
    {
        // SymbolExchange is observed through its own string and selector, independently of
        // SymbolSW.
        return new global::ReactiveUI.Binding.Observables.PropertyObservable<global::MITEVEX.ViewModels.VirtualDataGrid.Models.SymbolValue?>(this, "SymbolExchange", source => ((global::MITEVEX.ViewModels.ViewModels.Exposures.SWExposureDTOViewModel)source).SymbolExchange, true);
    }

    public global::System.IObservable<string> ObserveUserCurrency()
    {
        return new global::ReactiveUI.Binding.Observables.PropertyObservable<string>(this, "UserCurrency", source => ((global::MITEVEX.ViewModels.ViewModels.Exposures.SWExposureDTOViewModel)source).UserCurrency, true);
    }

    public global::System.IObservable<global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> ObserveEeFromUPnL()
    {
        // The string here is EeFromUPnL with lower-case Ee, which differs from EEFromUPnLUc in
        // ObserveEEFromUPnLUc. Each string must match its own property.
        return new global::ReactiveUI.Binding.Observables.PropertyObservable<global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue>(this, "EeFromUPnL", source => ((global::MITEVEX.ViewModels.ViewModels.Exposures.SWExposureDTOViewModel)source).EeFromUPnL, true);
    }

    public global::System.IObservable<global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> ObserveEffectiveExposureUc()
    {
        // ObserveEffectiveExposureUc, together with ObserveEffectiveExposure, completes the pair
        // for the effective exposure figure.
        return new global::ReactiveUI.Binding.Observables.PropertyObservable<global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue>(this, "EffectiveExposureUc", source => ((global::MITEVEX.ViewModels.ViewModels.Exposures.SWExposureDTOViewModel)source).EffectiveExposureUc, true);
    }

    /// <summary>
    /// Perc_EE is nullable, so observers receive null whenever its column projects no value.
    /// </summary>
    public global::System.IObservable<decimal?> ObservePerc_EE()
    {
        return new global::ReactiveUI.Binding.Observables.PropertyObservable<decimal?>(this, "Perc_EE", source => ((global::MITEVEX.ViewModels.ViewModels.Exposures.SWExposureDTOViewModel)source).Perc_EE, true);
    }

    public global::System.IObservable<string> ObserveAssetType()
    {
        // AssetType is observed as a plain string, and no filtering of values happens here.
        return new global::ReactiveUI.Binding.Observables.PropertyObservable<string>(this, "AssetType", source => ((global::MITEVEX.ViewModels.ViewModels.Exposures.SWExposureDTOViewModel)source).AssetType, true);
    }

    public global::System.IObservable<string> ObserveApiKeyUniqueId()
    {
        // ObserveApiKeyUniqueId emits strings, while ObserveUniqueId emits ints. They observe two
        // unrelated properties despite the similar names.
        return new global::ReactiveUI.Binding.Observables.PropertyObservable<string>(this, "ApiKeyUniqueId", source => ((global::MITEVEX.ViewModels.ViewModels.Exposures.SWExposureDTOViewModel)source).ApiKeyUniqueId, true);
    }

    /// <summary>
    /// The column descriptors are resolved once per type from SWExposureGridMetadata.Columns and
    /// shared by every row instance. The third type argument of each DisplayColumn is the
    /// property's type. It must stay in step with the type argument passed to GetProjectedValue for
    /// that column in ApplyPresentationCore.
    /// </summary>
    private static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.Models.DTO.Private.SWExposureDTO, int, int> __UniqueIdColumn
        = global::MITEVEX.ViewModels.ViewModels.Exposures.SWExposureGridMetadata.Columns.UniqueId;

    /// <summary>
    /// These static readonly fields are set before ApplyPresentationCore first reads any of them.
    /// SWExposureGridMetadata.Columns must therefore already expose Exchange and the other members
    /// when the type is first used by a row.
    /// </summary>
    private static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.Models.DTO.Private.SWExposureDTO, int, global::MITEVEX.WebService.Models.ExchangeName?> __ExchangeColumn
        = global::MITEVEX.ViewModels.ViewModels.Exposures.SWExposureGridMetadata.Columns.Exchange;

    private static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.Models.DTO.Private.SWExposureDTO, int, global::MITEVEX.ViewModels.VirtualDataGrid.Models.SymbolValue?> __SymbolSWColumn
        = global::MITEVEX.ViewModels.ViewModels.Exposures.SWExposureGridMetadata.Columns.SymbolSW;

    private static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.Models.DTO.Private.SWExposureDTO, int, global::MITEVEX.WebService.Models.ExchangeSite?> __SiteColumn
        = global::MITEVEX.ViewModels.ViewModels.Exposures.SWExposureGridMetadata.Columns.Site;

    /// <summary>
    /// Coin, Classification, Underlying, AccountName, UserCurrency, AssetType and ApiKeyUniqueId
    /// all use string as the third type argument. Each is matched by a
    /// GetProjectedValue&lt;string&gt; call below.
    /// </summary>
    private static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.Models.DTO.Private.SWExposureDTO, int, string> __CoinColumn
        = global::MITEVEX.ViewModels.ViewModels.Exposures.SWExposureGridMetadata.Columns.Coin;

    private static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.Models.DTO.Private.SWExposureDTO, int, global::MITEVEX.Models.EngineModels.SWDataType?> __DataTypeColumn
        = global::MITEVEX.ViewModels.ViewModels.Exposures.SWExposureGridMetadata.Columns.DataType;

    private static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.Models.DTO.Private.SWExposureDTO, int, string> __ClassificationColumn
        = global::MITEVEX.ViewModels.ViewModels.Exposures.SWExposureGridMetadata.Columns.Classification;

    /// <summary>
    /// __EffectiveExposureColumn and __EffectiveExposureUcColumn are separate metadata members.
    /// Reordering or removing one does not affect the other.
    /// </summary>
    private static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.Models.DTO.Private.SWExposureDTO, int, global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> __EffectiveExposureColumn
        = global::MITEVEX.ViewModels.ViewModels.Exposures.SWExposureGridMetadata.Columns.EffectiveExposure;

    private static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.Models.DTO.Private.SWExposureDTO, int, string> __UnderlyingColumn
        = global::MITEVEX.ViewModels.ViewModels.Exposures.SWExposureGridMetadata.Columns.Underlying;

    private static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.Models.DTO.Private.SWExposureDTO, int, global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> __EeFromWalletBalanceColumn
        = global::MITEVEX.ViewModels.ViewModels.Exposures.SWExposureGridMetadata.Columns.EeFromWalletBalance;

    /// <summary>
    /// The field name, the metadata member and the property all use the EEFromNav casing. A rename
    /// has to change the property, the ObserveEEFromNav string, this field and Columns.EEFromNav
    /// together.
    /// </summary>
    private static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.Models.DTO.Private.SWExposureDTO, int, global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> __EEFromNavColumn
        = global::MITEVEX.ViewModels.ViewModels.Exposures.SWExposureGridMetadata.Columns.EEFromNav;

    /// <summary>
    /// The UC casing also appears here in the field name and in Columns.EeFromWalletBalanceUC,
    /// matching the property exactly.
    /// </summary>
    private static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.Models.DTO.Private.SWExposureDTO, int, global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> __EeFromWalletBalanceUCColumn
        = global::MITEVEX.ViewModels.ViewModels.Exposures.SWExposureGridMetadata.Columns.EeFromWalletBalanceUC;

    private static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.Models.DTO.Private.SWExposureDTO, int, global::MITEVEX.Models.EngineModels.PositionSide?> __SideColumn
        = global::MITEVEX.ViewModels.ViewModels.Exposures.SWExposureGridMetadata.Columns.Side;

    /// <summary>
    /// The metadata member Columns.EEFromUPnLUc keeps the upper-case EE, like its property. The
    /// base twin's column uses EeFromUPnL.
    /// </summary>
    private static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.Models.DTO.Private.SWExposureDTO, int, global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> __EEFromUPnLUcColumn
        = global::MITEVEX.ViewModels.ViewModels.Exposures.SWExposureGridMetadata.Columns.EEFromUPnLUc;

    private static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.Models.DTO.Private.SWExposureDTO, int, global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> __EeFromNavUcColumn
        = global::MITEVEX.ViewModels.ViewModels.Exposures.SWExposureGridMetadata.Columns.EeFromNavUc;

    private static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.Models.DTO.Private.SWExposureDTO, int, global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> __EeFromPositionsColumn
        = global::MITEVEX.ViewModels.ViewModels.Exposures.SWExposureGridMetadata.Columns.EeFromPositions;

    private static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.Models.DTO.Private.SWExposureDTO, int, global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> __EeFromPositionsUcColumn
        = global::MITEVEX.ViewModels.ViewModels.Exposures.SWExposureGridMetadata.Columns.EeFromPositionsUc;

    private static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.Models.DTO.Private.SWExposureDTO, int, string> __AccountNameColumn
        = global::MITEVEX.ViewModels.ViewModels.Exposures.SWExposureGridMetadata.Columns.AccountName;

    /// <summary>
    /// SymbolExchange and SymbolSW each have their own column descriptor of the same type. A column
    /// swap in the metadata would pass the compiler unnoticed.
    /// </summary>
    private static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.Models.DTO.Private.SWExposureDTO, int, global::MITEVEX.ViewModels.VirtualDataGrid.Models.SymbolValue?> __SymbolExchangeColumn
        = global::MITEVEX.ViewModels.ViewModels.Exposures.SWExposureGridMetadata.Columns.SymbolExchange;

    private static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.Models.DTO.Private.SWExposureDTO, int, string> __UserCurrencyColumn
        = global::MITEVEX.ViewModels.ViewModels.Exposures.SWExposureGridMetadata.Columns.UserCurrency;

    private static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.Models.DTO.Private.SWExposureDTO, int, global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> __EeFromUPnLColumn
        = global::MITEVEX.ViewModels.ViewModels.Exposures.SWExposureGridMetadata.Columns.EeFromUPnL;

    private static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.Models.DTO.Private.SWExposureDTO, int, global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue> __EffectiveExposureUcColumn
        = global::MITEVEX.ViewModels.ViewModels.Exposures.SWExposureGridMetadata.Columns.EffectiveExposureUc;

    /// <summary>
    /// This is the only column typed decimal?, and its GetProjectedValue call below must use
    /// decimal? as well.
    /// </summary>
    private static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.Models.DTO.Private.SWExposureDTO, int, decimal?> __Perc_EEColumn
        = global::MITEVEX.ViewModels.ViewModels.Exposures.SWExposureGridMetadata.Columns.Perc_EE;

    private static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.Models.DTO.Private.SWExposureDTO, int, string> __AssetTypeColumn
        = global::MITEVEX.ViewModels.ViewModels.Exposures.SWExposureGridMetadata.Columns.AssetType;

    /// <summary>
    /// This is the last descriptor. A new column needs its field added here, alongside its
    /// property, its ObserveX method and its assignment at the end of ApplyPresentationCore.
    /// </summary>
    private static readonly global::VirtualGrid.Common.DisplayColumn<global::MITEVEX.Models.DTO.Private.SWExposureDTO, int, string> __ApiKeyUniqueIdColumn
        = global::MITEVEX.ViewModels.ViewModels.Exposures.SWExposureGridMetadata.Columns.ApiKeyUniqueId;

    /// <summary>
    /// Called with each new projection for this row. Every property is overwritten on every call.
    /// replacedInstance is only passed on to the base class and does not change which values are
    /// read here.
    /// </summary>
    protected override void ApplyPresentationCore(
        global::VirtualGrid.Common.RowPresentation<global::MITEVEX.Models.DTO.Private.SWExposureDTO, int> projection,
        bool replacedInstance)
    {
        // The base implementation runs before any property here is reassigned, so anything it
        // reads from this row still holds the previous values.
        base.ApplyPresentationCore(projection, replacedInstance);

        // Each line reads one column on its own, and no assignment depends on another, so their
        // order carries no meaning. The properties still change one at a time, so anything reading
        // the row partway through sees new values next to old ones.
        UniqueId = projection.GetProjectedValue<int>(__UniqueIdColumn);
        // Exchange is read with the nullable type argument, so a missing value comes through as
        // null rather than a default.
        Exchange = projection.GetProjectedValue<global::MITEVEX.WebService.Models.ExchangeName?>(__ExchangeColumn);
        SymbolSW = projection.GetProjectedValue<global::MITEVEX.ViewModels.VirtualDataGrid.Models.SymbolValue?>(__SymbolSWColumn);
        Site = projection.GetProjectedValue<global::MITEVEX.WebService.Models.ExchangeSite?>(__SiteColumn);
        // Coin takes the projected string as is. Under #nullable enable its declared type is
        // non-nullable, but no check guards this assignment.
        Coin = projection.GetProjectedValue<string>(__CoinColumn);
        DataType = projection.GetProjectedValue<global::MITEVEX.Models.EngineModels.SWDataType?>(__DataTypeColumn);
        Classification = projection.GetProjectedValue<string>(__ClassificationColumn);
        // EffectiveExposure is assigned here, while its twin EffectiveExposureUc is assigned near
        // the end. Between those two lines the base and user-currency figures can come from
        // different projections.
        EffectiveExposure = projection.GetProjectedValue<global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue>(__EffectiveExposureColumn);
        Underlying = projection.GetProjectedValue<string>(__UnderlyingColumn);
        EeFromWalletBalance = projection.GetProjectedValue<global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue>(__EeFromWalletBalanceColumn);
        // The EEFromNav casing has to match the property and the field here too.
        EEFromNav = projection.GetProjectedValue<global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue>(__EEFromNavColumn);
        EeFromWalletBalanceUC = projection.GetProjectedValue<global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue>(__EeFromWalletBalanceUCColumn);
        // Side uses PositionSide? as its type argument, which matches both the property and
        // __SideColumn.
        Side = projection.GetProjectedValue<global::MITEVEX.Models.EngineModels.PositionSide?>(__SideColumn);
        EEFromUPnLUc = projection.GetProjectedValue<global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue>(__EEFromUPnLUcColumn);
        EeFromNavUc = projection.GetProjectedValue<global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue>(__EeFromNavUcColumn);
        EeFromPositions = projection.GetProjectedValue<global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue>(__EeFromPositionsColumn);
        EeFromPositionsUc = projection.GetProjectedValue<global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue>(__EeFromPositionsUcColumn);
        AccountName = projection.GetProjectedValue<string>(__AccountNameColumn);
        // SymbolExchange and SymbolSW are assigned on separate lines, each from its own column.
        SymbolExchange = projection.GetProjectedValue<global::MITEVEX.ViewModels.VirtualDataGrid.Models.SymbolValue?>(__SymbolExchangeColumn);
        UserCurrency = projection.GetProjectedValue<string>(__UserCurrencyColumn);
        EeFromUPnL = projection.GetProjectedValue<global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue>(__EeFromUPnLColumn);
        EffectiveExposureUc = projection.GetProjectedValue<global::MITEVEX.ViewModels.VirtualDataGrid.Models.CurrencyValue>(__EffectiveExposureUcColumn);
        // Perc_EE is stored exactly as the projection yields it, with no rounding or scaling
        // applied.
        Perc_EE = projection.GetProjectedValue<decimal?>(__Perc_EEColumn);
        AssetType = projection.GetProjectedValue<string>(__AssetTypeColumn);
        // This is the last assignment. Once the method returns, every property reflects this
        // projection and no earlier value remains.
        ApiKeyUniqueId = projection.GetProjectedValue<string>(__ApiKeyUniqueIdColumn);
    }
}
