/*
 * Coinbase key fields add no behaviour of their own: the constructor passes every argument to the
 * base class, which sets the flags, watermarks and validation.
 */
using System;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Models.Interfaces;

namespace MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields;

public class CoinbaseApiKeyFieldsViewModel : ApiKeyFieldsViewModel
{
    public CoinbaseApiKeyFieldsViewModel(
        IBranTheBuilder branTheBuilder,
        WebService.Models.ExchangeName exchangeName,
        WebService.Models.ExchangeSite exchangeSite, Func<IOverlayDialogService> tryGetDialogService)
        : base(branTheBuilder, exchangeName, exchangeSite, tryGetDialogService)
    {
    }
}
