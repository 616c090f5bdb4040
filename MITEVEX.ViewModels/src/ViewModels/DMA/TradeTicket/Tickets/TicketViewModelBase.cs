/*
 * Shared state and helpers for trade tickets. The constructor stores the ticket data and purpose
 * and builds an order-side stream. Subclasses supply the ticket type, description and the
 * conversion to and from a TradeAction, leaning on the protected checks here. Those checks either
 * show an overlay message or write feedback and error text, then return false or null so the
 * caller can stop. Subscriptions gathered in _disposable end when Dispose runs.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using DynamicData;
using ReactiveUI;
using MITEVEX.Core.Utilities;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.UIModels;
using MITEVEX.ViewModels.Models;
using MITEVEX.WebService.Models;
using MITEVEX.Core.ViewModels.ViewModels;

namespace MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets;

public abstract partial class TicketViewModelBase
        : ViewModelBase, IDisposable
{
    #region Ticket Properties

    protected TicketsPurpose _purpose;

    protected IObservable<OrderSide> _orderSideObservable;


    [ObservableProperty]
    public partial TicketDataViewModel TicketData { get; set; }

    [ObservableProperty]
    public partial string TradeText { get; protected set; }

    [ObservableProperty]
    public partial bool IsReduceOnlySupported { get; set; }

    [ObservableProperty]
    public partial bool IsPostOnlySupported { get; set; }

    [ObservableProperty]
    public partial decimal? MaxOrderQuantity { get; set; }

    [ObservableProperty]
    public partial decimal? MaxOrderValue { get; set; }

    [ObservableProperty]
    public partial decimal? MinOrderQuantity { get; set; }

    [ObservableProperty]
    public partial decimal? MinOrderValue { get; set; }

    [ObservableProperty]
    public partial bool IsTicketEnabledForUserOnExchange { get; protected set; }
    [ObservableProperty]
    public partial bool IsTicketEnabledForPurpose { get; protected set; }
    /// <summary>
    /// Starts true, so a new ticket is treated as valid until a subclass says otherwise.
    /// </summary>
    [ObservableProperty]
    public partial bool IsTicketParametersValid { get; protected set; } = true;

    [ObservableProperty]
    public partial string ValidationErrorMessage { get; protected set; } = _defaultValidationErrorMessage;

    #endregion

    #region Constructor

    protected readonly CompositeDisposable _disposable = new CompositeDisposable();
    /// <summary>
    /// Used both as the initial ValidationErrorMessage and as the suffix of the multi-error
    /// message.
    /// </summary>
    protected const string _defaultValidationErrorMessage = "Validation Errors - Please check ticket parameters";

    protected TicketViewModelBase(TicketDataViewModel ticketData,
                                  TicketsPurpose purpose)
            : base()
    {
        TicketData = ticketData;
        _purpose = purpose;

        // Only buySell reaches GetOrderSide; reduce-only and position mode act as triggers, so
        // changing either re-runs GetOrderSide. The stream is not subscribed here, and each
        // subscriber gets its own chain.
        _orderSideObservable = Observable
                .CombineLatest(this.WhenAnyValue(x => x.TicketData.SelectedBuySell),
                               this.WhenAnyValue(x => x.TicketData.IsReduceOnly),
                               this.WhenAnyValue(x => x.TicketData.SelectedInstrument.PositionMode),
                               (buySell, reduceOnly, positionMode) => new { buySell, reduceOnly, positionMode })
                .Select(x => TicketData.GetOrderSide(x.buySell));
    }

    #endregion

    #region Abstract Methods

    public abstract TradeTicketType TicketType { get; }
    public abstract bool HasOwnTradeButtons { get; }
    public abstract OrderCreationSource? TicketCreationSource { get; }
    public abstract string TicketDescription { get; }
    public abstract Task<(bool IsValid, TradeAction? TradeAction)> TryGetTradeAction();
    public abstract void SetupFromTradeAction(TradeAction tradeAction);

    #endregion

    #region Private Methods

    protected decimal GetQuantityToTrade(BuySell buySell)
    {
        // A null default quantity becomes 0 before it is rounded with the increment size. Sells
        // come back negative, e.g. a rounded 5 on Sell gives -5.
        var quantity = NumberUtils.RoundToNearestValue(TicketData.QuantityDefault.GetValueOrDefault(), TicketData.IncrementSizeDefault);
        if (buySell == BuySell.Sell)
            quantity *= -1m;

        return quantity;
    }

    /// <summary>
    /// Returns false for Invalid even when no overlay service resolves, in which case nothing is
    /// shown. Unlike the account checks, this lookup passes no OverlayScope.
    /// </summary>
    protected async Task<bool> ValidateOrderSide(OrderSide orderSide)
    {
        if (orderSide == OrderSide.Invalid)
        {
            var overlayService = GetService<IOverlayDialogService>();
            if (overlayService != null)
            {
                await overlayService.ShowMessage("Error", "Select order side");
            }

            return false;
        }

        return true;
    }

    /// <summary>
    /// Only zero is rejected, so the negative quantities GetQuantityToTrade makes for sells pass. A
    /// null TicketData fails without writing any feedback.
    /// </summary>
    protected bool ValidateQuantity(decimal quantity)
    {
        if (TicketData == null)
            return false;

        if (quantity == 0)
        {
            TicketData.FeedbackDefault = new SWTradeQtyDetail(SWTradeQtyStatus.Error,
                                                              0,
                                                              "Trade quantity must be greater than zero");
            return false;
        }

        return true;
    }

    /// <summary>
    /// A count above 1 replaces the given text. For example, 3 gives "3 Validation Errors - Please
    /// check ticket parameters". A count of 0 or 1 keeps errorMessage as passed.
    /// </summary>
    protected void SetValidationErrorMessage(string errorMessage,
                                             int errorCount)
    {
        if (errorCount > 1)
        {
            errorMessage = errorCount + " " + _defaultValidationErrorMessage;
        }
        ValidationErrorMessage = errorMessage;
    }

    /// <summary>
    /// With the default empty additionalMessage, the result ends in ". " with a trailing space.
    /// </summary>
    protected string UpdateValidationMessage(string propertyName,
                                                 string additionalMessage = "")
    {
        var propertyString = StringUtils.SeparateStringOnCapitalLetters(propertyName);
        return "Could not validate " + propertyString + ". " + additionalMessage;
    }

    /// <summary>
    /// Yields null both when no instrument is selected and when it is not an AccountInstrumentDTO;
    /// the message shows only if a local overlay service exists.
    /// </summary>
    protected async Task<AccountInstrumentDTO?> TryGetAccountInstrument()
    {
        var instrument = TicketData.SelectedInstrument?.Instrument as AccountInstrumentDTO;
        if (instrument == null)
        {
            var overlayService = GetService<IOverlayDialogService>(OverlayScope.Local);
            if (overlayService != null)
            {
                await overlayService.ShowMessage("Error", "Selected instrument must be an account instrument to trade");
            }

            return null;
        }

        return instrument;
    }
    /// <summary>
    /// Same pattern as TryGetAccountInstrument: null plus an optional local overlay message when no
    /// account is selected.
    /// </summary>
    protected async Task<ISWExchange?> TryGetAccount()
    {
        if (TicketData.SelectedAccount == null)
        {
            var overlayService = GetService<IOverlayDialogService>(OverlayScope.Local);
            if (overlayService != null)
            {
                await overlayService.ShowMessage("Error", "Selected account cannot be null when trading");
            }

            return null;
        }

        return TicketData.SelectedAccount;
    }
    #endregion

    #region Dispose

    /// <summary>
    /// Overrides should call this so subscriptions added to _disposable, such as the exchange
    /// binding, are released.
    /// </summary>
    public virtual void Dispose()
    {
        _disposable.Dispose();
    }
    #endregion

    #region Binding Handlers
    /// <summary>
    /// Static setters let code elsewhere in the assembly assign these protected-set properties
    /// through the host instance.
    /// </summary>
    internal static void __SWBindingSet_IsTicketEnabledForUserOnExchange(TicketViewModelBase host, bool value)
    {
        host.IsTicketEnabledForUserOnExchange = value;
    }
    internal static void __SWBindingSet_TradeText(TicketViewModelBase host, string value)
    {
        host.TradeText = value;
    }

    #endregion
}
