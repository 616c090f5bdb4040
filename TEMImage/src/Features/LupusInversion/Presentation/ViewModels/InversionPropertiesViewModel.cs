/*
 * Drives the read-only run properties dialog. Load starts a background load of one inversion run,
 * and the results become titled sections of alternating rows, exposed through Sections. LoadAsync
 * fetches the run's properties, then its moment selection only when the run exists, and applies
 * every UI change through the dispatcher. Each load owns its own cancellation token source, so a
 * new Load or CancelLoad cancels the previous one, and a cancelled load does not touch the
 * sections. Settings rows come from reflection over the settings record, with a few properties
 * given localized labels and special formatting.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using TEMImage.Features.LupusInversion.Domain.Entities;
using TEMImage.Features.LupusInversion.Domain.UseCases.Interfaces;
using TEMImage.Lang;
using IDispatcher = TEMImage.Shared.Interfaces.IDispatcher;

namespace TEMImage.Features.LupusInversion.Presentation.ViewModels;

/// <summary>One labelled value of the run properties table.</summary>
public sealed record InversionPropertyRow(string Label, string Value, bool IsAlternate);

/// <summary>A titled group of rows in the run properties table.</summary>
public sealed record InversionPropertySection(string Title, IReadOnlyList<InversionPropertyRow> Rows);

/// <summary>
/// Loads the stored properties of one inversion run (names, inverted moments and the settings it
/// ran with) into sections for the read-only properties dialog.
/// </summary>
public sealed partial class InversionPropertiesViewModel : ObservableObject
{
    private readonly IInversionRunPropertiesUseCase _propertiesUseCase;
    private readonly IDispatcher _dispatcher;
    private readonly ILogger<InversionPropertiesViewModel> _logger;
    /// <summary>
    /// Source of the load now running; replaced on each Load and cleared by CancelLoad.
    /// </summary>
    private CancellationTokenSource? _loadCts;

    /// <summary>
    /// Changes also raise IsStatusVisible, which hides the status text while loading.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsStatusVisible))]
    private bool _isLoading;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsStatusVisible))]
    private string? _statusMessage;

    public InversionPropertiesViewModel(
        IInversionRunPropertiesUseCase propertiesUseCase,
        IDispatcher dispatcher,
        ILogger<InversionPropertiesViewModel> logger)
    {
        _propertiesUseCase = propertiesUseCase;
        _dispatcher = dispatcher;
        _logger = logger;
    }

    public ObservableCollection<InversionPropertySection> Sections { get; } = [];

    /// <summary>
    /// Not raised when Sections changes; LoadAsync raises it after rebuilding the sections.
    /// </summary>
    public bool HasSections => Sections.Count > 0;

    public bool IsStatusVisible => !IsLoading && !string.IsNullOrEmpty(StatusMessage);

    /// <summary>Starts loading the run's properties; a load still running is cancelled first.</summary>
    public void Load(long inversionId)
    {
        CancelLoad();
        var cts = new CancellationTokenSource();
        _loadCts = cts;
        // The task is not awaited; LoadAsync catches its own errors and reports them through
        // StatusMessage.
        _ = LoadAsync(inversionId, cts.Token);
    }

    public void CancelLoad()
    {
        _loadCts?.Cancel();
        _loadCts = null;
    }

    private async Task LoadAsync(long inversionId, CancellationToken ct)
    {
        IsLoading = true;
        StatusMessage = Resources.Lupus_PropertiesLoading;
        try
        {
            var properties = await _propertiesUseCase.GetAsync(inversionId, ct);
            // Skipped when the run was not found, leaving moments null.
            var moments = properties is null ? null : await _propertiesUseCase.GetMomentSelectionAsync(inversionId, ct);
            await _dispatcher.InvokeAsync(() =>
            {
                // A later Load or CancelLoad may have cancelled this load during its awaits;
                // returning here keeps its results from replacing newer ones.
                if (ct.IsCancellationRequested)
                    return;
                Sections.Clear();
                if (properties is null)
                {
                    StatusMessage = Resources.Lupus_PropertiesRunNotFound;
                }
                else
                {
                    Sections.Add(Section(Resources.Lupus_PropertiesGeneral,
                    [
                        (Resources.Lupus_PropertiesInversionName, properties.InversionName),
                        (Resources.Lupus_PropertiesProject, properties.ProjectName),
                        (Resources.Lupus_PropertiesInvertedMoments, moments?.ToString() ?? Resources.Lupus_PropertiesNotRecorded),
                    ]));
                    if (properties.Settings is { } settings)
                        Sections.Add(Section(Resources.Lupus_InversionSettings, SettingRows(settings)));
                    // A run without stored settings shows only the general section plus a status
                    // note; otherwise the status text is cleared.
                    StatusMessage = properties.Settings is null ? Resources.Lupus_PropertiesNoSettings : null;
                }
                OnPropertyChanged(nameof(HasSections));
            });
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Any failure other than this load's own cancellation is logged and shown as a status
            // message.
            _logger.LogError(ex, "Loading the properties of inversion run {InversionId} failed", inversionId);
            await _dispatcher.InvokeAsync(() => StatusMessage = Resources.Lupus_PropertiesLoadFailed);
        }
        finally
        {
            // Runs after success, failure and cancellation alike, so the loading flag is always
            // reset.
            await _dispatcher.InvokeAsync(() => IsLoading = false);
        }
    }

    /// <summary>
    /// Rows alternate by index for striping: indexes 0, 1 and 2 give IsAlternate false, true and
    /// false.
    /// </summary>
    private static InversionPropertySection Section(string title, IEnumerable<(string Label, string Value)> rows) =>
        new(title, rows.Select((row, i) => new InversionPropertyRow(row.Label, row.Value, i % 2 == 1)).ToList());

    /// <summary>Each recorded setting of the run, in the order the record declares them.</summary>
    private static IEnumerable<(string Label, string Value)> SettingRows(InversionRunSettings settings)
    {
        foreach (var property in typeof(InversionRunSettings).GetProperties())
        {
            // Settings the run did not record are null and get no row.
            var value = property.GetValue(settings);
            if (value is null)
                continue;
            // Known properties get localized labels: a SciMaxDistance of 0 reads as automatic, and
            // StartResistivity shows its uniform value or a per-sounding note. StartResistivity is
            // non-null here because its value passed the null check above. Any other property uses
            // its own name as the label.
            yield return property.Name switch
            {
                nameof(InversionRunSettings.SciMaxDistance) => (Resources.Lupus_PropertiesSciMaxDistance,
                    settings.SciMaxDistance is 0 ? Resources.Lupus_PropertiesAutomatic : Format(value)),
                nameof(InversionRunSettings.LateralConstraintAutoScale) => (Resources.Lupus_PropertiesLateralConstraintAutoScale, Format(value)),
                nameof(InversionRunSettings.StartResistivity) => (Resources.Lupus_PropertiesStartResistivity,
                    settings.StartResistivity!.Uniform is { } uniform ? Format(uniform) : Resources.Lupus_PropertiesStartResistivityPerSounding),
                _ => (property.Name, Format(value)),
            };
        }
    }

    /// <summary>
    /// Formats with the current culture and turns a null conversion result into an empty string.
    /// </summary>
    private static string Format(object value) => Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty;
}
