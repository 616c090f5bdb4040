/*
 * Chooses LM, HM or both, valued 0 to 2, with Display names for presentation.
 */
using System.ComponentModel.DataAnnotations;

namespace TEMImage.Features.LupusInversion.Domain.Entities;

public enum MomentSelection
{
    [Display(Name = "LM Only")]
    LMOnly = 0,
    [Display(Name = "HM Only")]
    HMOnly = 1,
    [Display(Name = "Both (LM & HM)")]
    Both = 2
}
