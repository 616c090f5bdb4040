/*
 * Opens the file import dialog, optionally for a project id and a starting folder;
 * TryShowActiveAsync returns a bool outcome.
 */
using System.Threading;
using System.Threading.Tasks;

namespace TEMImage.Features.Projects.Domain.Interfaces;

public interface IFileImportDialogPort
{
    Task ShowAsync(string? initialFolder = null, CancellationToken ct = default);
    Task ShowAsync(long projectId, string? initialFolder = null, CancellationToken ct = default);
    Task<bool> TryShowActiveAsync(CancellationToken ct = default);
}
