/*
 * Imports a legacy workspace database into a new target workspace file and reports the outcome as
 * an Error value instead of throwing. ImportAsync reads the legacy data through the reader port
 * and checks that RxTx specs exist and that the instrument type parses and is licensed. It then
 * calls the optional point-of-no-return callback, creates the target file if needed, connects the
 * migration repository, and inserts everything inside one transaction. When stations were not
 * carried over from the legacy data, the processor recomputes them before the commit, and any
 * exception becomes a failure Error.
 */
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using TEMImage.Features.Workspace.Domain.Entities.Legacy;
using TEMImage.Features.Workspace.Domain.Interfaces;
using TEMImage.Lang;
using TEMImage.Shared.Logging;
using TEMImage.Shared.Types;

namespace TEMImage.Features.Workspace.Domain.UseCases.Implementations;

/// <summary>
/// Pure orchestration of the legacy import: parse (via port) -> license gate ->
/// create target workspace -> insert -> single project recompute -> migration complete.
/// </summary>
public sealed class ImportLegacyDatabaseUseCase : IImportLegacyDatabaseUseCase
{
	private readonly ILegacyDatabaseReader _reader;
	private readonly IInstrumentLicenseGate _licenseGate;
	private readonly ILegacyMigrationRepository _migrationRepository;
	private readonly ILegacyImportProcessor _processor;
	private readonly ILogger<ImportLegacyDatabaseUseCase> _logger;

	/// <summary>
	/// The same source label tags the transaction, the insert and the processing step, so all three
	/// are attributed to one import.
	/// </summary>
	private const string SourceName = "WorkspaceLegacyImport";

	public ImportLegacyDatabaseUseCase(
		ILegacyDatabaseReader reader,
		IInstrumentLicenseGate licenseGate,
		ILegacyMigrationRepository migrationRepository,
		ILegacyImportProcessor processor,
		ILogger<ImportLegacyDatabaseUseCase> logger)
	{
		_reader = reader;
		_licenseGate = licenseGate;
		_migrationRepository = migrationRepository;
		_processor = processor;
		_logger = logger;
	}

	public async Task<Error> ImportAsync(
		string legacyPath,
		string targetPath,
		IProgress<(double progress, string message)>? progress = null,
		Func<CancellationToken, Task>? onPointOfNoReturn = null,
		CancellationToken ct = default)
	{
		// Cheap, unskipped signal: did the import succeed, from where, to where, in what shape, how long.
		var importTiming = LegacyImportMetric.Start();
		// Every exception from reading, connecting, inserting or processing is caught below and
		// returned as a failure; if it is thrown before CommitAsync, the transaction leaves its
		// using scope without being committed.
		try
		{
			progress?.Report((0.02, Resources.Workspace_MigrationReadingLegacy));
			LegacyWorkspaceData legacy = await _reader.ReadAsync(legacyPath, ct);

			var specs = legacy.RxTxSpecs.Specs;
			if (specs is null)
			{
				return Error.Failure(Resources.Workspace_MigrationNoRxTxSpecs);
			}

			// Parsing ignores case, and both an unrecognised name and the Undefined member are
			// rejected as unsupported data.
			if (!Enum.TryParse<InstrumentType>(specs.InstrumentType, true, out var instrumentType)
				|| instrumentType == InstrumentType.Undefined)
			{
				_logger.LogWarning("Unsupported legacy instrument type {InstrumentType}", specs.InstrumentType);
				return Error.Failure(Resources.Import_UnsupportedData);
			}

			if (!_licenseGate.IsLicensed(instrumentType))
			{
				return Error.Failure(string.Format(Resources.License_UnsupportedInstrument, instrumentType));
			}

			// The callback runs only after every check that can reject the import without side
			// effects has passed, and before anything is written to the target.
			if (onPointOfNoReturn is not null)
			{
				await onPointOfNoReturn(ct);
			}

			progress?.Report((0.10, Resources.Workspace_MigrationCreatingWorkspace));

			// An empty file is created only when none exists, so an existing target file is
			// connected to as it is; the creation stream is disposed at once to release the
			// handle.
			if (!File.Exists(targetPath))
			{
				await File.Create(targetPath).DisposeAsync();
			}
			Error connected = await _migrationRepository.ConnectAsync(targetPath, ct);
			// A connection Error that tests true is returned directly, before any transaction is
			// opened.
			if (connected)
			{
				return connected;
			}

			await using var tx = await _migrationRepository.StartTransactionAsync(SourceName, ct);

			LegacyMigrationResult result = await _migrationRepository.InsertLegacyWorkspaceAsync(
				legacy,
				instrumentType,
				targetPath,
				SourceName,
				progress,
				ct);

			// The recompute runs inside the same transaction as the insert, so one commit covers
			// both, or neither if processing throws.
			if (!result.StationsImported)
			{
				await _processor.ProcessImportedDataAsync(result.ProjectId, result.FileId, SourceName, progress, ct);
			}

			await tx.CommitAsync(ct);

			// The legacy-migration fingerprint: source workspace, new project, and whether stations
			// were preserved from the legacy data or recomputed.
			importTiming.Log(_logger, legacyPath, targetPath, result.ProjectId, result.StationsImported ? "legacy" : "recomputed");

			progress?.Report((1.0, Resources.Workspace_MigrationComplete));
			return Error.None();
		}
		catch (Exception ex)
		{
			return Error.Failure(ex, Resources.Workspace_MigrationFailed);
		}
	}

	/// <summary>
	/// One static metric is shared by every instance; the Log call after the commit fills the
	/// template's four placeholders from the legacy path, target path, project id and station
	/// source.
	/// </summary>
	private static readonly TimingMetric LegacyImportMetric = new(
		"Workspace",
		"legacy_import",
		"Imported legacy workspace {LegacyPath} into {TargetPath} as project {ProjectId} ({Source} station stacks)");
}
