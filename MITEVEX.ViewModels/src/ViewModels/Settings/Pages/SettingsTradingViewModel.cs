using System.Collections.ObjectModel;
using System.Windows.Input;
using MITEVEX.Models.Enums;
using MITEVEX.ViewModels.ViewModels.Settings;
using MITEVEX.ViewModels.ViewModels.Trading;

namespace MITEVEX.ViewModels.ViewModels.Trading;

/// <summary>
/// The Trading page: the market-order slippage limit, the quick-trade layout and the quantity order book quantities. The values live on the settings dialog's SettingsViewModel, which saves them;
/// this page reads and writes them there under the names its view binds.
/// </summary>
public sealed class SettingsTradingViewModel : SettingsPageViewModel
{
    public SettingsTradingViewModel(SettingsViewModel settings)
        : base(settings, [("MaxSlippageForMarketOrders", "DefaultMaxSlippage"), ("IsSimpleQuickTradingView", "IsSimpleQuickTradeLayout"), ("QuantityOrdebookQuantities", "QuantityOrderbookQuantities")])
    {
    }

    public decimal DefaultMaxSlippage
    {
        get => Settings.MaxSlippageForMarketOrders;
        set => Settings.MaxSlippageForMarketOrders = value;
    }

    public bool IsSimpleQuickTradeLayout
    {
        get => Settings.IsSimpleQuickTradingView;
        set => Settings.IsSimpleQuickTradingView = value;
    }

    public ObservableCollection<QuantityOrderbookQuantityViewModelItem> QuantityOrderbookQuantities => Settings.QuantityOrdebookQuantities;

    public ICommand AddQuantityCommand => Settings.AddQuickFillQuantityCommand;
}
