/*
 * Stores mean-resistivity grid sets per inversion run. It saves a named payload and returns the
 * new id, lists full sets or summaries by run, loads one set by id, and deletes by id with a bool
 * result.
 */
using TEMImage.Features.MeanResistivityMaps.Domain.Entities;

namespace TEMImage.Features.MeanResistivityMaps.Domain.Interfaces;

public interface IResistivityGridSetRepository
{
    Task<long> SaveAsync(long inversionRunId, string name, MeanResistivityGridPayload payload);
    Task<IReadOnlyList<MeanResistivityGridSet>> GetByInversionRunAsync(long inversionRunId);
    Task<IReadOnlyList<ResistivityGridSetSummary>> GetSummariesByInversionRunAsync(long inversionRunId);
    Task<MeanResistivityGridSet> GetByIdAsync(long id);
    Task<bool> DeleteAsync(long id);
}
