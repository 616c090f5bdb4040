using System.Text;
using NLog;
using NLog.LayoutRenderers;
using TEMImage.Shared.Logging.Helpers;

namespace TEMImage.Shared.Logging.LayoutRenderers;

/// <summary>
/// Renders the Shared sub-namespace name for the current logger, or an empty string if the logger is not
/// inside a Shared sub-namespace.
/// </summary>
[LayoutRenderer("shared")]
public class SharedNameRenderer : LayoutRenderer
{
    /// <summary>
    /// Appends nothing for loggers outside a Shared sub-namespace.
    /// </summary>
    protected override void Append(StringBuilder builder, LogEventInfo logEvent)
    {
        builder.Append(LoggerName.GetSharedName(logEvent.LoggerName));
    }
}
