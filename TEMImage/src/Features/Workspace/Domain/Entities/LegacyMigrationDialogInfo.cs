using System;
using System.Threading;
using System.Threading.Tasks;

namespace TEMImage.Features.Workspace.Domain.Entities;

/// <summary>
///  Input for the legacy-import confirmation dialog. Carries an optional
///  <c>OnPointOfNoReturn</c> hook for the import's point of no return.
/// </summary>
public sealed record LegacyMigrationDialogInfo(
    string LegacyPath,
    string TargetPath,
    Func<CancellationToken, Task> OnPointOfNoReturn = null );
