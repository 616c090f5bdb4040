/*
 * Extends the shared API key fields with an on-demand load of the networks Zerion supports. The
 * LoadSupportedNetworks command sends a GET with a Basic authorization header to the chains
 * endpoint through one static HttpClient. It parses the JSON into the private response classes and
 * reduces the result to a sorted, de-duplicated list of names. Loading, loaded and failed flags
 * plus a summary string track progress for the view. After a success no further load runs, while a
 * failure leaves the command free to retry.
 */
using MITEVEX.Core.ViewModels;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.WebService.Models;
using System.IO;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields;

public partial class ZerionApiKeyFieldsViewModel : ApiKeyFieldsViewModel
{
    /// <summary>
    /// Static, so all instances share one client, and the 30 second timeout bounds each load.
    /// </summary>
    private static readonly HttpClient SupportedNetworksHttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(30),
    };

    public ZerionApiKeyFieldsViewModel(IBranTheBuilder branTheBuilder, ExchangeName exchangeName, ExchangeSite exchangeSite, Func<IOverlayDialogService?> tryGetDialogService) : base(branTheBuilder, exchangeName, exchangeSite, tryGetDialogService) { }

    [ObservableProperty]
    public partial IReadOnlyList<string> SupportedNetworks { get; private set; } = Array.Empty<string>();

    [ObservableProperty]
    public partial bool SupportedNetworksLoading { get; private set; }

    [ObservableProperty]
    public partial bool SupportedNetworksLoaded { get; private set; }

    [ObservableProperty]
    public partial bool SupportedNetworksLoadFailed { get; private set; }

    [ObservableProperty]
    public partial string SupportedNetworksSummary { get; private set; } = "";

    [RelayCommand]
    private async Task LoadSupportedNetworks()
    {
        // After a failure both flags are false, so invoking the command again performs a fresh
        // load.
        if (SupportedNetworksLoaded || SupportedNetworksLoading)
            return;

        SupportedNetworksLoading = true;
        SupportedNetworksLoadFailed = false;
        SupportedNetworksSummary = "Loading supported networks…";

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "https://api.zerion.io/v1/chains/");

            request.Headers.Authorization = CreateAuthorizationHeader("ZERION_API_KEY");
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            using var response = await SupportedNetworksHttpClient.SendAsync(request);
            // The body is read before the status check. A non-success status still throws there
            // and ends in the catch.
            var json = await response.Content.ReadAsStringAsync();

            response.EnsureSuccessStatusCode();

            // A JSON null deserialises to null, so it is turned into an exception to take the same
            // failure path.
            var chains = JsonSerializer.Deserialize<ZerionChainsResponse>(json)
                         ?? throw new InvalidDataException("Zerion returned an empty supported-networks response.");

            SupportedNetworks = GetSupportedNetworkNames(chains);
            SupportedNetworksLoaded = true;
            // A count of 1 gives "1 supported network", while 0 or 5 give "0 supported networks"
            // or "5 supported networks".
            SupportedNetworksSummary = SupportedNetworks.Count == 1
                ? "1 supported network"
                : $"{SupportedNetworks.Count} supported networks";
        }
        catch (Exception ex)
        {
            // Clears the list and the loaded flag so no stale names remain and the early-return
            // guard lets a retry through.
            SupportedNetworks = Array.Empty<string>();
            SupportedNetworksLoaded = false;
            SupportedNetworksLoadFailed = true;
            SupportedNetworksSummary = "Could not load supported networks.";
            await GlobalServices.Logger.Error_UI(ex, nameof(LoadSupportedNetworks));
        }
        finally
        {
            SupportedNetworksLoading = false;
        }
    }

    private static AuthenticationHeaderValue CreateAuthorizationHeader(string apiKey)
    {
        // The argument followed by a colon is UTF-8 encoded and Base64'd. This means Basic auth
        // with the argument as user name and an empty password.
        var authValue = Convert.ToBase64String(Encoding.UTF8.GetBytes(apiKey + ":"));

        return new AuthenticationHeaderValue("Basic", authValue);
    }

    private static IReadOnlyList<string> GetSupportedNetworkNames(ZerionChainsResponse chains)
    {
        // Each chain uses its attribute name, or its id when the name is missing or blank, and
        // blank results are dropped. Names equal apart from case collapse to one entry, and
        // sorting also ignores case. For example, "Base" and "base" leave a single entry. A null
        // data array throws inside Select and lands in the load's failure path.
        return chains.Data
            .Select(chain => string.IsNullOrWhiteSpace(chain.Attributes?.Name)
                ? chain.Id
                : chain.Attributes.Name)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// When the JSON has no data field, the default empty list stands, so the load succeeds with
    /// zero networks.
    /// </summary>
    private sealed class ZerionChainsResponse
    {
        [JsonPropertyName("data")]
        public List<ZerionChain> Data { get; set; } = new();
    }

    private sealed class ZerionChain
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = "";

        [JsonPropertyName("attributes")]
        public ZerionChainAttributes? Attributes { get; set; }
    }

    private sealed class ZerionChainAttributes
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";
    }
}
