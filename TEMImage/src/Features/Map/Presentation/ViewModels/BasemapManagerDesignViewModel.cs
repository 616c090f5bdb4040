/*
 * Holds fixed sample state with the same bindable members as BasemapManagerViewModel: one enabled
 * provider editor, selected and marked as default, an open-database flag set to true, an empty
 * status and commands whose actions do nothing.
 */
namespace TEMImage.Features.Map.Presentation.ViewModels;

using System.Collections.ObjectModel;
using System.Windows.Input;
using TEMImage.Features.Map.Settings;

public sealed class BasemapManagerDesignViewModel
{
    public BasemapManagerDesignViewModel()
    {
        var provider = new BaseMapProviderSettings
        {
            Name = "Custom Provider",
            UrlTemplate = "https://host/{z}/{x}/{y}.png",
            ApiKey = "Your API Key",
            Attribution = "Provider attribution",
            Subdomains = ["a", "b", "c"],
            Opacity = 1.0,
            MinZoom = 2,
            MaxZoom = 24,
            Enabled = true
        };

        // Both callbacks given to FromSettings are empty, so default requests and edits made in
        // this editor go nowhere.
        var editor = BasemapProviderEditorViewModel.FromSettings(provider, _ => { }, () => { });
        // No manager chooses the default here, so the indicator is set directly.
        editor.SetDefaultIndicator(true);
        Providers.Add(editor);
        SelectedProvider = editor;
    }

    public ObservableCollection<BasemapProviderEditorViewModel> Providers { get; } = [];

    /// <summary>
    /// These are plain auto-properties and the class raises no change notifications, so setting one
    /// after construction does not refresh a binding; only Providers, being an
    /// ObservableCollection, reports changes.
    /// </summary>
    public BasemapProviderEditorViewModel? SelectedProvider { get; set; }

    public bool IsDatabaseOpen { get; set; } = true;

    public string StatusMessage { get; set; } = string.Empty;

    public ICommand AddCustomProviderCommand { get; } = new CommunityToolkit.Mvvm.Input.RelayCommand(() => { });

    public ICommand RemoveProviderCommand { get; } = new CommunityToolkit.Mvvm.Input.RelayCommand(() => { });

    public ICommand AddProviderToCurrentProjectCommand { get; } = new CommunityToolkit.Mvvm.Input.RelayCommand<BasemapProviderEditorViewModel>(_ => { });

    public ICommand SetDefaultProviderCommand { get; } = new CommunityToolkit.Mvvm.Input.RelayCommand<BasemapProviderEditorViewModel>(_ => { });

    public ICommand SaveCommand { get; } = new CommunityToolkit.Mvvm.Input.RelayCommand(() => { });

    public ICommand CloseCommand { get; } = new CommunityToolkit.Mvvm.Input.RelayCommand(() => { });
}
