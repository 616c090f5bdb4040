/*
 * Groups a model id and a data-fit value with its fit curves.
 */
using System.Collections.Generic;

namespace TEMImage.Features.SoundingPlot.Domain.Entities;

public sealed record ModelDataFit(
    long ModelId,
    double DataFit,
    IReadOnlyList<DataFitCurve> Curves);
