using Microsoft.Extensions.Logging;
using MITEVEX.Core.ViewModels.Services.Toasts;

namespace MITEVEX.Core.Views.Services.Toasts;

/// <summary>
/// Makes the program's toast service, showing its toasts through a <see cref="ToastPresenter"/>.
/// </summary>
public static class ToastServiceFactory
{
    public static IToastService Create(ILogger logger, ToastOptions options) =>
        new ToastService(logger, options, () => new ToastPresenter(options));
}
