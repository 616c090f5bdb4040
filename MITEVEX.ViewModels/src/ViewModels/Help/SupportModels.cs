/*
 * Builds the About dialog's data: the constructor reads the version string and release-notes link
 * from the app updater once and stamps the current UTC year, then Show opens this same instance as
 * a window dialog's content. The attach view models below have empty constructors and no members.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Services;

namespace MITEVEX.ViewModels.ViewModels.Help;

public partial class AboutViewModel : ViewModelBase
{
    [ObservableProperty]
    private string? _releaseNotesUrl;

    /// <summary>
    /// Holds "-" until the constructor replaces it with the updater's version string.
    /// </summary>
    [ObservableProperty]
    private string _currentVersion = "-";

    [ObservableProperty]
    private int _currentYear;
    
    public AboutViewModel(IAppUpdater appUpdater)
    {
        CurrentVersion = appUpdater.GetCurrentVersionString();
        ReleaseNotesUrl = appUpdater.ReleaseNotes;
        // Taken once at construction from the UTC clock, not refreshed afterwards.
        CurrentYear = DateTime.UtcNow.Year;
    }
    
    public async Task Show()
    { 
        // The dialog's content is this instance, so it displays the values set in the constructor.
        await DesktopServices.WindowDialogService.ShowDialog(new WindowDialogConfig
        {
            Title = "About",
            Content = this,
            YesText = "Close",
            InitialSize = new DialogSize(300, 420)
        });
    }
}
public class AttachAlgoDiagsViewModel : ViewModelBase
{
    public AttachAlgoDiagsViewModel()
    {
        
    }
}

public class AttachLogsViewModel : ViewModelBase
{
    public AttachLogsViewModel()
    {
        
    }
}
