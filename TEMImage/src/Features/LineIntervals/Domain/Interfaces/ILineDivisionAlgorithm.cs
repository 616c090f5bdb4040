/*
 * Strategy that splits a track of points into line intervals using given settings. It reports
 * which LineDivisionMethod it implements.
 */
using TEMImage.Features.LineIntervals.Domain;
using TEMImage.Features.LineIntervals.Domain.Entities;

namespace TEMImage.Features.LineIntervals.Domain.Interfaces;

public interface ILineDivisionAlgorithm
{
    LineDivisionMethod Method { get; }

    IReadOnlyList<LineInterval> Divide(
        IReadOnlyList<TrackPoint> track,
        LineDivisionSettings settings);
}
