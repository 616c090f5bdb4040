namespace LicenseSystem.NetAPI;

/// <summary>
/// What the client last knew of its licence: its state and the messages that go with it.
/// </summary>
public sealed class LicenseState
{
    public License.State Status { get; set; } = License.State.CheckedIn;
    public string ErrorMessage { get; set; } = string.Empty;
    /// <summary>
    /// Why the server invalidated the product key; null while the key is valid.
    /// </summary>
    public string? ProductKeyInvalidationMessage { get; set; }

    public LicenseState Copy() => (LicenseState)MemberwiseClone();
}
