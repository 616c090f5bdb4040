/*
 * Splits one render of the sounding plot into RenderPass steps: building series per curve,
 * preparing axis limits, adding series to the PlotModel, then applying axes and refreshing.
 * PrepareAxisLimits stores axisLimits and dataFitColors on the pass for the later steps, so that
 * order matters. Each step that changes the view model, and InputDataFallback as well, first
 * compares the pass's generation with the view model's _plotGeneration and does nothing if a newer
 * render has started.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using OxyPlot.Axes;
using OxyPlot.Series;
using TEMImage.Features.SoundingPlot.Domain.Entities;
using TEMImage.Shared.Types;
using TEMImage.Shared.UI.Abstractions;

namespace TEMImage.Features.SoundingPlot.Presentation.ViewModels;

public partial class SoundingPlotViewModel : ObservableObject, ISoundingPlotHostViewModel, IDisposable, ISoundingDecayPlotLoader, ISoundingDecayPlot
{
	private sealed partial class RenderPass
	{
		/// <summary>
		/// Makes one BuiltCurveSeriesSet per curve, in curve order, letting BuildCurveSeries fill
		/// the three lists and the counters. A curve with 12 points but none valid is kept with
		/// IsEmpty set.
		/// </summary>
		internal List<BuiltCurveSeriesSet> BuildCurveSeriesSets()
		{
			List<BuiltCurveSeriesSet> sets = new List<BuiltCurveSeriesSet>(curves.Count);
			foreach (SoundingCurve curve in curves)
			{
				List<LineSeries> lineSeries = new List<LineSeries>(6);
				List<Series> otherSeries = new List<Series>(3);
				List<ScatterSeries> scatterSeries = new List<ScatterSeries>(3);
				int totalPoints = 0;
				int validPoints = 0;
				double xMin = double.PositiveInfinity;
				double xMax = double.NegativeInfinity;
				viewModel.BuildCurveSeries(curve, lineSeries, otherSeries, scatterSeries, ref totalPoints, ref validPoints, ref xMin, ref xMax, denormalize, stationDataFits == null);
				sets.Add(new BuiltCurveSeriesSet
				{
					LineSeries = lineSeries,
					OtherSeries = otherSeries,
					ScatterSeries = scatterSeries,
					TotalPoints = totalPoints,
					ValidPoints = validPoints,
					IsEmpty = (validPoints == 0)
				});
			}
			return sets;
		}

		internal void PrepareAxisLimits()
		{
			// Volatile.Read makes a generation written on another thread visible here. A mismatch
			// means this pass is stale, and it returns before touching any state.
			if (generation != Volatile.Read(in viewModel._plotGeneration))
			{
				return;
			}
			double? preservedYMin = null;
			double? preservedYMax = null;
			// The visible range of the left (Y) axis is read before PreparePlotForRender runs, so
			// the user's current view can be restored afterwards.
			if (preserveView && SoundingPlotViewModel.TryReadVisibleAxisRange(viewModel.PlotModel.Axes.FirstOrDefault((Axis a) => a.Position == AxisPosition.Left), out var minimum, out var maximum))
			{
				preservedYMin = minimum;
				preservedYMax = maximum;
			}
			viewModel.PreparePlotForRender(app);
			viewModel._plottedTxCurrents = txCurrentRanges;
			viewModel.SetShowingDataFit(stationDataFits != null);
			if (stationDataFits != null)
			{
				dataFitColors = viewModel.ApplyDataFitColors(app);
				viewModel.ModelFitOverlayText = SoundingPlotViewModel.FormatModelFitOverlayText(stationDataFits);
			}
			viewModel.PlotModel.Subtitle = null;
			// Overrides are copied into the view model's custom-bound fields, so they stay in
			// effect for later renders that come without overrides.
			if (overrides != null)
			{
				viewModel._customXMin = overrides.SoundingXMin;
				viewModel._customXMax = overrides.SoundingXMax;
				viewModel._customDbDtYMin = overrides.SoundingDbDtYMin;
				viewModel._customDbDtYMax = overrides.SoundingDbDtYMax;
				viewModel._customRhoaYMin = overrides.SoundingRhoaYMin;
				viewModel._customRhoaYMax = overrides.SoundingRhoaYMax;
			}
			(double projectXMin, double projectXMax) = viewModel.GetActiveProjectXAxisBounds(calculatedBounds);
			// Custom X bounds are used only as a pair; e.g. a custom minimum of 1e-5 with no
			// maximum falls back to both project bounds.
			double? xFrom = ((viewModel._customXMin.HasValue && viewModel._customXMax.HasValue) ? viewModel._customXMin : projectXMin);
			double? xTo = ((viewModel._customXMin.HasValue && viewModel._customXMax.HasValue) ? viewModel._customXMax : projectXMax);
			(double? customYMin, double? customYMax) = viewModel.GetCustomYAxisBounds();
			double? yFrom = ((customYMin.HasValue && customYMax.HasValue) ? customYMin : null);
			double? yTo = ((customYMin.HasValue && customYMax.HasValue) ? customYMax : null);
			axisLimits = (sxFrom: xFrom, sxTo: xTo, yFrom: yFrom, yTo: yTo);
			// A preserved view wins over custom Y bounds, while the X limits never come from the
			// preserved range.
			if (preserveView && preservedYMin.HasValue && preservedYMax.HasValue)
			{
				axisLimits = (sxFrom: xFrom, sxTo: xTo, yFrom: preservedYMin, yTo: preservedYMax);
			}
		}

		internal void AddSeriesToPlot()
		{
			if (generation != Volatile.Read(in viewModel._plotGeneration))
			{
				return;
			}
			// Forward-response series are added first; OxyPlot draws series in collection order,
			// so the measured curves appear on top of them.
			if (stationDataFits != null)
			{
				foreach (LineSeries forwardSeries in viewModel.BuildForwardResponseSeries(stationDataFits, dataFitColors.Forward, stationTxCurrentOf))
				{
					viewModel.PlotModel.Series.Add(forwardSeries);
				}
			}
			foreach (BuiltCurveSeriesSet builtCurveSet in builtCurveSets)
			{
				viewModel.RegisterLineSeries(builtCurveSet.LineSeries);
				viewModel.RegisterScatterSeries(builtCurveSet.ScatterSeries);
				foreach (LineSeries lineSeries in builtCurveSet.LineSeries)
				{
					viewModel.PlotModel.Series.Add(lineSeries);
				}
				foreach (Series otherSeries in builtCurveSet.OtherSeries)
				{
					viewModel.PlotModel.Series.Add(otherSeries);
				}
			}
			// The input-data overlay is added last and also kept in _inputDataOverlaySeries, so
			// the view model can find these series separately.
			if (stationDataFits != null && viewModel.ShowInputDataOverlay)
			{
				foreach (ScatterSeries overlaySeries in viewModel.BuildInputDataOverlaySeries(stationDataFits, dataFitColors.Low, dataFitColors.High, stationTxCurrentOf))
				{
					viewModel._inputDataOverlaySeries.Add(overlaySeries);
					viewModel.PlotModel.Series.Add(overlaySeries);
				}
			}
		}

		internal void ApplyAxesAndRefresh()
		{
			if (generation != Volatile.Read(in viewModel._plotGeneration))
			{
				return;
			}
			viewModel.PlotModel.ResetAllAxes();
			(double? xFrom, double? xTo, double? yFrom, double? yTo) limits = axisLimits;
			if (!limits.xFrom.HasValue || !limits.xTo.HasValue)
			{
				(double projectXMin, double projectXMax) = viewModel.GetActiveProjectXAxisBounds(calculatedBounds);
				limits = (projectXMin, projectXMax, limits.yFrom, limits.yTo);
			}
			if (!limits.yFrom.HasValue || !limits.yTo.HasValue)
			{
				double? yMin;
				double? yMax;
				// Apparent resistivity uses the fixed RhoaDefaultYMin/RhoaDefaultYMax range;
				// otherwise the data plot bounds are requested, and these may still leave Y null.
				if (viewModel.ShowRhoA)
				{
					yMin = RhoaDefaultYMin;
					yMax = RhoaDefaultYMax;
				}
				else
				{
					(yMin, yMax) = viewModel.GetActiveDataPlotYAxisBounds();
				}
				limits = (limits.xFrom, limits.xTo, yMin, yMax);
			}
			// Limits are applied when either axis has a full pair, and ApplyAxisLimits then
			// receives nulls for the incomplete axis.
			if ((limits.xFrom.HasValue && limits.xTo.HasValue) || (limits.yFrom.HasValue && limits.yTo.HasValue))
			{
				viewModel.ApplyAxisLimits(limits.xFrom, limits.xTo, limits.yFrom, limits.yTo);
			}
			viewModel.ApplyNavigationBounds();
			// InvalidatePlot(true) makes OxyPlot update series data as well as redraw; raising
			// PlotModel lets bound views pick up the rebuilt model.
			viewModel.PlotModel.InvalidatePlot(true);
			viewModel.OnPropertyChanged("PlotModel");
		}
	}

	private sealed class InputDataFallback
	{
		public IReadOnlyDictionary<MomentType, double> inputDataTxCurrents;

		public RenderPass render;

		internal void FallBackIfCurrent()
		{
			if (render.generation != Volatile.Read(in render.viewModel._plotGeneration))
			{
				return;
			}
			render.viewModel.FallBackToInputData(render.stationDataFits, inputDataTxCurrents);
		}
	}

	private enum SoundingLineSeriesKind
	{
		ConnectPositive,
		ConnectNegative,
		ConnectFiltered,
		ErrorPositive,
		ErrorNegative,
		ErrorFiltered,
		UncertaintyUpper,
		UncertaintyLower,
		ErrorBar,
		ErrorCap,
		ReferenceLine
	}

	private enum SoundingScatterSeriesKind
	{
		Positive,
		Negative,
		Filtered
	}
}
