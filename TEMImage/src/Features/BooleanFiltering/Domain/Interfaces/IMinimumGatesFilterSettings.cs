/*
 * Declares the minimum-gates filter setting: an on/off flag and an integer minimum.
 */
namespace TEMImage.Features.BooleanFiltering.Domain.Interfaces;

public interface IMinimumGatesFilterSettings
{
    bool Enabled { get; }
    int Minimum { get; }
}
