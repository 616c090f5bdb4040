namespace TEMImage.Features.Projects.Domain.Entities;

/// <summary>
/// Holds the settings chosen for an inversion run, with defaults for a fresh selection.
/// </summary>
public class InversionOptions
{
    public enum StackingMethod
    {
        FixedNumber,
        Dynamic
    }
    
    public enum ChannelSelection
    {
        A,
        B
    }
    
    public enum MomentSelection
    {
        Low,
        High,
        Both
    }
    
    public StackingMethod Stacking { get; set; }
    public int NumberOfLayers { get; set; } = 20;
    /// <summary>
    /// Used when Stacking is FixedNumber; the distance and time limits apply to Dynamic.
    /// </summary>
    public int StackSize { get; set; } = 1;
    public double StackingDistance { get; set; } = 5.0; // meters for dynamic stacking
    public double StackingTime { get; set; } = 5.0; // sec for dynamic stacking
    public ChannelSelection Channel { get; set; }
    public int ModelType { get; set; } = 1;
    /// <summary>
    /// EPSG code for output coordinates; 4326 is geographic WGS84 latitude and longitude.
    /// </summary>
    public int EpsgCode { get; set; } = 4326; // Default to WGS84
    public bool IncludeIP { get; set; }
    
    // Available channels and moments for the current line (for dropdown population)
    public List<ChannelSelection> AvailableChannels { get; set; } = new();
    public List<MomentSelection> AvailableMoments { get; set; } = new();
    public MomentSelection Moment { get; set; }
}
