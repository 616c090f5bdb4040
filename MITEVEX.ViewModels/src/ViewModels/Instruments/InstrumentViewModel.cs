using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.VirtualDataGrid.Models;
using MITEVEX.WebService.Models;
using Extensions = MITEVEX.Models.DTO.Private.Extensions;

namespace MITEVEX.ViewModels.ViewModels.Instruments;

public partial class InstrumentViewModel:ViewModelBase
{
    /// <summary>
    /// Wraps one instrument for display. Account instances also carry the API key, margin and hedge
    /// settings, and leverage, which Update refreshes.
    /// </summary>
    private readonly IFavouriteInstrumentsService _favouriteInstrumentsService;
    private readonly SWInstrumentDTO _favouriteInstrument;
    private readonly Func<Exception, Task> _logError;
    private bool _applyingFavouriteState;
    
    [ObservableProperty]
    private bool _isFavourite;
    
    [ObservableProperty] 
    public partial bool IsActiveInterest { get; set; }

    [ObservableProperty] 
    private bool _isHedgeMode;
    
    [ObservableProperty]
    public partial MarginMode MarginMode { get; set; }
    
    [ObservableProperty]
    public partial PositionMode PositionMode { get; set; }

    [ObservableProperty]
    private decimal? _isolatedMarginLeverage;
    
    [ObservableProperty]
    private decimal? _crossMarginLeverage;
    
    public AdjustmentLevel MarginModeAdjustmentLevel { get; private set; }
    
    public AdjustmentLevel CrossMarginLeverageAdjustmentLevel { get; private set; }
    
    public AdjustmentLevel IsolatedMarginLeverageAdjustmentLevel { get; private set; }
    
    public bool CanAdjustHedgeMode { get; private set; } 
    
    public bool IsNotTradeableOnAccount { get; private set; }

    [ObservableProperty]
    public partial decimal? LeverageSelected { get; set; }

    public bool IsAccountInstrument { get; private set; }
    
    [ObservableProperty]
    public partial string? SymbolSW { get; private set; }

    [ObservableProperty]
    public partial string? SymbolExchange { get; private set; }

    [ObservableProperty]
    public partial InstrumentKind InstrumentKind { get; private set; }

    [ObservableProperty] 
    public partial ExchangeName ExchangeName { get; private set; }

    [ObservableProperty]
    public partial ExchangeSite Site { get; private set; }

    [ObservableProperty] 
    public partial SWInstrumentDTO? Instrument { get; private set; }

    [ObservableProperty]
    public partial ApiKeyDTO? ApiKey { get; private set; }

    [ObservableProperty]
    public partial AccountSymbolDisplayValue AccountSymbolDisplay { get; private set; }

    [ObservableProperty]
    public partial SymbolDisplayValue SymbolDisplay { get; private set; }

    public AccountInstrumentDTO? AccountInstrument { get; set; }

    /// <summary>
    /// Constructor for adding instrument from Public Instruments tab
    /// </summary>
    /// <param name="instrument"></param>
    /// <param name="favouriteInstrumentsService"></param>
    public InstrumentViewModel(SWInstrumentDTO instrument, IFavouriteInstrumentsService favouriteInstrumentsService) :
        this(instrument, favouriteInstrumentsService,
            ex => GlobalServices.Logger.Error(ex, ".ctor"))
    {
    }

    /// <summary>
    /// Constructor for adding instrument from Public Instruments tab, with an injected error logger.
    /// </summary>
    /// <param name="instrument">The instrument view model wraps.</param>
    /// <param name="favouriteInstrumentsService">Service used to persist favourite changes.</param>
    /// <param name="logError">Logger invoked when a favourite persistence call throws.</param>
    internal InstrumentViewModel(SWInstrumentDTO instrument, IFavouriteInstrumentsService favouriteInstrumentsService,
        Func<Exception, Task> logError)
    {
        _favouriteInstrumentsService = favouriteInstrumentsService;
        // Kept apart from Instrument. Update can replace Instrument, but favourite add and remove
        // calls always send the instance given here.
        _favouriteInstrument = instrument;
        _logError = logError;
        Instrument = instrument;
        SymbolSW = instrument.SymbolSW;
        SymbolExchange = instrument.SymbolExchange;
        SymbolDisplay = SymbolDisplayValue.From(instrument, instrument.SymbolSW, null);
        AccountSymbolDisplay = AccountSymbolDisplayValue.From(instrument, instrument.SymbolSW);
        ExchangeName = instrument.ExchangeName;
        Site = instrument.ExchangeSite;
        InstrumentKind = instrument.InstrumentKind;
    }

