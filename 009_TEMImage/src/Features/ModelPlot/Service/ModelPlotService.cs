using TEMImage.Shared.Contracts.ModelPlot;

namespace TEMImage.Features.ModelPlot.Service;

public sealed partial class ModelPlotService : IStationIndexLookupContract
{
}
