using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TEMImage.Features.LineIntervals.Presentation.ViewModels;
using TEMImage.Lang;
using TEMImage.Shared.Types;

namespace TEMImage.Features.LineIntervals.Presentation.ViewModels;

/// <summary>
/// Display item for one stored line config in the Line Manager list.
/// </summary>
public partial class LineConfigItemViewModel : ObservableObject
{
    /// <summary>
    /// Initializes a new instance of the <see cref="LineConfigItemViewModel"/> class.
    /// </summary>
    /// <param name="summary">Domain summary of the stored config.</param>
    /// <param name="activate">Called when the user activates this partition for measurement.</param>
    /// <param name="delete">Called when the user deletes this config.</param>
    public LineConfigItemViewModel(
        TEMImage.Features.LineIntervals.Domain.Entities.LineConfigSummary summary,
        Func<LineConfigItemViewModel, Task> activate,
        Func<LineConfigItemViewModel, Task> delete)
    {
        ConfigId = summary.ConfigId;
        _name = summary.Name;
        Kind = summary.Kind;
        _isActive = summary.IsActive;
        LineCount = summary.LineCount;

        // Only partition kinds can be activated. The check is evaluated again whenever IsActive
        // changes.
        ActivateCommand = new AsyncRelayCommand(() => activate(this), () => Kind.IsPartition());
        // Deletion is allowed for every kind, including the active config.
        DeleteCommand = new AsyncRelayCommand(() => delete(this));
    }

    /// <summary>
    /// Stable config ID.
    /// </summary>
    public long ConfigId { get; }

    /// <summary>
    /// Config kind (imported/auto/timeline/drawn).
    /// </summary>
    public LineConfigKind Kind { get; }

    /// <summary>
    /// Total number of lines in this config.
    /// </summary>
    public int LineCount { get; }

    /// <summary>
    /// Command to switch measurement to this partition.
    /// </summary>
    public IAsyncRelayCommand ActivateCommand { get; }

    /// <summary>
    /// Command to delete this config.
    /// </summary>
    public IAsyncRelayCommand DeleteCommand { get; }

    /// <summary>
    /// Localized display label for the <see cref="Kind"/>.
    /// </summary>
    public string KindLabel => Kind switch
    {
        LineConfigKind.ImportedPartition => Resources.LineConfig_Kind_Imported,
        LineConfigKind.AutoDividedPartition => Resources.LineConfig_Kind_AutoDivided,
        LineConfigKind.TimelinePartition => Resources.LineConfig_Kind_Timeline,
        LineConfigKind.DrawnOverlapping => Resources.LineConfig_Kind_Drawn,
        _ => Resources.LineConfig_Kind_Imported
    };

    /// <summary>
    /// Display string for the line count (e.g. "12 lines").
    /// </summary>
    public string LineCountLabel => string.Format(Resources.LineConfig_LineCount, LineCount);

    /// <summary>
    /// Display string for the active indicator (e.g. "(Active)").
    /// </summary>
    public string ActiveSuffix => Resources.LineConfig_ActiveSuffix;

    /// <summary>
    /// The generated Name property raises change notification, which lets renames show in the list
    /// without rebuilding the item.
    /// </summary>
    [ObservableProperty]
    private string _name;

    [ObservableProperty]
    private bool _isActive;

    /// <inheritdoc />
    partial void OnIsActiveChanged(bool value) => ActivateCommand.NotifyCanExecuteChanged();
}
