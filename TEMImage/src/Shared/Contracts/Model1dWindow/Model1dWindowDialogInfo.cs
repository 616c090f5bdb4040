using System.Collections.Generic;

namespace TEMImage.Shared.Contracts.Model1dWindow;

/// <summary>
/// Describes model 1d window dialog info values used by desktop UI flows.
/// </summary>
public sealed record Model1dWindowDialogInfo(IReadOnlyList<double> Resistivities, IReadOnlyList<double> Thicknesses, double DepthOfInvestigation, string Label, double? Latitude = null, double? Longitude = null);
