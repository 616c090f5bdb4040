using System.ComponentModel.DataAnnotations;

namespace TEMImage.Features.LupusInversion.Domain.Entities;

public enum ConstraintMode
{
    /// <summary>
    /// Lateral Constraint Inversion(LCI)
    /// </summary>
    [Display(Name ="Lateral Constraint Inversion(LCI)")]
    LCI,
    /// <summary>
    /// Spatial Constraint Inversion(SCI)
    /// </summary>
    [Display(Name = "Spatial Constraint Inversion(SCI)")]
    SCI
}
