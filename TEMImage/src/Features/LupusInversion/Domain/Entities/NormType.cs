/*
 * Norm types are numbered from 1, so the default value 0 names neither type.
 */
namespace TEMImage.Features.LupusInversion.Domain.Entities;

public enum NormType
{
    Blocky = 1,
    Smooth = 2
}
