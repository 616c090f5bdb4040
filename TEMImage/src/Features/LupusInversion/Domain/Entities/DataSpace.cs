/*
 * Data space choice: Linear is 0 and Logarithmic is 1.
 */
namespace TEMImage.Features.LupusInversion.Domain.Entities;

public enum DataSpace
{
    Linear = 0,
    Logarithmic = 1
}
