/*
 * Reads plot colours and sizes from the running Avalonia application's theme and implements
 * rectangle selection over the plotted markers. The fields that ResolveThemeResources fills are
 * the ones the series builders read for colour, thickness and marker size.
 * SelectPointsInScreenRect maps each visible marker to screen space through its series' axes and
 * collects the markers inside the rectangle. It then passes them to ApplySelection, which replaces
 * the selection state and notifies the view.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Styling;
using Microsoft.Extensions.Logging;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TEMImage.Features.SoundingPlot.Domain.Entities;
using TEMImage.Features.SoundingPlot.Presentation.MetaData;
using TEMImage.Shared.Calculations;
using TEMImage.Shared.Types;
using TEMImage.Shared.UI.Abstractions;
using TEMImage.Shared.UI.Plot;

namespace TEMImage.Features.SoundingPlot.Presentation.ViewModels
{
    public partial class SoundingPlotViewModel
    {
        #region Private Methods

        #region Theme
        /// <summary>
        /// Throws when there is no current application or when any numeric resource is missing;
        /// colour lookups go through PlotThemeColors.
        /// </summary>
        private void ResolveThemeResources()
        {
            var app = Avalonia.Application.Current
                      ?? throw new InvalidOperationException("Application.Current is null; cannot resolve theme resources.");

            _positiveColor = PlotThemeColors.GetColor(app, "Plot.Data.Positive");
            _negativeColor = PlotThemeColors.GetColor(app, "Plot.Data.Negative");
            _filteredColor = PlotThemeColors.GetColor(app, "Plot.Data.Filtered");

            _rawStackConnectorStrokeThickness = RequireThemeDouble("Plot.RawStackConnector.Thickness");
            _stationStackConnectorStrokeThickness = RequireThemeDouble("Plot.StationStackConnector.Thickness");
            _errorStrokeThickness = RequireThemeDouble("Plot.ErrorBar.Thickness");
            _rawStackScatterSize = RequireThemeDouble("Plot.RawStackScatter.Size");
            _stationStackScatterSize = RequireThemeDouble("Plot.StationStackScatter.Size");

            _selectionFillColor = PlotThemeColors.GetColor(app, "Plot.Selection.Fill");
            _selectionStrokeColor = PlotThemeColors.GetColor(app, "Plot.Selection.Stroke");
            _selectionGradientOuterColor = PlotThemeColors.GetColor(app, "Plot.Selection.GradientOuter");
            _selectionGradientOuterDisabledColor = PlotThemeColors.GetColor(app, "Plot.Selection.GradientOuterDisabled");
            _selectionGradientInnerColor = PlotThemeColors.GetColor(app, "Plot.Selection.GradientInner");
            _selectionMarkerSize = RequireThemeDouble("Plot.Selection.MarkerSize");
            _selectionBorderThickness = RequireThemeDouble("Plot.Selection.BorderThickness");
            _selectionGradientSizeOffset = RequireThemeDouble("Plot.Selection.GradientSizeOffset");
            _resolvedThemeVariant = app.ActualThemeVariant;
        }

        /// <summary>
        /// Every source other than RawStack uses the station-stack size.
        /// </summary>
        private double GetScatterMarkerSize(SourceType source)
        {
            return source == SourceType.RawStack
                ? _rawStackScatterSize
                : _stationStackScatterSize;
        }

        private double GetConnectorStrokeThickness(SourceType source)
        {
            return source == SourceType.RawStack
                ? _rawStackConnectorStrokeThickness
                : _stationStackConnectorStrokeThickness;
        }

        /// <summary>
        /// Looks the key up for the current theme variant and accepts several numeric forms, so a
        /// theme may declare a size as a double, float, int, Thickness or string.
        /// </summary>
        private static double RequireThemeDouble(string resourceKey)
        {
            var app = Avalonia.Application.Current
                      ?? throw new InvalidOperationException("Application.Current is null; cannot resolve theme resources.");

            if (app.TryGetResource(resourceKey, app.ActualThemeVariant, out var obj))
            {
                switch (obj)
                {
                    case double dbl: return dbl;
                    case float f: return f;
                    case int i: return i;
                    // A Thickness contributes only its Left value. Strings are parsed with the
                    // invariant culture, so "1.5" parses the same under any locale.
                    case Avalonia.Thickness t: return t.Left;
                    case string s when double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed): return parsed;
                }
            }

            // Missing keys and unsupported value types both end here.
            throw new InvalidOperationException($"Required theme resource '{resourceKey}' not found or not a number.");
        }
        #endregion Theme

        #region Rect Selection

        /// <summary>
        /// Returns true when the parent ScatterSeries of a point should be hit-tested,
        /// i.e. when the series is currently visible.
        /// </summary>
        private bool IsSeriesSelectable(ScatterSeries series) => series.IsVisible;

        /// <summary>
        /// Select all plotted points whose screen position falls inside the supplied screen-space
        /// rectangle. Coordinates are in the overlay's coordinate system (Avalonia DPI-independent
        /// pixels). Returns true when at least one point is selected.
        /// </summary>
        public bool SelectPointsInScreenRect(Rect screenRect)
        {
            // With no marker series, any previous selection is cleared rather than left in place.
            if (_pointSeries.Count == 0)
            {
                ClearSelection();
                return false;
            }

            // Guard against a zero-size drag (essentially a click): treat it as
            // no selection.
            if (screenRect.Width < 1 || screenRect.Height < 1)
            {
                ClearSelection();
                return false;
            }

            // Collect all points inside the rectangle.
            var hits = new List<(SoundingPointMetadata Md, ScatterPoint Pt)>();

            // cache for fallbacks only (used if a series has no axes set
            // explicitly).
            var fallbackX = PlotModel.Axes.FirstOrDefault(a => a.Position == AxisPosition.Bottom);
            // Series without explicit axes are transformed with the plot's bottom and left axes.
            var fallbackY = PlotModel.Axes.FirstOrDefault(a => a.Position == AxisPosition.Left);

            // Only visible series are hit-tested.
            foreach (var series in _pointSeries)
            {
                if (!IsSeriesSelectable(series)) { continue; }

                var xAxis = series.XAxis ?? fallbackX;
                var yAxis = series.YAxis ?? fallbackY;
                // A series with no usable axis pair is skipped rather than failing the whole
                // selection.
                if (xAxis == null || yAxis == null) { continue; }

                foreach (var pt in series.Points)
                {
                    // Points are added with Tag = SoundingPointMetadata.
                    if (pt.Tag is not SoundingPointMetadata md) { continue; }

                    // Transform each coordinate with its own axis.
                    var screen = new Point(xAxis.Transform(pt.X), yAxis.Transform(pt.Y));
                    // Example: a marker that transforms to (120, 40) is a hit for a rectangle
                    // spanning 100–200 horizontally and 0–50 vertically.
                    if (screenRect.Contains(screen))
                    {
                        hits.Add((md, pt));
                    }
                }
            }

            // An empty hit set clears the previous selection, so dragging over empty space
            // deselects.
            if (hits.Count == 0)
            {
                ClearSelection();
                return false;
            }

            ApplySelection(hits);
            return true;
        }
        #endregion

        public void ClearSelection() => ClearSelectionInternal();

        #region Apply Selection

        private void ApplySelection(IReadOnlyList<(SoundingPointMetadata Md, ScatterPoint Pt)> hits)
        {
            // Overlapping markers for the same curve, source, moment and gate collapse into one
            // entry, and the first hit's metadata is kept.
            var dedup = hits
                .GroupBy(h => (h.Md.CurveId, h.Md.Source, h.Md.Moment, h.Md.GateIndex))
                .Select(g => g.First().Md)
                .ToList();

            if (dedup.Count == 0)
            {
                ClearSelection();
                return;
            }

            #region Add to Selectionlist
            // The new selection replaces the old one rather than adding to it. The two flags
            // record whether the selection contains filtered points, unfiltered points, or both.
            _selectedPoints.Clear();
            _selectedPoints.AddRange(dedup);
            _selectionHasFilteredPoints = _selectedPoints.Any(p => p.IsFiltered);
            _selectionHasUnfilteredPoints = _selectedPoints.Any(p => !p.IsFiltered);
            #endregion

            // RenderSelection receives the full hit list, including the duplicates removed above.
            RenderSelection(hits);

            // HasSelection is raised only after the list and flags have changed, so any listener
            // sees the new state.
            OnPropertyChanged(nameof(HasSelection));
            UpdateSelectionCommandStates();
        }
        #endregion

        #endregion
    }
}
