/*
 * Backs a prompt asking the user to sign a fee approval for one API key. The constructor picks
 * display texts by exchange: Hyperliquid or Pacifica, and empty texts for any other. It also
 * starts a poll on the main thread that asks IBranTheBuilder whether the account has signed. A
 * true answer cancels the exposed CancellationToken, which signals that signing is complete. The
 * sign command only forwards the key and builder to the injected callback. Dispose releases the
 * token source and the poll.
 */
using CommunityToolkit.Mvvm.Input;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using System.Reactive.Linq;
using ReactiveUI;

namespace MITEVEX.ViewModels.ViewModels.KeyFileManager
{
    public partial class SignBuilderCodeViewModel : ViewModelBase, IDisposable
    {
        public string WhatAreBuilderCodesUrl { get; } =
            "https://www.company.example/faqs";

        /// <summary>
        /// Taken from _cancellationSource and cancelled only when a poll reports true; disposing
        /// the source later does not cancel it.
        /// </summary>
        public CancellationToken CancellationToken { get; }
        public string FeeInfoMessage { get; }
        public string Exchange { get; }
        public string SignType { get; }
        public string AccountName { get; }
        public string AccountInfoParameter { get; }
        public string AccountInfo { get; }

        private readonly IDisposable _checkBuilderCodeSignedSubscription;

        private CancellationTokenSource? _cancellationSource = new();

        /// <summary>
        /// The injected signing action; this class does no signing itself, it only passes in its
        /// key and builder.
        /// </summary>
        private readonly Func<ApiKeyFullDTO, IBranTheBuilder, Task> _signBuilderCode;

        private readonly ApiKeyFullDTO _apiKeyFullDTO;
        private readonly IBranTheBuilder _branTheBuilder;

        public SignBuilderCodeViewModel(
            ApiKeyFullDTO apiKeyFullDTO,
            Func<ApiKeyFullDTO, IBranTheBuilder, Task> signBuilderCode,
            IBranTheBuilder branTheBuilder)
        {
            CancellationToken = _cancellationSource.Token;
            _apiKeyFullDTO = apiKeyFullDTO;
            Exchange = apiKeyFullDTO.ExchangeName.ToFriendlyName();
            AccountName = _apiKeyFullDTO.AccountName;
            _signBuilderCode = signBuilderCode;
            _branTheBuilder = branTheBuilder;

            // Interval first emits after three seconds, so the first check runs then and not at
            // construction. Each tick runs on the UI scheduler.
            _checkBuilderCodeSignedSubscription =
                global::System.Reactive.Linq.Observable.Interval(TimeSpan.FromSeconds(3))
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Do(async _ =>
                    {
                        await CheckIfBuilderCodeSigned();
                    })
                    .Subscribe();

            // Hyperliquid identifies the account by ThirdEntry (empty if null) and Pacifica by the
            // key's Id. CheckIfBuilderCodeSigned repeats this mapping, so the two must stay in
            // step.
            switch (_apiKeyFullDTO.ExchangeName)
            {
                case WebService.Models.ExchangeName.Hyperliquid:
                    SignType = "Approve Integrator";
                    // Gives the fee line, a blank line, then the replacement line with the
                    // friendly exchange name, because the format adds one newline and the
                    // concatenation adds another.
                    FeeInfoMessage = string.Format("Max fee 1bp (0.01%) applied only to premium features{0}", Environment.NewLine) +
                                      Environment.NewLine +
                                      $"Integrator fees replace standard trading fees on all {Exchange} trades.";
                    AccountInfoParameter = "Account Index: ";
                    AccountInfo = _apiKeyFullDTO.ThirdEntry ?? string.Empty;
                    break;

                case WebService.Models.ExchangeName.Pacifica:
                    SignType = "Builder Code";
                    FeeInfoMessage = string.Format("Max fee 1bp (0.01%) applied only to premium features{0}", Environment.NewLine) +
                                      Environment.NewLine +
                                      $"Builder fees replace standard trading fees on all {Exchange} trades.";
                    AccountInfoParameter = "Wallet Address: ";
                    AccountInfo = _apiKeyFullDTO.Id;
                    break;

                // Other exchanges get empty texts, yet the poll still runs and queries with an
                // empty account string.
                default:
                    SignType = string.Empty;
                    FeeInfoMessage = string.Empty;
                    AccountInfoParameter = string.Empty;
                    AccountInfo = string.Empty;
                    break;
            }
        }

        private async Task CheckIfBuilderCodeSigned()
        {
            try
            {
                var accountInfo = _apiKeyFullDTO.ExchangeName switch
                {
                    WebService.Models.ExchangeName.Hyperliquid => _apiKeyFullDTO.ThirdEntry ?? string.Empty,
                    WebService.Models.ExchangeName.Pacifica => _apiKeyFullDTO.Id,
                    _ => string.Empty
                };

                bool? isSigned = await _branTheBuilder.HasSignedIxnorenBuilderCode(
                    _apiKeyFullDTO.Site,
                    _apiKeyFullDTO.ExchangeName,
                    accountInfo);
                // Null and false both count as not yet signed. Cancelling an already-cancelled
                // source does nothing, so repeated true results are harmless.
                if (isSigned == true)
                    _cancellationSource?.Cancel();
            }
            catch (Exception err)
            {
                // Errors are logged and swallowed so they do not escape the async handler; the
                // next tick simply checks again.
                await GlobalServices.Logger.Error(err, nameof(CheckIfBuilderCodeSigned));
            }
        }

        /// <summary>
        /// The toolkit generates a SignBuilderCodeCommand for the view from this method. Errors
        /// from the callback are logged, not propagated.
        /// </summary>
        [RelayCommand]
        private async Task SignBuilderCode()
        {
            try
            {
                await _signBuilderCode(_apiKeyFullDTO, _branTheBuilder);
            }
            catch (Exception err)
            {
                await GlobalServices.Logger.Error(err, nameof(SignBuilderCode));
            }
        }

        public void Dispose()
        {
            _cancellationSource.Dispose();
            _checkBuilderCodeSignedSubscription.Dispose();
        }
    }
}
