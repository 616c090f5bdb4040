using System.Collections.Generic;
using System.Linq;

namespace TEMImage.Features.LineIntervals.Domain.Entities;

/// <summary>Rows from more than one source line resolved to the same drawn-line station number.</summary>
public sealed record DrawnLineStationNumberCollision(
    int StationNumber,
    IReadOnlyList<DrawnLineStationSource> Sources);
