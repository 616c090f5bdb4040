/*
 * Bridges the project feature's file import port to the shared import dialog contract. Both
 * overloads and the active-dialog check are forwarded unchanged.
 */
using TEMImage.Features.Projects.Domain.Interfaces;
using TEMImage.Features.Projects.Domain.UseCases.Interfaces;
using TEMImage.Shared.Contracts.DataImport;


namespace TEMImage.Features.Projects.Service;

public sealed class FileImportDialogPortAdapter(IImportDialogContract contract) : IFileImportDialogPort
{
    /// <summary>
    /// The overload without a project id passes false as the contract's second argument, while the
    /// project overload passes the id instead.
    /// </summary>
    public Task ShowAsync(string? initialFolder = null, CancellationToken ct = default)
        => contract.ShowAsync(initialFolder, false, ct);

    public async Task ShowAsync(long projectId, string? initialFolder = null, CancellationToken ct = default)
        => await contract.ShowAsync(projectId, initialFolder, ct);

    public Task<bool> TryShowActiveAsync(CancellationToken ct = default)
        => contract.TryShowActiveAsync(ct);
}
