/*
 * Imports a sequence of ResistivityParams values as processed layers.
 */
using System.Collections.Generic;

namespace TEMImage.Features.Projects.Domain.Interfaces;

public interface IProcessedLayerImporter
{
    Task ImportAsync(IEnumerable<ResistivityParams> layers);
}
