namespace TEMImage.Shared.Contracts.LupusInversion;

/// <summary>
/// Opens the standalone "Show Inversion" dialog for a project's latest inversion run.
/// Mirrors the ribbon's per-run "Show Inversion" context-menu item in DataStudioShell.axaml.cs.
/// </summary>
public interface IShowInversionDialogContract
{
    /// <summary>
    /// Opens the dialog for the project's latest run.
    /// </summary>
    Task ShowAsync(long projectId);
}
