using System.Collections.ObjectModel;
using System.Windows.Input;
using MITEVEX.Models.Enums;
using MITEVEX.ViewModels.ViewModels.Settings;
using MITEVEX.ViewModels.ViewModels.Trading;

namespace MITEVEX.ViewModels.Settings;

/// <summary>
/// The Input Boxes page: how quantities are entered, the quick-fill and price increments. The values live on the settings dialog's SettingsViewModel, which saves them;
/// this page reads and writes them there under the names its view binds.
/// </summary>
public sealed class SettingsInputBoxesViewModel : SettingsPageViewModel
{
    public SettingsInputBoxesViewModel(SettingsViewModel settings)
        : base(settings, [("SelectedQuantityInputView", "QuantityInputOption"), ("QuickFillAddsToCurrentValue", "IncrementOnQuickFill"), ("QuickFillIncrement1", "QuickFillIncrement1"), ("QuickFillIncrement2", "QuickFillIncrement2"), ("QuickFillIncrement3", "QuickFillIncrement3"), ("QuickFillIncrement4", "QuickFillIncrement4"), ("QuickFillIncrement5", "QuickFillIncrement5"), ("PriceWidgetIncrement1", "PriceIncrement1"), ("PriceWidgetIncrement2", "PriceIncrement2"), ("PriceWidgetIncrement3", "PriceIncrement3"), ("PriceWidgetIncrement4", "PriceIncrement4"), ("PriceWidgetIncrement5", "PriceIncrement5"), ("PriceSelectorShowIncrmementButtons", "ShowIncrementButtons"), ("PricingWidgetShowSelectAndExecute", "ShowSelectAndExecuteButtons"), ("SelectedUserCurrency", "UserCurrency")])
    {
    }

    public QuantityInputOption QuantityInputOption
    {
        get => Settings.SelectedQuantityInputView;
        set => Settings.SelectedQuantityInputView = value;
    }

    public bool IncrementOnQuickFill
    {
        get => Settings.QuickFillAddsToCurrentValue;
        set => Settings.QuickFillAddsToCurrentValue = value;
    }

    public decimal QuickFillIncrement1
    {
        get => Settings.QuickFillIncrement1;
        set => Settings.QuickFillIncrement1 = value;
    }

    public decimal QuickFillIncrement2
    {
        get => Settings.QuickFillIncrement2;
        set => Settings.QuickFillIncrement2 = value;
    }

    public decimal QuickFillIncrement3
    {
        get => Settings.QuickFillIncrement3;
        set => Settings.QuickFillIncrement3 = value;
    }

    public decimal QuickFillIncrement4
    {
        get => Settings.QuickFillIncrement4;
        set => Settings.QuickFillIncrement4 = value;
    }

    public decimal QuickFillIncrement5
    {
        get => Settings.QuickFillIncrement5;
        set => Settings.QuickFillIncrement5 = value;
    }

    public decimal PriceIncrement1
    {
        get => Settings.PriceWidgetIncrement1;
        set => Settings.PriceWidgetIncrement1 = value;
    }

    public decimal PriceIncrement2
    {
        get => Settings.PriceWidgetIncrement2;
        set => Settings.PriceWidgetIncrement2 = value;
    }

    public decimal PriceIncrement3
    {
        get => Settings.PriceWidgetIncrement3;
        set => Settings.PriceWidgetIncrement3 = value;
    }

    public decimal PriceIncrement4
    {
        get => Settings.PriceWidgetIncrement4;
        set => Settings.PriceWidgetIncrement4 = value;
    }

    public decimal PriceIncrement5
    {
        get => Settings.PriceWidgetIncrement5;
        set => Settings.PriceWidgetIncrement5 = value;
    }

    public bool ShowIncrementButtons
    {
        get => Settings.PriceSelectorShowIncrmementButtons;
        set => Settings.PriceSelectorShowIncrmementButtons = value;
    }

    public bool ShowSelectAndExecuteButtons
    {
        get => Settings.PricingWidgetShowSelectAndExecute;
        set => Settings.PricingWidgetShowSelectAndExecute = value;
    }

    public string UserCurrency => Settings.SelectedUserCurrency;

    public ICommand SetQuantityInputOptionCommand => Settings.SetQuantityInputModeCommand;
}
