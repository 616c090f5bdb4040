/*
 * Declares the license feature's user-editable settings, with names and descriptions supplied
 * through attributes; LicenseService watches ProductKey and passes any non-blank value on to the
 * license engine.
 */
using TEMImage.Shared.ApplicationSettings.Attributes;

namespace TEMImage.Features.License.Settings
{
    [AppSettingsFeature(FeatureName = "License", Description = "Settings for the license")]
    public class LicenseSettings
    {
        [AppSettingValue(DisplayName = "Automatically release license on exit",
            Description = "Release the license when the program closes so it can be used on another computer. " +
                          "The license must be activated again the next time the program starts")]
        public bool ReleaseLicenseOnExit { get; set; } = false;

        /// <summary>
        /// The empty default is ignored by LicenseService instead of clearing the engine's key.
        /// </summary>
        [AppSettingValue(DisplayName = "Product key", Description = "Product key for the license")]
        public string ProductKey { get; set; } = string.Empty;
    }
}
