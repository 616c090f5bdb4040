/*
 * Prepares inversion runs in two ways. A run built from plot sections reads the project protocol,
 * checks the instrument license, loads stations, builds the Lupus input and writes it as JSON into
 * a per-run path. It then inserts a new run row. A rerun reloads an existing run's stored input
 * bytes, checks the license and writes the bytes unchanged to paths for a fresh UTC start time. It
 * then updates that run's start time instead of inserting a row. Both return a Queued InversionRun
 * paired with a process built for the same input and output paths. Static helpers append header
 * blocks and captured process output to a runner log and delete leftover files, ignoring failures.
 */
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using TEMImage.Features.LupusInversion.Domain;
using TEMImage.Features.LupusInversion.Domain.Entities;
using TEMImage.Features.LupusInversion.Domain.Exceptions;
using TEMImage.Features.LupusInversion.Domain.Interface;
using TEMImage.Features.LupusInversion.Domain.UseCases.Interfaces;
using TEMImage.Shared.Types;

namespace TEMImage.Features.LupusInversion.Domain.UseCases.Implementations
{
    /// <summary>
    /// Keeps no state besides the injected collaborators, so one instance can serve several calls.
    /// </summary>
    public sealed class CreateInversionUseCase : ICreateInversionUseCase
    {
        /// <summary>
        /// Supplies protocols, stations, project names, stored settings and input, and creates or
        /// updates run rows.
        /// </summary>
        private readonly ILupusInversionRepository _repo;
        private readonly IInversionProcessFactory _lupusProcessFactory;
        private readonly ILupusJsonUseCase _lupusJsonUseCase;
        private readonly ICreateLupusInputUseCase _createLupusInputUseCase;
        private readonly IInversionPaths _inversionPaths;
        /// <summary>
        /// Consulted only through EnsureInstrumentIsLicensed, before stations or stored input are
        /// used.
        /// </summary>
        private readonly IInversionInstrumentLicenseGate _licenseGate;
        private readonly ILogger<CreateInversionUseCase> _logger;

        public CreateInversionUseCase(
            ILupusInversionRepository repo,
            IInversionProcessFactory lupusProcessFactory,
            ILupusJsonUseCase lupusJsonUseCase,
            ICreateLupusInputUseCase createLupusInputUseCase,
            IInversionPaths inversionPaths,
            IInversionInstrumentLicenseGate licenseGate,
            ILogger<CreateInversionUseCase> logger)
        {
            _repo = repo;
            _lupusProcessFactory = lupusProcessFactory;
            _lupusJsonUseCase = lupusJsonUseCase;
            _createLupusInputUseCase = createLupusInputUseCase;
            _inversionPaths = inversionPaths;
            _licenseGate = licenseGate;
            _logger = logger;
        }

        /// <summary>
        /// An empty section list means the whole project. Timings for the read, build and write
        /// phases are logged at the end.
        /// </summary>
        public async Task<(InversionRun Run, IInversionProcess Process)> CreateInversionFromSection(
    long projectId,
    IList<PlotSection> sections,
    ILupusRunSettings settings, string inversionRunName = "", CancellationToken ct = default)
        {
            // Copies the caller's list so later changes to it do not reach the count, the station
            // query or the run's Sections.
            sections = sections.ToList();
            _logger.LogDebug("Preparing inversion input for project {ProjectId}; {SectionCount} section(s) selected", projectId, sections.Count);
            var stopwatch = Stopwatch.StartNew();

            var protocol = await _repo.GetProtocolAsync(projectId, ct);
            // A denied instrument throws here, before any station read, file write or row insert.
            EnsureInstrumentIsLicensed(protocol.InstrumentType);

            // 1) Read stations
            ICollection<StationStack> stations;
            if (!sections.Any())
                // With no selected sections we read all stations
                stations = await _repo.GetProjectStations(projectId, ct);
            else
                // With some sections selected we read only those station
                stations = await _repo.GetSectionStations(sections, projectId, ct);
            // The phase times come from one stopwatch by subtraction. For example, 120 ms after
            // the read and 150 ms after the build give readMs 120 and buildMs 30, and the write
            // phase is total minus 150.
            long readMs = stopwatch.ElapsedMilliseconds;

            // 2) Build the lupus input
            InversionInput inputModel = _createLupusInputUseCase.CreateInversionInput(stations, settings, protocol);
            // The helper call that follows clamps MaximumIterations to at least 1, so a setting of
            // 0 or less is recorded as 1.
            long buildMs = stopwatch.ElapsedMilliseconds - readMs;

            // 3) Write and persist in a helper
            var result = await CreateLupusInputAndInversion(
                projectId,
                inputModel,
                sections,
                Math.Max(settings.MaximumIterations, 1),
                inversionRunName,
                ct
            );
            _logger.LogInformation(
                "Prepared inversion {InversionId} in {ElapsedMs} ms: read {StationCount} stations in {ReadMs} ms, built the input in {BuildMs} ms, wrote and registered it in {WriteMs} ms",
                result.Run.InversionId, stopwatch.ElapsedMilliseconds, stations.Count, readMs, buildMs, stopwatch.ElapsedMilliseconds - readMs - buildMs);

            return result;
        }

