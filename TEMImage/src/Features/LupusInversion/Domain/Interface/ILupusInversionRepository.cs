using TEMImage.Features.LupusInversion.Domain.Entities;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.Types;

namespace TEMImage.Features.LupusInversion.Domain.Interface;

/// <summary>
/// Persistence port for inversion runs, their inputs, results and logs, plus change notifications
/// on the inversion_run table.
/// </summary>
public interface ILupusInversionRepository
{
  /// <summary>
  /// Writes the model results of one run under the given project; the run row is expected to exist
  /// already.
  /// </summary>
  Task SaveInversionResultAsync(long projectId, long inversionId, IEnumerable<ModelResult> inversionModels, CancellationToken ct = default);
  Task<string> GetProjectNameAsync(long projectId, CancellationToken ct = default);
  /// <summary>
  /// Callers own the returned transaction and must dispose it; the other calls here do not open it
  /// themselves.
  /// </summary>
  Task<ITransaction> BeginTransactionAsync(CancellationToken ct = default);
  /// <summary>
  /// Returns the new run id, which the store, persist and update calls below take as their key.
  /// </summary>
  Task<long> InsertInversionRunAsync(long projectId, string name, DateTime startedAtUtc, CancellationToken ct = default);
  Task StoreInversionInputAsync(long inversionRunId, string inputPath, CancellationToken ct = default);

  /// <summary>
  /// Stores the output and log file locations once the run has finished.
  /// </summary>
  Task PersistInversionRunResultsAsync(long inversionRunId, string outputPath, string logPath,
    CancellationToken ct = default);

  /// <summary>
  /// Lets the recorded start time be replaced after insertion, for example when a run is restarted.
  /// </summary>
  Task UpdateStartTimeAsync(long inversionRunId, DateTime startTime, CancellationToken ct = default);
  Task<ICollection<StationStack>> GetProjectStations(long projectId, CancellationToken ct = default);
  /// <summary>
  /// Only stations on the given sections of the project are returned; an empty section list gives
  /// no stations.
  /// </summary>
  Task<ICollection<StationStack>> GetSectionStations(IList<PlotSection> lineIds, long projectId, CancellationToken ct = default);
  Task<ICollection<StationStack>> GetStationsFromId(IEnumerable<long> stationIds, CancellationToken ct = default);
  Task<ICollection<PlotSection>> GetSectionsAsync(long projectId, CancellationToken ct = default);
  /// <summary>
  /// Blocking twin of GetSectionsAsync, for callers that cannot await.
  /// </summary>
  ICollection<PlotSection> GetSections(long projectId);
  Task<Protocol> GetProtocolAsync(long projectId, CancellationToken ct = default);
  Task<IReadOnlyList<InversionRun>> GetAllInversionRunsAsync(CancellationToken ct = default);
  Task<IReadOnlyList<string>> GetInversionRunNamesAsync(CancellationToken ct = default);
  Task<bool> RenameInversionRunAsync(long inversionRunId, string newName, CancellationToken ct = default);
  Task<InversionRunInfo> GetInversionRunByIdAsync(long inversionRunId, CancellationToken ct = default);
  /// <summary>
  /// The log comes back as raw bytes, so the caller picks the text encoding.
  /// </summary>
  Task<byte[]> GetInversionLogAsync(long inversionRunId, CancellationToken ct = default);
  Task<LupusSettings> GetInversionSettingsAsync(long inversionRunId, CancellationToken ct = default);
  Task<InversionInputHead> GetInversionInputHeadAsync(long inversionRunId, CancellationToken ct = default);
  Task<IReadOnlySet<MomentType>> GetInputMomentsAsync(long inversionRunId, CancellationToken ct = default);
  Task<int> GetModelCountForInversionAsync(long inversionRunId, CancellationToken ct = default);
  // Subscribe to inversion_run table changes (create/rename/delete).
  // Connection is opened lazily when the first handler attaches and disposed when the last detaches.
  // Returns a disposable; Dispose removes the handler and closes the connection if no other handlers remain.
  IDisposable SubscribeToInversionRunChanges(Action handler);
  // Subscribe to the table_name from sqlite preupdate db hook
  IDisposable SubscribeToDatabaseChanged(Action<string> handler);
  // Returns coordinates for each model result that found a node in model_coordinate.
  Task<IReadOnlyList<ModelCoordinate>> GetModelCoordinatesForInversionAsync(long inversionRunId, CancellationToken ct = default);

  // Returns full data-fit (fit_data table) + input-data moment metadata for re-rendering a region field bulk.
  Task<ModelDataFit> GetModelDataFitAsync(long modelId, CancellationToken ct = default);

  // Deletes an inversion run and all rows referencing it (model_result, model_limits, input_data_moment,
  // then the run itself). Must run in a single transaction; no-op if the row doesn't exist.
  Task DeleteInversionRunAsync(long inversionRunId, CancellationToken ct = default);
  /// <summary>
  /// Batch form of DeleteInversionRunAsync for several run ids at once.
  /// </summary>
  Task DeleteInversionRunsAsync(IReadOnlyList<long> inversionRunIds, CancellationToken ct = default); // batch
  Task<long> GetProjectIdAsync(long inversionRunId, CancellationToken ct = default);
}
