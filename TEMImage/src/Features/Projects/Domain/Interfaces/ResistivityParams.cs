/*
 * Holds one resistivity value at a given depth for a project's station.
 */
using System;

namespace TEMImage.Features.Projects.Domain.Interfaces;

public record ResistivityParams(
    Guid Uid,
    Guid ProjectUid,
    Guid StationUid,
    double Depth,
    double Resistivity);