    /// <summary>
    /// Applies a new favourite value as reported by the service without persisting it back.
    /// This is used to honour the service's authoritative state, which may differ from the requested value.
    /// </summary>
    /// <param name="value">The authoritative favourite state.</param>
    internal void ApplyFavouriteState(bool value)
    {
        // Restoring the earlier flag, rather than clearing it, keeps suppression on when this runs
        // inside another apply. The finally block restores the flag even if a change handler
        // throws.
        var wasApplying = _applyingFavouriteState;
        _applyingFavouriteState = true;
        try { IsFavourite = value; }
        finally { _applyingFavouriteState = wasApplying; }
    }

    /// <summary>
    /// Persists the favourite flag by forwarding the change to the favourite instruments service.
    /// </summary>
    /// <param name="value">The requested favourite state.</param>
    private async Task PersistFavouriteAsync(bool value)
    {
        // Errors are logged, not rethrown, because the caller discards this task. IsFavourite
        // keeps the requested value even when the service call fails.
        try
        {
            if (value)
            {
                await _favouriteInstrumentsService.AddFavourite(_favouriteInstrument);
            }
            else
            {
                await _favouriteInstrumentsService.RemoveFavourite(_favouriteInstrument);
            }
        }
        catch (Exception ex)
        {
            // A throwing logger is swallowed too, so neither service nor logger exceptions escape
            // this method's task.
            try { await _logError(ex); }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Constructor for adding instrument from Account Instruments tab
    /// </summary>
    /// <param name="accountInstrument"></param>
    /// <param name="apiKey"></param>
    public InstrumentViewModel(AccountInstrumentDTO accountInstrument, ApiKeyDTO apiKey,
        IFavouriteInstrumentsService favouriteInstrumentsService) : this(accountInstrument, favouriteInstrumentsService)
    {
        // The chained constructor has already run, so the values below override what it set from
        // the public instrument.
        IsAccountInstrument = true;
        AccountInstrument = accountInstrument;
        // This must be set before the Update call below, which reads ApiKey for the account name
        // in AccountSymbolDisplay.
        ApiKey = apiKey;
        IsNotTradeableOnAccount = !accountInstrument.AccountInstrumentTradeable;
        // Replaces the chained constructor's display value with one that also takes the key's
        // unique id.
        SymbolDisplay = SymbolDisplayValue.From(accountInstrument, accountInstrument.SymbolSW, accountInstrument.ApiKeyUniqueId);
        
        Update(accountInstrument);
    }

    public void Update(SWInstrumentDTO instument)
    {
        Instrument = instument;
    }
    
    public void Update(AccountInstrumentDTO accountInstrument)
    {
        IsHedgeMode = accountInstrument.HedgeMode;
        PositionMode = accountInstrument.PositionMode;
        MarginMode = accountInstrument.MarginMode;
        MarginModeAdjustmentLevel = accountInstrument.MarginModeAdjustmentLevel;
        CrossMarginLeverage = accountInstrument.CrossMarginLeverage;
        IsolatedMarginLeverage = accountInstrument.IsolatedMarginLeverage;
        CrossMarginLeverageAdjustmentLevel = accountInstrument.CrossMarginLeverageAdjustmentLevel;
        IsolatedMarginLeverageAdjustmentLevel = accountInstrument.IsolatedMarginLeverageAdjustmentLevel;
        CanAdjustHedgeMode = accountInstrument.CanAdjustHedgeMode;
        // Taken from the DTO for its own margin mode, the same mode assigned to MarginMode above.
        LeverageSelected = accountInstrument.GetLeverageForCurrentMarginMode();
        AccountSymbolDisplay = AccountSymbolDisplayValue.From(accountInstrument, ApiKey?.AccountName);
        // The cast selects the SWInstrumentDTO overload. Without it, this call would resolve to
        // this method and recurse without end.
        Update((SWInstrumentDTO)accountInstrument);
    }
    
    /// <summary>
    /// Sets the is favourite property, queueing a persistence call unless suppressed by <see cref="ApplyFavouriteState"/>.
    /// </summary>
    /// <remarks>
    /// The persistence is fire-and-forget so observable property change notifications raised externally still complete
    /// even if the remote service is unreachable.
    /// </remarks>
    /// <param name="value">True if the user wants to make the instrument a favourite, false otherwise.</param>
    partial void OnIsFavouriteChanged(bool value)
    {
        // ApplyFavouriteState sets this flag, so state that came from the service is not sent back
        // to it.
        if (_applyingFavouriteState)
        {
            return;
        }

        // Not awaited, so the setter returns at once. PersistFavouriteAsync handles its own
        // exceptions, so the discarded task carries none.
        _ = PersistFavouriteAsync(value);
    }
}
