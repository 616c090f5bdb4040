/*
 * Pages of the settings view, from general and input boxes to hot keys.
 */
namespace MITEVEX.ViewModels.ViewModels.Settings;

public enum SettingsViewPage
{
    General,
    InputBoxes,      
    Trading,         
    AlgoDefaults,    
    TradeConfirmations,
    ToastNotifications,
    TelegramBot,
    HotKeys
}
