/*
 * A view model that drives one spreader bot through its lifecycle: the user picks two accounts and
 * instruments, validates and creates the bot, starts monitoring, then starts running, and can
 * later edit the spread thresholds, stop, or close at market. Inputs are turned into a
 * SpreaderBotParametersDTO by GetParametersFromInputs, which both Validate and Create use.
 * StartMonitoring subscribes the bot's notification streams to private handlers that format text,
 * feed the two chart view models and the spread order book, and hand UI updates to the dispatcher.
 * Each handler first passes through a per-pipe MessageMonitor gate that counts messages and can
 * drop them, switched by the LetOn...Pass properties. Subscriptions are removed once, either by
 * StopAsync or after the bot reports Finished or Error.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MITEVEX.Core.Utilities;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.Services.Platform;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Docking;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models;
using MITEVEX.Models.DTO.Algo.Bots;
using MITEVEX.Models.DTO.Algo.Bots.Legs;
using MITEVEX.Models.DTO.Algo.Bots.Spreader;
using MITEVEX.Models.DTO.Algo.Bots.Spreader.Legs;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos;
using MITEVEX.Models.EngineModels.Algos.Bots;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Bots;
using MITEVEX.ViewModels.ViewModels.Orderbook;
using MITEVEX.ViewModels.ViewModels.Orderbook.Helpers;
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.ViewModels.BotsProto
{
    [DataContract]
    public partial class SpreaderBotProtoViewModel:ViewModelBase, IDockableContent
    {
        private readonly ISubWay _subWay;
        private readonly IBotFather _botFather;
        private readonly IBotHelper _botHelper;
        private readonly IEngineSettingsService _engineSettingsService;
        private readonly ILogger _logger;
        private readonly IClock _clock;
        /// <summary>
        /// Leg parameters of the created bot, keyed by leg Guid, filled only after a successful
        /// Create; the leg handlers and PlaceBotLegOrder use it to map a leg Guid to its "LegName -
        /// Exchange - Symbol" description, and messages for unknown legs are dropped.
        /// </summary>
        private readonly Dictionary<Guid,BotLegParameterDTO> _botLegParameters = [];
        /// <summary>
        /// Null until Create succeeds; every bot command checks it and throws "Create bot first."
        /// otherwise.
        /// </summary>
        private ISpreaderBot? _spreaderBot;
        /// <summary>
        /// True only between a complete subscription pass in StartMonitoring and the first
        /// PerformUnsubscriptions call, which uses it so unsubscription runs at most once per
        /// subscription.
        /// </summary>
        private bool _notificationSubscriptionsActive;
        /// <summary>
        /// Negative alignment width for interpolated labels: each label is left-aligned and padded
        /// to 43 characters, so "MakerPercentage:" (16 characters) gets 27 trailing spaces and all
        /// values in the feedback text start in the same column.
        /// </summary>
        private const int _spacing = -43;
        private const string _separator = "============================================================";
        /// <summary>
        /// One MessageMonitor per MessagePipeName, created in the constructor and never removed;
        /// LetMessageThrough reads and counts through it and the LetOn...Pass setters change its
        /// gate.
        /// </summary>
        private readonly SWConcDictionary<MessagePipeName, MessageMonitor> _messages = new();
        
        [ObservableProperty]
        public partial string Title { get; private set; } = "SpreaderBot Proto";
        
        [ObservableProperty]
        public partial int SelectedTabIndex { get; set; }
        
        public static string Header = "SpreaderBot Proto";
        
        public static string IconKey = "authenticatorIcon";

        public ObservableCollection<ISWExchange> Accounts { get; } = [];
        public ObservableCollection<string> AnchorInstruments { get; } = [];
        public ObservableCollection<string> ContraInstruments { get; } = [];
        
        [ObservableProperty]
        public partial ISWExchange? SelectedAnchorAccount { get; set; }
        
        [ObservableProperty]
        public partial ISWExchange? SelectedContraAccount { get; set; }
        
        [ObservableProperty]
        public partial string? SelectedAnchorInstrument { get; set; }
        
        [ObservableProperty]
        public partial string? SelectedContraInstrument { get; set; }
        
        [ObservableProperty]
        public partial string Multiplier { get; set; } = "1";
        
        [ObservableProperty]
        public partial string BuyAtBps { get; set; } = "-20";
        
        [ObservableProperty]
        public partial string SellAtBps { get; set; } = "20";
        
        [ObservableProperty]
        public partial string QtyBuy { get; set; } = "";
        
        [ObservableProperty]
        public partial string QtySell { get; set; } = "";
        
        [ObservableProperty]
        public partial string MinClip { get; set; } = "";
        
        [ObservableProperty]
        public partial string MaxClip { get; set; } = "";
        
        [ObservableProperty]
        public partial bool DontTradeCloseToPerpsFundingTime { get; set; } = true;
        
        /// <summary>
        /// Setting this to true disables QuickSetup, Validate and Create, because their CanExecute
        /// is CanValidateOrCreate and this attribute makes the commands re-query it on each change.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(QuickSetupCommand), nameof(ValidateCommand), nameof(CreateCommand))]
        public partial bool IsBotCreated { get; private set; }
        
        public SpreaderBotProtoViewModel(ISubWay subWay,
            IBotFather botFather,
            IBotHelper botHelper,
            IEngineSettingsService engineSettingsService,
            ILogger logger,
            IClock clock,
            OrderbookViewModel anchorOrderbook,
            OrderbookViewModel contraOrderbook,
            SpreaderLineChartViewModel spreaderLineChart, 
            SpreadCandleChartViewModel spreadCandleChart)
        {
            _subWay = subWay;
            _botFather = botFather;
            _botHelper = botHelper;
            _engineSettingsService = engineSettingsService;
            _logger = logger;
            _clock = clock;
            AnchorOrderbook = anchorOrderbook;
            ContraOrderbook = contraOrderbook;
            SpreaderLineChart = spreaderLineChart;
            SpreadCandleChart = spreadCandleChart;
            // Registers a monitor for every MessagePipeName value with its gate open;
            // LetMessageThrough throws for a pipe missing from this map, so any handler's pipe
            // must exist in the enum.
            foreach(var mpn in Enum.GetValues<MessagePipeName>())
            {
                _messages.TryAdd(mpn, new MessageMonitor()
                {
                    MessagePipeName = mpn,
                    LetMessageThrough = true,
                });
            }
        }

        /// <summary>
        /// Fills the account list first so the account pickers have choices, then initializes both
        /// charts in sequence.
        /// </summary>
        public async Task InitializeAsync()
        {
            SetupAccounts();
            await SpreaderLineChart.InitializeAsync();
            await SpreadCandleChart.InitializeAsync();
        }
        
        
        
        public Task StartAsync()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Unsubscribes from the bot first so no handler writes into order books or charts while
        /// they are being disposed and stopped.
        /// </summary>
        public async Task StopAsync()
        {
            await PerformUnsubscriptions();
            await DisposeOrderbooks();
            
            await SpreaderLineChart.StopAsync();
            await SpreadCandleChart.StopAsync();
        }

        /// <summary>
        /// The handler is async void, so the try/catch is what keeps an exception from escaping
        /// into the caller's context; failures are logged instead.
        /// </summary>
        async partial void OnSelectedAnchorAccountChanged(ISWExchange? value)
        {
            try
            {
                // Rebuilds the anchor instrument list for the newly chosen account; a null account
                // just leaves the list empty.
                SetInstruments(AnchorInstruments, value);
            }
            catch (Exception ex)
            {
                await _logger.Error_UI(ex, "OnSelectedAnchorAccountChanged");
            } 
        }

        async partial void OnSelectedContraAccountChanged(ISWExchange? value)
        {
            try
            {
                SetInstruments(ContraInstruments, value);
            }
            catch (Exception ex)
            {
                await _logger.Error_UI(ex, "OnSelectedContraAccountChanged");
            }
        }
        
        
        /// <summary>
        /// Replaces the account list with the exchanges currently loaded in _subWay; called from
        /// InitializeAsync.
        /// </summary>
        private void SetupAccounts()
        {
            Accounts.Clear();
            foreach(var account in _subWay.GetLoadedSWExchanges())
            {
                Accounts.Add(account);
            }
        }
        
        /// <summary>
        /// Clears the target list and refills it with the account's tradeable instruments,
        /// excluding those flagged as derivative underlyings for currency conversion, sorted by
        /// SymbolSW with the default string comparer.
        /// </summary>
        private static void SetInstruments(ObservableCollection<string> instruments, ISWExchange? account)
        {
            instruments.Clear();
            
            if(account is null)
                return;
            
            foreach(var symbol in account
                        .GetAccountInstruments()
                        .Where(x=>x.AccountInstrumentTradeable && !x.DerivativeUnderlyingForCurrencyConversion)
                        .OrderBy(x=>x.SymbolSW)
                        .Select(x=>x.SymbolSW))
            {
                instruments.Add(symbol);
            }
        }
        
        /// <summary>
        /// Validate, Create and QuickSetup are available only while no bot has been created.
        /// </summary>
        private bool CanValidateOrCreate() => !IsBotCreated;
        
        /// <summary>
        /// Builds the bot parameters from the form and hands back the two leg DTOs through out
        /// parameters so Create can reuse them for display names and the leg map. Missing account
        /// or instrument selections throw with a user-facing message; the command handlers catch
        /// and log it.
        /// </summary>
        private SpreaderBotParametersDTO GetParametersFromInputs(
            out AnchorLegParameterDTO anchorLegParameters, 
            out BotLegParameterDTO contraLegParameters)
        {
            var anchorAccount = SelectedAnchorAccount
                                ?? throw new Exception("Select an anchor account first.");

            var contraAccount = SelectedContraAccount
                                ?? throw new Exception("Select a contra account first.");

            var anchorInstrument = SelectedAnchorInstrument
                                   ?? throw new Exception("Select an anchor instrument first.");

            var contraInstrument = SelectedContraInstrument
                                   ?? throw new Exception("Select a contra instrument first.");

            // The anchor leg is the only AnchorLegParameterDTO in the set; SetupOrderbooks later
            // finds it by this type and treats the other leg as contra. An empty Multiplier
            // becomes 1, otherwise Convert.ToDecimal parses it with the current culture, so "2.5"
            // becomes 2.5 and "abc" throws FormatException.
            anchorLegParameters = new AnchorLegParameterDTO()
            {
                BotLegGuid = Guid.NewGuid(),
                ApiKeyUniqueId = anchorAccount.SWExchangeInfo.KeyDTO.UniqueId,
                ExchangeName = anchorAccount.SWExchangeInfo.KeyDTO.ExchangeName,
                ExchangeSite = anchorAccount.SWExchangeInfo.KeyDTO.Site,
                SymbolSW = anchorInstrument,
                LegName = "Anchor",
                Multiplier = string.IsNullOrEmpty(Multiplier) ? decimal.One : Convert.ToDecimal(Multiplier)
            };

            contraLegParameters = new BotLegParameterDTO()
            {
                BotLegGuid = Guid.NewGuid(),
                ApiKeyUniqueId = contraAccount.SWExchangeInfo.KeyDTO.UniqueId,
                ExchangeName = contraAccount.SWExchangeInfo.KeyDTO.ExchangeName,
                ExchangeSite = contraAccount.SWExchangeInfo.KeyDTO.Site,
                SymbolSW = contraInstrument,
                LegName = "Contra"
            };

            // Both legs go into BotLegParameters under their fresh Guids, so the dictionary always
            // holds exactly two entries, as SetupOrderbooks requires. Empty quantity fields become
            // null for the totals and 0 for the clip sizes; for example QtyBuy "" gives null while
            // MinClip "" gives 0.
            var sbp = new SpreaderBotParametersDTO
            {
                BotLegParameters =
                {
                    [anchorLegParameters.BotLegGuid] = anchorLegParameters,
                    [contraLegParameters.BotLegGuid] = contraLegParameters
                },
                TotalQuantityToBuyUserCurrency = string.IsNullOrEmpty(QtyBuy) ? null : Convert.ToDecimal(QtyBuy),
                TotalQuantityToSellUserCurrency = string.IsNullOrEmpty(QtySell) ? null : Convert.ToDecimal(QtySell),
                MinClipQuantityUserCurrency = string.IsNullOrEmpty(MinClip) ? 0 : Convert.ToDecimal(MinClip),
                MaxClipQuantityUserCurrency = string.IsNullOrEmpty(MaxClip) ? 0 : Convert.ToDecimal(MaxClip)
            };

            // An empty threshold field leaves the DTO's own default in place; a non-empty but
            // unparsable value makes decimal.Parse throw.
            if(!string.IsNullOrEmpty(BuyAtBps))
            {
                sbp.SpreadAtWhichToBuyTakerTakerInBps = decimal.Parse(BuyAtBps);
            }

            if(!string.IsNullOrEmpty(SellAtBps))
            {
                sbp.SpreadAtWhichToSellTakerTakerInBps = decimal.Parse(SellAtBps);
            }

            sbp.DontTradeCloseToPerpsFundingTime = DontTradeCloseToPerpsFundingTime;

            return sbp;
        }
        
        /// <summary>
        /// Fills the form with fixed test values; it needs at least two loaded accounts, otherwise
        /// Accounts[1] throws and the exception is logged. Setting the accounts first matters
        /// because their change handlers rebuild the instrument lists.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanValidateOrCreate))]
        private async Task QuickSetup()
        {
            try
            {
                SelectedAnchorAccount = Accounts[0];
                SelectedAnchorInstrument = "ADAUSDT-Perp(USDT)";
                SelectedContraAccount = Accounts[1];
                SelectedContraInstrument = "ADAUSDT-Perp(USDT)";
                QtyBuy = "500";
                QtySell = "500";
                MinClip = "21";
                MaxClip = "25";
            }
            catch(Exception ex)
            {
                await _logger.Error_UI(ex, nameof(QuickSetup));
            }
        }
        
        [RelayCommand(CanExecute=nameof(CanValidateOrCreate))]
        private async Task Validate()
        {
            try
            {
                // The leg DTOs are discarded here; only the assembled parameters are validated
                // against the user's base currency.
                var parameters = GetParametersFromInputs(out _, out _);

                var validationFeedback = await _botHelper.GetValdidationFeedBack(BotName.Spreader, 
                    parameters, 
                    _engineSettingsService.GetUserBaseCurrency());

                // A dialog appears only when there is feedback; an empty list means the inputs
                // passed and nothing is shown.
                if(validationFeedback.Count > 0)
                {
                    await ShowMessageDialog("Validation", 
                        BuildMessageStringFromValidationFeedback(validationFeedback));
                }
            }
            catch(Exception ex)
            {
                await _logger.Error_UI(ex, nameof(Validate));
            }
        }
        
        /// <summary>
        /// Creates the bot, then wires the charts, the leg map and the leg picker; any failure is
        /// logged and IsBotCreated is set back to false so the creation commands are enabled again.
        /// </summary>
        [RelayCommand(CanExecute=nameof(CanValidateOrCreate))]
        private async Task Create()
        {
            try
            {
                var sbp = GetParametersFromInputs(out var anchorLegParameters, out var contraLegParameters);

                // The bot is instantiated with the API key id of the first leg enumerated from
                // BotLegParameters; a null bot is reported in a dialog and creation stops there.
                var (sessionBot, _) = await _botFather.InstantiateBot(BotName.Spreader,
                    sbp.BotLegParameters.Values.Select(l => l.ApiKeyUniqueId)
                        .FirstOrDefault());

                if(sessionBot == null)
                {
                    await ShowMessageDialog("Error", $"Could not instantiate bot type {BotName.Spreader}");
                    return;
                }

                var creationFeedback = await sessionBot.Create(sbp, OrderCreationSource.SW, true);

                // On failure the user sees a dialog, then the feedback's exception is rethrown so
                // the catch block logs it and resets IsBotCreated.
                if(!creationFeedback.Success)
                {
                    await ShowMessageDialog(null,
                        "There were validation errors when creating the bot. " +
                        "Please press the button 'Validate' to get more information on the errors. " +
                        "First error will also be written to logs.");
                    throw creationFeedback.Exception!;
                }
                
                // The instance is cast to ISpreaderBot; a bot of another type would throw
                // InvalidCastException here and be handled by the catch.
                _spreaderBot = (ISpreaderBot)sessionBot;
                IsBotCreated = true;
                
                // Switches the view to the second tab once the bot exists.
                SelectedTabIndex = 1;

                // Display name shared by both charts, for example "X S1 / Y S2" for anchor X with
                // symbol S1 and contra Y with symbol S2.
                var spreadDisplayName = $"{anchorLegParameters.ExchangeName} {anchorLegParameters.SymbolSW} / " +
                                        $"{contraLegParameters.ExchangeName} {contraLegParameters.SymbolSW}";
                
                await SpreaderLineChart.AttachBotAsync(_spreaderBot, spreadDisplayName);
                await SpreadCandleChart.AttachBotAsync(_spreaderBot, spreadDisplayName);
                
                // The leg map is filled only after the bot and charts are set up, so leg
                // notifications can be matched by Guid from now on.
                _botLegParameters.Add(anchorLegParameters.BotLegGuid, anchorLegParameters);
                _botLegParameters.Add(contraLegParameters.BotLegGuid, contraLegParameters);

                // Rebuilds the leg picker from the map; the first description is preselected so
                // PlaceBotLegOrder has a leg without further input.
                BotLegDescriptions.Clear();
                foreach(var legParams in _botLegParameters.Values)
                {
                    BotLegDescriptions.Add(GetBotLegDescription(legParams));
                }

                SelectedBotLegDescription = BotLegDescriptions.FirstOrDefault();
            }
            catch(Exception ex)
            {
                await _logger.Error_UI(ex, nameof(Create));
                IsBotCreated = false;
            }
        }
        
         /// <summary>
         /// Starts true and is cleared while StartMonitoring runs, so the command cannot be
         /// triggered twice; it is set back to true only if starting fails.
         /// </summary>
         [ObservableProperty]
         [NotifyCanExecuteChangedFor(nameof(StartMonitoringCommand))]
         public partial bool CanStartMonitoring { get; private set; } = true;

        /// <summary>
        /// Requires a created bot in the Ready state. The order matters: the bot starts monitoring,
        /// the leg order books are built, then all seven notification streams are subscribed, and
        /// only after every subscription succeeds is the active flag set that
        /// PerformUnsubscriptions checks.
        /// </summary>
        [RelayCommand(CanExecute=nameof(CanStartMonitoring))]
        private async Task StartMonitoring()
        {
            try
            {
                if(_spreaderBot is null)
                    throw new Exception("Create bot first.");

                if(_spreaderBot.GetBotInfo().State != BotState.Ready)
                    throw new Exception("Bot not ready: likely already started.");

                // Disabled before the first await so a second click during the async work cannot
                // start monitoring again.
                CanStartMonitoring = false;
                
                await _spreaderBot.StartMonitoringOnly();
                
                await SetupOrderbooks();
                
                await _spreaderBot.SubscribeToBotInfoNotifications(SWSubscribeType.Subscribe, OnBotInfoNotifications);
                await _spreaderBot.SubscribeToBotFeedbackNotifications(SWSubscribeType.Subscribe, OnSpreaderBotFeedback);
                await _spreaderBot.SubscribeToBotFeedbackSnapshot(SWSubscribeType.Subscribe, OnBotFeedbackSnapshot);
                await _spreaderBot.SubscribeToBotLegInfoNotifications(SWSubscribeType.Subscribe, OnBotLegInfoNotifications);
                await _spreaderBot.SubscribeToBotLegFeedbackNotifications(SWSubscribeType.Subscribe, OnBotLegFeedbackNotifications);
                await _spreaderBot.SubscribeToSpreadOrderBookSnapshots(SWSubscribeType.Subscribe, OnSpreadOrderbookSnapshots);
                await _spreaderBot.SubscribeToSpreaderBotCandles(SWSubscribeType.Subscribe, OnSpreaderBotSpreadCandles);
                
                _notificationSubscriptionsActive = true;
                
                // Tells the candle chart that its data source changed after the candle stream was
                // subscribed.
                await SpreadCandleChart.NotifySubscriptionsInvalidatedAsync();
            }
            catch(Exception ex)
            {
                await _logger.Error_UI(ex, nameof(StartMonitoring));
                CanStartMonitoring = true;
            }
        }

        /// <summary>
        /// Disabled while StartRunning is in progress and after it succeeds; re-enabled only when
        /// starting fails.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(StartRunningCommand))]
        public partial bool CanStartRunning { get; private set; } = true;

        /// <summary>
        /// Running is allowed only from the Monitoring state, so StartMonitoring must have
        /// completed first.
        /// </summary>
        [RelayCommand(CanExecute=nameof(CanStartRunning))]
        private async Task StartRunning()
        {
            try
            {
                if(_spreaderBot is null)
                    throw new Exception("Create bot first.");

                if(_spreaderBot.GetBotInfo().State != BotState.Monitoring)
                    throw new Exception("Can only start a bot that is already monitoring.");

                CanStartRunning = false;
                
                await _spreaderBot.StartRunning();
            }
            catch(Exception ex)
            {
                await _logger.Error_UI(ex, nameof(StartRunning));
                CanStartRunning = true;
            }
        }
        
        /// <summary>
        /// Edit fields for thresholds of an existing bot, kept separate from BuyAtBps and
        /// SellAtBps, which only feed creation.
        /// </summary>
        [ObservableProperty]
        public partial string BuyAtBpsEdit { get; set; } = "-20";
        
        [ObservableProperty]
        public partial string SellAtBpsEdit { get; set; } = "20";
        
        /// <summary>
        /// Writes the edited thresholds into the parameters returned by the bot and submits them
        /// through TryEditParams. A field that does not parse keeps the current threshold, so "-15"
        /// with "abc" changes only one side. A non-empty feedback list is shown as a dialog;
        /// parameters that are not a SpreaderBotParametersDTO produce an "Incorrect Type" dialog.
        /// </summary>
        [RelayCommand]
        private async Task ApplyChanges()
        {
            try
            {
                if(_spreaderBot is null)
                    throw new Exception("Create bot first.");

                if(_spreaderBot.GetParams() is SpreaderBotParametersDTO sbp)
                {
                    if(decimal.TryParse(SellAtBpsEdit, out var sell))
                    {
                        sbp.SpreadAtWhichToSellTakerTakerInBps = sell; 
                    }
                    if(decimal.TryParse(BuyAtBpsEdit, out var buy))
                    {
                        sbp.SpreadAtWhichToBuyTakerTakerInBps = buy; 
                    }

                    var vaidationFeedback = await _spreaderBot.TryEditParams(sbp);

                    if(vaidationFeedback.Count > 0)
                    {
                        await ShowMessageDialog("Validation", 
                            BuildMessageStringFromValidationFeedback(vaidationFeedback));
                        return;
                    }
                }
                else
                {
                    await ShowMessageDialog(null, "Incorrect Type");
                }
                
            }
            catch(Exception ex)
            {
                await _logger.Error_UI(ex, nameof(ApplyChanges));
            }
        }

        /// <summary>
        /// Asks the bot to stop with the user as reason; subscriptions are not removed here but by
        /// OnBotInfoNotifications once the bot reports Finished or Error, or by StopAsync.
        /// </summary>
        [RelayCommand]
        private async Task Stop()
        {
            try
            {
                if(_spreaderBot is null)
                    throw new Exception("Create bot first.");

                await _spreaderBot.Stop(BotStopReason.User);
            }
            catch(Exception ex)
            {
                await _logger.Error_UI(ex, nameof(Stop));
            }
        }
        
        /// <summary>
        /// Order book views for the two legs; their Data objects are replaced by SetupLegOrderbook
        /// and disposed by DisposeOrderbooks.
        /// </summary>
        public OrderbookViewModel AnchorOrderbook { get; }
        
        public OrderbookViewModel ContraOrderbook { get; }

        [ObservableProperty]
        public partial string AnchorOrderbookTitle { get; private set; } = "Anchor";
        
        [ObservableProperty]
        public partial string ContraOrderbookTitle { get; private set; } = "Contra";
        
        [ObservableProperty]
        public partial string SpreadOrderbookTitle { get; private set; } = "Spread";

        /// <summary>
        /// Fed by OnSpreadOrderbookSnapshots on the UI thread and cleared in DisposeOrderbooks.
        /// </summary>
        public SpreadOrderbookViewModel SpreadOrderbook { get; } = new();
        
        /// <summary>
        /// Reads the legs back from the bot's parameters rather than from the form. There must be
        /// exactly two legs; the anchor is the AnchorLegParameterDTO and the contra is the other
        /// one. Both instruments are resolved before any title or order book changes, so a lookup
        /// failure leaves the views untouched.
        /// </summary>
        private async Task SetupOrderbooks()
        {
            if(_spreaderBot is null)
                throw new Exception("Create bot first.");

            var botParams = _spreaderBot.GetParams();
            
            if(botParams.BotLegParameters.Count != 2)
            {
                throw new Exception("This bot requires two sets of botlegparameters");
            }

            var anchorLegParams = botParams.BotLegParameters.Values
                .OfType<AnchorLegParameterDTO>()
                .FirstOrDefault();
            
            if(anchorLegParams == null)
            {
                throw new Exception("The SpreaderBot requires an AnchorLegParameter: could not find AnchorLegParameter from params.");
            }

            var contraLegParams = botParams.BotLegParameters.Values
                .Where(x=>x.BotLegGuid != anchorLegParams.BotLegGuid)
                .FirstOrDefault();

            if(contraLegParams == null)
            {
                throw new Exception("Could not find ContraLegParameter from params.");
            }

            var anchorInstrument = GetAccountInstrument(anchorLegParams, "anchor");
            var contraInstrument = GetAccountInstrument(contraLegParams, "contra");

            AnchorOrderbookTitle = $"Anchor - {anchorLegParams.ExchangeName} - {anchorLegParams.SymbolSW}";
            ContraOrderbookTitle = $"Contra - {contraLegParams.ExchangeName} - {contraLegParams.SymbolSW}";
            SpreadOrderbookTitle = $"Spread - {anchorLegParams.ExchangeName} / {contraLegParams.ExchangeName}";
            
            // The spread order book's quantity currency is the user's base currency, matching the
            // unit selected for the leg books below.
            SpreadOrderbook.QtyCurrency = _engineSettingsService.GetUserBaseCurrency();

            await SetupLegOrderbook(AnchorOrderbook, anchorInstrument);
            await SetupLegOrderbook(ContraOrderbook, contraInstrument);
        }

        /// <summary>
        /// Resolves a leg to its instrument: first the exchange by the leg's API key id, then the
        /// instrument by SymbolSW. Either lookup failing throws with the leg name in the message,
        /// such as "Unable to get contra account.".
        /// </summary>
        private AccountInstrumentDTO GetAccountInstrument(BotLegParameterDTO legParameters, string legName)
        {
            if(!_subWay.TryGetSWExchange(legParameters.ApiKeyUniqueId, out var swExchange))
            {
                throw new Exception("Unable to get " + legName + " account.");
            }

            if(!swExchange.TryGetAccountInstrument(legParameters.SymbolSW, out var instrument))
            {
                throw new Exception("Unable to get " + legName + " instrument.");
            }

            return instrument;
        }
        
        /// <summary>
        /// The new data object is attached to both the order book and its header before the old one
        /// is disposed, so the view switches to the new data first. The instrument is selected
        /// last, once the data is in place and its quantity unit is set to quote quantity in the
        /// user's base currency.
        /// </summary>
        private async Task SetupLegOrderbook(OrderbookViewModel orderbook, AccountInstrumentDTO instrument)
        {
            var oldData = orderbook.Data;
                
            var data = new OrderbookDataViewModel(_clock);
            
            data.SelectedQuantityUnit = new QtyUnitOption(_engineSettingsService.GetUserBaseCurrency(), 
                OrderbookQuantityCurrencyType.Quote, false);
                
            orderbook.Data = data;
            orderbook.Header.Data = data;
                
            if(oldData != null)
            {
                await oldData.DisposeAsync();
            }

            await data.SelectInstrument(instrument);
        }
        
        /// <summary>
        /// Drops the snapshot if its pipe is gated; otherwise the update is handed to the UI thread
        /// and the method returns without waiting for it.
        /// </summary>
        private Task OnSpreadOrderbookSnapshots(SpreadOrderbookSnapshot snapshot)
        {
            if(!LetMessageThrough(MessagePipeName.OnSpreadOrderbookSnapshots))
            {
                return Task.CompletedTask;
            }
            
            RunOnUIThread(() =>
            {
                SpreadOrderbook.Update(snapshot);
            });
            
            return Task.CompletedTask;
        }
        
        public SpreaderLineChartViewModel SpreaderLineChart { get; }

        /// <summary>
        /// The gate is checked before the type test, so every snapshot is counted even when it is
        /// not a spreader snapshot and is then ignored.
        /// </summary>
        private Task OnBotFeedbackSnapshot(BotFeedbackDTO dto)
        {
            if(!LetMessageThrough(MessagePipeName.OnBotFeedbackSnapshot))
            {
                return Task.CompletedTask;
            }

            if(dto is not SpreaderBotFeedbackDTO sdto)
                return Task.CompletedTask;

            return SpreaderLineChart.OnFeedbackSnapshotAsync(sdto);
        }

        public SpreadCandleChartViewModel SpreadCandleChart { get; }

        /// <summary>
        /// Forwards gated candles straight to the candle chart and returns its task, so the caller
        /// awaits the chart's handling.
        /// </summary>
        private Task OnSpreaderBotSpreadCandles(SpreadCandleDTOExtended candle)
        {
            if(!LetMessageThrough(MessagePipeName.OnSpreaderBotSpreadCandles))
            {
                return Task.CompletedTask;
            }

            return SpreadCandleChart.OnSpreadCandleAsync(candle);
        }
        
        [ObservableProperty]
        public partial string BotFeedbackText { get; private set; } = "";

        /// <summary>
        /// Builds the bot summary text. Here the type test comes before the gate, so only spreader
        /// feedback is counted. Values use the "0.##" format, so 7.5 shows as "7.5" and 3 as "3";
        /// PnL values keep up to four decimals.
        /// </summary>
        private Task OnSpreaderBotFeedback(BotFeedbackDTO dto)
        {
            if(dto is not SpreaderBotFeedbackDTO sbfeedback)
                return Task.CompletedTask;

            if(!LetMessageThrough(MessagePipeName.OnSpreaderBotFeedback))
            {
                return Task.CompletedTask;
            }

            var sb = new StringBuilder();

            sb.AppendLine($"{"FeedbackDateTimeUTC:", _spacing}{sbfeedback.UpdatedDateTimeUTC}");
            sb.AppendLine($"{"SpreadOfferPriceInBps:", _spacing}{sbfeedback.SpreadOfferPriceInBps:0.##}");
            sb.AppendLine($"{"SpreadBidPriceInBps:", _spacing}{sbfeedback.SpreadBidPriceInBps:0.##}");

            sb.AppendLine($"{"SpreadAtWhichToBuyTakerTaker:", _spacing}{sbfeedback.SpreadAtWhichToBuyTakerTaker:0.##}");
            sb.AppendLine($"{"SpreadAtWhichToSellTakerTaker:",_spacing}{sbfeedback.SpreadAtWhichToSellTakerTaker:0.##}");

            sb.AppendLine(_separator);

            sb.AppendLine($"{"AnchorFilledQuantityBuysUserCurrency:", _spacing}" +
                          $"{sbfeedback.AnchorFilledQuantityBuysUserCurrency:0.##}");


            // A remaining quantity equal to decimal.MaxValue is printed as "-" instead of the
            // number; the same rule holds for the other three remaining-quantity lines.
            if(sbfeedback.AnchorBuyQuantityRemainingUserCurrency != decimal.MaxValue)
            {
                sb.AppendLine($"{"AnchorBuyQuantityRemainingUserCurrency:", _spacing}" +
                              $"{sbfeedback.AnchorBuyQuantityRemainingUserCurrency:0.##}");
            }
            else
            {
                sb.AppendLine($"{"AnchorBuyQuantityRemainingUserCurrency:", _spacing}" +
                              "-");
            }

            sb.AppendLine($"{"AnchorFilledQuantitySellsUserCurrency:", _spacing}" +
                          $"{sbfeedback.AnchorFilledQuantitySellsUserCurrency:0.##}");

            if(sbfeedback.AnchorSellQuantityRemainingUserCurrency != decimal.MaxValue)
            {
                sb.AppendLine($"{"AnchorSellQuantityRemainingUserCurrency:", _spacing}" +
                              $"{sbfeedback.AnchorSellQuantityRemainingUserCurrency:0.##}");
            }
            else
            {
                sb.AppendLine($"{"AnchorSellQuantityRemainingUserCurrency:", _spacing}" +
                              "-");
            }
            
            sb.AppendLine($"{"AnchorNetFilledQuantityUserCurrency:",_spacing}{sbfeedback.AnchorNetFilledQuantityUserCurrency:0.##}");
            sb.AppendLine($"{"AnchorUnrealizedPnLUserCurrency:",_spacing}" +
                          $"{sbfeedback.AnchorUPnLUserCurrencyGrossOfFees:0.####}");
           
            sb.AppendLine(_separator);

            sb.AppendLine($"{"ContraFilledQuantityBuysUserCurrency:", _spacing}" +
                          $"{sbfeedback.ContraFilledQuantityBuysUserCurrency:0.##}");


            if(sbfeedback.ContraBuyQuantityRemainingUserCurrency != decimal.MaxValue)
            {
                sb.AppendLine($"{"ContraBuyQuantityRemainingUserCurrency:", _spacing}" +
                              $"{sbfeedback.ContraBuyQuantityRemainingUserCurrency:0.##}");
            }
            else
            {
                sb.AppendLine($"{"ContraBuyQuantityRemainingUserCurrency:", _spacing}" +
                              "-");
            }
            
            sb.AppendLine($"{"ContraFilledQuantitySellsUserCurrency:", _spacing}" +
                          $"{sbfeedback.ContraFilledQuantitySellsUserCurrency:0.##}");

            if(sbfeedback.ContraSellQuantityRemainingUserCurrency != decimal.MaxValue)
            {
                sb.AppendLine($"{"ContraSellQuantityRemainingUserCurrency:", _spacing}" +
                              $"{sbfeedback.ContraSellQuantityRemainingUserCurrency:0.##}");
            }
            else
            {
                sb.AppendLine($"{"ContraSellQuantityRemainingUserCurrency:", _spacing}" +
                              "-");
            }

            sb.AppendLine($"{"ContraNetFilledQuantityUserCurrency:",_spacing}{sbfeedback.ContraNetFilledQuantityUserCurrency:0.##}");
            sb.AppendLine($"{"ContraUnrealizedPnLUserCurrency:",_spacing}" +
                          $"{sbfeedback.ContraUPnLUserCurrencyGrossOfFees:0.####}");


            sb.AppendLine(_separator);
           
            sb.AppendLine($"{"AverageSpreadPurchasePriceInBps:",_spacing}{sbfeedback.AverageSpreadPurchasePriceInBps:0.##}");
            sb.AppendLine($"{"AverageSpreadSalePriceInBps:",_spacing}{sbfeedback.AverageSpreadSalePriceInBps:0.##}");

            sb.AppendLine($"{"NetFilledQuantityUserCurrency:",_spacing}{sbfeedback.NetFilledQuantityUserCurrency:0.##}");
            
            sb.AppendLine($"{"RPnLUserCurrencyGrossOfFees:",_spacing}{sbfeedback.RPnLUserCurrencyGrossOfFees:0.##}");
            sb.AppendLine($"{"UPnlUserCurrencyGrossOfFees:",_spacing}{sbfeedback.UPnLUserCurrencyGrossOfFees:0.####}");
            sb.AppendLine($"{"ExchangeFeesPaidInUserCurrency:",_spacing}{sbfeedback.ExchangeFeesPaidInUserCurrency:0.##}");
            sb.AppendLine($"{"ExchangeFeesPaidInBasisPoints:",_spacing}{sbfeedback.ExchangeFeesPaidInBasisPoints:0.##}");

            sb.AppendLine($"{"MakerPercentage:",_spacing}{sbfeedback.MakerPercentage:0.##}");
            sb.AppendLine($"{"ProfitUserCurrency:",_spacing}{sbfeedback.ProfitUserCurrency:0.##}");
            
            sb.AppendLine(_separator);

            // Balances are listed only for legs in the leg map, each under its description and
            // closed by a separator; balances for unknown leg Guids are skipped.
            foreach(var kvp in sbfeedback.BotLegAvailableBalances)
            {
                if(_botLegParameters.TryGetValue(kvp.Key, out var blp))
                {
                    sb.AppendLine(GetBotLegDescription(blp));
                    sb.AppendLine($"{"AvailableBalance1InUserCurrency:", _spacing}{kvp.Value.AvailableBalance1InUserCurrency:0.##}");
                    sb.AppendLine($"{"AvailableBalance2InUserCurrency:", _spacing}{kvp.Value.AvailableBalance2InUserCurrency:0.##}");
                    sb.AppendLine($"{"SpotAndNetModeBuyingPowerInUserCurrency:",_spacing}" +
                                  $"{kvp.Value.SpotAndNetModeBuyingPowerInUserCurrency:0.##}");
                    sb.AppendLine($"{"SpotAndNetModeSellingPowerInUserCurrency:",_spacing}" +
                                  $"{kvp.Value.SpotAndNetModeSellingPowerInUserCurrency:0.##}");
                    sb.AppendLine(_separator);
                }
            }

            var text = sb.ToString();
            sb.Clear();
            
            // The finished string is captured before the UI update, so the setter only assigns it.
            SetTextOnUIThread(text => BotFeedbackText = text, text);
            
            return Task.CompletedTask;
        }
        
        [ObservableProperty] 
        public partial string AnchorLegInfoText { get; private set; } = "";
        
        [ObservableProperty] 
        public partial string ContraLegInfoText { get; private set; } = "";
        
        [ObservableProperty] 
        public partial string AnchorLegFeedbackText { get; private set; } = "";
        
        [ObservableProperty] 
        public partial string ContraLegFeedbackText { get; private set; } = "";

        /// <summary>
        /// Leg info arrives on the OnSpreaderBotLegInfo pipe, which has no LetOn...Pass toggle and
        /// so stays open as set in the constructor. The message's leg Guid picks the description,
        /// and a description containing "Anchor" routes the text to the anchor panel, any other to
        /// the contra panel.
        /// </summary>
        private Task OnBotLegInfoNotifications(BotLegInfoDTO dto)
        {
            if(dto is not SpreaderBotLegInfoDTO sdto)
                return Task.CompletedTask;

            if(!LetMessageThrough(MessagePipeName.OnSpreaderBotLegInfo))
            {
                return Task.CompletedTask;
            }

            if(!_botLegParameters.TryGetValue(dto.BotLegGuid, out var blp))
            {
                return Task.CompletedTask;
            }

            var legDescription = GetBotLegDescription(blp);
            var text = BuildLegDisplayText(sdto, legDescription);

            if(legDescription.Contains("Anchor"))
            {
                SetTextOnUIThread(text => AnchorLegInfoText = text, text);
            }
            else
            {
                SetTextOnUIThread(text => ContraLegInfoText = text, text);
            }
            
            return Task.CompletedTask;
        }

        /// <summary>
        /// Same flow as OnBotLegInfoNotifications, writing to the leg feedback panels instead:
        /// spreader-only DTOs, gate check, leg lookup by Guid, then routing by whether the
        /// description contains "Anchor".
        /// </summary>
        private Task OnBotLegFeedbackNotifications(BotLegFeedbackDTO dto)
        {
            if(dto is not SpreaderBotLegFeedbackDTO sdto)
                return Task.CompletedTask;

            if(!LetMessageThrough(MessagePipeName.OnSpreaderBotLegFeedback))
            {
                return Task.CompletedTask;
            }
            
            if(!_botLegParameters.TryGetValue(dto.BotLegGuid, out var blp))
            {
                return Task.CompletedTask;
            }

            var legDescription = GetBotLegDescription(blp);
            var text = BuildLegDisplayText(sdto, legDescription);

            if(legDescription.Contains("Anchor"))
            {
                SetTextOnUIThread(text => AnchorLegFeedbackText = text, text);
            }
            else
            {
                SetTextOnUIThread(text => ContraLegFeedbackText = text, text);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Produces the leg description on the first line followed by the DTO serialized as
        /// indented JSON. The callers pass the already cast spreader DTO, so T is the
        /// spreader-specific type.
        /// </summary>
        private static string BuildLegDisplayText<T>(T dto, string legName)
        {
            var sb = new StringBuilder();
            sb.AppendLine(legName);
            sb.AppendLine(SWSerializer.Serialize(dto,
                new JsonSerializerOptions()
                {
                    WriteIndented = true
                }));

            var text = sb.ToString();
            sb.Clear();
            return text;
        }
        
        /// <summary>
        /// Updates the line chart's point limit from each gated bot info message. When the bot
        /// reaches Finished or Error, this handler waits 5 seconds before unsubscribing, so
        /// notifications arriving within that window still reach the handlers.
        /// </summary>
        private async Task OnBotInfoNotifications(BotInfoDTO dto)
        {
            if(!LetMessageThrough(MessagePipeName.OnBotInfoNotifications))
            {
                return;
            }
            
            await SpreaderLineChart.SetMaxPointsAsync(dto.MaxNumberOfItemsInFeedbackSnapshots);

            if(dto.State is BotState.Finished or BotState.Error)
            {
                await Task.Delay(5000);
                await PerformUnsubscriptions();
            }
        }

        /// <summary>
        /// Does nothing without a bot or when subscriptions are not active. The flag is cleared
        /// before the first await, so a concurrent call from StopAsync or the Finished handler sees
        /// it false and returns instead of unsubscribing a second time.
        /// </summary>
        private async Task PerformUnsubscriptions()
        {
            if(_spreaderBot is null || !_notificationSubscriptionsActive)
                return;

            _notificationSubscriptionsActive = false;
            
            // Each stream is removed by passing the same handler that was subscribed in
            // StartMonitoring.
            await _spreaderBot.SubscribeToSpreadOrderBookSnapshots(
                SWSubscribeType.Unsubscribe,
                OnSpreadOrderbookSnapshots);

            await _spreaderBot.SubscribeToSpreaderBotCandles(
                SWSubscribeType.Unsubscribe, 
                OnSpreaderBotSpreadCandles);

            await _spreaderBot.SubscribeToBotInfoNotifications(
                SWSubscribeType.Unsubscribe,
                OnBotInfoNotifications);

            await _spreaderBot.SubscribeToBotFeedbackNotifications(
                SWSubscribeType.Unsubscribe,
                OnSpreaderBotFeedback);

            await _spreaderBot.SubscribeToBotFeedbackSnapshot(
                SWSubscribeType.Unsubscribe,
                OnBotFeedbackSnapshot);

            await _spreaderBot.SubscribeToBotLegInfoNotifications(
                SWSubscribeType.Unsubscribe,
                OnBotLegInfoNotifications);

            await _spreaderBot.SubscribeToBotLegFeedbackNotifications(
                SWSubscribeType.Unsubscribe,
                OnBotLegFeedbackNotifications);
        }

        /// <summary>
        /// Disposes the leg order book data without detaching it, and clears the spread book;
        /// StopAsync calls this after unsubscribing.
        /// </summary>
        private async Task DisposeOrderbooks()
        {
            if(AnchorOrderbook.Data is not null)
                await AnchorOrderbook.Data.DisposeAsync();

            if(ContraOrderbook.Data is not null)
                await ContraOrderbook.Data.DisposeAsync();

            SpreadOrderbook.Clear();
        }

        /// <summary>
        /// Captures the text and the setter in one closure so the property is assigned on the UI
        /// thread.
        /// </summary>
        private static void SetTextOnUIThread(Action<string> setter, string text)
        {
            RunOnUIThread(() => setter(text));
        }
        
        /// <summary>
        /// Runs inline when already on the dispatcher thread; otherwise the action is queued with
        /// Post and runs later, so callers do not wait for it.
        /// </summary>
        private static void RunOnUIThread(Action action)
        {
            if(PlatformServices.Dispatcher.CheckAccess())
            {
                action();
                return;
            }

            PlatformServices.Dispatcher.Post(action);
        }
        
        /// <summary>
        /// Each LetOn...Pass switch opens or closes one message pipe through its partial OnChanged
        /// method below; all start open to match the constructor.
        /// </summary>
        [ObservableProperty]
        public partial bool LetOnAnchorOrderbookSnapshotPass { get; set; } = true;
        
        [ObservableProperty]
        public partial bool LetOnContraOrderbookSnapshotPass { get; set; } = true;
        
        [ObservableProperty]
        public partial bool LetOnSpreadOrderbookSnapshotsPass { get; set; } = true;
        
        [ObservableProperty]
        public partial bool LetOnBotInfoNotificationsPass { get; set; } = true;
        
        [ObservableProperty]
        public partial bool LetOnSpreaderBotFeedbackPass { get; set; } = true;
        
        [ObservableProperty]
        public partial bool LetOnBotFeedbackSnapshotPass { get; set; } = true;
        
        [ObservableProperty]
        public partial bool LetOnSpreaderBotSpreadCandlesPass { get; set; } = true;
        
        [ObservableProperty]
        public partial bool LetOnSpreaderBotLegFeedbackPass { get; set; } = true;

        /// <summary>
        /// Every call counts one message on the pipe's monitor, including messages that are then
        /// dropped, and returns whether the pipe is open. A pipe with no monitor throws.
        /// </summary>
        private bool LetMessageThrough(MessagePipeName mpn)
        {
            if(!_messages.TryGetValue(mpn, out var mm))
            {
                throw new Exception("Unhandled Message pipe!");
            }
            
            mm.IncrementMessageCount();
            return mm.LetMessageThrough;
        }

        /// <summary>
        /// Flips the gate of an existing monitor; an unknown pipe is ignored rather than throwing.
        /// </summary>
        private void SetLetMessageThrough(MessagePipeName mpn, bool letMessageThrough)
        {
            if(_messages.TryGetValue(mpn, out var mm))
            {
                mm.LetMessageThrough = letMessageThrough;
            }
        }
        
        partial void OnLetOnAnchorOrderbookSnapshotPassChanged(bool value)
            => SetLetMessageThrough(MessagePipeName.OnAnchorOrderbookSnapshot, value);

        partial void OnLetOnContraOrderbookSnapshotPassChanged(bool value)
            => SetLetMessageThrough(MessagePipeName.OnContraOrderbookSnapshot, value);
        
        partial void OnLetOnSpreadOrderbookSnapshotsPassChanged(bool value)
            => SetLetMessageThrough(MessagePipeName.OnSpreadOrderbookSnapshots, value);
        
        partial void OnLetOnBotInfoNotificationsPassChanged(bool value)
            => SetLetMessageThrough(MessagePipeName.OnBotInfoNotifications, value);
        
        partial void OnLetOnSpreaderBotFeedbackPassChanged(bool value)
            => SetLetMessageThrough(MessagePipeName.OnSpreaderBotFeedback, value);
        
        partial void OnLetOnBotFeedbackSnapshotPassChanged(bool value)
            => SetLetMessageThrough(MessagePipeName.OnBotFeedbackSnapshot, value);
        
        partial void OnLetOnSpreaderBotSpreadCandlesPassChanged(bool value)
            => SetLetMessageThrough(MessagePipeName.OnSpreaderBotSpreadCandles, value);
        
        partial void OnLetOnSpreaderBotLegFeedbackPassChanged(bool value)
            => SetLetMessageThrough(MessagePipeName.OnSpreaderBotLegFeedback, value);

        /// <summary>
        /// Writes one line per pipe, in enum order, using each monitor's ToString, as a single info
        /// log entry.
        /// </summary>
        [RelayCommand]
        private async Task WriteMessageMonitorToLogs()
        {
            try
            {
                var sb = new StringBuilder();
                foreach(var mpn in Enum.GetValues<MessagePipeName>())
                {
                    if(_messages.TryGetValue(mpn, out var mm))
                    {
                        sb.AppendLine(mm.ToString());
                    }
                }

                await _logger.Info(sb.ToString());
                sb.Clear();
            }
            catch(Exception ex)
            {
                await _logger.Error_UI(ex, nameof(WriteMessageMonitorToLogs));
            }
        }

        /// <summary>
        /// Asks the bot to close its positions at market; without a created bot the call is logged
        /// as an error.
        /// </summary>
        [RelayCommand]
        private async Task CloseAtMarket()
        {
            try
            {
                if(_spreaderBot is null)
                    throw new Exception("Create bot first.");

                await _spreaderBot.ClosePositionsAtMarket();
            }
            catch(Exception ex)
            {
                await _logger.Error_UI(ex, nameof(CloseAtMarket));
            }
        }
        
        /// <summary>
        /// Asks the bot to write its logs to CSV; like the other bot commands it needs a created
        /// bot.
        /// </summary>
        [RelayCommand]
        private async Task WriteBotLogsToCsv()
        {
            try
            {
                if(_spreaderBot is null)
                    throw new Exception("Create bot first.");

                await _spreaderBot.WriteBotLogsToCSV();
            }
            catch(Exception ex)
            {
                await _logger.Error_UI(ex, nameof(WriteBotLogsToCsv));
            }
        }

        /// <summary>
        /// Holds one of the strings in BotLegDescriptions; PlaceBotLegOrder maps it back to a leg
        /// Guid.
        /// </summary>
        [ObservableProperty]
        public partial string? SelectedBotLegDescription { get; set; }
        
        [ObservableProperty]
        public partial string PlaceBotLegOrderSize { get; set; } = "";

        /// <summary>
        /// Finds the leg by rebuilding each stored leg's description and comparing it with the
        /// selected one, then places a manual market order of the parsed size. An empty or
        /// unparsable size makes decimal.Parse throw, and the error is logged.
        /// </summary>
        [RelayCommand]
        private async Task PlaceBotLegOrder()
        {
            try
            {
                if(_spreaderBot is null)
                    throw new Exception("Create bot first.");

                var legDescription = SelectedBotLegDescription ?? 
                                     throw new Exception("Select a bot leg first.");
                
                var (botLegGuid, _) = _botLegParameters.Where(x => GetBotLegDescription(x.Value) == legDescription).FirstOrDefault();

                var size = decimal.Parse(PlaceBotLegOrderSize);

                await _spreaderBot.PlaceManualMarketOrderOnBotLeg(botLegGuid, size);
            }
            catch(Exception ex)
            {
                await _logger.Error_UI(ex, nameof(PlaceBotLegOrder));
            }
        }

        /// <summary>
        /// Format shared by the picker, the feedback text and the anchor/contra routing, for
        /// example "Anchor - X - S1".
        /// </summary>
        private static string GetBotLegDescription(BotLegParameterDTO blp)
        {
            return blp.LegName + " - " + blp.ExchangeName + " - " + blp.SymbolSW;
        }
        
        public ObservableCollection<string> BotLegDescriptions { get; } = [];

        /// <summary>
        /// Joins entries as "(Type): message", separated by a blank line, so two entries give "(A):
        /// m1", an empty line, then "(B): m2".
        /// </summary>
        private static string BuildMessageStringFromValidationFeedback(List<ValidationFeedback> fb)
        {
            return string.Join(Environment.NewLine + Environment.NewLine, fb
                .Select(x => "(" + x.ValidationFeedbackType + "): " + x.Message)
                .ToArray());
        }

        /// <summary>
        /// Shows the message in the window-scoped overlay dialog service; when that service is not
        /// available the message is silently skipped.
        /// </summary>
        private async Task ShowMessageDialog(string? title, string message)
        {
            var dialogs = GetService<IOverlayDialogService>(OverlayScope.Window);
            if(dialogs is not null)
            {
                await dialogs.ShowMessage(title, message);
            }
        }
    }
}
