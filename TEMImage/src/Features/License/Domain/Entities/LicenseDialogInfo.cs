namespace TEMImage.Features.License.Domain.Entities;

/// <summary>
/// Information about the license dialog presented to the user.
/// </summary>
public class LicenseDialogInfo { }
