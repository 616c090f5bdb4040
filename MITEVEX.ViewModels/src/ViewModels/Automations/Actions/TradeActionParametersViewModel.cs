/*
 * Shows the parameters of a trade automation, either a single order or an execution algo, and
 * derives order and minimum figures in the user's base currency. Each of the three constructors
 * copies side, symbol, exchange and volume from its input, wires the reactive pipelines through
 * SetUpObservables and subscribes to engine settings changes. The instrument lookup fills the
 * minimums and starts a BBO subscription. Settings and BBO callbacks push into subjects that are
 * sampled once a second and bound to UserCurrency and BestBid, and those two properties drive the
 * converted figures. GetTradeAction builds a new TradeAction from copies of the parameters, and
 * Dispose removes the callbacks and pipelines.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.DTO.Settings;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Automations;
using MITEVEX.Models.EngineModels.Automations.Actions.CreationParameters;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.UIModels;
using MITEVEX.Utilities;
using static MITEVEX.ViewModels.Services.DesktopServices;
using MITEVEX.ViewModels.ViewModels.Instruments;
using MITEVEX.ViewModels.ViewModels.Automations.Actions;
using MITEVEX.ViewModels.VirtualDataGrid.Models;
using MITEVEX.WebService.Models;
using MITEVEX.Core.Utilities;

namespace MITEVEX.ViewModels.ViewModels.Automations.Actions;
using ReactiveUI;

public partial class TradeActionParametersViewModel : ActionParametersViewModelBase
{
  /// <summary>
  /// Set only when the instrument stream delivers an AccountInstrumentDTO. GetTradeAction throws
  /// while it is still null.
  /// </summary>
  private MITEVEX.Models.DTO.Private.AccountInstrumentDTO _accountInstrument;
  /// <summary>
  /// Set from the first non-null instrument. Both conversion methods return null until it is set,
  /// and Dispose needs it to remove the BBO callback.
  /// </summary>
  private MITEVEX.Models.DTO.Public.SWInstrumentDTO _instrument;
  private readonly ITheCurrencyConverter _currencyConverter;
  /// <summary>
  /// Owns every pipeline subscription made in SetUpObservables, so one Dispose call tears them all
  /// down.
  /// </summary>
  private readonly CompositeDisposable _disposables = new CompositeDisposable();
  /// <summary>
  /// Bridges the Task-returning settings callback into the sampled pipeline that feeds
  /// UserCurrency.
  /// </summary>
  private readonly Subject<MITEVEX.Models.DTO.Settings.EngineSettingsDTO> _engineSettingsSubject = new Subject<MITEVEX.Models.DTO.Settings.EngineSettingsDTO>();
  /// <summary>
  /// Bridges the Task-returning BBO callback into the sampled pipeline that feeds BestBid.
  /// </summary>
  private readonly Subject<MITEVEX.Models.DTO.Public.BBODTO> _bboSubject = new Subject<MITEVEX.Models.DTO.Public.BBODTO>();

  public TradeActionParametersViewModel(PlaceOrderActionParameters placeOrderActionParameters, ITheCurrencyConverter currencyConverter)
    : base(placeOrderActionParameters)
  {
    _currencyConverter = currencyConverter;
    // The pipelines are attached before any property is assigned, so the values assigned below,
    // such as OrderVolume, already flow into the conversions.
    SetUpObservables(placeOrderActionParameters.GetDisplaySymbol(), placeOrderActionParameters.Account.ExchangeName, placeOrderActionParameters.Account);
    Side = placeOrderActionParameters.PlaceOrder.OrderSide;
    BuySell = placeOrderActionParameters.PlaceOrder.OrderSide.GetBuySellFromOrderSide();
    SymbolSW = placeOrderActionParameters.PlaceOrder.SymbolSW;
    ExchangeName = placeOrderActionParameters.Account.ExchangeName;
    ExchangeSite = placeOrderActionParameters.Account.Site;
    OrderVolume = placeOrderActionParameters.PlaceOrder.Quantity;
    OrderActionType = placeOrderActionParameters.GetActionFriendlyName();
    UserCurrency = EngineSettingsService.GetUserBaseCurrency();
    // This subscription comes after SetUpObservables, so any settings delivered through it reach a
    // subject whose pipeline is already attached. A plain Subject keeps no value for later
    // subscribers.
    EngineSettingsService.SubscribeToSettingsChanged(SWSubscribeType.NewAndExistingSubscriptions, OnSettingsChanged);
  }

  public TradeActionParametersViewModel(StartAlgoActionParameters startAlgoActionParameters, ITheCurrencyConverter currencyConverter)
   : base(startAlgoActionParameters)
  {
    _currencyConverter = currencyConverter;
    SetUpObservables(startAlgoActionParameters.GetDisplaySymbol(), startAlgoActionParameters.Account.ExchangeName, startAlgoActionParameters.Account);
    Side = startAlgoActionParameters.AlgoParameters.OrderSide;
    BuySell = startAlgoActionParameters.AlgoParameters.OrderSide.GetBuySellFromOrderSide();
    SymbolSW = startAlgoActionParameters.AlgoParameters.SymbolSW;
    ExchangeName = startAlgoActionParameters.Account.ExchangeName;
    ExchangeSite = startAlgoActionParameters.Account.Site;
    OrderVolume = startAlgoActionParameters.AlgoParameters.TotalOrderQuantity;
    OrderActionType = startAlgoActionParameters.GetActionFriendlyName();
    UserCurrency = EngineSettingsService.GetUserBaseCurrency();
    EngineSettingsService.SubscribeToSettingsChanged(SWSubscribeType.NewAndExistingSubscriptions, OnSettingsChanged);
  }

  public TradeActionParametersViewModel(TradeAction action, ITheCurrencyConverter currencyConverter)
  : base(CreateActionParameters(action))
  {
    _currencyConverter = currencyConverter;
    // This overload uses the action's ApiKeyDTO as the account for the instrument lookup and the
    // symbol display.
    SetUpObservables(action.SymbolSW, action.ExchangeName, action.ApiKeyDTO);
    Side = action.OrderSide;
    BuySell = action.OrderSide.GetBuySellFromOrderSide();
    // ExchangeCurrency and ExchangeSite below read from AccountInstrument, so a missing instrument
    // is rejected with ArgumentException.
    if (action.AccountInstrument is null)
      throw new ArgumentException("Trade Action parameters must contain an AccountInstrument");

    SymbolSW = action.SymbolSW;
    // Only this constructor sets ExchangeCurrency up front. For all three constructors, the first
    // instrument lookup result overwrites it.
    ExchangeCurrency = action.AccountInstrument.GetDefaultQuantityCurrency();
    ExchangeName = action.ExchangeName;
    ExchangeSite = action.AccountInstrument.ExchangeSite;
    OrderVolume = action.OrderVolume;
    OrderActionType = action.Type;
    UserCurrency = EngineSettingsService.GetUserBaseCurrency();
    EngineSettingsService.SubscribeToSettingsChanged(SWSubscribeType.NewAndExistingSubscriptions, OnSettingsChanged);
  }

  /// <summary>
  /// The toolkit generates change notification for these partial properties, and the WhenAnyValue
  /// pipelines depend on that notification.
  /// </summary>
  [ObservableProperty]
  public partial AccountSymbolDisplayValue SymbolDisplay { get; private set; }

  [ObservableProperty]
  public partial string ExchangeCurrency { get; private set; }

  [ObservableProperty]
  public partial string UserCurrency { get; private set; }

  [ObservableProperty]
  public partial BuySell BuySell { get; private set; }

  [ObservableProperty]
  public partial OrderSide Side { get; private set; }

  [ObservableProperty]
  public partial string SymbolSW { get; private set; }

  [ObservableProperty]
  public partial ExchangeSite ExchangeSite { get; private set; }

  [ObservableProperty]
  public partial ExchangeName ExchangeName { get; private set; }

  [ObservableProperty]
  public partial string OrderActionType { get; private set; }

  /// <summary>
  /// Bound from the sampled bid. Every conversion pipeline filters out null here, so nothing is
  /// computed before the first bid arrives.
  /// </summary>
  [ObservableProperty]
  public partial decimal? BestBid { get; private set; }

  [ObservableProperty]
  public partial decimal? OrderVolume { get; private set; }

  /// <summary>
  /// Rounded to 4 significant places before binding. The two minimum figures below are bound
  /// unrounded.
  /// </summary>
  [ObservableProperty]
  public partial decimal? OrderVolumeInUserCurrency { get; private set; }

  [ObservableProperty]
  public partial decimal? MinQuantity { get; private set; }

  [ObservableProperty]
  public partial decimal? MinValue { get; private set; }

  [ObservableProperty]
  public partial decimal? MinQuantityInUserCurrency { get; private set; }

  [ObservableProperty]
  public partial decimal? MinValueInUserCurrency { get; private set; }


  /// <summary>
  /// Static because it runs inside the base constructor call, before the instance exists. Types
  /// other than the two handled cases throw NotSupportedException.
  /// </summary>
  private static IActionParameters CreateActionParameters(TradeAction action)
  {
    switch (action)
    {
      case PlaceOrderTradeAction placeOrderAction:
        // This tags the action's own order object with the Automation source, so the caller's
        // action is changed as well.
        placeOrderAction.Order.AddOrderCreationSource(OrderCreationSource.Automation);
        return new PlaceOrderActionParameters { Account = action.ApiKeyDTO, PlaceOrder = placeOrderAction.Order };

      case AlgoTradeAction algoAction:
        return new StartAlgoActionParameters { Account = action.ApiKeyDTO, AlgoParameters = algoAction.Parameters, ExecutionAlgoName = algoAction.AlgoName, CreationSource = OrderCreationSource.Automation };

      default:
        throw new NotSupportedException($"Unsupported trade action type: {action.GetType()}");
    }
  }

  /// <summary>
  /// Returns a completed task only because the BBO callback signature is Task-returning. The real
  /// work happens downstream of the subject.
  /// </summary>
  private Task OnBBOUpdate(MITEVEX.Models.DTO.Public.BBODTO bBODTO)
  {
    _bboSubject.OnNext(bBODTO);

    return Task.CompletedTask;
  }


  private Task OnSettingsChanged(MITEVEX.Models.DTO.Settings.EngineSettingsDTO dTO)
  {
    _engineSettingsSubject.OnNext(dTO);
    return Task.CompletedTask;
  }

  /// <summary>
  /// Converts from the instrument's default quantity currency to the user currency. When the
  /// conversion needs a price, it is taken from GetPriceForAction, so a limit price wins over the
  /// bid. Returns null when the instrument is not yet known or the value is null.
  /// </summary>
  private async Task<decimal?> GetUserCurrencyFromDefaultQuantityCurrency(decimal? value, decimal bestBid)
  {
    if (_instrument is null)
      return null;

    if (value == null)
      return null;

    var conversion = await InstrumentsService.ConvertCurrency(_instrument, _instrument.DefaultQuantityCurrencyType, CurrencyType.User, value.Value, () => GetPriceForAction(bestBid));
    return conversion.ReturnedValue;
  }

  /// <summary>
  /// Returns null when there is no usable minimum. For example, a MinValue of 0, a missing value or
  /// an empty currency all give null, while a MinValue of 10 in the user's own currency comes back
  /// as 10 with no conversion.
  /// </summary>
  private async Task<decimal?> GetMinValueInUserCurrency(decimal bestBid)
  {
    if (_instrument is null) return null;

    if (!_instrument.MinValue.HasValue || _instrument.MinValue.Value == 0 || string.IsNullOrEmpty(_instrument.MinValueCurrency))
      return null;

    if (_instrument.MinValueCurrency == UserCurrency)
      return _instrument.MinValue.Value;

    // When the minimum's currency is one of the instrument's own currency types, one conversion to
    // the user currency is enough.
    var currencyType = MITEVEX.ViewModels.Services.InstrumentsService.GetTypeFromCurrency(_instrument, _instrument.MinValueCurrency);
    decimal? minValueInUserCurrency = null;

    if (currencyType != CurrencyType.None)
    {
      var minValueConversion = await InstrumentsService.ConvertCurrency(_instrument, currencyType, CurrencyType.User, _instrument.MinValue.Value, () => GetPriceForAction(bestBid));
      minValueInUserCurrency = minValueConversion.ReturnedValue;
    }
    else
    {
      // Otherwise the value is first converted into the instrument's quote currency on its
      // exchange and site, then from quote to user. If the first step yields null, the result
      // stays null.
      var minValueConversion = await _currencyConverter.ConvertCurrency(_instrument.MinValueCurrency, _instrument.QuoteCurrency, _instrument.MinValue.Value, _instrument.ExchangeName, _instrument.ExchangeSite);
      if (minValueConversion.ReturnedValue != null)
      {
        var conversion = await InstrumentsService.ConvertCurrency(_instrument, CurrencyType.Quote, CurrencyType.User, minValueConversion.ReturnedValue.Value, () => GetPriceForAction(bestBid));
        minValueInUserCurrency = conversion.ReturnedValue;
      }
    }
    return minValueInUserCurrency;
  }

  /// <summary>
  /// Gets the price for the action based on the parameters. This is used to convert currencies.
  /// If it is a limit order or an iceberg algo, the limit price will be returned.
  /// Else the BestBid will be returned.
  /// </summary>
  public Task<(decimal? newValue, string errorMessage)> GetPriceForAction(decimal bestBid)
  {
    if (Parameters is PlaceOrderActionParameters placeOrderActionParameters)
    {
      if (placeOrderActionParameters.PlaceOrder is SWPlaceLimitOrder limitOrder)
      {
        return Task.FromResult<(decimal? newValue, string errorMessage)>((limitOrder.Price, string.Empty));
      }
    }
    else if (Parameters is StartAlgoActionParameters startAlgoActionParameters)
    {
      if (startAlgoActionParameters.AlgoParameters is IcebergParams icebergParams)
      {
        return Task.FromResult<(decimal? newValue, string errorMessage)>((icebergParams.LimitPrice, string.Empty));
      }
    }

    // Market orders and any algo other than iceberg fall through to the bid. The error message is
    // always empty.
    return Task.FromResult<(decimal? newValue, string errorMessage)>((bestBid, string.Empty));
  }


  private void SetUpObservables(string symbolSW, ExchangeName exchange, ApiKeyDTO apiKey)
  {
    // Sample emits at most the latest value each second, so bursts of updates collapse into one.
    // Results are moved to the UI thread before binding.
    _engineSettingsSubject.Sample(TimeSpan.FromSeconds(1)).Select(x => x.UserBaseCurrency).ObserveOn(RxApp.MainThreadScheduler).BindTo(this, x => x.UserCurrency).DisposeWith(_disposables);
    _bboSubject.Sample(TimeSpan.FromSeconds(1)).Select(x => x.Bid).ObserveOn(RxApp.MainThreadScheduler).BindTo(this, x => x.BestBid).DisposeWith(_disposables);

    // Item1.Property1 is OrderVolume and Item2 is the non-null BestBid. A change to the volume,
    // the user currency or the bid all recompute the converted volume.
    this.WhenAnyValue(x => x.OrderVolume, x => x.UserCurrency).CombineLatest(this.WhenAnyValue(x => x.BestBid).WhereNotNull()).SelectMany(async x => await this.GetUserCurrencyFromDefaultQuantityCurrency(x.Item1.Property1, x.Item2.Value)).Select(x => VirtualGrid.Avalonia.Utils.NumberUtils.RoundToSignificantPlaces(x, 4)).ObserveOn(RxApp.MainThreadScheduler).BindTo(this, x => x.OrderVolumeInUserCurrency).DisposeWith(_disposables);
    // Same flow as the volume pipeline, applied to the instrument's minimum quantity.
    this.WhenAnyValue(x => x.MinQuantity, x => x.UserCurrency).CombineLatest(this.WhenAnyValue(x => x.BestBid).WhereNotNull()).SelectMany(async x => await this.GetUserCurrencyFromDefaultQuantityCurrency(x.Item1.Property1, x.Item2.Value)).ObserveOn(RxApp.MainThreadScheduler).BindTo(this, x => x.MinQuantityInUserCurrency).DisposeWith(_disposables);

    // MinValue and UserCurrency only act as triggers here. The method reads the minimum and its
    // currency from _instrument directly.
    this.WhenAnyValue(x => x.MinValue, x => x.UserCurrency).CombineLatest(this.WhenAnyValue(x => x.BestBid).WhereNotNull()).SelectMany(async x => await this.GetMinValueInUserCurrency(x.Item2.Value)).ObserveOn(RxApp.MainThreadScheduler).BindTo(this, x => x.MinValueInUserCurrency).DisposeWith(_disposables);

    var instrument = InstrumentsService.GetInstrument(symbolSW, apiKey);
    // Only the first non-null instrument fills the minimums and starts the BBO subscription.
    // BestBid, and so every conversion, therefore waits for this lookup.
    instrument.WhereNotNull().Take(1).Do(x =>
    {
      _instrument = x.Instrument;
      this.ExchangeCurrency = x.Instrument.GetDefaultQuantityCurrency();
      this.MinQuantity = x.Instrument.MinQuantity;
      this.MinValue = x.Instrument.MinValue;
      this.SymbolDisplay = AccountSymbolDisplayValue.From(x.Instrument, apiKey.AccountName, apiKey.UniqueId, null, null, x.SymbolSW);
      InstrumentsService.SubcribeToBBO(SWSubscribeType.NewAndExistingSubscriptions, x.Instrument, OnBBOUpdate);
    }).Subscribe().DisposeWith(_disposables);

    // Runs on every non-null instrument, not just the first. An account-specific instrument
    // replaces the generic symbol display and enables GetTradeAction.
    instrument.WhereNotNull().Do(x =>
    {
      if (x.Instrument is MITEVEX.Models.DTO.Private.AccountInstrumentDTO accountInstrumentDTO)
      {
        _accountInstrument = accountInstrumentDTO;
        this.SymbolDisplay = AccountSymbolDisplayValue.From(accountInstrumentDTO, apiKey.AccountName);
      }
    }).Subscribe().DisposeWith(_disposables);
  }

  /// <summary>
  /// Creates a TradeAction from the current parameters.
  /// </summary>
  /// <exception cref="InvalidOperationException">Thrown if the _accountInstrument is not set.</exception>
  public TradeAction GetTradeAction()
  {
    if (_accountInstrument is null)
    {
      throw new InvalidOperationException("AccountInstrument is not set. Cannot create TradeAction.");
    }
    else if (Parameters is StartAlgoActionParameters startAlgoActionParameters)
    {
      // The serialize and deserialize round trip yields a separate copy, so the new action does
      // not share its algo parameters object with this view model's Parameters.
      var executionAlgoParams = SWSerializer.Deserialize<ExecutionAlgoParameters>(SWSerializer.Serialize<ExecutionAlgoParameters>(startAlgoActionParameters.AlgoParameters, null), null);

      if (executionAlgoParams is null)
        throw new InvalidOperationException("Could not create copy of ExecutionAlgoParameters. Cannot create TradeAction.");

      return new AlgoTradeAction(startAlgoActionParameters.ExecutionAlgoName, executionAlgoParams, startAlgoActionParameters.Account, _accountInstrument);
    }
    else if (Parameters is PlaceOrderActionParameters placeOrderActionParameters)
    {
      // Copies the order the same way, so the new action does not share the order object with this
      // view model's Parameters.
      var placeOrder = SWSerializer.Deserialize<SWPlaceOrder>(SWSerializer.Serialize<SWPlaceOrder>(placeOrderActionParameters.PlaceOrder, null), null);
      if (placeOrder is null)
        throw new InvalidOperationException("Could not create copy of SWPlaceOrder. Cannot create TradeAction.");

      return new PlaceOrderTradeAction(placeOrderActionParameters.Account, _accountInstrument, placeOrder);
    }
    else
    {
      throw new NotSupportedException($"Unsupported action parameters type: {Parameters.GetType()}");
    }
  }

  public override void Dispose()
  {
    // The BBO subscription only exists once the instrument has arrived, so the unsubscribe is
    // skipped otherwise. It passes the same method group that was subscribed.
    if (_instrument is not null)
      InstrumentsService.SubcribeToBBO(SWSubscribeType.Unsubscribe, _instrument, OnBBOUpdate);

    EngineSettingsService.SubscribeToSettingsChanged(SWSubscribeType.Unsubscribe, OnSettingsChanged);
    _disposables?.Dispose();
  }
}
