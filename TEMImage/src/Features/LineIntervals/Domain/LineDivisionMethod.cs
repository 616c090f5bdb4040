/*
 * Track division methods; DrivingDirection is the only member.
 */
namespace TEMImage.Features.LineIntervals.Domain;

public enum LineDivisionMethod
{
    DrivingDirection
}
