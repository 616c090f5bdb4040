/*
 * Groups the model, data and auxiliary plot view models for one processing view. It exposes the
 * model plot's color scale, a localized window title and the current keyboard shortcuts for
 * binding. The auxiliary plot's visibility is sent through the event system once at construction
 * and again on every change of ShowAuxPlot.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TEMImage.Features.AuxPlot.Presentation.ViewModels;
using TEMImage.Features.DataPlot.Presentation.ViewModels;
using TEMImage.Features.ModelPlot.Presentation.ViewModels;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.Events.Events.DataPlot;
using TEMImage.Shared.Events.Interfaces;
using TEMImage.Shared.UI.ColorScale;
using TEMImage.Shared.UI.Settings;

namespace TEMImage.Shared.UI.Views.ProcessingSection
{
    public partial class ProcessingSectionViewModel : ObservableObject
    {
        public ModelPlotShellViewModel ModelVM { get; }
        public DataPlotShellViewModel DataPlotVM { get; }
        public AuxiliaryPlotViewModel AuxPlotVM { get; }
        /// <summary>
        /// Evaluated on each access through the model shell's display host, not stored.
        /// </summary>
        public IColorScaleViewModel ColorScale => ModelVM.DisplayHost.ModelPlotVm.ColorScale;
        private readonly IEventSystem _events;
        private readonly IAppSettings _appSettings;
        private readonly ISettingReader<KeyboardShortcutSettings> _shortcutSettings;

        [ObservableProperty]
        private bool showAuxPlot;

        public IAsyncRelayCommand OpenSettingsCommand { get; }
        /// <summary>
        /// Falls back to an empty string when the resource lookup returns null.
        /// </summary>
        public string WindowTitle => Lang.Resources.ResourceManager.GetString("ProcessingSection_AdditionalPlottingWindowTitle", Lang.Resources.Culture) ?? string.Empty;
        /// <summary>
        /// Reads the setting's Value on each access instead of caching it.
        /// </summary>
        public KeyboardShortcutSettings KeyboardShortcuts => _shortcutSettings.Value;

        public ProcessingSectionViewModel(ModelPlotShellViewModel model,
            DataPlotShellViewModel dataPlot,
            AuxiliaryPlotViewModel auxPlot,
            IEventSystem events,
            IAppSettings appSettings,
            ISettingReader<KeyboardShortcutSettings> shortcutSettings)
        {
            ModelVM = model;
            DataPlotVM = dataPlot;
            AuxPlotVM = auxPlot;
            _events = events;
            _appSettings = appSettings;
            _shortcutSettings = shortcutSettings;

            OpenSettingsCommand = new AsyncRelayCommand<Avalonia.Controls.Window>(OpenSettingsAsync);
            // ShowAuxPlot is still false here, so listeners learn the initial hidden state.
            _events.Raise(new AuxPlotVisibilityChangedEvent(ShowAuxPlot));
        }

        private async Task OpenSettingsAsync(Avalonia.Controls.Window? owner)
        {
            // A null owner makes the command do nothing.
            if (owner != null)
                await _appSettings.ShowSettingsDialogAsync(owner);
        }

        /// <summary>
        /// The toolkit calls this only when the value actually changes, so assigning the same value
        /// raises no event.
        /// </summary>
        partial void OnShowAuxPlotChanged(bool value)
        {
            _events.Raise(new AuxPlotVisibilityChangedEvent(value));
        }
    }
}