        /// <summary>
        /// Reuses the existing run id rather than inserting a row; only the start time of that row
        /// changes.
        /// </summary>
        public async Task<(InversionRun Run, IInversionProcess Process)> CreateInversionFromExisting(
            long inversionRunId, CancellationToken ct = default)
        {
            var existingRun = await _repo.GetInversionRunByIdAsync(inversionRunId, ct);
            // A missing run or empty stored input is logged and then raises
            // InvalidOperationException before any file or row changes.
            if (existingRun == null)
            {
                _logger.LogError("Unable to prepare rerun because inversion {InversionId} was not found", inversionRunId);
                throw new InvalidOperationException($"Inversion run not found: {inversionRunId}");
            }
            if (existingRun.InversionInput.Length == 0)
            {
                _logger.LogError("Unable to prepare rerun because inversion {InversionId} has no stored input", inversionRunId);
                throw new InvalidOperationException($"Inversion run {inversionRunId} has no stored input to rerun");
            }
            string projectName = await _repo.GetProjectNameAsync(existingRun.ProjectId, ct);
            // Settings may come back null, and then the returned run falls back to 30 maximum
            // iterations.
            LupusSettings settings = await _repo.GetInversionSettingsAsync(inversionRunId, ct);
            var protocol = await _repo.GetProtocolAsync(existingRun.ProjectId, ct);

            EnsureInstrumentIsLicensed(protocol.InstrumentType);

            // Timestamp the run and allocate its dedicated input/output/log folder
            var startedAtUtc = DateTime.UtcNow;
            // Both paths combine the stored run name with the new start time, the same value later
            // written to the row.
            string inputPath = _inversionPaths.GetInputPath(existingRun.InversionRunName, startedAtUtc);
            string outputPath = _inversionPaths.GetOutputPath(existingRun.InversionRunName, startedAtUtc);
            var lupusProcess = CreateInversionProcess(inputPath, outputPath);
            // The run folder is ensured before the stored input is written below.
            _inversionPaths.EnsureRunFolder(existingRun.InversionRunName);

            // The new start time is saved before the input file is written, so a failed write
            // leaves the row already updated.
            await _repo.UpdateStartTimeAsync(inversionRunId, startedAtUtc, ct);

            // Write the stored input verbatim without changing it
            await File.WriteAllBytesAsync(inputPath, existingRun.InversionInput, ct);
            _logger.LogDebug("Prepared rerun input for inversion {InversionId} ({InputSizeBytes} bytes)", inversionRunId, existingRun.InversionInput.Length);

            // Unlike the section path, Sections is left unset here. RunFolderPath is the output
            // file's directory, or empty when there is none.
            return (new InversionRun
            {
                InversionId = existingRun.InversionRunId,
                InversionName = existingRun.InversionRunName,
                ProjectId = existingRun.ProjectId,
                State = InversionRunState.Queued,
                StartTime = startedAtUtc,
                InputFilePath = inputPath,
                OutputFilePath = outputPath,
                RunFolderPath = Path.GetDirectoryName(outputPath) ?? string.Empty,
                ProjectName = projectName,
                MaximumIterations = settings?.MaximumIterations ?? 30,
            }, lupusProcess);
        }

