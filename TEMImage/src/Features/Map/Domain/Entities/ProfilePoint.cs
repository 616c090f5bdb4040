/*
 * Immutable value record holding one point's latitude and longitude.
 */
namespace TEMImage.Features.Map.Domain.Entities;
public sealed record ProfilePoint
(
    double Latitude, 
    double Longitude
);
