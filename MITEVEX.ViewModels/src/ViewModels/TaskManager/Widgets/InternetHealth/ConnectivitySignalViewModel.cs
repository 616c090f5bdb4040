/*
 * Holds one connectivity signal's heading, texts and state for binding. Changing either text also
 * raises a change for ToolTip, which is built from the heading and both texts. UpdateFrom copies
 * the changeable values from another instance.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth;

public sealed partial class ConnectivitySignalViewModel(
    string heading,
    string primaryText,
    string detailText,
    ConnectivitySignalState state) : ObservableObject
{
    public string Heading { get; } = heading;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ToolTip))]
    public partial string PrimaryText { get; private set; } = primaryText;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ToolTip))]
    public partial string DetailText { get; private set; } = detailText;

    [ObservableProperty]
    public partial ConnectivitySignalState State { get; private set; } = state;

    public string ToolTip => $"{Heading}: {PrimaryText}{Environment.NewLine}{DetailText}";

    /// <summary>
    /// Heading is not copied, so this instance keeps its own heading.
    /// </summary>
    public void UpdateFrom(ConnectivitySignalViewModel updated)
    {
        PrimaryText = updated.PrimaryText;
        DetailText = updated.DetailText;
        State = updated.State;
    }
}