        /// <summary>
        /// Does not check the license itself; the section path checks it before calling. The
        /// sections are stored on the returned run.
        /// </summary>
        public async Task<(InversionRun Run, IInversionProcess Process)> CreateLupusInputAndInversion(
            long projectId,
            InversionInput input,
            ICollection<PlotSection> sections,
            int maximumIterations,
            string inversionRunName = "", CancellationToken ct = default)
        {
            // The run name is needed before the folder and the process paths can be
            // allocated; without a custom name the default <project>_<yy_MM_dd_HH_mm_ss> is used.
            string projectName = await _repo.GetProjectNameAsync(projectId, ct).ConfigureAwait(false);
            // One timestamp feeds the default name, both paths and the inserted row, so all of
            // them agree.
            var startedAtUtc = DateTime.UtcNow;

            // A null or empty name takes the default. A name made only of whitespace is kept as
            // given.
            if (string.IsNullOrEmpty(inversionRunName))
            {
                inversionRunName = projectName + "_" +
                                       startedAtUtc.ToString("yy_MM_dd_HH_mm_ss", CultureInfo.InvariantCulture);
            }
            string inputPath = _inversionPaths.GetInputPath(inversionRunName, startedAtUtc);
            string outputPath = _inversionPaths.GetOutputPath(inversionRunName, startedAtUtc);
            var lupusProcess = CreateInversionProcess(inputPath, outputPath);
            _inversionPaths.EnsureRunFolder(inversionRunName);

            // 1) Drop the lupus input to disk
            _lupusJsonUseCase.WriteLupusEntityToJsonFile(input, inputPath);
            // The written file's size is read only for the debug log below.
            long inputSizeBytes = new FileInfo(inputPath).Length;

            // 2) Insert DB row for the run, then attach run id to the in-memory object
            long inversionId = await _repo.InsertInversionRunAsync(
                projectId,
                inversionRunName,
                startedAtUtc,
                ct);
            _logger.LogDebug("Created inversion run {InversionId} ({InversionName}) for project {ProjectId} with {InputSizeBytes} bytes of input", inversionId, inversionRunName, projectId, inputSizeBytes);

            // The run id comes from the inserted row, and Sections is a copy of the passed
            // collection.
            var run = new InversionRun
            {
                InversionId = inversionId,
                InversionName = inversionRunName,
                ProjectId = projectId,
                Sections = sections.ToList(),
                State = InversionRunState.Queued,
                StartTime = startedAtUtc,
                InputFilePath = inputPath,
                OutputFilePath = outputPath,
                RunFolderPath = Path.GetDirectoryName(outputPath) ?? string.Empty,
                MaximumIterations = maximumIterations,
                ProjectName = projectName,
            };

            return (run, lupusProcess);
        }

        // Builds the inversion process, resolving the bundled Lupus settings next to the app.
        // Falls back to the relative path when the file is not found there.
        private IInversionProcess CreateInversionProcess(string inputPath, string outputPath)
        {
            // Looks first in the application's base directory. The relative fallback resolves
            // against the current working directory and is passed on without checking that it
            // exists.
            string settingsPath = Path.Combine(AppContext.BaseDirectory, "TEMimage_Lupus_settings.json");
            if (!File.Exists(settingsPath))
            {
                settingsPath = "TEMimage_Lupus_settings.json";
                _logger.LogWarning("Bundled Lupus settings file was not found; using relative settings path {SettingsPath}", settingsPath);
            }

            _logger.LogDebug("Creating Lupus process with input {InputPath}, settings {SettingsPath}, and output {OutputPath}", inputPath, settingsPath, outputPath);
            return _lupusProcessFactory.CreateInversionProcess(inputPath, outputPath, settingsPath);
        }

