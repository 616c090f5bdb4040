/*
 * Holds one user's UI preferences as mutable properties. Initializers set the defaults, so a new
 * instance starts with dark theme, every confirmation and most notifications turned on. As a
 * record, two instances are equal when their properties match, but the list properties compare by
 * reference, not by their contents.
 */
using MITEVEX.Models.Enums;
using MITEVEX.WebService.Models.Enums;

namespace MITEVEX.Models.DTO.Settings;

public record UISettingsDTO
{
    // --- General ---

    public bool PrivacyMode { get; set; }
    public bool DarkTheme { get; set; } = true;
    public bool AcknowledgedOrdersOnCompletion { get; set; } = true;

    // --- Quantity Input ---

    public MITEVEX.Models.Enums.QuantityInputOption QuantityInputView { get; set; }
    public bool QuickFillAddsToCurrentValue { get; set; } = true;
    /// <summary>
    /// Defaults to null rather than an empty list, so readers must handle null. Nothing here checks
    /// for duplicates or ordering.
    /// </summary>
    public List<decimal>? QuickTradeQuantities { get; set; }
    public List<decimal>? PricingWidgetIncrement { get; set; }
    public bool PriceSelectorShowIncrmementButtons { get; set; } = true;

    // --- Quantity Pricing Widget ---

    public bool PricingWidgetShowSelectAndExecute { get; set; }
    /// <summary>
    /// Defaults to 0.01. No range check is applied here, so zero or negative values are stored as
    /// given.
    /// </summary>
    public decimal MaxSlippageForMarketOrders { get; set; } = 0.01M;

    // --- Quick Trading ---

    public bool IsSimpleQuickTradingView { get; set; } = true;

    // --- Orderbook ---

    public bool FilterOnAccountOnDMA { get; set; }
    public bool FilterOnSymbolOnDMA { get; set; }

    // --- Quantity Order Book ---

    public List<decimal>? QuantityOrderbookQuantities { get; set; }

    // --- Algo Summary ---

    public bool ShowArchivedAlgosInAlgoManager { get; set; }

    // --- ReactUI Confirmations ---

    public bool ConfirmOrderPlacement { get; set; } = true;
    public bool ConfirmAlgoCreation { get; set; } = true;
    public bool ConfirmCloseAtMarket { get; set; } = true;
    public bool ConfirmQuickTrade { get; set; } = true;
    public bool ConfirmOrderCancellation { get; set; } = true;
    public bool ConfirmOrderAmendment { get; set; } = true;
    public bool ConfirmAutomationCreation { get; set; } = true;
    /// <summary>
    /// Defaults to 3. Zero or negative counts are not rejected by this type.
    /// </summary>
    public int MaxToastNotificationCount { get; set; } = 3;
    public ToastPosition ToastPosition { get; set; } = ToastPosition.BottomRight;
    public ToastScreen ToastScreen { get; set; } = ToastScreen.MainIxnorenScreen;
    public bool ToastNotificationDoNotDisturb { get; set; }
    public bool ShowFillNotifications { get; set; } = true;
    public bool ShowConfirmationOnAppClose { get; set; } = true;
    public bool HotKeysEnabled { get; set; } = true;
    public bool SafeShutDown { get; set; } = true;
    public bool ShowAlgoOrdersOnOrdersTable { get; set; } = true;

    // --- Panel State Tracking ---

    public bool IsSideBarPinned { get; set; }
    public bool IsLogsPanelPinned { get; set; }
    public bool IsFeedbackPanelPinned { get; set; }
}
