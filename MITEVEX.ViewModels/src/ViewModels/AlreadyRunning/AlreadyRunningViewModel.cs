/*
 * Offers an Exit command that ends the process with exit code 0, logging any exception thrown
 * while exiting.
 */
using System;
using System.Reactive;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Utilities;

namespace MITEVEX.ViewModels.ViewModels.AlreadyRunning;

public partial class AlreadyRunningViewModel : ViewModelBase
{
    [RelayCommand]
    private async Task Exit()
    {
        try
        {
            Environment.Exit(0);
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error(e, nameof(Exit));
        }
    }
}
