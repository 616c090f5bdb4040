using System;

namespace TEMImager;

/// <summary>
/// Saved settings for one inversion run; the string-valued modes are stored as free text and are
/// not validated here.
/// </summary>
public class InvertedSettings
{
    public string InversionName { get; set; } = string.Empty;
    public string InversionConstraint { get; set; }    // "STANDARD" or "MULTICONSTRAINT"
    public string InversionType { get; set; }          // e.g., "ULTRASMOOTH", "OCCAM", etc.
    public int Nlayers { get; set; }                   // number of layers
    public double FirstLayer { get; set; }             // first layer thickness (m)
    public double LastDepth { get; set; }
    public double LateralSmoothness { get; set; }
    public double VerticalSmoothness { get; set; }
    public string InversionMoment { get; set; }        // "Early" or "Late"
                                                       // Constraint norms used in MultiConstraint
    public int LateralConstraintNormType { get; set; } = 2; // 1=L1, 2=L2, -1=Sharp edges
    public int VerticalConstraintNormType { get; set; } = 2; // 1=L1, 2=L2, -1=Sharp edges
    public bool CopyInversionFolderToProject { get; set; } = false;
    public string StartModelMode { get; set; } // AUTO, STARTING, HALF_SPACE
    public double ManualStartModelResistivity { get; set; } // Ωm
    public int InversionThreadCount { get; set; }
    public string HorizontalConstraintMode { get; set; }
    public string VerticalConstraintMode { get; set; }
    public bool LcAutoScale { get; set; }
    public string LcAutoScalePowerMode { get; set; }
    public double LcAutoScalePower { get; set; }
    public bool LcElevationRef { get; set; }
    public string LcRefDistanceMode { get; set; }
    public double LcRefDistance { get; set; }
    public string SciMaxDistanceMode { get; set; }
    public double SciMaxDistance { get; set; }
    // Metadata
    public DateTime SavedAtUtc { get; set; } = DateTime.UtcNow;
}
