/*
 * Draws the current point selection as overlay scatter series, clears it, and keeps the selection
 * commands' enabled state in step. It also makes the display toggles redraw the plot and provides
 * static helpers for rho-A line segments and axis ranges. A selection uses three series, each
 * created on first use and kept in a field: an inner fill, an outer ring for unfiltered points,
 * and an outer ring for filtered points. Every toggle handler stops early while
 * _suppressAutoReplot is set. Otherwise it re-renders the data fit if one is shown, or requests a
 * replot that keeps the current view.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using TEMImage.Features.SoundingPlot.Presentation.MetaData;
using TEMImage.Shared.Logging;
using TEMImage.Shared.Types;
using TEMImage.Shared.UI.Abstractions;

namespace TEMImage.Features.SoundingPlot.Presentation.ViewModels;

public partial class SoundingPlotViewModel : ObservableObject, ISoundingPlotHostViewModel, IDisposable, ISoundingDecayPlotLoader, ISoundingDecayPlot
{

    /// <summary>
    /// Every hit gets an inner marker, and its outer ring goes to one of the two outer series
    /// depending on IsFiltered. For example, three hits with one filtered give 3 inner, 2 outer and
    /// 1 disabled-outer points.
    /// </summary>
    private void RenderSelection(IReadOnlyList<(SoundingPointMetadata Metadata, ScatterPoint Point)> hits)
    {
        if (hits.Count == 0)
        {
            // With no hits, the plot is redrawn only if some selection series actually had points
            // to remove.
            if (HideSelectionSeries())
            {
                PlotModel.InvalidatePlot(false);
            }

            return;
        }

        // Styling is applied again on every render, so changed colours or thicknesses show up on
        // the next selection.
        ScatterSeries outerSeries = this.EnsureSelectionSeries(ref _selectionOuterSeries, "sounding-selection-outer", OxyColors.Transparent, _selectionGradientOuterColor, _selectionBorderThickness);
        ScatterSeries disabledOuterSeries = this.EnsureSelectionSeries(ref _selectionDisabledOuterSeries, "sounding-selection-outer-disabled", OxyColors.Transparent, _selectionGradientOuterDisabledColor, _selectionBorderThickness);
        // The inner border is three quarters of the configured thickness; for example, 2 becomes
        // 1.5.
        ScatterSeries innerSeries = this.EnsureSelectionSeries(ref _selectionInnerSeries, "sounding-selection-inner", _selectionFillColor, _selectionGradientInnerColor, _selectionBorderThickness * 0.75);
        innerSeries.MarkerSize = _selectionMarkerSize;
        // The outer markers are larger by the gradient offset so that their ring shows around the
        // inner marker.
        outerSeries.MarkerSize = _selectionMarkerSize + _selectionGradientSizeOffset;
        disabledOuterSeries.MarkerSize = outerSeries.MarkerSize;

        // All three series are emptied before refilling, so points from the previous selection
        // never remain.
        innerSeries.Points.Clear();
        outerSeries.Points.Clear();
        disabledOuterSeries.Points.Clear();

        foreach ((SoundingPointMetadata metadata, ScatterPoint point) in hits)
        {
            // Only X and Y are copied into fresh ScatterPoints; the source point object is not
            // shared with the overlay.
            innerSeries.Points.Add(new ScatterPoint(point.X, point.Y));
            if (metadata.IsFiltered)
            {
                disabledOuterSeries.Points.Add(new ScatterPoint(point.X, point.Y));
            }
            else
            {
                outerSeries.Points.Add(new ScatterPoint(point.X, point.Y));
            }
        }

        // Passing false redraws the plot without asking OxyPlot to update the series data.
        PlotModel.InvalidatePlot(false);
    }

    /// <summary>
    /// Creates the series through the ref field on first use, then makes sure it is in
    /// PlotModel.Series. It re-applies marker styling and sets IsVisible, which undoes
    /// HideSelectionSeries.
    /// </summary>
    private ScatterSeries EnsureSelectionSeries(ref ScatterSeries? series, string tag, OxyColor fill, OxyColor stroke, double strokeThickness)
    {
        series ??= new ScatterSeries
        {
            MarkerType = MarkerType.Circle,
            RenderInLegend = false,
            Tag = tag
        };

        // The Contains check prevents adding the same series twice and adds it again if it is no
        // longer in the model.
        if (!PlotModel.Series.Contains(series))
        {
            PlotModel.Series.Add(series);
        }

        series.MarkerType = MarkerType.Circle;
        series.MarkerFill = fill;
        series.MarkerStroke = stroke;
        series.MarkerStrokeThickness = strokeThickness;
        series.IsVisible = true;
        return series;
    }

    /// <summary>
    /// Returns true only when at least one series held points. Series that are already empty are
    /// left as they are, including their visibility.
    /// </summary>
    private bool HideSelectionSeries()
    {
        bool changed = false;

        if (_selectionInnerSeries is not null && _selectionInnerSeries.Points.Count > 0)
        {
            _selectionInnerSeries.Points.Clear();
            _selectionInnerSeries.IsVisible = false;
            changed = true;
        }

        if (_selectionOuterSeries is not null && _selectionOuterSeries.Points.Count > 0)
        {
            _selectionOuterSeries.Points.Clear();
            _selectionOuterSeries.IsVisible = false;
            changed = true;
        }

        if (_selectionDisabledOuterSeries is not null && _selectionDisabledOuterSeries.Points.Count > 0)
        {
            _selectionDisabledOuterSeries.Points.Clear();
            _selectionDisabledOuterSeries.IsVisible = false;
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// suppressPlotInvalidation lets a caller skip the redraw here when it redraws afterwards
    /// anyway. The HasSelection notification and command refresh still run whenever the selection
    /// was not empty.
    /// </summary>
    private void ClearSelectionInternal(bool suppressPlotInvalidation = false)
    {
        bool changed = this.HideSelectionSeries();

        bool hadSelection = _selectedPoints.Count > 0;
        if (hadSelection)
        {
            _selectedPoints.Clear();
            // Both flags are reset with the set, so CanDisableSelected and CanEnableSelected
            // become false.
            _selectionHasFilteredPoints = false;
            _selectionHasUnfilteredPoints = false;
        }

        if ((changed || hadSelection) && !suppressPlotInvalidation)
        {
            PlotModel.InvalidatePlot(false);
        }

        if (hadSelection)
        {
            OnPropertyChanged(nameof(HasSelection));
            this.UpdateSelectionCommandStates();
        }
    }

    /// <summary>
    /// Changing the selection also requires a positive ProjectId, not just a non-empty selection.
    /// </summary>
    private bool CanMutateSelection() => HasSelection && ProjectId > 0;

    /// <summary>
    /// Disabling is offered only when the selection contains at least one point that is not yet
    /// filtered.
    /// </summary>
    private bool CanDisableSelected() => this.CanMutateSelection() && _selectionHasUnfilteredPoints;

    /// <summary>
    /// Enabling is offered only when the selection contains at least one filtered point.
    /// </summary>
    private bool CanEnableSelected() => this.CanMutateSelection() && _selectionHasFilteredPoints;

    private void UpdateSelectionCommandStates()
    {
        // The null-conditional calls skip any command that is still null.
        DisableSelectedCommand?.NotifyCanExecuteChanged();
        EnableSelectedCommand?.NotifyCanExecuteChanged();
        AddStdCommand?.NotifyCanExecuteChanged();
        ResetStdCommand?.NotifyCanExecuteChanged();
    }



    /// <summary>
    /// Same pattern as the other display toggles: return while suppressed, otherwise re-render the
    /// data fit or request a replot that keeps the view.
    /// </summary>
    partial void OnShowLowChanged(bool value)
    {
        if (_suppressAutoReplot)
        {
            return;
        }

        if (_showingDataFit)
        {
            RerenderDataFit();
        }
        else
        {
            this.RequestReplot(preserveView: true, caller: nameof(this.OnShowLowChanged));
        }
    }

    partial void OnShowHighChanged(bool value)
    {
        if (_suppressAutoReplot)
        {
            return;
        }

        if (_showingDataFit)
        {
            RerenderDataFit();
        }
        else
        {
            this.RequestReplot(preserveView: true, caller: nameof(this.OnShowHighChanged));
        }
    }

    /// <summary>
    /// The dB/dt unit notification runs before the suppress check, so unit-dependent bindings
    /// update even when no replot follows.
    /// </summary>
    partial void OnShowRhoAChanged(bool value)
    {
        NotifyDbDtUnitChanged();

        if (_suppressAutoReplot)
        {
            return;
        }

        if (_showingDataFit)
        {
            RerenderDataFit();
        }
        else
        {
            this.RequestReplot(preserveView: true, caller: nameof(this.OnShowRhoAChanged));
        }
    }

    /// <summary>
    /// Hiding data points clears the selection first, since a selection overlay would mark points
    /// that are no longer shown. Only visibility on the existing plot is then updated, without a
    /// full replot.
    /// </summary>
    partial void OnShowDataPointsChanged(bool value)
    {
        if (_suppressAutoReplot)
        {
            return;
        }

        if (!value)
        {
            ClearSelection();
        }

        ApplyMomentVisibilityToExistingPlot(fastInvalidate: true);
    }

    /// <summary>
    /// Error bars change visibility on the existing series instead of rebuilding the plot.
    /// </summary>
    partial void OnShowErrorBarsChanged(bool value)
    {
        if (_suppressAutoReplot)
        {
            return;
        }

        ApplyMomentVisibilityToExistingPlot(fastInvalidate: true);
    }










    /// <summary>
    /// Commands are re-evaluated when a selection change starts or finishes, because their
    /// CanExecute state depends on it.
    /// </summary>
    partial void OnIsSelectionMutationInProgressChanged(bool value)
    {
        UpdateSelectionCommandStates();
    }




    /// <summary>
    /// The overlay applies only when the fit is on station data, and this replot resets the view
    /// instead of preserving it.
    /// </summary>
    partial void OnShowInputDataOverlayChanged(bool value)
    {
        if (IsDataFitOnStationData)
        {
            RequestReplot(preserveView: false, caller: nameof(OnShowInputDataOverlayChanged));
        }
    }


    /// <summary>
    /// The replot is also skipped when denormalized dB/dt cannot be shown; the unit notification
    /// still runs.
    /// </summary>
    partial void OnShowDenormalizedDbDtChanged(bool value)
    {
        NotifyDbDtUnitChanged();

        if (_suppressAutoReplot || !CanShowDenormalizedDbDt)
        {
            return;
        }

        if (_showingDataFit)
        {
            RerenderDataFit();
        }
        else
        {
            this.RequestReplot(preserveView: true, caller: nameof(this.OnShowDenormalizedDbDtChanged));
        }
    }

    /// <summary>
    /// Timing metric for plot loads, logged at Debug level, with a warning when a load takes longer
    /// than 1.5 seconds.
    /// </summary>
    private static readonly TimingMetric PlotLoadMetric = new(
        feature: "SoundingPlot",
        operation: "plot_load",
        message: "Loaded the sounding plot with {CurveCount} curves",
        level: LogLevel.Debug,
        warnAfter: TimeSpan.FromSeconds(1.5));

    /// <summary>
    /// Appends the segment <paramref name="p1"/> to <paramref name="p2"/> to a rho-A <see cref="LineSeries"/>.
    /// When <paramref name="p1"/> does not continue from the previous segment's end
    /// (<paramref name="lastX"/>), the polyline is broken with an undefined point before
    /// <paramref name="p1"/> is added. <paramref name="lastX"/> is set to the X of <paramref name="p2"/>.
    /// </summary>
    internal static void RenderRhoAWithBridgeOnce(LineSeries series, ref double? lastX, DataPoint p1, DataPoint p2)
    {
        // Example: with lastX = 10, a segment starting at X = 10 appends only p2. One starting at
        // X = 12 appends Undefined (if the last point is defined), then p1, then p2. On the first
        // call lastX is null, so p1 is always added.
        if (!lastX.HasValue || Math.Abs(lastX.Value - p1.X) > 0)
        {
            if (series.Points.Count > 0)
            {
                IList<DataPoint> pts = series.Points;
                // Checking that the last point is defined avoids two consecutive Undefined points,
                // and avoids a break at the very start of the series.
                if (pts[^1].IsDefined())
                {
                    // An earlier segment ended here; break the polyline before this segment's first point.
                    series.Points.Add(DataPoint.Undefined);
                }
            }

            series.Points.Add(p1);
        }

        series.Points.Add(p2);
        lastX = p2.X;
    }

    /// <summary>
    /// Sets the axis's AbsoluteMinimum/AbsoluteMaximum to the data range widened by the factor
    /// <paramref name="pad"/> on each side (lo / pad, hi * pad). No-op when the axis is missing,
    /// either bound is unset, the minimum is non-positive or the range is empty.
    /// </summary>
    internal static void PadLogAxisToData(Axis? axis, double? lo, double? hi, double pad)
    {
        // Example: lo = 0.001, hi = 10, pad = 2 gives AbsoluteMinimum 0.0005 and AbsoluteMaximum
        // 20.
        if (axis is null || lo is not { } l || hi is not { } h || l <= 0 || !(h > l))
        {
            return;
        }

        axis.AbsoluteMinimum = l / pad;
        axis.AbsoluteMaximum = h * pad;
    }

    /// <summary>
    /// Sets an axis's Minimum/Maximum to a stored (minimum, maximum) pair and zooms to it.
    /// Both bounds must be set, finite and strictly ordered; when <paramref name="requirePositive"/>
    /// is true a non-positive minimum is ignored (log axes).
    /// </summary>
    internal static void ApplyStoredAxisRange(Axis? axis, double? min, double? max, bool requirePositive)
    {
        if (axis is null)
        {
            return;
        }

        if (min is null && max is null)
        {
            return;
        }

        // A range with only one stored bound is ignored; both bounds are needed.
        if ((min is null) != (max is null))
        {
            return;
        }

        double lo = min.GetValueOrDefault();
        double hi = max.GetValueOrDefault();
        if (!double.IsFinite(lo) || !double.IsFinite(hi) || !(hi > lo))
        {
            return;
        }

        if (requirePositive && lo <= 0)
        {
            return;
        }

        axis.Minimum = lo;
        axis.Maximum = hi;
        // Zoom applies the range to the current view, in addition to setting Minimum and Maximum.
        axis.Zoom(lo, hi);
    }
}
