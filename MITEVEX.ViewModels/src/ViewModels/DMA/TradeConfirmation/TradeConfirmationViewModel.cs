/*
 * Dialog content that confirms either a direct order placement or an algo action. It exposes a
 * title, an algo flag and a parameters view model chosen per action kind. The Yes and No handlers
 * only return the matching DialogResult. Dispose passes disposal on to the parameters.
 */
using MITEVEX.Core.Utilities;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.UIModels;
using MITEVEX.Utilities;
using static MITEVEX.ViewModels.Services.DesktopServices;
using MITEVEX.ViewModels.ViewModels.Algos.Parameters;
using MITEVEX.ViewModels.ViewModels.Instruments;
using MITEVEX.ViewModels.ViewModels.Trading;

namespace MITEVEX.ViewModels.ViewModels.DMA.TradeConfirmation;

public class TradeConfirmationViewModel : ViewModelBase, IDoWorkDialogContent, IDisposable
{
    public string OrderTitle { get; private set; }
    public bool IsAlgoAction { get; private set; }

    public TradeParametersViewModelBase Parameters { get; private set; }

    public TradeConfirmationViewModel(PlaceOrderTradeActionWithCorrectlySizedOrders placeOrderTradeAction)
    {
        // The title is pluralised by order count. For example, type "Limit" with 3 sized orders
        // gives "Limit Orders", and with one it gives "Limit Order".
        var title = placeOrderTradeAction.CorrectlySizedOrders.Count() == 1 ? $"{placeOrderTradeAction.Type} Order" : $"{placeOrderTradeAction.Type} Orders";

        Init(title, placeOrderTradeAction);

        // Each correctly sized order contributes its quantity, and the parameters base later
        // groups equal sizes.
        Parameters = OrderParametersViewModelBase.Create(placeOrderTradeAction.Order, placeOrderTradeAction.CorrectlySizedOrders.Select(x => x.Quantity), placeOrderTradeAction.SymbolSW, placeOrderTradeAction.ApiKeyDTO);
    }

    public TradeConfirmationViewModel(AlgoTradeAction algoTradeAction)
    {
        // Algo titles use the action type as-is, with no "Order" suffix.
        Init(algoTradeAction.Type, algoTradeAction);

        IsAlgoAction = true;

        Parameters = AlgoParametersViewModelBase.Create(algoTradeAction.Parameters);
    }

    /// <summary>
    /// Both handlers complete at once and do no work beyond reporting the chosen result.
    /// </summary>
    public async Task<DialogResult> DoYesWork()
    {
        return DialogResult.Yes;
    }

    public async Task<DialogResult> DoNoWork()
    {
        return DialogResult.No;
    }

    private void Init(string title, TradeAction tradeAction)
    {
        OrderTitle = title;
    }

    /// <summary>
    /// Parameters is disposed here, so the dialog that owns this view model must dispose it once it
    /// closes.
    /// </summary>
    public void Dispose()
    {
        Parameters?.Dispose();
    }
}
