/*
 * Header view model whose generated ShowSettingsCommand opens the user settings dialog on its
 * trading page.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.ViewModels.ViewModels.Settings;
using MITEVEX.Utilities;

namespace MITEVEX.ViewModels.ViewModels.DMA.QuantityOrderbook;

public partial class QuantityOrderbookWidgetHeaderViewModel : ViewModelBase
{
    [RelayCommand]
    private async Task ShowSettings()
    {
        try
        {
            await SettingsViewModel.ShowUserSettingsDialog(SettingsViewPage.Trading);
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error_UI(ex, nameof(ShowSettings));
        }
    }
}
