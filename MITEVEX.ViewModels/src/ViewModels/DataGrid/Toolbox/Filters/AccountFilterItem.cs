using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters;

/// <summary>
/// Represents an item used for account-based filtering in a list or grid view, containing both identification and
/// exchange information.
/// </summary>
/// <param name="Id">The unique identifier for the account filter item. 
/// This typically corresponds to a database ID or other unique reference used to identify the account.</param>
/// <param name="Name">The display name associated with the account. This is used to show user-friendly account names in the UI.</param>
/// <param name="Exchange">The exchange with which this account is associated. This is required for filtering trades by the correct exchange.</param>
public sealed record AccountFilterItem(string Id, string Name, ExchangeName Exchange);
