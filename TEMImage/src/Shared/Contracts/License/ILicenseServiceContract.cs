/*
 * Exposes license and support state as read-only properties, a generic permission lookup by name,
 * an async refresh of that state and the license dialog.
 */
namespace TEMImage.Shared.Contracts.License;

public interface ILicenseServiceContract
{
    bool IsCheckedOut { get; }
    bool IsLicenseActive { get; }
    bool IsSupportActive { get; }
    string CustomerName { get; }
    DateTime SupportExpiry { get; }
    DateTime LicenseExpiry { get; }

    TPermission GetPermission<TPermission>(string permissionName);
    Task RefreshLicenseStateAsync(CancellationToken ct = default);
    Task ShowLicenseDialogAsync();
}
