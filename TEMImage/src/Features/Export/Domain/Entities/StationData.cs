/*
 * Empty record type; its instances carry no data and compare equal.
 */
namespace TEMImage.Features.Export.Domain.Entities;

public record StationData;
