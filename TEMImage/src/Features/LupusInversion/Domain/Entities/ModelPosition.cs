/*
 * One sounding position for inversion input: location, time, line and station identifiers, start
 * model, datasets, constraint resistivities and profile coordinates. The model and every
 * collection except the XYZ array are required and fixed at initialization, though the collections
 * expose mutable interfaces.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TEMImage.Features.LupusInversion.Domain.Entities;

public sealed record ModelPosition
{
    /// <summary>
    /// XYZ arrives as one array; its length is not checked here.
    /// </summary>
    [JsonPropertyName("XYZ")]
    public required double[] Position
    {
        get => position;
        init => position = value;
    }

    public DateTime Time
    {
        get => time;
        init => time = value;
    }

    [JsonPropertyName("LineNum")]
    public int LineNumber
    {
        get => lineNumber;
        init => lineNumber = value;
    }

    [JsonPropertyName("StaNum")]
    public int StationNumber
    {
        get => stationNumber;
        init => stationNumber = value;
    }

    /// <summary>
    /// Nullable here but a plain long in ModelResult, so a result needs a value even when this is
    /// null.
    /// </summary>
    public long? LineId
    {
        get => lineId;
        init => lineId = value;
    }

    [JsonPropertyName("Model_start")]
    public required Model StartModel
    {
        get => startModel;
        init => startModel = value;
    }

    /// <summary>
    /// Being a List of DataSet, it can call the MedianApparentResistivity extension directly.
    /// </summary>
    [JsonPropertyName("DataSet")]
    public required List<DataSet> Datasets
    {
        get => datasets;
        init => datasets = value;
    }

    [JsonPropertyName("VCon_Res")]
    public required ICollection<double> VerticalConstraintResistivities
    {
        get => verticalConstraintResistivities;
        init => verticalConstraintResistivities = value;
    }

    [JsonPropertyName("LCon_Res")]
    public required ICollection<double> LateralConstraintResistivities
    {
        get => lateralConstraintResistivities;
        init => lateralConstraintResistivities = value;
    }

    /// <summary>
    /// Required yet without a JSON attribute, so it binds under its own name.
    /// </summary>
    public required ICollection<long> UsedStationIds
    {
        get => usedStationIds;
        init => usedStationIds = value;
    }

    public double? LineProfileCoordinate
    {
        get => lineProfileCoordinate;
        init => lineProfileCoordinate = value;
    }

    public double GlobalProfileCoordinate
    {
        get => globalProfileCoordinate;
        init => globalProfileCoordinate = value;
    }
    /// <summary>
    /// Backing fields are assigned only through init accessors; with-expressions copy the
    /// references, so arrays and lists are shared between copies.
    /// </summary>
    private readonly double[] position;
    private readonly DateTime time;
    private readonly int lineNumber;
    private readonly int stationNumber;
    private readonly long? lineId;
    private readonly Model startModel;
    private readonly List<DataSet> datasets;
    private readonly ICollection<double> verticalConstraintResistivities;
    private readonly ICollection<double> lateralConstraintResistivities;
    private readonly ICollection<long> usedStationIds;
    private readonly double? lineProfileCoordinate;
    private readonly double globalProfileCoordinate;
}
