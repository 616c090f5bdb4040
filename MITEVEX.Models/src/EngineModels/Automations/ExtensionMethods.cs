namespace MITEVEX.Models.EngineModels.Automations;

/// <summary>
/// Checks the automation editors run on what the user typed; each gives null when the input is
/// usable and otherwise the message to show.
/// </summary>
public static class ExtensionMethods
{
    /// <summary>
    /// An expiry typed as a local date and an HH:mm time must name a moment still to come. Nothing
    /// is checked when noExpiryTyped is set (no expiry, or one given relative to now).
    /// </summary>
    public static string? GetDateTimeValidationError(bool noExpiryTyped, DateTime date, string? time)
    {
        if (noExpiryTyped)
            return null;

        if (!TimeSpan.TryParseExact(time, @"hh\:mm", null, out var timeOfDay))
            return "Expiry time specified is invalid.";

        return date.Date + timeOfDay <= DateTime.Now ? "Expiry must be in the future." : null;
    }

    /// <summary>
    /// A webhook address must be an absolute http or https URL.
    /// </summary>
    public static string? GetUrlValidationError(this string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return "The webhook URL is empty.";

        return Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            ? null
            : $"'{url}' is not an http or https address.";
    }
}
