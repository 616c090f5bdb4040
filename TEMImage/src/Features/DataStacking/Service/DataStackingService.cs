/*
 * Forwards stacking requests from other features to the raw-stack use case and fills in the
 * thresholds a caller leaves out. The overload that takes only a file id first looks up the file's
 * project, because stored settings are kept per project. The overload with nullable thresholds
 * fills in only distance and minimum raw count from the application settings. Station restacks and
 * station coordinates pass through to the use case. The distance threshold is read from the
 * application settings together with its setting attribute.
 */
using System.Reflection;
using TEMImage.Features.DataStacking.Domain.Interfaces;
using TEMImage.Features.DataStacking.Domain.UseCases.Interfaces;
using TEMImage.Features.DataStacking.Settings;
using TEMImage.Shared.ApplicationSettings.Attributes;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.Contracts.DataStacking;

namespace TEMImage.Features.DataStacking.Service;

/// <summary>
/// Stacking for the other features: values a caller leaves out come from the project's stored
/// stacking settings where the call says so, else from the application's stacking settings. A
/// missing minimum relative error stays missing, so the project's UniStd is used.
/// </summary>
public sealed class DataStackingService : IDataStackingImportContract, IDataStackingSettingsContract
{
    private readonly IProcessRawStackUseCase _stacking;
    private readonly IStationStackingRepository _repository;
    /// <summary>
    /// Value is read at each call and never stored in this class.
    /// </summary>
    private readonly ISettingReader<StackingSettings> _settings;

    public DataStackingService(
        IProcessRawStackUseCase stacking,
        IStationStackingRepository repository,
        ISettingReader<StackingSettings> settings)
    {
        _stacking = stacking;
        _repository = repository;
        _settings = settings;
    }

    public async Task StackFilteredRawData(long fileId, string? source = null, CancellationToken ct = default)
    {
        var projectId = await _repository.GetProjectIdAsync(fileId, source, ct);
        // The ?? swaps in the application settings as one whole object, so all three thresholds
        // come from the same source and are never mixed field by field.
        IStackingSettings stacking = await _repository.GetStoredStackingSettingsAsync(projectId, source, ct)
            ?? _settings.Value;
        // No preserve-manual-filters flag is passed here, so the use case's own default for it
        // applies.
        await _stacking.ExecuteWithPreFilteredDataAsync(
            fileId, stacking.MinDistanceThreshold, stacking.MinRawPerStation, stacking.MinimumRelativeError, source, ct);
    }

    /// <summary>
    /// A null distance or raw count falls back to the application settings; with untouched
    /// defaults, soundingDistance null gives 10 and minRawPerStation null gives 1.
    /// minimumRelativeError is passed on as given, null included.
    /// </summary>
    public Task StackFilteredRawData(long fileId, double? soundingDistance = null, int? minRawPerStation = null,
        double? minimumRelativeError = null, string? source = null, CancellationToken ct = default,
        bool preserveManualStationFilters = true)
        => _stacking.ExecuteWithPreFilteredDataAsync(
            fileId,
            soundingDistance ?? _settings.Value.MinDistanceThreshold,
            minRawPerStation ?? _settings.Value.MinRawPerStation,
            minimumRelativeError,
            source,
            ct,
            preserveManualStationFilters);

    /// <summary>
    /// The restack itself prefers the settings stored with each station's project.
    /// </summary>
    public Task StackStationsAsync(IReadOnlyCollection<long> stationIds, string? source = null, CancellationToken ct = default)
        => _stacking.RestackStationsAsync(
            stationIds, _settings.Value.MinimumRelativeError, _settings.Value.MinRawPerStation, source, ct);

    /// <summary>
    /// Every threshold comes from the caller with no fallback; only the relative error may be null.
    /// </summary>
    public Task StackFilteredRawDataWithSettingsAsync(long fileId, double minimumDistanceThreshold, int minRawPerStation,
        double? minimumRelativeError, string? source = null, CancellationToken ct = default)
        => _stacking.ExecuteWithPreFilteredDataAsync(
            fileId, minimumDistanceThreshold, minRawPerStation, minimumRelativeError, source, ct);

    public Task SetFileStationCoordinatesAsync(
        IReadOnlyList<FileStationCoordinate> coordinates,
        string? source = null,
        CancellationToken ct = default)
        => _stacking.SetFileStationCoordinatesAsync(coordinates, source, ct);

    /// <summary>
    /// Pairs the current distance threshold with the attribute on that property, so a caller gets
    /// its display keys and minimum of 0 with the value. The null-forgiving operators depend on the
    /// property and its attribute being declared on StackingSettings.
    /// </summary>
    public (double Value, AppSettingValueAttribute Attribute) GetDistanceThreshold()
        => (_settings.Value.MinDistanceThreshold,
            typeof(StackingSettings).GetProperty(nameof(StackingSettings.MinDistanceThreshold))!
                .GetCustomAttribute<AppSettingValueAttribute>()!);
}
