using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

namespace TEMImage.Features.Workspace.Domain.UseCases.Implementations;

public sealed partial class WorkspaceActionsUseCase
{
    /// <summary>
    ///  Asks where the new workspace goes and opens it there. With an empty
    ///  <paramref name="sourcePath"/> the workspace starts empty; otherwise it
    ///  starts as a copy of that file, which is then brought up to the current
    ///  schema while the source stays as it was.
    /// </summary>
    private async Task<bool> CreateNewWorkspaceCoreAsync( string sourcePath, CancellationToken ct,
        bool alreadyConfirmed = false )
    {
        string targetPath = await fileSelection.SaveWorkspaceFileAsync( ct );
        if ( string.IsNullOrWhiteSpace( targetPath ) )
            return false;
        if ( !alreadyConfirmed && !await prompts.ConfirmDiscardRunningInversionsAsync( ct ) )
            return false;

        try
        {
            if ( File.Exists( targetPath ) )
            {
                if ( !await prompts.ConfirmOverwriteAsync( targetPath, ct ) )
                    return false;
                File.Delete( targetPath );
            }

            if ( string.IsNullOrEmpty( sourcePath ) )
            {
                await File.Create( targetPath ).DisposeAsync();
                return await OpenWorkspaceCoreAsync( targetPath, isNewFile: true, ct, alreadyConfirmed: true );
            }

            File.Copy( sourcePath, targetPath );
            return await OpenWorkspaceCoreAsync( targetPath, isNewFile: false, ct,
                alreadyConfirmed: true, skipMigrationPrompt: true );
        }
        catch ( Exception ex )
        {
            logger.LogError( ex, "Failed to create workspace {Path}", targetPath );
            await prompts.ShowCreateWorkspaceFailedAsync( targetPath, ex.Message, ct );
            return false;
        }
    }
}
