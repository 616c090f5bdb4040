using System.Collections.Generic;

namespace TEMImage.Features.DataPlot.Domain.Entities;

/// <summary>
/// Container class for a collection of DataPoints representing a gate.
/// </summary>
public class Gate
{
    /// <summary>
    /// The list is stored as given, not copied, so later changes by the caller show through this
    /// gate.
    /// </summary>
    public Gate(List<DataPoint> dataPoints, int gateNumber)
    {
        this.DataPoints = dataPoints;
        this.GateNumber = gateNumber;
    }

    /// <summary>
    /// Gets or sets the collection of data points associated with this entity.
    /// </summary>
    public List<DataPoint> DataPoints { get; set; }
    /// <summary>
    /// Gets or sets the gate number to identify the gate.
    /// </summary>
    public int GateNumber { get; set; }
}
