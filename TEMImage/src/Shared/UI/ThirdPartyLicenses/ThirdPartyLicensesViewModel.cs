/*
 * Exposes a fixed list of third-party licenses and the text of the selected one for binding.
 * Changing SelectedLicense runs the generated change hook, which reads that license's embedded
 * asset into LicenseText.
 */
using Avalonia.Platform;
using CommunityToolkit.Mvvm.ComponentModel;

using System;
using System.Collections.Generic;
using System.IO;

namespace TEMImage.Shared.UI.ThirdPartyLicenses;

public partial class ThirdPartyLicensesViewModel:ObservableObject
{
    public IReadOnlyList<ThirdPartyLicenseInfo> Licenses { get; } = new[]
    {
        new ThirdPartyLicenseInfo("Poppins", "SIL Open Font License 1.1", "avares://FluentThemeAvalonia/Fonts/Poppins/OFL.txt"),
    };

    [ObservableProperty]
    private ThirdPartyLicenseInfo _selectedLicense;

    [ObservableProperty]
    private string _licenseText = string.Empty;

    public ThirdPartyLicensesViewModel()
    {
        // Setting the property instead of the field runs the change hook, so the first license's
        // text is already loaded after construction.
        SelectedLicense = Licenses.Count > 0 ? Licenses[0] : null;
    }

    partial void OnSelectedLicenseChanged(ThirdPartyLicenseInfo value)
    {
        LicenseText = LoadLicenseText(value);
    }

    private static string LoadLicenseText(ThirdPartyLicenseInfo license)
    {
        if (license is null)
        {
            return string.Empty;
        }

        try
        {
            using var stream = AssetLoader.Open(new System.Uri(license.ResourceUri));
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
        catch (Exception)
        {
            // Any failure to open or read the asset yields a localized error message instead of an
            // exception.
            return Lang.Resources.ThirdPartyLicenses_LoadError;
        }
    }
}
