using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

using TEMImage.Features.Workspace.Domain.Interfaces;
using TEMImage.Shared.Logging;

namespace TEMImage.Features.Workspace.Domain.UseCases.Implementations;

/// <summary>
///  Workspace-level actions as a use case: owns all the prompting
///  flow, error handling and recency tracking.
/// </summary>
/// <param name="workspaceHistory">Recent workspaces and the last-opened path.</param>
/// <param name="importDialog">The data-import dialog.</param>
/// <param name="prompts">Non-file-dialog user prompts.</param>
/// <param name="fileSelection">Picking workspace files.</param>
/// <param name="openWorkspaceUseCase">The shared open (and on-demand create) pipeline.</param>
/// <param name="migrateWorkspaceUseCase">TEI detection and migration.</param>
/// <param name="migrationRunner">The legacy .tei importer.</param>
/// <param name="currentWorkspace">The currently open workspace.</param>
/// <param name="logger">Logger.</param>
public sealed partial class WorkspaceActionsUseCase(
    IWorkspaceHistory workspaceHistory,
    IWorkspaceImportDialog importDialog,
    IWorkspacePrompts prompts,
    IWorkspaceFileSelection fileSelection,
    IOpenWorkspaceUseCase openWorkspaceUseCase,
    IMigrateWorkspaceUseCase migrateWorkspaceUseCase,
    ILegacyMigrationRunner migrationRunner,
    IWorkspacePathPort currentWorkspace,
    ILogger<WorkspaceActionsUseCase> logger ) : IWorkspaceActions
{
    public System.Collections.ObjectModel.ObservableCollection<string> RecentWorkspacePaths =>
        workspaceHistory.RecentWorkspacePaths;

    public async Task<bool> CreateNewWorkspaceAsync( CancellationToken ct = default )
    {
        // Honours a token already cancelled before any prompt or file dialog appears.
        ct.ThrowIfCancellationRequested();
        return await CreateNewWorkspaceCoreAsync( string.Empty, ct );
    }

    /// <summary>
    ///  Creates a workspace at an explicit file path: overwrites an
    ///  existing file and opens it in one step, bypassing the
    ///  save dialog. Used by the missing-workspace flow to
    ///  recreate the file the user pointed at. Prompts for confirmation
    ///  and cancels running inversions like the other create path.
    /// </summary>
    public async Task<bool> CreateWorkspaceAtPathAsync( string path, CancellationToken ct = default )
    {
        // Checked before the discard prompt so an already-cancelled request never asks the user
        // anything.
        ct.ThrowIfCancellationRequested();
        if ( string.IsNullOrWhiteSpace( path ) )
            return false;
        if ( !await prompts.ConfirmDiscardRunningInversionsAsync( ct ) )
            return false;

        try
        {
            // Deleting first makes the new file start empty rather than keeping the old contents.
            if ( File.Exists( path ) )
                File.Delete( path );
            // Only an empty file is created here; the open call with isNewFile true fills it in as
            // a new workspace.
            await File.Create( path ).DisposeAsync();
            // The discard was confirmed above, so the open must not ask a second time.
            return await OpenWorkspaceCoreAsync( path, isNewFile: true, ct, alreadyConfirmed: true );
        }
        catch ( Exception ex )
        {
            logger.LogError( ex, "Failed to create workspace {Path}", path );
            await prompts.ShowCreateWorkspaceFailedAsync( path, ex.Message, ct );
            return false;
        }
    }

    public Task<bool> OpenExistingWorkspaceAsync( CancellationToken ct = default ) =>
        OpenExistingWorkspaceAsync( defaultDirectory: null, ct );

    public async Task<bool> OpenExistingWorkspaceAsync( string defaultDirectory,
        CancellationToken ct = default )
    {
        ct.ThrowIfCancellationRequested();
        // True only when a file was picked and opened; a cancelled picker yields false.
        return await BrowseAndOpenAsync( defaultDirectory, ct ) is not null;
    }

    // A path that turns out to be a legacy .tei is migrated in
    // OpenWorkspaceCoreAsync, whether or not its extension says so.
    public async Task<bool> OpenWorkspaceAsync( string path, CancellationToken ct = default )
    {
        ct.ThrowIfCancellationRequested();
        // A missing file goes to the recovery choices rather than the generic open-failed message.
        if ( !File.Exists( path ) )
        {
            // A recent workspace that is gone or unreadable shouldn't
            // become a dead row: give the user a way out.
            await HandleMissingWorkspaceAsync( path, ct );
            return false;
        }
        return await OpenWorkspaceCoreAsync( path, isNewFile: false, ct );
    }

    // Create first, then offer the import dialog.
    public async Task<bool> CreateWorkspaceAndPromptImportAsync( CancellationToken ct = default )
    {
        ct.ThrowIfCancellationRequested();
        // The import offer only follows a successful create, so a cancelled save dialog prompts
        // nothing further.
        if ( !await CreateNewWorkspaceCoreAsync( string.Empty, ct ) )
            return false;
        if ( await prompts.ShouldImportAfterCreateAsync( ct ) )
            await importDialog.ShowAsync( autoPickFolder: true, ct );
        return true;
    }

    /// <summary>
    ///  Resolve a recent workspace whose file no longer exists. The host
    ///  shows the choice and reports the picked action; this use case
    ///  applies it: point at the (possibly renamed) file, create a fresh
    ///  workspace at that path, create elsewhere, drop the entry, or
    ///  cancel.
    /// </summary>
    public async Task HandleMissingWorkspaceAsync( string missingPath, CancellationToken ct = default )
    {
        ct.ThrowIfCancellationRequested();
        var action = await prompts.ChooseMissingWorkspaceActionAsync( missingPath, ct );
        switch ( action )
        {
            case MissingWorkspaceAction.BrowseForFile:
                string dir = Path.GetDirectoryName( missingPath );
                // Falls back to the picker's default location when the old folder is gone too.
                string startDir = Directory.Exists( dir ) ? dir : null;
                // The history entry is replaced only when the picked file actually opened.
                if ( await BrowseAndOpenAsync( startDir, ct ) is { } found )
                    workspaceHistory.Replace( missingPath, found );
                break;

            case MissingWorkspaceAction.CreateHere:
                // A failed or declined create skips the import offer.
                if ( !await CreateWorkspaceAtPathAsync( missingPath, ct ) )
                    break;
                if ( await prompts.ShouldImportAfterCreateAsync( ct ) )
                    await importDialog.ShowAsync( autoPickFolder: true, ct );
                break;

            case MissingWorkspaceAction.CreateNewWorkspace:
                // Drop the dead entry first, then create and offer the import.
                workspaceHistory.Remove( missingPath );
                await CreateWorkspaceAndPromptImportAsync( ct );
                break;

            case MissingWorkspaceAction.RemoveFromList:
                workspaceHistory.Remove( missingPath );
                break;

            case MissingWorkspaceAction.Cancel:
                break;
        }
    }

    public void ClearRecentWorkspaces() => workspaceHistory.Clear();

    public void RemoveRecentWorkspace( string path ) => workspaceHistory.Remove( path );

    public IReadOnlyList<string> GetRecentWorkspaces() => workspaceHistory.GetAll();

    // Pick a workspace file and open it (through the migrator when it
    // is a legacy .tei). Null when nothing was opened.
    private async Task<string> BrowseAndOpenAsync( string defaultDirectory, CancellationToken ct )
    {
        string path = await fileSelection.PickWorkspaceFileAsync( defaultDirectory, ct );
        if ( string.IsNullOrWhiteSpace( path ) )
            return null;
        // Returns the path so the caller can record it in place of a missing entry.
        return await OpenWorkspaceCoreAsync( path, isNewFile: false, ct ) ? path : null;
    }

    // Open a workspace at provided path. Cancels running inversions only
    // after we're sure the open path will succeed (or that the user has
    // already accepted the discard).
    private async Task<bool> OpenWorkspaceCoreAsync( string path, bool isNewFile,
        CancellationToken ct, bool alreadyConfirmed = false,
        bool alreadyCancelled = false, bool skipMigrationPrompt = false )
    {
        if ( string.IsNullOrWhiteSpace( path ) ) return false;

        // Only an existing workspace has to be on disk already.
        if ( !isNewFile && !File.Exists( path ) )
        {
            logger.LogWarning( "Workspace file not found: {Path}", path );
            await prompts.ShowOpenWorkspaceFailedAsync( path, "File not found", ct );
            return false;
        }

        try
        {
            // Legacy .tei files aren't opened in place — they're read,
            // converted and written to a fresh workspace. A path only
            // counts as legacy by its content.
            if ( !isNewFile && await migrateWorkspaceUseCase.IsLegacyFormatAsync( path ) )
                return await ImportLegacyWorkspaceAsync( path, ct );

            // A workspace that needs a breaking-change migration reveals itself
            // here; skipMigrationPrompt suppresses the prompt.
            if ( !skipMigrationPrompt && await migrateWorkspaceUseCase.NeedsBreakingChangeAsync( path ) )
                if ( await prompts.ChooseMigrationActionAsync( ct ) == WorkspaceMigrationAction.CreateNewCopy )
                    return await CreateNewWorkspaceCoreAsync( path, ct, alreadyConfirmed );

            // The discard prompt follows both format checks, so choosing a new copy never asks
            // twice on this path.
            if ( !alreadyConfirmed && !await prompts.ConfirmDiscardRunningInversionsAsync( ct ) )
                return false;

            // Skipped when the legacy importer's hook has already cancelled them.
            if ( !alreadyCancelled )
                await prompts.CancelRunningInversionsAsync( ct );

            // Surface a coarse duration line so slow opens are
            // identifiable without a sampling profiler.
            var metric = isNewFile ? CreateMetric : OpenMetric;
            var timing = metric.Start();
            // The second argument is true for an existing file, the opposite of isNewFile.
            var openError = await openWorkspaceUseCase.OpenWorkspace( path, !isNewFile );

            if ( openError )
            {
                logger.LogError( openError.Exception,
                    "Failed to open workspace {Path}: {ErrorMessage}",
                    path, openError.ErrorMessage );
                await prompts.ShowOpenWorkspaceFailedAsync( path, openError.ErrorMessage, ct );
                return false;
            }

            // Persist as the current workspace only after successful open,
            // so a bad create/open doesn't become the app's "current".
            currentWorkspace.Set( path );

            // Track this as the workspace to reopen on next startup.
            workspaceHistory.SetLastWorkspacePath( path );

            // Added only after success, so failed paths never enter the recent list.
            workspaceHistory.Add( path );
            // Logged only on success; failed opens record no duration.
            timing.Log( logger, path );
            return true;
        }
        catch ( Exception ex )
        {
            logger.LogError( ex, "Failed to open workspace {Path}", path );
            await prompts.ShowOpenWorkspaceFailedAsync( path, ex.Message, ct );
            return false;
        }
    }

    private async Task<bool> ImportLegacyWorkspaceAsync(
        string legacyPath, CancellationToken ct )
    {
        // Cancelling anywhere before the import really starts must
        // leave things untouched: the user gets the standard
        // discard-running-inversions prompt first, and only then the
        // legacy confirmation.
        if ( !await prompts.ConfirmDiscardRunningInversionsAsync( ct ) )
            return false;

        // Asked before the save dialog, so cancelling here leaves
        // everything — the current workspace included — untouched.
        if ( !await prompts.ConfirmLegacyMigrationAsync( ct ) )
            return false;

        // Empty or whitespace means the save dialog was cancelled.
        string targetPath = await fileSelection.SaveWorkspaceFileAsync( ct );
        if ( string.IsNullOrWhiteSpace( targetPath ) )
            return false;

        // The converted workspace is a new file, so an existing file at
        // the chosen path is confirmed in the app's dialog and deleted
        // before the importer writes it.
        if ( File.Exists( targetPath ) )
        {
            if ( !await prompts.ConfirmOverwriteAsync( targetPath, ct ) )
                return false;

            // A file that cannot be deleted stops the import before the runner starts, so the
            // current workspace stays open.
            try
            {
                File.Delete( targetPath );
            }
            catch ( Exception ex ) when ( ex is IOException or UnauthorizedAccessException )
            {
                logger.LogWarning(
                    "Could not delete existing workspace file {Path}: {ErrorMessage}", targetPath, ex.Message );
                await prompts.ShowCreateWorkspaceFailedAsync( targetPath, ex.Message, ct );
                return false;
            }
            catch ( Exception ex )
            {
                logger.LogError( ex, "Failed to delete existing workspace file {Path}", targetPath );
                await prompts.ShowCreateWorkspaceFailedAsync( targetPath, ex.Message, ct );
                return false;
            }
        }

        // The runner invokes the hook it is handed at its point of no
        // return; only then are the running inversions cancelled.
        bool cancelled = false;
        // Until the hook runs, running inversions and the open workspace are untouched, so a
        // failure before it needs no recovery.
        var importError = await migrationRunner.RunAsync( legacyPath, targetPath, async tok =>
        {
            await prompts.CancelRunningInversionsAsync( tok );
            cancelled = true;
        }, ct );

        if ( importError )
        {
            logger.LogError( importError.Exception,
                "Legacy workspace import of {LegacyPath} failed: {ErrorMessage}",
                legacyPath, importError.ErrorMessage );

            // If the hook already ran, reopen the previous workspace
            // explicitly so a failed import never leaves the app with
            // nothing open. Otherwise nothing changed.
            if ( cancelled )
            {
                // Read before any change: currentWorkspace.Set only runs on a successful open, so
                // this is still the workspace that was open before the import.
                string previousPath = currentWorkspace.CurrentPath;
                if ( !string.IsNullOrWhiteSpace( previousPath ) && File.Exists( previousPath ) )
                {
                    // Opened directly rather than through OpenWorkspaceCoreAsync, so no prompts
                    // repeat and history is unchanged.
                    var reopenError = await openWorkspaceUseCase.OpenWorkspace( previousPath, migrate: true );
                    if ( reopenError )
                    {
                        logger.LogError( reopenError.Exception,
                            "Could not reopen {Path} after the failed import: {ErrorMessage}",
                            previousPath, reopenError.ErrorMessage );
                        // Cleared when the reopen fails, so the current path never names a
                        // workspace that is not open.
                        currentWorkspace.Clear();
                    }
                    else
                    {
                        logger.LogInformation(
                            "Reopened workspace {Path} after the failed legacy import", previousPath );
                    }
                }
                else
                {
                    logger.LogInformation(
                        "No workspace is open after the failed legacy import: there was no previous workspace to reopen" );
                    currentWorkspace.Clear();
                }
            }

            // The error names the legacy source, not the target, since that is what the user asked
            // to open.
            await prompts.ShowOpenWorkspaceFailedAsync( legacyPath, importError.ErrorMessage, ct );
            return false;
        }

        // alreadyCancelled: the runner's hook has cancelled the running
        // inversions already when it ran.
        return await OpenWorkspaceCoreAsync( targetPath,
            isNewFile: false, ct, alreadyConfirmed: true, alreadyCancelled: cancelled );
    }

    private static readonly TimingMetric CreateMetric =
        new( "Workspace", "workspace_create",
            "Created workspace {Path}" );

    private static readonly TimingMetric OpenMetric =
        new( "Workspace", "workspace_open",
            "Opened workspace {Path}" );
}
