/*
 * Exposes a scope key and gets or sets a nullable last line number per project.
 */
namespace TEMImage.Features.DataPlot.Domain.Interfaces;

public interface ILastViewedLineMemory
{
    string ScopeKey { get; }
    int? GetLastLine(int projectId);
    void SetLastLine(int projectId, int lineNumber);
}
