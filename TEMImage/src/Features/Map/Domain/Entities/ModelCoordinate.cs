namespace TEMImage.Features.Map.Domain.Entities;

/// <summary>
/// One row of iVEC_InversionRunModelNodeMapping_Table: a UTM coordinate (with its
/// native EPSG zone) that belongs to an InversionRun.
/// </summary>
public sealed record ModelCoordinate(long ModelId, double UtmX, double UtmY, double UtmZ, int Epsg);
