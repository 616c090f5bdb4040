/*
 * Holds the display data for one API key and its exchange. One Update copies the key's fields from
 * the key object. The other Update refreshes load status, error text and open order and position
 * counts from exchange load-progress events. The key-taking constructor stores ApiKey before
 * anything else. The progress Update later matches ApiKey.UniqueId against the loaded exchanges,
 * so a key should be set before progress events arrive.
 */
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Services;
using MITEVEX.WebService.Models;


namespace MITEVEX.ViewModels.Models;

public class ApiKeyWithExchange
{
    public string UniqueId { get; set; } = string.Empty;
    public string Account { get; set; } = string.Empty;
    public string Tags { get; set; } = string.Empty;
    public string Permissions { get; set; } = string.Empty;
    
    public string ValidationResult { get; set; } = string.Empty;
    
    public ApiKeyWithExchange()
    {
        
    }
    public ApiKeyWithExchange(ApiKeyExcludingPublicAndSecret apiKey) : this()
    {
        ApiKey = apiKey;
        Update(apiKey);
    }
    
    public void Update(ApiKeyExcludingPublicAndSecret apiKey)
    {
        ApiKey = apiKey;
        UniqueId = apiKey.UniqueId;
        ExchangeName = apiKey.ExchangeName;
        ExchangeSite = apiKey.Site;
        Account = apiKey.AccountName;
        ApiKeyIsValid = apiKey.Valid;
        // Groups are joined with "|", for example ["spot","main"] becomes "spot|main"; an empty
        // collection gives an empty string.
        Tags = string.Join("|",apiKey.Groups);
        Permissions = apiKey.Permissions;
        ValidationResult = apiKey.ValidationError;
        LastLoaded = apiKey.LastLoaded;
    }

    public void Update(SWExchangeLoadProgressDTO e)
    {
        // An event that is not loading and has no usable exchange resets the row to NotLoaded with
        // no counts, then returns early so the steps below are skipped.
        if (!e.IsLoading)
        {
//If in the settings one ApiKey has its API Keys changes, the entire Exchange will be re-initialized.
            //This means an intermediate state wil be passed where both the old key and new key are null in context
            if (e.ChangedExchange == null || (e.ChangedExchange?.SWExchangeInfo.IsDisposed ?? false))
            {
                LoadedStatus=SWExchangeLoadingStatus.NotLoaded;
                LoadErrorMessage=string.Empty;
                OpenOrders=null;
                OpenPositions=null;
                return;
            }
            
        }
        // With no changed exchange while loading, the status falls back to Progress; the error
        // text is cleared on every event that gets this far.
        LoadedStatus = e.ChangedExchange?.SWExchangeInfo.LoadingStatus ?? SWExchangeLoadingStatus.Progress;
        LoadErrorMessage = string.Empty;
        
        if (e.IsFatalError)
        {
            LoadedStatus=SWExchangeLoadingStatus.Error;
            // The account's initialization errors go one per line; with no exchange this gives an
            // empty string.
            LoadErrorMessage=string.Join(Environment.NewLine,e.ChangedExchange?.GetAccountInitializationErrors() ?? new List<string>());

        }
        
        
        // A fatal error whose key matches no loaded exchange is shown as NotLoaded rather than
        // Error, and a warning is logged.
        if (e.IsFatalError && DesktopServices.Subway.GetLoadedSWExchanges().All(x=>x.SWExchangeInfo.KeyDTO.UniqueId!=ApiKey?.UniqueId))
        {
            LoadedStatus = SWExchangeLoadingStatus.NotLoaded;
            GlobalServices.Logger.Warn($"The account {Account} failed to initialize. " +
                                       $"There may be more information in the logs or app feedback. This happens when the API Key is not valid.");
        }
        // The counts become null when the event carries no exchange.
        OpenOrders = e.ChangedExchange?.SWExchangeInfo.ActiveOrdersCount;
        OpenPositions = e.ChangedExchange?.SWExchangeInfo.PositionsCount;

    }
    
    public ApiKeyExcludingPublicAndSecret? ApiKey { get; private set; } 
    public ExchangeName ExchangeName { get; set; }
    public ExchangeSite ExchangeSite { get; set; }
    public bool? ApiKeyIsValid { get; set; }
    public bool LastLoaded { get; set; }= false;
    public SWExchangeLoadingStatus LoadedStatus { get; set; }
    public int? OpenOrders { get; set; }
    public int? OpenPositions { get; set; }
    public string LoadErrorMessage { get; set; }

}
