/*
 * Immutable record pairing a component and its license name with the asset URI of the license
 * text.
 */
namespace TEMImage.Shared.UI.ThirdPartyLicenses;

public sealed record ThirdPartyLicenseInfo(string Name, string LicenseName, string ResourceUri);
