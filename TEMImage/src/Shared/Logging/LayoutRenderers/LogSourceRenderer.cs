using System.Text;
using NLog;
using NLog.LayoutRenderers;
using TEMImage.Shared.Logging.Helpers;

namespace TEMImage.Shared.Logging.LayoutRenderers;

/// <summary>
/// Renders a log source label for the current logger: the Feature folder name when the logger is inside one,
/// followed by a dot and the short class name (e.g. "BookmarkPanel.BookmarkPanelViewModel"). Outside a
/// Feature folder the Shared sub-namespace name is used instead, and without either the short class name
/// is used on its own.
/// </summary>
[LayoutRenderer("log-source")]
public class LogSourceRenderer : LayoutRenderer
{
    /// <summary>
    /// The label comes from the logger name alone, so it changes only when the class's namespace or
    /// name changes.
    /// </summary>
    protected override void Append(StringBuilder builder, LogEventInfo logEvent)
    {
        builder.Append(LoggerName.GetSourceName(logEvent.LoggerName));
    }
}
