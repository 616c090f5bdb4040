/*
 * Builds and restores Adaptive Chase algo orders for a trade ticket. Each of chase distance, min
 * clip size and max clip size is held in a helper that maps aggression presets to values from the
 * trading defaults settings. The helpers are rebuilt whenever TicketData changes, and live
 * settings changes reach them through a subject that is sampled once a second onto the main
 * thread. The overall AlgoStrategy and the three per-parameter strategies are kept in step by
 * UpdateAlgoStrategy and SyncStrategies, which share the _isChanging guard. SetupFromTradeAction
 * loads an existing AdaptiveChaseParams into the ticket, and TryGetTradeAction validates the
 * ticket and builds a new AlgoTradeAction from it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ReactiveUI;
using ReactiveUI.Binding;
using System.Collections.ObjectModel;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.Enums;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.Models.UIModels;
using MITEVEX.Models.DTO.Settings;
using MITEVEX.ViewModels.Services;
using MITEVEX.WebService.Models;
using System.Reactive.Subjects;

namespace MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets
{
    public partial class AdaptiveChaseTicketViewModel : AlgoTicketViewModelBase
    {
        /// <summary>
        /// These three labels are both the unit choices shown to the user and the keys matched by
        /// the switch in TryGetTradeAction and by SetupFromTradeAction, so changing one text
        /// changes what both match.
        /// </summary>
        private const string _seconds = "sec(s)";
        private const string _minutes = "min(s)";
        private const string _hours = "hr(s)";
        /// <summary>
        /// Re-entrancy guard shared by UpdateAlgoStrategy and SyncStrategies. Setting AlgoStrategy
        /// changes the helper strategies, and changing a helper strategy sets AlgoStrategy, so
        /// without the guard each change would call the other back.
        /// </summary>
        private bool _isChanging;
        
        public override TradeTicketType TicketType => TradeTicketType.AdaptiveChase;
        public override OrderCreationSource? TicketCreationSource => OrderCreationSource.AdaptiveChase;
        
        public override bool HasOwnTradeButtons => false;
        public override string TicketDescription { get; }
        public string LockoutPeriodInformation { get; } = "When set, the algo will not place a new order for this period after a complete fill.";
        public string PostOnlyInformation { get; } = "Algo will place Post Only orders if supported by the instrument on the exchange.";
        public string ChaseDistanceInformation { get; } = "The distance in quote currency from best bid/offer where a reference price gets struck. When the top of the book reaches this reference price, a new order gets placed nearer the middle of the book and the old order gets cancelled.";
        public string StrategyInformation { get; } = "Set how aggressive the algo will be.\r\n\r\nYou can customize the parameters in the advanced section.";
        
        /// <summary>
        /// Overall preset. A non-Custom value is pushed to all three helpers by UpdateAlgoStrategy,
        /// while Custom leaves each helper's own strategy as it is.
        /// </summary>
        [ObservableProperty] public partial AggressionLevel AlgoStrategy { get; set; } = AggressionLevel.Neutral;
        /// <summary>
        /// Optional price fields. Their PricePickerViewModel is disposed and recreated for the new
        /// instrument each time TicketData changes, and the fields are disposed in Dispose.
        /// </summary>
        [ObservableProperty] public partial OptionalPriceTicketParameter PriceLimit { get; set; } = new();
        [ObservableProperty] public partial OptionalPriceTicketParameter WouldFillPrice { get; set; } = new();
        
        public ObservableCollection<string> LockoutPeriodOptions { get; } = new ObservableCollection<string>([_seconds, _minutes, _hours]);
        /// <summary>
        /// Unit for LockoutPeriod. It starts at seconds, and SetupFromTradeAction may change it to
        /// the largest unit that divides a saved period exactly.
        /// </summary>
        [ObservableProperty] private string selectedLockoutPeriodOption = _seconds;  
        /// <summary>
        /// Number of lockout units, read in the unit held by SelectedLockoutPeriodOption.
        /// TryGetTradeAction converts it to a TimeSpan.
        /// </summary>
        [ObservableProperty] public partial OptionalTicketParameter<decimal?> LockoutPeriod { get; set; } = new();
        
        /// <summary>
        /// The three helpers are created in the TicketData observer, so they stay null until
        /// TicketData is non-null. SetupFromTradeAction and TryGetTradeAction dereference them
        /// directly, so both expect TicketData to have been set first.
        /// </summary>
        [ObservableProperty]
        public partial AdaptiveChaseDistanceHelper ChaseDistance { get; set; }
        [ObservableProperty]
        public partial AdaptiveChaseClipSizeHelper MaxClipSize { get; set; }
        [ObservableProperty]
        public partial AdaptiveChaseClipSizeHelper MinClipSize { get; set; }


        /// <summary>
        /// Holds every AggressionLevel value, Custom and UserDefined included, in enum order.
        /// </summary>
        public ObservableCollection<AggressionLevel> AvailableStrategies { get; } = [];
        /// <summary>
        /// Carries settings-change callbacks into an Rx pipeline so that bursts of changes can be
        /// sampled before the helpers are updated.
        /// </summary>
        private Subject<TradingDefaultsSettingsDTO> _settingsSubject = new();
        /// <summary>
        /// TryGetTradeAction sets this when chase distance or a clip size fails validation, so the
        /// user can see the invalid field.
        /// </summary>
        [ObservableProperty] private bool isAdvancedOptionsExpanded;

        public AdaptiveChaseTicketViewModel(TicketDataViewModel ticketData, TicketsPurpose purpose, IExecutionAlgoHelper algoHelper) : base(ticketData, purpose, algoHelper)
        {
            TicketDescription = algoHelper.GetAlgoDescription(ExecutionAlgoName.AdaptiveChase) + Environment.NewLine + Environment.NewLine + "Click for more information.";
            foreach (AggressionLevel strategy in Enum.GetValues<AggressionLevel>())
            {
                AvailableStrategies.Add(strategy);
            }
            
            // Unsubscribed in Dispose by passing the same handler with
            // SWSubscribeType.Unsubscribe.
            DesktopServices.TradingDefaultsSettingsService.SubscribeToSettingsChanged(SWSubscribeType.ValuesChanged, OnSettingsChanged);
            // Sample forwards at most the latest settings value once per second and drops the ones
            // between. ObserveOn moves UpdateSettings to the main thread because the helpers it
            // changes are bound UI state.
            _settingsSubject
                .Sample(TimeSpan.FromSeconds(1))
                .ObserveOn(RxApp.MainThreadScheduler)
                .Do(x =>
                {
                    UpdateSettings(x);
                }).Subscribe().DisposeWith(_disposable);
            
            // On each non-null TicketData, rebuilds the three helpers from a fresh clone of the
            // trading defaults. Each new helper keeps the previous helper's strategy, or Neutral
            // on the first run. Because Custom has no preset value, a Custom helper also gets the
            // previous helper's value in alternate currency copied over.
            this.WhenAnyValue(x => x.TicketData)
                .WhereNotNull()
                .Do(x =>
                {
                    TradingDefaultsSettingsDTO settingsDto = DesktopServices.TradingDefaultsSettingsService.GetTradingDefaultsClone();

                    
                    // Read before MaxClipSize is replaced, so it holds the old helper's value. It
                    // is null on the first run.
                    var neutralMaxClipSize = MaxClipSize?.ValueInAlternateCurrency;
                    var maxClipSizeStrategy = MaxClipSize?.Strategy ?? AggressionLevel.Neutral;
                    var maxClipSizeStrategies = GetMaxClipSizeStrategies(settingsDto);
                    MaxClipSize = new AdaptiveChaseClipSizeHelper(x, maxClipSizeStrategies, isMaxClipSize: true);
                    // The strategy is assigned after construction. Replacing the helper and
                    // setting its strategy both reach the MaxClipSize.Strategy observer, which
                    // calls SyncStrategies.
                    MaxClipSize.Strategy = maxClipSizeStrategy;
                    if (maxClipSizeStrategy == AggressionLevel.Custom)
                    {
                        MaxClipSize.ValueInAlternateCurrency = neutralMaxClipSize; 
                    }
                        
                    
                    var neutralMinClipSize = MinClipSize?.ValueInAlternateCurrency;
                    var minClipSizeStrategy = MinClipSize?.Strategy ?? AggressionLevel.Neutral;
                    var minClipSizeStrategies = GetMinClipSizeStrategies(settingsDto);
                    // False marks this helper as the minimum clip size, against true for
                    // MaxClipSize above.
                    MinClipSize = new AdaptiveChaseClipSizeHelper(x, minClipSizeStrategies, false);
                    MinClipSize.Strategy = minClipSizeStrategy;
                    if (minClipSizeStrategy == AggressionLevel.Custom)
                    {
                        MinClipSize.ValueInAlternateCurrency = neutralMinClipSize;
                    }
                    
                    
                    var neutralChaseDistance = ChaseDistance?.ValueInAlternateCurrency;
                    var chaseDistanceStrategy = ChaseDistance?.Strategy ?? AggressionLevel.Neutral;
                    var chaseDistanceStrategies = GetChaseDistanceStrategies(settingsDto);
                    ChaseDistance = new AdaptiveChaseDistanceHelper(x, chaseDistanceStrategies);
                    ChaseDistance.Strategy = chaseDistanceStrategy;
                    if (chaseDistanceStrategy == AggressionLevel.Custom)
                    {
                        ChaseDistance.ValueInAlternateCurrency = neutralChaseDistance;
                    }
                }).Select(x => x.SelectedInstrument?.Instrument)
                .Do(x => WouldFillPrice.PricePickerViewModel?.Dispose())
                .Do(x => PriceLimit.PricePickerViewModel?.Dispose())
                .Do(x => WouldFillPrice.PricePickerViewModel = new PriceNVC.PricePickerViewModel(x))
                .Do(x => PriceLimit.PricePickerViewModel = new PriceNVC.PricePickerViewModel(x))
                .Subscribe().DisposeWith(_disposable);

            // Refreshes the algo's minimum value and quantity, reduce-only support and post-only
            // support whenever the instrument changes. A null instrument is filtered out, so the
            // last values stay in place.
            this.WhenAnyValue(x=>x.TicketData.SelectedInstrument.Instrument)
                .WhereNotNull()
                .Do(x =>
                {
                    MinOrderValue = _executionAlgoHelper.GetMinValueForAlgoInMinValueCurrency(ExecutionAlgoName.AdaptiveChase, x);
                    MinOrderQuantity = _executionAlgoHelper.GetMinQuantityForAlgoInDefaultQuantityCurrency(ExecutionAlgoName.AdaptiveChase, x);
                })
                .Do(x =>
                {
                    IsReduceOnlySupported = AlgoSupportsReduceOnly(ExecutionAlgoName.AdaptiveChase, x);
                })
                .Do(x =>
                {
                    IsPostOnlySupported = x.PostOnlySupported;
                })
                .Subscribe()
                .DisposeWith(_disposable);
            
            // WhenAnyValue emits the current value straight away as well as later changes. Any
            // exception inside UpdateAlgoStrategy is logged there and not rethrown.
            this.WhenAnyValue(x => x.AlgoStrategy)
                .Do(x => UpdateAlgoStrategy(x))
                .Subscribe();
            
            // Any change to a helper's strategy, including a helper being replaced, recomputes
            // AlgoStrategy through SyncStrategies.
            this.WhenAnyValue(x => x.MaxClipSize.Strategy)
                .Do(SyncStrategies)
                .Subscribe()
                .DisposeWith(_disposable);
            
            this.WhenAnyValue(x => x.MinClipSize.Strategy)
                .Do(SyncStrategies)
                .Subscribe();
            
            this.WhenAnyValue(x => x.ChaseDistance.Strategy)
                .Do(SyncStrategies)
                .Subscribe()
                .DisposeWith(_disposable);
            
            // The ticket is valid only when all six optional or advanced parameters report valid.
            // A single false among them makes IsTicketParametersValid false.
            this.WhenAnyValue(
                x => x.PriceLimit.IsParameterValid,
                x => x.WouldFillPrice.IsParameterValid,
                x => x.LockoutPeriod.IsParameterValid,
                x => x.MaxClipSize.IsParameterValid,
                x => x.MinClipSize.IsParameterValid,
                x => x.ChaseDistance.IsParameterValid)
                .Do(x => IsTicketParametersValid = x.Property1 && x.Property2 && x.Property3 && x.Property4 && x.Property5 && x.Property6)
                .Subscribe()
                .DisposeWith(_disposable);
        }

        /// <summary>
        /// Loads a saved Adaptive Chase order into the ticket. Any action that is not an
        /// AlgoTradeAction carrying AdaptiveChaseParams is ignored.
        /// </summary>
        public override void SetupFromTradeAction(TradeAction tradeAction)
        {
            if (tradeAction is not AlgoTradeAction algoTradeAction ||
                algoTradeAction.Parameters is not AdaptiveChaseParams tradeActionParams)
            {
                return;
            }

            PriceLimit.UseParameter = tradeActionParams.LimitPrice.HasValue;
            PriceLimit.ParameterValue = tradeActionParams.LimitPrice;
            
            WouldFillPrice.UseParameter = tradeActionParams.WouldFillPrice.HasValue;
            WouldFillPrice.ParameterValue = tradeActionParams.WouldFillPrice;

            // The lockout period is shown in the largest unit that divides it exactly. For
            // example, 2h gives 2 hr(s), 90 minutes (5400 s) is not a whole number of hours and
            // gives 90 min(s), and 45 s or 1.5 s stays in sec(s).
            if (tradeActionParams.LockoutPeriod.HasValue)
            {
                var timeSpan = tradeActionParams.LockoutPeriod.Value;
                LockoutPeriod.UseParameter = true;
                if (timeSpan.Ticks % TimeSpan.TicksPerHour == 0)
                {
                    SelectedLockoutPeriodOption = _hours;
                    LockoutPeriod.ParameterValue = (decimal)timeSpan.TotalHours;
                }
                else if (timeSpan.Ticks % TimeSpan.TicksPerMinute == 0)
                {
                    SelectedLockoutPeriodOption = _minutes;
                    LockoutPeriod.ParameterValue = (decimal)timeSpan.TotalMinutes;
                }
                else
                {
                    SelectedLockoutPeriodOption = _seconds;
                    LockoutPeriod.ParameterValue = (decimal)timeSpan.TotalSeconds;
                }
            }

            TicketData.IsPostOnly = tradeActionParams.PostOnly;
            // The saved quantity is stored on the ticket as a magnitude, so its sign is dropped
            // here.
            TicketData.QuantityDefault = Math.Abs(tradeActionParams.TotalOrderQuantity);

            // Restores the preset saved by TryGetTradeAction. A saved non-Custom AlgoStrategy is
            // applied directly, which pushes it to the helpers. Otherwise the ticket is set to
            // Custom and each helper's saved strategy is restored if it is present and parses.
            // Each of those assignments runs SyncStrategies, which may turn AlgoStrategy back into
            // a preset if all three end up equal.
            if (tradeActionParams.ConvenienceDictionaryForUserInterface.TryGetValue(nameof(AlgoStrategy), out var algoStrategy) &&
                Enum.TryParse(algoStrategy, out AggressionLevel algoStrategyEnum) &&
                algoStrategyEnum != AggressionLevel.Custom)
            {
                AlgoStrategy = algoStrategyEnum;
            }
            else
            {
                AlgoStrategy = AggressionLevel.Custom;
                if (tradeActionParams.ConvenienceDictionaryForUserInterface.TryGetValue(nameof(ChaseDistance), out var chaseDistanceString) &&
                    Enum.TryParse(chaseDistanceString, out AggressionLevel chaseDistance))
                {
                    ChaseDistance.Strategy = chaseDistance;
                }
                if (tradeActionParams.ConvenienceDictionaryForUserInterface.TryGetValue(nameof(MinClipSize), out var minClipString) &&
                    Enum.TryParse(minClipString, out AggressionLevel minClipStrategy))
                {
                    MinClipSize.Strategy = minClipStrategy;
                }
                if (tradeActionParams.ConvenienceDictionaryForUserInterface.TryGetValue(nameof(MaxClipSize), out var maxClipString) &&
                    Enum.TryParse(maxClipString, out AggressionLevel maxClipSizeStrategy))
                {
                    MaxClipSize.Strategy = maxClipSizeStrategy;
                }
            }
            
            // The stored numbers are applied last, so any value that a strategy assignment above
            // placed in a helper is overwritten by the saved parameter.
            ChaseDistance.ValueInDefaultCurrency = tradeActionParams.ChaseDistance;
            MinClipSize.ValueInDefaultCurrency = tradeActionParams.MinOrderSize;
            MaxClipSize.ValueInDefaultCurrency = tradeActionParams.MaxOrderSize;
        }

        /// <summary>
        /// Validates the ticket and builds the order. A missing account instrument, a missing
        /// account or a rejected order side returns failure at once. The remaining field errors are
        /// counted together, but errorMessage keeps only the last message written, and after that
        /// the algo helper validates the finished params.
        /// </summary>
        public override async Task<(bool IsValid, TradeAction? TradeAction)> TryGetTradeAction()
        {
            var errorCount = 0;
            var errorMessage = string.Empty;
            var isQuantityValid = true;
            
            AccountInstrumentDTO accountInstrument = await TryGetAccountInstrument();
            if (accountInstrument == null)
            {
                return (false, null);
            }

            ISWExchange ex = await TryGetAccount();
            if (ex == null)
            {
                return (false, null);
            }
            
            AdaptiveChaseParams adaptiveChaseParams = new AdaptiveChaseParams();
            SetupDefaultAlgoParams(adaptiveChaseParams, accountInstrument, ex);

            if (!await ValidateOrderSide(adaptiveChaseParams.OrderSide))
            {
                return (false, null);
            }
            
            // A failed quantity check also suppresses the chase distance and clip size errors
            // below. In that case those values are copied into the params as they are, or as 0
            // when null.
            if (!ValidateQuantity(adaptiveChaseParams.TotalOrderQuantity))
            {
                isQuantityValid = false;
                errorMessage = UpdateValidationMessage(nameof(AdaptiveChaseParams.TotalOrderQuantity), string.Empty);
                errorCount++;
            }
            
            if (PriceLimit.UseParameter)
            {
                if (PriceLimit.ParameterValue == null)
                {
                    PriceLimit.IsParameterValid = false;
                    errorMessage = UpdateValidationMessage(nameof(PriceLimit), string.Empty);
                    errorCount++;
                }
                else
                {
                    adaptiveChaseParams.LimitPrice = PriceLimit.ParameterValue;
                }
            }
            
            if (WouldFillPrice.UseParameter)
            {
                if (WouldFillPrice.ParameterValue == null)
                {
                    WouldFillPrice.IsParameterValid = false;
                    errorMessage = UpdateValidationMessage(nameof(WouldFillPrice), string.Empty);
                    errorCount++;
                }
                else
                {
                    adaptiveChaseParams.WouldFillPrice = WouldFillPrice.ParameterValue;
                }
            }
            
            if (LockoutPeriod.UseParameter)
            {
                // Unlike the other fields, an empty lockout value gets a fixed message here and
                // not one built by UpdateValidationMessage.
                if (LockoutPeriod.ParameterValue == null)
                {
                    LockoutPeriod.IsParameterValid = false;
                    errorCount++;
                    errorMessage = "Could not validate lock out period";
                }
                else
                {
                    // The conversion matches SelectedLockoutPeriodOption against the three labels.
                    // Any other text throws, and the exception leaves this method.
                    adaptiveChaseParams.LockoutPeriod = SelectedLockoutPeriodOption switch
                    {
                        _seconds => TimeSpan.FromSeconds((double)LockoutPeriod.ParameterValue.Value),
                        _minutes => TimeSpan.FromMinutes((double)LockoutPeriod.ParameterValue.Value),
                        _hours => TimeSpan.FromHours((double)LockoutPeriod.ParameterValue.Value),
                        _ => throw new ArgumentException("Invalid option: " + SelectedLockoutPeriodOption)
                    };
                }
            }

            // Null and zero are both invalid. For example, a chase distance of 0 with a valid
            // quantity flags the field, expands the advanced options and adds one error.
            bool chaseDistanceIsValid = ChaseDistance.ValueInDefaultCurrency != null && ChaseDistance.ValueInDefaultCurrency != 0;
            if (isQuantityValid && !chaseDistanceIsValid)
            {
                ChaseDistance.IsParameterValid = false;
                IsAdvancedOptionsExpanded = true;
                errorMessage = UpdateValidationMessage(nameof(ChaseDistance), string.Empty);
                errorCount++;
            }
            else
            {
                adaptiveChaseParams.ChaseDistance = ChaseDistance.ValueInDefaultCurrency ?? 0;
            }
            
            bool minClipSizeIsValid = MinClipSize.ValueInDefaultCurrency != null && MinClipSize.ValueInDefaultCurrency != 0;
            bool maxClipSizeIsValid = MaxClipSize.ValueInDefaultCurrency != null && MaxClipSize.ValueInDefaultCurrency != 0;
            
            if (isQuantityValid && !minClipSizeIsValid)
            {
                MinClipSize.IsParameterValid = false;
                IsAdvancedOptionsExpanded = true; 
                errorMessage = UpdateValidationMessage(nameof(MinClipSize), string.Empty);
                errorCount++;

            }
            else
            {
                adaptiveChaseParams.MinOrderSize = MinClipSize.ValueInDefaultCurrency ?? 0;
            }
            
            if (isQuantityValid && !maxClipSizeIsValid)
            {
                MaxClipSize.IsParameterValid = false;
                IsAdvancedOptionsExpanded = true;
                errorMessage = UpdateValidationMessage(nameof(MaxClipSize), string.Empty);
                errorCount++;
            }
            else
            {
                adaptiveChaseParams.MaxOrderSize = MaxClipSize.ValueInDefaultCurrency ?? 0;
            }
            
            adaptiveChaseParams.PostOnly = TicketData.IsPostOnly;

            // Records how the strategy was chosen so that SetupFromTradeAction can restore it:
            // either the single preset name, or the three per-parameter strategies when the ticket
            // is Custom.
            if (AlgoStrategy != AggressionLevel.Custom)
            {
                adaptiveChaseParams.ConvenienceDictionaryForUserInterface.Add(nameof(AlgoStrategy), AlgoStrategy.ToString());
            }
            else
            {
                adaptiveChaseParams.ConvenienceDictionaryForUserInterface.Add(nameof(ChaseDistance), ChaseDistance.Strategy.ToString());
                adaptiveChaseParams.ConvenienceDictionaryForUserInterface.Add(nameof(MinClipSize), MinClipSize.Strategy.ToString());
                adaptiveChaseParams.ConvenienceDictionaryForUserInterface.Add(nameof(MaxClipSize), MaxClipSize.Strategy.ToString());
            }
            
            // All field errors are reported together, with the count and the last message written.
            if (errorCount > 0)
            {
                SetValidationErrorMessage(errorMessage, errorCount);
                return (false, null);
            }
            
            if (!await ValidateAlgoParams(ExecutionAlgoName.AdaptiveChase, adaptiveChaseParams))
            {
                return (false, null);
            }

            return (true, new AlgoTradeAction(ExecutionAlgoName.AdaptiveChase, adaptiveChaseParams, accountInstrument));
        }

        /// <summary>
        /// Only queues the settings. The real work runs in the sampled subscription on the main
        /// thread, so the task is already complete when it is returned.
        /// </summary>
        private Task OnSettingsChanged(TradingDefaultsSettingsDTO settingsDTO)
        {
            _settingsSubject.OnNext(settingsDTO);
            return Task.CompletedTask;
        }
        
        
        
        /// <summary>
        /// Pushes new preset values into the existing helpers. A null settings value is ignored,
        /// and the null-conditional calls skip helpers that have not been built because TicketData
        /// has not been set yet.
        /// </summary>
        private void UpdateSettings(TradingDefaultsSettingsDTO settingsDTO)
        {
            if (settingsDTO is null)
            {
                return;
            }
            
            var minClipSizeStrategies = GetMinClipSizeStrategies(settingsDTO);
            var maxClipSizeStrategies = GetMaxClipSizeStrategies(settingsDTO);
            var chaseDistanceStrategies = GetChaseDistanceStrategies(settingsDTO);
            
            MinClipSize?.UpdateStrategyValues(minClipSizeStrategies);
            MaxClipSize?.UpdateStrategyValues(maxClipSizeStrategies);
            ChaseDistance?.UpdateStrategyValues(chaseDistanceStrategies);
        }

        /// <summary>
        /// Maps the four presets to their configured minimum clip sizes. Custom has no entry
        /// because a Custom helper keeps its own value.
        /// </summary>
        private Dictionary<AggressionLevel, decimal> GetMinClipSizeStrategies(TradingDefaultsSettingsDTO settings)
        {
            return new Dictionary<AggressionLevel, decimal>()
            {
                { AggressionLevel.Neutral, settings.AdaptiveChaseNeutralMinClipSize },
                { AggressionLevel.Aggressive, settings.AdaptiveChaseAggressiveMinClipSize },
                { AggressionLevel.Passive, settings.AdaptiveChasePassiveMinClipSize },
                { AggressionLevel.UserDefined, settings.AdaptiveChaseCustomMinClipSize },
            };
        }
        
        private Dictionary<AggressionLevel, decimal> GetMaxClipSizeStrategies(TradingDefaultsSettingsDTO settings)
        {
            return new Dictionary<AggressionLevel, decimal>()
            {
                { AggressionLevel.Neutral, settings.AdaptiveChaseNeutralMaxClipSize },
                { AggressionLevel.Aggressive, settings.AdaptiveChaseAggressiveMaxClipSize },
                { AggressionLevel.Passive, settings.AdaptiveChasePassiveMaxClipSize },
                { AggressionLevel.UserDefined, settings.AdaptiveChaseCustomMaxClipSize },
            };
        }

        /// <summary>
        /// Chase distance presets are read from the OrderbookLevel settings, with the same four
        /// keys as the clip size maps.
        /// </summary>
        private Dictionary<AggressionLevel, decimal> GetChaseDistanceStrategies(TradingDefaultsSettingsDTO settings)
        {
            return new Dictionary<AggressionLevel, decimal>()
            {
                { AggressionLevel.Neutral, settings.AdaptiveChaseNeutralOrderbookLevel },
                { AggressionLevel.Aggressive, settings.AdaptiveChaseAggressiveOrderbookLevel },
                { AggressionLevel.Passive, settings.AdaptiveChasePassiveOrderbookLevel },
                { AggressionLevel.UserDefined, settings.AdaptiveChaseCustomOrderbookLevel },
            };
        }
        
        /// <summary>
        /// Applies a preset to all three helpers. Custom returns without changing them, and the
        /// finally block still clears the guard on that path. The three helper assignments each
        /// reach SyncStrategies, which returns straight away because the guard is set.
        /// </summary>
        private void UpdateAlgoStrategy(AggressionLevel value)
        {
            if (_isChanging)
            {
                return;
            }

            try
            {
                _isChanging = true;
                
                if (value == AggressionLevel.Custom)
                {
                    return;
                }
                
                ChaseDistance.Strategy = value;
                MinClipSize.Strategy = value;
                MaxClipSize.Strategy = value;
            }
            catch (Exception ex)
            {
                GlobalServices.Logger.Error_UI(ex);
            }
            finally
            {
                _isChanging = false;
            }
        }
        
        /// <summary>
        /// Derives AlgoStrategy from the three helper strategies. For example, Passive, Passive and
        /// Aggressive gives Custom, while three Aggressive values give Aggressive. The resulting
        /// call to UpdateAlgoStrategy hits the guard and returns, so the helpers are not rewritten.
        /// </summary>
        private void SyncStrategies(AggressionLevel value)
        {
            if (_isChanging)
            {
                return;
            }

            try
            {
                _isChanging = true;
                
                bool allMatch = ChaseDistance.Strategy == MinClipSize.Strategy &&
                                MinClipSize.Strategy == MaxClipSize.Strategy;
                
                AlgoStrategy = allMatch ? value : AggressionLevel.Custom;
            }
            catch (Exception ex)
            {
                GlobalServices.Logger.Error_UI(ex);
            }
            finally
            {
                _isChanging = false;
            }
        }
        
        /// <summary>
        /// Stops the settings callbacks and disposes both optional price parameters before the base
        /// class disposes the shared subscriptions.
        /// </summary>
        public override void Dispose()
        {
            DesktopServices.TradingDefaultsSettingsService.SubscribeToSettingsChanged(SWSubscribeType.Unsubscribe, OnSettingsChanged);
            
            PriceLimit?.Dispose();
            WouldFillPrice?.Dispose();
            
            base.Dispose();
        }
    }
}
