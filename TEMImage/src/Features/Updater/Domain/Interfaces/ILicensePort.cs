namespace TEMImage.Features.Updater.Domain.Interfaces;

/// <summary>
/// Port for license-related state the updater needs.
/// </summary>
public interface ILicensePort
{
    /// <summary>
    /// Gets the support expiry date of the checked-out license, or DateTime.MaxValue when perpetual.
    /// </summary>
    public DateTime SupportExpiry { get; }

    /// <summary>
    /// True when a license has been checked out.
    /// </summary>
    public bool IsCheckedOut { get; }
    /// <summary>
    /// True when the checked-out license is within its validity window.
    /// </summary>
    public bool IsLicenseActive { get; }
}
