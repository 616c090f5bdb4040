namespace TEMImage.Features.Startup.Domain.Interfaces;

/// <summary>
/// Exposes license state for display on the startup welcome screen / boot splash.
/// </summary>
public interface IStartupLicenseInfo
{
    /// <summary>
    /// True when a license has been checked out.
    /// </summary>
    public bool IsCheckedOut { get; }

    /// <summary>
    /// True when the checked-out license is within its license validity window.
    /// </summary>
    public bool IsLicenseActive { get; }

    /// <summary>
    /// True when the checked-out license is within its support validity window.
    /// </summary>
    public bool IsSupportActive { get; }

    /// <summary>
    /// Licensed customer name. <see cref="string.Empty"/> when no license is checked out.
    /// </summary>
    public string CustomerName { get; }

    /// <summary>
    /// Support expiry date; equals DateTime.MaxValue when perpetual.
    /// </summary>
    public DateTime LicenseExpiry { get; }

    /// <summary>
    /// Re-derives IsCheckedOut / IsLicenseActive / IsSupportActive / CustomerName /
    /// LicenseExpiry from the current ILicensePort state. Call this every time the
    /// welcome (startup) screen becomes visible (including after dismissing an
    /// already-open License / Settings dialog) so the screen reflects any expiry,
    /// renewal, or deactivation that happened while it was hidden.
    /// </summary>
    /// <param name="ct">A token that can be used to cancel the operation.</param>
    public Task RefreshLicenseStateAsync(CancellationToken ct = default);

    /// <summary>
    /// Opens the license dialog (wrapped with the dialog styling) and blocks until it
    /// closes. Call this when a usage-time check finds the license deactivated / expired
    /// but checked out, so the user gets the same deactivate / check-out / activate
    /// prompt the startup screen offers — no navigation away and no action required.
    /// </summary>
    /// <param name="ct">A token that can be used to cancel the operation.</param>
    public Task ShowLicenseDialogAsync(CancellationToken ct = default);
}
