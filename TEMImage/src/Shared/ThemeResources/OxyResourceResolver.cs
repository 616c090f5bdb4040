using System.Collections.Generic;
using Avalonia.Media;
using Avalonia.Threading;
using OxyPlot;
using TEMImage.Shared.Interfaces;
using IDispatcher = TEMImage.Shared.Interfaces.IDispatcher;

namespace TEMImage.Shared.ThemeResources;

/// <summary>
/// OxyPlot-side counterpart to <see cref="IResourceResolver"/>. Wraps an
/// <see cref="IResourceResolver"/> and converts the Avalonia <c>Color</c>/
/// <c>Brush</c> values it returns into OxyPlot <see cref="OxyColor"/>, so
/// plots pick up the active theme with no hard-coded colours.
/// </summary>
public class OxyResourceResolver : IOxyResourceResolver
{
    private readonly IResourceResolver _resourceResolver;
    private readonly IDispatcher _dispatcher;

    /// <summary>
    /// Creates a resolver backed by the given cross-platform
    /// <paramref name="resourceResolver"/>.
    /// </summary>
    public OxyResourceResolver(IResourceResolver resourceResolver, IDispatcher dispatcher)
    {
        _resourceResolver = resourceResolver;
        _dispatcher = dispatcher;
    }

    /// <summary>
    /// Resolves a brush resource and converts its solid colour to an
    /// <see cref="OxyColor"/>. Throws
    /// <see cref="KeyNotFoundException"/> if the resource is missing or
    /// not a brush/colour — plot resources are expected to be defined.
    /// </summary>
    /// <inheritdoc/>
    public OxyColor GetBrushColor(string resourceKey, bool runOnUIThread = true)
    {
        // Resources are read on the UI thread. A call from another thread is marshalled across
        // synchronously and blocks until it finishes.
        if (runOnUIThread && !_dispatcher.CheckAccess())
        {
            return _dispatcher.Invoke(() => GetBrushColor(resourceKey));
        }

        // Avalonia theme keys may be declared either as a Color ("X") or as a
        // named brush (either "X.Brush" or bare "XBrush"), depending on which
        // theme/dictionary file they live in. Try all three.
        foreach (var key in new[] { resourceKey, $"{resourceKey}.Brush", $"{resourceKey}Brush" })
        {
            // Keys are tried in a fixed order, so a plain Color wins over a brush of the same base
            // name.
            if (TryGetColor(key, out var resolvedColor))
                return resolvedColor;
        }

        throw new KeyNotFoundException(
            $"Required theme resource '{resourceKey}' not found or not a Color/Brush.");
    }

    /// <inheritdoc/>
    public OxyColor GetColor(string key, OxyColor? fallback = null, bool runOnUIThread = true)
    {
        if (runOnUIThread && !_dispatcher.CheckAccess())
        {
            return _dispatcher.Invoke(() => GetColor(key, fallback));
        }

        if (_resourceResolver.TryGetResource(key, out var value))
        {
            // An existing resource of an unsupported type still falls back when a fallback is
            // given. Without one it throws.
            return value switch
            {
                ISolidColorBrush brush => OxyColor.FromArgb(
                    brush.Color.A,
                    brush.Color.R,
                    brush.Color.G,
                    brush.Color.B),
                Avalonia.Media.Color color => OxyColor.FromArgb(color.A, color.R, color.G, color.B),
                OxyColor oxyColor => oxyColor,
                _ => fallback ?? throw new KeyNotFoundException($"Color resource {key} not found")
            };
        }

        if (fallback.HasValue)
            return fallback.Value;

        throw new KeyNotFoundException($"Color resource {key} not found");
    }

    /// <inheritdoc/>
    public bool TryGetColor(string key, out OxyColor color)
    {
        if (_resourceResolver.TryGetResource(key, out var value))
        {
            color = value switch
            {
                ISolidColorBrush brush => OxyColor.FromArgb(
                    brush.Color.A,
                    brush.Color.R,
                    brush.Color.G,
                    brush.Color.B),
                Avalonia.Media.Color c => OxyColor.FromArgb(c.A, c.R, c.G, c.B),
                OxyColor oxyColor => oxyColor,
                _ => default
            };
            // A resource of any other type returns false, and color is left as default.
            return value is ISolidColorBrush or Avalonia.Media.Color or OxyColor;
        }

        // On a miss the out value is fully transparent.
        color = OxyColor.FromAColor(0, OxyColor.FromUInt32(0));
        return false;
    }

    /// <summary>
    /// Resolves a numeric resource as an <see cref="OxyThickness"/>. The
    /// OxyPlot axis/series thickness properties take a single number each,
    /// so the underlying double resource initialises the whole set.
    /// </summary>
    public OxyThickness GetThickness(string key, OxyThickness? fallback = null)
    {
        if (_resourceResolver.TryGetDouble(key, out var value))
        {
            // All four sides get the same value, e.g. 2 becomes (2,2,2,2).
            return new OxyThickness(value);
        }
        if (fallback.HasValue)
            return fallback.Value;

        throw new KeyNotFoundException($"Thickness resource {key} not found");
    }

    /// <summary>
    /// Non-throwing variant of <see cref="GetThickness"/>. Returns true and
    /// sets <paramref name="thickness"/> when the resource is a number.
    /// </summary>
    public bool TryGetThickness(string key, out OxyThickness thickness)
    {
        if (_resourceResolver.TryGetDouble(key, out var value))
        {
            thickness = new OxyThickness(value);
            return true;
        }
        // On a miss the out value is a zero thickness.
        thickness = new OxyThickness(0);
        return false;
    }
}
