/*
 * Analyses STB file paths into a line separation plan, optionally taking existing line numbers;
 * that parameter is nullable and defaults to null.
 */
using TEMImage.Features.FileImport.Domain.Calculations;

namespace TEMImage.Features.FileImport.Domain.UseCases.Interfaces;

public interface IAnalyzeStemLineSeparationUseCase
{
    Task<StemProjectLineSeparation.SeparationPlan> AnalyzeAsync(
        IReadOnlyList<string> stbFilePaths,
        IEnumerable<int>? existingLineNumbers = null,
        CancellationToken ct = default);
}
