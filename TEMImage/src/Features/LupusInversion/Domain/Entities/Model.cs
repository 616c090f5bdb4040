/*
 * Layered model with per-layer resistivities, thicknesses and optional depths, used as both start
 * and result model.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TEMImage.Features.LupusInversion.Domain.Entities;

public sealed record Model
{
    [JsonPropertyName("Res")]
    public required ICollection<double> Resistivities
    {
        get => resistivities;
        init => resistivities = value;
    }

    [JsonPropertyName("Thk")]
    public required ICollection<double> Thicknesses
    {
        get => thicknesses;
        init => thicknesses = value;
    }

    [JsonPropertyName("Dep")]
    public ICollection<double> Depths
    {
        get => depths;
        init => depths = value;
    }
    /// <summary>
    /// Fields are set only at initialization; record equality compares these collections by
    /// reference.
    /// </summary>
    private readonly ICollection<double> resistivities;
    private readonly ICollection<double> thicknesses;
    private readonly ICollection<double> depths;
}
