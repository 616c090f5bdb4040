using System.Collections.Generic;

namespace TEMImage.Features.Map.Domain.Entities;

/// <summary>
/// A first-class profile (cross-section line). Points are the iVEC_Model_Table
/// rows selected within <c>SearchRadiusMeters</c> of the scope InversionRun's
/// coordinates; color drives the rendered dot color.
/// </summary>
public sealed record ProfileLine(long Id, string Name, IReadOnlyList<ProfilePoint> Points, int ColorArgb = 0);
