/*
 * Turns a theme resource key into an OxyPlot color for the application's active theme variant. A
 * Color or a solid brush is accepted, and an exception is thrown when none of the key variants
 * resolves.
 */
using System;
using Avalonia.Media;
using Avalonia.Styling;
using OxyPlot;

namespace TEMImage.Shared.UI.Plot
{
    internal static class PlotThemeColors
    {
        public static OxyColor GetColor(Avalonia.Application app, string resourceKey)
        {
            if (app == null)
                throw new InvalidOperationException("Application.Current is null; cannot resolve theme resources.");

            // Key variants are tried in order, and the first match wins: "Plot.Grid.Major", then
            // "Plot.Grid.Major.Brush", then "Plot.Grid.MajorBrush".
            string[] lookups = { resourceKey, resourceKey + ".Brush", resourceKey + "Brush" };
            foreach (var key in lookups)
            {
                if (TryResolve(app, key, out var color))
                    return color;
            }

            throw new InvalidOperationException(
                $"Required theme resource '{resourceKey}' not found or not a Color/Brush.");
        }

        private static bool TryResolve(Avalonia.Application app, string resourceKey, out OxyColor color)
        {
            if (!app.TryGetResource(resourceKey, app.ActualThemeVariant, out var resource))
            {
                color = default;
                return false;
            }

            switch (resource)
            {
                case Color c:
                    color = OxyColor.FromArgb(c.A, c.R, c.G, c.B);
                    return true;
                case ISolidColorBrush brush:
                    var bc = brush.Color;
                    color = OxyColor.FromArgb(bc.A, bc.R, bc.G, bc.B);
                    return true;
                // Non-solid brushes and other types count as not found, so the next key variant is
                // tried.
                default:
                    color = default;
                    return false;
            }
        }
    }
}
