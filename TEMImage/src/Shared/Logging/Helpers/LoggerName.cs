namespace TEMImage.Shared.Logging.Helpers;

/// <summary>
/// Derives labels from the dot-separated segments of a logger name, which is usually the full class
/// name.
/// </summary>
public static class LoggerName
{
    public static string GetFeatureName(string loggerName)
    {
        // Null or empty names give an empty string.
        if (string.IsNullOrEmpty(loggerName))
        {
            return string.Empty;
        }

        string[] parts = loggerName.Split('.');

        // Find the "Features" marker; the part immediately after it is the Feature name
        bool foundFeaturesMarker = false;
        foreach (string part in parts)
        {
            if (foundFeaturesMarker)
            {
                // Returns the first segment after the first "Features", e.g.
                // "TEMImage.Features.BookmarkPanel.Vm" gives "BookmarkPanel". If "Features" is the
                // last segment, the result is empty.
                return part;
            }

            if (part == "Features")
            {
                foundFeaturesMarker = true;
            }
        }

        // Not found inside a Feature folder
        return string.Empty;
    }

    /// <summary>
    /// Returns the Shared sub-namespace name (e.g. "Charts") for a logger whose namespace includes a
    /// <c>.Shared.&lt;subfolder&gt;</c> component, or an empty string otherwise.
    /// </summary>
    public static string GetSharedName(string loggerName)
    {
        if (string.IsNullOrEmpty(loggerName))
        {
            return string.Empty;
        }

        string[] parts = loggerName.Split('.');

        // Find the "Shared" marker; the part immediately after it is the Shared sub-namespace name
        bool foundSharedMarker = false;
        foreach (string part in parts)
        {
            if (foundSharedMarker)
            {
                // Returns the first segment after "Shared", e.g. "TEMImage.Shared.Charts.X" gives
                // "Charts". A class named Shared at the end yields an empty string.
                return part;
            }

            if (part == "Shared")
            {
                foundSharedMarker = true;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Returns a short display source for a logger name: the Feature folder name followed by the class
    /// name (e.g. "BookmarkPanel.BookmarkPanelViewModel"). Outside a Feature folder the Shared
    /// sub-namespace name is used in its place, and without either just the class name is returned.
    /// </summary>
    public static string GetSourceName(string loggerName)
    {
        if (string.IsNullOrEmpty(loggerName))
        {
            return string.Empty;
        }

        // The class name is the last segment of the logger name
        string className = loggerName[(loggerName.LastIndexOf('.') + 1)..];
        // The feature name takes priority; the shared name is used only when the feature name is
        // empty.
        string feature = GetFeatureName(loggerName);
        if (feature.Length == 0)
        {
            feature = GetSharedName(loggerName);
        }

        return feature.Length > 0 ? feature + "." + className : className;
    }
}
