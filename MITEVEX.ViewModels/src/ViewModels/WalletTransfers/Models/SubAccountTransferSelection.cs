using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.ViewModels.WalletTransfers.Models;

/// <summary>
/// Represents the selected sub-account and optional instrument kind used for a wallet transfer.
/// </summary>
public partial class SubAccountTransferSelection : ObservableObject
{
    [ObservableProperty]
    public partial string DisplayMessage { get; private set; }

    /// <summary>
    /// Creates a wallet transfer selection for a sub-account.
    /// </summary>
    /// <param name="accountName">The account name shown in the transfer UI.</param>
    /// <param name="isMainAccount">Whether the account is the main account row.</param>
    public SubAccountTransferSelection(string accountName, bool isMainAccount)
    {
        // AccountName must be assigned before ToString runs. SelectedInstrumentKind is still null
        // here, so the label is just the account name.
        AccountName = accountName;
        DisplayMessage = ToString();
        IsMainAccount = isMainAccount;
    }

    /// <summary>
    /// Creates a copy of an existing wallet transfer selection.
    /// </summary>
    /// <param name="transferSelection">The selection to copy.</param>
    public SubAccountTransferSelection(SubAccountTransferSelection transferSelection)
    {
        AccountName = transferSelection.AccountName;
        Instruments = transferSelection.Instruments;
        SelectedInstrumentKind = transferSelection.SelectedInstrumentKind;
        // Runs after SelectedInstrumentKind is copied, so the copied label includes the kind.
        // Instruments is the same list instance in both selections, not a copy.
        DisplayMessage = ToString();
        IsMainAccount = transferSelection.IsMainAccount;
    }

    /// <summary>
    /// Gets the sub-account name.
    /// </summary>
    public string AccountName { get; private set; }

    /// <summary>
    /// Gets the selected instrument kind for the transfer.
    /// </summary>
    public ExchangeInstrumentKind? SelectedInstrumentKind { get; set; }

    /// <summary>
    /// Gets the supported instrument kinds for the account.
    /// </summary>
    public List<ExchangeInstrumentKind> Instruments { get; set; } = new List<ExchangeInstrumentKind>();

    /// <summary>
    /// Gets a value indicating whether the selection represents the main account row.
    /// </summary>
    public bool IsMainAccount { get; private set; }

    /// <summary>
    /// Returns the human-readable transfer selection label.
    /// </summary>
    public override string ToString()
    {
        if (!SelectedInstrumentKind.HasValue)
        {
            return AccountName;
        }

        // For account "Sub1" with a kind set, this gives "Sub1 - " followed by the kind's enum
        // name.
        return $"{AccountName} - {SelectedInstrumentKind}";
    }

    /// <summary>
    /// Refreshes the cached display message.
    /// </summary>
    public void UpdateDisplayMessage()
    {
        // Setting SelectedInstrumentKind does not refresh DisplayMessage on its own. Call this
        // after changing it.
        DisplayMessage = ToString();
    }

    /// <inheritdoc />
    public override bool Equals(object? obj)
    {
        // Equality uses only AccountName and SelectedInstrumentKind. IsMainAccount and Instruments
        // are ignored.
        if (obj is SubAccountTransferSelection selection && AccountName == selection.AccountName && SelectedInstrumentKind == selection.SelectedInstrumentKind)
        {
            return true;
        }

        return false;
    }

    /// <inheritdoc />
    public override int GetHashCode()
    {
        // Hashes only AccountName, which stays consistent with Equals. Selections that differ only
        // by kind land in the same bucket.
        return string.GetHashCode(AccountName);
    }
}
