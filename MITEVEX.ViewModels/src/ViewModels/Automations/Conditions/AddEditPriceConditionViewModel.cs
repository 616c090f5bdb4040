/*
 * Builds the parameters for a price condition from four user choices: an instrument, a price type
 * (last price, best bid or best ask), a comparison operator and a target price. The private
 * constructor connects reactive pipelines to an InstrumentSelectionService. An instrument chosen
 * through that service becomes SelectedInstrument. SelectedInstrument then sets the price step
 * size, creates a new price picker and prefills Price with the first live bid. The starting
 * instrument is either the given symbol or the highest-ranked instrument on the exchange.
 * CreateConditionParameters packages the current choices, and Dispose releases the shared
 * CompositeDisposable along with the service.
 */
using ReactiveUI.Binding;
using CommunityToolkit.Mvvm.ComponentModel;
using DynamicData;
using System.Reactive.Disposables.Fluent;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.DTO.Public;
using System.Reactive.Subjects;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Automations;
using MITEVEX.Models.EngineModels.Automations.Conditions.CreationParameters;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.DMA.Header;
using MITEVEX.ViewModels.ViewModels.Instruments;
using MITEVEX.ViewModels.ViewModels.PriceNVC;
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.ViewModels.Automations.Conditions
{
    using ReactiveUI;
    using global::System.Reactive.Linq;
    public partial class AddEditPriceConditionViewModel : ViewModelBase, IAddEditConditionViewModel, IDisposable
    {
        private readonly global::System.Reactive.Disposables.CompositeDisposable _disposable = new();
        private readonly InstrumentSelectionService _instrumentSelectionService = new InstrumentSelectionService(null);

        public AddEditPriceConditionViewModel(ExchangeName defaultExchange, string defaultSymbolSW = null) : this(defaultExchange, defaultSymbolSW, default)
        {
        }


        /// <summary>
        /// Maps the stored parameter type back to a ConditionPriceType. A BBO parameter whose side
        /// is neither Bid nor Ask keeps the enum's default value.
        /// </summary>
        public AddEditPriceConditionViewModel(PriceOverTimeConditionParameterBase parameters) : this(parameters.ExchangeName, parameters.SymbolSW, parameters.TargetPrice)
        {
            this.PriceBasedConditionOperator = parameters.PriceBasedConditionOperator;

            if (parameters is LastPriceConditionParameters)
            {
                ConditionPriceType = ConditionPriceType.LastPrice;
            }
            else if (parameters is BBOPriceConditionParameters bboPriceConditionParameters)
            {
                if (bboPriceConditionParameters.BBOSide == BBOSide.Bid)
                {
                    ConditionPriceType = ConditionPriceType.BestBid;
                }
                else if (bboPriceConditionParameters.BBOSide == BBOSide.Ask)
                {
                    ConditionPriceType = ConditionPriceType.BestAsk;
                }
            }
        }

        /// <summary>
        /// The order of steps matters here: Price must be assigned before the prefill pipeline is
        /// created, because that pipeline may skip its first instrument to protect the assigned
        /// value.
        /// </summary>
        private AddEditPriceConditionViewModel(ExchangeName defaultExchange, string defaultSymbolSW = null,
            decimal? defaultPrice = default)
        {
            InstrumentSelectionButton = new InstrumentSelectionButtonViewModel(_instrumentSelectionService, null);


            _instrumentSelectionService.SelectedInstrumentChanged
                .ObserveOn(ReactiveUI.RxApp.MainThreadScheduler)
                .BindTo(this, x => x.SelectedInstrument).DisposeWith(_disposable);

            // With no instrument selected, the step size falls back to 1.
            this.WhenAnyValue(x => x.SelectedInstrument).Select(x => (x?.Instrument.PriceStepSize ?? 1) / 1.000000000m)
                .ObserveOn(ReactiveUI.RxApp.MainThreadScheduler).BindTo(this, x => x.PriceStepSize)
                .DisposeWith(_disposable);

            this.WhenAnyValue(x => x.SelectedInstrument).ObserveOn(ReactiveUI.RxApp.MainThreadScheduler)
                .Select(x =>
                {
                    // Disposes the previous picker before replacing it, so each instrument change
                    // leaves exactly one live picker.
                    PriceViewModel?.Dispose();

                    return new PricePickerViewModel(x?.Instrument);
                })
                .BindTo(this, x => x.PriceViewModel).DisposeWith(_disposable);

            this.Price = defaultPrice;

            // When editing with a stored price, skip is 1, so the first selected instrument keeps
            // that price. For example, with a defaultPrice of 100 the initial instrument leaves
            // Price at 100, but a later instrument change resets it.
            var skip = defaultPrice.HasValue ? 1 : 0;

            // For each instrument, null is emitted first to clear Price, followed by the first
            // non-null bid from a PriceHelper. Switch drops a pending lookup when another
            // instrument arrives. Using disposes the helper when Take(1) completes or the inner
            // sequence is dropped, which unsubscribes it from BBO.
            this.WhenAnyValue(x => x.SelectedInstrument).WhereNotNull().Skip(skip)
                .Select(x => Observable.Concat(
                    Observable.Return<decimal?>(null),
                    Observable.Using(() => new PriceHelper(x.Instrument), helper => helper.Price.WhereNotNull().Take(1))))
                .Switch()
                .ObserveOn(ReactiveUI.RxApp.MainThreadScheduler)
                .BindTo(this, x => x.Price).DisposeWith(_disposable);


            // With a symbol given, that instrument is looked up directly. Otherwise the exchange's
            // instrument collection is ranked and its top entry is taken, re-emitting only when
            // the top entry changes.
            var instrument = !string.IsNullOrEmpty(defaultSymbolSW)
                ? DesktopServices.InstrumentsService.GetInstrument(defaultSymbolSW, defaultExchange)
                : DesktopServices.InstrumentsService.GetInstruments(defaultExchange)
                    .ToCollection()
                    .Select(x => x.OrderByDescending(y => InstrumentSelectionService.RankInstrument(y, null))
                        .FirstOrDefault())
                    .DistinctUntilChanged();

            // Only the first non-null instrument is used. The async lambda starts the selection,
            // and the selected result comes back through SelectedInstrumentChanged rather than
            // through this subscription.
            instrument
                .WhereNotNull()
                .Take(1)
                .Select(async x => await _instrumentSelectionService.Select(x)).Subscribe()
                .DisposeWith(_disposable);
        }

        public MITEVEX.ViewModels.ViewModels.DMA.Header.InstrumentSelectionButtonViewModel InstrumentSelectionButton
            { get; init; }

        /// <summary>
        /// Starts with a picker that has no instrument, until the first selection replaces it.
        /// </summary>
        [ObservableProperty] public partial PricePickerViewModel PriceViewModel { get; private set; } = new(null);

        [ObservableProperty] public partial InstrumentViewModel SelectedInstrument { get; private set; }

        public ConditionPriceType[] ConditionPriceTypes { get; } = Enum.GetValues<ConditionPriceType>();

        [ObservableProperty] private ConditionPriceType _conditionPriceType;

        public PriceBasedConditionOperators[] PriceBasedConditionOperators { get; } =
            Enum.GetValues<PriceBasedConditionOperators>();

        [ObservableProperty] private PriceBasedConditionOperators _priceBasedConditionOperator;


        [ObservableProperty] private decimal? _price;

        [ObservableProperty] public partial decimal PriceStepSize { get; private set; } = 1;

        /// <summary>
        /// Throws if no instrument is selected. A null Price becomes a target of 0.1, and any price
        /// type outside the three handled cases throws NotSupportedException.
        /// </summary>
        public ConditionParametersViewModelBase CreateConditionParameters()
        {
            if (SelectedInstrument == null)
            {
                throw new Exception("");
            }

            PriceOverTimeConditionParameterBase creationParameters;
            switch (ConditionPriceType)
            {
                case ConditionPriceType.BestBid:
                    creationParameters = new BBOPriceConditionParameters
                    {
                        ExchangeName = SelectedInstrument.ExchangeName,
                        TargetPrice = Price ?? 0.1m,
                        PriceBasedConditionOperator = PriceBasedConditionOperator,
                        SymbolSW = SelectedInstrument.SymbolSW,
                        BBOSide = BBOSide.Bid
                    };
                    break;
                case ConditionPriceType.BestAsk:
                    creationParameters = new BBOPriceConditionParameters
                    {
                        ExchangeName = SelectedInstrument.ExchangeName,
                        TargetPrice = Price ?? 0.1m,
                        PriceBasedConditionOperator = PriceBasedConditionOperator,
                        SymbolSW = SelectedInstrument.SymbolSW,
                        BBOSide = BBOSide.Ask
                    };
                    break;
                case ConditionPriceType.LastPrice:
                    creationParameters = new LastPriceConditionParameters
                    {
                        ExchangeName = SelectedInstrument.ExchangeName,
                        TargetPrice = Price ?? 0.1m,
                        PriceBasedConditionOperator = PriceBasedConditionOperator,
                        SymbolSW = SelectedInstrument.SymbolSW,
                    };
                    break;
                default:
                    throw new NotSupportedException();
            }


            return new PriceConditionParametersViewModel(creationParameters, SelectedInstrument.Instrument);
        }

        /// <summary>
        /// The current picker is disposed first, then every subscription, and then the selection
        /// service created by this view model.
        /// </summary>
        public void Dispose()
        {
            PriceViewModel?.Dispose();
            _disposable.Dispose();
            _instrumentSelectionService.Dispose();
        }

        /// <summary>
        /// Subscribes to BBO updates when constructed and republishes each update's bid, whatever
        /// ConditionPriceType is set. Dispose unsubscribes by passing the same callback.
        /// </summary>
        private class PriceHelper : IDisposable
        {
            private readonly SWInstrumentDTO _instrument;

            public IObservable<decimal?> Price => _priceSubject;

            public PriceHelper(SWInstrumentDTO instrument)
            {
                _instrument = instrument;
                DesktopServices.InstrumentsService.SubcribeToBBO(SWSubscribeType.BBO, instrument, OnBBOChanged);
            }

            private Task OnBBOChanged(BBODTO bbo)
            {
                _priceSubject.OnNext(bbo.Bid);

                return Task.CompletedTask;
            }

            /// <summary>
            /// Holds only the latest bid, so a subscriber that arrives after an update still
            /// receives it. Field initializers run before the constructor body, so the subject
            /// exists before the BBO subscription can call OnBBOChanged.
            /// </summary>
            private ReplaySubject<decimal?> _priceSubject = new ReplaySubject<decimal?>(1);

            public void Dispose()
            {
                DesktopServices.InstrumentsService.SubcribeToBBO(SWSubscribeType.Unsubscribe, _instrument, OnBBOChanged);
            }
        }
    }
}
