/*
 * Prepares and shows the create-resistivity-maps dialog. It loads the inversion run options,
 * collects the names of the grid sets already stored for each run, and passes both, together with
 * an optional preferred run id, to the dialog port. It returns whatever request the port yields,
 * or null.
 */
using TEMImage.Features.MeanResistivityMaps.Domain.Entities;
using TEMImage.Features.MeanResistivityMaps.Domain.Interfaces;

namespace TEMImage.Features.MeanResistivityMaps.Service;

public sealed class CreateResistivityMapsDialogContractAdapter : ICreateResistivityMapsDialog
{
    private readonly IInversionRunOptionsProvider _optionsProvider;
    private readonly ICreateResistivityMapsDialogPort _dialogPort;
    private readonly IResistivityGridSetRepository _gridRepo;

    public CreateResistivityMapsDialogContractAdapter(
        IInversionRunOptionsProvider optionsProvider,
        ICreateResistivityMapsDialogPort dialogPort,
        IResistivityGridSetRepository gridRepo)
    {
        _optionsProvider = optionsProvider;
        _dialogPort = dialogPort;
        _gridRepo = gridRepo;
    }

    public async Task<MeanResistivityMapRequest?> ShowAsync(long? preferredInversionRunId = null)
    {
        var options = await _optionsProvider.GetOptionsAsync().ConfigureAwait(false);
        // When there are no inversion runs, the dialog is never opened and the caller receives
        // null.
        if (options.Count == 0)
            return null;

        // Names from every run are merged into one flat list, and duplicates across runs are kept.
        // The repository is queried once per run, one call after another.
        var existingNames = new List<string>();
        foreach (var o in options)
        {
            var grids = await _gridRepo.GetSummariesByInversionRunAsync(o.InversionRunId).ConfigureAwait(false);
            existingNames.AddRange(grids.Select(s => s.Name));
        }

        return await _dialogPort.ShowAsync(options, existingNames, preferredInversionRunId).ConfigureAwait(false);
    }
}
