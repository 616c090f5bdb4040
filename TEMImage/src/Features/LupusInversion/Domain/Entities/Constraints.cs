/*
 * Constraint strictness levels: Loose, Normal and Strict, valued 0 to 2.
 */
namespace TEMImage.Features.LupusInversion.Domain.Entities;

public enum Constraints
{
    Loose = 0,
    Normal = 1,
    Strict = 2
}
