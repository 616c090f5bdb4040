/*
 * Bins points into consecutive fixed-length sections along a profile coordinate that the caller
 * supplies. The result holds only non-empty sections, in ascending section order, and keeps input
 * order within each section.
 */
using System.Collections.Generic;
using System.Linq;
using TEMImage.Features.DataStacking.Domain.Entities;

namespace TEMImage.Features.DataStacking.Domain.Calculations;

/// <summary>
/// Groups filtered raw points into fixed-length sections along the profile.
/// </summary>
public static class ProfileSectionGrouping
{
    /// <summary>
    /// Groups by floor(profileCoordinate / sectionLength).
    /// Points without a finite coordinate are omitted.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<FilteredRawPoint>> Group(
        IEnumerable<FilteredRawPoint> points,
        Func<FilteredRawPoint, double> profileCoordinate,
        double sectionLength)
    {
        // The negated comparison also rejects NaN, because every comparison with NaN is false.
        if (!(sectionLength > 0) || double.IsInfinity(sectionLength))
            throw new ArgumentOutOfRangeException(
                nameof(sectionLength),
                sectionLength,
                "The sounding distance must be a positive, finite number of meters.");

        // Sorted keys make the returned Values come out in ascending section order.
        var sections = new SortedDictionary<long, List<FilteredRawPoint>>();

        foreach (var point in points)
        {
            var coordinate = profileCoordinate(point);
            if (!double.IsFinite(coordinate))
                continue;

            // Floor rather than truncation: with length 10, coordinate -5 maps to section -1 and
            // 25 maps to section 2.
            var sectionIndex = (long)Math.Floor(coordinate / sectionLength);
            if (!sections.TryGetValue(sectionIndex, out var sectionPoints))
            {
                sectionPoints = [];
                sections[sectionIndex] = sectionPoints;
            }

            sectionPoints.Add(point);
        }

        return sections.Values.ToList();
    }
}
