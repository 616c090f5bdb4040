namespace TEMImage.Shared.Contracts.SingleSounding;

/// <summary>
/// Cross-plugin contract for opening the read-only Single Sounding
/// dialog (model + data-fit curve overlay). Consumed by
/// TEMImage.Plugins.LupusInversion. The implementation fetches the
/// per-station predicted/observed columns via
/// <see cref="Lupus3d.Database.Inversion.InversionModelDataFitFetch"/>.
/// </summary>
public interface ISingleSoundingDialogContract
{
    /// <summary>
    /// Standalone form: surveyed-approximation model / predicted dialog
    /// for the supplied project. Mirrors the legacy
    /// LUPUSconsole.cbSingleSoundingSurveyedApproximationToolStripMenuItem_Click
    /// flow.
    /// </summary>
    Task ShowForProjectAsync(int projectId, CancellationToken ct = default);

    /// <summary>
    /// Inversion overlay form: opens the dialog primed for the given
    /// inversion so the inline controls can re-fetch with a different
    /// model / age filter without re-launching. Mirrors the legacy
    /// frmLupusInversionSingleSounding(...) ctor.
    /// </summary>
    Task ShowForInversionAsync(long inversionRunId, CancellationToken ct = default);

    /// <summary>
    /// Map plot "show single sounding" flow: opens the dialog primed for the
    /// (project, inversion, line, station) tuple the cursor is currently over.
    /// The dialog itself re-fetches every time the user flips the inline
    /// Project / Inversion / Model / Type controls, so the contract only needs
    /// to know which initial station to land on. Ages are not passed because
    /// the station identity already implies them; per-row age filterability is
    /// handled inside the dialog from the fetched InversionModelDataFit row.
    /// </summary>
    Task ShowForStationAsync(
        int projectId,
        long inversionRunId,
        int lineNumber,
        int stationNumber,
        CancellationToken ct = default);
}
