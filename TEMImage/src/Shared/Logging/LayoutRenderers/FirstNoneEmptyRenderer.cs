/*
 * Renders its inner layout into a scratch buffer, splits the text on commas and appends the first
 * piece that is not blank, so an inner layout of two comma-separated renderers shows whichever one
 * has a value.
 */
using System;
using System.Text;
using NLog;
using NLog.LayoutRenderers;
using NLog.LayoutRenderers.Wrappers;

namespace TEMImage.Shared.Logging.LayoutRenderers;

/// <summary>
/// Renders the first comma-separated non-empty value produced by its inner layout.
/// </summary>
[LayoutRenderer("first-none-empty")]
public class FirstNoneEmptyRenderer : WrapperLayoutRendererBase
{
    protected override void Append(StringBuilder builder, LogEventInfo logEvent)
    {
        // Remembers the builder length so a failure can roll back anything appended before
        // rethrowing.
        int start = builder.Length;
        try
        {
            StringBuilder inner = new();
            Inner?.Render(logEvent, inner);

            // The chosen piece is appended unchanged, including any surrounding spaces.
            foreach (string candidate in inner.ToString().Split(','))
            {
                if (!string.IsNullOrWhiteSpace(candidate))
                {
                    builder.Append(candidate);
                    break;
                }
            }
        }
        catch
        {
            builder.Length = start;
            throw;
        }
    }

    /// <summary>
    /// Transform is not reached because Append is overridden and does its own rendering.
    /// </summary>
    protected override string Transform(string text)
    {
        throw new NotSupportedException();
    }
}
