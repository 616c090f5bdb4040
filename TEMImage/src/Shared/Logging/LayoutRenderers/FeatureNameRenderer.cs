using System.Text;
using NLog;
using NLog.LayoutRenderers;
using TEMImage.Shared.Logging.Helpers;

namespace TEMImage.Shared.Logging.LayoutRenderers;

/// <summary>
/// Renders the Feature folder name for the current logger, or an empty string if the logger is not
/// inside any Feature folder.
/// </summary>
[LayoutRenderer("feature")]
public class FeatureNameRenderer : LayoutRenderer
{
    /// <summary>
    /// Appends nothing for loggers outside a Features namespace.
    /// </summary>
    protected override void Append(StringBuilder builder, LogEventInfo logEvent)
    {
        builder.Append(LoggerName.GetFeatureName(logEvent.LoggerName));
    }
}
