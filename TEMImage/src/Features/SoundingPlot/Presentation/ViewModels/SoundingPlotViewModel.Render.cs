using System;
using System.Collections.Generic;
using TEMImage.Features.SoundingPlot.Domain.Entities;
using TEMImage.Shared.Types;

namespace TEMImage.Features.SoundingPlot.Presentation.ViewModels;

public partial class SoundingPlotViewModel
{
    /// <summary>
    /// The state one <see cref="PlotAsync"/> pass hands between its render steps: what was fetched
    /// and built off the UI thread, and the axis limits worked out before the series are added.
    /// </summary>
    private sealed partial class RenderPass
    {
        public required SoundingPlotViewModel viewModel;
        public required int generation;
        public bool preserveView;
        public Avalonia.Application app = null!;
        public bool denormalize;
        public IReadOnlyList<ModelDataFit>? stationDataFits;
        public List<SoundingCurve> curves = new();
        public SoundingPlotBounds? calculatedBounds;
        public SoundingAxisOverrides? overrides;
        public List<BuiltCurveSeriesSet> builtCurveSets = new();
        public IReadOnlyDictionary<MomentType, (double Min, double Max)> txCurrentRanges = new Dictionary<MomentType, (double Min, double Max)>();
        public Func<DataFitCurve, double?>? stationTxCurrentOf;
        public DataFitColors dataFitColors;
        public (double? sxFrom, double? sxTo, double? yFrom, double? yTo) axisLimits;
    }
}
