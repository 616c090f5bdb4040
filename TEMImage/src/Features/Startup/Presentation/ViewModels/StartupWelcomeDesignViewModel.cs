/*
 * Supplies fixed, read-only values for a startup screen to bind to: status flags, label and value
 * texts, a status brush, three sample recent databases and a set of commands that do nothing. The
 * class raises no property change notifications, since nothing is set after construction.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;

namespace TEMImage.Features.Startup.Presentation.ViewModels;

public sealed class StartupWelcomeDesignViewModel
{
    /// <summary>
    /// These three flags have no initializer, so each stays false, the opposite of the matching
    /// positive flags below.
    /// </summary>
    public bool IsLicenseInactive { get; }
    public bool IsVersionUnavailable { get; }
    public bool IsSystemStatusWarning { get; }

    /// <summary>
    /// Each item stores a full path and, separately, its file name; neither is derived from the
    /// other, so the two must be edited together.
    /// </summary>
    public ObservableCollection<RecentDatabaseItem> RecentDatabases { get; } =
    [
        new RecentDatabaseItem("C:\\Data\\TEM\\NorthField.temdb", "NorthField.temdb"),
        new RecentDatabaseItem("D:\\Projects\\Atlas\\Pilot\\Atlas-West.temdb", "Atlas-West.temdb"),
        new RecentDatabaseItem("E:\\Clients\\Survey\\2026\\Regional\\Regional-East.temdb", "Regional-East.temdb")
    ];

    /// <summary>
    /// Every command runs an empty static lambda with no can-execute check, so it is always
    /// enabled; the generic ones take any parameter, null included, and ignore it.
    /// </summary>
    public ICommand CreateDatabaseCommand { get; } =
        new RelayCommand<object?>(static _ => { });

    public ICommand OpenDatabaseCommand { get; } =
        new RelayCommand<object?>(static _ => { });

    public ICommand ImportProjectCommand { get; } =
        new RelayCommand<object?>(static _ => { });

    public ICommand OpenRecentDatabaseCommand { get; } =
        new RelayCommand<object?>(static _ => { });

    public ICommand ContinueWithoutDatabaseCommand { get; } =
        new RelayCommand(static () => { });

    public ICommand ExitCommand { get; } =
        new RelayCommand(static () => { });

    public ICommand ContactSupportCommand { get; } =
        new RelayCommand(static () => { });

    public ICommand OpenSettingsCommand { get; } =
        new RelayCommand<object?>(static _ => { });

    public ICommand OpenLicenseCommand { get; } =
        new RelayCommand<object?>(static _ => { });

    public ICommand CheckForUpdatesCommand { get; } =
        new RelayCommand<object?>(static _ => { });

    public bool IsLicenseActive { get; } = true;
    public bool IsVersionAvailable { get; } = true;
    public bool IsSystemOperational { get; } = true;
    public bool IsReturningUser { get; } = true;

    public string LicensedToLabelText { get; } = "Licensed to";
    public string LicensedToValueText { get; } = "TEM Company";

    public string VersionLabelText { get; } = "Version";
    public string VersionValueText { get; } = "6.4.2";
    /// <summary>
    /// This is one literal, not built from the label and value above, so changing either leaves it
    /// stale.
    /// </summary>
    public string VersionLineText { get; } = "Version 6.4.2";

    public string LicenseFooterStatusLabelText { get; } = "Valid until";
    public string LicenseFooterStatusValueText { get; } = "24/04/2027";

    public string LicenseStatusText { get; } = "License active";
    public string SystemStatusMessageText { get; } =
        "All systems operational";

    /// <summary>
    /// The hex string is parsed when the instance is created; an invalid value would throw there.
    /// </summary>
    public IBrush LicenseStatusBrush { get; } = Brush.Parse("#22C55E");

    /// <summary>
    /// As a record, two items with equal path and name compare equal.
    /// </summary>
    public sealed record RecentDatabaseItem(
        string FullPath,
        string DatabaseName);
}
