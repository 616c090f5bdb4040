/*
 * Copies the given text to the system clipboard through a clipboard service looked up at call
 * time. Nothing happens if no service is found, and any failure is logged rather than rethrown.
 */
using System;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using System.Threading.Tasks;
using MITEVEX.Core.ViewModels.Services.Platform;

namespace MITEVEX.ViewModels.ViewModels.Help;

public partial class ContactSupportViewModel : ViewModelBase
{
    [RelayCommand]
    public async Task PutTextOnClipboard(string text)
    {
        try
        {
            var clipboardService = GetService<IClipboardService>();
            if(clipboardService != null)
            {
                await clipboardService.SetTextAsync(text);
            }
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error(e, nameof(PutTextOnClipboard));
        }
    }
}