        /// <summary>
        /// Returns silently when licensed. Otherwise it logs a warning and throws
        /// InversionInstrumentNotLicensedException for the instrument.
        /// </summary>
        private void EnsureInstrumentIsLicensed(InstrumentType instrumentType)
        {
            if (_licenseGate.IsLicensed(instrumentType))
                return;

            _logger.LogWarning("Inversion denied because the license does not permit instrument {InstrumentType}", instrumentType);
            throw new InversionInstrumentNotLicensedException(instrumentType);
        }

        // Delete old lupus in/out/log
        private void DeleteLupusArtifacts(
            string inputFile,
            string outputFile,
            string lupusLog,
            string lupusErrLog,
            string lupusIterationLog)
        {
            // Each file is handled on its own, and the helper swallows errors, so one locked file
            // does not stop deletion of the rest.
            DeleteFileIfExistsSafe(inputFile);
            DeleteFileIfExistsSafe(outputFile);
            DeleteFileIfExistsSafe(lupusLog);
            DeleteFileIfExistsSafe(lupusErrLog);
            DeleteFileIfExistsSafe(lupusIterationLog);
        }

        /// <summary>
        /// Any exception from the existence check or the delete is swallowed, so the caller never
        /// sees a failed removal.
        /// </summary>
        private static void DeleteFileIfExistsSafe(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception)
            {
                // best-effort cleanup
            }
        }

        /// <summary>
        /// Builds one block: the UTC start time in round-trip "O" format, the start info, the three
        /// paths and a closing line of 60 dashes. The working directory appears only when it is not
        /// blank.
        /// </summary>
        private static void TryAppendRunnerLogHeader(
            string runnerLogPath,
            ProcessStartInfo psi,
            string inputPath,
            string outputPath,
            string outputLogPath)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"StartedAtUtc: {DateTime.UtcNow:O}");
            sb.AppendLine($"FileName: {psi.FileName}");
            sb.AppendLine($"Arguments: {psi.Arguments}");
            if (!string.IsNullOrWhiteSpace(psi.WorkingDirectory))
                sb.AppendLine($"WorkingDirectory: {psi.WorkingDirectory}");
            sb.AppendLine($"UseShellExecute: {psi.UseShellExecute}");
            sb.AppendLine($"Input: {inputPath}");
            sb.AppendLine($"Expected output: {outputPath}");
            sb.AppendLine($"Expected Lupus log: {outputLogPath}");
            sb.AppendLine(new string('-', 60));

            TryAppendRunnerLog(runnerLogPath, sb.ToString());
        }
        /// <summary>
        /// Appends the content, creating the file if needed. Any failure is ignored so that writing
        /// the log cannot end the caller's work.
        /// </summary>
        private static void TryAppendRunnerLog(string runnerLogPath, string content)
        {
            try
            {
                File.AppendAllText(runnerLogPath, content);
            }
            catch
            {
                // ignore - logging should not crash the use case
            }
        }
        /// <summary>
        /// Awaits all of standard output, then all of standard error, and writes both as labelled
        /// sections. Reading the streams needs them to be redirected. Any exception, including one
        /// for streams that are not redirected, is swallowed and nothing is logged.
        /// </summary>
        private static async Task CaptureProcessOutputAsync(Process process, string runnerLogPath)
        {
            try
            {
                string stdout = await process.StandardOutput.ReadToEndAsync().ConfigureAwait(false);
                string stderr = await process.StandardError.ReadToEndAsync().ConfigureAwait(false);

                var sb = new StringBuilder();
                // The leading newline plus AppendLine leaves a blank line before each label.
                sb.AppendLine("\n[STDOUT]");
                sb.AppendLine(stdout);
                sb.AppendLine("\n[STDERR]");
                sb.AppendLine(stderr);
                sb.AppendLine(new string('-', 60));

                TryAppendRunnerLog(runnerLogPath, sb.ToString());
            }
            catch
            {
                // ignore
            }
        }

    }
}
