using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TEMImage.Shared.UI.Abstractions;

/// <summary>Loads the soundings of stations into an embedded decay plot.</summary>
public interface ISoundingDecayPlotLoader
{
    bool ShowLow { get; set; }
    bool ShowHigh { get; set; }
    void Clear();
    Task ShowStationsAsync(int projectId, IReadOnlyList<long> stationStackIds, CancellationToken ct = default);
}
